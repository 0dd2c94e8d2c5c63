using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService
{
    /// <summary>
    /// Sidebar list: every channel of the actor's tenant the actor is a member of, plus public
    /// channels the actor may view (to join). Archived channels only when asked for.
    /// </summary>
    public async Task<TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>> ListChannelsForUserAsync(Principal actor, bool includeArchived, CancellationToken ct)
    {
        TeamChatSettingsDto cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        TeamChatStoreDocument doc = _state.Current;
        var list = new List<ChatChannelSummaryDto>();
        foreach (ChatChannelState ch in doc.Channels.Values)
        {
            if (ch.TenantId != actor.TenantId || (ch.IsArchived && !includeArchived)) continue;
            bool visible = IsMember(ch, actor.Id)
                || (ch.Kind == ChatChannelKinds.Public && await CanViewChannelAsync(ch, actor, null, ct).ConfigureAwait(false));
            if (visible) list.Add(BuildChannelSummary(doc, ch, actor));
        }
        return TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>.Ok(list);
    }

    /// <summary>
    /// One-to-one DM with a colleague (by id or address), reusing the existing room of the pair
    /// (DirectKey); several targets go to the group-DM path.
    /// </summary>
    public async Task<TeamChatResult<ChatChannelSummaryDto>> CreateOrGetDirectMessageAsync(Principal actor, CreateDirectMessageRequest req, CancellationToken ct)
    {
        if (req.TargetPrincipalIds is { Count: > 0 })
            return await CreateGroupDirectMessageAsync(actor, req.TargetPrincipalIds, req.Title, ct).ConfigureAwait(false);
        TeamChatSettingsDto settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!settings.AllowDirectMessages) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "DM_DISABLED", "Direct messages are disabled by policy.");

        Guid targetId = req.TargetPrincipalId ?? Guid.Empty;
        if (targetId == Guid.Empty && !string.IsNullOrWhiteSpace(req.TargetEmail))
        {
            Principal? byAddress = await _store.GetPrincipalByAddressAsync(req.TargetEmail.Trim(), ct).ConfigureAwait(false);
            targetId = byAddress?.Id ?? Guid.Empty;
        }
        if (targetId == Guid.Empty || targetId == actor.Id)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "NO_RECIPIENTS", "Select at least one colleague.");

        TeamChatResult<List<Principal>> resolved = await ResolveVisiblePrincipalsAsync(actor, new List<Guid> { targetId }, ct).ConfigureAwait(false);
        Principal? target = resolved.Succeeded ? resolved.Value?.FirstOrDefault(p => p.Id == targetId) : null;
        if (target is null)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(resolved.Succeeded ? 404 : resolved.StatusCode, resolved.ErrorCode ?? "USER_NOT_FOUND", resolved.ErrorMessage ?? "Recipient not found.");

        string directKey = actor.Id.CompareTo(target.Id) < 0 ? $"{actor.Id}:{target.Id}" : $"{target.Id}:{actor.Id}";
        DateTimeOffset now = _utcNow();
        ChatChannelState? dm = null;
        bool created = false;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                dm = doc.Channels.Values.FirstOrDefault(c => c.TenantId == actor.TenantId && c.Kind == ChatChannelKinds.DirectMessage && c.DirectKey == directKey);
                if (dm is not null) return doc;
                dm = new ChatChannelState
                {
                    Id = Guid.CreateVersion7(),
                    TenantId = actor.TenantId,
                    Kind = ChatChannelKinds.DirectMessage,
                    Name = SharingService.DisplayNameOf(target),
                    Description = string.Empty,
                    DirectKey = directKey,
                    CreatedByPrincipalId = actor.Id,
                    CreatedAtUtc = now,
                    UpdatedAtUtc = now,
                    Members = new List<ChatChannelMember> { MakeMember(actor, "member", now), MakeMember(target, "member", now) },
                };
                doc.Channels[dm.Id] = dm;
                doc.MessagesByChannel[dm.Id] = new List<ChatMessageState>();
                created = true;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (dm is null) return TeamChatResult<ChatChannelSummaryDto>.Fail(404, "ERROR", "Could not open direct message.");
        if (created) await BroadcastChannelUpdatedAsync(dm, "dm_created", ct).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(_state.Current, dm, actor));
    }

    /// <summary>Whether the member directory can be used: only while team chat is enabled for the tenant.</summary>
    public (bool Available, string? Reason) GetDirectoryAvailability(Principal actor) =>
        GetEffectiveSettings(actor.TenantId).Enabled ? (true, null) : (false, "CHAT_DISABLED");

    /// <summary>
    /// Colleagues visible to the actor (per the tenant's member visibility), filtered by name or
    /// address, with their presence; at most <paramref name="limit"/> (1..200).
    /// </summary>
    public async Task<IReadOnlyList<ChatDirectoryMemberDto>> ListTenantMembersAsync(Principal actor, string? query, int limit, CancellationToken ct)
    {
        if (!GetEffectiveSettings(actor.TenantId).Enabled) return Array.Empty<ChatDirectoryMemberDto>();
        HashSet<Guid> visible = await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false);
        IReadOnlyList<Principal> principals = await _store.ListPrincipalsAsync(actor.TenantId, cancellationToken: ct).ConfigureAwait(false);
        string q = (query ?? string.Empty).Trim();
        TeamChatStoreDocument doc = _state.Current;
        return principals
            .Where(p => visible.Contains(p.Id))
            .Where(p => q.Length == 0
                || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (p.DisplayName ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => SharingService.DisplayNameOf(p), StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(limit, 1, 200))
            .Select(p => new ChatDirectoryMemberDto(p.Id, p.Name, SharingService.DisplayNameOf(p), p.Type.ToString(), GetPresenceView(doc, p.Id)))
            .ToList();
    }
}
