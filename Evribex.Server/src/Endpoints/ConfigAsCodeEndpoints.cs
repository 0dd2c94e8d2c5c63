/*
 * Serves the /api/v1/config HTTP endpoints for declarative configuration: schema, areas, export,
 * plan, apply and history. Every endpoint except schema first calls AuthorizeAsync, which yields a
 * principal, an optional API key id and an optional tenant scope. That scope then narrows the
 * listed kinds, exports, plans, applies and history. Plan and apply read the body through
 * ReadAsync into a ConfigRunRequest and a parsed document set, build ConfigRunOptions, and hand
 * both to ConfigAsCodeService. PlanJson renders the results, and PlanHash lets apply refuse a
 * document whose plan changed since the client last saw it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.ConfigAsCode;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Public API v1: configuration as code (Terraform for Evribex). A
/// declarative YAML document describes the port's configuration; the
/// server reconciles toward it (plan → apply), with per-kind export for
/// backup and drift detection.
/// </summary>
public static class ConfigAsCodeEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. The same instance
    /// serves every JSON response and the parsing of JSON request envelopes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// The limit is compared against string lengths in characters, not encoded bytes, summed over
    /// the content and all files.
    /// </summary>
    private const long MaxBytes = 32L * 1024 * 1024;

    public static IServiceCollection AddEvribexConfigAsCode(this IServiceCollection services)
    {
        // Both services are singletons, and the endpoint handlers below receive them through
        // parameter injection.
        services.AddSingleton<ConfigAuditWriter>();
        services.AddSingleton<ConfigAsCodeService>();
        return services;
    }

    /// <summary>
    /// Config as code authentication: admins (full administration, audited
    /// as targets) or API keys with scope <c>config.read</c> (export, plan,
    /// schema, history) / <c>config.write</c> (apply). Everything else answers
    /// 401/403.
    /// </summary>
    internal static async Task<(Principal? Admin, Guid? KeyId, Guid? TenantScope, IResult? Error)> AuthorizeAsync(
        HttpContext http, bool write, CancellationToken ct)
    {
        // Tenant-administrator sessions are accepted as well: configuration-
        // as-code always scopes to the administrator's own tenant via the
        // existing TenantScope mechanism.
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        // An administrator session is tried first, with TenantAdmin as the lowest accepted role.
        // Its denial result is kept in case the request carries no API key.
        var (admin, denied) = await AdminEndpoints.RequireAdminAsync(
            http,
            http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>(),
            store,
            Evribex.Core.Domain.AdminRole.TenantAdmin,
            ct);
        if (admin != null)
        {
            // Server administrators get a null scope, which means unscoped; any other
            // administrator is scoped to their own tenant.
            var tenant = admin.Role != AdminRole.ServerAdmin ? (Guid?)admin.TenantId : null;
            // When the administrator principal is itself an API key, its id is passed on as the
            // caller key.
            var keyId = admin.Type == PrincipalType.ApiKey ? (Guid?)admin.Id : null;
            return (admin, keyId, tenant, null);
        }

        // Key detection is only a substring or header-presence test that decides whether to try
        // key authentication at all. The key is actually validated by PublicApiV1Auth.
        var bearer = http.Request.Headers.Authorization.ToString();
        var hasKey = bearer.Contains("smk_", StringComparison.Ordinal)
            || bearer.Contains("nxat_", StringComparison.Ordinal)
            || http.Request.Headers.ContainsKey("X-Api-Key");
        // Without a key, the caller gets the administrator denial, or a plain 401 if
        // RequireAdminAsync gave none.
        if (!hasKey)
            return (null, null, null, denied ?? Results.Unauthorized());

        // Apply requires config.write; every other endpoint requires config.read.
        var (caller, authError) = await PublicApiV1Auth.AuthorizeAsync(
            http, write ? "config.write" : "config.read", requireUser: false, ct);
        if (caller == null)
            return (null, null, null, authError);

        var entry = caller.Entry;
        if (entry == null || !entry.IsTenantMode)
            return (null, null, null, PublicApiV1Auth.Error(StatusCodes.Status403Forbidden,
                "TENANT_KEY_REQUIRED", "Configuration keys must be tenant integration keys created by an administrator."));

        // A key's authority comes from its creator, looked up by the CreatedBy address. A blank
        // CreatedBy yields no creator and ends in CREATOR_NOT_ADMIN.
        var creator = string.IsNullOrWhiteSpace(caller.Entry.CreatedBy)
            ? null
            : await store.GetPrincipalByAddressAsync(caller.Entry.CreatedBy, ct);
        // Entered for every creator that is not an active, undeleted tenant administrator.
        if (creator == null || creator.Role != AdminRole.TenantAdmin || !creator.IsActive
            || creator.DeletedAtUtc != null)
        {
            // An active, undeleted server administrator as creator lifts the key to ServerAdmin
            // with a null, unscoped tenant.
            if (creator != null && creator.Role == AdminRole.ServerAdmin && creator.IsActive
                && creator.DeletedAtUtc == null)
            {
                // The with-expression copies the key principal with a new role and a name that
                // records both the key and its creator.
                var superPrincipal = caller.Key with
                {
                    Role = AdminRole.ServerAdmin,
                    Name = caller.Key.DisplayName + " (API key of " + creator.Name + ")"
                };
                return (superPrincipal, caller.Key.Id, null, null);
            }

            return (null, null, null, PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "CREATOR_NOT_ADMIN",
                "The administrator who created this key is no longer an administrator of its tenant."));
        }
        // A tenant-admin creator counts only if the key belongs to the creator's own tenant;
        // otherwise the final 403 applies.
        if (creator.Role == AdminRole.TenantAdmin && creator.IsActive && creator.DeletedAtUtc == null && creator.TenantId == caller.Key.TenantId)
        {
            var principal = caller.Key with
            {
                Role = AdminRole.TenantAdmin,
                Name = caller.Key.DisplayName + " (API key of " + creator.Name + ")"
            };
            return (principal, caller.Key.Id, caller.Key.TenantId, null);
        }

        return (null, null, null, PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "CREATOR_NOT_ADMIN",
            "The administrator who created this key is no longer an administrator of its tenant."));
    }

    public static void MapConfigAsCodeEndpoints(this global::Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // Every route shares this prefix. Only /schema is served without calling AuthorizeAsync.
        var group = app.MapGroup("/api/v1/config");

        // ---- Schema: the built-in JSON Schema ----
        group.MapGet("/schema", (ConfigAsCodeService svc) =>
            Results.Text(ConfigSchema.Build(svc.Handlers), "application/schema+json; charset=utf-8"));

        // ---- Kinds and areas ----
        group.MapGet("/areas", async (HttpContext http, ConfigAsCodeService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, error) = await AuthorizeAsync(http, write: false, ct);
            if (caller == null) return error!;
            // Scoped callers see only the kinds in ConfigTenantScope.Kinds, while unscoped callers
            // see all handlers. Kinds are grouped by area.
            return Results.Json(new
            {
                apiVersion = "evribex/v1",
                tenantScope = scope,
                configKinds = svc.Handlers
                    .Where(h => scope == null || ConfigTenantScope.Kinds.Contains(h.Kind))
                    .GroupBy(h => h.Area)
                    .Select(a => new
                    {
                        area = a.Key,
                        kinds = a.Select(h => new { kind = h.Kind, singleton = h.Singleton, description = h.Description,
                            secretFields = h.SecretFields })
                    })
            }, Json);
        });

        // ---- Export ----
        group.MapGet("/export", async (string? areas, bool? split, HttpContext http,
            ConfigAsCodeService svc, CancellationToken ct) =>
        {
            var (caller, _, scope, error) = await AuthorizeAsync(http, write: false, ct);
            if (caller == null) return error!;

            // For example, "DNS, ,Mail" becomes ["dns","mail"]; a blank or missing value becomes
            // null.
            var list = ParseAreas(areas);
            var unknown = svc.UnknownAreas(list);
            // The pattern also handles a null result from UnknownAreas.
            if (unknown is { Count: > 0 })
                return Results.BadRequest(new
                {
                    error = "UNKNOWN_AREA",
                    message = $"Unknown area(s): {string.Join(", ", unknown)}. Known: {string.Join(", ", svc.AllAreas)}."
                });

            // Full (unscoped) exports feed configuration-as-code drift and
            // backup checks, hence the NIS2 snapshot evidence. Tenant-scoped
            // exports are not recorded.
            if (scope == null)
            {
                // GetService returns null when the compliance service is not registered, so the
                // snapshot is then skipped.
                var compliance = http.RequestServices.GetService<Nis2ComplianceService>();
                if (compliance != null)
                    await compliance.RecordConfigSnapshotExportAsync(ct);
            }

            // With split=true, the export is a JSON list of name/content pairs; otherwise it is a
            // single YAML download.
            if (split == true)
            {
                var files = await svc.ExportSplitAsync(caller!, list, ct, scope);
                return Results.Json(new { files = files.Select(f => new { name = f.Key, content = f.Value }) }, Json);
            }
            var yaml = await svc.ExportYamlAsync(caller!, list, ct, scope);
            http.Response.Headers.ContentDisposition = "attachment; filename=\"evribex.yaml\"";
            return Results.Text(yaml, "application/yaml; charset=utf-8");
        });

        // ---- Plan ----
        group.MapPost("/plan", async (HttpContext http, ConfigAsCodeService svc, CancellationToken ct) =>
        {
            // Planning changes nothing, so read scope is enough.
            var (caller, keyId, scope, error) = await AuthorizeAsync(http, write: false, ct);
            if (caller == null) return error!;

            var (req, set, reqError) = await ReadAsync(http, ct);
            if (reqError != null) return reqError;

            var plan = await svc.PlanAsync(caller!, set!, Options(req!, keyId, scope), ct);
            // The body has the same shape in both cases; only the status changes, to 422 when the
            // plan reports errors.
            return Results.Json(PlanJson(plan, req!.Prune), Json,
                statusCode: plan.HasErrors ? StatusCodes.Status422UnprocessableEntity : StatusCodes.Status200OK);
        });

        // ---- Apply ----
        group.MapPost("/apply", async (HttpContext http, ConfigAsCodeService svc, CancellationToken ct) =>
        {
            // Keys need config.write here.
            var (caller, keyId, scope, error) = await AuthorizeAsync(http, write: true, ct);
            if (caller == null) return error!;

            var (req, set, reqError) = await ReadAsync(http, ct);
            if (reqError != null) return reqError;

            var options = Options(req!, keyId, scope);

            // Optimistic-concurrency plan freshness (terraform-apply style):
            // if a planHash is included, the current plan must match it.
            var expected = req!.ExpectPlanHash;
            if (!string.IsNullOrEmpty(expected))
            {
                // The preview uses the same options as the apply. On a hash mismatch nothing is
                // applied, and the 409 carries the fresh plan for review.
                var preview = await svc.PlanAsync(caller!, set!, options, ct);
                if (PlanHash(preview) != expected)
                    return Results.Json(new
                    {
                        ok = false,
                        error = "PLAN_CHANGED",
                        message = "The server state changed since the plan was shown. Run plan again.",
                        plan = PlanJson(preview, req.Prune)
                    }, Json, statusCode: StatusCodes.Status409Conflict);
            }

            // The client label comes from the request, else "admin" when there is no key id and
            // "api" otherwise. An administrator principal that is an API key therefore counts as
            // "api".
            var result = await svc.ApplyAsync(caller!, set!, options, req.Client ?? (keyId == null ? "admin" : "api"), ct);
            // The apply response reuses the plan JSON, and the next line overwrites its "ok" with
            // the apply outcome.
            var payload = PlanJson(result.Plan, req.Prune);
            payload["ok"] = result.Ok;
            payload["applied"] = new JsonArray(result.Applied.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());
            payload["rolledBack"] = result.RolledBack;
            payload["error"] = result.Error;
            payload["rollbackErrors"] = new JsonArray(result.RollbackErrors.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray());
            // The status is 200 on success and 422 when the plan had errors. Any other failure,
            // for example one raised while applying (possibly with rollback), gives 500.
            var status = result.Ok ? StatusCodes.Status200OK
                : result.Plan.HasErrors ? StatusCodes.Status422UnprocessableEntity
                : StatusCodes.Status500InternalServerError;
            return Results.Json(payload, Json, statusCode: status);
        });

        // ---- History ----
        group.MapGet("/history", async (int? limit, bool? all, HttpContext http,
            ConfigAuditWriter audit, CancellationToken ct) =>
        {
            // History needs read scope, and a tenant scope limits entries to that tenant.
            var (caller, _, scope, error) = await AuthorizeAsync(http, write: false, ct);
            if (caller == null) return error!;
            // The limit defaults to 20 and is clamped to 1..500, so 0 becomes 1 and 1000 becomes
            // 500. Only config.apply entries are listed unless all=true.
            var entries = await audit.RecentAsync(Math.Clamp(limit ?? 20, 1, 500), applyOnly: !(all ?? false), ct, scope);
            return Results.Json(new { entries }, Json);
        });
    }

    /// <summary>
    /// A blank value gives null. Otherwise the entries are trimmed, empty ones are dropped, and the
    /// rest are lowercased.
    /// </summary>
    private static List<string>? ParseAreas(string? raw)
        => string.IsNullOrWhiteSpace(raw)
            ? null
            : raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(a => a.ToLowerInvariant()).ToList();

    /// <summary>
    /// Areas from the body are trimmed and lowercased, and an empty list becomes null. Secrets are
    /// passed through as supplied.
    /// </summary>
    private static ConfigRunOptions Options(ConfigRunRequest req, Guid? keyId, Guid? tenantScope) => new(
        Prune: req.Prune,
        Force: req.Force,
        Areas: req.Areas is { Count: > 0 }
            ? req.Areas.Select(a => a.Trim().ToLowerInvariant()).ToList()
            : null,
        SuppliedSecrets: req.Secrets,
        CallerKeyId: keyId,
        TenantScope: tenantScope);

    /// <summary>Reads either YAML (<c>Content-Type: application/yaml</c>) or a
    /// JSON envelope <c>{ "content": "...", "prune": bool }</c>.</summary>
    private static async Task<(ConfigRunRequest? Req, ConfigDocumentSet? Set, IResult? Error)> ReadAsync(
        HttpContext http, CancellationToken ct)
    {
        ConfigRunRequest? req;
        var contentType = http.Request.ContentType ?? string.Empty;
        // A content type containing "yaml" or starting with "text/" means the whole body is the
        // document. The options then come from the query string.
        if (contentType.Contains("yaml", StringComparison.OrdinalIgnoreCase)
            || contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
        {
            using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
            var raw = await reader.ReadToEndAsync(ct);
            var q = http.Request.Query;
            // Only the exact query value "true" enables prune or force. ExpectPlanHash is null
            // here, so YAML bodies sent to /apply skip the plan-freshness check.
            req = new ConfigRunRequest(
                Content: raw,
                Files: null,
                Prune: q["prune"] == "true",
                Force: q["force"] == "true",
                Areas: ParseAreas(q["areas"]),
                Secrets: null,
                ExpectPlanHash: null,
                Client: null);
        }
        else
        {
            try
            {
                // Any other content type is read as a JSON envelope, and malformed JSON answers
                // 400 INVALID_REQUEST.
                req = await http.Request.ReadFromJsonAsync<ConfigRunRequest>(Json, ct);
            }
            catch (JsonException ex)
            {
                return (null, null, Results.BadRequest(new { error = "INVALID_REQUEST", message = ex.Message }));
            }
        }

        // A literal JSON null, or a request with neither content nor any files, is rejected. An
        // empty content string still counts as present.
        if (req == null || (req.Content == null && (req.Files == null || req.Files.Count == 0)))
            return (null, null, Results.BadRequest(new
            {
                error = "NO_DOCUMENT",
                message = "Send the configuration as 'content' or 'files'."
            }));
        // The sum is done in long. For example, 20M characters of content plus two 7M-character
        // files make 34M, which exceeds 33,554,432 and gives TOO_LARGE.
        if (((long)(req.Content?.Length ?? 0) + (req.Files?.Sum(f => (long)(f.Content?.Length ?? 0)) ?? 0)) > MaxBytes)
            return (null, null, Results.BadRequest(new { error = "TOO_LARGE", message = "Configuration larger than 32 MB." }));

        // Files are parsed under their own names, with unnamed ones becoming "file.yaml". Content
        // alone is parsed under the source name "request".
        var set = req.Files is { Count: > 0 }
            ? ConfigYaml.Parse(req.Files.Select(f => (f.Name ?? "file.yaml", f.Content ?? string.Empty)))
            : ConfigYaml.Parse(req.Content, "request");
        // When both are sent, the content is merged into the set built from the files.
        if (req.Files is { Count: > 0 } && !string.IsNullOrEmpty(req.Content))
            ConfigYaml.ParseInto(set, req.Content, "request");

        return (req, set, null);
    }

    /// <summary>Stable hash of a plan, for optimistic-concurrency checks on
    /// apply (terraform-apply style).</summary>
    public static string PlanHash(ConfigPlan plan)
    {
        // Only changes enter the hash: action, key, each field path and its canonical new value.
        // Issues, prune candidates and old values are left out.
        var sb = new StringBuilder();
        foreach (var c in plan.Changes)
        {
            sb.Append(c.Action).Append('|').Append(c.Key).Append('\n');
            foreach (var f in c.Fields)
                sb.Append(f.Path).Append('=').Append(f.Secret ? "<secret>" : ConfigJson.Canonical(f.New)).Append('\n');
        }
        // The SHA-256 hex string has 64 characters, and only the first 32 are kept.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 32);
    }

    public static JsonObject PlanJson(ConfigPlan plan, bool prune)
    {
        var changes = new JsonArray();
        foreach (var ch in plan.Changes)
        {
            var fields = new JsonArray();
            foreach (var f in ch.Fields)
            {
                // Secret fields keep their path and flag, but both values are sent as null.
                fields.Add(new JsonObject
                {
                    ["path"] = f.Path,
                    ["old"] = f.Secret ? null : f.Old?.DeepClone(),
                    ["new"] = f.Secret ? null : f.New?.DeepClone(),
                    ["secret"] = f.Secret
                });
            }
            changes.Add(new JsonObject
            {
                ["action"] = ch.Action.ToString().ToLowerInvariant(),
                ["kind"] = ch.Kind,
                ["name"] = ch.Name,
                ["fields"] = fields
            });
        }
        var prunable = new JsonArray();
        // Prune candidates are listed whether or not prune was requested; the prune flag is echoed
        // separately.
        foreach (var p in plan.PruneCandidates)
            prunable.Add(new JsonObject { ["kind"] = p.Kind, ["name"] = p.Name });
        var issues = new JsonArray();
        foreach (var i in plan.Issues)
            issues.Add(new JsonObject
            {
                ["severity"] = i.Severity,
                ["message"] = i.Message,
                ["kind"] = i.Kind,
                ["name"] = i.Name,
                ["field"] = i.Field,
                ["source"] = i.Source,
                ["text"] = i.ToString()
            });
        return new JsonObject
        {
            ["ok"] = !plan.HasErrors,
            ["hasChanges"] = plan.HasChanges,
            ["prune"] = prune,
            ["planHash"] = PlanHash(plan),
            ["summary"] = new JsonObject
            {
                ["create"] = plan.Creates,
                ["update"] = plan.Updates,
                ["delete"] = plan.Deletes,
                ["unchanged"] = plan.Unchanged,
                ["prunable"] = plan.PruneCandidates.Count
            },
            ["changes"] = changes,
            ["pruneCandidates"] = prunable,
            ["issues"] = issues
        };
    }
}
