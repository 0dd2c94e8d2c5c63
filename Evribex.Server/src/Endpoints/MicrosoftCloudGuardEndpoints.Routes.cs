/*
 * Exposes admin HTTP endpoints over a Microsoft cloud access guard: a full view, usage totals, a
 * server-wide policy update and per-domain block overrides. Every handler first calls
 * AdminEndpoints.RequireAdminAsync with the ServerAdmin role and returns its denial result
 * unchanged when one comes back. ScopeAsync cuts the guard's access records down to the caller's
 * tenant unless the caller's role is ServerAdmin, and both the summary and BuildViewAsync work
 * from that cut. Writes pass a mutating callback to guard.UpdateSettingsAsync, are audited only
 * when a value really changed, and answer with a freshly built view.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Microsoft cloud access controls and monitoring.
/// The server-wide policy requires a platform admin; per-domain overrides and
/// the account snapshot require a full admin and are limited to the caller's tenant.
/// </summary>
public static class MicrosoftCloudGuardEndpoints
{
    public static void MapMicrosoftCloudGuardEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below sits under this prefix, so the empty pattern maps to the prefix
        // itself.
        var group = app.MapGroup("/api/admin/microsoft-cloud");

        // Full snapshot: settings + range feed state + observed accounts (first 500).
        group.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MicrosoftCloudAccessService guard, CancellationToken ct) =>
        {
            // A non-null denied result ends the request here, which is why adminUser is
            // dereferenced with the null-forgiving operator afterwards.
            var (adminUser, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;

            var view = await BuildViewAsync(adminUser!, store, guard, ct);
            return Results.Ok(view);
        });

        // Totals over the access records visible to the caller.
        group.MapGet("/summary", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MicrosoftCloudAccessService guard, CancellationToken ct) =>
        {
            var (adminUser, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;

            // Distinct accounts are compared ordinally, so names differing only in case count
            // twice; lastSeenUtc is null for an empty list because Max would throw on no records.
            var (_, visible) = await ScopeAsync(adminUser!, store, guard, ct);
            return Results.Ok(new
            {
                distinctAccounts = visible.Select(r => r.Account).Distinct(StringComparer.Ordinal).Count(),
                accessed = visible.Sum(r => r.Count),
                blocked = visible.Sum(r => r.BlockedCount),
                lastSeenUtc = visible.Count == 0 ? (DateTimeOffset?)null : visible.Max(r => r.LastSeenUtc)
            });
        });

        // Policy. Only keys present in the body are changed.
        group.MapPut("/settings", async (MicrosoftCloudGuardSettingsDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MicrosoftCloudAccessService guard,
            SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (adminUser, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;

            // The old flags are captured before the update so the audit entry can show what
            // changed.
            var before = guard.Settings;
            bool oldBlock = before.BlockByDefault;
            bool oldDns = before.ReverseDnsEnabled;
            // Only fields present in the body are applied; a body carrying just
            // ReverseDnsEnabled=false leaves BlockByDefault as it was.
            var updated = await guard.UpdateSettingsAsync(cur =>
            {
                if (req.BlockByDefault is { } b) cur.BlockByDefault = b;
                if (req.ReverseDnsEnabled is { } d) cur.ReverseDnsEnabled = d;
                return cur;
            }, ct);

            // A PUT that sends the current values, or no fields, writes no audit entry.
            if (updated.BlockByDefault != oldBlock || updated.ReverseDnsEnabled != oldDns)
            {
                audit.Record(adminUser!.Name, "MicrosoftCloudGuard.PolicyChanged", "server default", http.Connection.RemoteIpAddress,
                    $"BlockByDefault {oldBlock} -> {updated.BlockByDefault}, ReverseDns {oldDns} -> {updated.ReverseDnsEnabled}");
            }

            return Results.Ok(await BuildViewAsync(adminUser!, store, guard, ct));
        });

        // Per-domain override within the caller's scope.
        group.MapPut("/domains/{domainId:guid}", async (Guid domainId, MicrosoftCloudDomainDto req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MicrosoftCloudAccessService guard,
            SecurityAuditLogService audit, CancellationToken ct) =>
        {
            var (adminUser, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (denied is not null) return denied;

            var domain = await store.GetDomainByIdAsync(domainId, ct);
            // An unknown id and a domain of another tenant both give 404, so a tenant-scoped
            // caller cannot tell them apart.
            if (domain is null || (adminUser!.Role != AdminRole.ServerAdmin && domain.TenantId != adminUser.TenantId))
                return Results.NotFound();

            // Null here means no override exists, which Describe reports as "server default".
            bool? old = guard.Settings.Domains.TryGetValue(domain.Id, out var cur) ? cur : null;
            await guard.UpdateSettingsAsync(cur =>
            {
                // A null Block deletes the override so the domain falls back to the server-wide
                // BlockByDefault.
                if (req.Block is { } b) cur.Domains[domain.Id] = b;
                else cur.Domains.Remove(domain.Id);
                return cur;
            }, ct);
            // Nullable comparison: old null with a null request, or true with true, records
            // nothing.
            if (old != req.Block)
            {
                audit.Record(adminUser!.Name, "MicrosoftCloudGuard.PolicyChanged", domain.Name, http.Connection.RemoteIpAddress,
                    $"Block {Describe(old)} -> {Describe(req.Block)} (effective: {(guard.IsBlocked(domain.Id) ? "blocked" : "allowed")})",
                    domain.TenantId);
            }

            return Results.Ok(await BuildViewAsync(adminUser!, store, guard, ct));
        });
    }

    private static string Describe(bool? b) => b switch { true => "block", false => "allow", _ => "server default" };

    /// <summary>
    /// Resolves the caller's visible domains and restricts access records to
    /// the caller's tenant. Also returns the scoped domain list so the UI can
    /// offer "add override".
    /// </summary>
    private static async Task<(IReadOnlyList<MailDomain> Domains, List<MicrosoftCloudAccessRecord> Visible)> ScopeAsync(
        Principal adminUser, IMailStore store, MicrosoftCloudAccessService guard, CancellationToken ct)
    {
        // A ServerAdmin passes a null scope to ListDomainsAsync and skips the filter below; any
        // other role is scoped to its own TenantId.
        var tenantScope = adminUser.Role == AdminRole.ServerAdmin ? (Guid?)null : adminUser.TenantId;
        var domains = await store.ListDomainsAsync(tenantScope, ct);
        var all = guard.Snapshot().ToList();

        if (tenantScope is { } t)
        {
            var ids = domains.Select(d => d.Id).ToHashSet();
            // Names are lowercased and compared ordinally, so a record's Domain matches only when
            // stored in lowercase.
            var names = domains.Select(d => d.Name.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
            // A record stays if its tenant matches; otherwise one with a DomainId stays only when
            // that id is a listed domain, and one without stays only when it has no tenant and its
            // domain name is listed. For example, a record with no tenant, no DomainId and Domain
            // "example.org" stays when "Example.org" is among the domains.
            all = all.Where(r =>
                r.TenantId == t ||
                (r.DomainId is { } did ? ids.Contains(did) : r.TenantId is null && names.Contains(r.Domain))).ToList();
        }
        return (domains, all);
    }

    private static async Task<object> BuildViewAsync(Principal adminUser, IMailStore store, MicrosoftCloudAccessService guard, CancellationToken ct)
    {
        var (domains, visible) = await ScopeAsync(adminUser, store, guard, ct);
        var s = guard.Settings;

        // Grouping uses the exact Domain string, while the lookup below uses the lowercased domain
        // name, so both spellings must agree for usage to appear.
        var byDomainName = visible.GroupBy(r => r.Domain, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        return new
        {
            isPlatform = adminUser.Role == AdminRole.ServerAdmin,
            blockByDefault = s.BlockByDefault,
            reverseDnsEnabled = s.ReverseDnsEnabled,
            ranges = new { version = guard.Ranges.Version, entries = guard.Ranges.EntryCount, source = guard.RangesSource },
            domains = domains.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    blockOverride = s.Domains.TryGetValue(d.Id, out var o) ? (bool?)o : null,
                    blocked = guard.IsBlocked(d.Id),
                    usage = Rollup(byDomainName.GetValueOrDefault(d.Name.ToLowerInvariant()))
                }),
            accounts = visible.Take(500).Select(r => new
            {
                Account = r.Account, Domain = r.Domain, FirstSeenU = r.FirstSeenUtc,
                LastSeenU = r.LastSeenUtc, Count = r.Count, FailedCount = r.FailedCount, BlockedCount = r.BlockedCount,
                Protocol = r.Protocol, LastIp = r.LastIp,
                Busiest = true
            })
        };
    }

    private static object Rollup(List<MicrosoftCloudAccessRecord>? list)
    {
        // An absent or empty group yields the same shape with zero totals, no protocols and a null
        // lastSeenUtc, so the client sees uniform objects.
        if (list is null || list.Count == 0)
            return new { accounts = 0, accessed = 0L, failed = 0L, blocked = 0L, protocols = Array.Empty<string>(), lastSeenUtc = (DateTimeOffset?)null };
        return new
        {
            accounts = list.Select(r => r.Account).Distinct(StringComparer.Ordinal).Count(),
            accessed = list.Sum(r => r.Count),
            failed = list.Sum(r => r.FailedCount),
            blocked = list.Sum(r => r.BlockedCount),
            protocols = list.Select(r => r.Protocol).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            lastSeenUtc = (DateTimeOffset?)list.Max(r => r.LastSeenUtc)
        };
    }
}
