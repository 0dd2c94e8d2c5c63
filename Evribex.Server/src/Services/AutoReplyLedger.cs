/*
 * Tracks when each responder last auto-replied to each sender, so callers can ask
 * RepliedWithinAsync before sending and call RecordAsync afterwards. Send times and per-responder
 * reset times live in two concurrent dictionaries. They are loaded from a JSON file at
 * construction, dropping anything older than MaxAge, and written back through _file, which takes
 * its data from Snapshot. When the cluster is active, sends and resets are also copied into an
 * ephemeral keyspace as Unix-millisecond strings, and lookups use the newer of the local and
 * remote values.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed class AutoReplyLedger : IDisposable
{
    /// <summary>
    /// Retention limit: older entries are dropped on load, on snapshot and when RecordAsync prunes,
    /// and cluster reset keys are written with this lifetime.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);

    private const string ClusterNamespace = "autoreply";
    /// <summary>
    /// Once _sent holds more than this many entries, RecordAsync prunes stale ones, and if that is
    /// not enough it clears them all.
    /// </summary>
    private const int MaxEntries = 100_000;
    private readonly IClusterCoordinator _cluster;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly DebouncedJsonFile<LedgerFile> _file;
    /// <summary>
    /// Keyed by Key(responderId, sender) with ordinal comparison, so senders differing only in case
    /// are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _sent = new(StringComparer.Ordinal);
    /// <summary>
    /// Latest reset time per responder; sends strictly before it are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _resets = [];

    public AutoReplyLedger(IOptions<StorageOptions> storage, IClusterCoordinator cluster,
        ILogger<AutoReplyLedger> logger, TimeProvider? time = null)
    {
        _cluster = cluster;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _file = new DebouncedJsonFile<LedgerFile>(
            Path.Combine(storage.Value.DataDirectory, "auto-reply-sent.json"), Snapshot, logger, Json,
            TimeSpan.FromSeconds(5));
        // When Load returns null, both dictionaries start empty.
        LedgerFile? f = _file.Load();
        if (f is not null)
        {
            // The comparison is strict, so an entry exactly MaxAge old is dropped; for example,
            // with now at day 100, a send at day 10 is not kept.
            DateTimeOffset cutoff = _time.GetUtcNow() - MaxAge;
            // The ?? [] covers a file whose dictionaries deserialized as null.
            foreach ((string k, DateTimeOffset v) in f.Sent ?? [])
            {
                if (v > cutoff)
                {
                    _sent[k] = v;
                }
            }

            foreach ((Guid k, DateTimeOffset v) in f.Resets ?? [])
            {
                if (v > cutoff)
                {
                    _resets[k] = v;
                }
            }
        }
    }

    public sealed class LedgerFile
    {
        public Dictionary<string, DateTimeOffset> Sent { get; set; } = [];
        public Dictionary<Guid, DateTimeOffset> Resets { get; set; } = [];
    }

    private LedgerFile Snapshot()
    {
        // The load cutoff is applied again, so stale entries still in memory are not written back.
        DateTimeOffset cutoff = _time.GetUtcNow() - MaxAge;
        return new LedgerFile
        {
            Sent = _sent.Where(kv => kv.Value > cutoff).ToDictionary(kv => kv.Key, kv => kv.Value,
                StringComparer.Ordinal),
            Resets = _resets.Where(kv => kv.Value > cutoff).ToDictionary(kv => kv.Key, kv => kv.Value)
        };
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, followed by "|" and the sender as given;
    /// ResetAsync matches keys on this prefix.
    /// </summary>
    private static string Key(Guid responderId, string sender) => $"{responderId:N}|{sender}";

    /// <summary>
    /// Returns true if a reply to <paramref name="sender"/> by <paramref name="responderId"/> exists
    /// within <paramref name="period"/> — locally, or in the cluster's ephemeral keyspace, if this
    /// node joined an existing directory after the reply was sent. An operator-driven reset (see
    /// <see cref="ResetAsync"/>) hides any send that did not happen after it.
    /// </summary>
    public async Task<bool> RepliedWithinAsync(Guid responderId, string sender, TimeSpan period,
        CancellationToken ct)
    {
        DateTimeOffset now = _time.GetUtcNow();
        string key = Key(responderId, sender);
        DateTimeOffset? last = _sent.TryGetValue(key, out DateTimeOffset v) ? v : null;
        DateTimeOffset? reset = _resets.TryGetValue(responderId, out DateTimeOffset r) ? r : null;
        if (_cluster.IsClusterActive)
        {
            try
            {
                // A remote value replaces the local one only if it is newer. A failed lookup falls
                // back to the local values, but cancellation still propagates.
                DateTimeOffset? remote = Parse(await _cluster.GetEphemeralAsync(ClusterNamespace, key, false, ct)
                    .ConfigureAwait(false));
                if (remote is { } rv && (last is null || rv > last))
                {
                    last = rv;
                }

                DateTimeOffset? remoteReset = Parse(await _cluster.GetEphemeralAsync(
                    ClusterNamespace, $"reset:{responderId:N}", false, ct).ConfigureAwait(false));
                if (remoteReset is { } rr && (reset is null || rr > reset))
                {
                    reset = rr;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Cluster lookup of the auto-reply ledger failed; using the local copy.");
            }
        }

        if (last is null)
        {
            return false;
        }

        // A send exactly at the reset time still counts; only sends strictly earlier are hidden.
        if (reset is { } rs && last < rs)
        {
            return false;
        }

        // Example: with a period of 4 days, a send 3 days ago returns true and one exactly 4 days
        // ago returns false.
        return now - last < period;
    }

    public async Task RecordAsync(Guid responderId, string sender, TimeSpan period, CancellationToken ct)
    {
        DateTimeOffset now = _time.GetUtcNow();
        if (_sent.Count > MaxEntries)
        {
            DateTimeOffset cutoff = now - MaxAge;
            // Keys are copied to a list before removal so the dictionary is not changed while it
            // is enumerated.
            foreach (string k in _sent.Where(kv => kv.Value <= cutoff).Select(kv => kv.Key).ToList())
            {
                _sent.TryRemove(k, out _);
            }

            if (_sent.Count > MaxEntries)
            {
                // If pruning is not enough, the whole ledger is cleared, so senders seen before
                // may get another reply.
                _sent.Clear();
            }
        }

        string key = Key(responderId, sender);
        _sent[key] = now;
        _file.MarkDirty();
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        try
        {
            // The period is passed as the ephemeral entry's lifetime, so the remote record lasts
            // only as long as it can affect the check.
            await _cluster.SetEphemeralAsync(ClusterNamespace, key, Format(now), period, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Cluster write of the auto-reply ledger failed.");
        }
    }

    /// <summary>
    /// Clears the ledger for <paramref name="responderId"/>, so that sends recorded before the reset
    /// no longer count as replies within the period, on this node and across the cluster.
    /// </summary>
    public async Task ResetAsync(Guid responderId, CancellationToken ct = default)
    {
        DateTimeOffset now = _time.GetUtcNow();
        _resets[responderId] = now;
        // Removes every local send for this responder. The reset time also covers sends that other
        // nodes hold only in the cluster.
        string prefix = $"{responderId:N}|";
        foreach (string k in _sent.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            _sent.TryRemove(k, out _);
        }

        _file.MarkDirty();
        if (!_cluster.IsClusterActive)
        {
            return;
        }

        try
        {
            // The reset is kept in the cluster for MaxAge, the same as local retention.
            await _cluster.SetEphemeralAsync(ClusterNamespace, $"reset:{responderId:N}", Format(now), MaxAge, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Cluster write of the auto-reply reset failed.");
        }
    }

    public void Flush() => _file.Flush();

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// Times are stored as Unix milliseconds, so sub-millisecond precision is lost in the cluster
    /// copy.
    /// </summary>
    private static string Format(DateTimeOffset t) => t.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for a missing or non-numeric value, which callers treat as no remote entry.
    /// </summary>
    private static DateTimeOffset? Parse(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms)
        ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
        : null;

    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };
}
