/*
 * Immutable result of one sync run: success or error, counts per address category, stored totals
 * and license-limit details.
 */
namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// A positional record, so equality compares all fifteen values; Error and
/// LicenseMaxPrimaryMailboxes may be null.
/// </summary>
public sealed record BackupMxGraphSyncOutcome(
    bool Ok,
    string? Error,
    bool DomainVerifiedViaGraph,
    bool IsFullSnapshot,
    int UsersCount,
    int SharedMailboxesCount,
    int GroupsCount,
    int ContactsCount,
    int AliasesCount,
    int TotalDiscoveredAddresses,
    int ActiveStoredCount,
    bool FrozenTriggered,
    bool LicenseLimitReached,
    int? LicenseMaxPrimaryMailboxes,
    int SkippedDueToLicenseCount);
