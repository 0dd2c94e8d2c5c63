/*
 * Serves the admin routes for the operations-alert settings, a test alert and the alert history.
 * Reads and writes of the settings go through OpsAlertService's static helpers against the mail
 * store. The test and history routes use an injected OpsAlertService instance instead. The save
 * and test routes call EvribexReauth.Require before any other work, and each handler returns as
 * soon as its one store or service call completes.
 */
using System.Text.Json;

using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Mvc;

using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Operations;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Adds the four alert routes to the given group and returns that same group, so callers can
    /// chain further mappings.
    /// </summary>
    public static RouteGroupBuilder MapAlertSettingsEndpoints(this RouteGroupBuilder g)
    {
        g.MapGet("alerts/settings", async (IMailStore store, CancellationToken ct) =>
        {
            var settings = await OpsAlertService.ReadSettingsAsync(store, ct);
            // The recipients are copied into a new list, so the response does not share the
            // settings object's collection.
            return Results.Ok(new AdminAlertSettingsDto(
                settings.WebhookUrl,
                new System.Collections.Generic.List<string>(settings.Recipients),
                settings.AlertOnCertExpiry,
                settings.AlertOnBackupMissing,
                settings.AlertOnInboundFailureRate,
                settings.PagerDutyWebhookUrl,
                settings.RouteByFindingClass,
                settings.ClassOverridesJson,
                settings.SlackUserIdsJson,
                settings.TeamsUserIdsJson,
                settings.PagerDutyEmail));
        });

        g.MapPut("alerts/settings", async (
            AdminAlertSettingsDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            OpsAlertService alerts,
            ServerSecretKeyring keyring,
            CancellationToken ct) =>
        {
            // This check runs before the save, so the stored settings are only written once it
            // returns.
            EvribexReauth.Require(http, keyring, auth);

            // Null strings become empty strings, and null recipients become an empty list, so the
            // saved record holds no null fields. Both webhook URLs and the PagerDuty email are
            // also trimmed. The boolean flags are stored exactly as sent.
            await OpsAlertService.SaveSettingsAsync(
                store,
                new ServerOpsAlertSettings(
                    WebhookUrl: req.WebhookUrl?.Trim() ?? "",
                    Recipients: req.Recipients ?? new List<string>(),
                    AlertOnCertExpiry: req.AlertOnCertExpiry,
                    AlertOnBackupMissing: req.AlertOnBackupMissing,
                    AlertOnInboundFailureRate: req.AlertOnInboundFailureRate,
                    PagerDutyWebhookUrl: req.PagerDutyWebhookUrl?.Trim() ?? "",
                    RouteByFindingClass: req.RouteByFindingClass,
                    ClassOverridesJson: req.ClassOverridesJson ?? "",
                    SlackUserIdsJson: req.SlackUserIdsJson ?? "",
                    TeamsUserIdsJson: req.TeamsUserIdsJson ?? "",
                    PagerDutyEmail: req.PagerDutyEmail?.Trim() ?? ""),
                ct);

            // On success the route replies 204 with no body.
            return Results.NoContent();
        });

        g.MapPost("alerts/test", async (
            AdminAlertTestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            OpsAlertService alerts,
            CancellationToken ct) =>
        {
            EvribexReauth.Require(http, store, auth);

            // The test is sent as an info-level backup finding built from the caller's subject and
            // detail.
            await alerts.NotifyAsync(OpsAlertFindings.Backup("info", req.Subject, req.Detail), ct);
            return Results.NoContent();
        });

        g.MapGet("alerts/history", async (
            int? limit,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            OpsAlertService alerts,
            CancellationToken ct) =>
        {
            // When the query has no limit, 50 is used. Any given value is passed on unchanged.
            var items = await alerts.HistoryAsync(store, limit ?? 50, ct);
            return Results.Ok(items.Select(h => new AdminAlertHistoryDto(
                h.AtUtc,
                h.Dedupe,
                h.EventClass,
                h.Title,
                h.WebhookOk,
                h.EmailOk,
                h.Recipients,
                h.WebhookUrl.Length > 40 ? h.WebhookUrl[..40] + "…" : h.WebhookUrl,
                h.Detail)));
        });

        return g;
    }
}
