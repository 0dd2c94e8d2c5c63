/*
 * Bridges the local event bus and the PostgreSQL coordinator so that events flow between nodes.
 * Locally published events are serialized into a bounded channel, and a single background pump
 * turns them into pg_notify calls. A listen loop on a dedicated connection receives notifications,
 * skips this node's own, refreshes the hot path cache for matching invalidations and republishes
 * the rest on the local bus. The listen loop also drives the heartbeat. Any failure in it
 * reinitializes the coordinator and reconnects after two seconds until the host stops.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;
using Evribex.Storage.Caching;

namespace Evribex.Storage.Cluster;

/// <summary>
/// PostgreSQL counterpart of the SQL Server cluster synchronizer: forwards locally published
/// events to the other nodes with NOTIFY, LISTENs for theirs and replays them on the local bus,
/// and keeps this node's heartbeat current.
/// </summary>
public sealed class PostgresClusterHostedService : BackgroundService
{
    /// <summary>
    /// Three beats fit inside the coordinator's 45-second NodeTimeout, so a node stays counted
    /// through about two missed beats.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    private readonly IClusterCoordinator _coordinator;
    private readonly MailEventBus _mailEventBus;
    private readonly HotPathCache _hotPathCache;
    private readonly ILogger<PostgresClusterHostedService> _logger;
    private readonly IExceptionRecorder _exceptions;
    /// <summary>Bounded like the SQL Server queue: the oldest payload is dropped when 2048 wait.</summary>
    private readonly Channel<string> _outboundQueue = Channel.CreateBounded<string>(new BoundedChannelOptions(2048)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = false
    });

    public PostgresClusterHostedService(
        IClusterCoordinator coordinator,
        MailEventBus mailEventBus,
        HotPathCache hotPathCache,
        ILogger<PostgresClusterHostedService> logger,
        IExceptionRecorder? exceptionRecorder = null)
    {
        _coordinator = coordinator;
        _mailEventBus = mailEventBus;
        _hotPathCache = hotPathCache;
        _logger = logger;
        // A missing recorder is replaced by a no-op, so the catch blocks can always record.
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Nothing to do unless the coordinator is the PostgreSQL implementation.
        if (_coordinator is not PostgresClusterCoordinator pgCluster) return;

        // Runs on the publisher's thread. TryWrite on a DropOldest channel does not block, so
        // publishing never waits on the database.
        void OnLocalEventPublished(ServerEvent ev)
        {
            // Invalidations go out through BroadcastInvalidationAsync only, so one received from a
            // peer is never echoed back.
            if (ev is ClusterInvalidationEvent) return;
            // A null from the serializer keeps the event local only.
            var wire = PostgresClusterWireSerializer.TrySerialize(pgCluster.NodeId, ev);
            if (wire is not null) _outboundQueue.Writer.TryWrite(wire);
        }

        // Subscribed before the loop starts, and the pump starts at once alongside the listen
        // loop.
        _mailEventBus.LocalEventPublished += OnLocalEventPublished;
        var senderTask = PumpOutboundEventsAsync(pgCluster, stoppingToken);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Reinitializing on every pass lets a node that started while the database was
                    // unreachable create the schema, load the key and send a heartbeat once it
                    // comes back.
                    await pgCluster.InitializeAsync(stoppingToken).ConfigureAwait(false);
                    await RunListenLoopAsync(pgCluster, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _exceptions.Record(ex, "Cluster.Postgres", "ListenLoop");
                    _logger.LogWarning(ex, "PostgreSQL cluster listener disconnected on node '{NodeId}'. Reconnecting in 2s...", pgCluster.NodeId);
                    // The delay also observes stoppingToken, and its cancellation leaves this
                    // catch and reaches the finally below.
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _mailEventBus.LocalEventPublished -= OnLocalEventPublished;
            // Completing the writer ends the pump's ReadAllAsync. Its task is then awaited so no
            // send keeps running, and its errors are swallowed.
            _outboundQueue.Writer.TryComplete();
            try { await senderTask.ConfigureAwait(false); } catch { }
        }
    }

    private async Task PumpOutboundEventsAsync(PostgresClusterCoordinator pgCluster, CancellationToken ct)
    {
        // One reader, matching SingleReader on the channel, sends one payload at a time.
        await foreach (var wirePayload in _outboundQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await pgCluster.PublishWirePayloadAsync(wirePayload, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed send is recorded and that payload is dropped; the pump moves on.
                _exceptions.Record(ex, "Cluster.Postgres", "PublishEvent");
            }
        }
    }

    private async Task RunListenLoopAsync(PostgresClusterCoordinator pgCluster, CancellationToken stoppingToken)
    {
        // This connection stays open for the whole loop because LISTEN is bound to the session. It
        // is disposed when the loop exits or throws, and the outer loop then opens a new one.
        await using var conn = await pgCluster.DataSource.OpenConnectionAsync(stoppingToken).ConfigureAwait(false);
        var received = Channel.CreateUnbounded<string>();
        // The handler only buffers payloads. Dispatch happens in the loop after WaitAsync returns,
        // which keeps awaits out of the handler.
        conn.Notification += (_, e) =>
        {
            if (e.Channel == PostgresClusterWireSerializer.NotifyChannel) received.Writer.TryWrite(e.Payload);
        };
        await using (var listen = conn.CreateCommand())
        {
            // The channel name is interpolated because LISTEN takes an identifier, not a bind
            // parameter.
            listen.CommandText = $"LISTEN {PostgresClusterWireSerializer.NotifyChannel};";
            await listen.ExecuteNonQueryAsync(stoppingToken).ConfigureAwait(false);
        }

        _logger.LogInformation("evribex PostgreSQL Active-Active Cluster ready on node '{NodeId}' (peers={Peers})",
            pgCluster.NodeId, pgCluster.ActivePeerCount);

        // The first periodic beat is due one interval after connecting, since InitializeAsync has
        // just written one.
        var nextHeartbeat = DateTimeOffset.UtcNow.Add(HeartbeatInterval);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Wakes on a notification or after one second at most, so heartbeats stay on time.
            await conn.WaitAsync(TimeSpan.FromSeconds(1), stoppingToken).ConfigureAwait(false);
            while (received.Reader.TryRead(out var payload))
            {
                await DispatchAsync(pgCluster, payload, stoppingToken).ConfigureAwait(false);
            }

            // Checked on every wake, so even a steady stream of notifications does not delay the
            // heartbeat past its due time by more than one pass.
            if (DateTimeOffset.UtcNow >= nextHeartbeat)
            {
                await pgCluster.RecordHeartbeatAsync(stoppingToken).ConfigureAwait(false);
                nextHeartbeat = DateTimeOffset.UtcNow.Add(HeartbeatInterval);
            }
        }
    }

    private async Task DispatchAsync(PostgresClusterCoordinator pgCluster, string payload, CancellationToken ct)
    {
        // Malformed payloads give a null event and are ignored.
        var (originNode, deserialized) = PostgresClusterWireSerializer.TryDeserialize(payload);
        // Events from this node were already published locally before they were sent.
        if (deserialized is null || string.Equals(originNode, pgCluster.NodeId, StringComparison.Ordinal)) return;
        try
        {
            // Only invalidations whose scope is the cache's scope or "all" trigger a refresh, and
            // the refresh finishes before the event reaches local subscribers.
            if (deserialized is ClusterInvalidationEvent inv
                && (inv.Scope.Equals(HotPathCache.InvalidationScope, StringComparison.OrdinalIgnoreCase)
                    || inv.Scope.Equals("all", StringComparison.OrdinalIgnoreCase)))
            {
                await _hotPathCache.RefreshAsync(ct).ConfigureAwait(false);
            }
            _mailEventBus.PublishFromClusterPeer(deserialized);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors are recorded per payload, so one bad event does not end the listen loop.
            // Cancellation passes through and stops it.
            _exceptions.Record(ex, "Cluster.Postgres", "InboundDispatch");
        }
    }
}
