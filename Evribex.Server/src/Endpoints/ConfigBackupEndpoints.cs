/*
 * Exposes the HTTP API for configuration backups under /api/v1/config/backups: listing, manual
 * creation, diffing, download, import, deletion, restore, settings, backup key setup and the
 * pending action. Every handler first calls ConfigAsCodeEndpoints.AuthorizeAsync. Read routes pass
 * false, and routes that change state pass true. A null scope marks a server administrator, while
 * a non-null scope limits the call to one tenant. Each handler passes the caller and scope on to
 * the singleton ConfigBackupService and turns its results or exceptions into JSON replies through
 * the shared Json options and the Error helper.
 */
using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Endpoint der Konfigurations-Sicherung: Sicherung anlegen, Sicherungen abrufen/importieren/löschen,
/// Unterschiede, Wiederherstellung, Einstellungen und der Verschlüsselungsschlüssel (Backup-Key).
/// Berechtigung wie im Config-as-Code-Modul (<see cref="ConfigAsCodeEndpoints.AuthorizeAsync"/>).
/// </summary>
public static class ConfigBackupEndpoints
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, and every
    /// request body and response in this class goes through these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static IServiceCollection AddEvribexConfigBackup(this IServiceCollection services)
    {
        // One ConfigBackupService instance serves all requests. The host environment is fetched
        // with GetService rather than GetRequiredService, so the content root path passed in is
        // null when no IHostEnvironment is registered.
        services.AddSingleton(sp => new ConfigBackupService(
            sp,
            sp.GetRequiredService<IOptions<StorageOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConfigBackupService>>(),
            sp.GetService<Microsoft.Extensions.Hosting.IHostEnvironment>()?.ContentRootPath));
        services.AddHostedService<ConfigBackupHostedService>();
        // This must run before MapConfigBackupEndpoints is used, because every handler takes
        // ConfigBackupService from dependency injection.
        return services;
    }

    /// <summary>
    /// Every failure reply has the same shape, with a machine-readable error code and a readable
    /// message, sent with the given HTTP status.
    /// </summary>
    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, Json, statusCode: status);

    /// <summary>
    /// This projection is shared by the list, settings and key routes so that all three return
    /// identical settings fields. For the key it exposes only whether one exists and its id, mode,
    /// creation time and creator, never the key itself.
    /// </summary>
    private static object SettingsJson(ConfigBackupSettings s) => new
    {
        keepLast = s.KeepLast,
        keepDailyDays = s.KeepDailyDays,
        autoAfterChanges = s.AutoAfterChanges,
        debounceMinutes = s.DebounceMinutes,
        autoBeforeUpdate = s.AutoBeforeUpdate,
        pendingExpiryHours = s.PendingExpiryHours,

        keyConfigured = s.KeyConfigured,
        keyId = s.KeyId,
        keyMode = s.KeyMode,
        keyCreatedUtc = s.KeyCreatedUtc,
        keyCreatedBy = s.KeyCreatedBy,
    };

    public static void MapConfigBackupEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes below are relative to this group prefix, so "" is the collection itself and
        // "/{id}/restore" acts on one backup.
        var api = app.MapGroup("/api/v1/config/backups");

        // Liste + Einstellungen + ob der Schlüssel eingerichtet ist (fuer die UI).
        api.MapGet("", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            // When authorization fails, caller is null and fail carries the ready-made error
            // result, which is returned as is. This pattern repeats in every handler.
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, false, ct);
            if (caller == null)
                return fail!;
            // Tenant-scoped callers get pending as null even when an action is staged.
            var pending = scope == null ? svc.Pending() : null; // Ausstehendes nur fuer den Server-Admin
            return Results.Json(new
            {
                scope,
                serverAdmin = scope == null,
                settings = SettingsJson(svc.GetSettings()),
                pending = pending == null ? null : new
                {
                    backupId = pending.Value.BackupId,
                    stagedUtc = pending.Value.StagedUtc,
                    stagedBy = pending.Value.StagedBy,
                    files = pending.Value.Files,
                    expiresUtc = pending.Value.ExpiresUtc,
                },
                sections = new[] { "dkim", "passwords", "sieve", "tls-certificates", "api-keys", "server-files", "licence" }
                    .Where(s => scope == null || ConfigBackupSections.TenantSections.Contains(s)),
                backups = svc.List(scope),
            }, Json, statusCode: StatusCodes.Status200OK);
        });

        // Manuelle Sicherung anlegen.
        api.MapPost("", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            ConfigBackupCreateRequest? body = null;
            // The body is optional. An empty POST without a JSON content type skips parsing and
            // creates a backup with no label and no passphrase. A JSON content type or a non-empty
            // length triggers parsing, and malformed JSON yields 400.
            if (http.Request.ContentLength > 0 || http.Request.HasJsonContentType())
            {
                try { body = await http.Request.ReadFromJsonAsync<ConfigBackupCreateRequest>(Json, ct); }
                catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            }
            try
            {
                // The trigger kind is fixed to "manual" here.
                var v = await svc.CreateAsync(caller!, scope, "manual", body?.Label, body?.Passphrase, ct, false);
                // A null version counts as having no secrets, so the warning is then set as well.
                var secrets = v?.SecretsIncluded ?? false;
                return Results.Json(new
                {
                    ok = true,
                    version = v,
                    warning = secrets ? null :
                        "No backup key is set up and no passphrase was given: secrets (DKIM keys, password hashes, certificates) are not in this backup.",
                }, Json, statusCode: 200);
            }
            catch (ArgumentException ex)
            {
                // Any ArgumentException from CreateAsync is reported as a weak passphrase.
                return Error(400, "WEAK_PASSPHRASE", ex.Message);
            }
        });

        // Unterschied zweier Stände (meine Änderungen vs gesicherter Stand).
        // from/to: Backup-Id, oder to=current für den laufenden Stand.
        api.MapGet("/diff", async (string? from, string? to, HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, false, ct);
            if (caller == null)
                return fail!;
            // Only from is required. A missing or blank to becomes "current", so ?from=abc
            // compares backup abc with the running configuration. Both values are trimmed.
            if (string.IsNullOrWhiteSpace(from))
                return Error(400, "MISSING_FROM", "Give ?from=<id> (and ?to=<id> or 'current').");
            try
            {
                var diff = await svc.DiffAsync(caller, scope, from.Trim(),
                    string.IsNullOrWhiteSpace(to) ? "current" : to.Trim(), ct);
                return Results.Json(diff, Json, statusCode: 200);
            }
            catch (Exception ex) when (ex is FileNotFoundException or InvalidDataException)
            {
                return Error(404, "NOT_FOUND", ex.Message);
            }
        });

        // Sicherung als Datei holen.
        api.MapGet("/{id}/download", async (string id, HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, false, ct);
            if (caller == null)
                return fail!;
            // FileFor takes the caller's scope, and a null path becomes 404.
            var path = svc.FileFor(id, scope);
            return path == null
                ? Error(404, "NOT_FOUND", "Backup not found.")
                : Results.File(Path.GetFullPath(path), "application/zip", "evribex-config-" + id + ".zip");
        });

        // Sicherung importieren (Datei als Roh-Body).
        api.MapPost("/import", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            try
            {
                // The whole raw request body is handed to the service as the package stream, with
                // no JSON parsing.
                var v = await svc.ImportAsync(caller!, scope, http.Request.Body, ct);
                return Results.Json(new { ok = true, version = v }, Json, statusCode: 200);
            }
            catch (InvalidDataException ex) { return Error(400, "INVALID_PACKAGE", ex.Message); }
            catch (UnauthorizedAccessException ex) { return Error(403, "OTHER_TENANT", ex.Message); }
            catch (ConfigBackupQuotaException ex) { return Error(409, "QUOTA_EXCEEDED", ex.Message); }
        });

        // Eine Sicherung löschen.
        api.MapDelete("/{id}", async (string id, HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            // A false result from DeleteAsync is reported as 404.
            var ok = await svc.DeleteAsync(caller!, id, scope, ct);
            return ok ? Results.Json(new { ok = true }, Json, statusCode: 200)
                      : Error(404, "NOT_FOUND", "Backup not found.");
        });

        // Wiederherstellen (auch Vorschau).
        api.MapPost("/{id}/restore", async (string id, HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            ConfigBackupRestoreDto? b;
            // The body may deserialize to null, and every field below then falls back to its
            // default.
            try { b = await http.Request.ReadFromJsonAsync<ConfigBackupRestoreDto>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            // DryRun defaults to true, so a restore request that leaves out dryRun only previews.
            // Prune, Force and ReactivateRevokedKeys default to false.
            var req = new ConfigBackupRestoreRequest(
                b?.Sections,
                b?.Domain,
                b?.Prune ?? false,
                b?.Passphrase,
                b?.DryRun ?? true,
                b?.Force ?? false,
                b?.ReactivateRevokedKeys ?? false);

            // When the body names no client, "admin" is passed to the service.
            var res = await svc.RestoreAsync(caller, scope, id, req, b?.Client ?? "admin", ct);
            // Error codes become statuses as follows. Validation and passphrase problems give 422,
            // failures while applying or taking the safety snapshot give 500, and any unlisted
            // code gives 400.
            var status = res.Ok ? StatusCodes.Status200OK : res.ErrorCode switch
            {
                "NOT_FOUND" => 404,
                "FORBIDDEN_SECTION" => 403,
                "VALIDATION_FAILED" or "BAD_PASSPHRASE" or "PASSPHRASE_REQUIRED" or "SAFETY_SNAPSHOT_NEEDS_PASSPHRASE" => 422,
                "APPLY_FAILED" or "SAFETY_SNAPSHOT_FAILED" => 500,
                _ => 400,
            };
            // The summary counts changes per action. For example, changes with actions add, add
            // and remove give {add: 2, remove: 1}. The status chosen above is used even for the
            // failure body.
            return Results.Json(new
            {
                ok = res.Ok,
                dryRun = res.DryRun,
                errorCode = res.ErrorCode,
                error = res.Error,
                changes = res.Changes,
                summary = res.Changes.GroupBy(c => c.Action).ToDictionary(x => x.Key, x => x.Count()),
                issues = res.Issues,
                warnings = res.Warnings,
                sectionsRestored = res.SectionsRestored,
                pendingFiles = res.PendingFiles,
                restartRequired = res.RestartRequired,
                safetySnapshotId = res.SafetySnapshotId,
                configPlan = res.ConfigPlan,
            }, Json, statusCode: status);
        });

        // Einstellungen (nur Server-Admin).
        api.MapPut("/settings", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            // Tenant callers pass authorization but are refused here, before the body is read.
            if (scope != null)
                return Error(403, "SERVER_ADMIN_ONLY", "Only server administrators change the backup settings.");
            ConfigBackupSettingsRequest? b;
            try { b = await http.Request.ReadFromJsonAsync<ConfigBackupSettingsRequest>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            // This covers a body that parses to JSON null.
            if (b == null)
                return Error(400, "INVALID_REQUEST", "Body missing.");
            // PendingExpiryHours is passed as the last argument, after the cancellation token.
            var s = await svc.UpdateSettingsAsync(caller!, b.KeepLast, b.KeepDailyDays, b.AutoAfterChanges,
                b.DebounceMinutes, b.AutoBeforeUpdate, ct, b.PendingExpiryHours);
            return Results.Json(new { ok = true, settings = SettingsJson(s) }, Json, statusCode: 200);
        });

        // Backup-Schlüssel einrichten (generieren oder selbst gesetzt). Nur ein angemeldeter
        // Server-Admin, kein API-Key.
        api.MapPost("/key", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            // Two callers are refused: tenant-scoped callers and principals of type ApiKey, even
            // when they are server administrators.
            if (scope != null || caller!.Type == PrincipalType.ApiKey)
                return Error(403, "SERVER_ADMIN_ONLY",
                    "Only a server administrator (signed in, not an API key) sets up the backup key.");
            ConfigBackupKeyRequest? body;
            try { body = await http.Request.ReadFromJsonAsync<ConfigBackupKeyRequest>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            // A missing mode is passed as an empty string, so the service decides how to reject
            // it. A non-null error string from the service becomes 400 with that text.
            var (passphrase, error) = await svc.SetupKeyAsync(caller!, body?.Mode ?? string.Empty,
                body?.Passphrase, ct);
            if (error != null)
                return Error(400, "INVALID_KEY_REQUEST", error);
            // Der Schlüssel steht in der Antwort — nicht cachen.
            http.Response.Headers.CacheControl = "no-store";
            // The settings are read again after setup so that the reply already shows the new key
            // metadata.
            return Results.Json(new
            {
                ok = true,
                passphrase,
                settings = SettingsJson(svc.GetSettings()),
            }, Json, statusCode: StatusCodes.Status200OK);
        });

        // Ausstehende Aktion abrufen (nur Server-Admin).
        api.MapGet("/pending", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, false, ct);
            if (caller == null)
                return fail!;
            // Scope is checked after authorization, so tenant callers get 403 here rather than an
            // empty result.
            if (scope != null)
                return Error(403, "SERVER_ADMIN_ONLY", "Server administrators only.");
            var p = svc.Pending();
            return Results.Json(new { pending = p == null ? null : new
            {
                backupId = p.Value.BackupId, stagedUtc = p.Value.StagedUtc, stagedBy = p.Value.StagedBy,
                files = p.Value.Files, expiresUtc = p.Value.ExpiresUtc,
            } }, Json, statusCode: 200);
        });

        // Ausstehende Aktion verwerfen (nur Server-Admin).
        api.MapDelete("/pending", async (HttpContext http, ConfigBackupService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, fail) = await ConfigAsCodeEndpoints.AuthorizeAsync(http, true, ct);
            if (caller == null)
                return fail!;
            if (scope != null)
                return Error(403, "SERVER_ADMIN_ONLY", "Server administrators only.");
            var ok = await svc.CancelPendingAsync(caller!, ct);
            // The reply is always 200, and ok simply relays the boolean returned by
            // CancelPendingAsync.
            return Results.Json(new { ok }, Json, statusCode: 200);
        });
    }
}
