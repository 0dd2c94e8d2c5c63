namespace Evribex.Server.Services.ConfigBackup;

public sealed record ConfigBackupRestoreRequest(
    IReadOnlyCollection<string>? Sections = null,
    string? Domain = null,
    bool Prune = false,
    string? Passphrase = null,
    bool DryRun = true,
    bool Force = false,
    bool ReactivateRevokedKeys = false);

public sealed record ConfigBackupItemChange(
    string Section,
    string Action,
    string Item,
    IReadOnlyList<string>? Fields = null,
    string? Note = null);

/// <summary>Outcome of a configuration restore (or its dry run).</summary>
public sealed class ConfigBackupRestoreResult
{
    public bool Ok { get; set; }
    public bool DryRun { get; init; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public List<ConfigBackupItemChange> Changes { get; } = [];
    public List<string> Issues { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> SectionsRestored { get; } = [];
    /// <summary>Files staged in the data directory that take effect on the next start.</summary>
    public List<string> PendingFiles { get; } = [];
    public bool RestartRequired => PendingFiles.Count > 0;
    /// <summary>Id of the snapshot of the current configuration taken before a real restore.</summary>
    public string? SafetySnapshotId { get; set; }
    /// <summary>The config-as-code plan of the restore, for the dry-run view.</summary>
    public System.Text.Json.Nodes.JsonObject? ConfigPlan { get; set; }
}

public sealed class ConfigBackupDiff
{
    public required string From { get; init; }
    public required string To { get; init; }
    public List<ConfigBackupItemChange> Changes { get; } = [];
    /// <summary>
    /// Keys are compared ordinally, so section names are grouped by exact case and iterate in a
    /// fixed, culture-independent order.
    /// </summary>
    public SortedDictionary<string, int> ChangedPerSection { get; } = new(StringComparer.Ordinal);
}

public sealed class ConfigBackupQuotaException(string message) : Exception(message);
