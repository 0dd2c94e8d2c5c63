namespace Evribex.Server.Endpoints;

using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.Protect;

/// <summary>
/// Protect › Log: read-only activity feed. Protect shows
/// sensitive activity, it does not create it, so this only projects
/// the existing config-audit + security-audit rings (records already written
/// elsewhere) into one categorised, filterable, read-only view. Access is
/// gated by the same check as evidence export.
/// </summary>
public static class ProtectLogEndpoints
{
    public static readonly string[] Categories = { "export", "config", "backup", "restore", "setup" };

    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Maps an existing, untouched audit action to a Protect category,
    /// or null when it is out of Protect scope (mail.*, email.*, auth.*,
    /// etc.). Exposed static so the category + aggregation logic is
    /// testable without a SecurityAuditWriter/config-append round trip.
    /// </summary>
    public static string? CategoryOf(string action)
    {
        // Prefix checks run in order and the first match wins, so a new prefix that overlaps an
        // existing one must go above it to take effect.
        if (action.StartsWith("Compliance.EvidenceExport", StringComparison.OrdinalIgnoreCase))
            return "export";

        if (action.StartsWith("Protect.Restore", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("Protect.SelfRestore", StringComparison.OrdinalIgnoreCase))
            return "restore";

        if (action.StartsWith("data.restore", StringComparison.OrdinalIgnoreCase))
            // "data.restore.config" and anything else under the data.restore.* wire verb.
            return "restore";

        if (action.StartsWith("data.backup", StringComparison.OrdinalIgnoreCase))
            return "backup";

        // config.backup and config.restore land in "config" and not in backup or restore, which
        // only the data.* and Protect.* verbs reach.
        if (action.StartsWith("config.backup", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("config.restore", StringComparison.OrdinalIgnoreCase))
            return "config"; // config export/import activity

        // With OrdinalIgnoreCase the "setup." check already matches "Setup.", so the second test
        // never changes the result.
        if (action.StartsWith("setup.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("Setup.", StringComparison.OrdinalIgnoreCase))
            return "setup";

        return null;
    }

    /// <summary>
    /// Projects + filters + sorts + clamps the two source rings (the
    /// config ring and the security ring) into one newest-first list.
    /// When <paramref name="tenantScope"/> is set, only rows tagged with
    /// that tenant are kept; null (un-owned platform-admin scope) keeps
    /// every row. Public static seam over the two pure rings (not the async
    /// endpoint plumbing) so this is directly testable.
    /// </summary>
    public static List<ProtectLogEntry> Collect(
        IEnumerable<ConfigAuditEntry> config,
        IEnumerable<SecurityAuditEntry> security,
        Guid? tenantScope,
        string? category = null,
        string? query = null,
        bool? ok = null,
        DateTimeOffset? from = null,
        DateTimeOffset? to = null,
        int limit = 200)
    {
        var merged = new List<ProtectLogEntry>();

        foreach (var e in config)
        {
            var cat = CategoryOf(e.Action);
            if (cat is null) continue;
            // Rows are filtered by tenant here as well as in the source query, so a direct caller
            // passing unscoped rings still gets only the scoped tenant. A null tenant on a row
            // never matches a set scope.
            if (tenantScope.HasValue && e.TenantId != tenantScope) continue;
            merged.Add(new ProtectLogEntry(
                e.AtUtc, cat, e.Action, e.Actor, e.Target, e.Detail, e.Ok,
                Source: "config", RemoteIp: null));
        }

        foreach (var e in security)
        {
            var cat = CategoryOf(e.Action);
            if (cat is null) continue;
            if (tenantScope.HasValue && e.TenantId != tenantScope) continue;
            // Security rows carry no outcome flag, so it is inferred from the action name: a
            // ".Failed" suffix (any case) or the exact "Setup.Denied" counts as a failure, and
            // every other row counts as success.
            var entryOk = !e.Action.EndsWith(".Failed", StringComparison.OrdinalIgnoreCase)
                          && e.Action != "Setup.Denied";
            merged.Add(new ProtectLogEntry(
                e.TimestampUtc, cat, e.Action, e.Actor, e.Target, e.Detail, entryOk,
                Source: "security", RemoteIp: e.RemoteIp));
        }

        IEnumerable<ProtectLogEntry> q2 = merged;

        // The category filter is trimmed and lower-cased, so " Export " matches "export". A value
        // outside Categories yields an empty list, not an error.
        if (!string.IsNullOrWhiteSpace(category))
            q2 = q2.Where(x => x.Category == category.Trim().ToLowerInvariant());

        if (ok.HasValue)
            q2 = q2.Where(x => x.Ok == ok.Value);

        // Both date bounds are inclusive, so an entry stamped exactly at from or to is kept.
        if (from.HasValue)
            q2 = q2.Where(x => x.AtUtc >= from.Value);

        if (to.HasValue)
            q2 = q2.Where(x => x.AtUtc <= to.Value);

        // Free text is trimmed and matched case-insensitively as a substring of actor, target,
        // detail or action. A blank query applies no filter.
        if (!string.IsNullOrWhiteSpace(query))
        {
            var needle = query.Trim();
            q2 = q2.Where(x =>
                   x.Actor.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || x.Target.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || x.Detail.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || x.Action.Contains(needle, StringComparison.OrdinalIgnoreCase));
        }

        // Sorting happens after the merge, so the two sources interleave by time. The limit is
        // clamped to 1..1000, so 0 or a negative value still returns one row and 5000 returns at
        // most 1000.
        return q2.OrderByDescending(x => x.AtUtc)
                 .Take(Math.Clamp(limit, 1, 1000))
                 .ToList();
    }

    public static void MapProtectLogEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/protect/log", async (
            string? category,
            string? q,
            bool? ok,
            DateTimeOffset? from,
            DateTimeOffset? to,
            int? limit,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(principal)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Un-owned PlatformAdmin sees every tenant's record; a
            // tenant-tied account is scoped to its own tenant only.
            Guid? scope = principal.Role == AdminRole.ServerAdmin
                ? null
                : principal.TenantId;

            // A missing audit service yields an empty source instead of a failure, so the endpoint
            // still answers with whatever the other source holds.
            var configAudit = http.RequestServices.GetService<ConfigAuditWriter>();
            // Config reads up to 5000 rows and security reads 500 before filtering, so an older
            // match in either source can fall outside the window and never show up.
            var rawConfig = configAudit is not null
                ? await configAudit.RecentAsync(5000, applyOnly: false, ct: ct, tenantScope: scope)
                : Array.Empty<ConfigAuditEntry>();
            IReadOnlyList<ConfigAuditEntry> config = rawConfig;

            var secAudit = http.RequestServices.GetService<SecurityAuditLogService>();
            IReadOnlyList<SecurityAuditEntry> security = secAudit?.ListRecent(limit: 500, tenantId: scope)
                ?? Array.Empty<SecurityAuditEntry>();

            var entries = Collect(config, security, scope, category, q, ok, from, to, limit ?? 200);
            return Results.Json(new { tenantScope = scope, categories = Categories, count = entries.Count, entries }, Json);
        });
    }
}
