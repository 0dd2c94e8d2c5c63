/*
 * Plain data shapes for open and click tracking settings, one tenant-wide and one per sending
 * domain, plus immutable records reporting DNS checks on a domain. The classes are mutable
 * property bags with defaults, and each result record holds a list of per-record checks.
 */
namespace Evribex.Server.Services;

public sealed class TenantTrackingPolicy
{
    public Guid TenantId { get; set; }
    public bool DefaultTrackOpens { get; set; } = false;
    public string DefaultTrackClicks { get; set; } = "none";
    public string? CustomTrackingHost { get; set; }
    /// <summary>
    /// Set when the object is constructed; nothing here refreshes it when other properties change.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class DomainTrackingPolicy
{
    public Guid DomainId { get; set; }
    public Guid TenantId { get; set; }
    public string DomainName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a domain can leave open tracking unset instead of forcing true or false.
    /// </summary>
    public bool? TrackOpens { get; set; }
    public string? TrackClicks { get; set; }
    public string? CustomTrackingHost { get; set; }
    public bool TrackingVerified { get; set; } = false;
    public bool OwnershipVerified { get; set; } = false;
    public DateTimeOffset? LastVerifiedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed record DnsCheckItemDto(string Purpose, string RecordType, string Host, string ExpectedValue, bool Verified, string Status, IReadOnlyList<string> ObservedValues, string? Message = null);

/// <summary>
/// OwnershipVerified is true when a caller omits it, separately from AllVerified.
/// </summary>
public sealed record DomainVerificationResultDto(Guid DomainId, string Domain, DateTimeOffset CheckedAtUtc, bool AllVerified, IReadOnlyList<DnsCheckItemDto> Checks, bool OwnershipVerified = true);
