/*
 * Request body carrying a single Body string, which has no default and must be supplied.
 */
namespace Evribex.Server.Endpoints;

public sealed record ChatMessageEditRequestDto(string Body);
