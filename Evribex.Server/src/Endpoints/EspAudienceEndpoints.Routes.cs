/*
 * Serves mailing audiences, subscription topics and broadcast campaigns over HTTP in three tiers:
 * anonymous token pages for double-opt-in confirmation and the preference centre, Bearer-key API
 * v1 routes, and admin-session routes. Every handler hands the real work to
 * EspAudienceAndCampaignService and turns its (result, code, message) tuple into a status code.
 * API routes answer through PublicApiV1Auth.Ok, Error and Page and take the tenant from the key's
 * scope. Admin routes answer with plain Results carrying an ok flag and pick the tenant through
 * ResolveTenant. Private helpers below merge request DTOs into service input, read CSV uploads,
 * shape the JSON projections and render the two localized HTML pages.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Endpoints;

// Public token endpoints + Bearer API v1 + admin session endpoints.
public static class EspAudienceEndpoints
{
    /// <summary>
    /// Extension method meant to be called once while building the app; every statement below
    /// registers a route unconditionally. Each handler gets its services through minimal-API
    /// parameter binding, including the request CancellationToken that is passed down to every
    /// async service call.
    /// </summary>
    public static void MapEspAudienceEndpoints(this IEndpointRouteBuilder app)
    {
        // ------------------------------------------------------------------
        // Public unauthenticated endpoints (DOI confirm + preference center)
        // ------------------------------------------------------------------
        app.MapGet("/api/v1/audiences/confirm/{token}", async (
            string token,
            HttpContext http,
            UserLanguageService languages,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            // no-store keeps browsers and proxies from caching a page whose URL carries the
            // confirmation token and whose content reflects the token's current state.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            // GET only inspects the token and renders a confirm button. The state change happens
            // in the POST handler below, so simply loading the link does not subscribe the
            // address.
            var info = await svc.InspectDoiTokenAsync(token, ct);
            // A locale stored with the token wins when UiLanguages.Normalize accepts it. When
            // Normalize yields null, the language comes from the anonymous request instead.
            var lang = UiLanguages.Normalize(info.Locale) ?? languages.ForAnonymous(http);
            // Valid and invalid tokens share one page builder, which picks the error variant
            // itself; only the status code (200 or 400) differs here.
            return Results.Content(
                BuildDoiHtmlPage(lang, token, info, confirmedJustNow: false),
                "text/html; charset=utf-8",
                null,
                info.Valid ? 200 : 400);
        });

        // Performs the confirmation. Antiforgery is disabled on this route because the button on
        // the rendered page posts a plain form without an antiforgery token, so the token in the
        // URL is the only credential checked.
        app.MapPost("/api/v1/audiences/confirm/{token}", async (
            string token,
            HttpContext http,
            UserLanguageService languages,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            // RemoteIpAddress may be null, for example behind some hosting setups; it is passed to
            // the service as is.
            var info = await svc.ConfirmDoiTokenAsync(token, http.Connection.RemoteIpAddress, ct);
            var lang = UiLanguages.Normalize(info.Locale) ?? languages.ForAnonymous(http);
            // Reads the raw Accept header once so both content checks below run on the same
            // string; a missing header gives an empty string and therefore HTML.
            var accept = http.Request.Headers.Accept.ToString();
            // JSON is chosen only when Accept names application/json, does not name text/html, and
            // the body is not a form. Examples: a browser form post with
            // "text/html,application/xhtml+xml,..." gets HTML; a fetch with Accept
            // "application/json" and no form body gets JSON; "application/json, text/html" still
            // gets HTML.
            var wantsJson = accept.Contains("application/json", StringComparison.OrdinalIgnoreCase)
                            && !accept.Contains("text/html", StringComparison.OrdinalIgnoreCase)
                            && !http.Request.HasFormContentType;

            // An invalid token returns 400 in both formats. The service's ErrorMessage is used
            // when present, otherwise a fixed fallback text.
            if (!info.Valid)
            {
                return wantsJson
                    ? PublicApiV1Auth.Error(400, "INVALID_DOI_TOKEN", info.ErrorMessage ?? "Invalid or expired confirmation token.")
                    : Results.Content(BuildDoiHtmlPage(lang, token, info, confirmedJustNow: false), "text/html; charset=utf-8", null, 400);
            }

            // JSON callers get redirectUrl in the body and are left to follow it themselves; no
            // redirect is issued on this path.
            if (wantsJson)
            {
                return PublicApiV1Auth.Ok(new
                {
                    confirmed = true,
                    status = "subscribed",
                    audienceId = info.AudienceId,
                    email = info.Email,
                    redirectUrl = info.RedirectUrl
                });
            }

            // Optional post-confirm redirect for browser form posts.
            if (!string.IsNullOrWhiteSpace(info.RedirectUrl)
                && Uri.TryCreate(info.RedirectUrl, UriKind.Absolute, out var ru)
                && ru.Scheme == Uri.UriSchemeHttps)
            {
                // Only an absolute https RedirectUrl reaches this point. Empty, relative or http
                // values fall through to the confirmed page. The CSP header is attached to the
                // redirect response only.
                http.Response.Headers["Content-Security-Policy"] = "object-src 'none'; base-uri 'self'; frame-ancestors 'self'";
                // AbsoluteUri is the normalized form parsed by Uri.TryCreate, not the stored
                // string itself.
                return Results.Redirect(ru.AbsoluteUri);
            }

            // confirmedJustNow forces the "confirmed" variant even though info.AlreadyConfirmed
            // may still be false in the result of this call.
            return Results.Content(BuildDoiHtmlPage(lang, token, info, confirmedJustNow: true), "text/html; charset=utf-8");
        }).DisableAntiforgery();

        // Unlike the DOI page, the language here always comes from the request; the token's data
        // is not consulted for a locale.
        app.MapGet("/api/v1/preferences/{token}", async (
            string token,
            HttpContext http,
            UserLanguageService languages,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            // Same no-store policy as the confirmation routes, because the page shows an address
            // and its current subscription state.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            var lang = languages.ForAnonymous(http);
            // Inspection only; nothing is changed by GET. The topic list and current opt-outs in
            // info drive the checkboxes on the page.
            var info = await svc.InspectPreferencesTokenAsync(token, ct);
            return Results.Content(
                BuildPreferencesHtmlPage(lang, token, info, savedBanner: false),
                "text/html; charset=utf-8",
                null,
                info.Valid ? 200 : 400);
        });

        // Saves preferences from either the page's own form post or a JSON client. Antiforgery is
        // off because the rendered form carries no antiforgery token.
        app.MapPost("/api/v1/preferences/{token}", async (
            string token,
            HttpContext http,
            UserLanguageService languages,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            // Set before anything else so that every exit below, including the invalid-token
            // branch, sends the same no-store header.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            var lang = languages.ForAnonymous(http);

            // The token is inspected before the body is read. The invalid case then returns
            // without parsing input, and the valid result supplies the topic list that turns
            // checked boxes into opt-outs.
            var initial = await svc.InspectPreferencesTokenAsync(token, ct);
            // Looser than the confirmation route: text/html in Accept does not matter here. Accept
            // "application/json, text/html" with a JSON body gets a JSON reply, while any form
            // post gets HTML.
            var wantsJson = http.Request.Headers.Accept.ToString()
                .Contains("application/json", StringComparison.OrdinalIgnoreCase)
                            && !http.Request.HasFormContentType;

            // Invalid token: 400 as a JSON error or as the invalid-link page, decided by the same
            // wantsJson flag computed above.
            if (!initial.Valid)
            {
                return wantsJson
                    ? PublicApiV1Auth.Error(400, "INVALID_PREFERENCES_TOKEN", initial.ErrorMessage ?? "Invalid or expired preference link.")
                    : Results.Content(BuildPreferencesHtmlPage(lang, token, initial, savedBanner: false), "text/html; charset=utf-8", null, 400);
            }

            // Both inputs start as "change nothing": no global opt-out and an empty list of topic
            // opt-outs.
            bool unsubscribeAll = false;
            var unsubscribedSlugs = new List<string>();

            // Form path. Only checked checkboxes are sent by a browser, so the form names topics
            // to keep, and the code inverts that into topics to drop.
            if (http.Request.HasFormContentType)
            {
                // The form is read once here; the handler reads nothing else from the request body
                // after this call.
                var form = await http.Request.ReadFormAsync(ct);
                // The page's buttons post action=save or action=unsubscribe_all. A value other
                // than unsubscribe_all (compared case-insensitively) takes the checkbox path.
                var action = form["action"].ToString();
                if (action.Equals("unsubscribe_all", StringComparison.OrdinalIgnoreCase)
                    || form["unsubscribeAll"].ToString() is "1" or "true" or "on")
                {
                    // A global opt-out is also signalled by an unsubscribeAll field of "1", "true"
                    // or "on", the last being a browser's default value for a checked checkbox.
                    unsubscribeAll = true;
                    // Unsubscribing globally unsubscribes from every topic marketing.
                    unsubscribedSlugs = initial.Topics.Select(t => t.Slug).ToList();
                }
                else
                {
                    // Submitted slugs are trimmed and lower-cased, blanks are dropped, and they
                    // land in a case-insensitive set. Example: topics news, offers, events with
                    // subscribedTopics " News " and "events" gives {news, events}, so only offers
                    // is unsubscribed. Submitting no boxes at all unsubscribes from every topic
                    // without setting the global flag.
                    var checkedSlugs = form["subscribedTopics"]
                        .Select(v => (v ?? string.Empty).Trim().ToLowerInvariant())
                        .Where(v => v.Length > 0)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

                    // Iterating the known topics means a slug posted for a topic that does not
                    // exist is ignored rather than stored.
                    foreach (var topic in initial.Topics)
                    {
                        // Topic slugs are looked up in the case-insensitive set, so a stored slug
                        // in any casing matches its lower-cased form value.
                        if (!checkedSlugs.Contains(topic.Slug))
                            unsubscribedSlugs.Add(topic.Slug);
                    }
                }
            }
            else
            {
                // JSON path. The body lists the topics to drop instead of the ones to keep, and
                // the slugs are passed on as sent: they are not trimmed, lower-cased or checked
                // against the known topics. A literal null body means no global opt-out and an
                // empty list.
                var dto = await JsonSerializer.DeserializeAsync<EspPreferencesJsonUpdateDto>(http.Request.Body, PublicApiV1Auth.Json, ct);
                unsubscribeAll = dto?.UnsubscribeAll ?? false;
                unsubscribedSlugs = dto?.UnsubscribedTopics ?? new List<string>();
            }

            // The service gets the token again, not the inspection result. Its return value is the
            // post-save state, and both reply formats below render that state.
            var updated = await svc.SavePreferencesByTokenAsync(
                token,
                unsubscribedSlugs,
                unsubscribeAll,
                http.Connection.RemoteIpAddress,
                ct);

            // JSON reply lists the remaining opt-outs sorted case-insensitively, so the same state
            // always serializes in the same order.
            if (wantsJson)
            {
                return PublicApiV1Auth.Ok(new
                {
                    email = updated.Email,
                    marketingUnsubscribed = updated.MarketingUnsubscribed,
                    unsubscribedTopics = updated.UnsubscribedTopics.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()
                });
            }

            // The HTML reply re-renders the page from the saved state with the confirmation banner
            // turned on.
            return Results.Content(BuildPreferencesHtmlPage(lang, token, updated, savedBanner: true), "text/html; charset=utf-8");
        }).DisableAntiforgery();

        // ------------------------------------------------------------------
        // Authenticated API v1 (Bearer API key)
        // ------------------------------------------------------------------
        // Audiences
        var audiences = app.MapGroup("/api/v1/audiences");
        // Listing audiences needs the audiences.read scope. The tenant's whole list is
        // materialized, and Page then slices it by limit and cursor.
        audiences.MapGet("", async (int? limit, string? cursor, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // AuthorizeAsync returns either a scope or a ready-made error result. Every API
            // handler stops with that error when scope is null, so no service call runs
            // unauthorised.
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.read", false, ct);
            if (scope is null) return err!;
            var all = svc.ListAudiences(scope.TenantId).Select(AudienceJson).ToList();
            return PublicApiV1Auth.Page(all, limit, cursor);
        });

        // Create: passing a null id lets the service create a new audience. A missing
        // DoubleOptInDefault is treated as true, and success replies 201.
        audiences.MapPost("", async (EspAudienceUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            // The tenant always comes from the key's scope; an API request has no way to name
            // another tenant.
            var (aud, code, msg) = await svc.UpsertAudienceAsync(scope.TenantId, null, req.Name, req.Description, req.DefaultLocale, req.DoubleOptInDefault ?? true, ct);
            return aud is null
                ? PublicApiV1Auth.Error(400, code ?? "INVALID_REQUEST", msg ?? "Invalid audience.")
                : PublicApiV1Auth.Ok(AudienceJson(aud), 201);
        });

        // The guid route constraint means a non-GUID segment never matches this route. A
        // well-formed id outside the key's tenant gets the same 404 as one that does not exist.
        audiences.MapGet("/{id:guid}", async (Guid id, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.read", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            return aud is null
                ? PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.")
                : PublicApiV1Auth.Ok(AudienceJson(aud));
        });

        // Update is a merge: a blank Name keeps the existing name, and null Description,
        // DefaultLocale or DoubleOptInDefault keep the stored values. Only null keeps a value, so
        // an empty description string replaces the stored one.
        audiences.MapPut("/{id:guid}", async (Guid id, EspAudienceUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            // The existence check runs before the upsert, so an unknown id is reported as 404
            // rather than passed to the service as a create.
            var existing = svc.GetAudience(scope.TenantId, id);
            if (existing is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");
            var (aud, code, msg) = await svc.UpsertAudienceAsync(
                scope.TenantId, existing.Id,
                string.IsNullOrWhiteSpace(req.Name) ? existing.Name : req.Name,
                req.Description ?? existing.Description,
                req.DefaultLocale ?? existing.DefaultLocale,
                req.DoubleOptInDefault ?? existing.DoubleOptInDefault, ct);
            return aud is null
                ? PublicApiV1Auth.Error(400, code ?? "INVALID_REQUEST", msg ?? "Invalid audience.")
                : PublicApiV1Auth.Ok(AudienceJson(aud));
        });

        // Delete is decided entirely by the service's boolean, and false is reported as not found.
        audiences.MapDelete("/{id:guid}", async (Guid id, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            return await svc.DeleteAudienceAsync(scope.TenantId, id, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");
        });

        // Contacts
        audiences.MapGet("/{id:guid}/contacts", async (
            Guid id,
            string? status,
            string? tag,
            string? attribute,
            string? q,
            int? limit,
            string? cursor,
            HttpContext http,
            EspAudienceAndCampaignService svc,
            CancellationToken ct) =>
        {
            // Contact queries need audiences.read. The audience is resolved inside the key's
            // tenant first, so a foreign audience id yields 404 before any contact is touched.
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.read", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");
            // status, tag, attribute and q are forwarded unchanged; the service applies every
            // filter, and Page slices the full result afterwards.
            var all = await svc.QueryContactsAsync(aud, status, tag, attribute, q, ct);
            return PublicApiV1Auth.Page(all.Select(ContactJson).ToList(), limit, cursor);
        });

        // Adds or updates a contact in one call. Any success answers 201, whether the contact was
        // new or already present.
        audiences.MapPost("/{id:guid}/contacts", async (Guid id, EspContactUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");
            // The tags, attributes and topic opt-outs from the request are handed to the service
            // unchanged; validation failures come back as code and message and become a 400.
            var (c, code, msg) = await svc.UpsertContactAsync(
                aud, req.Email, req.FirstName, req.LastName, req.Locale, req.Status, req.Tags, req.Attributes, req.UnsubscribedTopics, ct);
            return c is null
                ? PublicApiV1Auth.Error(400, code ?? "INVALID_CONTACT", msg ?? "Invalid contact.")
                : PublicApiV1Auth.Ok(ContactJson(c), 201);
        });

        // The contact is addressed by email in the path rather than by id.
        audiences.MapDelete("/{id:guid}/contacts/{email}", async (Guid id, string email, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");
            // The segment is unescaped once more before lookup, so a segment that still holds %40
            // reaches the service with an @ in its place.
            var decoded = Uri.UnescapeDataString(email);
            return await svc.DeleteContactAsync(aud, decoded, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : PublicApiV1Auth.Error(404, "CONTACT_NOT_FOUND", "No such contact in this audience.");
        });

        // CSV import. ReadCsvPayloadAsync accepts a multipart file, a form field, a JSON body or
        // raw text. Antiforgery is off so that API clients can post multipart forms.
        audiences.MapPost("/{id:guid}/import", async (Guid id, string? defaultStatus, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");

            // The returned status is the first non-blank one among the form field, the JSON body
            // and the query string, depending on the request shape.
            var (csv, status) = await ReadCsvPayloadAsync(http, defaultStatus, ct);
            // With no status given anywhere, imported contacts default to "subscribed". The
            // summary reports imported, updated and skipped rows plus the audience's new total.
            var (sum, code, msg) = await svc.ImportContactsCsvAsync(aud, csv, status ?? "subscribed", ct);
            return sum is null
                ? PublicApiV1Auth.Error(400, code ?? "CSV_IMPORT_FAILED", msg ?? "Invalid CSV.")
                : PublicApiV1Auth.Ok(new { imported = sum.Imported, updated = sum.Updated, skipped = sum.Skipped, totalContacts = sum.Total });
        }).DisableAntiforgery();

        // Export writes CSV straight to the response through Results.Stream rather than building
        // it in memory here. The download name uses the audience id in N format (32 hex digits, no
        // hyphens).
        audiences.MapGet("/{id:guid}/export", async (Guid id, string? status, string? tag, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.read", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");

            // The stream callback runs after the handler returns, so aud, the filters and the
            // request token ct are captured by the lambda.
            return Results.Stream(
                stream => svc.ExportAudienceCsvAsync(aud, status!, tag!, stream, ct),
                "text/csv; charset=utf-8",
                $"audience-{aud.Id:N}.csv");
        });

        // Starts double opt-in for one address. The service decides whether a confirmation is
        // pending or the contact is already in a final state, and reports that as statusOut.
        audiences.MapPost("/{id:guid}/subscribe", async (Guid id, EspDoiSubscribeRequestDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var aud = svc.GetAudience(scope.TenantId, id);
            if (aud is null) return PublicApiV1Auth.Error(404, "AUDIENCE_NOT_FOUND", "No such audience.");

            var (ok, statusOut, contactId, code, msg) = await svc.SubscribeWithDoubleOptInAsync(
                aud,
                req.Email,
                req.FirstName,
                req.LastName,
                req.Locale,
                req.Tags,
                req.Attributes,
                req.SourceHint,
                req.FromAddress,
                req.FromName,
                req.RedirectUrl,
                req.TemplateSlug,
                req.Resend,
                ct);

            // Any failure is a 400. DOI_FAILED and a generic message stand in when the service
            // gives no code or message.
            if (!ok)
                return PublicApiV1Auth.Error(400, code ?? "DOI_FAILED", msg ?? "Could not start Double-Opt-In.");

            // The echoed email is trimmed and lower-cased here, independent of what the service
            // stored, so mixed-case input with spaces comes back normalized.
            return PublicApiV1Auth.Ok(new
            {
                email = req.Email.Trim().ToLowerInvariant(),
                status = statusOut,
                pendingConfirmation = statusOut == "pending_doi"
            }, statusOut == "pending_doi" ? 202 : 200);
        });

        // Topics
        var topics = app.MapGroup("/api/v1/topics");
        // Topics use the audience scopes: audiences.read to list, audiences.write to change.
        topics.MapGet("", async (int? limit, string? cursor, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.read", false, ct);
            if (scope is null) return err!;
            return PublicApiV1Auth.Page(svc.ListTopics(scope.TenantId).Select(TopicJson).ToList(), limit, cursor);
        });

        // Create: NameDe is taken if non-blank, else Name, else an empty string; NameEn is NameEn
        // or Name; each description falls back to Description; IsDefault defaults to true.
        // Example: {"name":"News"} gives NameDe "News" and NameEn "News".
        topics.MapPost("", async (EspTopicUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var (topic, code, msg) = await svc.UpsertTopicAsync(scope.TenantId, null, req.Slug, string.IsNullOrWhiteSpace(req.NameDe) ? req.Name ?? string.Empty : req.NameDe, req.NameEn ?? req.Name, req.DescriptionDe ?? req.Description, req.DescriptionEn ?? req.Description, req.IsDefault ?? true, ct);
            if (topic is null)
            {
                // A duplicate slug maps to 409; every other failure maps to 400.
                var status = code == "TOPIC_SLUG_EXISTS" ? 409 : 400;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_TOPIC", msg ?? "Invalid topic.");
            }
            return PublicApiV1Auth.Ok(TopicJson(topic), 201);
        });

        // The segment can be an id or a slug, and FindTopic resolves either within the key's
        // tenant before anything is merged.
        topics.MapPut("/{idOrSlug}", async (string idOrSlug, EspTopicUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            var existing = svc.FindTopic(scope.TenantId, idOrSlug);
            if (existing is null) return PublicApiV1Auth.Error(404, "TOPIC_NOT_FOUND", "No such subscription topic.");
            // Merge rules: a blank Slug keeps the old slug; NameDe takes NameDe, then Name, then
            // the stored name; DescriptionDe falls back to Description, but DescriptionEn does
            // not, unlike on create. Null values keep stored ones.
            var (topic, code, msg) = await svc.UpsertTopicAsync(
                scope.TenantId, existing.Id,
                string.IsNullOrWhiteSpace(req.Slug) ? existing.Slug : req.Slug,
                !string.IsNullOrWhiteSpace(req.NameDe) ? req.NameDe! : (!string.IsNullOrWhiteSpace(req.Name) ? req.Name! : existing.NameDe),
                req.NameEn ?? existing.NameEn,
                req.DescriptionDe ?? req.Description ?? existing.DescriptionDe,
                req.DescriptionEn ?? existing.DescriptionEn,
                req.IsDefault ?? existing.IsDefault, ct);
            // Every failure here maps to 400, including codes that the create route turns into
            // 409.
            return topic is null
                ? PublicApiV1Auth.Error(400, code ?? "INVALID_TOPIC", msg ?? "Invalid topic.")
                : PublicApiV1Auth.Ok(TopicJson(topic));
        });

        // Delete accepts an id or slug string, and the service resolves it; a false result is
        // reported as 404.
        topics.MapDelete("/{idOrSlug}", async (string idOrSlug, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "audiences.write", false, ct);
            if (scope is null) return err!;
            return await svc.DeleteTopicAsync(scope.TenantId, idOrSlug, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : PublicApiV1Auth.Error(404, "TOPIC_NOT_FOUND", "No such subscription topic.");
        });

        // Campaigns
        var campaigns = app.MapGroup("/api/v1/campaigns");
        // All campaign routes, reads included, require the campaigns.manage scope.
        campaigns.MapGet("", async (int? limit, string? cursor, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            // Campaigns in the list carry no delivery summary; only the single-campaign GET
            // computes one.
            return PublicApiV1Auth.Page(svc.ListCampaigns(scope.TenantId).Select(c => CampaignJson(c)).ToList(), limit, cursor);
        });

        // Create: ToCampaignInput with no existing campaign takes every field from the request.
        campaigns.MapPost("", async (EspCampaignUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            var (c, code, msg) = await svc.UpsertCampaignAsync(scope.TenantId, ToCampaignInput(req, null), ct);
            if (c is null)
            {
                // CAMPAIGN_ID_CONFLICT and CAMPAIGN_LOCKED map to 409; any other failure maps to
                // 400.
                var status = code is "CAMPAIGN_ID_CONFLICT" or "CAMPAIGN_LOCKED" ? 409 : 400;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_CAMPAIGN", msg ?? "Invalid campaign.");
            }
            return PublicApiV1Auth.Ok(CampaignJson(c), 201);
        });

        // Single-campaign read adds a delivery summary from DeliveryInsightService when the
        // campaign has been batched.
        campaigns.MapGet("/{id:guid}", async (
            Guid id,
            HttpContext http,
            EspAudienceAndCampaignService svc,
            DeliveryInsightService insight,
            CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            var cmp = svc.GetCampaign(scope.TenantId, id);
            if (cmp is null) return PublicApiV1Auth.Error(404, "CAMPAIGN_NOT_FOUND", "No such campaign.");
            // The summary is null when the campaign has no BatchId or its batch shows no messages,
            // so the field serializes as null.
            var delivery = await BuildCampaignDeliverySummaryAsync(insight, cmp, ct);
            return PublicApiV1Auth.Ok(CampaignJson(cmp, delivery));
        });

        // Update merges the request over the stored campaign via ToCampaignInput, so fields left
        // out of the body keep their values.
        campaigns.MapPut("/{id:guid}", async (Guid id, EspCampaignUpsertDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            var existing = svc.GetCampaign(scope.TenantId, id);
            if (existing is null) return PublicApiV1Auth.Error(404, "CAMPAIGN_NOT_FOUND", "No such campaign.");
            // Only CAMPAIGN_LOCKED maps to 409 on update; the service reports it and any other
            // rejection as codes.
            var (c, code, msg) = await svc.UpsertCampaignAsync(scope.TenantId, ToCampaignInput(req, existing), ct);
            if (c is null)
            {
                var status = code == "CAMPAIGN_LOCKED" ? 409 : 400;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_CAMPAIGN", msg ?? "Invalid campaign.");
            }
            return PublicApiV1Auth.Ok(CampaignJson(c));
        });

        // Delete is keyed by tenant and id; the service's false becomes 404.
        campaigns.MapDelete("/{id:guid}", async (Guid id, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            return await svc.DeleteCampaignAsync(scope.TenantId, id, ct)
                ? PublicApiV1Auth.Ok(new { deleted = true })
                : PublicApiV1Auth.Error(404, "CAMPAIGN_NOT_FOUND", "No such campaign.");
        });

        // Starts or schedules a send. The body may be absent, so req is read with ?.; without a
        // body SendNow is false and ScheduledAtUtc is null, and the service decides what that
        // means.
        campaigns.MapPost("/{id:guid}/send", async (Guid id, EspCampaignSendRequestDto req, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            var (c, code, msg) = await svc.StartOrScheduleCampaignAsync(scope.TenantId, id, req?.SendNow ?? false, req?.ScheduledAtUtc, ct);
            if (c is null)
            {
                // CAMPAIGN_NOT_FOUND maps to 404, CAMPAIGN_ALREADY_SENT to 409, and any other
                // failure to 400. Success answers 202 because the send is accepted, not finished.
                var status = code == "CAMPAIGN_NOT_FOUND" ? 404 : code == "CAMPAIGN_ALREADY_SENT" ? 409 : 400;
                return PublicApiV1Auth.Error(status, code ?? "CAMPAIGN_SEND_FAILED", msg ?? "Could not start campaign.");
            }
            return PublicApiV1Auth.Ok(CampaignJson(c), 202);
        });

        // Cancels a campaign and removes its scheduled jobs; removed is reported back as
        // scheduledJobsCancelled.
        campaigns.MapPost("/{id:guid}/cancel", async (Guid id, HttpContext http, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (scope, err) = await PublicApiV1Auth.AuthorizeAsync(http, "campaigns.manage", false, ct);
            if (scope is null) return err!;
            // The actor is recorded as "apikey:" plus the key id in N format. The client IP goes
            // in as a string, or null when unknown.
            var (c, removed, code, msg) = await svc.CancelCampaignAsync(scope.TenantId, id, $"apikey:{scope.Key.Id:N}", http.Connection.RemoteIpAddress?.ToString(), ct);
            // Every cancel failure maps to 404, whatever code the service gave.
            return c is null
                ? PublicApiV1Auth.Error(404, code ?? "CAMPAIGN_NOT_FOUND", msg ?? "No such campaign.")
                : PublicApiV1Auth.Ok(new { campaign = CampaignJson(c), scheduledJobsCancelled = removed });
        });

        // ------------------------------------------------------------------
        // Admin dashboard (cookie session, gated on AdminRole.ServerAdmin).
        // ------------------------------------------------------------------
        var g = app.MapGroup("/api/admin/esp");

        // Admin routes need a cookie session with AdminRole.ServerAdmin. ResolveTenant honours a
        // non-empty requested tenant id only when AdminRoles.IsServerAdmin(principal) holds;
        // otherwise, and for a null or Guid.Empty request, the admin's own TenantId is used.
        g.MapGet("/audiences", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // RequireAdminAsync yields either a principal or a deny result. Checking both keeps
            // later code from running on a null principal; deny! is returned as is.
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            // One call returns both audiences and topics for the chosen tenant, plus the resolved
            // tenantId so the caller sees which tenant was used.
            return Results.Ok(new
            {
                ok = true,
                tenantId = tid,
                audiences = svc.ListAudiences(tid).Select(AudienceJson).ToList(),
                topics = svc.ListTopics(tid).Select(t => TopicJson(t)).ToList()
            });
        });

        // Admin upsert passes req.Id straight through, so it creates when the id is absent and
        // targets that id when given. No merge happens: null fields reach the service as null,
        // unlike the API PUT.
        g.MapPost("/audiences", async (EspAudienceUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, req.TenantId);
            // The tenant comes from the request body's TenantId, not the query string.
            var (aud, code, msg) = await svc.UpsertAudienceAsync(tid, req.Id, req.Name, req.Description, req.DefaultLocale, req.DoubleOptInDefault ?? true, ct);
            // AUDIENCE_ID_CONFLICT maps to 409 Conflict; other failures map to 400 with
            // INVALID_AUDIENCE as the fallback code.
            return aud is null
                ? (code == "AUDIENCE_ID_CONFLICT" ? Results.Conflict(new { ok = false, code, error = msg }) : Results.BadRequest(new { ok = false, code = code ?? "INVALID_AUDIENCE", error = msg }))
                : Results.Ok(new { ok = true, audience = AudienceJson(aud) });
        });

        // tenantId here comes from the query string; ResolveTenant still limits which tenant can
        // be targeted.
        g.MapDelete("/audiences/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            return await svc.DeleteAudienceAsync(tid, id, ct)
                ? Results.Ok(new { ok = true })
                : Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
        });

        // Admin contact list has no cursor. It returns the full match count plus the first cap
        // rows. cap defaults to 250 and is clamped to 1..2000: limit=0 gives 1, limit=5000 gives
        // 2000.
        g.MapGet("/audiences/{id:guid}/contacts", async (Guid id, Guid? tenantId, string? status, string? tag, string? attribute, string? q, int? limit, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            var all = await svc.QueryContactsAsync(aud, status, tag, attribute, q, ct);
            var cap = Math.Clamp(limit ?? 250, 1, 2000);
            return Results.Ok(new { ok = true, total = all.Count, contacts = all.Take(cap).Select(ContactJson).ToList() });
        });

        // Same service call as the API route, but success answers 200 with ok and contact rather
        // than 201.
        g.MapPost("/audiences/{id:guid}/contacts", async (Guid id, Guid? tenantId, EspContactUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            var (c, code, msg) = await svc.UpsertContactAsync(aud, req.Email, req.FirstName, req.LastName, req.Locale, req.Status, req.Tags, req.Attributes, req.UnsubscribedTopics, ct);
            return c is null
                ? Results.BadRequest(new { ok = false, code = code ?? "INVALID_CONTACT", error = msg })
                : Results.Ok(new { ok = true, contact = ContactJson(c) });
        });

        // The email segment is unescaped before lookup, as in the API delete route.
        g.MapDelete("/audiences/{id:guid}/contacts/{email}", async (Guid id, string email, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            return await svc.DeleteContactAsync(aud, Uri.UnescapeDataString(email), ct)
                ? Results.Ok(new { ok = true })
                : Results.NotFound(new { ok = false, code = "CONTACT_NOT_FOUND", error = "Contact not found." });
        });

        // Same import pipeline as the API route; only the tenant choice and the response shape
        // differ.
        g.MapPost("/audiences/{id:guid}/import", async (Guid id, Guid? tenantId, string? defaultStatus, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            var (csv, status) = await ReadCsvPayloadAsync(http, defaultStatus, ct);
            var (sum, code, msg) = await svc.ImportContactsCsvAsync(aud, csv, status ?? "subscribed", ct);
            return sum is null
                ? Results.BadRequest(new { ok = false, code = code ?? "CSV_IMPORT_FAILED", error = msg })
                : Results.Ok(new { ok = true, imported = sum.Imported, updated = sum.Updated, skipped = sum.Skipped, totalContacts = sum.Total });
        }).DisableAntiforgery();

        // Streams the same CSV export as the API route, for the admin-resolved tenant.
        g.MapGet("/audiences/{id:guid}/export", async (Guid id, Guid? tenantId, string? status, string? tag, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            return Results.Stream(
                stream => svc.ExportAudienceCsvAsync(aud, status!, tag!, stream, ct),
                "text/csv; charset=utf-8",
                $"audience-{aud.Id:N}.csv");
        });

        // Admin-started double opt-in. SourceHint defaults to "admin" when the request leaves it
        // out, and success always answers 200 including contactId.
        g.MapPost("/audiences/{id:guid}/subscribe", async (Guid id, Guid? tenantId, EspDoiSubscribeRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var aud = svc.GetAudience(tid, id);
            if (aud is null) return Results.NotFound(new { ok = false, code = "AUDIENCE_NOT_FOUND", error = "Audience not found." });
            var (ok, status, contactId, code, msg) = await svc.SubscribeWithDoubleOptInAsync(
                aud, req.Email, req.FirstName, req.LastName, req.Locale, req.Tags, req.Attributes,
                req.SourceHint ?? "admin", req.FromAddress, req.FromName, req.RedirectUrl, req.TemplateSlug, req.Resend, ct);
            return !ok
                ? Results.BadRequest(new { ok = false, code = code ?? "DOI_FAILED", error = msg })
                : Results.Ok(new { ok = true, status, pendingConfirmation = status == "pending_doi", contactId });
        });

        // Topics
        g.MapGet("/topics", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // Lists the resolved tenant's topics without paging.
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            return Results.Ok(new { ok = true, tenantId = tid, topics = svc.ListTopics(tid).Select(TopicJson).ToList() });
        });

        // Topic upsert with an optional explicit id. Names and descriptions fall back the same way
        // as the API create route, so omitted names do not keep stored values here.
        g.MapPost("/topics", async (EspTopicUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, req.TenantId);
            var (topic, code, msg) = await svc.UpsertTopicAsync(tid, req.Id, req.Slug, string.IsNullOrWhiteSpace(req.NameDe) ? req.Name ?? string.Empty : req.NameDe, req.NameEn ?? req.Name, req.DescriptionDe ?? req.Description, req.DescriptionEn ?? req.Description, req.IsDefault ?? true, ct);
            // TOPIC_SLUG_EXISTS and TOPIC_ID_CONFLICT map to 409; everything else maps to 400.
            return topic is null
                ? (code == "TOPIC_SLUG_EXISTS" || code == "TOPIC_ID_CONFLICT"
                    ? Results.Conflict(new { ok = false, code, error = msg })
                    : Results.BadRequest(new { ok = false, code = code ?? "INVALID_TOPIC", error = msg }))
                : Results.Ok(new { ok = true, topic = TopicJson(topic) });
        });

        // Admins delete by GUID only. The id is formatted "D" (hyphenated) because
        // DeleteTopicAsync takes an id-or-slug string.
        g.MapDelete("/topics/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            return await svc.DeleteTopicAsync(tid, id.ToString("D"), ct)
                ? Results.Ok(new { ok = true })
                : Results.NotFound(new { ok = false, code = "TOPIC_NOT_FOUND", error = "Topic not found." });
        });

        // Campaigns
        g.MapGet("/campaigns", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            // Lists the tenant's campaigns without delivery summaries and without paging.
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            return Results.Ok(new { ok = true, tenantId = tid, campaigns = svc.ListCampaigns(tid).Select(c => CampaignJson(c)).ToList() });
        });

        // Admin upsert of a campaign in a tenant taken from the request body.
        g.MapPost("/campaigns", async (EspCampaignUpsertDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, req.TenantId);
            // The stored campaign is loaded only for a non-empty Id. An Id with no stored campaign
            // leaves existing null, so ToCampaignInput uses request values and the service decides
            // between create and conflict.
            var existing = req.Id is { } cid && cid != Guid.Empty ? svc.GetCampaign(tid, cid) : null;
            var (c, code, msg) = await svc.UpsertCampaignAsync(tid, ToCampaignInput(req, existing), ct);
            // CAMPAIGN_LOCKED and CAMPAIGN_ID_CONFLICT map to 409; other failures map to 400.
            return c is null
                ? (code == "CAMPAIGN_LOCKED" || code == "CAMPAIGN_ID_CONFLICT"
                    ? Results.Conflict(new { ok = false, code, error = msg })
                    : Results.BadRequest(new { ok = false, code = code ?? "INVALID_CAMPAIGN", error = msg }))
                : Results.Ok(new { ok = true, campaign = CampaignJson(c) });
        });

        // Same delivery-summary lookup as the API read, scoped to the admin-resolved tenant.
        g.MapGet("/campaigns/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, DeliveryInsightService insight, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            var cmp = svc.GetCampaign(tid, id);
            if (cmp is null) return Results.NotFound(new { ok = false, code = "CAMPAIGN_NOT_FOUND", error = "Campaign not found." });
            var delivery = await BuildCampaignDeliverySummaryAsync(insight, cmp, ct);
            return Results.Ok(new { ok = true, campaign = CampaignJson(cmp, delivery) });
        });

        // Delete within the resolved tenant; false becomes 404.
        g.MapDelete("/campaigns/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            return await svc.DeleteCampaignAsync(tid, id, ct)
                ? Results.Ok(new { ok = true })
                : Results.NotFound(new { ok = false, code = "CAMPAIGN_NOT_FOUND", error = "Campaign not found." });
        });

        // The tenant comes from the optional body (req?.TenantId), not the query string. A missing
        // body resolves to the admin's own tenant.
        g.MapPost("/campaigns/{id:guid}/send", async (Guid id, EspCampaignSendRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, req?.TenantId);
            // Every failure maps to 400 here, unlike the API send route, which separates 404 and
            // 409.
            var (c, code, msg) = await svc.StartOrScheduleCampaignAsync(tid, id, req?.SendNow ?? false, req?.ScheduledAtUtc, ct);
            return c is null
                ? Results.BadRequest(new { ok = false, code = code ?? "CAMPAIGN_SEND_FAILED", error = msg })
                : Results.Ok(new { ok = true, campaign = CampaignJson(c) });
        });

        // Cancel records the admin principal's Name as the actor, where the API route records the
        // key.
        g.MapPost("/campaigns/{id:guid}/cancel", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EspAudienceAndCampaignService svc, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null || principal is null) return deny!;
            var tid = ResolveTenant(principal, tenantId);
            // removed comes back as scheduledJobsCancelled in the reply; any failure is reported
            // as 404.
            var (c, removed, code, msg) = await svc.CancelCampaignAsync(tid, id, principal.Name, http.Connection.RemoteIpAddress?.ToString(), ct);
            return c is null
                ? Results.NotFound(new { ok = false, code = code ?? "CAMPAIGN_NOT_FOUND", error = msg })
                : Results.Ok(new { ok = true, campaign = CampaignJson(c), scheduledJobsCancelled = removed });
        });
    }

    // ---------------------------------------------------------------------
    // Shared helpers
    // ---------------------------------------------------------------------
    private static Guid ResolveTenant(Principal principal, Guid? requested) =>
        AdminRoles.IsServerAdmin(principal) && requested is { } rid && rid != Guid.Empty
            ? rid
            : principal.TenantId;

    /// <summary>
    /// Finds the CSV in this order: first uploaded form file, then a form field "csv", then a JSON
    /// body with Csv and DefaultStatus, then the raw body as text such as text/csv. Each source can
    /// also supply its own status, which overrides the query value.
    /// </summary>
    private static async Task<(string? csv, string? status)> ReadCsvPayloadAsync(HttpContext http, string? queryDefaultStatus, CancellationToken ct)
    {
        // The form path is tried first, so a multipart upload never reaches the JSON or raw-text
        // readers below when a file or csv field is present.
        if (http.Request.HasFormContentType)
        {
            var form = await http.Request.ReadFormAsync(ct);
            // A form defaultStatus wins only when non-blank; an empty field falls back to the
            // query value.
            var formStatus = form.TryGetValue("defaultStatus", out var ds) && !string.IsNullOrWhiteSpace(ds)
                ? ds.ToString() : queryDefaultStatus;
            // Only the first file is read, and any further files are ignored. Text is decoded as
            // UTF-8, and StreamReader's default byte-order-mark detection also applies.
            if (form.Files.Count > 0)
            {
                // Both the file stream and its reader are disposed when the method returns the CSV
                // text.
                await using var fs = form.Files[0].OpenReadStream();
                using var sr = new StreamReader(fs, Encoding.UTF8);
                return (await sr.ReadToEndAsync(ct), formStatus);
            }
            // A form without a file can carry the CSV inline in a field named csv.
            if (form.TryGetValue("csv", out var csv))
                return (csv.ToString(), formStatus);
        }

        // Reached for non-form requests, and also for form posts that carried neither a file nor a
        // csv field.
        var contentType = http.Request.ContentType ?? string.Empty;
        if (contentType.Contains("application/json", StringComparison.OrdinalIgnoreCase))
        {
            // A JSON null body yields an empty CSV string; DefaultStatus falls back to the query
            // value.
            var body = await JsonSerializer.DeserializeAsync<EspCsvImportJsonDto>(http.Request.Body, PublicApiV1Auth.Json, ct);
            return (body?.Csv ?? string.Empty, body?.DefaultStatus ?? queryDefaultStatus);
        }

        // Any other content type is read whole as UTF-8 text, with the status taken from the query
        // only.
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        return (await reader.ReadToEndAsync(ct), queryDefaultStatus);
    }

    /// <summary>
    /// Merges a request over an optional stored campaign. The stored Id wins over req.Id. A blank
    /// Name or FromAddress and a Guid.Empty AudienceId keep stored values, and every other field
    /// keeps its stored value only when null. HtmlBody and TextBody also accept Html and Text
    /// aliases. Example: a PUT carrying only Subject changes just the subject. Without a stored
    /// campaign every value comes from the request.
    /// </summary>
    private static UpsertCampaignInput ToCampaignInput(EspCampaignUpsertDto req, EspBroadcastCampaign? existing) => new(
        existing?.Id ?? req.Id,
        string.IsNullOrWhiteSpace(req.Name) && existing != null ? existing.Name : req.Name,
        req.AudienceId == Guid.Empty && existing != null ? existing.AudienceId : req.AudienceId,
        req.RequiredTags ?? existing?.RequiredTags,
        req.ExcludedTags ?? existing?.ExcludedTags,
        req.AttributeFilters ?? existing?.AttributeFilters,
        req.TopicSlug ?? existing?.TopicSlug,
        string.IsNullOrWhiteSpace(req.FromAddress) && existing != null ? existing.FromAddress : req.FromAddress,
        req.FromName ?? existing?.FromName,
        req.ReplyTo ?? existing?.ReplyTo,
        req.Subject ?? existing?.Subject,
        req.TemplateId ?? existing?.TemplateId,
        req.TemplateSlug ?? existing?.TemplateSlug,
        req.HtmlBody ?? req.Html ?? existing?.HtmlBody,
        req.TextBody ?? req.Text ?? existing?.TextBody,
        req.StreamSlug ?? existing?.StreamSlug,
        req.TrackOpens ?? existing?.TrackOpens,
        req.TrackClicks ?? existing?.TrackClicks,
        req.ScheduledAtUtc ?? existing?.ScheduledAtUtc);

    /// <summary>
    /// Looks up delivery counts for the campaign's batch, limited to the campaign's own tenant
    /// through DeliveryAccessFilter.
    /// </summary>
    private static async Task<object?> BuildCampaignDeliverySummaryAsync(
        DeliveryInsightService insight,
        EspBroadcastCampaign cmp,
        CancellationToken ct)
    {
        // A campaign without a BatchId has nothing to summarize, so the store is not queried.
        if (string.IsNullOrWhiteSpace(cmp.BatchId))
            return null;
        var (total, lastAt, batches) = await insight.Store.SummarizeBatchAsync(
            cmp.BatchId,
            new DeliveryAccessFilter(cmp.TenantId),
            ct);
        // A zero total also gives null, so an empty batch serializes as no summary instead of an
        // all-zero one.
        return total == 0 ? null : DeliveryInsightService.BatchSummary(cmp.BatchId, total, lastAt, batches);
    }

    // ---------------------------------------------------------------------
    // DTO shapes
    // ---------------------------------------------------------------------
    private static object AudienceJson(EspAudience a) => new
    {
        a.Id, a.TenantId, a.Name, a.Description, a.DefaultLocale, a.DoubleOptInDefault,
        a.TotalContacts, a.SubscribedContacts,
        createdAtUtc = a.CreatedAtUtc, updatedAtUtc = a.UpdatedAtUtc
    };

    /// <summary>
    /// Contact projection. consentProof is null when the contact has no proof; otherwise its fields
    /// are copied into a nested object under lower-camel names.
    /// </summary>
    private static object ContactJson(AudienceContact c) => new
    {
        c.Id, c.Email, c.FirstName, c.LastName, c.Locale, c.Status,
        c.Tags, c.Attributes, c.UnsubscribedTopics,
        consentProof = c.ConsentProof == null ? null : new
        {
            confirmedAtUtc = c.ConsentProof.ConfirmedAtUtc,
            tokenHashHex = c.ConsentProof.TokenHashHex,
            sourceHint = c.ConsentProof.SourceHint,
            templateInfo = c.ConsentProof.TemplateInfo,
            ipHashHex = c.ConsentProof.IpHashHex,
            doubleOptIn = c.ConsentProof.DoubleOptIn
        },
        c.CreatedAtUtc, c.UpdatedAtUtc, c.UnsubscribedAtUtc
    };

    /// <summary>
    /// Topic projection carrying both German and English names and descriptions.
    /// </summary>
    private static object TopicJson(EspSubscriptionTopic t) => new
    {
        t.Id, t.TenantId, t.Slug, t.NameDe, t.NameEn, t.DescriptionDe, t.DescriptionEn,
        t.IsDefault, t.CreatedAtUtc, t.UpdatedAtUtc
    };

    /// <summary>
    /// Campaign projection. deliverySummary is null unless the caller passes one, which only the
    /// single-campaign reads do.
    /// </summary>
    private static object CampaignJson(EspBroadcastCampaign c, object? deliverySummary = null) => new
    {
        c.Id, c.TenantId, c.Name, c.AudienceId, c.RequiredTags, c.ExcludedTags, c.AttributeFilters,
        c.TopicSlug, c.FromAddress, c.FromName, c.ReplyTo, c.Subject,
        c.TemplateId, c.TemplateSlug, c.HtmlBody, c.TextBody, c.StreamSlug, c.TrackOpens, c.TrackClicks,
        c.ScheduledAtUtc, c.BatchId, c.Status,
        c.TotalRecipients, c.SentCount, c.SkippedCount, c.FailedCount, c.LastError,
        c.CreatedAtUtc, c.UpdatedAtUtc, c.SentAtUtc,
        deliverySummary
    };

    // ---------------------------------------------------------------------
    // HTML pages (public Double-Opt-In landing + preference centre)
    // ---------------------------------------------------------------------
    private static string BuildDoiHtmlPage(string lang, string token, DoiInspectionResult info, bool confirmedJustNow)
    {
        // Any language starting with "de" (de, de-AT, de-CH) renders German, and every other value
        // renders English.
        var isDe = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        var title = isDe ? "Anmeldung bestätigen" : "Confirm subscription";
        // body is assigned by exactly one of the three branches: invalid token, confirmed, or
        // pending with a confirm button.
        string body;
        if (!info.Valid)
        {
            var h = isDe ? "Ungültiger Link" : "Invalid link";
            var p = isDe
                ? "Bestätigungslink nicht gültig"
                : "Confirmation link is invalid";
            // The German text is always the fixed message; the English text shows the service's
            // ErrorMessage when present.
            var m = isDe
                ? "Dieser Bestätigungslink ist abgelaufen oder ungültig. Bitte fordern Sie die Anmeldung erneut an."
                : info.ErrorMessage ?? "This confirmation link has expired or is invalid. Please subscribe again.";
            // Every dynamic value goes through HtmlEncodeDoi before being placed into the markup.
            body = $@"<div class=""badge err""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#x-circle></use></svg> {HtmlEncodeDoi(h)}</div>
<h1>{HtmlEncodeDoi(p)}</h1>
<p>{HtmlEncodeDoi(m)}</p>";
        }
        else if (confirmedJustNow || info.AlreadyConfirmed)
        {
            // Used both right after a successful POST and when the token was already confirmed
            // earlier.
            var h = isDe ? "Bestätigt" : "Confirmed";
            var p = isDe ? "Ihre Anmeldung ist bestätigt" : "Your subscription is confirmed";
            // line1 contains <strong> markup, so its dynamic parts are encoded one by one and the
            // line itself is inserted without further encoding.
            var line1 = isDe
                ? $"Die E-Mail-Adresse <strong>{HtmlEncodeDoi(info.Email)}</strong> wurde erfolgreich für <strong>{HtmlEncodeDoi(info.AudienceName)}</strong> freigeschaltet."
                : $"The address <strong>{HtmlEncodeDoi(info.Email)}</strong> is now subscribed to <strong>{HtmlEncodeDoi(info.AudienceName)}</strong>.";
            body = $@"<div class=""badge ok""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#check></use></svg> {HtmlEncodeDoi(h)}</div>
<h1>{HtmlEncodeDoi(p)}</h1>
<p>{line1}</p>";
        }
        else
        {
            var kicker = isDe ? "Double-Opt-In · Bestätigung" : "Double-Opt-In · Confirmation";
            // The audience name is joined first and the heading is encoded as a whole when placed
            // in h1.
            var h = isDe ? "Anmeldung für " + info.AudienceName : "Subscribe to " + info.AudienceName;
            var line1 = isDe
                ? "Empfängeradresse"
                : "Recipient address";
            var line2 = isDe
                ? "Mit Klick auf die Schaltfläche bestätigen Sie den Erhalt zukünftiger Mitteilungen. Sie können sich jederzeit mit einem Klick wieder abmelden."
                : "Click the button below to confirm your subscription. You can unsubscribe at any time with a single click.";
            var button = isDe ? "Anmeldung verbindlich bestätigen" : "Confirm subscription now";
            // The form posts back to the POST confirmation route. The token is percent-escaped for
            // the URL and then HTML-encoded for the attribute; a browser's form post sends Accept
            // with text/html and a form body, so it gets HTML or the redirect.
            body = $@"<div class=""badge info""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#shield-check></use></svg> {HtmlEncodeDoi(kicker)}</div>
<h1>{HtmlEncodeDoi(h)}</h1>
<p>{HtmlEncodeDoi(line1)}: <strong>{HtmlEncodeDoi(info.Email)}</strong></p>
<p class=""sub"">{HtmlEncodeDoi(line2)}</p>
<form method=""post"" action=""/api/v1/audiences/confirm/{HtmlEncodeDoi(Uri.EscapeDataString(token))}"">
  <button class=""primary"" type=""submit"">{HtmlEncodeDoi(button)}</button>
</form>";
        }

        // Assembles the document: body is inserted as is because its parts are already encoded,
        // while the title encodes the sender domain. The colour variables follow
        // prefers-color-scheme unless the root has data-theme="light", and are forced dark by
        // data-theme="dark" or html.dark.
        return @"<!DOCTYPE html>
<html " + UiLanguages.HtmlAttributes(lang) + @">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <meta name=""robots"" content=""noindex, nofollow"" />
  <title>" + HtmlEncodeDoi(title) + " · " + HtmlEncodeDoi(info.SenderDomain) + @"</title>" + "<script src=\"/shared/public-theme.js?v=3\"></script>" + @"
  <style>
    " + ":root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;--shadow:rgba(15,23,42,.07);color-scheme:light}@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}}:root[data-theme=\"dark\"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}" + @"
    .ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;stroke:currentColor;fill:none}
    * { box-sizing:border-box; }
    body { margin:0; font-family:-apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif; background:var(--bg); color:var(--text); display:flex; min-height:100vh; align-items:center; justify-content:center; padding:20px; }
    .card { max-width:480px; width:100%; background:var(--card); border:1px solid var(--line); border-radius:16px; padding:28px; box-shadow:0 10px 25px var(--shadow); text-align:center; word-break:break-word; }
    h1 { font-size:20px; margin:12px 0 10px; }
    p { font-size:14px; line-height:1.55; margin:8px 0; }
    p.sub { font-size:12.5px; color:var(--muted); }
    .badge { display:inline-block; font-size:11.5px; font-weight:600; padding:4px 10px; border-radius:999px; }
    .badge.ok { background:var(--ok-soft); color:var(--ok); border:1px solid var(--ok-line); }
    .badge.err { background:var(--no-soft); color:var(--no); border:1px solid var(--no-line); }
    .badge.info { background:var(--blue-soft); color:var(--blue); border:1px solid var(--line); }
    form { margin-top:18px; }
    button.primary { width:100%; background:var(--blue); color:var(--on-blue); border:none; border-radius:10px; padding:11px 16px; font-size:14px; font-weight:600; cursor:pointer; }
    button.primary:hover { opacity:.92; }
    .foot { margin-top:18px; font-size:11.5px; color:var(--muted); }
  </style>
</head>
<body>
  <div class=""card"">
    " + body + @"
    <div class=""foot"">evribex</div>
  </div>
</body>
</html>";
    }

    /// <summary>
    /// Renders the preference centre in the same shell as the DOI page: an invalid-link variant, or
    /// a form with one checkbox per topic plus save and unsubscribe-all buttons.
    /// </summary>
    private static string BuildPreferencesHtmlPage(string lang, string token, PreferencesInspectionResult info, bool savedBanner)
    {
        // Same rule as the DOI page: only language values starting with "de" render German.
        var isDe = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        var title = isDe ? "E-Mail-Einstellungen" : "Email preferences";
        string body;

        if (!info.Valid)
        {
            var h = isDe ? "Ungültiger Link" : "Invalid link";
            var p = isDe ? "Einstellungslink nicht gültig" : "Preference link is invalid";
            // German again ignores the service's ErrorMessage; English shows it when present.
            var m = isDe
                ? "Dieser Link ist abgelaufen oder ungültig."
                : info.ErrorMessage ?? "This preference link has expired or is invalid.";
            body = $@"<div class=""badge err""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#x-circle></use></svg> {HtmlEncodePreferences(h)}</div>
<h1>{HtmlEncodePreferences(p)}</h1>
<p>{HtmlEncodePreferences(m)}</p>";
        }
        else
        {
            // h and p are plain text and are encoded when placed; the sender domain is joined
            // before encoding.
            var h = isDe ? "E-Mail-Präferenzen" : "Email preferences";
            var p = isDe ? "Mitteilungen von " + info.SenderDomain : "Messages from " + info.SenderDomain;
            // The banner appears only after a save and is empty on first view.
            var saved = savedBanner
                ? "<div class=\"okbox\"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#check></use></svg> " + HtmlEncodePreferences(isDe ? "Ihre Einstellungen wurden gespeichert." : "Your preferences have been saved.") + "</div>"
                : string.Empty;

            var list = new System.Text.StringBuilder();
            // Builds the topic checkboxes; without topics, a status sentence takes their place.
            if (info.Topics.Count > 0)
            {
                list.Append("<div class=\"topics\">");
                foreach (var t in info.Topics)
                {
                    // A box is checked only when the address is not globally unsubscribed and the
                    // slug is not among its topic opt-outs. Example: MarketingUnsubscribed true
                    // leaves every box unchecked whatever UnsubscribedTopics holds.
                    var optedIn = !info.MarketingUnsubscribed
                        && !info.UnsubscribedTopics.Contains(t.Slug);
                    var checkedAttr = optedIn ? "checked" : string.Empty;
                    // Name and description follow the page language. An empty description omits
                    // the small line.
                    var tName = isDe ? t.NameDe : t.NameEn;
                    var tDesc = isDe ? t.DescriptionDe : t.DescriptionEn;
                    // Each checkbox posts its slug as a subscribedTopics value; the POST handler
                    // reads these values back as the topics to keep.
                    list.Append($@"<label class=""topic-item"">
  <input type=""checkbox"" name=""subscribedTopics"" value=""{HtmlEncodePreferences(t.Slug)}"" {checkedAttr} />
  <span>
    <strong>{HtmlEncodePreferences(tName)}</strong>
    {(string.IsNullOrWhiteSpace(tDesc) ? string.Empty : "<small>" + HtmlEncodePreferences(tDesc) + "</small>")}
  </span>
</label>");
                }
                list.Append("</div>");
            }
            else
            {
                // Without topics there is nothing to tick, so the sentence only reports whether
                // the address is globally unsubscribed.
                var undo = info.MarketingUnsubscribed
                    ? (isDe ? "Sie sind aktuell von allen Marketing- und Newsletter-E-Mails abgemeldet." : "You are currently unsubscribed from all marketing and newsletter emails.")
                    : (isDe ? "Sie erhalten aktuell Informationen und Updates an diese Adresse." : "You are currently subscribed to updates at this address.");
                list.Append($"<p class=\"sub\">{HtmlEncodePreferences(undo)}</p>");
            }

            // Fixed footnote text; it does not depend on the address's state.
            var desc = isDe
                ? "Wichtige vertrags-, sicherheits- und kontobezogene Transaktions-E-Mails sind von dieser Auswahl unberührt."
                : "Important account, security, and transactional notifications are unaffected by these marketing settings.";
            var saveLabel = isDe ? "Auswahl speichern" : "Save preferences";
            var unsubscribeAllLabel = isDe ? "Von allen Marketing-Mails abmelden" : "Unsubscribe from all marketing emails";

            // list and saved are inserted without encoding because they are built from encoded
            // parts. The save button is rendered only when topics exist, so a page without topics
            // offers only unsubscribe_all.
            body = $@"<div class=""badge info""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#settings></use></svg> {HtmlEncodePreferences(h)}</div>
<h1>{HtmlEncodePreferences(p)}</h1>
<p><svg class=ico aria-hidden=true><use href=/shared/icons.svg#mail></use></svg> <strong>{HtmlEncodePreferences(info.Email)}</strong></p>
{saved}
<form method=""post"" action=""/api/v1/preferences/{HtmlEncodePreferences(Uri.EscapeDataString(token))}"">
  {list}
  <p class=""sub"">{HtmlEncodePreferences(desc)}</p>
  <div class=""actions"">
    {(info.Topics.Count > 0 ? "<button class=\"primary\" type=\"submit\" name=\"action\" value=\"save\">" + HtmlEncodePreferences(saveLabel) + "</button>" : string.Empty)}
    <button class=""secondary"" type=""submit"" name=""action"" value=""unsubscribe_all"">{HtmlEncodePreferences(unsubscribeAllLabel)}</button>
  </div>
</form>";
        }

        // Same page shell and theme variables as the DOI page, with wider cards and extra styles
        // for topic items and the secondary button.
        return @"<!DOCTYPE html>
<html " + UiLanguages.HtmlAttributes(lang) + @">
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <meta name=""robots"" content=""noindex, nofollow"" />
  <title>" + HtmlEncodePreferences(title) + " · " + HtmlEncodePreferences(info.SenderDomain) + @"</title>" + "<script src=\"/shared/public-theme.js?v=3\"></script>" + @"
  <style>
    " + ":root{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;--shadow:rgba(15,23,42,.07);color-scheme:light}@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}}:root[data-theme=\"dark\"],html.dark{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}" + @"
    .ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;stroke:currentColor;fill:none}
    * { box-sizing:border-box; }
    body { margin:0; font-family:-apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif; background:var(--bg); color:var(--text); display:flex; min-height:100vh; align-items:center; justify-content:center; padding:20px; }
    .card { max-width:520px; width:100%; background:var(--card); border:1px solid var(--line); border-radius:16px; padding:28px; box-shadow:0 10px 25px var(--shadow); text-align:center; word-break:break-word; }
    h1 { font-size:20px; margin:12px 0 8px; }
    p { font-size:14px; line-height:1.55; margin:8px 0; }
    p.sub { font-size:12.5px; color:var(--muted); }
    .badge { display:inline-block; font-size:11.5px; font-weight:600; padding:4px 10px; border-radius:999px; }
    .badge.err { background:var(--no-soft); color:var(--no); border:1px solid var(--no-line); }
    .badge.info { background:var(--blue-soft); color:var(--blue); border:1px solid var(--line); }
    .okbox { background:var(--ok-soft); color:var(--ok); border:1px solid var(--ok-line); padding:9px 12px; border-radius:10px; font-size:13px; font-weight:600; margin:14px 0; }
    .topics { text-align:left; margin:16px 0; display:flex; flex-direction:column; gap:10px; }
    .topic-item { display:flex; align-items:flex-start; gap:10px; padding:12px; border:1px solid var(--line); border-radius:10px; background:var(--soft); cursor:pointer; }
    .topic-item input { margin-top:3px; width:16px; height:16px; flex-shrink:0; }
    .topic-item strong { display:block; font-size:14px; }
    .topic-item small { display:block; font-size:12.5px; color:var(--muted); margin-top:2px; }
    .actions { display:flex; flex-direction:column; gap:10px; margin-top:16px; }
    button.primary { width:100%; background:var(--blue); color:var(--on-blue); border:none; border-radius:10px; padding:11px 16px; font-size:14px; font-weight:600; cursor:pointer; }
    button.primary:hover { opacity:.92; }
    button.secondary { width:100%; background:var(--soft); color:var(--text); border:1px solid var(--line); border-radius:10px; padding:10px 16px; font-size:13.5px; font-weight:600; cursor:pointer; }
    button.secondary:hover { border-color:var(--no); color:var(--no); }
    .foot { margin-top:18px; font-size:11.5px; color:var(--muted); }
  </style>
</head>
<body>
  <div class=""card"">
    " + body + @"
    <div class=""foot"">evribex</div>
  </div>
</body>
</html>";
    }

    /// <summary>
    /// Encodes null as an empty string, so missing fields render as nothing instead of throwing.
    /// </summary>
    internal static string HtmlEncodeDoi(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
    /// <summary>
    /// Behaves the same as HtmlEncodeDoi, with null becoming an empty string before
    /// WebUtility.HtmlEncode escapes markup characters and quotes.
    /// </summary>
    internal static string HtmlEncodePreferences(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
