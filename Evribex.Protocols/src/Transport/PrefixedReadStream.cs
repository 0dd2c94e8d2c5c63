/*
 * Replays a byte-array slice before handing reads to a wrapped stream, so bytes already pulled off
 * that stream are read again first. Writes, flushes and disposal pass straight to the inner
 * stream, and seeking, length and position throw.
 */
namespace Evribex.Protocols.Transport;

/// <summary>
/// Stream adapter that yields a previously-peeked buffer (e.g. consumed by the PROXY
/// protocol sniff) before delegating subsequent reads to the underlying stream. Lets us
/// peek without losing bytes.
/// </summary>
public sealed class PrefixedReadStream : Stream
{
    /// <summary>
    /// The unread prefix is the range from _pos up to _end. _pos only grows, so once it reaches
    /// _end every later read goes to _inner.
    /// </summary>
    private byte[] _prefix;
    private Stream _inner;
    private int _pos;
    private readonly int _end;

    /// <summary>
    /// Offset and count are not checked against the array. For example, offset 0 and count 5 give
    /// _pos 0 and _end 5.
    /// </summary>
    public PrefixedReadStream(byte[] prefix, int offset, int count, Stream inner)
    {
        _prefix = prefix;
        _inner = inner;
        _pos = offset;
        _end = offset + count;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int dstOffset, int dstCount)
    {
        if (_pos < _end)
        {
            int avail = _end - _pos;
            // A single read never mixes prefix and inner bytes. With 3 prefix bytes left and
            // dstCount 10, it returns 3, and the next call reads from _inner, so callers must
            // loop.
            int n = Math.Min(dstCount, avail);
            Buffer.BlockCopy(_prefix, _pos, buffer, dstOffset, n);
            _pos += n;
            return n;
        }
        return _inner.Read(buffer, dstOffset, dstCount);
    }

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_pos < _end)
        {
            int avail = _end - _pos;
            int n = Math.Min(buffer.Length, avail);
            _prefix.AsMemory(_pos, n).CopyTo(buffer);
            _pos += n;
            // The prefix path completes synchronously and ignores the cancellation token.
            return new ValueTask<int>(n);
        }
        return _inner.ReadAsync(buffer, cancellationToken);
    }

    public override void Write(byte[] buffer, int srcOffset, int srcCount)
        => _inner.Write(buffer, srcOffset, srcCount);

    public override Task WriteAsync(byte[] buffer, int srcOffset, int srcCount, CancellationToken cancellationToken)
        => _inner.WriteAsync(buffer, srcOffset, srcCount, cancellationToken);

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        => _inner.WriteAsync(buffer, cancellationToken);

    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Disposing the adapter also disposes the inner stream, so the adapter owns it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _inner.DisposeAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
