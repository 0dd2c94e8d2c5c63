/*
 * Admin HTTP handlers for renaming a domain, listing principals, resolving a batch of IPs to
 * countries and building a server status dashboard. Each handler first calls RequireAdminAsync
 * with a minimum role and returns its deny result unchanged when one is produced. Renaming goes
 * through DomainRenameService, then refreshes HotPathCache, signals other cluster nodes and
 * publishes an admin event. The status overview reads domains, principals, security rules and the
 * active queue from the store and merges them with login and traffic summaries into a single
 * anonymous JSON object.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage.Caching;
using System.Threading.Tasks;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    internal static async Task<IResult> RenameDomain(Guid id, RenameDomainDto req, HttpContext http, IMailStore store,
        DomainRenameService renamer, HotPathCache hotCache, IClusterCoordinator cluster, IMailEventBus eventBus, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        // The checks run in a set order: admin role, then 404 for an unknown id, then Forbid when
        // the target is out of reach, and last the server-admin requirement. A tenant admin who
        // passes the first three checks still gets the ServerAdminOnly result.
        var (adminUser, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (deny is not null) return deny;
        var domain = await store.GetDomainByIdAsync(id, ct);
        if (domain is null) return Results.NotFound();
        if (CannotMutateTarget(adminUser!, domain)) return Results.Forbid();
        if (!AdminRoles.IsServerAdmin(adminUser!))
            return TenantScopeGuard.ServerAdminOnly("Domains umbenennen");

        try
        {
            var result = await renamer.RenameAsync(id, req.NewName, req.KeepOldAsAlias, ct);

            // The local cache is refreshed before the "hotcache" invalidation goes to other nodes,
            // and only after a successful rename. Only DomainRenameException is turned into a 400
            // here; errors from the cache, cluster or event bus propagate.
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
            // Example message: "Domain a.test renamed to b.test by root: 3 addresses, 2 accounts,
            // a.test kept as alias domain." Without the alias flag it ends after "accounts" with a
            // period.
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Admin",
                $"Domain {result.OldName} renamed to {result.NewName} by {adminUser!.Name}: " +
                $"{result.AddressesRenamed} addresses, {result.AccountsRenamed} accounts" +
                (result.OldNameKeptAsAlias ? $", {result.OldName} kept as alias domain." : ".")));

            return Results.Ok(result);
        }
        catch (DomainRenameException ex)
        {
            return Results.BadRequest(new { code = ex.Code, message = ex.Message });
        }
    }

    // ---------------------------------------------------------- listing:

    internal static async Task<IResult> ListPrincipals(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
        Guid? domainId, CancellationToken ct)
    {
        var (admin, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (deny is not null) return deny;
        // Non-server admins are limited to their own tenant; server admins pass null as the tenant
        // filter.
        Guid? tenant = admin!.Role != AdminRole.ServerAdmin ? admin.TenantId : null;
        var items = await store.ListPrincipalsAsync(tenant, domainId, false, ct);
        // GetService returns null when IdentitySourceService is not registered, and localUsername
        // is then null for every entry.
        var identitySources = http.RequestServices.GetService<IdentitySourceService>();
        // Rooms, aliases and shared mailboxes are dropped. The TOTP secret and the public key are
        // reduced to "is set" booleans, so neither value appears in the response.
        return Results.Ok(items
            .Where(u => u.Type != PrincipalType.Room
                     && u.Type != PrincipalType.Alias
                     && u.Type != PrincipalType.SharedMailbox)
            .Select(u => new
            {
                u.Id, u.TenantId, u.DomainId,
                type = u.Type.ToString(), u.Name,
                localUsername = identitySources?.GetLocalUsername(u.Id),
                u.DisplayName,
                role = u.Role.ToString(),
                u.IsActive, u.QuotaBytes, u.UsedBytes, u.OutboundDailyLimit, u.IsBulkExempt,
                u.ForwardAddress, u.ForwardKeepOriginal, u.VacationEnabled,
                listMode = u.ListMode.ToString(),
                totpConfigured = !string.IsNullOrEmpty(u.TotpSecret),
                e2eArmored = !string.IsNullOrEmpty(u.PublicEncryptionKeyPem),
                u.LastLogonAtUtc, u.CreatedAtUtc,
            }));
    }

    internal static async Task<IResult> GetGeoIpLookup(string ips, HttpContext http, IMailStore store,
        WebAuthnAndStepUpService auth, GeoIpService geo, CancellationToken ct)
    {
        var (_, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (deny is not null) return deny;

        var result = new Dictionary<string, GeoIpCountryDto>();
        foreach (var raw in (ips ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().Take(200))
            result[raw] = geo.Lookup(raw);

        // The available flag is returned next to the results, so callers can tell an unavailable
        // GeoIP source apart from addresses that simply have no match.
        return Results.Ok(new { available = geo.IsAvailable, results = result });
    }

    // ---------------------------------------------------------- status overview:

    internal static async Task<IResult> GetStatusOverview(HttpContext http, IMailStore store,
        WebAuthnAndStepUpService auth, MessageTraceService trace, LoginActivityService logins,
        CancellationToken ct)
    {
        var (_, deny) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (deny is not null) return deny;

        var domains = await store.ListDomainsAsync(null, ct);
        // Soft-deleted principals are excluded before any counting, so every figure below covers
        // live principals only.
        var principals = (await store.ListPrincipalsAsync(null, null, false, ct))
            .Where(p => !p.DeletedAtUtc.HasValue).ToList();
        var users = principals.Where(p => p.Type == PrincipalType.User).ToList();
        var rules = await store.ListSecurityRulesAsync(ct);
        // The queue read is capped at 500 entries, so queueDueNow never exceeds 500.
        var queue = await store.ListActiveQueueAsync(500, ct);

        var loginActivity = logins.GetSummary(null, null, 30, activeOnly: true);
        var now = DateTimeOffset.UtcNow;

        var activeDomains = domains.Count(d => d.IsActive);
        var activeUsers = users.Count(p => p.IsActive);
        var groups = principals.Count(p => p.Type == PrincipalType.DistributionList);
        var totalUsedBytes = users.Sum(p => p.UsedBytes);
        var totalQuotaBytes = users.Sum(p => p.QuotaBytes);
        // neverLoggedIn also counts users whose last logon is more than 30 days old, not only
        // those who have never logged on.
        var never = users.Count(p => p.LastLogonAtUtc is null || p.LastLogonAtUtc < now.AddDays(-30));
        var dueDelivery = queue.Count;

        var topUsers = users.OrderByDescending(p => p.UsedBytes).Take(10)
            .Select(p => new { principalId = p.Id, name = p.Name, usedBytes = p.UsedBytes, quotaBytes = p.QuotaBytes, lastLogonAtUtc = p.LastLogonAtUtc });

        // Usage is grouped per domain across users only. A domain id with no matching domain is
        // shown as "?", and the ten largest domains by used bytes are kept.
        var topDomains = users.GroupBy(p => p.DomainId)
            .Select(g => new
            {
                domain = domains.FirstOrDefault(d => d.Id == g.Key)?.Name ?? "?",
                accounts = g.Count(),
                usedBytes = g.Sum(p => p.UsedBytes),
            })
            .OrderByDescending(x => x.usedBytes)
            .Take(10);

        var traffic = trace.GetTrafficStats(null, null, 30, activeOnly: true);

        var dto = new
        {
            summary = new
            {
                activeDomains,
                totalUsers = users.Count,
                activeUsers,
                groups,
                usedBytes = totalUsedBytes,
                quotaBytes = totalQuotaBytes,
                neverLoggedIn = never,
                queueDueNow = dueDelivery,
                topUsers,
                topDomains,
            },
            mailTraffic = traffic,
            loginSecurity = new
            {
                successLogins30d = loginActivity.SuccessLogins30d,
                failedLogins24h = loginActivity.FailedLogins24h,
                failedLogins30d = loginActivity.FailedLogins30d,
                distinctIps30d = loginActivity.DistinctIps30d,
                recent = loginActivity.Recent,
                topFailedIps = loginActivity.TopFailedIps.Select(x => new { sourceIp = x.Item1, failedCount = x.Item2 }),
            },
            securityRules = rules.Where(r => r.IsAutoBan
                                                ? (r.ExpiresAtUtc is null || r.ExpiresAtUtc > now)
                                                : r.Action.ToString() != "Allow")
                .OrderByDescending(r => r.CreatedAtUtc).Take(50)
                .Select(r => new { name = r.Name, cidrNetwork = r.CidrNetwork, action = r.Action.ToString(), isAutoBan = r.IsAutoBan, comment = r.Comment, expiresAtUtc = r.ExpiresAtUtc, createdAtUtc = r.CreatedAtUtc }),
        };
        return Results.Ok(dto);
    }
}
