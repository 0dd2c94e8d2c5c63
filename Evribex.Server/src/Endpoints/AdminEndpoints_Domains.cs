/*
 * Creates or updates a mail domain for an admin, then saves it and refreshes caches. The request
 * first passes role and tenant checks, then name, uniqueness and alias-target rules. Then it
 * resolves each optional field against the stored record and defaults, and validates the BIMI
 * assets. Missing DKIM keys are filled in and an optional NetBIOS name is applied before the
 * record is stored. The local hot cache is refreshed and other cluster nodes are told to
 * invalidate theirs. Private key material is left out of the response.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// A request with an Id updates that domain; without an Id it creates a new one. Most optional
    /// request fields use the pattern request value, then stored value, then a fixed default.
    /// </summary>
    private static async Task<IResult> UpsertDomain(
        HttpContext http, WebAuthnAndStepUpService auth, IMailStore store, UpsertDomainDto req,
        ServerNetworkDiagnosticsService networkSvc, HotPathCache hotCache, IClusterCoordinator cluster, CancellationToken ct)
    {
        // TenantAdmin is the lowest role let through here; a non-null deny result is returned
        // unchanged and ends the request.
        var (who, deny) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (deny is not null) return deny;

        MailDomain? existing = null;
        // An unknown Id gives 404 rather than falling back to creating a new domain.
        if (req.Id is { } idToUpdate)
        {
            existing = await store.GetDomainByIdAsync(idToUpdate, ct);
            if (existing is null)
                return Results.NotFound(new { errorCode = "DOMAIN_NOT_FOUND", message = "Domain nicht gefunden." });

            // DomainAdmin darf nur eigene Tenant-Domains bearbeiten.
            if (CannotMutateTarget(who!, existing))
                return Results.Forbid();
        }

        var normalizedDomain = req.Name.Trim().ToLowerInvariant();

        // Non-server admins may only edit a domain under its current name; creating or renaming
        // needs a server admin.
        bool isServerAdmin = AdminRoles.IsServerAdmin(who!);
        if (existing is null && !isServerAdmin)
            return TenantScopeGuard.ServerAdminOnly("neue Domains anlegen");
        if (existing is not null && !isServerAdmin && !normalizedDomain.Equals(existing.Name, StringComparison.OrdinalIgnoreCase))
            return TenantScopeGuard.ServerAdminOnly("Domains umbenennen");

        // The name rules are checked only for new or renamed domains, so an unchanged stored name
        // is not re-validated.
        if (existing is null || !normalizedDomain.Equals(existing.Name, StringComparison.OrdinalIgnoreCase))
        {
            if (!MailNameRules.IsValidDomainName(normalizedDomain))
                return Results.BadRequest(new { errorCode = "INVALID_NAME", message = $"'{normalizedDomain}' ist kein gültiger Domainname." });
        }

        // The clash check skips the domain being edited, so saving a domain under its own name is
        // not a conflict.
        var clash = await store.GetDomainByNameAsync(normalizedDomain, ct);
        if (clash is not null && clash.Id != existing?.Id)
            return Results.Conflict(new { errorCode = "DOMAIN_EXISTS", message = $"Die Domain '{normalizedDomain}' existiert bereits." });

        // DomainAdmin: kein Tenant-Umzug, keine Zielwechsel auf andere Tenants.
        if (!isServerAdmin)
        {
            // For non-server admins, the chosen alias target and catch-all principal must both
            // belong to the caller's own tenant.
            var scopeDenyTenant = await TenantScopeGuard.CheckDomainIdInTenantAsync(
                store, req.PrimaryDomainId, who!.TenantId, ct);
            if (scopeDenyTenant is not null) return scopeDenyTenant;

            var scopeDenyUser = await TenantScopeGuard.CheckPrincipalIdInTenantAsync(
                store, req.CatchAllPrincipalId, who!.TenantId, ct);
            if (scopeDenyUser is not null) return scopeDenyUser;
        }

        // Only a server admin can choose the tenant from the request; everyone else keeps their
        // own.
        var tenantId = isServerAdmin ? req.TenantId : who!.TenantId;

        // Self-Loop und Chain-Schutz: die Zielbereich-Domain muss existieren
        // und darf selbst keine Alias-Domain sein. Außerdem darf eine Alias-
        // Domain niemals direkt auf sich selbst zeigen.
        Guid? primaryDomainId = req.PrimaryDomainId == existing?.Id ? null : req.PrimaryDomainId;
        // The line above treats a domain pointing at itself as having no primary. If an update
        // sends its own Id as PrimaryDomainId, the value becomes null and the alias checks below
        // are skipped.
        if (primaryDomainId.HasValue)
        {
            var primaryTarget = await store.GetDomainByIdAsync(primaryDomainId.Value, ct);
            if (primaryTarget is null)
                return Results.BadRequest(new { errorCode = "UNKNOWN_PRIMARY_DOMAIN", message = "Die gewählte Hauptdomain existiert nicht." });
            // The alias target must live in the same tenant the domain will end up in, including a
            // tenant chosen by a server admin.
            if (primaryTarget.TenantId != tenantId)
                return Results.Forbid();
            if (primaryTarget.PrimaryDomainId is not null)
                return Results.BadRequest(new { errorCode = "ALIAS_DOMAIN_CHAIN", message = $"'{primaryTarget.Name}' ist selbst eine Alias-Domain. Alias-Ketten sind nicht erlaubt." });

            // Umwandeln in Alias: erst prüfen, ob Konten/Mailboxen/Verteiler
            // noch dran hängen — sonst gehen sie lautlos verloren.
            if (existing is not null && existing.PrimaryDomainId != primaryDomainId.Value)
            {
                // These two checks run only when an existing domain gets a new alias target;
                // re-saving an alias with the same target skips them.
                var childPrincipals = await store.ListPrincipalsAsync(existing.TenantId, existing.Id, false, ct);
                if (childPrincipals.Count > 0)
                    return Results.Conflict(new
                    {
                        errorCode = "DOMAIN_HAS_ACCOUNTS",
                        message = $"Die Domain '{existing.Name}' enthält noch {childPrincipals.Count} aktive Konten/Verteiler und kann nicht in eine Alias-Domain umgewandelt werden."
                    });

                // Und: keine andere Domain verweist schon auf this als Alias-Ziel.
                var tenantDomains = await store.ListDomainsAsync(existing.TenantId, ct);
                // A domain that other domains already use as their primary cannot itself become an
                // alias, because that would create a chain.
                if (tenantDomains.Any(d => d.PrimaryDomainId == existing.Id))
                    return Results.Conflict(new
                    {
                        errorCode = "DOMAIN_IS_PRIMARY_TARGET",
                        message = $"Andere Alias-Domains verweisen bereits auf '{existing.Name}'."
                    });
            }
        }

        // If no char is sent, the stored char is kept, or '+' is used. Otherwise the first
        // character after trimming is used, so " #x" gives '#'.
        var plusChar = string.IsNullOrWhiteSpace(req.PlusAddressingChar)
            ? existing?.PlusAddressingChar ?? '+'
            : req.PlusAddressingChar.Trim()[0];

        // For both hosted BIMI assets, a null request field keeps the stored value and a blank one
        // clears it. Any other value must pass validation and is stored in its normalized form.
        var bimiSvg = existing?.BimiHostedSvg;
        if (req.BimiHostedSvg is not null)
        {
            if (string.IsNullOrWhiteSpace(req.BimiHostedSvg))
            {
                bimiSvg = null;
            }
            else
            {
                var svgCheck = BimiRecordHelper.ValidateAndNormalizeSvgTinyPs(req.BimiHostedSvg, normalizedDomain);
                if (!svgCheck.IsValid)
                    return Results.BadRequest(new { errorCode = "INVALID_BIMI_SVG", message = svgCheck.ErrorMessage });
                bimiSvg = svgCheck.NormalizedSvg;
            }
        }

        var bimiVmcPem = existing?.BimiHostedVmcPem;
        if (req.BimiHostedVmcPem is not null)
        {
            if (string.IsNullOrWhiteSpace(req.BimiHostedVmcPem))
            {
                bimiVmcPem = null;
            }
            else
            {
                var (vmcOk, vmcError, vmcNormalized) = BimiRecordHelper.ValidateOptionalVmcPem(req.BimiHostedVmcPem);
                if (!vmcOk)
                    return Results.BadRequest(new { errorCode = "INVALID_BIMI_VMC", message = vmcError });
                bimiVmcPem = vmcNormalized;
            }
        }

        var serverHost = networkSvc.CurrentServerHostName;
        // Logo and authority URLs follow the same rule: null keeps, blank clears, and anything
        // else is trimmed.
        var bimiLogoUrl = req.BimiLogoUrl is not null
            ? (string.IsNullOrWhiteSpace(req.BimiLogoUrl) ? null : req.BimiLogoUrl.Trim())
            : existing?.BimiLogoUrl;
        if (string.IsNullOrEmpty(bimiLogoUrl) && !string.IsNullOrEmpty(bimiSvg))
            bimiLogoUrl = $"https://{serverHost}/.well-known/bimi/{normalizedDomain}/logo.svg";
        var (logoOk, logoError) = BimiRecordHelper.ValidateHttpsAssetUrl(bimiLogoUrl, "BIMI-Logo-URL (l=)");
        if (!logoOk)
            return Results.BadRequest(new { errorCode = "INVALID_BIMI_LOGO_URL", message = logoError });

        var bimiAuthorityUrl = req.BimiAuthorityUrl is not null
            ? (string.IsNullOrWhiteSpace(req.BimiAuthorityUrl) ? null : req.BimiAuthorityUrl.Trim())
            : existing?.BimiAuthorityUrl;
        // The same default applies to a hosted VMC without an authority URL, using the vmc.pem
        // path.
        if (string.IsNullOrEmpty(bimiAuthorityUrl) && !string.IsNullOrEmpty(bimiVmcPem))
            bimiAuthorityUrl = $"https://{serverHost}/.well-known/bimi/{normalizedDomain}/vmc.pem";
        var (authOk, authError) = BimiRecordHelper.ValidateHttpsAssetUrl(bimiAuthorityUrl, "BIMI-VMC/CMC-Zertifikat-URL (a=)");
        if (!authOk)
            return Results.BadRequest(new { errorCode = "INVALID_BIMI_AUTHORITY_URL", message = authError });

        // The selector is normalized whether it comes from the request or from the stored record.
        var bimiSelector = req.BimiSelector is not null
            ? BimiRecordHelper.NormalizeSelector(req.BimiSelector)
            : BimiRecordHelper.NormalizeSelector(existing?.BimiSelector);

        var bimiEnabled = req.BimiEnabled ?? existing?.BimiEnabled ?? false;

        // The `with` copy keeps stored fields that are not listed, such as the DKIM keys.
        // CatchAllPrincipalId, OutboundDailyLimit, IsBulkExempt and the retention fields come
        // straight from the request. Sizes are clamped to at least 1: MaxMessageSizeMb 25 gives
        // 26,214,400 bytes, and 0 gives 1,048,576.
        var domainEntity = (existing ?? new MailDomain
        {
            TenantId = who!.Role == AdminRole.ServerAdmin ? req.TenantId : who.TenantId,
            Name = normalizedDomain
        }) with
        {
            TenantId = who!.Role == AdminRole.ServerAdmin ? req.TenantId : who.TenantId,
            Name = normalizedDomain,
            IsActive = req.IsActive ?? existing?.IsActive ?? true,
            PrimaryDomainId = req.PrimaryDomainId == existing?.Id ? null : req.PrimaryDomainId,
            CatchAllPrincipalId = req.CatchAllPrincipalId,
            UsePlusAddressing = req.UsePlusAddressing ?? existing?.UsePlusAddressing ?? true,
            PlusAddressingChar = plusChar,
            PostmasterAddress = string.IsNullOrWhiteSpace(req.PostmasterAddress) ? $"postmaster@{normalizedDomain}" : req.PostmasterAddress.Trim().ToLowerInvariant(),
            MaxMessageSizeBytes = Math.Max(1L, req.MaxMessageSizeMb) * 1024L * 1024L,
            QuotaBytes = Math.Max(1L, req.QuotaGb) * 1024L * 1024L * 1024L,
            MaxAccounts = req.MaxAccounts ?? existing?.MaxAccounts ?? 0,
            OutboundDailyLimit = req.OutboundDailyLimit,
            OutboundHourlyLimit = req.OutboundHourlyLimit ?? existing?.OutboundHourlyLimit ?? 1000,
            IsBulkExempt = req.IsBulkExempt,
            RetentionLockMode = req.RetentionLockMode,
            RetentionDays = req.RetentionDays,
            BimiEnabled = bimiEnabled,
            BimiSelector = bimiSelector,
            BimiLogoUrl = bimiLogoUrl,
            BimiAuthorityUrl = bimiAuthorityUrl,
            BimiHostedSvg = bimiSvg,
            BimiHostedVmcPem = bimiVmcPem
        };

        // Keys are generated when any of the three private keys is missing, for example on a new
        // domain, or when the request asks for it.
        var needsDkimGeneration = string.IsNullOrEmpty(domainEntity.DkimPrivateKeyPem)
            || string.IsNullOrEmpty(domainEntity.DkimRsaPrivateKeyPem)
            || string.IsNullOrEmpty(domainEntity.DkimEd25519PrivateKeyPem);
        // EnsureDualDkimKeys sets dkimChanged through out and returns an updated copy of the
        // record.
        var dkimChanged = false;
        if (req.GenerateDkimRsaKey || needsDkimGeneration)
            domainEntity = DkimSignerService.EnsureDualDkimKeys(domainEntity, out dkimChanged, null);

        // NetBIOS-Name über den IdentitySourceService setzen; die Validierung liegt dort.
        if (req.NetBiosName is not null)
        {
            // The NetBIOS name is applied only when IdentitySourceService is registered; otherwise
            // the field is ignored. A failure here returns before anything is saved.
            var identitySrc = http.RequestServices.GetService<IdentitySourceService>();
            if (identitySrc is not null)
            {
                var (nbOk, nbError) = await identitySrc.SetDomainNetBiosNameAsync(
                    domainEntity, req.NetBiosName, store, ct);
                if (!nbOk)
                    return Results.BadRequest(new { errorCode = "INVALID_NETBIOS_NAME", message = nbError });
            }
        }

        // Persist first, then reload the local hot cache, then broadcast, so other nodes re-read
        // data that is already stored.
        await store.UpsertDomainAsync(domainEntity, ct);
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("hotcache", ct);

        // Bei aktivem Retention-Lock den S3-Bucket im Hintergrund prüfen —
        // die Admin-Antwort soll den Check nicht abwarten.
        if (domainEntity.RetentionLockMode != BlobLockMode.None)
        {
            // The bucket check runs only for an S3 backend and only when the guard service is
            // registered. Its task is discarded, so the response does not report its result.
            var guard = http.RequestServices.GetService<S3BucketGuardService>();
            if (guard is not null && guard.IsS3Backend)
                _ = Task.Run(() => RunBucketCheckAsync(guard));
        }

        // The three private key PEMs are cleared on a `with` copy used only for the response.
        return Results.Ok(domainEntity with { DkimPrivateKeyPem = null, DkimRsaPrivateKeyPem = null, DkimEd25519PrivateKeyPem = null });
    }
}
