/*
 * Starts an ad-hoc video meeting from a chat channel. Checks run against the current state
 * snapshot, then the meeting provider registry creates the room. Under the write lock, the call is
 * stored as the channel's active call and an announcement message is appended. After the lock is
 * released, the message and call are broadcast and push notifications are sent. Expected failures
 * come back as TeamChatResult codes rather than exceptions, and a small extension re-types failed
 * channel-summary results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService : BackgroundService
{
    /// <summary>
    /// The checks run in a fixed order, and the first one that fails sets the error: chat enabled,
    /// meetings allowed, registry present, channel in the actor's tenant, not archived, actor is a
    /// member, provider name valid.
    /// </summary>
    public async Task<TeamChatResult<ChatStartMeetingResultDto>> StartChannelMeetingAsync(
        Principal actor,
        Guid channelId,
        StartChannelMeetingRequest request,
        CancellationToken ct)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        if (!settings.AllowAdHocMeetings)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(403, "MEETINGS_DISABLED", "Ad-hoc video meetings are disabled by policy.");
        if (_meetings is null)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(503, "MEETINGS_UNAVAILABLE", "Meeting provider registry is not configured.");

        var doc = _state.Current;
        // A channel from another tenant gives the same 404 as a missing channel.
        if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        if (ch.IsArchived)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(400, "CHANNEL_ARCHIVED", "Archived channels cannot start video calls.");
        if (!IsMember(ch, actor.Id))
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(403, "FORBIDDEN", "Channel membership required to start a video meeting.");

        // Stays null when the request names no provider, and is passed on to the registry as null.
        MeetingProviderKind? providerId = null;
        if (!string.IsNullOrWhiteSpace(request.Provider))
        {
            if (!MeetingProviderKinds.TryParse(request.Provider, out var parsed))
                return TeamChatResult<ChatStartMeetingResultDto>.Fail(400, "INVALID_PROVIDER", "Unknown meeting provider.");
            providerId = parsed;
        }

        var now = _utcNow();
        // Example: with no subject and a channel title of "Design", the subject becomes "Meeting:
        // Design".
        var subject = !string.IsNullOrWhiteSpace(request.Subject)
            ? request.Subject.Trim()
            : "Meeting: " + ResolveChannelDisplayTitle(ch, actor.Id);

        MeetingRoomResult meeting;
        try
        {
            // The room window is always one hour from now, and the language defaults to "de" when
            // the request gives none.
            meeting = await _meetings.CreateMeetingAsync(
                    new MeetingRoomRequest(
                        actor.Id,
                        actor.TenantId,
                        actor.Name.ToLowerInvariant(),
                        SharingService.DisplayNameOf(actor),
                        subject,
                        now,
                        now.AddHours(1),
                        ch.Name,
                        request.EnableLobby,
                        request.AllowRecording,
                        request.Language ?? "de",
                        "chat"),
                    providerId,
                    ct)
                .ConfigureAwait(false);
        }
        catch (MeetingProviderException ex)
        {
            // Only MeetingProviderException is turned into a result. Its status and code pass
            // through unchanged, and other exceptions propagate.
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(ex.StatusCode, ex.ErrorCode, ex.Message);
        }

        var callInfo = new ChatMeetingCallInfo
        {
            ProviderId = meeting.ProviderId,
            ProviderDisplayName = meeting.ProviderDisplayName,
            RoomId = meeting.RoomId,
            RoomName = meeting.RoomName,
            JoinUrl = meeting.JoinUrl,
            EmbedUrl = meeting.SupportsEmbed ? meeting.JoinUrl : null,
            ServerUrl = meeting.ServerUrl,
            SupportsEmbed = meeting.SupportsEmbed,
            StartedByPrincipalId = actor.Id,
            StartedByName = SharingService.DisplayNameOf(actor),
            StartedAtUtc = now
        };

        // The id comes from Guid.CreateVersion7, which is time-ordered. The message is built
        // before the lock, so its timestamp matches the call info.
        var msg = new ChatMessageState
        {
            Id = Guid.CreateVersion7(),
            ChannelId = channelId,
            TenantId = actor.TenantId,
            AuthorPrincipalId = actor.Id,
            AuthorEmail = actor.Name.ToLowerInvariant(),
            AuthorName = SharingService.DisplayNameOf(actor),
            Body = $"{SharingService.DisplayNameOf(actor)} started a {meeting.ProviderDisplayName} video meeting: {subject}",
            Meeting = callInfo,
            CreatedAtUtc = now
        };

        // Set only inside the update delegate. It stays null when the channel is gone by the time
        // the update runs, which produces the 404 below.
        ChatChannelState? updatedCh = null;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(d =>
            {
                // Re-checks against the document being updated, because the snapshot used for
                // validation may be stale. Returning d unchanged makes no write.
                if (!d.Channels.TryGetValue(channelId, out var c) || c.TenantId != actor.TenantId)
                    return d;
                c.ActiveCall = callInfo;
                c.UpdatedAtUtc = now;
                // Creates the channel's message list the first time a message is stored for it.
                if (!d.MessagesByChannel.TryGetValue(channelId, out var list))
                {
                    list = new List<ChatMessageState>();
                    d.MessagesByChannel[channelId] = list;
                }
                list.Add(msg);
                // Moves the starter's read cursor to the new message, replacing any earlier cursor
                // under the same key.
                d.ReadCursors[BuildCursorKey(channelId, actor.Id)] = new ChatReadCursorState
                {
                    ChannelId = channelId,
                    PrincipalId = actor.Id,
                    LastReadMessageId = msg.Id,
                    LastReadAtUtc = now
                };
                updatedCh = c;
                return d;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a failed or cancelled update does not leave the lock held.
            _writeLock.Release();
        }

        if (updatedCh is null)
            return TeamChatResult<ChatStartMeetingResultDto>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");

        var messageView = ToMessageView(msg, actor.Id, null);
        // The summary is built from the latest state, after the update, not from the earlier
        // snapshot.
        var channelSummary = BuildChannelSummary(_state.Current, updatedCh, actor);
        // Broadcasts and pushes run outside the lock, after the state is saved. The message goes
        // out first, then the call start, then push notifications.
        await BroadcastMessageCreatedAsync(updatedCh, messageView, ct).ConfigureAwait(false);
        await BroadcastVideoCallStartedAsync(updatedCh, callInfo, ct).ConfigureAwait(false);
        await DispatchCallPushNotificationsAsync(updatedCh, callInfo, subject, ct).ConfigureAwait(false);

        return TeamChatResult<ChatStartMeetingResultDto>.Ok(new ChatStartMeetingResultDto(
            channelSummary,
            messageView,
            meeting));
    }
}

internal static class TeamChatResultExtensions
{
    /// <summary>
    /// Re-types a failed channel-summary result by keeping its status code. A null error code
    /// becomes "ERROR" and a null message becomes "Request failed."; any success value is dropped.
    /// </summary>
    public static TeamChatResult<TOut> CastFail<TOut>(this TeamChatResult<ChatChannelSummaryDto> failed)
        => TeamChatResult<TOut>.Fail(failed.StatusCode, failed.ErrorCode ?? "ERROR", failed.ErrorMessage ?? "Request failed.");
}
