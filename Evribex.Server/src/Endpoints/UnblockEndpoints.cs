/*
 * Serves a public self-service flow in which a blocked sender asks for an IP to be unblocked, plus
 * an admin queue to decide those requests. A submission passes a honeypot, a per-requester rate
 * limit and input checks, then the live checks in UnblockRequestService; only if all pass is a
 * request stored and a confirmation link mailed from a system principal. The link's GET endpoint
 * verifies id and token, and admins later list and approve or reject requests. The HTML pages are
 * built here as strings, with Page as the shared shell and RenderFormPage adding a form whose
 * script posts to the submit endpoint.
 */
using System.Net;
using Evribex.Core.Domain;
using Evribex.Core.Abstractions;
using Evribex.Server.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Self-service unblock request for blocked senders.
/// Public, unauthenticated. A blocked sender opens the web form
/// (<c>/unblock/?ip=…</c>) and enters their envelope sender. Live checks
/// run, then a confirmation link is mailed to that address, so only someone
/// who receives mail there can confirm it. Admins then list the requests
/// and approve or reject each one.
/// </summary>
public static class UnblockEndpoints
{
    /// <summary>
    /// Website is the honeypot field: the form hides it off-screen with no tab stop, so a person
    /// leaves it empty while form-filling bots tend to fill it.
    /// </summary>
    public sealed record UnblockSubmitDto(string? Ip, string? Email, string? Reason, string? Website);

    /// <summary>
    /// Registers five routes: form page, submit, mailbox verify, admin list, and the approve and
    /// reject pair.
    /// </summary>
    public static void MapUnblockEndpoints(this IEndpointRouteBuilder app)
    {
        // --- the form page ---
        app.MapGet("/unblock/", (string? ip, HttpContext http, Localization.UserLanguageService languages) =>
            Results.Content(RenderFormPage(languages.ForAnonymous(http), ip ?? http.Connection.RemoteIpAddress?.ToString() ?? ""),
                "text/html; charset=utf-8"));

        // --- submit: run checks, on success send the confirmation mail ---
        app.MapPost("/api/public/unblock", async (UnblockSubmitDto req, HttpContext http,
            UnblockRequestService svc, IMailStore store, LocalMailDeliveryAndComposeService compose,
            ServerNetworkDiagnosticsService network, Localization.UserLanguageService languages, CancellationToken ct) =>
        {
            // A filled honeypot gets the same ok:true shape as success, so a bot cannot tell it
            // was dropped; nothing is stored or mailed.
            if (!string.IsNullOrEmpty(req.Website))
                return Results.Ok(new { ok = true }); // honeypot — silently accept
            var lang = languages.ForAnonymous(http);
            // The connection address keys the rate limit; when it is unknown, every such caller
            // shares the single "?" key.
            var requester = http.Connection.RemoteIpAddress?.ToString() ?? "?";
            // The rate slot is consumed before any validation, so malformed submissions also count
            // against the limit.
            if (!svc.TryConsumeRate(requester))
                return Results.Json(new { error = "RATE_LIMIT", message = Localization.I18n.T(lang, "server.unblock.rateLimit") }, statusCode: 429);
            // The IP comes from the form, which is prefilled with the caller's address, so the
            // requester may name an address other than its own.
            if (!System.Net.IPAddress.TryParse((req.Ip ?? "").Trim(), out var ip))
                return Results.BadRequest(new { error = "INVALID_IP", message = Localization.I18n.T(lang, "server.unblock.invalidIp") });
            var email = (req.Email ?? "").Trim().ToLowerInvariant();
            var at = email.LastIndexOf('@');
            // A light syntax check: LastIndexOf gives -1 when there is no '@', so "at <= 0"
            // rejects both that and a leading '@'; a trailing '@', over 254 characters or a space
            // also fail. For example "a@b" passes with at = 1.
            if (at <= 0 || at == email.Length - 1 || email.Length > 254 || email.Contains(' '))
                return Results.BadRequest(new { error = "INVALID_EMAIL", message = Localization.I18n.T(lang, "server.unblock.invalidEmail") });

            // Besides the per-check results this returns a PTR name, reused later in the mail
            // text.
            var (checks, ptr) = await svc.RunChecksAsync(ip, email, ct, lang);
            // A single failed check stops the flow; the full check list goes back with 422 so the
            // form script can show each result.
            if (checks.Any(c => !c.Ok))
                return Results.Json(new { error = "CHECKS_FAILED", message = Localization.I18n.T(lang, "server.unblock.checksFailed"), checks }, statusCode: 422);

            var (rec, token) = await svc.CreateAsync(ip, email, (req.Reason ?? "").Trim(), checks, ptr, requester, ct);
            var host = network.CurrentServerHostName;
            // The token travels only in this link, so confirming proves access to the mailbox it
            // was sent to.
            var link = $"https://{host}/unblock/verify?id={rec.Id}&token={token}";

            // The confirmation mail runs as the system (postmaster) principal.
            var sender = await ResolveSystemSenderAsync(store, host, ct);
            if (sender is null)
                return Results.Json(new { error = "NO_SENDER", message = Localization.I18n.T(lang, "server.unblock.noSender") }, statusCode: 503);
            // The intro text is an HTML template and is inserted unencoded, while each value put
            // into it and all other texts are HTML-encoded.
            await compose.ComposeAndSendAsync(sender, new ComposeMailRequestDto(
                FromAddress: sender.Name,
                To: [email],
                Cc: [],
                Bcc: [],
                Subject: Localization.I18n.T(lang, "server.unblock.mailSubject", ip),
                HtmlBody: $"<p>{Localization.I18n.T(lang, "server.unblock.mailIntroHtml",
                                   "<strong>" + System.Net.WebUtility.HtmlEncode(ip.ToString()) + "</strong>",
                                   System.Net.WebUtility.HtmlEncode(ptr ?? ""),
                                   System.Net.WebUtility.HtmlEncode(host))}</p>\r\n"
                     + $"<p>{System.Net.WebUtility.HtmlEncode(Localization.I18n.T(lang, "server.unblock.mailConfirm"))}</p>\r\n"
                     + $"<p><a href=\"{System.Net.WebUtility.HtmlEncode(link)}\">{System.Net.WebUtility.HtmlEncode(link)}</a></p>\r\n"
                     + $"<p>{System.Net.WebUtility.HtmlEncode(Localization.I18n.T(lang, "server.unblock.mailOutro"))}</p>",
                TextBody: Localization.I18n.T(lang, "server.unblock.mailText", ip, host, link),
                FromDisplayName: "evribex Security"),
                ct: ct);
            // The success reply also carries the checks, which the form lists before hiding
            // itself.
            return Results.Ok(new { ok = true, message = Localization.I18n.T(lang, "server.unblock.mailSent", email), checks });
        });

        // --- mailbox confirmation (GET so it works straight from the mail) ---
        app.MapGet("/unblock/verify", async (string? id, string? token, HttpContext http,
            Localization.UserLanguageService languages, UnblockRequestService svc, CancellationToken ct) =>
        {
            var lang = languages.ForAnonymous(http);
            // A missing id or token skips the service call and falls through to the invalid page.
            var rec = string.IsNullOrEmpty(id) || string.IsNullOrEmpty(token) ? null : await svc.VerifyAsync(id, token, ct);
            // The confirmed text is an HTML template holding a bold, encoded IP; the invalid
            // branch encodes all of its text.
            var body = rec is not null
                ? $"<h1>{WebUtility.HtmlEncode(Localization.I18n.T(lang, "server.unblock.confirmedTitle"))}</h1><p>{Localization.I18n.T(lang, "server.unblock.confirmedTextHtml",
                        "<b>" + WebUtility.HtmlEncode(rec.Ip) + "</b>")}</p>"
                : $"<h1>{WebUtility.HtmlEncode(Localization.I18n.T(lang, "server.unblock.invalidTitle"))}</h1><p>{WebUtility.HtmlEncode(Localization.I18n.T(lang, "server.unblock.invalidText"))}</p>";
            // Page encodes only the title, so body must already be safe HTML, as built above.
            return Results.Content(Page(lang, Localization.I18n.T(lang, "server.unblock.shortTitle"), body), "text/html; charset=utf-8");
        });

        // --- admin queue: list + decide (admin role) ---
        var admin = app.MapGroup("/api/admin/unblock-requests");
        // The admin routes do their own principal lookup and role check inside each handler and do
        // not rely on group-level policy.
        admin.MapGet("/", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, UnblockRequestService svc,
            GeoIpService geo, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A signed-in principal without the ServerAdmin role gets 403, while no principal at
            // all gets 401.
            if (p.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);
            // The list is capped at 200 entries, while pending is the service's full count and may
            // be larger than what is shown.
            return Results.Ok(new { pending = svc.PendingCount, items = svc.List().Take(200) });
        });
        // Approve and reject share one handler; each loop pass captures its own approve flag, so
        // the two routes differ only in that value.
        foreach (var (suffix, approve) in new[] { ("/{id}/approve", true), ("/{id}/reject", false) })
        {
            admin.MapPost(suffix, async (string id, UnblockDecisionDto? req, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, UnblockRequestService svc, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();
                if (p.Role != AdminRole.ServerAdmin) return Results.StatusCode(403);
                // A null result means the id was not found or was already decided, and is reported
                // as 400 NOT_PENDING.
                var rec = await svc.DecideAsync(id, approve, p.Name, req?.Note, ct);
                return rec is null ? Results.BadRequest(new { error = "NOT_PENDING", message = "Antrag nicht gefunden oder bereits entschieden." })
                                   : Results.Ok(new { ok = true, status = rec.Status });
            });
        }
    }

    /// <summary>
    /// Optional admin note for a decision; the whole body may be absent, which gives a null note.
    /// </summary>
    public sealed record UnblockDecisionDto(string? Note);

    /// <summary>
    /// The confirmation mail is sent as the system (postmaster) principal:
    /// prefer the local <c>postmaster@</c> of the server's domain, else the first
    /// active system-type admin.
    /// </summary>
    private static async Task<Principal?> ResolveSystemSenderAsync(IMailStore store, string serverHost, CancellationToken ct)
    {
        // The domain is the last two host labels: "mail.example.com" becomes "example.com"; a
        // one-label host is used whole.
        var parts = serverHost.Split('.');
        var domain = parts.Length >= 2 ? parts[^2] + "." + parts[^1] : serverHost;
        var pm = await store.GetPrincipalByAddressAsync("postmaster@" + domain, ct);
        // Postmaster is used only when it is active and of User type; otherwise the search goes
        // on.
        if (pm is { IsActive: true, Type: PrincipalType.User }) return pm;
        var all = await store.ListPrincipalsAsync(null, null, includeDeleted: false, ct);
        // Fallback is the first active User-type ServerAdmin in store order; with none the caller
        // returns 503 NO_SENDER.
        return all.FirstOrDefault(x => x.IsActive && x.Type == PrincipalType.User && x.Role == AdminRole.ServerAdmin);
    }

    // --- tiny server-rendered pages ---

    private static string RenderFormPage(string lang, string ip)
    {
        // Encodes translated text for HTML element content.
        string H(string key) => WebUtility.HtmlEncode(Localization.I18n.T(lang, key));
        // The IP is encoded because it is placed inside the value attribute of the input.
        var e = WebUtility.HtmlEncode(ip);
        var tx = System.Text.Json.JsonSerializer.Serialize(new
        {
            checking = Localization.I18n.T(lang, "server.unblock.checking"),
            ok = Localization.I18n.T(lang, "server.unblock.checkOk"),
            error = Localization.I18n.T(lang, "common.error"),
            network = Localization.I18n.T(lang, "server.unblock.networkError"),
        }).Replace("<", "\\u003c");
        // With $$ only doubled braces are placeholders, so the JS and CSS braces stay literal;
        // __IP__ and __TX__ are put in afterwards by Replace.
        var body = $$"""
<h1>{{H("server.unblock.formTitle")}}</h1>
<p class="mute">{{H("server.unblock.formSub")}}</p>
<p>{{H("server.unblock.formIntro")}}</p>
<form id="f">
  <label>{{H("server.unblock.ipLabel")}}<input name="ip" value="__IP__" required></label>
  <label>{{H("server.unblock.emailLabel")}}<input name="email" type="email" placeholder="postmaster@example.com" required></label>
  <label>{{H("server.unblock.reasonLabel")}}<textarea name="reason" rows="3" maxlength="1000"></textarea></label>
  <input name="website" tabindex="-1" autocomplete="off" style="position:absolute;left:-9999px">
  <button class="btn" type="submit">{{H("server.unblock.submit")}}</button>
</form>
<div id="out"></div>
<script>
const TX=__TX__;
const f=document.getElementById('f'),out=document.getElementById('out');
const e=s=>String(s??'').replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
f.onsubmit=async ev=>{ev.preventDefault();const b=f.querySelector('button');b.disabled=true;out.innerHTML='<p class="mute">'+e(TX.checking)+'</p>';
  const d=Object.fromEntries(new FormData(f));
  try{const r=await fetch('/api/public/unblock',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(d)});const j=await r.json();
    const list=(j.checks||[]).map(c=>`<li class="${c.ok?'ok':'err'}">${e(c.ok?TX.ok:TX.error)}: ${e(c.detail)}</li>`).join('');
    out.innerHTML=`<div class="box ${r.ok?'okbox':'errbox'}"><p>${e(j.message||TX.error)}</p>${list?`<ul>${list}</ul>`:''}</div>`;
    if(r.ok) f.style.display='none';}
  catch{out.innerHTML='<div class="box errbox"><p>'+e(TX.network)+'</p></div>';}
  b.disabled=false;};
</script>
""".Replace("__IP__", e).Replace("__TX__", tx);
        // Wraps the form in the shared page shell with the localized form title.
        return Page(lang, Localization.I18n.T(lang, "server.unblock.formTitle"), body);
    }

    /// <summary>
    /// The shell adds a noindex robots tag and CSS variables for light and dark themes, switched by
    /// the system setting or an explicit data-theme or dark class.
    /// </summary>
    private static string Page(string lang, string title, string body) => $$"""
<!doctype html><html {{Localization.UiLanguages.HtmlAttributes(lang)}}><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<meta name="robots" content="noindex,nofollow"><title>{{WebUtility.HtmlEncode(title)}} · evribex</title><script src="/shared/public-theme.js?v=3"></script>
<style>
:root{--bg:#f4f5f7;--card:#fff;--ink:#0f172a;--mute:#64748b;--line:#e2e8f0;--brand:#2563B0;--ok:#059669;--okbg:#ecfdf5;--err:#dc2626;--errbg:#fef2f2;color-scheme:light}
@media (prefers-color-scheme:dark){:root:not([data-theme="light"]){--bg:#0e1014;--card:#171a20;--ink:#f1f5f9;--mute:#94a3b8;--line:#2a2f38;--ok:#34d399;--okbg:#06281f;--err:#f87171;--errbg:#2a0f0f;color-scheme:dark} } :root[data-theme="dark"],html.dark{--bg:#0e1014;--card:#171a20;--ink:#f1f5f9;--mute:#94a3b8;--line:#2a2f38;--ok:#34d399;--okbg:#06281f;--err:#f87171;--errbg:#2a0f0f;color-scheme:dark}
body{margin:0;background:var(--bg);color:var(--ink);font:14px/1.55 -apple-system,BlinkMacSystemFont,"Segoe UI",Roboto,sans-serif;display:flex;justify-content:center;padding:32px 16px}
main{max-width:560px;width:100%;background:var(--card);border:1px solid var(--line);border-radius:12px;padding:24px}
h1{font-size:20px;margin:0 0 4px}.mute{color:var(--mute);font-size:12.5px}
label{display:block;margin:12px 0 0;font-weight:600;font-size:13px}
input,textarea{display:block;width:100%;box-sizing:border-box;margin-top:4px;padding:9px 10px;border:1px solid var(--line);border-radius:8px;background:transparent;color:var(--ink);font:inherit}
.btn{margin-top:16px;width:100%;padding:11px;border:0;border-radius:8px;background:var(--brand);color:#fff;font-weight:700;cursor:pointer}.btn:disabled{opacity:.6}
.box{margin-top:16px;padding:12px 14px;border-radius:8px}.okbox{background:var(--okbg)}.errbox{background:var(--errbg)}
ul{margin:8px 0 0;padding-left:18px}li.ok{color:var(--ok)}li.err{color:var(--err)}
</style></head><body><main>{{body}}</main></body></html>
""";
}
