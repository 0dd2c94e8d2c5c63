/*
 * Resolves EWS item ids to stored mail messages or to DAV calendar, contact and task resources,
 * renders them as EWS item XML for a requested shape, and serves GetItem and FindItem on top of
 * that. GetItem resolves each id through ResolveAsync and ResolveKeyAsync. FindItem builds
 * EwsResolvedItem values straight from folder listings. Both then call ToXmlAsync, which takes the
 * full element list from BuildElementsAsync and filters it by the ItemShape from ParseShape.
 * FindItem filters and sorts by reading values back out of that rendered XML through PropertyOf,
 * and it bulk-loads extended properties per listing and hands them down as preloaded dictionaries.
 * Every rendered item is charged against the context's response budget, and each EwsError becomes
 * an error message for its own id or folder.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Xml.Linq;
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Ews;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Ews;

/// <summary>Item find/get + one shape for every surface so property extraction is not
/// duplicated.</summary>
public static class EwsItems
{
    /// <summary>
    /// T qualifies item and property elements; M qualifies response wrappers such as Items and
    /// RootFolder.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;
    private static readonly XNamespace M = EwsXml.M;

    /// <summary>Elements FindItem never returns (Mime alone can be megabytes).</summary>
    private static readonly HashSet<string> GetItemOnly = new()
    {
        "MimeContent", "Body", "Attachments", "InternetMessageHeaders", "Recurrence",
        "FirstOccurrence", "LastOccurrence", "ModifiedOccurrences", "DeletedOccurrences",
        "ReplyTo", "References", "Sender", "BccRecipients",
    };

    /// <summary>
    /// If any of these is wanted outside find mode, BuildElementsAsync loads and parses the whole
    /// message blob; other message properties come from metadata or from the header block alone.
    /// </summary>
    private static readonly HashSet<string> NeedsMime = new()
    {
        "MimeContent", "Body", "Attachments", "InternetMessageHeaders",
        "Sender", "ReplyTo", "References", "InReplyTo", "ToRecipients", "CcRecipients",
        "BccRecipients", "Importance", "Sensitivity", "IsReadReceiptRequested", "Preview",
    };

    /// <summary>Default-shape element set across mail, calendar, contact and task items.</summary>
    private static readonly string[] DefaultElements =
    {
        "ItemId", "ParentFolderId", "ItemClass", "Subject", "Sensitivity", "Body", "Attachments",
        "DateTimeReceived", "Size", "Categories", "Importance", "IsDraft", "IsFromMe",
        "HasAttachments", "DateTimeSent", "DateTimeCreated", "DisplayTo", "DisplayCc",
        "LastModifiedTime", "ConversationId", "From", "Sender", "ToRecipients", "CcRecipients",
        "IsRead", "InternetMessageId", "ConversationTopic", "Flag", "Preview", "UID",
        "RecurrenceId", "Start", "End", "OriginalStart", "IsAllDayEvent", "LegacyFreeBusyStatus",
        "Location", "IsMeeting", "IsCancelled", "IsRecurring", "CalendarItemType",
        "MyResponseType", "Organizer", "RequiredAttendees", "OptionalAttendees", "Resources",
        "ReminderIsSet", "ReminderMinutesBeforeStart", "Recurrence", "ModifiedOccurrences",
        "DeletedOccurrences", "StartTimeZone", "EndTimeZone", "TimeZone", "AppointmentSequenceNumber",
        "IsResponseRequested",
        // contact-wanted
        "FileAs", "DisplayName", "GivenName", "MiddleName", "Surname", "Nickname", "CompanyName",
        "Department", "JobTitle", "EmailAddresses", "PhoneNumbers", "PhysicalAddresses",
        "ImAddresses", "Birthday", "BusinessHomePage", "CompleteName", "HasPicture",
        // task-wanted
        "DueDate", "StartDate", "CompleteDate", "Status", "PercentComplete", "IsComplete",
    };

    /// <summary>A resolved item id. Kind-unified: a mail hit and a DAV item are both
    /// (folder, resolved thing, key) — surfaces don't care which they got.</summary>
    public static async Task<EwsResolvedItem> ResolveAsync(EwsContext ctx, XElement idElement)
    {
        // Only the two occurrence id forms get special handling; every other id element falls
        // through to the plain Id attribute below.
        switch (idElement.Name.LocalName)
        {
            // The occurrence id is read from the OccurrenceId attribute, and master.Master strips
            // any occurrence part, so the series item itself is resolved.
            case "RecurringMasterItemId":
            {
                // A series master addressed through one of its occurrences: resolve the master.
                EwsItemKey master = EwsIds.ParseItem(EwsXml.Attr(idElement, "OccurrenceId"))
                                    ?? throw EwsError.MalformedId();
                return await ResolveKeyAsync(ctx, master.Master);
            }
            case "OccurrenceItemId":
            {
                EwsItemKey master = EwsIds.ParseItem(EwsXml.Attr(idElement, "RecurringMasterId"))
                                    ?? throw EwsError.MalformedId();
                // InstanceIndex is 1-based and must lie in 1..5000; a missing or non-numeric value
                // is rejected the same way as an out-of-range one.
                if (!int.TryParse(EwsXml.Attr(idElement, "InstanceIndex"), out int instanceIndex)
                    || instanceIndex < 1 || instanceIndex > 5000)
                    throw new EwsError("ErrorInvalidIdMalformed", "InstanceIndex out of range.");
                EwsResolvedItem parent = await ResolveKeyAsync(ctx, master.Master);
                CalendarObject cal = CalendarObject.Parse(parent.Dav?.RawData)
                                     ?? throw EwsError.ItemNotFound();
                ICalComponent? series = cal.Master;
                (DateTimeOffset S, DateTimeOffset E, bool A)? s = series is null ? null : cal.GetTimes(series);
                if (s is null || !cal.IsRecurring)
                    throw new EwsError("ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange", "No such occurrence.");
                // Expand from well before the series so modified occurrences at their old
                // slots still count toward the index (EWS indexes the expanded view).
                EventOccurrence occ = cal.Expand(s.Value.S.AddDays(-1), s.Value.S.AddYears(100), instanceIndex)
                    .ElementAtOrDefault(instanceIndex - 1)
                    ?? throw new EwsError("ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange", "No such occurrence.");
                // Key by the stable recurrence-id, never the positional 1-based index: an index
                // re-resolves against whatever the series expands to by fetch time, so a
                // moved/modified or newly added occurrence would mutate the wrong instance.
                return parent with { Key = master.Master.AsOccurrence(occ.RecurrenceIdUtc ?? occ.StartUtc) };
            }
        }
        // ItemId and any other element carry the encoded key in their Id attribute; an unparseable
        // value is a malformed-id error.
        EwsItemKey key2 = EwsIds.ParseItem(EwsXml.Attr(idElement, "Id")) ?? throw EwsError.MalformedId();
        return await ResolveKeyAsync(ctx, key2);
    }

    /// <summary>Resolve an <see cref="EwsItemKey"/> to its parent folder and item.</summary>
    public static async Task<EwsResolvedItem> ResolveKeyAsync(EwsContext ctx, EwsItemKey key)
    {
        // For messages, a deleted message, a mailbox owned by another principal, or a hidden
        // mailbox all give ItemNotFound, so these cases look the same as a missing id.
        if (key.Kind == EwsItemIdKind.Message)
        {
            MailMessageMeta meta = await ctx.Store.GetMessageByIdAsync(key.MessageId, ctx.Ct)
                                   ?? throw EwsError.ItemNotFound();
            if (meta.DeletedAtUtc is not null) throw EwsError.ItemNotFound();
            Mailbox? box = await ctx.Store.GetMailboxByIdAsync(meta.MailboxId, ctx.Ct);
            if (box is null || box.PrincipalId != meta.PrincipalId || EwsFolders.IsHiddenMailbox(box))
                throw EwsError.ItemNotFound();
            EwsFolder folder = await EwsFolders.ForMailboxAsync(ctx, box);
            return new EwsResolvedItem(key, folder, meta, null);
        }
        // The folder is resolved first, and the href is then looked up inside that folder's
        // collection; Collection! relies on a DAV-keyed folder having one.
        EwsFolder parent = await EwsFolders.ResolveKeyAsync(ctx, key.Folder);
        DavResourceItem dav = await ctx.Store.GetDavItemByHrefAsync(parent.Collection!.Id, key.Href, ctx.Ct)
                              ?? throw EwsError.ItemNotFound();
        if (dav.DeletedAtUtc != null) throw EwsError.ItemNotFound();
        // Occurrence keys are accepted only for calendar collections; an occurrence key on
        // contacts or tasks is reported as malformed.
        if (key.Kind == EwsItemIdKind.Occurrence && key.DavKind != DavCollectionKind.Calendar)
            throw EwsError.MalformedId();
        return new EwsResolvedItem(key, parent, null, dav);
    }

    /// <summary>Parse ItemShape. <paramref name="findMode"/> drops the instance-only heavyweights
    /// (FindItem never returns them).</summary>
    public static ItemShape ParseShape(XElement? shape, bool findMode)
    {
        // A null set means no filtering, because Wants then accepts every name. With a non-null
        // set, a Default or absent BaseShape also adds the default element list.
        HashSet<string>? wanted = EwsShape.Wanted(shape, DefaultElements, "ItemId");
        if (wanted != null)
        {
            string bs = EwsXml.Val(shape, "BaseShape");
            if (bs == "Default" || bs == "") wanted.UnionWith(DefaultElements);
        }
        var exts = EwsShape.ExtendedFields(shape);
        // ExtendedProperty is added so the filter in ToXmlAsync keeps the extended property
        // elements that BuildElementsAsync inserts.
        if (exts.Count > 0 && wanted != null) wanted.Add("ExtendedProperty");
        return new ItemShape(wanted, EwsShape.IncludeMime(shape, wanted),
            EwsShape.BodyType(shape), findMode, exts);
    }

    /// <summary>
    /// Wanted null means every property; FindMode drops GetItemOnly elements; ExtendedFields lists
    /// the requested MAPI properties in request order.
    /// </summary>
    public sealed record ItemShape(HashSet<string>? Wanted, bool IncludeMime, string BodyType,
        bool FindMode, IReadOnlyList<EwsExtendedFieldKey> ExtendedFields);

    /// <summary>
    /// A name passes when it is wanted (or everything is) and, in find mode, is not GetItemOnly; so
    /// Body is dropped from FindItem even when all properties are requested.
    /// </summary>
    private static bool Wants(ItemShape shape, string name) =>
        (shape.Wanted == null || shape.Wanted.Contains(name))
        && (!shape.FindMode || !GetItemOnly.Contains(name));

    /// <summary>Render one item element for the requested shape. Every surface funnels through
    /// here, so which properties exist lives in one place. <paramref name="preloadedExt"/> lets
    /// FindItem bulk-load extended properties once instead of one query per row.</summary>
    public static async Task<XElement> ToXmlAsync(EwsContext ctx, EwsResolvedItem item, ItemShape shape,
                                                  IReadOnlyDictionary<string, EwsExtendedPropertyValue>? preloadedExt = null)
    {
        var (name, kids) = await BuildElementsAsync(ctx, item, shape, preloadedExt);
        // MimeContent ignores Wanted: it is kept only when MIME was asked for and the call is not
        // in find mode; every other element goes through Wants.
        return new XElement(T + name, kids.Where(e => e.Name.LocalName == "MimeContent"
            ? shape.IncludeMime && !shape.FindMode : Wants(shape, e.Name.LocalName)));
    }

    /// <summary>
    /// Returns the root element name and the complete, unfiltered child list; ToXmlAsync and the
    /// FindItem filters both work from this list.
    /// </summary>
    private static async Task<(string, List<XElement>)> BuildElementsAsync(EwsContext ctx,
        EwsResolvedItem item, ItemShape shape, IReadOnlyDictionary<string, EwsExtendedPropertyValue>? preloadedExt)
    {
        string parentId = item.Folder.Id;
        List<XElement>? extXml = null;
        // Extended properties load only when fields were requested and the item has an object key;
        // a null preloadedExt falls back to a per-item LoadAsync.
        if (shape.ExtendedFields.Count > 0)
        {
            string? objKey = EwsExtendedProperties.ObjectKeyOf(item);
            if (objKey != null)
            {
                IReadOnlyDictionary<string, EwsExtendedPropertyValue> vals = preloadedExt
                    ?? await EwsExtendedProperties.LoadAsync(ctx, item.Folder.Owner.Id, objKey, shape.ExtendedFields);
                if (vals.Count > 0)
                {
                    extXml = new List<XElement>();
                    // Iterating the requested fields rather than the loaded values keeps the
                    // output in request order and skips fields that have no stored value.
                    foreach (var f in shape.ExtendedFields)
                        if (vals.TryGetValue(f.CanonicalKey, out var v))
                            extXml.Add(EwsExtendedProperty.ToXml(f, v.Value));
                }
            }
        }
        if (item.Message is { } meta)
        {
            // Preview is rendered only for 2013-or-later clients, and when it is wanted it forces
            // a full MIME parse even in find mode.
            bool wantPreview = ctx.Is2013OrLater && (shape.Wanted == null || shape.Wanted.Contains("Preview"));
            // Outside find mode the full message is parsed when MIME is included, when all
            // properties are wanted, or when any NeedsMime property is wanted.
            bool needMime = (!shape.FindMode && (shape.IncludeMime || shape.Wanted == null
                || shape.Wanted.Overlaps(NeedsMime))) || wantPreview;
            // When only ConversationId or InternetMessageHeaders need raw data, just the header
            // block is read from the blob stream instead of the whole message.
            bool needHeaders = !needMime && (shape.Wanted == null
                || shape.Wanted.Contains("ConversationId") || shape.Wanted.Contains("InternetMessageHeaders"));
            MimeMessage? mime = null;
            HeaderList? headersOnly = null;
            byte[]? raw = null;
            // A missing blob leaves raw null; a blob that fails to parse leaves mime null while
            // raw is still passed to the mapper.
            if (needMime)
            {
                raw = await ReadBlobAsync(ctx, meta.BlobSha256Hex);
                if (raw != null)
                    try { mime = await MimeMessage.LoadAsync(new MemoryStream(raw, writable: false), ctx.Ct); }
                    catch (FormatException) { mime = null; }
            }
            else if (needHeaders)
            {
                // The stream is disposed asynchronously once the headers are read; a missing blob
                // or bad headers leaves headersOnly null.
                await using System.IO.Stream? hs = await ctx.Blobs.OpenReadAsync(meta.BlobSha256Hex, ctx.Ct);
                if (hs != null)
                    try { headersOnly = await HeaderList.LoadAsync(hs, ctx.Ct); }
                    catch (FormatException) { headersOnly = null; }
            }
            // The body is included only outside find mode.
            EwsMessageShape msgShape = new(shape.IncludeMime, shape.BodyType,
                IncludeBody: !shape.FindMode, IncludeHeaders: shape.Wanted == null || shape.Wanted.Contains("InternetMessageHeaders"));
            return ("Message", EwsMessageMapper.ToEws(meta, mime, raw, parentId, await ctx.MyAddressesAsync(), msgShape,
                ctx.Is2013OrLater, extXml, headersOnly));
        }
        DavResourceItem dav = item.Dav!;
        // A non-owner reading a private item gets the redacted view; owners keep the stored payload.
        DavResourceItem view = !item.Folder.IsOwn(ctx.User)
            && SharedCalendarDav.IsPrivate(dav) ? SharedCalendarDav.ViewFor(dav) : dav;
        // The change key comes from the item's sync sequence, so each stored change that advances
        // SyncSeq produces a new change key.
        string changeKey = EwsIds.ChangeKey(dav.SyncSeq);
        (string, List<XElement>) result;
        switch (item.Key.DavKind)
        {
            case DavCollectionKind.Calendar:
                CalendarObject cal = CalendarObject.Parse(view.RawData) ?? throw EwsError.ItemNotFound();
                ICalComponent component = cal.Master ?? throw EwsError.ItemNotFound();
                EventOccurrence? occurrence = null;
                // An override with its own times replaces the master component and is flagged as
                // an exception. Otherwise a slot is synthesized at the recurrence-id with the
                // master's duration, so a 90-minute master and recurrence-id R give R to R plus 90
                // minutes.
                if (item.Key.OccurrenceUtc is { } recId)
                {
                    ICalComponent? ov = cal.FindOverride(recId);
                    if (ov != null && cal.GetTimes(ov) is { } t)
                    {
                        component = ov;
                        occurrence = new EventOccurrence(t.Start, t.End, t.AllDay, recId, ov, true);
                    }
                    else if (cal.GetTimes(component) is { } m)
                        occurrence = new EventOccurrence(recId, recId + (m.End - m.Start), m.AllDay, recId, component, false);
                }
                // Keep the series id stable when the client opened an occurrence.
                var seriesKey = item.Key.Master;
                // The lambda lets the calendar mapper mint occurrence item ids from a
                // recurrence-id; the size reported is the length of the stored raw data, not the
                // redacted view.
                EwsCalendarContext cctx = new(item.Id, changeKey, parentId, await ctx.MyAddressesAsync(), ctx.Zone,
                    r => EwsIds.ItemId(seriesKey.AsOccurrence(r)), dav.UpdatedAtUtc, dav.RawData.Length);
                result = ("CalendarItem", EwsCalendarMapper.ToEws(cal, component, occurrence, cctx));
                break;
            case DavCollectionKind.Contacts:
                // The contact mapper also receives a second encoded id built from a prefixed form
                // of the key's raw string.
                VCardContact vc = VCardContact.Parse(view.RawData);
                result = ("Contact", EwsContactMapper.ToEws(vc, item.Id, changeKey, parentId,
                    dav.UpdatedAtUtc, EwsIds.Encode("patt:" + item.Key.Raw)));
                break;
            case DavCollectionKind.Tasks:
                // If the payload has no VTODO, an empty one is rendered, so the task still appears
                // with its id and timestamps.
                ICalComponent todo = EwsTaskMapper.Todo(ICalComponent.Parse(view.RawData))
                                     ?? new ICalComponent("VTODO");
                result = ("Task", EwsTaskMapper.ToEws(todo, item.Id, changeKey, parentId, dav.UpdatedAtUtc));
                break;
            // Unknown collection kinds render a bare ItemId carrying the id and change key.
            default:
                result = ("Item", new List<XElement> { new XElement(T + "ItemId",
                    new XAttribute("Id", item.Id), new XAttribute("ChangeKey", changeKey)) });
                break;
        }
        // Requested extended properties sit right after HasAttachments when the item has one.
        if (extXml is { Count: > 0 })
        {
            // The extended properties are inserted after HasAttachments when that element exists,
            // and otherwise appended at the end.
            int at = result.Item2.FindIndex(e => e.Name.LocalName == "HasAttachments");
            if (at >= 0) result.Item2.InsertRange(at + 1, extXml);
            else result.Item2.AddRange(extXml);
        }
        return result;
    }

    /// <summary>
    /// Buffers the whole blob in memory; returns null when the store has no blob for this hash.
    /// </summary>
    public static async Task<byte[]?> ReadBlobAsync(EwsContext ctx, string sha)
    {
        await using System.IO.Stream? s = await ctx.Blobs.OpenReadAsync(sha, ctx.Ct);
        if (s == null) return null;
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ctx.Ct);
        return ms.ToArray();
    }

    /// <summary>Value of a property by FieldURI, for FindItem restrictions and sorting — reads the
    /// same rendered element GetItem would return, so filtering can't disagree with display.</summary>
    public static object? PropertyOf(XElement itemXml, string fieldUri,
        IReadOnlyDictionary<string, EwsExtendedPropertyValue>? extValues = null)
    {
        // Keys starting with ext: are extended properties and never read from the rendered XML;
        // with no bulk-loaded values, or no entry, the result is null.
        if (fieldUri.StartsWith("ext:", StringComparison.OrdinalIgnoreCase))
        {
            // MAPI extended property: looked up by canonical key in the bulk-loaded values, so
            // filters/sorts see the same value GetItem returned.
            if (extValues == null || !extValues.TryGetValue(fieldUri, out EwsExtendedPropertyValue? ev)) return null;
            return EwsExtendedProperty.ToRestrictionValue(ev.Value);
        }
        // The prefix up to the first colon is dropped, so "item:Subject" becomes "Subject"; with
        // no colon IndexOf gives -1 and the whole string is used.
        string name = fieldUri[(fieldUri.IndexOf(':') + 1)..];
        XElement? e = EwsXml.Child(itemXml, name);
        if (e == null) return null;
        // Whole-element properties that must not flatten to the concatenated leaf text:
        // ConversationId/Id is the Id attribute (an equality restriction/sort against the
        // attribute value would otherwise never match), a single mailbox is Name+Address, and any
        // other structured element collapses to its leaf values joined by spaces.
        if (name == "ConversationId") return EwsXml.Attr(e, "Id");
        // A single mailbox compares as "address name", so a Contains restriction can match either
        // part.
        if (EwsXml.Child(e, "Mailbox") is { } mb)
            return EwsXml.Val(mb, "EmailAddress") + " " + EwsXml.Val(mb, "Name");
        // Leaf values are coerced in order: the strings "true" and "false" become bool, an
        // ISO-like timestamp becomes a date, and an integer shorter than 19 characters becomes a
        // long (so "42" becomes 42). Anything else stays as the trimmed string.
        if (e.HasElements) return string.Join(' ', e.Descendants().Where(d => !d.HasElements).Select(d => d.Value));
        string v = e.Value.Trim();
        if (v == "true" || v == "false") return v == "true";
        // The shape check at positions 4 and 10 filters out non-dates cheaply before the parser is
        // tried.
        if (v.Length >= 19 && v[4] == '-' && v[10] == 'T'
            && EwsXml.ParseDateTime(v) is { } dt) return dt;
        if (v.Length is > 0 and < 19 && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return n;
        return v;
    }

    // ── GetItem ─────────────────────────────────────────────────────────────

    public static async Task<XElement> GetItemAsync(EwsContext ctx, XElement req)
    {
        // GetItem never uses find mode, so GetItemOnly elements such as Body and MimeContent can
        // be returned.
        ItemShape shape = ParseShape(EwsXml.Child(req, "ItemShape"), findMode: false);
        List<XElement> messages = new();
        foreach (XElement idEl in EwsXml.Child(req, "ItemIds")?.Elements() ?? Array.Empty<XElement>())
        {
            try
            {
                // The budget is checked before each id and ChargeResponse accounts for the
                // rendered element. An EwsError for one id becomes that id's error message, and
                // the loop goes on to the next id.
                ctx.EnsureResponseBudget();
                EwsResolvedItem item = await ResolveAsync(ctx, idEl);
                // Read access is checked on the resolved parent folder, after resolution, so an
                // unreadable item still costs a lookup.
                if (!item.Folder.CanRead) throw EwsError.AccessDenied();
                messages.Add(EwsSoap.Success("GetItem", new XElement(M + "Items",
                    ctx.ChargeResponse(await ToXmlAsync(ctx, item, shape)))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("GetItem", e)); }
        }
        return EwsSoap.Response("GetItem", messages);
    }

    // ── FindItem ───────────────────────────────────────────────────────────-

    public static async Task<XElement> FindItemAsync(EwsContext ctx, XElement req)
    {
        ItemShape shape = ParseShape(EwsXml.Child(req, "ItemShape"), findMode: true);
        List<XElement> messages = new();
        string traversal = EwsXml.Attr(req, "Traversal");
        // Associated and SoftDeleted traversals return an empty root folder (total 0, last item
        // included) for each readable folder.
        bool isSearch = traversal is "Associated" or "SoftDeleted";
        foreach (XElement fEl in EwsXml.Child(req, "ParentFolderIds")?.Elements() ?? Array.Empty<XElement>())
        {
            try
            {
                ctx.EnsureResponseBudget();
                EwsFolder folder = await EwsFolders.ResolveAsync(ctx, fEl);
                if (!folder.CanRead) throw EwsError.AccessDenied();
                messages.Add(isSearch ? EwsSoap.Success("FindItem", RootFolder(new List<XElement>(), 0, true, null))
                    : await FindInFolderAsync(ctx, req, folder, shape));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("FindItem", e)); }
        }
        return EwsSoap.Response("FindItem", messages);
    }

    private static XElement RootFolder(List<XElement> items, int total, bool last, int? offset)
    {
        XElement r = new(M + "RootFolder");
        if (offset.HasValue) r.Add(new XAttribute("IndexedPagingOffset", offset.Value));
        r.Add(new XAttribute("TotalItemsInView", total),
            new XAttribute("IncludesLastItemInRange", EwsXml.FormatBool(last)),
            new XElement(T + "Items", items));
        return r;
    }

    private static async Task<XElement> FindInFolderAsync(EwsContext ctx, XElement req, EwsFolder folder,
        ItemShape shape)
    {
        XElement? restriction = EwsXml.Child(req, "Restriction");
        string queryString = EwsXml.Val(req, "QueryString");
        XElement? sortOrder = EwsXml.Child(req, "SortOrder");
        XElement? indexedPaging = EwsXml.Child(req, "IndexedPageItemView");
        XElement? calendarView = EwsXml.Child(req, "CalendarView");
        XElement? contactsView = EwsXml.Child(req, "ContactsView");
        // MaxEntriesReturned is taken from whichever view is present, in the order paging,
        // calendar, contacts. It is clamped to 1..1000, and a missing or non-positive value gives
        // 1000; a missing or non-positive offset gives 0.
        int max = int.TryParse(EwsXml.Attr(indexedPaging ?? calendarView ?? contactsView, "MaxEntriesReturned"), out int mq) && mq > 0
            ? Math.Min(mq, 1000) : 1000;
        int offset = int.TryParse(EwsXml.Attr(indexedPaging, "Offset"), out int oq) && oq > 0 ? oq : 0;
        // BasePoint End makes Page count the offset back from the end of the ordered list.
        bool fromEnd = EwsXml.Attr(indexedPaging, "BasePoint") == "End";
        // Extended specs in the restriction/sort must ride the same bulk load, so
        // filtering and ordering agree with what gets returned.
        List<EwsExtendedFieldKey> extKeys = MergeExtendedKeys(shape.ExtendedFields,
            EwsExtendedProperties.ExtractFromXml(restriction), EwsExtendedProperties.ExtractFromXml(sortOrder));
        List<XElement> rendered = new();
        if (folder.Mailbox is { } box)
        {
            // Plain date-ordered listings page on the metadata alone and render just the window;
            // searches and other sorts filter and sort the full rendered set *before* paging so
            // a narrow search can't return a window with no matches.
            List<MailMessageMeta> all = (await ctx.Store.ListMessagesInMailboxAsync(box.Id, false, ctx.Ct)).ToList();
            // Only a listing with no restriction, no query string, and either no sort or a single
            // date sort takes the cheap path.
            bool pushable = restriction is null && queryString.Length == 0
                            && (sortOrder is null || IsDateSort(sortOrder));
            if (pushable)
            {
                // Ordering is descending unless the sort says Ascending, and it always uses
                // InternalDateUtc whichever of the three date fields was named.
                bool ascending = EwsXml.Attr(EwsXml.Child(sortOrder, "FieldOrder"), "Order") == "Ascending";
                List<MailMessageMeta> ordered =
                    (ascending ? all.OrderBy(m => m.InternalDateUtc) : all.OrderByDescending(m => m.InternalDateUtc)).ToList();
                // Only the page window is rendered here, and only the page's extended properties
                // are loaded.
                List<MailMessageMeta> page = Page(ordered, offset, max, fromEnd);
                IReadOnlyDictionary<string, Dictionary<string, EwsExtendedPropertyValue>>? msgExt = shape.ExtendedFields.Count > 0
                    ? await EwsExtendedProperties.LoadBatchAsync(ctx, folder.Owner.Id,
                        page.Select(m => EwsExtendedProperties.ObjectKeyForMessage(m.Id)).ToList(), shape.ExtendedFields)
                    : null;
                foreach (var m in page)
                {
                    Dictionary<string, EwsExtendedPropertyValue>? ext = null;
                    // When a message has no entry, ext stays null and ToXmlAsync loads its
                    // extended properties individually.
                    msgExt?.TryGetValue(EwsExtendedProperties.ObjectKeyForMessage(m.Id), out ext);
                    rendered.Add(ctx.ChargeResponse(await ToXmlAsync(ctx,
                        new EwsResolvedItem(EwsItemKey.ForMessage(m.Id), folder, m, null), shape, ext)));
                }
                // With 250 messages, offset 200 and max 100, the page holds 50 messages, 250 >=
                // 250 so IncludesLastItemInRange is true, and the returned offset is 250.
                return EwsSoap.Success("FindItem",
                    RootFolder(rendered, ordered.Count, offset + page.Count >= ordered.Count, offset + page.Count));
            }
            // On the search path, extended values for every message in the mailbox are loaded so
            // that filters and sorts can see them.
            IReadOnlyDictionary<string, Dictionary<string, EwsExtendedPropertyValue>>? allExt = extKeys.Count > 0
                ? await EwsExtendedProperties.LoadBatchAsync(ctx, folder.Owner.Id,
                    all.Select(m => EwsExtendedProperties.ObjectKeyForMessage(m.Id)).ToList(), extKeys)
                : null;
            // Wanted is null so every property is present for matching, but FindMode stays on, so
            // GetItemOnly elements are absent from the filter tree as well.
            ItemShape msgFilterShape = shape with { Wanted = null };
            List<(XElement X, MailMessageMeta Meta, Dictionary<string, EwsExtendedPropertyValue>? E)> hits = new();
            foreach (var meta in all)
            {
                // Every message is rendered on this path, so cancellation is checked once per
                // message.
                ctx.Ct.ThrowIfCancellationRequested();
                Dictionary<string, EwsExtendedPropertyValue>? extMap = null;
                allExt?.TryGetValue(EwsExtendedProperties.ObjectKeyForMessage(meta.Id), out extMap);
                XElement full = await ToXmlAsync(ctx,
                    new EwsResolvedItem(EwsItemKey.ForMessage(meta.Id), folder, meta, null), msgFilterShape, extMap);
                if (EwsRestriction.Matches(restriction, f => PropertyOf(full, f, extMap)) && MatchesQuery(full, queryString))
                    hits.Add((full, meta, extMap));
            }
            // With no sort order the hits are arranged newest first by internal date.
            var sortedHits = EwsRestriction.Sort(hits, sortOrder, (x, f) => PropertyOf(x.X, f, x.E)).ToList();
            if (sortOrder is null)
                sortedHits = sortedHits.OrderByDescending(x => x.Meta.InternalDateUtc).ToList();
            // Only the page is rendered again with the real shape; the filter-shape XML is used
            // only for matching and sorting.
            var hitPage = Page(sortedHits, offset, max, fromEnd);
            foreach (var x in hitPage)
                rendered.Add(ctx.ChargeResponse(await ToXmlAsync(ctx,
                    new EwsResolvedItem(EwsItemKey.ForMessage(x.Meta.Id), folder, x.Meta, null), shape, x.E)));
            return EwsSoap.Success("FindItem",
                RootFolder(rendered, sortedHits.Count, offset + hitPage.Count >= sortedHits.Count, offset + hitPage.Count));
        }
        // A folder with neither a mailbox nor a collection answers with an empty result.
        if (folder.Collection is not { } col)
            return EwsSoap.Success("FindItem", RootFolder(new List<XElement>(), 0, true, 0));
        IReadOnlyList<DavResourceItem> davItems = await ctx.Store.ListDavItemsAsync(col.Id, false, ctx.Ct);
        IReadOnlyDictionary<string, Dictionary<string, EwsExtendedPropertyValue>>? davExt = extKeys.Count > 0
            ? await EwsExtendedProperties.LoadBatchAsync(ctx, folder.Owner.Id,
                davItems.Select(d => EwsExtendedProperties.ObjectKeyForDav(d.Id)).ToList(), extKeys)
            : null;
        List<(EwsResolvedItem R, XElement X, Dictionary<string, EwsExtendedPropertyValue>? E)> candidates = new();
        // Restriction/QueryString are evaluated against each item's full property tree.
        ItemShape filterShape = shape with { Wanted = null };

        // A CalendarView applies only to calendar collections; on any other kind it is ignored and
        // the generic path below runs.
        if (calendarView is not null && folder.Key.DavKind == DavCollectionKind.Calendar)
        {
            // Calendar view: expand every occurrence of every calendar object over the window
            // (EWS returns one CalendarItem per occurrence, masters and exceptions alike).
            DateTimeOffset from = EwsXml.ParseDateTime(EwsXml.Attr(calendarView, "StartDate"), ctx.Zone) ?? DateTimeOffset.UtcNow.AddMonths(-1);
            DateTimeOffset to = EwsXml.ParseDateTime(EwsXml.Attr(calendarView, "EndDate"), ctx.Zone) ?? from.AddMonths(2);
            if (to - from > TimeSpan.FromDays(732)) to = from.AddDays(732);
            // The stored start and end bounds prefilter objects, and a null bound is treated as
            // unbounded, so objects without stored times are always expanded.
            foreach (DavResourceItem d in davItems.Where(x => (x.EndUtc ?? DateTimeOffset.MaxValue) >= from
                                                              && (x.StartUtc ?? DateTimeOffset.MinValue) <= to))
            {
                CalendarObject? cal = CalendarObject.Parse(d.RawData);
                if (cal?.Master is null) continue;
                Dictionary<string, EwsExtendedPropertyValue>? ev = null;
                davExt?.TryGetValue(EwsExtendedProperties.ObjectKeyForDav(d.Id), out ev);
                EwsItemKey baseKey = EwsItemKey.ForDav(folder.Owner.Id, col.Kind, col.Slug, d.HrefName);
                // Each object expands to at most 1000 occurrences within the window.
                foreach (var o in cal.Expand(from, to, 1000))
                {
                    // Occurrences of a recurring object get occurrence keys; a non-recurring
                    // object reuses the base key.
                    EwsItemKey key = cal.IsRecurring && o.RecurrenceIdUtc is { } r ? baseKey.AsOccurrence(r) : baseKey;
                    EwsResolvedItem ri = new(key, folder, null, d);
                    candidates.Add((ri, await ToXmlAsync(ctx, ri, filterShape, ev), ev));
                }
            }
            // The calendar view applies only the restriction; QueryString, SortOrder and offset
            // are not used on this path.
            var matched = candidates.Where(c => EwsRestriction.Matches(restriction, f => PropertyOf(c.X, f, c.E))).ToList();
            List<(EwsResolvedItem R, XElement X, Dictionary<string, EwsExtendedPropertyValue>? E)> calPage
                = matched.OrderBy(c => PropertyOf(c.X, "calendar:Start") is DateTimeOffset dt ? dt : DateTimeOffset.MinValue).Take(max).ToList();
            foreach (var c in calPage)
                rendered.Add(ctx.ChargeResponse(await ToXmlAsync(ctx, c.R, shape, c.E)));
            // If more items match than max, the answer is an ErrorCalendarViewRangeTooBig error
            // rather than a truncated page.
            return matched.Count > max
                ? EwsSoap.Error("FindItem", "ErrorCalendarViewRangeTooBig", "The calendar view range has more items than MaxEntriesReturned.")
                : EwsSoap.Success("FindItem", RootFolder(rendered, matched.Count, true, null));
        }

        // The generic path renders every item, then applies the restriction, the query string and,
        // for ContactsView, the name range, before sorting and paging.
        foreach (DavResourceItem d in davItems)
        {
            Dictionary<string, EwsExtendedPropertyValue>? ev = null;
            davExt?.TryGetValue(EwsExtendedProperties.ObjectKeyForDav(d.Id), out ev);
            EwsResolvedItem ri = new(EwsItemKey.ForDav(folder.Owner.Id, col.Kind, col.Slug, d.HrefName), folder, null, d);
            XElement full = await ToXmlAsync(ctx, ri, filterShape, ev);
            if (!EwsRestriction.Matches(restriction, f => PropertyOf(full, f, ev))) continue;
            if (!EwsItems.MatchesQuery(full, queryString)) continue;
            if (contactsView is not null && !InNameRange(full, contactsView)) continue;
            candidates.Add((ri, full, ev));
        }
        var sorted = EwsRestriction.Sort(candidates, sortOrder,
            (x, f) => PropertyOf(x.X, f, x.E)).ToList();
        List<(EwsResolvedItem R, XElement X, Dictionary<string, EwsExtendedPropertyValue>? E)> davPage
            = Page(sorted, offset, max, fromEnd);
        foreach (var x in davPage)
            rendered.Add(ctx.ChargeResponse(await ToXmlAsync(ctx, x.R, shape, x.E)));
        return EwsSoap.Success("FindItem",
            RootFolder(rendered, sorted.Count, offset + davPage.Count >= sorted.Count, offset + davPage.Count));
    }

    /// <summary>
    /// End-anchored example: with 10 items, offset 2 and max 3, take is 3 and skip is 10-2-3 = 5,
    /// giving items 5 to 7. An offset of 12 gives take 0 and an empty page.
    /// </summary>
    private static List<T> Page<T>(List<T> list, int offset, int max, bool fromEnd)
    {
        if (fromEnd)  // end-anchored paging: offset counts back from the end
        {
            int take = Math.Max(0, Math.Min(max, list.Count - offset));
            return list.Skip(Math.Max(0, list.Count - offset - max)).Take(take).ToList();
        }
        return list.Skip(offset).Take(max).ToList();
    }

    private static bool InNameRange(XElement contact, XElement view)
    {
        // Compares FileAs, or DisplayName when FileAs is absent, against InitialName and FinalName
        // using case-insensitive ordinal order. The bounds are inclusive and an empty bound is
        // open.
        string name = (PropertyOf(contact, "contacts:FileAs") ?? PropertyOf(contact, "contacts:DisplayName"))?.ToString() ?? string.Empty;
        string from = EwsXml.Attr(view, "InitialName"), to = EwsXml.Attr(view, "FinalName");
        return (from.Length == 0 || string.Compare(name, from, StringComparison.OrdinalIgnoreCase) >= 0)
            && (to.Length == 0 || string.Compare(name, to, StringComparison.OrdinalIgnoreCase) <= 0);
    }

    /// <summary>QueryString: each whitespace-separated word must appear in some searchable string
    /// field (subject/sender/to/body/organizer/location...) — a practical Contains, not the full
    /// AQS grammar.</summary>
    private static bool MatchesQuery(XElement item, string query)
    {
        if (query.Length == 0) return true;
        // The text searched is the leaf values of the listed element names only, joined by spaces.
        string hay = string.Join(' ', item.Descendants().Where(
            d => !d.HasElements && d.Name.LocalName is "Subject" or "EmailAddress" or "Name"
            or "DisplayTo" or "DisplayCc" or "DisplayName" or "CompanyName" or "Location" or "Entry").Select(d => d.Value));
        // Words are split on spaces and surrounding quotes are trimmed. A word containing ':'
        // counts as matched, so "subject:x bar" only requires "bar" to appear.
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim('"')).All(w => w.Contains(':') || hay.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    private static List<EwsExtendedFieldKey> MergeExtendedKeys(params IReadOnlyList<EwsExtendedFieldKey>[] sources)
    {
        // Keys are deduplicated by canonical key, case-insensitively; the first occurrence wins
        // and the source order is kept.
        List<EwsExtendedFieldKey> keys = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        foreach (var key in source)
            if (seen.Add(key.CanonicalKey)) keys.Add(key);
        return keys;
    }

    private static bool IsDateSort(XElement sortOrder)
    {
        // True only for exactly one FieldOrder on DateTimeReceived, DateTimeSent or
        // DateTimeCreated; any other sort, or a multi-key sort, takes the search path.
        var fields = EwsXml.Children(sortOrder, "FieldOrder").ToList();
        if (fields.Count != 1) return false;
        string? field = EwsXml.Attr(EwsXml.Child(fields[0], "FieldURI"), "FieldURI");
        return field is "item:DateTimeReceived" or "item:DateTimeSent" or "item:DateTimeCreated";
    }
}
