/*
 * Exposes PST import over HTTP in two route groups: an admin console under /api/admin/pst and a
 * webmail self-service under /api/mail/pst. Each handler first resolves the caller (admins through
 * AdminAsync), applies role, tenant and ownership checks, and only then calls PstImportService for
 * settings, chunked upload sessions and import jobs. PstImportException thrown by the service is
 * turned into a JSON error by Guard, GuardAsync and Error. UploadDto and JobDto decide what
 * clients see. A client creates an upload, sends chunks at the offset the server reports, and then
 * starts a job that refers to the upload.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static class PstImportEndpoints
{
    /// <summary>
    /// Registers every PST route on the given builder. Admin routes answer 403 for any caller who
    /// is not an admin. Webmail routes answer 401 when nobody is signed in.
    /// </summary>
    public static void MapPstImportEndpoints(this IEndpointRouteBuilder app)
    {
        // Admin-Console: Import mit Zielwahl (Server-Pfad nur für globale Admins).
        var adminPst = app.MapGroup("/api/admin/pst");
        // Tenant admins may read the settings, but both flags come out false for them, so a client
        // can hide the server-path option and the settings editor. maxUpload is 8 * 1024 * 1024 =
        // 8,388,608 bytes, the same chunk size that UploadDto reports.
        adminPst.MapGet("/settings", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            return Results.Ok(new
            {
                settings = svc.Settings,
                maxUpload = 8 * 1024 * 1024,
                serverPathAllowed = admin.Role == AdminRole.ServerAdmin,
                canManageSettings = admin.Role == AdminRole.ServerAdmin
            });
        });
        adminPst.MapPut("/settings", async (PstImportSettingsDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // A TenantAdmin passes AdminAsync but is refused here, so only a ServerAdmin can
            // change the import settings.
            if (admin.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);
            return Results.Ok(new { settings = svc.UpdateSettings(dto) });
        });

        // Chunk-Upload der PST-Datei (Admin).
        adminPst.MapPost("/uploads", async (PstUploadCreateDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // forWebmail: false marks the session as an admin upload. If CreateUpload rejects the
            // name or size with a PstImportException, Guard turns it into a JSON error instead of
            // an unhandled failure.
            return Guard(() => Results.Ok(UploadDto(svc.CreateUpload(admin, dto.FileName, dto.Size, forWebmail: false))));
        });
        adminPst.MapGet("/uploads/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // The lookup passes the caller's id along with the session id. Any null result,
            // whatever its cause, is reported as 404.
            var s = svc.GetUpload(id, admin.Id);
            return s is null ? Results.NotFound() : Results.Ok(UploadDto(s));
        });
        // offset does not appear in the route template, so it binds from the query string. The raw
        // request body is streamed into the session as the chunk. A wrong offset comes back from
        // Error as 409 with the position to resume from.
        adminPst.MapPut("/uploads/{id:guid}", async (Guid id, long offset, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            return await GuardAsync(async () =>
            {
                var s = await svc.AppendChunkAsync(id, admin, offset, http.Request.Body, ct);
                return Results.Ok(UploadDto(s));
            });
        });
        adminPst.MapDelete("/uploads/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            return Guard(() => Results.Ok(new { ok = svc.DeleteUpload(id, admin.Id) }));
        });

        adminPst.MapPost("/jobs", async (PstImportRequestDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // Server-Pfad nur für den globalen Admin.
            if (!string.IsNullOrWhiteSpace(req.ServerPath) && admin.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(403);

            Principal? target = req.TargetPrincipalId is { } tid
                ? await store.GetPrincipalByIdAsync(tid, ct)
                : string.IsNullOrWhiteSpace(req.TargetAccount)
                    ? null
                    : await store.GetPrincipalByAddressAsync(req.TargetAccount.Trim().ToLowerInvariant(), ct);
            // A soft-deleted principal (one with DeletedAtUtc set) is treated exactly like one
            // that does not exist.
            if (target is null || target.DeletedAtUtc is not null)
                return Results.BadRequest(new { code = "PST_TARGET_NOT_FOUND", message = "Zielkonto nicht gefunden." });
            // The tenant check runs before the type check. A tenant admin who names a principal in
            // another tenant therefore gets 403, whatever kind of principal it is.
            if (admin.Role == AdminRole.TenantAdmin && target.TenantId != admin.TenantId)
                return Results.StatusCode(403);
            // Only user mailboxes can receive imported content.
            if (target.Type != PrincipalType.User)
                return Results.BadRequest(new { code = "PST_TARGET_INVALID", message = "Ziel muss ein Postfach sein." });

            return await GuardAsync(async () =>
            {
                // The admin is recorded as the starter and the resolved principal as the target.
                // fromWebmail: false keeps these jobs apart from self-service ones, which CanSee
                // relies on.
                var job = await svc.StartAsync(req, admin, target, fromWebmail: false, ct);
                return Results.Ok(JobDto(job, full: true));
            });
        });
        adminPst.MapGet("/jobs", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // The list uses the summary form of JobDto, so error details and the log are never
            // part of the list.
            var jobs = svc.Jobs.Where(j => CanSee(admin, j)).Select(j => JobDto(j, full: false));
            return Results.Ok(jobs);
        });
        adminPst.MapGet("/jobs/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            // A job the admin may not see returns the same 404 as a missing job, so the response
            // does not tell the two apart.
            var job = svc.GetJob(id);
            return job is not null && CanSee(admin, job)
                ? Results.Ok(JobDto(job, full: true))
                : Results.NotFound();
        });
        adminPst.MapPost("/jobs/{id:guid}/cancel", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            var job = svc.GetJob(id);
            // Visibility is checked before Cancel is called. The service's boolean result is
            // passed back unchanged as cancelled.
            return job is not null && CanSee(admin, job) ? Results.Ok(new { cancelled = svc.Cancel(id) }) : Results.NotFound();
        });
        adminPst.MapPost("/jobs/{id:guid}/resume", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var admin = await AdminAsync(http, auth, store, ct);
            if (admin is null) return Results.StatusCode(403);
            var job = svc.GetJob(id);
            if (job is null || !CanSee(admin, job)) return Results.NotFound();
            // Jobs with Source "server" read a server-side path. Resuming them is limited to a
            // ServerAdmin, the same rule that applies to ServerPath when a job is started. A
            // tenant admin can see such a job through CanSee but cannot resume it.
            if (job.Source == "server" && admin.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);
            // Resume can throw PstImportException, for example when a job cannot continue. Guard
            // maps that to the exception's own status.
            return Guard(() => Results.Ok(JobDto(svc.Resume(id), full: true)));
        });

        // ---- Webmail-Self-Service: jedes Postfach importiert in das eigene
        // Postfach. Kein Server- oder Fremdkonto-Modus, eigener Datei-Upload.
        var wmPst = app.MapGroup("/api/mail/pst");
        wmPst.MapGet("/config", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            // Any authenticated principal may call this. No admin role is needed.
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var s = svc.Settings;
            // Quota and usage are sent so the client can compare the file size with the remaining
            // space before uploading.
            return Results.Ok(new
            {
                enabled = s.AllowWebmailImport,
                userMaxUploadBytes = s.UserMaxUploadBytes,
                maxUpload = 8 * 1024 * 1024,
                quotaBytes = p.QuotaBytes,
                usedBytes = p.UsedBytes
            });
        });
        wmPst.MapPost("/uploads", async (PstUploadCreateDto dto, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // forWebmail: true marks the session as a webmail upload for the service. The caller
            // becomes the session owner used by the later lookups.
            return Guard(() => Results.Ok(UploadDto(svc.CreateUpload(p, dto.FileName, dto.Size, forWebmail: true))));
        });
        wmPst.MapGet("/uploads/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var s = svc.GetUpload(id, p.Id);
            return s is null ? Results.NotFound() : Results.Ok(UploadDto(s));
        });
        wmPst.MapPut("/uploads/{id:guid}", async (Guid id, long offset, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Option kann zwischen Upload und Import ausgeschaltet werden.
            if (!svc.Settings.AllowWebmailImport)
                return Results.Json(new { code = "PST_IMPORT_DISABLED", message = "Der PST-Import im Webmail ist deaktiviert." }, statusCode: 403);
            return await GuardAsync(async () =>
            {
                var s = await svc.AppendChunkAsync(id, p, offset, http.Request.Body, ct);
                return Results.Ok(UploadDto(s));
            });
        });
        wmPst.MapDelete("/uploads/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            return Guard(() => Results.Ok(new { ok = svc.DeleteUpload(id, p.Id) }));
        });
        wmPst.MapPost("/jobs", async (PstImportRequestDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            if (!svc.Settings.AllowWebmailImport)
                return Results.Json(new { code = "PST_IMPORT_DISABLED", message = "Der PST-Import im Webmail ist deaktiviert." }, statusCode: 403);

            // Self-Service: eigene Datei (Upload), eigenes Postfach als Ziel.
            var own = req with
            {
                ServerPath = null, TargetPrincipalId = p.Id, TargetAccount = null
            };
            // The server path has been cleared, so an upload is the only possible source. Without
            // an UploadId the request is rejected before the service is called.
            if (own.UploadId is null)
                return Results.BadRequest(new { code = "PST_SOURCE_MISSING", message = "Bitte zuerst eine PST-Datei hochladen." });

            return await GuardAsync(async () =>
            {
                // p is passed as both the starter and the target. The ownership filters below
                // depend on this, because they require both ids to match the caller.
                var job = await svc.StartAsync(own, p, p, fromWebmail: true, ct);
                return Results.Ok(JobDto(job, full: true));
            });
        });
        wmPst.MapGet("/jobs", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A user sees only jobs they started into their own mailbox. An import an admin ran
            // into that mailbox does not appear here because StartedById differs.
            var jobs = svc.Jobs.Where(j => j.TargetPrincipalId == p.Id && j.StartedById == p.Id)
                .Select(j => JobDto(j, full: false));
            return Results.Ok(jobs);
        });
        wmPst.MapGet("/jobs/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var job = svc.GetJob(id);
            // A job the caller does not own returns the same 404 as a missing job.
            return job is not null && job.TargetPrincipalId == p.Id && job.StartedById == p.Id
                ? Results.Ok(JobDto(job, full: true))
                : Results.NotFound();
        });
        wmPst.MapPost("/jobs/{id:guid}/cancel", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var job = svc.GetJob(id);
            return job is not null && job.TargetPrincipalId == p.Id && job.StartedById == p.Id
                ? Results.Ok(new { cancelled = svc.Cancel(id) })
                : Results.NotFound();
        });
        wmPst.MapPost("/jobs/{id:guid}/resume", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, PstImportService svc, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Optionsschalter bindet auch den Fortsetzen-Pfad.
            if (!svc.Settings.AllowWebmailImport)
                return Results.Json(new { code = "PST_IMPORT_DISABLED", message = "Der PST-Import im Webmail ist deaktiviert." }, statusCode: 403);
            var job = svc.GetJob(id);
            // The settings switch is checked before ownership, so a disabled import returns 403
            // even for a job id that does not exist.
            if (job is null || job.TargetPrincipalId != p.Id || job.StartedById != p.Id) return Results.NotFound();
            return Guard(() => Results.Ok(JobDto(svc.Resume(id), full: true)));
        });
    }

    /// <summary>
    /// Returns null both for an unauthenticated caller and for an authenticated principal without
    /// an admin role. Callers turn either case into 403.
    /// </summary>
    private static async Task<Principal?> AdminAsync(HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, CancellationToken ct)
    {
        var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
        return p?.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin ? p : null;
    }

    /// <summary>
    /// There are three ways to see a job. A ServerAdmin sees every job. A tenant admin sees jobs
    /// targeting their own tenant except webmail self-service jobs. Any admin sees jobs they
    /// started themselves. For example, a tenant-A admin sees an admin-started import into tenant A
    /// but not a tenant-A user's own webmail import.
    /// </summary>
    private static bool CanSee(Principal admin, PstImportJob j) =>
        admin.Role == AdminRole.ServerAdmin ||
        (j.TargetTenantId == admin.TenantId && j.Source != "webmail") ||
        j.StartedById == admin.Id;

    /// <summary>
    /// Only PstImportException is caught. Any other exception propagates to the host unchanged.
    /// </summary>
    private static IResult Guard(Func<IResult> f)
    {
        try { return f(); } catch (PstImportException e) { return Error(e); }
    }

    private static async Task<IResult> GuardAsync(Func<Task<IResult>> f)
    {
        try { return await f(); } catch (PstImportException e) { return Error(e); }
    }

    private static IResult Error(PstImportException e)
    {
        // For an offset mismatch, the service places the expected offset in the exception message
        // as an invariant-culture integer. After two full 8 MiB chunks, the message "16777216"
        // becomes expectedOffset 16777216, and the response status is always 409.
        if (e.Code == "PST_OFFSET_MISMATCH")
            return Results.Json(new
            {
                code = e.Code,
                message = "Falscher Offset, bitte ab der gemeldeten Position fortsetzen.",
                expectedOffset = long.Parse(e.Message, CultureInfo.InvariantCulture)
            }, statusCode: 409);
        // All other codes use the HTTP status carried by the exception, along with its message.
        return Results.Json(new { code = e.Code, message = e.Message }, statusCode: e.Status);
    }

    /// <summary>
    /// chunkSize is fixed at 8 MiB and matches maxUpload in the settings and config responses. A
    /// client resumes by sending the next chunk at the received value.
    /// </summary>
    private static object UploadDto(PstUploadSession u) => new
    {
        id = u.Id, fileName = u.FileName, size = u.Size, received = u.Received,
        complete = u.Complete, chunkSize = 8 * 1024 * 1024, createdUtc = u.CreatedUtc
    };

    /// <summary>
    /// percent is ProcessedItems * 100 / TotalItems, computed in long to avoid overflow and capped
    /// at 100: 250 of 1000 gives 25, and 1010 of 1000 gives 100. With TotalItems at zero, an active
    /// job shows 0 and an inactive one shows 100. Only full adds the errors list and the last 300
    /// log lines, while errorCount is always sent.
    /// </summary>
    private static object JobDto(PstImportJob j, bool full) => new
    {
        id = j.Id,
        source = j.Source,
        fileName = j.FileName,
        fileSize = j.FileSize,
        startedBy = j.StartedBy,
        targetAddress = j.TargetAddress,
        targetRoot = j.TargetRoot,
        mode = j.Mode,
        state = j.State,
        canResume = j.CanResume,
        format = j.Format,
        error = j.Error,
        currentFolder = j.CurrentFolder,
        totalItems = j.TotalItems,
        processedItems = j.ProcessedItems,
        percent = j.TotalItems > 0 ? Math.Min(100, (int)(j.ProcessedItems * 100L / j.TotalItems)) : (j.IsActive ? 0 : 100),
        foldersCreated = j.FoldersCreated,
        mailImported = j.MailImported,
        mailDuplicates = j.MailDuplicates,
        mailFailed = j.MailFailed,
        calendar = j.Calendar,
        contacts = j.Contacts,
        tasks = j.Tasks,
        notes = j.Notes,
        groupwareUnchanged = j.GroupwareUnchanged,
        skipped = j.SkippedItems,
        virusBlocked = j.VirusBlocked,
        quotaReached = j.QuotaReached,
        bytes = j.Bytes,
        errorCount = j.Errors.Count,
        errors = full ? j.Errors : null,
        log = full ? j.Log.TakeLast(300).ToList() : null,
        createdUtc = j.CreatedUtc,
        startedUtc = j.StartedUtc,
        finishedUtc = j.FinishedUtc
    };
}
