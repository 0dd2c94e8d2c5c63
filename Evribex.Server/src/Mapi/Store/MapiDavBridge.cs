/*
 * Turns DAV items (vCard contacts, calendar events, tasks and note journals) into MAPI property
 * bags for reading, and turns saved MAPI messages back into ICS or vCard text stored in the same
 * DAV collection. Reading dispatches on the folder's collection kind to a per-kind mapper, then
 * fills shared subject, flag, time and size properties; a change number is derived by hashing ETag
 * and SyncSeq. SaveAsync reuses the existing item's href, UID and raw data where present. It
 * checks quota and item size through EnsureLimitsAsync before every write, records the size delta
 * afterwards and publishes a change event. Notes in the collection with slug "default" go through
 * the unified-notes bridge on both save and delete; other notes are stored as plain VJOURNAL
 * items.
 */
using System.Security.Cryptography;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Protocols.Notes;
using Evribex.Server.Mapi.Emsmdb;

namespace Evribex.Server.Mapi.Store;

/// <summary>MAPI-Sicht auf DAV-Items: vCard/VEVENT/VTODO/VJOURNAL als Kontakt, Termin,
/// Aufgabe oder Notiz lesen und in dieselbe DAV-Collection zurückschreiben.</summary>
public static class MapiDavBridge
{
    /// <summary>
    /// MAPI task status value for a finished task. TaskToMapi and SaveAsync both compare against
    /// it, and it matches the literal 2 in SaveAsync's reverse status switch, so the mapping stays
    /// symmetric.
    /// </summary>
    public const uint TaskStatusCompleted = 2;
    /// <summary>ICS-Property für die Notiz-Farbe — User-X-Property, überlebt DAV-Round-Trips
    /// über Apple-Notes-Cluster, MAPI-/EAS-Saves und direkten CalDAV-PUTs.</summary>
    public const string NoteColorProperty = "X-EVRIBEX-NOTE-COLOR";

    // PidTagConversationTopic
    private const uint TagConversationTopic = 0x0070001Fu;
    // PidTagMessageFlags
    private const uint TagMessageFlags = 0x0E070003u;
    // PidTagImportance
    private const uint TagImportance = 0x00170003u;
    // PidTagMessageSizeExtended
    private const uint TagMessageSizeExtended = 0x0E080014u;
    // PidTagHtml
    private const uint TagHtml = 0x10130102u;
    // PidTagRtfCompressed
    private const uint TagRtfCompressed = 0x10090102u;

    // ---- ausgehend DavResourceItem -> MAPI ----------------------------------

    public static string Key(DavResourceItem item) => MapiMailbox.DavItemKey(item.Id);

    /// <summary>ChangeNumber für ein DAV-Item: ETag + SyncSeq reichen, weil jeder
    /// PUT/DELETE einen frischen ETag und einen gestiegenen SyncSeq bringt.</summary>
    public static long Version(DavResourceItem item)
        => BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(item.ETag + "|" + item.SyncSeq)), 0)
           & long.MaxValue;

    /// <summary>
    /// Each collection kind fills its own parts of the result. Only the address book mapper can add
    /// attachments, and only the calendar mapper adds recipients and exception pairs; tasks and
    /// notes leave all three lists empty. Any kind other than address book, calendar or tasks is
    /// treated as a note.
    /// </summary>
    public static MapiDavContent ToMapi(MapiFolder folder, DavResourceItem item, MapiNamedResolver n, string ownerEmail)
    {
        PropertyBag p = new();
        List<MapiRecipient> recipients = [];
        List<(PropertyBag, byte[])> attachments = [];
        // Serienausnahmen als eingebettete Nachrichten: (Anlage-Props, Termin-Props).
        List<(PropertyBag, PropertyBag)> exceptions = [];
        switch (folder.Dav.Kind)
        {
            case DavCollectionKind.Addressbook:
                MapiContactMapper.ToMapi(VCardContact.Parse(item.RawData), p, n, attachments);
                break;
            case DavCollectionKind.Calendar:
            {
                CalendarObject? o = CalendarObject.Parse(item.RawData);
                // A calendar body that fails to parse still yields an appointment, carrying only
                // the message class and the generic properties set below.
                if (o is not null) MapiCalendarMapper.ToMapi(o, item.Uid, ownerEmail, p, recipients, n, exceptions);
                else p.Set(PropTags.MessageClass, "IPM.Appointment");
                break;
            }
            case DavCollectionKind.Tasks:
                TaskToMapi(item, p, n);
                break;
            default:
                NoteToMapi(item, p, n);
                break;
        }

        // Mappers that set no subject, such as contacts or an unparsable event, get one from the
        // item summary. SplitSubject yields the prefix and the normalized subject, and the
        // normalized part also becomes the conversation topic.
        if (!p.Contains(PropTags.Subject))
        {
            (string, string) s = MapiMailbox.SplitSubject(item.Summary);
            p.Set(PropTags.Subject, item.Summary);
            p.Set(PropTags.SubjectPrefix, s.Item1);
            p.Set(PropTags.NormalizedSubject, s.Item2);
            p.Set(TagConversationTopic, s.Item2);
        }
        // Flag 1 is always set. 0x10 is added only when the mapper produced attachments, which
        // keeps it consistent with HasAttachments on the next line.
        p.Set(TagMessageFlags, 1
            | (attachments.Count > 0 ? 0x10 : 0));
        p.Set(PropTags.HasAttachments, attachments.Count > 0);
        // All three timestamps use UpdatedAtUtc, so they move together whenever the item is
        // updated.
        p.Set(PropTags.MessageDeliveryTime, item.UpdatedAtUtc.UtcDateTime);
        p.Set(PropTags.LastModificationTime, item.UpdatedAtUtc.UtcDateTime);
        p.Set(PropTags.CreationTime, item.UpdatedAtUtc.UtcDateTime);
        p.Set(TagImportance, 1);
        // Both sizes count the characters of RawData, not encoded bytes.
        p.Set(PropTags.MessageSize, item.RawData.Length);
        p.Set(TagMessageSizeExtended, (long)item.RawData.Length);
        return new MapiDavContent(p, recipients, attachments) { Exceptions = exceptions };
    }

    private static void NoteToMapi(DavResourceItem item, PropertyBag p, MapiNamedResolver n)
    {
        p.Set(PropTags.MessageClass, "IPM.StickyNote");
        // The stored summary wins. SUMMARY is read from the raw ICS only when the stored summary
        // is empty.
        string summary = item.Summary.Length > 0 ? item.Summary
            : AppleImapNotesBridge.ExtractIcsProp(item.RawData, "SUMMARY");
        // Line endings are normalized to LF first, so the prefix check and the later CRLF
        // conversion work on one form. Example: summary "Shopping" with description "milk" gives
        // body "Shopping\nmilk". Description "Shopping\nmilk" stays as it is. An empty description
        // gives just "Shopping".
        string desc = AppleImapNotesBridge.ExtractIcsProp(item.RawData, "DESCRIPTION").Replace("\r\n", "\n");
        // Body beginnt mit der Überschrift; fehlt sie in der Beschreibung, wird sie vorangestellt.
        string body = desc.Length == 0 ? summary
            : desc.StartsWith(summary, StringComparison.Ordinal) ? desc : summary + "\n" + desc;
        (string prefix, string norm) = MapiMailbox.SplitSubject(summary);
        p.Set(PropTags.Subject, summary);
        p.Set(PropTags.SubjectPrefix, prefix);
        p.Set(PropTags.NormalizedSubject, norm);
        p.Set(TagConversationTopic, norm);
        // Sticky-Note-Editoren erwarten CRLF.
        p.Set(PropTags.Body, body.Replace("\n", "\r\n"));
        // CATEGORIES becomes a string array for the keywords property, with entries trimmed and
        // blanks dropped, so "a, ,b" yields [a, b]. Nothing is written when the resolver returns
        // no tag.
        string cats = AppleImapNotesBridge.ExtractIcsProp(item.RawData, "CATEGORIES");
        if (cats.Length > 0)
        {
            uint kw = n.Tag(NamedProps.Keywords);
            if (kw != 0) p.Set(kw, cats.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        // Outlook-Notizfarbe 0..4 aus dem ICS-Body; ohne gültigen Wert 3 (Gelb).
        int color = int.TryParse(AppleImapNotesBridge.ExtractIcsProp(item.RawData, NoteColorProperty),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
            out int v) && v is >= 0 and <= 4 ? v : 3;
        // The color computed above is always 0..4, so a stored value of 7 or "x" becomes 3. The
        // named color property is set only when its tag resolves. IconIndex is always set to 768
        // plus the color, so 3 gives 771.
        uint sn = n.Tag(NamedProps.NoteColor);
        if (sn != 0) p.Set(sn, color);
        p.Set(PropTags.IconIndex, 768 + color);
    }

    /// <summary>Titel, Text, Kategorien und Farbe einer Notiz aus MAPI. Mit useSubject=false
    /// wird die erste Body-Zeile zum Titel; stimmt die erste Zeile mit dem Titel überein,
    /// wird sie aus dem Text entfernt.</summary>
    internal static (string Title, string Body, string[] Categories, int? NoteColor) NoteFromMapi(
        PropertyBag p, MapiNamedResolver n, bool useSubject = true)
    {
        // The body is reduced to LF line endings and stripped of trailing whitespace. Its first
        // line, trimmed, is the title candidate when the subject is not used or is empty.
        string body = (p.GetValue<string>(PropTags.Body) ?? string.Empty)
            .Replace("\r\n", "\n").TrimEnd();
        string conform = body.Split('\n', 2)[0].Trim();
        string? subj = useSubject ? p.GetValue<string>(PropTags.Subject) : null;
        // With useSubject, a non-empty subject wins over the first body line. An empty result
        // falls back to "Notiz".
        string title = (subj is { Length: > 0 } ? subj.Trim() : conform);
        if (title.Length == 0) title = "Notiz";
        // The first line is removed from the text when it is non-empty and either serves as the
        // title or equals the trimmed subject exactly (ordinal). This comparison runs before the
        // 255-character cut, so a longer matching line is still removed. Example: body
        // "Milk\r\n\r\nEggs" with useSubject false gives title "Milk" and text "Eggs".
        bool stripped = conform.Length > 0 && (!useSubject || conform == title);
        if (title.Length > 255) title = title[..255];
        string desc = body;
        if (stripped)
        {
            int nl = body.IndexOf('\n');
            // Blank lines directly after the title line are dropped. A single-line body leaves
            // empty text.
            desc = nl < 0 ? string.Empty : body[(nl + 1)..].TrimStart('\n');
        }

        uint catsTag = n.Tag(NamedProps.Keywords);
        // Categories are read only when the keywords tag resolves and holds a string array; any
        // other value type yields an empty list.
        string[] cats = catsTag == 0 ? [] : (p.Get(catsTag)?.Value as string[]) ?? [];
        uint colorTag = n.Tag(NamedProps.NoteColor);
        // Color stays null when the tag is unresolved, absent, not an int, or outside 0..4, so
        // callers can fall back to a stored value.
        int? color = colorTag != 0 && p.Get(colorTag)?.Value is int v && v is >= 0 and <= 4 ? v : null;
        // Categories are trimmed and blanks are removed. Duplicates are removed case-sensitively,
        // and at most 50 are kept, in first-seen order.
        return (title, desc, [.. cats.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct().Take(50)], color);
    }

    /// <summary>X-*- und CATEGORIES-Zeilen aus den VJOURNAL-Komponenten eines ICS lesen.</summary>
    public static List<string> ExtractVJournalExtraLines(string rawIcs)
    {
        // Lines are unfolded first, so folded X- values come back as single lines. A flag tracks
        // whether the current line lies between BEGIN:VJOURNAL and END:VJOURNAL, matched
        // case-insensitively. Only X-* and CATEGORIES: lines inside such a block are kept, in
        // input order; lines of other components are ignored.
        List<string> extra = [];
        bool inJournal = false;
        foreach (string line in RfcLineUnfolder.Enumerate(rawIcs))
        {
            if (line.Equals("BEGIN:VJOURNAL", StringComparison.OrdinalIgnoreCase)) inJournal = true;
            else if (line.Equals("END:VJOURNAL", StringComparison.OrdinalIgnoreCase)) inJournal = false;
            else if (inJournal && (line.StartsWith("X-", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("CATEGORIES:", StringComparison.OrdinalIgnoreCase)))
                extra.Add(line);
        }
        return extra;
    }

    private static void TaskToMapi(DavResourceItem item, PropertyBag p, MapiNamedResolver n)
    {
        p.Set(PropTags.MessageClass, "IPM.Task");
        // ParseOrCreate returns the root and the task component, receiving the item UID as well.
        // Only the component is used here.
        var (_, c) = EasTaskMapper.ParseOrCreate(item.RawData, item.Uid);
        string summary = c.GetText("SUMMARY");
        // SUMMARY from the ICS wins, with the stored summary as fallback.
        if (summary.Length == 0) summary = item.Summary;
        (string prefix, string norm) = MapiMailbox.SplitSubject(summary);
        p.Set(PropTags.Subject, summary);
        p.Set(PropTags.SubjectPrefix, prefix);
        p.Set(PropTags.NormalizedSubject, norm);
        p.Set(TagConversationTopic, norm);
        string desc = c.GetText("DESCRIPTION");
        if (desc.Length > 0) p.Set(PropTags.Body, desc);

        // ICS-STATUS -> Outlook-Taskstatus.
        string status = c.GetText("STATUS").ToUpperInvariant();
        // Anything not listed, including NEEDS-ACTION and a missing STATUS, maps to 0. SaveAsync
        // maps the same numbers back to these ICS values.
        int outlookStatus = status switch
        {
            "COMPLETED" => (int)TaskStatusCompleted,
            "IN-PROCESS" => 1,
            "CANCELLED" => 4,
            _ => 0  // NEEDS-ACTION + Default
        };
        // PERCENT-COMPLETE is clamped to 0..100 and scaled to a fraction, so 150 gives 1.0 and 45
        // gives 0.45. Without a parsable value the fraction is 1.0 for a completed task and 0.0
        // otherwise.
        double pct = int.TryParse(c.GetText("PERCENT-COMPLETE"), out int pctV)
            ? Math.Clamp(pctV, 0, 100) / 100.0
            : (outlookStatus == (int)TaskStatusCompleted ? 1.0 : 0.0);
        Set(NamedProps.TaskStatus, outlookStatus);
        Set(NamedProps.PercentComplete, pct);
        Set(NamedProps.TaskComplete, outlookStatus == (int)TaskStatusCompleted);

        // Start and due come from the item's stored StartUtc and EndUtc, not from the ICS text.
        DateTimeOffset? start = item.StartUtc;
        if (start is not null) Set(NamedProps.TaskStartDate, start.Value.UtcDateTime);
        DateTimeOffset? due = item.EndUtc;
        if (due is not null) Set(NamedProps.TaskDueDate, due.Value.UtcDateTime);
        // COMPLETED is converted with a resolver that maps every zone ID to UTC.
        System.Nullable<ICalDateTime> completed = ICalDateTime.FromProperty(c.Get("COMPLETED"));
        if (completed is { } cc) Set(NamedProps.TaskDateCompleted, cc.ToUtc(_ => TimeZoneInfo.Utc).UtcDateTime);

        List<string> cats = CalendarEventFields.GetCategories(c);
        if (cats.Count > 0) Set(NamedProps.Keywords, cats.ToArray());

        // The same icon index is set for every task, whatever its status.
        p.Set(PropTags.IconIndex, 0x00000500);

        // Writes a named property only when the resolver yields a non-zero tag and the value is
        // not null. Unresolved named properties are skipped silently.
        void Set(NamedPropDef d, object? v)
        {
            if (n.Tag(d) is var tag and not 0 && v is not null) p.Set(tag, v);
        }
    }

    // ---- eingehend MAPI -> DavResourceItem ----------------------------------

    public static async Task<DavResourceItem> SaveAsync(
        MessageObject msg, MapiNamedResolver n, IMailStore store, IMailEventBus bus,
        IMapiStore mapi, CancellationToken ct,
        IBlobStore? blobs = null)
    {
        // A folder without a DAV collection is rejected with a RopException.
        MapiFolder folder = msg.Folder;
        DavCollection col = folder.Dav ?? throw new RopException(0x80040102);
        Principal owner = msg.Logon.Mailbox.Owner;
        // The existing href name without its extension becomes the base uid, which keeps hrefs
        // stable across saves. New items get a version-7 GUID in 32-digit N format, later suffixed
        // with .ics, .vcf or @evribex.
        DavResourceItem? existing = msg.DavItem;
        // UID stabil über PUTs — bestehende Items behalten ihren Href-Namen.
        string uid = existing is not null
            ? Path.GetFileNameWithoutExtension(existing.HrefName)
            : Guid.CreateVersion7().ToString("N");

        switch (col.Kind)
        {
            case DavCollectionKind.Notes:
            {
                // Any change to, or deletion of, the plain, HTML or RTF body counts as a body
                // edit. Subject edits are detected through either Subject or NormalizedSubject.
                ushort bodyId = PropType.IdOf(PropTags.Body);
                ushort htmlId = PropType.IdOf(TagHtml);
                ushort rtfId = PropType.IdOf(TagRtfCompressed);
                bool subjectChanged = msg.ChangedIds.Contains(PropType.IdOf(PropTags.Subject))
                    || msg.ChangedIds.Contains(PropType.IdOf(PropTags.NormalizedSubject));
                bool bodyChanged = msg.ChangedIds.Contains(bodyId) || msg.ChangedIds.Contains(htmlId) || msg.ChangedIds.Contains(rtfId)
                    || msg.DeletedIds.Contains(bodyId) || msg.DeletedIds.Contains(htmlId) || msg.DeletedIds.Contains(rtfId);
                // Nur der Body geändert: Titel aus der ersten Body-Zeile, der Betreff wird nachgezogen.
                bool useSubject = subjectChanged || !bodyChanged;
                (string title, string desc, string[] cats, int? color) = NoteFromMapi(msg.Props, n, useSubject);
                // If the subject changed, it is the title. If only the body changed, the first
                // body line is the title. If neither changed, the subject stays the title. When
                // the body drives the title, the subject properties on the open message are
                // rewritten to match what gets stored.
                if (!useSubject)
                {
                    (string prefix, string norm) = MapiMailbox.SplitSubject(title);
                    msg.Props.Set(PropTags.Subject, title);
                    msg.Props.Set(PropTags.SubjectPrefix, prefix);
                    msg.Props.Set(PropTags.NormalizedSubject, norm);
                    msg.Props.Set(TagConversationTopic, norm);
                }

                // catsChanged is true only when the keywords tag resolves and was set or deleted
                // in this save, so a cleared category list is still noticed.
                uint tagCats = n.Tag(NamedProps.Keywords);
                ushort idCats = tagCats != 0 ? PropType.IdOf(tagCats) : (ushort)0;
                bool catsChanged = idCats != 0 && (msg.ChangedIds.Contains(idCats) || msg.DeletedIds.Contains(idCats));

                // The extra ICS lines carry categories and color. Categories [a, b] become
                // CATEGORIES:a,b after escaping each entry.
                List<string> mapiExtra = [];
                if (cats.Length > 0) mapiExtra.Add("CATEGORIES:" + string.Join(",", cats.Select(AppleImapNotesBridge.EscapeIcs)));
                // When MAPI carries no valid color, the color in the existing item's X-property is
                // reused as parsed. Saving from a client that never sets the color therefore keeps
                // it.
                int? colorFb = color ?? (existing is not null && int.TryParse(AppleImapNotesBridge.ExtractIcsProp(existing.RawData, NoteColorProperty),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
                    out int fb) ? fb : (int?)null);
                if (colorFb is { } cf) mapiExtra.Add($"X-EVRIBEX-NOTE-COLOR:{cf.ToString(System.Globalization.CultureInfo.InvariantCulture)}");

                // An existing non-empty UID is kept. Otherwise the href-based uid is used, without
                // a suffix.
                string mapiUid = existing?.Uid is { Length: > 0 } eu ? eu : uid;
                // The size check uses an estimate of title plus text plus 512 characters, because
                // the final ICS is assembled only after this point.
                await EnsureLimitsAsync(store, owner, col.Id, existing, title.Length + desc.Length + 512, ct).ConfigureAwait(false);
                DavResourceItem saved;
                // Only the collection with slug "default", and only when a blob store is supplied,
                // goes through the unified bridge. The categories argument there is an empty
                // string when MAPI has categories or changed them, and null otherwise; the list
                // itself travels in the extra lines.
                if (col.Slug.Equals("default", StringComparison.OrdinalIgnoreCase) && blobs is not null)
                {
                    saved = await AppleImapNotesBridge.UpsertUnifiedNoteAsync(
                        owner, mapiUid, title, desc,
                        cats.Length > 0 || catsChanged ? string.Empty : null,
                        store, blobs, bus, ct, existing?.HrefName, mapiExtra).ConfigureAwait(false);
                }
                else
                {
                    // Fallback: schlichter VJOURNAL in der Collection.
                    string noteBody = AppleImapNotesBridge.BuildVJournalIcs(mapiUid, title, desc, null, mapiExtra);
                    (_, saved) = await store.PutDavItemAsync(new DavResourceItem
                    {
                        Id = existing?.Id ?? Guid.CreateVersion7(),
                        CollectionId = col.Id,
                        PrincipalId = owner.Id,
                        HrefName = existing?.HrefName ?? uid + ".ics",
                        Uid = mapiUid,
                        ETag = "\"pending\"",
                        ContentType = "text/calendar; charset=utf-8",
                        RawData = noteBody,
                        Summary = title,
                        SecondaryText = desc.Length > 160 ? desc[..160] : desc,
                    }, cancellationToken: ct).ConfigureAwait(false);
                    // The event is published only on this branch; the unified branch receives the
                    // bus as an argument instead.
                    bus.Publish(new GroupwareChangedEvent(owner.Id, col.Kind, col.Slug));
                }
                // Usage changes by the raw-length difference. A new item counts its full length,
                // and a shrinking item records a negative delta.
                DavResourceLimits.Record(owner.Id, saved.RawData.Length - (existing?.RawData.Length ?? 0));
                return saved;
            }

            case DavCollectionKind.Calendar:
            {
                // An existing event body that fails to parse is replaced by a new empty calendar,
                // so the MAPI properties become its whole content.
                CalendarObject cal = existing is not null ? CalendarObject.Parse(existing.RawData) ?? CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE")
                    : CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");
                // Termin-UID aus der GlobalObjectId übernehmen, sonst stabiler Server-Default.
                string calUid = existing?.Uid is { Length: > 0 } eu ? eu
                    : msg.Props.GetValue<byte[]>(n.Tag(NamedProps.GlobalObjectId)) is { } gIdBytes
                        && MapiGlobalObjectId.ToUid(gIdBytes) is { } gUid ? gUid
                        : uid + "@evribex";
                // Each recipient becomes a tuple of type, address, display name, track status and
                // flag bit 2. The SMTP address is preferred over EmailAddress, and entries whose
                // address has no '@', including blank ones, are dropped.
                List<(byte, string, string, int, bool)> recips = [.. msg.Recipients
                    .Select(r => (r.RecipientType,
                        r.Props.GetValue<string>(PropTags.SmtpAddress) ?? r.Props.GetValue<string>(PropTags.EmailAddress) ?? string.Empty,
                        r.Props.GetValue<string>(PropTags.DisplayName) ?? string.Empty,
                        r.Props.GetValue<int>(PropTags.RecipientTrackStatus),
                        (r.Props.GetValue<int>(PropTags.RecipientFlags) & 2) != 0))
                    .Where(r => r.Item2.Contains('@'))];
                // Embedded messages among the attachments are taken as series exceptions. They are
                // passed as (attachment props, appointment props) pairs, the same shape ToMapi
                // produces.
                List<(PropertyBag, PropertyBag)> exceptions = [.. msg.Attachments
                    .Where(a => a.Embedded is not null)
                    .Select(a => (a.Props, a.Embedded!.Props))];
                // The mapper receives the owner's name and display name, with DefaultZone as the
                // zone argument.
                MapiCalendarMapper.FromMapi(msg.Props, recips, cal, calUid, owner.Name, owner.DisplayName, n,
                    DefaultZone(), exceptionItems: exceptions);
                string href = existing?.HrefName ?? uid + ".ics";
                // The calendar is serialized once here just to measure it for the limit check.
                // CalendarStore.SaveAsync then stores it, and its returned raw length feeds the
                // usage delta.
                await EnsureLimitsAsync(store, owner, col.Id, existing, cal.ToIcs().Length, ct).ConfigureAwait(false);
                DavResourceItem r = await CalendarStore.SaveAsync(store, bus, col, owner.Id, existing, href, cal, ct).ConfigureAwait(false);
                DavResourceLimits.Record(owner.Id, r.RawData.Length - (existing?.RawData.Length ?? 0));
                return r;
            }

            case DavCollectionKind.Tasks:
            {
                // Tasks keep an existing UID or use uid plus "@evribex"; unlike events, no
                // GlobalObjectId is consulted.
                string calUid = existing?.Uid is { Length: > 0 } eu ? eu : uid + "@evribex";
                string href = existing?.HrefName ?? uid + ".ics";
                (ICalComponent root, ICalComponent c) = EasTaskMapper.ParseOrCreate(existing?.RawData, calUid);
                string summary = msg.Props.GetValue<string>(PropTags.Subject) ?? string.Empty;
                c.SetText("SUMMARY", summary);
                // The description is stored with LF line endings.
                c.SetText("DESCRIPTION", msg.Props.GetValue<string>(PropTags.Body)?.Replace("\r\n", "\n"));
                // GetN returns 0 when the named status is missing, which maps to NEEDS-ACTION.
                int mapiStatus = GetN<int>(NamedProps.TaskStatus);
                string vStatus = mapiStatus switch
                {
                    2 => "COMPLETED",
                    1 => "IN-PROCESS",
                    4 => "CANCELLED",
                    _ => "NEEDS-ACTION",
                };
                c.Set("STATUS", vStatus);
                // The fraction is rounded to a whole percent, so 0.456 gives 46. A missing value
                // gives 0.
                c.Set("PERCENT-COMPLETE", ((int)Math.Round(GetN<double>(NamedProps.PercentComplete) * 100.0)).ToString(System.Globalization.CultureInfo.InvariantCulture));
                DateTime start = GetN<DateTime>(NamedProps.TaskStartDate);
                // Years outside 1602..4499, including the default DateTime that GetN returns when
                // the property is missing, count as no date, and the ICS property is then removed.
                DateTime? startUtc = start.Year is > 1601 and < 4500 ? start : null;
                DateTime due = GetN<DateTime>(NamedProps.TaskDueDate);
                DateTime? dueUtc = due.Year is > 1601 and < 4500 ? due : null;
                // Dates are written as VALUE=DATE, so only the calendar day survives and the time
                // of day is dropped.
                if (startUtc is { } su) c.Set("DTSTART;VALUE=DATE", su.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                else c.Remove("DTSTART");
                if (dueUtc is { } duv) c.Set("DUE;VALUE=DATE", duv.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                else c.Remove("DUE");
                // A completed task gets COMPLETED from the named completion date, or the current
                // UTC time when that date is unset. Any other status removes COMPLETED.
                if (mapiStatus == TaskStatusCompleted)
                {
                    DateTime comp = GetN<DateTime>(NamedProps.TaskDateCompleted);
                    c.Set("COMPLETED", EasCalendarMapper.FormatUtc(comp.Year > 1601 ? comp : DateTime.UtcNow));
                }
                else c.Remove("COMPLETED");
                uint tagCats = n.Tag(NamedProps.Keywords);
                // When the keywords tag resolves, categories are always written, as an empty array
                // if the message has none.
                if (tagCats != 0) CalendarEventFields.SetCategories(c, msg.Props.Get(tagCats)?.Value as string[] ?? []);
                // DTSTAMP and LAST-MODIFIED are refreshed on every save.
                c.Set("DTSTAMP", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));
                c.Set("LAST-MODIFIED", EasCalendarMapper.FormatUtc(DateTimeOffset.UtcNow));
                // The whole root calendar is serialized, so the size check and the stored body use
                // the same text.
                string body = root.Serialize();
                // The stored StartUtc and EndUtc are the same date-filtered values with zero
                // offset, which TaskToMapi reads back as start and due.
                await EnsureLimitsAsync(store, owner, col.Id, existing, body.Length, ct).ConfigureAwait(false);
                (bool _, DavResourceItem r) = await store.PutDavItemAsync(new DavResourceItem
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    CollectionId = col.Id,
                    PrincipalId = owner.Id,
                    HrefName = href,
                    Uid = calUid,
                    ETag = "\"pending\"",
                    ContentType = "text/calendar; charset=utf-8",
                    RawData = body,
                    Summary = summary,
                    SecondaryText = c.GetText("DESCRIPTION"),
                    StartUtc = startUtc is { } s1 ? new DateTimeOffset(s1, TimeSpan.Zero) : null,
                    EndUtc = dueUtc is { } d1 ? new DateTimeOffset(d1, TimeSpan.Zero) : null,
                }, cancellationToken: ct).ConfigureAwait(false);
                DavResourceLimits.Record(owner.Id, body.Length - (existing?.RawData.Length ?? 0));
                bus.Publish(new GroupwareChangedEvent(owner.Id, col.Kind, col.Slug));
                return r;
            }

            case DavCollectionKind.Addressbook:
            {
                // A new contact gets uid plus ".vcf" as its href. An existing vCard that fails to
                // parse is replaced by an empty contact before the MAPI properties are applied.
                string href = existing?.HrefName ?? uid + ".vcf";
                VCardContact contact = existing is not null ? VCardContact.Parse(existing.RawData) ?? new VCardContact() : new VCardContact();
                // A UID already inside the vCard wins, then the stored item UID, then the
                // href-based uid.
                if (string.IsNullOrWhiteSpace(contact.Uid)) contact.Uid = existing?.Uid ?? uid;
                // Every attachment is passed with its binary data (empty when missing), its long
                // filename and its contact-photo flag.
                List<AttachmentObjectView> atts = [.. msg.Attachments.Select(a => new AttachmentObjectView(
                    a.Props, a.Props.GetValue<byte[]>(PropTags.AttachDataBinary) ?? [],
                    a.Props.GetValue<string>(PropTags.AttachLongFilename),
                    a.Props.GetValue<bool>(PropTags.AttachmentContactPhoto)))];
                MapiContactMapper.FromMapi(msg.Props, atts, contact, n);
                if (string.IsNullOrWhiteSpace(contact.DisplayName)) contact.FullName = "Kontakt";
                // SecondaryText joins the first email, the organization and the first phone with "
                // · ", skipping empty values. An email and a phone without an organization give
                // just those two joined.
                string summaryText = string.Join(" · ", new[] {
                        contact.Emails.FirstOrDefault()?.Value, contact.Organization,
                        contact.Phones.FirstOrDefault()?.Value,
                    }.Where(s => !string.IsNullOrEmpty(s)));
                // The existing raw vCard, if any, is handed to ToVCard together with the product
                // identifier.
                string vcardData = contact.ToVCard(existing?.RawData, "-//Evribex//MAPI CardDAV 1.4//DE");
                // The size check measures the final vCard text, the same text that is stored.
                await EnsureLimitsAsync(store, owner, col.Id, existing, vcardData.Length, ct).ConfigureAwait(false);
                (bool _, DavResourceItem r) = await store.PutDavItemAsync(new DavResourceItem
                {
                    Id = existing?.Id ?? Guid.CreateVersion7(),
                    CollectionId = col.Id,
                    PrincipalId = owner.Id,
                    HrefName = href,
                    Uid = contact.Uid,
                    ETag = "\"pending\"",
                    ContentType = "text/vcard; charset=utf-8",
                    RawData = vcardData,
                    Summary = contact.DisplayName,
                    SecondaryText = summaryText,
                }, cancellationToken: ct).ConfigureAwait(false);
                DavResourceLimits.Record(owner.Id, vcardData.Length - (existing?.RawData.Length ?? 0));
                bus.Publish(new GroupwareChangedEvent(owner.Id, col.Kind, col.Slug));
                return r;
            }
        }
        // Collection kinds without a case above end in the same RopException as a folder without a
        // collection.
        throw new RopException(0x80040102);

        T GetN<T>(NamedPropDef d)
        {
            // Returns default(T) when the named tag is unresolved, absent, or holds another type.
            // A status stored as something other than an int therefore reads as 0.
            uint t = n.Tag(d);
            return t != 0 && msg.Props.Get(t)?.Value is T v ? v : default!;
        }
    }

    /// <summary>Prüft vor einem MAPI-Schreibvorgang Quota und Item-Größe gegen die
    /// DAV-Limits des Principals.</summary>
    public static async Task EnsureLimitsAsync(IMailStore store, Principal owner, Guid collectionId, DavResourceItem? existing, long chars, CancellationToken ct)
    {
        // Only the two listed violations throw, each with its own RopException code; any other
        // result returns normally. chars is a character count, as SaveAsync passes it.
        switch (await DavResourceLimits.CheckPutAsync(store, owner, collectionId, existing, chars, ct).ConfigureAwait(false))
        {
            case DavLimitViolation.QuotaExceeded: throw new RopException(0x80040120);
            case DavLimitViolation.ResourceTooLarge: throw new RopException(0x80040305);
        }
    }

    /// <summary>DavResourceItem in der MapiFolder-Collection löschen. Notizen der Default-Collection
    /// gehen über die Unified-Notes-Bridge.</summary>
    public static async Task DeleteAsync(MapiFolder folder, DavResourceItem item, IMailStore store, IMailEventBus bus, Principal owner, CancellationToken ct)
    {
        DavCollection col = folder.Dav ?? throw new RopException(0x80040102);
        // Notes in the "default" slug are deleted through the unified bridge by href name, then
        // the method returns early without publishing an event itself.
        if (col.Kind == DavCollectionKind.Notes && col.Slug.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            await AppleImapNotesBridge.DeleteUnifiedNoteAsync(owner, item.HrefName, store, bus, ct).ConfigureAwait(false);
            return;
        }
        // Other items are deleted by collection ID and href name, with null as the third argument,
        // and a change event is published afterwards.
        await store.DeleteDavItemAsync(col.Id, item.HrefName, null, ct).ConfigureAwait(false);
        bus.Publish(new GroupwareChangedEvent(owner.Id, col.Kind, col.Slug));
    }

    /// <summary>
    /// Looks up the zone ID Europe/Berlin and falls back to UTC when the system has no such zone.
    /// SaveAsync passes the result to the calendar mapper.
    /// </summary>
    public static TimeZoneInfo DefaultZone()
        => TimeZoneInfo.TryFindSystemTimeZoneById("Europe/Berlin", out TimeZoneInfo? tz) ? tz : TimeZoneInfo.Utc;
}
