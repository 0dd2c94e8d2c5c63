namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>How one delta run applies its tables.</summary>
public sealed class LiveSyncTableOptions
{
    /// <summary>"all", or the scope kind of a single domain or mailbox sync.</summary>
    public string ScopeKind { get; init; } = "all";

    /// <summary>Plan only: nothing is written, no work directory is created.</summary>
    public bool DryRun { get; init; }

    /// <summary>Compare every row by hash even where a change column exists.</summary>
    public bool FullDiff { get; init; }

    /// <summary>Holds the external sorts and the per-table delete files.</summary>
    public string WorkDirectory { get; init; } = string.Empty;

    /// <summary>Memory budget of the three external sorts of one table.</summary>
    public long SortMemoryBytes { get; init; } = LiveSyncTableApplier.DefaultSortMemoryBytes;
}

/// <summary>Resumable progress of the table phase of one version.</summary>
public class LiveSyncTableProgress
{
    /// <summary>Tables whose rows are applied (their deletes may still be pending).</summary>
    public List<string> TablesDone { get; set; } = [];

    /// <summary>Tables whose collected deletes are applied too.</summary>
    public List<string> DeletesDone { get; set; } = [];

    /// <summary>Compare every table against the rows on this server, not only against the base version.</summary>
    public bool ReconcileAll { get; set; }

    /// <summary>Tables compared against this server and rewritten where they differ.</summary>
    public List<string> ReconcileTables { get; set; } = [];
}
