namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>A rapid data backup version as listed by the live source's delta call (§15.4).</summary>
public sealed record DeltaVersion(string Id, DateTimeOffset SnapshotUtc);

/// <summary>One table's metadata within an authenticated delta (§15.4): the column set, a whole-table content
/// hash used to skip unchanged tables, and the row count.</summary>
public sealed record DeltaTable(string Name, IReadOnlyList<string> Columns, string? ContentHash, long Rows);

/// <summary>One file in an authenticated delta's manifest (§15.4): FTP scope content sync (M21).</summary>
public sealed record DeltaFile(string Path, string? ContentHash, long Size);
