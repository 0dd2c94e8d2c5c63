namespace Evribex.Server.Services.ConfigBackup;

/// <summary>
/// Exported shape of a user's Sieve filter script
/// (spec → backups.md §2.2). Account-key scoped (typically the full
/// email address); one row per script.
///
/// <c>VisualRulesJson</c> carries the text the script's visual rules
/// editor round-trips, verbatim; null when the script was never
/// managed by the visual editor.
/// </summary>
public sealed record SieveScriptBackup(
    string Account,
    string Name,
    bool Active,
    string SieveSource,
    string? VisualRulesJson);
