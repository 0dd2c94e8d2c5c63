/*
 * Registers two admin HTTP endpoints: one deletes a stored TLS certificate for a domain, and the
 * other lists mail domains with their DKIM, MTA-STS and DANE details. Each handler first calls
 * RequireAdminAsync and returns its failure result unchanged when authorization fails. A delete
 * reloads the SNI selector from the store and, when clustering is active, broadcasts a "tls"
 * invalidation. The listing may write upgraded DKIM keys back to the store and refresh the
 * hot-path cache before it builds the response.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.FileProviders;
using Evribex.Core.Domain;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Security.EmailAuth;
using Evribex.Security.Tls;
using Evribex.Security.Transport;
using Evribex.Server.Services;
using Evribex.Storage.Caching;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;
namespace Evribex.Server.Endpoints;
public static partial class AdminEndpoints
{
public static void MapAdminTlsCertificateAndDomainListEndpoints(this IEndpointRouteBuilder app)
{
app.MapPost("/api/admin/tls/cert/delete", async (
        string domainName,
        bool? confirmMailHost,
        HttpContext http,
        IMailStore store,
        DynamicSniCertificateSelector sni,
        ServerNetworkDiagnosticsService networkSvc,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        WebAuthnAndStepUpService auth,
        CancellationToken ct) =>
    {
        var (adminUser, failure) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
        if (failure is not null) return failure;
        // Normalizes the name so " Mail.Example.COM. " becomes "mail.example.com", which makes
        // trailing-dot FQDN input match the stored name.
        var name = domainName.Trim().TrimEnd('.').ToLowerInvariant();
        var certs = await store.ListTlsCertificatesAsync(ct);
        var cert = certs.FirstOrDefault(c =>
            c.DomainName.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (cert is null)
            return Results.NotFound(new { error = "NOT_FOUND", message = $"Kein Zertifikat für {name} vorhanden." });

        // Der Mail-Hostname ist SNI-Standard für SMTP/IMAP. Fehlt danach ein anderes gültiges
        // Host-Zertifikat, verwenden IMAP, SMTP und HTTPS ein selbstsigniertes Zertifikat.
        var mailHost = networkSvc.CurrentServerHostName.Trim().TrimEnd('.').ToLowerInvariant();
        // This is true only when the mail host name is non-empty, this certificate covers it, and
        // no other certificate covering it is still unexpired. This certificate's own expiry is
        // not checked.
        var isOnlyMailHostCert = mailHost.Length > 0
            && CertificateCoversHost(cert, mailHost)
            && !certs.Any(c => c != cert && CertificateCoversHost(c, mailHost)
                               && c.NotAfterUtc > DateTimeOffset.UtcNow);
        // Both null and false count as unconfirmed, so the client gets a 409 and must resend with
        // confirmMailHost=true to delete the last valid mail-host certificate.
        if (isOnlyMailHostCert && confirmMailHost != true)
            return Results.Conflict(new
            {
                error = "MAIL_HOST_CERT",
                mailHost,
                message = $"Das ist das einzige gültige Zertifikat für den Mail-Hostnamen {mailHost}. " +
                "Ohne Ersatz verwenden IMAP, SMTP und HTTPS danach ein selbstsigniertes Zertifikat und Clients melden Zertifikatsfehler."
            });

        // The delete runs first, so the store reload below no longer contains the certificate and
        // the in-memory SNI selection drops it.
        await store.DeleteTlsCertificateAsync(cert.DomainName, ct);
        await sni.LoadFromStoreAsync(store, ct);
        if (cluster.IsClusterActive)
            await cluster.BroadcastInvalidationAsync("tls", ct);
        eventBus.Publish(new MailServerEvent(
            DateTimeOffset.UtcNow, "Admin",
            $"TLS certificate for {cert.DomainName} deleted by {adminUser.Name}."));
        // The response uses the stored casing of the domain name, not the normalized input.
        return Results.Ok(new
        {
            domainName = cert.DomainName,
            wasAutoManaged = cert.IsAutoManagedAcme,
            wasOnlyMailHostCert = isOnlyMailHostCert
        });
    });
app.MapGet("/api/domains", async (HttpContext http, IMailStore store, ServerNetworkDiagnosticsService networkSvc, DynamicSniCertificateSelector sniSelector, HotPathCache hotCache, MtaStsPolicyService stsPolicy, WebAuthnAndStepUpService auth, CancellationToken ct) =>
    {
        var (user, failure) = await RequireAdminAsync(http, auth, store, AdminRole.ComplianceAuditor, ct);
        if (failure is not null) return failure;

        var serverHost = networkSvc.CurrentServerHostName;
        // DANE data comes from the certificate that SNI would select for the server host name on
        // port 25, so every domain in the list shows the same TLSA values.
        var activeCert = sniSelector.SelectCertificate(serverHost);
        // This value is just the inverse of the bootstrap self-signed check.
        var daneCertIsTrustedCa = !sniSelector.IsSelfSignedBootstrapCertificate(activeCert);
        var (daneTlsaDnsName, daneTlsaDnsValue, daneSpkiSha256Hex) =
            Evribex.Security.Transport.MtaStsAndDaneValidator.FormatDaneTlsaDnsRecord(serverHost, 25, activeCert);

        // A ServerAdmin passes a null tenant and sees every domain. Other roles are limited to
        // their own TenantId.
        Guid? tenant = user.Role == AdminRole.ServerAdmin ? null : user.TenantId;
        var domains = await store.ListDomainsAsync(tenant, ct);
        // Primary domains that carry DKIM material but lack an RSA or an Ed25519 key get the
        // missing keys minted and persisted here.
        var resolvedDomains = new List<MailDomain>(domains.Count);
        var dkimChanged = false;
        foreach (var d in domains)
        {
            // Only primary domains with at least one DKIM key and a missing RSA or Ed25519 key
            // qualify. For example, a domain with only DkimPrivateKeyPem set enters this branch,
            // while a domain with no keys, or with both RSA and Ed25519 keys, is skipped.
            if (d.PrimaryDomainId is null
                && ((!string.IsNullOrWhiteSpace(d.DkimPrivateKeyPem)
                     || !string.IsNullOrWhiteSpace(d.DkimRsaPrivateKeyPem)
                     || !string.IsNullOrWhiteSpace(d.DkimEd25519PrivateKeyPem))
                    && (string.IsNullOrWhiteSpace(d.DkimRsaPrivateKeyPem)
                        || string.IsNullOrWhiteSpace(d.DkimEd25519PrivateKeyPem))))
            {
                var upgraded = DkimSignerService.EnsureDualDkimKeys(d, out var keysChanged);
                // The domain is written back only when EnsureDualDkimKeys reports a change, but
                // the returned object is listed either way.
                if (keysChanged)
                {
                    await store.UpsertDomainAsync(upgraded, ct);
                    dkimChanged = true;
                }
                resolvedDomains.Add(upgraded);
            }
            else
            {
                resolvedDomains.Add(d);
            }
        }
        // The cache is refreshed once after the loop, not once per upgraded domain.
        if (dkimChanged)
            await hotCache.RefreshAsync(ct);
        // MTA-STS policies for all domains are resolved concurrently and then indexed by domain Id
        // for the lookups below.
        var stsByDomain = (await Task.WhenAll(
            resolvedDomains.Select(async d => (d.Id, Policy: await stsPolicy.ResolveAsync(d, ct)))))
            .ToDictionary(x => x.Id, x => x.Policy);
        var identitySources = http.RequestServices.GetService<Evribex.Server.Services.Identity.IdentitySourceService>();
        // When a domain has no resolved policy, its STS fields are null, except stsMode, which is
        // an empty string. tlsRptRecord and mtaStsPolicyUrl are always null here.
        var domainDtos = resolvedDomains.Select(d => new
        {
            d.Id,
            d.Name,
            d.PrimaryDomainId,
            dkimSelector = d.DkimSelector,
            d.BimiEnabled,
            serverHostName = serverHost,
            // MTA-STS (RFC 8461) + SMTP-DANE (TLSA RFC 6698 §2.2).
            d.MtaStsMode,
            tlsRptRecord = (string?)null,
            mtaStsPolicyUrl = (string?)null,
            stsPolicyTxt = stsByDomain.TryGetValue(d.Id, out var sp) ? sp.DnsTxtValue : null,
            stsPolicyContent = stsByDomain.TryGetValue(d.Id, out var sb) ? sb.PolicyText : null,
            stsMaxAge = stsByDomain.TryGetValue(d.Id, out var sa) ? (int?)sa.MaxAgeSeconds : null,
            stsMode = stsByDomain.TryGetValue(d.Id, out var sm) ? sm.Mode : string.Empty,
            stsMx = stsByDomain.TryGetValue(d.Id, out var sx) ? (IReadOnlyList<string>)sx.MxPatterns : null,
            daneCertIsTrustedCa,
            daneTlsaDnsName,
            daneTlsaDnsValue,
            daneSpkiSha256Hex,
            d.RetentionDays,
            d.QuotaBytes,
            d.RetentionLockMode,
        });
        return Results.Ok(domainDtos);
    });
}

}
