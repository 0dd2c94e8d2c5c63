/*
 * Registers three authenticated device routes: removing a registered device, flagging a remote
 * wipe on a device, and marking an Exchange ActiveSync device for wipe. Each handler runs a chain
 * of guards and returns early on the first failure. It then checks that the device's mailbox
 * matches the mailbox named by the session's "mailbox" claim before it acts. The two wipe routes
 * also require a stepped-up session. The first two routes look the device up through
 * WebAuthnAndStepUpService, and the ActiveSync route uses EasDeviceRegistry.
 */
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Models;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

// =====================================================================
//  User settings — device management
//  These endpoints are AUTHENTICATED (cookie/session).
//  The settings page in the front-end calls these.
// =====================================================================
public static class UserSettingsEndpoints
{
    /// <summary>
    /// Extension method that adds the routes and returns the same builder so registration calls can
    /// chain. Handler parameters after the route value are resolved per request from dependency
    /// injection.
    /// </summary>
    public static IEndpointRouteBuilder MapUserSettingsEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // ── Remove a registered device from the signed-in mailbox ──────────
        endpoints.MapDelete("/api/auth/devices/{deviceId:guid}", async (string deviceId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            EasDeviceRegistry devices,
            CancellationToken ct) =>
        {
            // The route's guid constraint only matches GUID-shaped segments; parsing turns the
            // string into the Guid the service calls take.
            if (!Guid.TryParse(deviceId, out var did))
                return Results.Ok(new { data = new { error = new { code = "InvalidInput", message = "Invalid device ID." } } });

            if (http.User?.Identity?.IsAuthenticated != true)
                return Results.Ok(new { data = new { error = new { code = "AuthenticationRequired", message = "Sign in required." } } });

            // Yields an empty string when the claim is absent, which the next check turns into
            // MailboxNotFound.
            var email = ClaimsPrincipalMailboxEmail(http.User);
            if (string.IsNullOrWhiteSpace(email))
                return Results.Ok(new { data = new { error = new { code = "MailboxNotFound", message = "No mailbox bound to session." } } });

            // Look up target device to get its actual mailbox for tenant guard.
            var target = await auth.GetDeviceAsync(did, ct);
            if (target is null)
                return Results.Ok(new { data = new { error = new { code = "DeviceNotFound", message = "That device is not registered." } } });

            // The shared helper resolves the signed-in mailbox by email and compares its id with
            // the device's MailboxId; an unknown mailbox or a mismatch gives Forbidden.
            if (!await IsWebmailTheOwnerAsync(email, target.MailboxId, store, ct))
                return Results.Ok(new { data = new { error = new { code = "Forbidden", message = "This is not your device." } } });

            // If the revoke call returns false, the response still succeeds but reports removed
            // false with "Device not found."
            var revoked = await auth.RevokeDeviceAsync(did, ct);
            return Results.Ok(new { data = new { removed = revoked, deviceId = did, message = revoked ? "Device removed." : "Device not found." } });
        });

        // ── Remote device wipe (requires TOTP step-up) ─────────────────────
        endpoints.MapPost("/api/auth/device/{deviceId:guid}/wipe", async (string deviceId,
            DeviceWipeDto req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            EasDeviceRegistry devices,
            IMailEventBus bus, CancellationToken ct) =>
        {
            if (http.User?.Identity?.IsAuthenticated != true)
                return Results.Ok(new { data = new { error = new { code = "AuthenticationRequired", message = "Sign in required." } } });

            // Authoritative gate — session must be step-up verified.
            var email = ClaimsPrincipalMailboxEmail(http.User);
            // Step-up is checked before the device id is parsed or looked up, so a session that is
            // not stepped up gets MfaRequired even for an unknown device. The email is passed as
            // is, including when it is empty.
            if (!await auth.IsSessionSteppedUpAsync(email))
                return Results.Ok(new { data = new { error = new { code = "MfaRequired", message = "Verify your authenticator to continue." } } });

            // Resolve webmail + device (tenant guard).
            if (!Guid.TryParse(deviceId, out var did))
                return Results.Ok(new { data = new { error = new { code = "InvalidInput", message = "Invalid device ID." } } });

            var device = await auth.GetDeviceAsync(did, ct);
            if (device is null)
                return Results.Ok(new { data = new { error = new { code = "DeviceNotFound", message = "That device is not registered." } } });

            if (!await IsWebmailTheOwnerAsync(email, device.MailboxId, store, ct))
                return Results.Ok(new { data = new { error = new { code = "Forbidden", message = "That device belongs to a different account." } } });

            // Set the wipe flag on the device.
            await auth.IssueRemoteWipeAsync(did, req.FullWipe, req.SelectiveWipe, ct);

            // Only FullWipe is echoed back; the device acts on the flag when it next syncs.
            return Results.Ok(new { data = new { fullWipe = req.FullWipe, message = "Wipe issued — the device will reset on its next sync." } });
        });

        // ── Issue Exchange ActiveSync remote wipe ──────────────────────────
        endpoints.MapPost("/api/auth/device/{deviceId:guid}/wipe-eas", async (string deviceId,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices,
            CancellationToken ct) =>
        {
            if (http.User?.Identity?.IsAuthenticated != true)
                return Results.Ok(new { data = new { error = new { code = "AuthenticationRequired", message = "Sign in required." } } });

            var email = ClaimsPrincipalMailboxEmail(http.User);
            if (!await auth.IsSessionSteppedUpAsync(email))
                return Results.Ok(new { data = new { error = new { code = "MfaRequired", message = "Verify your authenticator to continue." } } });

            if (!Guid.TryParse(deviceId, out var did))
                return Results.Ok(new { data = new { error = new { code = "InvalidInput", message = "Invalid device ID." } } });

            // Uses the ActiveSync registry instead of the auth service, because this route works
            // on EAS device records.
            var easDevice = await devices.GetDeviceByIdAsync(did, ct);
            if (easDevice is null)
                return Results.Ok(new { data = new { error = new { code = "DeviceNotFound", message = "EAS device not found." } } });

            // Look up the mailbox that owns this device (EAS device ownership gate).
            var mailboxId = await devices.GetMailboxIdByDeviceIdAsync(did, ct);
            // A missing or blank owning mailbox id is reported the same way as a missing device.
            if (string.IsNullOrWhiteSpace(mailboxId))
                return Results.Ok(new { data = new { error = new { code = "DeviceNotFound", message = "EAS device not found." } } });

            var owned = await store.GetMailboxByEmailAsync(email, ct);
            // Ordinal, case-sensitive comparison, unlike IsWebmailTheOwnerAsync; ids that differ
            // only in case, such as "ABC" and "abc", give Forbidden here.
            if (owned is null || owned.Value.MailboxId != mailboxId)
                return Results.Ok(new { data = new { error = new { code = "Forbidden", message = "That device belongs to a different account." } } });

            // A false result is reported as wiped false with the message "Device not found."
            var wiped = await devices.TryMarkPendingWipe(did, ct);
            return Results.Ok(new { data = new { wiped, message = wiped ? "Remote wipe issued — the device will reset on its next sync." : "Device not found." } });
        });

        return endpoints;
    }

    // ── helpers ──
    private static string ClaimsPrincipalMailboxEmail(System.Security.Claims.ClaimsPrincipal? user)
        => user?.FindFirst("mailbox")?.Value ?? "";

    /// <summary>
    /// Returns true only when the email resolves to a mailbox whose id equals mailboxId, ignoring
    /// case; "ABC" against "abc" gives true.
    /// </summary>
    private static async Task<bool> IsWebmailTheOwnerAsync(
        string webmailEmail, string mailboxId, IMailStore store, CancellationToken ct)
    {
        var owner = await store.GetMailboxByEmailAsync(webmailEmail, ct);
        return owner is not null && string.Equals(owner.Value.MailboxId, mailboxId, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Body for the wipe route. Its defaults are FullWipe true and SelectiveWipe false.
/// </summary>
internal sealed record DeviceWipeDto(bool FullWipe = true, bool SelectiveWipe = false);
