namespace Evribex.Storage.Indexing;

/// <summary>
/// Queue between a blob write and the OCR index.
/// </summary>
public interface IOcrIndexingQueue
{
    /// <summary>
    /// Returns a ValueTask, so callers should await it once and not store it for reuse.
    /// </summary>
    ValueTask EnqueueAsync(OcrIndexingJob job, CancellationToken cancellationToken = default);
}
