/*
 * Registers the HTTP endpoints for password and passkey sign-in, the browser's multi-account
 * keyring, second-factor setup, step-up confirmation and app passwords, plus the ACME HTTP-01
 * challenge route. Each handler takes optional services from the request services (failure
 * tracking, session policy, identity sources, external verifier) and uses built-in defaults when
 * one is not registered. Password login runs a fixed chain: input gate, principal lookup, role,
 * licence and lockout checks, password verification, TOTP, MFA policy, then session issue and
 * cookie write. Several signed-in accounts live as a keyring of session tokens in cookies, which
 * the listing, switch and sign-out routes revalidate and rewrite. Changes to factors and app
 * passwords first pass RequireFactorStepUpAsync, which checks a step-up token.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static holder of the route registration and the helpers its handlers share;
/// ResolveExpectedOrigin and ResolveRpId are public, and the step-up helpers are internal, so they
/// can also be called from other code in the assembly.
/// </summary>
public static class AuthAndSecurityEndpoints
{
    /// <summary>
    /// Extension method called on the route builder at startup. Every route except the ACME
    /// challenge sits under the /api/auth group; the challenge is mapped at the site root.
    /// </summary>
    public static void MapAuthAndSecurityEndpoints(this IEndpointRouteBuilder app)
    {
        // ACME HTTP-01 challenge — the certificate authority fetches this without authentication.
        app.MapGet("/.well-known/acme-challenge/{token}", async (string token, AcmeCertificateManager acme, CancellationToken ct) =>
        {
            // When the manager returns null or an empty string for the token, the route answers
            // 404. Otherwise the response string is sent verbatim as application/octet-stream
            // text.
            var response = await acme.GetHttp01ChallengeResponseAsync(token, ct);
            return !string.IsNullOrEmpty(response)
                ? Results.Text(response, "application/octet-stream")
                : Results.NotFound();
        });

        // Route group for the /api/auth prefix. No group-wide authentication filter is attached
        // here, so each handler that needs a signed-in user calls GetAuthenticatedPrincipalAsync
        // itself and returns 401 when it yields null.
        var auth = app.MapGroup("/api/auth");

        // Password login. Possible answers: 400 for blank fields; 401 for bad credentials, a bad
        // TOTP code or an external refusal; 402 for the licence ceiling; 403 for policy refusals;
        // 429 for lockout or a saturated hasher; 503 when the directory is down; 200 with
        // totpRequired true and no session; or 200 with a session token and user summary.
        auth.MapPost("/login", async (
            LoginRequestDto req,
            HttpContext http,
            IMailStore mailStore,
            WebAuthnAndStepUpService authSvc,
            MailEventBus eventBus,
            CancellationToken ct) =>
        {
            // Blank or whitespace-only fields get 400 before anything is recorded, so an empty
            // form does not count against the failure budget.
            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrWhiteSpace(req.Password))
            {
                return Results.BadRequest(new { error = "MISSING_CREDENTIALS", message = "Email and password are required." });
            }

            // Shared gate with the protocol authenticators: oversized or NUL‑bearing credentials
            // never reach the password KDF, and a malformed attempt counts against the per‑(IP +
            // account) failure budget like any other bad login.
            if (req.Email.Length > 320
                || req.Password.Length > 512
                || CredentialGuard.ContainsNul(req.Email)
                || !CredentialGuard.IsAcceptablePassword(req.Password))
            {
                // The failure tracker is optional. When it is registered, the attempt is charged
                // to the client IP and the typed name, cut to its first 80 characters; for
                // example, a 400-character address is stored as its first 80. The reply is the
                // same 401 body as a wrong password, so a malformed input cannot be told apart
                // from a bad credential.
                var rejecter = http.RequestServices.GetService<ProtocolAuthenticator>();
                if (rejecter is not null)
                {
                    await rejecter.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, req.Email.Length > 80 ? req.Email[..80] : req.Email, ct);
                }

                return Results.Json(new { error = "INVALID_CREDENTIALS", message = "Invalid email or password." }, statusCode: 401);
            }

            // Each of these three lookups may return null. A null service means the matching
            // feature (session policy, identity-source resolution, external directory) is skipped
            // below; the request does not fail.
            var sessionTrackerForPolicy = http.RequestServices.GetService<SessionActivityService>();
            var identitySources = http.RequestServices.GetService<IdentitySourceService>();
            var externalVerifier = http.RequestServices.GetService<IExternalCredentialVerifier>();

            // Account login identifiers resolve through the identity-source service when it is
            // available; otherwise by address first, then through the external directory.
            var principal = identitySources is not null
                ? await identitySources.ResolveAccountLoginIdentifierAsync(req.Email.Trim(), sessionTrackerForPolicy?.Policy, mailStore, ct)
                : await mailStore.GetPrincipalByAddressAsync(req.Email.Trim(), ct)
                    ?? (externalVerifier is not null ? await externalVerifier.ResolveLoginNameAsync(req.Email.Trim(), ct) : null);

            // Unknown, inactive, soft-deleted and password-less principals all take this branch.
            // PerformDummyVerifyAsync is awaited on the supplied password before the reply, so
            // this path also does a password-verification step. It then gets the same 401 body as
            // a wrong password.
            if (principal is null || !principal.IsActive || principal.DeletedAtUtc is not null || string.IsNullOrEmpty(principal.PasswordPhc))
            {
                await PasswordHasher.PerformDummyVerifyAsync(req.Password, ct);
                // With no resolved account, the trimmed input is the only name to charge the
                // failure to.
                var attempted = req.Email.Trim();
                var authService = http.RequestServices.GetService<ProtocolAuthenticator>();
                if (authService is not null)
                {
                    await authService.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, attempted, ct, secret: req.Password);
                }

                // Published even when principal is null, so unknown-name attempts still reach the
                // activity log, with a null id and tenant.
                eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal?.Id, principal?.TenantId, attempted, "web", "Password", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), "Invalid email or password."));
                return Results.Json(new { error = "INVALID_CREDENTIALS", message = "Invalid email or password." }, statusCode: 401);
            }

            // When the administrator has disabled webmail, only the listed roles may still sign in here.
            if (sessionTrackerForPolicy is not null && !sessionTrackerForPolicy.Policy.WebmailEnabled &&
                principal.Role is not (AdminRole.User or AdminRole.TenantAdmin or AdminRole.ServerAdmin or AdminRole.ComplianceAuditor))
            {
                // The check runs only when the session service is registered and its policy has
                // webmail off. Principals whose role is outside the four listed get 403 and never
                // reach password verification.
                return Results.Json(new { error = "WEBMAIL_DISABLED", message = "Webmail ist auf diesem Server durch den Administrator deaktiviert." }, statusCode: 403);
            }

            // The licence ceiling is checked before the lockout and the password. It answers 402
            // and points the user to the admin area.
            var withinLicense = await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct);
            if (!withinLicense)
            {
                return Results.Json(new { error = "LICENSE_CEILING_EXCEEDED", message = "Mailbox exceeds licensed pool ceiling. Activate license in /admin/." }, statusCode: 402);
            }

            var authenticator = http.RequestServices.GetService<ProtocolAuthenticator>();
            // The lock is keyed by principal id and client IP. A locked account is charged one
            // more failure and logged with reason TOO_MANY_ATTEMPTS. It is then answered 429 with
            // Retry-After: 60 before any password check, so an attempt made during a lockout
            // learns nothing about whether the password was right.
            if (authenticator is not null && authenticator.IsAccountLocked(principal.Id, http.Connection.RemoteIpAddress))
            {
                // From here on, failures are charged to the canonical principal name rather than
                // to the typed identifier.
                var attempted = principal.Name;
                await authenticator.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, attempted, ct, secret: req.Password);
                eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "Password", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), "TOO_MANY_ATTEMPTS"));
                http.Response.Headers.RetryAfter = "60";
                return Results.Json(new { error = "TOO_MANY_ATTEMPTS", message = "Too many failed attempts. Please wait a few minutes." }, statusCode: 429);
            }

            // Credential verification routes by the principal's source: external accounts are
            // checked by the external verifier, local accounts against their stored password hash.
            var externalOutcome = externalVerifier is not null
                ? await externalVerifier.VerifyPasswordAsync(principal, req.Password, "web", http.Connection.RemoteIpAddress, ct)
                : ExternalCredentialOutcome.NotExternal;
            // Three external outcomes end the request here. NotExternal falls through to the local
            // hash check and Verified is accepted. Any other value leaves passwordOk false and
            // goes down the wrong-password path below.
            if (externalOutcome is ExternalCredentialOutcome.PasswordLoginDisabled or ExternalCredentialOutcome.Locked or ExternalCredentialOutcome.Unavailable)
            {
                var (code, message) = externalOutcome switch
                {
                    ExternalCredentialOutcome.PasswordLoginDisabled => ("PASSWORD_LOGIN_DISABLED", "Password sign-in is not available for this account. Use single sign-on."),
                    ExternalCredentialOutcome.Locked => ("TOO_MANY_ATTEMPTS", "Too many failed attempts. Please wait a few minutes."),
                    _ => ("DIRECTORY_UNAVAILABLE", "The directory server is not reachable. Please try again later."),
                };
                eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "Password", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), code));
                // Only a directory outage maps to 503, which tells the client to retry later.
                // Disabled password login and external lockout answer 401, each logged with its
                // own code.
                return Results.Json(new { error = code, message },
                    statusCode: externalOutcome == ExternalCredentialOutcome.Unavailable ? 503 : 401);
            }

            var passwordOk = externalOutcome == ExternalCredentialOutcome.Verified;
            if (externalOutcome == ExternalCredentialOutcome.NotExternal)
            {
                // Bounded concurrency cap, cancel-aware: while every slot is busy the login queues
                // (up to the bounded wait) instead of failing on the first overlapping attempt.
                // True saturation answers 429 + Retry-After rather than a false 401 — the password
                // hash never starves the CPU the mail listeners and API need.
                var verdict = await PasswordHasher.VerifyBoundedAsync(req.Password, principal.PasswordPhc!, PasswordHasher.DefaultVerifyQueueWait, ct);
                // Busy means no verification slot freed up within the bounded queue wait. The
                // reply is 429 with Retry-After: 2, and no failure is recorded, because the
                // password was never checked.
                if (verdict == PasswordVerifyOutcome.Busy)
                {
                    http.Response.Headers.RetryAfter = "2";
                    return Results.Json(new { error = "AUTH_BUSY", message = "Authentication service is under high load. Please retry in a moment." }, statusCode: 429);
                }

                // Only a Verified verdict counts as success; any other value leaves passwordOk
                // false.
                passwordOk = verdict == PasswordVerifyOutcome.Verified;
            }
            if (!passwordOk)
            {
                // The wrong-password path charges the failure with the principal id as well, so
                // the per-account counter grows along with the per-IP one.
                var authenticator2 = http.RequestServices.GetService<ProtocolAuthenticator>();
                if (authenticator2 is not null)
                {
                    // Fail2ban-like failure tracking
                    await authenticator2.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, principal.Name, ct, principal.Id, secret: req.Password);
                }

                // Two events go out: a server-level AuthFailed event scoped to the tenant, and the
                // per-login activity record.
                eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "AuthFailed", $"Failed Web login for {principal.Name}.", principal.TenantId));
                eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "Password", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), "Invalid password."));
                return Results.Json(new { error = "INVALID_CREDENTIALS", message = "Invalid email or password." }, statusCode: 401);
            }

            // A stored TOTP secret makes the code mandatory for password login. It is asked for
            // only after the password passed, so a totpRequired answer is never given for a wrong
            // password.
            var hasTotp = !string.IsNullOrWhiteSpace(principal.TotpSecret);
            if (hasTotp)
            {
                // A request without a code returns 200 with totpRequired true and no session. The
                // client then resubmits email, password and TotpCode, and the whole chain above
                // runs again, including lockout and password verification.
                if (string.IsNullOrWhiteSpace(req.TotpCode))
                {
                    // Signal client that TOTP is required
                    return Results.Ok(new { totpRequired = true, email = principal.Name });
                }

                // The second tuple element becomes the error code in the reply, defaulting to
                // INVALID_TOTP when it is null. The message defaults likewise.
                var (totpOk, attempted, totpErrMsg) = await authSvc.VerifyTotpOnceAsync(principal, req.TotpCode, ct);
                if (!totpOk)
                {
                    // Wrong codes count against the same failure budget as wrong passwords. The
                    // recorded secret carries a totp: prefix, which keeps it distinct from a
                    // password value.
                    var authenticator3 = http.RequestServices.GetService<ProtocolAuthenticator>();
                    if (authenticator3 is not null)
                    {
                        // Track wrong TOTP codes separately
                        await authenticator3.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, principal.Name, ct, principal.Id, secret: $"totp:{req.TotpCode}");
                    }

                    eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "Password+TOTP", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), totpErrMsg ?? "Invalid 2FA code."));
                    return Results.Json(new { error = attempted ?? "INVALID_TOTP", message = totpErrMsg ?? "Invalid 6-digit 2FA code." }, statusCode: 401);
                }
            }

            // Policy guards (NIS2 Art. 21): the admin toggles decide whether a password-only
            // sign-in is accepted for each audience. The admin policy applies to admin-capable
            // principals on admin-scoped requests, the user policy otherwise.
            var mfaState = await authSvc.GetMfaStatusAsync(principal, ct);
            // A null policy, with no session service registered, skips both MFA guards below.
            var activePolicy = sessionTrackerForPolicy?.Policy;
            // Admin scope matters twice: here for the MFA guard, and below for the session
            // lifetime.
            var isAdminScope = HttpAuthHelper.IsAdminScopedRequest(http);
            var isAdminCapable = AdminRoles.HasAdminAreaAccess(principal.Role);
            // Worked cases with RequireAdminMfa set and an admin-capable principal on an
            // admin-scoped request. With no factor at all, the answer is MFA_ENROLLMENT_REQUIRED.
            // With passkeys but no TOTP, it is PASSKEY_MFA_REQUIRED, because this password route
            // cannot check a passkey. With TOTP, the code already verified above lets the login
            // proceed.
            if (activePolicy is not null && activePolicy.RequireAdminMfa && isAdminCapable && isAdminScope)
            {
                // Lifted to the first element of the status tuple, which MapUserSummary and
                // IsMfaEnrollmentRequired read as FactorsAvailable.
                if (!mfaState.HasMfa)
                {
                    // Enrollment happens in the webmail settings.
                    return Results.Json(new { error = "MFA_ENROLLMENT_REQUIRED", message = "Für Administratoren und Prüfer ist Multi-Faktor-Authentifizierung (NIS2 Art. 21) aktiviert. Bitte melden Sie sich im Webmail (/mail/) an und richten Sie unter Einstellungen -> Sicherheit zuerst 2FA (TOTP) oder einen Passkey ein." }, statusCode: 403);
                }

                if (!hasTotp && mfaState.PasskeyCount > 0)
                {
                    return Results.Json(new { error = "PASSKEY_MFA_REQUIRED", message = "Für Administratoren ist Multi-Faktor-Authentifizierung aktiviert. Bitte melden Sie sich mit Ihrem Passkey (FIDO2) an." }, statusCode: 403);
                }
            }
            else if (activePolicy is not null && activePolicy.RequireUserMfa && !hasTotp && mfaState.PasskeyCount > 0)
            {
                return Results.Json(new { error = "PASSKEY_MFA_REQUIRED", message = "Multi-Faktor-Authentifizierung ist verpflichtend. Bitte melden Sie sich mit Ihrem Passkey (FIDO2) an." }, statusCode: 403);
            }

            // Successful login resets the failure counters.
            http.RequestServices.GetService<ProtocolAuthenticator>()?.ClearWebAuthFailures(http.Connection.RemoteIpAddress, principal.Id);

            // The copy with a fresh LastLogonAtUtc is written back before the session is issued.
            // The success event uses the original principal, whose id, tenant and name are the
            // same.
            var updated = principal with { LastLogonAtUtc = DateTimeOffset.UtcNow };
            eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", hasTotp ? "Password+TOTP" : "Password", true, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), null));
            await mailStore.UpsertPrincipalAsync(updated, ct);
            // Runs on each successful login, after the upsert of the updated principal.
            await mailStore.EnsureDefaultMailboxesAsync(updated.Id, ct);

            // Resolve session lifetime and persist choice
            TimeSpan lifetime;
            bool stayActive;
            var sessionTracker = http.RequestServices.GetService<SessionActivityService>();
            // Without the session service, the defaults apply. A mail-scope request with
            // StaySignedIn gets 90 days (lifetimeSeconds 7776000) and stayActive true. Every other
            // case, including any admin-scoped request, gets 12 hours (43200) with stayActive
            // false.
            if (sessionTracker is null)
            {
                lifetime = req.StaySignedIn && !isAdminScope ? TimeSpan.FromDays(90) : TimeSpan.FromHours(12);
                stayActive = req.StaySignedIn && !isAdminScope;
            }
            else
            {
                (lifetime, stayActive) = sessionTracker.ResolveSessionLifetime(req.StaySignedIn, isAdminScope);
            }

            // hasTotp is passed as the second argument here, while the passkey and password-change
            // routes always pass true.
            var token = authSvc.IssueSession(updated, hasTotp, lifetime: lifetime, staySignedIn: stayActive);
            // The same token goes into the session cookie and into the JSON body as sessionToken.
            HttpAuthHelper.SetSessionCookie(http, token, null);
            // Null when no identity-source service is registered; the summary then carries a null
            // username.
            var localUsername = identitySources?.GetLocalUsername(updated.Id);
            return Results.Ok(new
            {
                totpRequired = false,
                sessionToken = token,
                stayActive = stayActive,
                lifetimeSeconds = (long)lifetime.TotalSeconds,
                user = MapUserSummary(updated, mfaState, username: localUsername, mfaEnrollmentRequired: IsMfaEnrollmentRequired(updated, mfaState, activePolicy)),
            });
        });

        // Passkey sign-in completion. The assertion is checked against the origin built from this
        // request. Verification problems surface as CryptographicException and become 401
        // PASSKEY_AUTH_FAILED with the exception message. Before the session is issued, only the
        // licence ceiling is checked here.
        auth.MapPost("/passkey/login/complete", async (
            WebAuthnAssertionResponseDto req,
            HttpContext http,
            IMailStore mailStore,
            WebAuthnAndStepUpService authSvc,
            CancellationToken ct) =>
        {
            try
            {
                // Only the principal is taken from the returned triple. The third element, a
                // step-up token, is what the step-up completion route uses.
                var (authenticated, _, _) = await authSvc.CompletePasskeyAssertionAsync(req, ResolveExpectedOrigin(http), ct);
                var principal = authenticated;

                var withinLicense = await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct);
                if (!withinLicense)
                {
                    return Results.Json(new { error = "LICENSE_CEILING_EXCEEDED", message = "Mailbox exceeds licensed pool ceiling. Activate license in /admin/." }, statusCode: 402);
                }

                // GetRequiredService makes the event bus mandatory for this route, unlike the
                // optional services resolved with GetService.
                http.RequestServices.GetRequiredService<MailEventBus>().Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "Passkey", true, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), null));

                var updated = principal with { LastLogonAtUtc = DateTimeOffset.UtcNow };
                await mailStore.UpsertPrincipalAsync(updated, ct);
                await mailStore.EnsureDefaultMailboxesAsync(updated.Id, ct);

                TimeSpan lifetime;
                bool stayActive;
                var sessionTracker = http.RequestServices.GetService<SessionActivityService>();
                if (sessionTracker is null)
                {
                    // IsAdminScopedRequest is evaluated at each use, with the same 90-day and
                    // 12-hour defaults as password login.
                    lifetime = req.StaySignedIn && !HttpAuthHelper.IsAdminScopedRequest(http) ? TimeSpan.FromDays(90) : TimeSpan.FromHours(12);
                    stayActive = req.StaySignedIn && !HttpAuthHelper.IsAdminScopedRequest(http);
                }
                else
                {
                    (lifetime, stayActive) = sessionTracker.ResolveSessionLifetime(req.StaySignedIn, HttpAuthHelper.IsAdminScopedRequest(http));
                }

                // The session is always issued with the factor flag true, since a passkey
                // assertion just succeeded.
                var token = authSvc.IssueSession(updated, true, lifetime: lifetime, staySignedIn: stayActive);
                HttpAuthHelper.SetSessionCookie(http, token, null);
                // The MFA status is read only for the user summary. It does not gate this login.
                var mfa = await authSvc.GetMfaStatusAsync(updated, ct);
                var localUsername = http.RequestServices.GetService<IdentitySourceService>()?.GetLocalUsername(updated.Id);
                return Results.Ok(new
                {
                    sessionToken = token,
                    stayActive = stayActive,
                    lifetimeSeconds = (long)lifetime.TotalSeconds,
                    user = MapUserSummary(updated, mfa, username: localUsername),
                });
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                return Results.Json(new { error = "PASSKEY_AUTH_FAILED", message = ex.Message }, statusCode: 401);
            }
        });

        // Starts a passkey assertion. The email is optional: when it is blank, principal stays
        // null and the options are requested for no particular account. A name that resolves to
        // nobody also leaves principal null. Unlike password login, this lookup has no
        // external-directory fallback.
        auth.MapPost("/passkey/login/begin", async (PasskeyBeginRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            Principal? principal = null;
            if (!string.IsNullOrWhiteSpace(req.Email))
            {
                var identitySources = http.RequestServices.GetService<IdentitySourceService>();
                var sessionTracker = http.RequestServices.GetService<SessionActivityService>();
                principal = identitySources is not null
                    ? await identitySources.ResolveAccountLoginIdentifierAsync(req.Email.Trim(), sessionTracker?.Policy, mailStore, ct)
                    : await mailStore.GetPrincipalByAddressAsync(req.Email.Trim(), ct);
            }

            // The relying-party id comes from the request host, or from a parent domain the client
            // names (see ResolveRpId).
            var rpId = ResolveRpId(http, req.RpId);
            // The purpose argument is null here, while the step-up route passes one.
            var options = await authSvc.BeginPasskeyAssertionAsync(principal, rpId, null, ct);
            return Results.Ok(options);
        });

        // Lists the accounts in this browser's cookie keyring whose sessions still validate.
        // Principals that are missing, inactive, deleted or over the licence ceiling are skipped.
        // The surviving tokens are collected so the cookies can be pruned to them.
        auth.MapGet("/accounts", async (HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var adminScope = HttpAuthHelper.IsAdminScopedRequest(http);
            var (activePrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            // Each entry pairs a raw token with its session grant; entries that fail validation
            // are already excluded by the helper.
            var ring = HttpAuthHelper.GetValidKeyringSessions(http, authSvc);
            var accounts = new List<object>(ring.Count);
            var validTokens = new List<string>(ring.Count);
            foreach (var (rawTok, grant) in ring)
            {
                var p = await mailStore.GetPrincipalByIdAsync(grant.PrincipalId, ct);
                if (p is null || !p.IsActive || p.DeletedAtUtc.HasValue)
                {
                    continue;
                }

                if (!await mailStore.IsPrincipalWithinLicenseCeilingAsync(p, ct))
                {
                    continue;
                }

                validTokens.Add(rawTok);

                // Include administrators on the normal account list so admins can jump directly
                // between /mail/ and other keyed account sessions without signing out first.
                var hasAdminRole = AdminRoles.HasAdminAreaAccess(p.Role);
                // On admin-scoped requests, only an admin-capable account can be marked current.
                // For example, a plain user who is the active principal shows isCurrent false in
                // the admin view but true in the mail view.
                var isCurrent = activePrincipal is not null && p.Id == activePrincipal.Id && (!adminScope || hasAdminRole);
                var unseenCount = 0;
                // Reads the inbox unseen count. Any failure while listing mailboxes is swallowed
                // and leaves 0, so one account's mailbox problem does not fail the whole listing.
                try
                {
                    var mailboxes = await mailStore.ListMailboxesAsync(p.Id, ct);
                    unseenCount = mailboxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Inbox)?.UnseenCount ?? 0;
                }
                catch
                {
                }

                accounts.Add(new { id = p.Id, name = p.Name, displayName = p.DisplayName, role = p.Role.ToString(), hasAdminRole, isCurrent, unseenCount });
            }

            // Prune stale entries from keyring cookies so multi-tab loops resolve.
            if (validTokens.Count != ring.Count && !http.Response.HasStarted)
            {
                // The cookies are rewritten only when something was dropped and the headers can
                // still be sent. The current mail-session cookie stays preferred if its trimmed
                // value survived; otherwise the first surviving token is used, or null when none
                // remain.
                var preferred = http.Request.Cookies.TryGetValue("evribex_session", out var mv) &&
                    validTokens.Contains(mv.Trim(), StringComparer.Ordinal)
                    ? mv.Trim()
                    : validTokens.FirstOrDefault();
                // preserveExistingAdminCookie true keeps the admin cookie as it is; only the mail
                // cookie and the keyring are rewritten.
                HttpAuthHelper.WriteKeyringCookies(http, preferred, validTokens, preserveExistingAdminCookie: true);
            }

            // hasAdminSession is true only when the admin cookie holds a non-blank token that is
            // among the surviving tokens.
            var adminKey = http.Request.Cookies.TryGetValue("evribex_admin_session", out var av) &&
                !string.IsNullOrWhiteSpace(av) && validTokens.Contains(av.Trim(), StringComparer.Ordinal);

            return Results.Ok(new { accounts, hasAdminSession = adminKey });
        });

        auth.MapPost("/accounts/switch", async (SwitchAccountRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            // Scope resolution, compared case-insensitively. An explicit "admin" wins and an
            // explicit "mail" forces mail scope. Any other or missing value falls back to whether
            // the request itself is admin-scoped.
            var adminScope = string.Equals(req.Scope, "admin", StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(req.Scope, "mail", StringComparison.OrdinalIgnoreCase) && HttpAuthHelper.IsAdminScopedRequest(http));

            var ring = HttpAuthHelper.GetValidKeyringSessions(http, authSvc);
            // FirstOrDefault on the tuple list yields a default tuple with a null RawToken when no
            // keyring entry belongs to the requested principal. The empty check below turns that
            // into ACCOUNT_SESSION_EXPIRED. Only accounts already keyed in this browser can be
            // switched to, and the first matching entry is used.
            var targetEntry = ring.FirstOrDefault(x => x.Grant.PrincipalId == req.PrincipalId);
            if (string.IsNullOrEmpty(targetEntry.RawToken))
            {
                return Results.Json(new { error = "ACCOUNT_SESSION_EXPIRED", message = "Sitzung für dieses Konto ist abgelaufen. Bitte erneut anmelden." }, statusCode: 401);
            }

            var principal = await mailStore.GetPrincipalByIdAsync(targetEntry.Grant.PrincipalId, ct);
            // The principal is revalidated at switch time, because the stored grant may outlive
            // its deactivation, deletion or licence coverage.
            if (principal is null || !principal.IsActive || principal.DeletedAtUtc.HasValue || !await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct))
            {
                return Results.Json(new { error = "ACCOUNT_UNAVAILABLE", message = "Konto ist nicht verfügbar." }, statusCode: 401);
            }

            // Admin scope needs an admin-capable role. Mail scope accepts any role.
            if (adminScope && !AdminRoles.HasAdminAreaAccess(principal.Role))
            {
                return Results.Json(new { error = "NO_ADMIN_ROLE", message = "Dieses Konto besitzt keine Admin- oder Auditor-Berechtigung." }, statusCode: 403);
            }

            var sessionTrackerForSwitch = http.RequestServices.GetService<SessionActivityService>();
            if (adminScope && sessionTrackerForSwitch is not null)
            {
                var policyForSwitch = sessionTrackerForSwitch.Policy;
                // Under RequireAdminMfa, the target's existing session must already carry
                // MfaVerified. A switch reuses that session and cannot raise a password-only
                // session to MFA.
                if (policyForSwitch is not null && policyForSwitch.RequireAdminMfa && !targetEntry.Grant.MfaVerified)
                {
                    return Results.Json(new { error = "ADMIN_MFA_REQUIRED", message = "Für das Admin-Cockpit ist eine Sitzung mit Multi-Faktor-Authentifizierung (Passkey oder 2FA) erforderlich." }, statusCode: 403);
                }
            }

            // Touch refreshes the target session's activity. False means it had already idled out,
            // and the reply is the expiry message. Without the session service, no idle check is
            // made.
            if (sessionTrackerForSwitch is not null && !sessionTrackerForSwitch.Touch(targetEntry.RawToken, targetEntry.Grant, http))
            {
                return Results.Json(new { error = "ACCOUNT_SESSION_EXPIRED", message = "Sitzung durch Inaktivität abgelaufen." }, statusCode: 401);
            }

            var mailVal = http.Request.Cookies.TryGetValue("evribex_session", out var mRaw) ? mRaw : null;

            // HttpOnly cookies cannot be read by document.cookie; we must send the keyring tokens
            // we can revalidate on this request. The switch target goes first in its surface set.
            var orderedTokens = new List<string>(ring.Count) { targetEntry.RawToken };
            // Every other keyring entry follows the target in its original order. Entries
            // belonging to the target principal are skipped, so the target appears only once.
            foreach (var (rawTok, grant) in ring)
            {
                if (grant.PrincipalId != principal.Id)
                {
                    orderedTokens.Add(rawTok);
                }
            }

            // Admin switch: the mail cookie keeps the current mail token if that token is still in
            // the keyring, otherwise it becomes the target, and the admin cookie is set to the
            // target. Mail switch: the mail cookie becomes the target and the existing admin
            // cookie is kept.
            if (adminScope)
            {
                var currentAdminKey = !string.IsNullOrWhiteSpace(mailVal) && ring.Any(x => string.Equals(x.RawToken, mailVal!.Trim(), StringComparison.Ordinal))
                    ? mailVal!.Trim()
                    : targetEntry.RawToken;

                HttpAuthHelper.WriteKeyringCookies(http, currentAdminKey, orderedTokens, activeAdminToken: targetEntry.RawToken, preserveExistingAdminCookie: false);
            }
            else
            {
                HttpAuthHelper.WriteKeyringCookies(http, targetEntry.RawToken, orderedTokens, activeAdminToken: null, preserveExistingAdminCookie: true);
            }

            var mfa = await authSvc.GetMfaStatusAsync(principal, ct);
            // GetRequiredService makes the licence gate and the user-settings service mandatory
            // for this route. Their results fill the summary's msProtocolsUnlocked and language
            // fields.
            var ms = await http.RequestServices.GetRequiredService<LicenseFeatureGate>().MsProtocolsUnlockedAsync(ct);
            var lang = http.RequestServices.GetRequiredService<WebmailUserSettingsService>().Get(principal.Id).Language;
            var localUsername = http.RequestServices.GetService<IdentitySourceService>()?.GetLocalUsername(principal.Id);
            return Results.Ok(new
            {
                ok = true,
                scope      = adminScope ? "admin" : "mail",
                user       = MapUserSummary(principal, mfa, ms, lang, localUsername),
            });
        });

        // Signs out one keyed account by id. signOutAll is false, so the other keyring sessions
        // stay.
        auth.MapPost("/accounts/{principalId:guid}/logout", async (Guid principalId, HttpContext http, WebAuthnAndStepUpService authSvc, IMailStore mailStore, WebmailUserSettingsService userSettings, CancellationToken ct) =>
        {
            var r = await SignOutAccountInternalAsync(principalId, false, http, authSvc, mailStore, userSettings, ct);
            return r;
        });

        // The optional all query value: true drops every keyed session. When the request has no
        // valid session, the helper receives a null target, which it also treats as sign out
        // everything.
        auth.MapPost("/logout", async (bool? all, HttpContext http, WebAuthnAndStepUpService authSvc, IMailStore mailStore, WebmailUserSettingsService userSettings, CancellationToken ct) =>
        {
            var (currentPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            var r = await SignOutAccountInternalAsync(currentPrincipal?.Id, all == true, http, authSvc, mailStore, userSettings, ct);
            return r;
        });

        // Returns the fullest summary: the licence gate, the language, the local username, the
        // enrollment flag, and the step-up methods the client should offer for protected changes.
        auth.MapGet("/me", async (HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var mfa = await authSvc.GetMfaStatusAsync(principal, ct);
            var ms = await http.RequestServices.GetRequiredService<LicenseFeatureGate>().MsProtocolsUnlockedAsync(ct);
            var lang = http.RequestServices.GetRequiredService<WebmailUserSettingsService>().Get(principal.Id).Language;
            var localUsername = http.RequestServices.GetService<IdentitySourceService>()?.GetLocalUsername(principal.Id);
            var policy = http.RequestServices.GetService<SessionActivityService>()?.Policy;
            return Results.Ok(MapUserSummary(principal, mfa, ms, lang, localUsername, IsMfaEnrollmentRequired(principal, mfa, policy), FactorStepUpMethods(mfa, IsPasswordReauthAvailable(http, principal))));
        });

        // Generates a new TOTP secret and returns it with the otpauth URI and a QR SVG. Nothing is
        // stored: the secret exists only in this response until /totp/confirm sends it back with a
        // code.
        auth.MapPost("/totp/setup", async (HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var secret = TotpAuthenticator.GenerateSecretBase32(20);
            var otpUri = TotpAuthenticator.BuildOtpAuthUri(principal.Name, secret, "evribex");
            var qrSvg = QrCodeSvgGenerator.GenerateSvg(otpUri, 3);

            return Results.Ok(new
            {
                secretBase32 = secret,
                otpAuthUri = otpUri,
                qrSvg
            });
        });

        // Activates TOTP from the secret the client received at setup. The code is checked against
        // the submitted secret first, so a mistyped code is refused before any step-up token is
        // presented.
        auth.MapPost("/totp/confirm", async (TotpConfirmRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            if (string.IsNullOrWhiteSpace(req.SecretBase32) || string.IsNullOrWhiteSpace(req.Code))
            {
                return Results.BadRequest(new { error = "INVALID_TOTP", message = "Secret and verification code are required." });
            }

            if (!TotpAuthenticator.VerifyCode(req.SecretBase32, req.Code, null, 1))
            {
                return Results.BadRequest(new { error = "INVALID_TOTP", message = "Verification code did not match the generated secret." });
            }

            // The step-up is required only after both inputs are valid, so a malformed request
            // never reaches the step-up validation.
            var stepUpError = await RequireFactorStepUpAsync(http, authSvc, principal, req.StepUpToken, ct);
            if (stepUpError is not null)
            {
                return stepUpError;
            }

            // The trimmed secret replaces any earlier one, so confirming again moves the account
            // to the new authenticator entry.
            var updated = principal with { TotpSecret = req.SecretBase32.Trim() };
            await mailStore.UpsertPrincipalAsync(updated, ct);
            var mfa = await authSvc.GetMfaStatusAsync(updated, ct);
            return Results.Ok(new { ok = true, user = MapUserSummary(updated, mfa) });
        });

        auth.MapGet("/passkeys", async (HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Only these metadata fields are projected into the response.
            var passkeys = await mailStore.ListPasskeysAsync(principal.Id, ct);
            return Results.Ok(passkeys.Select(p => new { id = p.Id, label = p.Label, transports = p.Transports, signCount = p.SignCount, createdAtUtc = p.CreatedAtUtc, lastUsedAtUtc = p.LastUsedAtUtc }));
        });

        // Passkey registration starts with a factor-management step-up. Without a valid token, the
        // 403 from RequireFactorStepUpAsync is returned and no options are issued.
        auth.MapPost("/passkeys/register/begin", async (PasskeyBeginRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var stepUpError = await RequireFactorStepUpAsync(http, authSvc, principal, req.StepUpToken, ct);
            if (stepUpError is not null)
            {
                return stepUpError;
            }

            var rpId = ResolveRpId(http, req.RpId);
            var options = await authSvc.BeginPasskeyRegistrationAsync(principal, rpId, "evribex", ct);
            return Results.Ok(options);
        });

        // This step runs no step-up check of its own; the step-up was demanded at
        // /passkeys/register/begin. Registration problems surface as CryptographicException and
        // become 400 PASSKEY_REGISTER_FAILED.
        auth.MapPost("/passkeys/register/complete", async (WebAuthnRegistrationResponseDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            try
            {
                var credential = await authSvc.CompletePasskeyRegistrationAsync(principal, req, ResolveExpectedOrigin(http), ct);
                return Results.Ok(new { id = credential.Id, label = credential.Label, createdAtUtc = credential.CreatedAtUtc });
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                return Results.BadRequest(new { error = "PASSKEY_REGISTER_FAILED", message = ex.Message });
            }
        });

        auth.MapDelete("/passkeys/{id:guid}", async (Guid id, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Idempotent like the other delete endpoints: an id that is already gone is success
            // without requiring step-up, so a passkey that disappeared elsewhere mid-flight
            // resolves instead of erroring on every retry.
            var owned = await mailStore.ListPasskeysAsync(principal.Id, ct);
            if (!owned.Any(pk => pk.Id == id))
            {
                return Results.Ok(new { ok = true });
            }

            // DELETE carries the step-up token in the X-Step-Up-Token header. A missing header
            // gives null, which RequireFactorStepUpAsync then rejects.
            var stepUp = http.Request.Headers["X-Step-Up-Token"].FirstOrDefault();
            var stepUpError = await RequireFactorStepUpAsync(http, authSvc, principal, stepUp, ct);
            if (stepUpError is not null)
            {
                return stepUpError;
            }

            // The delete is scoped by both passkey id and principal id; ownership was also
            // confirmed by the listing above.
            await mailStore.DeletePasskeyAsync(id, principal.Id, ct);
            return Results.Ok(new { ok = true });
        });

        auth.MapGet("/app-passwords", async (HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Only metadata is projected, so the stored token hash never leaves the server through
            // this list.
            var appPasswords = await mailStore.ListAppPasswordsAsync(principal.Id, ct);
            return Results.Ok(appPasswords.Select(a => new { id = a.Id, label = a.Label, allowedCidrs = a.AllowedCidrs, expiresAtUtc = a.ExpiresAtUtc, lastUsedAtUtc = a.LastUsedAtUtc, createdAtUtc = a.CreatedAtUtc }));
        });

        auth.MapPost("/app-passwords", async (CreateAppPasswordRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var stepUpError = await RequireFactorStepUpAsync(http, authSvc, principal, req.StepUpToken, ct);
            if (stepUpError is not null)
            {
                return stepUpError;
            }

            // Only the hash is placed on the stored record. The plaintext token appears in this
            // response and nowhere else in this code.
            var (token, hash) = SecretTokenHasher.GenerateAppPassword();
            // Defaults: a blank label becomes "Mail App", and null CIDRs become an empty array.
            // ExpiresInDays of 30 gives now plus 30 days, while null, 0 or a negative value leaves
            // ExpiresAtUtc null.
            var appPassword = new AppPassword
            {
                PrincipalId = principal.Id,
                Label = string.IsNullOrWhiteSpace(req.Label) ? "Mail App" : req.Label.Trim(),
                TokenHashHex = hash,
                AllowedCidrs = req.AllowedCidrs ?? Array.Empty<string>(),
                ExpiresAtUtc = req.ExpiresInDays is > 0 ? DateTimeOffset.UtcNow.AddDays(req.ExpiresInDays.Value) : null
            };

            await mailStore.InsertAppPasswordAsync(appPassword, ct);
            return Results.Ok(new { id = appPassword.Id, label = appPassword.Label, token });
        });

        auth.MapDelete("/app-passwords/{id:guid}", async (Guid id, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Ownership is established by finding the id among the caller's own app passwords. An
            // id not found there is left alone, and the route still answers ok.
            var existing = await mailStore.ListAppPasswordsAsync(principal.Id, ct);
            if (existing.Any(a => a.Id == id))
            {
                await mailStore.DeleteAppPasswordAsync(id, ct);
            }

            return Results.Ok(new { ok = true });
        });

        auth.MapPost("/step-up/totp", async (TotpStepUpRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // The purpose is passed through unchanged to the service, which decides what the
            // issued token may confirm. A failure returns the service's code and message as 400.
            var result = await authSvc.VerifyTotpForStepUpAsync(principal, req.Code, req.Purpose, null, ct);
            if (!result.Succeeded)
            {
                return Results.BadRequest(new { error = result.ErrorCode, message = result.ErrorMessage });
            }

            return Results.Ok(new { stepUpToken = result.StepUpToken, expiresAtUtc = result.ExpiresAtUtc });
        });

        // Low-assurance step-up for factor and app-password changes: password re-authentication.
        // Policy-gated server side—only when the account has no second factor, since a password
        // attempt can otherwise never satisfy the factor-management step-up.
        auth.MapPost("/step-up/password", async (PasswordStepUpRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, MailEventBus eventBus, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Password re-authentication is bound to factor-management purposes only.
            if (!string.IsNullOrWhiteSpace(req.Purpose) && !string.Equals(req.Purpose.Trim(), "manage-mfa", StringComparison.Ordinal))
            {
                return Results.BadRequest(new { error = "STEP_UP_PURPOSE_NOT_ALLOWED", message = "Password re-authentication only confirms changes of sign-in factors and app passwords." });
            }

            var mfa = await authSvc.GetMfaStatusAsync(principal, ct);
            // An account that owns any factor must confirm with that factor; the password is
            // refused here even when it is correct.
            if (mfa.HasMfa)
            {
                return Results.BadRequest(new { error = "MFA_STEP_UP_REQUIRED", message = "This account has 2FA or a passkey: confirm with that factor instead of the password." });
            }

            // Busy gives 429 with no failure recorded. Any other non-Verified outcome is charged
            // as a failure, logged with method StepUpPassword, and answered 403 INVALID_PASSWORD.
            var passwordOk = await VerifyCurrentPasswordAsync(http, principal, req.Password, ct);
            if (passwordOk == PasswordVerifyOutcome.Busy)
            {
                http.Response.Headers.RetryAfter = "2";
                return Results.Json(new { error = "AUTH_BUSY", message = "Authentication service is under high load. Please retry in a moment." }, statusCode: 429);
            }

            if (passwordOk != PasswordVerifyOutcome.Verified)
            {
                var authenticator = http.RequestServices.GetService<ProtocolAuthenticator>();
                if (authenticator is not null)
                {
                    await authenticator.RecordWebAuthFailureAsync(http.Connection.RemoteIpAddress, principal.Name, ct, principal.Id, secret: req.Password);
                }
                eventBus.Publish(new LoginActivityEvent(DateTimeOffset.UtcNow, principal.Id, principal.TenantId, principal.Name, "web", "StepUpPassword", false, http.Connection.RemoteIpAddress?.ToString(), http.Request.Headers.UserAgent.ToString(), "Invalid password."));
                return Results.Json(new { error = "INVALID_PASSWORD", message = "The password is not correct." }, statusCode: 403);
            }

            var result = await authSvc.IssuePasswordReauthStepUpAsync(principal, ct);
            return result.Succeeded
                ? Results.Ok(new { stepUpToken = result.StepUpToken, expiresAtUtc = result.ExpiresAtUtc })
                : Results.BadRequest(new { error = result.ErrorCode, message = result.ErrorMessage });
        });

        // Passkey-based step-up
        auth.MapPost("/step-up/passkey/begin", async (PasskeyBeginRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var rpId = ResolveRpId(http, req.RpId);
            // A blank purpose defaults to change-password.
            var purpose = string.IsNullOrWhiteSpace(req.Purpose) ? "change-password" : req.Purpose;
            var options = await authSvc.BeginPasskeyAssertionAsync(principal, rpId, purpose, ct);
            return Results.Ok(options);
        });

        auth.MapPost("/step-up/passkey/complete", async (WebAuthnAssertionResponseDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            try
            {
                var expectedOrigin = ResolveExpectedOrigin(http);
                var (authenticated, _, stepUpToken) = await authSvc.CompletePasskeyAssertionAsync(req, expectedOrigin, ct);
                var authenticatedPrincipal = authenticated;

                // The assertion must belong to the signed-in principal and must yield a step-up
                // token. For example, a passkey of another account in the same browser gives
                // STEP_UP_MISMATCH.
                if (authenticatedPrincipal.Id != principal.Id || string.IsNullOrEmpty(stepUpToken))
                {
                    return Results.Json(new { error = "STEP_UP_MISMATCH", message = "Passkey assertion did not produce a valid step-up grant." }, statusCode: 403);
                }

                return Results.Ok(new { stepUpToken });
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                return Results.BadRequest(new { error = "PASSKEY_STEP_UP_FAILED", message = ex.Message });
            }
        });

        auth.MapPost("/change-password", async (ChangePasswordRequestDto req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService authSvc, CancellationToken ct) =>
        {
            var (principal, session) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, authSvc, mailStore, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Adopted/LDAP accounts have their password in the external source — it has to be
            // changed there.
            var identityDescription = http.RequestServices.GetService<IdentitySourceService>()?.Describe(principal);
            // Externally managed passwords are refused with 409, naming the source, before any
            // step-up token is consumed.
            if (identityDescription is not null && identityDescription.PasswordManagedExternally)
            {
                return Results.Json(new { error = "PASSWORD_MANAGED_EXTERNALLY", message = $"The password is managed by {identityDescription.SourceName}. Change it there." }, statusCode: 409);
            }

            var (ok, errorCode, errorMessage) = await authSvc.ChangePasswordWithStepUpAsync(principal, req.NewPassword, req.StepUpToken, null, ct);
            if (!ok)
            {
                // Policy and step-up refusals map to 403; any other service error code maps to
                // 400.
                var status = errorCode switch
                {
                    "MFA_REQUIRED_POLICY" => 403,
                    "STEP_UP_REQUIRED" or "INVALID_STEP_UP_TOKEN" => 403,
                    _ => 400
                };

                return Results.Json(new { error = errorCode, message = errorMessage }, statusCode: status);
            }

            // The principal is reloaded so the new session is issued from the stored record after
            // the change.
            var updated = await mailStore.GetPrincipalByIdAsync(principal.Id, ct);
            TimeSpan lifetime;
            bool stayActive;
            var sessionTracker = http.RequestServices.GetService<SessionActivityService>();
            // Without the session service, the new session gets 12 hours and stayActive false.
            // Otherwise the lifetime follows the old session's StaySignedIn choice, or false when
            // no session object came back.
            if (sessionTracker is null)
            {
                lifetime = TimeSpan.FromHours(12);
                stayActive = false;
            }
            else
            {
                (lifetime, stayActive) = sessionTracker.ResolveSessionLifetime(session?.StaySignedIn ?? false, HttpAuthHelper.IsAdminScopedRequest(http));
            }

            var newSession = authSvc.IssueSession(updated!, true, lifetime: lifetime, staySignedIn: stayActive);
            HttpAuthHelper.SetSessionCookie(http, newSession, null);
            // On success, the service's message is still returned as message, next to the new
            // session token.
            return Results.Ok(new { ok = true, message = errorMessage, sessionToken = newSession });
        });
    }

    /// <summary>
    /// Sign-outs never tear down the account keyring blindly; they drop exactly the named
    /// login or every keyed login, then rewrite the session cookies for the remaining logins.
    /// </summary>
    /// <param name="targetPrincipalId">The account to sign out, or <c>null</c> with <paramref name="signOutAll"/> for every keyed session.</param>
    /// <param name="signOutAll">True drops every keyed account session (UI flow).</param>
    private static async Task<IResult> SignOutAccountInternalAsync(
        Guid? targetPrincipalId,
        bool signOutAll,
        HttpContext http,
        WebAuthnAndStepUpService authSvc,
        IMailStore mailStore,
        WebmailUserSettingsService userSettings,
        CancellationToken ct)
    {
        // When the user's EmptyTrashOnSignOut setting is on, each message listed in the Trash
        // special-use folder is passed to SoftDeleteOrExpungeAsync. When the setting is off or
        // there is no Trash folder, nothing happens.
        async Task EmptyTrashIfConfigured(Guid pid)
        {
            if (!userSettings.Get(pid).EmptyTrashOnSignOut)
            {
                return;
            }

            var boxes = await mailStore.ListMailboxesAsync(pid, ct);
            var trash = boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash);
            if (trash is null)
            {
                return;
            }

            var inTrash = await mailStore.ListMessagesInMailboxAsync(trash.Id, false, ct);
            foreach (var m in inTrash)
            {
                await mailStore.SoftDeleteOrExpungeAsync(m.Id, false, ct);
            }
        }

        var ring = HttpAuthHelper.GetValidKeyringSessions(http, authSvc);
        // The request's own token may differ from every keyring entry. currentPrincipalId is null
        // when that token does not validate.
        var currentRaw = HttpAuthHelper.ExtractRawToken(http);
        var currentPrincipalId = authSvc.TryValidateSession(currentRaw, out var curSession) && curSession is not null
            ? curSession.PrincipalId
            : (Guid?)null;

        // A null target also means sign out everything. Each keyring session has its trash handled
        // and is revoked, with the revocation snapshot persisted after each revoke. The request's
        // own token is then revoked too, which covers a token outside the ring.
        if (signOutAll || targetPrincipalId is null)
        {
            foreach (var (tok, grant) in ring)
            {
                await EmptyTrashIfConfigured(grant.PrincipalId);
                authSvc.RevokeSession(tok);
                http.RequestServices.GetService<SessionActivityService>()?.PersistRevocationsSnapshot();
            }

            if (!string.IsNullOrEmpty(currentRaw))
            {
                authSvc.RevokeSession(currentRaw);
                http.RequestServices.GetService<SessionActivityService>()?.PersistRevocationsSnapshot();
            }

            HttpAuthHelper.ClearSessionCookie(http);
            // After a full sign-out, every count is zero and there is no next account.
            return Results.Ok(new { ok = true, signedOutActive = false, nextPrincipalId = (Guid?)null, remainingSessions = 0, remainingAdminSessions = 0 });
        }

        var remaining = new List<(string Token, WebAuthnAndStepUpService.SessionGrant Grant)>(ring.Count);
        foreach (var entry in ring)
        {
            // Every entry of the target principal is revoked, which can be more than one session.
            if (entry.Grant.PrincipalId == targetPrincipalId.Value)
            {
                await EmptyTrashIfConfigured(entry.Grant.PrincipalId);
                authSvc.RevokeSession(entry.RawToken);
                http.RequestServices.GetService<SessionActivityService>()?.PersistRevocationsSnapshot();
                continue;
            }

            var principal = await mailStore.GetPrincipalByIdAsync(entry.Grant.PrincipalId, ct);
            // Other entries stay only if their principal is still active, undeleted and within the
            // licence. Failing entries are not revoked but are left out of the rewritten cookies.
            if (principal is not null
                && principal.IsActive
                && principal.DeletedAtUtc is null
                && await mailStore.IsPrincipalWithinLicenseCeilingAsync(principal, ct))
            {
                remaining.Add(entry);
            }
        }

        // With no valid session left, the request's own token is revoked as well and the cookies
        // are cleared, giving the same answer as a full sign-out.
        if (remaining.Count == 0)
        {
            if (!string.IsNullOrEmpty(currentRaw))
            {
                authSvc.RevokeSession(currentRaw);
            }

            http.RequestServices.GetService<SessionActivityService>()?.PersistRevocationsSnapshot();
            HttpAuthHelper.ClearSessionCookie(http);
            return Results.Ok(new { ok = true, signedOutActive = false, nextPrincipalId = (Guid?)null, remainingSessions = 0, remainingAdminSessions = 0 });
        }

        var adminScope = HttpAuthHelper.IsAdminScopedRequest(http);
        http.Request.Cookies.TryGetValue("evribex_session", out var reqMailCookie);
        http.Request.Cookies.TryGetValue("evribex_admin_session", out var reqAdminCookie);
        // A blank cookie becomes null and any other value is trimmed, so the ordinal matches below
        // compare like with like.
        reqMailCookie = string.IsNullOrWhiteSpace(reqMailCookie) ? null : reqMailCookie.Trim();
        reqAdminCookie = string.IsNullOrWhiteSpace(reqAdminCookie) ? null : reqAdminCookie.Trim();

        // The mail cookie keeps its token if that token survived. Otherwise it falls to the first
        // remaining entry, which exists because remaining is non-empty here.
        var nextMailToken = reqMailCookie is not null && remaining.Any(x => string.Equals(x.Token, reqMailCookie, StringComparison.Ordinal))
            ? reqMailCookie
            : remaining[0].Token;

        string? nextAdminToken = null;
        // The admin cookie keeps its token if that token survived. If it pointed at a removed
        // session, or the request is admin-scoped, it moves to the first remaining admin-capable
        // entry; FirstOrDefault yields a null Token when there is none. On a mail request with no
        // admin cookie, it stays null.
        if (reqAdminCookie is not null && remaining.Any(x => string.Equals(x.Token, reqAdminCookie, StringComparison.Ordinal)))
        {
            nextAdminToken = reqAdminCookie;
        }
        else if (reqAdminCookie is not null || adminScope)
        {
            nextAdminToken = remaining.FirstOrDefault(x => AdminRoles.HasAdminAreaAccess(x.Grant.Role)).Token;
        }

        // True when the request had no valid session or its session belonged to the target. For
        // example, signing out account B while browsing as A gives false.
        var signedOutActive = currentPrincipalId is null || currentPrincipalId.Value == targetPrincipalId.Value;

        var effectiveScopeToken = adminScope ? nextAdminToken : nextMailToken;
        // The next account follows the cookie of the request's scope. The default tuple from
        // FirstOrDefault has a null Grant, so an unmatched token gives a null id.
        var nextPrincipalId = string.IsNullOrEmpty(effectiveScopeToken)
            ? (Guid?)null
            : remaining.FirstOrDefault(x => string.Equals(x.Token, effectiveScopeToken, StringComparison.Ordinal)).Grant?.PrincipalId;
        var nextPrincipal = nextPrincipalId is null ? null : await mailStore.GetPrincipalByIdAsync(nextPrincipalId.Value, ct);

        // preserveExistingAdminCookie false makes the admin cookie follow nextAdminToken rather
        // than its earlier value.
        HttpAuthHelper.WriteKeyringCookies(http, nextMailToken, remaining.Select(x => x.Token), nextAdminToken, preserveExistingAdminCookie: false);

        return Results.Ok(new
        {
            ok = true,
            signedOutActive,
            nextPrincipalId,
            nextDisplayName = nextPrincipal?.Name,
            remainingSessions = remaining.Count,
            remainingAdminSessions = remaining.Count(x => AdminRoles.HasAdminAreaAccess(x.Grant.Role)),
        });
    }

    public static string ResolveExpectedOrigin(HttpContext http)
    {
        var scheme = string.IsNullOrWhiteSpace(http.Request.Scheme) ? "https" : http.Request.Scheme.Trim().ToLowerInvariant();
        // Some reverse proxies/load balancers send ":443" or ":80" in the Host header.
        // WebAuthn browsers drop the port if it's the default for the protocol, which causes a strict hash mismatch. Normalize it here.
        var host = http.Request.Host.HasValue ? http.Request.Host.Value!.Trim().ToLowerInvariant() : "localhost";
        if ((scheme == "https" && host.EndsWith(":443", StringComparison.Ordinal)) || (scheme == "http" && host.EndsWith(":80", StringComparison.Ordinal)))
        {
            // Cutting at the last colon also handles a bracketed IPv6 host: [::1]:443 becomes
            // [::1].
            host = host[..host.LastIndexOf(':')];
        }
        return $"{scheme}://{host}";
    }

    /// <summary>
    /// The relying-party id is the request host (port excluded, trailing dots trimmed, lowercased)
    /// unless the client names that host or one of its parent domains. With request host a.b.c:
    /// explicit b.c returns b.c; explicit c has no dot and falls back; explicit x.c is not a suffix
    /// and also falls back to a.b.c.
    /// </summary>
    public static string ResolveRpId(HttpContext http, string? explicitRpId)
    {
        var requestHost = http.Request.Host.HasValue && !string.IsNullOrWhiteSpace(http.Request.Host.Host)
            ? http.Request.Host.Host.Trim().TrimEnd('.').ToLowerInvariant()
            : "localhost";

        if (!string.IsNullOrWhiteSpace(explicitRpId))
        {
            var candidate = explicitRpId.Trim().TrimEnd('.').ToLowerInvariant();
            if (string.Equals(candidate, requestHost, StringComparison.Ordinal))
            {
                return candidate;
            }

            // A parent domain is accepted only for a named host, never an IP literal. The
            // candidate must contain a dot, match a dot-separated suffix of the host, and use only
            // ASCII letters, digits, hyphens and dots.
            if (!System.Net.IPAddress.TryParse(requestHost, out _)
                && candidate.Contains('.')
                && !candidate.StartsWith('.')
                && !candidate.EndsWith('.')
                && requestHost.EndsWith("." + candidate, StringComparison.Ordinal)
                && candidate.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.'))
            {
                return candidate;
            }
        }

        // Any rejected candidate silently yields the request host instead of an error.
        return requestHost;
    }

    /// <summary>
    /// Returns null when the service accepts the step-up token for factor management; each caller
    /// goes on only on null and returns any other value unchanged. On refusal, it answers 403 with
    /// the service's code and message, plus availableMethods computed from the current MFA state,
    /// so the client knows which confirmation to run.
    /// </summary>
    internal static async Task<IResult?> RequireFactorStepUpAsync(
        HttpContext http,
        WebAuthnAndStepUpService authSvc,
        Principal principal,
        string? stepUpToken,
        CancellationToken ct)
    {
        // Computed once, both passed to the service and used to build availableMethods, so the two
        // cannot disagree.
        var passwordReauth = IsPasswordReauthAvailable(http, principal);
        var (ok, errorCode, errorMessage) = await authSvc.ValidateAndConsumeFactorManagementStepUpAsync(
            principal,
            stepUpToken,
            passwordReauth,
            ct);
        if (ok)
        {
            return null;
        }

        var mfa = await authSvc.GetMfaStatusAsync(principal, ct);
        return Results.Json(new
        {
            error = errorCode,
            message = errorMessage,
            availableMethods = FactorStepUpMethods(mfa, passwordReauth),
        }, statusCode: 403);
    }

    /// Whether the principal's current password can be verified for a step-up.
    internal static bool IsPasswordReauthAvailable(HttpContext http, Principal principal)
    {
        // Null when no identity-source service is registered; the account is then treated as local
        // below.
        var identity = http.RequestServices.GetService<IdentitySourceService>()?.Describe(principal);
        if (identity is not null && identity.PasswordManagedExternally)
        {
            // Directory passwords can be confirmed by an LDAP bind; other external identities
            // cannot use password re-authentication.
            return string.Equals(identity.Source, "ldap", StringComparison.Ordinal);
        }

        // A local account needs a stored hash, and when identity information exists its
        // LocalPasswordWeb flag must be set. For example, with no identity service and a non-empty
        // PasswordPhc, the result is true.
        return !string.IsNullOrEmpty(principal.PasswordPhc) && (identity is null || identity.LocalPasswordWeb);
    }

    /// Strongest acceptable factor methods for a factor-management step-up, given the principal's
    /// enabled MFA state. The client shell picks one explicit, purpose-scoped flow.
    internal static string[] FactorStepUpMethods((bool FactorsAvailable, bool TotpEnabled, int PasskeyCount) mfa, bool passwordReauthAvailable)
    {
        // TOTP and passkey are listed when present, and password is offered only when neither is.
        // Examples: TOTP enabled, 0 passkeys and password available gives ["totp"]. No factor with
        // password available gives ["password"]. No factor and no password gives an empty array.
        var methods = new List<string>(2);
        if (mfa.TotpEnabled)
        {
            methods.Add("totp");
        }

        if (mfa.PasskeyCount > 0)
        {
            methods.Add("passkey");
        }

        if (methods.Count == 0 && passwordReauthAvailable)
        {
            methods.Add("password");
        }

        return methods.ToArray();
    }

    /// <summary>
    /// Verifies the account's current password bounded and cancel-aware: a local account against
    /// its stored hash, an external account through the external credential verifier. Wrong
    /// passwords and missing inputs are <see cref="PasswordVerifyOutcome.Invalid"/> (count as a
    /// failed auth attempt); only genuine queue saturation is <see cref="PasswordVerifyOutcome.Busy"/>.
    /// </summary>
    private static async Task<PasswordVerifyOutcome> VerifyCurrentPasswordAsync(
        HttpContext http,
        Principal principal,
        string? password,
        CancellationToken ct)
    {
        // Same pre-KDF gate as every other password-bearing surface: oversized or NUL-bearing
        // passwords never reach the memory-hard hash.
        if (!CredentialGuard.IsAcceptablePassword(password) || password!.Length > 512)
        {
            // Passwords over 512 characters are Invalid without touching the hasher, the same cap
            // the login route applies.
            return PasswordVerifyOutcome.Invalid;
        }

        var external = http.RequestServices.GetService<IExternalCredentialVerifier>();
        var outcome = external is not null
            ? await external.VerifyPasswordAsync(principal, password, "web", http.Connection.RemoteIpAddress, ct)
            : ExternalCredentialOutcome.NotExternal;

        // Verified comes only from the external verifier or the local hash. Busy can come only
        // from the local bounded verify.
        switch (outcome)
        {
            case ExternalCredentialOutcome.Verified:
                return PasswordVerifyOutcome.Verified;
            case ExternalCredentialOutcome.NotExternal:
                // A local account without a stored hash has nothing to verify against, so the
                // result is Invalid rather than Busy.
                if (string.IsNullOrEmpty(principal.PasswordPhc))
                {
                    return PasswordVerifyOutcome.Invalid;
                }

                return await PasswordHasher.VerifyBoundedAsync(
                    password,
                    principal.PasswordPhc!,
                    PasswordHasher.DefaultVerifyQueueWait,
                    ct);
            default:
                // Every other external outcome counts as a failed attempt.
                return PasswordVerifyOutcome.Invalid;
        }
    }

    /// True only when the active server policy says this principal still owes MFA enrollment.
    private static bool IsMfaEnrollmentRequired(
        Principal principal,
        (bool FactorsAvailable, bool TotpEnabled, int PasskeyCount) mfa,
        SessionPolicyDto? policy)
    {
        // Only principals with no factor at all can owe enrollment. Then RequireUserMfa covers
        // everyone and RequireAdminMfa covers admin-capable roles. For example, with no factor,
        // RequireUserMfa off, RequireAdminMfa on and a role without admin-area access, the result
        // is false.
        if (mfa.FactorsAvailable || policy is null)
        {
            return false;
        }

        return policy.RequireUserMfa || (policy.RequireAdminMfa && AdminRoles.HasAdminAreaAccess(principal.Role));
    }

    /// <summary>
    /// Builds the anonymous object sent as the user summary. Optional arguments a route does not
    /// supply stay null (msProtocolsUnlocked, language, username, stepUpMethods) or false
    /// (mfaEnrollmentRequired). Login, passkey login and TOTP confirm therefore send a thinner
    /// shape than /me and account switch.
    /// </summary>
    private static object MapUserSummary(
        Principal p,
        (bool FactorsAvailable, bool TotpEnabled, int PasskeyCount) mfa,
        bool? msProtocols = null,
        string? language = null,
        string? username = null,
        bool mfaEnrollmentRequired = false,
        string[]? stepUpMethods = null) =>
        new
        {
            id = p.Id,
            tenantId = p.TenantId,
            // Canonical API field is `email`.
            email = p.Name,
            // Local account name of a (possibly adopted) identity.
            username,
            displayName = p.DisplayName,
            role = p.Role.ToString(),
            hasAdminRole = AdminRoles.HasAdminAreaAccess(p.Role),
            quotaBytes = p.QuotaBytes,
            usedBytes = p.UsedBytes,
            mfaFactorsAvailable = mfa.FactorsAvailable,
            totpEnabled = mfa.TotpEnabled,
            passkeyCount = mfa.PasskeyCount,
            mfaEnrollmentRequired,
            // Server-evaluated confirmation methods for protected changes.
            stepUpMethods,
            // Optional UI gates
            msProtocolsUnlocked = msProtocols,
            language = language,
        };
}
