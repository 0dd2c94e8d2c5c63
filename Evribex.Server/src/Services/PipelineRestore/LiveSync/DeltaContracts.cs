/*
 * Contracts for live delta sync. A delta source lists versions, opens one, and streams its blobs,
 * table rows as JSON and files. A table writer describes a table's schema, applies upserts and key
 * deletes, or replaces all rows. It also reads foreign keys and the keys already in the target.
 */
using System.Text.Json;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

public interface IDeltaSource
{
    /// <summary>
    /// A nullable string; a non-null value carries the reason the source cannot be used.
    /// </summary>
    string? UnavailableReason { get; }

    Task<IReadOnlyList<DeltaVersion>> ListVersionsAsync(DeltaRequest request, CancellationToken ct);

    Task<DeltaVersionContent> OpenVersionAsync(DeltaRequest request, string versionId, CancellationToken ct);

    IAsyncEnumerable<DataRestoreBlob> ReadBlobsAsync(DeltaRequest request, string versionId, CancellationToken ct);

    Task<Stream> OpenBlobAsync(DeltaRequest request, DataRestoreBlob blob, CancellationToken ct);

    IAsyncEnumerable<JsonElement> ReadRowsAsync(DeltaRequest request, string versionId, string table, CancellationToken ct);

    Task<Stream> OpenFileAsync(DeltaRequest request, string versionId, string path, CancellationToken ct);
}

public interface IDeltaTableWriter
{
    Task<DeltaTableSchema> DescribeAsync(string table, CancellationToken ct);

    /// <summary>
    /// Each upsert row and each delete key is a JSON element read against the given column list.
    /// </summary>
    Task ApplyAsync(string table, IReadOnlyList<string> columns, IReadOnlyList<JsonElement> upserts, IReadOnlyList<JsonElement> deleteKeys, CancellationToken ct);

    Task ReplaceAllAsync(string table, IReadOnlyList<string> columns, IReadOnlyList<JsonElement> rows, CancellationToken ct);

    /// <summary>
    /// Keyed by string, with a read-only collection of strings for each key.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyCollection<string>>> ReadForeignKeysAsync(CancellationToken ct);

    IAsyncEnumerable<DeltaTargetKey> ReadKeysAsync(string table, CancellationToken ct);
}
