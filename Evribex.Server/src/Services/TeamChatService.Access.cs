using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>Who may see, join, post to and moderate a channel, read from the current chat document.</summary>
public sealed partial class TeamChatService
{
    /// <summary>Whether <paramref name="principal"/> may receive the channel's live traffic: a member, or anyone of the tenant for a public channel.</summary>
    public bool CanJoinSignalRChannelGroup(Principal principal, Guid channelId)
    {
        if (!GetEffectiveSettings(principal.TenantId).Enabled) return false;
        return _state.Current.Channels.TryGetValue(channelId, out var ch)
               && ch.TenantId == principal.TenantId
               && CanViewChannel(ch, principal.Id);
    }

    /// <summary>Whether <paramref name="principal"/> may post: a member of a channel that is not archived.</summary>
    public bool CanPostToChannel(Principal principal, Guid channelId)
    {
        if (!GetEffectiveSettings(principal.TenantId).Enabled) return false;
        return _state.Current.Channels.TryGetValue(channelId, out var ch)
               && ch.TenantId == principal.TenantId
               && !ch.IsArchived
               && IsMember(ch, principal.Id);
    }

    /// <summary>Whether <paramref name="principal"/> moderates the channel's calls: a channel owner or admin, or a tenant moderator.</summary>
    public bool IsChannelModerator(Principal principal, Guid channelId)
    {
        var doc = _state.Current;
        return doc.Channels.TryGetValue(channelId, out var ch)
               && ch.TenantId == principal.TenantId
               && (IsChannelAdministrator(ch, principal) || IsTenantModerator(doc, principal, ch.TenantId));
    }

    /// <summary>The room name of the channel's running call, or null when none.</summary>
    public string? GetActiveCallRoomName(Guid channelId)
        => _state.Current.Channels.TryGetValue(channelId, out var ch) ? ch.ActiveCall?.RoomName : null;

    /// <summary>The channel whose running call uses the room <paramref name="roomName"/>, or null when none does.</summary>
    public ChatChannelState? TryFindChannelByActiveCallRoom(string roomName)
        => string.IsNullOrEmpty(roomName)
            ? null
            : _state.Current.Channels.Values.FirstOrDefault(ch => string.Equals(ch.ActiveCall?.RoomName, roomName, StringComparison.Ordinal));

    /// <summary>The channels <paramref name="principal"/> is a member of.</summary>
    public IReadOnlyList<Guid> GetMemberChannelIds(Principal principal)
        => _state.Current.Channels.Values
            .Where(ch => ch.TenantId == principal.TenantId && IsMember(ch, principal.Id))
            .Select(ch => ch.Id)
            .ToArray();

    /// <summary>Unread messages over all channels <paramref name="principal"/> is a member of.</summary>
    public int GetTotalUnreadCount(Principal principal)
    {
        var doc = _state.Current;
        return doc.Channels.Values
            .Where(ch => ch.TenantId == principal.TenantId && !ch.IsArchived && IsMember(ch, principal.Id))
            .Sum(ch => ComputeUnreadCount(doc, ch.Id, principal.Id));
    }

    /// <summary>
    /// Whether <paramref name="actor"/> sees the channel: members always; others only a public
    /// channel, and (unless the tenant's visibility mode is "tenant") only when someone in the
    /// channel is among the users the actor can see.
    /// </summary>
    private async Task<bool> CanViewChannelAsync(ChatChannelState ch, Principal actor, HashSet<Guid>? visibleUserIds, CancellationToken ct)
    {
        if (ch.TenantId != actor.TenantId) return false;
        if (IsMember(ch, actor.Id)) return true;
        if (ch.Kind != ChatChannelKinds.Public) return false;
        if (GetEffectiveSettings(actor.TenantId).MemberVisibility == TeamChatVisibilityModes.Tenant) return true;
        visibleUserIds ??= await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false);
        return visibleUserIds.Contains(ch.CreatedByPrincipalId) || ch.Members.Any(m => visibleUserIds.Contains(m.PrincipalId));
    }

    /// <summary>
    /// The active users of the actor's tenant the actor can see: the whole tenant, or in "domain"
    /// mode only those of the actor's own domain.
    /// </summary>
    private async Task<HashSet<Guid>> GetVisibleUserIdsAsync(Principal actor, CancellationToken ct)
    {
        var sameDomainOnly = GetEffectiveSettings(actor.TenantId).MemberVisibility == TeamChatVisibilityModes.Domain;
        var principals = await _store.ListPrincipalsAsync(actor.TenantId, cancellationToken: ct).ConfigureAwait(false);
        return principals
            .Where(p => p.IsActive && p.DeletedAtUtc is null && (!sameDomainOnly || p.DomainId == actor.DomainId))
            .Select(p => p.Id)
            .ToHashSet();
    }

    /// <summary>Whether <paramref name="target"/> is among the users <paramref name="actor"/> can see.</summary>
    private async Task<bool> CanSeeUserAsync(Principal actor, Principal target, CancellationToken ct)
        => target.Id == actor.Id || (await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false)).Contains(target.Id);

    /// <summary>The channel as the actor sees it; 404 when it is not in the actor's tenant or not visible to them.</summary>
    public async Task<TeamChatResult<ChatChannelSummaryDto>> GetChannelDetailAsync(Principal actor, Guid channelId, CancellationToken ct)
    {
        if (!GetEffectiveSettings(actor.TenantId).Enabled)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        var doc = _state.Current;
        if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId
            || !await CanViewChannelAsync(ch, actor, null, ct).ConfigureAwait(false))
            return TeamChatResult<ChatChannelSummaryDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(doc, ch, actor));
    }

    /// <summary>The channel summary after a change the actor just made (members and public channels only).</summary>
    private TeamChatResult<ChatChannelSummaryDto> GetChannelDetail(Principal actor, Guid channelId)
    {
        var doc = _state.Current;
        return doc.Channels.TryGetValue(channelId, out var ch) && ch.TenantId == actor.TenantId && CanViewChannel(ch, actor.Id)
            ? TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(doc, ch, actor))
            : TeamChatResult<ChatChannelSummaryDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
    }

    /// <summary>Whether the compliance hold of the channel's tenant policy covers the message.</summary>
    private static bool IsMessageUnderLegalHold(ChatChannelState channel, ChatMessageState message, TeamChatSettingsDto cfg)
    {
        _ = channel; _ = message;
        return cfg.ComplianceHoldEnabled;
    }

    /// <summary>Whether the tenant's chat policy has the compliance hold switched on.</summary>
    public bool IsTenantUnderAnyLegalHold(Guid tenantId) => GetEffectiveSettings(tenantId).ComplianceHoldEnabled;

    /// <summary>Whether a report on the message is still open or under review.</summary>
    private static bool HasOpenReportForMessage(TeamChatStoreDocument doc, Guid messageId)
        => doc.Reports is { } reports
           && reports.Values.Any(r => r.MessageId == messageId
                                      && r.Status is ChatReportStatuses.Open or ChatReportStatuses.UnderReview);

    /// <summary>An owner or admin of the channel, or a server admin (host admins within their tenant).</summary>
    private static bool IsChannelAdministrator(ChatChannelState ch, Principal actor) => CanManageChannel(ch, actor);

    /// <summary>A super admin, or a host admin of the channel's tenant.</summary>
    private static bool IsTenantModerator(TeamChatStoreDocument doc, Principal actor, Guid tenantId)
    {
        _ = doc;
        return actor.Role == AdminRole.ServerAdmin
               || (actor.Role == AdminRole.TenantAdmin && actor.TenantId == tenantId);
    }
}
