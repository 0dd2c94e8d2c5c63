/*
 * Relays mail events between cluster nodes through a shared dbo.cluster_events table in SQL
 * Server. Events published locally are serialized and queued on a bounded channel, and a separate
 * pump task sends them through the coordinator. Meanwhile a polling loop reads rows newer than a
 * cursor, skips those written by this node, and republishes the rest on the local bus, refreshing
 * the hot path cache for matching invalidations. The cursor lives in a field, so when the loop
 * drops and reconnects it resumes rather than restarting. Work starts only when the coordinator is
 * a SqlServerClusterCoordinator.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;
using Evribex.Storage.Cluster;
using Evribex.Storage.Caching;

namespace Evribex.Storage.SqlServer;

/// <summary>
/// SQL Server distributed mesh synchronizer BackgroundService.
/// Uses SqlConnection.OpenAsync(CancellationToken) and SqlCommand.ExecuteReaderAsync(CancellationToken) to tail events.
/// </summary>
public sealed class SqlServerClusterHostedService : BackgroundService
{
    private readonly IClusterCoordinator _coordinator;
    private readonly MailEventBus _mailEventBus;
    private readonly HotPathCache _hotPathCache;
    private readonly ILogger<SqlServerClusterHostedService> _logger;
    private readonly IExceptionRecorder _exceptions;
    /// <summary>
    /// Null until the first connection sets it; it then survives reconnects because it lives on the
    /// service instance rather than in the loop.
    /// </summary>
    private long? _tailCursor;
    /// <summary>
    /// With DropOldest, TryWrite on the full queue of 2048 payloads still succeeds by discarding
    /// the oldest one. Many threads may publish, but only the pump reads.
    /// </summary>
    private readonly Channel<string> _outboundQueue = Channel.CreateBounded<string>(new BoundedChannelOptions(2048)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true,
        SingleWriter = false
    });

    public SqlServerClusterHostedService(
        IClusterCoordinator coordinator,
        MailEventBus mailEventBus,
        HotPathCache hotPathCache,
        ILogger<SqlServerClusterHostedService> logger,
        IExceptionRecorder? exceptionRecorder = null)
    {
        _coordinator = coordinator;
        _mailEventBus = mailEventBus;
        _hotPathCache = hotPathCache;
        _logger = logger;
        _exceptions = exceptionRecorder ?? NullExceptionRecorder.Instance;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var sqlCluster = _coordinator as SqlServerClusterCoordinator;
        if (sqlCluster == null) { return; }

        void OnLocalEventPublished(ServerEvent ev)
        {
            // Invalidation events are not forwarded to peers from this hook, and events the
            // serializer rejects with null are dropped.
            if (ev is ClusterInvalidationEvent) { return; }
            var wire = PostgresClusterWireSerializer.TrySerialize(sqlCluster.NodeId, ev);
            if (wire is not null)
            {
                _outboundQueue.Writer.TryWrite(wire);
            }
        }

        _mailEventBus.LocalEventPublished += OnLocalEventPublished;

        var senderTask = PumpOutboundEventsAsync(sqlCluster, stoppingToken);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Any failure here or in the tail loop is handled below by waiting 2 seconds
                    // and starting again from InitializeAsync.
                    await sqlCluster.InitializeAsync(stoppingToken).ConfigureAwait(false);
                    await RunTailLoopAsync(sqlCluster, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _exceptions.Record(ex, "Cluster.SqlServer", "TailLoop");
                    _logger.LogWarning(ex, "SQL Server cluster event tail loop disconnected on node '{NodeId}'. Reconnecting in 2s...", sqlCluster.NodeId);
                    await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _mailEventBus.LocalEventPublished -= OnLocalEventPublished;
            // Completing the writer ends ReadAllAsync in the pump. The empty catch absorbs the
            // cancellation the pump sees, since it shares the stopping token.
            _outboundQueue.Writer.TryComplete();

            try { await senderTask.ConfigureAwait(false); } catch { }
        }
    }

    private async Task PumpOutboundEventsAsync(SqlServerClusterCoordinator sqlCluster, CancellationToken ct)
    {
        await foreach (var wirePayload in _outboundQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                // A failed publish is recorded and the payload is not retried, so one bad send
                // never stops the pump.
                await sqlCluster.PublishWirePayloadAsync(wirePayload, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, "Cluster.SqlServer", "PublishEvent");
            }
        }
    }

    private async Task RunTailLoopAsync(SqlServerClusterCoordinator sqlCluster, CancellationToken stoppingToken)
    {
        await using var conn = new SqlConnection(sqlCluster.ConnectionString);
        await conn.OpenAsync(stoppingToken).ConfigureAwait(false);

        long lastSeqId = 0;

        // On the first connection the cursor starts at the current table maximum, so rows already
        // in the table at startup are never replayed; after a reconnect it resumes from the last
        // row read.
        await using (var initCmd = new SqlCommand("SELECT ISNULL(MAX(seq_id), 0) FROM dbo.cluster_events;", conn))
        {
            var maxSeq = await initCmd.ExecuteScalarAsync(stoppingToken).ConfigureAwait(false);
            // The value is used only when it comes back as a long; otherwise the cursor starts at
            // 0.
            if (maxSeq is long l) { lastSeqId = l; }
        }
        if (_tailCursor is long saved) { lastSeqId = saved; }
        _tailCursor = lastSeqId;

        _logger.LogInformation(
            "evribex SQL Server Active-Active Cluster ready on node '{NodeId}' (cursor={Seq}, peers={Peers})",
            sqlCluster.NodeId, lastSeqId, sqlCluster.ActivePeerCount);

        DateTimeOffset nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(15);

        while (!stoppingToken.IsCancellationRequested)
        {
            await using (var cmd = new SqlCommand(
                "SELECT TOP (128) seq_id, payload FROM dbo.cluster_events WITH (READCOMMITTEDLOCK) WHERE seq_id > @last ORDER BY seq_id ASC;", conn))
            {
                cmd.Parameters.AddWithValue("@last", lastSeqId);
                // Rows are buffered before dispatch so the reader is closed before cache refreshes
                // and heartbeat commands run.
                var batch = new List<(long seqId, string payload)>();
                await using (var r = await cmd.ExecuteReaderAsync(stoppingToken).ConfigureAwait(false))
                {
                    while (await r.ReadAsync(stoppingToken).ConfigureAwait(false))
                    {
                        batch.Add((r.GetInt64(0), r.GetString(1)));
                    }
                }

                foreach (var (seqId, payload) in batch)
                {
                    // The cursor advances before dispatch, including for rows from this node and
                    // rows whose dispatch fails, so no row is read twice. For example, with a
                    // cursor of 100 and rows 101 to 105 returned, the next query asks for seq_id >
                    // 105.
                    lastSeqId = seqId;
                    _tailCursor = seqId;
                    var (originNode, deserialized) = PostgresClusterWireSerializer.TryDeserialize(payload);
                    if (deserialized is not null && !string.Equals(originNode, sqlCluster.NodeId, StringComparison.Ordinal))
                    {
                        try
                        {
                            if (deserialized is ClusterInvalidationEvent inv)
                            {
                                if (inv.Scope.Equals("hotcache", StringComparison.OrdinalIgnoreCase) ||
                                    inv.Scope.Equals("all", StringComparison.OrdinalIgnoreCase))
                                {
                                    await _hotPathCache.RefreshAsync(stoppingToken).ConfigureAwait(false);
                                }
                            }
                            // For a hotcache or all invalidation, the cache refresh runs first, so
                            // it finishes before local subscribers see the event.
                            _mailEventBus.PublishFromClusterPeer(deserialized);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _exceptions.Record(ex, "Cluster.SqlServer", "InboundDispatch");
                        }
                    }
                }
            }

            if (DateTimeOffset.UtcNow >= nextHeartbeat)
            {
                // This runs on the tail connection about every 15 seconds, checked after each
                // batch. If it throws, the loop ends and the service reconnects.
                await sqlCluster.RecordHeartbeatAndCleanupAsync(conn, stoppingToken).ConfigureAwait(false);
                nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(15);
            }

            // With at most 128 rows per query and a 250 ms pause, a backlog drains at up to
            // roughly 512 rows per second, plus query time.
            await Task.Delay(250, stoppingToken).ConfigureAwait(false);
        }
    }
}
