using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>The honest default <see cref="IDeltaSource"/>: the data backup reader is built but not yet
/// running, so live sync cannot pull a live source's rapid versions. Every operation throws
/// <see cref="NotSupportedException"/>-- which <c>live-sync</c> classifies as
/// <c>LIVE_SOURCE_READER_UNAVAILABLE</c> -- rather than pretending a source with no rows got nothing.</summary>
public sealed class UnavailableDeltaSource : IDeltaSource
{
    /// <summary>
    /// Message shared by every method's exception, so each failure reports the same cause.
    /// </summary>
    public string UnavailableReason =>
        "Live sync reads the data backup of the old server; the data backup reader (C3) is not part of this build yet.";

    /// <summary>
    /// Throws synchronously rather than returning a faulted task, so callers see the failure at the
    /// call site.
    /// </summary>
    public Task<IReadOnlyList<DeltaVersion>> ListVersionsAsync(DeltaRequest request, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public Task<DeltaVersionContent> OpenVersionAsync(DeltaRequest request, string versionId, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    /// <summary>
    /// Throws as soon as it is called instead of yielding nothing, so an empty source cannot be
    /// mistaken for an unavailable one.
    /// </summary>
    public IAsyncEnumerable<DataRestoreBlob> ReadBlobsAsync(DeltaRequest request, string versionId, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public Task<Stream> OpenBlobAsync(DeltaRequest request, DataRestoreBlob blob, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public IAsyncEnumerable<JsonElement> ReadRowsAsync(DeltaRequest request, string versionId, string table, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public Task<Stream> OpenFileAsync(DeltaRequest request, string versionId, string path, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);
}
