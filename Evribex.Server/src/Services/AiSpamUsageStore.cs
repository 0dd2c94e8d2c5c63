using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Security.Spam;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Persistence and cross-node synchronization for the AI budget usage counters. The usage window is
/// cluster-global (a deployment budget, however many nodes share the database), yet
/// <see cref="AiSpamClassifier"/> keeps it in process memory: without this store every node would count
/// the budget from zero. This store runs on every node and no node is special: each one publishes its own
/// usage as a cluster shared value and folds in the usage the other nodes have published, and each node
/// keeps its own file. A failed exchange drops nothing; every published value is absolute, so the next
/// successful one supersedes an unseen one.
/// </summary>
public sealed class AiSpamUsageStore : IAiUsageStore, IHostedService, IDisposable
{
    /// <summary>
    /// Fixed key prefix; each node publishes its usage under this prefix followed by its node id.
    /// </summary>
    public const string ClusterKeyPrefix = "spam_ai_usage_v1:";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly IClusterCoordinator _cluster;
    private readonly ILogger<AiSpamUsageStore> _logger;
    private readonly DebouncedJsonFile<AiUsageSnapshot> _file;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Holds the latest readable snapshot of each other node, keyed by node id. This node's own
    /// usage is never stored here.
    /// </summary>
    private readonly ConcurrentDictionary<string, AiUsageSnapshot> _peers = new(StringComparer.Ordinal);

    private volatile AiUsageSnapshot _local;
    private volatile bool _clusterDirty;
    private CancellationTokenSource _loopCts;
    private Task _loop;
    private volatile bool _disposed;

    public AiSpamUsageStore(IOptions<StorageOptions> storage, IClusterCoordinator cluster,
        ILogger<AiSpamUsageStore> logger, TimeSpan? interval = null)
    {
        _cluster = cluster;
        _logger = logger;
        _interval = interval ?? TimeSpan.FromSeconds(5);
        // The file is flushed on the same interval as the cluster exchange. The fallback covers a
        // null _local, which is the case until Load below has run.
        _file = new DebouncedJsonFile<AiUsageSnapshot>(Path.Combine(storage.Value.DataDirectory, "spam-ai-usage.json"),
            () => _local ?? new AiUsageSnapshot(string.Empty, 0, 0, 0, 0, 0, 0, 0, null), logger, Json,
            delay: _interval);
        _local = _file.Load();
    }

    public AiUsageSnapshot Load() => _local;

    public void Save(AiUsageSnapshot local)
    {
        _local = local;
        // This only marks state; the cluster publish waits for the next SyncAsync.
        _clusterDirty = true;
        _file.MarkDirty();
    }

    /// <summary>Sum of the usage the other nodes published for the given day, or null when none exist.</summary>
    public AiUsageSnapshot Peers(string dayUtc)
    {
        if (_peers.IsEmpty)
        {
            return null;
        }
        AiUsageSnapshot sum = null;
        foreach (AiUsageSnapshot snap in _peers.Values)
        {
            // Snapshots for another day are skipped, so a peer still on the previous window adds
            // nothing. When no peer matches, the result is null as well.
            if (snap.DayUtc != dayUtc)
            {
                continue;
            }
            sum = sum is null ? snap : AiSpamClassifier.Sum(sum, snap);
        }
        return sum;
    }

    /// <summary>One exchange with the cluster: publish this node's usage, then fold in the others.</summary>
    public async Task SyncAsync(CancellationToken ct)
    {
        // The flush runs before the cluster check, so a single node still persists its usage.
        _file.Flush();
        if (!_cluster.IsClusterActive)
        {
            return;
        }
        if (_clusterDirty)
        {
            AiUsageSnapshot snap = _local;
            if (snap != null)
            {
                // The flag is cleared before the await, so a Save that lands during the publish
                // marks the value dirty again and the next round sends it.
                _clusterDirty = false;
                await _cluster.SetSharedValueAsync(ClusterKeyPrefix + _cluster.NodeId,
                        JsonSerializer.Serialize(snap, Json), ct)
                    .ConfigureAwait(false);
            }
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        foreach (var node in nodes)
        {
            // This node's own usage comes from _local, never from its published value.
            if (string.Equals(node.NodeId, _cluster.NodeId, StringComparison.Ordinal))
            {
                continue;
            }
            // The id is recorded before the value is read, so a peer whose value is blank or
            // unreadable keeps its last good snapshot instead of being dropped.
            seen.Add(node.NodeId);
            string raw = await _cluster.GetSharedValueAsync(ClusterKeyPrefix + node.NodeId, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            try
            {
                AiUsageSnapshot snap = JsonSerializer.Deserialize<AiUsageSnapshot>(raw, Json);
                if (snap != null)
                {
                    _peers[node.NodeId] = snap;
                }
            }
            catch (JsonException)
            {
                // A peer running an older format publishes nothing this build can read; its usage stays local.
            }
        }
        // Peers no longer listed as active stop counting toward the budget. ToList copies the keys
        // before they are removed.
        foreach (string gone in _peers.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _peers.TryRemove(gone, out _);
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _loopCts = new CancellationTokenSource();
        // The loop stops on its own token; CancellationToken.None keeps Task.Run from skipping the
        // start.
        _loop = Task.Run(() => LoopAsync(_loopCts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            // The do-while runs one exchange right away, then one per tick.
            do
            {
                try
                {
                    await SyncAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed round is only logged; the next tick retries it.
                    _logger.LogDebug(ex, "AI spam usage sync failed; retrying.");
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // After Dispose the token source and the file are gone, so no final exchange is attempted.
        if (_disposed)
        {
            return;
        }
        if (_loopCts != null)
        {
            try
            {
                await _loopCts.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (_loop != null)
            {
                // Waiting for the loop keeps its last exchange from overlapping the final one
                // below.
                await _loop.ConfigureAwait(false);
            }
        }
        try
        {
            await SyncAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Final AI spam usage sync failed.");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _loopCts?.Cancel();
        _loopCts?.Dispose();
        _file.Dispose();
    }
}
