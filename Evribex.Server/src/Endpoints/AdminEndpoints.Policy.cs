/*
 * Registers admin endpoints that empty an account's mailbox, manage the deny-before-auth security
 * rules, and show or clear per-day outbound sending stats and locks. Each handler first calls
 * RequireAdminAsync with a minimum role and returns the guard result unchanged when it is
 * non-null, before touching the store. Rule upserts and deletes are written to the store, then the
 * in-memory HotPathCache is refreshed and, in a cluster, other nodes get a "hotcache"
 * invalidation. The outbound handlers limit non-ServerAdmins to scopes that OutboundScopeFilter
 * reports for their tenant.
 */
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Extension on the admin route group; every route added here inherits the group's prefix and
    /// conventions.
    /// </summary>
    private static void MapPolicyEndpoints(this RouteGroupBuilder group)
    {
        // Needs TenantAdmin, then checks that the target principal exists, that this admin may
        // change it, and that the mailbox belongs to that principal.
        group.MapDelete("/principals/{id:guid}/mailboxes/{mailboxId:guid}/messages", async (
            Guid id,
            Guid mailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;

            var target = await store.GetPrincipalByIdAsync(id, ct);
            if (target is null) return Results.NotFound();
            // A null guard result is taken to mean adminUser was resolved, hence the
            // null-forgiving operator here and in the handlers below.
            if (CannotMutateTarget(adminUser!, target)) return Results.Forbid();

            var mailbox = await store.GetMailboxByIdAsync(mailboxId, ct);
            // A mailbox owned by another principal gets the same 404 as a missing one, so the
            // response does not tell the two cases apart.
            if (mailbox is null || mailbox.PrincipalId != id) return Results.NotFound();

            var messages = await store.ListMessagesInMailboxAsync(mailboxId, false, ct);
            foreach (var message in messages)
            {
                // Messages are deleted one at a time; if a call throws partway, the messages
                // already handled stay deleted.
                await store.SoftDeleteOrExpungeAsync(message.Id, false, ct);
            }

            // The count is the number of messages listed before the loop, not a count confirmed by
            // the store.
            return Results.Ok(new { success = true, deleted = messages.Count });
        })
        .WithSummary("Empty a mailbox of an account");

        group.MapGet("/security-rules", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            // Reading the rule list needs ServerAdmin, the same level as changing it.
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            var rules = await store.ListSecurityRulesAsync(ct);
            return Results.Ok(rules);
        })
        .WithSummary("Get deny-before-auth security rules");

        group.MapPost("/security-rules", async (
            SecurityRule rule,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            // Nur-Permit-Ausnahmen dürfen relayen, und nur für einen LAN-nahen Bereich (/16 bzw. /48 oder enger).
            if ((rule.Permissions & (SecurityPermissionFlags.Submission |
                                     SecurityPermissionFlags.Relay)) != 0)
            {
                // Only rules carrying Submission or Relay reach these checks; rules without either
                // flag are stored with no CIDR validation.
                if (rule.Action != SecurityAction.Allow)
                {
                    return Results.BadRequest(new { error = "RELAY_NEEDS_ALLOW", message = "Relay-Rechte sind nur bei Regeln mit Aktion 'Allow' möglich." });
                }
                var cidrText = (rule.CidrNetwork ?? string.Empty).Trim();
                if (!System.Net.IPNetwork.TryParse(cidrText.Contains('/') ? cidrText : cidrText + (cidrText.Contains(':') ? "/128" : "/32"), out var rangeNet))
                {
                    return Results.BadRequest(new { error = "INVALID_CIDR", message = "Ungültiges CIDR-Netzwerk." });
                }
                int minPrefix = rangeNet.BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? 48 : 16;
                if (rangeNet.PrefixLength < minPrefix)
                {
                    return Results.BadRequest(new { error = "RELAY_RANGE_TOO_WIDE", message = $"Relay-Rechte nur für Bereiche ab /{minPrefix} (engere Netze), nicht für {cidrText}." });
                }
            }

            // The store write comes first so that the cache refresh below reads the new rule set.
            await store.UpsertSecurityRuleAsync(rule, ct);

            // Instantly refresh memory hot cache rule list
            await hotCache.RefreshAsync(ct);
            // Without the broadcast, other cluster nodes would keep enforcing their old cached
            // rule list.
            if (cluster.IsClusterActive)
            {
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            }

            return Results.Ok(rule);
        })
        .WithSummary("Upsert a security rule");

        group.MapDelete("/security-rules/{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            HotPathCache hotCache,
            IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            // The handler does not check whether a rule with this id existed; it reports success
            // once the store call returns.
            await store.DeleteSecurityRuleAsync(id, ct);

            // Instantly refresh memory hot cache rule list
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive)
            {
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            }

            return Results.Ok(new { success = true });
        })
        .WithSummary("Delete a security rule");

        group.MapGet("/outbound-stats", async (
            int? days,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;

            // Days default to 14 and are clamped to 1..90: days=0 becomes 1 and days=200 becomes
            // 90, so days=7 starts the window seven days before today's UTC date.
            var from = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-Math.Clamp(days ?? 14, 1, 90));
            var stats = await store.GetOutboundStatsSinceAsync(from, ct);

            // Non-ServerAdmins only see scopes of accounts in their own tenant.
            var own = new List<OutboundDailyStat>();
            // ServerAdmins receive every row unfiltered.
            if (AdminRoles.IsServerAdmin(adminUser!))
            {
                own.AddRange(stats);
            }
            else
            {
                // The filter is built once per request, then asked about each row's ScopeKey in
                // turn.
                var scope = await OutboundScopeFilter.CreateAsync(store, adminUser!.TenantId, ct);
                foreach (var s in stats)
                {
                    if (await scope.ContainsAsync(s.ScopeKey, ct))
                    {
                        own.Add(s);
                    }
                }
            }

            // Resolve account names for account-scoped rows in one pass (few distinct ids).
            var names = new Dictionary<Guid, string?>();
            var result = new List<OutboundStatViewDto>(own.Count);
            foreach (var s in own)
            {
                string? accountName = null;
                // AccountIdOf yields null for scopes that are not account-scoped, so those rows
                // keep a null account name.
                var accountId = OutboundLockScopes.AccountIdOf(s.ScopeKey);
                if (accountId is { } pid)
                {
                    // Null names are cached too, so a principal that no longer exists is looked up
                    // only once per request.
                    if (!names.TryGetValue(pid, out accountName))
                    {
                        accountName = (await store.GetPrincipalByIdAsync(pid, ct))?.Name;
                        names[pid] = accountName;
                    }
                }
                result.Add(new OutboundStatViewDto(s.Date, s.ScopeKey, s.RecipientCount, s.AlertFlag, s.IsExempt, accountName));
            }
            return Results.Ok(result);
        })
        .WithSummary("Get per-day outbound stats");

        group.MapPost("/outbound-stats/clear-lock", async (
            ClearOutboundLockDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;

            // A missing ScopeKey becomes an empty string instead of null before the scope is
            // resolved.
            var key = (req.ScopeKey ?? string.Empty).Trim();
            // Resolve the account behind the scope once (null for a domain scope).
            var account = await OutboundLockScopes.AccountOfAsync(store, key, ct);

            // Non-ServerAdmins may only unlock locks of accounts in their own tenant,
            // and only their own locks or their own domain scope.
            if (!AdminRoles.IsServerAdmin(adminUser!))
            {
                var scope = await OutboundScopeFilter.CreateAsync(store, adminUser!.TenantId, ct);
                // The key is the admin's own when it is "user:" plus their name, or "user:" plus
                // their id in "N" format (32 hex digits, no hyphens), compared case-insensitively,
                // or when it resolves to the admin's own account.
                var ownLockKey = key.Equals("user:" + adminUser.Name, StringComparison.OrdinalIgnoreCase)
                                 || key.Equals($"user:{adminUser.Id:N}", StringComparison.OrdinalIgnoreCase)
                                 || (account?.Id == adminUser.Id);
                // Any other key must fall inside the admin's tenant scope, otherwise the handler
                // returns 403 with a German and an English message.
                if (!ownLockKey && !await scope.ContainsAsync(key, ct))
                {
                    return Results.Json(new
                    {
                        error = "FORBIDDEN_SCOPE",
                        message = "Diese Versandsperre kann nur ein ServerAdmin aufheben.",
                        messageEn = "Only a server administrator can clear this sending lock."
                    }, statusCode: StatusCodes.Status403Forbidden);
                }
                // Resolved for a foreign tenant: ignore, so no cross-tenant cascade happens.
                if (account is not null && account.TenantId != adminUser.TenantId) account = null;
            }

            // The account passed here may have been set to null above for a foreign tenant, which
            // limits which keys get cleared.
            var keys = await OutboundLockScopes.KeysToClearAsync(store, key, account, ct);

            // Reset today's AlertFlag for every scope of this account, so the application
            // itself flips the Caps-Übersicht back to "Blocked" when something still holds.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var stats = await store.GetOutboundStatsSinceAsync(today, ct);
            // Only today's rows for the cleared keys that have a non-empty AlertFlag are
            // rewritten; rows with no flag are left untouched.
            foreach (var s in stats.Where(s => s.Date == today && keys.Contains(s.ScopeKey) && !string.IsNullOrEmpty(s.AlertFlag)))
            {
                // The with-expression copies the stat record, changing only AlertFlag before the
                // upsert.
                await store.UpsertOutboundDailyStatAsync(s with { AlertFlag = string.Empty }, ct);
            }

            // Keys are sorted case-insensitively so the response lists cleared scopes in a stable
            // order.
            var clearedList = keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            return Results.Ok(new
            {
                success = true,
                clearedScopes = clearedList
            });
        })
        .WithSummary("Clear an account's rate lock and legacy lockouts");
    }
}
