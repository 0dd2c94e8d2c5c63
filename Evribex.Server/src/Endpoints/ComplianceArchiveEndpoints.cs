/*
 * Maps the compliance and auditor HTTP API under /api/compliance: cross-mailbox message search,
 * raw .eml evidence download, legal hold and retention changes on stored blobs, a generated GoBD
 * procedural document, and integrity-chain verification. Every handler first resolves the caller
 * through HttpAuthHelper, rejects anyone outside the three roles accepted by
 * IsComplianceAuthorized, and then limits data to the caller's tenant unless the caller is a
 * ServerAdmin. Blob-level actions also pass IsBlobInScopeAsync, which looks for the hash among the
 * tenant's messages. Search results are shaped by ProjectAuditRow. Actions are written to
 * SecurityAuditLogService; most handlers skip this when that service is not registered, but
 * verify-chain receives it by injection.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Protect;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Storage;
using Evribex.Storage.Archive;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Compliance (Auditor) functionality: full-access message search and raw
/// (.eml) download to capture a piece of evidence -- read-only, recorded in
/// the security audit log. GoBD (§§146, 147 AO).
/// </summary>
public static class ComplianceArchiveEndpoints
{
    /// <summary>
    /// Registers all compliance routes on one group. The verify-chain route is mapped first through
    /// its own helper, and the rest are mapped inline. The group adds no filter of its own, so each
    /// handler authenticates and checks roles itself.
    /// </summary>
    public static void MapComplianceArchiveEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/compliance");
        MapComplianceVerifyChain(group);

        group.MapGet("/search", async (string? q, string? from, string? to,
            Guid? principalId, int? limit,
            Guid? archiveSourceId, Guid? archivedMailboxId, string? domain,
            HttpContext http, IMailStore store, ISearchEngine searchEngine,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            // The second tuple element is discarded. A null principal is handled by the role check
            // below, which treats null as unauthorized.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(user))
            {
                return Results.StatusCode(403);
            }

            // The page size defaults to 50 and is kept within 1 to 200. For example, no limit
            // gives 50, 0 gives 1 and 500 gives 200. The cap covers all targets together, not each
            // principal.
            var take = Math.Clamp(limit ?? 50, 1, 200);
            // Null means server-wide scope for a ServerAdmin. Any other accepted role is limited
            // to its own tenant, and every target list below is filtered against this value.
            Guid? scopedTenant = user.Role == AdminRole.ServerAdmin ? null : user.TenantId;

            // Live archive source: resolve the queried principal(s) from the
            // source's own database - the full history, online without restore.
            var archiveSvc = http.RequestServices.GetService<ArchiveSourceService>();
            IReadOnlyList<Principal> targets;
            // Archive-source parameters take priority over principalId. They are honoured only
            // when ArchiveSourceService is registered; otherwise the code falls through to the
            // principalId or list-all branches. Principals returned by the archive service are
            // still filtered to the caller's tenant.
            if ((archiveSourceId.HasValue || archivedMailboxId.HasValue) && archiveSvc is not null)
            {
                targets = (await archiveSvc.PrincipalsInScopeAsync(user, archiveSourceId, archivedMailboxId, ct))
                    .Where(p => scopedTenant is null || p.TenantId == scopedTenant.Value).ToList();
            }
            else if (principalId.HasValue)
            {
                var p = await store.GetPrincipalByIdAsync(principalId.Value, ct);
                // A missing principal, or one in another tenant, yields an empty target list, so
                // the response is an empty 200 rather than a 404 or 403.
                targets = (p is null || (scopedTenant.HasValue && p.TenantId != scopedTenant)) ? Array.Empty<Principal>() : [p];
                // Once restored, the mailbox's settings (retention, policies)
                // live on the new principal id - include it so historic mail in the
                // restored mailbox is still searchable. Never substitute it.
                if (targets.Count == 1
                    && http.RequestServices.GetService(typeof(Evribex.Server.Services.OnlineArchiveService))
                        is Evribex.Server.Services.OnlineArchiveService oa
                    && oa.RecordOf(targets[0].Id) is { ArchivePrincipalId: var archPid } && archPid != Guid.Empty
                    && await store.GetPrincipalByIdAsync(archPid, ct) is { } bound)
                {
                    // The original principal stays first, so its hits fill the limit before the
                    // bound archive principal's hits are added. The bound principal is added next
                    // to the original; it does not replace it.
                    targets = [targets[0], bound];
                }
            }
            else
            {
                // With no archive or principal filter, every non-deleted principal in scope is
                // searched, in the order the store returns them.
                targets = (await store.ListPrincipalsAsync(scopedTenant, null, includeDeleted: false, ct)).ToList();
            }

            // The domain filter narrows whichever target set was chosen above.
            if (!string.IsNullOrWhiteSpace(domain))
            {
                // Normalises the input; for example, " @Example.COM " becomes "example.com".
                var dom = domain.Trim().TrimStart('@').ToLowerInvariant();
                var known = await store.ListDomainsAsync(scopedTenant, ct);
                // The domain must exist among the domains visible in the caller's scope. Otherwise
                // the request fails with 400 UNKNOWN_DOMAIN before any mail is read.
                if (!known.Any(d => string.Equals(d.Name, dom, StringComparison.OrdinalIgnoreCase)))
                    return Results.BadRequest(new { code = "UNKNOWN_DOMAIN", message = "Domain not found in your scope." });
                var filtered = new List<Principal>();
                foreach (var p in targets)
                {
                    if (p.Name.EndsWith("@" + dom, StringComparison.OrdinalIgnoreCase)) { filtered.Add(p); continue; }
                    var aliases = await store.ListAddressesAsync(p.Id, ct);
                    if (aliases.Any(a => a.Address.EndsWith("@" + dom, StringComparison.OrdinalIgnoreCase))) filtered.Add(p);
                }
                targets = filtered;
            }

            // Rows from all target principals collect in a single list until the limit is reached.
            var results = new List<object>();
            foreach (var principal in targets)
            {
                // Stops before querying another principal once the shared limit is full.
                if (results.Count >= take) break;

                // Provenance: the restored archive's id for these original hits.
                (string Address, Guid SourceId, Guid ArchivedMailboxId)? archived = null;
                if (archiveSvc is not null)
                {
                    // Provenance is looked up for each principal. When an archived mailbox exists,
                    // every row for this principal carries its address and ids.
                    var extant = await archiveSvc.MailboxOfPrincipalAsync(principal, ct);
                    if (extant is not null)
                        archived = (extant.Address, extant.SourceId, extant.Id);
                }

                // Query the search index when a query term is supplied
                // (server-wide compliance, cross-mailbox, no folder restriction).
                if (!string.IsNullOrWhiteSpace(q) || !string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to))
                {
                    // Any of q, from or to sends this principal to the search index instead of
                    // folder listing. The index is asked only for the remaining capacity; for
                    // example, with take 50 and 30 rows already collected, Limit is 20.
                    var hits = await searchEngine.SearchAsync(new SearchQuery(
                        PrincipalId: principal.Id, MailboxId: null, Text: q,
                        From: from, To: to, Subject: null,
                        SinceUtc: null, BeforeUtc: null, MinSizeBytes: null, MaxSizeBytes: null,
                        Limit: take - results.Count, Offset: 0), ct);
                    foreach (var hit in hits)
                    {
                        var msgMeta = await store.GetMessageByIdAsync(hit.MessageId, ct);
                        // Index hits whose message metadata is gone are skipped, so a principal
                        // can add fewer rows than it had hits.
                        if (msgMeta is null) continue;
                        var descriptor = await store.GetBlobDescriptorAsync(msgMeta.BlobSha256Hex, ct);
                        results.Add(ProjectAuditRow(principal, msgMeta, descriptor, hit.Snippet, archived));
                    }
                    // Skips the folder listing below, because indexed and listed results are never
                    // mixed for the same principal.
                    continue;
                }

                // No query: list recent messages folder by folder.
                var boxes = await store.ListMailboxesAsync(principal.Id, ct);
                foreach (var box in boxes)
                {
                    // Soft-deleted messages are included so that deleted mail still shows up for
                    // auditors. Each folder adds at most the remaining capacity, in the order the
                    // store returns the messages.
                    var msgs = await store.ListMessagesInMailboxAsync(box.Id, includeSoftDeleted: true, ct);
                    foreach (var meta in msgs.Take(take - results.Count))
                    {
                        var descriptor = await store.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct);
                        results.Add(ProjectAuditRow(principal, meta, descriptor, snippet: null, archived));
                    }
                    // Stops scanning further folders of this principal once the limit is reached.
                    // The check at the top of the outer loop then ends the whole search.
                    if (results.Count >= take) break;
                }
            }

            // Record in the security audit log: who searched what.
            var auditLog = http.RequestServices.GetService<SecurityAuditLogService>();
            // Recorded only after the search completes. The target string is built from the raw
            // request parameters, for example "q=invoice,principal=,domain=example.com", so an
            // empty principalId shows as nothing after "=".
            auditLog?.Record(
                actor: user.Name,
                action: "Compliance.Search",
                target: $"q={q ?? "-"},principal={principalId}" + (string.IsNullOrWhiteSpace(domain) ? string.Empty : $",domain={domain.Trim()}") +
                    ((archiveSourceId.HasValue || archivedMailboxId.HasValue) ? $",archiveSource={archiveSourceId},archivedMailbox={archivedMailboxId}" : string.Empty),
                remoteIp: http.Connection.RemoteIpAddress,
                detail: $"Hits={results.Count}",
                tenantId: user.TenantId);

            // total is the number of rows returned, which is capped by take, not the number of
            // matches in the store.
            return Results.Ok(new { total = results.Count, results });
        });

        // Streams one stored message as an .eml file together with integrity headers. Decryption
        // is optional and limited to certain roles.
        group.MapGet("/messages/{id:guid}/raw", async (Guid id,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            IOptions<StorageOptions> storage, CancellationToken ct) =>
        {
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(user))
            {
                return Results.StatusCode(403);
            }

            var meta = await store.GetMessageByIdAsync(id, ct);
            if (meta is null)
            {
                return Results.NotFound();
            }

            // Non-ServerAdmin callers may download only messages whose owner is in their tenant. A
            // missing owner is also treated as out of scope and returns 403.
            if (user.Role != AdminRole.ServerAdmin)
            {
                var owner = await store.GetPrincipalByIdAsync(meta.PrincipalId, ct);
                if (owner is null || owner.TenantId != user.TenantId)
                {
                    return Results.StatusCode(403);
                }
            }

            // ?decrypt=true yields cleartext evidence for mail encrypted at
            // rest; only permitted roles may, and it is logged like any export.
            var wantDecrypted = string.Equals(
                http.Request.Query["decrypt"], "true", StringComparison.OrdinalIgnoreCase)
                || http.Request.Query["decrypt"] == "1";
            // Only "true" (in any letter case) or "1" counts as a decrypt request; any other value
            // downloads the stored form. Permission is decided by
            // EvidenceExportService.MayDecrypt, not by IsComplianceAuthorized.
            if (wantDecrypted && !EvidenceExportService.MayDecrypt(user))
            {
                return Results.Json(
                    new { code = "DECRYPT_NOT_ALLOWED", message = "Only server administrators and compliance auditors may download decrypted messages." },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // Loads the evidence payload, using a temporary directory under the storage data
            // directory. A null result becomes 404, the same as a missing metadata row.
            var payload = await EvidencePayloadReader.LoadAsync(
                meta, http.RequestServices,
                Path.Combine(storage.Value.DataDirectory, "evidence-exports", "tmp"),
                ct, wantDecrypted);
            if (payload is null)
            {
                return Results.NotFound();
            }

            // Evidence-grade response headers. `Repr-Digest` is the
            // representation digest (RFC 9530): it is tied to the negotiated
            // representation (the raw message) and is what an auditor verifies
            // against the attached evidence.
            var headers = http.Response.Headers;
            // The two hashes differ when the payload returned is not byte-identical to the stored
            // blob, for example after decryption. X-Evribex-Integrity reports whether the stored
            // content still matched its recorded hash.
            headers["X-Evribex-Sha256"] = payload.Sha256Hex;
            headers["X-Evribex-Stored-Sha256"] = payload.StoredSha256Hex;
            headers["X-Evribex-Integrity"] = payload.IntegrityOk ? "ok" : "mismatch";
            // This header is sent only for mail encrypted at rest and tells whether the body being
            // streamed has been decrypted.
            if (payload.EncryptedAtRest)
            {
                headers["X-Evribex-Encrypted-At-Rest"] =
                    payload.Decrypted ? "decrypted" : "encrypted";
            }
            // The digest is converted from hex to base64 once. Repr-Digest uses the
            // structured-field byte-sequence form with surrounding colons, and the older Digest
            // header carries the same value without them.
            var digestBase64 = EvidencePayloadReader.DigestBase64(payload.Sha256Hex);
            headers["Repr-Digest"] = $"sha-256=:{digestBase64}:";
            headers["Digest"] = $"SHA-256={digestBase64}";

            var auditLog = http.RequestServices.GetService<SecurityAuditLogService>();
            // The audit entry distinguishes three cases: decrypted, decryption requested but not
            // performed, and not requested (no suffix).
            auditLog?.Record(
                actor: user.Name,
                action: "Compliance.RawExport",
                target: meta.Id.ToString("D"),
                remoteIp: http.Connection.RemoteIpAddress,
                detail: $"Mailbox={meta.MailboxId}; Sha256={payload.Sha256Hex}; StoredSha256={payload.StoredSha256Hex}; Integrity={(payload.IntegrityOk ? "ok" : "mismatch")}" +
                    (payload.Decrypted ? "; Decrypted=yes (at-rest encryption removed on request)"
                        : wantDecrypted ? "; Decrypted=no (requested, not possible)" : string.Empty),
                tenantId: user.TenantId);

            // The file name uses the "N" format, so it is "audit-" followed by 32 hex digits
            // without hyphens.
            return Results.Stream(payload.Content, "message/rfc822",
                fileDownloadName: $"audit-{meta.Id:N}.eml");
        });

        // Turns legal hold on or off for one content-addressed blob, first in the blob store and
        // then in the metadata descriptor.
        group.MapPost("/blobs/{sha256}/legal-hold", async (string sha256, LegalHoldUpdateDto req,
            HttpContext http, IMailStore store, IBlobStore blobStore,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (auditor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(auditor))
            {
                return Results.StatusCode(403);
            }

            // Hashes are trimmed and lowercased so that the blob-store lookup and the descriptor
            // lookup both use the same key.
            var cleanHash = sha256.Trim().ToLowerInvariant();
            // The existence check runs before the scope check, so an unknown hash returns 404 even
            // for a caller who would be out of scope.
            if (!await blobStore.ExistsAsync(cleanHash, ct))
            {
                return Results.NotFound();
            }

            if (!await IsBlobInScopeAsync(store, auditor, cleanHash, ct))
            {
                return Results.StatusCode(403);
            }

            // The blob store is updated first. If this call throws, the descriptor and the audit
            // log are left untouched.
            await blobStore.SetLegalHoldAsync(cleanHash, req.Enabled, ct);

            var descriptor = await store.GetBlobDescriptorAsync(cleanHash, ct);
            if (descriptor is not null)
            {
                // The descriptor copy is written only when a descriptor exists. Otherwise only the
                // blob store carries the new hold flag.
                await store.UpsertBlobRefAsync(descriptor with { LegalHold = req.Enabled, RefCount = 0 }, ct);
            }

            var auditLog = http.RequestServices.GetService<SecurityAuditLogService>();
            auditLog?.Record(
                actor: auditor.Name,
                action: "Compliance.LegalHold",
                target: cleanHash,
                remoteIp: http.Connection.RemoteIpAddress,
                detail: $"Enabled={req.Enabled}",
                tenantId: auditor.TenantId);

            return Results.Ok(new { sha256 = cleanHash, enabled = req.Enabled });
        });

        // Sets the lock mode and the retain-until time on a blob. A compliance-mode retention may
        // be extended but never shortened.
        group.MapPost("/blobs/{sha256}/extend-retention", async (string sha256, ExtendRetentionRequestDto req,
            HttpContext http, IMailStore store, IBlobStore blobStore,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (auditor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(auditor))
            {
                return Results.StatusCode(403);
            }

            var cleanHash = sha256.Trim().ToLowerInvariant();
            if (!await blobStore.ExistsAsync(cleanHash, ct))
            {
                return Results.NotFound();
            }

            if (!await IsBlobInScopeAsync(store, auditor, cleanHash, ct))
            {
                return Results.StatusCode(403);
            }

            var existing = await store.GetBlobDescriptorAsync(cleanHash, ct);
            // Under an existing Compliance lock, a retain-until earlier than the current one is
            // refused here with 409. Other lock modes, or a descriptor with no retain-until, are
            // passed on to the blob store, which may still reject the change.
            if (existing?.LockMode == BlobLockMode.Compliance
                && existing.RetainUntilUtc is not null
                && req.RetainUntilUtc < existing.RetainUntilUtc.Value)
            {
                return Results.Conflict(new
                {
                    code = "COMPLIANCE_WORM_IMMUTABLE",
                    message = $"Compliance retention ({existing.RetainUntilUtc.Value:O}) cannot be shortened.",
                });
            }

            try
            {
                // An InvalidOperationException from the blob store is returned as 409
                // WORM_VIOLATION with the store's message. Other exceptions are not caught here.
                await blobStore.ExtendRetentionAsync(cleanHash, req.LockMode, req.RetainUntilUtc, ct);
            }
            catch (InvalidOperationException ex)
            {
                return Results.Conflict(new { code = "WORM_VIOLATION", message = ex.Message });
            }

            // The metadata is updated only after the blob store accepted the change, and only when
            // a descriptor was found before the change.
            if (existing is not null)
            {
                await store.UpsertBlobRefAsync(existing with
                {
                    LockMode = req.LockMode,
                    RetainUntilUtc = req.RetainUntilUtc,
                    RefCount = 0,
                }, ct);
            }

            var auditLog = http.RequestServices.GetService<SecurityAuditLogService>();
            auditLog?.Record(
                actor: auditor.Name,
                action: "Compliance.ExtendRetention",
                target: cleanHash,
                remoteIp: http.Connection.RemoteIpAddress,
                detail: $"LockMode={req.LockMode}; RetainUntilUtc={req.RetainUntilUtc:O}",
                tenantId: auditor.TenantId);

            return Results.Ok(new
            {
                sha256 = cleanHash,
                lockMode = req.LockMode.ToString(),
                retainUntilUtc = req.RetainUntilUtc,
            });
        });

        // GoBD (§§146, 147 AO) procedural documentation: a living, generated
        // "Verfahrensdokumentation" for the running installation. The process
        // descriptions are fixed (GoBD prescribes them); every organisation-
        // and installation-specific fact (tenants, domains, keys, storage,
        // archive provenance, active retention and legal-hold basis) is taken
        // from live state. Immutable storage and tamper evidence are stated as
        // the server's technical controls.
        group.MapGet("/gobd-verfahrensdokumentation", async (bool? download,
            string? companyName, string? lang, HttpContext http, IMailStore store, IBlobStore blobStore,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (auditor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(auditor))
            {
                return Results.StatusCode(403);
            }

            // Language is a request parameter, not a client-side
            // translation: the document body is only ever produced in one
            // language.
            var english = string.Equals(lang?.Trim(), "en", StringComparison.OrdinalIgnoreCase);

            // Server admins see all tenants; everyone else sees only their own tenant's record,
            // domains and principals.
            Guid? scopedTenant = auditor.Role == AdminRole.ServerAdmin ? null : auditor.TenantId;
            var tenants = await store.ListTenantsAsync(ct);
            var activeTenants = scopedTenant.HasValue
                ? tenants.Where(t => t.Id == scopedTenant.Value).ToList()
                : tenants.ToList();
            var domains = await store.ListDomainsAsync(scopedTenant, ct);
            var allPrincipals = await store.ListPrincipalsAsync(scopedTenant, null, includeDeleted: false, ct);
            // Lists the names of compliance auditors among the non-deleted principals in scope, in
            // ordinal-sorted order.
            var auditors = allPrincipals
                .Where(p => p.Role == AdminRole.ComplianceAuditor)
                .Select(p => p.Name).OrderBy(n => n).ToArray();

            // A supplied company name wins. Otherwise the first tenant in scope is used, and a
            // generic label in the chosen language is used when there is no tenant at all.
            var organization = string.IsNullOrWhiteSpace(companyName)
                ? activeTenants.FirstOrDefault()?.Name ?? (english ? "Taxable company" : "Steuerpflichtiges Unternehmen")
                : companyName.Trim();

            var now = DateTimeOffset.UtcNow;
            // Uses three version components. A fixed string is used when the assembly carries no
            // version.
            var version = typeof(ComplianceArchiveEndpoints).Assembly.GetName().Version?.ToString(3) ?? "1.3.0";

            // Live facts are collected first, then merged with the fixed process text when the
            // document is built.
            var facts = await GobdProcedureDocument.CollectAsync(
                http.RequestServices, auditor, scopedTenant, allPrincipals, ct, english);

            var document = GobdProcedureDocument.Build(
                english, organization, version, now, auditor,
                store.ProviderType.ToString(), blobStore.BackendType.ToString(),
                domains, auditors, facts);

            // Only an explicit download=true returns a file. Its name includes the UTC generation
            // day in yyyyMMdd form and a language-specific prefix.
            if (download == true)
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(document);
                return Results.File(bytes, "text/markdown; charset=utf-8",
                    english
                        ? $"GoBD-Procedural-Documentation-{now:yyyyMMdd}.md"
                        : $"GoBD-Verfahrensdokumentation-{now:yyyyMMdd}.md");
            }

            // Without download, the same markdown is returned inside JSON metadata. The status
            // text is fixed and is in German whatever the requested language.
            return Results.Ok(new
            {
                generatedAtUtc = now,
                language = english ? "en" : "de",
                organization,
                evribexVersion = version,
                metadataStoreKind = store.ProviderType.ToString(),
                blobStorageKind = blobStore.BackendType.ToString(),
                maildomainCount = domains.Count,
                auditors,
                status = "In Vorbereitung (technische WORM-, Hash-Chain- & Prüferrollen-Kontrollen aktiv; betriebliche Verfahrensdokumentation erforderlich)",
                markdown = document,
            });
        });
    }

    /// <summary>
    /// Maps verify-chain, which always checks the security audit log chain and can also check
    /// message hash chains, either for one mailbox or for every mailbox of one principal.
    /// </summary>
    private static void MapComplianceVerifyChain(RouteGroupBuilder group)
    {
        group.MapGet("/verify-chain", async (Guid? mailboxId, Guid? principalId,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SecurityAuditLogService auditLog, CancellationToken ct) =>
        {
            var (auditor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (!IsComplianceAuthorized(auditor))
            {
                return Results.StatusCode(403);
            }

            // The audit-log chain is verified on every call, including calls that pass neither id.
            var auditVerification = auditLog.VerifyChain();

            // Principal mode applies only when mailboxId is absent or empty. If both ids are
            // supplied, the single-mailbox path below is used and principalId is ignored.
            if (principalId.HasValue && principalId.Value != Guid.Empty)
            {
                if (!mailboxId.HasValue || mailboxId.Value == Guid.Empty)
                {
                    var targetOwner = await store.GetPrincipalByIdAsync(principalId.Value, ct);
                    if (targetOwner is null)
                    {
                        return Results.NotFound();
                    }

                    if (auditor.Role != AdminRole.ServerAdmin && targetOwner.TenantId != auditor.TenantId)
                    {
                        return Results.StatusCode(403);
                    }

                    var boxes = await store.ListMailboxesAsync(targetOwner.Id, ct);
                    var folderResults = new List<object>(boxes.Count);
                    int totalChained = 0;
                    int totalLegacy = 0;
                    bool allValid = true;

                    foreach (var folder in boxes)
                    {
                        var msgs = await store.ListMessagesInMailboxAsync(folder.Id, includeSoftDeleted: true, ct);
                        // Messages are walked in UID order because each chain hash is computed
                        // over the previous chained message's hash. Soft-deleted messages are
                        // included so that deletions do not leave gaps.
                        var orderedMsgs = msgs.OrderBy(m => m.Uid).ToArray();
                        string? previousHash = null;
                        int chainedCount = 0;
                        int legacyCount = 0;
                        Guid? breakAt = null;

                        foreach (var meta in orderedMsgs)
                        {
                            // Messages without a chain hash are counted as legacy and skipped.
                            // previousHash is not reset, so the next chained message is checked
                            // against the last chained one before the gap.
                            if (string.IsNullOrWhiteSpace(meta.IntegrityChainHashHex))
                            {
                                legacyCount++;
                                continue;
                            }

                            // Recomputes the expected hash from the previous hash and this
                            // message's mailbox, UID, blob hash, size and internal date. A change
                            // to any of these shows up as a mismatch.
                            var expectedHash = MessageIntegrityChainHasher.Compute(
                                previousHash,
                                meta.MailboxId,
                                meta.Uid,
                                meta.BlobSha256Hex,
                                meta.SizeBytes,
                                meta.InternalDateUtc);

                            // Verification stops at the first mismatch, so later messages in this
                            // folder are neither checked nor counted. One broken folder makes the
                            // principal-level result invalid, but the other folders are still
                            // checked.
                            if (!string.Equals(expectedHash, meta.IntegrityChainHashHex, StringComparison.OrdinalIgnoreCase))
                            {
                                breakAt = meta.Id;
                                allValid = false;
                                break;
                            }

                            previousHash = meta.IntegrityChainHashHex;
                            chainedCount++;
                        }

                        totalChained += chainedCount;
                        totalLegacy += legacyCount;
                        // lastVerifiedHashHex is the last hash that matched, or null when nothing
                        // chained matched before a break or the folder had no chained messages.
                        folderResults.Add(new
                        {
                            mailboxId = folder.Id,
                            name = folder.Name,
                            valid = breakAt is null,
                            chainedCount,
                            legacyCount,
                            breakAtMessageId = breakAt,
                            lastVerifiedHashHex = previousHash,
                        });
                    }

                    // Only principal mode writes an audit entry; the mailbox and audit-only
                    // responses below do not record one.
                    auditLog.Record(
                        actor: auditor.Name,
                        action: "Compliance.VerifyChain",
                        target: targetOwner.Name,
                        remoteIp: http.Connection.RemoteIpAddress,
                        detail: $"Folders={boxes.Count}, Chained={totalChained}, Valid={allValid}",
                        tenantId: auditor.TenantId);

                    return Results.Ok(new
                    {
                        audit = auditVerification,
                        principal = new
                        {
                            principalId = targetOwner.Id,
                            principalName = targetOwner.Name,
                            valid = allValid,
                            foldersVerified = boxes.Count,
                            chainedMessages = totalChained,
                            legacyMessages = totalLegacy,
                            folders = folderResults,
                        },
                        chain = (object?)null,
                    });
                }
            }

            // With no mailbox to check, only the audit-log verification is returned.
            if (!mailboxId.HasValue || mailboxId.Value == Guid.Empty)
            {
                return Results.Ok(new
                {
                    audit = auditVerification,
                    chain = (object?)null,
                });
            }

            var box = await store.GetMailboxByIdAsync(mailboxId.Value, ct);
            if (box is null)
            {
                return Results.NotFound();
            }

            // A mailbox whose owner cannot be loaded returns 404, so the tenant check below always
            // has an owner to compare.
            var owner = await store.GetPrincipalByIdAsync(box.PrincipalId, ct);
            if (owner is null)
            {
                return Results.NotFound();
            }

            if (auditor.Role != AdminRole.ServerAdmin && owner.TenantId != auditor.TenantId)
            {
                return Results.StatusCode(403);
            }

            var messages = await store.ListMessagesInMailboxAsync(box.Id, includeSoftDeleted: true, ct);
            var ordered = messages.OrderBy(m => m.Uid).ToArray();

            // Same walk as in principal mode, for one mailbox: legacy messages are skipped without
            // resetting the previous hash, and the walk stops at the first mismatch.
            string? ppreviousHash = null;
            int pchainedCount = 0;
            int plegacyCount = 0;
            Guid? pbreakAtMessageId = null;

            foreach (var meta in ordered)
            {
                if (string.IsNullOrWhiteSpace(meta.IntegrityChainHashHex))
                {
                    plegacyCount++;
                    continue;
                }

                var expectedHash = MessageIntegrityChainHasher.Compute(
                    ppreviousHash,
                    meta.MailboxId,
                    meta.Uid,
                    meta.BlobSha256Hex,
                    meta.SizeBytes,
                    meta.InternalDateUtc);

                if (!string.Equals(expectedHash, meta.IntegrityChainHashHex, StringComparison.OrdinalIgnoreCase))
                {
                    pbreakAtMessageId = meta.Id;
                    break;
                }

                ppreviousHash = meta.IntegrityChainHashHex;
                pchainedCount++;
            }

            return Results.Ok(new
            {
                audit = auditVerification,
                chain = new
                {
                    mailboxId = box.Id,
                    mailboxName = box.Name,
                    principalName = owner.Name,
                    valid = pbreakAtMessageId is null,
                    chainedCount = pchainedCount,
                    legacyCount = plegacyCount,
                    breakAtMessageId = pbreakAtMessageId,
                    lastVerifiedHashHex = ppreviousHash,
                },
            });
        });
    }

    /// <summary>
    /// TenantAdmin, ServerAdmin and ComplianceAuditor are accepted; any other role, or null, is
    /// refused. Tenant scoping is applied separately by each handler.
    /// </summary>
    private static bool IsComplianceAuthorized(Principal? user)
        => user is not null && user.Role is AdminRole.TenantAdmin or AdminRole.ServerAdmin or AdminRole.ComplianceAuditor;

    /// <summary>
    /// Decides whether a blob hash belongs to the caller's tenant. ServerAdmins are always in
    /// scope. Everyone else is in scope only if some message, including soft-deleted ones, of a
    /// non-deleted principal in their tenant references the hash. The scan reads every mailbox's
    /// message list until the first match, so its cost grows with the size of the tenant.
    /// </summary>
    private static async Task<bool> IsBlobInScopeAsync(
        IMailStore store, Principal user, string sha256, CancellationToken ct)
    {
        if (user.Role == AdminRole.ServerAdmin)
        {
            return true;
        }

        var principals = await store.ListPrincipalsAsync(user.TenantId, null, includeDeleted: false, ct);
        foreach (var principal in principals)
        {
            // Principals returned from the tenant-filtered listing are checked again against the
            // caller's tenant before their mailboxes are read.
            if (principal.TenantId != user.TenantId) continue;
            var boxes = await store.ListMailboxesAsync(principal.Id, ct);
            foreach (var box in boxes)
            {
                var msgs = await store.ListMessagesInMailboxAsync(box.Id, includeSoftDeleted: true, ct);
                if (msgs.Any(m => string.Equals(m.BlobSha256Hex, sha256, StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }
        }

        // No referencing message was found, and callers turn this into a 403.
        return false;
    }

    /// <summary>One row of the auditor "ECM style" result. Archived provenance
    /// (address, source id, archived mailbox id) is set when the hit came from
    /// a restored archive.</summary>
    private static object ProjectAuditRow(
        Principal owner, MailMessageMeta meta, BlobDescriptor? blob, string? snippet,
        (string Address, Guid SourceId, Guid ArchivedMailboxId)? archived = null) =>
        new
        {
            id = meta.Id,
            principalAddress = archived?.Address ?? owner.Name,
            archiveSourceId = archived?.SourceId,         // which restored archive
            archivedMailboxId = archived?.ArchivedMailboxId,
            mailboxId = meta.MailboxId,
            subject = meta.Subject,
            fromAddress = meta.FromAddress,
            toAddresses = meta.ToAddresses,
            internalDateUtc = meta.InternalDateUtc,
            sizeBytes = meta.SizeBytes,
            deletedAtUtc = meta.DeletedAtUtc,            // archived mail stays retrievable
            blobSha256Hex = meta.BlobSha256Hex,
            integrityChainHashHex = meta.IntegrityChainHashHex,
            lockMode = blob?.LockMode.ToString() ?? BlobLockMode.None.ToString(),
            legalHold = blob?.LegalHold ?? false,
            retainUntilUtc = meta.RetainUntilUtc ?? blob?.RetainUntilUtc,
            snippet,
        };
}
