/*
 * Registers two read-only admin GET routes that each assemble a one-request diagnostic snapshot,
 * one for a single principal and one for a domain. Each handler first passes through
 * RequireAdminAsync. It then loads the entity, answering 404 when it is missing and 403 when a
 * non-ServerAdmin reaches into another tenant. Next it gathers figures from IMailStore,
 * LoginActivityService and MessageTraceService and shapes them into anonymous objects for the JSON
 * response. The user view filters by a lowercased address set, and the domain view filters by the
 * lowercased domain name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Extension method meant to be called during endpoint setup; both routes share the group
    /// created below, so they share its prefix, tag and authorization requirement.
    /// </summary>
    public static void MapAdminUserAndDomainOverviewEndpoints(this IEndpointRouteBuilder app)
    {
        // The host's scheme signs the session's principal in, so an anonymous call is refused with
        // 401 before any handler runs; each handler still checks the admin role (RequireAdminAsync).
        var r = app.MapGroup("/api/admin")
           .WithTags("Admin")
           .RequireAuthorization();

        // --------------------------------------------------------------------
        // Per-user 360° diagnostic view. Aggregates everything an admin might
        // want about one mailbox in a single round-trip so the UI doesn't
        // have to fan out across several endpoints:
        //   - quota / used / mailbox statistics
        //   - login-activity summary scoped to this username's addresses
        //   - today's outbound usage
        //   - message-trace rollup across this user's addresses (30 days)
        //   - custom security rules referencing this user
        //
        // Tenant-scoped: non-superadmins can only open this for users in
        // their own tenant, otherwise 403.
        // --------------------------------------------------------------------
        r.MapGet("/users/{id:guid}/overview", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MessageTraceService trace,
            LoginActivityService logins,
            CancellationToken ct) =>
        {
            // The tuple gives either an admin or a ready-made denial result; adminUser is only
            // used after deny has been checked for null. TenantAdmin is passed as the minimum
            // role, and ServerAdmin is distinguished further down.
            var (adminUser, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;

            var u = await store.GetPrincipalByIdAsync(id, ct);
            // A soft-deleted principal is treated as absent, so it yields 404 rather than a view
            // built from its leftover data.
            if (u is null || u.DeletedAtUtc is not null) return Results.NotFound();
            // The 404 check comes first, so an unknown id gives 404 to every admin, while an
            // existing user in another tenant gives 403 to a non-ServerAdmin.
            if (adminUser.Role != AdminRole.ServerAdmin && u.TenantId != adminUser.TenantId)
                return Results.Forbid();

            var addresses = await store.ListAddressesAsync(u.Id, ct);
            var addressList = addresses
                .Select(a => a.Address)
                .Append(u.Name)
                .Select(a => a.ToLowerInvariant())
                .Distinct()
                .ToArray();

            // Only User-type principals get their mailboxes listed. Other types get an empty
            // array, so the counts and sums below come out as zero.
            var mailboxes = u.Type == PrincipalType.User
                ? await store.ListMailboxesAsync(u.Id, ct)
                : Array.Empty<Mailbox>();

            // Outbound stats of the last 30 days; only today's figure is reported.
            var outbound = await store.GetOutboundStatsSinceAsync(
                DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-30)), ct);
            // Built in the same "user:<lowercase name>" form as outbound ScopeKey values, and
            // compared case-insensitively when picking today's row.
            var userKey = $"user:{u.Name.ToLowerInvariant()}";

            var rules = await store.ListSecurityRulesAsync(ct);
            // Passing null for the domain argument scopes the summary by addresses alone.
            var logActivity = logins.GetSummary(addressList, null, 25, includeDeviceSignature: false);
            // Rules are later matched against these IPs by exact string equality with CidrNetwork,
            // so only a rule whose network text equals the reported IP text is picked up.
            var failedIps = logActivity.TopFailedIps.Select(static x => x.Ip).ToHashSet();

            // Counts are cast to long before summing, so the totals are long. topMailboxes holds
            // the five largest by TotalBytes, or fewer if the user has fewer mailboxes.
            var ev = new {
                name = u.Name,
                quotaBytes = u.QuotaBytes,
                usedBytes = u.UsedBytes,
                lastLogonAt = u.LastLogonAtUtc,
                createdAt = u.CreatedAtUtc,
                outboundDailyLimit = u.OutboundDailyLimit,
                mailboxCount = mailboxes.Count,
                messageCount = mailboxes.Sum(m => (long)m.MessageCount),
                unseenCount = mailboxes.Sum(m => (long)m.UnseenCount),
                totalMailboxBytes = mailboxes.Sum(m => m.TotalBytes),
                topMailboxes = mailboxes
                    .OrderByDescending(m => m.TotalBytes)
                    .Take(5)
                    .Select(m => new { name = m.Name, messageCount = m.MessageCount, totalBytes = m.TotalBytes }),
            };
            var traffic = trace.GetTrafficStats(addressList, null, 30, false);
            // Today is taken as the UTC date, matching the UTC cut-off used for the 30-day query.
            var todayOutbound = outbound.Where(s => s.Date == DateOnly.FromDateTime(DateTime.UtcNow)).ToList();
            var today = todayOutbound.FirstOrDefault(s => s.ScopeKey.Equals(userKey, StringComparison.OrdinalIgnoreCase));

            // outboundToday uses the row whose key is exactly userKey. Failing that, it sums
            // today's rows whose ScopeKey contains the name anywhere, giving 0 if none do. A
            // security rule is included when its CidrNetwork equals a top-failed IP, or when its
            // Comment contains "@<lowercase name>"; a null comment counts as empty.
            return Results.Ok(new
            {
                user = ev,
                trafficLast30 = traffic,
                outboundToday = today is not null
                    ? today.RecipientCount
                    : todayOutbound.Where(s => s.ScopeKey.Contains(u.Name, StringComparison.OrdinalIgnoreCase)).Sum(s => s.RecipientCount),
                login = new
                {
                    last30Success = logActivity.SuccessLogins30d,
                    last24Failed  = logActivity.FailedLogins24h,
                    last30Failed  = logActivity.FailedLogins30d,
                    distinctIps   = logActivity.DistinctIps30d,
                    recent        = logActivity.Recent,
                    devices       = logActivity.Devices,
                    topFailedIps  = logActivity.TopFailedIps.Select(x => new { ip = x.Ip, count = x.Count }),
                },
                securityRules = rules
                    .Where(r => failedIps.Contains(r.CidrNetwork)
                        || (r.Comment ?? "").Contains($"@{u.Name.ToLowerInvariant()}", StringComparison.OrdinalIgnoreCase))
                    .Select(r => new { name = r.Name, cidr = r.CidrNetwork, action = r.Action.ToString(), autoBan = r.IsAutoBan, comment = r.Comment, expiresAt = r.ExpiresAtUtc, createdAt = r.CreatedAtUtc }),
            });
        });

        // --------------------------------------------------------------------
        // Per-domain 360° diagnostic view. Counterpart to the user overview
        // above: aggregates principal counts, mailbox storage, login activity
        // scoped to anything @<domain>, traffic, and outbound stats for one
        // domain in a single round-trip.
        // --------------------------------------------------------------------
        r.MapGet("/domains/{id:guid}/overview", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MessageTraceService trace,
            LoginActivityService logins,
            CancellationToken ct) =>
        {
            var (adminUser, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;

            var d = await store.GetDomainByIdAsync(id, ct);
            if (d is null) return Results.NotFound();
            // Same tenant rule as the user view: only ServerAdmin may open a domain outside its
            // own tenant.
            if (adminUser.Role != AdminRole.ServerAdmin && d.TenantId != adminUser.TenantId)
                return Results.Forbid();

            // Lowercased because the outbound scope key below is compared with plain ==, which is
            // case-sensitive.
            var dn = d.Name.ToLowerInvariant();
            // The in-memory filter drops any principal with DeletedAtUtc set, whatever the store
            // returns.
            var principals = (await store.ListPrincipalsAsync(d.TenantId, d.Id, includeDeleted: false, ct))
                .Where(p => p.DeletedAtUtc is null)
                .ToList();
            // Only User-type principals feed the storage and activity figures. Aliases are counted
            // separately, and any other type is counted in neither.
            var users      = principals.Where(p => p.Type == PrincipalType.User).ToList();
            // With no users, both sums are 0. totalQuotaBytes is the sum of per-user quotas,
            // reported alongside the domain's own QuotaBytes.
            var totalUsedBytes  = users.Sum(p => p.UsedBytes);
            var totalQuotaBytes = users.Sum(p => p.QuotaBytes);

            var outbound = await store.GetOutboundStatsSinceAsync(
                DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-30)), ct);
            // Keeps rows keyed exactly "domain:@<dn>", for example "domain:@example.org". All 30
            // days of these are summed in the response.
            var domainOutbound = outbound.Where(s => s.ScopeKey == $"domain:@{dn}").ToList();

            var rules   = await store.ListSecurityRulesAsync(ct);
            // Unlike the user view, rules are tied to the domain only through their comment text
            // containing "@<dn>", case-insensitively; no IP matching is done.
            var domainRules = rules
                .Where(r => (r.Comment ?? "").Contains($"@{dn}", StringComparison.OrdinalIgnoreCase))
                .Select(r => new { name = r.Name, cidr = r.CidrNetwork, action = r.Action.ToString(), autoBan = r.IsAutoBan, comment = r.Comment, expiresAt = r.ExpiresAtUtc, createdAt = r.CreatedAtUtc });

            // Null addresses and the domain name scope the summary to the whole domain.
            var logActivity = logins.GetSummary(null, dn, 25, false);

            // inactive30d counts users who never logged on or whose last logon is older than 30
            // days: a logon 31 days ago counts, 29 days ago does not. topUsersByStorage keeps at
            // most eight users, largest UsedBytes first.
            var ev = new {
                name = d.Name,
                quotaBytes = d.QuotaBytes,
                maxAccounts = d.MaxAccounts,
                total      = users.Count,
                activeUsers = users.Count(p => p.IsActive),
                aliasesAndDistros = principals.Count(p => p.Type == PrincipalType.Alias),
                totalUsedBytes,
                totalQuotaBytes,
                inactive30d = users.Count(p => p.LastLogonAtUtc is null || p.LastLogonAtUtc < DateTimeOffset.UtcNow.AddDays(-30)),
                topUsersByStorage = users
                    .OrderByDescending(p => p.UsedBytes)
                    .Take(8)
                    .Select(p => new { userId = p.Id, name = p.Name, usedBytes = p.UsedBytes, quotaBytes = p.QuotaBytes, lastLogonAt = p.LastLogonAtUtc }),
            };

            // The login block mirrors the user view's but omits devices.
            return Results.Ok(new
            {
                domain = ev,
                trafficLast30 = trace.GetTrafficStats(null, dn, 30, false),
                outboundLast30 = domainOutbound.Sum(s => s.RecipientCount),
                login = new
                {
                    last30Success = logActivity.SuccessLogins30d,
                    last24Failed  = logActivity.FailedLogins24h,
                    last30Failed  = logActivity.FailedLogins30d,
                    distinctIps   = logActivity.DistinctIps30d,
                    recent        = logActivity.Recent,
                    topFailedIps  = logActivity.TopFailedIps.Select(x => new { ip = x.Ip, count = x.Count }),
                },
                securityRules = domainRules,
            });
        });
    }
}
