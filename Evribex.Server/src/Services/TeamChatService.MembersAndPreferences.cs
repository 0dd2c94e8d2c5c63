/*
 * Handles channel membership, channel edits and deletion, per-user sidebar preferences and message
 * paging for the team chat service. Read paths work on the `_state.Current` snapshot without
 * locking. Each write path takes `_writeLock` and mutates the document inside a synchronous
 * `_state.UpdateAsync` lambda. Because that lambda must return the document, failures are passed
 * out through captured locals (`errStatus`, `errCode`, `errMsg`). After the lock is released,
 * successful changes are pushed through `BroadcastChannelUpdatedAsync`, and results are built from
 * the fresh `_state.Current`.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Hubs;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService : Microsoft.Extensions.Hosting.BackgroundService
{
    /// <summary>
    /// Returns summaries of channels linked to an email conversation id or message id that the
    /// actor may access. When neither id is present after normalization, it returns an empty list
    /// without searching.
    /// </summary>
    public TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatChannelSummaryDto>> FindChatsForEmail(
        Evribex.Core.Domain.Principal actor,
        string? conversationId,
        string? messageId)
    {
        var cfg = this.GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatChannelSummaryDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");

        string? normConversation = NormalizeOptionalId(conversationId, 256);
        string? normMessage = NormalizeOptionalId(messageId, 256);
        // A null from `NormalizeOptionalId` counts as "not given". With both ids absent, the
        // result is an empty success rather than an error.
        if (normConversation is null && normMessage is null)
            return TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatChannelSummaryDto>>.Ok([]);

        // One snapshot is used for both the search and the summary building, so both see the same
        // channel and member state.
        TeamChatStoreDocument doc = this._state.Current;
        ChatChannelSummaryDto[] list = FindAccessibleLinkedChannels(doc, actor, normConversation, normMessage)
            .Select(ch => BuildChannelSummary(doc, ch, actor))
            .ToArray();
        return TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatChannelSummaryDto>>.Ok(list);
    }

    /// <summary>
    /// Joins the actor to a public channel, or leaves membership unchanged if the actor already
    /// belongs. The async view check runs before the lock because the update lambda is synchronous
    /// and cannot await.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<ChatChannelSummaryDto>> JoinChannelAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        TeamChatResult<ChatChannelSummaryDto> result;
        TeamChatSettingsDto cfg = this.GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
        {
            result = TeamChatResult<ChatChannelSummaryDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        }
        else
        {
            TeamChatStoreDocument doc0 = this._state.Current;
            // If the channel is missing, belongs to another tenant or is not public, this is
            // false. The code then falls through to the locked update, which reports the precise
            // 404 or 403.
            bool isPublicChannel = doc0.Channels.TryGetValue(channelId, out ChatChannelState? ch) && ch is not null && ch.TenantId == actor.TenantId && ch.Kind == "public";
            if (isPublicChannel && !(await CanViewChannelAsync(ch!, actor, null, ct).ConfigureAwait(false)))
            {
                result = TeamChatResult<ChatChannelSummaryDto>.Fail(403, "FORBIDDEN", "No access to this channel.");
            }
            else
            {
                // These locals carry the outcome out of the update lambda. `errStatus` 0 means no
                // error was recorded.
                ChatChannelState? updated = null;
                int errStatus = 0;
                string? errCode = null;
                string? errMsg = null;
                // One timestamp is taken before locking, so the new member's join time and the
                // channel's `UpdatedAtUtc` match exactly.
                System.DateTimeOffset now = this._utcNow();
                // Serializes all writers in this service. If `WaitAsync` throws on cancellation,
                // the lock was never taken, which is why it sits outside the try.
                await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await this._state.UpdateAsync(doc =>
                    {
                        // The channel is looked up again inside the update because the snapshot
                        // checked earlier may be stale by the time the lock is held.
                        if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                        {
                            errStatus = 404;
                            errCode = "CHANNEL_NOT_FOUND";
                            errMsg = "Channel not found.";
                            return doc;
                        }

                        if (channel.Kind != "public")
                        {
                            errStatus = 403;
                            errCode = "FORBIDDEN";
                            errMsg = "Only public channels can be joined directly.";
                            return doc;
                        }

                        // Archived channels are set by `UpdateChannelAsync`. Un-archiving there
                        // makes them joinable again.
                        if (channel.IsArchived)
                        {
                            errStatus = 400;
                            errCode = "CHANNEL_ARCHIVED";
                            errMsg = "Archived channels cannot be joined.";
                            return doc;
                        }

                        // An actor who is already a member leaves the document untouched. The call
                        // still succeeds and still broadcasts "member_joined".
                        if (!IsMember(channel, actor.Id))
                        {
                            channel.Members.Add(MakeMember(actor, "member", now));
                            channel.UpdatedAtUtc = now;
                        }

                        updated = channel;
                        return doc;
                    }, ct).ConfigureAwait(false);
                }
                finally
                {
                    // The release happens in `finally`, so an exception or cancellation inside
                    // `UpdateAsync` cannot leave the lock held.
                    this._writeLock.Release();
                }

                // If no error was recorded but no channel was captured either, the result falls
                // back to a 404 with a generic code and message.
                if (errStatus != 0 || updated is null)
                {
                    result = TeamChatResult<ChatChannelSummaryDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Could not join channel.");
                }
                else
                {
                    // The broadcast runs after the lock is released, so other writers are not held
                    // while hub messages are sent.
                    await this.BroadcastChannelUpdatedAsync(updated, "member_joined", ct).ConfigureAwait(false);
                    // The summary is built from the post-update document rather than the `doc0`
                    // snapshot taken before the change.
                    result = TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(this._state.Current, updated, actor));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Removes the actor from a non-DM channel. If the actor is the only owner and other members
    /// remain, another member is promoted first. Unlike joining, this path does not check whether
    /// chat is enabled for the tenant.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<bool>> LeaveChannelAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        ChatChannelState? updated = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;

        System.DateTimeOffset now = this._utcNow();
        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }

                // A DM must keep both participants, so leaving one is rejected outright.
                if (channel.Kind == "dm")
                {
                    errStatus = 400;
                    errCode = "CANNOT_LEAVE_DM";
                    errMsg = "Cannot leave a 1:1 direct message.";
                    return doc;
                }

                ChatChannelMember? self = channel.Members.FirstOrDefault(m => m.PrincipalId == actor.Id);
                if (self is null)
                {
                    errStatus = 400;
                    errCode = "NOT_A_MEMBER";
                    errMsg = "You are not a member of this channel.";
                    return doc;
                }

                // Only the sole owner triggers succession. With two owners, the leaving one simply
                // goes and the other stays owner.
                if (self.Role == "owner")
                {
                    int ownerCount = channel.Members.Count(m => m.Role == "owner");
                    // If the owner is the only member, no successor is picked. The channel is left
                    // with an empty member list and is not deleted.
                    if (ownerCount <= 1 && channel.Members.Count > 1)
                    {
                        // Admins sort ahead of others because `true` orders above `false`
                        // descending, and ties go to the earliest joiner. For example, with admin
                        // B joined at 10:00 and member C joined at 09:00, B becomes owner.
                        ChatChannelMember successor = channel.Members
                            .Where(m => m.PrincipalId != actor.Id)
                            .OrderByDescending(m => m.Role == "admin")
                            .ThenBy(m => m.JoinedAtUtc)
                            .First();
                        successor.Role = "owner";
                    }
                }

                // Removal happens after promotion, so the channel never holds zero owners while
                // other members remain.
                channel.Members.Remove(self);
                channel.UpdatedAtUtc = now;
                updated = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        // A nonzero status always comes with a code and a message from the same branch, so these
        // are passed through as they are.
        if (errStatus != 0)
            return TeamChatResult<bool>.Fail(errStatus, errCode, errMsg);

        if (updated is not null)
            await this.BroadcastChannelUpdatedAsync(updated, "member_left", ct).ConfigureAwait(false);

        return TeamChatResult<bool>.Ok(true);
    }

    /// <summary>
    /// Applies a partial edit: a null `Name` or `Description` and an unset `IsArchived` leave those
    /// fields unchanged. Only channel owners or administrators, as decided by `CanManageChannel`,
    /// may edit.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<ChatChannelSummaryDto>> UpdateChannelAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, UpdateChannelRequest request, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        ChatChannelState? updated = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;

        System.DateTimeOffset now = this._utcNow();
        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                // The lambda returns the document on every path, so each rejection has to come
                // before the first field is changed to avoid persisting a half-applied edit.
                if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }

                if (channel.Kind == "dm")
                {
                    errStatus = 400;
                    errCode = "CANNOT_EDIT_DM";
                    errMsg = "Direct message channels cannot be renamed or archived.";
                    return doc;
                }

                if (!CanManageChannel(channel, actor))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel owner or administrator permissions required.";
                    return doc;
                }

                if (request.Name is not null)
                {
                    // The name is validated after normalization. Input that shrinks below 2
                    // characters, such as surrounding whitespace around one letter, is rejected
                    // before anything is written.
                    string name = NormalizeChannelName(request.Name);
                    if (name.Length < 2)
                    {
                        errStatus = 400;
                        errCode = "INVALID_CHANNEL_NAME";
                        errMsg = "Channel name must be at least 2 characters.";
                        return doc;
                    }

                    channel.Name = name;
                }

                if (request.Description is not null)
                    channel.Description = Clip(request.Description.Trim(), 400);

                // `IsArchived` can be set either way, so the same request can archive or restore a
                // channel.
                if (request.IsArchived.HasValue)
                    channel.IsArchived = request.IsArchived.Value;

                // The timestamp is bumped even when the request changes nothing, for example when
                // all fields are null.
                channel.UpdatedAtUtc = now;
                updated = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        if (errStatus != 0 || updated is null)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Update failed.");

        await this.BroadcastChannelUpdatedAsync(updated, "channel_updated", ct).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(this._state.Current, updated, actor));
    }

    /// <summary>
    /// Deletes a non-DM channel with its messages, read cursors and every user's sidebar references
    /// to it. Under compliance settings, or when reports point at the channel, messages are first
    /// copied into a compliance archive. The deletion is then audited and broadcast.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<bool>> DeleteChannelAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, string? remoteIp = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        TeamChatSettingsDto cfg = this.GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
            return TeamChatResult<bool>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled for this organization.");

        ChatChannelState? deleted = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        var nowDel = this._utcNow();

        // Counts only messages newly added to the compliance archive. It is reported in the audit
        // entry.
        int preservedCount = 0;
        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }

                if (channel.Kind == "dm")
                {
                    errStatus = 400;
                    errCode = "CANNOT_DELETE_DM";
                    errMsg = "Direct message channels cannot be deleted.";
                    return doc;
                }

                if (!CanManageChannel(channel, actor))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel owner or administrator permissions required.";
                    return doc;
                }

                // Any report in the document that references this channel forces preservation,
                // even when both compliance settings are off.
                bool hasReports = doc.Reports.Values.Any(report => report.ChannelId == channelId);
                // Archiving needs at least one message plus one of three triggers: compliance
                // hold, revision history kept for compliance, or an existing report.
                if (doc.MessagesByChannel.TryGetValue(channelId, out List<ChatMessageState>? deletedMsgs) && deletedMsgs.Count > 0
                    && (cfg.ComplianceHoldEnabled || cfg.KeepRevisionHistoryForCompliance || hasReports))
                {
                    if (!doc.ComplianceArchivedMessagesByChannel.TryGetValue(channelId, out List<ChatMessageState>? archive))
                    {
                        archive = [];
                        doc.ComplianceArchivedMessagesByChannel[channelId] = archive;
                    }

                    // Ids already in the archive are skipped, so a message is never archived
                    // twice. For example, if 2 of the channel's 5 messages are already archived, 3
                    // are added and `preservedCount` becomes 3.
                    HashSet<Guid> archivedIds = [.. archive.Select(m => m.Id)];
                    foreach (var message in deletedMsgs)
                    {
                        if (archivedIds.Add(message.Id))
                        {
                            archive.Add(message);
                            preservedCount++;
                        }
                    }
                }

                // The channel and its live message list are removed only after the archive copy,
                // so preserved messages keep their state objects.
                doc.Channels.Remove(channelId);
                doc.MessagesByChannel.Remove(channelId);

                // Drop the read cursors of the deleted channel; their keys start with the channel id.
                string cursorPrefix = channelId.ToString("N") + ":";
                // The matching keys are collected into a list first, so removal does not happen
                // while the key set is being enumerated.
                var staleCursors = doc.ReadCursors.Keys
                    .Where(k => k.StartsWith(cursorPrefix, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                foreach (var k in staleCursors)
                    doc.ReadCursors.Remove(k);

                // Every user's pinned list, custom order and group lists are scrubbed of the id.
                // The groups themselves remain even if they end up empty.
                foreach (ChatUserSidebarPreferences prefs in doc.UserPreferences.Values)
                {
                    prefs.PinnedChannelIds.RemoveAll(id => id == channelId);
                    prefs.CustomChannelOrder.RemoveAll(id => id == channelId);
                    foreach (ChatChannelGroupState group in prefs.Groups)
                        group.ChannelIds.RemoveAll(id => id == channelId);
                }

                deleted = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        if (errStatus != 0 || deleted is null)
            return TeamChatResult<bool>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Delete failed.");

        // The audit entry is written after the lock is released. It is skipped when `_audit` is
        // null and takes the tenant from the deleted channel.
        this._audit?.Record(actor.Name, "TeamChat.DeleteChannel", channelId.ToString("D"), remoteIp,
            $"Name={deleted.Name}, Kind={deleted.Kind}, CompliancePreserved={preservedCount}", deleted.TenantId);

        // The broadcast receives the removed channel object, which is no longer present in the
        // document.
        await this.BroadcastChannelUpdatedAsync(deleted, "channel_deleted", ct).ConfigureAwait(false);
        return TeamChatResult<bool>.Ok(true);
    }

    /// <summary>
    /// Returns the actor's sidebar preferences in normalized form. Stored preferences keep their
    /// own `UpdatedAtUtc`. A user with none gets defaults stamped with the current time, and those
    /// defaults are not saved.
    /// </summary>
    public TeamChatResult<ChatUserSidebarPreferences> GetUserPreferences(Evribex.Core.Domain.Principal actor)
    {
        if (!this.GetEffectiveSettings(actor.TenantId).Enabled)
            return TeamChatResult<ChatUserSidebarPreferences>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled for this organization.");

        TeamChatStoreDocument doc = this._state.Current;
        return doc.UserPreferences.TryGetValue(actor.Id, out ChatUserSidebarPreferences? prefs)
            ? TeamChatResult<ChatUserSidebarPreferences>.Ok(prefs.Normalized(prefs.UpdatedAtUtc))
            : TeamChatResult<ChatUserSidebarPreferences>.Ok(new ChatUserSidebarPreferences().Normalized(this._utcNow()));
    }

    /// <summary>
    /// Replaces the actor's whole preference record rather than merging it. A null request resets
    /// the user to defaults. Nothing is broadcast.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<ChatUserSidebarPreferences>> UpdateUserPreferencesAsync(Evribex.Core.Domain.Principal actor, ChatUserSidebarPreferences? request, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        if (!GetEffectiveSettings(actor.TenantId).Enabled)
            return TeamChatResult<ChatUserSidebarPreferences>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled for this organization.");

        // Normalization runs before taking the lock, so the locked section only does the
        // dictionary assignment.
        ChatUserSidebarPreferences normalized = (request ?? new ChatUserSidebarPreferences()).Normalized(this._utcNow());
        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                doc.UserPreferences[actor.Id] = normalized;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        return TeamChatResult<ChatUserSidebarPreferences>.Ok(normalized);
    }

    /// <summary>
    /// Adds a user to a non-DM channel or, if the user is already a member, sets their role to the
    /// given one. Only channel managers may do this. The target user is loaded and checked before
    /// any lock is taken.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<ChatChannelSummaryDto>> AddMemberAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Guid targetPrincipalId, string? role = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        Evribex.Core.Domain.Principal? target = await this._store.GetPrincipalByIdAsync(targetPrincipalId, ct).ConfigureAwait(false);
        // Inactive, deleted or other-tenant users all give the same 404 as a user that does not
        // exist.
        if (target is null || !target.IsActive || target.DeletedAtUtc.HasValue || target.TenantId != actor.TenantId)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(404, "USER_NOT_FOUND", "User not found in your organization.");

        // A user the actor cannot see in the directory also gets a 404, but with a different
        // message.
        if (!await this.CanSeeUserAsync(actor, target, ct).ConfigureAwait(false))
            return TeamChatResult<ChatChannelSummaryDto>.Fail(404, "USER_NOT_FOUND", "User not found in your visible directory.");

        string assignedRole = "member";
        // A blank role keeps the default "member" because the `||` short-circuits before
        // `TryNormalize` can overwrite `assignedRole`. A non-blank role must normalize to owner,
        // admin or member, or the call fails with 400.
        if (!(string.IsNullOrWhiteSpace(role) || ChatMemberRoles.TryNormalize(role, out assignedRole)))
            return TeamChatResult<ChatChannelSummaryDto>.Fail(400, "INVALID_ROLE", "Role must be owner, admin, or member.");

        ChatChannelState? updated = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        System.DateTimeOffset now = this._utcNow();

        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }

                if (channel.Kind == "dm")
                {
                    errStatus = 400;
                    errCode = "CANNOT_ADD_TO_DM";
                    errMsg = "Cannot add members to a 1:1 direct message.";
                    return doc;
                }

                if (!CanManageChannel(channel, actor))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel owner or administrator permissions required.";
                    return doc;
                }

                // This step is an upsert. An existing member, including an owner, gets the
                // requested role instead of a duplicate entry.
                ChatChannelMember? existing = channel.Members.FirstOrDefault(m => m.PrincipalId == target.Id);
                if (existing is null)
                    channel.Members.Add(MakeMember(target, assignedRole, now));
                else
                    existing.Role = assignedRole;

                channel.UpdatedAtUtc = now;
                updated = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        if (errStatus != 0 || updated is null)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Could not add member.");

        await this.BroadcastChannelUpdatedAsync(updated, "member_added", ct).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(this._state.Current, updated, actor));
    }

    /// <summary>
    /// Removes another member from a non-DM channel as a channel manager. If the target is the
    /// actor, the call becomes a leave, so the owner-succession rules of `LeaveChannelAsync` apply.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<ChatChannelSummaryDto>> RemoveMemberAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Guid targetPrincipalId, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        if (targetPrincipalId == actor.Id)
        {
            // The leave result is a bool. On success the channel detail is re-read through
            // `GetChannelDetail`. On failure the leave's status, code and message are passed on
            // unchanged.
            TeamChatResult<bool> leaveResult = await this.LeaveChannelAsync(actor, channelId, ct).ConfigureAwait(false);
            return leaveResult.Succeeded
                ? this.GetChannelDetail(actor, channelId)
                : TeamChatResult<ChatChannelSummaryDto>.Fail(leaveResult.StatusCode, leaveResult.ErrorCode, leaveResult.ErrorMessage);
        }

        ChatChannelState? updated = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        System.DateTimeOffset now = this._utcNow();

        await this._writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await this._state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    return doc;
                }

                if (channel.Kind == "dm")
                {
                    errStatus = 400;
                    errCode = "CANNOT_REMOVE_FROM_DM";
                    errMsg = "Cannot remove members from a 1:1 direct message.";
                    return doc;
                }

                if (!CanManageChannel(channel, actor))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel owner or administrator permissions required.";
                    return doc;
                }

                ChatChannelMember? target = channel.Members.FirstOrDefault(m => m.PrincipalId == targetPrincipalId);
                if (target is null)
                {
                    errStatus = 404;
                    errCode = "MEMBER_NOT_FOUND";
                    errMsg = "Member not found in channel.";
                    return doc;
                }

                // Removing an owner is allowed only while at least one other owner remains. Unlike
                // leaving, no successor is promoted here.
                if (target.Role == "owner")
                {
                    int ownerCount = channel.Members.Count(m => m.Role == "owner");
                    if (ownerCount <= 1)
                    {
                        errStatus = 400;
                        errCode = "LAST_OWNER";
                        errMsg = "Cannot remove the sole channel owner.";
                        return doc;
                    }
                }

                channel.Members.Remove(target);
                channel.UpdatedAtUtc = now;
                updated = channel;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            this._writeLock.Release();
        }

        if (errStatus != 0 || updated is null)
            return TeamChatResult<ChatChannelSummaryDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Could not remove member.");

        // The removed member's id is passed to the broadcast as an extra argument alongside the
        // updated channel.
        await this.BroadcastChannelUpdatedAsync(updated, "member_removed", ct, targetPrincipalId).ConfigureAwait(false);
        return TeamChatResult<ChatChannelSummaryDto>.Ok(BuildChannelSummary(this._state.Current, updated, actor));
    }

    /// <summary>
    /// Synchronous wrapper that blocks on `ListMessagesAsync` and supplies no cancellation token.
    /// </summary>
    public TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>> ListMessages(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Nullable<System.DateTimeOffset> beforeUtc = default(System.Nullable<System.DateTimeOffset>), int limit = 50, bool pinnedOnly = false)
        => this.ListMessagesAsync(actor, channelId, beforeUtc, limit, pinnedOnly).GetAwaiter().GetResult();

    /// <summary>
    /// Returns one page of a channel's messages in ascending time order, after the chat-enabled,
    /// tenant and view checks. Paging goes backwards: the caller passes the oldest `CreatedAtUtc`
    /// it already holds as `beforeUtc`.
    /// </summary>
    public async System.Threading.Tasks.Task<TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>> ListMessagesAsync(Evribex.Core.Domain.Principal actor, System.Guid channelId, System.Nullable<System.DateTimeOffset> beforeUtc = default(System.Nullable<System.DateTimeOffset>), int limit = 50, bool pinnedOnly = false, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>> result;
        TeamChatSettingsDto cfg = this.GetEffectiveSettings(actor.TenantId);
        if (!cfg.Enabled)
        {
            result = TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        }
        else
        {
            TeamChatStoreDocument doc = this._state.Current;
            if (!doc.Channels.TryGetValue(channelId, out ChatChannelState? channel) || channel!.TenantId != actor.TenantId)
            {
                result = TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
            }
            else if (!(await CanViewChannelAsync(channel!, actor, null, ct).ConfigureAwait(false)))
            {
                result = TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>.Fail(403, "FORBIDDEN", "No access to this channel.");
            }
            else
            {
                // The page size is clamped, so a limit of 0 becomes 1 and a limit of 500 becomes
                // 200.
                int take = System.Math.Clamp(limit, 1, 200);
                if (!doc.MessagesByChannel.TryGetValue(channelId, out List<ChatMessageState>? messages) || messages.Count == 0)
                {
                    result = TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>.Ok([]);
                }
                else
                {
                    // By default, thread replies (messages with a thread root id) are left out, so
                    // only top-level messages are listed.
                    IEnumerable<ChatMessageState> query = messages.Where(m => !m.ThreadRootMessageId.HasValue);
                    // The pinned filter starts again from the full message list, not from `query`.
                    // It therefore includes pinned thread replies and drops deleted messages.
                    if (pinnedOnly)
                        query = messages.Where(m => m.IsPinned && !m.IsDeleted);

                    if (beforeUtc.HasValue)
                    {
                        System.DateTimeOffset before = beforeUtc.Value;
                        // The comparison is strict, so the message whose time equals `beforeUtc`
                        // is not repeated on the next page.
                        query = query.Where(m => m.CreatedAtUtc < before);
                    }

                    // Sorting newest-first, taking the page and then reversing yields the latest
                    // `take` messages oldest-first. For example, with 120 messages and a take of
                    // 50, messages 71 to 120 are returned in ascending order. Each view is built
                    // with the whole channel list passed in.
                    ChatMessageViewDto[] list = query
                        .OrderByDescending(m => m.CreatedAtUtc)
                        .Take(take)
                        .Reverse()
                        .Select(m => ToMessageView(m, actor.Id, messages))
                        .ToArray();

                    result = TeamChatResult<System.Collections.Generic.IReadOnlyList<ChatMessageViewDto>>.Ok(list);
                }
            }
        }

        return result;
    }
}
