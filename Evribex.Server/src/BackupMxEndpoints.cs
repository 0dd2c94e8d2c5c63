/*
 * Maps two rate-limited GET routes listing DKIM profile and delegated-domain choices for a backup
 * MX domain, then adds the admin routes. Each lambda takes its services from dependency injection,
 * bundles them per request into BackupMxApiDependencies and forwards them with parsed format
 * options to a BackupMxHandlers method.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Evribex.Core.Abstractions;
using Evribex.Security.Auth;
using Evribex.Server.Handlers;
using Evribex.Server.Ipc;
using Evribex.Server.Services;
using Evribex.Server.Services.BackupMx;
using Evribex.Storage.BackupMx;
using static Evribex.Server.Handlers.HttpHandlerResult;

namespace Evribex.Server;

public static class BackupMxEndpoints
{
    public static WebApplication MapBackupMxEndpoints(this WebApplication app)
    {
        // The guid constraint keeps non-GUID ids from matching this route, and format, lang and
        // inline bind from the query string and may be absent.
        app.MapGet("/api/backup-mx/domains/{domainId:guid}/eop/dkim-profiles",
            (Guid domainId, string? format, string? lang, bool? inline, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxDirectoryCache directoryCache, BackupMxGatewayService gatewayService, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
                BackupMxHandlers.HandleDkimProfileChoicesAsync(domainId, ResultFormatRequest.FromRequest(format, lang, inline), new BackupMxApiDependencies(mailStore, backupStore, auth, directoryCache, gatewayService, networkSvc), http, ct))
            .RequireRateLimiting(HttpHardening.BackupMxReadPolicy);

        // Only format is read here, and the dependency bag gets the EOP transport instead of the
        // directory cache, set through named arguments.
        app.MapGet("/api/backup-mx/domains/{domainId:guid}/eop/delegated-domains",
            (Guid domainId, string? format, HttpContext http, IMailStore mailStore, IBackupMxStore backupStore, WebAuthnAndStepUpService auth, BackupMxEopTransport transport, BackupMxGatewayService gatewayService, ServerNetworkDiagnosticsService networkSvc, CancellationToken ct) =>
                BackupMxHandlers.HandleDelegatedDomainChoicesAsync(domainId, ResultFormatRequest.FromRequest(format), new BackupMxApiDependencies(mailStore, backupStore, auth, Transport: transport, gatewayService: gatewayService, networkSvc: networkSvc), http, ct))
            .RequireRateLimiting(HttpHardening.BackupMxReadPolicy);

        // The admin group under /api/admin/backup-mx stands in the Endpoints class of the same name.
        Evribex.Server.Endpoints.BackupMxEndpoints.MapBackupMxEndpoints(app);

        // Returning the same app lets callers chain further mapping calls.
        return app;
    }
}
