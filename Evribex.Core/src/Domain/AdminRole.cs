namespace Evribex.Core.Domain;

/// <summary>
/// Administrative role of a principal. Persisted as its integer value. Only the four roles
/// <see cref="User"/>, <see cref="TenantAdmin"/>, <see cref="ServerAdmin"/> and
/// <see cref="ComplianceAuditor"/> are defined (see <see cref="AdminRoles"/>); 0 is the unset
/// default, which no check grants anything.
/// </summary>
public enum AdminRole
{
    /// <summary>Unset; no role.</summary>
    None = 0,

    /// <summary>No admin-area access.</summary>
    User = 1,

    /// <summary>Administers one tenant.</summary>
    TenantAdmin = 2,

    /// <summary>Platform-wide administrator.</summary>
    ServerAdmin = 3,

    /// <summary>Read-only, bounded to one tenant.</summary>
    ComplianceAuditor = 4,
}
