/*
 * Maps the HTTP side of mail encryption and signing as ASP.NET Core minimal-API routes: owner
 * routes under /api/mail/crypto, admin routes under /api/admin/crypto, and public Web Key
 * Directory routes under /.well-known/openpgpkey. Owner handlers first resolve the logged-in
 * principal and return 401 without one, then hand the work to MailCryptoService and turn its
 * results into HTTP answers: a null result becomes a JSON error or 404. Private-key exports must
 * first pass ConfirmPrivateExportAsync, which keeps a per-account failure counter in a static
 * dictionary shared by all requests. Admin handlers change the policy through mutator callbacks
 * passed to UpdatePolicyAsync and render it with PolicyJson, which can filter domain rows by
 * tenant.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.MailCrypto;
using Evribex.Server.Auth;
using Evribex.Server.Services.Crypto;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// E-Mail-Verschlüsselung &amp; Signaturen (S/MIME, OpenPGP, WKD): Endpunkte für Webmail-Inhaber,
/// Admin-Richtlinien und die öffentliche Web Key Directory. Der Export privater Schlüssel steht
/// hinter Re-Auth: eingeloggter Inhaber selbst mit Kontopasswort bzw. WebAuthn Step-up.
/// </summary>
public static class MailCryptoEndpoints
{
    /// <summary>
    /// Registers all three route sets on the given builder. Each Map method adds its routes on its
    /// own, so this only needs to run once, during startup route setup.
    /// </summary>
    public static void MapMailCryptoEndpoints(this IEndpointRouteBuilder app)
    {
        MapWebmail(app);
        MapAdmin(app);
        MapWkd(app);
    }

    // Fehlversuche der Re-Auth beim privaten Schlüsselexport pro Konto: nach 5 Fehlversuchen
    // ist der Export 15 Minuten gesperrt.
    private static readonly ConcurrentDictionary<Guid, (int Count, DateTimeOffset Window)> ExportFailures = new();

    /// <summary>
    /// Shared error shape for this class: a JSON body with an error code and a readable message,
    /// and status 400 unless the caller passes another status such as 403, 404 or 429.
    /// </summary>
    private static IResult Fail(string error, string message, int status = 400)
        => Results.Json(new { error, message }, statusCode: status);

    // -----------------------------------------------------------------------------
    // Inhaber-Endpunkte (Webmail)
    // -----------------------------------------------------------------------------
    private static void MapWebmail(IEndpointRouteBuilder app)
    {
        // Every route in this group repeats the same opening: GetAuthenticatedPrincipalAsync, then
        // 401 when no principal comes back. A new route here needs the same two lines before it
        // touches the store or the service.
        var g = app.MapGroup("/api/mail/crypto");

        g.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                MailCryptoService crypto, CancellationToken ct) =>
        {
            // Only the principal is used. The second element of the returned tuple is discarded in
            // every owner handler.
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The overview is built for the resolved principal only. The route takes no
            // parameters, so a caller can never ask for another account's keys here.
            return Results.Ok(await crypto.OverviewAsync(p, ct));
        });

        // Einstellungen speichern und die aktualisierte Übersicht zurückgeben.
        g.MapPut("/settings", async (MailCryptoSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                      MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Settings are saved first and the overview is read afterwards, so the response
            // already reflects the new settings.
            await crypto.UpdateSettingsAsync(p, req, ct);
            return Results.Ok(await crypto.OverviewAsync(p, ct));
        });

        // ---- S/MIME -------------------------------------------------------------
        g.MapPost("/smime", async (MailCryptoSmimeImportDto req, HttpContext http, IMailStore store,
                                    WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The service returns a triple. When the result is null, err and msg are expected to
            // carry the error code and message for Fail, and the response is a 400.
            var (res, err, msg) = await crypto.ImportSmimeAsync(p, req, ct);
            return res is null ? Fail(err!, msg!) : Results.Ok(res);
        });

        g.MapDelete("/smime/{id}", async (string id, HttpContext http, IMailStore store,
                                           WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The delete result is a plain bool: true gives {ok:true}, and false gives 404 whether
            // the id is unknown or belongs to another key list.
            return await crypto.DeleteSmimeAsync(p, id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/smime/{id}/default", async (string id, HttpContext http, IMailStore store,
                                                 WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Same bool-to-404 mapping as delete. Choosing the default certificate is left
            // entirely to SetDefaultSmimeAsync.
            return await crypto.SetDefaultSmimeAsync(p, id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        // Öffentliches Zertifikat (DER) herunterladen.
        g.MapGet("/smime/{id}/certificate", async (string id, HttpContext http, IMailStore store,
                                                    WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A null result means no certificate with this id is found for the principal.
            // Otherwise the DER bytes go out as a download named by the service.
            var res = await crypto.ExportSmimeCertificateAsync(p, id, ct);
            return res is null ? Results.NotFound()
                                : Results.File(res.Value.Der, "application/pkix-cert", res.Value.FileName);
        });

        g.MapPost("/smime/{id}/export", async (string id, MailCryptoPrivateExportDto req, HttpContext http,
                                             IMailStore store, WebAuthnAndStepUpService auth,
                                             MailCryptoService crypto, CancellationToken ct) =>
        {
            // A PKCS#12 export returns the private key, so the re-auth gate runs after login and
            // before the service is called. A non-null gate result is sent back unchanged.
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var gate = await ConfirmPrivateExportAsync(p, req, crypto, auth, ct);
            if (gate is not null) return gate;
            // ExportPassword has already been checked by the gate to be at least 8 characters. It
            // is passed to the service, which builds the PKCS#12 file with it.
            var (der, name, err) = await crypto.ExportSmimePkcs12Async(p, id, req.ExportPassword, ct);
            if (der is null) return Results.NotFound(new { message = err });
            // The no-store header is set only on the success path, after the null check, so error
            // answers keep the default caching headers.
            http.Response.Headers.CacheControl = "no-store";
            return Results.File(der, "application/x-pkcs12", name);
        });

        // ---- OpenPGP ------------------------------------------------------------
        g.MapPost("/pgp/generate", async (MailCryptoPgpGenerateDto req, HttpContext http, IMailStore store,
                                           WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Key generation uses the same triple convention as the imports. Any service failure
            // becomes a 400 via Fail.
            var (res, err, msg) = await crypto.GeneratePgpAsync(p, req, ct);
            return res is null ? Fail(err!, msg!) : Results.Ok(res);
        });

        g.MapPost("/pgp/import", async (MailCryptoPgpImportDto req, HttpContext http, IMailStore store,
                                         WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Importing an OpenPGP key follows the same result and error mapping as S/MIME import.
            var (res, err, msg) = await crypto.ImportPgpAsync(p, req, ct);
            return res is null ? Fail(err!, msg!) : Results.Ok(res);
        });

        g.MapDelete("/pgp/{id}", async (string id, HttpContext http, IMailStore store,
                                         WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            return await crypto.DeletePgpAsync(p, id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/pgp/{id}/default", async (string id, HttpContext http, IMailStore store,
                                               WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Same bool-to-404 mapping as the S/MIME default route.
            return await crypto.SetDefaultPgpAsync(p, id, ct) ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapGet("/pgp/{id}/public", async (string id, HttpContext http, IMailStore store,
                                              WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The armored public key is text. It is turned into bytes with ASCII before the file
            // result is built, which assumes the armored output contains only ASCII characters.
            var res = await crypto.ExportPgpPublicAsync(p, id, ct);
            return res is null ? Results.NotFound()
                                : Results.File(System.Text.Encoding.ASCII.GetBytes(res.Value.Armored),
                                               "application/pgp-keys", res.Value.FileName);
        });

        g.MapPost("/pgp/{id}/export", async (string id, MailCryptoPrivateExportDto req, HttpContext http,
                                              IMailStore store, WebAuthnAndStepUpService auth,
                                              MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The secret-key export goes through the same gate as the PKCS#12 export, so policy,
            // confirmation, password length and lockout apply to both exports alike.
            var gate = await ConfirmPrivateExportAsync(p, req, crypto, auth, ct);
            if (gate is not null) return gate;
            var (secret, name, err) = await crypto.ExportPgpSecretAsync(p, id, req.ExportPassword, ct);
            if (secret is null) return Results.NotFound(new { message = err });
            http.Response.Headers.CacheControl = "no-store";
            // The armored secret text is sent as ASCII bytes with the same media type as the
            // public export. no-store was set just above.
            return Results.File(System.Text.Encoding.ASCII.GetBytes(secret), "application/pgp-keys", name);
        });

        // ---- Empfängerschlüssel-Liste ------------------------------------------
        g.MapPost("/contacts", async (MailCryptoContactImportDto req, HttpContext http, IMailStore store,
                                       WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Adds keys to the principal's collected recipient-key list. Failures map to 400 like
            // the other imports.
            var (res, err, msg) = await crypto.ImportCollectedAsync(p, req, ct);
            return res is null ? Fail(err!, msg!) : Results.Ok(res);
        });

        g.MapDelete("/contacts/{kind}/{fingerprint}", async (string kind, string fingerprint, HttpContext http,
                                                              IMailStore store, WebAuthnAndStepUpService auth,
                                                              MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A collected key is named by its kind plus its fingerprint, both taken from the path.
            // The bool result maps to {ok:true} or 404.
            return await crypto.DeleteCollectedAsync(p, kind, fingerprint, ct)
                ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        g.MapPost("/lookup", async (MailCryptoLookupDto req, HttpContext http, IMailStore store,
                                     WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A missing Address is sent to the service as an empty string rather than null. What
            // an empty address yields is up to LookupAsync.
            var (res, err, msg) = await crypto.LookupAsync(p, req.Address ?? string.Empty, ct);
            // Only the NOT_FOUND error code becomes 404. Every other lookup error code becomes
            // 400.
            return res is null ? Fail(err!, msg!, err == "NOT_FOUND" ? 404 : 400) : Results.Ok(res);
        });

        g.MapPost("/recipients", async (MailCryptoRecipientsDto req, HttpContext http, IMailStore store,
                                         WebAuthnAndStepUpService auth, MailCryptoService crypto, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A null address list becomes an empty array. req.Lookup is passed straight through to
            // CheckRecipientsAsync.
            var res = await crypto.CheckRecipientsAsync(p, req.Addresses ?? Array.Empty<string>(), req.Lookup, ct);
            // The two extra lists are derived from the same result. Example: a has S/MIME but no
            // PGP, and b has neither; then noSmime is [b] and noPgp is [a, b].
            return Results.Ok(new
            {
                recipients = res,
                noSmime = res.Where(r => !r.Smime).Select(r => r.Address),
                noPgp = res.Where(r => !r.Pgp).Select(r => r.Address),
            });
        });

        // ---- Signaturprüfung (Vertrauen zuordnen) -------------------------------
        g.MapPost("/messages/{messageId:guid}/trust-signer", async (Guid messageId, HttpContext http,
                                                                      IMailStore store, IBlobStore blobStore,
                                                                      WebAuthnAndStepUpService auth,
                                                                      MailCryptoService crypto, CancellationToken ct) =>
        {
            // Trusting a signer needs the stored raw message, so this handler takes IBlobStore in
            // addition to the usual services.
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var meta = await store.GetMessageByIdAsync(messageId, ct);
            // A message that belongs to another principal gets the same 404 as a missing one. The
            // blob is never opened for it.
            if (meta is null || meta.PrincipalId != p.Id) return Results.NotFound();
            // The blob is addressed by the SHA-256 hex stored in the message metadata. await using
            // keeps the stream open for MimeKit parsing and disposes it when the handler ends.
            await using var blob = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blob is null) return Results.NotFound();
            var mime = await MimeMessage.LoadAsync(blob, ct);
            // Both the stored metadata and the parsed MIME message are passed on. Finding the
            // signature and deciding trust is up to TrustSignerAsync.
            var (res, err, msg) = await crypto.TrustSignerAsync(p, meta, mime, ct);
            return res is null ? Fail(err!, msg!) : Results.Ok(res);
        });
    }

    // Re-Auth des privaten Schlüsselexports: der eingeloggte Inhaber selbst mit seinem Kontopasswort
    // bzw. WebAuthn Step-up. Fehlversuche werden gezählt.
    private static async Task<IResult?> ConfirmPrivateExportAsync(Principal p, MailCryptoPrivateExportDto req,
                                                                    MailCryptoService crypto, WebAuthnAndStepUpService auth,
                                                                    CancellationToken ct)
    {
        // The checks run in order from cheapest to costly. Policy, confirmation flag, password
        // length and an active lockout all reject the request before any credential is checked, so
        // none of them adds to the failure count.
        if (!crypto.PolicyFor(p).AllowPrivateKeyExport)
            return Fail("EXPORT_DISABLED", "Der Export privater Schlüssel ist vom Administrator deaktiviert.", 403);
        if (!req.Confirm)
            return Fail("CONFIRMATION_REQUIRED", "Bitte den Export des privaten Schlüssels ausdrücklich bestätigen.", 400);
        // Requires an export password of at least 8 characters. A 7-character password is rejected
        // with WEAK_EXPORT_PASSWORD before any credential check.
        if (string.IsNullOrEmpty(req.ExportPassword) || req.ExportPassword.Length < 8)
            return Fail("WEAK_EXPORT_PASSWORD", "Das Export-Passwort muss mindestens 8 Zeichen lang sein.", 400);
        // A lockout is in force only while both hold: at least 5 recorded failures, and a window
        // end still in the future. Once the window has passed, the next attempt goes through to
        // the credential check.
        if (ExportFailures.TryGetValue(p.Id, out var fail) && fail.Count >= 5 && fail.Window > DateTimeOffset.UtcNow)
            return Fail("TOO_MANY_ATTEMPTS", "Zu viele Fehlversuche. Bitte in 15 Minuten erneut versuchen.", 429);

        // Accounts with a stored password hash must send the current password, which is checked
        // with PasswordHasher.Verify. Accounts without one must send a step-up token. That token
        // is checked by ValidateAndConsumeStepUpAsync with the purpose string manage-mfa, and only
        // its IsValid flag is used.
        var ok = !string.IsNullOrEmpty(p.PasswordPhc)
            ? !string.IsNullOrEmpty(req.CurrentPassword)
              && PasswordHasher.Verify(req.CurrentPassword!, p.PasswordPhc!)
            : (await auth.ValidateAndConsumeStepUpAsync(p, "manage-mfa",
                req.StepUpToken, ct)).IsValid;
        if (!ok)
        {
            // The first failure stores (1, now+15 min). Each later failure moves the window end to
            // now+15 min and counts up, unless the old window has already ended, in which case the
            // count restarts at 1. Example: five failures each less than 15 minutes apart give
            // count 5, so the check above returns 429 until 15 minutes after the fifth failure.
            ExportFailures.AddOrUpdate(p.Id, _ => (1, DateTimeOffset.UtcNow.AddMinutes(15)),
                (_, old) => (old.Window < DateTimeOffset.UtcNow ? 1 : old.Count + 1,
                             DateTimeOffset.UtcNow.AddMinutes(15)));
            return Fail("REAUTH_FAILED", "Das Kontopasswort ist falsch.", 403);
        }

        // A successful re-auth clears the counter completely. The counter lives only in this
        // static dictionary, so it is per process and held in memory.
        ExportFailures.TryRemove(p.Id, out _);
        // Null means the gate passed. The callers treat any non-null result as the response to
        // send.
        return null;
    }

    // -----------------------------------------------------------------------------
    // Admin-Endpunkte
    // -----------------------------------------------------------------------------
    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        // Admin routes use AdminEndpoints.RequireAdminAsync with a required role. Reading the
        // policy and the per-domain rules names ComplianceAuditor, while global settings and
        // trusted roots name ServerAdmin.
        var g = app.MapGroup("/api/admin/crypto");

        g.MapGet("/policy", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                    MailCryptoService crypto, CancellationToken ct) =>
        {
            // Reading the policy names ComplianceAuditor as the role. The tuple gives either the
            // admin or a ready error response.
            var (admin, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (errRes is not null || admin is null) return errRes;
            // Server-Admins sehen alle Domain-Zeilen; Domain-Admins nur die ihres eigenen Mandanten.
            HashSet<string>? onlyDomains;
            if (admin.Role == AdminRole.ServerAdmin) onlyDomains = null;
            else
            {
                var own = await store.ListDomainsAsync(admin.TenantId, ct);
                // Domain names are lower-cased, and the set also ignores case. This lets
                // PolicyJson match them against the policy's domain keys, which the write routes
                // store in lower case.
                onlyDomains = own.Select(d => d.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            return Results.Ok(PolicyJson(crypto.Policy.Current, onlyDomains));
        });

        g.MapPut("/policy", async (MailCryptoAdminPolicyDto req, HttpContext http, IMailStore store,
                                    WebAuthnAndStepUpService auth, MailCryptoService crypto,
                                    CancellationToken ct) =>
        {
            // Only ServerAdmin may change the global policy, so the returned admin is not needed
            // here.
            var (_, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (errRes is not null) return errRes;
            // Der Keyserver wird vom Server selbst abgerufen und muss daher eine https-Adresse sein.
            var ks = req.KeyserverUrl;
            if (ks is { Length: > 0 })
            {
                // The URL is trimmed for this check and must be absolute https. An empty string
                // skips the check and is reset to the default below. A whitespace-only value has a
                // length above zero, trims to nothing, and fails here with INVALID_KEYSERVER.
                if (!Uri.TryCreate(ks.Trim(), UriKind.Absolute, out var ksUri) || ksUri.Scheme != Uri.UriSchemeHttps)
                    return Fail("INVALID_KEYSERVER", "Der Keyserver muss eine https-Adresse sein.", 400);
            }
            // The request is a partial update. Each flag that is null leaves its global setting as
            // it was, and only flags with a value overwrite the stored one.
            var state = await crypto.Policy.UpdatePolicyAsync(s =>
            {
                var g0 = s.Global;
                if (req.AllowSmime.HasValue) g0.AllowSmime = req.AllowSmime.Value;
                if (req.AllowPgp.HasValue) g0.AllowPgp = req.AllowPgp.Value;
                if (req.RequireSignature.HasValue) g0.RequireSignature = req.RequireSignature.Value;
                if (req.PublishWkd.HasValue) g0.PublishWkd = req.PublishWkd.Value;
                if (req.AllowKeyLookup.HasValue) g0.AllowKeyLookup = req.AllowKeyLookup.Value;
                if (req.AllowPrivateKeyExport.HasValue) g0.AllowPrivateKeyExport = req.AllowPrivateKeyExport.Value;
                // Leer = zurück auf die Default-Adresse.
                if (req.KeyserverUrl is not null)
                    g0.KeyserverUrl = string.IsNullOrWhiteSpace(req.KeyserverUrl)
                        ? "https://keys.openpgp.org"
                        : req.KeyserverUrl.Trim().TrimEnd('/');
                // The mutated state object is returned to UpdatePolicyAsync. Its return value is
                // what the response is rendered from.
                return s;
            }, ct);
            return Results.Ok(PolicyJson(state));
        });

        g.MapPut("/policy/domains/{domain}", async (string domain, MailCryptoDomainPolicyDto req, HttpContext http,
                                                     IMailStore store, WebAuthnAndStepUpService auth,
                                                     MailCryptoService crypto, CancellationToken ct) =>
        {
            var (admin, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (errRes is not null || admin is null) return errRes;
            // The domain from the path is trimmed and lower-cased before both the store lookup and
            // use as a policy key. Example: " Example.ORG " becomes "example.org".
            var d = domain.Trim().ToLowerInvariant();
            // Domain-Admins dürfen die Regeln NUR der Domains ihres eigenen Mandanten ändern (sonst 403).
            var md = await store.GetDomainByNameAsync(d, ct);
            // The domain must exist in the store before any rule can be set. Unknown names get 404
            // before the tenant check runs.
            if (md is null) return Fail("UNKNOWN_DOMAIN", "Diese Domain ist auf dem Server nicht angelegt.", 404);
            // Non-server admins may change only domains whose TenantId matches their own.
            if (admin.Role != AdminRole.ServerAdmin && md.TenantId != admin.TenantId)
                return Results.Json(new { error = "FORBIDDEN" }, statusCode: 403);
            var state = await crypto.Policy.UpdatePolicyAsync(s =>
            {
                // The whole domain row is replaced, not merged. A field left null in the request
                // becomes null in the row even if it had a value before.
                var nd = new MailCryptoDomainPolicy
                {
                    AllowSmime = req.AllowSmime, AllowPgp = req.AllowPgp,
                    RequireSignature = req.RequireSignature, PublishWkd = req.PublishWkd,
                };
                // A row with all four fields null is removed, not stored. The domain then falls
                // back fully to the global policy.
                if (nd.AllowSmime is null && nd.AllowPgp is null && nd.RequireSignature is null && nd.PublishWkd is null)
                    s.Domains.Remove(d);                               // alles "global" → Zeile entfernen
                else s.Domains[d] = nd;
                return s;
            }, ct);
            HashSet<string>? onlyDomains = null;
            // The response uses the same tenant filter as the GET route, so a domain admin sees
            // only their own rows after saving.
            if (admin.Role != AdminRole.ServerAdmin)
            {
                var own = await store.ListDomainsAsync(admin.TenantId, ct);
                onlyDomains = own.Select(x => x.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            return Results.Ok(PolicyJson(state, onlyDomains));
        });

        g.MapDelete("/policy/domains/{domain}", async (string domain, HttpContext http, IMailStore store,
                                                        WebAuthnAndStepUpService auth, MailCryptoService crypto,
                                                        CancellationToken ct) =>
        {
            var (admin, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (errRes is not null || admin is null) return errRes;
            var d = domain.Trim().ToLowerInvariant();
            var mdd = await store.GetDomainByNameAsync(d, ct);
            // The tenant check runs only when the domain is found in the store. The response is
            // 403 for a domain of another tenant.
            if (mdd is not null && admin.Role != AdminRole.ServerAdmin && mdd.TenantId != admin.TenantId)
                return Results.Json(new { error = "FORBIDDEN" }, statusCode: 403);
            // Removing a key that is not in the dictionary leaves the state as it was. The route
            // still answers with the current policy.
            var state = await crypto.Policy.UpdatePolicyAsync(s => { s.Domains.Remove(d); return s; }, ct);
            HashSet<string>? onlyDomains = null;
            if (admin.Role != AdminRole.ServerAdmin)
            {
                var own = await store.ListDomainsAsync(admin.TenantId, ct);
                onlyDomains = own.Select(x => x.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            return Results.Ok(PolicyJson(state, onlyDomains));
        });

        g.MapPost("/trusted-roots", async (MailCryptoTrustedRootDto req, HttpContext http, IMailStore store,
                                            WebAuthnAndStepUpService auth, MailCryptoService crypto,
                                            CancellationToken ct) =>
        {
            // Managing trusted roots needs ServerAdmin. The admin's Name is recorded as AddedBy
            // below.
            var (admin, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (errRes is not null)return errRes;
            IReadOnlyList<Org.BouncyCastle.X509.X509Certificate> certs;
            try
            {
                // Input containing a PEM BEGIN marker is passed to the parser as ASCII text bytes.
                // Anything else is read as Base64 DER, so stray characters raise FormatException.
                var pem = (req.Pem ?? string.Empty).Trim();
                var raw = pem.Contains("-----BEGIN", StringComparison.Ordinal)
                    ? System.Text.Encoding.ASCII.GetBytes(pem)
                    : Convert.FromBase64String(pem);
                certs = SmimeEngine.ParseCertificates(raw);
            }
            catch (Exception ex) when (ex is FormatException or MailCryptoException)
            {
                // Only FormatException and MailCryptoException are turned into
                // INVALID_CERTIFICATE. Other exceptions from parsing are not caught here.
                return Fail("INVALID_CERTIFICATE", "Das Zertifikat konnte nicht gelesen werden (PEM oder Base64-DER erwartet).", 400);
            }
            // BouncyCastle's GetBasicConstraints returns -1 for a non-CA certificate and the
            // path-length limit (zero or more) for a CA. Non-CA certificates in a bundle are
            // dropped without notice, and only a bundle with no CA at all is rejected.
            var cas = certs.Where(c => c.GetBasicConstraints() >= 0).ToList();          // CA-Zertifikate
            if (cas.Count == 0)
                return Fail("NOT_A_CA", "Das Zertifikat ist kein CA-Zertifikat (Basic Constraints: CA=true fehlt).", 400);
            var state = await crypto.Policy.UpdatePolicyAsync(s =>
            {
                foreach (var ca in cas)
                {
                    // Roots are deduplicated by their SHA-256 fingerprint. Posting the same bundle
                    // twice adds nothing the second time, and the route still returns 200.
                    var sha = SmimeEngine.Sha256Fingerprint(ca);
                    if (s.TrustedRoots.Any(r => r.Sha256 == sha)) continue;
                    s.TrustedRoots.Add(new MailCryptoTrustedRoot
                    {
                        Sha256 = sha, Subject = ca.SubjectDN.ToString(),
                        NotAfter = new DateTimeOffset(DateTime.SpecifyKind(ca.NotAfter, DateTimeKind.Utc)),
                        Der = Convert.ToBase64String(ca.GetEncoded()), AddedBy = admin!.Name,
                    });
                }
                return s;
            }, ct);
            return Results.Ok(PolicyJson(state));
        });

        g.MapDelete("/trusted-roots/{sha256}", async (string sha256, HttpContext http, IMailStore store,
                                                       WebAuthnAndStepUpService auth, MailCryptoService crypto,
                                                       CancellationToken ct) =>
        {
            var (_, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (errRes is not null) return errRes;
            var state = await crypto.Policy.UpdatePolicyAsync(s =>
            {
                // Roots are removed by a case-insensitive fingerprint match. If nothing matches,
                // the state is unchanged and the route still answers 200 with the policy.
                s.TrustedRoots.RemoveAll(r => r.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase));
                return s;
            }, ct);
            return Results.Ok(PolicyJson(state));
        });

        // Übersicht, welche Benutzer welche Schlüssel haben (Admin-Ansicht).
        g.MapGet("/users", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                   MailCryptoService crypto, CancellationToken ct) =>
        {
            var (admin, errRes) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
            if (errRes is not null) return errRes;
            // Reading the key overview needs only ComplianceAuditor. The admin is passed on so
            // AdminUsersAsync can decide which users to include.
            return Results.Ok(await crypto.AdminUsersAsync(admin!, ct));
        });
    }

    // Domain-Filter: onlyDomains null = alle Domain-Zeilen (Server-Admin); ein HashSet = nur die
    // Regelzeilen der eigenen Domains. Die globale Richtlinie ist immer enthalten.
    private static object PolicyJson(MailCryptoPolicyState s, HashSet<string>? onlyDomains = null) => new
    {
        global = s.Global,
        domains = s.Domains.Where(d => onlyDomains is null || onlyDomains.Contains(d.Key))
                           .OrderBy(d => d.Key, StringComparer.Ordinal)
                           .Select(d => new
                           {
                               domain = d.Key, allowSmime = d.Value.AllowSmime, allowPgp = d.Value.AllowPgp,
                               requireSignature = d.Value.RequireSignature, publishWkd = d.Value.PublishWkd,
                           }),
        trustedRoots = s.TrustedRoots.Select(r => new
        {
            sha256 = r.Sha256, subject = r.Subject, notAfter = r.NotAfter, addedBy = r.AddedBy, addedUtc = r.AddedUtc
        }),
    };

    // -----------------------------------------------------------------------------
    // WKD (öffentlich, kein Login)
    // -----------------------------------------------------------------------------

    // WKD-Antworten sind öffentlich: von jedem Origin abrufbar und eine Stunde cachebar.
    private static void TagWkd(HttpContext http)
    {
        // The headers are written before any lookup, so 404 answers also carry open CORS and
        // one-hour public caching.
        http.Response.Headers["Access-Control-Allow-Origin"] = "*";
        http.Response.Headers.CacheControl = "public, max-age=3600";
    }

    private static void MapWkd(IEndpointRouteBuilder app)
    {
        // Advanced Method: die Domain steht im Pfad.
        app.MapMethods("/.well-known/openpgpkey/{domain}/hu/{hash}", new[] { "GET", "HEAD" }, async (
            string domain, string hash, HttpContext http, MailCryptoService crypto, CancellationToken ct) =>
        {
            // Advanced method: the domain segment from the URL is passed as given, with no
            // trimming or lower-casing.
            return await WkdResult(http, domain, hash, crypto, ct);
        });

        // Direct Method: die Domain ergibt sich aus dem Host der Anfrage.
        app.MapMethods("/.well-known/openpgpkey/hu/{hash}", new[] { "GET", "HEAD" }, async (
            string hash, HttpContext http, MailCryptoService crypto, CancellationToken ct) =>
        {
            // Direct method: the domain is the request Host without its port, trimmed and
            // lower-cased, so the domain is set by whatever Host header the request arrives with.
            var host = (http.Request.Host.Host ?? string.Empty).Trim().ToLowerInvariant();
            return await WkdResult(http, host, hash, crypto, ct);
        });

        // WKD-Policy-Datei (leer, keine besonderen Optionen) für beide Methoden.
        app.MapMethods("/.well-known/openpgpkey/{domain}/policy", new[] { "GET", "HEAD" }, (string domain, HttpContext http) => { TagWkd(http); return Results.Text(string.Empty, "text/plain"); });
        // Both policy routes return an empty text body with the WKD headers. The domain segment of
        // the advanced route is not used.
        app.MapMethods("/.well-known/openpgpkey/policy", new[] { "GET", "HEAD" }, (HttpContext http) => { TagWkd(http); return Results.Text(string.Empty, "text/plain"); });
    }

    private static async Task<IResult> WkdResult(HttpContext http, string domain, string hash,
                                                  MailCryptoService crypto, CancellationToken ct)
    {
        // Headers are tagged first, so both the length rejection and a missing key return a 404
        // that can be cached and fetched from any origin.
        TagWkd(http);
        // Der WKD-Hash ist ein z-base-32-kodierter SHA-1 (32 Zeichen).
        if (hash.Length != 32)
            return Results.NotFound();
        // z-base-32 stores 5 bits per character, so a 160-bit SHA-1 takes exactly 32 characters;
        // any other length is refused without a lookup. The key, when found, is sent as raw
        // octet-stream bytes.
        var key = await crypto.GetWkdKeyAsync(domain, hash, ct);
        return key is null ? Results.NotFound() : Results.Bytes(key, "application/octet-stream");
    }
}
