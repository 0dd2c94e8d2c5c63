using System.Text.Json;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>The client side of the protected delta protocol. <c>live-sync</c> talks to the
/// built-but-not-yet-running protected path: listing versions, opening one (signature verified,
/// fail-closed at the seam), streaming its blobs, and reading table rows. This build defines the shape and ships
/// <see cref="UnavailableDeltaSource"/> until the data backup reader and the protected HTTPS path land.</summary>
public interface IDeltaSource
{
    /// <summary>
    /// Lists the rapid versions the source offers, the set from which a base and a newest version
    /// are chosen for lag reporting.
    /// </summary>
    Task<IReadOnlyList<DeltaVersion>> ListVersionsAsync(DeltaRequest request, CancellationToken ct);

    /// <summary>Opens and verifies one version: throws <see cref="DeltaSignatureException"/> on a bad or
    /// missing signature unless <see cref="DeltaRequest.AllowUnsigned"/>.</summary>
    Task<DeltaVersionContent> OpenVersionAsync(DeltaRequest request, string versionId, CancellationToken ct);

    /// <summary>Blob bytes with frames already decrypted: the caller may freely re-encrypt for the
    /// restoring server's own master key.</summary>
    IAsyncEnumerable<DataRestoreBlob> ReadBlobsAsync(DeltaRequest request, string versionId, CancellationToken ct);
    /// <summary>
    /// Opens one blob's content as a stream; the caller owns the returned stream and must dispose
    /// it.
    /// </summary>
    Task<Stream> OpenBlobAsync(DeltaRequest request, DataRestoreBlob blob, CancellationToken ct);

    /// <summary>One table's current rows for <paramref name="versionId"/> -- the coherent current row set
    /// as of that rapid version, PK-addressable for merge. Under mail scopes the source must serve
    /// only that mailbox's tables: implementations refuse wider reads.</summary>
    IAsyncEnumerable<JsonElement> ReadRowsAsync(DeltaRequest request, string versionId, string table, CancellationToken ct);

    /// <summary>
    /// Opens one file from the version's manifest, as used under the FTP scope; the caller disposes
    /// the stream.
    /// </summary>
    Task<Stream> OpenFileAsync(DeltaRequest request, string versionId, string path, CancellationToken ct);
}
