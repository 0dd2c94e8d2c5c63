/*
 * Covers three areas of the chat service: reading a thread and other members' read cursors,
 * building, voting on and closing message polls, and keeping a per-author queue of scheduled
 * messages that a background loop later posts. Every mutating method works the same way. It takes
 * `_writeLock`, then passes `_state.UpdateAsync` a lambda that edits the document in place and
 * reports its outcome through captured locals. After releasing the lock, it turns those locals
 * into a `TeamChatResult`, so broadcasts and sends never run while the lock is held. Read-only
 * methods use the `_state.Current` snapshot without the lock. Scheduled entries live in
 * `doc.ScheduledMessages`, keyed by id, and are removed from it (claimed) before they are handed
 * to `SendMessageAsync`.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Hubs;

namespace Evribex.Server.Services;

/// <summary>Internal Team-Chat service.</summary>
public sealed partial class TeamChatService : BackgroundService
{
    /// <summary>
    /// Returns a thread's root message plus its replies. If `rootMessageId` names a reply, the
    /// method first moves one step up to that reply's root, so opening a thread from any of its
    /// messages yields the same view.
    /// </summary>
    public async Task<TeamChatResult<ChatThreadViewDto>> ListThreadRepliesAsync(
        Principal actor,
        Guid channelId,
        Guid rootMessageId,
        CancellationToken ct = default)
    {
        // The tenant's enabled switch is checked before any state is read, so a disabled tenant
        // gets 403 even for ids that do not exist.
        if (!GetEffectiveSettings(actor.TenantId).Enabled)
            return TeamChatResult<ChatThreadViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        var doc = _state.Current;
        // A channel from another tenant is reported as 404, not 403, so a foreign channel id looks
        // the same as a missing one.
        if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
            return TeamChatResult<ChatThreadViewDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        if (!await CanViewChannelAsync(ch, actor, null, ct).ConfigureAwait(false))
            return TeamChatResult<ChatThreadViewDto>.Fail(403, "FORBIDDEN", "No access to this channel.");

        // A channel with no message list and one with an empty list both produce the same
        // not-found answer as an unknown root id.
        if (!doc.MessagesByChannel.TryGetValue(channelId, out var allMsgs) || allMsgs.Count == 0)
            return TeamChatResult<ChatThreadViewDto>.Fail(404, "MESSAGE_NOT_FOUND", "Thread root message not found.");

        var root = allMsgs.FirstOrDefault(m => m.Id == rootMessageId);
        if (root is null)
            return TeamChatResult<ChatThreadViewDto>.Fail(404, "MESSAGE_NOT_FOUND", "Thread root message not found.");
        // Only one hop is followed. Example: R2 has ThreadRootMessageId R1, so the root becomes R1
        // and the replies are all messages pointing at R1, R2 among them. If R1 is absent from the
        // list, the `??` keeps R2 as the root.
        if (root.ThreadRootMessageId is { } parentRootId)
            root = allMsgs.FirstOrDefault(m => m.Id == parentRootId) ?? root;

        // Replies come oldest first by CreatedAtUtc. The root itself is excluded because its own
        // ThreadRootMessageId does not equal its Id. The full channel list is passed to
        // `ToMessageView` along with each message.
        var replies = allMsgs
            .Where(m => m.ThreadRootMessageId == root.Id)
            .OrderBy(m => m.CreatedAtUtc)
            .Select(m => ToMessageView(m, actor.Id, allMsgs))
            .ToArray();

        return TeamChatResult<ChatThreadViewDto>.Ok(
            new ChatThreadViewDto(ToMessageView(root, actor.Id, allMsgs), replies));
    }

    /// <summary>Other members' persisted channel read cursors (exclude by caller).</summary>
    public static IReadOnlyList<ChatReadReceiptDto> GetChannelReadCursors(
        TeamChatStoreDocument doc,
        ChatChannelState ch,
        Guid viewerId)
    {
        // Builds receipts only for members other than the viewer, in the order of `ch.Members`.
        var list = new List<ChatReadReceiptDto>();
        foreach (var mem in ch.Members)
        {
            // A member is skipped when they are the viewer, when they have no stored cursor under
            // `BuildCursorKey`, or when their cursor has UnreadFromMessageId set.
            if (mem.PrincipalId == viewerId
                || !doc.ReadCursors.TryGetValue(BuildCursorKey(ch.Id, mem.PrincipalId), out var cur)
                || cur.UnreadFromMessageId.HasValue)
                continue;
            // A cursor that has neither a message id nor a time after MinValue has never recorded
            // a read, so it produces no receipt.
            if (cur.LastReadMessageId.HasValue || cur.LastReadAtUtc > DateTimeOffset.MinValue)
                list.Add(new ChatReadReceiptDto(
                    mem.PrincipalId, mem.DisplayName, mem.Email,
                    cur.LastReadMessageId, cur.LastReadAtUtc));
        }

        return list;
    }

    /// <summary>
    /// Normalises a poll request rather than rejecting it wherever possible: an overlong question
    /// or option is cut short, and blank or repeated options are dropped. Only a missing question
    /// or fewer than two usable options cause a 400.
    /// </summary>
    private static TeamChatResult<ChatPollState> BuildNormalizedPoll(CreateChatPollRequest req)
    {
        var question = (req.Question ?? string.Empty).Trim();
        if (question.Length == 0)
            return TeamChatResult<ChatPollState>.Fail(400, "POLL_QUESTION_REQUIRED", "Poll question is required.");
        // A question over 280 characters is truncated to its first 280, not refused.
        if (question.Length > 280)
            question = question.Substring(0, 280);

        // The order of steps matters. Trimming and cutting to 140 characters happen before the
        // case-insensitive Distinct, so options that differ only in case or after character 140
        // collapse into the first one seen. Take(10) applies after de-duplication. Example: "Yes",
        // " yes ", "No", "" become ["Yes", "No"].
        var optionTexts = (req.Options ?? new List<string>())
            .Select(o => (o ?? string.Empty).Trim())
            .Where(o => o.Length > 0)
            .Select(o => o.Length > 140 ? o.Substring(0, 140) : o)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
        // The two-option minimum is checked after de-duplication, so "A" and "a" alone fail.
        if (optionTexts.Count < 2)
            return TeamChatResult<ChatPollState>.Fail(400, "POLL_OPTIONS_REQUIRED", "At least 2 distinct poll options are required.");

        // Option ids come from the position in the cleaned list, so the first surviving option is
        // always "opt-1", whatever it was in the request.
        var options = optionTexts
            .Select((text, idx) => new ChatPollOptionState
            {
                Id = "opt-" + (idx + 1).ToString(),
                Text = text,
                VoterPrincipalIds = new List<Guid>(),
            })
            .ToList();

        // A new poll starts open, with ClosedAtUtc left unset and no voters on any option.
        return TeamChatResult<ChatPollState>.Ok(new ChatPollState
        {
            Question = question,
            Options = options,
            AllowMultiple = req.AllowMultiple,
            IsAnonymous = req.IsAnonymous,
            IsClosed = false,
        });
    }

    /// <summary>
    /// Builds the client view of a poll. totalVotes sums selections, while the distinct-voter count
    /// counts people. Example: in a multi-choice poll, A picks opt-1 and opt-2 and B picks opt-1,
    /// giving totalVotes 3 and 2 voters. A null poll yields a null view.
    /// </summary>
    private static ChatPollViewDto? ToPollView(ChatPollState? poll, Guid viewerId)
    {
        if (poll is null)
            return null;

        var distinctVoters = new HashSet<Guid>();
        var totalVotes = 0;
        var options = new List<ChatPollOptionViewDto>(poll.Options.Count);
        foreach (var opt in poll.Options)
        {
            var count = opt.VoterPrincipalIds.Count;
            totalVotes += count;
            foreach (var voter in opt.VoterPrincipalIds)
                distinctVoters.Add(voter);
            // In an anonymous poll the voter id array is empty, but the viewer still learns
            // whether they picked this option.
            options.Add(new ChatPollOptionViewDto(
                opt.Id, opt.Text, count,
                opt.VoterPrincipalIds.Contains(viewerId),
                poll.IsAnonymous ? Array.Empty<Guid>() : opt.VoterPrincipalIds.ToArray()));
        }

        return new ChatPollViewDto(
            poll.Question, options, poll.AllowMultiple, poll.IsAnonymous,
            poll.IsClosed, poll.ClosedAtUtc, totalVotes, distinctVoters.Count);
    }

    /// <summary>
    /// Replaces the caller's entire selection on a poll with the requested option ids, then
    /// broadcasts the updated message.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> VotePollAsync(
        Principal actor,
        Guid channelId,
        Guid messageId,
        VoteChatPollRequest request,
        CancellationToken ct = default)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        // Requested ids are trimmed, blanks are dropped and duplicates are removed
        // case-insensitively before the lock is taken. A null list acts like an empty one.
        var requestedIds = (request.OptionIds ?? new List<string>())
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // These locals carry the lambda's outcome out of `UpdateAsync`. A non-zero errStatus means
        // the lambda stopped early.
        ChatChannelState? updatedCh = null;
        ChatMessageState? updatedMsg = null;
        List<ChatMessageState>? channelMsgs = null;
        var errStatus = 0;
        string? errCode = null;
        string? errMsg = null;

        // Holding `_writeLock` around `UpdateAsync` serialises this read-modify-write with the
        // other mutating methods here, so two votes cannot interleave their edits to the voter
        // lists.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }
                // Voting needs actual membership of a non-archived channel, which is stricter than
                // the view check used for reading threads.
                if (ch.IsArchived || !IsMember(ch, actor.Id))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel membership required to vote.";
                    return doc;
                }
                if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs))
                {
                    errStatus = 404;
                    errCode = "MESSAGE_NOT_FOUND";
                    errMsg = "Message not found.";
                    return doc;
                }

                // A deleted message is treated as absent, so its poll can no longer receive votes.
                var msg = msgs.FirstOrDefault(m => m.Id == messageId && !m.IsDeleted);
                if (msg?.Poll is null)
                {
                    errStatus = 404;
                    errCode = "POLL_NOT_FOUND";
                    errMsg = "Poll not found on this message.";
                    return doc;
                }
                if (msg.Poll.IsClosed)
                {
                    errStatus = 400;
                    errCode = "POLL_CLOSED";
                    errMsg = "This poll is closed.";
                    return doc;
                }

                var validSet = msg.Poll.Options.Select(o => o.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Ids that are not on this poll are dropped silently instead of failing the vote.
                var chosen = requestedIds.Where(id => validSet.Contains(id)).ToList();
                // In a single-choice poll, only the first id the set enumerates survives, so an
                // extra selection is ignored rather than rejected.
                if (!msg.Poll.AllowMultiple && chosen.Count > 1)
                    chosen = new List<string> { chosen[0] };

                // The actor is removed from every option before being added to the chosen ones. An
                // empty or fully invalid request therefore withdraws the vote, and repeating a
                // vote never adds the same voter twice.
                foreach (var opt in msg.Poll.Options)
                {
                    opt.VoterPrincipalIds.RemoveAll(id => id == actor.Id);
                    if (chosen.Contains(opt.Id, StringComparer.OrdinalIgnoreCase))
                        opt.VoterPrincipalIds.Add(actor.Id);
                }

                updatedCh = ch;
                updatedMsg = msg;
                channelMsgs = msgs;
                return doc;
            }, ct, null).ConfigureAwait(false);
        }
        finally
        {
            // The lock is released in `finally`, so a throwing update cannot leave later writers
            // blocked, and it is released before the broadcast below.
            _writeLock.Release();
        }

        // Covers the case where the lambda neither failed nor succeeded, for example if it never
        // ran. That case falls back to 404 with a generic code.
        if (errStatus != 0 || updatedCh is null || updatedMsg is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Vote failed.");

        // channelMsgs is always set alongside updatedMsg in the success path, which makes the
        // null-forgiving operator hold here.
        var view = ToMessageView(updatedMsg, actor.Id, channelMsgs!);
        await BroadcastMessageUpdatedAsync(updatedCh, view, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Closes or reopens a poll. Passing closed=false reopens it and clears ClosedAtUtc. Unlike
    /// voting, this path does not check membership or whether the channel is archived.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> SetPollClosedAsync(
        Principal actor,
        Guid channelId,
        Guid messageId,
        bool closed,
        CancellationToken ct = default)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        ChatChannelState? updatedCh = null;
        ChatMessageState? updatedMsg = null;
        List<ChatMessageState>? channelMsgs = null;
        var errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        // The timestamp is taken before waiting on the lock, so ClosedAtUtc records when the
        // request arrived, not when the lock was granted.
        var now = _utcNow();

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }
                if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs))
                {
                    errStatus = 404;
                    errCode = "MESSAGE_NOT_FOUND";
                    errMsg = "Message not found.";
                    return doc;
                }

                var msg = msgs.FirstOrDefault(m => m.Id == messageId && !m.IsDeleted);
                if (msg?.Poll is null)
                {
                    errStatus = 404;
                    errCode = "POLL_NOT_FOUND";
                    errMsg = "Poll not found.";
                    return doc;
                }
                // Allowed for the message's author or for anyone `CanManageChannel` accepts for
                // this channel.
                if (msg.AuthorPrincipalId != actor.Id && !CanManageChannel(ch, actor))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Only the poll author or a channel admin can close this poll.";
                    return doc;
                }

                msg.Poll.IsClosed = closed;
                msg.Poll.ClosedAtUtc = closed ? now : null;
                updatedCh = ch;
                updatedMsg = msg;
                channelMsgs = msgs;
                return doc;
            }, ct, null).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || updatedCh is null || updatedMsg is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Poll update failed.");

        var view = ToMessageView(updatedMsg, actor.Id, channelMsgs!);
        await BroadcastMessageUpdatedAsync(updatedCh, view, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Validates a message for future delivery and stores it in `doc.ScheduledMessages`. Nothing is
    /// posted now; `DispatchDueScheduledMessagesAsync` or `SendScheduledNowAsync` posts it later.
    /// </summary>
    public async Task<TeamChatResult<ChatScheduledMessageViewDto>> ScheduleMessageAsync(
        Principal actor,
        Guid channelId,
        SendChatMessageRequest request,
        CancellationToken ct = default)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled)
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        // Channel and membership are checked against the unlocked snapshot, once at scheduling
        // time.
        if (!_state.Current.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        if (ch.IsArchived || !IsMember(ch, actor.Id))
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(403, "FORBIDDEN", "Cannot schedule messages in this channel.");

        var now = _utcNow();
        // The send time must be more than five seconds ahead. With now at 12:00:00, 12:00:05 is
        // rejected and 12:00:06 is accepted. A missing time fails the same way.
        if (request.ScheduledSendAtUtc is not { } sendAt || sendAt <= now.AddSeconds(5))
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(400, "INVALID_SCHEDULE_TIME", "Scheduled send time must be in the future.");
        // Exactly 30 days ahead is still allowed, because only a later time fails.
        if (sendAt > now.AddDays(30))
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(400, "SCHEDULE_TOO_FAR", "Messages can be scheduled up to 30 days ahead.");

        var body = (request.Body ?? string.Empty).Trim();
        // Empty GUIDs and duplicates are removed, and extra attachments beyond
        // MaxAttachmentsPerMessage are quietly dropped rather than rejected.
        var attachmentIds = (request.AttachmentFileNodeIds ?? new List<Guid>())
            .Where(id => id != Guid.Empty)
            .Distinct()
            .Take(settings.MaxAttachmentsPerMessage)
            .ToList();
        // The body is trimmed first, so a whitespace-only body with no attachments counts as
        // empty.
        if (body.Length == 0 && attachmentIds.Count == 0)
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(400, "EMPTY_MESSAGE", "Message body or file attachment is required.");
        if (body.Length > settings.MaxMessageLength)
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(400, "MESSAGE_TOO_LONG", $"Message cannot exceed {settings.MaxMessageLength} characters.");

        // The request's reply, thread and importance values are copied into the entry (importance
        // via `ChatMessageImportance.Normalize`) and replayed when the message is sent.
        // CreateVersion7 gives a time-ordered id.
        var entry = new ChatScheduledMessageState
        {
            Id = Guid.CreateVersion7(),
            TenantId = actor.TenantId,
            ChannelId = channelId,
            AuthorPrincipalId = actor.Id,
            Body = body,
            AttachmentFileNodeIds = attachmentIds,
            ReplyToMessageId = request.ReplyToMessageId,
            ThreadRootMessageId = request.ThreadRootMessageId,
            Importance = ChatMessageImportance.Normalize(request.Importance),
            ScheduledSendAtUtc = sendAt,
            CreatedAtUtc = now,
        };

        var added = false;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // The dictionary is created on first use when the document has none.
                doc.ScheduledMessages ??= new Dictionary<Guid, ChatScheduledMessageState>();
                // The 50-entry cap counts the author's pending entries across all channels and
                // tenants. Counting inside the lock means two concurrent requests at 49 cannot
                // both get in.
                var pending = doc.ScheduledMessages.Values.Count(x => x.AuthorPrincipalId == actor.Id);
                if (pending < 50)
                {
                    doc.ScheduledMessages[entry.Id] = entry;
                    added = true;
                }
                return doc;
            }, ct, null).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (!added)
            return TeamChatResult<ChatScheduledMessageViewDto>.Fail(400, "SCHEDULE_LIMIT_REACHED", "No more than 50 messages can be scheduled.");

        // The view is built from the state current after the update.
        return TeamChatResult<ChatScheduledMessageViewDto>.Ok(ToScheduledView(_state.Current, entry, actor.Id));
    }

    /// <summary>
    /// Lists only the caller's own entries in their own tenant, soonest first. Returns an empty
    /// array when nothing is scheduled.
    /// </summary>
    public IReadOnlyList<ChatScheduledMessageViewDto> ListScheduledMessages(Principal actor)
    {
        var doc = _state.Current;
        if (doc.ScheduledMessages is null || doc.ScheduledMessages.Count == 0)
            return Array.Empty<ChatScheduledMessageViewDto>();

        return doc.ScheduledMessages.Values
            .Where(s => s.TenantId == actor.TenantId && s.AuthorPrincipalId == actor.Id)
            .OrderBy(s => s.ScheduledSendAtUtc)
            .Select(s => ToScheduledView(doc, s, actor.Id))
            .ToArray();
    }

    /// <summary>
    /// An id that does not exist and one owned by someone else both give the same 404, so other
    /// users' entries cannot be probed.
    /// </summary>
    public async Task<TeamChatResult<bool>> CancelScheduledMessageAsync(
        Principal actor,
        Guid scheduledId,
        CancellationToken ct = default)
    {
        var removed = false;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.ScheduledMessages ??= new Dictionary<Guid, ChatScheduledMessageState>();
                if (doc.ScheduledMessages.TryGetValue(scheduledId, out var s)
                    && s.TenantId == actor.TenantId
                    && s.AuthorPrincipalId == actor.Id)
                {
                    doc.ScheduledMessages.Remove(scheduledId);
                    removed = true;
                }
                return doc;
            }, ct, null).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        return removed
            ? TeamChatResult<bool>.Ok(true)
            : TeamChatResult<bool>.Fail(404, "SCHEDULED_NOT_FOUND", "Scheduled message not found.");
    }

    /// <summary>
    /// Claims the caller's entry by removing it under the lock, then posts it at once as the
    /// caller. Because the removal happens first, the dispatch loop cannot also claim it. The entry
    /// stays removed whatever `SendMessageAsync` returns.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> SendScheduledNowAsync(
        Principal actor,
        Guid scheduledId,
        CancellationToken ct = default)
    {
        ChatScheduledMessageState? entry = null;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                doc.ScheduledMessages ??= new Dictionary<Guid, ChatScheduledMessageState>();
                if (doc.ScheduledMessages.TryGetValue(scheduledId, out var s)
                    && s.TenantId == actor.TenantId
                    && s.AuthorPrincipalId == actor.Id)
                {
                    entry = s;
                    doc.ScheduledMessages.Remove(scheduledId);
                }
                return doc;
            }, ct, null).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (entry is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(404, "SCHEDULED_NOT_FOUND", "Scheduled message not found.");

        return await SendMessageAsync(actor, entry.ChannelId, new SendChatMessageRequest
        {
            Body = entry.Body,
            AttachmentFileNodeIds = entry.AttachmentFileNodeIds,
            ReplyToMessageId = entry.ReplyToMessageId,
            ThreadRootMessageId = entry.ThreadRootMessageId,
            Importance = entry.Importance,
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts due entries, at most 25 per call and oldest first, and returns how many sends
    /// succeeded. The due list comes from an unlocked snapshot, so each id is claimed separately
    /// under the lock.
    /// </summary>
    public async Task<int> DispatchDueScheduledMessagesAsync(CancellationToken ct = default)
    {
        var current = _state.Current;
        if (current.ScheduledMessages is null || current.ScheduledMessages.Count == 0)
            return 0;

        var now = _utcNow();
        var dueIds = current.ScheduledMessages.Values
            .Where(s => s.ScheduledSendAtUtc <= now)
            .OrderBy(s => s.ScheduledSendAtUtc)
            .Select(s => s.Id)
            .Take(25)
            .ToArray();
        if (dueIds.Length == 0)
            return 0;

        var dispatched = 0;
        foreach (var id in dueIds)
        {
            ChatScheduledMessageState? claimed = null;
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _state.UpdateAsync(doc =>
                {
                    doc.ScheduledMessages ??= new Dictionary<Guid, ChatScheduledMessageState>();
                    // The entry is re-checked while the lock is held, because a cancel or send-now
                    // may have removed it since the snapshot. Its due time is also re-checked
                    // against a fresh clock reading.
                    if (doc.ScheduledMessages.TryGetValue(id, out var s) && s.ScheduledSendAtUtc <= _utcNow())
                    {
                        claimed = s;
                        doc.ScheduledMessages.Remove(id);
                    }
                    return doc;
                }, ct, null).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }

            if (claimed is null)
                continue;

            // Scheduled entries hold no Principal, so the author is loaded from the store. If the
            // author is missing, inactive or deleted, the claimed entry is dropped without being
            // sent.
            var author = await _store.GetPrincipalByIdAsync(claimed.AuthorPrincipalId, ct).ConfigureAwait(false);
            if (author is null || !author.IsActive || author.DeletedAtUtc.HasValue)
                continue;

            // The message is sent as its author, with the same fields that `SendScheduledNowAsync`
            // replays.
            var result = await SendMessageAsync(author, claimed.ChannelId, new SendChatMessageRequest
            {
                Body = claimed.Body,
                AttachmentFileNodeIds = claimed.AttachmentFileNodeIds,
                ReplyToMessageId = claimed.ReplyToMessageId,
                ThreadRootMessageId = claimed.ThreadRootMessageId,
                Importance = claimed.Importance,
            }, ct).ConfigureAwait(false);

            if (result.Succeeded)
            {
                dispatched++;
                // Only a successful send notifies the author's own user group, and only when a hub
                // is available. Failed sends are not counted.
                if (_chatHub is not null)
                {
                    await TrySendToGroupAsync(
                        TeamChatHub.UserGroup(author.Id),
                        "ChatScheduledSent",
                        new { ScheduledId = claimed.Id, ChannelId = claimed.ChannelId, Message = result.Value },
                        ct).ConfigureAwait(false);
                }
            }
        }

        return dispatched;
    }

    /// <summary>
    /// Runs a dispatch pass every five seconds. With 25 entries per pass, a backlog of 100 due
    /// entries needs at least four ticks.
    /// </summary>
    private async Task ScheduledDispatchLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await DispatchDueScheduledMessagesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Scheduled Team-Chat dispatch tick failed.");
            }
        }
    }
}
