/*
 * Publishes OAuth protected-resource metadata and maps the HTTP routes for app-password
 * onboarding. Signed-in users read their onboarding config, generate scoped app passwords, and
 * look up, approve or deny pairings by user code. Those routes check the principal themselves, and
 * generating or approving also needs a step-up token. Pairing runs in order: a client calls start
 * and keeps the pairing token, the user approves or denies the user code, and the client polls
 * redeem until it gets a final status. Pairing state lives behind AppPasswordOnboardingService,
 * which the handlers reach through dependency injection.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Evribex.Core.Abstractions;
using Evribex.Server.Auth;
using Evribex.Server.Hubs;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static holder for the extension method that registers every route in this file.
/// </summary>
public static class AppPasswordOnboardingEndpoints
{
    /// <summary>
    /// Registers one metadata route and two route groups. Route patterns in each group are relative
    /// to the group prefix.
    /// </summary>
    public static void MapAppPasswordOnboardingEndpoints(this IEndpointRouteBuilder app)
    {
        // ---------------------------------------------------------------
        // OAuth Metadata
        // ---------------------------------------------------------------
        app.MapGet("/.well-known/oauth-protected-resource", (HttpContext http) =>
        {
            // GetService returns null when the service isn't registered, so a missing OAuth server
            // gives 404 instead of throwing.
            var oauth = http.RequestServices.GetService<OAuthAuthorizationServer>();
            // The metadata exists only when the OAuth server is enabled and has a non-blank
            // issuer.
            if (oauth is null || !oauth.Enabled || string.IsNullOrWhiteSpace(oauth.Settings.Issuer))
            {
                return Results.NotFound();
            }

            // Trimming whitespace and trailing slashes gives one stable issuer string for
            // authorization_servers.
            var issuer = oauth.Settings.Issuer.Trim().TrimEnd('/');
            // A request already seen as HTTPS is reported as https. Otherwise the request's own
            // scheme is used.
            var scheme = http.Request.IsHttps ? "https" : http.Request.Scheme;
            // An empty Host header falls back to the issuer's authority. new Uri throws if the
            // issuer is not an absolute URI.
            var host = string.IsNullOrWhiteSpace(http.Request.Host.Value)
                ? new Uri(issuer).Authority
                : http.Request.Host.Value;
            // The resource identifier is the scheme and host only, with no path.
            var resource = $"{scheme}://{host}";

            // The document is shared, not per user, so caches may keep it for 300 seconds.
            http.Response.Headers.CacheControl = "public, max-age=300";

            return Results.Ok(new
            {
                resource,
                authorization_servers = new[] { issuer },
                bearer_methods_supported = new[] { "header" },
                scopes_supported = new[]
                {
                    "openid", "profile", "email", "offline_access", "imap", "smtp", "jmap",
                    "ews", "caldav", "carddav", "activesync",
                },
            });
        });

        // ---------------------------------------------------------------
        // Native App/Password Onboarding API (/api/mail/...)
        // ---------------------------------------------------------------
        var onboardingGroup = app.MapGroup("/api/mail/app-passwords/onboarding");

        // Gives the onboarding UI everything it needs up front: client presets, connection
        // parameters, metadata of existing app passwords (the secrets are not included), and which
        // step-up factors the user can use before calling generate or approve.
        onboardingGroup.MapGet("/config", async (
            HttpContext http,
            IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService authSvc,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            // The second tuple element is not needed here and is discarded.
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Both calls below are per principal, so the response is user specific.
            var passwords = await store.ListAppPasswordsAsync(principal.Id, ct);
            var mfa = await authSvc.GetMfaStatusAsync(principal, ct);
            // This one flag feeds both passwordAvailable and the methods list, so the two fields
            // always agree.
            var pwdReauth = AuthAndSecurityEndpoints.IsPasswordReauthAvailable(http, principal);

            // no-store keeps per-user account data out of shared and browser caches.
            http.Response.Headers.CacheControl = "no-store";

            return Results.Ok(new
            {
                presets = AppPasswordOnboardingService.ClientPresets,
                connection = onboarding.BuildConnectionParameters(http, principal),
                appPasswords = passwords.Select(a => new
                {
                    a.Id,
                    a.Label,
                    a.AllowedCidrs,
                    a.ExpiresAtUtc,
                    a.LastUsedAtUtc,
                    a.CreatedAtUtc,
                }),
                stepUp = new
                {
                    totpEnrolled = mfa.HasTotp,
                    passkeyEnrolled = mfa.PasskeyCount > 0,
                    passwordAvailable = pwdReauth,
                    methods = AuthAndSecurityEndpoints.FactorStepUpMethods(mfa, pwdReauth),
                },
            });
        });

        // Creates a scoped app password directly for the signed-in user after a fresh step-up. A
        // session alone is not enough.
        onboardingGroup.MapPost("/generate", async (
            GenerateOnboardingAppPasswordDto dto,
            HttpContext http,
            IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService authSvc,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // RequireFactorStepUpAsync returns a ready IResult on failure and null on success. The
            // failure result goes back unchanged.
            var stepFail = await AuthAndSecurityEndpoints.RequireFactorStepUpAsync(http, authSvc, principal, dto.StepUpToken, ct);
            if (stepFail is not null)
            {
                return stepFail;
            }

            // Returns both the stored record and the plaintext secret. The plaintext goes into the
            // response body once, below.
            var (created, plaintext) = await onboarding.CreateScopedAppPasswordAsync(
                store, principal, dto.ClientId, dto.Label, dto.Scopes, dto.AllowedCidrs, dto.ExpiresInDays, ct);

            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.Pragma = "no-cache";

            return Results.Ok(new
            {
                created.Id,
                created.Label,
                appPassword = plaintext,
                created.AllowedCidrs,
                created.ExpiresAtUtc,
                created.CreatedAtUtc,
                connection = onboarding.BuildConnectionParameters(http, principal),
            });
        });

        // Lets a signed-in user check which client, device and scopes a user code belongs to
        // before approving. A null lookup result, whether unknown or expired, becomes 404 with
        // PAIRING_NOT_FOUND.
        onboardingGroup.MapGet("/pairing/{userCode}", async (
            string userCode,
            HttpContext http,
            IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService authSvc,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var pairing = await onboarding.LookupByUserCodeAsync(userCode, ct);
            if (pairing is null)
            {
                return Results.NotFound(new { error = "PAIRING_NOT_FOUND", message = "Pairing code was not found or has expired." });
            }

            http.Response.Headers.CacheControl = "no-store";

            return Results.Ok(new
            {
                userCode = pairing.UserCode,
                clientId = pairing.ClientId,
                clientName = pairing.ClientName,
                deviceName = pairing.DeviceName,
                scopes = pairing.Scopes,
                status = pairing.Status,
                createdAtUtc = pairing.CreatedAtUtc,
                expiresAtUtc = pairing.ExpiresAtUtc,
            });
        });

        // Approval binds the pairing to this principal with the label, scopes, CIDRs and expiry
        // from the request, after a step-up check like the one in generate.
        onboardingGroup.MapPost("/pairing/{userCode}/approve", async (
            string userCode,
            ApproveClientPairingDto dto,
            HttpContext http,
            IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService authSvc,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var stepFail = await AuthAndSecurityEndpoints.RequireFactorStepUpAsync(http, authSvc, principal, dto.StepUpToken, ct);
            if (stepFail is not null)
            {
                return stepFail;
            }

            // The service reports success through ok and the approved pairing through approved.
            // Both must hold, otherwise msg is returned as a 400.
            var (ok, msg, approved) = await onboarding.ApprovePairingAsync(
                userCode, principal, dto.Label, dto.Scopes, dto.AllowedCidrs, dto.ExpiresInDays, ct);

            if (!ok || approved is null)
            {
                return Results.BadRequest(new { error = "PAIRING_APPROVE_FAILED", message = msg });
            }

            http.Response.Headers.CacheControl = "no-store";

            return Results.Ok(new
            {
                approved = true,
                userCode = approved.UserCode,
                status = approved.Status,
                approvedLabel = approved.ApprovedLabel,
                expiresAtUtc = approved.ExpiresAtUtc,
            });
        });

        // Denying needs only an authenticated principal, with no step-up token. The principal is
        // not passed to DenyPairingAsync.
        onboardingGroup.MapPost("/pairing/{userCode}/deny", async (
            string userCode,
            HttpContext http,
            IMailStore store,
            Evribex.Security.Auth.WebAuthnAndStepUpService authSvc,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var (ok, msg) = await onboarding.DenyPairingAsync(userCode, ct);
            if (!ok)
            {
                return Results.BadRequest(new { error = "PAIRING_DENY_FAILED", message = msg });
            }

            // The response fixes the status string at "denied", the same value redeem maps to 403.
            return Results.Ok(new { denied = true, status = "denied" });
        });

        // ---------------------------------------------------------------
        // Client Pairing Handshake API (/api/onboarding/client-pairing)
        // ---------------------------------------------------------------
        var pairingGroup = app.MapGroup("/api/onboarding/client-pairing");

        // Starts a pairing from the client side. The handler does no principal check. Every DTO
        // field is read with ?. so a null body passes nulls to the service instead of throwing
        // here.
        pairingGroup.MapPost("/start", async (
            StartClientPairingDto dto,
            HttpContext http,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            // The result carries a secret pairing token for the client to keep and a user code for
            // the person to enter at verificationUri. pollIntervalSeconds paces calls to redeem.
            var result = await onboarding.StartPairingAsync(
                http,
                dto?.ClientId,
                dto?.ClientName,
                dto?.DeviceName,
                dto?.Scopes,
                ct);

            // The pairing token is a secret for later redeem calls, so the response must not be
            // cached.
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.Pragma = "no-cache";

            return Results.Ok(new
            {
                pairingToken = result.PairingToken,
                userCode = result.UserCode,
                verificationUri = result.VerificationUri,
                expiresAtUtc = result.ExpiresAtUtc,
                pollIntervalSeconds = result.PollIntervalSeconds,
            });
        });

        // The client polls with its pairing token. The handler does no principal check. It hands
        // the token straight to the service and maps the status string the service returns.
        pairingGroup.MapPost("/redeem", async (
            RedeemClientPairingDto dto,
            HttpContext http,
            IMailStore store,
            AppPasswordOnboardingService onboarding,
            CancellationToken ct) =>
        {
            var result = await onboarding.RedeemPairingAsync(http, store, dto.PairingToken, ct);

            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.Pragma = "no-cache";

            // Status-to-HTTP mapping: pending gives 202 so the client keeps polling, redeemed
            // gives 200 with the plaintext password and connection data, already_redeemed and
            // expired give 410, denied gives 403, and not_found gives 404. Any other status
            // becomes 400 PAIRING_INVALID.
            return result.Status switch
            {
                "pending" => Results.Json(new { status = "pending" }, statusCode: 202),
                "redeemed" => Results.Ok(new
                {
                    status = "redeemed",
                    email = result.Email,
                    appPasswordId = result.AppPasswordId,
                    label = result.Label,
                    appPassword = result.AppPassword,
                    expiresAtUtc = result.ExpiresAtUtc,
                    connection = result.Connection,
                }),
                "already_redeemed" => Results.Json(new { error = "PAIRING_ALREADY_REDEEMED", message = result.Error }, statusCode: 410),
                "expired" => Results.Json(new { error = "PAIRING_EXPIRED", message = result.Error }, statusCode: 410),
                "denied" => Results.Json(new { error = "PAIRING_DENIED", message = result.Error }, statusCode: 403),
                "not_found" => Results.NotFound(new { error = "PAIRING_NOT_FOUND", message = result.Error }),
                _ => Results.BadRequest(new { error = "PAIRING_INVALID", message = result.Error }),
            };
        });
    }
}
