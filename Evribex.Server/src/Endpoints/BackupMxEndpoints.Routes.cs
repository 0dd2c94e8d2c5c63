/*
 * Serves the admin HTTP API for backup-MX domains: domain settings, DNS discovery and
 * verification, directory sync, recipient lists, queue statistics, drain and self-test triggers,
 * generated reports and scripts, and continuity (emergency) operations. Each handler first
 * resolves the caller through AdminEndpoints.RequireAdminAsync, and every per-domain route then
 * loads the record and checks tenant access with CanAccessDomain before reading the body or
 * changing anything. Records are read and written through IBackupMxStore. After most domain or
 * recipient writes BackupMxDirectoryCache is refreshed, and responses include the drain worker's
 * runtime snapshot where a domain is shown. ProjectDomain, ProjectQueueItem and
 * ProjectContinuityOverview shape output, while Fail gives every error the same JSON form with an
 * error code and a message.
 */
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Server.Services;
using Evribex.Server.Services.BackupMx;
using Evribex.Storage;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Endpoints;

public static partial class BackupMxEndpoints
{
    /// <summary>
    /// Adds all routes to the given builder. Minimal API binds each lambda parameter: simple types
    /// from route values or the query string, request records from the JSON body, CancellationToken
    /// from the request, and the remaining parameters from dependency injection.
    /// </summary>
    public static void MapBackupMxEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this prefix, so "/domains" answers at
        // /api/admin/backup-mx/domains.
        var g = app.MapGroup("/api/admin/backup-mx");

        // Lists domains with their queue figures and drain runtime, together with the server host,
        // observed public IP, whether the caller is a server admin, and the license quota figures.
        g.MapGet("/domains", async (Guid? tenantId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDrainWorker drainWorker, BackupMxGraphSyncService graphSync, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            // RequireAdminAsync yields either a principal or a deny result; when the principal is
            // null the deny result is returned unchanged, and every handler in this file starts
            // with the same pattern.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            // The store is initialized before the first query here and in the domain upsert route;
            // the per-domain routes read without this call.
            await backupStore.InitializeAsync(ct);
            // Server admins may narrow the list with the optional tenantId query value, and a null
            // value is passed to the store as it is. Any other admin is pinned to their own
            // tenant, so a tenantId they send has no effect.
            var scopeTenant = AdminRoles.IsServerAdmin(admin) ? tenantId : admin.TenantId;
            var domains = await backupStore.ListDomainsAsync(scopeTenant, ct);
            var nowUtc = DateTimeOffset.UtcNow;
            var serverHost = networkSvc.CurrentServerHostName;

            var projected = new List<object>(domains.Count);
            // Queue summaries are awaited one domain at a time, so ten domains mean ten sequential
            // store calls. All of them use the same nowUtc, which puts every domain's age figures
            // against one instant.
            foreach (var d in domains)
            {
                var queueSummary = await backupStore.GetQueueSummaryAsync(d.DomainId, nowUtc, ct);
                var runtime = drainWorker.GetDomainRuntimeSnapshot(d.DomainId);
                projected.Add(ProjectDomain(d, serverHost, queueSummary, runtime));
            }

            // The quota is evaluated with a null domain id here, while the recipient upsert route
            // passes the concrete domain id; only limitReached, scanned and max are copied into
            // the response.
            var license = await graphSync.EvaluateLicenseQuotaAsync(null, ct);
            return Results.Ok(new
            {
                serverName = serverHost,
                publicIp = networkSvc.LastSnapshot?.ObservedPublicIp,
                isGlobalAdmin = AdminRoles.IsServerAdmin(admin),
                license = new
                {
                    limitReached = license.limitReached,
                    scanned = license.scanned,
                    max = license.max
                },
                domains = projected
            });
        });

        // Prefills the setup form from DNS: reads the domain's MX and TXT records, detects an EOP
        // host, and proposes cloud, target host and SPF hint. Nothing is stored.
        g.MapPost("/discover-mx", async (BackupMxDiscoverRequest req, HttpContext http, IMailStore mailStore, WebAuthnAndStepUpService auth, IDnsAuthResolver dnsResolver, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            // The name is normalized once so that validation and both DNS queries see the same
            // form; an invalid name returns 400 before any lookup runs.
            var cleanDomain = BackupMxTargetValidator.NormalizeHost(req.DomainName);
            if (!BackupMxTargetValidator.IsValidDnsHostname(cleanDomain))
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_DOMAIN", "Ungültiger Domainname.");
            }

            var mxHosts = await dnsResolver.QueryMxHostsAsync(cleanDomain, ct);
            // Priority is the 1-based position in the list QueryMxHostsAsync returns, not a field
            // of the record, so hosts [a, b] come out as priorities 1 and 2.
            var mxEntries = mxHosts.Select((h, idx) =>
            {
                var cleanHost = BackupMxTargetValidator.NormalizeHost(h);
                return new
                {
                    priority = idx + 1,
                    exchange = cleanHost,
                    isMicrosoftEop = BackupMxTargetValidator.IsOfficialEopHost(cleanHost)
                };
            }).ToArray();

            // When several MX hosts are EOP hosts, the first in list order is the one reported and
            // reused.
            var detectedEop = mxEntries.FirstOrDefault(m => m.isMicrosoftEop)?.exchange;
            // Cloud selection: a non-blank M365Cloud in the request wins after NormalizeCloud;
            // otherwise it is derived from the detected EOP host; with no EOP host it is "global".
            var cloud = !string.IsNullOrWhiteSpace(req.M365Cloud) ? NormalizeCloud(req.M365Cloud) : (detectedEop != null ? BackupMxTargetValidator.DetectCloudFromEopHost(detectedEop) : "global");
            // A detected EOP host becomes the suggested target as it is; only without one is a
            // host built from the domain name and the chosen cloud.
            var suggestedTargetHost = detectedEop ?? BackupMxTargetValidator.SuggestEopTargetHost(cleanDomain, cloud);
            var txtRecords = await dnsResolver.QueryTxtAsync(cleanDomain, ct);
            // Only the first TXT record that starts with v=spf1, ignoring case, becomes the hint;
            // with none it is null.
            var spfHint = txtRecords.FirstOrDefault(t => t.StartsWith("v=spf1", StringComparison.OrdinalIgnoreCase));

            return Results.Ok(new
            {
                domainName = cleanDomain,
                mxRecords = mxEntries,
                callbackDetected = detectedEop != null,
                detectedEopHost = detectedEop,
                suggestedTargetHost,
                suggestedM365Cloud = cloud,
                detectedSpfHint = spfHint,
                serverHostProposal = networkSvc.CurrentServerHostName
            });
        });

        // Creates or updates a domain. A value missing from the request falls back to the stored
        // record, then to a default, so a partial request leaves other settings unchanged. Checks
        // run in this order and each failure returns before anything is written: access by id,
        // domain name, name conflict, tenant, local mail domain, custom-host permission, target
        // host, port, continuity license, and webhook URL.
        g.MapPost("/domains", async (BackupMxUpsertDomainRequest req, HttpContext http,
            IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth,
            BackupMxDirectoryCache directoryCache, BackupMxGraphSyncService graphSync,
            BackupMxContinuityService continuitySvc, BackupMxTargetValidator targetValidator, BackupMxDrainWorker drainWorker,
            ServerSecretKeyring keyring, ServerNetworkDiagnosticsService networkSvc, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            await backupStore.InitializeAsync(ct);

            BackupMxDomain? existing = null;
            // A DomainId of Guid.Empty counts as absent. An id that matches no record is not an
            // error: existing stays null and the request can still match an existing record by
            // name below.
            if (req.DomainId is { } existingId && existingId != Guid.Empty)
            {
                existing = await backupStore.GetDomainByIdAsync(existingId, ct);
                // Tenant access is checked as soon as the record is known, before any request
                // field is used.
                if (existing != null && !CanAccessDomain(admin, existing)) return ForbiddenTenant();
            }

            // A blank DomainName keeps the stored name; with no stored record it becomes the empty
            // string, which then goes through the same hostname check as any other value.
            var cleanDomain = !string.IsNullOrWhiteSpace(req.DomainName) ? BackupMxTargetValidator.NormalizeHost(req.DomainName) : existing?.DomainName ?? string.Empty;
            if (!BackupMxTargetValidator.IsValidDnsHostname(cleanDomain))
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_DOMAIN", "Bitte einen gültigen Domainnamen (z. B. firma.de) angeben.");
            }

            // A record that already holds this name blocks the save when the caller cannot access
            // its tenant, or when the request addresses a different record by id. Example:
            // renaming record A to the name held by record B returns 409.
            var existingByName = await backupStore.GetDomainByNameAsync(cleanDomain, ct);
            if (existingByName != null && (!CanAccessDomain(admin, existingByName) || (existing != null && existing.DomainId != existingByName.DomainId)))
            {
                return Fail(StatusCodes.Status409Conflict, "DOMAIN_ALREADY_EXISTS", "Diese Domain ist bereits auf diesem Server registriert.");
            }
            // With no id given, a same-name record found above becomes the record to update, so
            // posting an existing name updates that record instead of creating a second one.
            existing ??= existingByName;

            // Only server admins may name another tenant. For other admins a TenantId equal to
            // their own, or Guid.Empty, passes this check and is then ignored.
            if (!AdminRoles.IsServerAdmin(admin) && req.TenantId is { } requestedTenantId && requestedTenantId != Guid.Empty && requestedTenantId != admin.TenantId)
            {
                return ForbiddenTenant();
            }

            // Tenant resolution: a server admin's non-empty TenantId wins; otherwise an existing
            // record keeps its tenant and a new record takes the caller's tenant.
            var safeTenantId = AdminRoles.IsServerAdmin(admin) && req.TenantId is { } tIdReq && tIdReq != Guid.Empty
                ? tIdReq
                : existing?.TenantId ?? admin.TenantId;

            // True when the stored record already has this name, meaning the request keeps the
            // name rather than adding or renaming to it.
            var existingLocalDomainMatch = existing != null && string.Equals(existing.DomainName, cleanDomain, StringComparison.OrdinalIgnoreCase);
            // A name that is also a local mail domain must belong to the same tenant. A non-server
            // admin is also refused when adding or renaming to a name that is an active local
            // domain, while re-saving a record that already has that name is allowed.
            var localMailDomain = await mailStore.GetDomainByNameAsync(cleanDomain, ct);
            if (localMailDomain != null)
            {
                if (localMailDomain.TenantId != safeTenantId)
                {
                    return Fail(StatusCodes.Status409Conflict, "DOMAIN_ALREADY_HOSTED", "Diese Domain ist bereits einem anderen Mandanten auf diesem Server zugeordnet.");
                }
                if (!existingLocalDomainMatch && localMailDomain.IsActive && !AdminRoles.IsServerAdmin(admin))
                {
                    return Fail(StatusCodes.Status409Conflict, "DOMAIN_ALREADY_HOSTED", "Diese Domain wird bereits aktiv als lokale Mail-Domain auf diesem Server betrieben.");
                }
            }

            // The flag falls back to the stored value, then false. A non-server admin who sends
            // true gets 403; sending false or leaving it out passes.
            var allowCustomTargetHost = req.AllowCustomTargetHost ?? existing?.AllowCustomTargetHost ?? false;
            if (req.AllowCustomTargetHost == true && !AdminRoles.IsServerAdmin(admin))
            {
                return Fail(StatusCodes.Status403Forbidden, "SERVER_ADMIN_REQUIRED", "Freie Ziel-Hosts außerhalb von Microsoft Exchange Online Protection sind ausschließlich Server-Administratoren vorbehalten.");
            }

            // Cloud and target host use the same chain: the request value, the stored value, then
            // a suggestion from the domain name and cloud.
            var cloud = !string.IsNullOrWhiteSpace(req.M365Cloud) ? NormalizeCloud(req.M365Cloud) : existing?.M365Cloud ?? "global";
            var targetHost = !string.IsNullOrWhiteSpace(req.TargetHost) ? BackupMxTargetValidator.NormalizeHost(req.TargetHost) : !string.IsNullOrWhiteSpace(existing?.TargetHost) ? existing.TargetHost : BackupMxTargetValidator.SuggestEopTargetHost(cleanDomain, cloud);
            // Server admins get the flag resolved above. For other admins the stored flag survives
            // only while the target host is unchanged: a custom host set by a server admin still
            // validates on a re-save, but any new host is checked with the flag false.
            var effectiveAllowCustomTargetHost = AdminRoles.IsServerAdmin(admin) ? allowCustomTargetHost : (existing?.AllowCustomTargetHost ?? false) && string.Equals(targetHost, existing.TargetHost, StringComparison.OrdinalIgnoreCase);

            // The validator's own message is returned when it gives one, with a generic text
            // otherwise.
            var (targetOk, targetError) = BackupMxTargetValidator.ValidateTargetHost(targetHost, effectiveAllowCustomTargetHost);
            if (!targetOk)
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_TARGET_HOST", targetError ?? "Ungültiger Ziel-Host.");
            }

            // The port defaults to 25 for a new record. Values outside 1..65535 return 400 instead
            // of being clamped, unlike the numeric settings further down.
            var targetPort = req.TargetPort ?? existing?.TargetPort ?? 25;
            if (targetPort <= 0 || targetPort > 65535)
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_TARGET_PORT", "Ziel-Port muss zwischen 1 und 65535 liegen.");
            }

            // Unknown mode strings become backup_mx in NormalizeMode. For continuity mode the
            // license check gets the stored domain id and recipient count, or Guid.Empty and 0 for
            // a new record, and a refusal returns 402.
            var mode = !string.IsNullOrWhiteSpace(req.Mode) ? NormalizeMode(req.Mode) : existing?.Mode ?? "backup_mx";
            if (string.Equals(mode, "continuity", StringComparison.OrdinalIgnoreCase))
            {
                var (continuityAllowed, continuityCode, continuityError) = await continuitySvc.CheckContinuityLicenseAsync(existing?.DomainId ?? Guid.Empty, existing?.RecipientCount ?? 0, ct);
                if (!continuityAllowed)
                {
                    return Fail(StatusCodes.Status402PaymentRequired, continuityCode ?? "CONTINUITY_ENTERPRISE_REQUIRED", continuityError ?? "Enterprise license required.");
                }
            }

            // These settings are clamped, not rejected: hold days 1..14 (default 5), drain rate
            // 10..2000 per minute (default 120), connections 1..10 (default 3). Example: HoldDays
            // 30 is saved as 14 and DrainRatePerMin 5 as 10.
            var holdDays = Math.Clamp(req.HoldDays ?? existing?.HoldDays ?? 5, 1, 14);
            var drainRatePerMin = Math.Clamp(req.DrainRatePerMin ?? existing?.DrainRatePerMin ?? 120, 10, 2000);
            var maxConcurrentConnections = Math.Clamp(req.MaxConcurrentConnections ?? existing?.MaxConcurrentConnections ?? 3, 1, 10);

            // A null URL keeps the stored one; an empty or whitespace URL clears it, since
            // NullIfWhiteSpace turns it into null.
            var alertWebhookUrl = req.AlertWebhookUrl != null ? NullIfWhiteSpace(req.AlertWebhookUrl) : existing?.AlertWebhookUrl;
            if (!string.IsNullOrWhiteSpace(alertWebhookUrl))
            {
                // Only absolute URIs pass. Non-HTTPS schemes are refused for non-server admins
                // only, and every URL that gets past that goes through ValidateWebhookUriAsync;
                // its BackupMxTargetSecurityException becomes a 400 carrying its message, while
                // any other exception propagates.
                if (!Uri.TryCreate(alertWebhookUrl, UriKind.Absolute, out var uri))
                {
                    return Fail(StatusCodes.Status400BadRequest, "INVALID_WEBHOOK_URL", "Ungültige Webhook-URL.");
                }
                var isHttps = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
                if (!isHttps && !AdminRoles.IsServerAdmin(admin))
                {
                    return Fail(StatusCodes.Status400BadRequest, "WEBHOOK_HTTPS_REQUIRED", "Alarm-Webhooks müssen HTTPS verwenden.");
                }
                try
                {
                    await targetValidator.ValidateWebhookUriAsync(uri, ct);
                }
                catch (BackupMxTargetSecurityException ex)
                {
                    return Fail(StatusCodes.Status400BadRequest, "UNSAFE_WEBHOOK_TARGET", ex.Message);
                }
            }

            // A new record gets a version 7 Guid. The id must exist at this point because it also
            // serves as the default secret source id and as part of the webhook secret's
            // protection context below.
            var domainId = existing?.DomainId ?? Guid.CreateVersion7();
            var nowUtc = DateTimeOffset.UtcNow;
            // An existing token is kept; otherwise 16 random bytes become a 32-character lowercase
            // hex string. Because the token stays the same across saves, a TXT record published
            // earlier keeps matching in verify-dns.
            var verificationToken = existing != null && !string.IsNullOrWhiteSpace(existing.VerificationToken) ? existing.VerificationToken : Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

            // A create or a rename resets verification in the record below, so the new name has to
            // pass verification again.
            var isNewNameOrNoExisting = existing == null || !string.Equals(existing.DomainName, cleanDomain, StringComparison.OrdinalIgnoreCase);

            // Credentials are stored only when a client secret, certificate or certificate
            // password is sent. The first time, the domain id becomes the secret source id; later
            // saves reuse the stored id. This store call runs before the domain record is written.
            var secretSourceId = existing?.SecretSourceId;
            if (!string.IsNullOrEmpty(req.ClientSecret) || !string.IsNullOrEmpty(req.CertificatePfxBase64) || !string.IsNullOrEmpty(req.CertificatePassword))
            {
                secretSourceId ??= domainId;
                await graphSync.StoreCredentialsAsync(secretSourceId!.Value, req.ClientSecret, req.CertificatePfxBase64, req.CertificatePassword, ct);
            }

            // Three cases: a null secret keeps the stored protected value, an empty string clears
            // it, and any other value is protected by the keyring under a context string carrying
            // the domain id as 32 hex digits without dashes.
            string? protectedWebhook;
            if (req.AlertWebhookSecret != null)
            {
                protectedWebhook = string.IsNullOrEmpty(req.AlertWebhookSecret) ? null : await keyring.ProtectAsync($"backup-mx-webhook:{domainId:N}", req.AlertWebhookSecret, ct);
            }
            else
            {
                protectedWebhook = existing?.AlertWebhookSecretProtected;
            }

            // A list that is sent, even an empty one, replaces the stored list after
            // CleanEmailList; a null list keeps the stored one.
            var vipAddresses = req.VipAddresses != null ? CleanEmailList(req.VipAddresses) : existing?.VipAddresses ?? Array.Empty<string>();
            var alertEmails = req.AlertEmails != null ? CleanEmailList(req.AlertEmails) : existing?.AlertEmails ?? Array.Empty<string>();

            var continuityEmergencyActive = req.ContinuityEmergencyActive ?? existing?.ContinuityEmergencyActive ?? false;
            // Activation time: if emergency mode was already on, the stored time is kept (now if
            // none was stored); if it is switched on by this save, it is now; when off, null.
            // Example: switched on at 10:00 and re-saved at 12:00, it still shows 10:00.
            DateTimeOffset? activatedAt = continuityEmergencyActive ? (existing?.ContinuityEmergencyActive == true ? existing.ContinuityEmergencyActivatedAtUtc ?? nowUtc : nowUtc) : null;
            // Auto-activation clamps to 0..1440 minutes with default 0; shadow retention clamps to
            // 7..365 days with default 30.
            var autoActivateMinutes = Math.Clamp(req.ContinuityAutoActivateMinutes ?? existing?.ContinuityAutoActivateMinutes ?? 0, 0, 1440);
            var shadowRetentionDays = Math.Clamp(req.ShadowRetentionDays ?? existing?.ShadowRetentionDays ?? 30, 7, 365);
            var requireMicrosoftIp = req.ContinuityRequireMicrosoftIp ?? existing?.ContinuityRequireMicrosoftIp ?? true;
            // A blank selector keeps the stored one or falls back to the built-in default; a given
            // selector is trimmed and lowercased.
            var dkimSelector = string.IsNullOrWhiteSpace(req.ContinuityDkimSelector) ? existing?.ContinuityDkimSelector ?? "nxfallback" : req.ContinuityDkimSelector.Trim().ToLowerInvariant();
            // The journal token is generated once and then carried over unchanged by every later
            // save.
            var journalToken = !string.IsNullOrWhiteSpace(existing?.ContinuityJournalToken) ? existing.ContinuityJournalToken : Services.BackupMx.BackupMxContinuityService.GenerateJournalToken();

            // The record is built in full. Settings come from the values resolved above, while
            // circuit, canary, self-test, sync, delta-link and recipient-count fields are copied
            // from the stored record, so a settings save does not reset that state. A new record
            // starts as "healthy" with zero failures and equal creation and update times.
            var record = new BackupMxDomain
            {
                DomainId = domainId,
                TenantId = safeTenantId,
                DomainName = cleanDomain,
                Mode = mode,
                Enabled = req.Enabled ?? existing?.Enabled ?? true,
                VerificationToken = verificationToken,
                VerifiedAtUtc = isNewNameOrNoExisting ? null : existing!.VerifiedAtUtc,
                VerificationMethod = isNewNameOrNoExisting ? "unverified" : existing!.VerificationMethod,
                TargetHost = targetHost,
                TargetPort = targetPort,
                AllowCustomTargetHost = effectiveAllowCustomTargetHost,
                M365Cloud = cloud,
                EntraTenantId = req.EntraTenantId != null ? NullIfWhiteSpace(req.EntraTenantId) : existing?.EntraTenantId,
                GraphClientId = req.GraphClientId != null ? NullIfWhiteSpace(req.GraphClientId) : existing?.GraphClientId,
                CredentialType = !string.IsNullOrWhiteSpace(req.CredentialType) ? NormalizeCredentialType(req.CredentialType) : existing?.CredentialType ?? "secret",
                SecretSourceId = secretSourceId,
                CertificateThumbprint = req.CertificateThumbprint != null ? NullIfWhiteSpace(req.CertificateThumbprint) : existing?.CertificateThumbprint,
                AllowPlusAddressing = req.AllowPlusAddressing ?? existing?.AllowPlusAddressing ?? true,
                HoldDays = holdDays,
                DrainRatePerMin = drainRatePerMin,
                MaxConcurrentConnections = maxConcurrentConnections,
                VipAddresses = vipAddresses,
                AlertEmails = alertEmails,
                AlertWebhookUrl = alertWebhookUrl,
                AlertWebhookSecretProtected = protectedWebhook,
                CircuitState = existing?.CircuitState ?? "healthy",
                CircuitChangedAtUtc = existing?.CircuitChangedAtUtc ?? nowUtc,
                ConsecutiveFailures = existing?.ConsecutiveFailures ?? 0,
                LastEopError = existing?.LastEopError,
                LastCanaryAtUtc = existing?.LastCanaryAtUtc,
                LastSelfTestAtUtc = existing?.LastSelfTestAtUtc,
                LastSelfTestOk = existing?.LastSelfTestOk ?? false,
                LastSelfTestSummary = existing?.LastSelfTestSummary,
                LastSyncAtUtc = existing?.LastSyncAtUtc,
                LastSyncOk = existing?.LastSyncOk ?? false,
                LastSyncError = existing?.LastSyncError,
                SyncFrozen = existing?.SyncFrozen ?? false,
                GraphDeltaUsersLink = existing?.GraphDeltaUsersLink,
                GraphDeltaGroupsLink = existing?.GraphDeltaGroupsLink,
                RecipientCount = existing?.RecipientCount ?? 0,
                ContinuityEmergencyActive = continuityEmergencyActive,
                ContinuityEmergencyActivatedAtUtc = activatedAt,
                ContinuityAutoActivateMinutes = autoActivateMinutes,
                ShadowRetentionDays = shadowRetentionDays,
                ContinuityJournalToken = journalToken,
                ContinuityRequireMicrosoftIp = requireMicrosoftIp,
                ContinuityDkimSelector = dkimSelector,
                CreatedAtUtc = existing?.CreatedAtUtc ?? nowUtc,
                UpdatedAtUtc = nowUtc
            };

            // Shadow provisioning runs only for a continuity domain that is still verified, so a
            // new or renamed domain waits for verification. The record is then re-read so the
            // response shows what the store holds, and the built record is used if the read
            // returns null.
            await backupStore.UpsertDomainAsync(record, ct);
            if (record.VerifiedAtUtc != null && string.Equals(mode, "continuity", StringComparison.OrdinalIgnoreCase))
            {
                await continuitySvc.EnsureShadowProvisioningAsync(domainId, ct);
                record = await backupStore.GetDomainByIdAsync(domainId, ct) ?? record;
            }

            // The cache is refreshed after the write, the same step the delete, verify and
            // recipient routes take after their changes.
            await directoryCache.InvalidateAndRefreshAsync(ct);

            // The audit event records domain, mode, target host and port and the acting admin
            // under the resolved tenant.
            eventBus.Publish(new MailServerEvent(nowUtc, "Admin", $"Backup-MX domain {cleanDomain} ({mode} -> {targetHost}:{targetPort}) saved by {admin.Name}.", safeTenantId));
            var queue = await backupStore.GetQueueSummaryAsync(domainId, nowUtc, ct);
            var runtime = drainWorker.GetDomainRuntimeSnapshot(domainId);
            return Results.Ok(ProjectDomain(record, networkSvc.CurrentServerHostName, queue, runtime));
        });

        // Removal order: spool directory, stored credentials when a secret source id is set, the
        // domain record, then the cache refresh. Each step runs only if the one before did not
        // throw.
        g.MapDelete("/domains/{domainId:guid}", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, BackupMxSpoolCrypto spoolCrypto, BackupMxGraphSyncService graphSync, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            // The existence check comes before the access check, so an unknown id returns 404 to
            // any admin, while another tenant's id returns 403.
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            spoolCrypto.DeleteDomainSpoolDirectory(domainId);
            if (domain.SecretSourceId is { } secretId)
            {
                await graphSync.DeleteCredentialsAsync(secretId, ct);
            }

            await backupStore.DeleteDomainAsync(domainId, ct);
            await directoryCache.InvalidateAndRefreshAsync(ct);
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Admin", $"Backup-MX domain {domain.DomainName} deleted by {admin.Name}.", domain.TenantId));

            return Results.Ok(new { success = true, domainId, domainName = domain.DomainName });
        });

        // Tries the TXT proof first and the MX proof second; the first that passes stamps the
        // domain as verified with that method and returns. When both fail, an event is published
        // and the response is still 200, with success false and the expected values.
        g.MapPost("/domains/{domainId:guid}/verify-dns", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, IDnsAuthResolver dnsResolver, BackupMxDirectoryCache directoryCache, BackupMxContinuityService continuitySvc, BackupMxDrainWorker drainWorker, ServerNetworkDiagnosticsService networkSvc, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var serverHost = networkSvc.CurrentServerHostName;

            // 1. DNS TXT
            var txtRecords = await dnsResolver.QueryTxtAsync(domain.DomainName, ct);
            var expectedValue = $"evribex-backup-mx={domain.VerificationToken}";
            // A TXT record matches when, trimmed, it equals the expected value, or when any of its
            // space-separated tokens does. The comparison is ordinal and case-sensitive. Example:
            // a record "other-token <expected>" matches through its second token.
            if (txtRecords.Any(t => string.Equals(t.Trim(), expectedValue, StringComparison.Ordinal) || t.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(tok => string.Equals(tok, expectedValue, StringComparison.Ordinal))))
            {
                // The with-expression copies the record and changes only the verification fields
                // and update time. Continuity domains then get shadow provisioning and a re-read,
                // in the same order as in the upsert route.
                domain = domain with { VerifiedAtUtc = DateTimeOffset.UtcNow, VerificationMethod = "dns_txt", UpdatedAtUtc = DateTimeOffset.UtcNow };
                await backupStore.UpsertDomainAsync(domain, ct);
                
                if (string.Equals(domain.Mode, "continuity", StringComparison.OrdinalIgnoreCase))
                {
                    await continuitySvc.EnsureShadowProvisioningAsync(domainId, ct);
                    domain = await backupStore.GetDomainByIdAsync(domainId, ct) ?? domain;
                }

                await directoryCache.InvalidateAndRefreshAsync(ct);
                var txtQueue = await backupStore.GetQueueSummaryAsync(domainId, DateTimeOffset.UtcNow, ct);
                var txtRuntime = drainWorker.GetDomainRuntimeSnapshot(domainId);
                return Results.Ok(new
                {
                    success = true,
                    domain = ProjectDomain(domain, serverHost, txtQueue, txtRuntime),
                    method = "dns_txt",
                    message = $"TXT-Beleg bei Cloudflare verifiziert. Inhaberschaft von {domain.DomainName} für Notfall-Absicherung durch Cloudflare freigegeben.",
                    detail = new { expected = expectedValue, found = txtRecords }
                });
            }

            // 2. DNS MX
            var mxHosts = await dnsResolver.QueryMxHostsAsync(domain.DomainName, ct);
            // The MX proof passes when any MX host equals this server's host name, with both
            // normalized the same way and case ignored.
            var mxMatch = mxHosts.Any(m => string.Equals(BackupMxTargetValidator.NormalizeHost(m), BackupMxTargetValidator.NormalizeHost(serverHost), StringComparison.OrdinalIgnoreCase));

            if (mxMatch)
            {
                domain = domain with { VerifiedAtUtc = DateTimeOffset.UtcNow, VerificationMethod = "dns_mx", UpdatedAtUtc = DateTimeOffset.UtcNow };
                await backupStore.UpsertDomainAsync(domain, ct);
                
                if (string.Equals(domain.Mode, "continuity", StringComparison.OrdinalIgnoreCase))
                {
                    await continuitySvc.EnsureShadowProvisioningAsync(domainId, ct);
                    domain = await backupStore.GetDomainByIdAsync(domainId, ct) ?? domain;
                }

                await directoryCache.InvalidateAndRefreshAsync(ct);
                var mxQueue = await backupStore.GetQueueSummaryAsync(domainId, DateTimeOffset.UtcNow, ct);
                var mxRuntime = drainWorker.GetDomainRuntimeSnapshot(domainId);
                return Results.Ok(new
                {
                    success = true,
                    domain = ProjectDomain(domain, serverHost, mxQueue, mxRuntime),
                    method = "dns_mx",
                    message = $"MX-Callback bei {domain.DomainName} erkannt (Server: {serverHost} / Public IP: {networkSvc.LastSnapshot?.ObservedPublicIp}).",
                    detail = new { expectedHost = serverHost, resolvedMxHosts = mxHosts }
                });
            }

            // On failure the stored record is left as it was; only the event records the attempt.
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "BackupMxVerify", $"Verify-DNS attempt failed for {domain.DomainName} (Expected: {domain.VerificationToken} or Server A: {serverHost})", domain.TenantId));
            var queue = await backupStore.GetQueueSummaryAsync(domainId, DateTimeOffset.UtcNow, ct);
            var runtime = drainWorker.GetDomainRuntimeSnapshot(domainId);
            return Results.Ok(new
            {
                success = false,
                domain = ProjectDomain(domain, serverHost, queue, runtime),
                method = "failed",
                message = "Verifizierung fehlgeschlagen. Alle Checks abgelehnt.",
                detail = new
                {
                    expectedTxtRecord = expectedValue,
                    serverHostName = serverHost,
                    publicIp = networkSvc.LastSnapshot?.ObservedPublicIp
                }
            });
        });

        // Runs a directory sync for one domain. forceFullSync and forceShrink can come from the
        // query string or an optional JSON body; the query value wins, and both default to false.
        g.MapPost("/domains/{domainId:guid}/sync-graph", async (Guid domainId, bool? forceFullSync, bool? forceShrink, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxGraphSyncService graphSync, BackupMxDrainWorker drainWorker, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // TryReadOptionalJsonAsync returns null for an empty, non-JSON or malformed body, so
            // the route also works without a body.
            var req = await TryReadOptionalJsonAsync<BackupMxSyncGraphRequest>(http, ct);
            var fullSync = forceFullSync ?? req?.ForceFullSync ?? false;
            var shrink = forceShrink ?? req?.ForceShrink ?? false;

            var outcome = await graphSync.SyncDomainAsync(domainId, fullSync, shrink, ct);
            // The domain is read again after the sync so the response carries the stored state;
            // the copy read earlier is used if that read returns null.
            var updatedDomain = await backupStore.GetDomainByIdAsync(domainId, ct) ?? domain;
            var queueSummary = await backupStore.GetQueueSummaryAsync(domainId, DateTimeOffset.UtcNow, ct);
            var runtime = drainWorker.GetDomainRuntimeSnapshot(domainId);

            // A failed sync returns 502 with the outcome's error message, but still includes the
            // current domain projection.
            if (!outcome.Ok)
            {
                return Results.Json(new
                {
                    success = false,
                    error = "GRAPH_SYNC_FAILED",
                    message = outcome.Error,
                    domain = ProjectDomain(updatedDomain, networkSvc.CurrentServerHostName, queueSummary, runtime)
                }, statusCode: StatusCodes.Status502BadGateway);
            }

            return Results.Ok(new
            {
                success = true,
                domainVerifiedViaGraph = outcome.DomainVerifiedViaGraph,
                isFullSnapshot = outcome.IsFullSnapshot,
                usersCount = outcome.UsersCount,
                sharedMailboxesCount = outcome.SharedMailboxesCount,
                groupsCount = outcome.GroupsCount,
                contactsCount = outcome.ContactsCount,
                aliasesCount = outcome.AliasesCount,
                totalDiscoveredAddresses = outcome.TotalDiscoveredAddresses,
                activeStoredCount = outcome.ActiveStoredCount,
                frozenTriggered = outcome.FrozenTriggered,
                licenseLimitReached = outcome.LicenseLimitReached,
                licenseMaxPrimaryMailboxes = outcome.LicenseMaxPrimaryMailboxes,
                skippedDueToLicenseCount = outcome.SkippedDueToLicenseCount,
                domain = ProjectDomain(updatedDomain, networkSvc.CurrentServerHostName, queueSummary, runtime)
            });
        });

        // Lists a domain's recipients with per-source counts. Counts are computed over the full
        // list before any filter, so they stay the same whatever source, q or vipOnly is sent. The
        // VIP count leaves out manual_block entries, and frozen counts entries whose soft-delete
        // time is still in the future.
        g.MapGet("/domains/{domainId:guid}/recipients", async (Guid domainId, string? source, string? q, bool? vipOnly, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var nowUtc = DateTimeOffset.UtcNow;
            // The store is called with false here; the recipient upsert route passes true when it
            // builds its address lookup.
            var recipients = await backupStore.ListRecipientsAsync(domainId, false, ct);
            var counts = new
            {
                graphUser = recipients.Count(r => r.Source == "graph_user"),
                graphShared = recipients.Count(r => r.Source == "graph_shared"),
                graphGroup = recipients.Count(r => r.Source == "graph_group"),
                graphContact = recipients.Count(r => r.Source == "graph_contact"),
                manualAllow = recipients.Count(r => r.Source == "manual_allow"),
                manualBlock = recipients.Count(r => r.Source == "manual_block"),
                vip = recipients.Count(r => r.IsVip && r.Source != "manual_block"),
                frozen = recipients.Count(r => r.SoftDeletedUntilUtc is { } soft && soft > nowUtc)
            };

            // Filters stack in order: source as a trimmed, case-insensitive exact match, then
            // vipOnly, then q as a case-insensitive substring of the address or display name.
            // Example: source=manual_allow&q=sales returns only manual allow entries whose address
            // or name contains "sales".
            IEnumerable<BackupMxRecipient> filtered = recipients;
            if (!string.IsNullOrWhiteSpace(source))
            {
                var srcFilter = source.Trim();
                filtered = filtered.Where(r => string.Equals(r.Source, srcFilter, StringComparison.OrdinalIgnoreCase));
            }
            if (vipOnly == true)
            {
                filtered = filtered.Where(r => r.IsVip);
            }
            if (!string.IsNullOrWhiteSpace(q))
            {
                var needle = q.Trim();
                filtered = filtered.Where(r =>
                    r.Address.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    (r.DisplayName != null && r.DisplayName.Contains(needle, StringComparison.OrdinalIgnoreCase)));
            }

            // VIP entries come first, since true sorts before false when descending, then entries
            // follow by address with case ignored.
            var ordered = filtered.OrderByDescending(r => r.IsVip).ThenBy(r => r.Address, StringComparer.OrdinalIgnoreCase).ToArray();

            return Results.Ok(new
            {
                domainId,
                domainName = domain.DomainName,
                totalCount = recipients.Count,
                returnedCount = ordered.Length,
                counts,
                recipients = ordered
            });
        });

        // Accepts a single address, an Items list and CSV text in one body and writes them as
        // manual entries. It then recounts active recipients and rewrites the domain's VIP list.
        g.MapPost("/domains/{domainId:guid}/recipients", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, BackupMxGraphSyncService graphSync, BackupMxContinuityService continuitySvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // Here the body is required. ReadFromJsonAsync throws on a non-JSON content type or
            // malformed JSON instead of returning null, so only a body of literal null reaches the
            // 400 below.
            var req = await http.Request.ReadFromJsonAsync<BackupMxUpsertRecipientsRequest>(cancellationToken: ct);
            if (req == null) return Fail(StatusCodes.Status400BadRequest, "INVALID_REQUEST", "Ungültiger Request-Body.");

            var nowUtc = DateTimeOffset.UtcNow;
            var existingRecipients = await backupStore.ListRecipientsAsync(domainId, true, ct);

            // CollectCandidateRecipients merges all three input forms; problems in CSV lines are
            // gathered in parseErrors and returned with the result rather than failing the
            // request.
            var candidates = CollectCandidateRecipients(req, out var parseErrors);
            // ToDictionary throws on duplicate keys, so this lookup needs the stored addresses to
            // be unique with case ignored.
            var existingByAddress = existingRecipients.ToDictionary(r => r.Address, r => r, StringComparer.OrdinalIgnoreCase);
            var upsertedCount = 0;
            var validToUpsert = new List<BackupMxRecipient>();
            foreach (var candidate in candidates)
            {
                // An address that normalizes to empty is dropped silently; it is not counted and
                // produces no parse error.
                var normalized = Evribex.Server.Services.BackupMx.BackupMxDirectoryCache.NormalizeBareAddress(candidate.Address);
                if (normalized.Length == 0) continue;

                var existing = existingByAddress.GetValueOrDefault(normalized);
                // An existing manual_allow or manual_block entry keeps its source whatever the
                // candidate says, so re-posting a blocked address as allow leaves it blocked.
                // Entries with other sources, such as graph_user, are sent with the candidate's
                // manual source.
                var effectiveSource = NormalizeManualSource(candidate.Source);
                if (existing != null && existing.Source is "manual_allow" or "manual_block")
                {
                    effectiveSource = existing.Source;
                }

                // The display name falls back to the stored one when the candidate has none. IsVip
                // comes only from the candidate, and SoftDeletedUntilUtc is cleared. Repeated
                // candidates are not merged, so the same address can be written twice in one
                // batch.
                validToUpsert.Add(new BackupMxRecipient
                {
                    DomainId = domainId,
                    Address = normalized,
                    DisplayName = string.IsNullOrWhiteSpace(candidate.DisplayName) ? existing?.DisplayName : candidate.DisplayName!.Trim(),
                    Source = effectiveSource,
                    IsVip = candidate.IsVip,
                    LastSeenAtUtc = nowUtc,
                    SoftDeletedUntilUtc = null
                });
                upsertedCount++;
            }

            // The VIP figure in the response leaves out entries that end up as manual_block.
            var vipRecipientsCount = validToUpsert.Count(r => r.IsVip && r.Source != "manual_block");
            // The quota is read before this batch is written, and its blockedCount is returned as
            // overflowLockedCount.
            var licenseState = await graphSync.EvaluateLicenseQuotaAsync(domainId, ct);

            foreach (var recipient in validToUpsert)
                await backupStore.UpsertManualRecipientAsync(recipient, ct);

            // Active means not manual_block and either not soft-deleted or soft-deleted until a
            // time still in the future. The count is taken from the store after the writes, not
            // added up from this batch.
            var recipientsAfter = await backupStore.ListRecipientsAsync(domainId, false, ct);
            var activeCount = recipientsAfter.Count(r => r.Source != "manual_block" && (r.SoftDeletedUntilUtc == null || r.SoftDeletedUntilUtc.Value > nowUtc));
            // A stored VIP stays unless this batch holds it as non-VIP, each non-blocked VIP in
            // the batch is added in lowercase, and duplicates are removed ignoring case. Example:
            // stored [a, b] with a batch of a as non-VIP and c as VIP gives [b, c].
            var updatedVipAddresses = domain.VipAddresses
                .Where(a => a.Length > 0 && validToUpsert.All(u => !u.Address.Equals(a, StringComparison.OrdinalIgnoreCase) || u.IsVip))
                .Concat(validToUpsert.Where(r => r.IsVip && r.Source != "manual_block").Select(r => r.Address.ToLowerInvariant()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The update starts from the copy read at the start of this request and changes only
            // the count, the VIP list and the update time.
            await backupStore.UpsertDomainAsync(domain with { RecipientCount = activeCount, VipAddresses = updatedVipAddresses, UpdatedAtUtc = nowUtc }, ct);
            await directoryCache.InvalidateAndRefreshAsync(ct);

            return Results.Ok(new
            {
                batch = true,
                upserted = upsertedCount,
                vipRecipients = vipRecipientsCount,
                intrinsicAllowCount = validToUpsert.Count(a => !string.Equals(a.Source, "manual_block", StringComparison.OrdinalIgnoreCase)),
                overflowLockedCount = licenseState.blockedCount,
                parseErrors
            });
        });

        // Addresses can come from the address and email query values and from an optional body's
        // Address, Email and Addresses. All are normalized into one case-insensitive set, so an
        // address named twice is deleted once.
        g.MapDelete("/domains/{domainId:guid}/recipients", async (Guid domainId, string? address, string? email, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var req = await TryReadOptionalJsonAsync<BackupMxDeleteRecipientsRequest>(http, ct);
            var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Normalizes one raw value and adds it only when something remains, so blanks and
            // nulls from any source are skipped.
            void Add(string? raw)
            {
                var normalized = Evribex.Server.Services.BackupMx.BackupMxDirectoryCache.NormalizeBareAddress(raw);
                if (normalized.Length > 0) targets.Add(normalized);
            }

            Add(address);
            Add(email);
            Add(req?.Address);
            Add(req?.Email);
            if (req?.Addresses is { Count: > 0 })
            {
                foreach (var raw in req.Addresses) Add(raw);
            }

            // An empty set after normalization returns 400 before any delete runs.
            if (targets.Count == 0)
            {
                return Fail(StatusCodes.Status400BadRequest, "MISSING_ADDRESS", "Bitte mindestens eine zu löschende Empfängeradresse angeben.");
            }

            foreach (var normalized in targets)
            {
                // Each address is a separate store call. The response reports the requested
                // addresses, not a count confirmed by the store.
                await backupStore.DeleteRecipientAsync(domainId, normalized, ct);
            }

            var nowUtc = DateTimeOffset.UtcNow;
            var recipients = await backupStore.ListRecipientsAsync(domainId, false, ct);
            var activeCount = recipients.Count(r => r.Source != "manual_block" && (r.SoftDeletedUntilUtc == null || r.SoftDeletedUntilUtc.Value > nowUtc));
            // Stored VIP addresses are normalized and any deleted address is removed, so the kept
            // entries are also rewritten in normalized form.
            var updatedVipAddresses = domain.VipAddresses.Select(BackupMxDirectoryCache.NormalizeBareAddress).Where(v => v.Length > 0 && !targets.Contains(v)).ToArray();
            await backupStore.UpsertDomainAsync(domain with { RecipientCount = activeCount, VipAddresses = updatedVipAddresses, UpdatedAtUtc = nowUtc }, ct);
            await directoryCache.InvalidateAndRefreshAsync(ct);
            return Results.Ok(new { deleted = targets.Count, addresses = targets.ToArray(), allow = activeCount });
        });

        // Returns queue figures, hourly statistics and queue items for one domain. hours defaults
        // to 72 and clamps to 1..2160 (90 days), queueLimit defaults to 200 and clamps to 1..1000,
        // and a blank queueStatus becomes null before it reaches the store.
        g.MapGet("/domains/{domainId:guid}/stats", async (Guid domainId, int? hours, string? queueStatus, int? queueLimit, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, BackupMxDrainWorker drainWorker, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // FlushPendingStatsAndAbuseAsync runs before any statistics are read, the same order
            // the report route uses.
            await directoryCache.FlushPendingStatsAndAbuseAsync(ct);
            var nowUtc = DateTimeOffset.UtcNow;
            var clampedHours = Math.Clamp(hours ?? 72, 1, 24 * 90);
            var clampedLimit = Math.Clamp(queueLimit ?? 200, 1, 1000);

            var queueSummary = await backupStore.GetQueueSummaryAsync(domainId, nowUtc, ct);
            var hourly = await backupStore.ListHourlyStatsAsync(domainId, clampedHours, ct);
            var queueItems = await backupStore.ListQueueItemsAsync(domainId, NullIfWhiteSpace(queueStatus), clampedLimit, ct);
            var runtime = drainWorker.GetDomainRuntimeSnapshot(domainId);

            return Results.Ok(new
            {
                domain = ProjectDomain(domain, networkSvc.CurrentServerHostName, queueSummary, runtime),
                queue = queueSummary,
                runtime,
                hourly,
                queueItems = queueItems.Select(ProjectQueueItem).ToArray()
            });
        });

        // A queueId in the query string wins over one in the body; with neither, null is passed to
        // ReleaseNowAsync. The release runs before the worker is triggered, and the domain is then
        // read again to report its current circuit state.
        g.MapPost("/domains/{domainId:guid}/drain-now", async (Guid domainId, Guid? queueId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDrainWorker drainWorker, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var req = await TryReadOptionalJsonAsync<BackupMxDrainNowRequest>(http, ct);
            var targetQueueId = queueId ?? req?.QueueId;
            var nowUtc = DateTimeOffset.UtcNow;
            await backupStore.ReleaseNowAsync(domainId, targetQueueId, nowUtc, ct);
            await drainWorker.TriggerManualDrainOrCanaryAsync(domainId, ct);
            var updated = await backupStore.GetDomainByIdAsync(domainId, ct) ?? domain;
            var queueSummary = await backupStore.GetQueueSummaryAsync(domainId, DateTimeOffset.UtcNow, ct);

            eventBus.Publish(new MailServerEvent(nowUtc, "Admin", $"Manual Smart Drain triggered for Backup-MX domain {domain.DomainName} by {admin.Name}.", domain.TenantId));

            return Results.Ok(new
            {
                success = true,
                domainId,
                queueId = targetQueueId,
                circuitState = updated.CircuitState,
                queue = queueSummary
            });
        });

        g.MapPost("/domains/{domainId:guid}/self-test", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, Services.BackupMx.BackupMxEopTransport transport, BackupMxGatewayService gatewayService, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var req = await TryReadOptionalJsonAsync<BackupMxSelfTestRequest>(http, ct);
            var recipient = NullIfWhiteSpace(req?.RecipientAddress);
            // ProbeTlsOnly defaults to true exactly when no recipient address is given; a
            // recipient is used only when probeTlsOnly ends up false.
            var probeTlsOnly = req?.ProbeTlsOnly ?? string.IsNullOrWhiteSpace(recipient);

            if (!probeTlsOnly && recipient != null)
            {
                // The bare address must be a valid envelope address ending in "@" plus the domain
                // name, so an address on a subdomain, such as one at mail.example.org for
                // example.org, is refused.
                var bare = Evribex.Protocols.Delivery.MailDeliveryPipeline.ExtractBareEmail(recipient);
                if (!Evribex.Protocols.Delivery.MailDeliveryPipeline.IsValidEnvelopeAddress(bare) ||
                    !bare.EndsWith("@" + domain.DomainName, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail(StatusCodes.Status400BadRequest, "INVALID_TEST_RECIPIENT", $"Die Prüfadresse muss auf @{domain.DomainName} liegen.");
                }
                recipient = bare;
            }

            // In probe-only mode both the recipient and the message builder are null. Otherwise
            // the transport gets a callback that builds a signed test message for the address it
            // is handed, using this request's cancellation token.
            var result = await transport.RunSelfTestAsync(domain, probeTlsOnly ? null : recipient, probeTlsOnly ? null : new Func<string, Task<byte[]>>(async (addr) =>
            {
                return await gatewayService.BuildSignedSelfTestMimeAsync(domain, addr, ct);
            }), ct);

            // The result is stored and published before the response is sent. The returned report
            // links point to the nis2-report route with the domain id in D format.
            await backupStore.RecordSelfTestResultAsync(domainId, result.Ok, result.Summary, result.TestedAtUtc, ct);
            eventBus.Publish(new MailServerEvent(result.TestedAtUtc, "BackupMxSelfTest", $"Failover self-test for {domain.DomainName} ({domain.TargetHost}:{domain.TargetPort}) completed by {admin.Name}: {result.Summary}", domain.TenantId));

            return Results.Ok(new
            {
                ok = result.Ok,
                testedAtUtc = result.TestedAtUtc,
                targetHost = result.TargetHost,
                targetPort = result.TargetPort,
                resolvedIps = result.ResolvedIps,
                tlsProtocol = result.TlsProtocol,
                cipherSuite = result.CipherSuite,
                remoteCertSubject = result.RemoteCertSubject,
                remoteCertIssuer = result.RemoteCertIssuer,
                remoteCertNotAfterUtc = result.RemoteCertNotAfterUtc,
                sanVerified = result.SanVerified,
                clientCertPresented = result.ClientCertPresented,
                clientCertSubject = result.ClientCertSubject,
                smtpBanner = result.SmtpBanner,
                smtpDeliveryCode = result.SmtpDeliveryCode,
                smtpDeliveryResponse = result.SmtpDeliveryResponse,
                latencyMs = result.LatencyMs,
                summary = result.Summary,
                nis2ReportUrlMd = $"/api/admin/backup-mx/domains/{domainId:D}/nis2-report?format=md",
                nis2ReportUrlHtml = $"/api/admin/backup-mx/domains/{domainId:D}/nis2-report?format=html"
            });
        });

        // Gathers the domain, tenant name, server host and version, ARC sealer domain, recipients,
        // queue summary and 72 hours of statistics, and renders a report in the requested format
        // and language. A missing tenant becomes "Organization", and a missing ARC domain falls
        // back to the server host.
        g.MapGet("/domains/{domainId:guid}/nis2-report", async (Guid domainId, string? format, string? lang, bool? inline, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, BackupMxGatewayService gatewayService, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            await directoryCache.FlushPendingStatsAndAbuseAsync(ct);
            var nowUtc = DateTimeOffset.UtcNow;
            var tenant = await mailStore.GetTenantByIdAsync(domain.TenantId, ct);
            var serverHost = networkSvc.CurrentServerHostName;
            var arcDomain = await gatewayService.ResolveArcSigningDomainAsync(domain.TenantId, serverHost, ct);
            var recipients = await backupStore.ListRecipientsAsync(domainId, false, ct);
            var qSummary = await backupStore.GetQueueSummaryAsync(domainId, nowUtc, ct);
            var hourly = await backupStore.ListHourlyStatsAsync(domainId, 24 * 3, ct);

            var reportInput = new BackupMxNis2ReportInput(
                Domain: domain,
                TenantName: tenant?.Name ?? "Organization",
                ServerHostName: serverHost,
                ServerVersion: Evribex.Server.Services.SystemUpdateService.CurrentVersion,
                ArcSealerDomain: arcDomain?.Name ?? serverHost,
                ActiveRecipients: recipients,
                QueueSummary: qSummary,
                Stats72h: hourly,
                GeneratedAtUtc: nowUtc);

            var gen = BackupMxSetupTemplates.GenerateNis2Report(reportInput, format, lang);
            // The generator's SHA-256 hex goes out in a response header. The body is sent as an
            // attachment unless inline=true.
            http.Response.Headers["X-Evribex-Report-Sha256"] = gen.Sha256Hex;
            if (!(inline ?? false))
            {
                http.Response.Headers.ContentDisposition = $"attachment; filename=\"{gen.FileName}\"";
            }
            return Results.Text(gen.Content, gen.ContentType, System.Text.Encoding.UTF8);
        });

        g.MapGet("/domains/{domainId:guid}/powershell-setup", async (Guid domainId, string? format, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, Services.BackupMx.BackupMxEopTransport transport, BackupMxGatewayService gatewayService, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // The local EHLO host serves as the TLS certificate name and as the ARC sealer
            // fallback here, whereas the report route falls back to the server host.
            var ehloHost = transport.ResolveLocalEhloHost(domain);
            var serverHost = networkSvc.CurrentServerHostName;
            var arcDomain = await gatewayService.ResolveArcSigningDomainAsync(domain.TenantId, serverHost, ct);
            var publicIp = networkSvc.LastSnapshot?.ObservedPublicIp;

            var setup = BackupMxSetupTemplates.BuildPowerShellSetup(
                domain: domain,
                tlsCertificateName: ehloHost,
                observedPublicIp: publicIp,
                arcSealerDomain: arcDomain?.Name ?? ehloHost);

            // format=ps1, case ignored, returns the full script as a plain-text download named
            // after the domain; any other value returns the setup object as JSON.
            if (string.Equals(format, "ps1", StringComparison.OrdinalIgnoreCase))
            {
                http.Response.Headers.ContentDisposition = $"attachment; filename=\"evribex-m365-setup-{domain.DomainName}.ps1\"";
                return Results.Text(setup.FullScript, "text/plain; charset=utf-8", System.Text.Encoding.UTF8);
            }

            return Results.Ok(setup);
        });

        g.MapGet("/domains/{domainId:guid}/continuity", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxContinuityService continuitySvc, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // Passes the current server host and observed public IP so the overview can be built
            // for this server.
            var overview = await continuitySvc.GetContinuityOverviewAsync(domainId, networkSvc.CurrentServerHostName, networkSvc.LastSnapshot?.ObservedPublicIp, ct);
            return Results.Ok(ProjectContinuityOverview(overview));
        });

        g.MapPost("/domains/{domainId:guid}/continuity/emergency", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxContinuityService continuitySvc, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            var req = await TryReadOptionalJsonAsync<BackupMxContinuityEmergencyRequest>(http, ct);
            // Without an Active value the current emergency state is toggled. Switching on needs a
            // verified domain and returns 409 otherwise, while switching off is always allowed.
            var active = req?.Active ?? !domain.ContinuityEmergencyActive;

            if (active && !domain.VerifiedAtUtc.HasValue)
            {
                return Fail(StatusCodes.Status409Conflict, "DOMAIN_NOT_VERIFIED", "Die Domain-Inhaberschaft muss zuerst per DNS-TXT oder Microsoft Graph verifiziert werden, bevor der Notbetrieb aktiviert wird.");
            }

            await continuitySvc.SetEmergencyModeAsync(domainId, active, admin.Name, ct);
            var overview = await continuitySvc.GetContinuityOverviewAsync(domainId, networkSvc.CurrentServerHostName, networkSvc.LastSnapshot?.ObservedPublicIp, ct);
            return Results.Ok(ProjectContinuityOverview(overview));
        });

        g.MapPost("/domains/{domainId:guid}/continuity/sync-outbox", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxContinuityService continuitySvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // Outbox items are released before the sync runs, and the sync call receives 50 as its
            // limit argument. success is true exactly when the result carries no last error.
            await backupStore.ReleaseContinuityOutboxNowAsync(domainId, DateTimeOffset.UtcNow, ct);
            var syncResult = await continuitySvc.SyncOutboxForDomainAsync(domainId, 50, ct);
            return Results.Ok(new
            {
                success = syncResult.LastError == null,
                syncedNow = syncResult.SyncedNow,
                pendingRemaining = syncResult.PendingRemaining,
                failedCount = syncResult.FailedCount,
                lastError = syncResult.LastError
            });
        });

        g.MapPost("/domains/{domainId:guid}/continuity/purge-shadow", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxContinuityService continuitySvc, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // Runs the retention purge for this domain right away and returns how many messages
            // and dedup entries were removed.
            var purgeResult = await continuitySvc.PurgeShadowRetentionAsync(domainId, ct);
            return Results.Ok(new
            {
                success = true,
                purgedMessages = purgeResult.PurgedMessages,
                purgedDedupEntries = purgeResult.PurgedDedupEntries
            });
        });

        g.MapPost("/domains/{domainId:guid}/continuity/emergency-password", async (Guid domainId, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxContinuityService continuitySvc, IMailEventBus eventBus, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, mailStore, AdminRole.ServerAdmin, ct);
            if (admin == null) return deny!;

            var domain = await backupStore.GetDomainByIdAsync(domainId, ct);
            if (domain == null) return NotFoundDomain();
            if (!CanAccessDomain(admin, domain)) return ForbiddenTenant();

            // The verification check runs before the body is read, so an unverified domain returns
            // 409 even for an empty request.
            if (!domain.VerifiedAtUtc.HasValue)
            {
                return Fail(StatusCodes.Status409Conflict, "DOMAIN_NOT_VERIFIED", "Die Domain-Inhaberschaft muss zuerst per DNS-TXT oder Microsoft Graph verifiziert werden, bevor ein Notfall-Passwort gesetzt wird.");
            }

            var req = await TryReadOptionalJsonAsync<BackupMxContinuityPasswordRequest>(http, ct);
            // Address wins over Email when both are sent; a missing address or password returns
            // 400.
            var addr = string.IsNullOrWhiteSpace(req?.Address) ? req?.Email : req.Address;
            if (string.IsNullOrWhiteSpace(addr) || string.IsNullOrWhiteSpace(req?.Password))
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_REQUEST", "Bitte E-Mail-Adresse und Notfall-Passwort (mindestens 10 Zeichen) angeben.");
            }

            // Service exceptions are mapped to statuses: ArgumentException to 400,
            // UnauthorizedAccessException to 403, InvalidOperationException to 409; any other
            // exception propagates. The password itself never appears in the event or the
            // response.
            try
            {
                await continuitySvc.SetEmergencyPasswordAsync(domainId, addr, req.Password, ct);
            }
            catch (ArgumentException ex)
            {
                return Fail(StatusCodes.Status400BadRequest, "INVALID_EMERGENCY_PASSWORD", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                return Fail(StatusCodes.Status403Forbidden, "FORBIDDEN_SHADOW_PRINCIPAL", ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return Fail(StatusCodes.Status409Conflict, "DOMAIN_NOT_VERIFIED", ex.Message);
            }

            var normalized = Evribex.Server.Services.BackupMx.BackupMxDirectoryCache.NormalizeBareAddress(addr);
            eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Admin", $"M365 Continuity emergency password configured for {normalized} by {admin.Name}.", domain.TenantId));

            return Results.Ok(new { success = true, address = normalized });
        });
    }

    /// <summary>
    /// Flattens the continuity overview into the response shape; outbox counts come from
    /// OutboxSummary while the item list comes from OutboxItems, both nested under outboxSummary.
    /// </summary>
    private static object ProjectContinuityOverview(ContinuityDomainOverviewDto o) => new
    {
        domainId = o.DomainId,
        domainName = o.DomainName,
        mode = o.Mode,
        emergencyActive = o.EmergencyActive,
        emergencyActivatedAtUtc = o.EmergencyActivatedAtUtc,
        autoActivateMinutes = o.AutoActivateMinutes,
        shadowRetentionDays = o.ShadowRetentionDays,
        requireMicrosoftIp = o.RequireMicrosoftIp,
        journalAddress = o.JournalAddress,
        journalPowerShellCommand = o.JournalPowerShellCommand,
        dkimSelector = o.DkimSelector,
        dkimDnsRecordName = o.DkimDnsRecordName,
        dkimDnsRecordValue = o.DkimDnsRecordValue,
        spfSuggestedHint = o.SpfSuggestedHint,
        readiness = o.Readiness,
        outboxSummary = new
        {
            pendingCount = o.OutboxSummary.PendingCount,
            syncedCount = o.OutboxSummary.SyncedCount,
            failedCount = o.OutboxSummary.FailedCount,
            items = o.OutboxItems.Select(i => new
            {
                outboxId = i.OutboxId,
                senderAddress = i.SenderAddress,
                subject = i.Subject,
                internetMessageId = i.InternetMessageId,
                recipients = i.Recipients,
                sizeBytes = i.SizeBytes,
                status = i.Status,
                attempts = i.Attempts,
                lastError = i.LastError,
                externalGraphId = i.ExternalGraphId,
                createdAtUtc = i.CreatedAtUtc,
                syncedAtUtc = i.SyncedAtUtc
            }).ToArray()
        }
    };

    // ---- helpers ---------------------------------------------------------

    /// <summary>
    /// True when at least one alert e-mail address lies on the protected domain itself.
    /// </summary>
    public static bool ComputeSelfDomainAlertWarning(BackupMxDomain domain)
    {
        // A null or empty list gives false. The test is a trimmed, case-insensitive suffix match
        // on "@" plus the domain name, so an address on a subdomain does not count.
        if (domain.AlertEmails is not { Length: > 0 }) return false;
        return domain.AlertEmails.Any(e =>
            !string.IsNullOrWhiteSpace(e) &&
            e.Trim().EndsWith("@" + domain.DomainName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Domain as the admin surface shows it: settings, verification with the expected TXT value
    /// and MX host, health, sync state, queue figures and the drain worker's live numbers. The
    /// alert webhook secret stays out; only whether one is set is shown.
    /// </summary>
    private static object ProjectDomain(BackupMxDomain d, string serverHost, BackupMxQueueSummary queue, BackupMxDrainRuntimeSnapshot runtime) => new
    {
        domainId = d.DomainId,
        tenantId = d.TenantId,
        domainName = d.DomainName,
        mode = d.Mode,
        enabled = d.Enabled,
        verified = d.VerifiedAtUtc is not null,
        verifiedAtUtc = d.VerifiedAtUtc,
        verificationMethod = d.VerificationMethod,
        verificationTxt = $"evribex-backup-mx={d.VerificationToken}",
        expectedMxHost = serverHost,
        targetHost = d.TargetHost,
        targetPort = d.TargetPort,
        allowCustomTargetHost = d.AllowCustomTargetHost,
        m365Cloud = d.M365Cloud,
        entraTenantId = d.EntraTenantId,
        graphClientId = d.GraphClientId,
        credentialType = d.CredentialType,
        secretSourceId = d.SecretSourceId,
        certificateThumbprint = d.CertificateThumbprint,
        allowPlusAddressing = d.AllowPlusAddressing,
        holdDays = d.HoldDays,
        drainRatePerMin = d.DrainRatePerMin,
        maxConcurrentConnections = d.MaxConcurrentConnections,
        vipAddresses = d.VipAddresses,
        alertEmails = d.AlertEmails,
        alertWebhookUrl = d.AlertWebhookUrl,
        hasAlertWebhookSecret = !string.IsNullOrEmpty(d.AlertWebhookSecretProtected),
        circuitState = d.CircuitState,
        circuitChangedAtUtc = d.CircuitChangedAtUtc,
        consecutiveFailures = d.ConsecutiveFailures,
        lastEopError = d.LastEopError,
        lastCanaryAtUtc = d.LastCanaryAtUtc,
        lastSelfTestAtUtc = d.LastSelfTestAtUtc,
        lastSelfTestOk = d.LastSelfTestOk,
        lastSelfTestSummary = d.LastSelfTestSummary,
        lastSyncAtUtc = d.LastSyncAtUtc,
        lastSyncOk = d.LastSyncOk,
        lastSyncError = d.LastSyncError,
        syncFrozen = d.SyncFrozen,
        recipientCount = d.RecipientCount,
        continuityEmergencyActive = d.ContinuityEmergencyActive,
        continuityEmergencyActivatedAtUtc = d.ContinuityEmergencyActivatedAtUtc,
        continuityAutoActivateMinutes = d.ContinuityAutoActivateMinutes,
        shadowRetentionDays = d.ShadowRetentionDays,
        continuityRequireMicrosoftIp = d.ContinuityRequireMicrosoftIp,
        continuityDkimSelector = d.ContinuityDkimSelector,
        createdAtUtc = d.CreatedAtUtc,
        updatedAtUtc = d.UpdatedAtUtc,
        queue = new
        {
            pendingCount = queue.PendingCount,
            vipPendingCount = queue.VipPendingCount,
            deferredCount = queue.DeferredCount,
            deliveredLast24hCount = queue.DeliveredLast24hCount,
            rejectedEopLast24hCount = queue.RejectedEopLast24hCount,
            pendingBytes = queue.PendingBytes,
            oldestPendingAgeSeconds = queue.OldestPendingAgeSeconds,
        },
        drain = new
        {
            currentRatePerMin = runtime.CurrentRatePerMin,
            allowedConnections = runtime.AllowedConnections,
            activeConnections = runtime.ActiveConnections,
            nextCanaryAtUtc = runtime.NextCanaryAtUtc,
        },
    };

    /// <summary>
    /// Maps one queue item field by field for the stats route.
    /// </summary>
    private static object ProjectQueueItem(BackupMxQueueItem q) => new
    {
        queueId = q.QueueId,
        domainId = q.DomainId,
        domainName = q.DomainName,
        envelopeFrom = q.EnvelopeFrom,
        recipients = q.Recipients,
        isVip = q.IsVip,
        headerFromAuthenticated = q.HeaderFromAuthenticated,
        headerFromAddress = q.HeaderFromAddress,
        subject = q.Subject,
        messageIdHeader = q.MessageIdHeader,
        sizeBytes = q.SizeBytes,
        plainSha256Hex = q.PlainSha256Hex,
        status = q.Status,
        attempts = q.Attempts,
        createdAtUtc = q.CreatedAtUtc,
        nextAttemptAtUtc = q.NextAttemptAtUtc,
        holdUntilUtc = q.HoldUntilUtc,
        completedAtUtc = q.CompletedAtUtc,
        lastSmtpCode = q.LastSmtpCode,
        lastSmtpResponse = q.LastSmtpResponse,
        targetHostUsed = q.TargetHostUsed,
        tlsVerified = q.TlsVerified
    };

    /// <summary>
    /// Candidates are collected in order: the single address (Address over Email, VIP from IsVip
    /// then Vip), then Items in list order, then CSV (CsvText over Csv). Values are only trimmed
    /// here; normalization and validity checks come later, and blank entries are skipped without an
    /// error.
    /// </summary>
    private static List<(string Address, string? DisplayName, bool IsVip, string? Source)> CollectCandidateRecipients(BackupMxUpsertRecipientsRequest req, out List<string> parseErrors)
    {
        parseErrors = new List<string>();
        var output = new List<(string Address, string? DisplayName, bool IsVip, string? Source)>();

        var singleAddr = !string.IsNullOrWhiteSpace(req.Address) ? req.Address : req.Email;
        if (!string.IsNullOrWhiteSpace(singleAddr))
        {
            output.Add((singleAddr.Trim(), req.DisplayName, req.IsVip ?? req.Vip ?? false, req.Source));
        }

        if (req.Items is { Count: > 0 })
        {
            foreach (var item in req.Items)
            {
                var a = !string.IsNullOrWhiteSpace(item.Address) ? item.Address : item.Email;
                if (!string.IsNullOrWhiteSpace(a))
                {
                    output.Add((a.Trim(), item.DisplayName, item.IsVip ?? item.Vip ?? false, item.Source));
                }
            }
        }

        var csvBody = !string.IsNullOrWhiteSpace(req.CsvText) ? req.CsvText : req.Csv;
        if (!string.IsNullOrWhiteSpace(csvBody))
        {
            ParseRecipientCsv(csvBody!, output, parseErrors);
        }

        return output;
    }

    internal static void ParseRecipientCsv(string csvText, List<(string Address, string? DisplayName, bool IsVip, string? Source)> output, List<string> errors)
    {
        var lineNum = 0;
        var headerSkipped = false;

        var lines = csvText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            lineNum++;
            var trimmed = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith('#')) continue;

            var separator = (trimmed.Contains(';') && !trimmed.Contains(',')) ? ';' : ',';
            var parts = SplitCsvLine(trimmed, separator);
            if (parts.Count == 0) continue;

            // A byte-order mark at the start of the first cell is stripped so the header test and
            // the address are not affected by it.
            var emailPart = parts[0].Trim().TrimStart('\uFEFF');
            // Only the first data line can be a header. It is skipped when its first cell has no @
            // and equals email, address or e-mail; later lines are never treated as headers.
            if (!headerSkipped)
            {
                headerSkipped = true;
                if (!emailPart.Contains('@') && (emailPart.Equals("email", StringComparison.OrdinalIgnoreCase) || emailPart.Equals("address", StringComparison.OrdinalIgnoreCase) || emailPart.Equals("e-mail", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
            }

            // An empty first cell records an error with its line number and the line is skipped;
            // the address format is not checked here.
            if (string.IsNullOrWhiteSpace(emailPart))
            {
                errors.Add($"CSV Zeile {lineNum}: E-Mail-Adresse fehlt.");
                continue;
            }

            var displayName = (parts.Count > 1 && !string.IsNullOrWhiteSpace(parts[1])) ? parts[1].Trim() : null;
            var isVip = false;
            if (parts.Count > 2 && !string.IsNullOrWhiteSpace(parts[2]))
            {
                var vipVal = parts[2].Trim();
                // The VIP flag accepts true, yes, ja and vip with case ignored, or exactly 1; any
                // other value is false.
                isVip = vipVal.Equals("true", StringComparison.OrdinalIgnoreCase) || vipVal.Equals("1", StringComparison.Ordinal) || vipVal.Equals("yes", StringComparison.OrdinalIgnoreCase) || vipVal.Equals("ja", StringComparison.OrdinalIgnoreCase) || vipVal.Equals("vip", StringComparison.OrdinalIgnoreCase);
            }

            var sourcePart = parts.Count > 3 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3].Trim() : null;
            output.Add((emailPart, displayName, isVip, sourcePart));
        }
    }

    /// <summary>
    /// Splits with quote handling: a quote opens or closes a quoted section, a doubled quote inside
    /// one yields a literal quote, and separators inside quotes stay part of the cell. Quote marks
    /// are dropped from the output. Example: "\"Doe, Jo\",x" gives [Doe, Jo] and [x]. The result
    /// always has at least one part.
    /// </summary>
    private static List<string> SplitCsvLine(string line, char separator)
    {
        var parts = new List<string>(4);
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(ch);
                }
            }
            else
            {
                if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == separator)
                {
                    parts.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(ch);
                }
            }
        }
        parts.Add(sb.ToString());
        return parts;
    }

    /// <summary>
    /// Server admins reach every domain; other admins reach only domains of their own tenant.
    /// </summary>
    private static bool CanAccessDomain(Principal admin, BackupMxDomain domain) => AdminRoles.IsServerAdmin(admin) || admin.TenantId == domain.TenantId;

    /// <summary>
    /// The value is trimmed and lowercased first. Three aliases map to gateway_first_mx, continuity
    /// stays, and anything else, including a misspelling, becomes backup_mx.
    /// </summary>
    private static string NormalizeMode(string raw)
    {
        return raw.Trim().ToLowerInvariant() switch
        {
            "gateway_first_mx" or "first_mx" or "gateway" => "gateway_first_mx",
            "continuity" => "continuity",
            _ => "backup_mx"
        };
    }

    /// <summary>
    /// usgov maps to gcc_high, usgovdod to dod, china stays, and anything else becomes global.
    /// </summary>
    private static string NormalizeCloud(string raw)
    {
        return raw.Trim().ToLowerInvariant() switch
        {
            "gcc_high" or "usgov" => "gcc_high",
            "dod" or "usgovdod" => "dod",
            "china" => "china",
            _ => "global"
        };
    }

    /// <summary>
    /// cert maps to certificate, csv and manual map to manual_csv, and anything else becomes
    /// secret.
    /// </summary>
    private static string NormalizeCredentialType(string raw)
    {
        return raw.Trim().ToLowerInvariant() switch
        {
            "certificate" or "cert" => "certificate",
            "manual_csv" or "csv" or "manual" => "manual_csv",
            _ => "secret"
        };
    }

    private static string NormalizeManualSource(string? raw)
    {
        // Only "manual_block" or "block" yields manual_block, with case and surrounding spaces
        // ignored; null or any other value yields manual_allow.
        return string.Equals(raw?.Trim(), "manual_block", StringComparison.OrdinalIgnoreCase) || string.Equals(raw?.Trim(), "block", StringComparison.OrdinalIgnoreCase) ? "manual_block" : "manual_allow";
    }

    /// <summary>
    /// Normalizes each entry, keeps only valid envelope addresses and removes duplicates ignoring
    /// case, keeping the first spelling; invalid entries are dropped without an error.
    /// </summary>
    private static string[] CleanEmailList(IEnumerable<string> items) => items.Select(BackupMxDirectoryCache.NormalizeBareAddress).Where(MailDeliveryPipeline.IsValidEnvelopeAddress).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A non-blank value is returned trimmed, not as it came in.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Web defaults with case-insensitive property matching; shared by every optional-body read in
    /// this file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonWebOpts = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    private static async ValueTask<T?> TryReadOptionalJsonAsync<T>(HttpContext http, CancellationToken ct) where T : class
    {
        // Returns null for a Content-Length of 0, for a missing content type or one not containing
        // "json", and for malformed JSON. A request without a Content-Length header is still
        // parsed. Other exceptions, such as cancellation, propagate.
        if (http.Request.ContentLength is 0) return null;
        if (string.IsNullOrWhiteSpace(http.Request.ContentType) || !http.Request.ContentType.Contains("json", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            return await System.Text.Json.JsonSerializer.DeserializeAsync<T>(http.Request.Body, JsonWebOpts, ct).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static IResult NotFoundDomain() => Fail(StatusCodes.Status404NotFound, "BACKUP_MX_DOMAIN_NOT_FOUND", "Die angeforderte Backup-MX-Domain wurde nicht gefunden.");

    private static IResult ForbiddenTenant() => Fail(StatusCodes.Status403Forbidden, "FORBIDDEN", "Kein Zugriff auf diesen Mandanten.");

    /// <summary>
    /// Every error response uses this shape: a JSON object with error and message under the given
    /// status code.
    /// </summary>
    private static IResult Fail(int statusCode, string error, string message) => Results.Json(new { error, message }, statusCode: statusCode);
}
