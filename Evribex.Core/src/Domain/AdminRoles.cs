namespace Evribex.Core.Domain;

// Static helpers for the four user/admin roles: validation, normalization, and — the core of the
// tenant-isolation rule — which admin is allowed to act on a given principal / domain.
//
//   ServerAdmin  : platform-wide. Can act on every tenant and may assign any role, including ServerAdmin.
//   TenantAdmin  : bounded to one tenant. Can act on that tenant's domains and its User/TenantAdmin
//                  accounts, and may only assign the User or TenantAdmin role.
//   ComplianceAuditor : read-only, bounded to one tenant (see CanReadTenant).
//   User         : no admin-area access.
//
// TenantAdmin manages ONLY its own tenant and cannot mint a ServerAdmin.
public static class AdminRoles
{
    public static bool IsDefined(AdminRole role) => role is AdminRole.User or AdminRole.TenantAdmin or AdminRole.ServerAdmin or AdminRole.ComplianceAuditor;

    // Coerce an unknown role to the least-privileged (User). Never returns a privileged value.
    public static AdminRole Normalize(AdminRole role) => IsDefined(role) ? role : AdminRole.User;

    // Strict parse for JSON body values: an enum name case-insensitive ("serveradmin"). Numeric forms ("2",
    // "+3", " 1") are explicitly rejected — otherwise "+3" would parse as ServerAdmin and slip past the
    // non-null privilege checks. Rejection → the caller treats it as an invalid/unknown role and falls back to User.
    public static bool TryParse(string? value, out AdminRole role)
    {
        var s = (value ?? string.Empty).Trim();
        // Only the first character is tested, which is enough after Trim; an empty or all-space
        // input skips this test and fails in Enum.TryParse instead.
        bool numericOrSigned = s.Length > 0 && (char.IsDigit(s[0]) || s[0] == '+' || s[0] == '-');
        // Enum.TryParse also accepts comma lists such as "User,TenantAdmin" and combines their
        // values, so the IsDefined check rejects any result outside the four named roles.
        if (numericOrSigned || !Enum.TryParse<AdminRole>(s, ignoreCase: true, out var parsed) || !IsDefined(parsed))
        {
            // The out value is always User on failure, so a caller that ignores the return value
            // still ends up with the least privilege.
            role = AdminRole.User;
            return false;
        }
        role = parsed;
        return true;
    }

    public static bool IsServerAdmin(AdminRole role) => role == AdminRole.ServerAdmin;

    public static bool IsServerAdmin(Principal? p) => p is not null && p.Role == AdminRole.ServerAdmin;

    public static bool IsTenantAdmin(Principal? p) => p is not null && p.Role == AdminRole.TenantAdmin;

    public static bool IsTenantOrServerAdmin(AdminRole role) => role is AdminRole.TenantAdmin or AdminRole.ServerAdmin;

    // Has any access to the admin area at all? The compliance auditor included.
    public static bool HasAdminAreaAccess(AdminRole role) => role is AdminRole.TenantAdmin or AdminRole.ServerAdmin or AdminRole.ComplianceAuditor;

    // Does `role` satisfy a "require at least this privilege" gate? Used by the AdminOnly / ManageUsers filters.
    public static bool MeetsAdminRequirement(AdminRole role, AdminRole minRole) => minRole switch
    {
        AdminRole.User           => role == AdminRole.User || role == AdminRole.TenantAdmin || role == AdminRole.ServerAdmin,
        AdminRole.TenantAdmin    => role == AdminRole.TenantAdmin || role == AdminRole.ServerAdmin,
        AdminRole.ServerAdmin    => role == AdminRole.ServerAdmin,
        AdminRole.ComplianceAuditor => HasAdminAreaAccess(role),
        _                        => false,
    };

    // May `admin` act on a principal belonging to `tenantId`?
    public static bool CanActOnTenant(Principal? admin, Guid tenantId) =>
        admin is not null
        && (admin.Role == AdminRole.ServerAdmin
            || (admin.Role == AdminRole.TenantAdmin && admin.TenantId == tenantId));

    // Read scope for a tenant: ServerAdmin, or the TenantAdmin / compliance auditor of THIS tenant.
    public static bool CanReadTenant(Principal? admin, Guid tenantId) =>
        admin is not null && (admin.Role == AdminRole.ServerAdmin
            || ((admin.Role == AdminRole.TenantAdmin || admin.Role == AdminRole.ComplianceAuditor) && admin.TenantId == tenantId));

    /// <summary>
    /// Domain access follows the domain's owning tenant, so moving a domain between tenants moves
    /// who may manage it.
    /// </summary>
    public static bool CanManageDomain(Principal? admin, MailDomain domain) => CanActOnTenant(admin, domain.TenantId);

    // May `admin` manage (reset password / toggle enabled / delete) the `target` principal?
    //   ServerAdmin  → yes for any (including creating/destroying other ServerAdmins).
    //   TenantAdmin  → only same-tenant, and only User/TenantAdmin targets — never a ServerAdmin.
    //   User / no    → no.
    public static bool CanManagePrincipal(Principal? admin, Principal target)
    {
        if (admin is null) return false;
        // ServerAdmin passes without a tenant check, so its own TenantId plays no part here.
        if (admin.Role == AdminRole.ServerAdmin) return true;
        if (admin.Role == AdminRole.TenantAdmin
            && target.TenantId == admin.TenantId
            && target.Role is AdminRole.User or AdminRole.TenantAdmin)
            return true;
        return false;
    }

    // May `admin` create an account with the `requested` role at all?
    //   ServerAdmin  → any role, incl. ServerAdmin.
    //   TenantAdmin  → only User or TenantAdmin.
    //   User / no    → none.
    public static bool CanAssignRole(Principal? admin, AdminRole requested)
    {
        // An undefined requested value is refused even for a ServerAdmin, so out-of-range enum
        // numbers cannot be stored.
        if (admin is null || !IsDefined(requested)) return false;
        if (admin.Role == AdminRole.ServerAdmin) return true;
        return admin.Role == AdminRole.TenantAdmin && (requested == AdminRole.User || requested == AdminRole.TenantAdmin);
    }

    // The domain part (lowercased) of an address, or empty if it has none.
    public static string DomainOf(string address)
    {
        var a = (address ?? string.Empty).Trim();
        var at = a.LastIndexOf('@');
        // A trailing '@' or no '@' gives an empty string, and a null address is treated as empty
        // rather than throwing.
        return at < 0 || at == a.Length - 1 ? string.Empty : a[(at + 1)..].ToLowerInvariant();
    }
}
