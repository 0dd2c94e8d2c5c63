using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

/// <summary>
/// File-backed state document kept consistent across cluster members.
/// Every document of this type lives at the same path on every node. The cluster's
/// shared-value store holds the latest serialized copy under <c>clusterKey</c>.
/// <para>
/// <b>Changes to the document run under a cluster-wide lock keyed to the document</b>
/// (<c>clusterKey</c>):
/// <list type="bullet">
///   <item><see cref="UpdateAsync"/> wraps pull → change → local file write → set-shared.</item>
///   <item><see cref="InitializeFromClusterAsync"/> wraps the startup seed/merge.</item>
///   <item>Replica pulls are ordinary reads and run without the lock. A momentarily stale
///   replica converges on the next mutation's push.</item>
/// </list>
/// The lock is keyed to the document, so concurrent edits to *different* documents take
/// *different* locks. There is no cluster-wide bottleneck. The lock is held for the whole
/// read-merge-write, so a node can't pull a stale copy, change one field and push the whole
/// document back over another node's change.
/// </para>
/// <para>
/// The lock is acquired with a <b>bounded wait</b> (<see cref="LockBudget"/>), never
/// indefinitely. When the budget runs out, the store proceeds without the lock. It also trips
/// a <see cref="LockBreakerPause"/>, so later operations skip the lock entirely for that
/// window instead of each paying the same timeout. Same-host concurrency is serialized by a
/// process-local semaphore. The file write itself goes through
/// <see cref="WriteAtomicAsync"/>'s unique-temp-then-rename.
/// </para>
/// </summary>
internal sealed class ClusterJsonStateStore<T> where T : class, new()
{
    /// <summary>
    /// Maximum time to wait for the per-document cluster lock. It is enough to absorb a
    /// normal contention window without making an unavailable shared store look like an
    /// indefinite request delay.
    /// </summary>
    internal static readonly TimeSpan LockBudget = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long operations skip the cluster lock after one fails to acquire it within
    /// <see cref="LockBudget"/>. During the pause, operations write the shared value
    /// without holding the lock. Best-effort coordination is preferred over repeatedly
    /// paying the same budget on every operation.
    /// </summary>
    internal static readonly TimeSpan LockBreakerPause = TimeSpan.FromSeconds(30);

    /// <summary>High bits that tag the per-document lock id.</summary>
    private const long LockIdPrefix = 0x4E58535400000000L;

    /// <summary>Cluster lock id derived from the SHA-256 of the document's cluster key.</summary>
    private long DocumentLockId
    {
        get
        {
            Span<byte> hash = stackalloc byte[32];
            SHA256.HashData(Encoding.UTF8.GetBytes(_clusterKey), hash);
            // The hash is SHA-256, so 32 bytes. Only its first four bytes, read little-endian,
            // fill the low 32 bits, and the prefix fills the high 32. For hash bytes 01 02 03 04 …
            // this gives 0x4E58535404030201. Two keys whose hashes share those four bytes map to
            // the same lock.
            return LockIdPrefix | BinaryPrimitives.ReadUInt32LittleEndian(hash);
        }
    }

    /// <summary>Document lock acquisition via <see cref="LockBudget"/> bounded retries.</summary>
    /// <returns>
    /// The acquired lease, or <c>null</c> when the lock is unavailable. That happens when the
    /// cluster is inactive, all attempts came back held within the budget, or the coordinator
    /// faulted. Callers MUST proceed as if the lock isn't held: a degraded full-document
    /// overwrite is preferable to wedging the request. The lock breaker short-circuits this
    /// method to <c>null</c>, without any cluster call, while a recent acquisition has timed out.
    /// </returns>
    private async Task<IAsyncDisposable?> TryLockDocumentAsync(CancellationToken ct)
    {
        if (!_cluster.IsClusterActive) return null;

        // Lock breaker: while a recent lock acquisition has timed out, skip the lock
        // entirely and write the shared store directly. Otherwise every operation would
        // pay the full budget during a sustained outage / stuck holder.
        long skipUntil = Interlocked.Read(ref _lockSkipUntilMs);
        // Zero means the breaker has never tripped. Once the deadline has passed, the lock is
        // tried again.
        if (skipUntil > 0 && Environment.TickCount64 < skipUntil) return null;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            IAsyncDisposable? lease;
            try
            {
                lease = await _cluster.TryAcquireLeaderLockAsync(DocumentLockId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Lock-persistence fault or coordinator degrade: log and continue without
                // the lock.
                _logger.LogWarning(ex,
                    "Cluster lock {LockId} unavailable for {File}; proceeding without it.",
                    DocumentLockId, Path.GetFileName(_path));
                // A coordinator fault does not trip the breaker, so the next operation tries the
                // lock again.
                return null;
            }

            // The caller owns a non-null lease and must hand it to ReleaseAsync.
            if (lease is not null) return lease;

            // Lock is held by another instance. Bounded retry within the lock budget so
            // request latency stays deterministic.
            if (sw.Elapsed >= LockBudget)
            {
                // The deadline is on the TickCount64 clock. With TickCount64 at 1,000,000 and a 30
                // s pause, the lock is skipped until 1,030,000.
                Interlocked.Exchange(ref _lockSkipUntilMs, Environment.TickCount64 + (long)LockBreakerPause.TotalMilliseconds);
                _logger.LogInformation(
                    "Cluster lock {LockId} for {File} still held after {Elapsed:F1}s; " +
                    "opening lock-breaker pause of {Pause} and writing without the lock.",
                    DocumentLockId, Path.GetFileName(_path), sw.Elapsed.TotalSeconds, LockBreakerPause);
                return null;
            }

            // Short back-off between attempts.
            try { await Task.Delay(100, ct).ConfigureAwait(false); } catch { break; }
        }
        // This is reached only when a cancelled back-off delay broke the loop. Cancellation then
        // yields no lock instead of an exception.
        return null;
    }

    private static async Task ReleaseAsync(IAsyncDisposable? lease)
    {
        if (lease is null) return;
        // Dispose errors are swallowed so a failed release never masks the outcome of the guarded
        // operation.
        try { await lease.DisposeAsync().ConfigureAwait(false); }
        catch { /* best-effort; the lease TTL bounds any leak */ }
    }

    private readonly string _path;
    private readonly string _clusterKey;
    private readonly string _scope;
    private readonly JsonSerializerOptions _json;
    private readonly JsonSerializerOptions _compactJson;
    private readonly IClusterCoordinator _cluster;
    private readonly ILogger _logger;

    /// <summary>Process-local serialization of mutations and cluster pulls.</summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>
    /// Lock-breaker pause. A non-zero value in the future is the
    /// <see cref="Environment.TickCount64"/> until which operations skip the cluster lock and
    /// write the shared store directly. It is set when a lock acquisition exhausts
    /// <see cref="LockBudget"/>, and it lapses when its time arrives. Access is atomic via
    /// <see cref="Interlocked"/>.
    /// </summary>
    private long _lockSkipUntilMs;

    public ClusterJsonStateStore(string path, string clusterKey, string scope,
                                 IClusterCoordinator cluster, ILogger logger,
                                 JsonSerializerOptions json, bool? indented = null)
    {
        _path = path; _clusterKey = clusterKey; _scope = scope;
        _cluster = cluster;
        _logger = logger;
        // An override copies the caller's options instead of modifying them.
        _json = indented is { } i ? new JsonSerializerOptions(json) { WriteIndented = i } : json;
        // These compact options are used only for the clone round-trip. When _json is already
        // compact, it is reused.
        _compactJson = _json.WriteIndented ? new JsonSerializerOptions(_json) { WriteIndented = false } : _json;

        // Load the local file so reads work immediately (seed or stale local copy).
        // ReadShared opens with a permissive share mode and retries briefly on transient
        // locks held by other readers or writers.
        try
        {
            // A file containing JSON null becomes a fresh T. A parse failure leaves _current at
            // its default new T().
            if (File.Exists(_path))
                _current = JsonSerializer.Deserialize<T>(ReadShared(_path), _json) ?? new T();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not load {File}; starting empty.", Path.GetFileName(_path));
        }
    }

    /// <summary>
    /// Reads a state file with FileShare.ReadWrite | FileShare.Delete, so a concurrent
    /// <see cref="WriteAtomicAsync"/> (write temp → atomic move) never collides with the read
    /// handle. It retries briefly on any remaining transient lock.
    /// </summary>
    internal static string ReadShared(string path)
    {
        const int maxAttempts = 10;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                return reader.ReadToEnd();
            }
            catch (IOException) when (attempt < maxAttempts && File.Exists(path))
            {
                // The back-off is 25, 50, … 250 ms, about 1.4 s in all. The eleventh failure, or
                // any failure once the file is gone, propagates.
                Thread.Sleep((attempt + 1) * 25);
            }
        }
    }

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> without ever exposing a
    /// partially-written file. The content goes to a process-unique temp file, which then
    /// atomically replaces the target. The replace is retried briefly while the target is
    /// momentarily locked by a concurrent reader.
    /// </summary>
    internal static async Task WriteAtomicAsync(string path, string content, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits next to the target, so the move is a same-volume rename. The GUID
        // keeps concurrent writers off each other's temp file.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp, content, ct).ConfigureAwait(false);
            for (var attempt = 0; ; attempt++)
            {
                // Up to ten retries of 25…250 ms each, then the exception propagates.
                try { File.Move(tmp, path, overwrite: true); return; }
                catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 10)
                {
                    await Task.Delay((attempt + 1) * 25, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // After a successful move the temp file no longer exists. This only cleans up after a
            // failed write or move.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public T Current => _current;

    /// <summary>
    /// The reference is replaced whole and never mutated here. Volatile makes a new head visible to
    /// Current readers on other threads.
    /// </summary>
    private volatile T _current = new();

    /// <summary>Re-pulls the shared copy and returns the head. Does nothing when not clustered.</summary>
    public async Task<T> RefreshAsync(CancellationToken ct)
    {
        // When not clustered, this returns without taking the mutex.
        if (!_cluster.IsClusterActive) return _current;
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try { await PullFromClusterCoreAsync(ct).ConfigureAwait(false); return _current; }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Cross-cluster "change and publish". The steps are:
    /// <list type="number">
    ///   <item>Lock the document.</item>
    ///   <item>Re-pull the shared copy, so this node works from a fresh view.</item>
    ///   <item>Apply <paramref name="change"/> to a deep clone of current.</item>
    ///   <item>Write the file.</item>
    ///   <item>Push and invalidate the cluster.</item>
    ///   <item>Publish the head.</item>
    ///   <item>Release the lock (the finally block does it).</item>
    /// </list>
    /// Holding the lock for the whole read-merge-write makes the read-modify-write atomic
    /// across nodes. While one node works, any other node's mutation waits at
    /// <see cref="TryLockDocumentAsync"/>.
    /// </summary>
    /// <param name="persisted">Invoked once the file write succeeds, before the cluster
    /// publication and head swap.</param>
    public async Task<T> UpdateAsync(Func<T, T> change, CancellationToken ct, Action? persisted = null)
    {
        // The order is always local mutex first, then the cluster lock, and they are released in
        // reverse in the finally block. InitializeOnceAsync uses the same order.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        IAsyncDisposable? docLock = null;
        try
        {
            // Cluster-wide lock on the per-document value (see class remarks), held to the
            // end of the method. TryLockDocumentAsync waits a bounded time and returns a
            // null handle on any degraded path.
            docLock = await TryLockDocumentAsync(ct).ConfigureAwait(false);

            // Pull fresh before mutating so this node operates on the cluster's latest head.
            await PullFromClusterCoreAsync(ct).ConfigureAwait(false);

            T confirmed = _current;
            // The JSON round-trip gives change a deep copy it may mutate. Readers of Current keep
            // seeing the confirmed head until the swap below. A serialized null comes back as a
            // fresh T.
            T clone = JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(confirmed, _compactJson), _compactJson) ?? new T();
            T next = change(clone);
            // The same text goes to the file and to the shared store, so both hold identical
            // bytes.
            string json = JsonSerializer.Serialize(next, _json);

            // If this write throws, nothing is pushed and the head is unchanged. If the push or
            // broadcast below throws instead, the file already holds next while the head stays at
            // confirmed.
            await WriteAtomicAsync(_path, json, ct).ConfigureAwait(false);
            // This runs after the file is durable but before the push, so it still runs if the
            // push then throws.
            persisted?.Invoke();
            if (_cluster.IsClusterActive)
            {
                await _cluster.SetSharedValueAsync(_clusterKey, json, ct).ConfigureAwait(false);
                await _cluster.BroadcastInvalidationAsync(_scope, ct).ConfigureAwait(false);
            }
            _current = next;   // direct publish; replicas catch up via the invalidation pull
            return next;
        }
        finally
        {
            await ReleaseAsync(docLock).ConfigureAwait(false);
            _mutex.Release();
        }
    }

    /// <summary>
    /// Hydrates this node's local copy of the document from the cluster. It runs on startup
    /// <b>before this node serves requests</b>.
    /// <para>
    /// The cluster is the source of truth. If the cluster already holds the document, this
    /// node pulls and applies it without writing back. Only when the cluster has nothing does
    /// the node seed it from its local file. This keeps a missing or stale local copy from
    /// overwriting the good cluster copy.
    /// </para>
    /// <para>
    /// <b>Race-safe: compare-and-set.</b> Two nodes booting at once may both read "missing".
    /// With <paramref name="mergeLocal"/>, the method therefore <b>reads the shared value
    /// back</b> after seeding to confirm that its own write landed. If a peer overwrote it in
    /// the meantime, the local copy is fed back through <paramref name="mergeLocal"/> and
    /// re-written. This is bounded at 5 attempts with back-off.
    /// </para>
    /// </summary>
    /// <remarks>
    /// A failed attempt, such as a storage throttle, a brief outage or a network blip, is
    /// retried with back-off. The delay starts at 1 s and doubles, capped at 30 s. Retries
    /// continue until an attempt succeeds or <paramref name="ct"/> is cancelled. Callers are
    /// expected to <c>await</c> this method before any serving surface starts.
    /// </remarks>
    public async Task InitializeFromClusterAsync(CancellationToken ct, Func<T, T, T>? mergeLocal = null)
    {
        // When not clustered, the document loaded from the local file by the constructor stays as
        // the head.
        if (!_cluster.IsClusterActive) return;
        TimeSpan delay = TimeSpan.FromSeconds(1);
        while (true)
        {
            try
            {
                await InitializeOnceAsync(ct, mergeLocal).ConfigureAwait(false);
                return;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // The delays are 1, 2, 4, 8, 16, 30, 30 … s. The filter retries every exception,
                // including one from mergeLocal. Cancellation during the delay propagates.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    private async Task InitializeOnceAsync(CancellationToken ct, Func<T, T, T>? mergeLocal)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        // Lock the per-document shared value. This makes the startup seed / merge /
        // compare-and-set readback atomic against other nodes' concurrent edits.
        IAsyncDisposable? docLock = null;
        try
        {
            docLock = await TryLockDocumentAsync(ct).ConfigureAwait(false);

            if (mergeLocal is null)
            {
                // Plain boot path: no local content that the cluster lacks is worth saving,
                // so an overwrite-seed is fine.
                string? shared = await _cluster.GetSharedValueAsync(_clusterKey, ct).ConfigureAwait(false);
                // An existing shared value always wins. On this path nothing is broadcast and the
                // local file is not rewritten.
                if (!string.IsNullOrWhiteSpace(shared))
                {
                    Apply(shared);
                }
                else if (File.Exists(_path))
                {
                    // This seeds only when a local file existed. Otherwise the cluster stays
                    // empty.
                    await _cluster.SetSharedValueAsync(_clusterKey,
                        JsonSerializer.Serialize(_current, _json), ct).ConfigureAwait(false);
                }
                return;
            }

            // Merging path: the cluster's copy and the local copy may each hold rows the
            // other lacks. Merge and set, then read back to verify which writer won. This
            // is bounded at 5 attempts with a small back-off. Each retry reads the latest
            // cluster value and merges again, so the local rows stay in across rounds.
            T local = _current;
            bool hasLocal = File.Exists(_path);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string? shared = await _cluster.GetSharedValueAsync(_clusterKey, ct).ConfigureAwait(false);
                string desired;
                if (string.IsNullOrWhiteSpace(shared))
                {
                    // Both breaks fall through to the final pull and local write.
                    if (!hasLocal) break; // cluster empty, no local file → nothing to seed
                    desired = JsonSerializer.Serialize(local, _json);
                }
                else
                {
                    Apply(shared);          // _current := cluster's head
                    if (!hasLocal) break;    // cluster has it, no local file → adopted, done
                    // The cluster head is the first argument and the local file's document is the
                    // second.
                    T merged = mergeLocal(_current, local);
                    // A null merge keeps the cluster head already applied and publishes nothing.
                    if (merged is null) break;
                    desired = JsonSerializer.Serialize(merged, _json);
                }

                await _cluster.SetSharedValueAsync(_clusterKey, desired, ct).ConfigureAwait(false);
                await _cluster.BroadcastInvalidationAsync(_scope, ct).ConfigureAwait(false);
                // The head now matches exactly what was pushed, even if a peer overwrites it
                // before the readback.
                Apply(desired);             // _current := merged (or local otherwise)
                _logger.LogInformation(
                    "Merged the local {File} of this node into the cluster copy.",
                    Path.GetFileName(_path));

                // 100 ms, 200 ms, 300 ms, … gives a peer mid-set a chance to land its
                // write before we read back.
                await Task.Delay(TimeSpan.FromMilliseconds(100 * (attempt + 1)), ct).ConfigureAwait(false);
                string? confirmed = await _cluster.GetSharedValueAsync(_clusterKey, ct).ConfigureAwait(false);
                // This is an exact string match. A peer that stores the same document with
                // different formatting counts as an overwrite and causes another round. After the
                // fifth round the loop ends without error, whoever won.
                if (confirmed == desired) break; // our merge survived
                // Otherwise another node overwrote us mid-flight. Loop: re-read, merge again,
                // re-publish, re-verify.
            }
            // Whatever the rounds ended with, the head and the file are taken from the cluster's
            // final value.
            await PullFromClusterCoreAsync(ct).ConfigureAwait(false);

            // Ensure the local file holds the converged copy.
            await WriteLocalAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await ReleaseAsync(docLock).ConfigureAwait(false);
            _mutex.Release();
        }
    }

    /// <summary>
    /// Replica listener. On a document invalidation (or an "all" invalidation), it re-pulls
    /// the head under <see cref="_mutex"/>. Once the head is in place and the mutex has been
    /// released, it runs <paramref name="onReloaded"/>.
    /// </summary>
    public async Task ListenAsync(IMailEventBus eventBus, CancellationToken ct,
                                  Action? onReloaded = null)
    {
        if (!_cluster.IsClusterActive) return;
        // Scope matching ignores case, and "all" reaches every store.
        await foreach (var e in eventBus.SubscribeAsync(
            e => e is ClusterInvalidationEvent inv &&
                 (inv.Scope.Equals(_scope, StringComparison.OrdinalIgnoreCase) ||
                  inv.Scope.Equals("all", StringComparison.OrdinalIgnoreCase)),
            ct).ConfigureAwait(false))
        {
            try
            {
                await _mutex.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await PullFromClusterCoreAsync(ct).ConfigureAwait(false);
                }
                finally { _mutex.Release(); }
                // This runs after the mutex is released. SemaphoreSlim is not reentrant, so a
                // callback that calls UpdateAsync or RefreshAsync would otherwise deadlock.
                onReloaded?.Invoke();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Cluster refresh of {Scope} failed; keeping the current state.", _scope);
            }
        }
    }

    private async Task WriteLocalAsync(CancellationToken ct)
    {
        try
        {
            await WriteAtomicAsync(_path, JsonSerializer.Serialize(_current, _json), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed local write is only logged. The head and the cluster copy are unaffected.
            _logger.LogDebug(ex, "Could not write the local copy of {File}.", Path.GetFileName(_path));
        }
    }

    private async Task PullFromClusterCoreAsync(CancellationToken ct)
    {
        if (!_cluster.IsClusterActive) return;
        string? raw = await _cluster.GetSharedValueAsync(_clusterKey, ct).ConfigureAwait(false);
        // A missing or blank shared value leaves the current head in place.
        if (!string.IsNullOrWhiteSpace(raw)) Apply(raw);
    }

    private void Apply(string json)
    {
        var head = JsonSerializer.Deserialize<T>(json, _json);
        // A document that deserializes to null never replaces the head.
        if (head is not null) _current = head;
    }
}
