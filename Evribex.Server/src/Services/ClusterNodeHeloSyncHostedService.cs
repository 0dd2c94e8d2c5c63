/*
 * Runs the injected HELO service's listener as a hosted background task, passing the host's
 * stopping token so that listening ends when the application shuts down.
 */
namespace Evribex.Server.Services;

using Microsoft.Extensions.Hosting;

/// <summary>Hosts HELO UDP sync listener.</summary>
public sealed class ClusterNodeHeloSyncHostedService : BackgroundService
{
    /// <summary>
    /// The task that ExecuteAsync returns comes from this service's ListenAsync.
    /// </summary>
    readonly ClusterNodeHeloService _nodeHelo;

    /// <summary>DI constructor.</summary>
    public ClusterNodeHeloSyncHostedService(ClusterNodeHeloService nodeHelo)
        => _nodeHelo = nodeHelo;

    /// <inheritdoc />
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => _nodeHelo.ListenAsync(stoppingToken);
}
