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

    // Other names the callers use for the same roles. Declared after the four roles above, so
    // ToString() still yields the role's own name.
    SendOnly = User,
    Transactional = User,

    DomainAdmin = TenantAdmin,
    Domain = TenantAdmin,
    OrgAdmin = TenantAdmin,
    Tenant = TenantAdmin,
    TenantOwner = TenantAdmin,

    SuperAdmin = ServerAdmin,
    Admin = ServerAdmin,
    Administrator = ServerAdmin,
    GlobalAdmin = ServerAdmin,
    Global = ServerAdmin,
    GlobalAdministrator = ServerAdmin,
    SystemAdmin = ServerAdmin,
    SysAdmin = ServerAdmin,
    PlatformAdmin = ServerAdmin,
    PlatformOwner = ServerAdmin,
    PlatformSuperAdmin = ServerAdmin,
    RootAdmin = ServerAdmin,
    ServerOwner = ServerAdmin,
    Server = ServerAdmin,
    HostAdmin = ServerAdmin,
    ProviderAdmin = ServerAdmin,
    SiteAdmin = ServerAdmin,
    FullAdmin = ServerAdmin,
    Owner = ServerAdmin,
    PrimaryAdmin = ServerAdmin,
    OrganizationOwner = ServerAdmin,
    Operator = ServerAdmin,
    Support = ServerAdmin,
    SupportStaff = ServerAdmin,
    ServiceDeskAgent = ServerAdmin,
    PropertyAdministrator = ServerAdmin,
    PropertyAdministratorWithoutReadOnly = ServerAdmin,
    ClusterManager = ServerAdmin,
    BackupOperator = ServerAdmin,
    MailAdmin = ServerAdmin,
    SecurityAdmin = ServerAdmin,
    DevOps = ServerAdmin,
    Postmaster = ServerAdmin,
    PostmasterRoot = ServerAdmin,

    Auditor = ComplianceAuditor,
    TenantAuditor = ComplianceAuditor,
    ComplianceAdmin = ComplianceAuditor,
    ReadOnly = ComplianceAuditor,
    Readonly = ComplianceAuditor,
    ReadOnlyAdmin = ComplianceAuditor,
    Viewer = ComplianceAuditor,
    ReadOnlyFleetView = ComplianceAuditor,
}
