/*
 * Checks the Ed25519 signature of license JSON against an embedded public key, and only then
 * deserializes it. Verify rebuilds the signed payload from six fields in a fixed order and
 * verifies its UTF-8 bytes. A missing field, a wrong type, bad base64 or a key problem makes it
 * return false. Load returns null whenever Verify fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

namespace AirClip.Licensing;

internal static class LicenseVerifier
{
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MCowBQYDK2VwAyEAyPDG1P7PDK2lkfxpPMG2DOufqEJsK/Bd99JHlJLW0WE=
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Nulls are written rather than skipped, so an absent expires_at still appears as null in the
    /// payload.
    /// </summary>
    private static readonly JsonSerializerOptions _canonical = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// Snake-case naming plus case-insensitive matching lets the keys bind to the record
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions _deserialize = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static bool Verify(string licenseJson)
    {
        try
        {
            var node = JsonNode.Parse(licenseJson)!.AsObject();
            var signatureBase64 = node["signature"]!.GetValue<string>();
            // The anonymous type's property order fixes the key order of the payload, and
            // signature is left out. The dates are read as raw strings, so the exact signed text
            // is reproduced.
            var unsigned = new
            {
                license_id = node["license_id"]!.GetValue<string>(),
                product_sku = node["product_sku"]!.GetValue<string>(),
                customer_email = node["customer_email"]!.GetValue<string>(),
                issued_at = node["issued_at"]!.GetValue<string>(),
                expires_at = node["expires_at"]?.GetValue<string>(),
                features = node["features"]!.AsArray().Select(f => f!.GetValue<string>()).ToArray()
            };
            var payload = JsonSerializer.Serialize(unsigned, _canonical);
            var signature = Convert.FromBase64String(signatureBase64);

            using var reader = new StringReader(PublicKeyPem);
            // The PEM is parsed on every call. A key of any other type fails the cast, and the
            // catch turns that into false.
            var publicKey = (Ed25519PublicKeyParameters)new PemReader(reader).ReadObject();
            var verifier = new Ed25519Signer();
            verifier.Init(forSigning: false, publicKey);
            var msg = System.Text.Encoding.UTF8.GetBytes(payload);
            verifier.BlockUpdate(msg, 0, msg.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }

    public static AirClipLicense? Load(string licenseJson)
    {
        if (!Verify(licenseJson))
        {
            return null;
        }

        // Deserializes the same text that was just verified, so the fields match the signed
        // values.
        return JsonSerializer.Deserialize<AirClipLicense>(licenseJson, _deserialize);
    }
}
