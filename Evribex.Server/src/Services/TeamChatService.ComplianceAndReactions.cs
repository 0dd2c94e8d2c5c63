/*
 * Provides compliance eDiscovery search and export, hash-stamped message revisions and report
 * evidence, and three member actions on chat messages: toggling reactions, pinning, and moving
 * read cursors. Search and export both go through ExecuteComplianceQueryCore, which reads the
 * current state snapshot without taking the write lock and records an audit entry. The three
 * mutating methods share one pattern. Each takes _writeLock and runs a lambda inside
 * _state.UpdateAsync that either changes the document or fills captured error fields. It then
 * releases the lock and turns those fields into a Fail result, or broadcasts the updated view to
 * the channel's members.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Evribex.Core.Domain;
using Evribex.Server.Hubs;

namespace Evribex.Server.Services;

public sealed partial class TeamChatService : BackgroundService
{
    /// <summary>Super admins may query cross-tenant; everyone else gets tenant-scoped results.</summary>
    public IReadOnlyList<ChatComplianceMessageDto> SearchComplianceEDiscovery(Principal actor, ChatEDiscoveryQuery query, string? remoteIp = null)
    {
        // The query runs before auditing so that the audit entry can record the real hit count.
        var hits = ExecuteComplianceQueryCore(actor, query);
        // A ServerAdmin is audited against the tenant they queried, or their own tenant if they
        // gave none. Anyone else is always audited against their own tenant, since their query is
        // forced to it.
        var auditTenant = actor.Role == AdminRole.ServerAdmin ? query.TenantId ?? actor.TenantId : actor.TenantId;
        // Free-text query and author filters are passed through Clip with a limit of 80 before
        // they go into the audit detail string.
        _audit?.Record(actor.Name, "TeamChat.ComplianceEDiscoverySearch", auditTenant.ToString("D"), remoteIp,
            $"Query='{Clip(query.Query ?? string.Empty, 80)}', Author='{Clip(query.AuthorEmail ?? string.Empty, 80)}', IncludeDeleted={query.IncludeDeleted}, Hits={hits.Count}",
            auditTenant);
        return hits;
    }

    public ChatComplianceExportPackageDto BuildComplianceExportPackage(Principal actor, ChatEDiscoveryQuery query, string? remoteIp = null)
    {
        // A null scope means cross-tenant and is only possible for a ServerAdmin who omits
        // TenantId. The cast makes both branches of the conditional Guid?.
        var tenantScope = actor.Role == AdminRole.ServerAdmin ? query.TenantId : (System.Guid?)actor.TenantId;
        var messages = ExecuteComplianceQueryCore(actor, query);
        // Reports are listed with the "all" filter under the same tenant scope as the messages, so
        // both halves of the package cover the same tenants.
        var reports = ListReportsForCompliance(actor, "all", tenantScope);
        var generatedAtUtc = _utcNow();
        // && binds tighter than ||. With a scope, only that tenant's holds are checked; with no
        // scope, the actor's own tenant is checked.
        var legalHold = tenantScope.HasValue && IsTenantUnderAnyLegalHold(tenantScope.Value) || !tenantScope.HasValue && IsTenantUnderAnyLegalHold(actor.TenantId);
        // The digest covers the UTF-8 bytes of the JSON for both lists as serialized with the
        // shared Json options. Any change to those options or to element order changes the hash.
        var canonical = JsonSerializer.Serialize(new { messages, reports }, Json);
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        var auditTenant = tenantScope ?? actor.TenantId;
        // Only the first 16 of the 64 lowercase hex characters go into the audit detail. The full
        // digest travels in the package itself.
        _audit?.Record(actor.Name, "TeamChat.ComplianceExport", auditTenant.ToString("D"), remoteIp,
            $"Messages={messages.Count}, Reports={reports.Count}, Sha256={sha[..16]}",
            auditTenant);
        // The first argument is a fixed format identifier string. The actor name is lowercased for
        // the package.
        return new ChatComplianceExportPackageDto(
            "evribex-chat-ediscovery-v1",
            generatedAtUtc,
            actor.Name.ToLowerInvariant(),
            tenantScope,
            legalHold,
            messages.Count,
            reports.Count,
            sha,
            messages,
            reports);
    }

    private IReadOnlyList<ChatComplianceMessageDto> ExecuteComplianceQueryCore(Principal actor, ChatEDiscoveryQuery query)
    {
        // This reads the current snapshot without _writeLock, so it can run alongside writers and
        // sees whichever document is current at this point.
        var doc = _state.Current;
        // This is the same scope rule as the callers: non-admins are pinned to their tenant, and a
        // ServerAdmin with no TenantId searches every channel.
        var tenantScope = actor.Role == AdminRole.ServerAdmin ? query.TenantId : actor.TenantId;
        var qText = (query.Query ?? string.Empty).Trim();
        var authorFilter = (query.AuthorEmail ?? string.Empty).Trim();
        // Zero or negative becomes 200, then the value is clamped to 1..1000. For example, 0 gives
        // 200, 5000 gives 1000 and 50 stays 50.
        var limit = Math.Clamp(query.Limit <= 0 ? 200 : query.Limit, 1, 1000);
        // Counts only reports whose Status is "Open" (case-insensitive), per MessageId. A null
        // Reports collection yields an empty map, so every hit gets a count of 0.
        var openReportCounts = (doc.Reports ?? new Dictionary<Guid, ChatMessageReport>())
            .Values
            .Where(r => string.Equals(r.Status, "Open", StringComparison.OrdinalIgnoreCase))
            .GroupBy(r => r.MessageId)
            .ToDictionary(g => g.Key, g => g.Count());

        var hits = new List<ChatComplianceMessageDto>();
        foreach (var ch in doc.Channels.Values)
        {
            if (tenantScope.HasValue && ch.TenantId != tenantScope.Value)
            {
                continue;
            }

            if (query.ChannelId.HasValue && ch.Id != query.ChannelId)
            {
                continue;
            }

            // Live and compliance-archived messages of one channel are both searched. Each hit is
            // flagged with where it came from.
            if (doc.MessagesByChannel.TryGetValue(ch.Id, out var live))
            {
                AppendComplianceHits(ch, live, isArchived: false);
            }

            if (doc.ComplianceArchivedMessagesByChannel != null &&
                doc.ComplianceArchivedMessagesByChannel.TryGetValue(ch.Id, out var archived))
            {
                AppendComplianceHits(ch, archived, isArchived: true);
            }
        }

        // All matching hits across channels are collected before sorting newest-first and
        // truncating. The limit therefore keeps the most recent matches overall, not per channel.
        return hits.OrderByDescending(h => h.CreatedAtUtc).Take(limit).ToArray();

        // The local function appends to hits and reads query, qText, authorFilter and
        // openReportCounts from the enclosing method.
        void AppendComplianceHits(ChatChannelState channel, List<ChatMessageState> source, bool isArchived)
        {
            foreach (var m in source)
            {
                if (!query.IncludeDeleted && m.IsDeleted)
                {
                    continue;
                }

                // Text matches are case-insensitive substrings of the current body, the original
                // body, or any attachment file name. A hit on an edited-away original still
                // counts.
                if (!string.IsNullOrWhiteSpace(qText))
                {
                    var inBody = (m.Body ?? string.Empty).Contains(qText, StringComparison.OrdinalIgnoreCase);
                    var inOriginal = (m.OriginalBody ?? string.Empty).Contains(qText, StringComparison.OrdinalIgnoreCase);
                    var inAttachment = m.Attachments.Any(a => a.FileName.Contains(qText, StringComparison.OrdinalIgnoreCase));
                    if (!inBody && !inOriginal && !inAttachment)
                    {
                        continue;
                    }
                }

                // The author filter passes if it is a substring of either the email or the display
                // name, ignoring case.
                if (!string.IsNullOrWhiteSpace(authorFilter) &&
                    !m.AuthorEmail.Contains(authorFilter, StringComparison.OrdinalIgnoreCase) &&
                    !m.AuthorName.Contains(authorFilter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The original body falls back to the current body when none was stored. Legal
                // hold is evaluated per channel tenant, and revisions are returned in ascending
                // version order.
                hits.Add(new ChatComplianceMessageDto(
                    m.Id,
                    channel.Id,
                    channel.Name,
                    channel.Kind,
                    channel.TenantId,
                    m.AuthorPrincipalId,
                    m.AuthorEmail,
                    m.AuthorName,
                    m.Body,
                    (m.OriginalBody ?? m.Body),
                    m.OriginalSha256Hex,
                    m.IsDeleted,
                    m.DeletedAtUtc,
                    m.DeletedByPrincipalId,
                    m.EditedAtUtc,
                    m.CreatedAtUtc,
                    isArchived,
                    IsTenantUnderAnyLegalHold(channel.TenantId),
                    openReportCounts.TryGetValue(m.Id, out var rc) ? rc : 0,
                    m.Revisions.OrderBy(r => r.Version).ToArray()));
            }
        }
    }

    /// <summary>
    /// Seeds a message with its version 1 "created" revision only when it has none, so repeated
    /// calls are no-ops. The chain starts from an empty previous hash, and the timestamp is the
    /// message's CreatedAtUtc.
    /// </summary>
    private static void EnsureInitialRevision(ChatMessageState msg)
    {
        msg.Revisions ??= new List<ChatMessageRevision>();
        if (msg.Revisions.Count > 0)
        {
            return;
        }

        var body = msg.OriginalBody ?? msg.Body;
        var rev = CreateRevision(
            version: 1,
            action: "created",
            body: body,
            attachmentNames: msg.Attachments.Select(a => a.FileName).ToList(),
            actorId: msg.AuthorPrincipalId,
            actorEmail: msg.AuthorEmail,
            actorName: msg.AuthorName,
            timestampUtc: msg.CreatedAtUtc,
            previousSha256Hex: string.Empty,
            messageId: msg.Id,
            channelId: msg.ChannelId);

        // ??= keeps any existing original body and hash. Only missing values are filled, from the
        // revision just built.
        msg.OriginalBody ??= body;
        msg.OriginalSha256Hex ??= rev.Sha256Hex;
        msg.Revisions.Add(rev);
    }

    private static ChatMessageRevision CreateRevision(
        int version,
        string action,
        string body,
        List<string> attachmentNames,
        Guid actorId,
        string actorEmail,
        string actorName,
        DateTimeOffset timestampUtc,
        string previousSha256Hex,
        Guid messageId,
        Guid channelId)
    {
        // Fields are joined with '|', GUIDs use the 32-digit "N" format, and the timestamp is Unix
        // milliseconds, so sub-millisecond precision does not affect the hash. Folding
        // previousSha256Hex in makes each revision's hash depend on the one before it.
        var canonical =
            $"{previousSha256Hex}|{messageId:N}|{channelId:N}|{version}|{action}|{actorId:N}|{timestampUtc.ToUnixTimeMilliseconds()}|{body}|{string.Join(',', attachmentNames)}";
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return new ChatMessageRevision
        {
            Version = version,
            Action = action,
            Body = body,
            AttachmentNames = attachmentNames,
            ActorPrincipalId = actorId,
            ActorEmail = actorEmail,
            ActorName = actorName,
            TimestampUtc = timestampUtc,
            Sha256Hex = sha
        };
    }

    /// <summary>
    /// Computes a SHA-256 over the report's identifying fields, its captured body and a signature
    /// of its captured revisions. Each revision becomes "version:action:sha", joined by ';', for
    /// example "1:created:&lt;hash&gt;;2:&lt;action&gt;:&lt;hash&gt;".
    /// </summary>
    private static string ComputeReportEvidenceHash(ChatMessageReport report)
    {
        var revSig = string.Join(';', report.CapturedRevisions.Select(r => $"{r.Version}:{r.Action}:{r.Sha256Hex}"));
        var canonical =
            $"{report.Id:N}|{report.TenantId:N}|{report.ChannelId:N}|{report.MessageId:N}|{report.ReporterPrincipalId:N}|{report.AuthorPrincipalId:N}|{report.Category}|{report.ReportedAtUtc.ToUnixTimeMilliseconds()}|{report.CapturedBody}|{revSig}";
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    public async Task<TeamChatResult<ChatMessageViewDto>> ToggleReactionAsync(Principal actor, Guid channelId, Guid messageId, string rawReactionKey, CancellationToken ct = default)
    {
        // The key is normalized before taking the lock. Unknown keys return 400 with the allowed
        // list from ChatReactionKeys.All.
        if (!ChatReactionKeys.TryNormalize(rawReactionKey, out var key))
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(
                400,
                "INVALID_REACTION",
                "Reaction key must be one of: " + string.Join(", ", ChatReactionKeys.All) + ".");
        }

        // The UpdateAsync lambda can only return the document, so results and errors come out
        // through these captured locals.
        ChatChannelState? channel = null;
        ChatMessageState? target = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;

        // Serializes all chat writes. The finally block releases the lock even when the update
        // throws or is cancelled.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // A channel in another tenant is reported exactly like a missing one (404).
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                {
                    errStatus = 404;
                    errCode = "CHANNEL_NOT_FOUND";
                    errMsg = "Channel not found.";
                    // On each error branch the lambda returns the document without changing it.
                    return doc;
                }

                if (!IsMember(ch, actor.Id))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel membership required to react.";
                    return doc;
                }

                if (!doc.MessagesByChannel.TryGetValue(channelId, out var list) ||
                    list.FirstOrDefault(m => m.Id == messageId) is not { } msg)
                {
                    errStatus = 404;
                    errCode = "MESSAGE_NOT_FOUND";
                    errMsg = "Message not found.";
                    return doc;
                }

                if (msg.IsDeleted)
                {
                    errStatus = 400;
                    errCode = "MESSAGE_DELETED";
                    errMsg = "Cannot react to a deleted message.";
                    return doc;
                }

                // Variants that share a base key are treated as one reaction slot per user.
                var baseKey = ChatReactionKeys.GetBaseKey(key);
                var wasSelected = false;
                // Toggle-off path: if the actor already chose this exact key, they are removed,
                // and the key is dropped once it has no pickers left.
                if (msg.Reactions.TryGetValue(key, out var existingPicker) && existingPicker.Remove(actor.Id))
                {
                    wasSelected = true;
                    if (existingPicker.Count == 0)
                    {
                        msg.Reactions.Remove(key);
                    }
                }

                // Toggle-on path: the actor is first removed from other keys with the same base.
                // For example, switching from variant A to variant B of one base removes them from
                // A, prunes A if empty, then adds them to B.
                if (!wasSelected)
                {
                    List<string>? pruneKeys = null;
                    foreach (var pair in msg.Reactions)
                    {
                        if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (string.Equals(ChatReactionKeys.GetBaseKey(pair.Key), baseKey, StringComparison.OrdinalIgnoreCase) &&
                            pair.Value.Remove(actor.Id) &&
                            pair.Value.Count == 0)
                        {
                            (pruneKeys ??= new List<string>()).Add(pair.Key);
                        }
                    }

                    // Keys are removed after the loop because the dictionary cannot be modified
                    // while it is being enumerated.
                    if (pruneKeys != null)
                    {
                        foreach (var pk in pruneKeys)
                        {
                            msg.Reactions.Remove(pk);
                        }
                    }

                    if (!msg.Reactions.TryGetValue(key, out var voteList))
                    {
                        voteList = new List<Guid>();
                        msg.Reactions[key] = voteList;
                    }

                    // Guards against adding the same principal twice to one key.
                    if (!voteList.Contains(actor.Id))
                    {
                        voteList.Add(actor.Id);
                    }
                }

                channel = ch;
                target = msg;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        // If the lambda set no error but also captured nothing, the result still becomes a 404.
        if (errStatus != 0 || target == null || channel == null)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Reaction failed.");
        }

        // The view is built from the mutated message object after the lock is released. It is
        // broadcast and also returned to the caller.
        var view = ToMessageView(target, actor.Id);
        await BroadcastToChannelAsync(channel, "ChatReactionUpdated", new
        {
            channelId,
            messageId,
            reactions = view.Reactions
        }, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    public async Task<TeamChatResult<ChatMessageViewDto>> SetMessagePinnedAsync(Principal actor, Guid channelId, Guid messageId, bool pinned, CancellationToken ct = default)
    {
        ChatChannelState? channel = null;
        ChatMessageState? target = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        // The timestamp is taken before waiting on the lock, so PinnedAtUtc reflects request time
        // rather than commit time.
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

                if (!IsMember(ch, actor.Id))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "Channel membership required.";
                    return doc;
                }

                if (!doc.MessagesByChannel.TryGetValue(channelId, out var list) ||
                    list.FirstOrDefault(m => m.Id == messageId) is not { } msg)
                {
                    errStatus = 404;
                    errCode = "MESSAGE_NOT_FOUND";
                    errMsg = "Message not found.";
                    return doc;
                }

                if (msg.IsDeleted)
                {
                    errStatus = 400;
                    errCode = "MESSAGE_DELETED";
                    errMsg = "Cannot pin a deleted message.";
                    return doc;
                }

                msg.IsPinned = pinned;
                // Unpinning clears both the pin time and the pinning principal along with the
                // flag.
                msg.PinnedAtUtc = pinned ? now : null;
                msg.PinnedByPrincipalId = pinned ? actor.Id : null;
                channel = ch;
                target = msg;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || target == null || channel == null)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Pin update failed.");
        }

        var view = ToMessageView(target, actor.Id);
        // The full message view is broadcast so clients can show the pinned message without
        // another fetch.
        await BroadcastToChannelAsync(channel, "ChatMessagePinned", new
        {
            channelId,
            messageId,
            pinned,
            message = view
        }, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    public async Task<TeamChatResult<ChatReadCursorState>> UpdateReadCursorAsync(
        Principal actor,
        Guid channelId,
        Guid? lastReadMessageId = null,
        DateTimeOffset? lastReadAtUtc = null,
        CancellationToken ct = default,
        Guid? unreadFromMessageId = null)
    {
        ChatChannelState? channel = null;
        ChatReadCursorState? saved = null;
        int errStatus = 0;
        string? errCode = null;
        string? errMsg = null;
        var now = _utcNow();

        // Runs the async access check on the current snapshot before locking. It only applies when
        // the channel exists in the actor's tenant; otherwise the lambda below reports 404. Access
        // is checked again synchronously inside the lock.
        if (_state.Current.Channels.TryGetValue(channelId, out var acc) &&
            acc.TenantId == actor.TenantId &&
            !await CanViewChannelAsync(acc, actor, null, ct).ConfigureAwait(false))
        {
            return TeamChatResult<ChatReadCursorState>.Fail(403, "FORBIDDEN", "No access to this channel.");
        }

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

                if (!CanViewChannel(ch, actor.Id))
                {
                    errStatus = 403;
                    errCode = "FORBIDDEN";
                    errMsg = "No access to this channel.";
                    return doc;
                }

                var key = BuildCursorKey(channelId, actor.Id);
                // Mark-unread path: the cursor is placed 1 ms before the anchor's creation with no
                // last-read message. For example, an anchor at 10:00:00.500 gives 10:00:00.499. A
                // missing or deleted anchor yields 404, and this path overwrites any existing
                // cursor.
                if (unreadFromMessageId is { } ufm && ufm != Guid.Empty)
                {
                    ChatMessageState? anchor = null;
                    if (doc.MessagesByChannel.TryGetValue(channelId, out var traverseList))
                    {
                        anchor = traverseList.FirstOrDefault(m => m.Id == ufm && !m.IsDeleted);
                    }

                    if (anchor == null)
                    {
                        errStatus = 404;
                        errCode = "MESSAGE_NOT_FOUND";
                        errMsg = "Message not found.";
                        return doc;
                    }

                    var epsilon = anchor.CreatedAtUtc.AddMilliseconds(-1);
                    saved = new ChatReadCursorState
                    {
                        ChannelId = channelId,
                        PrincipalId = actor.Id,
                        LastReadMessageId = null,
                        LastReadAtUtc = epsilon,
                        UnreadFromMessageId = anchor.Id
                    };
                    doc.ReadCursors[key] = saved;
                    channel = ch;
                    return doc;
                }

                // By default the cursor moves to the supplied time or to now.
                var effectiveLastRead = lastReadAtUtc ?? now;
                var effectiveLastReadMessageId = lastReadMessageId;

                if (doc.MessagesByChannel.TryGetValue(channelId, out var messageList) && messageList.Count > 0)
                {
                    // An explicit message id takes that message's creation time. If the id is not
                    // found, the id is still stored with the supplied time or now.
                    if (lastReadMessageId is { } mid)
                    {
                        var msg = messageList.FirstOrDefault(m => m.Id == mid);
                        if (msg != null)
                        {
                            effectiveLastRead = msg.CreatedAtUtc;
                        }
                    }
                    else if (lastReadAtUtc == null)
                    {
                        // With neither an id nor a time, the final list element is marked read.
                        // Its time is the later of its creation and now.
                        var last = messageList[^1];
                        effectiveLastReadMessageId = last.Id;
                        effectiveLastRead = last.CreatedAtUtc < now ? now : last.CreatedAtUtc;
                    }
                }

                // Cursors only move forward. An existing normal cursor later than the new time is
                // kept; for example, an existing 10:05 beats a new 10:03. A cursor in mark-unread
                // mode is always replaced.
                if (doc.ReadCursors.TryGetValue(key, out var existingCurs) && existingCurs.UnreadFromMessageId == null &&
                    existingCurs.LastReadAtUtc > effectiveLastRead)
                {
                    saved = existingCurs;
                    channel = ch;
                    return doc;
                }

                saved = new ChatReadCursorState
                {
                    ChannelId = channelId,
                    PrincipalId = actor.Id,
                    LastReadMessageId = effectiveLastReadMessageId,
                    LastReadAtUtc = effectiveLastRead,
                    UnreadFromMessageId = null
                };
                doc.ReadCursors[key] = saved;
                channel = ch;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        if (errStatus != 0 || saved == null || channel == null)
        {
            return TeamChatResult<ChatReadCursorState>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Read cursor update failed.");
        }

        // Broadcasts only when a hub is configured. The update goes to the channel and also to the
        // actor's own user group.
        if (_chatHub != null)
        {
            var payload = new
            {
                channelId,
                principalId = actor.Id,
                lastReadMessageId = saved.LastReadMessageId,
                lastReadAtUtc = saved.LastReadAtUtc
            };
            await BroadcastToChannelAsync(channel, "ChatReadCursorUpdated", payload, ct).ConfigureAwait(false);
            await TrySendToGroupAsync(TeamChatHub.UserGroup(actor.Id), "ChatReadCursorUpdated", payload, ct).ConfigureAwait(false);
        }
        return TeamChatResult<ChatReadCursorState>.Ok(saved);
    }
}
