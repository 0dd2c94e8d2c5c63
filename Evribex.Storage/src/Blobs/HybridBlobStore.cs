/*
 * Reads and writes blobs across a local file-system store and an S3 store, addressed by a hex hash
 * string. Writes always land locally first, then reach S3 either by a direct copy from the cached
 * file or by re-streaming it. Reads try the local copy; on a miss they pull the blob from S3 and
 * cache it, buffering up to 4 MiB in memory and otherwise chaining the buffered bytes ahead of the
 * rest of the network stream. Retention, legal hold and delete go to S3 first, then to the local
 * copy only when it exists.
 */
using System.Buffers;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Blobs;

/// <summary>
/// Air-gap/offline blob tier used with WORM mandates: read local first, else hydrate from object store and cache locally.
/// </summary>
public sealed class HybridBlobStore : IBlobStore
{
    private readonly FileSystemBlobStore localStore;
    private readonly S3BlobStore remoteStore;
    /// <summary>
    /// Cap on bytes buffered in memory while hydrating from S3: 4 * 1024 * 1024 = 4,194,304, which
    /// is exactly 64 full reads of the 64 KiB pool buffer.
    /// </summary>
    private const int MaxInMemoryHydrationBytes = 4 * 1024 * 1024;

    public HybridBlobStore(FileSystemBlobStore localCache, S3BlobStore remoteS3)
    {
        localStore = localCache;
        remoteStore = remoteS3;
    }

    public BlobBackendType BackendType => BlobBackendType.Hybrid;

    /// <summary>
    /// The local write must finish first because both upload paths read from the cached copy it
    /// produces.
    /// </summary>
    public async Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest? request = null, CancellationToken cancellationToken = default)
    {
        // Always materialize locally durable copy first (air-gap safe).
        BlobDescriptor localDescriptor = await localStore.PutAsync(emlStream, request, cancellationToken).ConfigureAwait(false);

        // Attempt to populate the object store directly from the local cache copy.
        BlobDescriptor? copiedRemote = await remoteStore.TryPutFromLocalCacheAsync(localDescriptor, request, cancellationToken).ConfigureAwait(false);
        // A null result means the direct copy did not happen; a non-null descriptor is returned as
        // given, without the Hybrid override applied below.
        if (copiedRemote is not null)
        {
            return copiedRemote;
        }

        // Fallback: stream the just-written bytes upstream.
        Stream? cachedRawStream = await localStore.OpenReadAsync(localDescriptor.Sha256Hex, cancellationToken).ConfigureAwait(false);
        // Re-opening by the local descriptor's hash must succeed right after a successful write,
        // so a null here is treated as a broken invariant rather than a miss.
        await using Stream shadow = cachedRawStream ?? throw new InvalidOperationException("Local cache stream missing immediately after write.");

        BlobDescriptor remoteDescriptor = await remoteStore.PutAsync(shadow, request, cancellationToken).ConfigureAwait(false);
        // The S3 descriptor keeps its own fields, but the backend is reported as Hybrid and the
        // lock mode, legal hold and retention date come from the local write.
        return remoteDescriptor with { Backend = BlobBackendType.Hybrid, LockMode = localDescriptor.LockMode, LegalHold = localDescriptor.LegalHold, RetainUntilUtc = localDescriptor.RetainUntilUtc };
    }

    /// <summary>
    /// Returns the local stream on a hit, null when neither store has the blob, otherwise a stream
    /// over the freshly cached content; the caller owns and must dispose the returned stream.
    /// </summary>
    public async Task<Stream?> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        Stream? local = await localStore.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
        if (local is not null)
        {
            return local;
        }

        Stream? s3Stream = await remoteStore.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
        // The remote stream is disposed when this method returns; neither returned stream depends
        // on it staying open.
        await using Stream remote = s3Stream!;
        if (remote is null)
        {
            return null;
        }

        // Convert streaming network reads into the local cache without requesting unsupported
        // Seek on the remote response stream. When the blob fits within an in-memory budget we hydrate it once;
        // larger responses use PrefixedForwardReadStream so the cache append is single-pass forward-only.
        MemoryStream mem = new();
        // One 64 KiB pool buffer serves every remote read; it is returned in the finally block, so
        // nothing handed back to the caller may reference it.
        byte[] rented = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            bool fitsInMemory = true;
            int overflowRead = 0;
            while (true)
            {
                int n = await remote.ReadAsync(rented, cancellationToken).ConfigureAwait(false);
                if (n == 0)
                {
                    break;
                }

                // Checked before writing, so mem never exceeds the cap. Example: after 64 full
                // reads mem holds 4,194,304 bytes; a 65th read of n = 10 gives 4,194,314 > cap,
                // leaving those 10 bytes only in rented with overflowRead = 10.
                if (mem.Length + n > MaxInMemoryHydrationBytes)
                {
                    fitsInMemory = false;
                    overflowRead = n;
                    break;
                }

                mem.Write(rented, 0, n);
            }

            // Reached only when the remote stream ended within the cap, so mem holds the whole
            // blob.
            if (fitsInMemory)
            {
                // Rewinding before and after the cache write lets the same buffer feed the store
                // and then be returned to the caller from its start.
                mem.Position = 0;
                await localStore.PutAsync(mem, new BlobWriteRequest(), cancellationToken).ConfigureAwait(false);
                mem.Position = 0;
                MemoryStream ownedMemory = mem;
                // Clearing mem hands ownership to the caller, so the finally block does not
                // dispose the stream being returned.
                mem = null!;
                return ownedMemory;
            }

            mem.Position = 0;
            // Byte order is the buffered prefix, then the overflowRead bytes still in rented, then
            // the unread rest of remote, reproducing the full blob in one forward pass without
            // seeking the network stream.
            await using PrefixedForwardReadStream combined = new(mem, rented, overflowRead, remote);
            await localStore.PutAsync(combined, new BlobWriteRequest(), cancellationToken).ConfigureAwait(false);
            // The large blob is not kept in memory, so the result comes from re-opening the cached
            // copy by the requested hash.
            return await localStore.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
            // Disposes the buffer on the overflow path and on exceptions; after the in-memory
            // return mem is null and nothing is disposed.
            mem?.Dispose();
        }
    }

    public async Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default)
    {
        // A local hit skips the S3 call; a false answer means neither store reported the blob.
        if (await localStore.ExistsAsync(sha256Hex, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        return await remoteStore.ExistsAsync(sha256Hex, cancellationToken).ConfigureAwait(false);
    }

    public async Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default)
    {
        // S3 is updated first, so if it throws the local copy is left unchanged; the local update
        // is skipped when the blob is not cached.
        await remoteStore.ExtendRetentionAsync(sha256Hex, mode, retainUntilUtc, cancellationToken).ConfigureAwait(false);
        if (await localStore.ExistsAsync(sha256Hex, cancellationToken).ConfigureAwait(false))
        {
            await localStore.ExtendRetentionAsync(sha256Hex, mode, retainUntilUtc, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default)
    {
        // Same order as retention: S3 first, local only when cached, so a failure on S3 leaves the
        // local hold untouched.
        await remoteStore.SetLegalHoldAsync(sha256Hex, enabled, cancellationToken).ConfigureAwait(false);
        if (await localStore.ExistsAsync(sha256Hex, cancellationToken).ConfigureAwait(false))
        {
            await localStore.SetLegalHoldAsync(sha256Hex, enabled, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default)
    {
        bool deletedRemote = await remoteStore.DeleteAsync(sha256Hex, bypassGovernanceRetention, cancellationToken).ConfigureAwait(false);
        if (await localStore.ExistsAsync(sha256Hex, cancellationToken).ConfigureAwait(false))
        {
            // The local copy is removed with governance bypass only once the remote delete has
            // succeeded; otherwise the caller's bypass choice applies to it.
            await localStore.DeleteAsync(sha256Hex, bypassGovernanceRetention: deletedRemote || bypassGovernanceRetention, cancellationToken).ConfigureAwait(false);
        }

        // Only the S3 result is reported; the outcome of the local delete is not.
        return deletedRemote;
    }

    /// <summary>
    /// Replays a bounded in-memory prefix followed by a non-seekable tail stream so the cache write pipeline
    /// never requests <see cref="Stream.Seek"/> on a network response stream.
    /// </summary>
    private sealed class PrefixedForwardReadStream : Stream
    {
        private readonly MemoryStream prefix;

        /// <summary>
        /// Pool buffer holding bytes read past the in-memory cap; only its first middleCount bytes
        /// are replayed, and it must not be returned to the pool while this stream is read.
        /// </summary>
        private readonly byte[] middle;

        private readonly int middleCount;

        private readonly Stream tail;

        /// <summary>
        /// Next unread index into middle; reaches middleCount once the overflow chunk is fully
        /// replayed.
        /// </summary>
        private int _middleOffset;

        /// <summary>
        /// Latches once prefix yields 0, so later reads go straight to middle and tail.
        /// </summary>
        private bool _prefixDone;

        public PrefixedForwardReadStream(MemoryStream prefix, byte[] middle, int middleCount, Stream tail)
        {
            this.prefix = prefix;
            this.middle = middle;
            this.middleCount = middleCount;
            this.tail = tail;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        /// <summary>
        /// Each call serves from one source only, so a read at a boundary can return fewer bytes
        /// than requested while more data follows. Example: with 3 bytes left in prefix and a
        /// 10-byte buffer, this returns 3 and the next call moves on to middle.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            // An empty buffer returns 0 without advancing any source, so it is never mistaken for
            // switching sources.
            if (buffer.IsEmpty)
            {
                return 0;
            }

            if (!_prefixDone)
            {
                int read = prefix.Read(buffer);
                if (read > 0)
                {
                    return read;
                }

                _prefixDone = true;
            }

            if (_middleOffset < middleCount)
            {
                int chunk = Math.Min(buffer.Length, middleCount - _middleOffset);
                middle.AsSpan(_middleOffset, chunk).CopyTo(buffer);
                _middleOffset += chunk;
                return chunk;
            }

            return tail.Read(buffer);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        /// <summary>
        /// Mirrors the synchronous path: prefix and middle are served synchronously, and only the
        /// tail read awaits I/O.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (buffer.IsEmpty)
            {
                return ValueTask.FromResult(0);
            }

            if (!_prefixDone)
            {
                int read = prefix.Read(buffer.Span);
                if (read > 0)
                {
                    return ValueTask.FromResult(read);
                }

                _prefixDone = true;
            }

            if (_middleOffset < middleCount)
            {
                int chunk = Math.Min(buffer.Length, middleCount - _middleOffset);
                middle.AsSpan(_middleOffset, chunk).CopyTo(buffer.Span);
                _middleOffset += chunk;
                return ValueTask.FromResult(chunk);
            }

            // Cancellation reaches only the tail read.
            return tail.ReadAsync(buffer, cancellationToken);
        }

        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
