/*
 * Declares immutable records for table column lists and paired target-key strings.
 */
namespace Evribex.Server.Services.PipelineRestore.LiveSync;

public sealed record DeltaTableSchema(
    IReadOnlyList<string> Columns,
    IReadOnlyList<string> KeyColumns);

/// <summary>
/// Equality compares both strings, so equal Canonical values alone don't match.
/// </summary>
public readonly record struct DeltaTargetKey(string Canonical, string Raw);
