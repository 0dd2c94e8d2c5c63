/*
 * Maps the admin protocol-log HTTP API under one route group: reading and saving capture settings,
 * searching lines, aggregating statistics, downloading a log file and building a delisting report.
 * Every handler first awaits RequireAdminAsync and returns any non-null result at once, so no log
 * data is touched before the caller is known to be a server admin. The query handlers share
 * ParseFilter for category and date strings, pass the filter to ProtocolLogService and reshape its
 * results into anonymous JSON objects.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Server.Endpoints;

// Mail protocol-log settings, viewing and analysis, admins only. The full log
// files are the transcript of every mail session, so everything here takes an
// admin: lines, settings and download alike.
public static partial class ProtocolLogEndpoints
{
    public static void MapProtocolLogEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, so "/settings" is served at
        // /api/admin/protocol-log/settings.
        var g = app.MapGroup("/api/admin/protocol-log");

        g.MapGet("/settings", async (HttpContext http, WebAuthnAndStepUpService auth, IMailStore store,
                ProtocolLogService log, CancellationToken ct) =>
        {
            var denied = await RequireAdminAsync(http, auth, store, ct);
            if (denied is not null) return denied;

            // One response carries the current settings, each category key with both labels, and
            // the file list, so a settings page can render from a single call.
            return Results.Ok(new
            {
                settings = log.GetSettings(),
                categories = ProtocolLogService.CategoryInfo.Select(c =>
                    new { key = c.Key, label = c.Value.Label, labelEn = c.Value.LabelEn }),
                files = log.ListFiles()
            });
        });

        g.MapPut("/settings", async (ProtocolLogSettingsDto req, HttpContext http,
                WebAuthnAndStepUpService auth, IMailStore store, ProtocolLogService log, CancellationToken ct) =>
        {
            var denied = await RequireAdminAsync(http, auth, store, ct);
            if (denied is not null) return denied;

            // The response is whatever SaveSettingsAsync returns, not the request echoed back.
            return Results.Ok(await log.SaveSettingsAsync(req, ct));
        });

        g.MapGet("/search", async (string? categories, string? from, string? to,
                string? q, string? ip, string? session, int? limit,
                HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, ProtocolLogService log,
                CancellationToken ct) =>
        {
            var denied = await RequireAdminAsync(http, auth, store, ct);
            if (denied is not null) return denied;

            var (cats, f, t) = ParseFilter(categories, from, to);
            // When limit is absent the search gets 500. A supplied value is passed on as sent,
            // zero or negative included.
            return Results.Ok(log.Search(cats, f, t, q, ip, session, limit ?? 500));
        });

        g.MapGet("/analyze", async (string? categories, string? from, string? to, string? q,
                HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, ProtocolLogService log,
                CancellationToken ct) =>
        {
            var denied = await RequireAdminAsync(http, auth, store, ct);
            if (denied is not null) return denied;

            var (cats, f, t) = ParseFilter(categories, from, to);
            var a = log.Analyze(cats, f, t, q);
            // The JSON names differ from the analysis properties (TopAddresses becomes
            // topRecipients, TopProviders topUpstreams), and clients read these keys, so renaming
            // one side alone changes the API.
            return Results.Ok(new
            {
                totalLines = a.TotalLines,
                days = a.Days.Select(d => new { day = d.Day, counts = d.ByCategory }),
                topIps = a.TopIps.Select(x => new { key = x.Key, count = x.Value }),
                topRecipients = a.TopAddresses.Select(x => new { key = x.Key, count = x.Value }),
                topRecipientDomains = a.TopDomains.Select(x => new { key = x.Key, count = x.Value }),
                topUpstreams = a.TopProviders.Select(x => new { key = x.Key, count = x.Value }),
                deliveryStatus = a.DeliveryStatus,
                smtpReplyCodes = a.SmtpReplyCodes
            });
        });

        g.MapGet("/download", async (string name, HttpContext http, WebAuthnAndStepUpService auth,
                IMailStore store, ProtocolLogService log, CancellationToken ct) =>
        {
            var denied = await RequireAdminAsync(http, auth, store, ct);
            if (denied is not null) return denied;

            var full = log.ResolveFile(name ?? string.Empty);
            // A name that ResolveFile cannot map to a path yields 404 before any file is opened.
            if (full is null) return Results.NotFound();

            // FileShare.ReadWrite: the capture may be mid-write, its file is active.
            var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // With range processing off, every download sends the whole file from its start.
            return Results.File(stream, "text/plain; charset=utf-8",
                Path.GetFileName(full), enableRangeProcessing: false);
        });

        g.MapGet("/delisting-report", DelistingReportAsync);
    }

    /// <summary>
    /// What a blocklist operator asks for before delisting the server: the outbound side of the
    /// protocol log (SMTP dialogues with remote servers and delivery results) over the chosen days,
    /// per day, per receiving provider, the replies received and the delivery outcomes, with the
    /// bounces and rejections that a listing shows up in.
    /// </summary>
    private static async Task<IResult> DelistingReportAsync(string? from, string? to, HttpContext http,
        WebAuthnAndStepUpService auth, IMailStore store, ProtocolLogService log, CancellationToken ct)
    {
        var denied = await RequireAdminAsync(http, auth, store, ct);
        if (denied is not null) return denied;

        // Only the date bounds are kept; the category part is discarded because the report sets
        // its own categories.
        var (_, f, t) = ParseFilter(null, from, to);
        // Fixing the categories to smtp-out and delivery, with no text query, keeps inbound
        // traffic out of every count.
        var a = log.Analyze(new[] { "smtp-out", "delivery" }, f, t, null);
        // bouncedOrRejected adds the two status counts, and a status that never occurred adds
        // zero, so 3 Bounced and no Rejected entry gives 3.
        return Results.Ok(new
        {
            from = f.ToString("yyyy-MM-dd"),
            to = t.ToString("yyyy-MM-dd"),
            outboundLines = a.TotalLines,
            days = a.Days.Select(d => new { day = d.Day, counts = d.ByCategory }),
            upstreams = a.TopProviders.Select(x => new { key = x.Key, count = x.Value }),
            recipientDomains = a.TopDomains.Select(x => new { key = x.Key, count = x.Value }),
            replyCodes = a.SmtpReplyCodes,
            deliveryStatus = a.DeliveryStatus,
            bouncedOrRejected = a.DeliveryStatus.GetValueOrDefault("Bounced") + a.DeliveryStatus.GetValueOrDefault("Rejected")
        });
    }

    /// <summary>
    /// Returns null when the caller may proceed, 401 when no principal is authenticated, and 403
    /// for any role other than ServerAdmin.
    /// </summary>
    internal static async Task<IResult?> RequireAdminAsync(HttpContext http, WebAuthnAndStepUpService auth,
        IMailStore store, CancellationToken ct)
    {
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null) return Results.Unauthorized();

        return principal.Role == AdminRole.ServerAdmin ? null : Results.StatusCode(403);
    }
}
