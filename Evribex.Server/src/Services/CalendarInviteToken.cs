/*
 * Immutable record grouping PrincipalId, Uid, Attendee and Nonce, compared by value.
 */
namespace Evribex.Server.Services;

public sealed record CalendarInviteToken(Guid PrincipalId, string Uid, string Attendee, string Nonce);
