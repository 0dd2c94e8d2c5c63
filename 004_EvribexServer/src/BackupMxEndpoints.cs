namespace Evribex.Server;

/// <summary>
/// Minimal-API registration of the backup MX routes. The admin group under /api/admin/backup-mx
/// stands in the Endpoints class of the same name.
/// </summary>
/// <remarks>
/// The two read-only EOP choice routes (<c>/api/backup-mx/domains/{id}/eop/dkim-profiles</c> and
/// <c>/eop/delegated-domains</c>) are not mapped: the handler layer they called
/// (BackupMxHandlers, HttpHandlerResult, ResultFormatRequest, BackupMxApiDependencies,
/// HttpHardening, BackupMxGatewayService) exists nowhere in the tree.
/// </remarks>
public static class BackupMxEndpoints
{
    public static WebApplication MapBackupMxEndpoints(this WebApplication app)
    {
        Evribex.Server.Endpoints.BackupMxEndpoints.MapBackupMxEndpoints(app);
        // Returns the same app so calls can be chained.
        return app;
    }
}
