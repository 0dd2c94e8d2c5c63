namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>A rapid data backup version as listed by the live source's delta call.</summary>
public sealed record DeltaVersion(string Id, DateTimeOffset SnapshotUtc);

/// <summary>One table's metadata within an authenticated delta: the column set, a whole-table content
/// hash used to skip unchanged tables, and the row count.</summary>
public sealed record DeltaTable(string Name, IReadOnlyList<string> Columns, string? ContentHash, long Rows);

/// <summary>One file in an authenticated delta's manifest: FTP scope content sync.</summary>
public sealed record DeltaFile(string Path, string? ContentHash, long Size);
