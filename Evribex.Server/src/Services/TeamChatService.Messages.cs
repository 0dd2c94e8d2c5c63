/*
 * Implements the message operations of the team chat service: sending, editing, deleting and
 * reporting chat messages, plus listing and reviewing reports for compliance. Each write method
 * validates tenant settings and input first. It then takes `_writeLock` and mutates the shared
 * state document inside `_state.UpdateAsync`, rechecking channel and message rules against the
 * latest document. Errors and results are captured in locals from inside that callback, and audit
 * records, event publishing and channel broadcasts run only after the lock is released. Compliance
 * revisions form a SHA-256 chain per message, which deletions, edits and reports extend or
 * reference.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService : BackgroundService
{
    /// <summary>
    /// Posts a new message to a channel after checking settings, channel access, content limits,
    /// attachments, quote and thread targets. Returns 403 if the channel changed under the lock so
    /// the append was skipped.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> SendMessageAsync(
        Principal actor,
        Guid channelId,
        SendChatMessageRequest request,
        CancellationToken ct = default)
    {
        // Settings are resolved per tenant, so every limit below (length, attachments, history,
        // retention cap) comes from the actor's tenant.
        var cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        // A channel belonging to another tenant is reported exactly like a missing one, so the
        // caller cannot tell the two apart.
        if (!_state.Current.Channels.TryGetValue(channelId, out var existingChannel) || existingChannel.TenantId != actor.TenantId)
            return TeamChatResult<ChatMessageViewDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        // The failure is built on the channel summary result type and then cast to the message
        // result type the method returns.
        if (existingChannel.IsArchived)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "CHANNEL_ARCHIVED", "Archived channels are read-only.").CastFail<ChatMessageViewDto>();
        if (!IsMember(existingChannel, actor.Id))
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "FORBIDDEN", "Join the channel before sending messages.");

        // A null body becomes empty, and surrounding whitespace is trimmed before the length
        // checks, so a body of only spaces counts as no body.
        var body = (request.Body ?? string.Empty).Trim();
        // Empty ids and duplicates are removed before the attachment limit is checked. For
        // example, [A, A, Guid.Empty] becomes [A], a count of 1.
        var attachmentIds = (request.AttachmentFileNodeIds ?? new List<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        ChatPollState? normalizedPoll = null;
        if (request.Poll is not null)
        {
            // An invalid poll ends the send with the builder's own status and error, falling back
            // to "INVALID_POLL" when it gives no code or message.
            var built = BuildNormalizedPoll(request.Poll);
            if (!built.Succeeded || built.Value is null)
                return TeamChatResult<ChatMessageViewDto>.Fail(built.StatusCode, built.ErrorCode ?? "INVALID_POLL", built.ErrorMessage ?? "Invalid poll.");
            normalizedPoll = built.Value;
        }

        // A message needs at least one of body text, an attachment or a valid poll. A poll alone
        // with an empty body is accepted.
        if (body.Length == 0 && attachmentIds.Count == 0 && normalizedPoll is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "EMPTY_MESSAGE", "Message body, poll, or file attachment is required.");
        // Length is measured after trimming, so a body with a 10-character limit plus leading
        // spaces still passes if the trimmed text has 10 characters.
        if (body.Length > cfg.MaxMessageLength)
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "MESSAGE_TOO_LONG", $"Message cannot exceed {cfg.MaxMessageLength} characters.");
        if (attachmentIds.Count > cfg.MaxAttachmentsPerMessage)
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "TOO_MANY_ATTACHMENTS", $"At most {cfg.MaxAttachmentsPerMessage} file attachments are allowed per message.");

        var attachments = new List<ChatMessageAttachment>(attachmentIds.Count);
        if (attachmentIds.Count > 0)
        {
            // The file sharing policy and storage availability are only checked when attachments
            // remain after filtering. A text-only message never fails on them.
            if (!cfg.AllowFileSharing)
                return TeamChatResult<ChatMessageViewDto>.Fail(403, "FILE_SHARING_DISABLED", "File sharing in Team-Chat is disabled by policy.");
            if (_fileStorage is null)
                return TeamChatResult<ChatMessageViewDto>.Fail(503, "FILE_STORAGE_UNAVAILABLE", "File storage service is not available.");
            foreach (var fileId in attachmentIds)
            {
                // Each file is looked up as the actor, and a deleted node is treated the same as a
                // missing one. The loop stops at the first bad file, and nothing has been written
                // to state at that point.
                var node = await _fileStorage.GetNodeByIdAsync(actor, fileId, ct).ConfigureAwait(false);
                if (node is null || node.DeletedAtUtc is not null)
                    return TeamChatResult<ChatMessageViewDto>.Fail(403, "ATTACHMENT_FORBIDDEN", "File does not exist or you do not have read access.");
                if (node.IsFolder)
                    return TeamChatResult<ChatMessageViewDto>.Fail(400, "ATTACHMENT_IS_FOLDER", "Folders cannot be attached as chat files.");
                // Attachment metadata is copied from the file node at send time, so later renames
                // of the file do not change the stored name, path or size.
                attachments.Add(new ChatMessageAttachment
                {
                    FileNodeId = node.Id,
                    SpaceId = node.SpaceId,
                    FileName = node.Name,
                    Path = node.Path,
                    ContentType = node.ContentType,
                    SizeBytes = node.Size,
                    AttachedAtUtc = _utcNow()
                });
            }
        }

        ChatQuotedMessageRef? quotedRef = null;
        // Only a non-empty reply id triggers the quote lookup. A null or Guid.Empty reply id
        // leaves the message without a quote.
        if (request.ReplyToMessageId is { } replyId && replyId != Guid.Empty)
        {
            ChatMessageState? quoted = null;
            // The quoted message must be in the same channel and not deleted. If the channel has
            // no message list yet, the lookup fails with 404.
            if (_state.Current.MessagesByChannel.TryGetValue(channelId, out var channelMsgs))
                quoted = channelMsgs.FirstOrDefault(m => m.Id == replyId && !m.IsDeleted);
            if (quoted is null)
                return TeamChatResult<ChatMessageViewDto>.Fail(404, "QUOTED_MESSAGE_NOT_FOUND", "Quoted message not found in this channel.");

            // The preview collapses runs of whitespace in the quoted body into single spaces. For
            // attachment-only messages it lists the file names, for example "a.pdf, b.png". It is
            // then clipped to 220 characters.
            var preview = !string.IsNullOrWhiteSpace(quoted.Body)
                ? WhitespaceCollapseRegex().Replace(quoted.Body.Trim(), " ")
                : string.Join(", ", quoted.Attachments.Select(a => a.FileName));
            quotedRef = new ChatQuotedMessageRef
            {
                MessageId = quoted.Id,
                AuthorPrincipalId = quoted.AuthorPrincipalId,
                AuthorName = quoted.AuthorName,
                AuthorEmail = quoted.AuthorEmail,
                BodyPreview = Clip(preview, 220),
                AttachmentCount = quoted.Attachments.Count,
                CreatedAtUtc = quoted.CreatedAtUtc
            };
        }

        Guid? threadRootId = null;
        // The thread root is looked up the same way as the quote: same channel, not deleted,
        // otherwise 404.
        if (request.ThreadRootMessageId is { } reqThreadRoot && reqThreadRoot != Guid.Empty)
        {
            ChatMessageState? threadRoot = null;
            if (_state.Current.MessagesByChannel.TryGetValue(channelId, out var channelMsgs))
                threadRoot = channelMsgs.FirstOrDefault(m => m.Id == reqThreadRoot && !m.IsDeleted);
            if (threadRoot is null)
                return TeamChatResult<ChatMessageViewDto>.Fail(404, "THREAD_ROOT_NOT_FOUND", "Thread root message not found in this channel.");

            // Replies always root their chain to the original thread root.
            // Callers may pass either the root itself or an existing reply id.
            threadRootId = threadRoot.ThreadRootMessageId ?? threadRoot.Id;
        }

        // Mentions are resolved against the channel's current member list, so only members can be
        // mentioned.
        var mentions = ResolveMentions(body, existingChannel.Members);
        var now = _utcNow();
        // The message is fully built before the lock is taken. Its version-7 id is time-ordered,
        // and the author email is the lowercased principal name.
        var message = new ChatMessageState
        {
            Id = Guid.CreateVersion7(),
            ChannelId = channelId,
            TenantId = actor.TenantId,
            AuthorPrincipalId = actor.Id,
            AuthorEmail = actor.Name.ToLowerInvariant(),
            AuthorName = SharingService.DisplayNameOf(actor),
            Body = body,
            Mentions = mentions,
            Attachments = attachments,
            ReplyTo = quotedRef,
            Importance = ChatMessageImportance.Normalize(request.Importance),
            ThreadRootMessageId = threadRootId,
            Poll = normalizedPoll,
            CreatedAtUtc = now
        };

        // Only pay the bookkeeping cost (revision text + SHA-256) when a tenant actually
        // opted into the chat compliance module (retention, legal hold, ...), or when this
        // channel happens to be under an active legal hold already.
        if (cfg.KeepRevisionHistoryForCompliance || IsMessageUnderLegalHold(existingChannel, message, cfg))
        {
            // Revision 1 "created" starts the hash chain with an empty previous hash.
            // OriginalSha256Hex stores that first hash for the message.
            var revision = CreateRevision(
                1,
                "created",
                body,
                attachments.Select(a => a.FileName).ToList(),
                actor.Id,
                message.AuthorEmail,
                message.AuthorName,
                now,
                previousSha256Hex: string.Empty,
                messageId: message.Id,
                channelId: channelId);
            message.OriginalBody = body;
            message.OriginalSha256Hex = revision.Sha256Hex;
            message.Revisions.Add(revision);
        }

        ChatChannelState? updatedChannel = null;
        // `_writeLock` serializes state writes. The callback re-runs the channel checks because
        // the channel may have been archived, or the actor removed, between the earlier checks and
        // this point.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // Returning the document unchanged leaves updatedChannel null, which becomes the
                // 403 "Unable to post" result after the lock is released.
                if (!doc.Channels.TryGetValue(channelId, out var channel) ||
                    channel.TenantId != actor.TenantId ||
                    channel.IsArchived ||
                    !IsMember(channel, actor.Id))
                    return doc;

                if (!doc.MessagesByChannel.TryGetValue(channelId, out var messages))
                {
                    messages = new List<ChatMessageState>();
                    doc.MessagesByChannel[channelId] = messages;
                }

                messages.Add(message);
                // Retention keeps only the newest MaxMessagesPerChannel messages. With a cap of
                // 1000 and 1001 messages after the append, overflow is 1 and only the oldest
                // message, index 0, is removed.
                if (messages.Count > cfg.MaxMessagesPerChannel)
                {
                    var overflow = messages.Count - cfg.MaxMessagesPerChannel;
                    var dropped = messages.GetRange(0, overflow);
                    messages.RemoveRange(0, overflow);
                    // Live retention only drops whole messages from the oldest end.
                    // Anything under a legal hold or with an open report gets mirrored to a side archive
                    // store so the edit-level revisions themselves survive.
                    foreach (var m in dropped)
                    {
                        // Dropped messages that are neither under legal hold nor have an open
                        // report are discarded entirely. The others move to the per-channel
                        // compliance archive, which is created on first use.
                        if (IsMessageUnderLegalHold(channel, m, cfg) || HasOpenReportForMessage(doc, m.Id))
                        {
                            doc.ComplianceArchivedMessagesByChannel ??= new Dictionary<Guid, List<ChatMessageState>>();
                            if (!doc.ComplianceArchivedMessagesByChannel.TryGetValue(channelId, out var archive))
                            {
                                archive = new List<ChatMessageState>();
                                doc.ComplianceArchivedMessagesByChannel[channelId] = archive;
                            }
                            archive.Add(m);
                        }
                    }
                }

                channel.UpdatedAtUtc = now;
                // The author's read cursor moves to their own new message, so it never counts as
                // unread for them.
                var cursorKey = BuildCursorKey(channelId, actor.Id);
                doc.ReadCursors[cursorKey] = new ChatReadCursorState
                {
                    ChannelId = channelId,
                    PrincipalId = actor.Id,
                    LastReadMessageId = message.Id,
                    LastReadAtUtc = now
                };
                updatedChannel = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (updatedChannel is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "FORBIDDEN", "Unable to post to this channel.");

        // The view is built from the current state after the update, passing the channel's message
        // list so the view can use its context.
        _state.Current.MessagesByChannel.TryGetValue(channelId, out var channelMessages);
        var view = ToMessageView(message, actor.Id, channelMessages);

        // Thread replies get a thread-specific broadcast that includes the root's view. The root
        // view is null if the root is no longer in the live list, for example after retention
        // trimmed it.
        if (message.ThreadRootMessageId is { } rootId && channelMessages is not null)
        {
            var root = channelMessages.FirstOrDefault(m => m.Id == rootId);
            var rootView = root is null ? null : ToMessageView(root, actor.Id, channelMessages);
            await BroadcastThreadReplyCreatedAsync(updatedChannel!, view, rootView, ct).ConfigureAwait(false);
        }
        else
        {
            await BroadcastMessageCreatedAsync(updatedChannel, view, ct).ConfigureAwait(false);
        }
        // Push notifications are dispatched after the broadcast, using the stored message with its
        // resolved mentions.
        await DispatchMessagePushNotificationsAsync(updatedChannel, message, ct).ConfigureAwait(false);

        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Replaces the body of the actor's own message, subject to tenant policy, the edit window and
    /// the compliance history rules. Attachments are left as they are.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> EditMessageAsync(
        Principal actor,
        Guid channelId,
        Guid messageId,
        string newBody,
        CancellationToken ct = default)
    {
        var cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!cfg.AllowMessageEditing)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "EDIT_DISABLED", "Editing sent messages is disabled by your administrator.");

        // Unlike sending, an edit must leave non-empty text even when the message has attachments
        // or a poll.
        var body = (newBody ?? string.Empty).Trim();
        if (body.Length == 0)
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "EMPTY_MESSAGE", "Message body cannot be empty.");
        if (body.Length > cfg.MaxMessageLength)
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "MESSAGE_TOO_LONG", $"Message cannot exceed {cfg.MaxMessageLength} characters.");

        ChatChannelState? channel = null;
        ChatMessageState? edited = null;
        // These locals carry the outcome out of the UpdateAsync callback. A non-zero errStatus
        // means the document was returned without changes.
        var errStatus = 0;string? errCode = null;string? errMsg = null;
        var now = _utcNow();

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                { errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Channel not found."; return doc; }
                if (!IsMember(ch, actor.Id))
                { errStatus = 403; errCode = "FORBIDDEN"; errMsg = "No access to this channel."; return doc; }
                if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs) || msgs is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                var msg = msgs.FirstOrDefault(m => m.Id == messageId);
                if (msg is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                if (msg.IsDeleted)
                { errStatus = 400; errCode = "MESSAGE_DELETED"; errMsg = "Deleted messages cannot be edited."; return doc; }
                if (msg.AuthorPrincipalId != actor.Id)
                { errStatus = 403; errCode = "FORBIDDEN"; errMsg = "Only the author may edit this message."; return doc; }
                // An EditWindowMinutes of 0 or less disables the window. With 15 minutes, a
                // message sent at 10:00 can be edited at 10:15 but not at 10:16.
                if (cfg.EditWindowMinutes > 0 && now - msg.CreatedAtUtc > TimeSpan.FromMinutes(cfg.EditWindowMinutes))
                { errStatus = 403; errCode = "EDIT_WINDOW_EXPIRED"; errMsg = $"Messages can only be edited within {cfg.EditWindowMinutes} minutes of sending."; return doc; }

                // Edits are recorded as revisions when compliance history is on, the channel is
                // under legal hold, or the message has an open report. Otherwise the old body is
                // overwritten without any trace.
                if (cfg.KeepRevisionHistoryForCompliance || IsMessageUnderLegalHold(ch, msg, cfg) || HasOpenReportForMessage(doc, msg.Id))
                {
                    // EnsureInitialRevision runs before the last hash is read, so the "edited"
                    // revision chains onto whatever it leaves at the end of the list. The new
                    // revision number is the count plus one.
                    EnsureInitialRevision(msg);
                    var previousSha = msg.Revisions.Count > 0 ? msg.Revisions[^1].Sha256Hex : string.Empty;
                    msg.Revisions.Add(CreateRevision(
                        msg.Revisions.Count + 1,
                        "edited",
                        body,
                        msg.Attachments.Select(a => a.FileName).ToList(),
                        actor.Id,
                        actor.Name.ToLowerInvariant(),
                        SharingService.DisplayNameOf(actor),
                        now,
                        previousSha256Hex: previousSha,
                        messageId: msg.Id,
                        channelId: msg.ChannelId));
                }

                msg.Body = body;
                // Mentions are recomputed from the new body, so mentions that were removed from
                // the text disappear and new ones are added.
                msg.Mentions = ResolveMentions(body, ch.Members);
                msg.EditedAtUtc = now;
                channel = ch;
                edited = msg;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // If no error was recorded but nothing was edited, the result falls back to 404 with
        // generic code and message.
        if (errStatus != 0 || edited is null || channel is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Edit failed.");

        // The view here is built without the channel message list, unlike the view returned by
        // SendMessageAsync.
        var view = ToMessageView(edited, actor.Id);
        await BroadcastToChannelAsync(channel, "ChatMessageUpdated", new { ChannelId = channelId, Message = view }, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Soft-deletes a message, allowing its author, a channel administrator or a tenant moderator.
    /// Deleting an already-deleted message succeeds again and re-broadcasts.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageViewDto>> DeleteMessageAsync(
        Principal actor,
        Guid channelId,
        Guid messageId,
        CancellationToken ct = default)
    {
        var cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        ChatChannelState? channel = null;
        ChatMessageState? deleted = null;
        var wasModeratorDelete = false;
        var errStatus = 0; string? errCode = null; string? errMsg = null;
        var now = _utcNow();

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                { errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Channel not found."; return doc; }
                var isMember = IsMember(ch, actor.Id);
                // The variable holds whether the actor is a channel administrator or tenant
                // moderator. Such an actor passes the access check even without channel
                // membership.
                var isAuthorOrAdm = IsChannelAdministrator(ch, actor) || IsTenantModerator(doc, actor, ch.TenantId);
                if (!isMember && !isAuthorOrAdm)
                { errStatus = 403; errCode = "FORBIDDEN"; errMsg = "No access to this channel."; return doc; }
                if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs) || msgs is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                var msg = msgs.FirstOrDefault(m => m.Id == messageId);
                if (msg is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                // An already-deleted message returns success without a new revision.
                // wasModeratorDelete stays false in that case, so no audit record is written.
                if (msg.IsDeleted)
                { deleted = msg; channel = ch; return doc; }
                // This is set before the permission check. If that check fails, the error return
                // skips the audit block anyway.
                wasModeratorDelete = msg.AuthorPrincipalId != actor.Id;
                if (msg.AuthorPrincipalId != actor.Id && !IsChannelAdministrator(ch, actor) && !IsTenantModerator(doc, actor, ch.TenantId))
                { errStatus = 403; errCode = "FORBIDDEN"; errMsg = "Only the author, channel admin, or tenant admin may delete this message."; return doc; }

                // Deletion always appends a "deleted" revision holding the last body and
                // attachment names, whatever the compliance settings, before the content is
                // cleared.
                EnsureInitialRevision(msg);
                var previousSha = msg.Revisions.Count > 0 ? msg.Revisions[^1].Sha256Hex : string.Empty;
                msg.Revisions.Add(CreateRevision(
                    msg.Revisions.Count + 1,
                    "deleted",
                    msg.Body,
                    msg.Attachments.Select(a => a.FileName).ToList(),
                    actor.Id,
                    actor.Name.ToLowerInvariant(),
                    SharingService.DisplayNameOf(actor),
                    now,
                    previousSha256Hex: previousSha,
                    messageId: msg.Id,
                    channelId: msg.ChannelId));
                // The message stays in the channel list as a tombstone. Its text, mentions,
                // attachments and pin are cleared, but its id and author remain.
                msg.IsDeleted = true;
                msg.DeletedAtUtc = now;
                msg.DeletedByPrincipalId = actor.Id;
                msg.Body = string.Empty;
                msg.Mentions.Clear();
                msg.Attachments.Clear();
                msg.IsPinned = false;
                channel = ch;
                deleted = msg;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || deleted is null || channel is null)
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Delete failed.");

        if (wasModeratorDelete)
        {
            // Only deletions of someone else's message are audited. The null is cast to IPAddress
            // to choose the matching overload, since no remote address is passed here.
            _audit?.Record(
                actor.Name,
                "TeamChat.ModeratorDeleteMessage",
                deleted.Id.ToString("D"),
                (System.Net.IPAddress?)null,
                $"Channel={channel.Name} ({channel.Id}), Author={deleted.AuthorEmail}",
                channel.TenantId);
        }

        var view = ToMessageView(deleted, actor.Id);
        await BroadcastToChannelAsync(channel, "ChatMessageDeleted", new { ChannelId = channelId, MessageId = messageId, Message = view }, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Files a moderation report on another user's message, capturing its current content and
    /// latest revision hash as evidence. Afterwards it writes an audit record and publishes a
    /// compliance event.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageReport>> ReportMessageAsync(
        Principal actor,
        Guid channelId,
        Guid messageId,
        ReportChatMessageRequest request,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        var cfg = GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<ChatMessageReport>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!cfg.AllowUserReporting)
            return TeamChatResult<ChatMessageReport>.Fail(403, "REPORTING_DISABLED", "Message reporting is disabled by your administrator.");

        // Visibility is checked on a snapshot before the lock, using the asynchronous
        // CanViewChannelAsync. Inside the lock, the channel is checked again against membership,
        // channel administration or tenant moderation.
        var doc0 = _state.Current;
        if (!doc0.Channels.TryGetValue(channelId, out var channelForVisibility) || channelForVisibility.TenantId != actor.TenantId)
            return TeamChatResult<ChatMessageReport>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        var canSeeChannel = await CanViewChannelAsync(channelForVisibility, actor, null, ct).ConfigureAwait(false);
        if (!canSeeChannel)
            return TeamChatResult<ChatMessageReport>.Fail(403, "FORBIDDEN", "No access to this channel.");

        var category = ChatReportCategories.Normalize(request.Category);
        // A null reason becomes empty, and the trimmed text is clipped to 2000 characters. The
        // category is normalized separately by ChatReportCategories.
        var reason = Clip((request.Reason ?? string.Empty).Trim(), 2000);
        var now = _utcNow();
        ChatMessageReport? saved = null;
        var errStatus = 0;string? errCode = null;string? errMsg = null;

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var channel) || channel.TenantId != actor.TenantId)
                { errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Channel not found."; return doc; }
                if (!IsMember(channel, actor.Id) && !IsChannelAdministrator(channel, actor) && !IsTenantModerator(doc, actor, channel.TenantId))
                { errStatus = 403; errCode = "FORBIDDEN"; errMsg = "No access to this channel."; return doc; }
                if (!doc.MessagesByChannel.TryGetValue(channelId, out var msgs) || msgs is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                // Deleted messages are not excluded, so a tombstone can be reported. Its captured
                // body is then empty and CapturedWasDeleted is true.
                var msg = msgs.FirstOrDefault(m => m.Id == messageId);
                if (msg is null)
                { errStatus = 404; errCode = "MESSAGE_NOT_FOUND"; errMsg = "Message not found."; return doc; }
                if (msg.AuthorPrincipalId == actor.Id)
                { errStatus = 400; errCode = "CANNOT_REPORT_OWN_MESSAGE"; errMsg = "You cannot report your own message."; return doc; }

                // EnsureInitialRevision runs first so that EvidenceSha256Hex can take the hash of
                // the latest revision. It stays empty only if the list is still empty after the
                // call.
                EnsureInitialRevision(msg);
                var report = new ChatMessageReport
                {
                    Id = Guid.CreateVersion7(),
                    TenantId = channel.TenantId,
                    ChannelId = channel.Id,
                    ChannelName = channel.Name,
                    MessageId = msg.Id,
                    ReporterPrincipalId = actor.Id,
                    ReporterEmail = actor.Name.ToLowerInvariant(),
                    ReporterName = SharingService.DisplayNameOf(actor),
                    AuthorPrincipalId = msg.AuthorPrincipalId,
                    AuthorEmail = msg.AuthorEmail,
                    AuthorName = msg.AuthorName,
                    Category = category,
                    Reason = reason,
                    CapturedBody = msg.Body,
                    EvidenceSha256Hex = msg.Revisions.Count > 0 ? msg.Revisions[^1].Sha256Hex : string.Empty,
                    CapturedAttachmentNames = msg.Attachments.Select(a => a.FileName).ToList(),
                    CapturedWasDeleted = msg.IsDeleted,
                    ReportedAtUtc = now,
                    Status = ChatReportStatuses.Open
                };
                // The report dictionary is created on first use. Each report gets a new id, so
                // several reports on the same message can coexist.
                doc.Reports ??= new Dictionary<Guid, ChatMessageReport>();
                doc.Reports[report.Id] = report;
                saved = report;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || saved is null)
            return TeamChatResult<ChatMessageReport>.Fail(errStatus == 0 ? 400 : errStatus, errCode ?? "REPORT_FAILED", errMsg ?? "Could not file report.");

        _audit?.Record(
            actor.Name,
            "TeamChat.ReportMessage",
            saved.Id.ToString("D"),
            remoteIp,
            $"Category={saved.Category}, Channel={saved.ChannelName}, Author={saved.AuthorEmail}, DeletedAtReport={saved.CapturedWasDeleted}",
            saved.TenantId);
        // The event carries the tenant id and a one-line summary with category, channel, reporter
        // and author.
        _eventBus.Publish(new MailServerEvent(
            now,
            "TeamChatCompliance",
            $"Chat message reported ({saved.Category}) in '{saved.ChannelName}' by {saved.ReporterEmail} (author: {saved.AuthorEmail}).",
            saved.TenantId));
        return TeamChatResult<ChatMessageReport>.Ok(saved);
    }

    /// <summary>
    /// Returns up to 500 reports, newest first. A server admin may pass a tenant id or null for all
    /// tenants; every other role is limited to its own tenant, whatever tenantId is passed.
    /// </summary>
    public IReadOnlyList<ChatMessageReport> ListReportsForCompliance(Principal actor, string? statusFilter = null, Guid? tenantId = null)
    {
        var scopeTenantId = actor.Role == AdminRole.ServerAdmin ? tenantId : actor.TenantId;
        var query = (_state.Current.Reports ?? new Dictionary<Guid, ChatMessageReport>()).Values.AsEnumerable();
        if (scopeTenantId is { } tid) query = query.Where(r => r.TenantId == tid);
        var statusNormalized = (statusFilter ?? string.Empty).Trim().ToLowerInvariant();
        // "open" matches both Open and UnderReview. An empty filter or "all" applies no status
        // filter. A value TryNormalize does not recognize also applies no filter rather than
        // returning nothing.
        if (statusNormalized == "open")
            query = query.Where(r => r.Status == ChatReportStatuses.Open || r.Status == ChatReportStatuses.UnderReview);
        else if (statusNormalized.Length > 0 && statusNormalized != "all" && ChatReportStatuses.TryNormalize(statusNormalized, out var norm))
            query = query.Where(r => r.Status == norm);
        return query.OrderByDescending(r => r.ReportedAtUtc).Take(500).ToArray();
    }

    /// <summary>
    /// Sets a report's status and resolution note and can soft-delete the reported message. The
    /// caller's role decides whether deletion and cross-tenant access are allowed.
    /// </summary>
    public async Task<TeamChatResult<ChatMessageReport>> ReviewReportAsync(
        Principal actor,
        Guid reportId,
        ReviewChatReportRequest request,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // The status is validated before any state is touched. The error lists every accepted
        // value from ChatReportStatuses.All.
        if (!ChatReportStatuses.TryNormalize(request.Status, out var nextStatus))
            return TeamChatResult<ChatMessageReport>.Fail(400, "INVALID_STATUS", "Status must be one of: " + string.Join(", ", ChatReportStatuses.All) + ".");

        // Only TenantAdmin and ServerAdmin roles may delete through a review. Other reviewers can
        // still change status and add notes.
        var canDeleteMessage = actor.Role == AdminRole.TenantAdmin || actor.Role == AdminRole.ServerAdmin;
        if (request.DeleteMessage && !canDeleteMessage)
            return TeamChatResult<ChatMessageReport>.Fail(403, "FORBIDDEN", "Only TenantAdmin or ServerAdmin may delete live chat messages.");

        var note = Clip((request.ResolutionNote ?? string.Empty).Trim(), 2000);
        var now = _utcNow();
        ChatMessageReport? updated = null;
        ChatChannelState? deletedMsgChannel = null;
        ChatMessageState? deletedMsg = null;
        var errStatus = 0;string? errCode = null;string? errMsg = null;

        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (doc.Reports is null || !doc.Reports.TryGetValue(reportId, out var rep))
                { errStatus = 404; errCode = "REPORT_NOT_FOUND"; errMsg = "Report not found."; return doc; }
                // A report from another tenant gets the same 404 as a missing one for anyone other
                // than a server admin.
                if (actor.Role != AdminRole.ServerAdmin && rep.TenantId != actor.TenantId)
                { errStatus = 404; errCode = "REPORT_NOT_FOUND"; errMsg = "Report not found."; return doc; }

                // The review fields are updated even when the requested deletion does not happen.
                rep.Status = nextStatus;
                rep.ResolutionNote = note;
                rep.ReviewedByEmail = actor.Name.ToLowerInvariant();
                rep.ReviewedAtUtc = now;

                // Deletion is skipped without error if the channel or message no longer exists, or
                // if the message is already deleted. In that case ModeratorDeletedMessage keeps
                // its previous value.
                if (request.DeleteMessage &&
                    doc.Channels.TryGetValue(rep.ChannelId, out var ch) &&
                    doc.MessagesByChannel.TryGetValue(rep.ChannelId, out var msgs) && msgs is not null)
                {
                    var msg = msgs.FirstOrDefault(m => m.Id == rep.MessageId);
                    if (msg is not null && !msg.IsDeleted)
                    {
                        EnsureInitialRevision(msg);
                        // The previous hash argument is evaluated before Add runs, so it reads the
                        // last revision as it was before this "deleted" revision is appended.
                        msg.Revisions.Add(CreateRevision(
                            msg.Revisions.Count + 1,
                            "deleted",
                            msg.Body,
                            msg.Attachments.Select(a => a.FileName).ToList(),
                            actor.Id,
                            actor.Name.ToLowerInvariant(),
                            SharingService.DisplayNameOf(actor),
                            now,
                            previousSha256Hex: msg.Revisions.Count > 0 ? msg.Revisions[^1].Sha256Hex : string.Empty,
                            messageId: msg.Id,
                            channelId: msg.ChannelId));
                        msg.IsDeleted = true;
                        msg.DeletedAtUtc = now;
                        msg.DeletedByPrincipalId = actor.Id;
                        msg.Body = string.Empty;
                        msg.Mentions.Clear();
                        msg.Attachments.Clear();
                        msg.IsPinned = false;
                        rep.ModeratorDeletedMessage = true;
                        deletedMsgChannel = ch;
                        deletedMsg = msg;
                    }
                }

                updated = rep;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || updated is null)
            return TeamChatResult<ChatMessageReport>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Review failed.");

        // The review is audited even when only the status changed, and it records whether the
        // message was deleted.
        _audit?.Record(
            actor.Name,
            "TeamChat.ReviewReport",
            updated.Id.ToString("D"),
            remoteIp,
            $"Status={updated.Status}, DeleteMessage={updated.ModeratorDeletedMessage}",
            updated.TenantId);

        // Channel members are notified only when this review actually deleted the message.
        if (deletedMsgChannel is not null && deletedMsg is not null)
        {
            var view = ToMessageView(deletedMsg, actor.Id);
            await BroadcastToChannelAsync(
                deletedMsgChannel,
                "ChatMessageDeleted",
                new { ChannelId = deletedMsgChannel.Id, MessageId = deletedMsg.Id, Message = view },
                ct).ConfigureAwait(false);
        }

        return TeamChatResult<ChatMessageReport>.Ok(updated);
    }
}
