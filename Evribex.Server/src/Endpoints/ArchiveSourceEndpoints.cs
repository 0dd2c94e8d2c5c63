/*
 * Registers admin-only HTTP endpoints under one route group to list, read, create, update, delete
 * and test archive import sources kept in IMailStore. Create, update, delete and test first call
 * RequireStepUpAsync and answer 401 with the returned error whenever it is non-null; the two reads
 * skip that gate. Each handler that returns a source passes it through ArchiveSourceService.AsSafe
 * rather than returning the entity as stored. Create fills defaults for omitted fields, while
 * update changes only the fields the request carries. IMAP passwords go through
 * EncryptionHelper.Encrypt before they reach the store.
 */
namespace Evribex.Server.Endpoints;

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Archive;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Storage;

/// <summary>Archive import source CRUD + test endpoints.</summary>
public static class ArchiveSourceEndpoints
{
    /// <summary>
    /// Returns the group builder, so the caller can attach further conventions to all of these
    /// routes; each route also adds RequireAdmin on top of the group's authorization requirement.
    /// </summary>
    public static IEndpointRouteBuilder MapArchiveSources(this IEndpointRouteBuilder app)
    {
        // AppBasePath.Combine prefixes the route, and RequireAuthorization on the group applies to
        // every endpoint mapped below.
        var g = app.MapGroup(AppBasePath.Combine("/api/v3/archive-sources"))
            .RequireAuthorization();

        // GET list
        g.MapGet("", async (HttpContext http, IMailStore store, CancellationToken ct) =>
        {
            var rows = await store.ListArchiveImportSourcesAsync(ct);
            var sources = rows.Select(ArchiveSourceService.AsSafe).ToList();
            // Run dates for the two XML import kinds are read by fixed keys and returned as
            // lastXmlSubmissionRun and lastXmlRejectionRun.
            var lastSub = await store.GetArchiveImportRunDateAsync("xmlhose_archive-submitted", ct);
            var lastRej = await store.GetArchiveImportRunDateAsync("xmlhose_archive-rejected", ct);
            // Fallback right used when SessionHandler.Get throws; tenantAdmin in the response then
            // comes from this object's IsTenantAdmin.
            var right = new SessionRight
            {
                Role = "admin",
                IsImpersonating = false,
                IsPartialAccess = false,
                PolicyId = null,
                TotpEnabled = false,
                CredentialCount = 0,
                HardwareKeyRequired = false,
                TotpRequired = false,
            };
            // Any exception from reading the session is swallowed, so the list still returns with
            // the fallback right instead of failing.
            try { right = SessionHandler.Get(http); } catch { }
            var payload = new
            {
                sources,
                lastXmlSubmissionRun = lastSub,
                lastXmlRejectionRun = lastRej,
                tenantAdmin = right.IsTenantAdmin,
            };
            return TypedResults.Ok(payload);
        })
        .WithName("archive.sources.list")
        .WithSummary("List archive import sources.")
        .RequireAdmin();

        // GET one
        g.MapGet("{id:guid}", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            CancellationToken ct) =>
        {
            var src = await store.GetArchiveImportSourceAsync(id, ct);
            // A missing id yields a not-found error rather than an empty source.
            if (src is null) return EvribexErrors.NotFound("Not found");
            return TypedResults.Ok(new { source = ArchiveSourceService.AsSafe(src) });
        })
        .WithName("archive.sources.get")
        .WithSummary("Get one archive import source.")
        .RequireAdmin();

        // PUT create
        g.MapPut("", async (
            ArchiveSourceUpsertRequest req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ArchiveSourceService svc,
            CancellationToken ct) =>
        {
            // Name and SourceType are required only on create, and they are checked before the
            // step-up gate, so a malformed body gets a 400 without the step-up check running.
            if (string.IsNullOrWhiteSpace(req.Name))
                return EvribexErrors.BadRequest("Name is required");
            if (string.IsNullOrWhiteSpace(req.SourceType))
                return EvribexErrors.BadRequest("SourceType is required");
            // A missing TotpCode is passed as an empty string; a non-null gate result becomes a
            // 401 whose body is { error = gate }.
            var gate = await svc.RequireStepUpAsync(http, req.TotpCode ?? "", ct);
            if (gate is not null) return TypedResults.Json(new { error = gate }, statusCode: StatusCodes.Status401Unauthorized);

            // Omitted fields take defaults: Enabled and DeepArchiveScanEnabled become true, the
            // other flags false, and numbers 0. SourceType is trimmed and lower-cased, so " IMAP "
            // is stored as "imap", which matches the exact comparisons in the test endpoint. A
            // null password is stored as null; otherwise it is encrypted.
            var entity = new ArchiveImportSource
            {
                Name = req.Name.Trim(),
                Description = req.Description,
                SourceType = req.SourceType.Trim().ToLowerInvariant(),
                Enabled = req.Enabled ?? true,
                IntervalMinutes = req.IntervalMinutes ?? 0,
                AllowXmlHoseSubmittedFiles = req.AllowXmlHoseSubmittedFiles ?? false,
                AllowXmlHoseRejectedFiles = req.AllowXmlHoseRejectedFiles ?? false,
                WebhookUrl = req.WebhookUrl,
                WebhookMethod = req.WebhookMethod,
                WebhookHeadersJson = req.WebhookHeadersJson,
                WebhookBodyJson = req.WebhookBodyJson,
                WebhookContentType = req.WebhookContentType,
                WebhookExpectedResponseStatus = req.WebhookExpectedResponseStatus,
                WebhookResponseParserJson = req.WebhookResponseParserJson,
                ImapHost = req.ImapHost,
                ImapPort = req.ImapPort ?? 0,
                ImapSecurity = req.ImapSecurity,
                ImapUsername = req.ImapUsername,
                ImapPasswordEncrypted = req.ImapPassword is null ? null : EncryptionHelper.Encrypt(req.ImapPassword),
                ImapMailbox = req.ImapMailbox,
                ImapDeleteProcessed = req.ImapDeleteProcessed ?? false,
                DeepArchiveScanEnabled = req.DeepArchiveScanEnabled ?? true,
                RandomArchiveScanLimit = req.RandomArchiveScanLimit ?? 0,
                ArchiveOrder = req.ArchiveOrder ?? 0,
            };
            // The entity returned by the store, not the local one, is what gets serialized.
            var created = await store.CreateArchiveImportSourceAsync(entity, ct);
            return TypedResults.Json(new { source = ArchiveSourceService.AsSafe(created) });
        })
        .WithName("archive.sources.create")
        .WithSummary("Create archive import source.")
        .RequireAdmin();

        // PUT update
        g.MapPut("{id:guid}", async Task<IResult> (
            Guid id,
            ArchiveSourceUpsertRequest req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ArchiveSourceService svc,
            CancellationToken ct) =>
        {
            // Step-up runs before the lookup, so even an unknown id must pass the gate before it
            // gets a not-found reply.
            var gate = await svc.RequireStepUpAsync(http, req.TotpCode ?? "", ct);
            if (gate is not null) return TypedResults.Json(new { error = gate }, statusCode: StatusCodes.Status401Unauthorized);

            var existing = await store.GetArchiveImportSourceAsync(id, ct);
            if (existing is null) return EvribexErrors.NotFound("Not found");

            // Partial update: a null field leaves the stored value unchanged, while an empty
            // string is not null and overwrites it. Unlike create, a blank Name is not rejected
            // here and is stored trimmed.
            if (req.Name is not null) existing.Name = req.Name.Trim();
            if (req.Description is not null) existing.Description = req.Description;
            // SourceType gets the same trim and lower-case normalization as on create, keeping the
            // test endpoint's comparisons valid.
            if (req.SourceType is not null) existing.SourceType = req.SourceType.Trim().ToLowerInvariant();
            if (req.Enabled is not null) existing.Enabled = req.Enabled.Value;
            if (req.IntervalMinutes is not null) existing.IntervalMinutes = req.IntervalMinutes.Value;
            if (req.AllowXmlHoseSubmittedFiles is not null) existing.AllowXmlHoseSubmittedFiles = req.AllowXmlHoseSubmittedFiles.Value;
            if (req.AllowXmlHoseRejectedFiles is not null) existing.AllowXmlHoseRejectedFiles = req.AllowXmlHoseRejectedFiles.Value;
            if (req.WebhookUrl is not null) existing.WebhookUrl = req.WebhookUrl;
            if (req.WebhookMethod is not null) existing.WebhookMethod = req.WebhookMethod;
            if (req.WebhookHeadersJson is not null) existing.WebhookHeadersJson = req.WebhookHeadersJson;
            if (req.WebhookBodyJson is not null) existing.WebhookBodyJson = req.WebhookBodyJson;
            if (req.WebhookContentType is not null) existing.WebhookContentType = req.WebhookContentType;
            if (req.WebhookExpectedResponseStatus is not null) existing.WebhookExpectedResponseStatus = req.WebhookExpectedResponseStatus.Value;
            if (req.WebhookResponseParserJson is not null) existing.WebhookResponseParserJson = req.WebhookResponseParserJson;
            if (req.ImapHost is not null) existing.ImapHost = req.ImapHost;
            if (req.ImapPort is not null) existing.ImapPort = req.ImapPort.Value;
            if (req.ImapSecurity is not null) existing.ImapSecurity = req.ImapSecurity;
            if (req.ImapUsername is not null) existing.ImapUsername = req.ImapUsername;
            // IsNullOrEmpty means an empty password keeps the existing encrypted one, so this
            // route cannot clear a stored password.
            if (!string.IsNullOrEmpty(req.ImapPassword))
                existing.ImapPasswordEncrypted = EncryptionHelper.Encrypt(req.ImapPassword);
            if (req.ImapMailbox is not null) existing.ImapMailbox = req.ImapMailbox;
            if (req.ImapDeleteProcessed is not null) existing.ImapDeleteProcessed = req.ImapDeleteProcessed.Value;
            if (req.DeepArchiveScanEnabled is not null) existing.DeepArchiveScanEnabled = req.DeepArchiveScanEnabled.Value;
            if (req.RandomArchiveScanLimit is not null) existing.RandomArchiveScanLimit = req.RandomArchiveScanLimit.Value;
            if (req.ArchiveOrder is not null) existing.ArchiveOrder = req.ArchiveOrder.Value;

            // The mutated entity is saved and then returned through AsSafe, reflecting the merged
            // values.
            await store.UpdateArchiveImportSourceAsync(existing, ct);
            return TypedResults.Json(new { source = ArchiveSourceService.AsSafe(existing) });
        })
        .WithName("archive.sources.update")
        .WithSummary("Update archive import source.")
        .RequireAdmin();

        // DELETE
        g.MapDelete("{id:guid}", async Task<IResult> (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ArchiveSourceService svc,
            CancellationToken ct) =>
        {
            // Delete passes null as the TOTP code to the step-up check.
            var gate = await svc.RequireStepUpAsync(http, null, ct);
            if (gate is not null) return TypedResults.Json(new { error = gate }, statusCode: StatusCodes.Status401Unauthorized);
            // No lookup comes before the delete; once the store call returns, the reply is { ok =
            // true }.
            await store.DeleteArchiveImportSourceAsync(id, ct);
            return TypedResults.Ok(new { ok = true });
        })
        .WithName("archive.sources.delete")
        .WithSummary("Delete archive import source.")
        .RequireAdmin();

        // POST test
        g.MapPost("{id:guid}/test", async Task<IResult> (
            Guid id,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            ArchiveSourceService svc,
            CancellationToken ct) =>
        {
            // The test endpoint passes a null code to the step-up check, as delete does.
            var gate = await svc.RequireStepUpAsync(http, null, ct);
            if (gate is not null) return TypedResults.Json(new { error = gate }, statusCode: StatusCodes.Status401Unauthorized);

            var src = await store.GetArchiveImportSourceAsync(id, ct);
            if (src is null) return EvribexErrors.NotFound("Not found");

            // The result collects an overall Ok flag plus a Details map whose keys differ by
            // branch.
            var result = new ArchiveSourceTestResult();
            try
            {
                // Comparisons are exact and lower-case; values written through create or update
                // are already normalized, and any other value falls to the unknown-type branch.
                if (src.SourceType == "imap")
                {
                    // The IMAP test's Ok and Reason are copied both to the top-level flag and into
                    // Details, with a null reason stored as an empty string.
                    var res = await svc.TestImapAsync(src, ct);
                    result.Ok = res.Ok;
                    result.Details["ok"] = res.Ok;
                    result.Details["reason"] = res.Reason ?? "";
                }
                else if (src.SourceType == "webhook")
                {
                    // The webhook branch never contacts the configured URL; it only logs the name
                    // and URL before the offline parse.
                    svc.Logger.LogInformation(
                        "ArchiveSource({Name}): webhook test will NOT contact URL ({Url}) — starting placeholder matcher test.",
                        src.Name, src.WebhookUrl);
                    // The matcher is built from the source's own parser JSON, so this checks the
                    // parser configuration against a fixed sample response.
                    var matcher = new WebhookArchiveMatcher(src.WebhookResponseParserJson);
                    const string sample = """{ "result": { "archive_id": "TESTRCJE001", "status": "success", "url": "https://example.invalid/test.pdf" } }""";
                    var envelopes = matcher.Parse(sample);
                    // The test counts as passing when the parser yields at least one envelope from
                    // the sample.
                    result.Ok = envelopes.Count > 0;
                    result.Details["placeholder"] = "This uses a sample response, not a live call to the webhook.";
                    result.Details["sample_response"] = sample;
                    // The ExternalId of each parsed envelope is listed so the caller can see what
                    // the parser extracted.
                    result.Details["parsed_ids"] = envelopes.Select(e => e.ExternalId).ToList();
                }
                else
                {
                    // An unrecognized type is reported as a failed test, not as an HTTP error.
                    result.Ok = false;
                    result.Details["reason"] = $"Unknown source type: {src.SourceType}";
                }
            }
            catch (Exception ex)
            {
                // Any exception from either test is turned into Ok false with the exception
                // message as the reason.
                result.Ok = false;
                result.Details["ok"] = false;
                result.Details["reason"] = ex.Message;
            }
            // The result is sent as JSON with a success status even when Ok is false, so callers
            // must read result.ok.
            return TypedResults.Json(new { result });
        })
        .WithName("archive.sources.test")
        .WithSummary("Test connectivity (IMAP) or placeholder content-match parsing (webhook).")
        .RequireAdmin();

        // The group is returned so that further configuration applies to all archive-source
        // routes.
        return g;
    }
}
