/*
 * Declares a blob store whose reads, existence checks, retention changes, legal holds and deletes
 * are addressed by a sha256Hex string. It also declares a UTF-8 text-reading helper built on
 * OpenReadAsync, and an interface that extracts mail content from a raw EML stream.
 */
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;
public interface IBlobStore
{
    BlobBackendType BackendType { get; }
    Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest? request = null, CancellationToken cancellationToken = default);
    Task<Stream> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default);
    Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default);
    Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default);
}

public static class BlobStoreExtensions
{
    /// <summary>Reads a whole blob as UTF-8 text; a blob the store no longer has throws <see cref="FileNotFoundException"/>.</summary>
    public static async Task<string> ReadTextAsync(this IBlobStore blobs, string sha256Hex, CancellationToken cancellationToken = default)
    {
        // A null stream from the store becomes FileNotFoundException here, and await using
        // disposes the stream after the reader is done with it.
        await using var stream = await blobs.OpenReadAsync(sha256Hex, cancellationToken).ConfigureAwait(false)
            ?? throw new FileNotFoundException("Blob not found.", sha256Hex);
        // StreamReader still switches encoding if the blob starts with a byte-order mark.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }
}

public interface IDocumentExtractor
{
    Task<ExtractedMailContent> ExtractStage1Async(Stream rawEmlStream, CancellationToken cancellationToken = default);
}
