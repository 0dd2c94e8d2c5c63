/*
 * Registers the pipeline-restore and live-sync services and maps the deploy HTTP endpoints onto
 * them. Every endpoint except the schema download first calls AuthorizeAsync, which yields either
 * a principal plus a flag telling whether it came from an integration key, or a ready deny result.
 * Restore, live-sync and cutover requests then read a JSON body, fill defaults, and require a
 * WebAuthn step-up for session callers before anything is executed. The service result is returned
 * as the body, with its error code translated to an HTTP status through a fixed table. All reads
 * and writes share the static Json options.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Endpoints;          // AdminEndpoints-Hilfen (RequireAdminAsync)
using Evribex.Server.Services;           // ApiV1Caller
using Evribex.Server.Services.PipelineRestore;
using Evribex.Server.Services.PipelineRestore.LiveSync;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Pipeline-Restore — Endpunkte und DI-Registrierung.
///
///   GET  /api/v1/deploy/mapping-schema      JSON-Schema der RestoreMapping
///   POST /api/v1/deploy/restore/upload      Transfer-Archiv ablegen (gestreamt), liefert den Speicherort
///   GET  /api/v1/deploy/restore/runs        Liste der Läufe
///   POST /api/v1/deploy/restore             der Lauf selbst
///   GET  /api/v1/deploy/live-sync           Liste der Live-Sync-Läufe
///   POST /api/v1/deploy/live-sync           Live-Sync-Lauf
///   POST /api/v1/deploy/live-sync/cutover   Umschaltung
///
/// Autorisierung:
///   mit API-Key:      API-Key-Scope deploy.restore, tenant mode UND Ersteller = Server-Administrator
///   per WebAuthn-JWT: Administrator; Ausführung (dryRun=false) zusätzlich Step-up
///
/// DI: AddEvribexPipelineRestore() — TryAdd-Fallbacks für die austauschbaren Implementierungen.
/// </summary>
public static class PipelineRestoreEndpoints
{
    /// <summary>
    /// The TryAdd registrations let a host register its own IDataRestoreRunner, IDeltaSource or
    /// IDeltaTableWriter beforehand; the Unavailable and Sql fallbacks are used only when none
    /// exists. PipelineRestoreService, LiveSyncService and the startup hosted service are always
    /// added.
    /// </summary>
    public static IServiceCollection AddEvribexPipelineRestore(this IServiceCollection services)
    {
        services.AddSingleton<PipelineRestoreService>();
        services.TryAddSingleton<IDataRestoreRunner, UnavailableDataRestoreRunner>();
        services.AddHostedService<PipelineRestoreStartupService>();

        // Live-Sync (v1.4).
        services.AddSingleton<LiveSyncService>();
        services.TryAddSingleton<IDeltaSource, UnavailableDeltaSource>();
        // The NpgsqlDataSource is handed over as a delegate instead of being resolved here, so
        // resolving it is left to the writer's factory.
        services.TryAddSingleton<IDeltaTableWriter>(sp =>
            SqlDeltaTableWriter.Create(sp.GetRequiredService<IOptions<StorageOptions>>(),
                                       () => sp.GetRequiredService<NpgsqlDataSource>()));
        return services;
    }

    /// <summary>
    /// Autorisierung eines Restore-/Sync-Aufrufs (gemeinsam für alle sechs Endpunkte):
    /// Integrationsschlüssel (deploy.restore + Ersteller = Administrator) ODER
    /// WebAuthn-Administrator. ViaKey = der Aufrufer hat keine WebAuthn-Step-up-Wahl.
    /// </summary>
    internal static async Task<(Principal? Caller, bool ViaKey, IResult? Deny)> AuthorizeAsync(
        HttpContext http, CancellationToken ct)
    {
        // The mail store is needed on both paths: for the key creator lookup and for the WebAuthn
        // admin check.
        var store = http.RequestServices.GetRequiredService<IMailStore>();

        // The key path is chosen when the Authorization header contains either prefix anywhere, or
        // when an X-Api-Key header is present. For example, "Bearer smk_abc" goes to the key path,
        // and a plain session token goes to the WebAuthn path.
        var auth = http.Request.Headers.Authorization.ToString();
        var headerKey = auth.Contains("smk_")
                     || auth.Contains("nxat_")
                     || http.Request.Headers.ContainsKey("X-Api-Key");
        if (headerKey)
        {
            // ViaKey is true even on denial, because the request was classified as a key request.
            // A null key means the scope check failed, and the probe's own deny result is passed
            // through.
            var (v1key, probeDeny) = await PublicApiV1Auth.AuthorizeAsync(http, "deploy.restore", false, ct);
            if (v1key is null) return (null, true, probeDeny);
            var entry = v1key.Entry;
            // Only tenant-mode integration keys are accepted; a key without an entry is treated
            // the same way.
            if (entry is null || !entry.IsTenantMode)
                return (null, true, Error(403, "TENANT_KEY_REQUIRED",
                    "Deploy keys must be tenant integration keys created by a server administrator."));

            // Der Ersteller des Schlüssels muss Server-Administrator sein und bleiben.
            var creator = string.IsNullOrWhiteSpace(v1key.Entry.CreatedBy)
                ? null : await store.GetPrincipalByAddressAsync(v1key.Entry.CreatedBy!, ct);
            // The creator is looked up again on every request. Demoting, deactivating or deleting
            // the creator therefore stops the key from working right away, and a key with no
            // recorded creator is always refused.
            if (creator is null || creator.Role != AdminRole.ServerAdmin || !creator.IsActive || creator.DeletedAtUtc != null)
                return (null, true, Error(403, "CREATOR_NOT_SERVER_ADMIN",
                    "The key must have been created by a server administrator who still is one."));

            // Nach außen: dieselbe Administrator-Pauschale wie bei der WebAuthn-Sitzung —
            // DB-Backup/Konfigurations-Verteilung sind Administratoraktionen.
            return (v1key.Key with
                { Role = AdminRole.ServerAdmin, Name = $"{v1key.Key.DisplayName} (API key of {creator.Name})" },
                true, null);
        }

        // Session path: the caller must pass the server-admin check through WebAuthn.
        var webAuthn = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
        var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, webAuthn, store, AdminRole.ServerAdmin, ct);
        if (principal is null) return (null, false, deny);
        // An API-key principal that arrives here did not carry a recognised key header. It is
        // refused so that keys can only act through the scoped path above.
        if (principal.Type == PrincipalType.ApiKey)
            return (null, false, Error(403, "SCOPE_REQUIRED",
                "API keys need the explicit scope deploy.restore (create an integration key in tenant mode)."));
        return (principal, false, null);
    }

    public static void MapPipelineRestoreEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes share the /api/v1/deploy prefix.
        var g = app.MapGroup("/api/v1/deploy");

        // Serves the static mapping schema with no authorization call.
        g.MapGet("/mapping-schema", () => Results.Text(RestoreMapping.SchemaJson,
            "application/schema+json; charset=utf-8"));

        g.MapGet("/restore/runs", async (HttpContext http, PipelineRestoreService svc, CancellationToken ct) =>
        {
            var (caller, _, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;
            return Results.Json(new { ok = true, runs = svc.ListRuns() }, Json);
        });

        g.MapPost("/restore/upload", async (HttpContext http, PipelineRestoreService svc, CancellationToken ct) =>
        {
            var (caller, _, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;
            try
            {
                // The request body is streamed straight into the source store. The stored id is
                // returned both bare and with the "upload:" prefix.
                var location = await svc.Sources.StoreUploadAsync(http.Request.Body, ct);
                return Results.Json(new { ok = true, location = "upload:" + location, id = location }, Json);
            }
            catch (InvalidDataException ex)
            {
                // The store signals an oversized archive with InvalidDataException, which is
                // reported as 413.
                return Error(413, "TOO_LARGE", ex.Message);
            }
        });

        g.MapPost("/restore", async (HttpContext http, PipelineRestoreService svc, CancellationToken ct) =>
        {
            var (caller, viaKey, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;

            PipelineRestoreDto? dto;
            // Malformed JSON returns 400 with the parser's message. A body that deserializes to
            // null, such as the literal null, is rejected on the next line.
            try { dto = await http.Request.ReadFromJsonAsync<PipelineRestoreDto>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            if (dto is null) return Error(400, "INVALID_REQUEST", "Body missing.");

            // An omitted dryRun counts as a dry run, so a real restore must send dryRun=false
            // explicitly.
            var dryRun = dto.DryRun ?? true;
            // Only session callers doing a real run need step-up. The token comes from the body
            // or, failing that, from the X-Evribex-Step-Up header; key callers skip this.
            if (!dryRun && !viaKey)
            {
                var webAuthn = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
                var stepUp = await AuthAndSecurityEndpoints.RequireFactorStepUpAsync(
                    http, webAuthn, caller, dto.StepUpToken ?? http.Request.Headers["X-Evribex-Step-Up"].ToString(), ct);
                if (stepUp is not null) return stepUp;
            }

            // Missing values get defaults here: an empty Source, Scope "all" and a HashSample of
            // 20.
            var request = new PipelineRestoreRequest
            {
                Source   = dto.Source ?? string.Empty,
                Scope    = dto.Scope ?? "all",
                Mapping  = dto.Mapping,
                DryRun   = dryRun,
                Passphrase       = dto.Passphrase,
                Prune            = dto.Prune,
                WithCredentials  = dto.WithCredentials,
                Force            = dto.Force,
                Restart          = dto.Restart,
                DataVersion      = dto.DataVersion,
                DataFrom         = dto.DataFrom,
                AllowUnsigned    = dto.AllowUnsigned,
                HashSample       = dto.HashSample ?? 20,
                TestMail         = dto.TestMail,
                DnsInstructions  = dto.DnsInstructions
            };

            var result = await svc.RunAsync(caller, request, ct);
            // Error codes map to statuses, and any code not listed becomes 422. For example,
            // DATABASE_IN_USE gives 409 and LICENSE_REQUIRED gives 402.
            var status = result.Ok ? 200 : result.ErrorCode switch
            {
                "INVALID_SCOPE" or "INVALID_SOURCE" or "NO_DATA_BACKUP" or "LOCATION_NOT_ALLOWED"
                    or "DATA_BACKUP_UNUSABLE" or "INVALID_MAPPING"
                    or "INVALID_PACKAGE" or "NO_CONFIG_PACKAGE" => 400,
                "NOT_FOUND" or "CONFIG_NOT_FOUND" => 404,
                "RUN_IN_PROGRESS" or "DATABASE_IN_USE" => 409,
                "LICENSE_REQUIRED" => 402,
                "RESTORE_FAILED" or "CONFIG_APPLY_FAILED" or "CONFIG_SAFETY_SNAPSHOT_FAILED" => 500,
                _ => 422
            };
            // The full result object is returned as the body whatever the status is.
            return Results.Json(result, Json, statusCode: status);
        });

        // ---------- Live-Sync (v1.4) ----------

        g.MapGet("/live-sync", async (HttpContext http, LiveSyncService svc, CancellationToken ct) =>
        {
            var (caller, _, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;
            // Unlike restore runs, the live-sync list is fetched asynchronously.
            return Results.Json(new { ok = true, runs = await svc.ListAsync(ct) }, Json);
        });

        g.MapPost("/live-sync", async (HttpContext http, LiveSyncService svc, CancellationToken ct) =>
        {
            var (caller, viaKey, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;

            LiveSyncDto? dto;
            try { dto = await http.Request.ReadFromJsonAsync<LiveSyncDto>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            if (dto is null) return Error(400, "INVALID_REQUEST", "Body missing.");

            var dryRun = dto.DryRun ?? true;
            // This is the same rule as for restore, using the shared helper. The { } pattern
            // matches only a non-null deny result.
            if (!dryRun && !viaKey && await StepUpAsync(http, caller, dto.StepUpToken, ct) is { } denied)
                return denied;

            // Missing Source and Scope get the same defaults as a restore.
            var r = await svc.RunAsync(caller, new LiveSyncRequest
            {
                Source = dto.Source ?? string.Empty, Scope = dto.Scope ?? "all",
                Passphrase = dto.Passphrase, DryRun = dryRun,
                Since = dto.Since, FullDiff = dto.FullDiff, AllowUnsigned = dto.AllowUnsigned
            }, ct);
            // The status is derived from the live-sync table, not from the restore table.
            return Results.Json(r, Json, statusCode: LiveSyncStatus(r));
        });

        g.MapPost("/live-sync/cutover", async (HttpContext http, LiveSyncService svc, CancellationToken ct) =>
        {
            var (caller, viaKey, deny) = await AuthorizeAsync(http, ct);
            if (caller is null) return deny!;

            LiveSyncCutoverDto? dto;
            try { dto = await http.Request.ReadFromJsonAsync<LiveSyncCutoverDto>(Json, ct); }
            catch (JsonException ex) { return Error(400, "INVALID_REQUEST", ex.Message); }
            if (dto is null) return Error(400, "INVALID_REQUEST", "Body missing.");

            // Cutover has no dry-run flag, so a session caller always needs step-up.
            if (!viaKey && await StepUpAsync(http, caller, dto.StepUpToken, ct) is { } denied)
                return denied;

            var r = await svc.CutoverAsync(caller, new LiveSyncCutoverRequest
            {
                Source = dto.Source ?? string.Empty, Scope = dto.Scope ?? "all",
                Passphrase = dto.Passphrase,
                SourceFrozen = dto.SourceFrozen, FrozenAtUtc = dto.FrozenAtUtc,
                AllowUnsigned = dto.AllowUnsigned
            }, ct);
            return Results.Json(r, Json, statusCode: LiveSyncStatus(r));
        });
    }

    /// <summary>
    /// Returns null when step-up is satisfied; otherwise it returns the deny result, which the
    /// caller passes back unchanged.
    /// </summary>
    private static async Task<IResult?> StepUpAsync(HttpContext http, Principal caller, string? token, CancellationToken ct)
    {
        var webAuthn = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
        var denied = await AuthAndSecurityEndpoints.RequireFactorStepUpAsync(
            http, webAuthn, caller, token ?? http.Request.Headers["X-Evribex-Step-Up"].ToString(), ct);
        return denied;
    }

    /// <summary>
    /// This table is separate from the restore table and has its own codes. For example,
    /// SOURCE_NOT_FROZEN gives 409, LIVE_SYNC_UNAVAILABLE gives 501, and an unlisted code gives
    /// 422.
    /// </summary>
    private static int LiveSyncStatus(LiveSyncResult r) => r.Ok ? 200 : r.ErrorCode switch
    {
        "INVALID_SCOPE" or "INVALID_SOURCE" or "NO_DATA_BACKUP" or "NO_BASELINE" or "LOCATION_NOT_ALLOWED"
            or "SIGNATURE_MISSING" or "SIGNATURE_INVALID" => 400,
        "BASELINE_GONE" or "SOURCE_NOT_FROZEN" or "RUN_IN_PROGRESS" or "WAITING_FOR_FINAL_BACKUP"
            or "NO_LIVE_SYNC" or "CUTOVER_INCOMPLETE" => 409,
        "LICENSE_REQUIRED" => 402,
        "LIVE_SYNC_UNAVAILABLE" => 501,
        "LIVE_SYNC_FAILED" => 500,
        _ => 422
    };

    /// <summary>
    /// The web defaults give camelCase property names and case-insensitive reading, for request
    /// bodies and responses alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Errors use a uniform envelope with ok=false, errorCode and error, so clients can branch on
    /// the code.
    /// </summary>
    private static IResult Error(int status, string code, string message)
        => Results.Json(new { ok = false, errorCode = code, error = message }, Json, statusCode: status);
}
