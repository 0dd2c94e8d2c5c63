/*
 * Buffers payload bytes in a MemoryStream and moves them, once, into a temp file when a write or
 * SetLength would pass the threshold. Every Stream member goes through ActiveStream, which picks
 * the file if one exists and otherwise the memory stream, and throws once disposed. Spilling
 * copies the bytes already held and carries the current position over, so callers see no change in
 * content or offset. ToByteArray and ToByteArrayAsync return the whole content whichever store
 * holds it, without moving the position.
 */
namespace Evribex.Core.IO;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A payload buffer for bounded transport/cache spooling: holds its content in a
/// <see cref="MemoryStream"/> until it grows past the threshold (default 64 KiB), then spills to
/// a delete-on-close temp file in the system temp directory and continues there.
/// </summary>
public sealed class SpooledMemoryStream : Stream
{
    /// <summary>Default spill point — payloads below this stay in memory.</summary>
    public const int DefaultThresholdBytes = 65536;

    private readonly int _thresholdBytes;
    /// <summary>
    /// While the stream is open, exactly one of _memory and _file is set: _memory before a spill,
    /// _file after it. After disposal both are null.
    /// </summary>
    private MemoryStream? _memory;
    private FileStream? _file;
    private bool _disposed;

    public SpooledMemoryStream(int thresholdBytes = DefaultThresholdBytes)
    {
        // Thresholds below 4096 are raised to 4096; for example, 1000 becomes 4096. The initial
        // capacity is the threshold or 8192, whichever is smaller, so the default 65536 starts at
        // 8192.
        _thresholdBytes = Math.Max(4096, thresholdBytes);
        _memory = new MemoryStream(Math.Min(_thresholdBytes, 8192));
    }

    public bool IsBackedByDisk => _file != null;

    private Stream ActiveStream
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The file wins whenever it exists, so after a spill every delegated call moves to
            // disk with no further checks.
            return (Stream?)_file ?? _memory!;
        }
    }

    /// <inheritdoc/>
    public override bool CanRead => !_disposed;

    /// <inheritdoc/>
    public override bool CanSeek => !_disposed;

    /// <inheritdoc/>
    public override bool CanWrite => !_disposed;

    /// <inheritdoc/>
    public override long Length => ActiveStream.Length;

    /// <inheritdoc/>
    public override long Position
    {
        get => ActiveStream.Position;
        set => ActiveStream.Position = value;
    }

    /// <inheritdoc/>
    public override void Flush() => ActiveStream.Flush();

    /// <inheritdoc/>
    public override Task FlushAsync(CancellationToken cancellationToken) =>
        ActiveStream.FlushAsync(cancellationToken);

    /// <inheritdoc/>
    public override int Read(byte[] buffer, int offset, int count) =>
        ActiveStream.Read(buffer, offset, count);

    /// <inheritdoc/>
    public override int Read(Span<byte> buffer) => ActiveStream.Read(buffer);

    /// <inheritdoc/>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        ActiveStream.ReadAsync(buffer, cancellationToken);

    /// <inheritdoc/>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ActiveStream.ReadAsync(buffer, offset, count, cancellationToken);

    /// <inheritdoc/>
    public override long Seek(long offset, SeekOrigin origin) => ActiveStream.Seek(offset, origin);

    /// <inheritdoc/>
    public override void SetLength(long value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The memory stream spills only for a length strictly above the threshold. With the
        // default, 65536 stays in memory and 70000 goes to disk.
        if (_file == null && value > _thresholdBytes)
            SpillToDisk();
        ActiveStream.SetLength(value);
    }

    /// <inheritdoc/>
    public override void Write(byte[] buffer, int offset, int count) =>
        Write((ReadOnlySpan<byte>)buffer.AsSpan(offset, count));

    /// <inheritdoc/>
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Decide the spill before writing so the whole chunk lands in one backing store.
        if (_file == null && _memory!.Position + buffer.Length > _thresholdBytes)
            SpillToDisk();
        // ActiveStream is read again after the possible spill, so a spilled chunk lands in the
        // file at the offset carried over from memory.
        ActiveStream.Write(buffer);
    }

    /// <inheritdoc/>
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The test uses the write position, not the length. If 60000 bytes are held and the
        // position is rewound to 0, a 10000-byte write stays in memory.
        if (_file == null && _memory!.Position + buffer.Length > _thresholdBytes)
            await SpillToDiskAsync(cancellationToken).ConfigureAwait(false);
        await ActiveStream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    /// <summary>
    /// Copies the full current contents into a byte array, leaving the read position untouched.
    /// </summary>
    public byte[] ToByteArray()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // MemoryStream.ToArray copies the whole length regardless of Position, so the position
        // needs no handling on this path.
        if (_memory != null)
            return _memory.ToArray();

        long len = _file!.Length;
        if (len == 0) return [];
        // The length is cast to int below, so anything above Array.MaxLength has to be rejected
        // first.
        if (len > Array.MaxLength)
            throw new InvalidOperationException(
                "Spooled payload exceeds maximum managed byte array length.");

        long savedPos = _file.Position;
        _file.Position = 0;
        // The array can skip zeroing because ReadExactly either fills every byte or throws.
        byte[] arr = GC.AllocateUninitializedArray<byte>((int)len);
        _file.ReadExactly(arr);
        _file.Position = savedPos;
        return arr;
    }

    /// <summary>Async version of <see cref="ToByteArray"/> for large spilled payloads.</summary>
    public async Task<byte[]> ToByteArrayAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This mirrors ToByteArray, with the file read awaited so a large spilled payload does not
        // block the thread.
        if (_memory != null)
            return _memory.ToArray();

        long len = _file!.Length;
        if (len == 0) return [];
        if (len > Array.MaxLength)
            throw new InvalidOperationException(
                "Spooled payload exceeds maximum managed byte array length.");

        long savedPos = _file.Position;
        _file.Position = 0;
        var arr = GC.AllocateUninitializedArray<byte>((int)len);
        await _file.ReadExactlyAsync(arr, ct).ConfigureAwait(false);
        _file.Position = savedPos;
        return arr;
    }

    private void SpillToDisk()
    {
        // This guard makes a second spill a no-op.
        if (_file != null || _memory == null) return;
        // Data already written into the memory stream is copied out once; the file then grows
        // by the writes themselves.
        long writePos = _memory.Position;
        FileStream fs = CreateTempFileStream();
        // TryGetBuffer succeeds for a stream built with a capacity, and seg.Count is the full
        // length, not the position. All held bytes are copied, including any past a rewound
        // position.
        if (_memory.TryGetBuffer(out ArraySegment<byte> seg) && seg.Count > 0)
            fs.Write(seg.Array!, seg.Offset, seg.Count);
        else
        {
            _memory.Position = 0;
            _memory.CopyTo(fs);
        }
        // The old write position is restored, so the pending write continues at the same offset.
        // For example, with length 5000 and position 1000, the file ends up at position 1000
        // holding 5000 bytes.
        fs.Position = writePos;
        _memory.Dispose();
        // Clearing _memory is what flips ActiveStream to the file and blocks any further spill.
        _memory = null;
        _file = fs;
    }

    private async Task SpillToDiskAsync(CancellationToken ct)
    {
        if (_file != null || _memory == null) return;
        // This is the same sequence as SpillToDisk, with the copy awaited.
        long savedPos = _memory.Position;
        FileStream fs = CreateTempFileStream();
        if (_memory.TryGetBuffer(out ArraySegment<byte> seg) && seg.Count > 0)
            await fs.WriteAsync(seg.AsMemory(), ct).ConfigureAwait(false);
        else
        {
            _memory.Position = 0;
            await _memory.CopyToAsync(fs, 16384, ct).ConfigureAwait(false);
        }
        fs.Position = savedPos;
        _memory.Dispose();
        _memory = null;
        _file = fs;
    }

    private static FileStream CreateTempFileStream()
    {
        string dir = Path.Combine(Path.GetTempPath(), "evribex-spool");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        string fp = Path.Combine(dir, $"spool-{Guid.NewGuid():N}.tmp");
        // The file is opened with CreateNew and a fresh GUID name, so an existing file causes a
        // throw instead of being reused. DeleteOnClose removes it when _file is disposed, and
        // FileShare.None keeps other handles out while it is open.
        return new FileStream(fp, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, DefaultThresholdBytes,
            FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // The flag is set first, so repeated Dispose calls skip the cleanup. From here on the
            // Can* properties return false and ActiveStream throws.
            _disposed = true;
            // On the finalizer path (disposing false), the managed streams are left to their own
            // finalization.
            if (disposing)
            {
                _memory?.Dispose();
                _memory = null;
                _file?.Dispose();
                _file = null;
            }
        }
        base.Dispose(disposing);
    }

    /// <inheritdoc/>
    public override async ValueTask DisposeAsync()
    {
        // This shares the _disposed flag with Dispose(bool), so whichever runs first does the
        // cleanup.
        if (!_disposed)
        {
            _disposed = true;
            if (_memory != null)
            {
                await _memory.DisposeAsync().ConfigureAwait(false);
                _memory = null;
            }
            if (_file != null)
            {
                await _file.DisposeAsync().ConfigureAwait(false);
                _file = null;
            }
        }
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
