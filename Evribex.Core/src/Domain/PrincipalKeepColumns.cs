namespace Evribex.Core.Domain;

/// <summary>
/// Per-column keep/clear decision for the immutable <see cref="PrincipalRow"/>
/// snapshot.
/// </summary>
public readonly record struct PrincipalKeepColumns(
    bool Role,
    bool PasswordPhc,
    bool TotpSecret,
    bool IsActive,
    bool QuotaBytes,
    bool UsedBytes,
    bool OutboundDailyLimit,
    bool IsBulkExempt,
    bool ForwardAddress,
    bool DeletedAtUtc);
