/*
 * Exposes the admin HTTP routes for archive sources: listing, creating, editing and deleting them,
 * testing, discovering and running them, toggling single mailboxes and reading run history. Each
 * handler authenticates first. Read routes go through ReaderAsync, and write routes go through
 * AdminEndpoints.RequireAdminAsync with TenantAdmin as the minimum role. A null actor returns the
 * accompanying failure result as is. Rules and scoping are left to ArchiveSourceService, whose
 * results (Ok, Status, Error, Message) become JSON errors through Fail. Records are shaped into
 * anonymous objects by Project, ProjectMailbox and DetailAsync, and many responses also carry the
 * license summary.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Storage.Archive;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The <c>/api/admin/archive-sources</c> surface that backs the "Archive sources"
/// admin page. Anyone with admin-area access reads; only a TenantAdmin or above
/// may mutate, test, discover or run a source. Wire shapes are camelCase JSON.
/// </summary>
public static class ArchiveSourceEndpoints
{
    public static void MapArchiveSourceEndpoints(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // Every route below shares this prefix. No filter is set on the group, so each handler
        // performs its own authentication and role check.
        var g = app.MapGroup("/api/admin/archive-sources");

        g.MapGet("/", async (Guid? tenantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            // When actor is null, ReaderAsync always supplies a failure result (401 or 403), so
            // the null-forgiving return is sound.
            var (actor, fail) = await ReaderAsync(http, auth, store, ct);
            if (actor is null) return fail!;
            var sources = await svc.ListForAsync(actor, tenantId, ct);
            // Only a ServerAdmin's tenantId query value is honoured here. Any other actor is
            // pinned to its own TenantId, whatever the query says. The mailboxes are loaded in one
            // call and grouped by SourceId, rather than queried per source.
            var all = await svc.Store.ListMailboxesAsync(
                tenantId: actor.Role == AdminRole.ServerAdmin ? tenantId : actor.TenantId, ct: ct);
            var bySource = all.GroupBy(b => b.SourceId).ToDictionary(g => g.Key, g => g.ToList());
            // A source with no mailboxes gets an empty list, so all of its counts in Project come
            // out as zero.
            var items = sources.Select(s => Project(s, svc,
                bySource.GetValueOrDefault(s.Id) ?? new List<ArchivedMailboxRecord>()));
            // canManage reports whether the actor is TenantAdmin or ServerAdmin, so the page can
            // match the role floor that the write routes enforce.
            return Results.Ok(new { sources = items, license = await LicenseAsync(svc, ct),
                kinds = Kinds(svc), canManage = AdminRoles.IsTenantOrServerAdmin(actor.Role) });
        });

        g.MapGet("/license", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await ReaderAsync(http, auth, store, ct);
            if (actor is null) return fail!;
            return Results.Ok(await LicenseAsync(svc, ct));
        });

        g.MapPost("/", async (ArchiveSourceUpsertRequest req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            // On success the response has the same detail shape as GET /{id}, including mailboxes,
            // secret names and license.
            var r = await svc.CreateAsync(actor, req, ct);
            if (!r.Ok) return Fail(r.Status, r.Error, r.Message);
            return Results.Ok(await DetailAsync(r.Value!, svc, ct));
        });

        g.MapGet("/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await ReaderAsync(http, auth, store, ct);
            if (actor is null) return fail!;
            var s = await svc.GetForReadAsync(actor, id, ct);
            // A null from GetForReadAsync becomes the shared 404 body.
            return s is not null ? Results.Ok(await DetailAsync(s, svc, ct)) : NotFound();
        });

        g.MapPut("/{id:guid}", async (Guid id, ArchiveSourceUpsertRequest req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            var r = await svc.UpdateAsync(actor, id, req, ct);
            if (!r.Ok) return Fail(r.Status, r.Error, r.Message);
            return Results.Ok(await DetailAsync(r.Value!, svc, ct));
        });

        g.MapDelete("/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            var r = await svc.DeleteAsync(actor, id, ct);
            // A successful delete returns only an ok flag. A failure uses the service's own status
            // and error code.
            return r.Ok ? Results.Ok(new { ok = true }) : Fail(r.Status, r.Error, r.Message);
        });

        g.MapPost("/{id:guid}/test", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            // The test, discover and run routes resolve the source through GetForWriteAsync rather
            // than GetForReadAsync.
            var s = await svc.GetForWriteAsync(actor, id, ct);
            if (s is null) return NotFound();
            var r = await svc.TestAsync(actor, s, ct);
            // A failed connection test still answers 200. The outcome is carried in ok, error and
            // details rather than in the HTTP status.
            return Results.Ok(new { ok = r.Ok, error = r.Error, details = r.Details });
        });

        g.MapPost("/{id:guid}/discover", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            var s = await svc.GetForWriteAsync(actor, id, ct);
            if (s is null) return NotFound();
            var r = await svc.DiscoverAsync(actor, s, ct);
            if (!r.Ok) return Fail(r.Status, r.Error, r.Message);
            // The license summary is re-read after discovery completes, so it reflects any changes
            // discovery made.
            return Results.Ok(new
            {
                mailboxes = r.Value!.Select(ProjectMailbox),
                license = await LicenseAsync(svc, ct)
            });
        });

        g.MapGet("/{id:guid}/mailboxes", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await ReaderAsync(http, auth, store, ct);
            if (actor is null) return fail!;
            var s = await svc.GetForReadAsync(actor, id, ct);
            if (s is null) return NotFound();
            var boxes = await svc.Store.ListMailboxesAsync(sourceId: s.Id, ct: ct);
            return Results.Ok(new { mailboxes = boxes.Select(ProjectMailbox) });
        });

        g.MapPut("/{id:guid}/mailboxes/{mailboxId:guid}", async (Guid id, Guid mailboxId,
            ArchivedMailboxUpdateDto dto, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            // The service receives both ids, along with the requested Enabled value from the body.
            var r = await svc.SetMailboxEnabledAsync(actor, id, mailboxId, dto.Enabled, ct);
            // This is the one Fail call that attaches the license summary to an error body, so a
            // rejected enable can be shown against current usage.
            if (!r.Ok) return Fail(r.Status, r.Error, r.Message, await LicenseAsync(svc, ct));
            return Results.Ok(new { mailbox = ProjectMailbox(r.Value!), license = await LicenseAsync(svc, ct) });
        });

        g.MapPost("/{id:guid}/run", async (Guid id, ArchiveRunNowDto? dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (actor is null) return fail!;
            var s = await svc.GetForWriteAsync(actor, id, ct);
            if (s is null) return NotFound();
            // The journal check runs before the enabled check. A disabled journal source therefore
            // reports JOURNAL_IS_PUSHED, not SOURCE_DISABLED.
            if (ArchiveSourceService.KindOf(s) == ArchiveSourceKind.Journal)
                return Fail(409, "JOURNAL_IS_PUSHED", "Journal sources receive mail by SMTP; there is nothing to run.");
            if (!s.Enabled) return Fail(409, "SOURCE_DISABLED", "Enable the source first.");
            // The body is optional. With no body, or no MailboxId in it, null is passed on as the
            // mailbox filter. Whatever the service returns as queued is echoed in a 202 body.
            var queued = await svc.RunNowAsync(actor, s, dto?.MailboxId, ct);
            // 202: the run is queued; progress shows up in the source's run history.
            return Results.Accepted(value: new { queued });
        });

        g.MapGet("/{id:guid}/runs", async (Guid id, Guid? mailboxId, int? limit, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, ArchiveSourceService svc, CancellationToken ct) =>
        {
            var (actor, fail) = await ReaderAsync(http, auth, store, ct);
            if (actor is null) return fail!;
            var s = await svc.GetForReadAsync(actor, id, ct);
            if (s is null) return NotFound();
            // limit defaults to 50 when the query omits it. Otherwise it is passed to the store
            // unchanged. A null mailboxId is passed through as is.
            var runs = await svc.Store.ListRunsAsync(s.Id, mailboxId, limit ?? 50, ct);
            return Results.Ok(new
            {
                runs = runs.Select(r => new
                {
                    r.Id, r.MailboxId, trigger = r.Trigger, r.StartedUtc, r.FinishedUtc, status = r.Status,
                    r.Stored, r.Duplicates, r.Rejected, r.Warning, r.Error, node = r.Node
                })
            });
        });
    }

    // ---------- auth + shared projections --------------------------------

    private static async Task<(Principal? actor, IResult? fail)> ReaderAsync(HttpContext http,
        WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct)
    {
        // The second tuple element from the helper is discarded. Only the principal matters here.
        var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(
            http, auth, store, ct);
        if (actor is null) return (null, Results.Unauthorized());
        // Reading requires admin-area access, which is a separate check from the TenantAdmin floor
        // applied to mutating routes.
        if (!AdminRoles.HasAdminAreaAccess(actor.Role))
            return (null, Results.Json(new { error = "FORBIDDEN", message = "Requires TenantAdmin privileges." },
                statusCode: 403));
        return (actor, null);
    }

    private static IResult NotFound() => Fail(404, "NOT_FOUND", "Archive source not found.");

    /// <summary>
    /// Every error body has the same three fields: error, message and license. License is null
    /// unless a caller passes one.
    /// </summary>
    private static IResult Fail(int status, string error, string message, object? license = null) =>
        Results.Json(new { error, message, license }, statusCode: status);

    /// <summary>The license summary carried by responses, so the page
    /// can show "would exceed" immediately after a rejection.</summary>
    private static async Task<object> LicenseAsync(ArchiveSourceService svc, CancellationToken ct)
    {
        // Used, allowed, free and remaining are copied into a plain object so the wire shape stays
        // independent of the status type.
        var s = await svc.GetLicenseStatusAsync(ct);
        return new { used = s.Used, allowed = s.Allowed, free = s.Free, remaining = s.Remaining };
    }

    /// <summary>
    /// The result has one entry per ArchiveSourceKind value. available is true when the service has
    /// a connector for that kind. settings lists the connector's fields only when the connector
    /// implements IArchiveConnectorSettingsSchema, and is null otherwise.
    /// </summary>
    private static object Kinds(ArchiveSourceService svc) => Enum.GetValues<ArchiveSourceKind>()
        .Select(k =>
        {
            var conn = svc.ConnectorFor(k);
            return new
            {
                kind = k.ToString(),
                available = conn is not null,
                settings = (conn as IArchiveConnectorSettingsSchema)?.SettingsFields
                    .Select(f => new { f.Name, f.Label, f.Type, f.Required, f.Help, f.Default, f.Options })
            };
        });

    /// <summary>Full source JSON — config returns verbatim, secrets never.</summary>
    private static object SettingsObject(string json)
    {
        // Blank or whitespace settings become "{}". Malformed JSON yields an empty object instead
        // of failing the whole response.
        try { return JsonSerializer.Deserialize<JsonElement>(string.IsNullOrWhiteSpace(json) ? "{}" : json); }
        catch (JsonException) { return new { }; }
    }

    /// <summary>
    /// mailboxCount and enabledMailboxCount exclude system mailboxes. failedMailboxCount and the
    /// stored totals include them. For example, an enabled system box with LastStatus "failed" and
    /// 10 stored messages adds 1 to the failed count and 10 to storedCount, but nothing to
    /// mailboxCount. secretNames is null in the list view and is filled in only by DetailAsync.
    /// </summary>
    private static object Project(ArchiveSourceRecord s, ArchiveSourceService svc,
        IReadOnlyList<ArchivedMailboxRecord> boxes, IReadOnlyList<string>? secretNames = null) => new
    {
        s.Id, s.TenantId, kind = s.Kind, s.Name, s.Enabled, settings = SettingsObject(s.SettingsJson),
        s.RetentionDays, lockMode = s.LockMode.ToString(), s.LegalHold,
        s.ScheduleMinutes, s.AutoDiscover, s.JournalAddress,
        s.LastRunUtc, s.LastStatus, s.LastError, s.ConsecutiveFailures, s.CreatedAtUtc, s.UpdatedAtUtc,
        hasConnector = svc.ConnectorFor(ArchiveSourceService.KindOf(s)) is not null,
        mailboxCount = boxes.Count(b => !b.IsSystem),
        enabledMailboxCount = boxes.Count(b => b.Enabled && !b.IsSystem),
        failedMailboxCount = boxes.Count(b => b.Enabled && b.LastStatus == "failed"),
        storedCount = boxes.Sum(b => b.StoredCount), storedBytes = boxes.Sum(b => b.StoredBytes),
        secretNames
    };

    private static async Task<object> DetailAsync(ArchiveSourceRecord s, ArchiveSourceService svc, CancellationToken ct)
    {
        // This loads the source's mailboxes and secret names so that the detail view's counts and
        // secretNames match what the list view would compute.
        var boxes = await svc.Store.ListMailboxesAsync(sourceId: s.Id, ct: ct);
        return new
        {
            source = Project(s, svc, boxes, await svc.Secrets.ListNamesAsync(s.Id, ct)),
            mailboxes = boxes.Select(ProjectMailbox),
            license = await LicenseAsync(svc, ct)
        };
    }

    /// <summary>
    /// hasCursor exposes only whether a sync cursor exists, never its value.
    /// </summary>
    private static object ProjectMailbox(ArchivedMailboxRecord m) => new
    {
        m.Id, m.SourceId, m.ExternalId, m.Address, m.DisplayName, m.Enabled, m.IsSystem, m.PrincipalId,
        hasCursor = !string.IsNullOrEmpty(m.Cursor), m.LastSyncUtc, m.NextSyncUtc,
        m.LastStatus, m.LastError, m.ConsecutiveFailures,
        m.StoredCount, m.DuplicateCount, m.RejectedCount, m.StoredBytes
    };
}
