using System.Collections.Frozen;

namespace Evribex.Server.Services.BackupMx;

/// <summary>In-memory snapshot of a backup domain.</summary>
public sealed record CachedDomainDirectory(
    Guid DomainId,
    Guid TenantId,
    string DomainName,
    string Mode,
    int HoldDays,
    bool AllowPlusAddressing,
    FrozenSet<string> AllowedAddresses,
    FrozenSet<string> BlockedAddresses,
    FrozenSet<string> VipAddresses);
