using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Evribex.Core;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Events.BackupMx;
using Evribex.Domain.BackupMx;
using Evribex.Protocols.Dns;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Server.Hubs;
using Evribex.Server.Security;
using Evribex.Server.Services;
using Evribex.Server.Services.BackupMx;
using Evribex.Storage.BackupMx;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Admin endpoints for the managed backup-MX service: per-domain config, the destination
/// directory (cache + probe), the outgoing Graph queue, and the DNS-cutover runbook. Mutations
/// are gated on a WebAuthn step-up assertion in the request body. Read-only status/list/diff are
/// ordinary admin-session reads.
/// </summary>
public static class BackupMxAdminEndpoints
{
    public static IEndpointRouteBuilder MapBackupMxAdminEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/api/v1/backup-mx/admin")
            .RequireAuthorization(NxPaths.AdminSessionPolicy);

        // Discover the inbound surface needed to onboard a domain: MX, then for a restricted MX
        // the recursive SPF expansion and the apex DKIM / _dmarc TXT, plus a recommended selection.
        group.MapPost("/discover", async (
            BackupMxDiscoverRequest req, HttpContext http,
            IMailStore mailStore, WebAuthnAndStepUpService auth, IDnsAuthResolver dnsResolver,
            ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
        {
            // A blank domain is rejected before the scope check, so a domain-scoped admin gets the
            // same opaque error as anyone else.
            if (string.IsNullOrWhiteSpace(req.Domain)) return OpaqueError.RequestFailed();
            // Scope is compared case-insensitively against the untrimmed request domain, while
            // discovery below uses the trimmed one, so padded input from a scoped admin is refused
            // here.
            if (http.GetAdminScope()?.ScopedDomain is { } discoverScoped
                && !string.Equals(discoverScoped, req.Domain, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.NotAuthorized();
            // Only the exact "owner" role passes; the ordinal comparison means differently cased
            // role strings are refused.
            if (!string.Equals(await mailStore.ResolveRoleAsync(http.GetAuthenticatedAccountKeyId()!, ct), "owner", StringComparison.Ordinal))
                return OpaqueError.NotAuthorized();

            // An empty or whitespace pin in the request means "not pinned" and falls back to the
            // server-wide outbound DNS setting.
            var pinned = req.PinnedDnsServer?.Trim();
            if (string.IsNullOrEmpty(pinned))
            {
                var cfg = await networkSvc.GetConfigAsync(ct).ConfigureAwait(false);
                pinned = cfg.ExplicitOutboundDnsServer;
            }
            // When pinned, resolve via a dedicated resolver against the pin. Otherwise use
            // the shared system-DNS resolver (records 100% authoritative setup).
            IDnsAuthResolver discoverResolver = string.IsNullOrEmpty(pinned)
                ? dnsResolver
                : new DnsAuthResolver(pinned);
            var discovery = await new BackupMxDiscoveryService(discoverResolver).DiscoverAsync(req.Domain.Trim(), ct).ConfigureAwait(false);
            return Results.Ok(new
            {
                discovery.Domain,
                discovery.Found,
                discovery.IsRestrictedMx,
                discovery.AcceptedTargets,
                discovery.ApexDkimSelectors,
                discovery.DmarcPolicy,
                discovery.ManagementRecordValue,
                discovery.PartialChain,
                discovery.Warnings,
                Candidates = discovery.Selection is not null ? new
                {
                    discovery.Selection.InboundSelector,
                    discovery.Selection.OutboundSelector,
                    discovery.Selection.RsaBits,
                    discovery.Selection.Strength,
                    discovery.Selection.Rationale,
                    discovery.Selection.Source,
                    DkimRecordName = "dkimidx--" + discovery.Selection.InboundSelector + "._domainkey." + discovery.Domain,
                    HandoffRecordName = "dkim--" + (discovery.Selection.OutboundSelector ?? discovery.Selection.InboundSelector) + "._domainkey." + discovery.Domain,
                } : null,
            });
        });

        // Onboard (or update) a domain: generate keys, return the setup/cutover guide.
        group.MapPost("/domains/upsert", async (
            BackupMxUpsertDomainRequest req, HttpContext http,
            IMailStore mailStore,
            IBackupMxStore backupStore,
            WebAuthnAndStepUpService auth,
            BackupMxDirectoryCache directoryCache,
            BackupMxGraphSyncService graphSync,
            BackupMxContinuityService continuitySvc,
            BackupMxTargetValidator targetValidator,
            BackupMxDrainWorker drainWorker,
            ServerSecretKeyring keyring,
            ServerNetworkDiagnosticsService networkSvc,
            IMailEventBus eventBus,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Domain)) return OpaqueError.RequestFailed();

            // Domain-scope enforcement: a domain-scoped admin may only manage their own domain.
            var upsertScope = http.GetAdminScope();
            if (upsertScope?.ScopedDomain is { } scopedDomain
                && !string.Equals(scopedDomain, req.Domain, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.NotAuthorized();

            var role = await mailStore.ResolveRoleAsync(http.GetAuthenticatedAccountKeyId()!, ct).ConfigureAwait(false);
            if (!string.Equals(role, "owner", StringComparison.Ordinal)) return OpaqueError.NotAuthorized();

            var existing = await backupStore.GetAsync(req.Domain, ct).ConfigureAwait(false);
            // A backup-MX domain add or update is a configuration change; step-up gated.
            var stepUp = await http.VerifyStepUpAssertionAsync(
                auth, BackupMxStepUpActions.UpsertDomain, ServerHostname.Get(), http.RequestKeyworkerPublicKey(), ct)
                .ConfigureAwait(false);
            if (!stepUp.Ok) return OpaqueError.NotAuthorized();

            // When both routes are explicitly set to the same value, the backup-MX relay
            // data-plane probe engine cannot distinguish them. Reject at the API boundary;
            // the Behavioral Delivery Validator (BDV) handles the same-address configuration.
            if (req.PrimaryDestination.HasValue && req.StandbyDestination.HasValue
                && !string.IsNullOrEmpty(req.ManualPrimary)
                && string.Equals(req.ManualPrimary, req.ManualStandby, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.RequestFailed();

            // Each setting resolves as request value, then the stored row, then a fixed default,
            // so an update that omits a field keeps its persisted value instead of resetting it.
            var primary = req.PrimaryDestination ?? existing?.PrimaryDestination ?? BackupMxDestinationMode.First;
            var standby = req.StandbyDestination ?? existing?.StandbyDestination ?? BackupMxDestinationMode.Second;
            // An existing domain keeps its stored DNS pin; the server-wide outbound DNS setting is
            // only read when there is no row yet, so a later change to that setting does not move
            // onboarded domains.
            var pinned = existing?.OutboundDnsServer ?? (await networkSvc.GetConfigAsync(ct).ConfigureAwait(false)).ExplicitOutboundDnsServer;
            // The request and stored policy collapse to one flag that is true only for RejectSmtp;
            // any other policy value ends up saved as StoreInSecond.
            var alwaysIncomplete = (req.AlwaysIncomplete ?? existing?.DeliverRuleCannotComplete ?? BackupMxDeliverRuleIncompletePolicy.StoreInSecond) == BackupMxDeliverRuleIncompletePolicy.RejectSmtp;

            // A null request host falls back to the stored host, but an empty or whitespace host
            // trims to an empty string and overwrites the stored one rather than falling back.
            var primaryDefaultHost = req.PrimaryDestinationHost?.Trim() ?? existing?.PrimaryDestinationHost;
            // TLS defaults to on for both routes when neither the request nor the stored row says
            // otherwise.
            var primaryUseTls = req.PrimaryUseTls ?? existing?.PrimaryUseTls ?? true;
            var standbyDefaultHost = req.StandbyDestinationHost?.Trim() ?? existing?.StandbyDestinationHost;
            var standbyUseTls = req.StandbyUseTls ?? existing?.StandbyUseTls ?? true;
            var anyManualRoute = primary == BackupMxDestinationMode.Manual || standby == BackupMxDestinationMode.Manual;
            var requiredKey = BackupMxAuthoritativeSetup.RequiredRelayIdentity(
                primary, primaryDefaultHost, standby, standbyDefaultHost, anyManualRoute);
            EmailAuthDkimKey? driveSigningKey = null;

            // Backup-MX DKIM is only generated/resumed when a cutover already names an
            // explicit custodial primary. A first-Google cutover may hold Sent mail for
            // Google re-ingest, so Google OAuth tokens must not expose a dead custodial
            // selector. The key still needs the backup-MX relay identity/DKIM test domain.
            if (requiredKey is not null)
            {
                // A relay identity without a source domain cannot be checked or keyed, so it fails
                // before the sender validation below.
                if (string.IsNullOrWhiteSpace(requiredKey.SourceDomain))
                    return OpaqueError.RequestFailed();

                // Pre-flight: fail-closed before touching anything.  This branch is hit
                // when a DIFFERENT new domain is configured — the primary domain must
                // already authorize us as its outbound relay before any preview key is
                // generated or any DNS record is emitted.
                var keyResult = await targetValidator.ValidateBackupMxSenderAsync(
                    $"relay@{requiredKey.SourceDomain}", CancellationToken.None).ConfigureAwait(false);
                // The sender check runs with CancellationToken.None, so an aborted request still
                // waits for it to finish before this rejection or the later steps run.
                if (!keyResult.Allowed)
                    return Results.BadRequest(new { error = "backup_mx_relay_not_authorized", message = $"Simple backup-MX cannot resume while the managed domain ({requiredKey.SourceDomain}) does not cover {keyResult.ClientAddress ?? "this gateway"}.", detail = keyResult.Detail });

                // An active key already stored under the drain worker's selector is reused only
                // for an existing domain; a brand-new domain always goes through the warm-up
                // lookup.
                var hasExistingDriveSigningKey = existing is not null && await mailStore.GetDkimKeyAsync(requiredKey.SourceDomain, BackupMxDrainWorker.DkimSelector, ct).ConfigureAwait(false) is { } existingDriveSigningKey && existingDriveSigningKey.IsActive;
                EmailAuthDkimKey? warmedSigningKey = hasExistingDriveSigningKey ? null : await drainWorker.WarmOutboundSigningKeyAsync(requiredKey.SourceDomain, ct).ConfigureAwait(false);
                // Either an active stored key or an active warmed key is required; a missing or
                // inactive warmed key rejects the request before any domain row is written.
                if (!hasExistingDriveSigningKey && (warmedSigningKey is null || !warmedSigningKey.IsActive))
                    return Results.BadRequest(new
                    {
                        error = "backup_mx_relay_key_missing",
                        message = $"{requiredKey.SourceDomain} does not publish an active Evribex relay-identity DKIM public key on the current authoritative record. First ensure the _evribex-backupmx._domainkey TXT record is at the authoritative zone, then verify the managed domain's Delivery Test again before resuming this cutover.",
                    });
                // Both branches above end here, so the signing key handed to the guide always
                // comes from this call, not from the warmed key.
                driveSigningKey = await BackupMxDrainWorker.EnsureOutboundSigningKeyAsync(mailStore, requiredKey.SourceDomain, ct).ConfigureAwait(false);
            }

            BackupMxDomain domain;
            if (existing is null)
            {
                domain = BackupMxDomain.NewDefaults(req.Domain, DateTimeOffset.UtcNow) with
                {
                    PrimaryDestination = primary,
                    PrimaryDestinationHost = primaryDefaultHost,
                    PrimaryUseTls = primaryUseTls,
                    StandbyDestination = standby,
                    StandbyDestinationHost = standbyDefaultHost,
                    StandbyUseTls = standbyUseTls,
                    OutboundDnsServer = pinned,
                    DeliverRuleCannotComplete = alwaysIncomplete
                        ? BackupMxDeliverRuleIncompletePolicy.RejectSmtp
                        : BackupMxDeliverRuleIncompletePolicy.StoreInSecond,
                    CreatedBy = http.GetAuthenticatedAccountKeyId()!,
                };
            }
            else
            {
                domain = existing with
                {
                    PrimaryDestination = primary,
                    PrimaryDestinationHost = primaryDefaultHost,
                    PrimaryUseTls = primaryUseTls,
                    StandbyDestination = standby,
                    StandbyDestinationHost = standbyDefaultHost,
                    StandbyUseTls = standbyUseTls,
                    OutboundDnsServer = pinned,
                    DeliverRuleCannotComplete = alwaysIncomplete
                        ? BackupMxDeliverRuleIncompletePolicy.RejectSmtp
                        : BackupMxDeliverRuleIncompletePolicy.StoreInSecond,
                    UpdatedAt = DateTimeOffset.UtcNow,
                };
            }

            // Routes are gateway identities. Manual means the tenant supplied a FQDN;
            // the actual recipient comes from that gateway's management lookup at drain time.
            // Domain-attribution mismatch on explicit overrides is a setup error — fail-closed
            // before touching anything else.
            var manualPrimary = req.ManualPrimary?.Trim();
            var manualStandby = req.ManualStandby?.Trim();

            // The custodian DKIM key is only required for the Google migration lane. Simple backup-MX
            // requires every selected outbound route to contain custodians; the route's gateway identity
            // (source/handoff domain) determines the key/selector.
            EmailAuthDkimKey? key = null;
            if (requiredKey is not null)
            {
                // Preserved from the pre-gateway design: a backup-MX outbound gateway
                // identity must not be on a locally-owned domain, or a relayed message
                // already properly signed by that domain could be wrapped and
                // re-injected by the destination as a fresh local message.
                var directoryEntries = await directoryCache.GetAllAsync(ct).ConfigureAwait(false);
                var localDomains = await backupStore.GetDomainsAsync(ct).ConfigureAwait(false);
                // The validator built here returns null from its lookup, so only the persisted
                // route names are checked against the managed list, not live DNS.
                var routeValidator = new BackupMxTargetValidator(() => _ => null);
                // The managed list joins every onboarded domain with every cached directory source
                // domain, dropping blanks, so a route naming any of them is rejected.
                var managed = localDomains.Select(d => d.Domain).Concat(directoryEntries.Select(d => d.SourceDomain)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                var invalidRoute = routeValidator.ValidatePersistedRoute("primary", domain.PrimaryDestination, manualPrimary, null, 0, managed)
                    ?? routeValidator.ValidatePersistedRoute("standby", domain.StandbyDestination, manualStandby, null, 0, managed);
                if (invalidRoute is not null) return Results.BadRequest(new { error = "backup_mx_relay_identity_invalid", message = $"{invalidRoute} identity must not refer to a Evribex-managed domain or localhost." });

                // The drive domain prefers the manual primary and falls back to the manual
                // standby; both may be null when neither route is manual.
                var driveDomain = manualPrimary ?? manualStandby;
                if (!BackupMxAuthoritativeSetup.ComplementaryDkimRecords(driveDomain, driveSigningKey))
                    return Results.BadRequest(new { error = "backup_mx_relay_key_missing", message = "Managed domain signing policy/key could not be resolved. Please check the cloud account." });
                else key = driveSigningKey;
            }
            // Do not probe a destination route until relay identity is fully resolved. A valid
            // cutover temporarily has the relay-identity public key before the managed domain's
            // _evribex-backupmx TXT has converged. If the backup endpoint was configured behind
            // a route that cannot be validated, fail closed before cutover.
            await backupStore.UpsertAsync(domain, ct).ConfigureAwait(false);
            // Manual routing is written when a manual primary was given or a signing key was
            // resolved; a manual standby given alone is not saved.
            if (manualPrimary is not null || key is not null)
                await backupStore.SetManualRoutingAsync(req.Domain, manualPrimary, manualStandby, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            // The row is reloaded so the guide and response show the stored manual routes and
            // whatever the store changed on write, not the in-memory copy.
            domain = (await backupStore.GetAsync(req.Domain, ct).ConfigureAwait(false))!;

            // SimpleBackupMx drainability is derived from credential-free queue/gateway
            // state, not a mutable readiness bit. Pause before any durable write/continuity
            // publish so runtime watcher observers stop spool admission too.
            if (primary != BackupMxDestinationMode.SimpleBackupMx && standby != BackupMxDestinationMode.SimpleBackupMx)
                await drainWorker.PauseDomainAsync(domain.Domain, BackupMxAuthoritativeSetup.PauseReason, ct).ConfigureAwait(false);

            // Only this guide call passes the DNS pin; the rotate and republish previews build the
            // guide without it.
            var guide = new BackupMxOnboardingGuideBuilder().Build(domain, key, pinned);
            return Results.Ok(new { domain, guide });
        });

        // Hard-delete an onboarded backup-MX domain: stop new spooling immediately, drop
        // its directory cache, queued messages, and admin audit rows. Does NOT touch live
        // DNS — the admin removes the cutover records at the registrar themselves.
        group.MapPost("/domains/delete", async (
            BackupMxDeleteDomainRequest req, HttpContext http,
            IMailStore store,
            IBackupMxStore backupStore,
            WebAuthnAndStepUpService auth,
            BackupMxDirectoryCache directories,
            BackupMxDrainWorker drainWorker,
            BackupMxGraphSyncService graphSync,
            BackupMxContinuityService continuitySvc,
            IHubContext<NotificationsHub> hub,
            IMailEventBus eventBus,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Domain)) return OpaqueError.RequestFailed();

            // Domain-scope enforcement: a domain-scoped admin may only manage their own domain.
            var deleteScope = http.GetAdminScope();
            if (deleteScope?.ScopedDomain is { } delScoped
                && !string.Equals(delScoped, req.Domain, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.NotAuthorized();

            var role = await store.ResolveRoleAsync(http.GetAuthenticatedAccountKeyId()!, ct).ConfigureAwait(false);
            if (!string.Equals(role, "owner", StringComparison.Ordinal)) return OpaqueError.NotAuthorized();

            var existing = await backupStore.GetAsync(req.Domain, ct).ConfigureAwait(false);
            if (existing is null) return OpaqueError.ResourceNotFound();

            // Deleting the custody domain tears down the whole backup-MX service, so it is
            // step-up gated like creating it.
            var stepUp = await http.VerifyStepUpAssertionAsync(
                auth, BackupMxStepUpActions.DeleteDomain, ServerHostname.Get(), http.RequestKeyworkerPublicKey(), ct)
                .ConfigureAwait(false);
            if (!stepUp.Ok) return OpaqueError.NotAuthorized();

            // Pin the domain's directory cache + drain worker unconditionally — even for
            // accept-only service — so the spooler stops admitting new mail the instant
            // the config row is gone, and the cached destination isn't reused.
            directories.Invalidate(req.Domain);
            await drainWorker.PauseDomainAsync(req.Domain, "backup_mx_domain_deleted", ct).ConfigureAwait(false);

            await continuitySvc.ClearDesiredStateAsync(req.Domain, ct).ConfigureAwait(false);
            // Queued messages are purged while the config row still exists; ForgetDomainAsync runs
            // afterwards, and only after the step-up action is consumed.
            await BackupMxPurgeService.PurgeMessagesAsync(backupStore, req.Domain, ct).ConfigureAwait(false);
            // Per-domain drains now run as scoped DomainDrainHost instances.
            // The runner is singular; nothing to stop here beyond drainWorker.PauseDomainAsync.
            await auth.ConsumeStepUpActionAsync(http.GetAuthenticatedAccountKeyId()!, BackupMxStepUpActions.DeleteDomain, ServerHostname.Get(), ct).ConfigureAwait(false);
            await backupStore.ForgetDomainAsync(req.Domain, ct).ConfigureAwait(false);
            await backupStore.AdminAuditAsync("backup_mx.domain_removed", req.Domain, null, DateTimeOffset.UtcNow, ct).ConfigureAwait(false);
            // Hub clients receive "domain_updated" here while the event bus receives
            // "domain_removed"; listeners on each side key off their own string.
            await hub.Clients.Groups(NotificationsHub.BackupMxAdminGroup).SendAsync("BackupMxChanged", new { reason = "domain_updated" }, ct).ConfigureAwait(false);
            eventBus.Publish(new BackupMxDomainsChanged("domain_removed"));
            return Results.Ok(new { ok = true });
        });

        // Generate a fresh DKIM key preview for a domain. No DB write — the key becomes effective
        // in DNS only when the operator publishes it and runs verify. Does NOT break Gmail:
        // the old key remains published (additively) until the operator explicitly removes it.
        group.MapPost("/domains/rotate-preview", async (
            BackupMxRotateDkimRequest req, HttpContext http,
            IMailStore store,
            IBackupMxStore backupStore,
            WebAuthnAndStepUpService auth,
            ServerSecretKeyring keyring,
            ServerNetworkDiagnosticsService networkSvc,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Domain)) return OpaqueError.RequestFailed();

            // Domain-scope enforcement: a domain-scoped admin may only manage their own domain.
            var rotateScope = http.GetAdminScope();
            if (rotateScope?.ScopedDomain is { } rotScope
                && !string.Equals(rotScope, req.Domain, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.NotAuthorized();

            var role = await store.ResolveRoleAsync(http.GetAuthenticatedAccountKeyId()!, ct).ConfigureAwait(false);
            if (!string.Equals(role, "owner", StringComparison.Ordinal)) return OpaqueError.NotAuthorized();

            var existing = await backupStore.GetAsync(req.Domain, ct).ConfigureAwait(false);
            if (existing is null) return OpaqueError.ResourceNotFound();
            // Rotation is refused with 409 for any lane other than Google migration, before the
            // step-up is checked, so a wrong lane costs no security-key ceremony.
            if (!string.Equals(existing.OwnerDecisionState, BackupMxOwnerDecisionState.GoogleMigration, StringComparison.Ordinal))
                return Results.Conflict(new { error = "backup_mx_key_not_active", message = "DKIM key preview only applies to Google migration lanes. Simple backup-MX does not rotate or publish custodial DKIM keys; configure the backup-side DS selector for active Simple backup-MX outbound mail." });

            // Rotation is a privileged key operation; require a fresh passkey/security-key
            // ceremony of the already-authenticated account before issuing the new key.
            var stepUp = await http.VerifyStepUpAssertionAsync(
                auth, BackupMxStepUpActions.RotateKey, ServerHostname.Get(), http.RequestKeyworkerPublicKey(), ct)
                .ConfigureAwait(false);
            if (!stepUp.Ok) return OpaqueError.NotAuthorized();

            // The rotated key is generated for the stored source domain, not the requested domain,
            // and the guide is built without the DNS pin.
            var key = await BackupMxDrainWorker.GenerateOutboundSigningKeyAsync(store, existing.SourceDomain, ct).ConfigureAwait(false);

            var guide = new BackupMxOnboardingGuideBuilder().Build(existing, key);
            return Results.Ok(new { guide });
        });

        // Re-publish the dkimidx selector publication and/or the dkim selector handoff.
        // Idempotent — safe to call after a registrar form update that removed the record.
        group.MapPost("/domains/republish-preview", async (
            BackupMxRepublishRequest req, HttpContext http,
            IMailStore store,
            IBackupMxStore backupStore,
            WebAuthnAndStepUpService auth,
            ServerSecretKeyring keyring,
            ServerNetworkDiagnosticsService networkSvc,
            CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(req.Domain)) return OpaqueError.RequestFailed();

            // Domain-scope enforcement: a domain-scoped admin may only manage their own domain.
            var repubScope = http.GetAdminScope();
            if (repubScope?.ScopedDomain is { } repScoped
                && !string.Equals(repScoped, req.Domain, StringComparison.OrdinalIgnoreCase))
                return OpaqueError.NotAuthorized();

            var role = await store.ResolveRoleAsync(http.GetAuthenticatedAccountKeyId()!, ct).ConfigureAwait(false);
            if (!string.Equals(role, "owner", StringComparison.Ordinal)) return OpaqueError.NotAuthorized();

            var domain = await backupStore.GetAsync(req.Domain, ct).ConfigureAwait(false);
            if (domain is null) return OpaqueError.ResourceNotFound();
            // Republish has the same Google-migration-only rule as rotation but needs no step-up,
            // since it only ensures an existing key and returns a guide.
            if (!string.Equals(domain.OwnerDecisionState, BackupMxOwnerDecisionState.GoogleMigration, StringComparison.Ordinal))
                return Results.Conflict(new { error = "backup_mx_key_not_active", message = "Republish preview is only available for Google migration lanes. Simple backup-MX is not a root-DKIM signing provider and does not expose an active custodial DKIM selector." });

            // The republish SELECTION is lane-derived (Probe/Google/Drive/Both); the req.* overrides
            // must be absent or agree, so a caller can't downshift it (which could strip the
            // live selector from the guide and fail closed behind "verification surfaces incomplete").
            var overrideDerived = BackupMxCutoverUpgradeService.DeriveRepublishForLane(domain);
            BackupMxCutoverUpgradeService.RequireAgreeWhenProvided(
                overrideDerived.PublishGoogle, overrideDerived.IncludeLiveHandoff, req.PublishProbeSelector, req.IncludeHandoff);
            // Ensure reuses or creates the signing key for the source domain, so repeated calls
            // return the same guide for an unchanged domain.
            var keyToGuide = await BackupMxDrainWorker.EnsureOutboundSigningKeyAsync(store, domain.SourceDomain, ct)
                .ConfigureAwait(false);

            var guide = new BackupMxOnboardingGuideBuilder().Build(domain, keyToGuide);
            return Results.Ok(new { guide });
        });

        // (BMX-1 collapse) The LaneRunner is no longer a start/stop singleton. These
        // endpoints are retained as no-ops with the same wire shape so existing admin-portal
        // guides don't 404.

        group.MapGet("/drain/status", () => Results.Ok(new
        {
            running = false,
            note = "BMX-1: per-domain DomainDrainHost instances replace the LaneRunner. Use /backup-mx/status for per-domain ring state.",
        }));

        group.MapPost("/drain/stop", (HttpContext http) => Results.Ok(new
        {
            running = false,
            note = "BMX-1: per-domain DomainDrainHost instances replace the LaneRunner. Use the cable-breaker endpoint to pause individual domains.",
        }));

        group.MapPost("/drain/start", (HttpContext http) => Results.Ok(new
        {
            running = false,
            alreadyRunning = false,
            note = "BMX-1: per-domain DomainDrainHost instances replace the LaneRunner.",
        }));

        return endpoints;
    }
}
