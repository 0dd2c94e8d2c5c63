/*
 * Registers the HTTP endpoints of the secure file-share feature and renders its public recipient
 * portal as self-contained HTML. Routes under /api/mail/secureshare let a signed-in owner read the
 * effective policy, create, list, revoke and download transfers, and fetch an audit PDF. Routes
 * under /api/admin/secureshare give tenant and server admins transfer statistics and let them edit
 * the global policy and per-domain or per-mailbox overrides. Anonymous routes are addressed by a
 * recipient token: GET /secureshare/{token} serves the portal page, and its embedded script calls
 * the verify, download and upload endpoints. Storage, password checks and auditing are delegated
 * to SecureShareService, while this class resolves callers, checks scope, shapes JSON and counts
 * concurrent uploads per token in a static dictionary.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Security.Auth;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Static extension class; its only mutable state is the static upload counter, which is shared by
/// every request in the process.
/// </summary>
public static class SecureShareEndpoints
{
    /// <summary>
    /// Prefix that PT prepends to every portal text key, so callers pass only the short suffix.
    /// </summary>
    private const string PortalKeys = "server.secureshare.portal.";
    /// <summary>
    /// Upper bound on simultaneous upload requests for one recipient token; a third concurrent
    /// request for the same token gets 429 until one of the others finishes.
    /// </summary>
    private const int MaxConcurrentUploadsPerToken = 2;
    /// <summary>
    /// Counts the upload requests currently running per grant token, with keys compared ordinally
    /// so tokens that differ only in case stay separate. The upload handler increments an entry on
    /// entry and decrements it in its finally block, and an entry that reaches zero is removed. As
    /// a static field it counts only requests handled inside this process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> UploadsInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Stylesheet inlined into both portal pages. It defines light-theme variables on :root and
    /// replaces them with dark values when the OS prefers dark and data-theme="light" is not set,
    /// or when data-theme="dark" or the dark class is present. Below 520px width it stacks rows and
    /// widens buttons.
    /// </summary>
    private const string PortalCss =
        ":root{color-scheme:light;--bg:#f4f5f7;--card:#ffffff;--ink:#0f172a;--text:#0f172a;--mute:#64748b;--line:#e2e8f0;--soft:#f8fafc;--brand:#2563B0;--blue:#2563B0;--nx-logo:#2563B0;--brand2:#1d4ed8;--btn:#2563B0;--btn2:#1d4ed8;--ok:#059669;--okbg:#ecfdf5;--warn:#b45309;--warnbg:#fffbeb;--err:#dc2626;--errbg:#fef2f2}\r\n" +
        ".ico{display:inline-block;width:1.05em;height:1.05em;vertical-align:-0.15em;flex-shrink:0;stroke:currentColor;fill:none}\r\n" +
        "@media (prefers-color-scheme:dark){:root:not([data-theme=\"light\"]){color-scheme:dark;--bg:#0e1014;--card:#171a20;--ink:#f1f5f9;--text:#f1f5f9;--mute:#94a3b8;--line:#2a2f38;--soft:#1e222a;--brand:#69A7F4;--blue:#69A7F4;--nx-logo:#7FB2F0;--brand2:#3b82f6;--btn:#2563eb;--btn2:#1d4ed8;--ok:#34d399;--okbg:#06281f;--warn:#fbbf24;--warnbg:#2a1f08;--err:#f87171;--errbg:#2a0f0f}}\r\n" +
        ":root[data-theme=\"dark\"],html.dark{color-scheme:dark;--bg:#0e1014;--card:#171a20;--ink:#f1f5f9;--text:#f1f5f9;--mute:#94a3b8;--line:#2a2f38;--soft:#1e222a;--brand:#69A7F4;--blue:#69A7F4;--nx-logo:#7FB2F0;--brand2:#3b82f6;--btn:#2563eb;--btn2:#1d4ed8;--ok:#34d399;--okbg:#06281f;--warn:#fbbf24;--warnbg:#2a1f08;--err:#f87171;--errbg:#2a0f0f}\r\n" +
        "*{box-sizing:border-box}html,body{margin:0;padding:0}\r\n" +
        "body{min-height:100vh;background:var(--bg);color:var(--ink);font:14px/1.5 Inter,system-ui,-apple-system,\"Segoe UI\",Roboto,sans-serif;display:flex;flex-direction:column;align-items:center;padding:32px 16px;transition:background-color .15s,color .15s}\r\n" +
        ".wrap{width:100%;max-width:640px}\r\n" +
        ".top{display:flex;align-items:center;justify-content:space-between;gap:12px;margin-bottom:18px;flex-wrap:wrap}\r\n" +
        ".brand{display:flex;align-items:center;gap:12px;color:var(--ink);text-decoration:none}\r\n" +
        ".logo{color:var(--ink);display:block;flex-shrink:0}\r\n" +
        ".brand-sep{width:1px;height:28px;background:var(--line)}\r\n" +
        ".brand b{display:block;font-size:12.5px;letter-spacing:.04em;text-transform:uppercase}\r\n" +
        ".brand small{display:block;font-size:11.5px;color:var(--mute)}\r\n" +
        ".card{background:var(--card);border:1px solid var(--line);border-radius:16px;box-shadow:0 10px 30px rgba(15,23,42,.06);overflow:hidden}\r\n" +
        ".hd{padding:22px 24px 18px;border-bottom:1px solid var(--line)}\r\n" +
        ".from{font-size:12.5px;color:var(--mute)}.from strong{color:var(--ink);font-weight:600}\r\n" +
        "h1{margin:6px 0 10px;font-size:20px;line-height:1.3;font-weight:700;word-break:break-word}\r\n" +
        ".chips{display:flex;flex-wrap:wrap;gap:6px}\r\n" +
        ".chip{display:inline-flex;align-items:center;gap:5px;padding:3px 9px;border-radius:999px;font-size:11.5px;background:var(--soft);border:1px solid var(--line);color:var(--mute)}\r\n" +
        ".chip.ok{background:var(--okbg);color:var(--ok);border-color:transparent}\r\n" +
        ".bd{padding:22px 24px}\r\n" +
        ".lbl{display:block;font-size:12.5px;font-weight:600;margin-bottom:8px}\r\n" +
        ".row{display:flex;gap:8px}\r\n" +
        "input[type=password],input[type=text]{flex:1;min-width:0;padding:11px 13px;border-radius:10px;border:1px solid var(--line);background:var(--soft);color:var(--ink);font:500 14px/1.2 \"JetBrains Mono\",Consolas,monospace;outline:none}\r\n" +
        "input:focus{border-color:var(--brand);box-shadow:0 0 0 3px rgba(37,99,176,.15)}\r\n" +
        ".btn{display:inline-flex;align-items:center;justify-content:center;gap:6px;padding:11px 18px;border:0;border-radius:10px;background:var(--btn);color:#fff;font:600 13.5px/1 inherit;cursor:pointer;text-decoration:none;white-space:nowrap}\r\n" +
        ".btn:hover{background:var(--btn2)}.btn:disabled{opacity:.6;cursor:wait}\r\n" +
        ".btn.sec{background:var(--soft);color:var(--ink);border:1px solid var(--line)}.btn.sec:hover{border-color:var(--brand);color:var(--brand)}\r\n" +
        ".btn.sm{padding:8px 12px;font-size:12.5px}.btn.full{width:100%}\r\n" +
        ".err{display:none;margin-top:10px;padding:9px 12px;border-radius:9px;background:var(--errbg);color:var(--err);font-size:12.5px}\r\n" +
        ".hint{margin-top:10px;font-size:12px;color:var(--mute)}\r\n" +
        ".note{padding:12px 14px;border-left:3px solid var(--brand);background:var(--soft);border-radius:8px;white-space:pre-wrap;font-size:13px;margin-bottom:18px}\r\n" +
        ".sec-h{display:flex;align-items:center;justify-content:space-between;gap:10px;margin-bottom:10px}\r\n" +
        ".sec-h h2{margin:0;font-size:12px;letter-spacing:.05em;text-transform:uppercase;color:var(--mute)}\r\n" +
        ".file{display:flex;align-items:center;gap:12px;padding:12px 14px;border:1px solid var(--line);border-radius:12px;background:var(--soft);margin-bottom:8px}\r\n" +
        ".file .ic{width:36px;height:36px;border-radius:9px;background:var(--card);border:1px solid var(--line);display:flex;align-items:center;justify-content:center;font-size:17px;flex:none}\r\n" +
        ".file .meta{flex:1;min-width:0}.file .nm{font-weight:600;font-size:13.5px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\r\n" +
        ".file .sub{font:11.5px/1.4 \"JetBrains Mono\",Consolas,monospace;color:var(--mute);overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\r\n" +
        ".drop{display:block;border:2px dashed var(--line);border-radius:14px;padding:28px 16px;text-align:center;cursor:pointer;background:var(--soft);transition:border-color .15s}\r\n" +
        ".drop:hover,.drop.on{border-color:var(--brand)}\r\n" +
        ".drop .big{font-size:28px}.drop b{display:block;margin:6px 0 2px}.drop small{color:var(--mute)}\r\n" +
        ".ok{display:none;margin-top:12px;padding:11px 13px;border-radius:10px;background:var(--okbg);color:var(--ok);font-size:13px}\r\n" +
        ".ft{padding:14px 24px;border-top:1px solid var(--line);background:var(--soft);font-size:11.5px;color:var(--mute);display:flex;flex-wrap:wrap;gap:6px 14px;justify-content:space-between}\r\n" +
        ".center{text-align:center}.center .mk{margin:0 auto 12px;width:52px;height:52px;border-radius:14px;background:var(--errbg);color:var(--err);display:flex;align-items:center;justify-content:center;font-size:24px}\r\n" +
        ".hidden{display:none!important}\r\n" +
        "@media (max-width:520px){body{padding:18px 10px}.hd,.bd{padding:18px}.row{flex-direction:column}.btn{width:100%}.file{flex-wrap:wrap}.file .btn{width:100%}}";

    /// <summary>
    /// Looks up a portal text by appending the key to the portal prefix. For example, PT(lang,
    /// "revokedTitle") asks I18n for "server.secureshare.portal.revokedTitle" in that language, and
    /// args are passed through for placeholders.
    /// </summary>
    private static string PT(string lang, string key, object? args = null) => I18n.T(lang, PortalKeys + key, args);

    // Base64-Passwort aus dem Request-Header X-SecureShare-Password.
    private static string? DecodeSharePasswordHeader(HttpContext http)
    {
        // A missing header gives an empty string here, which the next check turns into null like
        // any other absent password.
        string v = http.Request.Headers["X-SecureShare-Password"].ToString().Trim();
        // Values longer than 1024 characters are rejected before decoding, which caps the work at
        // 1024 Base64 characters, or at most 768 bytes of password.
        if (v.Length == 0 || v.Length > 1024) return null;
        try
        {
            // The portal script builds this header as Base64 over the password's UTF-8 bytes, so
            // decoding here reverses exactly that and restores non-ASCII characters. Encoding.UTF8
            // replaces invalid byte sequences with replacement characters rather than throwing.
            return Encoding.UTF8.GetString(Convert.FromBase64String(v));
        }
        catch (FormatException)
        {
            // Malformed Base64 is treated as if no header were sent, so the upload handler skips
            // the header check and passes only the body password to the service.
            return null;
        }
    }

    /// <summary>
    /// Success body for a recipient upload. uploadedCount is the number of files the service
    /// reports as stored, and recordedIp echoes the address used for this request. files lists what
    /// FilesVisibleToRecipient returns for this grant, which the portal script redraws as the
    /// recipient's upload list. The timestamp is taken at response time, not from the stored files.
    /// </summary>
    private static IResult UploadOk(SecureShareTransferRecord rec, SecureShareRecipientGrant grant, string ip, int uploadedCount) => Results.Ok(new
    {
        success = true,
        uploadedCount,
        recordedIp = ip,
        uploadedAtUtc = DateTimeOffset.UtcNow,
        files = SecureShareService.FilesVisibleToRecipient(rec, grant)
            .Select(f => new { f.FileId, f.FileName, f.ContentType, f.SizeBytes, f.Sha256Hex, f.UploadedBy, f.UploadedAtUtc })
            .ToArray()
    });

    /// <summary>
    /// Maps all routes. Only the /api/mail/secureshare and /api/admin/secureshare groups require a
    /// signed-in principal. The /secureshare/{token} page and the /api/secureshare/public routes
    /// take no login and are addressed by the recipient token alone; password checks for them
    /// happen inside the service calls.
    /// </summary>
    public static void MapSecureShareEndpoints(this IEndpointRouteBuilder app)
    {
        // Owner-side routes; each one first resolves the current principal and returns 401 when
        // there is none.
        var group = app.MapGroup("/api/mail/secureshare");

        group.MapGet("/policy", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The policy is looked up by the principal's Name, while the transfer listing below
            // uses its Id.
            SecureSharePolicyDto eff = secureShare.GetEffectivePolicy(user.Name);
            // A fresh suggested password is generated only when the effective policy requires one;
            // otherwise GeneratedPassword is sent as an empty string rather than being omitted.
            return Results.Ok(new { Policy = eff, GeneratedPassword = eff.RequirePassword ? SecureShareService.GenerateSecureDefaultPassword() : string.Empty });
        });

        group.MapGet("/generate-password", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Each call returns a newly generated suggestion; this route only requires a signed-in
            // principal and reads no policy.
            return Results.Ok(new { GeneratedPassword = SecureShareService.GenerateSecureDefaultPassword() });
        });

        group.MapGet("/transfers", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Lists transfers by the caller's Id and projects each one with
            // ProjectTransferForOwner, so the owner sees recipient tokens, share URLs and the
            // audit log.
            var list = secureShare.ListTransfersForUser(user.Id).Select(ProjectTransferForOwner).ToArray();
            return Results.Ok(new { Policy = secureShare.GetEffectivePolicy(user.Name), Transfers = list });
        });

        group.MapPost("/transfers", async (
            CreateSecureShareRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            ServerNetworkDiagnosticsService netSvc,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // Scheme and host come from this request, so the publicBaseUrl given to
            // CreateTransferAsync reflects how the owner reached the server. The diagnostics host
            // name is used only when the request carries no Host.
            string publicBaseUrl = ResolvePublicBaseUrl(http, netSvc.CurrentServerHostName);
            // The caller's IP is passed to CreateTransferAsync, and the ?lang query value and the
            // Accept-Language header follow as raw strings, either of which may be null.
            string clientIp = ResolveClientIp(http);
            (bool ok, string error, string message, SecureShareTransferRecord? rec, string warning) = await secureShare.CreateTransferAsync(
                user,
                req,
                publicBaseUrl,
                clientIp,
                ct,
                (string?)http.Request.Query["lang"],
                (string?)http.Request.Headers.AcceptLanguage);
            // When the service leaves them null, error falls back to "SECURESHARE_ERROR" and
            // message to a fixed German text. An ok result with a null record is also treated as a
            // failure.
            if (!ok || rec is null) return Results.BadRequest(new { error = error ?? "SECURESHARE_ERROR", message = message ?? "Transfer konnte nicht erstellt werden." });
            // The service's warning is returned both as message and as warning.
            return Results.Ok(new { success = true, message = warning, warning, transfer = ProjectTransferForOwner(rec) });
        });

        group.MapDelete("/transfers/{id}", async (
            string id,
            bool? deleteFiles,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            SecureShareTransferRecord? rec = secureShare.GetTransferById(id);
            // An unknown id and a transfer the caller may not manage both produce the same 404
            // NOT_FOUND body. The download and PDF routes answer 403 in the second case instead.
            if (rec is null || !MayManageTransfer(user, rec)) return Results.NotFound(new { error = "NOT_FOUND" });
            // The third argument is true when someone other than the owner, that is an admin
            // allowed by MayManageTransfer, acts on the transfer. deleteFiles defaults to false
            // when the query parameter is absent, so a plain DELETE passes false.
            bool ok = await secureShare.RevokeOrDeleteTransferAsync(id, user.Id, rec.OwnerPrincipalId != user.Id, ResolveClientIp(http), deleteFiles ?? false, ct);
            // A false result from the service is also reported as 404.
            return ok ? Results.Ok(new { success = true }) : Results.NotFound(new { error = "NOT_FOUND" });
        });

        group.MapGet("/transfers/{id}/files/{fileId}", async (
            string id,
            string fileId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var rec = secureShare.GetTransferById(id);
            if (rec is null) return Results.NotFound();
            // The route returns 404 for an unknown transfer and 403 when the transfer exists but
            // the caller is neither the owner nor a permitted admin.
            if (!MayManageTransfer(user, rec)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Owner downloads go through DownloadFileForOwnerAsync, which takes no password or IP,
            // unlike the recipient path. Here ct2 is the content type returned by the service, not
            // a cancellation token.
            var (ok, error, data, ct2, filename) = await secureShare.DownloadFileForOwnerAsync(rec, fileId, ct);
            if (!ok || data is null) return Results.NotFound(new { error });
            // The file is returned through UntrustedFileResults.Download, with "download.bin"
            // passed as the fallback file name.
            return UntrustedFileResults.Download(data, filename, ct2, "download.bin");
        });

        group.MapGet("/transfers/{id}/audit-pdf", async (
            string id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            UserLanguageService languages,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            var rec = secureShare.GetTransferById(id);
            if (rec is null) return Results.NotFound();
            if (!MayManageTransfer(user, rec)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The PDF language follows the caller's request and user settings, not the transfer
            // language that the public portal uses.
            string lang = languages.ForRequest(http, user.Id);
            // The certificate is generated in memory on every request and sent as a byte array.
            byte[] pdf = secureShare.GenerateAuditCertificatePdf(rec, lang);
            return Results.File(
                pdf,
                "application/pdf",
                SecureShareService.AuditCertificateFileName(lang, rec.Id));
        });

        // Admin-Endpunkte (Richtlinie global/Domain/Postfach + Übersicht).
        var adminGroup = app.MapGroup("/api/admin/secureshare");

        // Despite the route name, this returns the global policy together with transfer statistics
        // and a list of up to 30 transfers.
        adminGroup.MapGet("/policy", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            // The role is read from the resolved principal; any role other than TenantAdmin or
            // ServerAdmin gets 403.
            if (user.Role != AdminRole.TenantAdmin && user.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Server admins pass null as the tenant filter, and tenant admins pass their own
            // TenantId.
            IReadOnlyList<SecureShareTransferRecord> all = secureShare.ListAllTransfersForAdmin(user.Role == AdminRole.ServerAdmin ? null : user.TenantId);
            // A transfer is active when it is not revoked and expires strictly after now, so one
            // whose ExpiresAtUtc equals now already counts as inactive.
            int active = all.Count(t => !t.IsRevoked && t.ExpiresAtUtc > DateTimeOffset.UtcNow);
            // Stored bytes sum the file sizes of every non-revoked transfer, expired ones
            // included. For example, one revoked transfer holding 10 MB and one expired transfer
            // holding 5 MB give ActiveTransfers 0 and TotalStoredBytes of 5 MB.
            long totalBytes = all.Where(t => !t.IsRevoked).SelectMany(t => t.Files).Sum(f => f.SizeBytes);
            // The counts appear twice, nested in KpiStats and again at top level. Transfers holds
            // the first 30 records in the order the service returned them, while TotalTransfers
            // counts all of them.
            return Results.Ok(new
            {
                Policy = secureShare.GetPolicy(),
                KpiStats = new
                {
                    ActiveTransfers = active,
                    TotalTransfers = all.Count,
                    TotalStoredBytes = totalBytes
                },
                ActiveTransfers = active,
                TotalTransfers = all.Count,
                TotalStoredBytes = totalBytes,
                Transfers = all.Take(30).Select(ProjectTransferForOwner).ToArray()
            });
        });

        // Server-global bleibt Serveradmin vorbehalten; der geprüfte aktuelle Principal ist
        // maßgeblich, nicht sein bei Login eingefrorener JWT-Rollenclaim.
        adminGroup.MapPut("/policy", async (
            UpdateSecureSharePolicyDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            // RequireAdminAsync admits tenant admins and above and otherwise returns a ready error
            // result in deny. When deny is null the admin value is set, which the null-forgiving
            // operator below relies on.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // This second check narrows the route to server admins: tenant admins pass the first
            // gate but are stopped here with the ServerAdminOnly result.
            if (!AdminRoles.IsServerAdmin(admin!)) return TenantScopeGuard.ServerAdminOnly("die globale SecureShare-Richtlinie ändern");
            // The updated policy returned by the service is echoed back under policy.
            var updated = await secureShare.UpdatePolicyAsync(req, ct);
            return Results.Ok(new { success = true, policy = updated });
        });

        // Übersicht der Overrides (optional gefiltert auf eigene Domains).
        adminGroup.MapGet("/overrides", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            // This route and the other override routes check roles themselves instead of using
            // RequireAdminAsync; non-admins get 403.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // A null set means no domain restriction for a server admin; otherwise the set holds
            // the tenant's domains, matched case-insensitively.
            var allowed = await GetAllowedDomainsAsync(admin, store, ct);
            var ov = secureShare.GetOverrides();
            // Domain entries are kept when their key is in the allowed set, and account entries
            // are filtered by the part after their last '@', so a tenant admin sees only mailboxes
            // in its own domains. For each domain, the effective policy is resolved by passing
            // "x@" plus the domain, which gives GetEffectivePolicy an address within that domain.
            return Results.Ok(new
            {
                Policy = secureShare.GetPolicy(),
                Domains = ov.Domains.Where(kv => allowed is null || allowed.Contains(kv.Key))
                    .Select(kv => new {
                        Domain = kv.Key, Overrides = kv.Value, EffectivePolicy = secureShare.GetEffectivePolicy("x@" + kv.Key)
                    }),
                Accounts = ov.Accounts.Where(kv => allowed is null || allowed.Contains(DomainOf(kv.Key)))
                    .Select(kv => new {
                        Account = kv.Key, Overrides = kv.Value, EffectivePolicy = secureShare.GetEffectivePolicy(kv.Key)
                    })
            });
        });

        // GET einer einzelnen Override-Richtlinie (für das Bearbeitungs-Formular).
        adminGroup.MapGet("/overrides/{scope}/{key}", async (
            string scope,
            string key,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Any scope other than "account", in any letter case, is handled as a domain here;
            // only the PUT route rejects other values.
            bool isAccount = scope.Equals("account", StringComparison.OrdinalIgnoreCase);
            // Keys are trimmed and lowercased before lookup and permission checks, so " Team.D "
            // becomes "team.d"; a null key becomes empty.
            string normKey = (key ?? string.Empty).Trim().ToLowerInvariant();
            var allowed = await GetAllowedDomainsAsync(admin, store, ct);
            // For an account, the domain after the last '@' must be allowed; for a domain, the key
            // itself must be. An account key without '@' yields an empty domain for this check.
            if (allowed is not null && !allowed.Contains(isAccount ? DomainOf(normKey) : normKey))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            var ov = secureShare.GetOverrides();
            // GetValueOrDefault returns null when no override exists, so AccountPolicy is null for
            // an unset entry. Despite its name, AccountPolicy holds the domain entry when the
            // scope is domain.
            var entry = isAccount
                ? ov.Accounts.GetValueOrDefault(normKey)
                : ov.Domains.GetValueOrDefault(normKey);
            string effectiveDomain = isAccount ? DomainOf(normKey) : normKey;
            // For an account, the response adds the parent domain's override and the policy an
            // address in that domain would get, which is what the account inherits. For a domain,
            // EffectivePolicy is the global policy and DomainPolicy is null.
            // EffectiveForManagedPrincipal is the result for the key itself.
            return Results.Ok(new
            {
                Policy = secureShare.GetPolicy(),
                EffectivePolicy = isAccount ? secureShare.GetEffectivePolicy("x@" + effectiveDomain) : secureShare.GetPolicy(),
                DomainPolicy = isAccount ? ov.Domains.GetValueOrDefault(effectiveDomain) : null,
                AccountPolicy = entry,
                EffectiveForManagedPrincipal = secureShare.GetEffectivePolicy(isAccount ? normKey : "x@" + normKey)
            });
        });

        adminGroup.MapPut("/overrides/{scope}/{key}", async (
            string scope,
            string key,
            UpdateSecureSharePolicyDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            bool isAccount = scope.Equals("account", StringComparison.OrdinalIgnoreCase);
            // Unlike the GET and DELETE routes, writes accept only "domain" or "account", in any
            // letter case, and answer 400 INVALID_SCOPE for anything else.
            if (!isAccount && !scope.Equals("domain", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Scope muss 'domain' oder 'account' sein." });

            string normKey = (key ?? string.Empty).Trim().ToLowerInvariant();
            // dom is the domain the tenant permission check is made against.
            string dom = isAccount ? DomainOf(normKey) : normKey;
            // Rejects an empty key, an account key with an empty domain part such as "user@", and
            // an account key without '@'. The messages are fixed German texts, not localized ones.
            if (normKey.Length == 0 || dom.Length == 0 || (isAccount && !normKey.Contains('@')))
                return Results.BadRequest(new { error = "INVALID_KEY", message = isAccount
                    ? "Bitte eine gültige Postfach-Adresse angeben."
                    : "Bitte eine gültige Domain angeben." });

            HashSet<string>? allowed = await GetAllowedDomainsAsync(admin, store, ct);
            // This is the same tenant check as on the read routes, but it runs only after the key
            // is validated, so a malformed key gets 400 before any 403.
            if (allowed is not null && !allowed.Contains(dom))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The override is written under the normalized key. The response carries the
            // recomputed effective policy for that account, or for an address in that domain, not
            // the stored override entry.
            var updated = await secureShare.SetOverrideAsync(isAccount, normKey, req, ct);
            return Results.Ok(new { success = true, overrides = secureShare.GetEffectivePolicy(isAccount ? normKey : "x@" + normKey) });
        });

        adminGroup.MapDelete("/overrides/{scope}/{key}", async (
            string scope,
            string key,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role != AdminRole.TenantAdmin && admin.Role != AdminRole.ServerAdmin)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            bool isAccount = scope.Equals("account", StringComparison.OrdinalIgnoreCase);
            string normKey = (key ?? string.Empty).Trim().ToLowerInvariant();
            var allowed = await GetAllowedDomainsAsync(admin, store, ct);
            if (allowed is not null && !allowed.Contains(isAccount ? DomainOf(normKey) : normKey))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Deletion passes null as the policy for this scope and key; an unrecognised scope is
            // handled as a domain, as in the GET route.
            await secureShare.SetOverrideAsync(isAccount, normKey, null, ct);
            // Success is reported without checking whether an override existed.
            return Results.Ok(new { success = true });
        });

        // Öffentliches Portal für Absender (Uploadanfrage) und Empfänger (normaler Transfer).
        app.MapGet("/secureshare/{token}", async (
            string token,
            HttpContext http,
            SecureShareService secureShare,
            UserLanguageService languages,
            CancellationToken ct) =>
        {
            // These headers forbid caching and indexing of a page whose HTML embeds the recipient
            // token and the sender's and recipient's addresses.
            http.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate";
            http.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
            // ResolveByRecipientToken returns both the transfer and the matching recipient grant;
            // if either is null, the token is treated as unknown.
            var (rec, grant) = secureShare.ResolveByRecipientToken(token);
            if (rec is null || grant is null)
            {
                // No transfer is known, so the error page language comes from the anonymous
                // request rather than from a transfer.
                string errLang = languages.ForAnonymous(http);
                return Results.Content(
                    RenderPortalErrorHtml(PT(errLang, "notFoundTitle"), PT(errLang, "notFoundText"), errLang),
                    "text/html; charset=utf-8",
                    Encoding.UTF8,
                    StatusCodes.Status404NotFound);
            }
            string remoteIp = ResolveClientIp(http);
            string userAgent = http.Request.Headers.UserAgent.ToString();
            // This call is made before RenderRecipientPortalHtml checks revocation and expiry, so
            // it also runs for revoked and expired links.
            await secureShare.RecordPortalOpenAsync(rec, grant, remoteIp, userAgent, ct);
            // The page is rendered in the transfer's language, and its footer shows the IP
            // resolved for this view.
            return Results.Content(RenderRecipientPortalHtml(rec, grant, remoteIp, secureShare.TransferLanguage(rec)), "text/html; charset=utf-8");
        });

        app.MapPost("/api/secureshare/public/{token}/verify", async (
            string token,
            VerifySecureSharePasswordDto req,
            HttpContext http,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (rec, grant) = secureShare.ResolveByRecipientToken(token);
            if (rec is null || grant is null)
                return Results.NotFound(new { error = "NOT_FOUND", message = PT(UiLanguages.FromAcceptLanguage((string?)http.Request.Headers.AcceptLanguage), "errLinkNotFound") });
            // From here on, messages use the transfer's language, not the visitor's browser
            // language.
            string lang = secureShare.TransferLanguage(rec);
            // Revocation of the whole transfer or of this recipient's grant is checked before
            // expiry, so a link that is both revoked and expired reports REVOKED.
            if (rec.IsRevoked || grant.IsRevoked)
                return Results.BadRequest(new { error = "REVOKED", message = PT(lang, "revokedText") });
            // A link counts as expired from the exact instant ExpiresAtUtc is reached, matching
            // the portal page's check.
            if (rec.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                return Results.BadRequest(new { error = "EXPIRED", message = PT(lang, "errLinkExpired") });

            string ip = ResolveClientIp(http);
            string ua = http.Request.Headers.UserAgent.ToString();
            // The service checks the submitted password and records the attempt with IP and user
            // agent. For transfers without a password, the portal script sends an empty string
            // here. On failure, the service's message is returned unchanged.
            var (ok, message) = await secureShare.VerifyRecipientPasswordAndRecordAsync(rec, grant, req.Password, ip, ua, ct);
            if (!ok) return Results.BadRequest(new { error = "INVALID_PASSWORD", message });
            // Only after a successful check does the response reveal the message text, sender
            // details, limits and the file list filtered by FilesVisibleToRecipient. DownloadCount
            // shows this grant's downloads so far.
            return Results.Ok(new
            {
                success = true,
                rec.Mode,
                rec.Subject,
                rec.MessageText,
                rec.OwnerDisplayName,
                rec.OwnerEmail,
                grant.RecipientEmail,
                rec.ExpiresAtUtc,
                rec.MaxTotalSizeMb,
                rec.MaxSingleFileSizeMb,
                rec.MaxDownloadsPerRecipient,
                grant.DownloadCount,
                files = SecureShareService.FilesVisibleToRecipient(rec, grant)
                    .Select(f => new { f.FileId, f.FileName, f.ContentType, f.SizeBytes, f.Sha256Hex, f.UploadedBy, f.UploadedAtUtc })
                    .ToArray()
            });
        });

        app.MapPost("/api/secureshare/public/{token}/download/{fileId}", async (
            string token,
            string fileId,
            HttpContext http,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (rec, grant) = secureShare.ResolveByRecipientToken(token);
            // An unknown token gets a bare 404 with no body.
            if (rec is null || grant is null) return Results.NotFound();

            // The password may arrive as a form field, which is how the portal's hidden form posts
            // it, or as a JSON body with a password property. If it is absent, the password stays
            // empty.
            string pw = string.Empty;
            if (http.Request.HasFormContentType)
            {
                var form = await http.Request.ReadFormAsync(ct);
                pw = form["password"].ToString();
            }
            else
            {
                try
                {
                    // A body that is not valid JSON is ignored, and the request continues with an
                    // empty password.
                    var body = await http.Request.ReadFromJsonAsync<VerifySecureSharePasswordDto>(ct);
                    pw = body?.Password ?? string.Empty;
                }
                catch
                {
                    // Kein lesbarer Body: ohne Passwort weiter.
                }
            }

            string ip = ResolveClientIp(http);
            string ua = http.Request.Headers.UserAgent.ToString();
            // The password is passed to the service again on every download rather than relying on
            // the earlier verify request. The portal script posts fileId "all.zip" for its
            // download-all button.
            var (ok, error, data, contentType, fileName) = await secureShare.DownloadFileForRecipientAsync(rec, grant, fileId, pw, ip, ua, ct);
            // Any refusal, including a wrong password, becomes 400 DOWNLOAD_DENIED carrying the
            // service's message.
            if (!ok || data is null) return Results.BadRequest(new { error = "DOWNLOAD_DENIED", message = error });
            return UntrustedFileResults.Download(data, fileName, contentType, "download.bin");
        });

        app.MapPost("/api/secureshare/public/{token}/upload", async (
            string token,
            HttpContext http,
            SecureShareService secureShare,
            CancellationToken ct) =>
        {
            var (rec, grant) = secureShare.ResolveByRecipientToken(token);
            if (rec is null || grant is null)
                return Results.NotFound(new { error = "NOT_FOUND", message = PT(UiLanguages.FromAcceptLanguage((string?)http.Request.Headers.AcceptLanguage), "errUploadLinkNotFound") });
            string lang = secureShare.TransferLanguage(rec);
            if (rec.IsRevoked || grant.IsRevoked)
                return Results.BadRequest(new { error = "REVOKED", message = PT(lang, "errUploadRevoked") });
            if (rec.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                return Results.BadRequest(new { error = "EXPIRED", message = PT(lang, "errUploadExpired") });
            // The checks run in a fixed order, revoked, then expired, then mode, each with its own
            // localized error. Only transfers in UploadRequest mode, compared case-insensitively,
            // accept uploads.
            if (!string.Equals(rec.Mode, "UploadRequest", StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "INVALID_MODE", message = PT(lang, "errNotUploadLink") });

            string ip = ResolveClientIp(http);
            string ua = http.Request.Headers.UserAgent.ToString();
            bool pwVerified = false;
            // passwordSettled starts true when the transfer has no password hash; otherwise only a
            // correct header password settles it.
            bool passwordSettled = string.IsNullOrWhiteSpace(rec.PasswordHashHex);
            // The header password is checked before any request body is read, so a wrong password
            // is refused without parsing the uploaded data.
            string? headerPassword = DecodeSharePasswordHeader(http);
            if (headerPassword is not null && !passwordSettled)
            {
                // A failed header check ends the request with 400 INVALID_PASSWORD and the
                // service's message.
                var (pwOk, pwMessage) = await secureShare.VerifyRecipientPasswordAndRecordAsync(rec, grant, headerPassword, ip, ua, ct);
                if (!pwOk) return Results.BadRequest(new { error = "INVALID_PASSWORD", message = pwMessage });
                // pwVerified tells UploadFilesFromRecipientAsync that the header password has
                // already passed. It stays false when the header is missing or malformed, or when
                // the transfer has no password.
                pwVerified = true;
                passwordSettled = true;
            }

            // Body-Limit erst anheben, wenn kein Passwort nötig ist oder es bereits geprüft wurde.
            if (passwordSettled)
            {
                // The body limit is raised to 120 MiB, which is 125,829,120 bytes, only when no
                // password is needed or the header password passed; otherwise the server's default
                // limit applies while the JSON is read. When the feature is absent or already
                // read-only, nothing changes.
                var sizeFeature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (sizeFeature is not null && !sizeFeature.IsReadOnly)
                    sizeFeature.MaxRequestBodySize = 120L * 1024 * 1024;
            }

            // The counter is raised before the limit check, so a rejected request also counts
            // until its finally block lowers the counter again. For example, with two uploads
            // running the value becomes 3, which exceeds 2 and yields 429, and the finally block
            // brings it back to 2.
            int inFlight = UploadsInFlight.AddOrUpdate(grant.Token, 1, (_, n) => n + 1);
            try
            {
                if (inFlight > MaxConcurrentUploadsPerToken)
                    return Results.Json(new { error = "TOO_MANY_REQUESTS", message = PT(lang, "errUploadRunning") }, statusCode: StatusCodes.Status429TooManyRequests);

                ExternalSecureShareUploadDto? payload;
                try
                {
                    // The whole body is deserialized at once, with file contents carried as Base64
                    // strings inside the JSON, as the portal script sends them.
                    payload = await http.Request.ReadFromJsonAsync<ExternalSecureShareUploadDto>(ct);
                }
                catch
                {
                    // Any exception while reading or parsing the body becomes 400 INVALID_PAYLOAD.
                    return Results.BadRequest(new { error = "INVALID_PAYLOAD", message = PT(lang, "errInvalidPayload") });
                }
                // A JSON null body is reported separately, as an empty upload.
                if (payload is null)
                    return Results.BadRequest(new { error = "INVALID_PAYLOAD", message = PT(lang, "errEmptyUpload") });

                // A missing body password and a null file list default to empty values. Together
                // with pwVerified, the service decides whether the upload is accepted and which
                // files it stores.
                var (ok, error, message, stored) = await secureShare.UploadFilesFromRecipientAsync(
                    rec,
                    grant,
                    payload.Password ?? string.Empty,
                    payload.Files ?? Array.Empty<SecureShareFileInputDto>(),
                    ip,
                    ua,
                    ct,
                    pwVerified);
                if (!ok) return Results.BadRequest(new { error = error ?? "UPLOAD_FAILED", message });
                // stored may be null, in which case it counts as zero files.
                return UploadOk(rec, grant, ip, stored?.Count ?? 0);
            }
            finally
            {
                // Decrements with a floor of zero, so the counter never goes negative; if the
                // entry has vanished in the meantime, AddOrUpdate inserts 0.
                UploadsInFlight.AddOrUpdate(grant.Token, 0, (_, n) => Math.Max(0, n - 1));
                // Removal uses the key-and-value overload, which deletes the entry only if it
                // still holds 0, so an upload that incremented it between these two calls keeps
                // its count.
                if (UploadsInFlight.TryGetValue(grant.Token, out int left) && left == 0)
                    UploadsInFlight.TryRemove(new KeyValuePair<string, int>(grant.Token, 0));
            }
        });
    }

    private static string DomainOf(string address)
    {
        // Splits at the last '@', so "a@b@d" gives "d". Without '@' the result is an empty string.
        // Letter case is left unchanged here because callers lowercase the key beforehand.
        int at = address.LastIndexOf('@');
        return at < 0 ? string.Empty : address[(at + 1)..];
    }

    private static async Task<HashSet<string>?> GetAllowedDomainsAsync(Principal admin, IMailStore store, CancellationToken ct)
    {
        // null stands for no domain restriction, and every caller treats a null set as allowing
        // any key.
        if (admin.Role == AdminRole.ServerAdmin) return null;
        var domains = await store.ListDomainsAsync(admin.TenantId, ct);
        // Names are lowercased and also compared case-insensitively, so a key matches in either
        // case.
        return domains.Select(d => d.Name.ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Full owner and admin view of a transfer: recipient tokens, share URLs, per-recipient open,
    /// download and upload counters with IPs, failed password attempts, and the audit log sorted
    /// oldest first. Several values appear under two names each (MessageText and Note,
    /// GeneratedPasswordHint and GeneratedPassword, IsRevoked and Revoked, TotalFileSizeBytes and
    /// TotalBytes, UploadedBy and UploadedBy2, RecipientEmail and Email, ShareUrl and Url). Expired
    /// is computed at projection time, and Files lists every file, not the per-recipient subset the
    /// portal shows.
    /// </summary>
    private static object ProjectTransferForOwner(SecureShareTransferRecord r) => new
    {
        TransferId = r.Id,
        r.Mode,
        r.Subject,
        r.MessageText,
        Note = r.MessageText,
        r.OwnerEmail,
        r.OwnerDisplayName,
        GeneratedPassword = r.GeneratedPasswordHint,
        r.GeneratedPasswordHint,
        r.CreatedAtUtc,
        ExpiresAtUtc = r.ExpiresAtUtc,
        r.MaxDownloadsPerRecipient,
        r.MaxTotalSizeMb,
        r.MaxSingleFileSizeMb,
        r.NotifyOnOpen,
        r.NotifyOnDownload,
        r.NotifyOnUpload,
        IsRevoked = r.IsRevoked,
        Revoked = r.IsRevoked,
        Expired = r.ExpiresAtUtc <= DateTimeOffset.UtcNow,
        TotalFileSizeBytes = r.Files.Sum(f => f.SizeBytes),
        TotalBytes = r.Files.Sum(f => f.SizeBytes),
        Files = r.Files.Select(f => new
        {
            f.FileId,
            f.FileName,
            f.ContentType,
            f.SizeBytes,
            f.Sha256Hex,
            UploadedBy = f.UploadedBy,
            UploadedBy2 = f.UploadedBy,
            f.UploadedFromIp,
            f.UploadedAtUtc
        }).ToArray(),
        Recipients = r.Recipients.Select(g => new
        {
            g.RecipientEmail,
            Email = g.RecipientEmail,
            g.Token,
            Url = g.ShareUrl,
            g.ShareUrl,
            g.FirstOpenedAtUtc,
            g.FirstOpenedIp,
            g.LastOpenedAtUtc,
            g.LastOpenedIp,
            g.OpenCount,
            g.FirstDownloadedAtUtc,
            g.FirstDownloadedIp,
            g.LastDownloadedAtUtc,
            g.LastDownloadedIp,
            g.DownloadCount,
            g.UploadCount,
            g.UploadedBytesTotal,
            g.LastUploadedAtUtc,
            g.LastUploadedIp,
            g.FailedPasswordAttempts,
            IsRevoked = g.IsRevoked,
            Revoked = g.IsRevoked
        }).ToArray(),
        AuditLog = r.AuditLog.OrderBy(a => a.TimestampUtc).ToArray()
    };

    /// <summary>
    /// Wer darf ein Transfer/einen Upload-Request verwalten (anzeigen, herunterladen,
    /// PDF holen, widerrufen, löschen)? Absender selbst, Serveradmin, oder TenantAdmin
    /// innerhalb seines eigenen TenantId-Scopes.
    /// </summary>
    public static bool MayManageTransfer(Principal user, SecureShareTransferRecord rec)
    {
        if (rec.OwnerPrincipalId == user.Id) return true;
        if (user.Role == AdminRole.ServerAdmin) return true;
        // Tenant admins are limited to transfers whose TenantId equals theirs; any other role that
        // is not the owner gets false.
        return user.Role == AdminRole.TenantAdmin && rec.TenantId == user.TenantId;
    }

    private static string ResolveClientIp(HttpContext http)
    {
        IPAddress? raw = http.Connection.RemoteIpAddress;
        // When the connection exposes no remote address, the loopback address is returned instead
        // of an empty string.
        if (raw is null) return "127.0.0.1";
        // An IPv4 client seen through a dual-stack socket arrives as an IPv4-mapped IPv6 address
        // and is converted to plain dotted IPv4 form. Only the connection address is used;
        // forwarding headers are not read here.
        if (raw.IsIPv4MappedToIPv6) raw = raw.MapToIPv4();
        return raw.ToString();
    }

    private static string ResolvePublicBaseUrl(HttpContext http, string fallbackHost)
    {
        string host = http.Request.Host.HasValue ? http.Request.Host.Value : fallbackHost;
        bool https = http.Request.IsHttps ||
                     string.Equals((string?)http.Request.Headers["X-Forwarded-Proto"], "https", StringComparison.OrdinalIgnoreCase);
        string scheme = https ? "https" : http.Request.Scheme;
        return $"{scheme}://{host}";
    }

    /// <summary>
    /// Standalone page for unknown, revoked or expired links. The $$$ raw string makes triple
    /// braces the interpolation marker, so the single braces of the inlined CSS stay literal.
    /// Title, message and footer text are HTML-encoded, while lang is inserted as given and also
    /// selects dir="rtl" for right-to-left languages.
    /// </summary>
    private static string RenderPortalErrorHtml(string title, string message, string lang = "de")
    {
        return $$$"""
<!doctype html>
<html lang="{{{lang}}}" dir="{{{(UiLanguages.Get(lang).RightToLeft ? "rtl" : "ltr")}}}">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <meta name="color-scheme" content="light dark" />
  <meta name="robots" content="noindex,nofollow" />
  <title>{{{WebUtility.HtmlEncode(title)}}} · evribex Encrypted File Share</title>
  <script src="/shared/public-theme.js?v=3"></script><style>{{{PortalCss}}}</style>
</head>
<body>
  <div class="wrap">
    <div class="top">
      <div class="brand">
        <svg class="logo" viewBox="0 0 450 142.9" width="132" height="42" role="img" aria-label="evribex"><use href="/shared/brand.svg?v=6#evribex-wordmark"></use></svg>
        <span class="brand-sep"></span>
        <span><b>Encrypted File Share</b><small>Confidential &amp; Secure Transfer</small></span>
      </div>
      <button type="button" id="nxPublicThemeBtn" class="nx-pub-theme-btn"></button>
    </div>
    <div class="card"><div class="bd center">
      <div class="mk"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#lock></use></svg></div>
      <h1>{{{WebUtility.HtmlEncode(title)}}}</h1>
      <p style="color:var(--mute);margin:0">{{{WebUtility.HtmlEncode(message)}}}</p>
    </div>
    <div class="ft">
      <span><svg class=ico aria-hidden=true><use href=/shared/icons.svg#shield></use></svg> {{{WebUtility.HtmlEncode(PT(lang, "footerSovereign"))}}}</span>
      <span>evribex · Encrypted File Share</span>
    </div></div>
  </div>
</body>
</html>
""";
    }

    /// <summary>
    /// Builds the interactive recipient page. Revocation of the transfer or grant is checked before
    /// expiry, and either one returns the error page instead, so the interactive page is produced
    /// only for live links. Record values are HTML-encoded once here and then inserted into the
    /// template as they are.
    /// </summary>
    private static string RenderRecipientPortalHtml(SecureShareTransferRecord rec, SecureShareRecipientGrant grant, string viewerIp, string lang)
    {
        // H is for translated text placed into HTML.
        string H(string key, object? args = null) => WebUtility.HtmlEncode(PT(lang, key, args));
        // JsUi serializes the translated text as a JSON string literal, quotes included, so it can
        // be assigned directly to a script constant.
        string JsUi(string key, object? args = null) => JsonSerializer.Serialize(PT(lang, key, args));

        bool expired = rec.ExpiresAtUtc <= DateTimeOffset.UtcNow;
        bool revoked = rec.IsRevoked || grant.IsRevoked;
        bool uploadMode = string.Equals(rec.Mode, "UploadRequest", StringComparison.OrdinalIgnoreCase);
        // A transfer counts as password-protected when it has a non-blank password hash. This
        // decides whether the gate box is shown and sets the script's HAS_PASSWORD flag.
        bool passwordRequired = !string.IsNullOrWhiteSpace(rec.PasswordHashHex);

        if (revoked) return RenderPortalErrorHtml(PT(lang, "revokedTitle"), PT(lang, "revokedText"), lang);
        // The expiry date in the notice is formatted for the transfer's language.
        if (expired) return RenderPortalErrorHtml(PT(lang, "expiredTitle"), PT(lang, "expiredText", new { date = SecureShareMailRenderer.FormatDate(lang, rec.ExpiresAtUtc) }), lang);

        // The token is HTML-encoded and then placed inside a JavaScript string literal in the
        // script block.
        string token = WebUtility.HtmlEncode(grant.Token);
        string subject = WebUtility.HtmlEncode(rec.Subject);
        string ownerName = WebUtility.HtmlEncode(rec.OwnerDisplayName);
        string ownerEmail = WebUtility.HtmlEncode(rec.OwnerEmail);
        string recipientEmail = WebUtility.HtmlEncode(grant.RecipientEmail);
        string expiresAt = SecureShareMailRenderer.FormatDate(lang, rec.ExpiresAtUtc);
        // kindLabel mixes fixed SVG markup with encoded text, so it is inserted into the chip
        // without further encoding. The count shown is the number of files on the transfer.
        string kindLabel = uploadMode
            ? $"<svg class=ico aria-hidden=true><use href=/shared/icons.svg#inbox></use></svg> {H("kindUpload")}"
            : $"<svg class=ico aria-hidden=true><use href=/shared/icons.svg#package></use></svg> {H("kindFiles", new { n = rec.Files.Count })}";

        // unlockPortal posts the typed password to verify, keeps it in verifiedPassword on success
        // and renders the returned files; without a password it runs at once with an empty string.
        // Downloads submit a hidden form POST carrying the password, using "all.zip" for the
        // download-all button. Uploads read each file as a data URL, keep the Base64 after the
        // comma, and send the password both in the JSON body and as the X-SecureShare-Password
        // header, Base64 over UTF-8 bytes. fmtSize shows 1048576 bytes as "1.00 MB". The
        // uploadDone text keeps literal {count} and {ip} tokens, filled in from the response.
        return $$$"""
<!doctype html>
<html lang="{{{lang}}}" dir="{{{(UiLanguages.Get(lang).RightToLeft ? "rtl" : "ltr")}}}">
<head>
  <meta charset="utf-8" />
  <meta name="viewport" content="width=device-width, initial-scale=1" />
  <meta name="color-scheme" content="light dark" />
  <meta name="robots" content="noindex,nofollow" />
  <title>{{{subject}}} · evribex Encrypted File Share</title>
  <script src="/shared/public-theme.js?v=3"></script><style>{{{PortalCss}}}</style>
</head>
<body>
  <div class="wrap">
    <div class="top">
      <div class="brand">
        <svg class="logo" viewBox="0 0 450 142.9" width="132" height="42" role="img" aria-label="evribex"><use href="/shared/brand.svg?v=6#evribex-wordmark"></use></svg>
        <span class="brand-sep"></span>
        <span><b>Encrypted File Share</b><small>Confidential &amp; Secure Transfer</small></span>
      </div>
      <button type="button" id="nxPublicThemeBtn" class="nx-pub-theme-btn"></button>
    </div>

    <div class="card">
      <div class="hd">
        <div class="from">{{{H("from")}}} <strong>{{{ownerName}}}</strong> &lt;{{{ownerEmail}}}&gt; {{{H("for")}}} <strong>{{{recipientEmail}}}</strong></div>
        <h1>{{{subject}}}</h1>
        <div class="chips">
          <span class="chip">{{{kindLabel}}}</span>
          <span class="chip"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#clock></use></svg> {{{H("validUntil", new { date = expiresAt })}}}</span>
          <span class="chip ok"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#lock></use></svg> AES-256-GCM · TLS</span>
        </div>
      </div>

      <div class="bd">
        <div id="pwGateBox" class="{{{(passwordRequired ? "" : "hidden")}}}">
          <label class="lbl" for="csPasswordInput">{{{H(uploadMode ? "pwLabelUpload" : "pwLabelFiles")}}}</label>
          <div class="row">
            <input id="csPasswordInput" type="password" autocomplete="off" placeholder="{{{H("pwPlaceholder")}}}" autofocus />
            <button id="btnUnlockShare" type="button" class="btn"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#unlock></use></svg> {{{H("unlock")}}}</button>
          </div>
          <div id="pwErrorMsg" class="err"></div>
          <div class="hint">{{{H("pwHint")}}}</div>
        </div>

        <div id="unlockedBox" class="hidden">
          <div id="senderNoteBox" class="note hidden"></div>

          <div id="downloadSection" class="{{{(uploadMode ? "hidden" : "")}}}">
            <div class="sec-h">
              <h2>{{{H("filesHeading")}}}</h2>
              <button id="btnDownloadAllZip" type="button" class="btn sm"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#package></use></svg> {{{H("zipAll")}}}</button>
            </div>
            <div id="filesListContainer"></div>
          </div>

          <div id="uploadSection" class="{{{(uploadMode ? "" : "hidden")}}}">
            <label class="drop" id="csDrop">
              <div class="big"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#send></use></svg></div>
              <b>{{{H("dropTitle")}}}</b>
              <small>{{{H("dropLimits", new { total = rec.MaxTotalSizeMb, single = rec.MaxSingleFileSizeMb })}}}</small>
              <input id="csUploadInput" type="file" multiple class="hidden" />
            </label>
            <div id="uploadSelectedList" style="margin-top:10px"></div>
            <button id="btnSubmitUpload" type="button" class="btn full" style="margin-top:6px"><svg class=ico aria-hidden=true><use href=/shared/icons.svg#lock></use></svg> {{{H("sendTo", new { name = rec.OwnerDisplayName })}}}</button>
            <div id="uploadErr" class="err"></div>
            <div id="uploadSuccessBanner" class="ok"></div>
            <div class="sec-h" style="margin-top:20px"><h2>{{{H("yourUploads")}}}</h2></div>
            <div id="uploadedListContainer"></div>
          </div>
        </div>
      </div>

      <div class="ft">
        <span><svg class=ico aria-hidden=true><use href=/shared/icons.svg#shield></use></svg> {{{H("footerLogged", new { ip = viewerIp })}}}</span>
        <span>evribex · Encrypted File Share</span>
      </div>
    </div>
  </div>

  <script>
    const TOKEN = "{{{token}}}";
    const IS_UPLOAD = {{{(uploadMode ? "true" : "false")}}};
    const HAS_PASSWORD = {{{(passwordRequired ? "true" : "false")}}};
    const NO_UPLOADS = {{{JsUi("noUploadsYet")}}};
    const TX = { enterPassword: {{{JsUi("enterPassword")}}}, invalidPassword: {{{JsUi("invalidPassword")}}}, noFiles: {{{JsUi("noFiles")}}},
      download: {{{JsUi("download")}}}, selectFirst: {{{JsUi("selectFirst")}}}, uploading: {{{JsUi("uploading")}}}, uploadFailed: {{{JsUi("uploadFailed")}}},
      uploadDone: {{{JsUi("uploadDone", new { count = "{count}", ip = "{ip}" })}}} };
    let verifiedPassword = "";
    let pendingUploadFiles = [];
    const esc = s => String(s ?? '').replace(/[&<>"']/g, c => ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
    function fmtSize(b) {
      if (b >= 1048576) return (b / 1048576).toFixed(2) + " MB";
      if (b >= 1024) return (b / 1024).toFixed(1) + " KB";
      return b + " B";
    }
    function iconFor(n) {
      const e = (n.split('.').pop() || '').toLowerCase();
      if (['jpg','jpeg','png','gif','webp','svg','heic'].includes(e)) return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#image></use></svg>';
      if (['mp4','mov','avi','mkv','webm'].includes(e)) return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#film></use></svg>';
      if (['zip','7z','rar','gz','tar'].includes(e)) return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#archive></use></svg>';
      if (['xls','xlsx','csv'].includes(e)) return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#chart></use></svg>';
      if (e === 'pdf') return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#file-text></use></svg>';
      return '<svg class=ico aria-hidden=true><use href=/shared/icons.svg#file></use></svg>';
    }

    async function unlockPortal() {
      const pw = document.getElementById('csPasswordInput').value.trim();
      const errEl = document.getElementById('pwErrorMsg');
      const btn = document.getElementById('btnUnlockShare');
      errEl.style.display = 'none';
      if (HAS_PASSWORD && !pw) { errEl.textContent = TX.enterPassword; errEl.style.display = 'block'; return; }
      btn.disabled = true;
      try {
        const res = await fetch(`/api/secureshare/public/${encodeURIComponent(TOKEN)}/verify`, {
          method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ password: pw })
        });
        const data = await res.json().catch(() => ({}));
        if (!res.ok) {
          document.getElementById('pwGateBox').classList.remove('hidden');
          errEl.textContent = data.message || TX.invalidPassword;
          errEl.style.display = 'block';
          return;
        }
        verifiedPassword = pw;
        document.getElementById('pwGateBox').classList.add('hidden');
        document.getElementById('unlockedBox').classList.remove('hidden');
        if (data.messageText) {
          const nb = document.getElementById('senderNoteBox');
          nb.textContent = data.messageText;
          nb.classList.remove('hidden');
        }
        renderFiles(data.files || [], IS_UPLOAD ? 'uploadedListContainer' : 'filesListContainer');
      } finally { btn.disabled = false; }
    }

    function renderFiles(files, boxId) {
      const box = document.getElementById(boxId);
      if (!box) return;
      if (!files.length) { box.innerHTML = `<div class="hint">${esc(IS_UPLOAD ? NO_UPLOADS : TX.noFiles)}</div>`; return; }
      box.innerHTML = files.map(f => `
        <div class="file">
          <div class="ic">${iconFor(f.fileName || '')}</div>
          <div class="meta"><div class="nm" title="${esc(f.fileName)}">${esc(f.fileName)}</div>
            <div class="sub">${fmtSize(f.sizeBytes)} · SHA-256 ${esc((f.sha256Hex || '').slice(0, 16))}...</div></div>
          <button type="button" class="btn sec sm" data-fid="${esc(f.fileId)}"><svg class="ico" aria-hidden="true"><use href="/shared/icons.svg#download"></use></svg> ${esc(TX.download)}</button>
        </div>`).join('');
      box.querySelectorAll('[data-fid]').forEach(b => b.onclick = () => triggerPostDownload(b.dataset.fid));
    }

    function triggerPostDownload(fileId) {
      const form = document.createElement('form');
      form.method = 'POST';
      form.action = `/api/secureshare/public/${encodeURIComponent(TOKEN)}/download/${encodeURIComponent(fileId)}`;
      const inp = document.createElement('input');
      inp.type = 'hidden'; inp.name = 'password'; inp.value = verifiedPassword;
      form.appendChild(inp);
      document.body.appendChild(form);
      form.submit();
      form.remove();
    }

    function setPending(list) {
      pendingUploadFiles = list;
      document.getElementById('uploadSelectedList').innerHTML = list.map(f =>
        `<div class="file"><div class="ic">${iconFor(f.name)}</div><div class="meta"><div class="nm">${esc(f.name)}</div><div class="sub">${fmtSize(f.size)}</div></div></div>`).join('');
    }

    document.getElementById('btnUnlockShare')?.addEventListener('click', unlockPortal);
    document.getElementById('csPasswordInput')?.addEventListener('keydown', e => { if (e.key === 'Enter') unlockPortal(); });
    document.getElementById('btnDownloadAllZip')?.addEventListener('click', () => triggerPostDownload('all.zip'));
    document.getElementById('csUploadInput')?.addEventListener('change', ev => setPending(Array.from(ev.target.files || [])));
    const drop = document.getElementById('csDrop');
    if (drop) {
      drop.addEventListener('dragover', e => { e.preventDefault(); drop.classList.add('on'); });
      drop.addEventListener('dragleave', () => drop.classList.remove('on'));
      drop.addEventListener('drop', e => { e.preventDefault(); drop.classList.remove('on'); setPending(Array.from(e.dataTransfer?.files || [])); });
    }

    document.getElementById('btnSubmitUpload')?.addEventListener('click', async () => {
      const errEl = document.getElementById('uploadErr');
      errEl.style.display = 'none';
      if (!pendingUploadFiles.length) { errEl.textContent = TX.selectFirst; errEl.style.display = 'block'; return; }
      const btn = document.getElementById('btnSubmitUpload');
      const orig = btn.innerHTML;
      btn.disabled = true;
      btn.textContent = TX.uploading;
      try {
        const encoded = [];
        for (const f of pendingUploadFiles) {
          const b64 = await new Promise((resolve, reject) => {
            const r = new FileReader();
            r.onload = () => resolve(String(r.result || '').split(',')[1] || '');
            r.onerror = reject;
            r.readAsDataURL(f);
          });
          encoded.push({ fileName: f.name, contentType: f.type || 'application/octet-stream', contentBase64: b64 });
        }
        const headers = { 'Content-Type': 'application/json' };
        if (verifiedPassword) {
          headers['X-SecureShare-Password'] = btoa(Array.from(new TextEncoder().encode(verifiedPassword), b => String.fromCharCode(b)).join(''));
        }
        const res = await fetch(`/api/secureshare/public/${encodeURIComponent(TOKEN)}/upload`, {
          method: 'POST',
          headers,
          body: JSON.stringify({ password: verifiedPassword, files: encoded })
        });
        const data = await res.json().catch(() => ({}));
        if (!res.ok) {
          errEl.textContent = data.message || TX.uploadFailed;
          errEl.style.display = 'block';
        } else {
          const banner = document.getElementById('uploadSuccessBanner');
          banner.textContent = TX.uploadDone.replace('{count}', String(data.uploadedCount)).replace('{ip}', String(data.recordedIp));
          banner.style.display = 'block';
          setPending([]);
          const input = document.getElementById('csUploadInput');
          if (input) input.value = '';
          // The response lists everything this recipient may see, including the files just uploaded
          renderFiles(data.files || [], 'uploadedListContainer');
        }
      } finally {
        btn.disabled = false;
        btn.innerHTML = orig;
      }
    });

    if (!HAS_PASSWORD) unlockPortal();
  </script>
</body>
</html>
""";
    }
}
