/*
 * Serves reading and updating of application settings and of the authentication rate-limit values.
 * The general PATCH hands the request to AppSettingsService, writes an audit entry, then re-reads
 * everything through SettingsService so the reply shows stored state together with restart hints.
 * The rate-limit PATCH writes each supplied field as a separate server-scope setting over one
 * shared connection, then calls Invalidate on the limiter, audits, and reads the limits back from
 * security.brute_force_protection_config on that same connection. The rate-limit GET runs the same
 * read-back query on its own connection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Settings;
using Evribex.Core.RateLimiting;
using Evribex.Server.Diagnostics;
using Evribex.Server.Options;

namespace Evribex.Server.Endpoints;

public static class SettingsEndpoints
{
    public static IEndpointRouteBuilder MapSettingsEndpoints(
        this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/v1/settings",
            async (SettingsService settings, CancellationToken ct) =>
            Results.Ok(await settings.GetSettingsAsync(ct)));

        // ─────────────────────────────────────────────────────────────────
        // PATCH /api/v1/settings
        // ─────────────────────────────────────────────────────────────────
        app.MapPatch("/api/v1/settings", async (
            UpdateAppSettingsDto request,
            CancellationToken ct,
            AppSettingsService appSettings,
            SettingsService settings,
            IServiceScopeFactory scopeFactory,
            ILogger<AuditLogService> logger) =>
        {
            // The result carries Changed, RestartRequired and RestartScopes; all three are passed
            // to the client unchanged.
            var result = await appSettings.ApplyUpdateAsync(request, ct);

            AuditLogService.LogEvent(
                "settings", "app_settings_changed", null, "Medium",
                $"App settings updated: {string.Join("; ", result.Changed)}. " +
                $"Changed by {AuditLogService.CurrentUserSummary()}.", logger);

            // Re-reading after the update makes the reply show what was stored rather than echo
            // the request.
            var refreshed = await settings.GetSettingsAsync(ct);

            return Results.Ok(new
            {
                settings       = refreshed,
                restart_needed = result.RestartRequired,
                restart_scopes = result.RestartScopes,
                changed        = result.Changed
            });
        });

        // ─────────────────────────────────────────────────────────────────
        // PATCH /api/v1/settings/auth-rate-limit
        // ─────────────────────────────────────────────────────────────────
        app.MapPatch("/api/v1/settings/auth-rate-limit", async (
            UpdateAuthRateLimitDto dto,
            DbConnectionFactory dbFactory,
            AuthRateLimiter rateLimiter,
            CancellationToken ct,
            ILogger<AuditLogService> logger) =>
        {
            // When all three fields are null, the handler returns 200 before opening a connection,
            // so nothing is written, invalidated or audited.
            if (dto.MaxAttempts is null &&
                dto.WindowMinutes is null &&
                dto.LockoutMinutes is null)
            {
                return Results.Ok(new { message = "No fields to update." });
            }

            const string ModuleCode = "auth_rate_limit";

            // This one connection serves every SetAsync call and the read-back query, and `await
            // using` disposes it when the handler returns.
            await using var conn = await dbFactory.CreateConnectionAsync(ct);

            // Each field is written on its own. For example, a body with only MaxAttempts = 5
            // makes a single SetAsync call with value "5" and leaves the other two keys as they
            // were.
            if (dto.MaxAttempts.HasValue)
            {
                // Values are stored as strings tagged "int". `modified` is the operating-system
                // account running the server process, not the HTTP caller.
                await SettingCrudService.SetAsync(
                    key:      SettingKeys.AuthRateMaxAttempts,           
                    value:    dto.MaxAttempts.Value.ToString(),
                    type:     "int",
                    scope:    "server",
                    userId:   null,
                    modified: Environment.UserName,
                    moduleCode: ModuleCode, conn, ct);
            }

            if (dto.WindowMinutes.HasValue)
            {
                await SettingCrudService.SetAsync(
                    key:      SettingKeys.AuthRateWindowMinutes,  
                    value:    dto.WindowMinutes.Value.ToString(),
                    type:     "int",
                    scope:    "server",
                    userId:   null,
                    modified: Environment.UserName,
                    moduleCode: ModuleCode, conn, ct);
            }

            if (dto.LockoutMinutes.HasValue)
            {
                await SettingCrudService.SetAsync(
                    key:      SettingKeys.AuthRateLockoutMinutes,      
                    value:    dto.LockoutMinutes.Value.ToString(),
                    type:     "int",
                    scope:    "server",
                    userId:   null,
                    modified: Environment.UserName,
                    moduleCode: ModuleCode, conn, ct);
            }

            // Invalidate runs only after every write has finished. If a SetAsync call throws, this
            // step and the audit are both skipped.
            rateLimiter.Invalidate();

            // Omitted fields appear empty in the message. For example, with no WindowMinutes the
            // text reads "window=min".
            AuditLogService.LogEvent(
                "settings", "auth_rate_limit_changed", null, "High",
                $"Authentication rate limit updated: " +
                $"window={dto.WindowMinutes}min, " +
                $"max={dto.MaxAttempts}, " +
                $"lockout={dto.LockoutMinutes}min. " +
                $"Changed by {AuditLogService.CurrentUserSummary()}.", logger);

            // Return current observed state
            const string AuthBruteForceRuleId =
    "00000000-0000-0000-0000-000000000004";

            // The reply reads these limits from the brute-force config table, not from the setting
            // keys just written, and takes the row matching the fixed rule id.
            const string Q = """
                SELECT max_failed_attempts, window_minutes, lockout_minutes
                FROM security.brute_force_protection_config
                WHERE rule_id = @rule_id
            """;

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = Q;

            // The rule id is passed as a parameter rather than being spliced into the SQL text.
            var p = cmd.CreateParameter();
            p.ParameterName = "@rule_id";
            p.Value         = AuthBruteForceRuleId;
            cmd.Parameters.Add(p);

            await using var r = await cmd.ExecuteReaderAsync(ct);

            // Only the first matching row is read, and the columns are taken by position in the
            // order of the SELECT list.
            if (await r.ReadAsync(ct))
            {
                return Results.Ok(new
                {
                    max_attempts    = r.GetInt32(0),
                    window_minutes  = r.GetInt32(1),
                    lockout_minutes = r.GetInt32(2)
                });
            }

            // If no config row matches, the reply is a plain confirmation with no values.
            return Results.Ok(new { message = "Updated." });
        });

        // ─────────────────────────────────────────────────────────────────
        // GET /api/v1/settings/auth-rate-limit
        // ─────────────────────────────────────────────────────────────────
        app.MapGet("/api/v1/settings/auth-rate-limit", async (
            DbConnectionFactory dbFactory,
            CancellationToken ct) =>
        {
            // This must match the constant used by the PATCH handler, or the two endpoints would
            // report different rows.
            const string AuthBruteForceRuleId =
                "00000000-0000-0000-0000-000000000004";

            const string Q = """
                SELECT max_failed_attempts, window_minutes, lockout_minutes
                FROM security.brute_force_protection_config
                WHERE rule_id = @rule_id
            """;

            await using var conn = await dbFactory.CreateConnectionAsync(ct);
            await using var cmd  = conn.CreateCommand();

            cmd.CommandText = Q;

            var p = cmd.CreateParameter();
            p.ParameterName = "@rule_id";
            p.Value         = AuthBruteForceRuleId;
            cmd.Parameters.Add(p);

            await using var r = await cmd.ExecuteReaderAsync(ct);

            if (await r.ReadAsync(ct))
            {
                return Results.Ok(new
                {
                    max_attempts    = r.GetInt32(0),
                    window_minutes  = r.GetInt32(1),
                    lockout_minutes = r.GetInt32(2)
                });
            }

            // When no row matches, this returns 200 with a null body rather than 404.
            return Results.Ok(null);
        });

        return app;
    }
}
