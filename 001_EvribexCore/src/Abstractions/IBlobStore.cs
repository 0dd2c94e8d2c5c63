using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;
/// <summary>
/// Every read, retention, hold and delete call addresses a blob by a SHA-256 hex string.
/// </summary>
public interface IBlobStore
{
    BlobBackendType BackendType { get; }
    Task<BlobDescriptor> PutAsync(Stream emlStream, BlobWriteRequest? request = null, CancellationToken cancellationToken = default);
    Task<Stream> OpenReadAsync(string sha256Hex, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string sha256Hex, CancellationToken cancellationToken = default);
    Task ExtendRetentionAsync(string sha256Hex, BlobLockMode mode, DateTimeOffset retainUntilUtc, CancellationToken cancellationToken = default);
    Task SetLegalHoldAsync(string sha256Hex, bool enabled, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bypass flag covers governance retention only; legal hold is set separately through
    /// SetLegalHoldAsync.
    /// </summary>
    Task<bool> DeleteAsync(string sha256Hex, bool bypassGovernanceRetention = false, CancellationToken cancellationToken = default);
}


public interface IDocumentExtractor
{
    Task<ExtractedMailContent> ExtractStage1Async(Stream rawEmlStream, CancellationToken cancellationToken = default);
}
