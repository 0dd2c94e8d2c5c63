using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// The item ids a device has been sent, per (principal, device, folder),
/// keyed by SyncKey. SyncKey 0 starts over; each request records the set for
/// the key the client sent and the set for the newly issued key, and only the
/// newest two keys per folder are kept. A key with no stored snapshot yields
/// null, so the client has to re-baseline.
/// </summary>
public sealed class EasItemStateStore
{
    private const int MaxCachedDevices = 256;
    private const int LockStripeCount = 64;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    private static readonly ConcurrentDictionary<string, EasItemStateStore> PerDataDirectory = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _dir;
    private readonly ConcurrentDictionary<string, DeviceState> _cache = new(StringComparer.OrdinalIgnoreCase);
    // A fixed set of per-device lock stripes (no unbounded lock table to
    // retain). Hash collisions cost throughput only, never correctness.
    private readonly SemaphoreSlim[] _locks = Enumerable.Range(0, LockStripeCount)
        .Select(_ => new SemaphoreSlim(1, 1)).ToArray();
    /// <summary>
    /// The uint cast keeps the index non-negative, since a negative hash would otherwise give a
    /// negative remainder. The same key always maps to the same stripe.
    /// </summary>
    private SemaphoreSlim GateFor(string key) =>
        _locks[(int)((uint)StringComparer.OrdinalIgnoreCase.GetHashCode(key) % LockStripeCount)];

    private EasItemStateStore(string dataDirectory) => _dir = Path.Combine(dataDirectory, "eas-sync");

    /// <summary>
    /// There is one instance per full data directory path, so relative and absolute spellings share
    /// the same cache and locks. Per-device serialization only holds within one instance.
    /// </summary>
    public static EasItemStateStore For(IOptions<StorageOptions> storage) =>
        PerDataDirectory.GetOrAdd(Path.GetFullPath(storage.Value.DataDirectory), d => new EasItemStateStore(d));

    private static string Key(Guid principalId, string deviceId) =>
        principalId.ToString("N") + "_" + Sanitize(deviceId);

    /// <summary>
    /// Keeps only letters, digits, '-' and '_', up to 80 characters, so the id can be used as a
    /// file name. An id with none of these becomes "device".
    /// </summary>
    private static string Sanitize(string? s)
    {
        var cleaned = new string((s ?? string.Empty).Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(80).ToArray());
        return cleaned.Length == 0 ? "device" : cleaned;
    }

    private async Task<DeviceState> LoadAsync(string key, CancellationToken ct)
    {
        if (_cache.TryGetValue(key, out var cached))
        {
            // Mark the entry recently used so concurrently-serving devices
            // are never the eviction victims (LRU-ish, no LINQ on the path).
            Volatile.Write(ref cached.LastUsedTicks, Environment.TickCount64);
            return cached;
        }

        var path = Path.Combine(_dir, key + ".json");
        DeviceState state = new();
        try
        {
            // A missing file means the device has no stored state yet.
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                state = await JsonSerializer.DeserializeAsync<DeviceState>(stream, Json, ct).ConfigureAwait(false)
                    ?? new DeviceState();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            state = new DeviceState(); // corrupt/unreadable → requests re-resync from 0
        }

        // Sets are persisted as arrays; restore case-insensitive probing.
        foreach (var collection in state.Collections.Values)
            foreach (var snapshotKey in collection.Snapshots.Keys.ToList())
                collection.Snapshots[snapshotKey] = new HashSet<string>(collection.Snapshots[snapshotKey], StringComparer.OrdinalIgnoreCase);

        Volatile.Write(ref state.LastUsedTicks, Environment.TickCount64);
        // Bound the cache: a process that synced many short-lived devices
        // would otherwise grow it monotonically. Evicted devices just reload
        // from their file on the next request.
        if (_cache.Count >= MaxCachedDevices && !_cache.ContainsKey(key))
            foreach (var victim in _cache.OrderBy(kv => Volatile.Read(ref kv.Value.LastUsedTicks))
                .Take(Math.Max(1, _cache.Count - MaxCachedDevices + 1)).ToList())
                _cache.TryRemove(victim.Key, out _);

        // GetOrAdd returns an entry that is already present rather than replacing it.
        return _cache.GetOrAdd(key, state);
    }

    /// <summary>
    /// The item ids recorded for the given SyncKey: empty for key 0, null
    /// when no snapshot is kept for the key.
    /// </summary>
    public async Task<HashSet<string>?> KnownAsync(Guid principalId, string deviceId, string collectionId, string? syncKey, CancellationToken ct)
    {
        // Key 0 needs no stored state, so it returns before taking the lock.
        if (syncKey == "0") return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var key = Key(principalId, deviceId);
        var gate = GateFor(key);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var device = await LoadAsync(key, ct).ConfigureAwait(false);
            // A copy is returned, so callers can change it without touching the stored snapshot.
            return device.Collections.TryGetValue(collectionId, out var c) && c.Snapshots.TryGetValue(syncKey!, out var set)
                ? new HashSet<string>(set, StringComparer.OrdinalIgnoreCase) : null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Persist state after a request: key 0 clears the folder, the snapshot
    /// for the client's request key and the newly issued snapshot are
    /// recorded, and only the newest two keys are kept.
    /// </summary>
    public async Task SaveAsync(Guid principalId, string deviceId, string collectionId,
        string? requestKey, HashSet<string>? requestKnown, string issuedKey,
        HashSet<string> issuedKnown, CancellationToken ct)
    {
        var key = Key(principalId, deviceId);
        var gate = GateFor(key);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var device = await LoadAsync(key, ct).ConfigureAwait(false);
            if (!device.Collections.TryGetValue(collectionId, out var state))
                device.Collections[collectionId] = state = new CollectionState();

            // Key 0 is a fresh start: older snapshots for this folder are discarded before the
            // issued one is stored.
            if (requestKey == "0")
            {
                state.Snapshots.Clear();
                state.Order.Clear();
            }

            // requestKey and requestKnown must be non-null unless requestKey is "0".
            if (requestKey != "0")
            {
                SetSnapshot(state, requestKey!, requestKnown!);
            }
            // The request key is recorded first and the issued key last, so trimming to two keeps
            // exactly those. Example: Order [k1,k2] with request k2 and issued k3 gives
            // [k1,k2,k3], then [k2,k3]; a client retrying with k2 still finds its snapshot.
            SetSnapshot(state, issuedKey, issuedKnown);

            while (state.Order.Count > 2)
            {
                state.Snapshots.Remove(state.Order[0]);
                state.Order.RemoveAt(0);
            }

            Directory.CreateDirectory(_dir);
            var path = Path.Combine(_dir, key + ".json");
            var tmp = path + ".tmp";
            // The data is written to a temp file and then moved over the target, so a failed write
            // leaves the previous file in place.
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(device, Json), ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            gate.Release();
        }

        // Remove then Add moves the key to the end, keeping Order oldest-first without duplicates.
        void SetSnapshot(CollectionState state, string snapshotKey, HashSet<string> snapshotKnown)
        {
            state.Snapshots[snapshotKey] = new HashSet<string>(snapshotKnown, StringComparer.OrdinalIgnoreCase);
            state.Order.Remove(snapshotKey);
            state.Order.Add(snapshotKey);
        }
    }

    private sealed class DeviceState
    {
        public Dictionary<string, CollectionState> Collections { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Recent-use stamp for in-process cache eviction only
        /// (never persisted).</summary>
        [JsonIgnore]
        public long LastUsedTicks = Environment.TickCount64;
    }

    private sealed class CollectionState
    {
        public Dictionary<string, HashSet<string>> Snapshots { get; set; } = new(StringComparer.Ordinal);
        public List<string> Order { get; set; } = new();
    }
}
