/*
 * Request body naming the principal to add; Role is optional and defaults to null when omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record ChatMemberAddRequestDto(Guid PrincipalId, string? Role = null);
