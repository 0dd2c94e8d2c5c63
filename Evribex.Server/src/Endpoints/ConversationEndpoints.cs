using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Server.Services.Crypto;

namespace Evribex.Server.Endpoints;

public static class ConversationEndpoints
{
    /// <summary>
    /// Hard cap on how many messages get rendered into a single conversation
    /// PDF. Stops a synthetic 10000-message thread from tying up the server
    /// thread that handles the download.
    /// </summary>
    private const int MaxPdfMessages = 200;

    /// <summary>
    /// Process-lived cache of computed conversation groupings, keyed by the
    /// inputs that decide them (see <see cref="ConversationCacheKey"/>).
    /// Because the key is the folder's HighestModSeq plus message counts, any
    /// change to a listing the user can see produces a new key, so a stale
    /// grouping can never be served; entries only go cold when superseded, and
    /// there is deliberately no TTL. Bounded as well, so a long-running server
    /// cannot accumulate entries without bound.
    /// </summary>
    private static readonly ConcurrentDictionary<ConversationCacheKey, CachedConversations> ConversationCache = new();

    /// <summary>
    /// Soft bound on the cache; once exceeded, a small batch of entries is
    /// dropped on the next store.
    /// </summary>
    private const int MaxConversationCacheEntries = 512;

    /// <summary>How many entries one over-budget store sheds.</summary>
    private const int ConversationCacheEvictBatch = 128;

    /// <summary>
    /// Writes a grouping to the cache, first shedding <see cref="ConversationCacheEvictBatch"/>
    /// entries once the budget is reached. <see cref="ConcurrentDictionary{TKey,TValue}"/>
    /// enumeration order is arbitrary, so the shed entries are effectively
    /// random — acceptable for a cache whose keys self-invalidate on any
    /// activity in the mailbox.
    /// </summary>
    private static void StoreConversationCache(
        ConversationCacheKey key,
        CachedConversations value)
    {
        // The count check and the eviction are not one atomic step. Concurrent stores can each
        // shed a batch or each skip it, so the budget holds only roughly.
        if (ConversationCache.Count >= MaxConversationCacheEntries)
        {
            var removed = 0;
            // Keys is a snapshot of the key set, so removing entries while looping over it is
            // allowed.
            foreach (var k in ConversationCache.Keys)
            {
                // Only successful removals count toward the batch, so a key already taken by
                // another thread does not use up the quota. At 512 entries one store sheds 128,
                // leaving 384 before the new entry is added.
                if (ConversationCache.TryRemove(k, out _) &&
                    ++removed >= ConversationCacheEvictBatch)
                    break;
            }
        }

        ConversationCache[key] = value;
    }

    /// <summary>
    /// Identity of a cached conversation listing. <see cref="FolderHighestModSeq"/>
    /// and the message counts cover every flag change and every message
    /// added, removed or expunged in the folder; the companion and trash
    /// mailboxes contribute their own change marker so those threads stay
    /// fresh too.
    /// </summary>
    private readonly record struct ConversationCacheKey(
        Guid PrincipalId,
        Guid MailboxId,
        bool IncludeSent,
        long FolderHighestModSeq,
        int FolderTotalCount,
        int FolderUnseenCount,
        Guid CompanionMailboxId,
        long CompanionHighestModSeq,
        int CompanionTotalCount,
        int CompanionUnseenCount,
        Guid TrashMailboxId,
        long TrashHighestModSeq,
        int TrashTotalCount);

    /// <summary>
    /// FolderRows is null when the grouping was built by the conversation resolve. The folder
    /// listing fills it on its first hit.
    /// </summary>
    private sealed record CachedConversations(
        IReadOnlyList<ConversationGroup> Groups,
        IReadOnlyList<object>? FolderRows);

    /// <summary>
    /// An absent companion or trash contributes Guid.Empty and zeros. A missing folder and one the
    /// caller may not read therefore give the same key.
    /// </summary>
    private static ConversationCacheKey BuildCacheKey(
        Guid principalId,
        Mailbox folder,
        bool includeSent,
        Mailbox? companion,
        Mailbox? trash) => new(
            principalId,
            folder.Id,
            includeSent,
            folder.HighestModSeq,
            folder.MessageCount,
            folder.UnseenCount,
            companion?.Id ?? Guid.Empty,
            companion?.HighestModSeq ?? 0,
            companion?.MessageCount ?? 0,
            companion?.UnseenCount ?? 0,
            trash?.Id ?? Guid.Empty,
            trash?.HighestModSeq ?? 0,
            trash?.MessageCount ?? 0);

    /// <summary>
    /// Projects conversation groups onto the folder-scoped list rows. The
    /// projection is a pure function of the grouping plus the folder, so it
    /// is memoized on the cached grouping too — the Select/Where fan-out over
    /// every message would otherwise dominate this path once the grouping
    /// itself is a cache hit.
    /// </summary>
    private static List<object> BuildFolderConversationRows(
        IReadOnlyList<ConversationGroup> groups,
        Guid folderId)
    {
        var rows = new List<object>(groups.Count);
        foreach (var group in groups)
        {
            var scoped = group.Messages.Where(m => m.MailboxId == folderId).ToList();
            // A conversation made only of companion or trash messages gets no row in this folder's
            // listing, so there can be fewer rows than groups.
            if (scoped.Count == 0) continue;
            // The row shows the last message of this folder, but `received` takes the last message
            // of the whole group, which may be a companion message such as the user's own reply.
            var latest = scoped[^1];
            rows.Add(new
            {
                conversationId = group.ConversationId,
                messageId = latest.Id,
                received = group.Messages[^1].InternalDateUtc,
                subject = latest.Subject,
                totalCount = group.Messages.Count,
                scopedCount = scoped.Count,
                unreadCount = scoped.Count(m =>
                    (m.Flags & MessageFlags.Seen) == 0 &&
                    (m.Flags & MessageFlags.Deleted) == 0),
                relatedMailboxIds = scoped
                    .Where(m =>
                        (m.Flags & MessageFlags.Seen) == 0 &&
                        (m.Flags & MessageFlags.Deleted) == 0)
                    .Select(m => m.Id)
                    .ToArray(),
                hasFlagged = scoped.Any(m => (m.Flags & MessageFlags.Flagged) != 0),
                hasAttachments = group.Messages.Any(m => m.HasAttachments),
                totalSizeBytes = group.Messages.Sum(m => m.SizeBytes),
                participants = Participants(group.Messages),
                memberMailboxIds = scoped.Select(m => m.Id).ToArray(),
                memberMessageIds = group.Messages.Select(m => m.Id).ToArray(),
                message = WebmailEndpoints.MapMessageListItem(latest)
            });
        }
        return rows;
    }

    public static void MapConversationEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/mail");

        g.MapGet("/folders/{mailboxId:guid}/conversations",
            async (
                Guid mailboxId,
                bool? includeSent,
                int? offset,
                int? limit,
                HttpContext http,
                IMailStore store,
                WebAuthnAndStepUpService auth,
                SharingService sharing,
                ConversationThreadingService threading,
                CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();

                var mb = await store.GetMailboxByIdAsync(mailboxId, ct);
                if (mb is null) return Results.NotFound();
                // Access is checked against the folder owner, so a folder shared by another
                // principal passes when the caller holds a read grant.
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, mb.PrincipalId, mb.Id, SharePermissions.Read, ct);
                if (denied is not null) return denied;

                var incSent = includeSent ?? true;

                // Trash is never asked for here, so this key equals the one
                // ResolveConversationAsync builds when deleted mail is off, and the two endpoints
                // share one cache entry for the same folder state.
                var (companion, _) = await ResolveCompanionAndTrashMailboxesAsync(
                    p, mb, incSent, false, store, sharing, ct);

                // Serve the folder-scoped rows from the cached grouping when
                // the folder still carries the state the grouping was built
                // from — the common case is the user's own refresh finding
                // nothing changed.
                var key = BuildCacheKey(p.Id, mb, incSent, companion, null);
                if (ConversationCache.TryGetValue(key, out var cached))
                {
                    IReadOnlyList<object> rows;
                    if (cached.FolderRows is not null)
                    {
                        rows = cached.FolderRows;
                    }
                    else
                    {
                        // A grouping first built by the conversation resolve
                        // lands here without rows. Projecting them once and
                        // remembering the result in the cache entry keeps the
                        // fan-out off every request after the first.
                        rows = BuildFolderConversationRows(cached.Groups, mb.Id);
                        // The entry comes from the conversation resolve and still has null rows.
                        // Reusing the same Groups through `with` attaches the projection without
                        // rebuilding the grouping.
                        ConversationCache[key] = cached with { FolderRows = rows };
                    }

                    // Without paging parameters the whole list is returned, and the response
                    // carries no totalCount, offset or limit.
                    if (offset is null && limit is null)
                        return Results.Ok(new { mailboxId = mb.Id, companionMailboxId = companion?.Id, items = rows });

                    // A negative offset is treated as 0.
                    var off = Math.Max(0, offset ?? 0);
                    // A missing limit means all rows (at least 1), and the result is clamped to
                    // 1..5000. For example, with 30 rows, offset 10 and no limit, lim is 30 and
                    // the page holds 20 rows; with 12000 rows and no limit, the page is capped at
                    // 5000.
                    var lim = Math.Clamp(limit ?? Math.Max(1, rows.Count), 1, 5000);
                    // An offset past the end gives an empty page, while totalCount still reports
                    // the full row count.
                    var page = off >= rows.Count
                        ? Array.Empty<object>()
                        : rows.Skip(off).Take(lim).ToArray();
                    return Results.Ok(new
                    {
                        mailboxId = mb.Id,
                        companionMailboxId = companion?.Id,
                        totalCount = rows.Count,
                        offset = off,
                        limit = lim,
                        items = page
                    });
                }

                var groupsComputed = await LoadAndThreadGroupsAsync(
                    mb, companion, null, threading, store, ct);
                var rowsComputed = BuildFolderConversationRows(groupsComputed, mb.Id);
                // The rows are stored with the grouping, so the next hit skips the projection.
                StoreConversationCache(key, new CachedConversations(groupsComputed, rowsComputed));

                if (offset is null && limit is null)
                    return Results.Ok(new { mailboxId = mb.Id, companionMailboxId = companion?.Id, items = rowsComputed });

                // This uses the same paging rules as the cache-hit branch above.
                var computedOffset = Math.Max(0, offset ?? 0);
                var computedLimit = Math.Clamp(limit ?? Math.Max(1, rowsComputed.Count), 1, 5000);
                var computedPage = computedOffset >= rowsComputed.Count
                    ? Array.Empty<object>()
                    : rowsComputed.Skip(computedOffset).Take(computedLimit).ToArray();
                return Results.Ok(new
                {
                    mailboxId = mb.Id,
                    companionMailboxId = companion?.Id,
                    totalCount = rowsComputed.Count,
                    offset = computedOffset,
                    limit = computedLimit,
                    items = computedPage
                });
            });

        g.MapGet("/messages/{messageId:guid}/conversation",
            async (Guid messageId,
                   bool? includeSent,
                   bool? includeDeleted,
                   HttpContext http,
                   IMailStore store,
                   WebAuthnAndStepUpService auth,
                   SharingService sharing,
                   ConversationThreadingService threading,
                   CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();

                // Sent mail is merged by default; deleted mail only on request.
                var resolved = await ResolveConversationAsync(messageId, includeSent ?? true, p, store, sharing, threading, ct, includeDeleted ?? false);
                if (resolved.Error is not null) return resolved.Error;

                var anchor = resolved.Anchor!;
                var group = resolved.Group!;
                var folder = resolved.Folder!;

                var trashId = resolved.TrashId;
                return Results.Ok(new
                {
                    conversationId = group.ConversationId,
                    messageId = anchor.Id,
                    mailboxId = folder.Id,
                    subject = group.Messages[^1].Subject,
                    participants = Participants(group.Messages),
                    firstDateUtc = group.Messages[0].InternalDateUtc,
                    lastDateUtc = group.Messages[^1].InternalDateUtc,
                    threadedMessages = group.Messages.Select(m =>
                    {
                        // True for messages that live in the anchor's own folder.
                        var scoped = m.MailboxId == folder.Id;
                        // This is true only for messages from the merged trash. TrashId is null
                        // unless deleted mail was requested, and then every message reports false.
                        var shown = trashId is { } t && m.MailboxId == t && folder.Id != t;
                        return new
                        {
                            isScoped = scoped,
                            isUiVisible = shown,
                            message = WebmailEndpoints.MapMessageListItem(m)
                        };
                    })
                });
            });

        // Full email body + attachment list for a message, rendered as a PDF
        // document. <c>includeSent</c> controls whether companion-folder
        // messages are folded into the conversation; defaults to true so the
        // PDF includes the user's own replies — a PDF download that drops
        // sent mail would be surprising.
        g.MapGet("/messages/{messageId:guid}/conversation/pdf",
            async (Guid messageId,
                   bool? includeSent,
                   string? lang,
                   int? tz,
                   HttpContext http,
                   IMailStore store,
                   IBlobStore blobs,
                   WebAuthnAndStepUpService auth,
                   SharingService sharing,
                   ConversationThreadingService threading,
                   CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();

                // Deleted mail is never merged into the PDF, because includeDeleted keeps its
                // default of false.
                var resolved = await ResolveConversationAsync(
                    messageId, includeSent ?? true, p, store, sharing, threading, ct);
                if (resolved.Error is not null) return resolved.Error;

                var group = resolved.Group!;

                // Cap the rendered set so a runaway conversation (auto-
                // generated thread, broadcast chain) can't tie up the server
                // thread this request runs on. Keep the most recent N — the
                // most recent context is what comes along when someone
                // forwards a thread.
                var toRender = group.Messages.Count <= MaxPdfMessages
                    ? group.Messages
                    : group.Messages.Skip(group.Messages.Count - MaxPdfMessages).ToList();

                var docs = new List<ConversationPdfMessage>();
                foreach (var meta in toRender)
                {
                    // A message whose blob is missing is skipped, and the PDF is built from the
                    // rest.
                    var doc = await LoadPdfMessageAsync(http, p, meta, blobs, ct);
                    if (doc is not null) docs.Add(doc);
                }
                // A 404 is returned only when no message at all could be loaded.
                if (docs.Count == 0) return Results.NotFound();

                // The subject comes from the first message of the full group, not the capped set,
                // with reply prefixes stripped. It stays the same whether or not the cap applied.
                var subject = ConversationThreadingService.StripReplyPrefixes(group.Messages[0].Subject);
                var bytes = ConversationPdfGenerator.Generate(subject, docs, lang ?? "de", tz ?? 0);
                // The headers are set before the file result is returned, so they go out with the
                // response.
                NoStore(http);
                return Results.File(bytes, "application/pdf", PdfFileName(subject, lang, conversation: true));
            });

        // Per-message PDF for the share popup. Validates read access through
        // the standard mailbox guard and serves the same layout the
        // conversation endpoint uses for each thread member, so a downloaded
        // PDF looks the same whether the user clicked "PDF" on a single email
        // or on a whole conversation.
        g.MapGet("/messages/{messageId:guid}/pdf",
            async (Guid messageId,
                   string? lang,
                   int? tz,
                   HttpContext http,
                   IMailStore store,
                   IBlobStore blobs,
                   WebAuthnAndStepUpService auth,
                   SharingService sharing,
                   CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();

                var meta = await store.GetMessageByIdAsync(messageId, ct);
                // A message with DeletedAtUtc set is answered like a missing one, matching
                // ResolveConversationAsync.
                if (meta is null || meta.DeletedAtUtc is not null) return Results.NotFound();
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId, SharePermissions.Read, ct);
                if (denied is not null) return denied;

                var doc = await LoadPdfMessageAsync(http, p, meta, blobs, ct);
                if (doc is null) return Results.NotFound();

                // The single-message PDF uses the subject as stored, without stripping reply
                // prefixes.
                var bytes = ConversationPdfGenerator.Generate(
                    doc.Subject, [doc], lang ?? "de", tz ?? 0);
                NoStore(http);
                return Results.File(bytes, "application/pdf", PdfFileName(doc.Subject, lang, conversation: false));
            });
    }

    /// <summary>
    /// Marks a response uncacheable.
    /// </summary>
    private static void NoStore(HttpContext http)
    {
        http.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        http.Response.Headers.Pragma = "no-cache";
    }

    /// <summary>
    /// When Error is set, the other fields are null; otherwise Anchor, Group and Folder are all
    /// set.
    /// </summary>
    private sealed record Resolved(
        IResult? Error, MailMessageMeta? Anchor, ConversationGroup? Group, Mailbox? Folder,
        // Deleted-items mailbox threaded in, or null. Lets callers mark
        // member messages that live there as conversation members.
        Guid? TrashId = null);

    /// <summary>
    /// Shared auth + mailbox-access + threading resolution used by both the
    /// JSON conversation endpoint and the PDF download. Turns the per-message
    /// "find my conversation" lookup into a cheap read of a cached grouping
    /// keyed by the folder state.
    /// </summary>
    private static async Task<Resolved> ResolveConversationAsync(
        Guid messageId,
        bool includeSent,
        Principal p,
        IMailStore store,
        SharingService sharing,
        ConversationThreadingService threading,
        CancellationToken ct,
        bool includeDeleted = false)
    {
        var anchor = await store.GetMessageByIdAsync(messageId, ct);
        if (anchor is null || anchor.DeletedAtUtc is not null)
            return new Resolved(Results.NotFound(), null, null, null);

        // Read access to the anchor's own mailbox is checked before that mailbox is loaded.
        var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, anchor.PrincipalId, anchor.MailboxId, SharePermissions.Read, ct);
        if (denied is not null) return new Resolved(denied, null, null, null);

        var mb = await store.GetMailboxByIdAsync(anchor.MailboxId, ct);
        if (mb is null) return new Resolved(Results.NotFound(), null, null, null);

        // Companion and deleted-items mailboxes; trash stays opt-in.
        var (companion, trash) = await ResolveCompanionAndTrashMailboxesAsync(
            p, mb, includeSent, includeDeleted, store, sharing, ct);

        // Threading grouping is cached, keyed by the folder state — see
        // BuildCacheKey. An anchor not found in the cached grouping falls
        // through to a fresh build.
        var key = BuildCacheKey(p.Id, mb, includeSent, companion, trash);
        if (ConversationCache.TryGetValue(key, out var cached))
        {
            var found = cached.Groups.FirstOrDefault(
                g => g.Messages.Any(m => m.Id == anchor.Id));
            if (found is not null)
                return new Resolved(null, anchor, found, mb, trash?.Id);
        }

        var messages = await store.ListMessagesInMailboxAsync(mb.Id, cancellationToken: ct);
        var all = new List<MailMessageMeta>(messages);
        if (companion is not null)
        {
            var other = await store.ListMessagesInMailboxAsync(companion.Id, cancellationToken: ct);
            // Messages in the companion that are flagged Deleted are left out. Those in the scoped
            // folder are not filtered.
            all.AddRange(other.Where(m => (m.Flags & MessageFlags.Deleted) == 0));
        }

        if (trash is not null)
        {
            // Trash messages whose id is already in the list are skipped, so one message is never
            // threaded twice. Flagged-deleted messages of the folder itself are kept.
            var known = all.Select(m => m.Id).ToHashSet();
            var trashed = await store.ListMessagesInMailboxAsync(trash.Id, cancellationToken: ct);
            all.AddRange(trashed.Where(m => !known.Contains(m.Id)));
        }

        // An anchor missing from the listing is threaded in on its own so the
        // lookup below always finds it; that grouping is not remembered.
        var anchorPresent = all.Any(m => m.Id == anchor.Id);
        // A grouping that contains an anchor missing from the listing is not stored. Every other
        // caller with the same key would otherwise see a message the folder listing does not hold.
        if (!anchorPresent)
            all.Add(anchor);

        var groups = await threading.BuildAsync(all, ct);

        // The FolderRows projection is deliberately NOT built here; the
        // folder endpoint fills it on its first hit.
        if (anchorPresent)
            StoreConversationCache(key, new CachedConversations(groups, null));

        // The anchor is always in `all` at this point, so this lookup depends on BuildAsync
        // putting every input message into some group.
        var conv = groups.First(g => g.Messages.Any(m => m.Id == anchor.Id));
        return new Resolved(null, anchor, conv, mb, trash?.Id);
    }

    /// <summary>
    /// Resolves the companion and trash (deleted-items) mailboxes a
    /// conversation pulls messages from. Both come from a single
    /// owner-folders read and are gated by the caller's read access to that
    /// mailbox.
    /// </summary>
    private static async Task<(Mailbox? Companion, Mailbox? Trash)> ResolveCompanionAndTrashMailboxesAsync(
        Principal p,
        Mailbox mb,
        bool includeCompanion,
        bool includeDeleted,
        IMailStore store,
        SharingService sharing,
        CancellationToken ct)
    {
        // Sent pairs with Inbox; Drafts, Trash and Junk get no companion; every other folder pairs
        // with Sent.
        var wantCompanion = includeCompanion
            ? mb.SpecialUse switch
            {
                // Drafts/Trash/Junk have no automatic companion — their
                // conversations stay scoped to the chosen folder.
                SpecialUseFolder.Drafts or SpecialUseFolder.Trash
                    or SpecialUseFolder.Junk => (SpecialUseFolder?)null,
                SpecialUseFolder.Sent => SpecialUseFolder.Inbox,
                _ => SpecialUseFolder.Sent
            }
            : null;

        // The Trash folder is never merged into itself.
        var wantTrash = includeDeleted && mb.SpecialUse != SpecialUseFolder.Trash;

        // When neither mailbox is wanted, the owner's folders are never read.
        if (wantCompanion is null && !wantTrash)
            return (null, null);

        // One read resolves every special-use member folder we need below;
        // the per-mailbox grant guard then runs once for the folder we picked
        // instead of listing every folder of the owner again.
        var ownerFolders = await store.ListMailboxesAsync(mb.PrincipalId, ct);

        Mailbox? companion = null;
        if (wantCompanion is { } use)
        {
            // The owner's folders are searched, so a shared folder merges the owner's Sent or
            // Inbox, never the caller's own. The first match wins, and the folder itself is
            // excluded.
            var candidate = ownerFolders.FirstOrDefault(f => f.SpecialUse == use && f.Id != mb.Id);
            // Without read access the companion is simply left out; no error reaches the caller.
            if (candidate is not null &&
                await MailboxAccessGuard.DenyAsync(sharing, store, p, candidate.PrincipalId, candidate.Id, SharePermissions.Read, ct) is null)
                companion = candidate;
        }

        Mailbox? trash = null;
        if (wantTrash)
        {
            var candidate = ownerFolders.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash && b.Id != mb.Id);
            if (candidate is not null &&
                await MailboxAccessGuard.DenyAsync(sharing, store, p, candidate.PrincipalId, candidate.Id, SharePermissions.Read, ct) is null)
                trash = candidate;
        }

        return (companion, trash);
    }

    /// <summary>
    /// Loads the scoped folder (+ optional companion mailbox merge + optional
    /// deleted-items merge) and groups it. Messages that live in the trash
    /// are folded in too, so a conversation the user kept part of still shows
    /// its deleted half. Used by the folder listing endpoint, which does NOT
    /// resolve an anchor message.
    /// </summary>
    private static async Task<IReadOnlyList<ConversationGroup>> LoadAndThreadGroupsAsync(
        Mailbox mb,
        Mailbox? companion,
        Mailbox? trash,
        ConversationThreadingService threading,
        IMailStore store,
        CancellationToken ct)
    {
        // With nothing to merge, the folder listing is threaded directly without being copied into
        // a new list.
        var messages = await store.ListMessagesInMailboxAsync(mb.Id, cancellationToken: ct);
        if (companion is null && trash is null)
            return await threading.BuildAsync(messages, ct);

        var all = new List<MailMessageMeta>(messages);
        if (companion is not null)
        {
            // Tombstoned companion rows would otherwise glue unrelated
            // threads together and feed stale subjects back to the caller.
            var other = await store.ListMessagesInMailboxAsync(companion.Id, cancellationToken: ct);
            all.AddRange(other.Where(m => (m.Flags & MessageFlags.Deleted) == 0));
        }

        if (trash is not null)
        {
            var known = all.Select(m => m.Id).ToHashSet();
            var trashed = await store.ListMessagesInMailboxAsync(trash.Id, cancellationToken: ct);
            all.AddRange(trashed.Where(m => !known.Contains(m.Id)));
        }

        return await threading.BuildAsync(all, ct);
    }

    // The human-visible participants are the unique From addresses, ordered
    // most recent first across the entire conversation. Addresses are kept
    // verbatim.
    private static string[] Participants(IReadOnlyList<MailMessageMeta> messages)
    {
        var seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        // Walking from the last message to the first makes the first occurrence kept the most
        // recent one. Senders a, b, a (in list order) give [a, b].
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var raw = messages[i].FromAddress ?? string.Empty;
            var key = AddressKey(raw);
            // Messages with an empty sender are skipped.
            if (key.Length == 0 || !seenAddresses.Add(key))
                continue;
            // The raw form from the most recent message is kept, display name included.
            order.Add(raw);
        }
        return order.ToArray();
    }

    // "Name <addr>" and "addr" identify the same participant. Extract the
    // addr-spec before deduping so one address appears once even when
    // messages carry it in display-name form.
    private static string AddressKey(string raw)
    {
        var lt = raw.LastIndexOf('<');
        var gt = raw.LastIndexOf('>');
        var addr = (lt >= 0 && gt > lt) ? raw[(lt + 1)..gt] : raw;
        return addr.Trim().Trim('"').ToLowerInvariant();
    }

    /// <summary>
    /// Loads a single message's envelope + body + attachment metadata for
    /// PDF rendering. Each attachment's filename and decoded byte-size are
    /// surfaced separately from the body content. Nested .eml attachments
    /// come through with the same generic file row treatment.
    /// </summary>
    private static async Task<ConversationPdfMessage?> LoadPdfMessageAsync(
        HttpContext http,
        Principal p,
        MailMessageMeta meta,
        IBlobStore blobs,
        CancellationToken ct)
    {
        // A missing blob makes the message count as unloadable.
        var blob = await blobs.OpenReadAsync(meta.BlobSha256Hex, ct);
        if (blob is null) return null;

        await using var stream = blob;
        // Buffer the blob so the shared read hook can rewrite it in place
        // (encrypted mail has to be unwrapped before MimeKit can walk it).
        using var buf = new MemoryStream();
        await stream.CopyToAsync(buf, ct);
        // The buffer must be rewound after the copy, or MimeKit would parse from its end.
        buf.Position = 0;

        var mime = await MimeMessage.LoadAsync(buf, ct);
        // If unwrapping fails, the message is rendered as parsed; only cancellation propagates.
        try { await MailCryptoReadHook.UnwrapAsync(http, p, meta, mime, ct, true); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* keep raw bytes */ }

        // Fall back to the stripped HTML part when the message is
        // HTML-only, so the PDF doesn't render empty when the sender
        // didn't include a text alternative.
        var body = mime.TextBody ?? string.Empty;
        // An empty or whitespace-only text part counts as absent.
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrWhiteSpace(mime.HtmlBody))
        {
            // The HTML is sanitized before being flattened to text.
            var safe = Evribex.Security.Webmail.HtmlMailSanitizer.Sanitize(mime.HtmlBody, false);
            body = ConversationPdfGenerator.HtmlToText(safe.SafeHtml);
        }

        var attachments = new List<(string FileName, long SizeBytes)>();
        var idx = 0;
        foreach (var part in mime.Attachments)
        {
            // The fallback order is the disposition filename, then the content-type name, then a
            // 1-based index; an unnamed third attachment becomes "attachment-3".
            var name = part.ContentDisposition?.FileName
                       ?? part.ContentType.Name
                       ?? $"attachment-{idx + 1}";
            long size = 0;
            // Parts that are neither a MimePart with content nor an embedded message report size
            // 0.
            if (part is MimePart mp && mp.Content is not null)
            {
                var counter = new CountingStream();
                // Decoding first reports the decoded size, not the transfer size. A 3000-byte file
                // sent as base64 counts as 3000, not the roughly 4000 encoded characters.
                await mp.Content.DecodeToAsync(counter, ct);
                size = counter.Length;
            }
            else if (part is MessagePart mpEmbedded && mpEmbedded.Message is not null)
            {
                // Nested .eml attachment — serialize the embedded message
                // to measure its size.
                var inner = mpEmbedded.Message;
                var counter = new CountingStream();
                await inner.WriteToAsync(counter, ct);
                size = counter.Length;
                // An embedded message with no filename is named after its subject plus ".eml".
                // With an empty subject, the fallback name from above gets ".eml" appended.
                if (string.IsNullOrWhiteSpace(part.ContentDisposition?.FileName))
                {
                    var subject = inner.Subject;
                    name = (string.IsNullOrEmpty(subject) ? name : subject) + ".eml";
                }
            }
            attachments.Add((name, size));
            // idx counts every attachment, so the numbered fallback matches the attachment's
            // position.
            idx++;
        }

        return new ConversationPdfMessage(
            From: meta.FromAddress,
            To: meta.ToAddresses,
            Cc: meta.CcAddresses,
            Subject: meta.Subject,
            DateUtc: meta.InternalDateUtc,
            BodyText: body,
            Attachments: attachments
        );
    }

    /// <summary>
    /// Turns an email subject into a filename ending in <c>.pdf</c>. Control
    /// characters and characters reserved in file names become spaces, runs
    /// of spaces collapse, and the result is cut to 80 characters; an empty
    /// result falls back to a localized default name.
    /// </summary>
    private static string PdfFileName(string? subject, string? lang, bool conversation)
    {
        // An unknown or missing language falls back to "de".
        var normalized = Evribex.Server.Localization.UiLanguages.Normalize(lang) ?? "de";
        var sb = new StringBuilder();
        foreach (var ch in subject ?? string.Empty)
        {
            // "Re: Q3/Q4 report?" becomes "Re Q3 Q4 report" after collapsing.
            if (char.IsControl(ch) || "\\/:*?\"<>|".Contains(ch))
                sb.Append(' ');
            else
                sb.Append(ch);
        }
        var collapsed = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The name is cut before ".pdf" is appended, so the stem is at most 80 characters.
        if (collapsed.Length > 80) collapsed = collapsed[..80].TrimEnd();
        // A subject made only of reserved characters or spaces also falls back to the localized
        // name.
        if (collapsed.Length == 0) collapsed = Evribex.Server.Localization.I18n.T(normalized, conversation ? "server.pdf.fileNameConversation" : "server.pdf.fileNameEmail");
        return collapsed + ".pdf";
    }

    /// <summary>
    /// Write-only stream that tallies how many bytes were sent through it.
    /// Used to compute a decoded attachment size from a MimeKit content
    /// stream without holding the decoded bytes in memory.
    /// </summary>
    private sealed class CountingStream : Stream
    {
        private long _length;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        /// <summary>
        /// Position mirrors the byte tally; setting it is unsupported, since the stream cannot
        /// seek.
        /// </summary>
        public override long Position { get => _length; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <summary>
        /// Every write overload only adds to the tally, whichever one MimeKit calls.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) => _length += count;
        public override void Write(ReadOnlySpan<byte> buffer) => _length += buffer.Length;
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        { _length += count; return Task.CompletedTask; }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        { _length += buffer.Length; return ValueTask.CompletedTask; }
    }
}
