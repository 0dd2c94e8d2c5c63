/*
 * Lists restorable items for one user from two restore sources, and turns a chosen item back into
 * restorable content. The archive source shows every message the store holds for the owner, and
 * the recoverable source shows only soft-deleted mail plus deleted DAV resources. Each source
 * offers a "latest" point plus rolling day points from RecentDays. BrowseAsync filters by folder
 * path and an optional as-of instant, then builds items with FromMessage or FromDav. OpenItemAsync
 * checks ownership again and returns either a stored blob hash for mail or the raw DAV text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Protect;

/// <summary>Shared helpers for the <see cref="IBackupSource"/> implementations.</summary>
public static class RestoreSourceHelpers
{
    /// <summary>The full '/'-separated folder path of every mailbox, keyed by its id.
    /// Parent chains are followed at most 64 levels deep.</summary>
    public static Dictionary<Guid, string> FolderPaths(IReadOnlyList<Mailbox> boxes)
    {
        // ToDictionary throws if two mailboxes share an id.
        var byId = boxes.ToDictionary(b => b.Id);
        var result = new Dictionary<Guid, string>();
        foreach (var box in boxes)
        {
            var parts = new List<string>();
            Mailbox? cur = box;
            // The guard caps a chain at 64 names, so a parent cycle ends instead of looping
            // forever. A parent id missing from the list ends the chain, and the path then starts
            // at the nearest known ancestor.
            var guard = 0;
            while (cur is not null && guard++ < 64)
            {
                parts.Add(cur.Name);
                cur = cur.ParentId is { } pid && byId.TryGetValue(pid, out var up) ? up : null;
            }
            // Names are collected child-first, so they are reversed. Example: Work under Inbox
            // gives [Work, Inbox], which becomes "Inbox/Work".
            parts.Reverse();
            result[box.Id] = string.Join('/', parts);
        }
        return result;
    }

    /// <summary>True when <paramref name="itemFolder"/> is <paramref name="folder"/>
    /// itself or one of its sub-folders; an empty folder matches everything.</summary>
    public static bool InFolder(string itemFolder, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return true;
        // Stripping whitespace and outer slashes lets "/Inbox/" match "Inbox".
        var f = folder.Trim().Trim('/');
        // Matching is case-insensitive. The "/" suffix stops "Inbox" from matching "Inbox2".
        return itemFolder.Equals(f, StringComparison.OrdinalIgnoreCase)
               || itemFolder.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    public static string Sha256OfText(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// For collection kinds other than address book, tasks and notes, a VTODO component in the raw
    /// text makes the item a Task; otherwise it is a Calendar item.
    /// </summary>
    public static RestoreItemKind KindOf(DavCollectionKind kind, string raw)
        => kind switch
        {
            DavCollectionKind.AddressBook => RestoreItemKind.Contact,
            DavCollectionKind.Tasks => RestoreItemKind.Task,
            DavCollectionKind.Notes => RestoreItemKind.Note,
            _ => raw.Contains("BEGIN:VTODO", StringComparison.OrdinalIgnoreCase)
                ? RestoreItemKind.Task : RestoreItemKind.Calendar,
        };

    /// <summary>
    /// The "m:" prefix keeps mail ids apart from the "d:" ids of DAV items. A blank Message-ID
    /// header is stored as null.
    /// </summary>
    public static RestoreItem FromMessage(MailMessageMeta m, string folder,
        SpecialUseFolder specialUse)
        => new()
        {
            Id = "m:" + m.Id.ToString("D"),
            Kind = RestoreItemKind.Mail,
            Folder = folder,
            Subject = m.Subject,
            From = m.FromAddress,
            DateUtc = m.InternalDateUtc,
            DeletedUtc = m.DeletedAtUtc,
            Sha256 = m.BlobSha256Hex,
            MessageId = string.IsNullOrWhiteSpace(m.MessageIdHeader) ? null : m.MessageIdHeader,
            Size = m.SizeBytes,
            RetainUntilUtc = m.RetainUntilUtc,
            Mail = m,
            SourceSpecialUse = specialUse,
        };

    /// <summary>Rolling day points, newest first.</summary>
    public static IEnumerable<RestorePointInTime> RecentDays(int days)
    {
        // Day i counts back from the current UTC date, and i = 0 is today. A count of zero or less
        // yields nothing.
        var today = DateTimeOffset.UtcNow.Date;
        for (var i = 0; i < days; i++)
        {
            var day = today.AddDays(-i);
            // The end of the day — the last instant, so "deleted during that day"
            // is dead at or before it.
            var end = new DateTimeOffset(day.AddDays(1), TimeSpan.Zero).AddTicks(-1);
            // The id is "day:" followed by the yyyy-MM-dd of the end instant, and the label is
            // that same date string.
            yield return new RestorePointInTime("day:" + end.ToString("yyyy-MM-dd"), end, "day",
                end.ToString("yyyy-MM-dd"));
        }
    }
}

/// <summary>Restore source for the archive itself (<c>latest</c>): everything the
/// server holds right now, including soft-deleted items.</summary>
public sealed class ArchiveRestoreSource : IBackupSource
{
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;

    public ArchiveRestoreSource(IMailStore store, IBlobStore blobs)
    {
        _store = store;
        _blobs = blobs;
    }

    public string Id => "archive";

    public bool IsAvailable => true;

    public Task<IReadOnlyList<RestorePointInTime>> ListPointsInTimeAsync(
        Principal owner, CancellationToken ct)
    {
        // The "latest" point carries no instant.
        var points = new List<RestorePointInTime>
        {
            new("latest", null, "latest", "all"),
        };
        points.AddRange(RestoreSourceHelpers.RecentDays(7));
        return Task.FromResult<IReadOnlyList<RestorePointInTime>>(points);
    }

    public async Task<IReadOnlyList<RestoreItem>> BrowseAsync(
        Principal owner, string pointId, DateTimeOffset? asOfUtc, string? folder,
        string? secret, CancellationToken ct)
    {
        var boxes = await _store.ListMailboxesAsync(owner.Id, ct).ConfigureAwait(false);
        var paths = RestoreSourceHelpers.FolderPaths(boxes);
        var result = new List<RestoreItem>();
        foreach (var box in boxes)
        {
            var path = paths[box.Id];
            if (!RestoreSourceHelpers.InFolder(path, folder)) continue;
            // Messages are fetched one mailbox at a time, and only for mailboxes that pass the
            // folder filter.
            var msgs = await _store.ListMessagesInMailboxAsync(box.Id, true, ct).ConfigureAwait(false);
            foreach (var m in msgs)
            {
                // Each message's owner is checked again, even though the mailboxes were listed by
                // owner.
                if (m.PrincipalId != owner.Id) continue;
                // With an instant t, a message is kept if it had arrived by t and was not yet
                // deleted at t. Example: a message that arrived on day 1 and was deleted on day 3
                // is kept at the end of day 2.
                if (asOfUtc is { } t)
                {
                    if (m.InternalDateUtc > t) continue;
                    if (m.DeletedAtUtc is { } d && d <= t) continue;
                }
                result.Add(RestoreSourceHelpers.FromMessage(m, path, box.SpecialUse));
            }
        }
        return result;
    }

    public async Task<RestorePayload?> OpenItemAsync(
        Principal owner, RestoreItem item, string? secret, CancellationToken ct)
    {
        // Returns null for non-mail items, another owner's mail, or a blob the store no longer
        // has. The payload names the blob by hash and does not carry its content.
        if (item.Mail is not { } m || m.PrincipalId != owner.Id) return null;
        if (!await _blobs.ExistsAsync(m.BlobSha256Hex, ct).ConfigureAwait(false)) return null;
        return new RestorePayload { StoredBlobSha256 = m.BlobSha256Hex };
    }
}

/// <summary>Restore source for <b>recoverable items</b>: soft-deleted mail, and DAV
/// resources (contacts, events, tasks, notes) deleted inside the recoverable-items
/// window. DAV items are restored from their last raw iCalendar/vCard data.</summary>
public sealed class RecoverableItemsRestoreSource : IBackupSource
{
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly RestorePolicyService _policy;

    public RecoverableItemsRestoreSource(IMailStore store, IBlobStore blobs,
        RestorePolicyService policy)
    {
        _store = store;
        _blobs = blobs;
        _policy = policy;
    }

    public string Id => "recoverable";

    public bool IsAvailable => true;

    public Task<IReadOnlyList<RestorePointInTime>> ListPointsInTimeAsync(
        Principal owner, CancellationToken ct)
    {
        var points = new List<RestorePointInTime>
        {
            new("latest", null, "latest", "all"),
        };
        // The day points are capped at 7 and at the recoverable window. A window of 5 days gives 5
        // points, and a window of 0 or less gives only "latest".
        points.AddRange(RestoreSourceHelpers.RecentDays(Math.Min(7, _policy.Settings.RecoverableItemsDays)));
        return Task.FromResult<IReadOnlyList<RestorePointInTime>>(points);
    }

    public async Task<IReadOnlyList<RestoreItem>> BrowseAsync(
        Principal owner, string pointId, DateTimeOffset? asOfUtc, string? folder,
        string? secret, CancellationToken ct)
    {
        var result = new List<RestoreItem>();

        // Mail: soft-deleted rows.
        var boxes = await _store.ListMailboxesAsync(owner.Id, ct).ConfigureAwait(false);
        var paths = RestoreSourceHelpers.FolderPaths(boxes);
        foreach (var box in boxes)
        {
            var path = paths[box.Id];
            if (!RestoreSourceHelpers.InFolder(path, folder)) continue;
            var msgs = await _store.ListMessagesInMailboxAsync(box.Id, true, ct).ConfigureAwait(false);
            foreach (var m in msgs)
            {
                if (m.PrincipalId != owner.Id) continue;
                // Only soft-deleted mail qualifies.
                if (m.DeletedAtUtc is not { } d) continue;
                // With an instant t, a message is kept only if it existed at t and was deleted
                // after t. This is the reverse of the archive's deletion test.
                if (asOfUtc is { } t && (d <= t || m.InternalDateUtc > t)) continue;
                result.Add(RestoreSourceHelpers.FromMessage(m, path, box.SpecialUse));
            }
        }

        // DAV: deleted collection resources inside the window.
        var windowStart = DateTimeOffset.UtcNow.AddDays(-_policy.Settings.RecoverableItemsDays);
        var cols = await _store.ListDavCollectionsAsync(owner.Id, null, ct).ConfigureAwait(false);
        foreach (var col in cols)
        {
            // Subscription collections are skipped.
            if (CalendarSubscriptionService.IsSubscriptionSlug(col.Slug)) continue;
            // The folder filter is applied to the collection's display name, not to a mailbox
            // path.
            if (!RestoreSourceHelpers.InFolder(col.DisplayName, folder)) continue;
            var deleted = await _store.ListDeletedDavItemsAsync(col.Id, ct).ConfigureAwait(false);
            foreach (var d in deleted)
            {
                if (d.DeletedAtUtc is not { } deletedAt) continue;
                // Items without raw data are dropped because they cannot be restored, and so are
                // items deleted before the window start.
                if (string.IsNullOrEmpty(d.RawData) || deletedAt < windowStart) continue;
                // Only the deletion time is compared with t. Unlike mail, there is no check on
                // when the item was created.
                if (asOfUtc is { } t && deletedAt <= t) continue;
                result.Add(FromDav(d, col));
            }
        }
        return result;
    }

    /// <summary>
    /// Sha256 and Size are computed from the raw text. DateUtc falls back to UpdatedAtUtc when the
    /// item has no start time.
    /// </summary>
    internal static RestoreItem FromDav(DavResourceItem d, DavCollection col)
        => new()
        {
            Id = "d:" + d.Id.ToString("D"),
            Kind = RestoreSourceHelpers.KindOf(col.Kind, d.RawData),
            Folder = col.DisplayName,
            Subject = d.Summary,
            From = string.IsNullOrWhiteSpace(d.SecondaryText) ? null : d.SecondaryText,
            DateUtc = d.StartUtc ?? d.UpdatedAtUtc,
            DeletedUtc = d.DeletedAtUtc,
            Sha256 = RestoreSourceHelpers.Sha256OfText(d.RawData),
            Uid = d.Uid,
            Size = Encoding.UTF8.GetByteCount(d.RawData),
            Dav = d,
            Collection = col,
            CollectionKind = col.Kind,
        };

    public async Task<RestorePayload?> OpenItemAsync(
        Principal owner, RestoreItem item, string? secret, CancellationToken ct)
    {
        // Mail takes precedence over DAV data when an item carries both.
        if (item.Mail is { } m)
        {
            if (m.PrincipalId != owner.Id) return null;
            if (!await _blobs.ExistsAsync(m.BlobSha256Hex, ct).ConfigureAwait(false)) return null;
            return new RestorePayload { StoredBlobSha256 = m.BlobSha256Hex };
        }
        // The DAV payload is the raw iCalendar or vCard text itself, returned only to its owner.
        if (item.Dav is { } d && d.PrincipalId == owner.Id
                               && !string.IsNullOrEmpty(d.RawData))
            return new RestorePayload { DavRaw = d.RawData };
        return null;
    }
}
