/*
 * Request body carrying only a role, which is optional and stays null when omitted.
 */
namespace Evribex.Server.Endpoints;

public sealed record ChatMemberRoleUpdateRequestDto(string? Role = null);
