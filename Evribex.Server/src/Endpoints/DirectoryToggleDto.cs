namespace Evribex.Server.Endpoints;

/// <summary>Wire value for the <c>/enabled</c> toggle.</summary>
public sealed record DirectoryToggleDto(bool Enabled);
