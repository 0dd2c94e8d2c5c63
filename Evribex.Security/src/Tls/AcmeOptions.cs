using Microsoft.Extensions.Options;

namespace Evribex.Security.Tls;

/// <summary>
/// ACME (RFC 8555) automation settings. Off by default.
/// </summary>
public sealed class AcmeOptions
{
    public const string SectionName = "Acme";

    /// <summary>
    /// Defaults to false, so automation stays off unless configuration enables it.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Left unset, this holds the enum's zero value.
    /// </summary>
    public AcmeChallengeKind PreferredChallenge { get; set; }

    /// <summary>
    /// ACME directory URL. Defaults to Let's Encrypt production. Operators can point this at
    /// the LE staging endpoint (<c>https://acme-staging-v02.api.letsencrypt.org/directory</c>)
    /// or any other RFC 8555-compliant CA.
    /// </summary>
    public string DirectoryUrl { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";

    /// <summary>
    /// RFC 8555 contact email forwarded to the CA on registration.
    /// </summary>
    public string ContactEmail { get; set; } = "postmaster@mailhost.example";

    /// <summary>
    /// Days-before-expiry threshold that triggers a renewal attempt.
    /// </summary>
    public int RenewBeforeExpiryDays { get; set; } = 30;

    /// <summary>
    /// When true (default), the existing private key is reused as the certificate subject key
    /// so DANE pins survive renewal.
    /// </summary>
    public bool ReusePrivateKeyForDane { get; set; } = true;

    /// <summary>
    /// Shallow copy is enough because every property is a value type or an immutable string.
    /// </summary>
    public AcmeOptions Clone() => (AcmeOptions)MemberwiseClone();
}
