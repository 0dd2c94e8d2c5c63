/*
 * Registers the webmail extras API under /api/mail: reading preferences, read receipts, link
 * previews and polls. It also registers a public, login-free voting page at /vote/{token}. Every
 * /api/mail handler first resolves the caller through HttpAuthHelper, returns 401 when there is
 * none, and otherwise hands the work to an injected service. The public vote routes turn the token
 * into a poll and recipient with ResolveAsync and set restrictive response headers. They then
 * render HTML with VotePage, in a language chosen by PublicLang.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

/// <summary>Compose extras: read state, polls, reading preferences, read receipts and link previews.</summary>
public static class ComposeExtrasEndpoints
{
    /// <summary>
    /// Extension method that adds all routes to the given builder; the API routes share the
    /// /api/mail group prefix, while the vote routes sit at the root.
    /// </summary>
    public static void MapComposeExtrasEndpoints(this IEndpointRouteBuilder app)
    {
        var mail = app.MapGroup("/api/mail");

        mail.MapGet("/settings/reading", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            WebmailReadingPreferencesService prefs, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // The response comes from ToDto, so the stored preferences are reshaped into
            // camel-case fields with locked fixed to false.
            return me == null ? Results.Unauthorized() : Results.Ok(ToDto(prefs.Get(me.Id)));
        });

        mail.MapPut("/settings/reading", async (ReadingPreferencesDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailReadingPreferencesService prefs, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (me == null) return Results.Unauthorized();
            // This is a partial update: the record `with` copy starts from the stored values and
            // replaces only the fields the request sets. For example, a body carrying just
            // LinkPreviews=true changes only that flag.
            var current = prefs.Get(me.Id);
            var saved = await prefs.SaveAsync(me.Id, current with
            {
                MarkReadMode = req.MarkReadMode ?? current.MarkReadMode,
                MarkReadDelaySeconds = req.MarkReadDelaySeconds ?? current.MarkReadDelaySeconds,
                DefaultReply = req.DefaultReply ?? current.DefaultReply,
                ReceiptPolicy = req.ReceiptPolicy ?? current.ReceiptPolicy,
                LinkPreviews = req.LinkPreviews ?? current.LinkPreviews,
            }, ct);
            // The reply shows what SaveAsync returned, not the raw request, so the client sees the
            // values that were actually stored.
            return Results.Ok(ToDto(saved));
        });

        // Read receipt for a message (action defaults to "auto").
        mail.MapPost("/messages/{messageId:guid}/read-receipt", async (Guid messageId, ReadReceiptActionDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, MessageReceiptService receipts, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (me == null) return Results.Unauthorized();
            // A missing action becomes "auto". Status "notFound" maps to 404 and "blocked" to 400
            // with RECEIPT_BLOCKED. Any other status is returned as 200 with the receipt address
            // and reason.
            var result = await receipts.HandleAsync(me, messageId, req.Action ?? "auto", req.Language, ct);
            return result.Status switch
            {
                "notFound" => Results.NotFound(),
                "blocked" => Results.BadRequest(new { errorCode = "RECEIPT_BLOCKED", message = "The read receipt could not be sent (outbound limit).", details = result.Status }),
                _ => Results.Ok(new { status = result.Status, receiptTo = result.ReceiptTo, reason = result.Reason }),
            };
        });

        // Link preview: only when enabled, URL validated, rate-limited per user.
        mail.MapPost("/link-preview", async (LinkPreviewRequestDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailReadingPreferencesService prefs, LinkPreviewService previews, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (me == null) return Results.Unauthorized();
            // The checks run in order: preference, then URL validation, then RateOk, then the
            // fetch. A disabled preference or an invalid URL is rejected before RateOk is ever
            // called.
            if (!prefs.Get(me.Id).LinkPreviews)
                return Results.BadRequest(new { errorCode = "LINK_PREVIEWS_DISABLED", message = "Link previews are turned off." });
            // ValidateUrl returns null for an acceptable URL and otherwise an error code, which is
            // passed through as errorCode.
            var invalid = LinkPreviewService.ValidateUrl(req.Url, out _);
            if (invalid != null)
                return Results.BadRequest(new { errorCode = invalid, message = "This address cannot be previewed." });
            if (!previews.RateOk(me.Id))
                return Results.Json(new { errorCode = "RATE_LIMITED", message = "Too many link previews." }, statusCode: StatusCodes.Status429TooManyRequests);
            var result = await previews.GetAsync(req.Url, ct);
            // When no preview is produced the response is 422, carrying the service's error code
            // or FETCH_FAILED if it gave none.
            return result.Preview == null
                ? Results.UnprocessableEntity(new { errorCode = result.ErrorCode ?? "FETCH_FAILED", message = "No preview available." })
                : Results.Ok(result.Preview);
        });

        mail.MapGet("/polls/{pollId}", async (string pollId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailVotingService voting, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (me == null) return Results.Unauthorized();
            var poll = voting.Get(pollId);
            if (poll == null) return Results.NotFound();
            // The owner gets the full tally. Each option's count is the number of responses whose
            // Option equals its index. For example, options ["Yes","No"] with responses A→0, B→0,
            // C→1 give counts 2 and 1.
            if (poll.OwnerId == me.Id)
            {
                var counts = poll.Options.Select((o, i) => new { option = o, index = i, count = poll.Responses.Values.Count(r => r.Option == i) });
                // Responses are ordered by vote time, and optionText uses ElementAtOrDefault so an
                // out-of-range stored option yields null. pending lists the recipients that have
                // no response key yet.
                return Results.Ok(new
                {
                    id = poll.Id, isOwn = true, subject = poll.Subject, options = poll.Options, counts,
                    totalRecipients = poll.Recipients.Count,
                    responses = poll.Responses.OrderBy(r => r.Value.AtUtc).Select(r => new { recipient = r.Key, option = r.Value.Option, optionText = poll.Options.ElementAtOrDefault(r.Value.Option), votedAt = r.Value.AtUtc, via = r.Value.Via }),
                    pending = poll.Recipients.Where(r => !poll.Responses.ContainsKey(r)),
                });
            }
            // A non-owner must resolve to one of the poll's recipient addresses. If not, the reply
            // is 404, the same as for an unknown poll, and only their own current option is
            // returned.
            var addr = await voting.RecipientAddressOfAsync(poll, me, ct);
            if (addr == null) return Results.NotFound();
            poll.Responses.TryGetValue(addr, out var own);
            return Results.Ok(new { id = poll.Id, isOwn = false, subject = poll.Subject, ownerAddress = poll.OwnerAddress, options = poll.Options, currentOption = own?.Option });
        });

        mail.MapPost("/polls/{pollId}/vote", async (string pollId, PollVoteDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, MailVotingService voting, CancellationToken ct) =>
        {
            var (me, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (me == null) return Results.Unauthorized();
            var poll = voting.Get(pollId);
            if (poll == null) return Results.NotFound();
            var addr = await voting.RecipientAddressOfAsync(poll, me, ct);
            if (addr == null) return Results.NotFound();
            // The vote is recorded with source "webmail", while the public page uses "link". A
            // false result from VoteAsync becomes INVALID_OPTION.
            var ok = await voting.VoteAsync(poll.Id, addr, req.Option, "webmail", ct);
            return ok ? Results.Ok(new { option = req.Option }) : Results.BadRequest(new { errorCode = "INVALID_OPTION", message = "Unknown option." });
        });

        // Public one-link voting (magic link from the external voting email; no login).
        // /vote/{token} — optionally pre-selected via ?o=0..n (confirmation page).
        app.MapGet("/vote/{token}", async (string token, int? o, HttpContext http, MailVotingService voting, CancellationToken ct) =>
        {
            // GET only renders the page and never records a vote. The query value o merely
            // highlights an option for confirmation, and a poll that cannot be resolved gives
            // status 404.
            var lang = PublicLang(http);
            var (poll, rcpt) = await ResolveAsync(voting, token, ct);
            SetPublicHeaders(http);
            return Results.Content(VotePage(poll, rcpt, token, o, null, lang),
                "text/html; charset=utf-8", statusCode: poll == null ? 404 : 200);
        });
        // Submit a (pre-selected) answer.
        app.MapPost("/vote/{token}", async (string token, HttpContext http, MailVotingService voting,
            BookingService limiter, CancellationToken ct) =>
        {
            var lang = PublicLang(http);
            SetPublicHeaders(http);
            // Connections without a remote address all share the "unknown" key. Both limits are
            // checked before the token is validated, so unknown tokens also use up quota. Because
            // of short-circuiting, the per-token limit (30 per day) is not touched once the per-IP
            // limit (60 per hour) refuses.
            var ip = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var (pollBefore, rcpt) = await ResolveAsync(voting, token, ct);
            if (!limiter.RateOk("vote-ip:" + ip, 60, TimeSpan.FromHours(1)) ||
                !limiter.RateOk("vote-token:" + token, 30, TimeSpan.FromDays(1)))
                return Results.Content(VotePage(pollBefore, rcpt, token, null,
                    (false, I18n.T(lang, "server.poll.tooManyAnswers")), lang),
                    "text/html; charset=utf-8", statusCode: 429);
            // ResolveAsync returns poll and recipient as null together, so this rejects any token
            // that is unknown, stale or not bound to a recipient.
            if (pollBefore == null || rcpt == null)
                return Results.Content(VotePage(null, null, token, null, null, lang),
                    "text/html; charset=utf-8", statusCode: 404);
            var form = await http.Request.ReadFormAsync(ct);
            // If the form field does not parse as an integer, VoteAsync is skipped and ok stays
            // false.
            var ok = int.TryParse(form["option"].ToString(), out var option) && await voting.VoteAsync(pollBefore.Id, rcpt, option, "link", ct);
            // The poll is read again after voting, so the rendered page shows the newly saved
            // answer as current.
            var poll = voting.Get(pollBefore.Id);
            // pollBefore.Options[option] is only evaluated when ok is true, that is after
            // VoteAsync accepted the option.
            var msg = ok ? I18n.T(lang, "server.poll.answerSaved", new { option = pollBefore.Options[option] }) : I18n.T(lang, "server.poll.answerNotSaved");
            return Results.Content(VotePage(poll, rcpt, token, null, (ok, msg), lang),
                "text/html; charset=utf-8", statusCode: ok ? 200 : 400);
        }).DisableAntiforgery();
    }

    /// <summary>
    /// Builds the JSON shape shared by both preference endpoints; locked is always false here.
    /// </summary>
    private static object ToDto(WebmailReadingPreferences p) =>
        new { markReadMode = p.MarkReadMode, markReadDelaySeconds = p.MarkReadDelaySeconds, defaultReply = p.DefaultReply, receiptPolicy = p.ReceiptPolicy, linkPreviews = p.LinkPreviews, locked = false };

    /// <summary>Resolves a vote token → poll + recipient address (invalid/unknown poll → null).</summary>
    private static async Task<(MailPoll? Poll, string? Recipient)> ResolveAsync(MailVotingService voting, string? token, CancellationToken ct)
    {
        // Any failure along the way (unknown token, poll no longer found, or recipient not listed)
        // yields (null, null) rather than an exception.
        var rec = await voting.ReadTokenAsync(token, ct);
        if (rec == null) return (null, null);
        var poll = voting.Get(rec.PollId);
        if (poll == null) return (null, null);
        // Recipient right binding: token recipient must be in the poll recipient list.
        return poll.Recipients.Contains(rec.Recipient, StringComparer.OrdinalIgnoreCase) ? (poll, rec.Recipient) : (null, null);
    }

    /// <summary>
    /// The CSP limits scripts, styles and form posts to the same origin and blocks framing.
    /// no-store keeps token-bearing pages out of caches. no-referrer stops the token URL from
    /// leaking to other sites through the Referer header.
    /// </summary>
    private static void SetPublicHeaders(HttpContext http)
    {
        http.Response.Headers.ContentSecurityPolicy = "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'";
        http.Response.Headers.CacheControl = "no-store";
        http.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        http.Response.Headers["Referrer-Policy"] = "no-referrer";
    }

    /// <summary>
    /// HTML-encodes text such as &lt;, &gt;, &amp; and quotes before it is inserted into the page
    /// markup.
    /// </summary>
    private static string E(string? s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>Public vote page language: explicit ?lang first, then Accept-Language, fallback DE.</summary>
    private static string PublicLang(HttpContext http) =>
        UiLanguages.Normalize(http.Request.Query["lang"]) ?? UiLanguages.FromAcceptLanguage(http.Request.Headers.AcceptLanguage) ?? "de";

    /// <summary>Interactive voting page: shows subject/options; POST saves the answer.</summary>
    private static string VotePage(MailPoll? poll, string? recipient, string? token, int? preselect, (bool Ok, string Msg)? result, string lang)
    {
        var sb = new StringBuilder();
        // Languages that UiLanguages marks as right-to-left get dir="rtl" on the root element.
        sb.Append($"<!doctype html><html lang=\"{lang}\"{(UiLanguages.Get(lang).RightToLeft ? " dir=\"rtl\"" : "")}><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        sb.Append($"<meta name=\"robots\" content=\"noindex,nofollow\"><title>{E(I18n.T(lang, "server.poll.vote"))} · evribex</title>");
        sb.Append("<meta name=\"color-scheme\" content=\"light dark\">");
        sb.Append("<link rel=\"stylesheet\" id=\"nxPubThemeStyles\" href=\"/shared/vote-page.css?v=1\"><script src=\"/shared/public-theme.js?v=3\"></script></head><body><main>");
        // Theme control + solid evribex brand.
        var de = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase);
        // The de flag only picks the theme button label; all other page text comes from I18n.
        sb.Append($"<div class=\"top\"><button type=\"button\" id=\"nxPublicThemeBtn\" class=\"nx-pub-theme-btn\"><svg class=\"ico\" aria-hidden=\"true\" width=\"15\" height=\"15\"><use href=\"/shared/icons.svg#moon\"></use></svg><span>{(de ? "Design" : "Theme")}</span></button></div>");
        sb.Append("<svg class=\"logo\" viewBox=\"0 0 450 142.9\" width=\"190\" height=\"60\" role=\"img\" aria-label=\"evribex\"><use href=\"/shared/brand.svg?v=6#evribex-wordmark\"></use></svg>");
        // The outcome message of a submission appears above the card, and a failure adds the err
        // class.
        if (result is { } r)
            sb.Append($"<p class=\"note{(r.Ok ? "" : " err")}\" role=\"status\">{E(r.Msg)}</p>");
        if (poll is null || recipient is null)
        {
            // The same not-found card is used for an invalid link and for a rate-limited request
            // whose token did not resolve.
            sb.Append($"<div class=\"card\"><h1>{E(I18n.T(lang, "server.poll.voteNotFound"))}</h1><p>{E(I18n.T(lang, "server.poll.linkInvalid"))}</p></div>");
        }
        else
        {
            // The recipient's saved answer, if any, is looked up by address in the poll's
            // responses.
            var current = poll.Responses.TryGetValue(recipient, out var resp) ? resp.Option : (int?)null;
            sb.Append("<div class=\"card\">");
            sb.Append($"<h1>{E(poll.Subject.Length > 0 ? poll.Subject : I18n.T(lang, "server.poll.vote"))}</h1>");
            sb.Append($"<p class=\"meta\">{E(I18n.T(lang, "server.poll.from"))}: {E(poll.OwnerName)} &lt;{E(poll.OwnerAddress)}&gt; · {E(I18n.T(lang, "server.poll.yourAddress"))}: {E(recipient)}</p>");
            // A saved answer takes priority over the preselection, and indexes outside the options
            // are ignored. For example, ?o=5 on a three-option poll shows no confirmation line.
            if (current is int cur && cur >= 0 && cur < poll.Options.Count)
                sb.Append($"<p class=\"note\">{E(I18n.T(lang, "server.poll.currentAnswer"))}: <strong>{E(poll.Options[cur])}</strong></p>");
            else if (preselect is int pre && pre >= 0 && pre < poll.Options.Count)
                sb.Append($"<p class=\"note\">{E(I18n.T(lang, "server.poll.confirmAnswer"))}: <strong>{E(poll.Options[pre])}</strong></p>");
            // The token is URL-escaped for the path and then HTML-encoded for the attribute, so
            // the form posts back to the same /vote/{token} route.
            sb.Append($"<form method=\"post\" action=\"/vote/{E(Uri.EscapeDataString(token!))}\">");
            for (var i = 0; i < poll.Options.Count; i++)
            {
                // "cur" marks the saved answer, and "pre" marks the preselected option only when
                // nothing has been saved yet.
                var cls = current == i ? "cur" : (preselect == i && current is null ? "pre" : "");
                // Each option is its own submit button whose value is the option index. The POST
                // handler reads it from the "option" form field.
                sb.Append($"<button type=\"submit\" name=\"option\" value=\"{i}\"{(cls.Length > 0 ? " class=\"" + cls + "\"" : "")}>{E(poll.Options[i])}</button>");
            }
            sb.Append("</form></div>");
        }
        // The footer is added for every outcome, including the not-found card.
        sb.Append($"<p class=\"foot\">{E(I18n.T(lang, "server.poll.sentWith"))}</p>");
        sb.Append("</main></body></html>");
        return sb.ToString();
    }
}
