/*
 * Maps the HTTP routes under /api/compliance/exports for creating, listing, reading, deleting,
 * downloading and verifying signed evidence export packages. Every route except the public-key one
 * first resolves the caller through HttpAuthHelper and then checks
 * EvidenceExportService.MayExport. Job responses are built by ViewAsync, which adds a download
 * link with a fresh token for completed, unexpired jobs. The download route accepts either that
 * token or a session caller. The verify route accepts either a JSON manifest and signature pair or
 * a raw ZIP body spooled to a temporary file, and writes an audit record of the outcome.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Compliance;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Protect;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>Signed, pull-based evidence export jobs (no email delivery).</summary>
public static class EvidenceExportEndpoints
{
    public static void MapEvidenceExportEndpoints(this IEndpointRouteBuilder app)
    {
        // ViewAsync builds download links from this same literal prefix, so the two must change
        // together.
        var group = app.MapGroup("/api/compliance/exports");

        // Anonymous: the platform public-key registry (offline verification).
        group.MapGet("/public-key", static async (EvidenceSigningKeyService signing, CancellationToken ct) =>
        {
            var info = await signing.DescribeAsync(ct);
            return Results.Ok(info);
        });

        // Authenticated operator endpoints.
        group.MapGet("", static async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            EvidenceExportService exports, CancellationToken ct) =>
        {
            // A missing caller gets 401, and a caller without export rights gets 403; the same
            // gate opens each operator route below.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(user)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var jobs = exports.List(user);
            // Views are built one at a time in the order exports.List returns them, and each
            // completed job may await a token mint.
            var list = new List<object>(jobs.Count);
            foreach (var j in jobs)
                list.Add(await ViewAsync(j, exports, ct));
            return Results.Ok(list);
        });

        group.MapPost("", static async (EvidenceExportRequest req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, EvidenceExportService exports, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(user)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The request host name and the remote IP go to the service with the request; the IP
            // is null when the connection has no remote address.
            var r = await exports.CreateAsync(user, req, http.Request.Host.Host,
                http.Connection.RemoteIpAddress?.ToString(), ct);
            // A result without a Job is a rejection, and the service's own status code, error code
            // and message are passed through unchanged; success returns 202 with the job view.
            if (r.Job is null) return Results.Json(new { error = r.Error, message = r.Message }, statusCode: r.Status);
            return Results.Json(await ViewAsync(r.Job, exports, ct), statusCode: StatusCodes.Status202Accepted);
        });

        group.MapGet("/{id:guid}", static async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, EvidenceExportService exports, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(user)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Get takes the caller, and any null it returns becomes 404.
            var job = exports.Get(id, user);
            return job is null ? Results.NotFound() : Results.Ok(await ViewAsync(job, exports, ct));
        });

        group.MapDelete("/{id:guid}", static async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, EvidenceExportService exports, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(user)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // DeleteAsync returning false maps to 404, the same as an unknown id.
            var deleted = await exports.DeleteAsync(id, user, http.Connection.RemoteIpAddress?.ToString(), ct);
            return deleted ? Results.NoContent() : Results.NotFound();
        });

        // Package download: session operators or a download-link token. The download
        // is audit logged before the package stream is returned.
        group.MapGet("/{id:guid}/download", static async (Guid id, string? token, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, EvidenceExportService exports, CancellationToken ct) =>
        {
            // The token path is tried first; a null token, or one ResolveDownloadAsync does not
            // accept, falls back to the session caller, and a token download is logged with actor
            // "download-link" and no tenant.
            var job = await exports.ResolveDownloadAsync(id, token, ct);
            string actor = "download-link";
            Guid? tenant = null;
            if (job is null)
            {
                var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                // Here a missing caller or missing rights yield 404 rather than 401 or 403, so the
                // response matches that of an unknown id.
                if (user is null || !EvidenceExportService.MayExport(user))
                    return Results.NotFound();
                await exports.RefreshAsync(ct);
                var owned = exports.Get(id, user);
                // The session path needs status "completed" and an expiry strictly in the future,
                // the same test ViewAsync uses before minting a link.
                if (owned is null || owned.Status != "completed"
                    || owned.ExpiresUtc <= DateTimeOffset.UtcNow)
                    return Results.NotFound();
                job = owned;
                actor = user.Name;
                tenant = user.TenantId;
            }
            // When no package stream is available the route returns 404 before RecordDownload
            // runs, so no download is recorded.
            var stream = await exports.OpenPackageAsync(job, ct);
            if (stream is null) return Results.NotFound();
            exports.RecordDownload(job, actor, http.Connection.RemoteIpAddress?.ToString(), tenant);
            // The manifest hash goes out as a header, or as an empty value when the job has none.
            http.Response.Headers["X-Evribex-Manifest-Sha256"] = job.ManifestSha256 ?? string.Empty;
            // The file name joins the creation time as yyyyMMdd-HHmm with the first eight hex
            // digits of the id in N format; for example, id 3f2a9c1e-… yields …-3f2a9c1e.zip.
            return Results.Stream(stream, "application/zip",
                $"evribex-evidence-{job.CreatedUtc:yyyyMMdd-HHmm}-{job.Id.ToString("N")[..8]}.zip");
        });

        // Verifier: accepts the whole package ZIP (raw body) or the manifest pair.
        group.MapPost("/verify", static async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            EvidenceSigningKeyService signing, SecurityAuditLogService audit,
            IOptions<StorageOptions> storage, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();
            if (!EvidenceExportService.MayExport(user)) return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The server's own public key goes to both verifiers, and its key id is returned
            // alongside the result.
            var ownKey = await signing.PublicKeyAsync(ct);
            EvidenceVerifyResult result;
            // Any content type starting with application/json, in any case and with any suffix,
            // selects manifest mode; anything else, including no content type, is treated as a ZIP
            // body.
            if (http.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                EvidenceManifestVerifyDto? body;
                // Malformed JSON becomes null, so it gets the same MANIFEST_REQUIRED 400 as
                // missing fields instead of an unhandled exception.
                try { body = await http.Request.ReadFromJsonAsync<EvidenceManifestVerifyDto>(ct); }
                catch (System.Text.Json.JsonException) { body = null; }
                if (body is null || string.IsNullOrWhiteSpace(body.Manifest) || string.IsNullOrWhiteSpace(body.Signature))
                    return Results.BadRequest(new { error = "MANIFEST_REQUIRED",
                        message = "manifest.json and manifest.json.sig are required." });
                // Both strings are re-encoded as UTF-8, so the check runs over exactly those
                // bytes.
                result = EvidenceExportVerifier.VerifyManifest(
                    Encoding.UTF8.GetBytes(body.Manifest), Encoding.UTF8.GetBytes(body.Signature), ownKey);
            }
            else
            {
                // Spool to disk so a large ZIP never sits in memory, then verify it.
                var tmpDir = Path.Combine(storage.Value.DataDirectory, "evidence-exports", "tmp");
                // CreateNew with a random name cannot overwrite another upload, and DeleteOnClose
                // removes the file when the await using disposes it, including on the empty-body
                // return.
                Directory.CreateDirectory(tmpDir);
                await using var tmp = new FileStream(Path.Combine(tmpDir, $"verify-{Guid.NewGuid():N}.tmp"),
                    new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite,
                        Share = FileShare.None, BufferSize = 81920,
                        Options = FileOptions.DeleteOnClose | FileOptions.Asynchronous });
                await http.Request.Body.CopyToAsync(tmp, ct);
                if (tmp.Length == 0) return Results.BadRequest(new { error = "FILE_REQUIRED",
                    message = "Upload the ZIP file as the request body." });
                // The copy leaves the position at the end, so the stream is rewound before the
                // verifier reads it.
                tmp.Position = 0;
                result = EvidenceExportVerifier.VerifyZip(tmp, ownKey);
            }

            // The audit entry is written whether verification passed or failed; "-" stands in for
            // the export id when the result has none.
            audit.Record(user.Name, "Compliance.EvidenceExport.Verify",
                result.ExportId?.ToString("D") ?? "-", http.Connection.RemoteIpAddress,
                $"Mode={result.Mode}; Ok={result.Ok}; ManifestSha256={result.ManifestSha256}; KeyId={result.KeyId}",
                user.TenantId);
            // A null TrustedKey is reported as false.
            return Results.Ok(new { result, trustedKey = result.TrustedKey == true,
                verifierKeyId = EvidenceExportPackage.KeyIdOf(ownKey) });
        });
    }

    /// <summary>Job view plus a short-lived download link minted for completed, unexpired jobs.</summary>
    private static async Task<object> ViewAsync(EvidenceExportJob j, EvidenceExportService exports, CancellationToken ct)
    {
        // Jobs in any other state get a null link; each call mints a new token, so every list or
        // GET response carries a fresh link.
        string? link = null;
        if (j.Status == "completed" && j.ExpiresUtc > DateTimeOffset.UtcNow)
        {
            var token = await exports.CreateDownloadTokenAsync(j, ct);
            link = $"/api/compliance/exports/{j.Id}/download?token={Uri.EscapeDataString(token)}";
        }
        // The @ prefix lets the C# keyword serve as the property name, so the JSON field is
        // "case".
        return new
        {
            id = j.Id, status = j.Status, createdUtc = j.CreatedUtc, createdBy = j.CreatedBy,
            createdByRole = j.CreatedByRole, scope = j.Request.Scope, scopeDescription = j.ScopeDescription,
            @case = j.Request.CaseReference, total = j.Total, processed = j.Processed, bytes = j.Bytes,
            integrityMismatches = j.IntegrityMismatches, encryptedNotDecrypted = j.EncryptedNotDecrypted,
            error = j.Error, manifestSha256 = j.ManifestSha256, keyId = j.KeyId, sizeBytes = j.SizeBytes,
            startedUtc = j.StartedUtc, completedUtc = j.CompletedUtc, expiresUtc = j.ExpiresUtc,
            downloadLink = link
        };
    }
}
