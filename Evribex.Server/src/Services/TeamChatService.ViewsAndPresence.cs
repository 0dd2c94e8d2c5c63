using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Server.Hubs;

namespace Evribex.Server.Services;

/// <summary>Team-Chat foundation service: channels, members, and messages.</summary>
public sealed partial class TeamChatService : BackgroundService
{
    /// <summary>
    /// Channel management is never offered for one-to-one DMs, whatever the actor's rights.
    /// </summary>
    private static ChatChannelSummaryDto BuildChannelSummary(TeamChatStoreDocument doc, ChatChannelState ch, Principal actor)
        => BuildChannelSummary(doc, ch, actor.Id, ch.Kind != "dm" && CanManageChannel(ch, actor));

    private static ChatChannelSummaryDto BuildChannelSummary(TeamChatStoreDocument doc, ChatChannelState ch, Guid actorId, bool canManage = false)
    {
        var myMember = ch.Members.FirstOrDefault(m => m.PrincipalId == actorId);
        var isMember = myMember is not null;
        var displayTitle = ResolveChannelDisplayTitle(ch, actorId);

        string? lastPreview = null;
        DateTimeOffset? lastActivity = null;
        if (doc.MessagesByChannel.TryGetValue(ch.Id, out var msgs) && msgs.Count > 0)
        {
            // The preview skips deleted messages. A channel whose messages are all deleted shows
            // no preview and no last activity.
            var last = msgs.LastOrDefault(m => !m.IsDeleted);
            if (last is not null)
            {
                lastActivity = last.CreatedAtUtc;
                // A message with no text but with attachments previews as the first attachment's
                // file name. Otherwise the body is clipped to 120 characters.
                lastPreview = string.IsNullOrWhiteSpace(last.Body) && last.Attachments.Count > 0
                    ? last.Attachments[0].FileName
                    : Clip(last.Body, 120);
            }
        }

        // Unread counts and read cursors are shown only to members. Non-members get zero and an
        // empty list.
        var unreadCount = isMember ? ComputeUnreadCount(doc, ch.Id, actorId) : 0;
        var readCursors = isMember
            ? GetChannelReadCursors(doc, ch, actorId)
            : Array.Empty<ChatReadReceiptDto>();

        var notifyMode = "all";
        if (doc.UserPreferences is not null
            && doc.UserPreferences.TryGetValue(actorId, out var prefs)
            && prefs.ChannelNotifications is not null
            && prefs.ChannelNotifications.TryGetValue(ch.Id, out var stored))
        {
            notifyMode = ChatChannelNotificationModes.Normalize(stored);
        }

        return new ChatChannelSummaryDto(
            ch.Id,
            ch.TenantId,
            ch.Kind,
            ch.Name,
            displayTitle,
            ch.Description,
            ch.IsArchived,
            isMember,
            myMember?.Role,
            ch.Members.Count,
            unreadCount,
            lastPreview,
            lastActivity,
            ch.LinkedEmail,
            ch.ActiveCall,
            ch.Members.ToArray(),
            ch.CreatedAtUtc,
            ch.UpdatedAtUtc,
            canManage,
            readCursors,
            notifyMode);
    }

    /// <summary>
    /// For one-to-one DMs, the title is the other member's display name, falling back to their
    /// email. A DM with no other member falls back to the stored name.
    /// </summary>
    private static string ResolveChannelDisplayTitle(ChatChannelState ch, Guid actorId)
    {
        if (!string.Equals(ch.Kind, "dm", StringComparison.Ordinal))
        {
            return ch.Name;
        }

        var peer = ch.Members.FirstOrDefault(m => m.PrincipalId != actorId);
        if (peer is null)
        {
            return ch.Name;
        }

        return string.IsNullOrWhiteSpace(peer.DisplayName)
            ? peer.Email
            : peer.DisplayName;
    }

    /// <summary>
    /// When an explicit unread-from marker is set, the user's own messages count too, and the
    /// marked message counts even if it is older than the cursor. Without a marker, only other
    /// people's messages newer than the last read time count. With no cursor, the cutoff is
    /// MinValue, so every qualifying message is unread.
    /// </summary>
    private static int ComputeUnreadCount(TeamChatStoreDocument doc, Guid channelId, Guid actorId)
    {
        if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs) || msgs.Count == 0)
        {
            return 0;
        }

        doc.ReadCursors.TryGetValue(BuildCursorKey(channelId, actorId), out var cur);
        var cutoff = cur?.LastReadAtUtc ?? DateTimeOffset.MinValue;
        if (cur?.UnreadFromMessageId is { } ufid && ufid != Guid.Empty)
        {
            return msgs.Count(m => !m.IsDeleted
                && (m.Id == ufid || m.CreatedAtUtc > cutoff));
        }

        return msgs.Count(m => !m.IsDeleted
            && m.AuthorPrincipalId != actorId
            && m.CreatedAtUtc > cutoff);
    }

    private static ChatMessageViewDto ToMessageView(ChatMessageState m, Guid viewerId, IReadOnlyList<ChatMessageState>? channelMsgs = null)
    {
        var reactions = m.Reactions
            .Where(kv => kv.Value.Count > 0)
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new ChatReactionSummaryDto(
                kv.Key,
                kv.Value.Count,
                kv.Value.Contains(viewerId),
                kv.Value.ToArray()))
            .ToArray();

        var replyCount = 0;
        DateTimeOffset? replyLast = null;
        string[]? replyParticipants = null;
        // Thread statistics are computed only for root messages when the channel list is supplied.
        // Each call scans the whole channel, so building views for many messages costs the square
        // of the channel size.
        if (!m.ThreadRootMessageId.HasValue && channelMsgs is not null && channelMsgs.Count > 0)
        {
            List<string>? participants = null;
            for (var ti = 0; ti < channelMsgs.Count; ti++)
            {
                var thr = channelMsgs[ti];
                if (thr.ThreadRootMessageId != m.Id || thr.IsDeleted)
                {
                    continue;
                }

                replyCount++;
                if (!replyLast.HasValue || thr.CreatedAtUtc > replyLast.Value)
                {
                    replyLast = thr.CreatedAtUtc;
                }

                participants ??= [];
                var label = string.IsNullOrWhiteSpace(thr.AuthorName) ? thr.AuthorEmail : thr.AuthorName;
                // At most four distinct participant labels are kept, compared case-insensitively,
                // in the order they appear in the channel list. The reply count still includes
                // every non-deleted reply.
                if (participants.Count < 4 && !participants.Contains(label, StringComparer.OrdinalIgnoreCase))
                {
                    participants.Add(label);
                }
            }

            if (participants is not null && participants.Count > 0)
            {
                replyParticipants = participants.ToArray();
            }
        }

        // Deleted messages keep their identity, reactions, pin and timestamps, but their content
        // fields come out empty or null.
        return new ChatMessageViewDto(
            m.Id,
            m.ChannelId,
            m.AuthorPrincipalId,
            m.AuthorEmail,
            m.AuthorName,
            m.IsDeleted ? string.Empty : m.Body,
            m.IsDeleted ? Array.Empty<ChatMentionEntry>() : m.Mentions.ToArray(),
            m.IsDeleted ? Array.Empty<ChatMessageAttachment>() : m.Attachments.ToArray(),
            reactions,
            m.IsDeleted ? null : m.Meeting,
            m.IsPinned,
            m.PinnedAtUtc,
            m.IsDeleted,
            m.DeletedAtUtc,
            m.EditedAtUtc,
            m.CreatedAtUtc,
            m.IsDeleted ? null : m.ReplyTo,
            ChatMessageImportance.Normalize(m.Importance),
            m.ThreadRootMessageId,
            replyCount,
            replyLast,
            replyParticipants,
            m.IsDeleted ? null : ToPollView(m.Poll, viewerId),
            m.IsWebhookMessage,
            m.WebhookName);
    }

    private static ChatLinkedEmailContext? SanitizeLinkedEmail(ChatLinkedEmailContext? ctx, DateTimeOffset now)
    {
        if (ctx is null) return null;
        var convo = NormalizeOptionalId(ctx.LinkedConversationId, maxLen: 256);
        var msg = NormalizeOptionalId(ctx.LinkedMessageId, maxLen: 256);
        var subject = NormalizeOptionalId(ctx.LinkedSubject, maxLen: 240);
        var from = NormalizeOptionalId(ctx.LinkedFromAddress, maxLen: 256);
        // A link that has none of the conversation, message, subject or mailbox left after
        // trimming is dropped entirely. A from-address alone is not enough to keep it.
        if (convo is null && msg is null && subject is null && ctx.LinkedMailboxId is null) return null;
        return new ChatLinkedEmailContext
        {
            LinkedConversationId = convo,
            LinkedMessageId = msg,
            LinkedMailboxId = ctx.LinkedMailboxId,
            LinkedSubject = subject,
            LinkedFromAddress = from,
            LinkedAtUtc = ctx.LinkedAtUtc == default ? now : ctx.LinkedAtUtc,
        };
    }

    private static string NormalizeChannelName(string? raw)
    {
        var v = (raw ?? string.Empty).Trim();
        v = WhitespaceCollapseRegex().Replace(v, " ");
        // The name is trimmed again after the 80-character cut so it does not end in a space.
        if (v.Length > 80) v = v[..80].Trim();
        return v;
    }

    private static string? NormalizeOptionalId(string? raw, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw!.Trim();
        return v.Length <= maxLen ? v : v[..maxLen];
    }

    private static string BuildSearchSnippet(string body, string firstTerm)
    {
        if (string.IsNullOrWhiteSpace(body)) return string.Empty;
        var idx = body.IndexOf(firstTerm, StringComparison.OrdinalIgnoreCase);
        // Short bodies, and bodies without the term, are simply clipped. Otherwise a 140-character
        // window starts 40 characters before the match, with "..." marking each cut side. For
        // example, a match at 100 in a 300-character body gives the text from 60 to 200, with an
        // ellipsis on both sides.
        if (idx < 0 || body.Length <= 140) return Clip(body, 140);
        var start = Math.Max(0, idx - 40);
        var len = Math.Min(140, body.Length - start);
        var slice = body[start..(start + len)].Trim();
        return (start > 0 ? "..." : string.Empty) + slice + ((start + len < body.Length) ? "..." : string.Empty);
    }

    private static string Clip(string value, int max)
        => string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= max ? value : value[..max]);

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespaceCollapseRegex();

    /// <summary>
    /// This matches either @ followed by a full email address, or @ followed by a handle of up to
    /// 64 characters that starts with a letter or digit. The lookbehind keeps plain email addresses
    /// in the text from being read as mentions.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9._%+\-])@([A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}|[A-Za-z0-9][A-Za-z0-9._\-]{0,63})", RegexOptions.CultureInvariant)]
    private static partial Regex MentionRegex();

    public async Task OnHubConnectedAsync(Principal actor, string connectionId, CancellationToken ct = default)
    {
        var now = _utcNow();
        // Connections are tracked per principal and per connection id, so several tabs or devices
        // can be online at once.
        var conns = _liveConnections.GetOrAdd(actor.Id, _ => new ConcurrentDictionary<string, HubConnInfo>(StringComparer.Ordinal));
        conns[connectionId] = new HubConnInfo(actor.TenantId, IsIdle: false, now);

        var view = GetPresenceView(_state.Current, actor.Id, now);
        await BroadcastPresenceChangedAsync(actor.TenantId, view, ct).ConfigureAwait(false);
    }

    public async Task OnHubDisconnectedAsync(Guid tenantId, Guid principalId, string connectionId)
    {
        var now = _utcNow();
        if (_liveConnections.TryGetValue(principalId, out var conns))
        {
            conns.TryRemove(connectionId, out _);
            // Last-seen is saved only when the principal's final connection closes. Failure to
            // save is logged and ignored so the disconnect path still broadcasts.
            if (conns.IsEmpty)
            {
                _liveConnections.TryRemove(principalId, out _);
                try
                {
                    await _writeLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await _state.UpdateAsync(doc =>
                        {
                            doc.UserPresences ??= new Dictionary<Guid, ChatUserPresenceState>();
                            if (!doc.UserPresences.TryGetValue(principalId, out var pState))
                            {
                                pState = new ChatUserPresenceState { PrincipalId = principalId };
                                doc.UserPresences[principalId] = pState;
                            }

                            pState.LastSeenAtUtc = now;
                            return doc;
                        }, CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Presence last-seen persist skipped.");
                }
            }
        }

        var view = GetPresenceView(_state.Current, principalId, now);
        // The broadcast uses no cancellation token because the disconnect may already have torn
        // down the caller's token.
        await BroadcastPresenceChangedAsync(tenantId, view, CancellationToken.None).ConfigureAwait(false);
    }

    public async Task UpdatePresenceHeartbeatAsync(Principal actor, string connectionId, bool isIdle, CancellationToken ct = default)
    {
        var now = _utcNow();
        var changed = false;

        var conns = _liveConnections.GetOrAdd(actor.Id, _ => new ConcurrentDictionary<string, HubConnInfo>(StringComparer.Ordinal));
        // A heartbeat broadcasts only when the connection is new or its idle flag flipped. A plain
        // activity refresh only updates the timestamp.
        if (!conns.TryGetValue(connectionId, out var prev) || prev.IsIdle != isIdle)
        {
            changed = true;
        }

        conns[connectionId] = new HubConnInfo(actor.TenantId, isIdle, now);

        if (changed)
        {
            var view = GetPresenceView(_state.Current, actor.Id, now);
            await BroadcastPresenceChangedAsync(actor.TenantId, view, ct).ConfigureAwait(false);
        }
    }

    public async Task<TeamChatResult<ChatPresenceViewDto>> SetUserPresenceAsync(Principal actor, UpdatePresenceRequest request, CancellationToken ct = default)
    {
        var now = _utcNow();
        string? nextManual = null;
        var updateManual = request.Status is not null;

        if (updateManual)
        {
            var normalized = request.Status!.Trim().ToLowerInvariant();
            // An empty value, "auto" or "reset" clears the manual status so presence goes back to
            // being derived from connections. A null status leaves the manual status unchanged.
            if (normalized is "" or "auto" or "reset")
            {
                nextManual = null;
            }
            else if (ChatPresenceStatuses.TryNormalize(normalized, out var stored))
            {
                nextManual = stored;
            }
            else
            {
                return TeamChatResult<ChatPresenceViewDto>.Fail(400, "INVALID_PRESENCE", "Status must be auto, available, busy, dnd, away, or offline.");
            }
        }

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.UserPresences ??= new Dictionary<Guid, ChatUserPresenceState>();
                if (!doc.UserPresences.TryGetValue(actor.Id, out var pState))
                {
                    pState = new ChatUserPresenceState { PrincipalId = actor.Id };
                    doc.UserPresences[actor.Id] = pState;
                }

                if (updateManual)
                {
                    pState.ManualStatus = nextManual;
                }

                if (request.StatusMessage is not null)
                {
                    var msg = request.StatusMessage.Trim();
                    if (msg.Length > 140)
                    {
                        msg = msg[..140];
                    }

                    pState.StatusMessage = msg;
                }

                // Zero or a negative value removes the expiry. Positive values are limited to 1 to
                // 43200 minutes, which is 30 days.
                if (request.ClearAfterMinutes is { } mins)
                {
                    pState.StatusExpiresAtUtc = mins <= 0
                        ? null
                        : now.AddMinutes(Math.Clamp(mins, 1, 43200));
                }

                pState.LastSeenAtUtc = now;
                pState.UpdatedAtUtc = now;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        var view = GetPresenceView(_state.Current, actor.Id, now);
        await BroadcastPresenceChangedAsync(actor.TenantId, view, ct).ConfigureAwait(false);
        return TeamChatResult<ChatPresenceViewDto>.Ok(view);
    }

    public async Task<IReadOnlyList<ChatPresenceViewDto>> ListTenantPresencesAsync(Principal actor, CancellationToken ct = default)
    {
        var visibleIds = await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false);
        // The caller always sees their own presence, even if they are not in their own visible
        // set.
        visibleIds.Add(actor.Id);

        var now = _utcNow();
        var doc = _state.Current;

        return visibleIds
            .Select(pid => GetPresenceView(doc, pid, now))
            .ToArray();
    }

    /// <summary>
    /// Effective presence is computed fresh on each call from stored state and the live connection
    /// map, so it reflects expiry and idleness at the moment of the call. An expired status also
    /// hides its manual status, message and expiry, even before anything clears them from storage.
    /// This also creates an empty presence map on the shared document if none exists.
    /// </summary>
    public ChatPresenceViewDto GetPresenceView(TeamChatStoreDocument doc, Guid principalId, DateTimeOffset? nowOverride = null)
    {
        var now = nowOverride ?? _utcNow();
        doc.UserPresences ??= new Dictionary<Guid, ChatUserPresenceState>();
        doc.UserPresences.TryGetValue(principalId, out var state);

        var expired = state?.StatusExpiresAtUtc is { } exp && exp <= now;
        var manual = expired ? null : (string.IsNullOrWhiteSpace(state?.ManualStatus) ? null : state!.ManualStatus);
        var statusMsg = expired ? string.Empty : (state?.StatusMessage ?? string.Empty);
        var expiresAt = expired ? null : state?.StatusExpiresAtUtc;

        var hasHub = false;
        var allIdle = false;
        if (_liveConnections.TryGetValue(principalId, out var conns) && !conns.IsEmpty)
        {
            hasHub = true;
            // The user counts as away only when every live connection is idle or silent for more
            // than 15 minutes. A single active tab keeps them available.
            allIdle = conns.Values.All(c => c.IsIdle || now - c.LastActivityUtc > TimeSpan.FromMinutes(15));
        }

        // Effective status = manual preference wins; otherwise derive from live hub state.
        string effective;
        if (!string.IsNullOrWhiteSpace(manual))
        {
            effective = manual;
        }
        else if (hasHub)
        {
            effective = allIdle ? "away" : "available";
        }
        else
        {
            effective = "offline";
        }

        return new ChatPresenceViewDto(
            principalId,
            effective,
            manual,
            statusMsg,
            expiresAt,
            hasHub ? now : state?.LastSeenAtUtc,
            hasHub);
    }

    private async Task BroadcastPresenceChangedAsync(Guid tenantId, ChatPresenceViewDto presence, CancellationToken ct)
    {
        if (_chatHub is null) return;
        await TrySendToGroupAsync(TeamChatHub.TenantGroup(tenantId), "ChatPresenceChanged", presence, ct).ConfigureAwait(false);
    }

    public async Task<TeamChatResult<ChatChannelSummaryDto>> CreateGroupDirectMessageAsync(
        Principal actor,
        IReadOnlyList<Guid> targetPrincipalIds,
        string? title,
        CancellationToken ct = default)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!settings.AllowDirectMessages) return TeamChatResult<ChatChannelSummaryDto>.Fail(403, "DM_DISABLED", "Direct messages are disabled by policy.");

        // Blank ids and the actor's own id are removed, duplicates are dropped, and at most 50
        // recipients are kept.
        var ids = targetPrincipalIds
            .Where(id => id != Guid.Empty && id != actor.Id)
            .Distinct()
            .Take(50)
            .ToList();
        if (ids.Count == 0)
        {
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "NO_RECIPIENTS", "Select at least one colleague.");
        }

        // A single recipient without a title reuses the existing one-to-one DM path instead of
        // creating a group.
        if (ids.Count == 1 && string.IsNullOrWhiteSpace(title))
        {
            return await CreateOrGetDirectMessageAsync(actor, new CreateDirectMessageRequest { TargetPrincipalId = ids[0] }, ct).ConfigureAwait(false);
        }

        var resolved = await ResolveVisiblePrincipalsAsync(actor, ids, ct).ConfigureAwait(false);
        if (!resolved.Succeeded || resolved.Value is null || resolved.Value.Count == 0)
        {
            return TeamChatResult<ChatChannelSummaryDto>.Fail(resolved.StatusCode, resolved.ErrorCode ?? "USER_NOT_FOUND", resolved.ErrorMessage ?? "Recipient not found.");
        }

        // Filtering again by the actor's id guards against the resolver returning the actor.
        var recipients = resolved.Value.Where(p => p.Id != actor.Id).ToList();
        if (recipients.Count == 0)
        {
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "NO_RECIPIENTS", "Select at least one colleague.");
        }

        // With no usable title, the name lists the actor and the first four recipients, adds
        // "(+N)" for any others, and is cut to 80 characters. For example, seven recipients give
        // five names followed by "(+3)".
        var name = NormalizeChannelName(title);
        if (name.Length == 0)
        {
            var labels = new List<string> { SharingService.DisplayNameOf(actor) };
            labels.AddRange(recipients.Take(4).Select(SharingService.DisplayNameOf));
            name = string.Join(", ", labels);
            if (recipients.Count > 4)
            {
                name += $" (+{recipients.Count - 4})";
            }

            if (name.Length > 80)
            {
                name = name[..80];
            }
        }

        var now = _utcNow();
        var members = new List<ChatChannelMember>(recipients.Count + 1)
        {
            MakeMember(actor, "owner", now),
        };
        foreach (var member in recipients)
        {
            members.Add(MakeMember(member, "member", now));
        }

        var groupDm = new ChatChannelState
        {
            Id = Guid.CreateVersion7(),
            TenantId = actor.TenantId,
            Kind = "group_dm",
            Name = name,
            Description = string.Empty,
            CreatedByPrincipalId = actor.Id,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
            Members = members,
        };

        // Writes to shared state go through the write lock, so concurrent updates cannot overwrite
        // one another.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.Channels[groupDm.Id] = groupDm;
                // The new conversation gets an empty message list, so later lookups find the
                // channel and its messages together.
                doc.MessagesByChannel[groupDm.Id] = new List<ChatMessageState>();
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        var summary = BuildChannelSummary(_state.Current, groupDm, actor);
        await BroadcastChannelUpdatedAsync(groupDm, "group_dm_created", ct).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(summary);
    }
}
