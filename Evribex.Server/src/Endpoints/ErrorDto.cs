namespace Evribex.Server.Endpoints;

/// <summary>Error body of the public-folder routes: the code and the text shown to the user, as the other routes' { error, message }.</summary>
public sealed record ErrorDto(string Error, string? Message);
