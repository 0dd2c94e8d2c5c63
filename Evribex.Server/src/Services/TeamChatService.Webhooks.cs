/*
 * Serves the Team-Chat side features that sit beside normal messaging. These are scheduled-message
 * views, a personal activity feed, per-channel incoming webhooks and link previews. Reads work on
 * the immutable `_state.Current` snapshot. Every mutation runs inside `_state.UpdateAsync` while
 * holding `_writeLock`, and the update lambda reports failures through captured locals that are
 * checked after the lock is released. A webhook token is issued once in plaintext at creation and
 * afterwards matched only by its SHA-256 hash. Posting through a webhook goes through token
 * lookup, a per-webhook in-memory rate window, payload shaping, the locked append and a broadcast.
 * Link previews resolve redirects by hand, re-check each hop with `IsPublicHostSafeAsync`, and
 * cache both hits and misses in `_linkPreviewCache`.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Domain;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.AspNetCore.StaticFiles;

namespace Evribex.Server.Services;

/// <summary>
/// Ancillary Team-Chat features of <see cref="TeamChatService"/>:
/// <list type="bullet">
/// <item>Per-channel incoming webhooks for automations.</item>
/// <item>Cross-channel personal activity feed (@mentions, replies,
/// important messages, meetings, reactions on own messages).</item>
/// <item>Bounded, cached <see cref="ChatLinkPreviewDto"/> fetch that refuses
/// private or local destinations.</item>
/// </list>
/// </summary>
public sealed partial class TeamChatService
{
    // ------------------------------------------------------------------ Scheduled messages

    private static ChatScheduledMessageViewDto ToScheduledView(TeamChatStoreDocument doc, ChatScheduledMessageState s, Guid actorId)
    {
        // When the scheduled message points at a channel that no longer exists, the view gets an
        // empty title instead of failing.
        var channel = doc.Channels.TryGetValue(s.ChannelId, out var ch)
            ? ResolveChannelDisplayTitle(ch, actorId)
            : string.Empty;
        // Attachments are exposed only as a count; the file node ids stay in the state object.
        return new ChatScheduledMessageViewDto(
            s.Id, s.ChannelId, channel, s.Body, s.AttachmentFileNodeIds.Count,
            s.Importance, s.ThreadRootMessageId, s.ScheduledSendAtUtc, s.CreatedAtUtc);
    }

    // ------------------------------------------------------------------ Activity feed

    // Builds a personal cross-channel "unread items" feed without a per-user
    // inbox document (keeps the cluster document flat). The feed is derived
    // from the member's channels, the per-channel read cursor and the message
    // rows themselves. Item ids are deterministic per (message, reason) so the
    // UI can key and de-duplicate them.
    public TeamChatResult<IReadOnlyList<ChatActivityItemDto>> ListActivityFeed(Principal actor, int limit = 50)
    {
        // One snapshot is captured up front so the whole feed is built from a single consistent
        // view, even if writes happen meanwhile.
        var snapshot = _state.Current;
        if (!GetEffectiveSettings(actor.TenantId).Enabled)
        {
            return TeamChatResult<IReadOnlyList<ChatActivityItemDto>>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        }

        var items = new List<ChatActivityItemDto>();
        // Out-of-range limits are pulled into 1..100, so a limit of 0 yields 1 item and 500 yields
        // 100.
        var take = Math.Clamp(limit, 1, 100);

        // Only channels of the actor's tenant that are not archived and list the actor as a member
        // contribute items.
        foreach (var channel in snapshot.Channels.Values.Where(c => c.TenantId == actor.TenantId && !c.IsArchived && IsMember(c, actor.Id)))
        {
            if (!snapshot.MessagesByChannel.TryGetValue(channel.Id, out var history) || history.Count == 0)
            {
                continue;
            }
            // A missing cursor leaves `cursor` null, so `lastReadAt` falls back to
            // `DateTimeOffset.MinValue` and every message by someone else counts as unread.
            snapshot.ReadCursors.TryGetValue(BuildCursorKey(channel.Id, actor.Id), out var cursor);
            var lastReadAt = cursor?.LastReadAtUtc ?? DateTimeOffset.MinValue;
            var channelTitle = ResolveChannelDisplayTitle(channel, actor.Id);
            // Maps member id to a display label for reaction items, using the email when the
            // display name is blank.
            var memberMap = channel.Members.ToDictionary(m => m.PrincipalId, m => string.IsNullOrWhiteSpace(m.DisplayName) ? m.Email : m.DisplayName);
            // Collects the actor's own message ids so replies inside threads the actor started can
            // be detected below.
            var ownMessageIds = history.Where(m => m.AuthorPrincipalId == actor.Id).Select(m => m.Id).ToHashSet();

            foreach (var m in history)
            {
                if (m.IsDeleted)
                {
                    continue;
                }
                // The actor's own messages are never unread, whatever their timestamp.
                var unread = m.AuthorPrincipalId != actor.Id && m.CreatedAtUtc > lastReadAt;
                // Preview text falls back in order: collapsed body clipped to 140 chars, then poll
                // question, then first attachment file name, then empty.
                var preview = !string.IsNullOrWhiteSpace(m.Body)
                    ? Clip(WhitespaceCollapseRegex().Replace(m.Body.Trim(), " "), 140)
                    : m.Poll != null ? m.Poll.Question
                    : m.Attachments.Count > 0 ? m.Attachments[0].FileName
                    : string.Empty;

                // The checks below are independent, so one message can yield several items (e.g. a
                // mention that is also urgent). Their distinct id prefixes keep them separate
                // keys.
                if (m.AuthorPrincipalId != actor.Id && m.Mentions.Any(x => x.PrincipalId == actor.Id))
                {
                    items.Add(new ChatActivityItemDto($"mention:{m.Id:N}", "mention", channel.Id, channelTitle, channel.Kind, m.Id, m.AuthorPrincipalId, m.AuthorName, preview, null, m.Importance, m.CreatedAtUtc, unread));
                }
                // Counts as a reply when the message quotes one of the actor's messages or sits in
                // a thread whose root the actor wrote.
                if (m.AuthorPrincipalId != actor.Id && (m.ReplyTo?.AuthorPrincipalId == actor.Id || (m.ThreadRootMessageId is { } root && ownMessageIds.Contains(root))))
                {
                    // A thread reply points at the thread root rather than the reply itself, so
                    // the UI opens the thread; a plain quote reply points at the message.
                    items.Add(new ChatActivityItemDto($"reply:{m.Id:N}", m.ThreadRootMessageId is null ? "reply" : "thread_reply", channel.Id, channelTitle, channel.Kind, m.ThreadRootMessageId ?? m.Id, m.AuthorPrincipalId, m.AuthorName, preview, null, m.Importance, m.CreatedAtUtc, unread));
                }
                if (m.AuthorPrincipalId != actor.Id && (m.Importance is "important" or "urgent"))
                {
                    items.Add(new ChatActivityItemDto($"imp:{m.Id:N}", "important", channel.Id, channelTitle, channel.Kind, m.Id, m.AuthorPrincipalId, m.AuthorName, preview, null, m.Importance, m.CreatedAtUtc, unread));
                }
                // Meeting items replace the text preview with provider name and room name.
                if (m.AuthorPrincipalId != actor.Id && m.Meeting is not null)
                {
                    items.Add(new ChatActivityItemDto($"call:{m.Id:N}", "meeting", channel.Id, channelTitle, channel.Kind, m.Id, m.AuthorPrincipalId, m.AuthorName, m.Meeting.ProviderDisplayName + ": " + m.Meeting.RoomName, null, m.Importance, m.CreatedAtUtc, unread));
                }
                // Reactions on the member's OWN messages (only last reactor per emoji, not self)
                if (m.AuthorPrincipalId == actor.Id && m.Reactions.Count > 0)
                {
                    // One item is produced per emoji key, so the item id includes the emoji to
                    // stay unique per message.
                    foreach (var kv in m.Reactions)
                    {
                        // The actor's own reactions are removed; an emoji reacted only by the
                        // actor yields no item.
                        var reactors = kv.Value.Where(pid => pid != actor.Id).ToList();
                        if (reactors.Count == 0)
                        {
                            continue;
                        }
                        // The last entry in the list is taken as the most recent reactor. Example:
                        // reactors [A, self, B, C] filter to [A, B, C], giving C with label "C
                        // (+2)".
                        var lastReactor = reactors[^1];
                        // Reactors who are no longer channel members fall back to a fixed
                        // placeholder label.
                        var name = memberMap.TryGetValue(lastReactor, out var n) ? n : "Kollege";
                        if (reactors.Count > 1)
                        {
                            name += $" (+{reactors.Count - 1})";
                        }
                        // Reaction items are never flagged unread, always carry "normal"
                        // importance, and use the edit time when present so they sort near the
                        // latest change.
                        items.Add(new ChatActivityItemDto($"react:{m.Id:N}:{kv.Key}", "reaction", channel.Id, channelTitle, channel.Kind, m.Id, lastReactor, name, preview, kv.Key, "normal", m.EditedAtUtc ?? m.CreatedAtUtc, false));
                    }
                }
            }
        }

        // Items from all channels are collected first and then sorted newest first, so truncation
        // keeps the globally newest entries, not the first channels visited.
        return TeamChatResult<IReadOnlyList<ChatActivityItemDto>>.Ok(
            items.OrderByDescending(x => x.CreatedAtUtc).Take(take).ToArray());
    }

    // ------------------------------------------------------------------ Incoming Webhooks

    // Webhooks are managed by channel owner/admin. The plaintext token is only
    // returned once on create; persistence stores a SHA-256 hash + 8-char
    // prefix so the UI can show the prefix without ever exposing the secret.
    public TeamChatResult<IReadOnlyList<ChatWebhookViewDto>> ListChannelWebhooks(Principal actor, Guid channelId)
    {
        // A channel of another tenant is reported exactly like a missing one (404), so its
        // existence is not revealed.
        var snapshot = _state.Current;
        if (!snapshot.Channels.TryGetValue(channelId, out var channel) || channel.TenantId != actor.TenantId)
        {
            return TeamChatResult<IReadOnlyList<ChatWebhookViewDto>>.Fail(404, "CHANNEL_NOT_FOUND", "Channel not found.");
        }
        // Direct-message channels never have webhooks, and listing requires the same manage rights
        // as creating.
        if (channel.Kind == "dm" || !CanManageChannel(channel, actor))
        {
            return TeamChatResult<IReadOnlyList<ChatWebhookViewDto>>.Fail(403, "FORBIDDEN", "Channel owner or admin permissions required.");
        }
        // Older documents may lack the webhook dictionary; it is treated as empty.
        snapshot.Webhooks ??= new Dictionary<Guid, ChatIncomingWebhookState>();
        var result = snapshot.Webhooks.Values
            .Where(w => w.TenantId == actor.TenantId && w.ChannelId == channelId && !w.IsRevoked)
            .OrderByDescending(w => w.CreatedAtUtc)
            .Select(ToWebhookView)
            .ToArray();
        return TeamChatResult<IReadOnlyList<ChatWebhookViewDto>>.Ok(result);
    }

    /// <summary>
    /// Creates a webhook and returns the only copy of its plaintext token along with the posting
    /// path built from it.
    /// </summary>
    public async Task<TeamChatResult<ChatWebhookCreatedDto>> CreateChannelWebhookAsync(Principal actor, Guid channelId, CreateChatWebhookRequest request, CancellationToken ct = default)
    {
        var settings = GetEffectiveSettings(actor.TenantId);
        if (!settings.Enabled)
        {
            return TeamChatResult<ChatWebhookCreatedDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        }
        // The name goes through the same normalization as channel names before the 2-character
        // minimum is checked.
        var name = NormalizeChannelName(request.Name);
        if (name.Length < 2)
        {
            return TeamChatResult<ChatWebhookCreatedDto>.Fail(400, "INVALID_WEBHOOK_NAME", "Webhook name must be at least 2 characters.");
        }
        // 32 random bytes -> base64url token, prefix 8 chars kept for display.
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes give 44 base64 chars with one '=' pad; URL-safe substitution and trimming leave
        // a 43-char token, which fits the 16..128 range that the posting method accepts.
        var token = Convert.ToBase64String(tokenBytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
        // Only the lowercase 64-char hex SHA-256 of the token is persisted; the posting method
        // hashes the presented token the same way to find it.
        var hashHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        // The first 8 token chars are stored as a display hint so owners can tell webhooks apart.
        var prefix = token[..8];
        var now = _utcNow();
        // Token work happens before the lock. Results and errors leave the update lambda through
        // these captured locals.
        ChatIncomingWebhookState? created = null;
        int errStatus = 0;
        string? errCode = null, errMsg = null;
        // The lock is awaited before the try so `Release` in finally only runs once it was
        // actually acquired.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                // Channel existence and permissions are re-checked inside the lock against the
                // live document, since the caller's earlier view may be stale.
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                {
                    errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Channel not found."; return doc;
                }
                if (ch.Kind == "dm" || ch.IsArchived || !CanManageChannel(ch, actor))
                {
                    errStatus = 403; errCode = "FORBIDDEN"; errMsg = "Channel owner or admin permissions required."; return doc;
                }
                // Soft-cap: 15 active webhooks per channel keeps documents bounded.
                doc.Webhooks ??= new Dictionary<Guid, ChatIncomingWebhookState>();
                // The cap counts every non-revoked webhook of the channel; revoked ones keep their
                // entries but do not count, so revoking frees a slot.
                var activeCount = doc.Webhooks.Values.Count(w => w.ChannelId == channelId && !w.IsRevoked);
                if (activeCount >= 15)
                {
                    errStatus = 400; errCode = "WEBHOOK_LIMIT_REACHED"; errMsg = "Maximum 15 active webhooks per channel."; return doc;
                }
                created = new ChatIncomingWebhookState
                {
                    Id = Guid.CreateVersion7(),
                    TenantId = actor.TenantId,
                    ChannelId = channelId,
                    Name = name,
                    TokenPrefix = prefix,
                    TokenSha256Hex = hashHex,
                    CreatedByPrincipalId = actor.Id,
                    CreatedByName = SharingService.DisplayNameOf(actor),
                    CreatedAtUtc = now
                };
                doc.Webhooks[created.Id] = created;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        // A null `created` without an error code falls back to 403 in the next line.
        if (errStatus != 0 || created is null)
        {
            return TeamChatResult<ChatWebhookCreatedDto>.Fail(errStatus == 0 ? 403 : errStatus, errCode ?? "ERROR", errMsg ?? "Webhook creation failed.");
        }
        // The audit entry records only name and id, never the token.
        _audit?.Record(actor.Name, "TeamChat.WebhookCreated", channelId.ToString("D"), (System.Net.IPAddress?)null, $"Webhook={created.Name} ({created.Id})");
        // The view DTO carries only the prefix; the raw token appears solely in this response.
        return TeamChatResult<ChatWebhookCreatedDto>.Ok(new ChatWebhookCreatedDto(ToWebhookView(created), token, "/api/chat-webhooks/" + token));
    }

    /// <summary>
    /// Revocation is soft. It sets `IsRevoked` and keeps the entry, so usage counters stay visible
    /// in the document while listing and posting skip it.
    /// </summary>
    public async Task<TeamChatResult<bool>> DeleteChannelWebhookAsync(Principal actor, Guid channelId, Guid webhookId, CancellationToken ct = default)
    {
        int errStatus = 0;
        string? errCode = null, errMsg = null;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(channelId, out var ch) || ch.TenantId != actor.TenantId)
                {
                    errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Channel not found."; return doc;
                }
                // Unlike creation, this check does not reject DM or archived channels, so webhooks
                // on archived channels can still be revoked.
                if (!CanManageChannel(ch, actor))
                {
                    errStatus = 403; errCode = "FORBIDDEN"; errMsg = "Channel owner or admin permissions required."; return doc;
                }
                doc.Webhooks ??= new Dictionary<Guid, ChatIncomingWebhookState>();
                // A webhook id from another channel, or one already revoked, gives 404, so a
                // repeated delete of the same id fails the second time.
                if (!doc.Webhooks.TryGetValue(webhookId, out var w) || w.ChannelId != channelId || w.IsRevoked)
                {
                    errStatus = 404; errCode = "WEBHOOK_NOT_FOUND"; errMsg = "Webhook not found."; return doc;
                }
                w.IsRevoked = true;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        if (errStatus != 0)
        {
            return TeamChatResult<bool>.Fail(errStatus, errCode ?? "ERROR", errMsg ?? "Delete failed.");
        }
        _audit?.Record(actor.Name, "TeamChat.WebhookRevoked", channelId.ToString("D"), (System.Net.IPAddress?)null, $"WebhookId={webhookId}");
        return TeamChatResult<bool>.Ok(true);
    }

    // Public POST endpoint for automations (no Bearer token; token is in URL).
    // Rate limit: 30 messages per 60s per webhook id (in-memory deque).
    public async Task<TeamChatResult<ChatMessageViewDto>> PostIncomingWebhookAsync(string token, IncomingWebhookPostRequest request, CancellationToken ct = default)
    {
        // The token comes from the URL path and is the only credential; a null token is treated as
        // empty and rejected by the length check.
        var normalizedToken = (token ?? string.Empty).Trim();
        // The bounds reject obviously malformed input before any hashing; issued tokens are 43
        // chars.
        if (normalizedToken.Length < 16 || normalizedToken.Length > 128)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(401, "INVALID_WEBHOOK_TOKEN", "Invalid webhook token.");
        }
        // The presented token is hashed exactly as at creation, so matching compares hashes and
        // the plaintext never needs to be stored.
        var hashHex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedToken))).ToLowerInvariant();
        var probeBytes = Encoding.ASCII.GetBytes(hashHex);
        var snapshot = _state.Current;
        ChatIncomingWebhookState? matched = null;
        // All webhooks of all tenants are scanned linearly; the tenant and channel come from
        // whichever entry matches.
        foreach (var w in (snapshot.Webhooks ?? new Dictionary<Guid, ChatIncomingWebhookState>()).Values)
        {
            if (w.IsRevoked || w.TokenSha256Hex.Length != hashHex.Length)
            {
                continue;
            }
            var storedBytes = Encoding.ASCII.GetBytes(w.TokenSha256Hex);
            // The constant-time comparison keeps timing from revealing how many leading hash
            // characters matched.
            if (CryptographicOperations.FixedTimeEquals(probeBytes, storedBytes))
            {
                matched = w;
                break;
            }
        }
        if (matched is null)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(401, "INVALID_WEBHOOK_TOKEN", "Invalid or revoked webhook token.");
        }

        // The enabled flag is checked for the webhook's own tenant, since there is no signed-in
        // principal here.
        var settings = GetEffectiveSettings(matched.TenantId);
        if (!settings.Enabled)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(403, "CHAT_DISABLED", "Team-Chat is disabled.");
        }

        // Cheap rate-limit: per-webhook deque of timestamps < 60s
        var now = _utcNow();
        // Windows live in process memory keyed by webhook id, so they reset on restart and are not
        // shared between server instances.
        var window = _webhookRateWindows.GetOrAdd(matched.Id, _ => new ConcurrentQueue<DateTimeOffset>());
        // Timestamps are enqueued in arrival order, so expired entries older than one minute sit
        // at the front and are dropped from there.
        while (window.TryPeek(out var dq) && (now - dq) > TimeSpan.FromMinutes(1))
        {
            window.TryDequeue(out _);
        }
        // With 30 timestamps still inside the last minute the call is refused with 429 and not
        // recorded.
        if (window.Count >= 30)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(429, "RATE_LIMITED", "Webhook rate limit exceeded (max 30 messages/minute).");
        }
        // The slot is consumed before payload validation, so an empty or failing post still counts
        // toward the limit.
        window.Enqueue(now);

        // `Text` wins over `Body` whenever it has non-whitespace content.
        var rawBody = string.IsNullOrWhiteSpace(request.Text) ? (request.Body ?? string.Empty) : request.Text;
        var composed = (request.Title ?? string.Empty).Trim();
        // A title is prepended in bold on its own line. Example: Title "Build", Text "ok" gives
        // "**Build**\nok". A title alone is enough to pass the empty check.
        var body = (composed.Length > 0 ? $"**{composed}**\n" : "") + rawBody.Trim();
        if (body.Length == 0)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(400, "EMPTY_MESSAGE", "Webhook payload requires 'text' or 'body'.");
        }
        // Overlong payloads are cut to the tenant's maximum length rather than rejected.
        if (body.Length > settings.MaxMessageLength)
        {
            body = body[..settings.MaxMessageLength];
        }
        // When the sender name normalizes to empty, the webhook's own name becomes the author
        // label.
        var displayName = NormalizeChannelName(request.SenderName);
        if (displayName.Length == 0)
        {
            displayName = matched.Name;
        }
        var importance = ChatMessageImportance.Normalize(request.Importance);

        ChatChannelState? updatedCh = null;
        ChatMessageState? createdMsg = null;
        List<ChatMessageState>? channelMsgs = null;
        int errStatus = 0;
        string? errCode = null, errMsg = null;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _state.UpdateAsync(doc =>
            {
                if (!doc.Channels.TryGetValue(matched.ChannelId, out var ch) || ch.TenantId != matched.TenantId)
                {
                    errStatus = 404; errCode = "CHANNEL_NOT_FOUND"; errMsg = "Target channel no longer exists."; return doc;
                }
                if (ch.IsArchived)
                {
                    errStatus = 400; errCode = "CHANNEL_ARCHIVED"; errMsg = "Target channel is archived."; return doc;
                }
                // A channel with no history yet gets its message list created here.
                if (!doc.MessagesByChannel.TryGetValue(ch.Id, out var msgs))
                {
                    msgs = new List<ChatMessageState>();
                    doc.MessagesByChannel[ch.Id] = msgs;
                }
                // Webhook messages use `Guid.Empty` as author id plus a webhook flag and name, so
                // they belong to no channel member.
                var msg = new ChatMessageState
                {
                    Id = Guid.CreateVersion7(),
                    ChannelId = ch.Id,
                    TenantId = ch.TenantId,
                    AuthorPrincipalId = Guid.Empty,
                    AuthorEmail = "webhook@evribex.local",
                    AuthorName = displayName,
                    Body = body,
                    Importance = importance,
                    IsWebhookMessage = true,
                    WebhookName = matched.Name,
                    CreatedAtUtc = now
                };
                msgs.Add(msg);
                // Oldest messages are dropped from the front to keep the per-channel maximum.
                // Example: max 1000 and 1001 messages removes one entry at index 0.
                if (msgs.Count > settings.MaxMessagesPerChannel)
                {
                    msgs.RemoveRange(0, msgs.Count - settings.MaxMessagesPerChannel);
                }
                ch.UpdatedAtUtc = now;
                // Usage stats are updated on the stored entry inside the same locked update as the
                // message append.
                if (doc.Webhooks is not null && doc.Webhooks.TryGetValue(matched.Id, out var stored))
                {
                    stored.LastUsedAtUtc = now;
                    stored.MessageCount += 1;
                }
                updatedCh = ch;
                channelMsgs = msgs;
                createdMsg = msg;
                return doc;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
        // Any failure inside the lambda, or a missing result, ends here; without a status code the
        // fallback is 404.
        if (errStatus != 0 || updatedCh is null || createdMsg is null)
        {
            return TeamChatResult<ChatMessageViewDto>.Fail(errStatus == 0 ? 404 : errStatus, errCode ?? "ERROR", errMsg ?? "Webhook post failed.");
        }
        // The view is built with `Guid.Empty` as viewer, and the broadcast runs after the lock is
        // released so listeners are not served while writes are blocked.
        var view = ToMessageView(createdMsg, Guid.Empty, channelMsgs!);
        await BroadcastMessageCreatedAsync(updatedCh!, view, ct).ConfigureAwait(false);
        return TeamChatResult<ChatMessageViewDto>.Ok(view);
    }

    /// <summary>
    /// Maps stored state to the listing view; hash and plaintext token are never part of it.
    /// </summary>
    private static ChatWebhookViewDto ToWebhookView(ChatIncomingWebhookState w) =>
        new(w.Id, w.ChannelId, w.Name, w.TokenPrefix, w.CreatedByName, w.CreatedAtUtc, w.LastUsedAtUtc, w.MessageCount);

    // ------------------------------------------------------------------ Link preview

    // Cached bounded fetch. The host, and every redirect target, must pass
    // IsPublicHostSafeAsync; private, metadata and local destinations are refused.
    public async Task<TeamChatResult<ChatLinkPreviewDto>> FetchLinkPreviewAsync(string rawUrl, CancellationToken ct = default)
    {
        // Only absolute http/https URLs without user-info are accepted; anything else is rejected
        // before the cache or the network is touched.
        if (string.IsNullOrWhiteSpace(rawUrl) || !Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            return TeamChatResult<ChatLinkPreviewDto>.Fail(400, "INVALID_URL", "Only public http/https URLs are supported.");
        }
        // The normalized absolute URI is the cache key, so spellings that normalize to the same
        // URI share an entry.
        var cacheKey = uri.AbsoluteUri;
        var now = _utcNow();
        // Entries are (preview or null, expiry); an expired entry is ignored and the URL is
        // fetched again.
        if (_linkPreviewCache.TryGetValue(cacheKey, out var cached) && cached.Item2 > now)
        {
            // Cached negative result (null) is interpreted as "no preview /
            // unreachable" and returned as a soft 404 so the UI can fall
            // back to title-from-URL instead of repeated fetches.
            return cached.Item1 is null
                ? TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "No preview metadata available.")
                : TeamChatResult<ChatLinkPreviewDto>.Ok(cached.Item1);
        }

        if (!await IsPublicHostSafeAsync(uri, ct).ConfigureAwait(false))
        {
            // Not cached: the SSRF guard outcome depends on the host and may
            // change between calls (policy, DNS). Cheap per-call re-check
            // keeps the answer fresh.
            return TeamChatResult<ChatLinkPreviewDto>.Fail(400, "URL_BLOCKED", "Private or local addresses are blocked.");
        }

        try
        {
            // Redirects are walked manually so that every hop is re-checked
            // against the SSRF guard; at most 3 redirects are followed.
            Uri currentUri = uri;
            HttpResponseMessage? response = null;
            // Hops 0..3 allow up to four requests, i.e. three redirects. If the fourth response is
            // still a redirect, `response` stays null and the method returns the uncached "No
            // response" result.
            for (var hop = 0; hop <= 3; hop++)
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, currentUri);
                req.Headers.UserAgent.ParseAdd("evribex-LinkPreview/1.6");
                req.Headers.Accept.ParseAdd("text/html,application/xhtml+xml;q=0.9,*/*;q=0.1");
                // Only headers are awaited here, so a redirect or rejected response is disposed
                // without downloading its body.
                response = await LinkPreviewHttpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // A 3xx status without a Location header is not followed and is handled as a final
                // response.
                if (status is >= 300 and <= 399 && response.Headers.Location is { } loc)
                {
                    response.Dispose();
                    response = null;
                    // Relative Location values resolve against the current URI; the target must
                    // again be http/https and pass the host check, otherwise the whole preview
                    // fails with 400.
                    if (!Uri.TryCreate(currentUri, loc, out var nextUri) ||
                        (nextUri.Scheme != Uri.UriSchemeHttp && nextUri.Scheme != Uri.UriSchemeHttps) ||
                        !await IsPublicHostSafeAsync(nextUri, ct).ConfigureAwait(false))
                    {
                        return TeamChatResult<ChatLinkPreviewDto>.Fail(400, "URL_BLOCKED", "Redirect target is blocked.");
                    }
                    currentUri = nextUri;
                    continue;
                }
                break;
            }
            if (response is null)
            {
                return TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "No response.");
            }
            using (response)
            {
                // Non-success, non-HTML or metadata-less responses are cached as null so repeated
                // requests for the same URL return quickly.
                if (!response.IsSuccessStatusCode)
                {
                    CacheLinkPreview(cacheKey, null, now);
                    return TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "No preview available.");
                }
                var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? string.Empty;
                if (!contentType.Contains("html", StringComparison.Ordinal))
                {
                    CacheLinkPreview(cacheKey, null, now);
                    return TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "URL is not an HTML page.");
                }

                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // At most 128 KiB (131,072 bytes) are read; the loop stops at a full buffer or end
                // of stream, and the rest of the page is never downloaded.
                var buffer = new byte[131_072];
                var recv = 0;
                while (recv < buffer.Length)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(recv, buffer.Length - recv), ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    recv += read;
                }
                // The bytes are decoded as UTF-8 whatever charset the server declares; a multibyte
                // character cut at the buffer edge decodes as a replacement character.
                var html = Encoding.UTF8.GetString(buffer, 0, recv);

                // Each field tries OpenGraph first, then Twitter card tags, then a generic
                // fallback (title element or plain description meta).
                var title = ExtractMetaContent(html, "og:title") ?? ExtractMetaContent(html, "twitter:title") ?? ExtractHtmlTitle(html) ?? string.Empty;
                var description = ExtractMetaContent(html, "og:description") ?? ExtractMetaContent(html, "twitter:description") ?? ExtractMetaContent(html, "description") ?? string.Empty;
                var siteName = ExtractMetaContent(html, "og:site_name");
                var image = ExtractMetaContent(html, "og:image") ?? ExtractMetaContent(html, "twitter:image");
                string? resolvedImage = null;
                // The image is resolved against the final URI after redirects and kept only when
                // the result is https.
                if (!string.IsNullOrWhiteSpace(image) && Uri.TryCreate(currentUri, image, out var imgUri) && imgUri.Scheme == Uri.UriSchemeHttps)
                {
                    resolvedImage = imgUri.AbsoluteUri;
                }
                // A page needs a title or a description to count as a preview; the image and site
                // name alone are not enough.
                if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description))
                {
                    CacheLinkPreview(cacheKey, null, now);
                    return TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "No OpenGraph metadata found.");
                }
                // The fields are HTML-decoded, trimmed and clipped to 160, 260 and 80 chars; URL
                // and host are those of the final redirect target.
                var preview = new ChatLinkPreviewDto(
                    currentUri.AbsoluteUri,
                    currentUri.Host,
                    Clip(WebUtility.HtmlDecode(title).Trim(), 160),
                    Clip(WebUtility.HtmlDecode(description).Trim(), 260),
                    string.IsNullOrWhiteSpace(siteName) ? null : Clip(WebUtility.HtmlDecode(siteName).Trim(), 80),
                    resolvedImage);
                CacheLinkPreview(cacheKey, preview, now);
                return TeamChatResult<ChatLinkPreviewDto>.Ok(preview);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network and parsing failures are cached as misses and reported as 404. Cancellation
            // is excluded by the filter and propagates to the caller uncached.
            _logger.LogDebug(ex, "Link preview fetch failed for {Host}.", uri.Host);
            CacheLinkPreview(cacheKey, null, now);
            return TeamChatResult<ChatLinkPreviewDto>.Fail(404, "NO_PREVIEW", "Link preview unavailable.");
        }
    }
}
