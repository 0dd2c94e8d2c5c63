/*
 * Layers peer replication over an inner blob store. Every write lands in the inner store first. It
 * then either blocks until every configured peer accepts the blob (Sync) or goes into a bounded
 * queue that one background loop drains (Async). A read that misses locally walks the peer list,
 * pulls and hash-checks the blob through PutFromPeerAsync, and reopens it from the inner store.
 * ReconcileAsync compares the local disk listing with each peer's manifest and pushes or pulls the
 * difference. Peer HTTP uses one lazily built client and is signed through Sign; counters change
 * via Interlocked, and per-peer health in _peerStatus feeds GetStatus.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Blobs;

/// <summary>
/// Wraps the node's blob store and copies every new blob to the peer nodes named in
/// <c>Cluster:PeerBlobReplication</c> over their signed internal blob API. In Sync mode a write
/// completes only once every peer holds the blob; in Async mode it is queued and retried. A read
/// that misses locally is served by fetching the blob from a peer (read failover). The
/// "…Direct" members touch only this node's copy and back the internal endpoints peers call.
/// </summary>
public sealed class PeerReplicatedBlobStore : IBlobStore
{
    /// <summary>
    /// All local reads and writes go straight here, including blobs received from peers, so nothing
    /// stored through it is replicated again.
    /// </summary>
    private readonly IBlobStore _inner;
    private readonly IClusterCoordinator _cluster;
    private readonly PeerBlobReplicationOptions _options;
    private readonly string _dataDirectory;
    private readonly ILogger<PeerReplicatedBlobStore> _logger;
    /// <summary>
    /// Built on first use; every peer request then shares this one client and its handler.
    /// </summary>
    private readonly Lazy<HttpClient> _http;
    /// <summary>
    /// Each entry carries its attempt number, starting at 1, so the pump can stop after
    /// MaxRetryAttempts; with DropOldest a full queue discards its oldest waiting entry to admit a
    /// new one, and that blob is not replicated by the queue.
    /// </summary>
    private readonly Channel<(BlobDescriptor Blob, int Attempt)> _queue;
    /// <summary>
    /// Stays 0 until the first async write; EnsurePump flips it to 1 atomically so only one pump
    /// loop is ever started.
    /// </summary>
    private int _pumpStarted;
    /// <summary>
    /// Running totals since construction: blobs pushed out, blobs received, reads served by
    /// failover, and failed push or pull attempts; GetStatus reads them with Interlocked.Read.
    /// </summary>
    private long _replicatedOut, _receivedIn, _failoverHydrations, _failures;
    /// <summary>
    /// Keyed by peer URL with ordinal comparison; written by MarkPeer and ReconcileAsync, read by
    /// GetStatus.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerBlobEndpointStatus> _peerStatus = new(StringComparer.Ordinal);

    public PeerReplicatedBlobStore(
        IBlobStore inner,
        IClusterCoordinator cluster,
        IOptions<ClusterOptions> clusterOptions,
        IOptions<StorageOptions> storageOptions,
        ILogger<PeerReplicatedBlobStore> logger)
    {
        _inner = inner;
        _cluster = cluster;
        _options = clusterOptions.Value.PeerBlobReplication;
        _dataDirectory = storageOptions.Value.DataDirectory;
        _logger = logger;
        _http = new Lazy<HttpClient>(CreateHttpClient);
        // Math.Max keeps the capacity at least 1, since a bounded channel needs a positive
        // capacity.
        _queue = Channel.CreateBounded<(BlobDescriptor, int)>(new BoundedChannelOptions(Math.Max(1, _options.AsyncQueueCapacity))
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    }

    /// <summary>The provider store this wrapper replicates for.</summary>
    public IBlobStore InnerStore => _inner;

    public BlobBackendType BackendType => _inner.BackendType;

    /// <summary>
    /// When replication is disabled this is empty, which turns every peer loop and peer branch in
    /// the class into a no-op.
    /// </summary>
    private string[] Peers => _options.Enabled ? _options.GetNormalizedPeerUrls() : Array.Empty<string>();

    public async Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest? request = null, CancellationToken cancellationToken = default)
    {
        // The local write comes first; replication only follows a successful local store, and the
        // local descriptor is what the caller gets back.
        var descriptor = await _inner.PutAsync(emlStream, request, cancellationToken).ConfigureAwait(false);
        if (Peers.Length == 0) return descriptor;

        // In Sync mode a failing peer surfaces as PeerBlobReplicationException even though the
        // blob is already stored on this node.
        if (_options.Mode == PeerBlobReplicationMode.Sync)
        {
            // Every peer must acknowledge before the write counts as done.
            await ReplicateAsync(descriptor, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            EnsurePump();
            // TryWrite never waits on this channel; the caller returns at once and the pump
            // replicates later.
            _queue.Writer.TryWrite((descriptor, 1));
        }
        return descriptor;
    }

    public async Task<Stream> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        var local = await _inner.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
        // A local hit is returned as is, and with no peers a local miss is returned unchanged.
        if (local is not null || Peers.Length == 0) return local!;

        // Read failover: the first peer that has the blob supplies it, it is verified and stored
        // locally, and the local copy is returned.
        var sha = sha256Hex.Trim().ToLowerInvariant();
        // Peers are tried in configured order; one that lacks the blob or errors is skipped, and
        // the hash was trimmed and lowercased because PutFromPeerAsync compares lowercase hex.
        foreach (var peer in Peers)
        {
            if (!await PullFromPeerAsync(peer, sha, cancellationToken).ConfigureAwait(false)) continue;
            Interlocked.Increment(ref _failoverHydrations);
            // Reopened from the inner store so the caller reads the verified local copy, not the
            // network stream.
            return await _inner.OpenReadAsync(sha, cancellationToken).ConfigureAwait(false);
        }
        // Reached only when every peer missed, giving the same null result as a local miss.
        return null!;
    }

    /// <summary>Fetches one blob from <paramref name="peer"/> into the local store; false when the peer lacks it or fails.</summary>
    private async Task<bool> PullFromPeerAsync(string peer, string sha, CancellationToken ct)
    {
        try
        {
            // The path is built once and used both in the URL and in the signature.
            var path = $"{PeerBlobAuth.InternalRoutePrefix}/{sha}";
            using var req = new HttpRequestMessage(HttpMethod.Get, peer + path);
            Sign(req, path, sha);
            // ResponseHeadersRead lets the body stream into PutFromPeerAsync instead of being
            // buffered whole first.
            using var resp = await _http.Value.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotFound || !resp.IsSuccessStatusCode) return false;
            await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // A hash mismatch throws here and lands in the catch below, so a corrupt body counts
            // as a failed pull and nothing is stored.
            await PutFromPeerAsync(sha, body, new BlobWriteRequest(), ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates; any other error becomes false
            // so the caller moves on.
            _logger.LogWarning(ex, "Fetching blob {Sha} from peer {Peer} failed.", sha, peer);
            return false;
        }
    }

    /// <summary>What this store has done since start, with each configured peer as last checked.</summary>
    public PeerBlobSyncStatus GetStatus(DateTimeOffset? lastReconcileUtc)
    {
        // A peer never contacted yet shows as unreachable with zero counts, which keeps
        // AllPeersInSync false until it has answered.
        var peers = Peers.Select(p => _peerStatus.TryGetValue(p, out var s) ? s
            : new PeerBlobEndpointStatus(p, false, null, 0, 0, 0, null, null, null)).ToList();
        // The local count is capped at 100,000 listed hashes, and the queue count leaves out blobs
        // still waiting in RequeueLaterAsync; with no peers, All returns true.
        return new PeerBlobSyncStatus(true, "peer", _cluster.NodeId, ListLocalBlobHashes(100_000).Count, _queue.Reader.Count,
            Interlocked.Read(ref _replicatedOut), Interlocked.Read(ref _receivedIn), Interlocked.Read(ref _failoverHydrations),
            Interlocked.Read(ref _failures),
            peers.All(p => p.Reachable && p.MissingOnPeerCount == 0 && p.MissingLocallyCount == 0), lastReconcileUtc, peers);
    }

    /// <summary>
    /// Compares this node's blob listing with each peer's manifest, pushes what the peer lacks and
    /// pulls what this node lacks.
    /// </summary>
    public async Task<PeerBlobReconcileResult> ReconcileAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        int pushed = 0, pulled = 0, failed = 0;
        var allReachable = true;
        foreach (var peer in Peers)
        {
            // Times only the manifest round trip, so the recorded latency excludes pushes and
            // pulls.
            var started = Stopwatch.GetTimestamp();
            PeerBlobManifestDto manifest;
            try
            {
                const string path = PeerBlobAuth.InternalRoutePrefix + "/manifest";
                using var req = new HttpRequestMessage(HttpMethod.Get, peer + path);
                Sign(req, path, "-");
                using var resp = await _http.Value.SendAsync(req, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                // A null JSON body is turned into an error so it is handled like an unreachable
                // peer.
                manifest = await resp.Content.ReadFromJsonAsync<PeerBlobManifestDto>(ct).ConfigureAwait(false)
                           ?? throw new InvalidDataException("Empty manifest.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A peer whose manifest can't be fetched is marked with the error and skipped, and
                // the whole run reports allReachable false.
                allReachable = false;
                MarkPeer(peer, ex.Message);
                continue;
            }
            var latencyMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            // Listed again for each peer, so blobs pulled from an earlier peer in this run already
            // count as local.
            var local = ListLocalBlobHashes(100_000);
            // Case-insensitive sets keep hex case differences from looking like gaps; for local
            // {b,c} and remote {A,B}, missingOnPeer is [c] and missingLocally is [a], lowercased
            // for PutFromPeerAsync.
            var remote = new HashSet<string>(manifest.Hashes, StringComparer.OrdinalIgnoreCase);
            var localSet = new HashSet<string>(local, StringComparer.OrdinalIgnoreCase);
            int peerPushed = 0, peerPulled = 0;
            var missingOnPeer = local.Where(h => !remote.Contains(h)).ToList();
            var missingLocally = remote.Where(h => !localSet.Contains(h)).Select(h => h.ToLowerInvariant()).ToList();
            foreach (var sha in missingOnPeer)
            {
                try
                {
                    // PushToPeerAsync sends HEAD first and skips the upload when the peer already
                    // has the blob; this descriptor sets only the hash and an empty MD5.
                    await PushToPeerAsync(peer, sha, new BlobDescriptor { Sha256Hex = sha, Md5Base64 = string.Empty }, ct).ConfigureAwait(false);
                    peerPushed++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Pushing blob {Sha} to peer {Peer} failed.", sha, peer);
                }
            }
            // Pull errors are logged inside PullFromPeerAsync and appear here only in the counts.
            foreach (var sha in missingLocally)
                if (await PullFromPeerAsync(peer, sha, ct).ConfigureAwait(false)) peerPulled++;
            // Failures are whatever is left of both lists: 3 missing on the peer with 2 pushed
            // plus 4 missing locally with 4 pulled gives 1.
            var peerFailed = missingOnPeer.Count - peerPushed + missingLocally.Count - peerPulled;
            Interlocked.Add(ref _failures, peerFailed);
            (pushed, pulled, failed) = (pushed + peerPushed, pulled + peerPulled, failed + peerFailed);
            var now = DateTimeOffset.UtcNow;
            // The peer's count is estimated as its manifest size plus what was just pushed;
            // LastSuccessfulSyncUtc moves only on a pass with no failures, otherwise it keeps the
            // earlier value, and the error is cleared.
            _peerStatus[peer] = new PeerBlobEndpointStatus(peer, true, latencyMs, manifest.Hashes.Count + peerPushed,
                missingOnPeer.Count - peerPushed, missingLocally.Count - peerPulled, now,
                peerFailed == 0 ? now : _peerStatus.GetValueOrDefault(peer)?.LastSuccessfulSyncUtc, null);
        }
        // Built after all peers so the result carries the updated per-peer entries; it lists local
        // hashes once more for the count.
        var status = GetStatus(DateTimeOffset.UtcNow);
        return new PeerBlobReconcileResult(DateTimeOffset.UtcNow, sw.ElapsedMilliseconds, status.LocalBlobCount,
            pushed, pulled, failed, allReachable, status.AllPeersInSync, status.Peers);
    }

    /// <summary>Records the outcome of the last call to <paramref name="peer"/>; null error means it answered.</summary>
    private void MarkPeer(string peer, string? error)
    {
        var now = DateTimeOffset.UtcNow;
        // Updating an existing entry keeps latency and counts from the last reconcile and changes
        // only reachability, check time and error; a first-seen peer starts with zeros.
        _peerStatus.AddOrUpdate(peer,
            p => new PeerBlobEndpointStatus(p, error is null, null, 0, 0, 0, now, null, error),
            (_, s) => s with { Reachable = error is null, LastCheckedUtc = now, LastError = error });
    }

    /// <summary>
    /// Existence, retention, legal hold and delete act on the local store only; none of them is
    /// sent to peers.
    /// </summary>
    public Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default)
        => _inner.ExistsAsync(sha256Hex, cancellationToken);

    public Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default)
        => _inner.ExtendRetentionAsync(sha256Hex, mode, retainUntilUtc, cancellationToken);

    public Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default)
        => _inner.SetLegalHoldAsync(sha256Hex, enabled, cancellationToken);

    public Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default)
        => _inner.DeleteAsync(sha256Hex, bypassGovernanceRetention, cancellationToken);

    /// <summary>Hashes of the blobs held on this node's disk, sorted, at most <paramref name="maxCount"/>.</summary>
    public IReadOnlyList<string> ListLocalBlobHashes(int maxCount)
        => PeerBlobAuth.EnumerateLocalBlobHashes(_dataDirectory, maxCount);

    /// <summary>
    /// The Direct members answer peers from this node's copy alone, so a peer's request never
    /// triggers failover to yet another peer.
    /// </summary>
    public Task<bool> ExistsLocalDirectAsync(string sha256Hex, CancellationToken cancellationToken = default)
        => _inner.ExistsAsync(sha256Hex, cancellationToken);

    public async Task<Stream?> OpenLocalReadDirectAsync(string sha256Hex, CancellationToken cancellationToken = default)
        => await _inner.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Stores a blob sent by a peer. The body is staged and hashed first; a body whose SHA-256 is
    /// not <paramref name="expectedSha256"/> throws <see cref="InvalidDataException"/> and is never stored.
    /// </summary>
    public async Task<BlobDescriptor> PutFromPeerAsync(string expectedSha256, Stream body, BlobWriteRequest request, CancellationToken cancellationToken = default)
    {
        // Lowercased because it is compared ordinally with the lowercase hex computed below.
        var expected = expectedSha256.Trim().ToLowerInvariant();
        var tempRoot = Path.GetFullPath(Path.Combine(_dataDirectory, "tmp"));
        Directory.CreateDirectory(tempRoot);
        // A fresh GUID name opened with CreateNew means concurrent receptions never share a
        // staging file.
        var tempPath = Path.Combine(tempRoot, $"peer-{Guid.NewGuid():N}.tmp");
        // Rented from the shared pool and always handed back in the finally block.
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // The using block closes the staging file before it is reopened for reading below.
            await using (var temp = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                int read;
                // Hashing and writing happen in the same pass, so the peer's body is read only
                // once.
                while ((read = await body.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hasher.AppendData(buffer, 0, read);
                    await temp.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }

            var computed = Convert.ToHexStringLower(hasher.GetHashAndReset());
            if (!string.Equals(computed, expected, StringComparison.Ordinal))
                throw new InvalidDataException($"Peer blob SHA-256 mismatch: expected '{expected}', computed '{computed}'.");

            // Only bytes whose hash matched reach the inner store.
            await using var verified = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            // The local store is written directly: a blob received from a peer is not sent on again.
            var stored = await _inner.PutAsync(verified, request, cancellationToken).ConfigureAwait(false);
            // Counted only after the inner store has accepted the blob.
            Interlocked.Increment(ref _receivedIn);
            return stored;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // Runs on success and on failure, so a mismatched body is removed too; errors while
            // deleting are swallowed.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* cleanup race */ }
        }
    }

    /// <summary>Sends the blob to every peer that lacks it; throws if any peer could not take it.</summary>
    private async Task ReplicateAsync(BlobDescriptor blob, CancellationToken ct)
    {
        // Lowercased so the route path and signature use the same form as the other peer calls.
        var sha = blob.Sha256Hex.ToLowerInvariant();
        var failures = new List<string>();
        // Every peer is tried even after one fails, and all failures are gathered into a single
        // exception at the end.
        foreach (var peer in Peers)
        {
            try
            {
                await PushToPeerAsync(peer, sha, blob, ct).ConfigureAwait(false);
                MarkPeer(peer, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Counted once per failing peer, not once per blob.
                Interlocked.Increment(ref _failures);
                MarkPeer(peer, ex.Message);
                failures.Add($"{peer}: {ex.Message}");
            }
        }
        if (failures.Count > 0)
            throw new PeerBlobReplicationException($"Blob {sha} could not be replicated to {failures.Count} peer(s): {string.Join("; ", failures)}");
    }

    private async Task PushToPeerAsync(string peer, string sha, BlobDescriptor blob, CancellationToken ct)
    {
        var path = $"{PeerBlobAuth.InternalRoutePrefix}/{sha}";
        // A success status to HEAD means the peer already has the blob; it returns without an
        // upload and without counting it in _replicatedOut.
        using (var head = new HttpRequestMessage(HttpMethod.Head, peer + path))
        {
            Sign(head, path, sha);
            using var headResp = await _http.Value.SendAsync(head, ct).ConfigureAwait(false);
            if (headResp.IsSuccessStatusCode) return;
        }

        // Opened from the inner store, so only this node's copy is ever sent.
        await using var content = await _inner.OpenReadAsync(sha, ct).ConfigureAwait(false)
            ?? throw new PeerBlobReplicationException($"Blob {sha} vanished locally before replication.");
        using var put = new HttpRequestMessage(HttpMethod.Put, peer + path) { Content = new StreamContent(content) };
        put.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // Lock mode, retention and legal hold travel as headers only when set; retention goes as
        // UTC in round-trip "O" format.
        if (blob.LockMode != BlobLockMode.None)
            put.Headers.TryAddWithoutValidation(PeerBlobAuth.LockModeHeader, blob.LockMode.ToString());
        if (blob.RetainUntilUtc is { } until)
            put.Headers.TryAddWithoutValidation(PeerBlobAuth.RetainUntilHeader, until.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        if (blob.LegalHold)
            put.Headers.TryAddWithoutValidation(PeerBlobAuth.LegalHoldHeader, "true");
        Sign(put, path, sha);
        using var resp = await _http.Value.SendAsync(put, ct).ConfigureAwait(false);
        // A non-success answer throws, and ReplicateAsync or ReconcileAsync catches it.
        if (!resp.IsSuccessStatusCode)
            throw new PeerBlobReplicationException($"Peer answered HTTP {(int)resp.StatusCode}.");
        Interlocked.Increment(ref _replicatedOut);
    }

    /// <summary>
    /// The HMAC key is derived on every call from the replication options and the cluster.
    /// </summary>
    private void Sign(HttpRequestMessage request, string path, string sha)
        => PeerBlobAuth.SignRequest(request, PeerBlobAuth.DeriveHmacKey(_options, _cluster), _cluster.NodeId, path, sha);

    /// <summary>Async mode: one background loop drains the queue, retrying with a growing delay.</summary>
    private void EnsurePump()
    {
        // Only the first caller gets 0 back and starts the loop; later calls return at once.
        if (Interlocked.Exchange(ref _pumpStarted, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            // Uses CancellationToken.None, so an async replication is not tied to the request that
            // queued it.
            await foreach (var (blob, attempt) in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    await ReplicateAsync(blob, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Attempts count from 1: with MaxRetryAttempts 3 a blob is tried on attempts
                    // 1, 2 and 3, then dropped with a warning.
                    if (attempt >= Math.Max(1, _options.MaxRetryAttempts))
                    {
                        _logger.LogWarning(ex, "Giving up replicating blob {Sha} after {Attempts} attempts.", blob.Sha256Hex, attempt);
                        continue;
                    }
                    // Not awaited, so the loop keeps draining other blobs while this one waits out
                    // its delay.
                    _ = RequeueLaterAsync(blob, attempt + 1);
                }
            }
        });
    }

    private async Task RequeueLaterAsync(BlobDescriptor blob, int attempt)
    {
        // Waits 5·attempt² seconds, capped at 300: attempt 2 waits 20 s, attempt 3 waits 45 s,
        // attempt 8 would be 320 and becomes 300; a full queue then drops its oldest entry.
        await Task.Delay(TimeSpan.FromSeconds(Math.Min(300, 5 * attempt * attempt))).ConfigureAwait(false);
        _queue.Writer.TryWrite((blob, attempt));
    }

    private HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler();
        if (_options.AllowSelfSignedPeerCerts)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // The timeout is at least one second and covers each whole peer request, including uploads
        // and downloads.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Max(1, _options.RequestTimeoutSeconds)) };
    }
}
