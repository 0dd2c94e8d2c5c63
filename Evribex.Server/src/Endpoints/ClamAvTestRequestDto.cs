/*
 * Defines the optional host and port of a ClamAV test request.
 */
namespace Evribex.Server.Endpoints;

public sealed record ClamAvTestRequestDto(string? Host = null, int? Port = null);
