using System.Buffers;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// RAM-resident up to the configured threshold; spills to <see cref="Path.GetTempFileName"/> after.
/// </summary>
internal sealed class SmtpSpoolStream : Stream
{
    /// <summary>
    /// Up to 1 MiB is kept in memory before spilling.
    /// </summary>
    public const int DefaultMemoryThresholdBytes = 1024 * 1024;
    private const int ChunkSize = 65536;

    private readonly int _thresholdBytes;
    /// <summary>
    /// Null once data has moved to disk or the stream is disposed. Rented arrays may be longer than
    /// ChunkSize, but only the first ChunkSize bytes of each are used.
    /// </summary>
    private List<byte[]>? _chunks = new(16);
    private long _length;
    private long _position;
    private FileStream? _file;
    private bool _disposed;

    public SmtpSpoolStream(int thresholdBytes = DefaultMemoryThresholdBytes)
    {
        // The threshold is never below one chunk, so 0 or any smaller value becomes 65536.
        _thresholdBytes = Math.Max(ChunkSize, thresholdBytes);
    }

    public bool IsBackedByDisk => _file is not null;

    public override bool CanRead => !_disposed;

    public override bool CanSeek => !_disposed;

    public override bool CanWrite => !_disposed;

    public override long Length
    {
        // After spilling, the file is the only source of length and position.
        get { ObjectDisposedException.ThrowIf(_disposed, this); return _file?.Length ?? _length; }
    }

    public override long Position
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _file?.Position ?? _position;
        }
        set
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            // Positions past the end are allowed. In memory, the next write zero-fills the gap.
            if (_file is not null) _file.Position = value;
            else _position = value;
        }
    }

    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _file?.Flush();
    }

    public override Task FlushAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _file is null ? Task.CompletedTask : _file.FlushAsync(cancellationToken);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_file is not null) return _file.Seek(offset, origin);

        long newPosition = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            SeekOrigin.End => _length + offset,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };

        // Seeking past the end is allowed; only a negative result is rejected.
        if (newPosition < 0) throw new IOException("Attempted to seek before the beginning of the stream.");

        _position = newPosition;
        return _position;
    }

    public override void SetLength(long value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));

        // Growing past the threshold spills to disk first.
        if (_file is null && value > _thresholdBytes)
        {
            SpillToDisk();
        }

        if (_file is not null)
        {
            _file.SetLength(value);
            return;
        }

        if (value > _length)
        {
            // Pooled arrays hold stale data, so growth must clear the new range.
            EnsureZeroFilledUpTo(value);
        }

        _length = value;
        // Truncating moves the position back to the new end.
        if (_position > _length) _position = _length;
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_file is not null) return _file.Read(buffer);

        if (_position >= _length || buffer.IsEmpty) return 0;

        int totalToRead = (int)Math.Min(buffer.Length, _length - _position);
        int totalRead = 0;

        while (totalRead < totalToRead)
        {
            // For example, position 70000 is chunk 1, offset 4464.
            int chunkIndex = (int)(_position / ChunkSize);
            int chunkOffset = (int)(_position % ChunkSize);
            int toCopy = Math.Min(totalToRead - totalRead, ChunkSize - chunkOffset);

            _chunks![chunkIndex].AsSpan(chunkOffset, toCopy).CopyTo(buffer.Slice(totalRead, toCopy));

            _position += toCopy;
            totalRead += toCopy;
        }
        return totalRead;
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_file is not null) return _file.ReadAsync(buffer, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return new ValueTask<int>(Read(buffer.Span));
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.IsEmpty) return;

        // Spill if crossing threshold.
        if (_file is null && _position + buffer.Length > _thresholdBytes)
        {
            SpillToDisk();
        }

        if (_file is not null)
        {
            _file.Write(buffer);
            return;
        }

        // RAM Path: Write into pooled chunks.
        WriteToChunks(buffer);
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (buffer.IsEmpty) return ValueTask.CompletedTask;
        cancellationToken.ThrowIfCancellationRequested();

        // Memory path with room left completes synchronously.
        if (_file is null && _position + buffer.Length <= _thresholdBytes)
        {
            WriteToChunks(buffer.Span);
            return ValueTask.CompletedTask;
        }

        return WriteSpilledAsync(buffer, cancellationToken);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private async ValueTask WriteSpilledAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct)
    {
        if (_file is null) await SpillToDiskAsync(ct).ConfigureAwait(false);
        await _file!.WriteAsync(buffer, ct).ConfigureAwait(false);
    }

    private void WriteToChunks(ReadOnlySpan<byte> buffer)
    {
        if (_position > _length)
        {
            // A write after seeking past the end first zero-fills the gap, so no stale pooled
            // bytes become readable.
            EnsureZeroFilledUpTo(_position);
        }

        while (!buffer.IsEmpty)
        {
            int chunkIndex = (int)(_position / ChunkSize);
            int chunkOffset = (int)(_position % ChunkSize);

            // Chunks are rented lazily, including any skipped by a seek.
            while (_chunks!.Count <= chunkIndex)
            {
                _chunks.Add(ArrayPool<byte>.Shared.Rent(ChunkSize));
            }

            int toCopy = Math.Min(buffer.Length, ChunkSize - chunkOffset);
            buffer.Slice(0, toCopy).CopyTo(_chunks[chunkIndex].AsSpan(chunkOffset, toCopy));

            _position += toCopy;
            if (_position > _length) _length = _position;

            buffer = buffer.Slice(toCopy);
        }
    }

    private void EnsureZeroFilledUpTo(long targetLength)
    {
        while (_length < targetLength)
        {
            int chunkIndex = (int)(_length / ChunkSize);
            int chunkOffset = (int)(_length % ChunkSize);

            while (_chunks!.Count <= chunkIndex)
            {
                _chunks.Add(ArrayPool<byte>.Shared.Rent(ChunkSize));
            }

            int toZero = (int)Math.Min(ChunkSize - chunkOffset, targetLength - _length);
            _chunks![chunkIndex].AsSpan(chunkOffset, toZero).Clear();
            _length += toZero;
        }
    }

    public async Task<byte[]> ToByteArrayAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_file is null)
        {
            if (_length == 0) return [];
            // In memory the length never exceeds the threshold, which is an int, so the cast
            // cannot truncate.
            var result = GC.AllocateUninitializedArray<byte>((int)_length);
            int read = 0;
            int chunkIdx = 0;
            while (read < _length)
            {
                // Every chunk except the last is full, so the copy length is ChunkSize except at
                // the tail.
                int toCopy = (int)Math.Min(ChunkSize, _length - read);
                _chunks![chunkIdx++].AsSpan(0, toCopy).CopyTo(result.AsSpan(read, toCopy));
                read += toCopy;
            }
            return result;
        }

        // Disk Path: Read from the start of the file
        var diskLength = _file!.Length;
        if (diskLength == 0) return [];
        if (diskLength > Array.MaxLength)
            throw new InvalidOperationException("Spooled payload exceeds maximum managed byte array length.");

        // Reading moves the file position, so it is restored afterwards and later writes continue
        // where they left off.
        long savedPos = _file.Position;
        _file.Position = 0;

        var diskResult = GC.AllocateUninitializedArray<byte>((int)diskLength);
        await _file.ReadExactlyAsync(diskResult.AsMemory(), ct).ConfigureAwait(false);
        
        _file.Position = savedPos; // Restore stream position
        return diskResult;
    }

    private void SpillToDisk()
    {
        // This is also a no-op after dispose, when the chunk list is gone.
        if (_file is not null || _chunks is null) return;
        
        var fs = CreateTempFileStream();
        long rem = _length;
        int chunkIdx = 0;
        while (rem > 0)
        {
            int toWrite = (int)Math.Min(ChunkSize, rem);
            fs.Write(_chunks[chunkIdx++], 0, toWrite);
            rem -= toWrite;
        }
        
        // The logical position carries over, including a position past the end.
        fs.Position = _position;
        // Chunks are returned only after all data is copied. If copying throws, the stream stays
        // in memory mode.
        ReturnChunks();
        _file = fs;
    }

    private async Task SpillToDiskAsync(CancellationToken ct)
    {
        if (_file is not null || _chunks is null) return;

        var fs = CreateTempFileStream();
        long rem = _length;
        int chunkIdx = 0;
        while (rem > 0)
        {
            int toWrite = (int)Math.Min(ChunkSize, rem);
            await fs.WriteAsync(_chunks[chunkIdx++].AsMemory(0, toWrite), ct).ConfigureAwait(false);
            rem -= toWrite;
        }

        fs.Position = _position;
        ReturnChunks();
        _file = fs;
    }

    private static FileStream CreateTempFileStream()
    {
        // GetTempFileName already creates the empty file, hence FileMode.Open. DeleteOnClose
        // removes the file when the stream is disposed.
        var path = Path.GetTempFileName();
        try
        {
            return new FileStream(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None,
                ChunkSize,
                FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch
        {
            // If the spill open fails before the stream takes ownership, delete the
            // placeholder file so it does not leak in the temp directory.
            try { File.Delete(path); } catch { /* best-effort */ }
            throw;
        }
    }

    private void ReturnChunks()
    {
        var toReturn = _chunks;
        // The field is cleared first, so a second call cannot return the same arrays to the pool
        // twice.
        _chunks = null;
        if (toReturn is null) return;
        foreach (var chunk in toReturn) ArrayPool<byte>.Shared.Return(chunk);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            // Set first so that repeated Dispose or DisposeAsync calls release nothing twice.
            _disposed = true;
            if (disposing)
            {
                ReturnChunks();
                _file?.Dispose();
                _file = null;
            }
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            ReturnChunks();
            if (_file is not null)
            {
                await _file.DisposeAsync().ConfigureAwait(false);
                _file = null;
            }
        }
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
