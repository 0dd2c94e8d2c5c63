/*
 * Exposes Zstandard compression or decompression as a one-way Stream wrapped around a ZstdSharp
 * codec stream chosen once at construction. Reads, writes, flushes and disposal are all forwarded
 * to that codec; length, position and seeking are never supported.
 */
using System.IO.Compression;
using ZstdSharp;

namespace Evribex.Storage.Blobs;

/// <summary>
/// Zstandard (de)compression in the shape of the framework's compression streams
/// (stream, <see cref="CompressionMode"/>, leaveOpen), backed by the ZstdSharp port. Compression
/// uses level 3, the level the ".eml.zst" blobs are written with.
/// </summary>
public sealed class ZstandardStream : Stream
{
    /// <summary>
    /// Used only on the compressing side; decompression reads the frames without a level.
    /// </summary>
    private const int CompressionLevel = 3;
    private readonly Stream _codec;
    private readonly CompressionMode _mode;

    public ZstandardStream(Stream stream, CompressionMode mode, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _mode = mode;
        // Mode decides the codec, and leaveOpen, passed to it, decides whether disposing also
        // closes the underlying stream.
        _codec = mode == CompressionMode.Compress
            ? new CompressionStream(stream, CompressionLevel, leaveOpen: leaveOpen)
            : new DecompressionStream(stream, leaveOpen: leaveOpen);
    }

    /// <summary>
    /// Each instance works in one direction only: reading for Decompress, writing for Compress.
    /// </summary>
    public override bool CanRead => _mode == CompressionMode.Decompress;
    public override bool CanWrite => _mode == CompressionMode.Compress;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// All I/O goes straight to the codec with no buffering of its own.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => _codec.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _codec.Read(buffer);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _codec.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => _codec.ReadAsync(buffer, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => _codec.Write(buffer, offset, count);
    public override void Write(ReadOnlySpan<byte> buffer) => _codec.Write(buffer);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _codec.WriteAsync(buffer, offset, count, cancellationToken);
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => _codec.WriteAsync(buffer, cancellationToken);
    public override void Flush() => _codec.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _codec.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// The codec is disposed before the base class, so the underlying stream is handled according
    /// to leaveOpen.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _codec.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The async path disposes the codec asynchronously rather than going through the synchronous
    /// Dispose.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await _codec.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
