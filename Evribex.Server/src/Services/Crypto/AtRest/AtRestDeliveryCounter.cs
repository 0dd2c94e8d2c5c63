using System.Collections.Concurrent;
using System.Text.Json;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.Crypto.AtRest;

/// <summary>
/// Per-mailbox count of messages delivered by this process.
///
/// <para>The local counts survive a restart through a debounced JSON file. When a cluster is
/// active, each node publishes its counts as a shared value through
/// <see cref="IClusterCoordinator.SetSharedValueAsync"/>; <see cref="SyncAsync"/> is what
/// publishes them and folds peers in.</para>
/// </summary>
public sealed class AtRestDeliveryCounter : IDisposable
{
    public const string ClusterKeyPrefix = "mail_crypto_at_rest_counts_v1:";

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ConcurrentDictionary<Guid, long> _local = new();
    private readonly ConcurrentDictionary<string, Dictionary<Guid, long>> _peers =
        new(StringComparer.Ordinal);
    private readonly IClusterCoordinator _cluster;
    private readonly DebouncedJsonFile<Dictionary<Guid, long>> _file;
    private volatile bool _clusterDirty;

    public AtRestDeliveryCounter(string path, IClusterCoordinator cluster,
        Microsoft.Extensions.Logging.ILogger logger, TimeSpan? delay = null)
    {
        _cluster = cluster;
        // The writer gets a new dictionary copied from the live counts.
        _file = new DebouncedJsonFile<Dictionary<Guid, long>>(path, () => new(_local), logger, Json,
            delay ?? TimeSpan.FromSeconds(5));

        // A missing or unreadable file starts all counts at zero.
        foreach (var (principal, count) in _file.Load() ?? [])
            _local[principal] = count;
    }

    /// <summary>Record a successful delivery to the mailbox. Debounced for the file write;
    /// the cluster publish happens on the next <see cref="SyncAsync"/>.</summary>
    public void Increment(Guid principalId)
    {
        _local.AddOrUpdate(principalId, 1, (_, n) => n + 1);
        _clusterDirty = true;
        _file.MarkDirty();
    }

    public long Get(Guid principalId)
    {
        // Local count plus every peer's count as of the last SyncAsync. Peer figures are only as
        // fresh as that call.
        long n = _local.TryGetValue(principalId, out var v) ? v : 0;
        foreach (var peer in _peers.Values)
            if (peer.TryGetValue(principalId, out var c)) n += c;
        return n;
    }

    public async Task SyncAsync(CancellationToken ct)
    {
        _file.Flush();
        // The file is flushed even when no cluster is active.
        if (!_cluster.IsClusterActive) return;

        if (_clusterDirty)
        {
            // Cleared before the await, so increments made during the publish set it again and go
            // out on the next sync.
            _clusterDirty = false;
            await _cluster.SetSharedValueAsync(
                ClusterKeyPrefix + _cluster.NodeId,
                JsonSerializer.Serialize(new Dictionary<Guid, long>(_local), Json),
                ct).ConfigureAwait(false);
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
        foreach (var node in nodes)
        {
            // This node's own counts are already in _local and would otherwise count twice.
            if (string.Equals(node.NodeId, _cluster.NodeId, StringComparison.Ordinal)) continue;
            // Marked before the value is read, so a listed node with no value or bad JSON keeps
            // its previous counts.
            seen.Add(node.NodeId);

            var raw = await _cluster.GetSharedValueAsync(ClusterKeyPrefix + node.NodeId, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw)) continue;

            try
            {
                var decoded = JsonSerializer.Deserialize<Dictionary<Guid, long>>(raw, Json);
                if (decoded is not null) _peers[node.NodeId] = decoded;
            }
            catch (JsonException) { }
        }

        // Peers no longer listed as active stop contributing to Get.
        foreach (var stale in _peers.Keys.Where(k => !seen.Contains(k)).ToList())
            _peers.TryRemove(stale, out _);
    }

    /// <summary>Writes pending counts to the file now.</summary>
    public void Flush() => _file.Flush();

    public void Dispose() => _file.Dispose();
}
