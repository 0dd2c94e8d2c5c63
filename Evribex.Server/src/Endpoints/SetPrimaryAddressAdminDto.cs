namespace Evribex.Server.Endpoints;

/// <summary>
/// Staff request to set a principal's primary address, carried in the
/// request body so the (possibly '@'-bearing) value is never part of the URL.
/// </summary>
public sealed record SetPrimaryAddressAdminDto(string Address);
