namespace Evribex.Core.Domain;

/// <summary>A hosted email domain.</summary>
public sealed record MailDomain
{
    /// <summary>
    /// Evaluated once per new instance; a with-expression copies the existing Id instead of drawing
    /// a new one. Version 7 GUIDs carry a timestamp, so ids roughly follow creation order. Record
    /// equality compares every property, so otherwise identical domains still differ by Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();

    /// <summary>
    /// Required members must be set in the object initializer, so a domain never gets a default
    /// tenant or name.
    /// </summary>
    public required Guid TenantId { get; init; }

    public required string Name { get; init; }

    public Guid? PrimaryDomainId { get; init; }

    public bool IsActive { get; init; } = true;

    public string? PostmasterAddress { get; init; }

    public Guid? CatchAllPrincipalId { get; init; }

    public bool UsePlusAddressing { get; init; } = true;

    public char PlusAddressingChar { get; init; } = '+';

    // Size / capacity limits.

    /// <summary>Maximum size of a single inbound message (default 50 MiB).</summary>
    public long MaxMessageSizeBytes { get; init; } = 52_428_800L;

    /// <summary>Total storage quota; default 50 GiB.</summary>
    public long QuotaBytes { get; init; } = 53_687_091_200L;

    public int MaxAccounts { get; init; } = 1000;

    public int OutboundDailyLimit { get; init; } = 5000;

    /// <summary>
    /// With the defaults, five full hours at the hourly limit (5 × 1000) reach the daily limit of
    /// 5000.
    /// </summary>
    public int OutboundHourlyLimit { get; init; } = 1000;

    /// <summary>Exempt from bulk-rate limits.</summary>
    public bool IsBulkExempt { get; init; }

    // Legacy single-key signing: selector + algorithm + one private key;
    // its public key is published at <c>DkimSelector</c>._domainkey.
    public string DkimSelector { get; init; } = "s1";

    public string DkimAlgorithm { get; init; } = "rsa-sha256";

    /// <summary>PEM-encoded private key.</summary>
    public string DkimPrivateKeyPem { get; init; } = string.Empty;

    /// <summary>DKIM mode: <c>single</c> (one key, per <c>DkimAlgorithm</c>) or <c>dual</c> (one RSA + one Ed25519).</summary>
    public string DkimSigningMode { get; init; } = "single";

    public string DkimRsaSelector { get; init; } = "s2026";

    public string DkimRsaPrivateKeyPem { get; init; } = string.Empty;

    public string DkimEd25519Selector { get; init; } = "ed2026";

    public string DkimEd25519PrivateKeyPem { get; init; } = string.Empty;

    public bool BimiEnabled { get; init; }

    public string BimiSelector { get; init; } = "default";

    /// <summary>External BIMI logo (<c>l=</c>) URL; empty → a per-domain hosted logo.</summary>
    public string BimiLogoUrl { get; init; } = string.Empty;

    /// <summary>Optional verified-mark-certificate (VMC) URI (<c>a=</c>).</summary>
    public string BimiAuthorityUrl { get; init; } = string.Empty;

    /// <summary>Own SVG logo hosted for BIMI; empty → none.</summary>
    public string BimiHostedSvg { get; init; } = string.Empty;

    /// <summary>Own PEM verified-mark certificate hosted alongside the logo; empty → none.</summary>
    public string BimiHostedVmcPem { get; init; } = string.Empty;

    // WORM / immutable retention policy. Default Unspecified/0 = no lock.

    /// <summary>an immutability-policy kind.</summary>
    public BlobLockMode RetentionLockMode { get; init; } = BlobLockMode.Unspecified;

    public int RetentionDays { get; init; }

    /// <summary>
    /// MTA-STS (RFC 8461) policy mode: <c>enforce</c>, <c>testing</c> or <c>none</c>.
    /// An <c>enforce</c> policy makes sending MTAs require valid TLS to this
    /// domain's MX hosts. Empty = not published.
    /// </summary>
    public string MtaStsMode { get; init; } = string.Empty;

    /// <summary>
    /// Counted in seconds; one week is 604800.
    /// </summary>
    public int MtaStsMaxAgeSeconds { get; init; }

    public string MtaStsMxHosts { get; init; } = string.Empty;

    /// <summary>
    /// Also set once at construction; a with-expression keeps the original timestamp.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
