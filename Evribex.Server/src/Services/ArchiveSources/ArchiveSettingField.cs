namespace Evribex.Server.Services.ArchiveSources;

/// <summary>Metadata for one configurable provider setting (for default forms).</summary>
public sealed record ArchiveSettingField(
    string Name,
    string Label,
    string Type = "text",
    bool Required = false,
    string? Help = null,
    string? Default = null,
    IReadOnlyList<string>? Options = null);
