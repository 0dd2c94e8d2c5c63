/*
 * Registers the /api/admin HTTP endpoints for outbound delivery tests, SpamGuard settings and
 * maintenance, message trace search, CSV export and log correlation, a quarantine center that
 * merges gatekeeper holds with users' Junk folders, transport rules, auto-ban cleanup, API key
 * listing and deactivation, and an integrations summary. Each handler first awaits
 * RequireRoleAsync and returns its 401/403 result unchanged when one is produced. Only after that
 * does it read the caller principal. Handlers then delegate to injected services and IMailStore,
 * narrowing queries and quarantine actions to the caller's TenantId whenever the caller's role is
 * not ServerAdmin. Changes to security rules or API keys refresh HotPathCache and broadcast a
 * "hotcache" invalidation when a cluster is active. Quarantine actions also write an audit record.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Admin REST-Endpunkte »Advanced Diagnostics and Security«.
/// </summary>
public static class AdminAdvancedDiagnosticsAndSecurityEndpoints
{
    /// <summary>
    /// Extension method called once while building the route table. Each lambda below resolves its
    /// services per request from DI, and each handler passes AdminRole.ServerAdmin as the minimum
    /// role to RequireRoleAsync.
    /// </summary>
    public static void MapAdminAdvancedDiagnosticsAndSecurityEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below are relative to this group, so "/spamguard/settings" is served as
        // /api/admin/spamguard/settings.
        var api = app.MapGroup("/api/admin");
// Runs an outbound delivery test against a recipient address or domain and returns the service's
// result object as JSON.
api.MapPost("/diagnostics/delivery-test", async (
    [FromBody] OutboundDeliveryTestRequestDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    OutboundDeliveryDiagnosticsService diagnostics,
    CancellationToken ct) =>
{
    // RequireRoleAsync returns either a principal with a null fail, or a null principal with a
    // ready 401/403 result. That is why callers test fail and then use caller with the
    // null-forgiving operator.
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // The target is checked here, before the service's own validation, so a blank or
    // whitespace-only target gets the specific MISSING_TARGET code.
    if (string.IsNullOrWhiteSpace(req.RecipientOrDomain))
    {
        return Results.BadRequest(new { code = "MISSING_TARGET", message = "Bitte eine Ziel-Domain oder Empfänger-E-Mail-Adresse eingeben." });
    }

    // The role flag is computed once and passed both to validation and to the test run, so both
    // see the same privilege level.
    var isServerAdmin = caller!.Role == AdminRole.ServerAdmin;
    
    // ValidateRequest returns a nullable value carrying Code and Message. HasValue means the
    // request is rejected with those values as a 400.
    var validationError = OutboundDeliveryDiagnosticsService.ValidateRequest(req, isServerAdmin);
    if (validationError.HasValue)
    {
        return Results.BadRequest(new { code = validationError.Value.Code, message = validationError.Value.Message });
    }

    // serverAdminOverride hands the caller's ServerAdmin status to the service. What it unlocks is
    // decided inside RunTestAsync.
    var response = await diagnostics.RunTestAsync(req, ct, serverAdminOverride: isServerAdmin);
    return Results.Ok(response);
});

// ---- SpamGuard Self-Test & Platform Settings ----

api.MapGet("/spamguard/settings", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    // A null fail makes the coalescing return produce the current settings snapshot; otherwise the
    // auth failure is returned.
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    return fail ?? Results.Ok(spamGuard.GetSnapshot());
});

api.MapPut("/spamguard/settings", async (
    [FromBody] UpdateSpamGuardSettingsDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // The whole DTO is forwarded. The response is the object UpdateSettingsAsync returns, not a
    // separate snapshot read.
    var updated = await spamGuard.UpdateSettingsAsync(req, ct);
    return Results.Ok(updated);
});

api.MapPost("/spamguard/test-clamav", async (
    [FromBody] ClamAvTestRequestDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // The null-conditional reads pass null host and port to the service when the body object is
    // null, leaving any defaulting to TestClamAvAsync.
    var result = await spamGuard.TestClamAvAsync(req?.Host, req?.Port, ct);
    return Results.Ok(result);
});

api.MapPost("/spamguard/test-antivirus", async (
    [FromBody] MultiEngineAvTestRequestDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    var results = await spamGuard.TestMultiEngineAntivirusAsync(req?.Antivirus, req?.ClamHost, req?.ClamPort, ct);
    // testedAtUtc is taken after the awaited test finishes, so it marks completion time, not start
    // time.
    return Results.Ok(new { tested = true, testedAtUtc = DateTimeOffset.UtcNow, results });
});

api.MapPost("/spamguard/analyze", async (
    [FromBody] AnalyzeSpamSampleRequestDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    var result = await spamGuard.AnalyzeSampleAsync(req, ct);
    return Results.Ok(result);
});

api.MapPost("/spamguard/clear-greylist", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    Evribex.Security.Spam.SmartGreylistTracker greylist,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // The count is captured before clearing. The count after clearing is read again instead of
    // being assumed zero, so the response shows the tracker's real state.
    var oldCount = greylist.TrackedTripletCount;
    greylist.ClearTriplets();
    return Results.Ok(new { cleared = true, previousCount = oldCount, currentCount = greylist.TrackedTripletCount });
});

api.MapPost("/spamguard/geoip/update", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Triggers an immediate GeoIP data update and returns the service's result as-is.
    var result = await spamGuard.UpdateGeoIpNowAsync(ct);
    return Results.Ok(result);
});

api.MapPost("/spamguard/traps/clear-reputation", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Clears the spam-trap reputation data. Only a fixed acknowledgement is returned, not a
    // snapshot.
    spamGuard.ClearSpamTrapReputation();
    return Results.Ok(new { cleared = true });
});

api.MapPost("/spamguard/reset-ftrl", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // After the FTRL model reset, the settings snapshot is returned so the client sees the
    // post-reset state in the same response.
    spamGuard.ResetFtrlModel();
    return Results.Ok(spamGuard.GetSnapshot());
});

api.MapPost("/spamguard/clear-reported-reputation", async (
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Same pattern as the FTRL reset: clear the reported-sender reputation, then return a fresh
    // snapshot.
    spamGuard.ClearReportedReputation();
    return Results.Ok(spamGuard.GetSnapshot());
});

api.MapPost("/spamguard/block-entry", async (
    [FromBody] BlockSpamEntryRequestDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    SpamGuardSettingsService spamGuard,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Blank entries are rejected before reaching the service. Format problems are detected
    // afterwards from the normalized value.
    if (string.IsNullOrWhiteSpace(req?.Entry))
    {
        return Results.BadRequest(new { code = "INVALID_ENTRY", message = "Bitte eine gültige Adresse oder @Domain angeben." });
    }

    // The service signals an unparseable entry by returning a null or empty normalized value. The
    // added flag and snapshot are passed to the client unchanged.
    var (added, normalized, snapshot) = await spamGuard.AddBlocklistEntryAsync(req.Entry, ct);
    if (string.IsNullOrEmpty(normalized))
    {
        // This second INVALID_ENTRY differs from the first only by its message, which shows the
        // accepted address and @domain forms.
        return Results.BadRequest(new { code = "INVALID_ENTRY", message = "Ungültiges Format. Beispiel: spammer@domain.tld oder @domain.tld." });
    }

    return Results.Ok(new { success = true, added, normalized, snapshot });
});

// ---- Message Trace & Packet Inspector ----

api.MapGet("/message-trace", async (
    [FromQuery] Guid? tenantId,
    [FromQuery] string? direction,
    [FromQuery] string? status,
    [FromQuery] string? q,
    [FromQuery] int? hours,
    [FromQuery] int? limit,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    MessageTraceService traceService,
    CancellationToken ct) =>
{
    // Message trace search. Besides tenant scoping, the handler only fills defaults; the filtering
    // itself happens in MessageTraceService.Query.
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Server admins can view global log, tenant admins only view their own tenant's traces
    var effectiveTenantId = caller!.Role == AdminRole.ServerAdmin ? tenantId : caller.TenantId;

    // Defaults are 168 hours (7 × 24, one week) and 200 rows when the query omits hours or limit.
    // The values are passed to the service without clamping here.
    var response = traceService.Query(new MessageTraceQueryDto(effectiveTenantId, direction, status, q, hours ?? 168, limit ?? 200));
    return Results.Ok(response);
});

api.MapGet("/message-trace/export.csv", async (
    [FromQuery] Guid? tenantId,
    [FromQuery] string? direction,
    [FromQuery] string? status,
    [FromQuery] string? q,
    [FromQuery] int? hours,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    MessageTraceService traceService,
    CancellationToken ct) =>
{
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    var effectiveTenantId = caller!.Role == AdminRole.ServerAdmin ? tenantId : caller.TenantId;
    // The export uses the same tenant scoping as the search but a fixed cap of 1000 rows, because
    // this route accepts no limit parameter.
    var csv = traceService.ExportCsv(new MessageTraceQueryDto(effectiveTenantId, direction, status, q, hours ?? 168, 1000));

    // Content-Disposition is set on the response before returning, so browsers save the body as a
    // file named with the current UTC time in yyyyMMdd-HHmm form.
    http.Response.Headers["Content-Disposition"] = $"attachment; filename=\"evribex-message-trace-{DateTime.UtcNow:yyyyMMdd-HHmm}.csv\"";
    // The CSV is sent as UTF-8 text with an explicit charset, so non-ASCII sender names and
    // subjects keep their encoding.
    return Results.Text(csv, "text/csv; charset=utf-8", Encoding.UTF8);
});

// Builds a detail view for one trace entry. It has four stages: find the trace, collect correlated
// protocol log lines, collect recent live events, and look for a matching quarantine entry.
api.MapGet("/message-trace/{id:guid}/logs", async (
    Guid id,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    MessageTraceService traceService,
    ProtocolLogService protocolLog,
    Evribex.Server.Hubs.AdminEventTraceBuffer liveBuffer,
    ActiveSpamDefenseRuntimeService activeDefense,
    CancellationToken ct) =>
{
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Unlike the search endpoint, there is no tenantId query parameter here. A ServerAdmin always
    // gets a null scope, which also enables the server-wide matching rules below.
    var effectiveTenantId = caller!.Role == AdminRole.ServerAdmin ? (Guid?)null : caller.TenantId;

    // 1. Find the MessageTraceRecordedEvent
    var queryResponse = traceService.Query(new MessageTraceQueryDto(effectiveTenantId, null, null, null, 720, 1000));
    // The entry is found by scanning at most 1000 traces from the last 720 hours (30 days). A
    // trace that is older, or outside the first 1000 results, returns 404 even if it exists.
    var item = queryResponse.Items.FirstOrDefault(x => x.Id == id);
    if (item is null)
    {
        return Results.NotFound(new { code = "TRACE_NOT_FOUND", message = "Message-Trace-Eintrag nicht gefunden." });
    }

    // The log search spans the day before through the day after the trace's UTC date. Sessions
    // that cross midnight still fall inside the window.
    var traceDateUtc = DateOnly.FromDateTime(item.TimestampUtc.UtcDateTime);
    var fromDate = traceDateUtc.AddDays(-1);
    var toDate = traceDateUtc.AddDays(1);

    // Angle brackets are trimmed from the Message-ID. A header value "<abc@host>" then matches log
    // text containing either "<abc@host>" or plain "abc@host" by substring.
    var cleanMid = (item.MessageIdHeader ?? string.Empty).Trim().Trim('<', '>');
    // BareAddress extracts the address part when possible; otherwise the raw sender is used.
    // Lowercasing only normalizes the stored value, since every later comparison ignores case
    // anyway.
    var cleanSender = (MailboxManagementService.BareAddress(item.Sender) ?? item.Sender ?? string.Empty).Trim().ToLowerInvariant();
    var cleanRcpt = (MailboxManagementService.BareAddress(item.Recipient) ?? item.Recipient ?? string.Empty).Trim().ToLowerInvariant();
    var cleanIp = item.RemoteHostOrIp?.Trim() ?? string.Empty;

    // Matching by sender, recipient, time window and IP is only allowed when the scope is
    // server-wide. Tenant-scoped callers can only correlate through the Message-ID.
    bool serverWideLogs = effectiveTenantId is null;

    // A tenant-scoped caller with no Message-ID has nothing safe to match on, so no log search
    // runs and protocolLines comes back empty. Otherwise up to 2500 lines from five categories are
    // read, with no extra filters.
    var preLines = (!serverWideLogs && string.IsNullOrEmpty(cleanMid))
        ? Array.Empty<ProtocolLogLineDto>()
        : protocolLog.Search(new[] { "smtp", "smtp-out", "delivery", "application", "auth" }, fromDate, toDate, null, null, null, 2500);

    // 2. Discover all SMTP session IDs that are tied to this message transaction
    var matchedSessions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // First pass: collect SMTP session IDs. A line qualifies if its text or session contains the
    // Message-ID or, server-wide, the sender or recipient. Only lines in the smtp or smtp-out
    // categories contribute their session, so other categories cannot pull in unrelated sessions.
    foreach (var line in preLines)
    {
        bool match = (!string.IsNullOrEmpty(cleanMid) && (line.Text.Contains(cleanMid, StringComparison.OrdinalIgnoreCase) || line.Session.Contains(cleanMid, StringComparison.OrdinalIgnoreCase)))
                     || (serverWideLogs && (
                         (!string.IsNullOrEmpty(cleanSender) && line.Text.Contains(cleanSender, StringComparison.OrdinalIgnoreCase))
                         || (!string.IsNullOrEmpty(cleanRcpt) && line.Text.Contains(cleanRcpt, StringComparison.OrdinalIgnoreCase))
                       ));

        if (match && !string.IsNullOrWhiteSpace(line.Session))
        {
            var cat = line.Category;
            if (cat == "smtp" || cat == "smtp-out")
            {
                matchedSessions.Add(line.Session);
            }
        }
    }

    // 3. Filter logs: same session OR matching recipient/sender within 45s
    var correlatedProtocolLines = preLines
        .Where(l =>
        {
            // Second pass, rules checked in order: the line belongs to a matched session, the line
            // mentions the Message-ID, or (server-wide only) one of the rules below. Survivors are
            // sorted by ordinal comparison of the raw Time text and capped at 200.
            if (!string.IsNullOrWhiteSpace(l.Session) && matchedSessions.Contains(l.Session)) return true;
            if (!string.IsNullOrEmpty(cleanMid) && (l.Text.Contains(cleanMid, StringComparison.OrdinalIgnoreCase) || l.Session.Contains(cleanMid, StringComparison.OrdinalIgnoreCase))) return true;
            // Tenant-scoped callers stop here, so the sender, recipient and IP rules never apply
            // to them.
            if (!serverWideLogs) return false;
            
            // A line naming both the sender and the recipient is kept regardless of its timestamp.
            if (!string.IsNullOrEmpty(cleanSender) && l.Text.Contains(cleanSender, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(cleanRcpt) && l.Text.Contains(cleanRcpt, StringComparison.OrdinalIgnoreCase)) return true;
            
            // The time rule needs Time to parse. With a trace at 12:00:00, a line at 12:00:40 (40
            // s) passes and one at 12:00:50 (50 s) does not. A line whose time fails to parse can
            // only be kept by the earlier rules.
            if (DateTimeOffset.TryParse(l.Time, out var lt) && Math.Abs((lt - item.TimestampUtc).TotalSeconds) <= 45.0)
            {
                if (!string.IsNullOrEmpty(cleanSender) && l.Text.Contains(cleanSender, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrEmpty(cleanRcpt) && l.Text.Contains(cleanRcpt, StringComparison.OrdinalIgnoreCase)) return true;
                // IP matching skips the literal remote value "local", which would otherwise match
                // every locally submitted line in the window.
                if (!string.IsNullOrEmpty(cleanIp) && !string.Equals(cleanIp, "local", StringComparison.OrdinalIgnoreCase) && l.Ip.Equals(cleanIp, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Lines with no session, Message-ID, address-pair or nearby-time match are dropped
            // here.
            return false;
        })
        .OrderBy(l => l.Time, StringComparer.Ordinal)
        .Take(200)
        .ToList();

    // Live events come from the buffer's 400 most recent entries for the scope, and at most 50 are
    // kept. Sender and recipient matching is used here for every caller, because the buffer call
    // itself already applies the tenant filter.
    var liveMatches = liveBuffer.GetRecent(400, effectiveTenantId)
        .Where(e => 
            (!string.IsNullOrEmpty(cleanMid) && ((e.Message?.Contains(cleanMid, StringComparison.OrdinalIgnoreCase) ?? false) || (e.SessionId?.Contains(cleanMid, StringComparison.OrdinalIgnoreCase) ?? false))) ||
            (!string.IsNullOrEmpty(cleanSender) && ((e.Actor?.Contains(cleanSender, StringComparison.OrdinalIgnoreCase) ?? false) || (e.Message?.Contains(cleanSender, StringComparison.OrdinalIgnoreCase) ?? false))) ||
            (!string.IsNullOrEmpty(cleanRcpt) && ((e.Actor?.Contains(cleanRcpt, StringComparison.OrdinalIgnoreCase) ?? false) || (e.Message?.Contains(cleanRcpt, StringComparison.OrdinalIgnoreCase) ?? false)))
        )
        .Take(50)
        .ToList();

    // Look for a corresponding quarantine entry
    object? quarantineMatch = null;
    // The Junk folder check needs the recipient to resolve to a principal. Traces without a
    // recipient go straight to the gatekeeper search.
    if (!string.IsNullOrEmpty(cleanRcpt))
    {
        var rcptPrincipal = await store.GetPrincipalByAddressAsync(cleanRcpt, ct);
        // A recipient principal from another tenant is ignored for tenant-scoped callers, so no
        // other tenant's mailbox is inspected.
        if (rcptPrincipal is not null && (!effectiveTenantId.HasValue || rcptPrincipal.TenantId == effectiveTenantId.Value))
        {
            var mailboxes = await store.ListMailboxesAsync(rcptPrincipal.Id, ct);
            // A Junk folder is recognised by its special-use flag or by the name "Junk" in any
            // letter case. The first match is used.
            var junk = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk || b.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase));
            if (junk is not null)
            {
                var junkMsgs = await store.ListMessagesInMailboxAsync(junk.Id, false, ct);
                // A message matches by Message-ID substring, or by arriving within 10 minutes of
                // the trace with the same subject. For a trace at 12:00, a same-subject message at
                // 12:08 matches; one at 12:11 does not.
                var matchedMsg = junkMsgs.FirstOrDefault(m =>
                    (!string.IsNullOrEmpty(cleanMid) && !string.IsNullOrEmpty(m.MessageIdHeader) && m.MessageIdHeader.Contains(cleanMid, StringComparison.OrdinalIgnoreCase)) ||
                    (Math.Abs((m.InternalDateUtc - item.TimestampUtc).TotalMinutes) <= 10 && string.Equals(m.Subject, item.Subject, StringComparison.OrdinalIgnoreCase))
                );

                if (matchedMsg is not null)
                {
                    quarantineMatch = new
                    {
                        type = "junk",
                        id = matchedMsg.Id.ToString("D"),
                        recipient = rcptPrincipal.Name,
                        subject = matchedMsg.Subject
                    };
                }
            }
        }
    }

    // Held gatekeeper messages are only searched when no Junk match was found, so at most one
    // quarantine match is reported.
    if (quarantineMatch is null)
    {
        var held = activeDefense.ListHeldMessages();
        var hMatch = held.FirstOrDefault(h =>
        {
            // A held message must have the same subject (case-insensitive) and an envelope or
            // header From equal to the cleaned sender. Tenant callers additionally need at least
            // one recipient in their tenant.
            if (!string.Equals(h.Subject, item.Subject, StringComparison.OrdinalIgnoreCase)) return false;
            if (!h.EnvelopeFrom.Equals(cleanSender, StringComparison.OrdinalIgnoreCase) && !h.HeaderFrom.Equals(cleanSender, StringComparison.OrdinalIgnoreCase)) return false;
            return !effectiveTenantId.HasValue || h.Recipients.Any(r => r.TenantId == effectiveTenantId.Value);
        });
        if (hMatch is not null)
        {
            // The recipient list is filtered to the caller's tenant, so addresses of other tenants
            // on the same held message are not exposed.
            quarantineMatch = new
            {
                type = "gatekeeper",
                id = hMatch.Id,
                recipient = string.Join(", ", hMatch.Recipients.Where(r => !effectiveTenantId.HasValue || r.TenantId == effectiveTenantId.Value).Select(r => r.OriginalRcpt)),
                subject = hMatch.Subject
            };
        }
    }

    // An empty correlation yields empty lists and a null quarantine field, not an error.
    return Results.Ok(new
    {
        trace = item,
        protocolLines = correlatedProtocolLines,
        liveEvents = liveMatches,
        quarantine = quarantineMatch
    });
});

// ---- Spam Quarantine Center ("Tracking Center" / Fehlerbehebung) ----

api.MapGet("/tracking-center/quarantine", async (
    [FromQuery] string? q,
    [FromQuery] string? source,
    [FromQuery] int? limit,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    ActiveSpamDefenseRuntimeService activeDefense,
    MessageTraceService traceService,
    CancellationToken ct) =>
{
    // Lists quarantined items from two sources, gatekeeper holds and users' Junk folders, merged
    // newest-first into one list.
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // A ServerAdmin sees all tenants (null scope). Any other role is pinned to its own tenant.
    var effectiveTenantId = caller!.Role == AdminRole.ServerAdmin ? (Guid?)null : caller.TenantId;
    // source defaults to "all". Any value other than all, gatekeeper or junk matches neither
    // branch and yields an empty list.
    var srcKind = (source ?? "all").Trim().ToLowerInvariant();
    var query = (q ?? string.Empty).Trim().ToLowerInvariant();
    // Example values: limit 5 becomes 10, 5000 becomes 1000, and an absent limit becomes 250.
    var maxItems = Math.Clamp(limit ?? 250, 10, 1000);

    // Fetch recent quarantined traces to match subjects and sender headers
    var quarantineTraces = traceService.Query(new MessageTraceQueryDto(effectiveTenantId, null, "Quarantined", null, 720, 500)).Items;

    // Each entry keeps a timestamp for the merge sort and a source tag for the per-source counts
    // next to its anonymous payload.
    var items = new List<(DateTimeOffset SortKey, string Source, object Payload)>();

    // 1. Gatekeeper live holds
    if (srcKind is "all" or "gatekeeper")
    {
        // Held messages come from the runtime service in memory, not from the mail store.
        foreach (var h in activeDefense.ListHeldMessages())
        {
            // Tenant callers only see holds where at least one recipient belongs to their tenant.
            if (effectiveTenantId.HasValue)
            {
                if (!h.Recipients.Any(r => r.TenantId == effectiveTenantId.Value)) continue;
            }

            // Only the caller's tenant recipients are listed. That same string is what the
            // free-text query is matched against.
            var recStr = string.Join(", ", h.Recipients.Where(r => !effectiveTenantId.HasValue || r.TenantId == effectiveTenantId.Value).Select(r => r.OriginalRcpt));
            // The header From is preferred for display. The envelope sender is used when the
            // header is blank.
            var senderDisplay = !string.IsNullOrWhiteSpace(h.HeaderFrom) ? h.HeaderFrom : h.EnvelopeFrom;

            // With a non-empty query, an item is kept if any one of sender, recipients, subject or
            // remote IP contains the text, ignoring case.
            if (query.Length > 0 && !senderDisplay.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !recStr.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !(h.Subject ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)
                && !(h.RemoteIp ?? string.Empty).Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

            // Held entries report a size of 0 in this list, and the rule summary falls back to a
            // fixed gatekeeper reason when empty.
            items.Add((h.CreatedAtUtc, "gatekeeper", new
            {
                source = "gatekeeper",
                id = h.Id,
                createdAtUtc = h.CreatedAtUtc,
                expiresAtUtc = h.ExpiresAtUtc,
                sender = senderDisplay,
                recipient = recStr,
                subject = h.Subject ?? "(Kein Betreff)",
                sizeBytes = (long)0,
                spamScore = (double?)h.SpamScore,
                remoteIp = h.RemoteIp,
                reason = string.IsNullOrWhiteSpace(h.RuleSummary) ? "Human Gatekeeper (Erstkontakt-Prüfung)" : h.RuleSummary,
                challengeSent = h.ChallengeMailSent
            }));
        }
    }

    // 2. SpamGuard Junk-Folder Emails
    if (srcKind is "all" or "junk")
    {
        // Only active principals of type User are scanned. API keys and other principal types
        // never contribute Junk items.
        var allPrincipals = await store.ListPrincipalsAsync(effectiveTenantId, null, false, ct);
        var targets = allPrincipals.Where(x => x.IsActive && x.Type == PrincipalType.User).ToList();

        foreach (var p in targets)
        {
            // Each user's mailboxes are listed separately. Users without a recognisable Junk
            // folder are skipped.
            var mailboxes = await store.ListMailboxesAsync(p.Id, ct);
            var junk = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Junk || b.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase));
            if (junk is null) continue;

            // At most the 100 newest Junk messages per user are considered, before the overall cap
            // is applied.
            var junkMsgs = await store.ListMessagesInMailboxAsync(junk.Id, false, ct);
            // Limit to the 100 most recent junk emails per user
            var recentJunk = junkMsgs.OrderByDescending(ch => ch.InternalDateUtc).Take(100);

            foreach (var m in recentJunk)
            {
                var senderAddr = m.FromAddress ?? string.Empty;
                // recAddr is used only for query matching. The payload reports the mailbox owner's
                // name as recipient.
                var recAddr = !string.IsNullOrWhiteSpace(m.ToAddresses) ? m.ToAddresses : p.Name;
                var subject = m.Subject ?? "(Kein Betreff)";

                if (query.Length > 0 && !senderAddr.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !recAddr.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !subject.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;

                // Trace data is joined by exact Message-ID, or by the same subject within 5
                // minutes, to add spam score, remote IP and SMTP response. If nothing matches,
                // those fields fall back to null, empty, or the default reason.
                var traceMatch = quarantineTraces.FirstOrDefault(t =>
                    (!string.IsNullOrEmpty(m.MessageIdHeader) && string.Equals(t.MessageIdHeader, m.MessageIdHeader, StringComparison.OrdinalIgnoreCase))
                    || (Math.Abs((t.TimestampUtc - m.InternalDateUtc).TotalMinutes) <= 5 && string.Equals(t.Subject, m.Subject, StringComparison.OrdinalIgnoreCase)));

                items.Add((m.InternalDateUtc, "junk", new
                {
                    source = "junk",
                    id = m.Id.ToString("D"),
                    principalId = p.Id,
                    mailbox = p.Name,
                    createdAtUtc = m.InternalDateUtc,
                    expiresAtUtc = (DateTimeOffset?)null,
                    sender = senderAddr,
                    recipient = p.Name,
                    subject,
                    sizeBytes = m.SizeBytes,
                    spamScore = (double?)traceMatch?.SpamScore,
                    remoteIp = traceMatch?.RemoteHostOrIp ?? string.Empty,
                    reason = traceMatch?.SmtpResponse ?? "SpamGuard Quarantäne (Junk-Ordner)",
                    challengeSent = false
                }));
            }
        }
    }

    // Both sources are merged newest-first and capped at maxItems. The totals are counted after
    // the cap, so they describe the returned page, not everything found.
    var sorted = items.OrderByDescending(x => x.SortKey).Take(maxItems).ToList();
    return Results.Ok(new
    {
        total = sorted.Count,
        gatekeeper = sorted.Count(x => x.Source == "gatekeeper"),
        junk = sorted.Count(x => x.Source == "junk"),
        items = sorted.Select(x => x.Payload).ToList()
    });
});

// ---- Quarantine Center: Preview MIME Content ----

api.MapGet("/tracking-center/quarantine/preview", async (
    [FromQuery] string? source,
    [FromQuery] string? id,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    ActiveSpamDefenseRuntimeService activeDefense,
    CancellationToken ct) =>
{
    // Returns headers, a text preview and an attachment list for one quarantined message,
    // identified by source and id.
    var (adminUser, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null || adminUser is null) return fail;

    var src = (source ?? string.Empty).Trim().ToLowerInvariant();
    var mime = default(MimeKit.MimeMessage);
    var remoteIp = string.Empty;
    var ownerName = string.Empty;

    // For gatekeeper items the id is passed unparsed to the runtime service. Lookup and MIME
    // loading are both keyed by it.
    if (src == "gatekeeper")
    {
        var entry = await activeDefense.GetHeldEntryByIdAsync(id!, ct);
        if (entry is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Gatekeeper-Eintrag nicht gefunden." });

        // Verify tenant boundary
        if (adminUser.Role != AdminRole.ServerAdmin)
        {
            if (!entry.Recipients.Any(r => r.TenantId == adminUser.TenantId)) return Results.StatusCode(403);
        }

        mime = await activeDefense.TryLoadHeldMimeAsync(id!, ct);
        remoteIp = entry.RemoteIp;
        // Owner names are limited to the caller's tenant, so a shared hold does not reveal other
        // tenants' recipients.
        ownerName = string.Join(", ", entry.Recipients.Where(r => adminUser.Role == AdminRole.ServerAdmin || r.TenantId == adminUser.TenantId).Select(r => r.OriginalRcpt));
    }
    else if (src == "junk" && Guid.TryParse(id, out var msgId))
    {
        var meta = await store.GetMessageByIdAsync(msgId, ct);
        if (meta is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Nachricht nicht gefunden." });

        var owner = await store.GetPrincipalByIdAsync(meta.PrincipalId, ct);
        if (owner is null) return Results.NotFound();

        // Cross-tenant access to a Junk message returns 403 once the owner is known.
        if (adminUser.Role != AdminRole.ServerAdmin && owner.TenantId != adminUser.TenantId) return Results.StatusCode(403);

        // Non-server admins can only preview messages that still sit in the owner's Junk folder. A
        // server admin can preview any stored message by id.
        var mustBeInJunk = !AdminRoles.IsServerAdmin(adminUser);
        if (mustBeInJunk && !await IsInJunkFolderAsync(store, owner.Id, meta.MailboxId, ct))
        {
            return Results.NotFound(new { code = "NOT_FOUND", message = "Nachricht nicht im Junk-Ordner." });
        }

        // The raw message is loaded by its blob SHA-256 hash, together with a recorded remote IP
        // when one is available.
        var (m, ip) = await activeDefense.TryLoadMimeAndIpAsync(meta.BlobSha256Hex, ct);
        mime = m;
        remoteIp = ip?.ToString() ?? string.Empty;
        ownerName = owner.Name;
    }

    if (mime is null)
    {
        return Results.NotFound(new { code = "MIME_NOT_FOUND", message = "Roh-Nachricht (.eml) konnte nicht geladen werden." });
    }

    // The preview prefers the plain-text body and otherwise uses the classifier's text extraction.
    // Anything over 8000 characters is cut and marked as shortened.
    var bodyPreview = mime.TextBody ?? Evribex.Security.Spam.OnlineFtrlSpamClassifier.ExtractPlainText(mime) ?? string.Empty;
    if (bodyPreview.Length > 8000)
    {
        bodyPreview = bodyPreview.Substring(0, 8000) + "\n... [gekürzt]";
    }

    var headers = mime.Headers.Select(h => new
    {
        name = h.Field,
        value = h.Value
    }).ToList();

    // Parts count as attachments when they are flagged as such or simply carry a file name, so
    // named inline parts are listed too.
    var attachments = mime.BodyParts.OfType<MimeKit.MimePart>()
        .Where(p => p.IsAttachment || !string.IsNullOrWhiteSpace(p.FileName))
        .Select(p => new
        {
            filename = p.FileName ?? "(Anhang)",
            contentType = p.ContentType?.MimeType ?? "application/octet-stream"
        }).ToList();

    // When the MIME To list is empty, the response falls back to the owner or recipient names
    // collected above.
    var toText = mime.To.ToString();

    // The date is formatted with the round-trip "O" pattern. The spam status prefers the Evribex
    // header over the generic X-Spam-Status.
    return Results.Ok(new
    {
        source = src,
        id = id,
        sender = mime.From.ToString(),
        recipient = !string.IsNullOrWhiteSpace(toText) ? toText : ownerName,
        subject = mime.Subject ?? "(Kein Betreff)",
        date = mime.Date.ToString("O"),
        messageId = mime.MessageId ?? string.Empty,
        remoteIp,
        authenticationResults = mime.Headers["Authentication-Results"] ?? string.Empty,
        spamGuardHeader = mime.Headers["X-Evribex-Spam-Status"] ?? mime.Headers["X-Spam-Status"] ?? string.Empty,
        spamGuardScore = mime.Headers["X-Evribex-Spam-Score"] ?? string.Empty,
        bodyPreviewText = bodyPreview,
        attachments,
        headers
    });
});

// ---- Execute Quarantine Action: Release / Whitelist / Delete / Blocklist ----

api.MapPost("/tracking-center/quarantine/action", async (
    [FromBody] QuarantineCenterActionDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    ActiveSpamDefenseRuntimeService activeDefense,
    SpamGuardSettingsService spamGuard,
    MailboxManagementService mailboxMgmt,
    Evribex.Security.Spam.OnlineFtrlSpamClassifier classifier,
    Evribex.Core.Events.IMailEventBus eventBus,
    SecurityAuditLogService audit,
    CancellationToken ct) =>
{
    // Applies release, release_whitelist, delete or delete_blocklist to one quarantined item, with
    // the same tenant checks as the preview.
    var (adminUser, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null || adminUser is null) return fail;

    // Source and action are trimmed and lowercased so the string comparisons below ignore case.
    // The id is only trimmed.
    var src = (req.Source ?? string.Empty).Trim().ToLowerInvariant();
    var act = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
    var itemId = (req.Id ?? string.Empty).Trim();

    // Gatekeeper branch: the hold is managed by the runtime service, not by mail store messages.
    if (src == "gatekeeper")
    {
        // Gatekeeper hold
        var h = await activeDefense.GetHeldEntryByIdAsync(itemId, ct);
        // A missing hold is reported as already processed, which covers a second click on an item
        // that was released or deleted meanwhile.
        if (h is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Gatekeeper-Nachricht wurde bereits verarbeitet." });

        if (adminUser.Role != AdminRole.ServerAdmin && !h.Recipients.Any(r => r.TenantId == adminUser.TenantId))
        {
            return Results.StatusCode(403);
        }

        // The sender is taken from the header From, or the envelope From when that is blank, and
        // reduced to a bare address. It becomes empty if extraction fails.
        var bareSender = MailboxManagementService.BareAddress(string.IsNullOrWhiteSpace(h.HeaderFrom) ? h.EnvelopeFrom : h.HeaderFrom) ?? string.Empty;

        // Release passes a reason naming the admin, and passes the caller's tenant unless the
        // caller is a server admin, so the service can limit the release to that tenant.
        if (act == "release" || act == "release_whitelist")
        {
            // Release to inbox / spool
            var released = await activeDefense.ReleaseHeldMessageAsync(itemId, "Freigegeben im Quarantäne-Center durch " + adminUser.Name, true, ct, AdminRoles.IsServerAdmin(adminUser) ? null : adminUser.TenantId);

            // Persist whitelist rule in SpamGuard settings if requested
            if (act == "release_whitelist" && bareSender.Contains('@') && adminUser.Role == AdminRole.ServerAdmin)
            {
                // Only a ServerAdmin changes the global allowlist, only for a sender containing
                // '@', and only if it is not already listed. The DTO passes null in every position
                // except the allowlist.
                var snapshot = spamGuard.GetSnapshot();
                var currentAllowed = snapshot.AllowedSendersOrDomains ?? Array.Empty<string>();
                if (!currentAllowed.Contains(bareSender, StringComparer.OrdinalIgnoreCase))
                {
                    await spamGuard.UpdateSettingsAsync(new UpdateSpamGuardSettingsDto(
                        null, null, null, null, null, null, null, null, null, null,
                        currentAllowed.Append(bareSender).ToArray(),
                        null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null
                    ), ct);
                }
            }

            // The audit record stores the admin, item id, client IP and whether whitelisting was
            // requested, not whether it happened.
            audit.Record(adminUser.Name, "QuarantineCenterRelease", itemId, http.Connection.RemoteIpAddress, $"Source=Gatekeeper, Sender={bareSender}, Whitelist={act == "release_whitelist"}");
            // ok reflects whether the release call returned a result.
            return Results.Ok(new { ok = released is not null, action = act, sender = bareSender });
        }
        else if (act == "delete" || act == "delete_blocklist")
        {
            // Discard message entirely
            var deleted = AdminRoles.IsServerAdmin(adminUser)
                ? activeDefense.DeleteHeldMessage(itemId)
                : await activeDefense.DeleteHeldMessageForTenantAsync(itemId, adminUser.TenantId, ct);

            // Persist blocklist if requested
            if (act == "delete_blocklist" && bareSender.Contains('@') && adminUser.Role == AdminRole.ServerAdmin)
            {
                // The global blocklist entry is added only for ServerAdmin callers with a bare
                // sender containing '@'.
                await spamGuard.AddBlocklistEntryAsync(bareSender, ct);
            }

            // Delete is audited with the same fields as release, with the Blocklist flag in place
            // of Whitelist.
            audit.Record(adminUser.Name, "QuarantineCenterDelete", itemId, http.Connection.RemoteIpAddress, $"Source=Gatekeeper, Sender={bareSender}, Blocklist={act == "delete_blocklist"}");
            return Results.Ok(new { ok = deleted, action = act, sender = bareSender });
        }

        // A gatekeeper item with an unrecognised action gets INVALID_ACTION, unlike the Junk
        // branch below.
        return Results.BadRequest(new { code = "INVALID_ACTION", message = "Unbekannte Aktion." });
    }
    else if (src == "junk" && Guid.TryParse(itemId, out var msgId))
    {
        // Junk branch: the message is loaded by its Guid, then its owner is checked against the
        // caller's tenant.
        var meta = await store.GetMessageByIdAsync(msgId, ct);
        if (meta is null) return Results.NotFound(new { code = "NOT_FOUND", message = "Quarantäne-Nachricht nicht gefunden." });

        var owner = await store.GetPrincipalByIdAsync(meta.PrincipalId, ct);
        if (owner is null) return Results.NotFound();

        if (adminUser.Role != AdminRole.ServerAdmin && owner.TenantId != adminUser.TenantId) return Results.StatusCode(403);

        // As in the preview, tenant admins may only act on messages still in the owner's Junk
        // folder.
        var mustBeInJunk = !AdminRoles.IsServerAdmin(adminUser);
        if (mustBeInJunk && !await IsInJunkFolderAsync(store, owner.Id, meta.MailboxId, ct))
        {
            return Results.NotFound(new { code = "NOT_FOUND", message = "Nachricht nicht im Junk-Ordner." });
        }

        // The sender for allow- and blocklisting comes from the stored From address. It is empty
        // when no bare address can be extracted.
        var bareSender = MailboxManagementService.BareAddress(meta.FromAddress) ?? string.Empty;

        if (act == "release" || act == "release_whitelist")
        {
            // Resolve owner inbox
            var mailboxes = await store.ListMailboxesAsync(owner.Id, ct);
            // The inbox is recognised by its special-use flag or the name INBOX. Without one, the
            // release is refused before any flag is changed.
            var inbox = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Inbox || b.Name.Equals("INBOX", StringComparison.OrdinalIgnoreCase));
            if (inbox is null) return Results.BadRequest(new { code = "NO_INBOX", message = "Posteingang des Kontos nicht gefunden." });

            // Clean junk keywords and move to INBOX
            var newFlags = meta.Flags & ~MessageFlags.Junk;
            // For example, keywords ["$Junk","work"] become ["work","$NotJunk"]. Distinct prevents
            // a duplicate when $NotJunk was already present.
            var newKeywords = (meta.Keywords ?? Array.Empty<string>())
                .Where(k => !k.Equals("$Junk", StringComparison.OrdinalIgnoreCase))
                .Append("$NotJunk")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The Junk flag is cleared and keywords updated before any move.
            await store.UpdateMessageFlagsAsync(meta.Id, newFlags, newKeywords, ct);
            
            // Server admins can act on messages outside Junk, so the move is skipped when the
            // message is already in the inbox.
            if (meta.MailboxId != inbox.Id)
            {
                await store.MoveMessageAsync(meta.Id, inbox.Id, ct);
            }

            // FTRL ham learning
            var (mimeHam, _) = await activeDefense.TryLoadMimeAndIpAsync(meta.BlobSha256Hex, ct);
            // The classifier learns the message as ham only if the raw MIME could be loaded. A
            // missing blob skips training silently.
            if (mimeHam is not null)
            {
                classifier.Train(meta.Subject, meta.FromAddress, Evribex.Security.Spam.OnlineFtrlSpamClassifier.ExtractPlainText(mimeHam), isSpam: false);
            }

            // Implicit whitelisting: register as safe sender
            if (bareSender.Contains('@'))
            {
                // Every release from Junk records the sender as a known correspondent and as a
                // safe sender for that user, whether or not release_whitelist was chosen.
                await activeDefense.AddKnownCorrespondentAsync(owner.Id, bareSender, ct);
                await mailboxMgmt.AddSafeAsync(owner.Id, bareSender, ct);

                // Persist global allowlist if requested
                if (act == "release_whitelist" && adminUser.Role == AdminRole.ServerAdmin)
                {
                    // The global allowlist update follows the same conditions and null-filled DTO
                    // pattern as the gatekeeper branch.
                    var snapshot = spamGuard.GetSnapshot();
                    var currentAllowed = snapshot.AllowedSendersOrDomains ?? Array.Empty<string>();
                    if (!currentAllowed.Contains(bareSender, StringComparer.OrdinalIgnoreCase))
                    {
                        await spamGuard.UpdateSettingsAsync(new UpdateSpamGuardSettingsDto(
                            null, null, null, null, null, null, null, null, null, null,
                            currentAllowed.Append(bareSender).ToArray(),
                            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null
                        ), ct);
                    }
                }
            }

            // A synthetic Inbound/Delivered trace with status code 250 is published, so the
            // release appears in message trace searches. Guid.CreateVersion7 gives a time-ordered
            // id.
            eventBus.Publish(new Evribex.Core.Events.MessageTraceRecordedEvent(
                Id: Guid.CreateVersion7(),
                TimestampUtc: DateTimeOffset.UtcNow,
                TenantId: owner.TenantId,
                Direction: "Inbound",
                Status: "Delivered",
                Sender: bareSender.Length > 0 ? bareSender : meta.FromAddress,
                Recipient: owner.Name,
                Subject: meta.Subject,
                MessageIdHeader: meta.MessageIdHeader,
                SizeBytes: meta.SizeBytes,
                RemoteHostOrIp: null,
                TlsSummary: null,
                SmtpStatusCode: 250,
                SmtpResponse: $"Released from Spam Quarantine to INBOX by {adminUser.Name}",
                SpamScore: null,
                SenderService: "quarantine-release"
            ));

            // The audit target here is the message Guid in "D" format, and the details include the
            // owning mailbox name.
            audit.Record(adminUser.Name, "QuarantineCenterRelease", meta.Id.ToString("D"), http.Connection.RemoteIpAddress, $"Source=Junk, Mailbox={owner.Name}, Sender={bareSender}, Whitelist={act == "release_whitelist"}");
            return Results.Ok(new { ok = true, action = act, sender = bareSender, mailbox = owner.Name });
        }
        else if (act == "delete" || act == "delete_blocklist")
        {
            // Hard delete message
            await store.SoftDeleteOrExpungeAsync(meta.Id, hardDelete: true, ct);

            // Blocklist sender if requested
            if (act == "delete_blocklist" && bareSender.Contains('@'))
            {
                // delete_blocklist always adds the sender to the owner's personal blocklist. The
                // global blocklist is only added to for a ServerAdmin.
                await mailboxMgmt.AddBlockedAsync(owner.Id, bareSender, ct);

                if (adminUser.Role == AdminRole.ServerAdmin)
                {
                    await spamGuard.AddBlocklistEntryAsync(bareSender, ct);
                }
            }

            audit.Record(adminUser.Name, "QuarantineCenterDelete", meta.Id.ToString("D"), http.Connection.RemoteIpAddress, $"Source=Junk, Mailbox={owner.Name}, Sender={bareSender}, Blocklist={act == "delete_blocklist"}");
            // Junk delete reports ok as true unconditionally once the expunge call returns.
            return Results.Ok(new { ok = true, action = act, sender = bareSender });
        }
    }

    // Reached for an unknown source, a Junk id that is not a Guid, or a Junk item with an
    // unrecognised action.
    return Results.BadRequest(new { code = "INVALID_REQUEST", message = "Ungültige Quarantäne-Anfrage." });
});

// ---- Transport Rules Admin ----

api.MapGet("/transport-rules", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TransportRulesSettingsService transportRules, CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    // Read-only snapshot of the transport rules, returned when authorisation succeeds.
    return fail ?? Results.Ok(transportRules.GetSnapshot());
});

api.MapPut("/transport-rules", async (
    [FromBody] UpdateTransportRulesDto req,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    TransportRulesSettingsService transportRules,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // UpdateAsync reports success, an error message and the resulting snapshot. A rejection
    // becomes a 400 carrying that error text.
    var (ok, error, snapshot) = await transportRules.UpdateAsync(req, ct);
    return ok ? Results.Ok(snapshot) : Results.BadRequest(new { code = "INVALID_TRANSPORT_RULES", message = error });
});

// ---- Security rule auto-ban cleanup ----

api.MapDelete("/security-rules/autoban", async (
    HttpContext http,
    IMailStore store,
    Evribex.Storage.Caching.HotPathCache hotCache,
    Evribex.Core.Abstractions.IClusterCoordinator cluster,
    WebAuthnAndStepUpService auth,
    CancellationToken ct) =>
{
    var (_, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null) return fail;

    // Removes only rules marked IsAutoBan. Manually created security rules are left in place.
    var rules = await store.ListSecurityRulesAsync(ct);
    var cleared = 0;
    foreach (var rule in rules.Where(x => x.IsAutoBan))
    {
        await store.DeleteSecurityRuleAsync(rule.Id, ct);
        cleared++;
    }

    // The cache is refreshed and invalidated cluster-wide only when at least one rule was removed.
    // The removed count is returned either way.
    if (cleared > 0)
    {
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
        {
            await cluster.BroadcastInvalidationAsync("hotcache", ct);
        }
    }

    return Results.Ok(new { cleared = true, removed = cleared });
});

// ---- API-Keys list/delete ----

api.MapGet("/api-keys", async (
    [FromQuery] Guid? tenantId,
    HttpContext http,
    IMailStore store,
    WebAuthnAndStepUpService auth,
Evribex.Server.Services.TransactionalSendPolicyService txPolicy,
    CancellationToken ct) =>
{
    // Lists API keys, which are stored as principals of type ApiKey.
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null || caller is null) return fail;

    // A ServerAdmin may filter by the tenantId query (null lists all tenants). Other roles always
    // get their own tenant.
    var effectiveTenantId = caller.Role == AdminRole.ServerAdmin ? tenantId : caller.TenantId;
    var principals = await store.ListPrincipalsAsync(effectiveTenantId, null, false, ct);
    var apiKeys = principals
        .Where(p => p.Type == PrincipalType.ApiKey)
        .OrderByDescending(p => p.CreatedAtUtc)
        .ToList();

    // Each key needs two more store calls, for its addresses and app passwords, before its entry
    // is added.
    var items = new List<object>(apiKeys.Count);
    foreach (var key in apiKeys)
    {
        var addrs = await store.ListAddressesAsync(key.Id, ct);
        var passwords = await store.ListAppPasswordsAsync(key.Id, ct);
        // Only the first app password supplies allowedCidrs and expiresAtUtc. A key without one
        // reports an empty CIDR list and a null expiry.
        var appPassword = passwords.FirstOrDefault();
        items.Add(new
        {
            id = key.Id,
            tenantId = key.TenantId,
            domainId = key.DomainId,
            name = key.Name,
            displayName = key.DisplayName,
            role = key.Role.ToString(),
            isActive = key.IsActive,
            outboundDailyLimit = key.OutboundDailyLimit,
            defaultCategory = txPolicy.GetApiKeyDefaultCategory(key.Id),
            addresses = addrs.Select(a => a.Address).ToArray(),
            allowedCidrs = appPassword?.AllowedCidrs ?? Array.Empty<string>(),
            expiresAtUtc = appPassword?.ExpiresAtUtc,
            createdAtUtc = key.CreatedAtUtc
        });
    }

    return Results.Ok(items);
});

api.MapDelete("/api-keys/{id:guid}", async (
    Guid id,
    HttpContext http,
    IMailStore store,
    Evribex.Storage.Caching.HotPathCache hotCache,
    Evribex.Core.Abstractions.IClusterCoordinator cluster,
    WebAuthnAndStepUpService auth,
Evribex.Server.Services.TransactionalSendPolicyService txPolicy,
    CancellationToken ct) =>
{
    var (adminUser, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null || adminUser is null) return fail;

    // Ids that exist but belong to a non-ApiKey principal return the same 404 as unknown ids.
    var existing = await store.GetPrincipalByIdAsync(id, ct);
    if (existing is null || existing.Type != PrincipalType.ApiKey)
    {
        return Results.NotFound(new { code = "API_KEY_NOT_FOUND", message = "API-Key wurde nicht gefunden." });
    }

    // A tenant admin can only remove keys in their own tenant, and never a key whose role is
    // ServerAdmin.
    if (adminUser.Role != AdminRole.ServerAdmin)
    {
        if (existing.TenantId != adminUser.TenantId || existing.Role == AdminRole.ServerAdmin)
        {
            return Results.StatusCode(403);
        }
    }

    // Addresses and app passwords are deleted one by one, so the key can no longer authenticate or
    // send from its addresses.
    var addrs = await store.ListAddressesAsync(id, ct);
    foreach (var addr in addrs)
    {
        await store.DeleteAddressAsync(addr.Address, ct);
    }

    var passwords = await store.ListAppPasswordsAsync(id, ct);
    foreach (var pwd in passwords)
    {
        await store.DeleteAppPasswordAsync(pwd.Id, ct);
    }

    // Passing null clears the key's stored default send category.
    await txPolicy.SetApiKeyDefaultCategoryAsync(id, null, ct);

    // The principal record is kept but marked inactive and deleted, with its password hash
    // removed.
    await store.UpsertPrincipalAsync(existing with
    {
        IsActive = false,
        DeletedAtUtc = DateTimeOffset.UtcNow,
        PasswordPhc = null
    }, ct);

    // The hot-path cache is refreshed after every deletion and invalidated across the cluster when
    // clustering is active.
    await hotCache.RefreshAsync(ct);
    if (cluster.IsClusterActive)
    {
        await cluster.BroadcastInvalidationAsync("hotcache", ct);
    }

    return Results.Ok(new { ok = true });
});

// ---- Integrations overview (OIDC + SCIM discovery) ----

api.MapGet("/integrations/overview", async (
    HttpContext http,
    Microsoft.Extensions.Configuration.IConfiguration config,
    IMailStore store,
    WebAuthnAndStepUpService auth,
    TransportRulesSettingsService transportRules,
    CancellationToken ct) =>
{
    // Returns a discovery document of integration endpoints and OIDC settings for the admin UI.
    var (caller, fail) = await RequireRoleAsync(http, auth, store, AdminRole.ServerAdmin, ct);
    if (fail is not null || caller is null) return fail;

    // All URLs are built from the scheme and host of the current request, so they reflect how the
    // caller reached the server.
    var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
    Guid? tenantId;
    // The active API key count is tenant-wide for tenant admins and server-wide for a ServerAdmin.
    tenantId = caller.Role == AdminRole.ServerAdmin ? null : caller.TenantId;
    var principals = await store.ListPrincipalsAsync(tenantId, null, false, ct);
    var apiKeyCount = principals.Count(p => p.Type == PrincipalType.ApiKey && p.IsActive);

    // OIDC values come from configuration. A missing Oidc:Enabled reads as false, and a missing
    // issuer or client id as empty strings.
    var oidcEnabled = config.GetValue<bool>("Oidc:Enabled", false);
    var oidcIssuer = config["Oidc:Issuer"] ?? string.Empty;
    var oidcClientId = config["Oidc:ClientId"] ?? string.Empty;

    // Apart from the key count, OIDC values and transport rules snapshot, every field is a fixed
    // path appended to the base URL.
    return Results.Ok(new
    {
        baseUrl,
        transactional = new
        {
            sendEndpoint = baseUrl + "/api/v1/send",
            authHeaders = new[] { "X-Api-Key: <keyId:secret>", "Authorization: Bearer <keyId:secret>" },
            idempotencyHeader = "Idempotency-Key",
            activeApiKeys = apiKeyCount
        },
        scim = new
        {
            baseUrl = baseUrl + "/scim/v2",
            serviceProviderConfigUrl = baseUrl + "/scim/v2/ServiceProviderConfig",
            usersUrl = baseUrl + "/scim/v2/Users",
            groupsUrl = baseUrl + "/scim/v2/Groups",
            supportedIdps = new[] { "Microsoft Entra ID", "Okta", "Keycloak", "Authentik" }
        },
        oidc = new
        {
            enabled = oidcEnabled,
            issuer = oidcIssuer,
            clientId = oidcClientId,
            discoveryUrl = baseUrl + "/api/auth/oidc/config",
            exchangeUrl = baseUrl + "/api/auth/oidc/exchange"
        },
        onboarding = new
        {
            provisionUrl = baseUrl + "/api/mail/onboarding/provision",
            outlookAutodiscoverXmlUrl = baseUrl + "/autodiscover/autodiscover.xml",
            outlookAutodiscoverJsonUrl = baseUrl + "/autodiscover/autodiscover.json",
            thunderbirdAutoconfigUrl = baseUrl + "/.well-known/autoconfig/mail/config-v1.1.xml",
            activeSyncUrl = baseUrl + "/Microsoft-Server-ActiveSync",
            jmapSessionUrl = baseUrl + "/.well-known/jmap",
            caldavWellKnownUrl = baseUrl + "/.well-known/caldav",
            carddavWellKnownUrl = baseUrl + "/.well-known/carddav"
        },
        transportRules = transportRules.GetSnapshot()
    });
});
    }

    /// <summary>
    /// True only when mailboxId is one of this principal's mailboxes and that mailbox is flagged
    /// Junk or named Junk. A mailbox of another principal therefore gives false.
    /// </summary>
    private static async Task<bool> IsInJunkFolderAsync(IMailStore store, Guid principalId, Guid mailboxId, CancellationToken ct)
    {
        var mailboxes = await store.ListMailboxesAsync(principalId, ct);
        return mailboxes.Any(b => b.Id == mailboxId && (b.SpecialUse == SpecialUseFolder.Junk || b.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Shared authorisation gate. It yields (principal, null) on success, or (null, result) with a
    /// 401 or 403 result that the caller returns directly.
    /// </summary>
    private static async Task<(Principal? Admin, IResult? FailResult)> RequireRoleAsync(
        HttpContext http,
        WebAuthnAndStepUpService auth,
        IMailStore store,
        AdminRole minRole,
        CancellationToken ct)
    {
        // An unauthenticated request yields a null principal and therefore 401.
        var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        if (principal is null)
        {
            return (null, Results.Unauthorized());
        }

        // MeetsAdminRequirement decides whether the principal's role satisfies minRole. A failure
        // returns a JSON 403 whose message names the required role.
        if (!AdminRoles.MeetsAdminRequirement(principal.Role, minRole))
        {
            return (null, Results.Json(new { code = "FORBIDDEN", message = $"Requires {minRole} privileges." }, statusCode: StatusCodes.Status403Forbidden));
        }

        return (principal, null);
    }
}
