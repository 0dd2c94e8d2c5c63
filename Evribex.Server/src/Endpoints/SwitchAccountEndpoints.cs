/*
 * Immutable request shapes for switching principal and re-entering a password; optional fields
 * default to null.
 */
namespace Evribex.Server.Endpoints;

public sealed record SwitchAccountRequestDto(Guid PrincipalId, string? Scope = null);

public sealed record PasswordStepUpRequestDto(string Password, string? Purpose = null);
