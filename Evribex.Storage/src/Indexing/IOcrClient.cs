namespace Evribex.Storage.Indexing;

/// <summary>
/// Extracts text from an image or scanned document. Null means no text was obtained.
/// </summary>
public interface IOcrClient
{
    Task<string?> ExtractTextWithOcrAsync(Stream attachmentStream, string fileName, string contentType, CancellationToken cancellationToken = default);
}
