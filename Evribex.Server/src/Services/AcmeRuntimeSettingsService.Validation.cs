using Evribex.Core.Domain;
using Evribex.Security.Tls;

namespace Evribex.Server.Services;

public sealed partial class AcmeRuntimeSettingsService
{
    /// <summary>
    /// Why <paramref name="o"/> cannot be saved, or null: the directory must be an absolute https
    /// URL, the contact a valid address, the renewal window 1 to 89 days (certificates last 90), and
    /// the challenge one the client knows.
    /// </summary>
    internal static string? Validate(AcmeOptions o)
    {
        if (!Uri.TryCreate(o.DirectoryUrl?.Trim(), UriKind.Absolute, out var directory) || directory.Scheme != Uri.UriSchemeHttps)
            return "The ACME directory must be an absolute https URL.";
        if (!MailNameRules.IsValidAddress(o.ContactEmail?.Trim()))
            return "The ACME contact must be a valid e-mail address.";
        if (o.RenewBeforeExpiryDays is < 1 or > 89)
            return "Renewal must start 1 to 89 days before expiry.";
        if (!Enum.IsDefined(o.PreferredChallenge))
            return "Unknown ACME challenge type.";
        return null;
    }
}
