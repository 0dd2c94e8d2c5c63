/*
 * Request bodies for a live sync and its cutover, with every field defaulted so any may be
 * omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record LiveSyncDto(
    string? Source = null,
    string? Scope = null,
    string? Passphrase = null,
    bool? DryRun = null,
    string? Since = null,
    bool FullDiff = false,
    string? StepUpToken = null,
    bool AllowUnsigned = false);

/// <summary>
/// Cutover swaps the dry-run and diff options for a source-freeze flag and freeze time.
/// </summary>
public sealed record LiveSyncCutoverDto(
    string? Source = null,
    string? Scope = null,
    string? Passphrase = null,
    bool SourceFrozen = false,
    DateTimeOffset? FrozenAtUtc = null,
    string? StepUpToken = null,
    bool AllowUnsigned = false);
