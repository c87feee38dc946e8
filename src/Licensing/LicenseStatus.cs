/*
 * Result of license loading, shared by the manager and its callers. Free builds a non-Pro status
 * with empty licensee fields and the given message, and the manager uses with to replace only
 * Message.
 */
namespace AirClip.Licensing;

internal sealed record LicenseStatus(
    bool IsPro,
    string Edition,
    string Licensee,
    string LicenseeEmail,
    string LicenseId,
    DateTimeOffset? ExpiresAtUtc,
    string Message
)
{
    public static LicenseStatus Free(string message = "Free edition")
    {
        return new LicenseStatus(
            IsPro: false,
            Edition: "Free",
            Licensee: "",
            LicenseeEmail: "",
            LicenseId: "",
            ExpiresAtUtc: null,
            Message: message
        );
    }
}
