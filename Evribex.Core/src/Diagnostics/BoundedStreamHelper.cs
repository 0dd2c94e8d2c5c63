namespace Evribex.Core.Diagnostics;

/// <summary>
/// Reads a whole stream into memory with a byte cap. A stream longer than the cap throws
/// <see cref="InvalidDataException"/>, as <see cref="MaxBytesReadStream"/> does, instead of being
/// cut short.
/// </summary>
public static class BoundedStreamHelper
{
    /// <summary>All bytes of the stream, at most maxBytes of them.</summary>
    public static async Task<byte[]> ReadBoundedAsync(Stream stream, int maxBytes, CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await new MaxBytesReadStream(stream, maxBytes).CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>All bytes of the stream, at most maxBytes of them (synchronous, for decompression streams).</summary>
    public static byte[] CopyBounded(Stream stream, int maxBytes)
    {
        using var ms = new MemoryStream();
        new MaxBytesReadStream(stream, maxBytes).CopyTo(ms);
        return ms.ToArray();
    }
}
