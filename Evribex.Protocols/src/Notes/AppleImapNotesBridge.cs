/*
 * Keeps notes in step between two stores: VJOURNAL items in the principal's "default" DAV Notes
 * collection, and mail messages in an IMAP mailbox named "Notes". IMAP appends and expunges are
 * mirrored into DAV. DAV-side upserts and deletes write the DAV item first, then replace or remove
 * the matching mailbox messages. Both sides are linked by a keyword made of "$noteuid:" plus the
 * lowercased note UID, which is set on every mirrored message and compared case-insensitively. The
 * class also builds iCalendar VJOURNAL and VTODO text by string concatenation and reads it back
 * through single-property lookups.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Abstractions;

namespace Evribex.Protocols.Notes;

public static partial class AppleImapNotesBridge
{
    /// <summary>
    /// Header value that marks a message as a note in IsAppleNoteMessage; BuildAppleNoteMime writes
    /// it on every message it creates.
    /// </summary>
    public const string AppleNoteUti = "com.apple.mail-note";
    public const string HeaderUti = "X-Uniform-Type-Identifier";
    public const string HeaderUuid = "X-Universally-Unique-Identifier";
    public const string HeaderCreatedDate = "X-Mail-Created-Date";
    /// <summary>
    /// Full keyword is this prefix plus the lowercased UID, e.g. UID "AB-1" gives "$noteuid:ab-1".
    /// </summary>
    public const string NoteUidKeywordPrefix = "$noteuid:";
    public const string NotesMailboxName = "Notes";
    /// <summary>
    /// Written only when EnsureNotesMailboxAsync creates the mailbox; IsInternalNotesMirrorMailbox
    /// checks for the substring "appleNotesMirror", not for the true value.
    /// </summary>
    public const string MirrorMailboxMetadataJson = "{\"appleNotesMirror\":true}";

    /// <summary>
    /// Any message in a mailbox named Notes (any letter case) counts as a note whatever its
    /// headers; elsewhere the trimmed UTI header must equal AppleNoteUti.
    /// </summary>
    public static bool IsAppleNoteMessage(Mailbox targetBox, MimeMessage mime)
    {
        if (targetBox.Name.Equals(NotesMailboxName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var uti = mime.Headers[HeaderUti];
        return !string.IsNullOrWhiteSpace(uti) && uti.Trim().Equals(AppleNoteUti, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs both the name and the metadata marker, so a user-made "Notes" mailbox without the
    /// marker returns false.
    /// </summary>
    public static bool IsInternalNotesMirrorMailbox(Mailbox mailbox)
    {
        return mailbox.Name.Equals(NotesMailboxName, StringComparison.OrdinalIgnoreCase)
            && mailbox.MetadataJson.Contains("appleNotesMirror", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A mailbox found by name is returned as is, even if it lacks the mirror metadata.
    /// </summary>
    public static async Task<Mailbox> EnsureNotesMailboxAsync(Guid principalId, IMailStore mailStore, CancellationToken ct = default)
    {
        var notesBox = await mailStore.GetMailboxByNameAsync(principalId, NotesMailboxName, ct).ConfigureAwait(false);
        if (notesBox is not null)
        {
            return notesBox;
        }

        var created = new Mailbox
        {
            PrincipalId = principalId,
            Name = NotesMailboxName,
            SpecialUse = SpecialUseFolder.None,
            MetadataJson = MirrorMailboxMetadataJson,
        };
        await mailStore.UpsertMailboxAsync(created, ct).ConfigureAwait(false);
        // Re-reading after the upsert returns the stored row with store-assigned fields such as
        // Id; the unsaved object is only used if that read comes back null.
        return await mailStore.GetMailboxByNameAsync(principalId, NotesMailboxName, ct).ConfigureAwait(false) ?? created;
    }

    /// <summary>
    /// Returns null for non-notes; otherwise returns the keyword the caller should attach to the
    /// appended message. The keyword is returned even when no Notes DAV collection exists, so the
    /// message is tagged either way.
    /// </summary>
    public static async Task<string?> MirrorImapAppendToDavNoteAsync(
        Principal user,
        Mailbox targetBox,
        MimeMessage mime,
        IMailStore mailStore,
        IMailEventBus eventBus,
        CancellationToken ct = default)
    {
        if (!IsAppleNoteMessage(targetBox, mime))
        {
            return null;
        }

        // UID source order: the X-Universally-Unique-Identifier header, then the Message-ID
        // reduced to letters, digits and "-._@", then a new uppercase GUID.
        var rawUid = mime.Headers[HeaderUuid]?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(rawUid))
        {
            rawUid = !string.IsNullOrWhiteSpace(mime.MessageId)
                ? SanitizeNoteUid(mime.MessageId)
                : Guid.NewGuid().ToString("D").ToUpperInvariant();
        }

        // Example: " <ABC-1.ics> " becomes "ABC-1" after trimming, dropping angle brackets and the
        // ".ics" suffix.
        var uid = NormalizeNoteUid(rawUid);
        var bodyText = ExtractNotePlainText(mime);
        var title = (mime.Subject ?? string.Empty).Trim();
        // A blank subject falls back to the first non-empty body line, cut to 100 characters, or
        // to "Notiz" for an empty body.
        if (string.IsNullOrWhiteSpace(title))
        {
            title = FirstLineOrDefault(bodyText, "Notiz");
        }

        await mailStore.EnsureDefaultDavCollectionsAsync(user.Id, ct).ConfigureAwait(false);
        var notesCol = await mailStore.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct).ConfigureAwait(false);
        if (notesCol is not null)
        {
            // The existing item is looked up by href only, so its category and the X- lines inside
            // its VJOURNAL survive a re-append through MergeExtraLines.
            var hrefName = SanitizeFileStem(uid) + ".ics";
            var existingDav = await mailStore.GetDavItemByHrefAsync(notesCol.Id, hrefName, ct).ConfigureAwait(false);
            var existingCategory = existingDav is not null ? ParseVJournal(existingDav).Category : null;
            var ics = BuildVJournalIcs(
                uid,
                title,
                bodyText,
                string.IsNullOrWhiteSpace(existingCategory) ? null : existingCategory,
                MergeExtraLines(existingDav?.RawData, null));
            var davItem = new DavResourceItem
            {
                CollectionId = notesCol.Id,
                PrincipalId = user.Id,
                HrefName = hrefName,
                Uid = uid,
                ETag = "\"pending\"",
                ContentType = "text/calendar; charset=utf-8",
                RawData = ics,
                Summary = title,
                SecondaryText = TruncatePreview(bodyText, 160),
            };
            // With requireAbsent false, an item already at this href is overwritten rather than
            // refused.
            await mailStore.PutDavItemAsync(davItem, null, requireAbsent: false, ct).ConfigureAwait(false);
            eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Notes, "default"));
        }

        // Lowercasing here matches how SyncNoteToAppleImapMailboxAsync and the expunge path build
        // the same keyword.
        return NoteUidKeywordPrefix + uid.ToLowerInvariant();
    }

    /// <summary>
    /// Apple-UI entfernt die Notiz durch SELECT Notes → UID EXPUNGE. Werden dann keine Notes-Texte mehr angezeigt, spiegeln wir das im DAV.
    /// </summary>
    public static async Task MirrorImapExpungeToDavNoteAsync(
        Principal user,
        Mailbox selectedBox,
        MailMessageMeta expungedMeta,
        IReadOnlyList<MailMessageMeta> remainingLiveMessages,
        IMailStore mailStore,
        IMailEventBus eventBus,
        CancellationToken ct = default)
    {
        // Without a note keyword both branches end in a return: outside Notes here, and inside
        // Notes at the empty-UID check below.
        var kw = expungedMeta.Keywords.FirstOrDefault(k => k.StartsWith(NoteUidKeywordPrefix, StringComparison.OrdinalIgnoreCase));
        if (kw is null)
        {
            if (!selectedBox.Name.Equals(NotesMailboxName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        var uidLower = kw is null
            ? null
            : kw[NoteUidKeywordPrefix.Length..].Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(uidLower))
        {
            return;
        }

        // Keeps the DAV note while another live copy carries the same keyword. A copy counts as
        // live when it has a different Id, is not soft-deleted and has no \Deleted flag, for
        // example a newer version appended before the older one is expunged.
        if (remainingLiveMessages.Any(m =>
                m.Id != expungedMeta.Id
                && m.DeletedAtUtc is null
                && (m.Flags & MessageFlags.Deleted) == 0
                && m.Keywords.Any(k => k.Equals(NoteUidKeywordPrefix + uidLower, StringComparison.OrdinalIgnoreCase))))
        {
            return;
        }

        var notesCol = await mailStore.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct).ConfigureAwait(false);
        if (notesCol is null)
        {
            return;
        }

        // Matches by stored Uid or by href without extension, both case-insensitive; only the
        // first match is deleted.
        var allDav = await mailStore.ListDavItemsAsync(notesCol.Id, includeDeleted: false, ct).ConfigureAwait(false);
        var davEntry = allDav.FirstOrDefault(i =>
            i.Uid.Equals(uidLower, StringComparison.OrdinalIgnoreCase)
            || Path.GetFileNameWithoutExtension(i.HrefName).Equals(uidLower, StringComparison.OrdinalIgnoreCase));

        if (davEntry is null)
        {
            return;
        }

        await mailStore.DeleteDavItemAsync(notesCol.Id, davEntry.HrefName, null, ct).ConfigureAwait(false);
        eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Notes, "default"));
    }

    /// <summary>
    /// Looks up the existing note by requestedHrefName (URL-decoded, trimmed) first, then by
    /// requestedUid. It writes the DAV item, rewrites the IMAP copy, and publishes one change event
    /// after both.
    /// </summary>
    public static async Task<DavResourceItem> UpsertUnifiedNoteAsync(
        Principal user,
        string? requestedUid,
        string title,
        string bodyText,
        string? category,
        IMailStore mailStore,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        CancellationToken ct = default,
        string? requestedHrefName = null,
        IReadOnlyList<string>? extraIcsLines = null)
    {
        var cleanTitle = string.IsNullOrWhiteSpace(title) ? FirstLineOrDefault(bodyText, "Notiz") : title.Trim();
        var cleanBody = bodyText ?? string.Empty;

        await mailStore.EnsureDefaultDavCollectionsAsync(user.Id, ct).ConfigureAwait(false);
        var notesCol = await mailStore.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct).ConfigureAwait(false);

        DavResourceItem? existing = null;
        if (!string.IsNullOrWhiteSpace(requestedHrefName))
        {
            existing = await mailStore.GetDavItemByHrefAsync(
                notesCol!.Id,
                Uri.UnescapeDataString(requestedHrefName).Trim(),
                ct).ConfigureAwait(false);
        }

        if (existing is null && !string.IsNullOrWhiteSpace(requestedUid))
        {
            var normReqUid = NormalizeNoteUid(requestedUid);
            var all = await mailStore.ListDavItemsAsync(notesCol!.Id, includeDeleted: false, ct).ConfigureAwait(false);
            // The UID is compared raw-trimmed and normalized, and the href stem is compared
            // normalized, so "note-7.ics", " note-7 " and "<note-7>" all find the item with href
            // "note-7.ics".
            existing = all.FirstOrDefault(i =>
                i.Uid.Equals(requestedUid!.Trim(), StringComparison.OrdinalIgnoreCase)
                || i.Uid.Equals(normReqUid, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileNameWithoutExtension(i.HrefName).Equals(normReqUid, StringComparison.OrdinalIgnoreCase));
        }

        // An existing note keeps its UID; otherwise a blank request gets a new uppercase GUID and
        // any other request is normalized.
        var uid = existing?.Uid ?? (string.IsNullOrWhiteSpace(requestedUid) ? Guid.NewGuid().ToString("D").ToUpperInvariant() : NormalizeNoteUid(requestedUid));
        // An existing href is reused unchanged; a new one is the sanitized UID plus ".ics", unless
        // the UID already ends in ".ics".
        var href = existing?.HrefName ?? (uid.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? uid : SanitizeFileStem(uid) + ".ics");
        // A null category keeps the stored one. An empty or whitespace category is not null, so it
        // replaces the stored one and then becomes null below, which clears CATEGORIES.
        var effectiveCategory = category ?? (existing is not null ? ParseVJournal(existing).Category : null);
        var ics = BuildVJournalIcs(
            uid,
            cleanTitle,
            cleanBody,
            string.IsNullOrWhiteSpace(effectiveCategory) ? null : effectiveCategory,
            MergeExtraLines(existing?.RawData, extraIcsLines));

        var davItem = new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(),
            CollectionId = notesCol!.Id,
            PrincipalId = user.Id,
            HrefName = href,
            Uid = uid,
            ETag = "\"pending\"",
            ContentType = "text/calendar; charset=utf-8",
            RawData = ics,
            Summary = cleanTitle,
            SecondaryText = TruncatePreview(cleanBody, 160),
        };

        var putResult = await mailStore.PutDavItemAsync(davItem, null, requireAbsent: false, ct).ConfigureAwait(false);
        var saved = putResult.Item2;

        // Runs only after the DAV put, so the mailbox copy is built from the same cleaned title
        // and body.
        await SyncNoteToAppleImapMailboxAsync(user, uid, cleanTitle, cleanBody, mailStore, blobStore, eventBus, ct).ConfigureAwait(false);
        eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Notes, "default"));
        return saved;
    }

    /// <summary>
    /// Accepts an href or a UID. It tries the URL-decoded, trimmed value as an href first, then as
    /// a Uid, then as a UID plus ".ics".
    /// </summary>
    public static async Task<bool> DeleteUnifiedNoteAsync(
        Principal user,
        string hrefOrUid,
        IMailStore mailStore,
        IMailEventBus eventBus,
        CancellationToken ct = default)
    {
        await mailStore.EnsureDefaultDavCollectionsAsync(user.Id, ct).ConfigureAwait(false);
        var notesCol = await mailStore.GetDavCollectionBySlugAsync(user.Id, DavCollectionKind.Notes, "default", ct).ConfigureAwait(false);
        if (notesCol is null)
        {
            return false;
        }

        var target = Uri.UnescapeDataString(hrefOrUid).Trim();
        var item = await mailStore.GetDavItemByHrefAsync(notesCol.Id, target, ct).ConfigureAwait(false);
        if (item is null)
        {
            var all = await mailStore.ListDavItemsAsync(notesCol.Id, includeDeleted: false, ct).ConfigureAwait(false);
            item = all.FirstOrDefault(i =>
                i.Uid.Equals(target, StringComparison.OrdinalIgnoreCase)
                || i.HrefName.Equals(target + ".ics", StringComparison.OrdinalIgnoreCase));
        }

        if (item is null)
        {
            return false;
        }

        var deleted = await mailStore.DeleteDavItemAsync(notesCol.Id, item.HrefName, null, ct).ConfigureAwait(false);
        // Mailbox copies are removed and the event sent only when the store reports the DAV item
        // as deleted.
        if (deleted)
        {
            await RemoveNoteFromAppleImapMailboxAsync(user, item.Uid, mailStore, eventBus, ct).ConfigureAwait(false);
            eventBus.Publish(new GroupwareChangedEvent(user.Id, DavCollectionKind.Notes, "default"));
        }

        return deleted;
    }

    /// <summary>
    /// Replaces rather than edits the IMAP copy. Every message carrying the note keyword is
    /// soft-deleted with an expunge event, then one fresh message is appended, so each save gives
    /// the mailbox copy a new IMAP UID.
    /// </summary>
    private static async Task SyncNoteToAppleImapMailboxAsync(
        Principal user,
        string uid,
        string title,
        string bodyText,
        IMailStore mailStore,
        IBlobStore blobStore,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var notesBox = await EnsureNotesMailboxAsync(user.Id, mailStore, ct).ConfigureAwait(false);
        var kw = NoteUidKeywordPrefix + uid.ToLowerInvariant();
        var existing = await mailStore.ListMessagesInMailboxAsync(notesBox.Id, includeSoftDeleted: false, ct).ConfigureAwait(false);
        foreach (var old in existing.Where(m =>
                     m.Keywords.Any(k => k.Equals(kw, StringComparison.OrdinalIgnoreCase))))
        {
            await mailStore.SoftDeleteOrExpungeAsync(old.Id, hardDelete: false, ct).ConfigureAwait(false);
            eventBus.Publish(new MessageExpungedEvent(user.Id, notesBox.Id, old.Uid, old.ModSeq));
        }

        var now = DateTimeOffset.UtcNow;
        var mime = BuildAppleNoteMime(user, uid, title, bodyText, now);
        using var ms = new MemoryStream();
        // Dos new lines give CRLF line endings in the stored message bytes.
        await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, ms, ct).ConfigureAwait(false);
        // The byte array is taken only for the size fields; the stream is rewound so the blob
        // store reads from the start, not from the end where the write left it.
        var rawBytes = ms.ToArray();
        ms.Position = 0;

        var blob = await blobStore.PutAsync(ms, null, ct).ConfigureAwait(false);
        await mailStore.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);

        // Marked \Seen so mirrored notes don't appear as unread; the single keyword is what later
        // upserts, deletes and expunges search for.
        var meta = await mailStore.AppendMessageAsync(
            new MailMessageMeta
            {
                PrincipalId = user.Id,
                MailboxId = notesBox.Id,
                BlobSha256Hex = blob.Sha256Hex,
                SizeBytes = rawBytes.LongLength,
                InternalDateUtc = now,
                Flags = MessageFlags.Seen,
                Keywords = new[] { kw },
                FromAddress = user.Name.ToLowerInvariant(),
                ToAddresses = user.Name.ToLowerInvariant(),
                Subject = title,
                MessageIdHeader = "<" + mime.MessageId + ">",
            },
            ct).ConfigureAwait(false);
        eventBus.Publish(new MessageArrivedEvent(user.Id, notesBox.Id, meta.Id, meta.Uid, title, user.Name, rawBytes.LongLength, false));
    }

    /// <summary>
    /// Unlike the sync path, this does not create the Notes mailbox; without one there is nothing
    /// to remove.
    /// </summary>
    private static async Task RemoveNoteFromAppleImapMailboxAsync(
        Principal user,
        string uid,
        IMailStore mailStore,
        IMailEventBus eventBus,
        CancellationToken ct)
    {
        var notesBox = await mailStore.GetMailboxByNameAsync(user.Id, NotesMailboxName, ct).ConfigureAwait(false);
        if (notesBox is null)
        {
            return;
        }

        var kw = NoteUidKeywordPrefix + uid.ToLowerInvariant();
        var existing = await mailStore.ListMessagesInMailboxAsync(notesBox.Id, includeSoftDeleted: false, ct).ConfigureAwait(false);
        foreach (var old in existing.Where(m =>
                     m.Keywords.Any(k => k.Equals(kw, StringComparison.OrdinalIgnoreCase))))
        {
            await mailStore.SoftDeleteOrExpungeAsync(old.Id, hardDelete: false, ct).ConfigureAwait(false);
            eventBus.Publish(new MessageExpungedEvent(user.Id, notesBox.Id, old.Uid, old.ModSeq));
        }
    }

    /// <summary>
    /// Domain is the part after the last '@' of the lowercased user name, or "evribex.example" when
    /// the name has no '@'. The Message-ID joins the sanitized UID and the Unix milliseconds, so
    /// saving one note twice gives two different IDs.
    /// </summary>
    public static MimeMessage BuildAppleNoteMime(Principal user, string uid, string title, string bodyText, DateTimeOffset nowUtc)
    {
        var userAddr = user.Name.ToLowerInvariant();
        var domain = userAddr.Contains('@') ? userAddr.Split('@', StringSplitOptions.None).Last() : "evribex.example";
        var displayName = string.IsNullOrWhiteSpace(user.DisplayName) ? userAddr : user.DisplayName;

        var mime = new MimeMessage
        {
            MessageId = $"note-{SanitizeFileStem(uid)}-{nowUtc.ToUnixTimeMilliseconds()}@{domain}",
        };
        mime.From.Add(new MailboxAddress(displayName, userAddr));
        mime.Subject = title;
        mime.Date = nowUtc;

        mime.Headers.Add(HeaderUti, AppleNoteUti);
        mime.Headers.Add(HeaderUuid, uid);
        mime.Headers.Add(HeaderCreatedDate, Rfc2822Format(nowUtc));

        var titleEsc = WebUtility.HtmlEncode(title);
        // HTML-encoding runs before the newline swap so the inserted <br/> tags are not escaped;
        // "a\r\nb" becomes "a<br/>b".
        var bodyEsc = WebUtility.HtmlEncode(bodyText)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", "<br/>");
        // A blank body, or one equal to the title after trimming, writes only the title. Otherwise
        // a bold title, an empty line and the body are written, a layout that ExtractNotePlainText
        // undoes.
        var titleOnly = string.IsNullOrWhiteSpace(bodyText) ||
                        bodyText.Trim().Equals(title.Trim(), StringComparison.Ordinal);
        var html = titleOnly
            ? $"<html><head></head><body><div>{titleEsc}</div></body></html>"
            : $"<html><head></head><body><div><b>{titleEsc}</b></div><div><br/></div><div>{bodyEsc}</div></body></html>";

        mime.Body = new TextPart("html") { Text = html };
        return mime;
    }

    /// <summary>Bei VJournal-Re-Upsert: Änderungsmarker unbekannter/alter VCALENDARs erhalten — sonst erscheint die Änderung beim Zieh-Sync nie auf dem anderen Gerät.</summary>
    internal static List<string> MergeExtraLines(string? existingIcs, IReadOnlyList<string>? extraIcsLines)
    {
        // Property name is the text before the first ':' or ';', e.g. "X-FOO;VALUE=TEXT:1" gives
        // "X-FOO"; a line with neither is its own name.
        static string NameOf(string line)
        {
            var i = line.IndexOfAny([':', ';']);
            return i < 0 ? line : line[..i];
        }

        // Caller lines come first and take their names into the seen set, so a caller line
        // overrides a stored line with the same property name.
        var merged = new List<string>(extraIcsLines ?? []);
        if (string.IsNullOrEmpty(existingIcs))
        {
            return merged;
        }

        var seen = merged.Select(NameOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unfolds continuation lines by deleting CRLF+space, CRLF+tab and LF+space, so a folded X-
        // property is kept as one line.
        var unfolded = existingIcs.Replace("\r\n ", string.Empty, StringComparison.Ordinal)
            .Replace("\r\n\t", string.Empty, StringComparison.Ordinal)
            .Replace("\n ", string.Empty, StringComparison.Ordinal);
        var inJournal = false;
        foreach (var raw in unfolded.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Equals("BEGIN:VJOURNAL", StringComparison.OrdinalIgnoreCase))
            {
                inJournal = true;
                continue;
            }

            if (line.Equals("END:VJOURNAL", StringComparison.OrdinalIgnoreCase))
            {
                inJournal = false;
                continue;
            }

            // Only X- properties inside the VJOURNAL are carried over; seen.Add keeps the first
            // line per name and drops later repeats.
            if (inJournal && line.StartsWith("X-", StringComparison.OrdinalIgnoreCase) && seen.Add(NameOf(line)))
            {
                merged.Add(line);
            }
        }

        return merged;
    }

    /// <summary>
    /// Every build stamps DTSTAMP and LAST-MODIFIED with the current UTC time, so each save reads
    /// as modified. Lines are not folded to any length limit.
    /// </summary>
    public static string BuildVJournalIcs(string uid, string title, string body, string? category, IReadOnlyList<string>? extraIcsLines = null)
    {
        var now = DateTimeOffset.UtcNow;
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:-//Evribex//Unified Notes 1.2//DE\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        sb.Append("BEGIN:VJOURNAL\r\n");
        sb.Append($"UID:{EscapeIcs(uid)}\r\n");
        sb.Append($"DTSTAMP:{now:yyyyMMdd'T'HHmmss'Z'}\r\n");
        sb.Append($"LAST-MODIFIED:{now:yyyyMMdd'T'HHmmss'Z'}\r\n");
        sb.Append($"SUMMARY:{EscapeIcs(title)}\r\n");
        if (!string.IsNullOrWhiteSpace(category))
        {
            sb.Append($"CATEGORIES:{EscapeIcs(category.Trim())}\r\n");
        }

        // The body is checked with IsNullOrEmpty, so a whitespace-only body still gets a
        // DESCRIPTION, while a whitespace category is left out.
        if (!string.IsNullOrEmpty(body))
        {
            sb.Append($"DESCRIPTION:{EscapeIcs(body)}\r\n");
        }

        foreach (var extra in extraIcsLines ?? [])
        {
            // Empty lines and lines holding CR or LF are skipped, since they would split into
            // extra or broken properties.
            if (extra.Length > 0 && !extra.Contains('\r') && !extra.Contains('\n'))
            {
                sb.Append(extra).Append("\r\n");
            }
        }
        sb.Append("END:VJOURNAL\r\n");
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Writes STATUS and PERCENT-COMPLETE as a pair, and COMPLETED only for completed tasks,
    /// falling back to now. All times are converted to UTC before the Z suffix is written.
    /// </summary>
    public static string BuildVTodoIcs(string uid, string title, string? description, DateTimeOffset? startUtc, DateTimeOffset? dueUtc, bool completed, DateTimeOffset? completedUtc, int priority = 0)
    {
        var now = DateTimeOffset.UtcNow;
        var sb = new StringBuilder();
        sb.Append("BEGIN:VCALENDAR\r\n");
        sb.Append("VERSION:2.0\r\n");
        sb.Append("PRODID:-//Evribex//Unified Tasks 1.2//DE\r\n");
        sb.Append("CALSCALE:GREGORIAN\r\n");
        sb.Append("BEGIN:VTODO\r\n");
        sb.Append($"UID:{EscapeIcs(uid)}\r\n");
        sb.Append($"DTSTAMP:{now:yyyyMMdd'T'HHmmss'Z'}\r\n");
        sb.Append($"LAST-MODIFIED:{now:yyyyMMdd'T'HHmmss'Z'}\r\n");
        sb.Append($"SUMMARY:{EscapeIcs(title)}\r\n");
        sb.Append(completed
            ? "STATUS:COMPLETED\r\nPERCENT-COMPLETE:100\r\n"
            : "STATUS:NEEDS-ACTION\r\nPERCENT-COMPLETE:0\r\n");
        if (completed)
        {
            var ts = (completedUtc ?? now).ToUniversalTime();
            sb.Append($"COMPLETED:{ts:yyyyMMdd'T'HHmmss'Z'}\r\n");
        }

        if (startUtc is not null)
        {
            sb.Append($"DTSTART:{startUtc.Value.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}\r\n");
        }

        if (dueUtc is not null)
        {
            sb.Append($"DUE:{dueUtc.Value.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}\r\n");
        }

        // Zero or negative means no PRIORITY line; larger values are clamped, e.g. 12 is written
        // as 9.
        if (priority > 0)
        {
            sb.Append($"PRIORITY:{Math.Clamp(priority, 1, 9)}\r\n");
        }

        if (!string.IsNullOrWhiteSpace(description))
        {
            sb.Append($"DESCRIPTION:{EscapeIcs(description.Trim())}\r\n");
        }

        sb.Append("END:VTODO\r\n");
        sb.Append("END:VCALENDAR\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Title prefers the stored Summary column, then the SUMMARY property, then "Notiz". Body and
    /// category come from the raw ICS through the shared property finder.
    /// </summary>
    public static ParsedNoteItem ParseVJournal(DavResourceItem item)
    {
        var summary = !string.IsNullOrWhiteSpace(item.Summary) ? item.Summary : ExtractIcsProp(item.RawData, "SUMMARY");
        if (string.IsNullOrWhiteSpace(summary))
        {
            summary = "Notiz";
        }
        var desc = ExtractIcsProp(item.RawData, "DESCRIPTION");
        var category = ExtractIcsProp(item.RawData, "CATEGORIES");
        return new ParsedNoteItem(
            HrefName: item.HrefName,
            Uid: item.Uid,
            ETag: item.ETag,
            Title: summary,
            Body: desc,
            Category: category,
            UpdatedAtUtc: item.UpdatedAtUtc,
            RawIcs: item.RawData);
    }

    public static ParsedTaskItem ParseVTodo(DavResourceItem item)
    {
        var summary = !string.IsNullOrWhiteSpace(item.Summary) ? item.Summary : ExtractIcsProp(item.RawData, "SUMMARY");
        if (string.IsNullOrWhiteSpace(summary))
        {
            summary = "Aufgabe";
        }
        var desc = ExtractIcsProp(item.RawData, "DESCRIPTION");
        var statusRaw = ExtractIcsProp(item.RawData, "STATUS");
        var completedRaw = ExtractIcsProp(item.RawData, "PERCENT-COMPLETE");
        var completedUtc = ParseIcsTime(ExtractIcsProp(item.RawData, "COMPLETED"));
        // Any one signal marks the task done: STATUS COMPLETED, PERCENT-COMPLETE exactly "100", or
        // a parseable COMPLETED time.
        var completed = string.Equals(statusRaw, "COMPLETED", StringComparison.OrdinalIgnoreCase)
            || completedRaw == "100"
            || completedUtc.HasValue;
        // Stored StartUtc and EndUtc columns win over DTSTART and DUE in the raw text.
        var startUtc = item.StartUtc ?? ParseIcsTime(ExtractIcsProp(item.RawData, "DTSTART"));
        var dueUtc = item.EndUtc ?? ParseIcsTime(ExtractIcsProp(item.RawData, "DUE"));
        // A missing or non-numeric PRIORITY becomes 0, which BuildVTodoIcs also treats as none.
        var priority = int.TryParse(ExtractIcsProp(item.RawData, "PRIORITY"), NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pri) ? pri : 0;
        return new ParsedTaskItem(
            HrefName: item.HrefName,
            Uid: item.Uid,
            ETag: item.ETag,
            Title: summary,
            Description: desc,
            StartUtc: startUtc,
            DueUtc: dueUtc,
            Completed: completed,
            CompletedUtc: completedUtc,
            Priority: priority,
            UpdatedAtUtc: item.UpdatedAtUtc,
            RawIcs: item.RawData);
    }

    public static string? ExtractIcsProp(string? rawIcs, string propName)
    {
        return Contacts.RfcLineUnfolder.FindIcsProperty(rawIcs, propName);
    }

    /// <summary>
    /// Exact formats come first and all are taken as UTC, so a floating or date-only value is read
    /// as UTC, the latter at midnight. Anything else goes to the general invariant-culture parser,
    /// and failure gives null.
    /// </summary>
    public static DateTimeOffset? ParseIcsTime(string? val)
    {
        if (string.IsNullOrWhiteSpace(val))
        {
            return null;
        }
        var formats = new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd" };
        if (DateTimeOffset.TryParseExact(val.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
        {
            return dt;
        }

        return DateTimeOffset.TryParse(val.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d2) ? d2 : null;
    }

    /// <summary>
    /// The plain text part wins. Otherwise the HTML is turned into text and a leading subject is
    /// cut off. Example with the builder's layout, title "Shop" and body "milk": the tags reduce to
    /// "Shop\n\n\nmilk\n", the run of newlines shrinks to "Shop\n\nmilk", and stripping the subject
    /// leaves "milk".
    /// </summary>
    private static string ExtractNotePlainText(MimeMessage mime)
    {
        if (!string.IsNullOrWhiteSpace(mime.TextBody))
        {
            return mime.TextBody.Trim();
        }

        if (!string.IsNullOrWhiteSpace(mime.HtmlBody))
        {
            var withBreaks = BrAndBlockTagRegex().Replace(mime.HtmlBody, "\n");
            var stripped = AnyHtmlTagRegex().Replace(withBreaks, string.Empty);
            var decoded = WebUtility.HtmlDecode(stripped).Replace("\r\n", "\n");
            var compact = MultiBlankLinesRegex().Replace(decoded, "\n\n");
            var trimmed = compact.Trim();

            var subj = (mime.Subject ?? string.Empty).Trim();
            // The subject is kept when nothing would remain after it, so a title-only note keeps
            // its title as the body.
            if (!string.IsNullOrEmpty(subj) && trimmed.StartsWith(subj, StringComparison.Ordinal))
            {
                var rest = trimmed[subj.Length..].TrimStart('\r', '\n', ' ');
                if (!string.IsNullOrEmpty(rest))
                {
                    return rest;
                }
            }

            return trimmed;
        }

        return string.Empty;
    }

    private static string NormalizeNoteUid(string raw)
    {
        var t = raw.Trim();
        t = t.Trim('<', '>');
        if (t.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
        {
            t = t[..^4];
        }

        return SanitizeNoteUid(t);
    }

    /// <summary>
    /// If no allowed character is left, the result is a new uppercase GUID, so the same empty input
    /// yields a different UID on each call.
    /// </summary>
    private static string SanitizeNoteUid(string raw)
    {
        var sanitized = new string(raw.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '@' or '_').ToArray());
        return sanitized.Length > 0 ? sanitized : Guid.NewGuid().ToString("D").ToUpperInvariant();
    }

    /// <summary>
    /// Same character set as SanitizeNoteUid, but the fallback is a GUID without hyphens; used for
    /// hrefs and Message-IDs.
    /// </summary>
    private static string SanitizeFileStem(string raw)
    {
        var allowed = new string(raw.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '@' or '_').ToArray());
        return allowed.Length > 0 ? allowed : Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Backslashes are escaped first so the escapes added later aren't doubled, and CRLF is
    /// replaced before LF so it becomes one "\n". Example: "a;b\r\nc" becomes "a\;b\nc" with a
    /// literal backslash.
    /// </summary>
    public static string EscapeIcs(string s)
        => s.Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace(";", "\\;").Replace(",", "\\,");

    private static string FirstLineOrDefault(string text, string fallback)
    {
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.Trim();
            if (!string.IsNullOrEmpty(t))
            {
                // Titles taken from the body are cut to 100 characters.
                return t.Length > 100 ? t[..100] : t;
            }
        }

        return fallback;
    }

    private static string TruncatePreview(string text, int maxLen)
    {
        var oneLine = text.Replace("\r\n", " ").Replace('\n', ' ').Trim();
        // Newlines turn into spaces; a cut preview is maxLen characters plus "…", one more than
        // maxLen.
        return oneLine.Length <= maxLen ? oneLine : oneLine[..maxLen] + "…";
    }

    private static string Rfc2822Format(DateTimeOffset dt)
    {
        // Reuse MimeKit's date formatter to guarantee strict RFC 2822 compliance.
        return DateUtils.FormatDate(dt);
    }

    /// <summary>
    /// Matches &lt;br&gt;, &lt;br/&gt;, &lt;/div&gt;, &lt;/p&gt; and &lt;/li&gt;, with or without
    /// attributes; \b keeps tags like &lt;bring&gt; from matching.
    /// </summary>
    [GeneratedRegex(@"<\s*(br|/div|/p|/li)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BrAndBlockTagRegex();

    [GeneratedRegex(@"<[^>]+>", RegexOptions.CultureInvariant)]
    private static partial Regex AnyHtmlTagRegex();

    /// <summary>
    /// Reduces three or more newlines to two, so at most one blank line remains between paragraphs.
    /// </summary>
    [GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant)]
    private static partial Regex MultiBlankLinesRegex();
}
