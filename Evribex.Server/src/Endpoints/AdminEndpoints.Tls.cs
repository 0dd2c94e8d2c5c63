/*
 * Registers TLS admin endpoints: listing stored certificates, a TLS and DNS advisor, reading and
 * replacing the webmail hostname set, ordering ACME certificates, and uploading PEM chains. Each
 * handler starts with the RequireAdminAsync guard, at ServerAdmin or TenantAdmin level depending
 * on the route. An upload is written to the store, hot-reloaded into this node's SNI selector, and
 * then announced to the cluster as a "tls" invalidation. An ACME failure other than the caller's
 * own cancellation is recorded and returned as 422.
 */
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class AdminEndpoints
{
    private static void MapTlsEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/tls", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            var certs = await store.ListTlsCertificatesAsync(ct);
            // The anonymous projection leaves out CertPemChain and PrivateKeyPem, so no key
            // material reaches the response.
            return Results.Ok(certs.Select(c => new
            {
                DomainName = c.DomainName,
                SubjectAlternativeNames = c.SubjectAlternativeNames,
                Issuer = c.Issuer,
                NotBeforeUtc = c.NotBeforeUtc,
                NotAfterUtc = c.NotAfterUtc,
                IsAutoManagedAcme = c.IsAutoManagedAcme,
                UpdatedAtUtc = c.UpdatedAtUtc
            }));
        })
        .WithSummary("List imported TLS certificate chains (omits private keys)");

        // DomainAdmin+ (any operational view); a DomainAdmin is scoped to their own tenant.
        group.MapGet("/tls/advisor", async (
            string domain,
            bool? liveDns,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            AdminTlsAndDnsAdvisorService advisor,
            CancellationToken ct) =>
        {
            var (adminUser, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;

            // Only an exact ServerAdmin role passes a null scope to the advisor; every other admin
            // passes their own TenantId.
            Guid? scope = adminUser!.Role == AdminRole.ServerAdmin ? null : adminUser.TenantId;
            var dto = await advisor.BuildAdvisorAsync(domain, liveDns, scope, ct);
            // The no-store header keeps the advisor response out of browser and proxy caches.
            http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
            return Results.Ok(dto);
        })
        .WithSummary("TLS & DNS advisor view for a domain (redaction + tenant DNS isolation)");

        // Which hostnames serve the user-facing webmail UI (rather than SMTP/IMAP) - one
        // server hostname can be either.
        group.MapGet("/tls/webmail-hostnames", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailHostnameRegistry webmailHosts, CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (guardResult is not null) return guardResult;
            // Reading the designation needs only TenantAdmin, while the PUT below needs
            // ServerAdmin.
            return Results.Ok(new { hosts = webmailHosts.GetAll() });
        })
        .WithSummary("List the hostnames designated as the webmail UI rather than a mail service");

        // Changing the designation is a breaking-config-class setting (it changes how the
        // same hostname is served) - ServerAdmin only.
        group.MapPut("/tls/webmail-hostnames", async (
            WebmailHostsRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            WebmailHostnameRegistry webmailHosts,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            // A null Hosts list is sent as an empty array; SetAsync returns the entries it
            // rejected.
            var invalid = await webmailHosts.SetAsync(req.Hosts ?? Array.Empty<string>(), ct);
            if (invalid.Count > 0)
            {
                // The rejected names go back both in the German message and as a separate invalid
                // array.
                return Results.BadRequest(new { error = "INVALID_HOSTNAME", message = "Ungültige Hostnamen: " + string.Join(", ", invalid), invalid });
            }
            return Results.Ok(new { hosts = webmailHosts.GetAll() });
        })
        .WithSummary("Replace the set of hostnames designated as the webmail UI");

        group.MapPost("/tls/acme-order", async (
            AcmeOrderRequestDto req,
            HttpContext http,
            IMailStore store,
            AcmeCertificateManager acme,
            WebAuthnAndStepUpService auth,
            IExceptionRecorder exceptionRecorder,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            // Rejects a null or empty list or one made only of blanks; a list mixing blank and
            // real entries is passed on unchanged.
            if (req.Domains is null || req.Domains.Count == 0 || req.Domains.All(string.IsNullOrWhiteSpace))
            {
                return Results.BadRequest(new { error = "MISSING_DOMAINS", message = "Bitte mindestens eine Domain für das Let's-Encrypt-Zertifikat angeben." });
            }

            try
            {
                var record = await acme.OrderAndInstallCertificateAsync(req.Domains, req.Challenge, ct);
                return Results.Ok(new
                {
                    DomainName = record.DomainName,
                    SubjectAlternativeNames = record.SubjectAlternativeNames,
                    Issuer = record.Issuer,
                    NotAfterUtc = record.NotAfterUtc
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from this request's token is rethrown; any other
                // OperationCanceledException falls into the general catch and becomes a 422.
                throw;
            }
            catch (Exception ex)
            {
                // The record notes the requested domains and the client IP, when one is known,
                // under the ACME.Order source.
                exceptionRecorder.Record(ex, "ACME.Order", $"POST /api/admin/tls/acme-order ({string.Join(", ", req.Domains)})",
                    ExceptionSeverity.TransientInfrastructure, http.Connection.RemoteIpAddress?.ToString());
                // Mit 422 und klarer Meldung antworten, statt 500.
                return Results.Json(new { error = "ACME_ORDER_FAILED", message = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
            }
        })
        .WithSummary("Order and install an ACME cert through Let's Encrypt");

        group.MapPost("/tls/upload", async (
            UploadPemCertDto req,
            HttpContext http,
            IMailStore store,
            DynamicSniCertificateSelector sni,
            IClusterCoordinator cluster,
            WebAuthnAndStepUpService auth,
            CancellationToken ct) =>
        {
            var (_, guardResult) = await RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (guardResult is not null) return guardResult;

            // The parsed certificate supplies the issuer and validity dates and is disposed when
            // the handler returns.
            using var parsed = DynamicSniCertificateSelector.ImportExportablePemCertificate(req.CertPemChain, req.PrivateKeyPem);
            // The domain is trimmed and lower-cased, and the SAN list holds only that name rather
            // than names read from the certificate. Validity times are stored as UTC with a zero
            // offset.
            var record = new TlsCertificateRecord
            {
                DomainName = req.DomainName.Trim().ToLowerInvariant(),
                SubjectAlternativeNames = new[] { req.DomainName.Trim().ToLowerInvariant() },
                CertPemChain = req.CertPemChain,
                PrivateKeyPem = req.PrivateKeyPem,
                Issuer = parsed.Issuer,
                NotBeforeUtc = new DateTimeOffset(parsed.NotBefore.ToUniversalTime(), TimeSpan.Zero),
                NotAfterUtc = new DateTimeOffset(parsed.NotAfter.ToUniversalTime(), TimeSpan.Zero),
                IsAutoManagedAcme = false
            };

            await store.UpsertTlsCertificateAsync(record, ct);
            // The store write comes first, then this node reloads the certificate in memory; other
            // nodes rely on the broadcast below.
            sni.HotReloadCertificate(record);

            if (cluster.IsClusterActive)
            {
                await cluster.BroadcastInvalidationAsync("tls", ct);
            }

            return Results.Ok(new { record.DomainName, record.Issuer, record.NotAfterUtc });
        })
        .WithSummary("Upload an external/internal CA TLS certificate chain");
    }
}
