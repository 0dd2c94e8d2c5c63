namespace Evribex.Server.Services;

/// <summary>
/// Outcome of a license trial request.
/// </summary>
public sealed record LicenseTrialResponseDto(string? Status = null, bool AlreadyRequested = false, string? Error = null);

/// <summary>
/// The licensing heartbeat's response. <c>ResponseSignature</c> authenticates the verdict.
/// <c>RevocationEffectiveUtc</c> is the revocation cutoff, or <c>null</c> when none is known.
/// </summary>
public sealed record LicenseHeartbeatResponseDto(
    bool Ok,
    string? ClientNonce = null,
    Guid LicenseId = default,
    bool IsRevoked = false,
    long ServerUnixSeconds = 0,
    string? UpdatedLicenseToken = null,
    int? TotalLicensedMailboxes = null,
    DateTimeOffset? ExpiresAtUtc = null,
    string? ResponseSignature = null,
    DateTimeOffset? RevocationEffectiveUtc = null);
