using System.Text.Json;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>An opened and authenticated rapid data backup version: its signature already verified,
/// its manifest parsed.</summary>
public sealed class DeltaVersionContent
{
    /// <summary>
    /// Identifies which rapid version these tables and files belong to; later row and file reads
    /// are keyed by it.
    /// </summary>
    public required string VersionId { get; init; }
    public DateTimeOffset SnapshotUtc { get; init; }
    public string? SigningKeyId { get; init; }
    /// <summary>
    /// Set when the version was opened without a verified signature, which is possible only when
    /// unsigned input was allowed.
    /// </summary>
    public bool Unsigned { get; init; }
    public List<DeltaTable> Tables { get; } = [];
    public List<DeltaFile> Files { get; } = [];
}
