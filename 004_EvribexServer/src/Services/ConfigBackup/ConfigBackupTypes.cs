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
