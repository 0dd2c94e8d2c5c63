using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Multi-tenancy filter, the second layer next to the role check in
/// <see cref="Evribex.Server.Endpoints.ConfigEndpoints"/>: a confined administrator
/// works in his tenant slice only — reading, desired state, plan view, and the
/// permission gate for applying. Tenant is a native property of tenant-owned
/// resource kinds (its slug in the <c>tenant</c> field); <b>Account</b>,
/// <b>DistributionList</b> and <b>Share</b> are name-bound (the tenant is derived from
/// the domain part of the name). A tenant administrator manages only these kinds —
/// server-wide kinds are off-limits — and privileged roles on accounts belong to
/// server administrators only.
/// </summary>
public static class ConfigTenantScope
{
    private static string? DomainOfAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return null;

        var at = address.LastIndexOf('@');
        // Uses the last '@' and normalizes the domain to lowercase. An address without '@' gives
        // null, so the resource counts as server-wide.
        return at >= 0 ? address[(at + 1)..].Trim().ToLowerInvariant() : null;
    }

    /// <summary>The tenant a resource of this kind belongs to (null = server-wide); domains not in the repository either count as server-wide (then the default visibility applies).</summary>
    public static async Task<System.Guid?> TenantOfAsync(ConfigContext ctx, string kind, string? name, JsonObject? spec)
    {
        if (TenantField.Contains(kind))
            return (await ctx.TenantBySlugAsync(Spec.Str(spec, "tenant")))?.Id;

        var domain = kind switch
        {
            "Account" or "DistributionList" => DomainOfAddress(name),
            "Share" => DomainOfAddress(name.Split('/')[0]),
            _ => null,
        };
        return (await ctx.DomainByNameAsync(domain))?.TenantId;
    }

    /// <summary>Only those resources of a document that a confined administrator is allowed to see/manage (tenant-owned and his tenant); unchanged for server administrators.</summary>
    public static async Task<List<ConfigResource>> FilterAsync(ConfigContext ctx, IEnumerable<ConfigResource> resources)
    {
        var ret = new List<ConfigResource>();
        foreach (var r in resources)
            if (Kinds.Contains(r.Kind) && (await TenantOfAsync(ctx, r.Kind, r.Name, r.Spec)) == ctx.TenantScope)
                ret.Add(r);

        return ret;
    }

    /// <summary>Administrator checks of a desired resource: off-limits kinds are rejected, tenant-owned objects without a tenant get the own tenant, and objects of another tenant (or of an unknown domain) are declined.</summary>
    public static async Task<ConfigIssue?> CheckDesiredAsync(ConfigContext ctx, ConfigResource r)
    {
        if (!Kinds.Contains(r.Kind))
            return ConfigIssue.Error(
                $"Tenant administrators cannot manage {r.Kind} objects (allowed: {string.Join(", ", Kinds.Order(System.StringComparer.Ordinal))}).",
                r.Kind, r.Name, source: r.Source);

        // Fills in the caller's tenant before the ownership check so an omitted tenant passes as
        // the own one. This changes r.Spec in place and needs a non-null TenantScope.
        if (TenantField.Contains(r.Kind) && Spec.Str(r.Spec, "tenant") is null)
            r.Spec["tenant"] = await ctx.TenantSlugAsync(ctx.TenantScope!.Value);

        return await TenantOfAsync(ctx, r.Kind, r.Name, r.Spec) != ctx.TenantScope
            ? ConfigIssue.Error("This object belongs to another tenant (or its domain does not exist); tenant administrators manage only their own tenant.", r.Kind, r.Name, source: r.Source)
            : null;
    }

    /// <summary>Privileged roles: every role except User and TenantAdmin; <c>null</c> counts as not privileged.</summary>
    private static bool IsPrivileged(string? role) => role is not null && !role.Trim().Equals("User", System.StringComparison.OrdinalIgnoreCase) && !role.Trim().Equals("TenantAdmin", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Applying: domains are only adjusted (not created/deleted); accounts with privileged roles are done by server administrators only.</summary>
    public static void CheckPlan(ConfigPlan plan)
    {
        foreach (var change in plan.Changes)
            if (change.Kind == "Domain" && change.Action != ConfigAction.Update)
                plan.Issues.Add(ConfigIssue.Error("Only server administrators create or delete domains.", change.Kind, change.Name));
            else if (change.Kind == "Account")
            {
                var role = change.Current is null ? null : Spec.Str(change.Current, "role");
                // The role after the change is read from the merged spec, so a desired spec
                // without a role keeps the current one.
                var after = change.Desired is null ? null : Spec.Str(ConfigDiff.Merge(change.Current, change.Desired), "role");
                // Checking both sides blocks promotion to and demotion from a privileged role.
                if (IsPrivileged(role) || IsPrivileged(after))
                    plan.Issues.Add(ConfigIssue.Error("Server administrators and compliance auditors are managed by server administrators only.", change.Kind, change.Name, "role"));
            }
    }

    /// <summary>Kinds a tenant administrator may see and change.</summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "Account",
        "DistributionList",
        "Share",
        "Domain",
        "GalVisibilityRule",
        "ResourceAccessRule",
        "Webhook",
    };

    private static readonly HashSet<string> TenantField = new(System.StringComparer.Ordinal)
    {
        "Domain",
        "GalVisibilityRule",
        "ResourceAccessRule",
        "Webhook",
    };
}
