/*
 * Registers the admin data-backup services and maps the HTTP API under /api/admin/protect/backups
 * for general settings, targets, schedules, runs and verification. Every handler first calls
 * AuthorizeAsync and returns its error result when no principal comes back, so nothing else runs
 * for a caller who is not a server administrator. JSON bodies go through ReadAsync, which turns
 * malformed JSON into null so handlers answer 400 instead of throwing. Responses use one shared
 * options object, and errors use a common code-and-message shape. The listing endpoint also
 * reports the protected database, querying SQL Server snapshot status when needed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Server.Services.DataBackup;
using Evribex.Server.Services.PipelineRestore;
using Evribex.Server.Services.PipelineRestore.LiveSync;

namespace Evribex.Server.Endpoints;

public static class DataBackupEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the string enum
    /// converter writes enums such as a target's Kind as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Registers the backup services and returns the same collection so calls can be chained.
    /// </summary>
    public static IServiceCollection AddEvribexDataBackup(this IServiceCollection services)
    {
        services.AddSingleton<DataBackupService>();
        services.AddHostedService<DataBackupHostedService>();
        // Registers a named client configuration that IHttpClientFactory hands out under this
        // exact name.
        services.AddHttpClient("evribex-data-backup");
        services.AddSingleton<DataBackupServerRestore>();
        // Rebuilds the server search index in the background after a server restore.
        services.AddSingleton<SearchReindexService>();
        // The factory resolves the singleton registered just above, so the hosted loop and every
        // consumer injected with SearchReindexService share one instance rather than getting a
        // second one.
        services.AddHostedService(sp => sp.GetRequiredService<SearchReindexService>());
        // The admin backup restore, exposed through the configuration-backup restore-hook registry.
        services.AddSingleton<IDataBackupRestoreHook, DataBackupRestoreHook>();
        // The full-restore runner for an admin backup version and its delta source
        // for the live-sync reconcile.
        services.AddSingleton<IDataRestoreRunner, DataBackupPipelineRunner>();
        // Both restore-pipeline registrations are singletons, so one runner and one delta source
        // serve the whole process.
        services.AddSingleton<IDeltaSource, DataBackupDeltaSource>();
        return services;
    }

    /// <summary>
    /// Every handler's error goes through here, so clients always get a JSON body with code and
    /// message plus the given status.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message }, Json, statusCode: status);

    /// <summary>Admin backups are server administration: the shared admin seam plus the
    /// serverAdministrator capability (never a domain- or board-scoped administrator).</summary>
    private static async Task<(Principal? Admin, IResult? Error)> AuthorizeAsync(
        HttpContext http, CancellationToken ct)
    {
        // Runs the shared admin check with the server-admin role, including WebAuthn and step-up
        // handling.
        var (admin, error) = await AdminEndpoints.RequireAdminAsync(http,
            http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(),
            http.RequestServices.GetRequiredService<IMailStore>(),
            AdminRole.ServerAdmin, ct);
        // The shared check's own error result is passed through unchanged.
        if (admin is null) return (null, error);
        // An explicit capability check follows the shared one, so a principal that passes it
        // without serverAdministrator still gets 403 SERVER_ADMIN_ONLY.
        if (!AdminRoles.IsServerAdmin(admin))
            return (null, Error(403, "SERVER_ADMIN_ONLY",
                "Data backups are managed by server administrators only."));
        return (admin, null);
    }

    /// <summary>Target view: the secret is never returned, only whether one is set.</summary>
    private static object TargetJson(DataBackupTarget t) => new
    {
        t.Id, t.Name, t.Kind, t.Path, t.S3Endpoint, t.S3Region, t.S3Bucket, t.S3Prefix,
        t.S3AccessKey, s3SecretKeySet = t.S3SecretProtected.Length > 0, t.S3ForcePathStyle,
        objectLockMode = t.ObjectLockMode.ToString(), t.ObjectLockDays, t.Retention,
        description = DataBackupService.DescribeTarget(t),
    };

    /// <summary>
    /// Only JsonException becomes null; a body that is the literal null also yields null, and any
    /// other failure propagates to the caller.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext http, CancellationToken ct) where T : class
    {
        try { return await http.Request.ReadFromJsonAsync<T>(Json, ct); }
        catch (JsonException) { return null; }
    }

    public static void MapDataBackupEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/protect/backups");

        // The overview combines current settings, run status and database info in one response for
        // the admin page.
        g.MapGet("", async (HttpContext http, DataBackupService svc, LicenseFeatureGate gate, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            // Settings is read once so general, targets and schedules all come from the same
            // settings object.
            var s = svc.Settings;
            // The UI shows the tier-required state from this flag.
            var businessFeatures = await gate.BusinessFeaturesAvailableAsync(ct);
            return Results.Json(new
            {
                businessFeatures,
                general = new { s.VerifyEveryHours, s.VerifySampleSize, s.AlertOnFailure, s.UploadParallelism },
                targets = s.Targets.Select(TargetJson),
                schedules = s.Schedules,
                status = svc.Overview(),
                // The database the backups protect (read-only).
                database = await DatabaseInfoAsync(http, ct),
            }, Json);
        });

        // Returns the values the service actually stored, not the request's, so a client sees any
        // values the service changed.
        g.MapPut("/settings", async (HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            var body = await ReadAsync<DataBackupGeneralRequest>(http, ct);
            if (body is null) return Error(400, "INVALID_REQUEST", "Body missing or invalid.");
            // UploadParallelism is passed after the cancellation token as a trailing argument.
            var s = await svc.UpdateGeneralAsync(admin, body.VerifyEveryHours, body.VerifySampleSize, body.AlertOnFailure, ct, body.UploadParallelism);
            return Results.Json(new
            {
                ok = true,
                general = new { s.VerifyEveryHours, s.VerifySampleSize, s.AlertOnFailure, s.UploadParallelism },
            }, Json);
        });

        // The whole schedule list is sent in one body; SaveSchedulesAsync returns null on success
        // or an error message.
        g.MapPut("/schedules", async (HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            var body = await ReadAsync<List<DataBackupSchedule>>(http, ct);
            if (body is null) return Error(400, "INVALID_REQUEST", "Give the schedule list as a JSON array.");
            var saveError = await svc.SaveSchedulesAsync(body, admin, ct);
            // The response echoes the service's stored schedules rather than the request body.
            return saveError is null
                ? Results.Json(new { ok = true, schedules = svc.Settings.Schedules }, Json)
                : Error(400, "INVALID_SCHEDULE", saveError);
        });

        // Create and update share this route; the body's Id, possibly null, is handed to the
        // service together with every field, including the plain secret key.
        g.MapPost("/targets", async (HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            var b = await ReadAsync<DataBackupTargetRequest>(http, ct);
            if (b is null) return Error(400, "INVALID_REQUEST", "Body missing or invalid.");
            var (target, err) = await svc.SaveTargetAsync(admin, new DataBackupService.TargetInput(
                b.Id, b.Name, b.Kind, b.Path, b.S3Endpoint, b.S3Region, b.S3Bucket, b.S3Prefix,
                b.S3AccessKey, b.S3SecretKey, b.S3ForcePathStyle, b.ObjectLockMode, b.ObjectLockDays,
                b.Retention), ct);
            // A null target means validation failed and err holds the reason; on success the
            // secret is masked by TargetJson.
            return target is null
                ? Error(400, "INVALID_TARGET", err!)
                : Results.Json(new { ok = true, target = TargetJson(target) }, Json);
        });

        g.MapDelete("/targets/{id:guid}", async (Guid id, HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            // A false result, meaning no target with that id was removed, maps to 404.
            var removed = await svc.DeleteTargetAsync(admin, id, ct);
            return removed ? Results.Json(new { ok = true }, Json)
                : Error(404, "NOT_FOUND", "Unknown backup target.");
        });

        g.MapPost("/targets/{id:guid}/test", async (Guid id, HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            // A failed connectivity test still returns the message, but with status 422 instead of
            // 200.
            var (ok, message) = await svc.TestTargetAsync(id, ct);
            return Results.Json(new { ok, message }, Json, statusCode: ok ? 200 : 422);
        });

        g.MapGet("/targets/{id:guid}/versions", async (Guid id, HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            try
            {
                // DataBackupException maps to 404 with its own code, while IO, HTTP and access
                // errors map to 502; any other exception propagates.
                var versions = await svc.ListVersionsAsync(id, ct);
                return Results.Json(new { versions }, Json);
            }
            catch (DataBackupException ex) { return Error(404, ex.Code, ex.Message); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException)
            {
                return Error(502, "TARGET_UNAVAILABLE", ex.Message);
            }
        });

        g.MapGet("/targets/{id:guid}/versions/{versionId}", async (Guid id, string versionId,
            HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            // The version id is checked before the target is looked up or its store opened.
            if (!DataBackupReader.IsValidVersionId(versionId))
                return Error(404, "NOT_FOUND", "Unknown version.");
            var target = svc.Settings.Targets.FirstOrDefault(t => t.Id == id);
            if (target is null) return Error(404, "NOT_FOUND", "Unknown backup target.");
            var store = await svc.OpenTargetAsync(target, ct);
            var reader = new DataBackupReader(store);
            var catalog = await reader.ReadCatalogAsync(versionId, ct);
            // The catalog is serialized with the reader's own options, not the shared Json
            // options.
            return catalog is null ? Error(404, "NOT_FOUND", "Unknown version.")
                : Results.Json(catalog, DataBackupReader.Json);
        });

        g.MapPost("/run", async (HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            var b = await ReadAsync<DataBackupRunRequest>(http, ct);
            if (b is null) return Error(400, "INVALID_REQUEST", "Body missing or invalid.");
            // A missing type defaults to incremental and a missing scope to an empty
            // DataBackupScope.
            var result = await svc.StartAsync(admin, b.TargetId, b.Type ?? "incremental",
                b.Scope ?? new DataBackupScope(), ct);
            // An error is returned when no run exists, or when an error code comes with a run
            // whose status is failed; a run with an error code but another status still gets 202.
            if (result.Run is null || (result.ErrorCode is not null && result.Run.Status == "failed"))
            {
                // The status is chosen from the error code; for example BUSY gives 409, and an
                // unlisted or null code falls through to 400.
                var status = result.ErrorCode switch
                {
                    "NOT_FOUND" => 404,
                    "BUSY" or "OTHER_NODE" => 409,
                    // Backups are a paid business/enterprise capability.
                    "BUSINESS_LICENSE_REQUIRED" => 403,
                    "BACKUP_KEY_REQUIRED" or "UNKNOWN_SCOPE" => 422,
                    "FAILED" => 500,
                    _ => 400,
                };
                return Results.Json(new { code = result.ErrorCode, error = result.Error, run = result.Run }, Json, statusCode: status);
            }
            // 202: the run is queued or running; poll the run endpoint for its outcome.
            return Results.Json(new { ok = true, run = result.Run }, Json, statusCode: 202);
        });

        g.MapGet("/runs/{id:guid}", async (Guid id, HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            // LastOrDefault picks the last matching entry in the run list.
            var run = svc.Status.Runs.LastOrDefault(r => r.Id == id);
            if (run is null) return Error(404, "NOT_FOUND", "Unknown run.");
            // Progress only when it belongs to the requested run.
            var progress = svc.Progress;
            return Results.Json(new { run, progress = progress is not null && progress.RunId == id ? progress : null }, Json);
        });

        g.MapPost("/verify", async (HttpContext http, DataBackupService svc, CancellationToken ct) =>
        {
            var (admin, error) = await AuthorizeAsync(http, ct);
            if (admin is null) return error!;
            var b = await ReadAsync<DataBackupVerifyRequest>(http, ct);
            if (b is null) return Error(400, "INVALID_REQUEST", "Body missing or invalid.");
            // A VersionId is optional, but when present it must pass the same format check as the
            // catalog route.
            if (b.VersionId is not null && !DataBackupReader.IsValidVersionId(b.VersionId))
                return Error(400, "INVALID_VERSION", "Invalid version id.");
            try
            {
                var record = await svc.VerifyAsync(admin, b.TargetId, b.VersionId, b.Passphrase, automatic: false, ct: ct,
                    sampleSize: b.SampleSize is { } n ? Math.Clamp(n, 1, 100_000) : null);
                // no-store keeps the verification result out of HTTP caches.
                http.Response.Headers.CacheControl = "no-store";
                return Results.Json(new { ok = record.Ok, result = record }, Json);
            }
            catch (DataBackupException ex) { return Error(404, ex.Code, ex.Message); }
        });
    }

    /// <summary>The database the backups protect. SQL Server additionally reports the
    /// READ_COMMITTED_SNAPSHOT status; for the other providers the provider type alone
    /// is reported.</summary>
    private static async Task<object> DatabaseInfoAsync(HttpContext http, CancellationToken ct)
    {
        // Non-SQL Server providers, and SQL Server without a connection string, report only the
        // provider name.
        var options = http.RequestServices.GetRequiredService<Microsoft.Extensions.Options.IOptions<Storage.StorageOptions>>().Value;
        if (options.Provider != Core.Domain.StorageProviderType.SqlServer
            || string.IsNullOrWhiteSpace(options.SqlServerConnectionString))
            return new { provider = options.Provider.ToString() };

        var cs = options.SqlServerConnectionString!;
        // A status from GetLast that is enabled is reused without a query; only a missing or
        // disabled one triggers a fresh QueryAsync.
        Storage.SqlServer.SqlServerSnapshotIsolation.Status? status =
            Storage.SqlServer.SqlServerSnapshotIsolation.GetLast(cs);
        if (status is null || !status.Enabled)
        {
            // When the query throws SqlException, status keeps the GetLast value, which is null or
            // the disabled status.
            try { status = await Storage.SqlServer.SqlServerSnapshotIsolation.QueryAsync(cs, ct); }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                // Report the snapshot status as unknown rather than failing the page.
            }
        }

        // The database name comes from the status when available, otherwise from the connection
        // string's InitialCatalog, and feeds the enable statement.
        var database = status?.Database ?? new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(cs).InitialCatalog;
        return new
        {
            provider = options.Provider.ToString(),
            readCommittedSnapshot = status?.Enabled,
            snapshotError = status?.Error,
            enableStatement = Storage.SqlServer.SqlServerSnapshotIsolation.EnableStatement(database),
        };
    }
}
