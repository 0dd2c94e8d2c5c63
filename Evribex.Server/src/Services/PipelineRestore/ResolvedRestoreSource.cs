namespace Evribex.Server.Services.PipelineRestore;

/// <summary>One resolved restore source: the exact package behind the pick the operator made.</summary>
public sealed record ResolvedRestoreSource(
    string Kind,
    string Display,
    string? ConfigVersionId,
    string? ConfigPackagePath,
    DataRestoreSource? Data);
