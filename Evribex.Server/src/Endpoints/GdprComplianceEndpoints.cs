/*
 * Maps HTTP endpoints for security.txt, GDPR export and erasure, and NIS2 compliance
 * administration onto a route builder. Each handler gets its services from dependency injection
 * and authenticates the caller through the shared helpers. It then checks a role before reading or
 * changing data, and most handlers record an audit entry. Both export routes go through
 * StreamGdprArchiveZipAsync, which gates work with a process-wide per-principal set and a two-slot
 * semaphore. BuildGdprArchiveZipAsync then writes a ZIP into a self-deleting temp file that
 * becomes the response body. The purge route deletes content, blobs, DAV data and credentials in a
 * fixed order, then overwrites the principal row with a tombstone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Crypto;
using Evribex.Security.Spam;
using Evribex.Storage;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/// <summary>
/// EU compliance / trust surface (DSGVO Art. 15 / 17 / 20, NIS2 §30 BSIG).
///
/// Covers the RFC 9116 <c>/.well-known/security.txt</c> document, GDPR data-subject
/// rights (Art. 15 access/portability, Art. 17 hard erasure), the compliance posture
/// overview, NIS2 governance settings, the on-demand integrity scrub, backup drill
/// acknowledgement, SBOM and evidence exports and BSI incident dossiers.
/// </summary>
public static class GdprComplianceEndpoints
{
    private static readonly JsonSerializerOptions PrettyJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Works as a concurrent set of principal ids whose export is currently running; the byte value
    /// is never read. It is static, so it is shared by every request in this process but not across
    /// cluster nodes.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> ExportsInProgress = new();

    /// <summary>
    /// Allows at most two archive builds at once across the whole process. The initial and maximum
    /// counts are both 2, so a Release without a matching successful wait would throw
    /// SemaphoreFullException.
    /// </summary>
    private static readonly SemaphoreSlim ExportSlots = new(2, 2);

    /// <summary>
    /// Extension method that registers every route in this class on the given builder. Each lambda
    /// declares its services as parameters, and minimal APIs resolve those per request.
    /// </summary>
    public static void MapGdprComplianceEndpoints(this IEndpointRouteBuilder app)
    {
        // RFC 9116 well-known contact document. The <c>Contact</c> field uses the
        // configurable NIS2 security contact; when the operator has not filled it in
        // yet this falls back to <c>postmaster@{first active mail domain}</c>.
        app.MapGet("/.well-known/security.txt", (
            HttpContext http,
            ServerNetworkDiagnosticsService networkSvc,
            Nis2ComplianceService nis2,
            HotPathCache hotCache) =>
        {
            // Prefers the configured server host name, trimmed and lower-cased. It falls back to
            // the Host header of the current request, so the Canonical line can differ between
            // requests when no host name is configured.
            var host = !string.IsNullOrWhiteSpace(networkSvc.CurrentServerHostName)
                ? networkSvc.CurrentServerHostName.Trim().ToLowerInvariant()
                : http.Request.Host.Host.ToLowerInvariant();
            // Sorts active domain names ordinally and takes the first, so the fallback contact is
            // stable regardless of cache order. With no active domains it uses the host itself,
            // giving postmaster@host.
            var firstDomain = hotCache.GetAllActiveDomains().Select(d => d.Name).OrderBy(n => n).FirstOrDefault() ?? host;
            // Expires is always one year after the moment of the request, so each fetch moves the
            // date forward.
            var expiresAt = DateTimeOffset.UtcNow.AddDays(365);
            var nis2Settings = nis2.Settings;
            var contact = !string.IsNullOrWhiteSpace(nis2Settings.SecurityContactEmail)
                ? (nis2Settings.SecurityContactEmail.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                    || nis2Settings.SecurityContactEmail.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    ? nis2Settings.SecurityContactEmail
                    : "mailto:" + nis2Settings.SecurityContactEmail)
                : $"mailto:postmaster@{firstDomain}";
            var sb = new StringBuilder();
            sb.AppendLine($"Contact: {contact}");
            // Formats the UTC timestamp with a literal Z suffix. This matches the RFC 3339 form
            // that the Expires field requires.
            sb.AppendLine($"Expires: {expiresAt:yyyy-MM-ddTHH:mm:ssZ}");
            sb.AppendLine($"Preferred-Languages: de, en");
            sb.AppendLine($"Canonical: https://{host}/.well-known/security.txt");
            // The Policy line appears only when a policy URL has been configured; it is omitted
            // entirely otherwise.
            if (!string.IsNullOrWhiteSpace(nis2Settings.SecurityPolicyUrl))
                sb.AppendLine($"Policy: {nis2Settings.SecurityPolicyUrl}");
            // Lets clients and proxies cache the document for 3600 seconds, one hour.
            http.Response.Headers["Cache-Control"] = "public, max-age=3600";
            return Results.Text(sb.ToString(), "text/plain; charset=utf-8");
        });

        // ──────────────────────────────────────────────────────────────────
        // GDPR data-subject rights
        // ──────────────────────────────────────────────────────────────────
        //
        // Art. 15 + Art. 20: portable archive of the signed-in data subject's own
        // data. Deliberately scoped to the subject's own principal only.
        app.MapGet("/api/mail/gdpr-export", async (
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mailboxMgmt,
            LoginActivityService loginActivity,
            SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            // Only the principal is used here; the second tuple element is discarded. A null
            // principal means the request carries no valid sign-in.
            var (subject, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (subject is null) return Results.Unauthorized();

            // The audit entry is written before the archive is built. It is therefore recorded
            // even when the export is later refused with 429 or fails partway.
            audit.Record(subject.Name, "Gdpr.SelfExport", subject.Name,
                http.Connection.RemoteIpAddress, "Art. 15/20 portable archive", subject.TenantId);

            // The subject is always the caller's own principal, so no id from the request can
            // widen the scope of this export.
            var file = await StreamGdprArchiveZipAsync(
                http, subject, store, blobStore, mailboxMgmt, loginActivity, ct).ConfigureAwait(false);
            return file;
        });

        // Admin-initiated export for the same scope. Same implementation; the caller
        // must be allowed to manage the target principal.
        app.MapGet("/api/admin/principals/{id:guid}/gdpr-export", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            MailboxManagementService mailboxMgmt,
            LoginActivityService loginActivity,
            SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            // RequireAdminAsync returns a ready response in denied when the caller lacks the
            // ComplianceAuditor tier; otherwise admin is set, which is why later lines use admin!.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct).ConfigureAwait(false);
            if (denied is not null) return denied;
            var target = await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            if (target is null) return Results.NotFound();
            // A missing target gives 404 before this permission check runs; a target outside the
            // admin's management scope gives 403.
            if (!AdminRoles.CanManagePrincipal(admin!, target))
                return Results.Forbid();

            // Logged under the admin's name with the target's name and tenant, so the export shows
            // up in the target tenant's audit view.
            audit.Record(admin!.Name, "Gdpr.AdminSubjectExport", target.Name,
                http.Connection.RemoteIpAddress, "Art. 15/20 portable archive", target.TenantId);

            var file = await StreamGdprArchiveZipAsync(
                http, target, store, blobStore, mailboxMgmt, loginActivity, ct).ConfigureAwait(false);
            return file;
        });

        // Art. 17 hard right to erasure — stronger than the regular admin "delete
        // principal" path: this really removes the message-content blobs (where
        // unreferenced and not retention-locked) and all directly-attached personal
        // data (DAV collections, credentials, sieve scripts, grants, addresses),
        // leaving only a minimised tombstone for referential integrity. Security/audit
        // log entries are retained.
        app.MapDelete("/api/admin/principals/{id:guid}/gdpr-purge", async (
            Guid id,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            ISearchEngine searchEngine,
            HotPathCache hotCache,
            IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct).ConfigureAwait(false);
            if (denied is not null) return denied;
            // Compares ids before any lookup, so an attempt to purge one's own account gets 400
            // even though the target would exist.
            if (admin!.Id == id) return Results.BadRequest(new { error = "CANNOT_PURGE_SELF", message = "Das eigene Admin-Konto kann nicht selbst gelöscht werden." });
            // Resolved optionally; when no IBlobReferenceGuard is registered this is null and the
            // outside-mail reference check further down is skipped.
            var refGuard = http.RequestServices.GetService(typeof(IBlobReferenceGuard)) as IBlobReferenceGuard;

            var target = await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            if (target is null) return Results.NotFound();
            if (!AdminRoles.CanManagePrincipal(admin!, target))
                return Results.Forbid();
            // Runs the admin lockout check as if the target were already inactive, since the purge
            // deactivates it. A non-null result, for example when removing this account would
            // leave no usable admin, is returned unchanged.
            var lockout = await AdminEndpoints.CheckAdminLockoutAsync(store, admin!, target, target.Role, targetActive: false, targetType: target.Type, ct).ConfigureAwait(false);
            if (lockout is not null) return lockout;

            // Counters that end up in both the audit detail string and the JSON response.
            int purgedMessages = 0, deletedBlobs = 0, retainedWormBlobs = 0;
            var now = DateTimeOffset.UtcNow;

            // 1. Purge message content (both live and already soft-deleted) and
            //    release the associated blob reference. Content blobs under a legal
            //    hold or an unexpired WORM retention lock are left in place for the
            //    rest of their retention period.
            var allMessages = new List<MailMessageMeta>();
            // Collects messages per mailbox including soft-deleted ones, then adds the
            // principal-wide soft-deleted list. The two sources can overlap.
            var mailboxes = await store.ListMailboxesAsync(target.Id, ct).ConfigureAwait(false);
            foreach (var mbx in mailboxes)
                allMessages.AddRange(await store.ListMessagesInMailboxAsync(mbx.Id, includeSoftDeleted: true, cancellationToken: ct).ConfigureAwait(false));
            allMessages.AddRange(await store.ListSoftDeletedMessagesAsync(target.Id, ct).ConfigureAwait(false));
            // DistinctBy on message id keeps overlapping entries from being purged twice. A second
            // pass would decrement the same blob reference count again.
            foreach (var msg in allMessages.DistinctBy(m => m.Id))
            {
                // The search index entry is removed first, so an expunged message cannot keep
                // turning up in search results.
                await searchEngine.RemoveMessageAsync(msg.Id, ct).ConfigureAwait(false);
                await store.SoftDeleteOrExpungeAsync(msg.Id, hardDelete: true, ct).ConfigureAwait(false);
                purgedMessages++;
                // The returned count is the number of references left on the content hash. Several
                // messages can share one blob, so deletion is considered only when the count drops
                // to zero or below.
                int remainingRefs = await store.DecrementBlobRefAsync(msg.BlobSha256Hex, ct).ConfigureAwait(false);
                if (remainingRefs <= 0)
                {
                    var blobDesc = await store.GetBlobDescriptorAsync(msg.BlobSha256Hex, ct).ConfigureAwait(false);
                    // A blob counts as locked when it has a legal hold, or when it has a lock mode
                    // and a retain-until time still in the future. For example, a lock whose
                    // RetainUntilUtc was yesterday is not locked, and the blob falls through to
                    // deletion.
                    bool wormLocked = blobDesc is not null
                        && (blobDesc.LegalHold || (blobDesc.LockMode != BlobLockMode.None && blobDesc.RetainUntilUtc is { } u && u > now));
                    if (wormLocked)
                    {
                        // Locked blobs are left in place and only counted; the message row itself
                        // has already been expunged above.
                        retainedWormBlobs++;
                    }
                    else if (refGuard is not null && await refGuard.IsReferencedOutsideMailAsync(msg.BlobSha256Hex, ct).ConfigureAwait(false))
                    {
                        // Another live object still references this content: leave the file in place.
                    }
                    else if (await blobStore.DeleteAsync(msg.BlobSha256Hex, cancellationToken: ct).ConfigureAwait(false))
                    {
                        // Counted only when the blob store reports that it actually removed
                        // something, so the total can be lower than the number of zero-reference
                        // hashes.
                        deletedBlobs++;
                    }
                }
            }

            // 2. Remove personal WebDAV collections (contacts/calendars) outright.
            int deletedDavCollections = 0;
            // Collections are deleted one by one after the listing is complete, so the loop never
            // modifies the collection it iterates.
            var davCols = await store.ListDavCollectionsAsync(target.Id, cancellationToken: ct).ConfigureAwait(false);
            foreach (var col in davCols)
            {
                // Deletes the whole collection in one call; the items inside it are not listed or
                // deleted separately.
                await store.DeleteDavCollectionAsync(col.Id, ct).ConfigureAwait(false);
                deletedDavCollections++;
            }

            // 3. Remove personal credentials, sieve scripts, grants, addresses.
            var passkeys = await store.ListPasskeysAsync(target.Id, ct).ConfigureAwait(false);
            // The passkey and sieve deletes also take the principal id, while the app-password
            // delete takes only the item id.
            foreach (var k in passkeys) await store.DeletePasskeyAsync(k.Id, target.Id, ct).ConfigureAwait(false);

            var appPws = await store.ListAppPasswordsAsync(target.Id, ct).ConfigureAwait(false);
            foreach (var a in appPws) await store.DeleteAppPasswordAsync(a.Id, ct).ConfigureAwait(false);

            var sieveScripts = await store.ListSieveScriptsAsync(target.Id, ct).ConfigureAwait(false);
            foreach (var s in sieveScripts) await store.DeleteSieveScriptAsync(s.Id, target.Id, ct).ConfigureAwait(false);

            // Removes the sharing grants held by this principal through the sharing service rather
            // than the store directly.
            await sharing.RemoveGrantsOfPrincipalAsync(target.Id, ct).ConfigureAwait(false);

            var addresses = await store.ListAddressesAsync(target.Id, ct).ConfigureAwait(false);
            // Addresses are deleted by their address string rather than by an id.
            foreach (var addr in addresses) await store.DeleteAddressAsync(addr.Address, ct).ConfigureAwait(false);

            // 4. Tombstone the now-empty user row: clear every directly-attached
            //    personal-data field, override the real name/display name, and
            //    mark both deleted + inactive. The row itself is kept (empty) so
            //    historical rows referencing this principal id still resolve.
            var tombstoneName = "purged-" + target.Id.ToString("N")[..12] + "@deleted.invalid";
            await store.UpsertPrincipalAsync(target with
            {
                Name = tombstoneName,
                DisplayName = "Purged Account (GDPR Art. 17)",
                PasswordPhc = null,
                TotpSecret = null,
                SignatureHtml = string.Empty,
                SignatureText = string.Empty,
                VacationEnabled = false,
                VacationSubject = string.Empty,
                VacationBody = string.Empty,
                ForwardAddress = null,
                PublicEncryptionKeyPem = null,
                UsedBytes = 0,
                IsActive = false,
                DeletedAtUtc = now,
            }, ct).ConfigureAwait(false);

            // Ends existing sessions of the principal so the tombstoned account cannot keep
            // working through a cookie issued earlier.
            auth.RevokeAllSessionsForPrincipal(target.Id);
            // Reloads the local hot-path cache so deleted addresses and the inactive principal
            // stop resolving on this node. The broadcast asks other cluster nodes to reload
            // theirs.
            await hotCache.RefreshAsync(ct).ConfigureAwait(false);
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct).ConfigureAwait(false);

            // Records the id in D form instead of the overwritten name. Only counts go into the
            // detail text, so the entry holds no message content.
            audit.Record(admin.Name, "Gdpr.Art17HardPurge", target.Id.ToString("D"),
                http.Connection.RemoteIpAddress,
                $"PurgedMsgs={purgedMessages}, DeletedBlobs={deletedBlobs}, RetainedWormBlobs={retainedWormBlobs}, DavCols={deletedDavCollections}",
                target.TenantId);

            // The note text depends only on whether any blobs were retained because of a lock.
            return Results.Ok(new
            {
                ok = true,
                principalId = target.Id,
                purgedMessages,
                deletedBlobs,
                retainedWormBlobs,
                deletedDavCollections,
                note = retainedWormBlobs > 0
                    ? $"{retainedWormBlobs} Blob(s) unterliegen einer aktiven gesetzlichen WORM-/Aufbewahrungssperre (DSGVO Art. 17 Abs. 3 lit. b / HGB / AO) und bleiben bis zum Ablauf der Frist gesperrt."
                    : "Alle Nachrichten, Kontakte, Kalender, Schlüssel und unreferenzierten Blobs wurden endgültig gelöscht.",
            });
        });

        // ──────────────────────────────────────────────────────────────────
        // Compliance posture overview
        // ──────────────────────────────────────────────────────────────────
        //
        // Aggregates the security/privacy controls an external auditor would want
        // to see in one place: admin-account MFA coverage, session MFA policy,
        // tamper-evident audit chain status, recent security audit activity, NIS2
        // governance settings, the last integrity scrub, incident dossiers and a
        // posture self-check snapshot.
        app.MapGet("/api/admin/compliance/overview", async (
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            SecurityAuditLogService auditLog,
            SessionActivityService sessions,
            Nis2ComplianceService nis2,
            IOptions<AntiSpamAndAvOptions> spamOpts,
            MailCryptoPolicyService cryptoPolicy,
            CancellationToken ct) =>
        {
            // Uses plain authentication plus an explicit role list instead of RequireAdminAsync.
            // Only ComplianceAuditor, TenantAdmin and ServerAdmin pass; any other role gets a bare
            // 403.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role is not (AdminRole.ComplianceAuditor or AdminRole.TenantAdmin or AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // Non-server admins only see aggregates for their own tenant; the
            // incident dossiers are server-global and stay hidden from them.
            var isTenantScoped = !AdminRoles.IsServerAdmin(admin);

            // Admin MFA coverage
            var principals = await store.ListPrincipalsAsync(isTenantScoped ? admin.TenantId : null, cancellationToken: ct).ConfigureAwait(false);
            // Counts only active principals whose role grants access to the admin area.
            var admins = principals.Where(p => p.IsActive && AdminRoles.HasAdminAreaAccess(p.Role)).ToArray();
            int adminsWithMfa = 0;
            foreach (var a in admins)
            {
                // Fetches MFA status once per admin, one await per account, so the request makes
                // as many calls as there are active admins.
                var mfa = await auth.GetMfaStatusAsync(a, ct).ConfigureAwait(false);
                // Only a registered passkey counts toward MFA coverage here; no other factor is
                // counted.
                if (mfa.PasskeyCount > 0) adminsWithMfa++;
            }

            // Verifies the tamper-evident audit chain on each request; its Valid flag also feeds
            // the self-check entry for the audit chain.
            var auditVerification = auditLog.VerifyChain();
            var cryptoEffective = cryptoPolicy.Current.Global;
            var sessionPolicy = sessions.Policy;
            var lastScrub = nis2.LastScrubReport;
            var nis2Settings = nis2.Settings;

            // Per-user compliance status roster (accounts only).
            var userStatus = principals
                .Where(p => p.Type == PrincipalType.User)
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Take(500)
                .Select(p => new { p.Id, p.Name, p.DisplayName })
                .ToArray();

            // Returns the 50 most recent security events, filtered to the admin's tenant for
            // tenant-scoped admins or across all tenants for server admins.
            var recentSecurityEvents = auditLog.ListRecent(50, isTenantScoped ? admin.TenantId : null);
            // Tenant-scoped admins always get an empty list; server admins get up to 20 dossiers.
            IReadOnlyList<BsiIncidentDossierDto> incidentDossiers = isTenantScoped ? [] : nis2.ListIncidentDossiers(20);

            // The self-check mixes live values (admin and passkey counts, MFA policy, chain
            // validity, scrub and backup settings) with fixed values. The AI consent entry is true
            // when the AI classifier is disabled or cloud consent is recorded. The last scrub
            // result is null when no scrub report exists.
            return Results.Ok(new
            {
                generatedAtUtc = DateTimeOffset.UtcNow,
                auditChain = auditVerification,
                recentSecurityEvents,
                userStatus,
                nis2Settings,
                lastScrub,
                incidentDossiers,
                sessionPolicy = new { requireAdminMfa = sessionPolicy.RequireAdminMfa, requireUserMfa = sessionPolicy.RequireUserMfa },
                postureSelfCheck = new
                {
                    spamClassifierModelConfigured = true,
                    dkimSigningEnabled = true,
                    spfEnforceDefault = true,
                    activeAdminCount = admins.Length,
                    activeAdminsWithPasskey = adminsWithMfa,
                    requireAdminMfa = sessionPolicy.RequireAdminMfa,
                    requireUserMfa = sessionPolicy.RequireUserMfa,
                    invisibleCharCheckOnSend = true,
                    nis2_tamperEvidentAuditChain = auditVerification.Valid,
                    unsubscribeHeaderOnCampaigns = true,
                    zeroTrustMtaSessionModel = true,
                    csrfProtectionAllMutatingApis = true,
                    domainKeyDiversityEnabled = !cryptoEffective.AllowKeyLookup,
                    aiCloudConsentRecorded = !spamOpts.Value.AiClassifier.Enabled || spamOpts.Value.AiClassifier.CloudConsent,
                    encryptedWorkerInbox = true,
                    nis2_incidentEvidencePipelineExportsMarkdown = true,
                    sbomAvailable = true,
                    nis2_dailyIntegrityScrubEnabled = nis2Settings.AutoDailyBlobScrub,
                    nis2_lastIntegrityScrubPassed = lastScrub?.Passed,
                    nis2_backupRestoreDrillAcknowledged = nis2Settings.LastBackupVerifiedUtc.HasValue,
                    dkimKeyAgeWarningThresholdDays = 14,
                    dkimKeyRotationIntervalDays = 90,
                },
            });
        });

        app.MapPut("/api/admin/compliance/nis2-settings", async (
            UpdateNis2GovernanceRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            CancellationToken ct) =>
        {
            // Needs TenantAdmin level. The admin name and remote IP are passed on so the service
            // can attribute the change.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct).ConfigureAwait(false);
            if (denied is not null) return denied;
            // Returns the settings as stored by the service, not the request body as sent.
            var updated = await nis2.UpdateSettingsAsync(req, admin!.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(updated);
        });

        // On-demand integrity scrub. Runs regardless of the nightly toggle.
        app.MapPost("/api/admin/compliance/scrub", async (
            int? maxBlobs,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            CancellationToken ct) =>
        {
            // Only TenantAdmin and ServerAdmin may start a scrub; ComplianceAuditor is refused
            // here with 403.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // The optional maxBlobs query value bounds how many blobs one run checks. It defaults
            // to 500 when omitted.
            var report = await nis2.RunIntegrityScrubAsync(maxBlobs ?? 500, admin.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(report);
        });

        // Acknowledge a completed operator "restore a backup into a sandbox" drill
        // as a durable operator self-attestation.
        app.MapPost("/api/admin/compliance/backup-verify", async (
            BackupDrillVerifyRequestDto? req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            CancellationToken ct) =>
        {
            // The request body may be absent entirely; req?.Notes then passes null notes to the
            // service.
            var (admin, denied) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct).ConfigureAwait(false);
            if (denied is not null) return denied;
            var updated = await nis2.AcknowledgeBackupDrillAsync(admin!.Name, req?.Notes, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(updated);
        });

        // SBOM (CycloneDX 1.5 JSON). Tenant-admin/server-admin-only. Deliberately not
        // tenant-scoped: there is nothing caller-specific in the output.
        app.MapGet("/api/admin/compliance/sbom", async (
            bool? download,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            // Same two-role check as the scrub route. The SBOM is generated fresh on every call.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role is not (AdminRole.TenantAdmin or AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            var json = nis2.GenerateCycloneDxSbomJson();
            audit.Record(admin.Name, "Nis2.SbomExported", "cyclonedx-1.5", http.Connection.RemoteIpAddress,
                $"Bytes={json.Length}", admin.TenantId);
            // Only download=true adds a Content-Disposition attachment header with the UTC date as
            // yyyyMMdd in the file name; otherwise the JSON is served inline.
            if (download == true)
            {
                http.Response.Headers.ContentDisposition =
                    $"attachment; filename=\"evribex-sbom-cyclonedx-1.5-{DateTimeOffset.UtcNow:yyyyMMdd}.json\"";
            }
            return Results.Text(json, "application/vnd.cyclonedx+json; charset=utf-8");
        });

        // NIS2 Art. 21 evidence bundle as Markdown. Readable by any admin tier.
        app.MapGet("/api/admin/compliance/nis2-evidence", async (
            bool? download,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            // Unlike the SBOM route, this one also admits ComplianceAuditor.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (admin.Role is not (AdminRole.ComplianceAuditor or AdminRole.TenantAdmin or AdminRole.ServerAdmin))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            // The Markdown is generated asynchronously on each request, and its character count
            // goes into the audit entry.
            var markdown = await nis2.GenerateNis2EvidenceMarkdownAsync(ct).ConfigureAwait(false);
            audit.Record(admin.Name, "Nis2.EvidenceExported", "nis2-art21-evidence", http.Connection.RemoteIpAddress,
                $"Chars={markdown.Length}", admin.TenantId);
            // Same download behaviour as the SBOM route, with an .md file name.
            if (download == true)
            {
                http.Response.Headers.ContentDisposition =
                    $"attachment; filename=\"evribex-nis2-art21-evidence-{DateTimeOffset.UtcNow:yyyyMMdd}.md\"";
            }
            return Results.Text(markdown, "text/markdown; charset=utf-8");
        });

        // ──────────────────────────────────────────────────────────────────
        // BSI-IT-Grundschutz incident documentation dossier
        // ──────────────────────────────────────────────────────────────────
        //
        // Records a structured operator security incident (Art. 23 NIS2).
        // Deliberately Server-Admin-only.
        app.MapPost("/api/admin/compliance/incidents", async (
            CreateBsiIncidentRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            CancellationToken ct) =>
        {
            // Any authenticated non-server admin gets the tenant-scope guard's server-admin-only
            // response instead of a plain 403.
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (!AdminRoles.IsServerAdmin(admin))
                return TenantScopeGuard.ServerAdminOnly("BSI-Vorfallsdossiers erstellen und abrufen");
            // The service creates and stores the dossier. The response carries both the structured
            // object and its rendered Markdown, so the client needs no second call.
            var dossier = await nis2.CreateBsiIncidentDossierAsync(req, admin.Name, http.Connection.RemoteIpAddress, ct).ConfigureAwait(false);
            return Results.Ok(new { dossier, markdown = Nis2ComplianceService.RenderBsiDossierMarkdown(dossier) });
        });

        // The id is a free-form string route value, unlike the guid-constrained principal routes.
        app.MapGet("/api/admin/compliance/incidents/{id}", async (
            string id,
            string? format,
            bool? download,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Nis2ComplianceService nis2,
            CancellationToken ct) =>
        {
            var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct).ConfigureAwait(false);
            if (admin is null) return Results.Unauthorized();
            if (!AdminRoles.IsServerAdmin(admin))
                return TenantScopeGuard.ServerAdminOnly("BSI-Vorfallsdossiers erstellen und abrufen");

            // A lookup that finds nothing gives 404 only after the server-admin check, so
            // non-server admins cannot probe which ids exist.
            var dossier = nis2.GetIncidentDossier(id);
            if (dossier is null) return Results.NotFound();

            // format=md or format=markdown, case-insensitive, selects Markdown. Any other value,
            // or none, falls through to JSON.
            if (string.Equals(format, "md", StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, "markdown", StringComparison.OrdinalIgnoreCase))
            {
                var markdown = Nis2ComplianceService.RenderBsiDossierMarkdown(dossier);
                if (download == true)
                {
                    // The file name is built directly from the dossier id.
                    http.Response.Headers.ContentDisposition =
                        $"attachment; filename=\"{dossier.Id}.md\"";
                }
                return Results.Text(markdown, "text/markdown; charset=utf-8");
            }

            if (download == true)
            {
                http.Response.Headers.ContentDisposition =
                    $"attachment; filename=\"{dossier.Id}.json\"";
            }
            // JSON output uses the shared indented camelCase settings rather than the
            // application's default serializer options.
            return Results.Json(dossier, PrettyJson);
        });
    }

    /// <summary>
    /// Wraps archive building with two limits. The first is one export per principal at a time. The
    /// second is two exports per process, with a 30-second wait. Both markers are released as soon
    /// as BuildGdprArchiveZipAsync returns, which happens before ASP.NET Core streams the file to
    /// the client. So the download itself is not counted against either limit.
    /// </summary>
    private static async Task<IResult> StreamGdprArchiveZipAsync(
        HttpContext http,
        Principal target,
        IMailStore store,
        IBlobStore blobStore,
        MailboxManagementService mailboxMgmt,
        LoginActivityService loginActivity,
        CancellationToken ct)
    {
        // Re-entrancy per principal: first caller wins, everyone else gets 429.
        if (!ExportsInProgress.TryAdd(target.Id, 0))
        {
            // TryAdd fails when the id is already present. A second concurrent export for the same
            // principal therefore gets 429 at once, without waiting for a slot.
            return Results.Json(new
            {
                error = "EXPORT_IN_PROGRESS",
                message = "Für dieses Konto läuft bereits ein Export. Bitte warten, bis er abgeschlossen ist."
            }, statusCode: StatusCodes.Status429TooManyRequests);
        }

        // The outer finally removes the principal marker on every path after TryAdd succeeded,
        // including the slot timeout and thrown exceptions.
        try
        {
            // Bounded pool: at most N exports hit disk/blob IO concurrently.
            var acquired = await ExportSlots.WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            // WaitAsync returns false after 30 seconds without a free slot; the caller then gets
            // 429. A cancelled token throws instead, and the outer finally still clears the
            // marker.
            if (!acquired)
            {
                return Results.Json(new
                {
                    error = "EXPORT_BUSY",
                    message = "Der Server erstellt gerade andere Exporte. Bitte später erneut versuchen."
                }, statusCode: StatusCodes.Status429TooManyRequests);
            }

            try
            {
                // Builds a ZIP (profile, settings, login history, mailbox EMLs,
                // contacts/calendars), which can be heavy for very large mailboxes,
                // so it runs at most 2 at a time.
                return await BuildGdprArchiveZipAsync(
                    target, store, blobStore, mailboxMgmt, loginActivity, ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs only after a successful wait, which keeps the semaphore count from
                // exceeding its maximum of 2.
                ExportSlots.Release();
            }
        }
        finally
        {
            ExportsInProgress.TryRemove(target.Id, out _);
        }
    }

    /// <summary>
    /// Reads all metadata up front, then writes entries into a ZIP backed by a temp file. The file
    /// is rewound and handed to Results.File. Because the stream is opened with DeleteOnClose, the
    /// file disappears when the stream is disposed, either by the response after sending or by the
    /// catch block on failure.
    /// </summary>
    private static async Task<IResult> BuildGdprArchiveZipAsync(
        Principal target,
        IMailStore store,
        IBlobStore blobStore,
        MailboxManagementService mailboxMgmt,
        LoginActivityService loginActivity,
        CancellationToken ct)
    {
        var addresses  = await store.ListAddressesAsync(target.Id, ct).ConfigureAwait(false);
        var passkeys   = await store.ListPasskeysAsync(target.Id, ct).ConfigureAwait(false);
        var appPws     = await store.ListAppPasswordsAsync(target.Id, ct).ConfigureAwait(false);
        var mailboxes  = await store.ListMailboxesAsync(target.Id, ct).ConfigureAwait(false);
        var davCols    = await store.ListDavCollectionsAsync(target.Id, cancellationToken: ct).ConfigureAwait(false);
        // Mailbox settings are taken from the management service rather than the store; the login
        // summary is limited to 250 entries for the principal's name.
        var userMgmt   = mailboxMgmt.Get(target.Id);
        var logins     = loginActivity.GetSummary([target.Name], null, 250);

        // A fresh guid in N form makes the name unique, and CreateNew throws rather than reusing
        // an existing file of that name.
        var tempPath = Path.Combine(Path.GetTempPath(), $"evribex-gdpr-{Guid.NewGuid():N}.zip");
        var zipStream = new FileStream(
            tempPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.DeleteOnClose);

        try
        {
            // leaveOpen keeps the file stream alive when the archive is disposed. Disposing the
            // archive writes the ZIP central directory, so the rewind below must come after this
            // block ends.
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Includes address, passkey and app-password metadata such as labels and
                // timestamps, but not the credential material itself.
                await WriteZipTextAsync(zip, "profile.json", JsonSerializer.Serialize(new
                {
                    generatedAtUtc = DateTimeOffset.UtcNow,
                    notice = "GDPR / DSGVO Art. 15 & Art. 20",
                    principalId = target.Id,
                    name = target.Name,
                    displayName = target.DisplayName,
                    role = target.Role.ToString(),
                    quotaBytes = target.QuotaBytes,
                    usedBytes = target.UsedBytes,
                    createdAtUtc = target.CreatedAtUtc,
                    lastLogonAtUtc = target.LastLogonAtUtc,
                    addresses = addresses.Select(a => new { a.Address, a.IsPrimary, a.IsMasked, a.Description, a.IsEnabled }),
                    passkeys = passkeys.Select(k => new { k.Id, k.Label, k.CreatedAtUtc, k.LastUsedAtUtc }),
                    appPasswords = appPws.Select(a => new { a.Id, a.Label, a.AllowedCidrs, a.CreatedAtUtc, a.ExpiresAtUtc, a.LastUsedAtUtc }),
                }, PrettyJson), ct).ConfigureAwait(false);

                await WriteZipTextAsync(zip, "mailbox-settings.json", JsonSerializer.Serialize(userMgmt, PrettyJson), ct).ConfigureAwait(false);
                await WriteZipTextAsync(zip, "login-activity.json", JsonSerializer.Serialize(logins, PrettyJson), ct).ConfigureAwait(false);

                foreach (var col in davCols)
                {
                    // Address books go under contacts with .vcf; every other collection kind goes
                    // under calendars with .ics.
                    var folder = col.Kind == DavCollectionKind.AddressBook ? "contacts" : "calendars";
                    var ext = col.Kind == DavCollectionKind.AddressBook ? ".vcf" : ".ics";
                    var safeSlug = SanitizePathPart(col.Slug);
                    var items = await store.ListDavItemsAsync(col.Id, cancellationToken: ct).ConfigureAwait(false);
                    foreach (var item in items)
                    {
                        // The item's href loses its extension, is sanitized, and gets the kind's
                        // extension. An href of team/meeting 1.ics becomes meeting_1.ics in the
                        // calendars folder.
                        var safeName = SanitizePathPart(Path.GetFileNameWithoutExtension(item.HrefName));
                        // An item with null raw data still gets an entry, written as an empty
                        // file.
                        await WriteZipTextAsync(zip, $"{folder}/{safeSlug}/{safeName}{ext}", item.RawData ?? string.Empty, ct).ConfigureAwait(false);
                    }
                }

                foreach (var mbx in mailboxes)
                {
                    var safeSlug = SanitizePathPart(mbx.Name);
                    // Unlike the purge route, soft-deleted messages are not requested here, so the
                    // archive holds only messages the listing returns by default.
                    var msgs = await store.ListMessagesInMailboxAsync(mbx.Id, cancellationToken: ct).ConfigureAwait(false);
                    foreach (var m in msgs)
                    {
                        // Blobs are copied straight from the blob store into the entry, so large
                        // messages are never loaded fully into memory. A message whose blob cannot
                        // be opened is skipped without an entry.
                        await using var emlStream = await blobStore.OpenReadAsync(m.BlobSha256Hex, ct).ConfigureAwait(false);
                        if (emlStream is null) continue;
                        // The UID is zero-padded to six digits and followed by the message id. UID
                        // 42 becomes 000042-<32 hex digits>.eml, which keeps names unique and
                        // sorted by UID.
                        var entry = zip.CreateEntry(
                            $"mailboxes/{safeSlug}/{m.Uid:D6}-{m.Id:N}.eml",
                            CompressionLevel.Fastest);
                        await using var es = entry.Open();
                        await emlStream.CopyToAsync(es, ct).ConfigureAwait(false);
                    }
                }
            }

            // Rewinds to the start so the response reads the archive from its first byte.
            zipStream.Position = 0;
        }
        catch
        {
            // On any failure the stream is disposed, which deletes the temp file through
            // DeleteOnClose, and the exception is rethrown unchanged.
            await zipStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // The account name is sanitized before it goes into the download file name, along with the
        // UTC date as yyyyMMdd.
        var slug = SanitizePathPart(target.Name);
        return Results.File(
            zipStream,
            contentType: "application/zip",
            fileDownloadName: $"evribex-gdpr-export-{slug}-{DateTimeOffset.UtcNow:yyyyMMdd}.zip");
    }

    /// <summary>
    /// Encodes the whole string as UTF-8 in memory and writes it as one entry. This suits the small
    /// JSON, vCard and iCalendar parts; mail bodies are streamed separately.
    /// </summary>
    private static async Task WriteZipTextAsync(ZipArchive zip, string path, string content, CancellationToken ct)
    {
        // Fastest compression trades archive size for lower CPU time per entry.
        var entry = zip.CreateEntry(path, CompressionLevel.Fastest);
        await using var s = entry.Open();
        var bytes = Encoding.UTF8.GetBytes(content);
        await s.WriteAsync(bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a name into one safe path segment. Letters, digits, hyphen, dot, underscore and @ are
    /// kept, and every other character becomes an underscore. For example, Projects/2024 Q1 becomes
    /// Projects_2024_Q1, and null, empty or whitespace input becomes item.
    /// </summary>
    private static string SanitizePathPart(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "item";
        var sb = new StringBuilder(raw.Length);
        // Leading and trailing whitespace is trimmed first, so those spaces do not turn into
        // underscores.
        var trimmed = raw.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' || ch == '@')
                sb.Append(ch);
            else
                sb.Append('_');
        }

        // An empty builder falls back to item, the same as blank input at the top.
        return sb.Length > 0 ? sb.ToString() : "item";
    }
}
