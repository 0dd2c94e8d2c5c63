/*
 * Implements the Team-Chat service's message search, attachment download, real-time SignalR
 * fan-out, push notification dispatch and @mention resolution, plus small channel access and key
 * helpers. Search and link lookups read one snapshot from `_state.Current`. They apply the same
 * access rule: members always pass, and non-members pass only for public channels that
 * `CanViewChannelAsync` accepts. Every broadcast helper ends in `TrySendToGroupAsync`, which logs
 * and swallows send failures, so a failed SignalR send never fails the chat operation that
 * triggered it. Push notifications are narrowed to their targets first and then sent per principal
 * through `DispatchSinglePushAsync`, which tries up to three delivery sinks in order.
 */
using Microsoft.AspNetCore.SignalR;
using System.Linq;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Imap;
using Evribex.Server.Hubs;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService : BackgroundService
{
    // ── Search ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Searches chat messages in the actor's tenant the principal has access to
    /// (public channels, own rooms/DMs). Excludes deleted messages. Newest first.
    /// </summary>
    /// <param name="channelId">Optional: restrict to one channel the actor can access.</param>
    public TeamChatResult<IReadOnlyList<ChatSearchHitDto>> SearchMessages(
        Principal actor, string rawQuery, Guid? channelId = null, int limit = 50,
        IReadOnlyCollection<Guid>? authorIds = null, bool mentionsMe = false,
        bool hasAttachments = false, bool pinnedOnly = false, string? kindFilter = null)
    {
        // The tenant's effective settings gate the whole search: a disabled chat answers 403
        // before the query or filters are looked at.
        if (!GetEffectiveSettings(actor.TenantId).Enabled)
            return TeamChatResult<IReadOnlyList<ChatSearchHitDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        var q = (rawQuery ?? string.Empty).Trim();
        // Empty ids are dropped, so a list holding only `Guid.Empty` becomes an empty set and does
        // not count as an author filter below.
        var authors = authorIds is { Count: > 0 } ? authorIds.Where(id => id != Guid.Empty).ToHashSet() : null;
        var kind = (kindFilter ?? string.Empty).Trim().ToLowerInvariant();
        // Any structured filter lets an empty or one-character query through; the kind filter is
        // not counted here, so kind alone still needs a query of at least two characters.
        var filterOnly = (authors is { Count: > 0 }) || mentionsMe || hasAttachments || pinnedOnly;
        // Without filters, a query shorter than two characters gives an empty success rather than
        // an error.
        if (!filterOnly && q.Length < 2)
            return TeamChatResult<IReadOnlyList<ChatSearchHitDto>>.Ok(Array.Empty<ChatSearchHitDto>());

        // Tokens are split on spaces only and trimmed, so "  budget  march " gives ["budget",
        // "march"]; a short query used with filters gives no tokens, and text matching is then
        // skipped.
        var tokens = q.Length >= 2
            ? q.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        // Guard so that an unfiltered search never scans channels without at least one text token
        // to match.
        if (!filterOnly && tokens.Length == 0)
            return TeamChatResult<IReadOnlyList<ChatSearchHitDto>>.Ok(Array.Empty<ChatSearchHitDto>());

        var doc = _state.Current;
        var hits = new List<ChatSearchHitDto>();
        // Clamp example: a limit of 0 becomes 1 and 500 becomes 100; the cap is applied only after
        // every match is collected and sorted.
        var take = Math.Clamp(limit, 1, 100);

        // Loaded lazily, at most once, and only for the first non-member public channel when
        // member visibility is not "tenant"; otherwise it stays null when passed to
        // `CanViewChannelAsync`.
        HashSet<Guid>? visibleUserIds = null;

        var settings = GetEffectiveSettings(actor.TenantId);
        foreach (var ch in doc.Channels.Values)
        {
            if (ch.TenantId != actor.TenantId) continue;
            if (channelId.HasValue && ch.Id != channelId.Value) continue;
            // Kind filter: "dm" keeps direct and group DMs, "channel" drops both, "meeting" keeps
            // only channels with an active call; any other value, including empty, restricts
            // nothing.
            if (kind == "dm" && ch.Kind != "dm" && ch.Kind != "group_dm") continue;
            if (kind == "channel" && (ch.Kind == "dm" || ch.Kind == "group_dm")) continue;
            if (kind == "meeting" && ch.ActiveCall == null) continue;

            // Members always see their channels; non-members can only reach public ones. The async
            // check is blocked on because this search method is synchronous.
            if (!IsMember(ch, actor.Id))
            {
                if (ch.Kind != "public")
                    continue;
                if (settings.MemberVisibility != "tenant")
                    visibleUserIds ??= GetVisibleUserIdsAsync(actor, CancellationToken.None).GetAwaiter().GetResult();
                if (!CanViewChannelAsync(ch, actor, visibleUserIds, CancellationToken.None).GetAwaiter().GetResult())
                    continue;
            }

            if (!doc.MessagesByChannel.TryGetValue(ch.Id, out var msgs) || msgs.Count == 0)
                continue;

            // The title is resolved once per channel for this actor and used both for matching and
            // in every hit from the channel.
            var title = ResolveChannelDisplayTitle(ch, actor.Id);
            foreach (var m in msgs)
            {
                if (m.IsDeleted) continue;
                // Author, mention, attachment and pin filters combine with AND; a message must
                // pass each one that is set.
                if (authors is { Count: > 0 } && !authors.Contains(m.AuthorPrincipalId)) continue;
                if (mentionsMe && !m.Mentions.Any(m => m.PrincipalId == actor.Id)) continue;
                if (hasAttachments && m.Attachments.Count == 0) continue;
                if (pinnedOnly && !m.IsPinned) continue;

                if (tokens.Length > 0)
                {
                    // The searchable text joins body, author name, author email, channel title,
                    // linked mail subject and attachment file names with spaces; tokens contain no
                    // spaces, so no token can match across two fields.
                    var hay = string.Join(
                        ' ',
                        m.Body,
                        m.AuthorName,
                        m.AuthorEmail,
                        title,
                        ch.LinkedEmail?.LinkedSubject ?? string.Empty,
                        string.Join(' ', m.Attachments.Select(a => a.FileName)));
                    // Every token must occur as a case-insensitive substring: "alice budget"
                    // matches a message written by Alice whose body says "Budget", but not one
                    // that contains only one of the words.
                    var allTokensPresent = true;
                    foreach (var tok in tokens)
                    {
                        if (hay.Contains(tok, StringComparison.OrdinalIgnoreCase))
                            continue;
                        allTokensPresent = false;
                        break;
                    }
                    if (!allTokensPresent)
                        continue;
                }

                // A message with a blank body and attachments is previewed by its comma-joined
                // file names.
                var previewSource = string.IsNullOrWhiteSpace(m.Body) && m.Attachments.Count > 0
                    ? string.Join(", ", m.Attachments.Select(a => a.FileName))
                    : m.Body;
                // With tokens, the snippet is built around the first token only; a filter-only
                // search shows the first 160 characters through `Clip`.
                hits.Add(new ChatSearchHitDto(
                    m.Id,
                    ch.Id,
                    title,
                    ch.Kind,
                    m.AuthorPrincipalId,
                    m.AuthorName,
                    m.AuthorEmail,
                    tokens.Length > 0 ? BuildSearchSnippet(previewSource, tokens[0]) : Clip(previewSource, 160),
                    m.CreatedAtUtc));
            }
        }

        // Sorting newest first before `Take` makes the cap keep the most recent matches across all
        // channels.
        var ordered = hits
            .OrderByDescending(h => h.CreatedAtUtc)
            .Take(take)
            .ToArray();
        return TeamChatResult<IReadOnlyList<ChatSearchHitDto>>.Ok(ordered);
    }

    /// <summary>Streams a message attachment to a principal that can view the channel.</summary>
    public async Task<TeamChatResult<(Stream Content, string FileName, string ContentType)>> OpenAttachmentAsync(
        Principal actor, Guid channelId, Guid messageId, Guid fileNodeId,
        CancellationToken ct = default)
    {
        // With no file storage service registered, attachments cannot be served at all, so the
        // answer is 503 rather than 404.
        if (_fileStorage is null)
            return TeamChatResult<(Stream, string, string)>.Fail(503, "FILE_STORAGE_UNAVAILABLE",
                "File storage service is not available.");

        var doc = _state.Current;
        // A channel of another tenant is reported as not found, the same as a missing one, rather
        // than as forbidden.
        if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
            return TeamChatResult<(Stream, string, string)>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        var canView = await CanViewChannelAsync(ch, actor, null, ct).ConfigureAwait(false);
        if (!canView)
            return TeamChatResult<(Stream, string, string)>.Fail(403, "FORBIDDEN", "No access to this channel.");
        // Deleted messages count as missing, so their attachments cannot be fetched any more.
        if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs) ||
            msgs.FirstOrDefault(m => m.Id == messageId) is not { IsDeleted: false } msg)
            return TeamChatResult<(Stream, string, string)>.Fail(404, "MESSAGE_NOT_FOUND", "Message not found.");
        // The requested file must be listed on this exact message; any other file node id gives
        // 404 even if it exists in storage.
        var att = msg.Attachments.FirstOrDefault(a => a.FileNodeId == fileNodeId);
        if (att is null)
            return TeamChatResult<(Stream, string, string)>.Fail(404, "ATTACHMENT_NOT_FOUND", "Attachment not found on this message.");

        var node = await _fileStorage.GetNodeByIdAsync(actor, fileNodeId, ct).ConfigureAwait(false);
        var reader = actor;
        if (node is null)
        {
            // The reader cannot resolve the file itself: fall back to the uploading author,
            // as long as that author is still an active member of the same tenant.
            var author = await _store.GetPrincipalByIdAsync(msg.AuthorPrincipalId, ct).ConfigureAwait(false);
            // The fallback applies only when the author is active, not deleted and in the actor's
            // tenant; otherwise `node` stays null and the request ends in 404.
            if (author is { IsActive: true, DeletedAtUtc: null } && author.TenantId == actor.TenantId)
            {
                node = await _fileStorage.GetNodeByIdAsync(author, fileNodeId, ct).ConfigureAwait(false);
                // The read below then runs under the author's identity, because the node was
                // resolved for the author and not for the actor.
                reader = author;
            }
        }
        // Nodes that are deleted or that are folders are reported as no longer available.
        if (node is null || node.DeletedAtUtc != null || node.IsFolder)
            return TeamChatResult<(Stream, string, string)>.Fail(404, "FILE_NOT_FOUND", "Shared file is no longer available.");

        // The stream is opened with no version id, by whichever principal resolved the node.
        var content = await _fileStorage.OpenReadAsync(reader, node, versionId: null, ct).ConfigureAwait(false);
        return TeamChatResult<(Stream, string, string)>.Ok((content, node.Name, node.ContentType));
    }

    // ── SignalR broadcast helpers (Team-Chat hub: per-tenant + personal groups) ─────

    private async Task BroadcastMessageCreatedAsync(
        ChatChannelState channel,
        ChatMessageViewDto message,
        CancellationToken ct)
    {
        // Without a hub every broadcast is a no-op; the same check repeats in
        // `TrySendToGroupAsync`.
        if (_chatHub is null) return;
        var payload = new
        {
            channelId = channel.Id,
            channelKind = channel.Kind,
            message
        };
        // The event goes to the channel group and then to each member's personal group, so a
        // connection that joined both groups can receive the same payload twice.
        await TrySendToGroupAsync(TeamChatHub.ChannelGroup(channel.TenantId, channel.Id), "ChatMessageCreated", payload, ct)
            .ConfigureAwait(false);
        foreach (var member in channel.Members)
        {
            await TrySendToGroupAsync(TeamChatHub.UserGroup(member.PrincipalId), "ChatMessageCreated", payload, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Edits go to the channel group only, unlike creations, which also reach members' personal
    /// groups.
    /// </summary>
    private async Task BroadcastMessageUpdatedAsync(
        ChatChannelState channel,
        ChatMessageViewDto message,
        CancellationToken ct)
    {
        if (_chatHub is null) return;
        await BroadcastToChannelAsync(
            channel,
            "ChatMessageUpdated",
            new { channelId = channel.Id, message },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A thread reply carries both the reply and its root message, and goes to the channel group
    /// plus every member's personal group.
    /// </summary>
    private async Task BroadcastThreadReplyCreatedAsync(
        ChatChannelState channel,
        ChatMessageViewDto reply,
        ChatMessageViewDto rootMessage,
        CancellationToken ct)
    {
        if (_chatHub is null) return;
        var payload = new
        {
            channelId = channel.Id,
            threadRootMessageId = reply.ThreadRootMessageId,
            message = reply,
            rootMessage
        };
        await BroadcastToChannelAsync(channel, "ChatThreadReplyCreated", payload, ct).ConfigureAwait(false);
        foreach (var member in channel.Members)
        {
            await TrySendToGroupAsync(TeamChatHub.UserGroup(member.PrincipalId), "ChatThreadReplyCreated", payload, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A call start is sent in the same channel-plus-member pattern as a new message, with the
    /// channel name included for display.
    /// </summary>
    private async Task BroadcastVideoCallStartedAsync(
        ChatChannelState channel,
        ChatMeetingCallInfo call,
        CancellationToken ct)
    {
        if (_chatHub is null) return;
        var payload = new { channelId = channel.Id, channelName = channel.Name, call };
        await TrySendToGroupAsync(TeamChatHub.ChannelGroup(channel.TenantId, channel.Id), "ChatVideoCallStarted", payload, ct)
            .ConfigureAwait(false);
        foreach (var member in channel.Members)
        {
            await TrySendToGroupAsync(TeamChatHub.UserGroup(member.PrincipalId), "ChatVideoCallStarted", payload, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// `atUtc` is taken at send time, not from the channel's own timestamps.
    /// </summary>
    private async Task BroadcastChannelUpdatedAsync(
        ChatChannelState channel,
        string action,
        CancellationToken ct,
        Guid? extraNotifyPrincipalId = null)
    {
        if (_chatHub is null) return;
        var payload = new
        {
            channelId = channel.Id,
            kind = channel.Kind,
            name = channel.Name,
            isArchived = channel.IsArchived,
            action,
            atUtc = _utcNow()
        };
        await TrySendToGroupAsync(
            TeamChatHub.ChannelGroup(channel.TenantId, channel.Id),
            "ChatChannelUpdated",
            payload,
            ct).ConfigureAwait(false);
        // A public channel in a tenant with tenant-wide member visibility gets one send to the
        // tenant group; all other channels go to each member's personal group instead.
        if (channel.Kind == "public" &&
            GetEffectiveSettings(channel.TenantId).MemberVisibility == "tenant")
        {
            await TrySendToGroupAsync(
                TeamChatHub.TenantGroup(channel.TenantId),
                "ChatChannelUpdated",
                payload,
                ct).ConfigureAwait(false);
        }
        else
        {
            foreach (var member in channel.Members)
            {
                await TrySendToGroupAsync(
                    TeamChatHub.UserGroup(member.PrincipalId),
                    "ChatChannelUpdated",
                    payload,
                    ct).ConfigureAwait(false);
            }
            // The extra principal is notified only in the per-member branch; with the tenant-group
            // send it is not used.
            if (extraNotifyPrincipalId is { } extra)
            {
                await TrySendToGroupAsync(
                    TeamChatHub.UserGroup(extra),
                    "ChatChannelUpdated",
                    payload,
                    ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Shorthand that addresses only the channel's group; it inherits the error swallowing of
    /// `TrySendToGroupAsync`.
    /// </summary>
    private Task BroadcastToChannelAsync(
        ChatChannelState channel,
        string method,
        object payload,
        CancellationToken ct) =>
        TrySendToGroupAsync(TeamChatHub.ChannelGroup(channel.TenantId, channel.Id), method, payload, ct);

    /// <summary>
    /// Any send failure other than cancellation is logged at Debug level and dropped, so broadcast
    /// loops go on with the next group; cancellation still reaches the caller.
    /// </summary>
    private async Task TrySendToGroupAsync(string group, string method, object payload, CancellationToken ct)
    {
        if (_chatHub is null) return;
        try
        {
            await _chatHub.Clients.Group(group).SendAsync(method, payload, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "SignalR {Method} send to {Group} failed.", method, group);
        }
    }

    /// <summary>
    /// Wakes notification subscribers of a new Team-Chat message: explicit mentions,
    /// members of DMs/group DMs, and members for urgent messages. Best-effort.
    /// Muted channels are skipped, mention-only channels notify only mentioned users
    /// (or on urgent messages), and DND users are skipped entirely.
    /// </summary>
    private async Task DispatchMessagePushNotificationsAsync(
        ChatChannelState channel, ChatMessageState message, CancellationToken ct)
    {
        // Targets are every member except the author for DMs, group DMs and urgent messages, plus
        // every mentioned user except the author; the set removes duplicates.
        var mentionedIds = message.Mentions.Select(m => m.PrincipalId).ToHashSet();
        var targets = new HashSet<Guid>();
        if (channel.Kind is "dm" or "group_dm" || message.Importance == "urgent")
        {
            foreach (var m in channel.Members)
            {
                if (m.PrincipalId != message.AuthorPrincipalId)
                    targets.Add(m.PrincipalId);
            }
        }
        foreach (var m in message.Mentions)
        {
            if (m.PrincipalId != message.AuthorPrincipalId)
                targets.Add(m.PrincipalId);
        }
        // Nothing to send, so the state snapshot and preferences are never read.
        if (targets.Count == 0)
            return;

        var doc = _state.Current;
        var now = _utcNow();
        // Only one-to-one DMs use the bare author name; group DMs and channels add "(#name)", so
        // an urgent post by A in "ops" gets the title "[DRINGEND] A (#ops)".
        var title = channel.Kind == "dm"
            ? message.AuthorName
            : $"{message.AuthorName} (#{channel.Name})";
        if (message.Importance == "urgent")
            title = $"[DRINGEND] {title}";
        else if (message.Importance == "important")
            title = $"[WICHTIG] {title}";
        // Body priority: a non-blank text is clipped to 180 characters; otherwise the first
        // attachment's file name, then the poll question, then the clipped blank text.
        var body = string.IsNullOrWhiteSpace(message.Body) && message.Attachments.Count > 0
            ? message.Attachments[0].FileName
            : string.IsNullOrWhiteSpace(message.Body) && message.Poll is not null
                ? message.Poll.Question
                : Clip(message.Body, 180);
        var url = $"/mail/#chat/{channel.Id:D}";

        // At most 50 targets are notified; since hash set order is not defined, which ones are
        // sent when there are more is not specified.
        foreach (var target in targets.Take(50))
        {
            // A missing preference, or no entry for this channel, means "all"; a stored value is
            // normalized before it is compared.
            var mode = "all";
            if (doc.UserPreferences is not null
                && doc.UserPreferences.TryGetValue(target, out var pref)
                && pref.ChannelNotifications is not null
                && pref.ChannelNotifications.TryGetValue(channel.Id, out var storedMode))
            {
                mode = ChatChannelNotificationModes.Normalize(storedMode);
            }
            if (mode == "muted")
                continue;
            // "mentions" mode lets a message through only when it mentions this user or is urgent.
            if (mode == "mentions"
                && !mentionedIds.Contains(target)
                && message.Importance != "urgent")
            {
                continue;
            }

            // Users whose current presence is "dnd" get no push at all, not even for urgent
            // messages or mentions.
            var presence = GetPresenceView(doc, target, now);
            if (presence.Status == "dnd")
                continue;
            await DispatchSinglePushAsync(target, "chat", title, body, url, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Push ping for a started video call to all channel members except the starter. No DND filtering.</summary>
    private async Task DispatchCallPushNotificationsAsync(
        ChatChannelState channel, ChatMeetingCallInfo call, string subject,
        CancellationToken ct)
    {
        // The call push goes to up to 50 members in member-list order, skipping the starter, with
        // no mute or mode checks.
        var title = $"Video-Call: {call.StartedByName}";
        var body = $"{subject} ({call.ProviderDisplayName})";
        var url = $"/mail/#chat/{channel.Id:D}";
        foreach (var m in channel.Members.Where(m => m.PrincipalId != call.StartedByPrincipalId).Take(50))
            await DispatchSinglePushAsync(m.PrincipalId, "chat-call", title, body, url, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the generic sink, then web push, then mobile push; an exception stops the remaining
    /// sinks for that principal only, is logged at Debug, and cancellation is rethrown.
    /// </summary>
    private async Task DispatchSinglePushAsync(
        Guid principalId, string kind, string title, string body, string url, CancellationToken ct)
    {
        try
        {
            if (_pushSink is not null)
                await _pushSink.NotifyAsync(principalId, kind, title, body, url, ct).ConfigureAwait(false);
            // Web push and mobile push are attempted only for principals with a subscription or
            // registered device.
            if (_webPush is not null && _webPush.HasSubscriptions(principalId))
            {
                await _webPush.SendToPrincipalAsync(
                    principalId,
                    new { title, body, url, kind },
                    ClusterInvalidateScope,
                    ct).ConfigureAwait(false);
            }
            if (_mobilePush is not null && _mobilePush.HasDevices(principalId))
            {
                await _mobilePush.PublishEventAsync(principalId, kind, title, body, url, ct: ct)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Chat push dispatch skipped for {PrincipalId}.", principalId);
        }
    }

    // ── Mentions & helpers ────────────────────────────────────────────────────

    /// <summary>Extracts @mentions matching channel member email/UPN, its local part, first name or display name.</summary>
    public static List<ChatMentionEntry> ResolveMentions(string? body, IReadOnlyList<ChatChannelMember> candidates)
    {
        // Empty text or no candidates gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(body) || candidates.Count == 0)
            return new List<ChatMentionEntry>();

        var list = new List<ChatMentionEntry>();
        var seen = new HashSet<Guid>();
        foreach (Match m in MentionRegex().Matches(body))
        {
            // Trailing punctuation is stripped, so "@jdoe," and "@jdoe)" both give the token
            // "jdoe".
            var token = m.Groups[1].Value.Trim().TrimEnd('.', ',', ';', ':', '!', '?', ')', ']');
            if (token.Length == 0) continue;
            ChatChannelMember? match = null;
            // A token with '@' must equal a member's email exactly, ignoring case; it is not
            // compared against names.
            if (token.Contains('@'))
            {
                match = candidates.FirstOrDefault(c =>
                    c.Email.Equals(token, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Without '@', a token matches the email local part, the first word of the display
                // name, or the whole display name with spaces removed; the first member in list
                // order wins when several match.
                match = candidates.FirstOrDefault(c =>
                {
                    // An email with no '@', or one that starts with '@', is compared whole as the
                    // local part.
                    var local = c.Email.IndexOf('@') is var at && at > 0
                        ? c.Email[..at]
                        : c.Email;
                    if (local.Equals(token, StringComparison.OrdinalIgnoreCase))
                        return true;
                    var first = c.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
                    return first.Equals(token, StringComparison.OrdinalIgnoreCase) ||
                           c.DisplayName.Replace(" ", string.Empty).Equals(token, StringComparison.OrdinalIgnoreCase);
                });
            }

            // Unknown tokens are skipped, and a member mentioned twice, even by different tokens,
            // is recorded once.
            if (match is null || !seen.Add(match.PrincipalId))
                continue;

            list.Add(new ChatMentionEntry
            {
                PrincipalId = match.PrincipalId,
                Email = match.Email,
                DisplayName = match.DisplayName,
                Token = token.ToLowerInvariant()
            });
            // At most 25 mentions are kept per message; any later matches are ignored.
            if (list.Count >= 25) break;
        }
        return list;
    }

    /// <summary>Resolves principal ids to tenant principals the actor may add/see.</summary>
    private async Task<TeamChatResult<List<Principal>>> ResolveVisiblePrincipalsAsync(
        Principal actor,
        IEnumerable<Guid> principalIds,
        CancellationToken ct)
    {
        // The directory visibility set is loaded once for the whole batch.
        var visibleIds = await GetVisibleUserIdsAsync(actor, ct).ConfigureAwait(false);
        var result = new List<Principal>();
        // Duplicate ids collapse, and only the first 100 distinct ids are checked; any further ids
        // are dropped without error.
        foreach (var id in principalIds.Distinct().Take(100))
        {
            // The actor is always accepted without a store lookup or visibility check.
            if (id == actor.Id)
            {
                result.Add(actor);
                continue;
            }
            var p = await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            // One invalid or invisible id fails the whole request with the same 403 code and
            // message, so no partial list is returned and the caller cannot tell which id failed.
            if (p is null || !p.IsActive || p.DeletedAtUtc != null || p.TenantId != actor.TenantId)
                return TeamChatResult<List<Principal>>.Fail(
                    403, "PRINCIPAL_NOT_VISIBLE", "One or more selected users are not visible in your directory.");
            if (!visibleIds.Contains(p.Id))
                return TeamChatResult<List<Principal>>.Fail(
                    403, "PRINCIPAL_NOT_VISIBLE", "One or more selected users are not visible in your directory.");
            result.Add(p);
        }
        return TeamChatResult<List<Principal>>.Ok(result);
    }

    private IEnumerable<ChatChannelState> FindAccessibleLinkedChannels(
        TeamChatStoreDocument doc,
        Principal actor,
        string? convId,
        string? msgId)
    {
        HashSet<Guid>? visibleUserIds = null;
        var settings = GetEffectiveSettings(actor.TenantId);
        var result = new List<ChatChannelState>();
        foreach (var ch in doc.Channels.Values)
        {
            // Archived channels, channels of other tenants and channels without a linked email are
            // never returned.
            if (ch.TenantId != actor.TenantId || ch.IsArchived || ch.LinkedEmail is null)
                continue;
            // The match is on conversation id or message id, ignoring case; a null argument never
            // matches.
            var match =
                (convId != null && string.Equals(ch.LinkedEmail.LinkedConversationId, convId, StringComparison.OrdinalIgnoreCase)) ||
                (msgId != null && string.Equals(ch.LinkedEmail.LinkedMessageId, msgId, StringComparison.OrdinalIgnoreCase));
            if (!match)
                continue;
            // Same access rule as in search: members pass, and non-members pass only for public
            // channels that `CanViewChannelAsync` accepts.
            if (!IsMember(ch, actor.Id))
            {
                if (ch.Kind != "public")
                    continue;
                if (settings.MemberVisibility != "tenant")
                    visibleUserIds ??= GetVisibleUserIdsAsync(actor, CancellationToken.None).GetAwaiter().GetResult();
                if (!CanViewChannelAsync(ch, actor, visibleUserIds, CancellationToken.None).GetAwaiter().GetResult())
                    continue;
            }
            result.Add(ch);
        }

        // Most recently updated channels come first.
        return result.OrderByDescending(ch => ch.UpdatedAtUtc);
    }

    private static bool IsMember(ChatChannelState ch, Guid principalId) =>
        ch.Members.Any(m => m.PrincipalId == principalId);

    /// <summary>
    /// Unlike `CanViewChannelAsync`, this treats every public channel as visible without consulting
    /// the tenant's visibility settings.
    /// </summary>
    private static bool CanViewChannel(ChatChannelState ch, Guid principalId) =>
        ch.Kind == "public" || IsMember(ch, principalId);

    /// <summary>
    /// Server admins manage any channel, tenant admins only channels in their own tenant, and
    /// others only when they are a member with role "owner" or "admin"; non-members get false.
    /// </summary>
    private static bool CanManageChannel(ChatChannelState ch, Principal actor)
    {
        if (actor.Role == AdminRole.ServerAdmin)
            return true;
        if (actor.Role == AdminRole.TenantAdmin && actor.TenantId == ch.TenantId)
            return true;
        var self = ch.Members.FirstOrDefault(m => m.PrincipalId == actor.Id);
        return self?.Role is "owner" or "admin";
    }

    /// <summary>
    /// The member's email is taken from the principal's `Name`, in lower case.
    /// </summary>
    private static ChatChannelMember MakeMember(Principal p, string role, DateTimeOffset now) => new()
    {
        PrincipalId = p.Id,
        Email = p.Name.ToLowerInvariant(),
        DisplayName = SharingService.DisplayNameOf(p),
        Role = role,
        JoinedAtUtc = now
    };

    /// <summary>
    /// The two ids are sorted, so (a, b) and (b, a) give the same key "dm:tenant:lower:higher",
    /// each id written as 32 hex digits without hyphens.
    /// </summary>
    private static string BuildDirectKey(Guid tenantId, Guid a, Guid b)
    {
        var ordered = a.CompareTo(b) <= 0
            ? $"{tenantId:N}:{a:N}:{b:N}"
            : $"{tenantId:N}:{b:N}:{a:N}";
        return $"dm:{ordered}";
    }

    /// <summary>
    /// Keys one read cursor per channel and principal pair, both written in the "N" format.
    /// </summary>
    private static string BuildCursorKey(Guid channelId, Guid principalId) =>
        $"{channelId:N}:{principalId:N}";
}
