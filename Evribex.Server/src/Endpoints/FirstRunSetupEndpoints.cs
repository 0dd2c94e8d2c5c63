using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evribex.Server.Services;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Endpoints;

/// <summary>
/// First-run <b>setup wizard</b> endpoints (fresh server, nothing configured yet).
/// The wizard either skips straight to normal setup (<c>/api/setup/dismiss</c>)
/// or restores the configuration from an uploaded configuration-backup
/// package (upload → preview → apply), optionally starts a data restore from
/// a backup location, and finishes (optionally restarting the server).
/// <para>The endpoints carry no authentication. A request is let through
/// when <see cref="FirstRunSetupService.IsTrustedLocalRequest"/> accepts it,
/// or when it presents the one-time token from
/// 'first-run/setup-token.txt' in the X-Evribex-Setup-Token header. Denied
/// requests are recorded in the security audit log.</para>
/// <para>Once setup is no longer available every setup call answers 404,
/// except the data-restore progress call and finish while the service
/// reports the data-step grace period.</para>
/// </summary>
public static class FirstRunSetupEndpoints
{
    /// <summary>Hard cap on the restore backup package (256 MiB).</summary>
    private const long MaxPackageBytes = 256L << 20;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every setup request and
    /// reply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Registers the setup services. The not-available data restore hook is
    /// the default when no other hook was registered.
    /// </summary>
    public static IServiceCollection AddEvribexFirstRunSetup(this IServiceCollection services)
    {
        // TryAdd keeps any hook registered earlier. Registrations made after this call are not
        // prevented by it.
        services.TryAddSingleton<IDataBackupRestoreHook, NotAvailableDataBackupRestoreHook>();
        services.AddSingleton<FirstRunSetupService>();
        return services;
    }

    /// <summary>
    /// Every error reply has the same shape: error holds the machine code and message the text.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message },
            Json, statusCode: status);

    /// <summary>Gate the wizard calls. Null result = allowed. <paramref name="closed"/>
    /// is true only for the data-step grace period after setup closed;
    /// while the setup window is open it is false.</summary>
    private static async Task<(IResult? Deny, bool Closed)> GuardAsync(
        HttpContext http, FirstRunSetupService setup, CancellationToken ct,
        bool afterDataStep)
    {
        // Setup traffic (the one-time token in particular) must never be
        // cached by a browser or a proxy.
        http.Response.Headers.CacheControl = "no-store";

        var closed = false;
        if (!await setup.IsAvailableAsync(ct))
        {
            // The grace period only reopens the calls that pass afterDataStep: true (data-restore
            // status and finish). Every other call answers 404 as soon as setup is no longer
            // available, even during the grace period.
            if (!(afterDataStep && setup.IsInDataStepGrace))
                return (Error(404, "SETUP_NOT_AVAILABLE",
                    "The server is already set up; the restore wizard is closed."), false);
            // Closed is set only on the grace path, so callers can tell a grace-period request
            // from one inside the open window.
            closed = true;
        }

        // Trusted local requests skip the token check entirely. The token is consulted only for
        // requests that are not local.
        if (setup.IsTrustedLocalRequest(http))
            return (null, closed);

        var provided = http.Request.Headers["X-Evribex-Setup-Token"].FirstOrDefault();
        if (setup.TokenMatches(provided))
            return (null, closed);

        // Only denials are audited, with the caller recorded as "anonymous". The detail separates
        // a missing or whitespace token from a wrong one. The log service is optional, so nothing
        // is recorded when it is not registered.
        http.RequestServices.GetService<SecurityAuditLogService>()?.Record(
            "anonymous", "Setup.Denied", http.Request.Path.Value ?? "/api/setup",
            http.Connection.RemoteIpAddress,
            string.IsNullOrWhiteSpace(provided) ? "no setup token" : "wrong setup token");
        // Closed is still returned with the denial, but callers act only on Deny when it is
        // non-null.
        return (Error(403, "SETUP_TOKEN_REQUIRED",
            "Give the one-time setup token: it is in first-run/setup-token.txt in the data directory of the server (readable on the server only)."), closed);
    }

    /// <summary>
    /// This overload always passes afterDataStep false, so the grace period never admits these
    /// calls, and the Closed flag is dropped.
    /// </summary>
    private static async Task<IResult?> GuardAsync(
        HttpContext http, FirstRunSetupService setup, CancellationToken ct) =>
        (await GuardAsync(http, setup, ct, false)).Deny;

    /// <summary>
    /// Summary counts changes per action. For example, actions add, add, update give { add: 2,
    /// update: 1 }. No changes give an empty object.
    /// </summary>
    private static object RestoreJson(ConfigBackupRestoreResult r) => new
    {
        ok = r.Ok,
        dryRun = r.DryRun,
        errorCode = r.ErrorCode,
        error = r.Error,
        changes = r.Changes,
        summary = r.Changes.GroupBy(c => c.Action).ToDictionary(x => x.Key, x => x.Count()),
        issues = r.Issues,
        warnings = r.Warnings,
        sectionsRestored = r.SectionsRestored,
        pendingFiles = r.PendingFiles,
        restartRequired = r.RestartRequired,
    };

    /// <summary>
    /// Ok results are always 200. Unknown error codes map to 400.
    /// </summary>
    private static int StatusOf(ConfigBackupRestoreResult r) => r.Ok ? 200 : r.ErrorCode switch
    {
        "NOT_FOUND" or "NO_PACKAGE" => 409,
        "BAD_PASSPHRASE" or "PASSPHRASE_REQUIRED" or "VALIDATION_FAILED"
            or "SAFETY_SNAPSHOT_NEEDS_PASSPHRASE" => 422,
        "APPLY_FAILED" or "SAFETY_SNAPSHOT_FAILED" => 500,
        _ => 400,
    };

    /// <summary>
    /// A body declared empty, or one without a JSON content type, yields null instead of an error.
    /// A body with no Content-Length (for example a chunked one) is still read. Malformed JSON
    /// throws JsonException, which each caller turns into a 400.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext http, CancellationToken ct) where T : class =>
        http.Request.ContentLength is 0 || !http.Request.HasJsonContentType()
            ? null
            : await http.Request.ReadFromJsonAsync<T>(Json, ct);

    // --------------------------------------------------------------

    /// <summary>Maps the setup page redirect and the /api/setup endpoints.</summary>
    public static void MapFirstRunSetupEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- The wizard page --------------------------------------------
        app.MapGet("/setup", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) =>
            await setup.IsAvailableAsync(ct)
                ? Results.Redirect("/setup/index.html")
                // Already set up: answer NOT_FOUND.
                : Results.NotFound());

        // Every route in this group except status goes through GuardAsync.
        var api = app.MapGroup("/api/setup");

        // ---- Status (also how the wizard learns data-step availability) --
        api.MapGet("/status", async (HttpContext http, FirstRunSetupService setup, CancellationToken ct) =>
        {
            // Status is not behind the guard, so it sets no-store itself.
            http.Response.Headers.CacheControl = "no-store";
            // A closed window reports only available=false and needs no guard, so the wizard can
            // always learn that setup is over.
            if (!await setup.IsAvailableAsync(ct))
                // Setup window closed: only that fact — no state, no token requirement.
                return Results.Json(new { available = false }, Json);
            var trustedLocal = setup.IsTrustedLocalRequest(http);
            var state = setup.State; // loaded by IsAvailableAsync above
            return Results.Json(new
            {
                available = true,
                trustedLocal,
                tokenRequired = !trustedLocal, // where the admin reads it when not local
                tokenHint = "first-run/setup-token.txt",
                phase = state.Phase,
                restoredBackupId = state.Phase == "restored" ? state.RestoredBackupId : null,
                // Whether the data restore hook is available, and the current run (null until one starts).
                dataRestoreAvailable = setup.DataHook.IsAvailable,
                dataRestoreJob = setup.DataHook.CurrentJob,
            }, Json);
        });

        api.MapGet("/restore/data/status", async (HttpContext http,
            FirstRunSetupService setup, CancellationToken ct) =>
        {
            // The grace period applies here, so progress stays pollable after setup has closed.
            var closedWindow = await GuardAsync(http, setup, ct, afterDataStep: true);
            if (closedWindow.Deny is { } closedDeny)
                return closedDeny;

            // CurrentJob is null until a data restore has started, which is answered with 404
            // NO_DATA_RESTORE.
            var job = setup.DataHook.CurrentJob;
            return job is null ? Error(404, "NO_DATA_RESTORE", "No data restore was started.")
                : Results.Json(job, Json);
        });

        // ---- Step 1: upload the package ----------------------------------
        api.MapPost("/restore/upload", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) =>
        {
            var denied = await GuardAsync(http, setup, ct);
            if (denied is not null) return denied;

            // Uploads are only accepted while awaiting upload/choice ('fresh').
            if (setup.State?.Phase != "fresh")
                return Error(409, "ALREADY_RESTORED",
                    "The configuration was already restored.");

            // The body is a package of up to 256 MiB; raise the request body
            // size limit for this request accordingly.
            var feature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The limit can only be raised while the feature is still writable. If it is
            // read-only, the server's default limit stays in force.
            if (feature is { IsReadOnly: false }) feature.MaxRequestBodySize = MaxPackageBytes;

            // Package validation problems surface as InvalidDataException and map to 400. A
            // BadHttpRequestException while the body is read is reported as 413.
            try
            {
                var (id, manifest, kinds) =
                    await setup.UploadAsync(http.Request.Body, ct);
                return Results.Json(new
                {
                    ok = true,
                    id,
                    createdUtc = manifest.CreatedUtc,
                    createdBy = manifest.CreatedBy,
                    serverVersion = manifest.ServerVersion,
                    label = manifest.Label,
                    reason = manifest.Reason,
                    secretsIncluded = manifest.Secrets.Included,
                    keyMode = manifest.Secrets.KeyMode,
                    sectionCounts = manifest.SectionCounts,
                    kinds = kinds.OrderBy(k => k, StringComparer.Ordinal),
                }, Json);
            }
            catch (InvalidDataException ex)
            {
                return Error(400, "INVALID_PACKAGE", ex.Message);
            }
            catch (BadHttpRequestException ex)
            {
                return Error(413, "PACKAGE_TOO_LARGE", ex.Message);
            }
        });

        // ---- Step 2: preview ---------------------------------------------
        api.MapPost("/restore/preview", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) => await RestoreHandlerAsync(http, setup, dryRun: true, ct));

        // ---- Step 3: apply -----------------------------------------------
        api.MapPost("/restore/apply", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) => await RestoreHandlerAsync(http, setup, dryRun: false, ct));

        // ---- Step 4 (optional): data restore ------------------------------
        api.MapPost("/restore/data", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) =>
        {
            var denied = await GuardAsync(http, setup, ct);
            if (denied is not null) return denied;

            // The passphrase of the data backup arrives in the same body.
            FirstRunDataRestoreDto? dto;
            try { dto = await ReadAsync<FirstRunDataRestoreDto>(http, ct); }
            catch (System.Text.Json.JsonException ex)
            { return Error(400, "INVALID_REQUEST", ex.Message); }

            var location = dto?.Location?.Trim() ?? string.Empty;
            // A location that is missing, blank after trimming, or longer than 1024 characters is
            // rejected before the service is called.
            if (location.Length is 0 or > 1024)
                return Error(400, "LOCATION_REQUIRED",
                    "Give the data backup location (directory, SMB share or S3 URL).");

            // Reaching this line implies a non-empty location, so dto is non-null here. Whether
            // the request is trusted-local is passed on to the service.
            var result = await setup.StartDataRestoreAsync(location, dto!.Passphrase, ct,
                dto.AllowUnsigned, setup.IsTrustedLocalRequest(http));
            // Unknown error codes fall back to 400. The status decides only the HTTP code; the
            // body always carries ok and errorCode.
            var status = result.Ok ? 200 : result.ErrorCode switch
            {
                "DATA_BACKUP_NOT_AVAILABLE" => 501,
                "CONFIG_NOT_RESTORED" or "RUN_IN_PROGRESS" => 409,
                "LOCATION_NOT_ALLOWED" => 403,
                "PASSPHRASE_REQUIRED" or "BAD_PASSPHRASE" or "INVALID_BACKUP"
                    or "SIGNATURE_INVALID" or "SIGNATURE_MISSING" => 422,
                _ => 400,
            };
            // Error falls back to Message, so a failure without an Error text still explains
            // itself.
            return Results.Json(new
            {
                ok = result.Ok,
                started = result.Started,
                errorCode = result.ErrorCode,
                error = result.Error ?? result.Message,
                jobId = result.JobId,
            }, Json, statusCode: status);
        });

        // ---- Step 4: finish (and optionally restart) ----------------------
        api.MapPost("/finish", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) =>
        {
            var (denied, closed) = await GuardAsync(http, setup, ct, afterDataStep: true);
            if (denied is not null) return denied;

            FirstRunFinishDto? dto;
            try { dto = await ReadAsync<FirstRunFinishDto>(http, ct); }
            catch (System.Text.Json.JsonException ex)
            { return Error(400, "INVALID_REQUEST", ex.Message); }

            // Data-step grace after setup closed: only the optional restart
            // is left to do here.
            if (closed)
                return Results.Json(new { ok = true, alreadySetUp = true,
                        restarting = setup.FinishAfterDataStep(dto?.Restart ?? false) },
                    Json);

            // Do not finish while a data restore is still running.
            var liveJob = setup.DataHook.CurrentJob;
            // A job in any status other than "running" (finished or failed) does not block
            // finishing.
            if (liveJob is not null && liveJob.Status == "running")
                return Error(409, "DATA_RESTORE_RUNNING",
                    "The data restore is still running; finish the wizard when it is done.");

            // Finishing is allowed whether or not a configuration was restored. The phase only
            // chooses the completion reason and the restored flag in the reply.
            var restored = setup.State?.Phase == "restored";
            await setup.CompleteAsync(
                restored ? "restore wizard finished" : "restore wizard ended without restore",
                FirstRunSetupService.Actor.Name, ct, false);
            // Without Restart=true no restart is requested and "none" is reported.
            var restarting = dto?.Restart is true ? setup.RequestRestart() : "none";
            return Results.Json(new { ok = true, restored, restarting }, Json);
        });

        // ---- Step 0: skip the restore entirely (normal setup) -------------
        api.MapPost("/dismiss", async (HttpContext http, FirstRunSetupService setup,
            CancellationToken ct) =>
        {
            var denied = await GuardAsync(http, setup, ct);
            if (denied is not null) return denied;
            // Skipping is allowed only in the 'fresh' phase. Once a configuration has been
            // restored, the wizard must be ended through finish.
            if (setup.State?.Phase != "fresh")
                return Error(409, "ALREADY_RESTORED",
                    "The configuration was already restored; finish the wizard instead.");
            await setup.CompleteAsync("normal setup chosen", FirstRunSetupService.Actor.Name,
                ct, false);
            return Results.Json(new { ok = true }, Json);
        });
    }

    /// <summary>Shared preview/apply body: already restored → conflict,
    /// otherwise the restore result with its status code.</summary>
    internal static async Task<IResult> RestoreHandlerAsync(HttpContext http,
        FirstRunSetupService setup, bool dryRun, CancellationToken ct)
    {
        var denied = await GuardAsync(http, setup, ct);
        if (denied is not null) return denied;

        // Preview and apply both require the 'fresh' phase, so after an apply, later previews and
        // applies answer 409.
        if (setup.State?.Phase != "fresh")
            return Error(409, "ALREADY_RESTORED", "The configuration was already restored.");

        FirstRunRestoreDto? dto;
        try { dto = await ReadAsync<FirstRunRestoreDto>(http, ct); }
        catch (System.Text.Json.JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
        // A missing or empty body means no passphrase and no prune.
        dto ??= new FirstRunRestoreDto(null, false);

        // DryRun true computes the changes without applying them. The same DTO shape serves both
        // preview and apply.
        var result = await setup.RestoreAsync(dto.Passphrase, dto.Prune, dryRun, ct);
        return Results.Json(RestoreJson(result), Json, statusCode: StatusOf(result));
    }
}
