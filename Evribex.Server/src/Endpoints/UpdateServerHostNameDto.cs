namespace Evribex.Server.Endpoints;

/// <summary>Request body to update the server host name.</summary>
public sealed record UpdateServerHostNameDto(string ServerHostName);
