/*
 * Resolves a domain, account or API key, alias or outbound route from an id or name, checks that
 * it exists and that the caller may remove it, and then either stops (dry run) or removes it. The
 * result is a tuple of success flag, HTTP-style status code and error text. Domains and principals
 * are deactivated by upserting changed copies rather than being removed. Store-backed changes end
 * with a hot-path cache refresh and, when clustering is active, an invalidation broadcast. Routes
 * are changed through the SMTP queue settings service instead.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class CliManagementEndpoints
{
    private static async Task<(bool Ok, int StatusCode, string? Error)> DryRunOrExecuteDeleteAsync(
        Principal caller, string canonical, string idOrName, bool dryRun,
        IMailStore store, SmtpQueueSettingsService smtpSvc, SharingService? sharing, HotPathCache hotCache, IClusterCoordinator cluster,
        CancellationToken ct)
    {
        // A null tenant lets a server admin list every tenant's domains and skips the tenant
        // checks below; every other role is confined to its own tenant.
        var tenantId = caller.Role == AdminRole.ServerAdmin ? (Guid?)null : caller.TenantId;
        var key = idOrName.Trim();

        switch (canonical)
        {
            case "Domain":
            {
                var domains = await store.ListDomainsAsync(tenantId, ct).ConfigureAwait(false);
                // A key that parses as a Guid is matched only against Id, so a domain whose name
                // looks like a Guid cannot be found by that name.
                var target  = Guid.TryParse(key, out var did)
                    ? domains.FirstOrDefault(d => d.Id == did)
                    : domains.FirstOrDefault(d => d.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (target is null) return (false, 404, $"Domain '{key}' not found.");
                if (dryRun) return (true, 200, null);
                // The domain record stays in the store and is only marked inactive.
                await store.UpsertDomainAsync(target with { IsActive = false }, ct).ConfigureAwait(false);
                if (sharing is not null) await sharing.RemoveGrantsOfDomainAsync(target.Id, ct).ConfigureAwait(false);
                // The local cache is refreshed before the other nodes are told to invalidate
                // theirs.
                await hotCache.RefreshAsync(ct).ConfigureAwait(false);
                if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct).ConfigureAwait(false);
                return (true, 200, null);
            }

            case "Account":
            case "ApiKey":
            {
                // Both labels share this lookup, and canonical is not compared with target.Type,
                // so it only shapes the not-found message.
                Principal? target = Guid.TryParse(key, out var pid)
                    ? await store.GetPrincipalByIdAsync(pid, ct).ConfigureAwait(false)
                    : await store.GetPrincipalByAddressAsync(key.ToLowerInvariant(), ct).ConfigureAwait(false);
                // A principal that is already soft-deleted is reported exactly like a missing one.
                if (target is null || target.DeletedAtUtc.HasValue)
                    return (false, 404, $"{canonical} '{key}' not found.");
                // Self-deletion is refused before any permission check, so it yields 400 even when
                // the caller lacks rights.
                if (target.Id == caller.Id) return (false, 400, "Cannot delete the currently authenticated credential.");
                // For tenant-scoped callers, a principal in another tenant yields 403 here, unlike
                // the 404 the alias case gives.
                if (tenantId is not null && (target.TenantId != tenantId.Value || !AdminRoles.CanManagePrincipal(caller, target)))
                    return (false, 403, "Insufficient permissions.");
                var lockout = await AdminEndpoints.CheckAdminLockoutReasonAsync(store, caller, target, target.Role, false, target.Type, ct).ConfigureAwait(false);
                // A lockout reason becomes a 409 carrying the reason's second element as the
                // message.
                if (lockout is { } why) return (false, 409, why.Item2);
                if (dryRun) return (true, 200, null);

                var addresses = await store.ListAddressesAsync(target.Id, ct).ConfigureAwait(false);
                // Secondary addresses are deleted outright, while the primary is kept but
                // disabled.
                foreach (var a in addresses) if (!a.IsPrimary) await store.DeleteAddressAsync(a.Address, ct).ConfigureAwait(false);
                   else await store.UpsertAddressAsync(a with { IsEnabled = false }, ct).ConfigureAwait(false);
                if (target.Type == PrincipalType.ApiKey)
                {
                    var appPasswords = await store.ListAppPasswordsAsync(target.Id, ct).ConfigureAwait(false);
                    foreach (var appPw in appPasswords) await store.DeleteAppPasswordAsync(appPw.Id, ct).ConfigureAwait(false);
                }
                // The DeletedAtUtc stamp is what makes later lookups of this principal return 404
                // at the check above.
                await store.UpsertPrincipalAsync(target with {
                    IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow
                }, ct).ConfigureAwait(false);
                if (sharing is not null) await sharing.RemoveGrantsOfPrincipalAsync(target.Id, ct).ConfigureAwait(false);
                await hotCache.RefreshAsync(ct).ConfigureAwait(false);
                if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct).ConfigureAwait(false);
                return (true, 200, null);
            }

            case "Alias":
            {
                var addr = await store.GetPrincipalByAddressAsync(key.ToLowerInvariant(), ct).ConfigureAwait(false);
                // A tenant mismatch is reported as not found.
                if (addr is null || (tenantId is not null && addr.TenantId != tenantId.Value))
                    return (false, 404, $"Alias '{key}' not found.");
                if (addr.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                    return (false, 400, $"'{key}' is a primary mailbox address, not a secondary alias.");
                if (dryRun) return (true, 200, null);
                // Only the address entry is removed, and the owning principal and its sharing
                // grants are left untouched.
                await store.DeleteAddressAsync(key.ToLowerInvariant(), ct).ConfigureAwait(false);
                await hotCache.RefreshAsync(ct).ConfigureAwait(false);
                if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct).ConfigureAwait(false);
                return (true, 200, null);
            }

            case "Route":
            {
                if (caller.Role != AdminRole.ServerAdmin)
                    return (false, 403, "Managing outbound routes requires ServerAdmin privileges.");

                var routes     = smtpSvc.GetSnapshot().OutboundCustomRoutes.ToList();
                // Matching on either Id or Domain means one domain key can remove several routes,
                // and the count only decides the 404.
                var removed    = routes.RemoveAll(r => string.Equals(r.Id.ToString(), key, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(r.Domain, key, StringComparison.OrdinalIgnoreCase));
                if (removed == 0) return (false, 404, $"Route '{key}' not found.");
                if (dryRun) return (true, 200, null);

                // The pruned list is passed in the routes position of the settings DTO; no
                // hot-cache refresh or broadcast follows.
                var (ok, err, _) = await smtpSvc.UpdateAsync(new UpdateSmtpQueueSettingsDto(
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null,
                    false, null, null, routes,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null), ct).ConfigureAwait(false);
                // A rejected update is mapped to 400 with the service's error text.
                if (!ok) return (false, 400, err);
                return (true, 200, null);
            }

            default:
                // The switch compares case-sensitively, so any differently cased kind name also
                // lands here.
                return (false, 400, $"Object type '{canonical}' cannot be deleted.");
        }
    }
}
