/*
 * Builds the HTML page shown to a recipient who follows an unsubscribe link, in one of three
 * states: an invalid-link notice, a confirmation after unsubscribing, or a one-click form that
 * posts back to the unsubscribe endpoint. The page also declares shared state for the wider class:
 * an in-memory idempotency cache with its entry record, and compiled regexes that find
 * brace-delimited template variables. Every user-supplied value placed into the page passes
 * through HtmlEncode.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    /// <summary>
    /// Process-wide cache that concurrent requests can read and write. Keys compare ordinally, so
    /// keys that differ only in letter case are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedIdempotentResult> IdempotencyCache = new(StringComparer.Ordinal);

    /// <summary>
    /// One cached send outcome, with a fingerprint and an absolute UTC expiry. The trailing
    /// parameters have defaults, so an entry can be created with only the first four values.
    /// </summary>
    private sealed record CachedIdempotentResult(
        string Fingerprint,
        ComposeMailResultDto Result,
        TransactionalQuotaReservationResult Reservation,
        DateTimeOffset ExpiresAtUtc,
        DeliverySendContext? Delivery = null,
        bool SkippedAllSuppressed = false,
        string? EffectiveCategory = null,
        IReadOnlyList<SuppressionEntryDto>? SuppressedRecipients = null);

    /// <summary>
    /// Matches a triple-brace placeholder with optional inner whitespace. Group 1 captures the
    /// name, made of letters, digits, underscore, dot or hyphen; for example "{{{ user.first_name
    /// }}}" captures "user.first_name".
    /// </summary>
    private static readonly Regex TripleBraceVarRegex = new(@"\{\{\{\s*([A-Za-z0-9_.\-]+)\s*\}\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the double-brace form. It also matches inside triple-brace text: "{{{x}}}" contains
    /// the match "{{x}}".
    /// </summary>
    private static readonly Regex DoubleBraceVarRegex = new(@"\{\{\s*([A-Za-z0-9_.\-]+)\s*\}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Chooses the body by checking isValid first, then completed, so completed has no effect when
    /// isValid is false. With isValid true and completed false, the page shows the submit form.
    /// </summary>
    private static string BuildUnsubscribeHtmlPage(string lang, bool isValid, bool completed, string token, string senderDomain, string recipientEmail, string? errorMsg, string? topicId = null, bool showTopicPreferencesLink = false)
    {
        // Any language code starting with "de", in any case, such as "de-AT" or "DE", gets the
        // German text. Every other code gets English. This text is hard-coded rather than looked
        // up through I18n.
        string prefsLinkText = lang.StartsWith("de", StringComparison.OrdinalIgnoreCase)
            ? "Themen & Newsletter-Einstellungen verwalten"
            : "Manage topic preferences";
        // The preferences link is reused by the completed and form branches only; the invalid
        // branch never shows it. The token is HTML-encoded where it is inserted into the href
        // path.
        string prefsLinkHtml = showTopicPreferencesLink
            ? $"<p class=\"sub\" style=\"margin-top:16px\"><a class=\"pref-link\" href=\"/api/v1/preferences/{HtmlEncode(token)}\">{HtmlEncode(prefsLinkText)}</a></p>"
            : string.Empty;
        string content;
        if (!isValid)
        {
            // A supplied errorMsg replaces the localized default text, and it is HTML-encoded
            // either way.
            content = $@"<div class=""badge err"">{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.invalidBadge"))}</div>
<h1>{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.invalidTitle"))}</h1>
<p>{HtmlEncode(errorMsg ?? Localization.I18n.T(lang, "server.unsubscribe.invalidText"))}</p>";
        }
        else if (completed)
        {
            // The doneTextHtml translation is inserted without encoding because it carries markup.
            // The email and domain arguments are encoded first and then wrapped in strong tags.
            content = $@"<div class=""badge ok""><svg class=ico aria-hidden=true><use href=/shared/icons.svg#check></use></svg> {HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.doneBadge"))}</div>
<h1>{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.doneTitle"))}</h1>
<p>{Localization.I18n.T(lang, "server.unsubscribe.doneTextHtml", "<strong>" + HtmlEncode(recipientEmail) + "</strong>", "<strong>" + HtmlEncode(senderDomain) + "</strong>")}</p>
{prefsLinkHtml}";
        }
        else
        {
            // When the recipient address is known, it is shown as text. Otherwise a required email
            // input is rendered outside the form element and attached to it through
            // form="unsubForm", so its value is still posted.
            string emailSection = !string.IsNullOrWhiteSpace(recipientEmail)
                ? $@"<p>{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.recipient"))}: <strong>{HtmlEncode(recipientEmail)}</strong></p>"
                : "<label for=\"unsubEmail\">" + HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.yourEmail")) + "</label><input id=\"unsubEmail\" form=\"unsubForm\" type=\"email\" name=\"email\" required placeholder=\"name@example.com\" />";
            // The error box appears only when errorMsg contains non-whitespace text.
            string errorBox = !string.IsNullOrWhiteSpace(errorMsg)
                ? "<div class=\"errbox\">" + HtmlEncode(errorMsg) + "</div>"
                : string.Empty;
            // The topic is trimmed and percent-escaped for the query string, so " news " becomes
            // "?topic=news". The token is HTML-encoded because the path sits inside an HTML
            // attribute.
            string actionPath = !string.IsNullOrWhiteSpace(topicId)
                ? "/api/v1/unsubscribe/" + HtmlEncode(token) + "?topic=" + Uri.EscapeDataString(topicId.Trim())
                : "/api/v1/unsubscribe/" + HtmlEncode(token);
            // The same trimmed topic is also posted as a hidden form field, encoded for use in an
            // attribute value.
            string topicHidden = !string.IsNullOrWhiteSpace(topicId)
                ? "<input type=\"hidden\" name=\"topic\" value=\"" + HtmlEncode(topicId.Trim()) + "\" />"
                : string.Empty;
            // The heading's localized title receives senderDomain as its argument. Submitting the
            // form POSTs to actionPath.
            content = $@"<div class=""badge info"">RFC 8058 · {HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.oneClick"))}</div>
<h1>{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.title", senderDomain))}</h1>
{errorBox}
{emailSection}
<p class=""sub"">{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.hint"))}</p>
<form id=""unsubForm"" method=""post"" action=""{actionPath}"">
  {topicHidden}
  <button class=""primary"" type=""submit"">{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.submit"))}</button>
</form>
{prefsLinkHtml}";
        }

        // Doubled braces in the CSS are needed inside the interpolated verbatim string: each "{{"
        // emits one literal "{". Dark colours apply when the system prefers dark and the root is
        // not marked data-theme="light", or when the page is forced into dark mode by
        // data-theme="dark" or the html.dark class. The robots meta tag asks search engines not to
        // index the page.
        return $@"<!DOCTYPE html>
<html {Localization.UiLanguages.HtmlAttributes(lang)}>
<head>
  <meta charset=""utf-8"" />
  <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
  <meta name=""robots"" content=""noindex, nofollow"" />
  <title>{HtmlEncode(Localization.I18n.T(lang, "server.unsubscribe.pageTitle"))} · {HtmlEncode(senderDomain)}</title><script src=""/shared/public-theme.js?v=3""></script>
  <style>
    :root{{--bg:#F4F6FA;--card:#FFFFFF;--text:#1F2937;--muted:#6B7280;--line:#D9DEE7;--soft:#F1F5F9;--input:#FFFFFF;--blue:#1F5FBF;--blue-soft:#EEF4FC;--on-blue:#FFFFFF;--ok:#15803D;--ok-soft:#ECFDF5;--ok-line:#BBF7D0;--no:#B91C1C;--no-soft:#FDECEC;--no-line:#FECACA;--warn:#92400E;--warn-soft:#FFFBEB;--warn-line:#FDE68A;--shadow:rgba(15,23,42,.07);color-scheme:light}}@media (prefers-color-scheme:dark){{:root:not([data-theme=""light""]){{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}}}}:root[data-theme=""dark""],html.dark{{--bg:#121212;--card:#1E1E1E;--text:#E5E7EB;--muted:#9CA3AF;--line:#333333;--soft:#252526;--input:#161618;--blue:#7FB2F0;--blue-soft:#1B2738;--on-blue:#0B1220;--ok:#34D399;--ok-soft:#06281F;--ok-line:#14532D;--no:#F87171;--no-soft:#3A1717;--no-line:#5B1D1D;--warn:#FBBF24;--warn-soft:#2A1F08;--warn-line:#5C4210;--shadow:rgba(0,0,0,.4);color-scheme:dark}}
    .ico{{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;stroke:currentColor;fill:none}}
    * {{ box-sizing:border-box; }}
    body {{ margin:0; font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif; background:var(--bg); color:var(--text); display:flex; min-height:100vh; align-items:center; justify-content:center; padding:20px; }}
    .card {{ max-width:460px; width:100%; background:var(--card); border:1px solid var(--line); border-radius:16px; padding:28px; box-shadow:0 10px 25px var(--shadow); text-align:center; word-break:break-word; }}
    h1 {{ font-size:20px; margin:12px 0 10px; }}
    p {{ font-size:14px; line-height:1.55; margin:8px 0; }}
    p.sub {{ font-size:12.5px; color:var(--muted); }}
    a.pref-link {{ color:var(--blue); text-decoration:none; font-weight:500; }}
    a.pref-link:hover {{ text-decoration:underline; }}
    .badge {{ display:inline-block; font-size:11.5px; font-weight:600; padding:4px 10px; border-radius:999px; }}
    .badge.ok {{ background:var(--ok-soft); color:var(--ok); border:1px solid var(--ok-line); }}
    .badge.err {{ background:var(--no-soft); color:var(--no); border:1px solid var(--no-line); }}
    .badge.info {{ background:var(--blue-soft); color:var(--blue); border:1px solid var(--line); }}
    label {{ display:block; text-align:left; font-size:12px; font-weight:600; margin:12px 0 4px; }}
    input {{ width:100%; padding:10px 12px; border-radius:8px; border:1px solid var(--line); background:var(--input); color:var(--text); font-size:14px; margin-bottom:12px; }}
    .errbox {{ background:var(--no-soft); color:var(--no); border:1px solid var(--no-line); padding:8px 12px; border-radius:8px; font-size:13px; margin-bottom:12px; }}
    form {{ margin-top:18px; }}
    button.primary {{ width:100%; background:var(--blue); color:var(--on-blue); border:none; border-radius:10px; padding:11px 16px; font-size:14px; font-weight:600; cursor:pointer; }}
    button.primary:hover {{ opacity:.9; }}
  </style>
</head>
<body>
  <div class=""card"">{content}</div>
</body>
</html>";
    }

    /// <summary>
    /// Null input becomes an empty string before encoding, so a null value renders as nothing. For
    /// example, "a&lt;b" becomes "a&amp;lt;b".
    /// </summary>
    internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    internal sealed partial record SingleSendExecutionOutcome(
        bool Succeeded,
        int HttpStatus = StatusCodes.Status200OK,
        string? ErrorCode = null,
        string? ErrorMessage = null,
        IReadOnlyDictionary<string, object?>? ErrorExtra = null,
        bool IdempotentReplay = false,
        bool SkippedAllSuppressed = false,
        ComposeMailResultDto? Result = null,
        TransactionalQuotaReservationResult? Reservation = null,
        DeliverySendContext? Delivery = null,
        string EffectiveCategory = "transactional",
        string? StreamSlug = null,
        IReadOnlyList<SuppressionEntryDto>? SuppressedRecipients = null,
        bool OneClickUnsubscribeInjected = false,
        int? RetryAfterSeconds = null,
        string? RateLimitCategory = null,
        string? RateLimitProvider = null);
}
