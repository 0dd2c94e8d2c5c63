/*
 * Writes and reads NXB1 backup objects and the pass-through streams that hash them on the way. A
 * writer gets an encryptor from CreateEncryptor, which buffers plaintext into fixed-size chunks
 * and seals the last one as final when it is disposed. A reader calls ReadHeader first, then hands
 * that header to CreateDecryptor, which returns authenticated plaintext chunk by chunk and can
 * inflate gzip through a private view of its own plaintext. Each chunk's GCM nonce comes from the
 * header's 8-byte prefix and the chunk index. Its associated data binds the header, the object
 * key, the index and the final flag. HashingWriteStream, HashingReadStream and VerifyingReadStream
 * count or check SHA-256 of whatever flows through them.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// The NXB1 envelope: header layout, nonces and associated data, and the stream plumbing of
/// the chunked AES-256-GCM encryptor and decryptor.
/// </summary>
/// <remarks>
/// Header: "NXB1" | flags (1) | cipher (1, 1 = AES-256-GCM) | chunk size (4, big endian) |
/// nonce prefix (8) | data key id length (1) | data key id (UTF-8).
/// </remarks>
public static partial class DataBackupEnvelope
{
    public const int TagSize = 16;
    /// <summary>
    /// ReadHeader accepts chunk sizes from 1024 bytes up to this 16 MiB bound.
    /// </summary>
    public const int MaxChunkSize = 16 * 1024 * 1024;
    public const byte FlagGzip = 1;
    public const byte CipherAes256Gcm = 1;
    /// <summary>
    /// The first four header bytes; ReadHeader rejects any object that does not start with them.
    /// </summary>
    private static readonly byte[] Magic = "NXB1"u8.ToArray();

    /// <summary>
    /// With leaveOpen false the encryptor disposes output when it is disposed itself; with true the
    /// caller still owns it.
    /// </summary>
    public static EncryptingStream CreateEncryptor(Stream output, byte[] key, string dataKeyId, string objectKey,
        byte flags, int chunkSize, bool leaveOpen)
        => new(output, key, dataKeyId, objectKey, flags, chunkSize, leaveOpen);

    /// <summary>
    /// With <paramref name="decryptGzip"/> the stream also inflates a gzip payload; otherwise the
    /// caller adds the decompressor where <see cref="Header.Gzip"/> says so.
    /// </summary>
    public static DecryptingStream CreateDecryptor(Stream input, Header header, byte[] key, string objectKey,
        bool decryptGzip)
        => new(input, key, header, objectKey, leaveOpen: false) { InflateGzip = decryptGzip && header.Gzip };

    /// <summary>
    /// Lays out the fixed 19 bytes (4 magic, flags, cipher, 4 chunk size, 8 prefix, 1 id length)
    /// followed by the key id. For example, key id "k1" gives a 21-byte header with byte 18 set to
    /// 2. The prefix is expected to be exactly 8 bytes so that byte 18 and the id land where
    /// ReadHeader looks for them.
    /// </summary>
    private static byte[] BuildHeader(byte flags, string dataKeyId, byte[] prefix, int chunkSize)
    {
        var id = Encoding.UTF8.GetBytes(dataKeyId);
        // The id length is stored in a single byte, so 255 UTF-8 bytes is the most it can record.
        if (id.Length > 255) throw new ArgumentException("Data key id too long.", nameof(dataKeyId));
        var h = new byte[4 + 1 + 1 + 4 + 8 + 1 + id.Length];
        Magic.CopyTo(h, 0);
        h[4] = flags;
        h[5] = CipherAes256Gcm;
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(6), chunkSize);
        prefix.CopyTo(h, 10);
        h[18] = (byte)id.Length;
        id.CopyTo(h, 19);
        return h;
    }

    /// <summary>Reads exactly the header from <paramref name="input"/>; InvalidDataException when it is none.</summary>
    public static Header ReadHeader(Stream input)
    {
        // The fixed part is read first because its last byte says how many key id bytes follow.
        var fixedPart = new byte[19];
        ReadExactly(input, fixedPart);
        if (!fixedPart.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("Not an NXB1 object.");
        if (fixedPart[5] != CipherAes256Gcm)
            throw new InvalidDataException("Unknown NXB1 cipher.");
        var chunkSize = BinaryPrimitives.ReadInt32BigEndian(fixedPart.AsSpan(6));
        // A negative value read from the four bytes also falls outside this range and is rejected.
        if (chunkSize is < 1024 or > MaxChunkSize)
            throw new InvalidDataException("Invalid NXB1 chunk size.");
        var id = new byte[fixedPart[18]];
        ReadExactly(input, id);
        // The header bytes exactly as read: the fixed part, then the key id.
        var raw = new byte[fixedPart.Length + id.Length];
        fixedPart.CopyTo(raw, 0);
        id.CopyTo(raw, fixedPart.Length);
        // The range 10..18 excludes 18, so this is the 8-byte nonce prefix.
        return new Header(fixedPart[4], fixedPart[5], Encoding.UTF8.GetString(id), fixedPart[10..18], chunkSize, raw);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops. A 0 return before the buffer is
    /// full means the stream ended inside the header.
    /// </summary>
    private static void ReadExactly(Stream input, byte[] buffer)
    {
        int have = 0;
        while (have < buffer.Length)
        {
            var n = input.Read(buffer, have, buffer.Length - have);
            if (n == 0) throw new InvalidDataException("NXB1 header truncated.");
            have += n;
        }
    }

    /// <summary>12-byte GCM nonce: the stream's 8-byte prefix and the chunk index (big endian).</summary>
    private static byte[] Nonce(byte[] prefix, long index)
    {
        // The prefix fills bytes 0..7 and the index fills 8..11. For example, chunk 5 ends the
        // nonce with 00 00 00 05. The checked cast throws OverflowException for a negative index
        // or one above uint.MaxValue, so no index can wrap onto an earlier nonce.
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), checked((uint)index));
        return nonce;
    }

    /// <summary>Associated data of a chunk: header, object key, chunk index and the final marker.</summary>
    private static byte[] Aad(byte[] header, byte[] objectKey, long index, bool final)
    {
        // The buffer holds the header, the object key, 8 bytes of index and 1 final byte. The
        // index is written here as a full 64-bit value, unlike the 32 bits it takes in the nonce.
        // Because the final flag is authenticated, a stream cut after a non-final chunk cannot
        // pass as complete.
        var aad = new byte[header.Length + objectKey.Length + 9];
        header.CopyTo(aad, 0);
        objectKey.CopyTo(aad, header.Length);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(header.Length + objectKey.Length), index);
        aad[^1] = final ? (byte)1 : (byte)0;
        return aad;
    }

    public sealed partial class EncryptingStream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        /// <summary>
        /// Once Dispose has sealed the final chunk the stream reports itself as no longer writable.
        /// </summary>
        public override bool CanWrite => !_finished;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// This flushes only the output stream. A partly filled chunk stays buffered until more
        /// data fills it or the stream is disposed.
        /// </summary>
        public override void Flush() => _out.Flush();

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> data)
        {
            // Writing after dispose would append data behind the chunk already sealed as final, so
            // it throws instead.
            if (_finished) throw new ObjectDisposedException(nameof(EncryptingStream));
            while (data.Length > 0)
            {
                // A chunk is emitted only when more data follows, so the last chunk is always the
                // one marked final at dispose.
                if (_filled == _buffer.Length) EmitChunk(final: false);
                // Copies as much as fits in the chunk buffer. For example, with a 1024-byte chunk,
                // 1000 bytes buffered and 100 bytes written: 24 are copied, the next pass emits
                // the full chunk, and the last 76 start a new one.
                var n = Math.Min(data.Length, _buffer.Length - _filled);
                data[..n].CopyTo(_buffer.AsSpan(_filled));
                _filled += n;
                data = data[n..];
            }
        }

        /// <summary>
        /// The async overloads work synchronously on the caller's thread and do not observe the
        /// cancellation token.
        /// </summary>
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer.AsSpan(offset, count));
            return Task.CompletedTask;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The final chunk is written only here, so an encryptor that is never disposed leaves an
        /// object without its final chunk. _finished is set first so that a repeated Dispose or a
        /// later Write does nothing more. The final chunk is emitted even when nothing was
        /// buffered, and the output is flushed before it may be disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_finished)
            {
                _finished = true;
                EmitChunk(final: true);
                _out.Flush();
                _aes.Dispose();
                if (!_leaveOpen) _out.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed partial class DecryptingStream
    {
        /// <summary>
        /// The gzip reader is created on the first Read and kept for the rest of the stream.
        /// </summary>
        private Stream? _inflater;

        /// <summary>Inflate a gzip payload while reading.</summary>
        internal bool InflateGzip { get; init; }

        public Header EnvelopeHeader => _header;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> destination)
        {
            // InflateGzip is fixed at construction; CreateDecryptor sets it only when the caller
            // asked for it and the header has gzip set.
            if (InflateGzip)
            {
                // GZipStream pulls decrypted bytes through PlainView, which calls ReadPlain
                // directly. Reading through this Read instead would feed the inflater back into
                // itself.
                _inflater ??= new GZipStream(new PlainView(this), CompressionMode.Decompress);
                return _inflater.Read(destination);
            }
            return ReadPlain(destination);
        }

        /// <summary>
        /// Like Read, these complete synchronously and ignore the cancellation token.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => Task.FromResult(Read(buffer.AsSpan(offset, count)));

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(Read(buffer.Span));

        /// <summary>Authenticated plaintext; at the end of the data the final chunk must have verified.</summary>
        private int ReadPlain(Span<byte> destination)
        {
            // A zero-length request returns 0 at once and pulls no chunk, so it does not decrypt
            // ahead.
            if (destination.Length == 0) return 0;
            // This loops rather than taking a single chunk, so a chunk that yields no bytes is
            // passed over until data arrives or _done reports the end.
            while (_plainPos == _plainLen)
            {
                if (_done) return 0;
                NextChunk();
            }
            var n = Math.Min(destination.Length, _plainLen - _plainPos);
            _plain.AsSpan(_plainPos, n).CopyTo(destination);
            _plainPos += n;
            return n;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _aes.Dispose();
                if (!_leaveOpen) _in.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>The decrypted bytes before inflation, for the gzip reader.</summary>
        private sealed class PlainView(DecryptingStream owner) : Stream
        {
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => owner.ReadPlain(buffer.AsSpan(offset, count));
            public override int Read(Span<byte> buffer) => owner.ReadPlain(buffer);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}

/// <summary>Write-through stream that counts and SHA-256-hashes what passes.</summary>
public sealed class HashingWriteStream(Stream inner, bool leaveOpen = false) : Stream
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private string? _hex;

    public long BytesWritten { get; private set; }

    /// <summary>Lower-case hex SHA-256 of everything written; ends the hashing.</summary>
    public string HashHex() => _hex ??= Convert.ToHexStringLower(_hash.GetHashAndReset());

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => BytesWritten;
    /// <summary>
    /// The position is simply the number of bytes written so far.
    /// </summary>
    public override long Position { get => BytesWritten; set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>
    /// Each block is hashed and counted before it is handed to the inner stream.
    /// </summary>
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        _hash.AppendData(buffer);
        BytesWritten += buffer.Length;
        inner.Write(buffer);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        _hash.AppendData(buffer.Span);
        BytesWritten += buffer.Length;
        await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hash.Dispose();
            if (!leaveOpen) inner.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Disposes the inner stream asynchronously, and only when leaveOpen is false.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        _hash.Dispose();
        if (!leaveOpen) await inner.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}

/// <summary>Read-through stream that counts what is read and feeds it to the caller's hash.</summary>
public sealed class HashingReadStream(Stream inner, IncrementalHash hash) : Stream
{
    /// <summary>
    /// The hash belongs to the caller, who finalises it after reading; this stream never disposes
    /// it.
    /// </summary>
    public long BytesRead { get; private set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => BytesRead; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var n = inner.Read(buffer);
        // Only the n bytes actually read are hashed, so a 0 return at the end adds nothing.
        hash.AppendData(buffer[..n]);
        BytesRead += n;
        return n;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var n = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        hash.AppendData(buffer.Span[..n]);
        BytesRead += n;
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    protected override void Dispose(bool disposing)
    {
        // Unlike HashingWriteStream there is no leaveOpen: the inner stream is always disposed.
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await inner.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}

/// <summary>Passes a plaintext through and fails at its end when the SHA-256 differs from the expected one.</summary>
public sealed class VerifyingReadStream(Stream inner, string expectedSha256) : Stream
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private bool _checked;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) => Check(buffer, inner.Read(buffer));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        var n = await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        return Check(buffer.Span, n);
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Verification happens only when a read with a non-empty buffer returns 0, that is, at end of
    /// stream. A caller that stops reading before then never gets the check. _checked makes the
    /// comparison run once, and the hex comparison ignores case.
    /// </summary>
    private int Check(Span<byte> buffer, int n)
    {
        if (n > 0)
        {
            _hash.AppendData(buffer[..n]);
        }
        else if (buffer.Length > 0 && !_checked)
        {
            _checked = true;
            // The hash is finalised here and compared with the expected value; a mismatch surfaces
            // as InvalidDataException from that final read.
            var actual = Convert.ToHexStringLower(_hash.GetHashAndReset());
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The blob does not match its SHA-256.");
        }
        return n;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hash.Dispose();
            inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
