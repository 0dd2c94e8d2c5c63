/*
 * Admin HTTP handlers for licence status, trials, quotes, orders and activation, plus tenant
 * creation and the MTA-STS settings and deletion of mail domains. Every handler first awaits
 * RequireAdminAsync with a minimum role and returns its denial result unchanged when one is
 * produced. Licence handlers hand the work to ClusterLicenseService and shape its results into
 * JSON with matching status codes. Tenant and domain changes are written to IMailStore first, then
 * the local HotPathCache is refreshed, and on an active cluster a "hotcache" invalidation is
 * broadcast so other nodes reload too.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Licensing;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Security.Transport;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    /// <summary>
    /// Both values are only sent to the client as basePrice and perMailboxExtra in GetLicenseAsync;
    /// nothing in this file computes a price from them.
    /// </summary>
    private const int LicensePortalBasePrice = 10;
    private const int LicensePortalPerMailboxExtra = 11;

    /// <summary>
    /// Tenant admins may read this; it returns the raw snapshot alongside a flattened feature
    /// object that the client can use without interpreting the snapshot itself.
    /// </summary>
    internal static async Task<IResult> GetLicenseAsync(HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        // RequireAdminAsync yields either the authenticated admin or a ready-made error result;
        // only one of them is used.
        var (adminUser, denied) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        var snap = await licenseSvc.GetSnapshotAsync(ct);
        var demo = await licenseSvc.GetBusinessDemoEnabledAsync(ct);
        // Falls back to the signed-in admin's name when the snapshot carries no bound account
        // email.
        var accountEmail = snap.AccountEmail ?? adminUser.Name;
        var pricing = await licenseSvc.GetPortalPricingAsync(ct);

        return Results.Ok(new
        {
            snapshot = snap,
            accountEmail,
            basePrice = LicensePortalBasePrice,
            perMailboxExtra = LicensePortalPerMailboxExtra,
            pricing,
            features = new
            {
                tier = snap.Tier.ToString().ToLowerInvariant(),
                keyTier = snap.KeyTier?.ToString().ToLowerInvariant(),
                msProtocolsUnlocked = snap.MsProtocolsUnlockedAt(DateTimeOffset.UtcNow),
                msProtocolsUntilUtc = snap.MsProtocolsUntilUtc,
                mailboxesUnlimited = snap.MailboxesUnlimited,
                businessFeaturesLicensed = snap.BusinessFeaturesLicensed,
                businessDemoEnabled = demo,
                businessFeaturesAvailable = snap.BusinessFeaturesLicensed || demo,
                customBrandingLicensed = snap.CustomBrandingLicensed,
                customBrandingAvailable = snap.CustomBrandingLicensed || demo,
                customBrandingMinMailboxes = 250,
                defaultQuoteMailboxes = 11,
                trialGraceDays = 15,
                trialDays = 30,
                pricingUrl = "https://vendor.example/pricing",
                enterpriseRequestUrlDe = "https://vendor.example/de/enterprise-anfrage/",
                enterpriseRequestUrlEn = "https://vendor.example/enterprise-request/"
            }
        });
    }

    /// <summary>
    /// Server admins only; the response echoes the requested value rather than reading the stored
    /// setting back.
    /// </summary>
    internal static async Task<IResult> SetBusinessDemoAsync(LicenseBusinessDemoDto req, HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        await licenseSvc.SetBusinessDemoEnabledAsync(req.Enabled, ct);
        return Results.Ok(new { ok = true, enabled = req.Enabled });
    }

    internal static async Task<IResult> RequestLicenseTrialAsync(LicenseTrialRequestDto req, HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (adminUser, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        // A blank or whitespace email in the request is replaced by the admin's own name.
        var email = string.IsNullOrWhiteSpace(req.Email) ? adminUser.Name : req.Email;
        // The request's host name, without port, is sent along with the email.
        var result = await licenseSvc.RequestTrialAsync(email, http.Request.Host.Host, ct);
        if (result.Succeeded)
        {
            // Success answers 202 Accepted, including the case where a trial was already requested
            // before.
            return Results.Json(
                new { ok = true, status = "requested", alreadyRequested = result.AlreadyRequested, message = result.Message, snapshot = result.Snapshot },
                statusCode: 202);
        }

        // "trial_used" maps to 409 and "rate_limited" to 429; any other error, including a null
        // one, becomes 400.
        var statusCode = result.Error switch
        {
            "trial_used" => 409,
            "rate_limited" => 429,
            _ => 400
        };
        // The error code is upper-cased in the body, a null Error stays null, and the snapshot is
        // returned even on failure.
        return Results.Json(
            new { ok = false, error = result.Error?.ToUpperInvariant(), message = result.Message, snapshot = result.Snapshot },
            statusCode: statusCode);
    }

    internal static async Task<IResult> GetLicenseQuoteAsync(string email, int? mailboxes, HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (adminUser, denied) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        var snap = await licenseSvc.GetSnapshotAsync(ct);
        // Only an explicitly supplied email is trimmed and lower-cased; the snapshot and
        // admin-name fallbacks are passed through as they are.
        var accountEmail = !string.IsNullOrWhiteSpace(email)
            ? email.Trim().ToLowerInvariant()
            : snap.AccountEmail ?? adminUser.Name;
        // A missing count defaults to 11 and the result is kept within 1..100000, so 0 becomes 1
        // and 250000 becomes 100000.
        var count = Math.Clamp(mailboxes ?? 11, 1, 100000);
        var quote = await licenseSvc.BuildOrderQuoteAsync(accountEmail, count, ct);
        return Results.Ok(quote);
    }

    internal static async Task<IResult> StartLicenseOrderAsync(StartLicenseOrderAdminDto req, HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        // The only address check is non-blank and containing '@'; anything stricter is left to the
        // licence service.
        if (string.IsNullOrWhiteSpace(req.AccountEmail) || !req.AccountEmail.Contains('@'))
        {
            return Results.BadRequest(new { error = "INVALID_EMAIL", message = "Bitte eine gültige Account-E-Mail-Adresse für die Lizenzbindung angeben." });
        }

        // Built from the incoming scheme and Host header, which includes any port, so the order
        // flow returns to the admin page of the server it started from.
        var defaultReturnUrl = $"{http.Request.Scheme}://{http.Request.Host}/admin/index.html";
        var returnUrl = string.IsNullOrWhiteSpace(req.ReturnUrl) ? defaultReturnUrl : req.ReturnUrl;
        var response = await licenseSvc.StartOrderOnWebsiteAsync(req.AccountEmail, req.AdditionalMailboxes, returnUrl, ct);
        return Results.Ok(response);
    }

    internal static async Task<IResult> ActivateLicenseTokenAsync(ActivateLicenseTokenDto req, HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        // A failed activation answers 400 with the service's message and whatever snapshot it
        // returned.
        var (ok, error, snapshot) = await licenseSvc.ActivateTokenAsync(req.Token, ct);
        return ok
            ? Results.Ok(new { ok = true, snapshot })
            : Results.BadRequest(new { error = "INVALID_LICENSE_TOKEN", message = error, snapshot });
    }

    internal static async Task<IResult> SyncLicenseAsync(HttpContext http, IMailStore store, ClusterLicenseService licenseSvc, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        var snapshot = await licenseSvc.SyncWithPortalAsync(ct);
        return Results.Ok(new { ok = true, snapshot });
    }

    internal static async Task<IResult> ListTenantsAsync(HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        // Returns the denial if there is one, otherwise the full tenant list.
        return denied ?? Results.Ok(await store.ListTenantsAsync(ct));
    }

    internal static async Task<IResult> UpsertTenantAsync(Tenant tenant, HttpContext http, IMailStore store, HotPathCache hotCache, IClusterCoordinator cluster, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (_, denied) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        // The slug check compares the trimmed incoming slug case-insensitively with stored slugs
        // and skips the tenant's own Id, so re-saving a tenant with its unchanged slug passes.
        var tenants = await store.ListTenantsAsync(ct);
        if (!string.IsNullOrWhiteSpace(tenant.Slug)
            && tenants.Any(t => t.Id != tenant.Id && t.Slug.Equals(tenant.Slug.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return Results.Conflict(new { error = "TENANT_SLUG_IN_USE", message = "Ein Mandant mit dem Slug '" + tenant.Slug.Trim() + "' existiert bereits." });
        }

        // A tenant counts as additional only when tenants already exist and none shares its Id;
        // the first tenant on an empty store and updates to existing tenants skip the business
        // licence check.
        var isAdditionalTenant = tenants.Count > 0 && tenants.All(t => t.Id != tenant.Id);
        if (isAdditionalTenant
            && !await http.RequestServices.GetRequiredService<LicenseFeatureGate>().BusinessFeaturesAvailableAsync(ct))
        {
            return BusinessLicenseRequired();
        }

        // Any non-blank logo URL needs custom branding, so an update that keeps an existing logo
        // is also refused while branding is unavailable.
        if (!string.IsNullOrWhiteSpace(tenant.BrandingLogoUrl)
            && !await http.RequestServices.GetRequiredService<LicenseFeatureGate>().CustomBrandingAvailableAsync(ct))
        {
            return Results.Json(
                new
                {
                    error = "CUSTOM_BRANDING_REQUIRES_250_BUSINESS_MAILBOXES",
                    message = $"Das Austauschen des evribex-Logos im Webmail (White-Label-Branding) ist ab {250} lizenzierten Business-Postfächern verfügbar.",
                    messageEn = $"Replacing the evribex logo in Webmail requires a Business or Enterprise licence with at least {250} mailboxes."
                },
                statusCode: 403);
        }

        // Persist before refreshing: the cache reloads from the store, and remote nodes are told
        // to invalidate only after this node holds the new data.
        await store.UpsertTenantAsync(tenant, ct);
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
        {
            await cluster.BroadcastInvalidationAsync("hotcache", ct);
        }
        return Results.Ok(tenant);
    }

    internal static async Task<IResult> UpdateMtaStsSettingsAsync(Guid id, UpdateMtaStsSettingsDto req, HttpContext http, IMailStore store, HotPathCache hotCache, IClusterCoordinator cluster, MtaStsPolicyService stsPolicy, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (adminUser, denied) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        var domain = await store.GetDomainByIdAsync(id, ct);
        if (domain is null)
        {
            return Results.NotFound();
        }
        // An existing domain that CannotMutateTarget rejects for this admin gets 403 rather than
        // 404.
        if (CannotMutateTarget(adminUser, domain))
        {
            return Results.Forbid();
        }

        var mxHostsRaw = req.MxHosts ?? string.Empty;
        // Splits on commas, semicolons and whitespace, e.g. "mx1.example.org; *.example.org" gives
        // two parts; an empty field gives no parts, passes validation and is stored as an empty
        // string.
        var mxParts = mxHostsRaw.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var invalid = mxParts.Where(x => !MtaStsAndDaneValidator.IsValidMtaStsMxPattern(x)).ToList();
        if (invalid.Count > 0)
        {
            return Results.BadRequest(new { error = "INVALID_MX_PATTERN", message = "Ungültige MX-Einträge: " + string.Join(", ", invalid), invalid });
        }

        // An empty mode is accepted and stored as empty; otherwise only enforce, testing or none
        // are allowed after trimming and lower-casing.
        var mode = (req.Mode ?? string.Empty).Trim().ToLowerInvariant();
        if (mode.Length > 0 && mode != "enforce" && mode != "testing" && mode != "none")
        {
            return Results.BadRequest(new { error = "INVALID_MODE", message = "Modus muss enforce, testing oder none sein." });
        }

        var maxAge = req.MaxAgeSeconds ?? 0;
        // 0 is allowed and left for the policy resolver to treat as the default; 1 to 86399 and
        // anything above 31557600 are rejected, so 3600 fails while 86400 passes.
        if (maxAge < 0 || (maxAge > 0 && maxAge < 86400) || maxAge > 31557600)
        {
            return Results.BadRequest(new { error = "INVALID_MAX_AGE", message = "max_age muss zwischen 86400 und 31557600 Sekunden liegen (0 = Standard 604800)." });
        }

        // A record copy in which only the three MTA-STS fields change and the MX patterns are
        // normalised before they are joined for storage.
        var updated = domain with
        {
            MtaStsMode = mode,
            MtaStsMaxAgeSeconds = maxAge,
            MtaStsMxHosts = string.Join(", ", MtaStsAndDaneValidator.NormalizeMtaStsMxPatterns(mxParts))
        };
        await store.UpsertDomainAsync(updated, ct);
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
        {
            await cluster.BroadcastInvalidationAsync("hotcache", ct);
        }

        // The response reflects the resolved policy, which can differ from the stored settings;
        // mxHosts echoes the stored string while mxPatterns and dnsMxHosts come from resolution.
        var policy = await stsPolicy.ResolveAsync(updated, ct);
        return Results.Ok(new
        {
            mode = policy.Mode,
            maxAgeSeconds = policy.MaxAgeSeconds,
            mxHosts = updated.MtaStsMxHosts,
            mxPatterns = policy.MxPatterns,
            isAutomatic = policy.IsAutomatic,
            dnsMxHosts = policy.DnsMxHosts,
            policyText = policy.PolicyText,
            dnsTxtName = policy.DnsTxtName,
            dnsTxtValue = policy.DnsTxtValue
        });
    }

    /// <summary>
    /// Tenant admins may delete a domain only when CannotMutateTarget permits it and no principals
    /// remain in it.
    /// </summary>
    internal static async Task<IResult> DeleteDomainAsync(Guid id, HttpContext http, IMailStore store, HotPathCache hotCache, IClusterCoordinator cluster, WebAuthnAndStepUpService auth, CancellationToken ct)
    {
        var (adminUser, denied) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
        if (denied is not null)
        {
            return denied;
        }

        var existing = await store.GetDomainByIdAsync(id, ct);
        if (existing is null)
        {
            return Results.NotFound();
        }
        if (CannotMutateTarget(adminUser, existing))
        {
            return Results.Forbid();
        }

        // Any principal returned by this lookup blocks deletion, and its count is given in the
        // message.
        var principals = await store.ListPrincipalsAsync(existing.TenantId, id, false, ct);
        if (principals.Count > 0)
        {
            return Results.BadRequest(new
            {
                error = "DOMAIN_NOT_EMPTY",
                message = $"Die Domain '{existing.Name}' enthält noch {principals.Count} aktive Konten/Verteiler. Bitte zuerst diese Konten löschen oder verschieben."
            });
        }

        await store.DeleteDomainAsync(id, ct);
        // Sharing support is optional here: when the service is registered, grants tied to the
        // deleted domain are removed after the store delete.
        if (http.RequestServices.GetService(typeof(SharingService)) is SharingService sharing)
        {
            await sharing.RemoveGrantsOfDomainAsync(id, ct);
        }
        // Refresh and broadcast follow the delete so no node keeps serving the removed domain from
        // cache.
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive)
        {
            await cluster.BroadcastInvalidationAsync("hotcache", ct);
        }
        return Results.Ok(new { ok = true });
    }
}
