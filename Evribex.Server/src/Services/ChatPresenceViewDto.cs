
/*
 * Describes one principal's chat presence, status text, status expiry and connection state.
 */
namespace Evribex.Server.Services;

public sealed record ChatPresenceViewDto(
    Guid PrincipalId,
    string Status,
    string ManualStatus,
    string StatusMessage,
    DateTimeOffset? StatusExpiresAtUtc,
    DateTimeOffset? LastSeenAtUtc,
    bool IsConnected);
