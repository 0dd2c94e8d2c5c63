using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Reaction toggle request for a chat message; <see cref="Key"/> names the reaction.
/// </summary>
public sealed record ChatReactionToggleRequestDto(string Key);

/// <summary>
/// Pin / unpin request for the customer-portal chat surface.
/// <see cref="Pinned"/> defaults to <c>true</c>.
/// </summary>
public sealed record ChatPinRequestDto(bool Pinned = true);

/// <summary>
/// Closes a poll; <see cref="Closed"/> defaults to <c>true</c>.
/// </summary>
public sealed record ChatPollCloseRequestDto(bool Closed = true);


/// <summary>
/// Body for a conversation read-cursor update. Every field is optional.
/// </summary>
public sealed record ChatReadCursorRequestDto(
    Guid? LastReadMessageId = null,
    DateTimeOffset? LastReadAtUtc = null,
    Guid? UnreadFromMessageId = null);

/// <summary>
/// Admin settings update body. Every member is nullable, so any of them may be absent after
/// binding. Which of GlobalSettings or TenantOverride applies according to Scope is decided by the
/// handler, not by this type.
/// </summary>
public sealed class TeamChatAdminSettingsUpdateRequestDto
{
    public string? Scope { get; set; }

    public TeamChatSettingsDto? GlobalSettings { get; set; }

    public TeamChatTenantOverrideDto? TenantOverride { get; set; }
}
