/*
 * Holds POP3 runtime settings, backed by a JSON file and a cluster key through
 * ClusterJsonStateStore. As a hosted background service, it first loads the cluster copy and
 * raises Changed. It then listens on the event bus and raises Changed for each invalidation until
 * shutdown. UpdateAsync applies a caller's transform through the store, publishes an audit event
 * and raises Changed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Pop3;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed class Pop3SettingsService : BackgroundService, IPop3SettingsProvider
{
    public const string ClusterKvKey = "pop3:settings:v1";
    public const string ClusterInvalidateScope = "pop3";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ClusterJsonStateStore<Pop3RuntimeSettings> _state;
    private readonly IMailEventBus _eventBus;

    public event Action? Changed;

    public Pop3SettingsService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storageOptions,
        ILogger<Pop3SettingsService> logger)
    {
        _eventBus = eventBus;
        _state = new ClusterJsonStateStore<Pop3RuntimeSettings>(
            Path.Combine(storageOptions.Value.DataDirectory, "pop3-settings.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    public Pop3RuntimeSettings Current => _state.Current;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation from stoppingToken ends the service quietly, but any other exception still
        // propagates.
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // Raised once after the initial cluster load, so subscribers can read Current again.
            Changed?.Invoke();
            await _state.ListenAsync(_eventBus, stoppingToken, () => Changed?.Invoke()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    public async Task<Pop3RuntimeSettings> UpdateAsync(
        Func<Pop3RuntimeSettings, Pop3RuntimeSettings> change,
        string auditMessage,
        Guid? tenantId,
        CancellationToken ct)
    {
        var updated = await _state.UpdateAsync(change, ct).ConfigureAwait(false);
        // The audit event is published only after the store update returns, so an update that
        // throws publishes nothing.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "POP3", auditMessage, tenantId));
        // Raised directly on this node after a successful update.
        Changed?.Invoke();
        return updated;
    }
}
