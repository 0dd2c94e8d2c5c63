/*
 * Team chat channel operations: the sidebar list, one-to-one DMs, the member directory, channel
 * creation (directly or from a mail) and the admin settings screen. Each operation first checks
 * the tenant's effective settings from GetEffectiveSettings. Reads use the _state.Current
 * snapshot. Every write holds _writeLock around one _state.UpdateAsync call and changes the store
 * document inside that callback. Values the callback decides, such as the room found or the limit
 * being hit, are copied into locals and acted on once the lock is released. Broadcasts and logging
 * always happen after the lock is released.
 */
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
        // Effective settings for the actor's tenant. When chat is off, the request is refused
        // before any channel is read.
        TeamChatSettingsDto cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<IReadOnlyList<ChatChannelSummaryDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        // One snapshot is used for the whole loop, so every summary is built from the same state
        // even across the awaits inside it.
        TeamChatStoreDocument doc = _state.Current;
        var list = new List<ChatChannelSummaryDto>();
        foreach (ChatChannelState ch in doc.Channels.Values)
        {
            // Only channels of the actor's tenant are considered. Archived ones are skipped unless
            // includeArchived is set, whether or not the actor is a member.
            if (ch.TenantId != actor.TenantId || (ch.IsArchived && !includeArchived)) continue;
            // Membership alone makes a channel visible. CanViewChannelAsync is only awaited for
            // public channels the actor has not joined. Private channels and DMs therefore appear
            // only to their members.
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
        // A non-empty TargetPrincipalIds list takes precedence over TargetPrincipalId and
        // TargetEmail, and the whole request goes to the group path.
        if (req.TargetPrincipalIds is { Count: > 0 })
            return await CreateGroupDirectMessageAsync(actor, req.TargetPrincipalIds, req.Title, ct).ConfigureAwait(false);
        TeamChatSettingsDto settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!settings.AllowDirectMessages) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "DM_DISABLED", "Direct messages are disabled by policy.");

        // An explicit id wins. The address is only looked up, trimmed, when no id was given. An
        // unknown address leaves Guid.Empty, so it ends in NO_RECIPIENTS rather than a 404.
        Guid targetId = req.TargetPrincipalId ?? Guid.Empty;
        if (targetId == Guid.Empty && !string.IsNullOrWhiteSpace(req.TargetEmail))
        {
            Principal? byAddress = await _store.GetPrincipalByAddressAsync(req.TargetEmail.Trim(), ct).ConfigureAwait(false);
            targetId = byAddress?.Id ?? Guid.Empty;
        }
        // A DM with oneself is refused the same way as having no recipient.
        if (targetId == Guid.Empty || targetId == actor.Id)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "NO_RECIPIENTS", "Select at least one colleague.");

        // The target must be visible to the actor. If resolution succeeds but does not contain the
        // target, the result is 404 USER_NOT_FOUND. If resolution fails, its own status code and
        // error code are passed on.
        TeamChatResult<List<Principal>> resolved = await ResolveVisiblePrincipalsAsync(actor, new List<Guid> { targetId }, ct).ConfigureAwait(false);
        Principal? target = resolved.Succeeded ? resolved.Value?.FirstOrDefault(p => p.Id == targetId) : null;
        if (target is null)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(resolved.Succeeded ? 404 : resolved.StatusCode, resolved.ErrorCode ?? "USER_NOT_FOUND", resolved.ErrorMessage ?? "Recipient not found.");

        // The pair key is order-independent: the smaller Guid always goes first. So when A opens a
        // DM with B, and B opens one with A, both produce the same "smaller:larger" key and reach
        // the same room.
        string directKey = actor.Id.CompareTo(target.Id) < 0 ? $"{actor.Id}:{target.Id}" : $"{target.Id}:{actor.Id}";
        DateTimeOffset now = _utcNow();
        ChatChannelState? dm = null;
        bool created = false;
        // The lookup and the insert run inside one locked update, so finding an existing room and
        // creating a new one cannot interleave with another write from this service.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // An existing room for the pair in this tenant is reused as is. Its name and
                // members are left unchanged.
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
                // Every new channel gets an empty message list next to it in MessagesByChannel.
                doc.MessagesByChannel[dm.Id] = new List<ChatMessageState>();
                created = true;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // dm stays null only if the update callback never assigned it.
        if (dm is null) return TeamChatResult<ChatChannelSummaryDto>.Fail(404, "ERROR", "Could not open direct message.");
        // Only a newly created room is broadcast. Reopening an existing DM just returns its
        // summary.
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
        // With chat disabled, the directory returns an empty list instead of an error.
        if (!GetEffectiveSettings(actor.TenantId).Enabled) return Array.Empty<ChatDirectoryMemberDto>();
        HashSet<Guid> visible = await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false);
        IReadOnlyList<Principal> principals = await _store.ListPrincipalsAsync(actor.TenantId, cancellationToken: ct).ConfigureAwait(false);
        string q = (query ?? string.Empty).Trim();
        TeamChatStoreDocument doc = _state.Current;
        // Visibility is applied first. The trimmed query is then matched, case-insensitively,
        // against Name or DisplayName, and an empty query matches everyone. Results are sorted by
        // display name and limited to at most 200 entries: a limit of 0 yields 1 entry and 500
        // yields 200.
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

    /// <summary>
    /// New public or private channel owned by the actor, with the requested visible colleagues as
    /// members; an optional mail context links the room to an email conversation.
    /// </summary>
    public async Task<TeamChatResult<ChatChannelSummaryDto>> CreateChannelAsync(Principal actor, CreateChannelRequest req, CancellationToken ct)
    {
        TeamChatSettingsDto settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        // Public channels are always allowed. Only private ones depend on AllowPrivateChannels.
        if (req.IsPrivate && !settings.AllowPrivateChannels)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "PRIVATE_CHANNELS_DISABLED", "Private channels are disabled by policy.");
        // A name that normalizes to empty is refused with 400.
        string name = NormalizeChannelName(req.Name);
        if (name.Length == 0) return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "INVALID_NAME", "Channel name is required.");

        // A null member list counts as empty. If any requested member cannot be resolved as
        // visible, the whole creation fails with that result.
        TeamChatResult<List<Principal>> resolved = await ResolveVisiblePrincipalsAsync(actor, req.MemberPrincipalIds ?? new List<Guid>(), ct).ConfigureAwait(false);
        if (!resolved.Succeeded)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(resolved.StatusCode, resolved.ErrorCode ?? "PRINCIPAL_NOT_VISIBLE", resolved.ErrorMessage ?? "Member not visible.");

        DateTimeOffset now = _utcNow();
        // The actor is always the first member, as owner. The actor is filtered out of the
        // requested list, so listing yourself does not add a second entry.
        var members = new List<ChatChannelMember> { MakeMember(actor, "owner", now) };
        members.AddRange((resolved.Value ?? new List<Principal>()).Where(p => p.Id != actor.Id).Select(p => MakeMember(p, "member", now)));
        var channel = new ChatChannelState
        {
            Id = Guid.CreateVersion7(),
            TenantId = actor.TenantId,
            DomainId = actor.DomainId,
            Kind = req.IsPrivate ? ChatChannelKinds.Private : ChatChannelKinds.Public,
            Name = name,
            Description = (req.Description ?? string.Empty).Trim(),
            CreatedByPrincipalId = actor.Id,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            LinkedEmail = req.LinkedEmail,
            Members = members,
        };

        bool limitReached = false;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // The limit counts every channel of the tenant, including archived rooms and DMs.
                // Because the count runs inside the locked update, two concurrent creations cannot
                // both pass a limit that only one of them fits.
                if (doc.Channels.Values.Count(c => c.TenantId == actor.TenantId) >= settings.MaxChannelsPerTenant)
                {
                    limitReached = true;
                    return doc;
                }
                doc.Channels[channel.Id] = channel;
                doc.MessagesByChannel[channel.Id] = new List<ChatMessageState>();
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // When the limit is reached, the prepared channel is dropped without being stored or
        // broadcast.
        if (limitReached)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "CHANNEL_LIMIT", "The channel limit for this tenant is reached.");
        await BroadcastChannelUpdatedAsync(channel, "channel_created", ct).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(_state.Current, channel, actor));
    }

    /// <summary>
    /// "Start chat here" from a mail: reuses an accessible channel already linked to the
    /// conversation (unless ReuseExisting is false), else creates one with the mail context and
    /// posts the optional first message.
    /// </summary>
    public async Task<TeamChatResult<ChatChannelSummaryDto>> StartChatFromEmailAsync(Principal actor, StartChatFromEmailRequest req, CancellationToken ct)
    {
        // At least one of the conversation id or the message id must be non-blank.
        if (string.IsNullOrWhiteSpace(req.LinkedConversationId) && string.IsNullOrWhiteSpace(req.LinkedMessageId))
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "NO_EMAIL_CONTEXT", "A conversation or message id is required.");
        if (req.ReuseExisting)
        {
            // Reuse takes the first channel FindAccessibleLinkedChannels yields. A reused channel
            // returns immediately, without posting InitialMessage.
            ChatChannelState? existing = FindAccessibleLinkedChannels(_state.Current, actor, req.LinkedConversationId, req.LinkedMessageId).FirstOrDefault();
            if (existing is not null)
                return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(_state.Current, existing, actor));
        }
        // Name fallback order: ChannelName, then LinkedSubject, then "Mail" when the candidate
        // normalizes to empty. For example, no channel name and a subject of "   " gives "Mail".
        string name = string.IsNullOrWhiteSpace(req.ChannelName) ? (req.LinkedSubject ?? string.Empty) : req.ChannelName;
        if (NormalizeChannelName(name).Length == 0) name = "Mail";
        // Creation goes through CreateChannelAsync, so the same settings, private-channel and
        // limit checks apply.
        TeamChatResult<ChatChannelSummaryDto> created = await CreateChannelAsync(actor, new CreateChannelRequest
        {
            Name = name,
            Description = string.Empty,
            IsPrivate = req.IsPrivate,
            MemberPrincipalIds = req.MemberPrincipalIds ?? new List<Guid>(),
            LinkedEmail = new ChatLinkedEmailContext
            {
                LinkedConversationId = req.LinkedConversationId,
                LinkedMessageId = req.LinkedMessageId,
                LinkedMailboxId = req.LinkedMailboxId,
                LinkedSubject = req.LinkedSubject,
                LinkedFromAddress = req.LinkedFromAddress,
                LinkedAtUtc = _utcNow(),
            },
        }, ct).ConfigureAwait(false);
        // The first message is only sent after a successful creation. The result of the send does
        // not change what is returned.
        if (created.Succeeded && created.Value is not null && !string.IsNullOrWhiteSpace(req.InitialMessage))
            await SendMessageAsync(actor, created.Value.Id, new SendChatMessageRequest { Body = req.InitialMessage }, ct).ConfigureAwait(false);
        return created;
    }

    /// <summary>Admin screen: global settings, the admin's tenant override, the effective result and the tenant's counts.</summary>
    public TeamChatAdminSettingsViewDto GetAdminSettingsView(Principal admin)
    {
        TeamChatStoreDocument doc = _state.Current;
        // A missing global settings object is shown as the normalized defaults.
        TeamChatSettingsDto global = (doc.GlobalSettings ?? new TeamChatSettingsDto()).Normalized();
        // A tenant without an override is shown with an empty override object, not null.
        TeamChatTenantOverrideDto tenantOverride = doc.TenantOverrides is not null && doc.TenantOverrides.TryGetValue(admin.TenantId, out TeamChatTenantOverrideDto? o) && o is not null
            ? o
            : new TeamChatTenantOverrideDto();
        List<ChatChannelState> channels = doc.Channels.Values.Where(c => c.TenantId == admin.TenantId).ToList();
        // Channels without an entry in MessagesByChannel contribute no messages.
        List<ChatMessageState> messages = channels.SelectMany(c => doc.MessagesByChannel.TryGetValue(c.Id, out List<ChatMessageState>? m) ? m : new List<ChatMessageState>()).ToList();
        List<ChatMessageReport> reports = (doc.Reports?.Values ?? Enumerable.Empty<ChatMessageReport>()).Where(r => r.TenantId == admin.TenantId).ToList();
        // Counters in order: public channels, private channels, DMs plus group DMs, all messages,
        // distinct members across the tenant's channels, open reports, all reports, the total
        // number of message revisions, and whether any legal hold covers the tenant.
        var stats = new TeamChatAdminStatsDto(
            channels.Count(c => c.Kind == ChatChannelKinds.Public),
            channels.Count(c => c.Kind == ChatChannelKinds.Private),
            channels.Count(c => c.Kind == ChatChannelKinds.DirectMessage || c.Kind == ChatChannelKinds.GroupDm),
            messages.Count,
            channels.SelectMany(c => c.Members).Select(m => m.PrincipalId).Distinct().Count(),
            reports.Count(r => r.Status == ChatReportStatuses.Open),
            reports.Count,
            messages.Sum(m => m.Revisions.Count),
            IsTenantUnderAnyLegalHold(admin.TenantId));
        // The boolean tells the screen whether the viewing admin is a ServerAdmin.
        return new TeamChatAdminSettingsViewDto(global, tenantOverride, GetEffectiveSettings(admin.TenantId), admin.Role == AdminRole.ServerAdmin, stats);
    }

    public async Task SaveGlobalSettingsAsync(TeamChatSettingsDto settings, Principal admin, string remoteIp, CancellationToken ct)
    {
        // Settings are normalized once, before the lock, and that normalized value is stored as
        // the whole global object.
        TeamChatSettingsDto normalized = settings.Normalized();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.GlobalSettings = normalized;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        // The audit log line is written after the lock has been released.
        _logger.LogInformation("Team chat global settings changed by {Admin} from {Ip}.", admin.Name, remoteIp);
    }

    public async Task SaveTenantOverrideAsync(Guid tenantId, TeamChatTenantOverrideDto tenantOverride, Principal admin, string remoteIp, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // The override dictionary is created on first use, because the stored document may
                // have none.
                doc.TenantOverrides ??= new Dictionary<Guid, TeamChatTenantOverrideDto>();
                // The override is stored exactly as passed, replacing any earlier one for that
                // tenant.
                doc.TenantOverrides[tenantId] = tenantOverride;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        _logger.LogInformation("Team chat settings of tenant {Tenant} changed by {Admin} from {Ip}.", tenantId, admin.Name, remoteIp);
    }
}
