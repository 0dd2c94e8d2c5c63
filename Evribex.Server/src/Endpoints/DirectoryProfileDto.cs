namespace Evribex.Server.Endpoints;

/// <summary>Wire value of a profile record.</summary>
public sealed record DirectoryProfileDto(bool Hidden, string? Department, string? Phone, string? Title, string? Kind);
