using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;

namespace Evribex.Security.Tls;

/// <summary>
/// Renews due ACME certificates (<see cref="AcmeCertificateManager.RenewDueCertificatesAsync"/>)
/// every 12 hours while <see cref="AcmeOptions.Enabled"/> is set; in a cluster only the node
/// holding the renewal leader lock does so.
/// </summary>
public sealed class AcmeAutoRenewalHostedService : BackgroundService
{
    private const long RenewalLeaderLockId = 0x41434D45; // "ACME"
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(2);

    private readonly AcmeCertificateManager _acme;
    private readonly IClusterCoordinator? _cluster;
    private readonly ILogger<AcmeAutoRenewalHostedService>? _logger;

    public AcmeAutoRenewalHostedService(AcmeCertificateManager acme, IClusterCoordinator? cluster = null,
        ILogger<AcmeAutoRenewalHostedService>? logger = null)
    {
        _acme = acme;
        _cluster = cluster;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        if (!_acme.CurrentSettings.Enabled)
            return;
        IAsyncDisposable? leaderLock = null;
        try
        {
            if (_cluster?.IsClusterActive == true)
            {
                leaderLock = await _cluster.TryAcquireLeaderLockAsync(RenewalLeaderLockId, ct).ConfigureAwait(false);
                if (leaderLock is null)
                    return;
            }
            var renewed = await _acme.RenewDueCertificatesAsync(ct).ConfigureAwait(false);
            if (renewed > 0)
                _logger?.LogInformation("ACME renewed {Count} certificate(s)", renewed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger?.LogWarning(ex, "ACME renewal run failed");
        }
        finally
        {
            if (leaderLock is not null)
                await leaderLock.DisposeAsync().ConfigureAwait(false);
        }
    }
}
