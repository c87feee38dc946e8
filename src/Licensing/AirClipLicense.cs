/*
 * Holds a license as read from JSON, each property bound to its snake_case key.
 * LicenseVerifier.Load builds it only after the signature over the other six fields has checked
 * out.
 */
using System.Text.Json.Serialization;

namespace AirClip.Licensing;

internal sealed record AirClipLicense(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("product_sku")] string ProductSku,
    [property: JsonPropertyName("customer_email")] string CustomerEmail,
    [property: JsonPropertyName("issued_at")] DateTime IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTime? ExpiresAt,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("signature")] string Signature
);
