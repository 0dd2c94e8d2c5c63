using Evribex.Core.Abstractions;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Startup work that must be done before the store is used: runs the mail store's and the search
/// engine's schema migrations (idempotent, once at startup), then the once-per-deployment
/// primary-address repair. Runs in <see cref="StartingAsync"/>, which the host awaits for every
/// service before any StartAsync (the services start concurrently), so no worker meets a missing table.
/// </summary>
public sealed class BootstrapHostedService : IHostedLifecycleService
{
    private readonly IMailStore _store;
    private readonly ISearchEngine? _search;
    private readonly IClusterCoordinator _cluster;
    private readonly StorageOptions _storage;
    private readonly ILogger<BootstrapHostedService> _logger;
    private readonly ConfigBackup.FirstRunSetupService? _firstRun;

    public BootstrapHostedService(
        IMailStore store,
        IClusterCoordinator cluster,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storage,
        ILogger<BootstrapHostedService> logger,
        ISearchEngine? search = null,
        ConfigBackup.FirstRunSetupService? firstRun = null)
    {
        _store = store;
        _cluster = cluster;
        _storage = storage.Value;
        _logger = logger;
        _search = search;
        _firstRun = firstRun;
    }

    public async Task StartingAsync(CancellationToken cancellationToken)
    {
        await _store.InitializeSchemaAsync(cancellationToken).ConfigureAwait(false);
        if (_search is not null)
            await _search.InitializeSchemaAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Storage schema ready ({Provider}).", _store.ProviderType);

        // A fresh installation (no state record, a store without data of its own) opens the
        // first-run setup and writes its one-time token.
        if (_firstRun is not null && await ConfigBackup.FirstRunSetupService.IsPristineAsync(_store, cancellationToken).ConfigureAwait(false))
            _firstRun.OnFreshInstall();

        try
        {
            var demoted = await PrimaryAddressRepair.RepairAllOnceAsync(
                _store, _cluster, _storage.DataDirectory, cancellationToken).ConfigureAwait(false);
            if (demoted > 0)
                _logger.LogInformation("Primary-address repair demoted {Count} address rows.", demoted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The marker is not written, so the repair runs again on the next start.
            _logger.LogWarning(ex, "Primary-address repair failed; retried on the next start.");
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
