/*
 * Registers the meeting-poll HTTP routes and shapes what each audience may see. Webmail routes
 * authenticate the caller per request, hand the work to MeetingPollService, and project the
 * returned MeetingPoll into organizer-aware JSON. Public routes resolve a poll token, rate-limit
 * by client IP, and return either a server-rendered HTML shell with embedded bootstrap JSON or a
 * sanitized JSON view without addresses. Admin routes read and write the policy at three scopes
 * (global, tenant, domain), filtering overrides by what the admin may act on. Shared helpers build
 * the views, render HTML, map service results to HTTP results, and set no-store, noindex and CSP
 * headers.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

/// <summary>Meeting poll routes: authenticated Webmail, public token pages, Tenant Administration settings.</summary>
public static class MeetingPollEndpoints
{
    /// <summary>
    /// Versioned script path written into the poll page's script tag; the query string changes the
    /// URL whenever the version is bumped, so cached copies are not reused.
    /// </summary>
    private const string PageScript = "/shared/poll-page.js?v=1";

    /// <summary>
    /// Applied to every HTML response from PublicHtml. script-src 'self' allows only same-origin
    /// script files such as PageScript and public-theme.js, so the bootstrap data must sit in a
    /// non-executing JSON block. style-src keeps 'unsafe-inline' because both rendered pages carry
    /// their CSS in an inline style element. frame-ancestors 'none' stops the page being framed.
    /// </summary>
    public const string PublicPageCsp =
        "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'";

    /// <summary>
    /// Web defaults give camelCase names, and the enum converter writes enum values as their names
    /// instead of numbers, which is how the embedded bootstrap object reaches the page script.
    /// </summary>
    private static readonly JsonSerializerOptions BootstrapJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Entry point called during startup; each of the three mappers registers its own prefix, so
    /// they share no state and their order does not matter.
    /// </summary>
    public static void MapMeetingPollEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app);
        MapPublic(app);
        MapAdmin(app);
    }

    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        // The group carries no auth filter; each handler below calls HttpAuthHelper itself and
        // returns 401 when no principal is found, so a new handler must repeat that check.
        var g = app.MapGroup("/api/mail/meeting-polls");

        g.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MeetingPollService polls, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The policy goes out beside the list so the client can show which features are
            // enabled for this user.
            var policy = polls.EffectivePolicyForUser(user);
            var list = polls.ListPollsForUser(user);
            var baseUrl = await BaseUrlAsync(http, store, ct);
            var items = new List<object>(list.Count);
            // Summaries are built one at a time because each may await the creation of an
            // open-link token; a list of N organizer polls with open links means N token calls.
            foreach (var p in list) items.Add(await BuildWebmailSummaryAsync(p, user, polls, baseUrl, ct));
            return Results.Ok(new
            {
                policy,
                principal = new { id = user.Id, name = user.Name, displayName = user.DisplayName },
                openCount = list.Count(p => p.Status == MeetingPollStatus.Open),
                finalizedCount = list.Count(p => p.Status == MeetingPollStatus.Finalized),
                items
            });
        });

        g.MapPost("/freebusy", async (
            MeetingPollFreeBusyRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // ToResult passes the service's value through unchanged on success and maps failure to
            // the shared error shape.
            var res = await polls.SuggestAndCheckAvailabilityAsync(user, req, ct);
            return ToResult(res);
        });

        g.MapPost("", async (
            CreateMeetingPollDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var baseUrl = await BaseUrlAsync(http, store, ct);
            var res = await polls.CreatePollAsync(user, req, baseUrl, ct);
            // A success without a value is treated as a failure too, reusing the service's status
            // and error fields.
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            return Results.Ok(new { ok = true, poll = await BuildWebmailDetailAsync(res.Value, user, polls, baseUrl, ct) });
        });

        g.MapGet("/{id}", async (string id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MeetingPollService polls, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var poll = await polls.GetPollForUserAsync(user, id, ct);
            // Any null from the service becomes this single 404 body; the caller cannot tell why
            // the poll was not returned.
            if (poll is null) return Results.NotFound(new { error = "POLL_NOT_FOUND", message = "Meeting poll not found." });
            var baseUrl = await BaseUrlAsync(http, store, ct);
            return Results.Ok(await BuildWebmailDetailAsync(poll, user, polls, baseUrl, ct));
        });

        g.MapPost("/{id}/vote", async (
            string id,
            MeetingPollVoteSubmitDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The service may finalize the poll as a side effect of this vote, so the response
            // reports autoFinalized and the chosen slot along with the refreshed detail.
            var res = await polls.VoteAuthenticatedAsync(user, id, req, ct);
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            var baseUrl = await BaseUrlAsync(http, store, ct);
            return Results.Ok(new
            {
                ok = true,
                autoFinalized = res.Value.AutoFinalized,
                chosenSlotId = res.Value.ChosenSlotId,
                meetingJoinUrl = PublicBaseUrlGuard.SafeHttpUrl(res.Value.MeetingJoinUrl),
                poll = await BuildWebmailDetailAsync(res.Value.Poll, user, polls, baseUrl, ct)
            });
        });

        g.MapPost("/{id}/finalize", async (
            string id,
            FinalizeMeetingPollDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Only SlotId is read from the request body; which slot becomes the meeting is decided
            // by the organizer here, not by vote counts.
            var res = await polls.FinalizePollAsync(user, id, req.SlotId, ct);
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            var baseUrl = await BaseUrlAsync(http, store, ct);
            return Results.Ok(new
            {
                ok = true,
                chosenSlotId = res.Value.ChosenSlotId,
                finalEventUid = res.Value.FinalEventUid,
                meetingJoinUrl = PublicBaseUrlGuard.SafeHttpUrl(res.Value.MeetingJoinUrl),
                poll = await BuildWebmailDetailAsync(res.Value, user, polls, baseUrl, ct)
            });
        });

        g.MapPost("/{id}/cancel", async (
            string id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var res = await polls.CancelPollAsync(user, id, ct);
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            var baseUrl = await BaseUrlAsync(http, store, ct);
            return Results.Ok(new { ok = true, poll = await BuildWebmailDetailAsync(res.Value, user, polls, baseUrl, ct) });
        });

        g.MapDelete("/{id}", async (
            string id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var res = await polls.DeletePollAsync(user, id, ct);
            // Delete returns no poll, so only Ok is checked and the value is ignored.
            if (!res.Ok) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/{id}/composer-snippet", async (
            string id,
            MeetingPollSnippetRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var baseUrl = await BaseUrlAsync(http, store, ct);
            // The base URL is resolved first because the snippet may embed poll links that need an
            // absolute origin.
            var res = await polls.BuildComposerSnippetAsync(user, id, baseUrl, req, ct);
            return ToResult(res);
        });
    }

    private static void MapPublic(IEndpointRouteBuilder app)
    {
        app.MapGet("/poll/{token}", async (string token, string? lang, HttpContext http, MeetingPollService polls, CancellationToken ct) =>
        {
            // Language for error pages comes from the query or Accept-Language only, because the
            // poll's own language is not known until the token resolves.
            var uiLang = Lang(http, lang);
            var ip = ClientIp(http);
            // Page and API requests use separate keys ("poll-page-ip:" and "poll-api-ip:") but the
            // same limit and window, so browsing the page does not eat into the JSON API
            // allowance. Requests with no remote address all share the key "poll-page-ip:unknown".
            if (!polls.RateOk("poll-page-ip:" + ip, polls.PublicPagePerIpLimit, polls.PublicRateWindow))
                return PublicHtml(RenderErrorPage(uiLang, 429, uiLang == "de" ? "Zu viele Anfragen" : "Too many requests",
                    uiLang == "de" ? "Bitte warten Sie einen Moment und versuchen Sie es erneut." : "Please wait a moment and try again."), 429);

            // A null resolution covers every token the service rejects; the visitor sees the same
            // 404 page in each case.
            var resolved = await polls.ResolvePublicTokenAsync(token, ct);
            if (resolved is null)
                return PublicHtml(RenderErrorPage(uiLang, 404, uiLang == "de" ? "Terminumfrage nicht gefunden" : "Meeting poll not found",
                    uiLang == "de" ? "Dieser Abstimmungslink ist ungueltig oder abgelaufen." : "This voting link is invalid or has expired."), 404);

            // Precedence is the lang query value, then the poll's stored language, then
            // Accept-Language, then "de". A query value that UiLanguages.Normalize rejects falls
            // through to Accept-Language, not to the poll language.
            lang = Lang(http, lang ?? resolved.Poll.Language);
            var view = BuildSanitizedPublicView(resolved, polls, lang);
            // The bootstrap object is embedded in the page so the script can render without a
            // first API round trip; every URL is built from the escaped token so a token with
            // reserved characters stays one path segment.
            var bootstrap = new
            {
                token,
                lang,
                apiBase = "/api/public/poll/" + Uri.EscapeDataString(token),
                requestCodeUrl = "/api/public/poll/" + Uri.EscapeDataString(token) + "/request-code",
                voteUrl = "/api/public/poll/" + Uri.EscapeDataString(token) + "/vote",
                view
            };
            // The title is HTML-encoded inside RenderPollPage; the status is 200 even when the
            // view says the poll can no longer be voted on.
            return PublicHtml(RenderPollPage(lang, resolved.Poll.Title, bootstrap), 200);
        });

        var api = app.MapGroup("/api/public/poll");

        api.MapGet("/{token}", async (string token, string? lang, HttpContext http, MeetingPollService polls, CancellationToken ct) =>
        {
            // Headers are set before the rate check so that 429 and 404 responses are also
            // non-cacheable and unindexed.
            SetPublicApiHeaders(http);
            var ip = ClientIp(http);
            if (!polls.RateOk("poll-api-ip:" + ip, polls.PublicPagePerIpLimit, polls.PublicRateWindow))
                return Results.Json(new { error = "RATE_LIMIT", message = "Too many requests." }, statusCode: 429);
            var resolved = await polls.ResolvePublicTokenAsync(token, ct);
            if (resolved is null)
                return Results.NotFound(new { error = "POLL_NOT_FOUND", message = "Meeting poll link is invalid or expired." });
            lang = Lang(http, lang ?? resolved.Poll.Language);
            // This returns the same sanitized view that the HTML page embeds, so the two
            // representations stay identical.
            return Results.Ok(BuildSanitizedPublicView(resolved, polls, lang));
        });

        api.MapPost("/{token}/request-code", async (
            string token,
            PublicPollRequestCodeDto req,
            HttpContext http,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            SetPublicApiHeaders(http);
            // The client IP is handed to the service, which applies any per-IP or per-address
            // throttling for code requests; this handler does no rate check of its own.
            var res = await polls.RequestEmailVerificationCodeAsync(token, req.Email, req.Language, ClientIp(http), ct);
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            // The verification token goes back to the browser, which presumably sends it with the
            // vote; its expiry is given in seconds.
            return Results.Ok(new { sent = res.Value.Sent, verificationToken = res.Value.VerificationToken, expiresInSeconds = res.Value.ExpiresInSeconds });
        }).DisableAntiforgery();

        api.MapPost("/{token}/vote", async (
            string token,
            PublicMeetingPollVoteDto req,
            HttpContext http,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            SetPublicApiHeaders(http);
            var res = await polls.VotePublicAsync(token, req, ClientIp(http), ct);
            if (!res.Ok || res.Value is null) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
            // The token is resolved again after voting so the returned view reflects the new vote;
            // if resolution now fails, poll is null while ok stays true.
            var resolved = await polls.ResolvePublicTokenAsync(token, ct);
            // No lang query parameter is read here, so the poll's stored language wins, then
            // Accept-Language, then "de".
            var lang = Lang(http, res.Value.Poll.Language);
            return Results.Ok(new
            {
                ok = true,
                autoFinalized = res.Value.AutoFinalized,
                chosenSlotId = res.Value.ChosenSlotId,
                meetingJoinUrl = PublicBaseUrlGuard.SafeHttpUrl(res.Value.MeetingJoinUrl),
                poll = resolved is null ? null : BuildSanitizedPublicView(resolved, polls, lang)
            });
        }).DisableAntiforgery();
    }

    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/meeting-polls");

        g.MapGet("/settings", async (string? domain, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MeetingPollService polls, CancellationToken ct) =>
        {
            // Tenant admins and anything above pass; denied holds the prepared error result when
            // the check fails.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied;

            var state = polls.CurrentState;
            var isServerAdmin = Evribex.Core.Domain.AdminRoles.IsServerAdmin(admin);
            var tenantOverrides = new Dictionary<string, MeetingPollPolicyOverride>(StringComparer.OrdinalIgnoreCase);
            // Override keys that do not parse as a GUID are skipped, and so are tenants the admin
            // may not act on, so a tenant admin sees at most their own tenant's override.
            foreach (var (tid, ovr) in state.TenantOverrides ?? new Dictionary<string, MeetingPollPolicyOverride>())
            {
                if (!Guid.TryParse(tid, out var parsed)) continue;
                if (!Evribex.Core.Domain.AdminRoles.CanActOnTenant(admin, parsed)) continue;
                tenantOverrides[tid] = ovr;
            }
            var domainOverrides = new Dictionary<string, MeetingPollPolicyOverride>(StringComparer.OrdinalIgnoreCase);
            foreach (var (domName, ovr) in state.DomainOverrides ?? new Dictionary<string, MeetingPollPolicyOverride>())
            {
                // Server admins see every domain override without store lookups; other admins cost
                // one domain lookup per override, and overrides for domains no longer in the store
                // are dropped.
                if (isServerAdmin) { domainOverrides[domName] = ovr; continue; }
                var dom = await store.GetDomainByNameAsync(domName, ct);
                if (dom is not null && Evribex.Core.Domain.AdminRoles.CanManageDomain(admin, dom))
                    domainOverrides[domName] = ovr;
            }

            // Without a domain filter the effective policy is computed for the admin's own tenant.
            // With one, the domain must exist and be manageable, and its tenant replaces the
            // admin's tenant as the filter.
            string? cleanDomain = string.IsNullOrWhiteSpace(domain) ? null : MeetingPollService.NormalizeDomain(domain);
            Guid tenantFilter = admin.TenantId;
            if (cleanDomain is not null)
            {
                var dom = await store.GetDomainByNameAsync(cleanDomain, ct);
                if (dom is null) return Results.NotFound(new { error = "UNKNOWN_DOMAIN", message = $"Domain '{cleanDomain}' not found." });
                if (!Evribex.Core.Domain.AdminRoles.CanManageDomain(admin, dom))
                    return Evribex.Server.Auth.TenantScopeGuard.DomainNotInTenant(cleanDomain);
                tenantFilter = dom.TenantId;
            }
            var effective = polls.EffectivePolicy(tenantFilter, cleanDomain);
            return Results.Ok(new
            {
                global = MeetingPollService.CleanPolicy(state.GlobalSettings),
                tenantOverrides,
                domainOverrides,
                effective,
                tenantId = admin.TenantId,
                isServerAdmin
            });
        });

        g.MapPut("/settings", async (
            AdminMeetingPollSettingsUpdateDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            MeetingPollService polls,
            CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (denied is not null || admin is null) return denied;

            // Scope is compared after trimming and lowercasing, so " Tenant " selects the tenant
            // branch.
            var scope = (req.Scope ?? string.Empty).Trim().ToLowerInvariant();
            if (scope.Length == 0)
            {
                // Inference when scope is blank: a domain name means domain scope; an explicit
                // tenant id, or any caller who is not a server admin, means tenant scope; only a
                // server admin sending neither gets global. So a tenant admin sending an empty
                // body edits their own tenant.
                if (!string.IsNullOrWhiteSpace(req.DomainName)) scope = "domain";
                else if (req.TenantId.HasValue || !Evribex.Core.Domain.AdminRoles.IsServerAdmin(admin)) scope = "tenant";
                else scope = "global";
            }
            var ip = ClientIp(http);

            if (scope == "global")
            {
                if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(admin))
                    return Evribex.Server.Auth.TenantScopeGuard.ServerAdminOnly("globale Terminumfrage-Einstellungen aendern");
                // The current global settings are cloned before the fields are applied, so the
                // shared state is not changed unless UpdateGlobalSettingsAsync runs; a missing
                // global starts from a default MeetingPollPolicy.
                var policy = polls.CurrentState.GlobalSettings?.Clone() ?? new MeetingPollPolicy();
                // Only fields present in the request overwrite the policy; absent fields keep
                // their current global values, making this a partial update.
                if (req.Enabled.HasValue) policy.Enabled = req.Enabled.Value;
                if (req.AllowExternalOpenLinks.HasValue) policy.AllowExternalOpenLinks = req.AllowExternalOpenLinks.Value;
                if (req.RequireEmailVerificationForOpenLinks.HasValue)
                    policy.RequireEmailVerificationForOpenLinks = req.RequireEmailVerificationForOpenLinks.Value;
                if (req.DefaultHoldTentative.HasValue) policy.DefaultHoldTentative = req.DefaultHoldTentative.Value;
                if (req.MaxSlotsPerPoll.HasValue) policy.MaxSlotsPerPoll = req.MaxSlotsPerPoll.Value;
                if (req.MaxParticipantsPerPoll.HasValue) policy.MaxParticipantsPerPoll = req.MaxParticipantsPerPoll.Value;
                if (req.PollExpiryDays.HasValue) policy.PollExpiryDays = req.PollExpiryDays.Value;
                var updated = await polls.UpdateGlobalSettingsAsync(policy, admin.Name, ip, ct);
                // At global scope the stored policy is also reported as the effective one, since
                // no override applies to it.
                return Results.Ok(new { ok = true, scope = "global", global = updated, effective = updated });
            }

            if (scope == "tenant")
            {
                // Without an explicit tenant id the admin's own tenant is the target; the
                // permission check runs on the resolved id either way.
                var targetTenantId = req.TenantId is { } t ? t : admin.TenantId;
                if (!Evribex.Core.Domain.AdminRoles.CanActOnTenant(admin, targetTenantId))
                    return Results.Json(new
                    {
                        error = "TENANT_FORBIDDEN",
                        message = "Sie duerfen Einstellungen nur fuer Ihren eigenen Mandanten aendern.",
                        message_en = "You may only update settings for your own tenant."
                    }, statusCode: 403);
                // ClearOverride sends a null override to the service; otherwise the override holds
                // exactly the request's nullable fields.
                var ovr = req.ClearOverride ? null : BuildOverrideFromRequest(req);
                var saved = await polls.SetTenantOverrideAsync(targetTenantId, ovr, admin.Name, ip, ct);
                // The effective policy is computed with no domain, so it shows the tenant-level
                // result only.
                return Results.Ok(new { ok = true, scope = "tenant", tenantId = targetTenantId, tenant = saved, effective = polls.EffectivePolicy(targetTenantId, null) });
            }

            if (scope == "domain")
            {
                // NormalizeDomain is applied before the empty check, so a name that normalizes to
                // nothing fails with MISSING_DOMAIN.
                var cleanDomain = MeetingPollService.NormalizeDomain(req.DomainName);
                if (cleanDomain.Length == 0) return Results.BadRequest(new { error = "MISSING_DOMAIN", message = "domainName is required for domain scope." });
                var dom = await store.GetDomainByNameAsync(cleanDomain, ct);
                if (dom is null) return Results.NotFound(new { error = "UNKNOWN_DOMAIN", message = $"Domain '{cleanDomain}' not found." });
                if (!Evribex.Core.Domain.AdminRoles.CanManageDomain(admin, dom))
                    return Evribex.Server.Auth.TenantScopeGuard.DomainNotInTenant(cleanDomain);
                // Admins who are not server admins get a second, id-based check that the domain
                // belongs to their tenant, on top of CanManageDomain.
                if (!Evribex.Core.Domain.AdminRoles.IsServerAdmin(admin))
                {
                    var denializedDomain = await Evribex.Server.Auth.TenantScopeGuard.CheckDomainIdInTenantAsync(store, dom.Id, admin.TenantId, ct);
                    if (denializedDomain is not null) return denializedDomain;
                }
                var ovr = req.ClearOverride ? null : BuildOverrideFromRequest(req);
                // The override is stored under the domain's own tenant, not the admin's, and the
                // effective policy is computed for that pair.
                var saved = await polls.SetDomainOverrideAsync(dom.TenantId, dom.Name, ovr, admin.Name, ip, ct);
                return Results.Ok(new { ok = true, scope = "domain", domain = dom.Name, domainPolicy = saved, effective = polls.EffectivePolicy(dom.TenantId, dom.Name) });
            }

            // Reached only by an explicit scope outside the three known values, such as "user"; an
            // inferred scope always names one of them.
            return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope must be global, tenant, or domain." });
        });
    }

    /// <summary>
    /// Copies each nullable setting as it stands, so a field left out of the request is null in the
    /// override; how nulls combine with inherited values is decided in MeetingPollService.
    /// </summary>
    private static MeetingPollPolicyOverride BuildOverrideFromRequest(AdminMeetingPollSettingsUpdateDto req)
    {
        return new MeetingPollPolicyOverride
        {
            Enabled = req.Enabled,
            AllowExternalOpenLinks = req.AllowExternalOpenLinks,
            RequireEmailVerificationForOpenLinks = req.RequireEmailVerificationForOpenLinks,
            DefaultHoldTentative = req.DefaultHoldTentative,
            MaxSlotsPerPoll = req.MaxSlotsPerPoll,
            MaxParticipantsPerPoll = req.MaxParticipantsPerPoll,
            PollExpiryDays = req.PollExpiryDays
        };
    }

    private static async Task<object> BuildWebmailSummaryAsync(
        MeetingPoll poll,
        Evribex.Core.Domain.Principal viewer,
        MeetingPollService polls,
        string baseUrl,
        CancellationToken ct)
    {
        // Organizer status is by principal id, not by email.
        var isOrganizer = poll.OrganizerId == viewer.Id;
        var policy = polls.EffectivePolicy(poll.TenantId, poll.DomainName);
        string? organizerOpenLink = null;
        // The open link appears only when the viewer is the organizer, the poll allows open links,
        // and the effective policy for the poll's tenant and domain still permits them; a later
        // policy change hides the link on already created polls.
        if (isOrganizer && poll.AllowOpenLink && policy.AllowExternalOpenLinks)
        {
            // A token is requested on every listing, not read from the poll.
            var tok = await polls.CreateOpenLinkTokenAsync(poll, ct);
            organizerOpenLink = baseUrl.TrimEnd('/') + "/poll/" + Uri.EscapeDataString(tok);
        }

        return new
        {
            id = poll.Id,
            title = poll.Title,
            description = poll.Description,
            location = poll.Location,
            provider = poll.MeetingProviderKind,
            durationMinutes = poll.DurationMinutes,
            timeZone = poll.TimeZone,
            language = poll.Language,
            status = poll.Status.ToString(),
            autoScheduleMode = poll.AutoScheduleMode.ToString(),
            holdTentative = poll.HoldTentative,
            allowOpenLink = poll.AllowOpenLink,
            requireEmailVerification = poll.RequireEmailVerification,
            isOrganizer,
            organizerName = poll.OrganizerName,
            organizerEmail = poll.OrganizerEmail,
            slotCount = poll.Slots.Count,
            participantCount = poll.Participants.Count,
            voteCount = poll.Votes.Count,
            requiredParticipantCount = poll.Participants.Count(p => p.Required && !p.IsOrganizer),
            createdAtUtc = poll.CreatedAtUtc,
            deadlineUtc = poll.DeadlineUtc,
            expiresAtUtc = poll.ExpiresAtUtc,
            finalizedAtUtc = poll.FinalizedAtUtc,
            finalizedBy = poll.FinalizedBy,
            chosenSlotId = poll.ChosenSlotId,
            meetingJoinUrl = PublicBaseUrlGuard.SafeHttpUrl(poll.MeetingJoinUrl),
            organizerOpenLinkUrl = organizerOpenLink
        };
    }

    private static async Task<object> BuildWebmailDetailAsync(
        MeetingPoll poll,
        Evribex.Core.Domain.Principal viewer,
        MeetingPollService polls,
        string baseUrl,
        CancellationToken ct)
    {
        // viewerEmail is the participant address matched to this viewer; it gates which email and
        // comment fields the viewer may see about themselves.
        var isOrganizer = poll.OrganizerId == viewer.Id;
        var viewerEmail = await polls.MatchParticipantAddressAsync(poll, viewer, ct);
        var policy = polls.EffectivePolicy(poll.TenantId, poll.DomainName);

        string? organizerOpenLink = null;
        string? organizerOpenLinkToken = null;
        // Same three-way gate as the summary; the raw token is returned here too so the organizer
        // client can use it directly.
        if (isOrganizer && poll.AllowOpenLink && policy.AllowExternalOpenLinks)
        {
            organizerOpenLinkToken = await polls.CreateOpenLinkTokenAsync(poll, ct);
            organizerOpenLink = baseUrl.TrimEnd('/') + "/poll/" + Uri.EscapeDataString(organizerOpenLinkToken);
        }

        // Slots are ordered by start time and each carries its own yes, no and maybe tally from
        // CountVotesForSlot.
        var slots = poll.Slots.OrderBy(s => s.StartUtc).Select(slot =>
        {
            var (yes, no, maybe) = MeetingPollService.CountVotesForSlot(poll, slot.Id);
            return new
            {
                id = slot.Id,
                startUtc = slot.StartUtc,
                endUtc = slot.EndUtc,
                yesCount = yes,
                noCount = no,
                maybeCount = maybe,
                calendarHoldActive = !string.IsNullOrWhiteSpace(slot.TentativeHoldHref),
                tentativeHoldUid = isOrganizer ? slot.TentativeHoldUid : null
            };
        }).ToList();

        var participants = new List<object>();
        foreach (var p in poll.Participants)
        {
            // Votes are keyed by participant email, so a participant without a vote has a null
            // entry here and voted is false.
            var vote = poll.Votes.TryGetValue(p.Email, out var v) ? v : null;
            string? voteToken = null;
            string? voteOpenUrl = null;
            // Only the organizer gets per-participant tokens and URLs, one token request per
            // participant per detail build; a null token yields no URL.
            if (isOrganizer)
            {
                voteToken = await polls.CreateParticipantTokenAsync(poll, p.Email, ct);
                voteOpenUrl = voteToken is null ? null : baseUrl.TrimEnd('/') + "/poll/" + Uri.EscapeDataString(voteToken);
            }

            participants.Add(new
            {
                email = isOrganizer || string.Equals(p.Email, viewerEmail, StringComparison.OrdinalIgnoreCase) ? p.Email : null,
                name = p.Name.Length > 0 ? p.Name : (isOrganizer ? p.Email : MaskLabel(p.Email)),
                required = p.Required,
                isInternal = p.IsInternal,
                joinedViaOpenLink = p.JoinedViaOpenLink,
                voted = vote is not null,
                votedAtUtc = vote?.VotedAtUtc,
                comment = isOrganizer || string.Equals(p.Email, viewerEmail, StringComparison.OrdinalIgnoreCase) ? vote?.Comment : null,
                via = vote?.Via,
                choices = vote?.Choices.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()) ?? new Dictionary<string, string>(),
                voteToken,
                voteOpenUrl
            });
        }

        // The viewer's own vote is found only when an address was matched; otherwise myChoices is
        // empty and myComment is an empty string.
        var myVote = viewerEmail is not null && poll.Votes.TryGetValue(viewerEmail, out var mine) ? mine : null;

        return new
        {
            id = poll.Id,
            title = poll.Title,
            description = poll.Description,
            location = poll.Location,
            provider = poll.MeetingProviderKind,
            customMeetingUrl = isOrganizer ? PublicBaseUrlGuard.SafeHttpUrl(poll.CustomMeetingUrl) : null,
            durationMinutes = poll.DurationMinutes,
            timeZone = poll.TimeZone,
            language = poll.Language,
            status = poll.Status.ToString(),
            autoScheduleMode = poll.AutoScheduleMode.ToString(),
            holdTentative = poll.HoldTentative,
            allowOpenLink = poll.AllowOpenLink,
            requireEmailVerification = poll.RequireEmailVerification,
            isOrganizer,
            organizerName = poll.OrganizerName,
            organizerEmail = poll.OrganizerEmail,
            createdAtUtc = poll.CreatedAtUtc,
            updatedAtUtc = poll.UpdatedAtUtc,
            deadlineUtc = poll.DeadlineUtc,
            expiresAtUtc = poll.ExpiresAtUtc,
            finalizedAtUtc = poll.FinalizedAtUtc,
            finalizedBy = poll.FinalizedBy,
            chosenSlotId = poll.ChosenSlotId,
            finalEventUid = isOrganizer ? poll.FinalEventUid : null,
            meetingJoinUrl = PublicBaseUrlGuard.SafeHttpUrl(poll.MeetingJoinUrl),
            organizerOpenLinkToken,
            organizerOpenLinkUrl = organizerOpenLink,
            slots,
            participants,
            viewerEmail,
            myChoices = myVote?.Choices.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()) ?? new Dictionary<string, string>(),
            myComment = myVote?.Comment ?? string.Empty
        };
    }

    private static object BuildSanitizedPublicView(MeetingPollPublicTokenResolution resolved, MeetingPollService polls, string lang)
    {
        var poll = resolved.Poll;
        var policy = polls.EffectivePolicy(poll.TenantId, poll.DomainName);
        // Verification applies only to open links: a participant token never needs it, while an
        // open link needs it when either the poll or the effective policy asks for it.
        var needsVerify = resolved.IsOpenLink && (poll.RequireEmailVerification || policy.RequireEmailVerificationForOpenLinks);
        // A poll is treated as closed when it is no longer Open or is past its deadline or expiry
        // at this moment; this drives both canVote and the "Expired" status.
        var expired = poll.Status != MeetingPollStatus.Open || MeetingPollService.IsPollPastDeadlineOrExpiry(poll, DateTimeOffset.UtcNow);
        // Any language code starting with "de" picks German fallback labels.
        var de = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        MeetingPollVoteRecord? view = null;
        // A prefilled vote is looked up only for participant tokens; open-link visitors have no
        // identity yet, so their view starts empty.
        if (!resolved.IsOpenLink && resolved.ParticipantEmail is not null && poll.Votes.TryGetValue(resolved.ParticipantEmail, out var existing))
            view = existing;
        // The display name comes from the stored vote if it has one, otherwise from the
        // participant record matched by case-insensitive email; open links get null.
        var myName = !resolved.IsOpenLink && resolved.ParticipantEmail is not null
            ? (view?.VoterName is { Length: > 0 } vn ? vn : poll.Participants.FirstOrDefault(p => string.Equals(p.Email, resolved.ParticipantEmail, StringComparison.OrdinalIgnoreCase))?.Name)
            : null;

        var votes = new List<object>();
        // The sequence number advances for every vote, named or not, so fallback labels show
        // position: votes by "Anna", "x@y" and "" in time order come out as "Anna", "Participant
        // #2", "Participant #3".
        var seq = 1;
        foreach (var vote in poll.Votes.Values.OrderBy(v => v.VotedAtUtc))
        {
            // The vote's email is used only to set isSelf and is never placed in the output.
            var safeName = SanitizePublicVoterName(vote.VoterName, de, seq++);
            votes.Add(new
            {
                name = safeName,
                isSelf = !resolved.IsOpenLink && string.Equals(vote.VoterEmail, resolved.ParticipantEmail, StringComparison.OrdinalIgnoreCase),
                choices = vote.Choices.ToDictionary(kv => kv.Key, kv => kv.Value.ToString())
            });
        }

        var slots = poll.Slots.OrderBy(s => s.StartUtc).Select(slot =>
        {
            var (yes, no, maybe) = MeetingPollService.CountVotesForSlot(poll, slot.Id);
            return new
            {
                id = slot.Id,
                startUtc = Iso(slot.StartUtc),
                endUtc = Iso(slot.EndUtc),
                yesCount = yes,
                noCount = no,
                maybeCount = maybe
            };
        }).ToList();

        return new
        {
            id = poll.Id,
            title = poll.Title,
            description = poll.Description,
            location = poll.Location,
            provider = poll.MeetingProviderKind,
            durationMinutes = poll.DurationMinutes,
            organizerDisplayName = SanitizePublicVoterName(poll.OrganizerName, de, 0),
            timeZone = poll.TimeZone,
            language = lang,
            status = expired && poll.Status == MeetingPollStatus.Open ? "Expired" : poll.Status.ToString(),
            canVote = !expired,
            autoScheduleMode = poll.AutoScheduleMode.ToString(),
            deadlineUtc = poll.DeadlineUtc is { } dl ? Iso(dl) : null,
            isOpenLink = resolved.IsOpenLink,
            requiresEmailVerification = needsVerify,
            authenticatedParticipantEmail = resolved.IsOpenLink ? null : resolved.ParticipantEmail,
            authenticatedParticipantName = myName,
            myChoices = view?.Choices.ToDictionary(kv => kv.Key, kv => kv.Value.ToString()) ?? new Dictionary<string, string>(),
            myComment = view?.Comment ?? string.Empty,
            chosenSlotId = poll.ChosenSlotId,
            meetingJoinUrl = poll.Status == MeetingPollStatus.Finalized ? PublicBaseUrlGuard.SafeHttpUrl(poll.MeetingJoinUrl) : null,
            voteCount = poll.Votes.Count,
            slots,
            votes
        };
    }

    /// <summary>Public polls list voters as display names only — never email addresses, tokens, or calendar UIDs.</summary>
    private static string SanitizePublicVoterName(string? rawName, bool de, int fallbackIndex)
    {
        // Any name containing '@' is dropped in favour of the fallback, so an address typed as a
        // name is never shown; kept names are cut to 80 characters.
        var n = (rawName ?? string.Empty).Trim();
        if (n.Length > 0 && !n.Contains('@'))
            return n.Length <= 80 ? n : n[..80];
        // Index 0 or below means the organizer; positive indices number participants.
        if (fallbackIndex <= 0)
            return de ? "Organisator" : "Organizer";
        return de ? $"Teilnehmer #{fallbackIndex}" : $"Participant #{fallbackIndex}";
    }

    private static string MaskLabel(string email)
    {
        // The first two characters before the '@' stay visible: "ab@x" gives "ab***", while "a@x"
        // or a value with no '@' gives "***".
        var at = email.IndexOf('@');
        if (at <= 1) return "***";
        return email[..Math.Min(2, at)] + "***";
    }

    private static string RenderPollPage(string lang, string title, object bootstrapData)
    {
        var de = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        // The lang attribute takes the normalized code, and dir="rtl" is added when UiLanguages
        // marks that language as right-to-left.
        sb.Append($"<!doctype html><html lang=\"{lang}\"{(UiLanguages.Get(lang).RightToLeft ? " dir=\"rtl\"" : string.Empty)}><head>");
        sb.Append("<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append("<meta name=\"robots\" content=\"noindex,nofollow\">");
        sb.Append($"<title>{E(title)} · evribex</title>");
        sb.Append("<link rel=\"stylesheet\" href=\"/mail/tailwind.css\">");
        sb.Append("<script src=\"/shared/public-theme.js?v=3\"></script>");
        sb.Append("<style>");
        // Light colours are the default; dark colours apply when the system prefers dark unless
        // data-theme="light" is set, and are forced by data-theme="dark" or the dark class.
        // RenderErrorPage carries the same palette in its own copy, so a change made in one is not
        // picked up by the other.
        sb.Append(
            ":root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;" +
            "--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;" +
            "--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;" +
            "--shadow:rgba(15,23,42,.07);color-scheme:light}" +
            "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){" +
            "--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;" +
            "--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;" +
            "--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;" +
            "--shadow:rgba(0,0,0,.4);color-scheme:dark}}" +
            ":root[data-theme=\"dark\"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;" +
            "--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;" +
            "--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;" +
            "--shadow:rgba(0,0,0,.4);color-scheme:dark}");
        sb.Append(
            "*{box-sizing:border-box}\r\nbody{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 \"Segoe UI\",system-ui,-apple-system,Helvetica,Arial,sans-serif;min-height:100vh}\r\n" +
            ".nx-poll-shell{max-width:860px;margin:0 auto;padding:24px 16px 56px}\r\n" +
            ".nx-poll-top{display:flex;align-items:center;justify-content:space-between;gap:12px;margin-bottom:18px;flex-wrap:wrap}\r\n" +
            ".nx-poll-logo{display:block;color:var(--text)}\r\n" +
            ".nx-poll-actions{display:flex;align-items:center;gap:8px}\r\n" +
            ".nx-poll-lang{display:inline-flex;align-items:center;gap:6px;font-size:12px}\r\n" +
            ".nx-poll-lang a{color:var(--muted);text-decoration:none;padding:4px 8px;border-radius:6px;border:1px solid var(--line);background:var(--card)}\r\n" +
            ".nx-poll-lang a.on{color:var(--blue);border-color:var(--blue);font-weight:700}\r\n" +
            ".nx-pub-theme-btn{display:inline-flex;align-items:center;gap:6px;padding:6px 10px;border-radius:8px;border:1px solid var(--line);background:var(--card);color:var(--text);font:inherit;font-size:12px;font-weight:600;cursor:pointer}\r\n" +
            ".nx-poll-card{background:var(--card);border:1px solid var(--line);border-radius:14px;padding:20px;box-shadow:0 4px 16px var(--shadow)}\r\n" +
            ".ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;flex-shrink:0;stroke:currentColor;fill:none}\r\n" +
            ".nx-poll-foot{text-align:center;color:var(--muted);font-size:12px;margin-top:24px}");
        sb.Append("</style></head><body><main class=\"nx-poll-shell\">");
        sb.Append("<div class=\"nx-poll-top\">");
        sb.Append("<svg class=\"nx-poll-logo\" viewBox=\"0 0 450 142.9\" width=\"140\" height=\"44\" role=\"img\" aria-label=\"evribex\"><use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>");
        sb.Append("<div class=\"nx-poll-actions\">");
        // Relative "?lang=" links replace the whole query string, keeping the /poll/{token} path,
        // so the handler picks up the new lang value on reload.
        sb.Append($"<span class=\"nx-poll-lang\"><a href=\"?lang=de\" class=\"{(de ? "on" : "")}\">DE</a><a href=\"?lang=en\" class=\"{(de ? "" : "on")}\">EN</a></span>");
        sb.Append($"<button type=\"button\" id=\"nxPublicThemeBtn\" class=\"nx-pub-theme-btn\"><span>{(de ? "Design" : "Theme")}</span></button>");
        sb.Append("</div></div>");
        // The loading text is static markup inside nxPollApp; it stays visible when the page
        // script does not run.
        sb.Append($"<div id=\"nxPollApp\" class=\"nx-poll-card\"><p class=\"text-sm text-slate-500 dark:text-slate-400\">{E(de ? "Terminumfrage wird geladen..." : "Loading meeting poll...")}</p></div>");
        sb.Append($"<p class=\"nx-poll-foot\">evribex · {(de ? "Souveraene Gruppen-Terminfindung" : "Sovereign group scheduling")}</p>");
        sb.Append("</main>");
        // The bootstrap data sits in a non-executing application/json block, which the CSP allows;
        // System.Text.Json's default encoder escapes HTML-sensitive characters such as '<', so a
        // title containing "</script>" cannot end the block early.
        sb.Append("<script type=\"application/json\" id=\"nxPollBootstrap\">");
        sb.Append(JsonSerializer.Serialize(bootstrapData, BootstrapJson));
        sb.Append("</script>");
        // defer runs the page script after parsing, when the bootstrap element and nxPollApp
        // already exist.
        sb.Append($"<script src=\"{PageScript}\" defer></script>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>Public HTML includes anti-abuse headers (CSP, noindex) for poll pages only.</summary>
    private sealed class PublicPollHtmlResult(IResult inner) : IResult
    {
        /// <summary>
        /// Headers are set before the inner result runs because they can no longer change once it
        /// starts writing the body.
        /// </summary>
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.Headers.ContentSecurityPolicy = PublicPageCsp;
            httpContext.Response.Headers.CacheControl = "no-store";
            httpContext.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            httpContext.Response.Headers["Referrer-Policy"] = "no-referrer";
            return inner.ExecuteAsync(httpContext);
        }
    }

    private static string RenderErrorPage(string lang, int statusCode, string heading, string message)
    {
        var de = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        // Unlike the poll page, the error page sets no dir attribute, so right-to-left languages
        // render left-to-right here.
        sb.Append($"<!doctype html><html lang=\"{lang}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append($"<meta name=\"robots\" content=\"noindex,nofollow\"><title>{E(heading)} · evribex</title>");
        sb.Append("<script src=\"/shared/public-theme.js?v=3\"></script>");
        sb.Append("<style>");
        sb.Append(
            ":root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;" +
            "--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;" +
            "--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;" +
            "--shadow:rgba(15,23,42,.07);color-scheme:light}" +
            "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){" +
            "--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;" +
            "--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;" +
            "--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;" +
            "--shadow:rgba(0,0,0,.4);color-scheme:dark}}" +
            ":root[data-theme=\"dark\"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;" +
            "--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;" +
            "--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;" +
            "--shadow:rgba(0,0,0,.4);color-scheme:dark}");
        sb.Append(
            "*{box-sizing:border-box}\r\nbody{margin:0;background:var(--bg);color:var(--text);font:15px/1.5 \"Segoe UI\",system-ui,-apple-system,Helvetica,Arial,sans-serif;min-height:100vh}\r\n" +
            "main{max-width:640px;margin:0 auto;padding:36px 16px}\r\n" +
            ".top{display:flex;align-items:center;justify-content:space-between;margin-bottom:20px}\r\n" +
            ".nx-pub-theme-btn{display:inline-flex;align-items:center;gap:6px;padding:6px 10px;border-radius:8px;border:1px solid var(--line);background:var(--card);color:var(--text);font:inherit;font-size:12px;font-weight:600;cursor:pointer}\r\n" +
            ".card{background:var(--card);border:1px solid var(--line);border-left:4px solid var(--no);border-radius:12px;padding:22px}\r\n" +
            "h1{font-size:20px;margin:0 0 8px}p{margin:0;color:var(--muted)}\r\n" +
            ".foot{text-align:center;color:var(--muted);font-size:12px;margin-top:24px}");
        sb.Append("</style></head><body><main>");
        sb.Append("<div class=\"top\"><svg viewBox=\"0 0 450 142.9\" width=\"140\" height=\"44\" role=\"img\" aria-label=\"evribex\"><use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>");
        sb.Append($"<button type=\"button\" id=\"nxPublicThemeBtn\" class=\"nx-pub-theme-btn\"><span>{(de ? "Design" : "Theme")}</span></button></div>");
        // statusCode appears only in a data attribute; the actual HTTP status is the one passed to
        // PublicHtml by the caller.
        sb.Append($"<div class=\"card\" data-status=\"{statusCode}\"><h1>{E(heading)}</h1><p>{E(message)}</p></div>");
        sb.Append("<p class=\"foot\">evribex</p></main></body></html>");
        return sb.ToString();
    }

    private static IResult ToResult<T>(MeetingPollServiceResult<T> res)
    {
        // On failure the value is ignored; on success it is returned even when null.
        if (!res.Ok) return FailResult(res.StatusCode, res.ErrorCode, res.Message);
        return Results.Ok(res.Value);
    }

    private static IResult FailResult(int statusCode, string? errorCode, string? message)
        => Results.Json(new { error = errorCode ?? "ERROR", message = message ?? "Request failed." }, statusCode: statusCode);

    private static Task<string> BaseUrlAsync(HttpContext http, IMailStore store, CancellationToken ct)
        => PublicBaseUrlGuard.ResolveAsync(http, store, ct);

    private static string ClientIp(HttpContext http)
        => http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    private static string Lang(HttpContext http, string? requested)
        => UiLanguages.Normalize(requested) ?? UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage) ?? "de";

    /// <summary>
    /// The offset is first converted to UTC and fractional seconds are dropped; a time with a
    /// +02:00 offset comes out two hours earlier with a Z suffix.
    /// </summary>
    private static string Iso(DateTimeOffset d) => d.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Used for every piece of dynamic text placed into the rendered HTML.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);

    private static void SetPublicApiHeaders(HttpContext http)
    {
        // The JSON API gets no CSP, but it gets the same no-store, noindex and no-referrer headers
        // as the HTML pages.
        http.Response.Headers.CacheControl = "no-store";
        http.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        http.Response.Headers["Referrer-Policy"] = "no-referrer";
    }

    /// <summary>
    /// Every public HTML response goes through here, so the CSP and anti-indexing headers come with
    /// both the poll page and the error pages.
    /// </summary>
    private static IResult PublicHtml(string html, int status) =>
        new PublicPollHtmlResult(Results.Content(html, "text/html; charset=utf-8", System.Text.Encoding.UTF8, status));
}
