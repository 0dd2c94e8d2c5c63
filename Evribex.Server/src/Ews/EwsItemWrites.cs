/*
 * Carries out the EWS write operations for mail messages, calendar items, contacts, tasks and
 * attachments. Each public operation takes the SOAP request element, handles its child items one
 * at a time and adds one response message per child; an EwsError fails only that child. Mail items
 * are kept as serialized MIME blobs. StoreMessageAsync puts them into a mailbox through the
 * delivery pipeline. Content edits to a draft store a new message and retire the old one in
 * ReplaceMessageAsync, so the ItemId changes. Calendar, contact and task items are kept as
 * iCalendar or vCard DAV resources: EnsureDavLimitsAsync checks the size and storage before each
 * write, and the size change is recorded afterwards. Outgoing mail goes through SubmitAsync, and
 * every change is announced as an event on ctx.Bus.
 */
using MimeKit;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Ews;
using Evribex.Server.Services;
using Evribex.Storage;
using Evribex.Storage.Caching;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using static Evribex.Protocols.Ews.EwsXml;

namespace Evribex.Server.Ews;

/// <summary>
/// CreateItem, UpdateItem, DeleteItem, MoveItem/CopyItem, SendItem, MarkAllItemsAsRead und Anhänge
/// für E‑Mail‑Nachrichten, Termine, Kontakte und Aufgaben — SaveOnly/SendAndSaveCopy berücksichtigt;
/// Einladungen und Absagen gehen auf Wunsch an die Teilnehmer.
/// </summary>
public static class EwsItemWrites
{
    /// <summary>
    /// Aliases of the two XML namespaces from EwsXml, so response elements can be written as T +
    /// "Name" or M + "Name".
    /// </summary>
    static readonly XNamespace T = EwsXml.T, M = EwsXml.M;

    /// <summary>
    /// Local names that ValueOf accepts as the element carrying the new value inside a SetItemField
    /// or AppendToItemField update. A DeleteItemField update has none of them, so ValueOf returns
    /// null for it.
    /// </summary>
    static readonly string[] ItemElements =
    [
        "Message", "CalendarItem", "Contact", "Task", "Item", "MeetingRequest", "MeetingResponse",
        "MeetingCancellation", "PostItem",
    ];

    /// <summary>
    /// A missing MessageDisposition means SaveOnly and a missing SendMeetingInvitations means
    /// SendToNone. Any exception that is not an EwsError is not caught here and ends the whole
    /// CreateItem response, not just the current item.
    /// </summary>
    public static async Task<XElement> CreateItemAsync(EwsContext ctx, XElement req)
    {
        // The pattern only matches a non-empty attribute, so an attribute that is present but
        // empty falls back to the default just like a missing one.
        var disposition = EwsXml.Attr(req, "MessageDisposition") is { Length: > 0 } d ? d : "SaveOnly";
        var invitations = EwsXml.Attr(req, "SendMeetingInvitations") is { Length: > 0 } inv ? inv : "SendToNone";
        var savedFolderRef = EwsXml.Child(req, "SavedItemFolderId");
        var messages = new List<XElement>();
        foreach (var el in EwsXml.Child(req, "Items")?.Elements() ?? [])
            try
            {
                // Handlers for sends, meeting responses and cancellations return null. new
                // XElement ignores null content, so their success message carries an empty Items
                // element.
                var created = el.Name.LocalName switch
                {
                    "Message" => await CreateMessageAsync(ctx, el, disposition, savedFolderRef),
                    "Item" or "PostItem" => await CreateGenericItemAsync(ctx, el, savedFolderRef),
                    "CalendarItem" => await CreateCalendarItemAsync(ctx, el, savedFolderRef, invitations),
                    "Contact" => await CreateDavObjectAsync(ctx, el, savedFolderRef,
                        DavCollectionKind.Contacts, "contacts"),
                    "Task" => await CreateDavObjectAsync(ctx, el, savedFolderRef, DavCollectionKind.Todos, "tasks"),
                    "AcceptItem" => await RespondAsync(ctx, el, "ACCEPTED", disposition),
                    "TentativelyAcceptItem" => await RespondAsync(ctx, el, "TENTATIVE", disposition),
                    "DeclineItem" => await RespondAsync(ctx, el, "DECLINED", disposition),
                    "CancelCalendarItem" => await CancelCalendarItemAsync(ctx, el),
                    "ReplyToItem" or "ForwardItem" or "ReplyAllToItem"
                        => await SmartResponseAsync(ctx, el, disposition, savedFolderRef),
                    _ => throw EwsError.NotSupported(el.Name.LocalName),
                };
                messages.Add(EwsSoap.Success("CreateItem",
                    new XElement(M + "Items", created)));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("CreateItem", e)); }
        return EwsSoap.Response("CreateItem", messages);
    }

    /// <summary>
    /// Builds the minimal reply element &lt;elementName&gt;&lt;ItemId Id=…
    /// ChangeKey=…/&gt;&lt;/elementName&gt; used by every create, update, move and copy result.
    /// </summary>
    static XElement IdOnly(string elementName, string id, string changeKey) =>
        new(T + elementName, new XElement(T + "ItemId",
            new XAttribute("Id", id), new XAttribute("ChangeKey", changeKey)));

    /// <summary>Baut die MIME‑Nachricht aus dem Item: bevorzugt MimeContent, sonst aus den Feldern.</summary>
    static async Task<MimeMessage> MimeFromItemAsync(EwsContext ctx, XElement message)
    {
        // Non-empty MimeContent wins over the separate fields. Content that is only whitespace
        // counts as absent, and the message is then built from the properties.
        var conv = EwsXml.Child(message, "MimeContent");
        if (conv is not null && conv.Value.Trim().Length > 0)
        {
            byte[] raw;
            // A bad base64 payload is turned into an EwsError here so it fails only this item
            // instead of escaping the batch loop as a FormatException.
            try { raw = Convert.FromBase64String(conv.Value.Trim()); }
            catch (FormatException) { throw EwsError.Invalid("MimeContent is not valid base64."); }
            var loaded = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
            // After loading the raw MIME, a Subject or recipient list that also appears as its own
            // element overrides the value inside the MIME.
            ApplyMessageProperties(loaded, message);
            return loaded;
        }
        return EwsMessageMapper.FromProperties(message, DefaultFrom(ctx));
    }

    /// <summary>
    /// The display name is left out when it is blank. The address is the login name in lower case.
    /// </summary>
    static MailboxAddress DefaultFrom(EwsContext ctx) =>
        new(string.IsNullOrWhiteSpace(ctx.User.DisplayName) ? null : ctx.User.DisplayName,
            ctx.User.Name.ToLowerInvariant());

    static void ApplyMessageProperties(MimeMessage mime, XElement message)
    {
        // Replaces a recipient list only when its element is present, so an empty ToRecipients
        // element clears To while a missing one leaves it alone. Mailbox entries without '@' are
        // skipped. A Name equal to the address is dropped so the header has no redundant display
        // name.
        void Recipients(string name, InternetAddressList target)
        {
            var list = EwsXml.Child(message, name);
            if (list is null) return;
            target.Clear();
            foreach (var m in EwsXml.Children(list, "Mailbox"))
            {
                var email = EwsXml.Val(m, "EmailAddress");
                if (email.Contains('@'))
                    target.Add(new MailboxAddress(EwsXml.Val(m, "Name") is { Length: > 0 } n && n != email ? n : null, email));
            }
        }
        // A Subject element that is present but empty sets an empty subject; only a missing
        // element keeps the MIME subject.
        if (EwsXml.Child(message, "Subject") is { } s) mime.Subject = s.Value;
        Recipients("ToRecipients", mime.To);
        Recipients("CcRecipients", mime.Cc);
        Recipients("BccRecipients", mime.Bcc);
    }

    // ---------------- Nachricht ----------------

    static async Task<XElement> CreateMessageAsync(EwsContext ctx, XElement message, string disposition,
        XElement? savedFolderRef)
    {
        // A message with no From mailbox gets the caller as sender, which SubmitAsync needs
        // because it reads From.Mailboxes.First().
        var mime = await MimeFromItemAsync(ctx, message);
        if (mime.From.Mailboxes.FirstOrDefault() is null) mime.From.Add(DefaultFrom(ctx));
        // A missing IsRead counts as read, so saved items get \Seen unless the client sends
        // IsRead=false.
        var isRead = EwsXml.Bool(message, "IsRead") ?? true;

        // SaveOnly stores the message without sending it. The target is SavedItemFolderId when
        // given, otherwise the caller's drafts folder, and it must be a writable mail folder. The
        // item gets the Draft flag when the folder has the Drafts special use or when IsDraft is
        // true.
        if (disposition == "SaveOnly")
        {
            var folder = savedFolderRef is not null
                ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
                : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "drafts");
            if (folder.Mailbox is null)
                throw new EwsError("ErrorInvalidOperation", "Messages can only be saved in mail folders.");
            if (!folder.CanWrite) throw EwsError.AccessDenied();
            var flags = (isRead ? MessageFlags.Seen : MessageFlags.None) |
                        (folder.Mailbox.SpecialUse == SpecialUseFolder.Drafts || EwsXml.Bool(message, "IsDraft") == true
                            ? MessageFlags.Draft
                            : MessageFlags.None);
            // Extended properties are validated before anything is stored, so an invalid or
            // oversized property set leaves no message behind.
            if (EwsXml.Children(message, "ExtendedProperty").Any())
                ValidateCreateExtendedProperties(message);
            var meta = await StoreMessageAsync(ctx, folder, mime, flags, CategoriesOf(message));
            await EwsExtendedProperties.SaveFromCreateAsync(
                ctx, folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(meta.Id), message);
            // The ChangeKey comes from the stored message's ModSeq, which UpdateItemAsync later
            // compares for NeverOverwrite.
            return IdOnly("Message", EwsIds.ItemId(EwsItemKey.ForMessage(meta.Id)), EwsIds.ChangeKey(meta.ModSeq));
        }

        // SendOnly leaves copyTo null. SendAndSaveCopy keeps a copy only when the resolved folder
        // is a mail folder owned by the caller; otherwise the message is still sent, without a
        // copy and without an error.
        Mailbox? copyTo = null;
        if (disposition == "SendAndSaveCopy")
        {
            var sent = savedFolderRef is not null
                ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
                : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "sentitems");
            copyTo = sent.Mailbox is not null && sent.IsOwn(ctx.User) ? sent.Mailbox : null;
        }
        await SubmitAsync(ctx, mime, copyTo);
        // A sent message has no item id to report, so null is returned and the Items element stays
        // empty.
        return null!;
    }

    // ---------------- generisches Item (nur Ablegen) ----------------

    static async Task<XElement> CreateGenericItemAsync(EwsContext ctx, XElement item, XElement? savedFolderRef)
    {
        // Works like the SaveOnly path of CreateMessageAsync for Item and PostItem, with no send
        // path and no IsDraft field. The Draft flag depends only on the folder being Drafts, and
        // the result element keeps the client's element name.
        var mime = await MimeFromItemAsync(ctx, item);
        if (mime.From.Mailboxes.FirstOrDefault() is null) mime.From.Add(DefaultFrom(ctx));
        var folder = savedFolderRef is not null
            ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
            : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "drafts");
        if (folder.Mailbox is null)
            throw new EwsError("ErrorInvalidOperation", "Items of this type can only be saved in mail folders.");
        if (!folder.CanWrite) throw EwsError.AccessDenied();
        if (EwsXml.Children(item, "ExtendedProperty").Any())
            ValidateCreateExtendedProperties(item);
        var flags = (EwsXml.Bool(item, "IsRead") ?? true ? MessageFlags.Seen : MessageFlags.None) |
                    (folder.Mailbox.SpecialUse == SpecialUseFolder.Drafts ? MessageFlags.Draft : MessageFlags.None);
        var meta = await StoreMessageAsync(ctx, folder, mime, flags, CategoriesOf(item));
        await EwsExtendedProperties.SaveFromCreateAsync(
            ctx, folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(meta.Id), item);
        return IdOnly(item.Name.LocalName, EwsIds.ItemId(EwsItemKey.ForMessage(meta.Id)), EwsIds.ChangeKey(meta.ModSeq));
    }

    /// <summary>
    /// Each ExtendedProperty must parse; the first one that fails aborts with its own error text.
    /// Distinct canonical keys are counted case-insensitively, so 40 nodes that repeat one key
    /// count as 1, while 33 different keys exceed the limit of 32.
    /// </summary>
    static void ValidateCreateExtendedProperties(XElement item)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in EwsXml.Children(item, "ExtendedProperty"))
        {
            var (parsed, error) = EwsExtendedProperty.ParseExtendedProperty(node);
            if (parsed is null)
                throw new EwsError("ErrorInvalidExtendedPropertyValue", error ?? "Invalid ExtendedProperty.");
            keys.Add(parsed.Key.CanonicalKey);
        }
        // The limit is checked after every node has parsed, so a parse error is reported in
        // preference to the quota error.
        if (keys.Count > 32)
            throw new EwsError(
                "ErrorQuotaExceeded",
                $"At most {32} extended properties per item are allowed.");
    }

    /// <summary>EWS‑Item‑Kategorien → Server‑Kategorien (höchstens 50, je höchstens 100 Zeichen;
    /// Einträge, die mit $ oder \ beginnen, entfallen).</summary>
    static string[] CategoriesOf(XElement item) => EwsXml.Child(item, "Categories") is { } cat
        ? EwsXml.Children(cat, "String").Select(s => s.Value.Trim())
            .Where(s => s.Length is > 0 and <= 100 && !s.StartsWith('$') && !s.StartsWith('\\'))
            .Take(50).ToArray()
        : [];

    /// <summary>Legt eine Nachricht im Ordner ab und stellt sie der Suche zu.</summary>
    public static async Task<MailMessageMeta> StoreMessageAsync(EwsContext ctx, EwsFolder folder,
        MimeMessage mime, MessageFlags flags, string[] keywords)
    {
        // The message is serialized once up front so the same bytes drive the size check, the blob
        // upload and the pipeline call.
        var bytes = EwsMessageMapper.Serialize(mime);
        // The limit is 48 × 1024 × 1024 = 50,331,648 bytes of serialized MIME.
        if (bytes.Length > 48 * 1024 * 1024)
            throw new EwsError("ErrorMessageSizeExceeded", "The message exceeds the maximum size.");
        // A quota of zero or less means no limit. Example: used 990, quota 1,000 and a 20-byte
        // message give 1,010 > 1,000, so it is rejected; with quota 0 the same message passes.
        if (folder.Owner.UsedBytes + bytes.Length > folder.Owner.QuotaBytes && folder.Owner.QuotaBytes > 0)
            throw new EwsError("ErrorQuotaExceeded", "The mailbox quota is exceeded.");
        // The blob is written first, and its descriptor is handed to the pipeline together with
        // the bytes and the parsed MIME for storing and indexing.
        var descriptor = await ctx.Blobs.PutAsync(new MemoryStream(bytes), cancellationToken: ctx.Ct);
        var pipeline = ctx.Service<MailDeliveryPipeline>();
        // Mailbox! is non-null here because every caller has checked folder.Mailbox before
        // calling.
        var meta = await pipeline.StoreAndIndexIntoMailboxAsync(
            folder.Owner, folder.Mailbox!, mime, bytes, descriptor, flags, keywords, null, ctx.Ct);
        return meta;
    }

    static async Task SubmitAsync(EwsContext ctx, MimeMessage mime, Mailbox? copyTo)
    {
        // Requires at least one From mailbox; callers add DefaultFrom beforehand. The trimmed,
        // lower-cased address becomes the envelope sender unless a delegation applies.
        var fromAddress = mime.From.Mailboxes.First().Address.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(mime.MessageId))
            mime.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(
                ctx.User.Name.LastIndexOf('@') is > 0 and var at && at < ctx.User.Name.Length - 1
                    ? ctx.User.Name[(at + 1)..].ToLowerInvariant() : "evribex.com");
        // The policy checks the sender headers against the addresses the caller may use, including
        // sharing grants when a SharingService is registered. A refusal stops the send before any
        // submission.
        var policy = new SubmissionSenderPolicy(ctx.OptionalService<SharingService>(), ctx.Store);
        var headerSender = await policy.CheckHeaderSendersAsync(
            ctx.User, mime.Headers, "EWS", ctx.Ct, messageId: mime.MessageId);
        if (!headerSender.Allowed)
            throw new EwsError(
                "ErrorSendAsDenied",
                "The user account which was used to submit this request does not have the right to send mail on behalf of the specified sending account.");
        // When the header sender is allowed through a delegation, the sender headers are adjusted
        // for it and the envelope sender becomes the caller's own lower-cased login instead of the
        // From address.
        var fromDelegation = headerSender.FromDelegation;
        SubmissionSenderPolicy.ApplyDelegationSender(mime, ctx.User, fromDelegation);
        var status = await MailSubmission.SubmitAsync(
            ctx.User, mime, fromDelegation is null ? fromAddress : ctx.User.Name.ToLowerInvariant(),
            copyTo, ctx.Store, ctx.Blobs, ctx.Service<Evribex.Security.Outbound.OutboundGuard>(),
            ctx.Service<MailDeliveryPipeline>(), ctx.Bus,
            ctx.OptionalService<Evribex.Core.Abstractions.ITransportRulesProvider>(), "EWS", ctx.Ct,
            ctx.OptionalService<Evribex.Security.Outbound.ICentralSignatureApplier>(),
            ctx.OptionalService<OutboundDlpService>());
        // Only NoRecipients and Blocked become errors; every other status returned by
        // MailSubmission is treated as success.
        if (status == MailSubmitStatus.NoRecipients)
            throw new EwsError("ErrorInvalidRecipients", "At least one recipient is not valid.");
        if (status == MailSubmitStatus.Blocked)
            throw new EwsError("ErrorMessageSubmissionBlocked",
                "The message was blocked by the outbound policy (sending limit reached).");
    }

    /// <summary>
    /// The mail context for invitation mails carries the public base URL, language "de" and a time
    /// zone. The zone is the TZID of the event's master when it has one, otherwise the session
    /// zone.
    /// </summary>
    static async Task<CalendarMailContext> MailContextAsync(EwsContext ctx, CalendarObject? cal) =>
        new(await PublicBaseUrlGuard.ResolveAsync(ctx.Http, ctx.Store, ctx.Ct), "de",
            cal?.Master is { } master ? cal.GetTzId(master) ?? ctx.ZoneId : ctx.ZoneId);

    /// <summary>
    /// Resolves SavedItemFolderId or the named default folder. It then requires a writable DAV
    /// collection of the expected kind, so a Contact sent to a calendar folder fails with
    /// ErrorInvalidOperation.
    /// </summary>
    static async Task<EwsFolder> TargetDavFolderAsync(EwsContext ctx, XElement? savedFolderRef,
        DavCollectionKind kind, string distinguished)
    {
        var folder = savedFolderRef is not null
            ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
            : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, distinguished);
        if (folder.Collection is null || folder.Key.DavKind != kind)
            throw new EwsError("ErrorInvalidOperation", "The item does not fit this folder.");
        if (!folder.CanWrite) throw EwsError.AccessDenied();
        return folder;
    }

    /// <summary>href‑Stamm aus einer UID: Zeichen außer Buchstaben, Ziffern und - _ . @ werden zu „-“,
    /// höchstens 120 Zeichen, Punkte an den Rändern entfallen.</summary>
    static string HrefStem(string raw) => new string(raw
        .Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.' or '@' ? c : '-')
        .Take(120).ToArray()).Trim('.');

    // ---------------- Termin ----------------

    /// <summary>Legt den Termin unter einem aus der UID abgeleiteten href ab — oder als neue Version
    /// des vorhandenen Termins mit derselben UID. Auf Wunsch erhalten die Teilnehmer Einladungen.</summary>
    static async Task<XElement> CreateCalendarItemAsync(EwsContext ctx, XElement item,
        XElement? savedFolderRef, string invitations)
    {
        // CreateItem works as an upsert here: an existing event with the same UID in the target
        // collection gets the new fields, and a new event is created otherwise.
        var folder = await TargetDavFolderAsync(ctx, savedFolderRef, DavCollectionKind.Calendar, "calendar");
        if (EwsXml.Children(item, "ExtendedProperty").Any())
            ValidateCreateExtendedProperties(item);
        // A client UID is used only when it has 1 to 255 characters. Otherwise a version-7 GUID in
        // 32-digit form plus a fixed suffix is generated.
        var uid = EwsXml.Val(item, "UID") is { Length: > 0 and <= 255 } u ? u : $"{Guid.CreateVersion7():N}@evribex";
        var existing = await CalendarStore.FindByUidAsync(ctx.Store, folder.Collection!.Id, uid, ctx.Ct);
        // Both the event with the same UID and, when there is none, whatever object already sits
        // at the UID-derived href are checked. A protected shared object in either place is
        // refused before any change.
        if (SharedCalendarDav.IsProtectedFrom(ctx.User, folder.Owner.Id, existing) || (existing is null &&
            SharedCalendarDav.IsProtectedFrom(ctx.User, folder.Owner.Id,
                await ctx.Store.GetDavItemByHrefAsync(folder.Collection.Id, HrefStem(uid) + ".ics", ctx.Ct))))
            throw EwsError.AccessDenied();
        // The stored data is parsed twice so oldCal stays an untouched snapshot;
        // MeetingNotifications.PlanAsync compares it with the edited copy to decide who gets mail.
        var oldCal = existing is null ? null : CalendarObject.Parse(existing.RawData);
        var cal = oldCal is not null ? CalendarObject.Parse(existing!.RawData)!
            : CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");
        var master = cal.EnsureMaster(uid);
        EwsCalendarMapper.ApplyFromEws(item, cal, master, true, ctx.Zone, ctx.ZoneId);
        // DTSTAMP and LAST-MODIFIED always take the current UTC time. CREATED is only set when
        // missing, so an update through CreateItem keeps the original creation time.
        var stamp = ICalDateTime.Utc(DateTimeOffset.UtcNow).Format();
        master.Set("DTSTAMP", stamp);
        master.Set("LAST-MODIFIED", stamp);
        if (master.Get("CREATED") is null) master.Set("CREATED", stamp);
        // An event with attendees but no organizer gets the folder owner as organizer, so
        // invitation mail has a sender to reply to.
        if (CalendarEventFields.GetAttendees(master).Count > 0 && CalendarEventFields.GetOrganizer(master) is null)
            CalendarEventFields.SetOrganizer(master, folder.Owner.Name.ToLowerInvariant(), folder.Owner.DisplayName);

        // The mail plan is worked out before saving, from the old and new versions. It is null
        // when no invitations were requested or no CalendarService is registered, and it is only
        // sent after the save has succeeded.
        MeetingMailPlan? plan = invitations == "SendToNone" ? null
            : ctx.OptionalService<CalendarService>() is { } calendars
                ? await MeetingNotifications.PlanAsync(calendars, folder.Owner, oldCal, cal,
                    null, ctx.Ct) : null;
        // An existing event keeps its href; a new one is stored at the href derived from its UID,
        // or at a fresh version-7 GUID href when another object already occupies that href.
        var saved = await SaveCalendarWithinLimitsAsync(
            ctx,
            folder,
            existing,
            existing?.HrefName ?? (await ctx.Store.GetDavItemByHrefAsync(
                folder.Collection.Id, HrefStem(uid) + ".ics", ctx.Ct) is null
                ? HrefStem(uid) + ".ics" : $"{Guid.CreateVersion7():N}.ics"),
            cal);
        // Extended properties are stored under the saved DAV object's Id, so they can only be
        // written once the save has produced it.
        await EwsExtendedProperties.SaveFromCreateAsync(
            ctx, folder.Owner.Id, EwsExtendedProperties.ObjectKeyForDav(saved.Id), item);
        // Invitations need both the plan and a registered CalendarInvitationMailer; without the
        // mailer the event is still saved and nothing is sent.
        if (plan is not null && ctx.OptionalService<CalendarInvitationMailer>() is { } mailer)
            await MeetingNotifications.SendAsync(mailer, folder.Owner, cal, plan, await MailContextAsync(ctx, cal),
                ctx.Ct, actingUser: ctx.User);

        // The returned id is built from owner, kind, collection slug and href, and the ChangeKey
        // from SyncSeq. A later UpdateItem resolves the same object from these values.
        var itemKey = EwsItemKey.ForDav(folder.Owner.Id, DavCollectionKind.Calendar, folder.Collection.Slug,
            saved.HrefName);
        return IdOnly("CalendarItem", EwsIds.ItemId(itemKey), EwsIds.ChangeKey(saved.SyncSeq));
    }

    // ---------------- Kontakt / Aufgabe ----------------

    static async Task<XElement> CreateDavObjectAsync(EwsContext ctx, XElement item, XElement? savedFolderRef,
        DavCollectionKind kind, string distinguished)
    {
        // Contacts and tasks are always created as new objects (existing: null). Unlike calendar
        // items, no lookup by UID takes place.
        var folder = await TargetDavFolderAsync(ctx, savedFolderRef, kind, distinguished);
        if (EwsXml.Children(item, "ExtendedProperty").Any())
            ValidateCreateExtendedProperties(item);
        var saved = kind == DavCollectionKind.Contacts
            ? await SaveContactAsync(ctx, folder, existing: null,
                apply: c => EwsContactMapper.ApplyFromEws(item, c))
            : await SaveTaskAsync(ctx, folder, existing: null,
                apply: t => EwsTaskMapper.ApplyFromEws(item, t));
        await EwsExtendedProperties.SaveFromCreateAsync(
            ctx, folder.Owner.Id, EwsExtendedProperties.ObjectKeyForDav(saved.Id), item);
        var itemKey = EwsItemKey.ForDav(folder.Owner.Id, kind, folder.Collection.Slug, saved.HrefName);
        return IdOnly(kind == DavCollectionKind.Contacts ? "Contact" : "Task", EwsIds.ItemId(itemKey),
            EwsIds.ChangeKey(saved.SyncSeq));
    }

    /// <summary>Prüft vor jedem Schreiben eines Kalender-, Kontakt- oder Aufgabenobjekts die
    /// Objektgröße und den Speicher des Postfachs.</summary>
    static async Task EnsureDavLimitsAsync(
        EwsContext ctx,
        Principal owner,
        Guid collectionId,
        DavResourceItem? existing,
        long chars)
    {
        // The current object is passed along with the new size in characters; any violation stops
        // the write before the store is touched.
        var violation = await DavResourceLimits.CheckPutAsync(ctx.Store, owner, collectionId, existing, chars, ctx.Ct);
        // ResourceTooLarge reports the per-object limit of 16,777,216; every other violation means the
        // owner's groupware storage is full.
        if (violation == DavLimitViolation.ResourceTooLarge)
            throw new EwsError("ErrorMessageSizeExceeded",
                $"The item exceeds {16777216} octets.");
        if (violation != DavLimitViolation.None)
            throw new EwsError("ErrorQuotaExceeded",
                "The calendar, contact and task storage of the mailbox is full.");
    }

    static async Task<DavResourceItem> SaveCalendarWithinLimitsAsync(
        EwsContext ctx,
        EwsFolder folder,
        DavResourceItem? existing,
        string hrefName,
        CalendarObject cal)
    {
        // The limits check comes before CalendarStore.SaveAsync, so an oversized event or a full
        // storage leaves the stored version unchanged.
        await EnsureDavLimitsAsync(ctx, folder.Owner, folder.Collection!.Id, existing, cal.ToIcs().Length);
        var saved = await CalendarStore.SaveAsync(
            ctx.Store,
            ctx.Bus,
            folder.Collection,
            folder.Owner.Id,
            existing,
            hrefName,
            cal,
            ctx.Ct);
        // Records the change in stored size. Example: replacing a 1,000-character event with a
        // 1,300-character one adds 300; a new event adds its full length; a smaller version gives
        // a negative delta.
        DavResourceLimits.Record(
            folder.Owner.Id,
            saved.RawData.Length - (existing?.RawData.Length ?? 0));
        return saved;
    }

    static async Task<DavResourceItem> SaveContactAsync(EwsContext ctx, EwsFolder folder, DavResourceItem? existing,
        Action<VCardContact> apply)
    {
        // Shared by create and update: a new contact starts with a fresh 32-digit version-7 GUID
        // as UID, and an existing one is parsed from its stored vCard.
        var col = folder.Collection!;
        var contact = existing is null ? new VCardContact { Uid = Guid.CreateVersion7().ToString("N") }
            : VCardContact.Parse(existing.RawData);
        // A stored vCard without a UID falls back to the UID kept on the DAV record, and only then
        // to a new GUID, so updates do not change the UID.
        if (string.IsNullOrWhiteSpace(contact.Uid)) contact.Uid = existing?.Uid ?? Guid.CreateVersion7().ToString("N");
        // The caller's mapping runs here, after parsing and before the display-name fallback, size
        // check and store.
        apply(contact);
        // A contact whose mappings leave no display name gets the placeholder full name "Kontakt",
        // so the stored record always has a summary.
        if (string.IsNullOrWhiteSpace(contact.DisplayName)) contact.FullName = "Kontakt";
        // The secondary text joins the first e-mail, the organization and the first phone with " ·
        // ", skipping empty ones; a contact with only an e-mail and a phone shows "e-mail ·
        // phone".
        var secondary = string.Join(" · ", new[] { contact.Emails.FirstOrDefault()?.Value,
            contact.Organization, contact.Phones.FirstOrDefault()?.Value }.Where(s => !string.IsNullOrEmpty(s)));
        var raw = contact.ToVCard(existingRaw: existing?.RawData, prodId: "-//Evribex//EWS CardDAV 1.4//DE");
        await EnsureDavLimitsAsync(ctx, folder.Owner, col.Id, existing, raw.Length);
        // On update the record keeps its Id and HrefName, so the EWS item id built from the href
        // stays the same; a new contact's href is derived from its UID.
        var (_, saved) = await ctx.Store.PutDavItemAsync(new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(), CollectionId = col.Id, PrincipalId = folder.Owner.Id,
            HrefName = existing?.HrefName ?? HrefStem(contact.Uid) + ".vcf", Uid = contact.Uid, ETag = "\"pending\"",
            ContentType = "text/vcard; charset=utf-8", RawData = raw, Summary = contact.DisplayName,
            SecondaryText = secondary,
        }, cancellationToken: ctx.Ct);
        // The stored-size change is recorded the same way as for calendar items: new length minus
        // old length, or the full length for a new contact.
        DavResourceLimits.Record(folder.Owner.Id, raw.Length - (existing?.RawData.Length ?? 0));
        ctx.Bus.Publish(new GroupwareChangedEvent(folder.Owner.Id, DavCollectionKind.Contacts, col.Slug));
        return saved;
    }

    static async Task<DavResourceItem> SaveTaskAsync(EwsContext ctx, EwsFolder folder,
        DavResourceItem? existing, Action<ICalComponent> apply)
    {
        var col = folder.Collection!;
        // An existing task is parsed from its stored data; a new one, or data that does not parse,
        // starts from an empty VCALENDAR.
        var calendar = existing is null ? null : ICalComponent.Parse(existing.RawData);
        calendar ??= NewTaskCalendar();
        var todo = EwsTaskMapper.Todo(calendar);
        // A calendar without a VTODO gets one, with the stored record's UID when there is one,
        // otherwise a generated UID.
        if (todo is null)
        {
            todo = new ICalComponent("VTODO");
            todo.Set("UID", ICalText.Escape(existing?.Uid ?? $"{Guid.CreateVersion7():N}@evribex"));
            calendar.Children.Add(todo);
        }
        // The mapping runs before the timestamps, so DTSTAMP and LAST-MODIFIED always reflect this
        // write and cannot be overwritten by the client.
        apply(todo);
        var stamp = ICalDateTime.Utc(DateTimeOffset.UtcNow).Format();
        todo.Set("DTSTAMP", stamp);
        todo.Set("LAST-MODIFIED", stamp);
        if (todo.Get("CREATED") is null) todo.Set("CREATED", stamp);
        // The UID is read back after the mapping, so the href of a new task follows whatever UID
        // the mapping left in place.
        var uid = todo.GetText("UID")!;
        // The resolver uses the calendar's own time zone definitions, so DTSTART and DUE with a
        // TZID are turned into the UTC StartUtc and EndUtc kept on the record.
        var zones = ICalTimeZones.ResolverFor(calendar);
        var raw = calendar.Serialize();
        await EnsureDavLimitsAsync(ctx, folder.Owner, col.Id, existing, raw.Length);
        var (_, saved) = await ctx.Store.PutDavItemAsync(new DavResourceItem
        {
            Id = existing?.Id ?? Guid.CreateVersion7(), CollectionId = col.Id, PrincipalId = folder.Owner.Id,
            HrefName = existing?.HrefName ?? HrefStem(uid) + ".ics", Uid = uid, ETag = "\"pending\"",
            ContentType = "text/calendar; charset=utf-8", RawData = raw, Summary = todo.GetText("SUMMARY"),
            SecondaryText = todo.GetText("DESCRIPTION"),
            StartUtc = ICalDateTime.FromProperty(todo.Get("DTSTART"))?.ToUtc(zones),
            EndUtc = ICalDateTime.FromProperty(todo.Get("DUE"))?.ToUtc(zones),
        }, cancellationToken: ctx.Ct);
        DavResourceLimits.Record(folder.Owner.Id, raw.Length - (existing?.RawData.Length ?? 0));
        ctx.Bus.Publish(new GroupwareChangedEvent(folder.Owner.Id, DavCollectionKind.Todos, col.Slug));
        return saved;
    }

    /// <summary>
    /// Container for a new task: a VCALENDAR with VERSION 2.0 and the product id; SaveTaskAsync
    /// adds the VTODO itself.
    /// </summary>
    static ICalComponent NewTaskCalendar()
    {
        var c = new ICalComponent("VCALENDAR");
        c.Set("VERSION", "2.0");
        c.Set("PRODID", "-//garnonia GmbH//evribex Calendar 1.3//DE");
        return c;
    }

    // ---------------- Termin‑Antwort (Annehmen/Vorläufig/Ablehnen) ----------------

    /// <summary>Accept/Tentative/Decline auf eine Einladungsnachricht oder auf ein Kalender‑(Einzel‑/
    /// Serien‑)Item. Mit „Antwort senden" (disposition != SaveOnly) geht die Antwort an den Organizer;
    /// eine beantwortete Einladungsnachricht wandert in den Papierkorb.</summary>
    static async Task<XElement?> RespondAsync(EwsContext ctx, XElement response, string partStat,
        string disposition)
    {
        // Meeting responses need a registered CalendarService. The reference item must be in one
        // of the caller's own folders; shared folders are refused.
        var calendars = ctx.OptionalService<CalendarService>()
            ?? throw EwsError.NotSupported("Meeting responses");
        var target = await EwsItems.ResolveAsync(ctx,
            EwsXml.Child(response, "ReferenceItemId") ?? throw EwsError.Invalid("ReferenceItemId missing."));
        if (!target.Folder.IsOwn(ctx.User)) throw EwsError.AccessDenied();
        // The optional Body becomes a note for the organizer; an empty text is treated as no note.
        var note = EwsXml.Child(response, "Body") is { } bodyEl
            ? EwsCalendarMapper.BodyText(bodyEl) is { Length: > 0 } t ? t : null : null;
        var sendReply = disposition != "SaveOnly";
        // No event is known yet at this point, so the mail context uses the session time zone.
        var mailCtx = await MailContextAsync(ctx, null);
        CalendarSaveResult answer;
        // A reference to an invitation message: its raw MIME is loaded and answered through the
        // CalendarService, which gets the flag for whether a reply is sent.
        if (target.Message is { } meta)
        {
            var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
            var mime = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
            answer = await calendars.AnswerMessageInviteAsync(ctx.User, mime, partStat, note, sendReply,
                mailCtx, ctx.Ct);
            // Only after a successful answer, the message moves to the first mailbox with the
            // Trash special use in the caller's list. This is skipped when there is no such
            // mailbox or the message is already there.
            if (answer.Ok
                && (await ctx.Store.ListMailboxesAsync(ctx.User.Id, ctx.Ct))
                    .FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Trash) is { } trash
                && trash.Id != meta.MailboxId)
                await MoveMessageAsync(ctx, meta, trash);
        }
        else if (target.Dav is { } er && target.Key.DavKind == DavCollectionKind.Calendar)
        {
            // Events in the collection with slug "default" are answered by href through the
            // CalendarService, which also handles the occurrence and the reply mail.
            if (target.Key.Slug == "default")
            {
                answer = await calendars.RespondAsync(ctx.User, er.HrefName, partStat, note,
                    target.Key.OccurrenceUtc, sendReply, mailCtx, ctx.Ct);
            }
            else
            {
                // In any other calendar collection the event is edited in place. Only attendees
                // whose lower-cased address is one of the caller's addresses get the new PARTSTAT,
                // and no reply mail is sent on this path.
                var cal = CalendarObject.Parse(er.RawData) ?? throw EwsError.ItemNotFound();
                // A response to a single occurrence writes into an override for that recurrence
                // id, creating it if needed; the series master is left as it was.
                var comp = target.Key.OccurrenceUtc is { } rid
                    ? cal.GetOrCreateOverride(rid) : cal.Master ?? throw EwsError.ItemNotFound();
                var mine = await ctx.MyAddressesAsync();
                var attendees = CalendarEventFields.GetAttendees(comp).Select(a =>
                    mine.Contains(a.Email.ToLowerInvariant()) ? a with { PartStat = partStat } : a).ToList();
                CalendarEventFields.SetAttendees(comp, attendees);
                comp.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
                comp.Set("LAST-MODIFIED", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
                await SaveCalendarWithinLimitsAsync(ctx, target.Folder, er, er.HrefName, cal);
                // The in-place edit has already been saved, so a successful result is built by
                // hand to pass the check below.
                answer = new CalendarSaveResult(true, null, null, null, null, null, 0, 0, null);
            }
        }
        else throw new EwsError("ErrorInvalidReferenceItem", "The reference item does not support the requested operation.");
        // A failed answer from the CalendarService becomes ErrorInvalidReferenceItem. On success
        // null is returned and the Items element stays empty.
        if (!answer.Ok)
            throw new EwsError("ErrorInvalidReferenceItem", "The meeting could not be answered.");
        return null;
    }

    /// <summary>EWS CancelCalendarItem: löscht den Termin und schickt den Teilnehmern die Absage.</summary>
    static async Task<XElement> CancelCalendarItemAsync(EwsContext ctx, XElement cancel)
    {
        // Only calendar DAV items can be cancelled; messages and other kinds are refused.
        var target = await EwsItems.ResolveAsync(ctx,
            EwsXml.Child(cancel, "ReferenceItemId") ?? throw EwsError.Invalid("ReferenceItemId missing."));
        if (target.Dav is null || target.Key.DavKind != DavCollectionKind.Calendar)
            throw new EwsError("ErrorInvalidReferenceItem", "Only calendar items can be cancelled.");
        // DeleteDavAsync does the permission checks and the removal. The fixed value
        // SendToAllAndSaveCopy means cancellations go out whenever the calendar services are
        // registered and the event has a master. An occurrence id removes only that occurrence.
        await DeleteDavAsync(ctx, target, "SendToAllAndSaveCopy");
        return null!;
    }

    // ---------------- Antwort/Weiterleiten einer Nachricht ----------------

    /// <summary>EWS‑Antwort/Weiterleitung mit NewBodyContent; Threading-Header und Text der
    /// Originalnachricht werden übernommen, das Original als beantwortet/weitergeleitet markiert.</summary>
    static async Task<XElement> SmartResponseAsync(EwsContext ctx, XElement response, string disposition,
        XElement? savedFolderRef)
    {
        // The reference must be a stored message; calendar, contact and task items cannot be
        // replied to or forwarded.
        var target = await EwsItems.ResolveAsync(ctx,
            EwsXml.Child(response, "ReferenceItemId") ?? throw EwsError.Invalid("ReferenceItemId missing."));
        var meta = target.Message ?? throw new EwsError("ErrorInvalidReferenceItem",
            "Only messages can be answered or forwarded.");
        var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
        var original = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
        var kind = response.Name.LocalName;
        // The client's own fields (Subject, recipients and so on) are the starting point; the
        // caller is the default sender.
        var mime = EwsMessageMapper.FromProperties(response, DefaultFrom(ctx));
        // Betreff und Empfänger aus dem Original, Threading wie bei EAS (EasSmartMail)
        var subjectPrefix = kind == "ForwardItem" ? "WG: " : "AW: ";
        if (EwsXml.Child(response, "Subject") is null)
            mime.Subject = subjectPrefix + EwsMessageMapper.ConversationTopic(original.Subject ?? string.Empty);
        // Reply recipients are filled in only when the client gave no To. Reply-To of the original
        // wins over From.
        if (kind != "ForwardItem" && mime.To.Count == 0)
        {
            mime.To.AddRange(original.ReplyTo.Count > 0 ? original.ReplyTo : original.From);
            // Reply-all adds the original To and Cc to Cc. Every address whose lower-cased form is
            // one of the caller's own addresses is left out, so the caller does not mail
            // themselves.
            if (kind == "ReplyAllToItem")
            {
                var mine = await ctx.MyAddressesAsync();
                foreach (var a in original.To.Mailboxes.Concat(original.Cc.Mailboxes)
                    .Where(a => !mine.Contains(a.Address.ToLowerInvariant()))) mime.Cc.Add(a);
            }
        }
        // Threading headers are derived from the original, so the answer lands in the same
        // conversation.
        EasSmartMail.ApplyThreading(mime, original);
        // Neuer Text (NewBodyContent), darunter die Originalnachricht
        var newText = EwsXml.Child(response, "NewBodyContent")?.Value ?? string.Empty;
        // The new text counts as HTML when NewBodyContent has BodyType HTML, in any letter case;
        // anything else is plain text.
        var htmlBody = EwsXml.Attr(EwsXml.Child(response, "NewBodyContent"), "BodyType").Equals("HTML", StringComparison.OrdinalIgnoreCase);
        var body = new BodyBuilder();
        // The quoted text is the original plain-text body, or its HTML body converted to text when
        // it has no plain part.
        var orgText = original.TextBody
            ?? EwsCalendarMapper.BodyText(new XElement("b", new XAttribute("BodyType", "HTML"),
                original.HtmlBody ?? string.Empty));
        // The German quote header lists sender, date as dd.MM.yyyy HH:mm, recipients and subject,
        // and is placed between the new text and the quoted original.
        var header = $"\n\n----- {(kind == "ForwardItem" ? "Weitergeleitete Nachricht" : "Ursprüngliche Nachricht")} -----\n" +
            $"Von: {original.From}\nGesendet: {original.Date:dd.MM.yyyy HH:mm}\n" +
            $"An: {original.To}\nBetreff: {original.Subject}\n\n";
        // In HTML mode the new text is inserted unchanged, while the header and the quoted text
        // are HTML-encoded and their line breaks turned into <br>.
        if (htmlBody)
            body.HtmlBody = newText + "<br><hr>"
                + WebUtility.HtmlEncode(header + orgText).Replace("\n", "<br>");
        else body.TextBody = newText + header + orgText;
        // Only a forward carries the original's attachments; replies are sent without them.
        if (kind == "ForwardItem")
        {
            foreach (var att in EwsMessageMapper.AttachmentsOf(original)) body.Attachments.Add(att);
        }
        mime.Body = body.ToMessageBody();

        EwsFolder folder;
        // SaveOnly stores the answer as a read draft without categories and leaves the original
        // unmarked. The target must be a writable mail folder, otherwise access is denied.
        if (disposition == "SaveOnly")
        {
            folder = savedFolderRef is not null
                ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
                : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "drafts");
            if (folder.Mailbox is null || !folder.CanWrite) throw EwsError.AccessDenied();
            var draft = await StoreMessageAsync(ctx, folder, mime, MessageFlags.Draft | MessageFlags.Seen, []);
            return IdOnly("Message", EwsIds.ItemId(EwsItemKey.ForMessage(draft.Id)), EwsIds.ChangeKey(draft.ModSeq));
        }
        // SendAndSaveCopy always uses the caller's default sent-items mailbox here;
        // SavedItemFolderId only affects SaveOnly.
        Mailbox? copyTo = disposition == "SendAndSaveCopy"
            ? (await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "sentitems")).Mailbox
            : null;
        await SubmitAsync(ctx, mime, copyTo);
        // Original als beantwortet bzw. weitergeleitet markieren
        if (target.Folder.CanWrite)
        {
            var newFlags = meta.Flags | (kind == "ForwardItem" ? MessageFlags.Forwarded : MessageFlags.Answered);
            await ctx.Store.UpdateMessageFlagsAsync(meta.Id, newFlags, meta.Keywords, ctx.Ct);
            ctx.Bus.Publish(new MessageFlagsChangedEvent(meta.PrincipalId, meta.MailboxId, meta.Id, meta.Uid,
                meta.ModSeq + 1, newFlags));
        }
        return null!;
    }

    // ---------------- UpdateItem ----------------

    public static async Task<XElement> UpdateItemAsync(EwsContext ctx, XElement req)
    {
        // Only NeverOverwrite compares change keys. AutoResolve (the default) and any other value
        // apply the changes whatever the item's current state.
        var ck = EwsXml.Attr(req, "ConflictResolution") is { Length: > 0 } r ? r : "AutoResolve";
        // Controls meeting mail for calendar changes, passed on to UpdateDavAsync; SendToNone is
        // the default.
        var invitations = EwsXml.Attr(req, "SendMeetingInvitationsOrCancellations") is { Length: > 0 } inv ? inv : "SendToNone";
        var messages = new List<XElement>();
        foreach (var change in EwsXml.Child(req, "ItemChanges")?.Elements() ?? [])
            try
            {
                // The first child that is an ItemId, OccurrenceItemId or RecurringMasterItemId
                // identifies the target; any other kind of id is not looked for.
                var itemId = change.Elements().FirstOrDefault(e => e.Name.LocalName is "ItemId" or "OccurrenceItemId" or "RecurringMasterItemId")
                    ?? throw EwsError.Invalid("ItemId missing.");
                var target = await EwsItems.ResolveAsync(ctx, itemId);
                if (!target.Folder.CanWrite) throw EwsError.AccessDenied();
                // The conflict check runs only when the ChangeKey parses. Example: a client that
                // read the item at ModSeq 7 gets ErrorIrresolvableConflict once the item is at 9;
                // a missing ChangeKey skips the check.
                if (ck == "NeverOverwrite" && EwsXml.Attr(itemId, "ChangeKey") is var ck2
                    && EwsIds.ParseChangeKey(ck2) is { } expected
                    && expected != (target.Message?.ModSeq ?? target.Dav!.SyncSeq))
                    throw new EwsError("ErrorIrresolvableConflict",
                        "The item was changed since the client read it.");

                // A change without an Updates element is run with no updates; a DAV item is then
                // saved again unchanged, and a message only gets its extended properties applied.
                var updates = EwsXml.Child(change, "Updates")?.Elements().ToList() ?? [];
                var savedKey = target.Message is not null
                    ? await UpdateMessageAsync(ctx, target, updates)
                    : await UpdateDavAsync(ctx, target, updates, invitations);
                // The item is resolved again from the returned key, because a content change on a
                // message stores a new message with a new id. The response has to carry the new id
                // and change key.
                var savedItem = await EwsItems.ResolveKeyAsync(ctx, savedKey);
                var elementName = savedItem.Message is not null ? "Message"
                    : savedItem.Key.DavKind switch
                    {
                        DavCollectionKind.Calendar => "CalendarItem",
                        DavCollectionKind.Contacts => "Contact",
                        _ => "Task",
                    };
                // ConflictResults always reports 0 because conflicts are either refused above or
                // not checked.
                messages.Add(EwsSoap.Success("UpdateItem",
                    new XElement(M + "Items",
                        IdOnly(elementName, savedItem.Id, EwsIds.ChangeKey(savedItem.Message?.ModSeq ?? savedItem.Dav!.SyncSeq))),
                    new XElement(M + "ConflictResults", new XElement(T + "Count", "0"))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("UpdateItem", e)); }
        return EwsSoap.Response("UpdateItem", messages);
    }

    static XElement? ValueOf(XElement update) =>
        update.Elements().FirstOrDefault(e => ItemElements.Contains(e.Name.LocalName));

    /// <summary>
    /// Returns the FieldURI attribute of the update's path element; IndexedFieldURI is also matched
    /// by its FieldURI, so its index is not looked at here. Without a path element the result is
    /// empty and matches no case.
    /// </summary>
    static string FieldOf(XElement update) =>
        update.Elements().FirstOrDefault(e => e.Name.LocalName is "FieldURI" or "IndexedFieldURI" or "ExtendedFieldURI") is { } f
            ? EwsXml.Attr(f, "FieldURI") : string.Empty;

    // ---------- Nachricht ergänzen (neue MIME, neue ItemId/ChangeKey) ----------

    static async Task<EwsItemKey> UpdateMessageAsync(EwsContext ctx, EwsResolvedItem item,
        List<XElement> updates)
    {
        // flags and keywords start from the stored values and are changed by each update. They are
        // written at most once at the end, or carried into the replacement message.
        var meta = item.Message!;
        // Nur \Seen (Gelesen) und \Flagged (Mit Kennzeichen) sind über EWS änderbar;
        // die übrigen Flags bleiben erhalten.
        var flags = meta.Flags;
        var keywords = new List<string>(meta.Keywords);

        // Gelesen, Kennzeichen und Kategorien gehen auch bei empfangenen Nachrichten;
        // nur Änderungen am Inhalt verlangen einen Entwurf.
        var planChange = false;
        var planUpdates = new List<XElement>();
        foreach (var update in updates)
        {
            var field = FieldOf(update);
            var value = ValueOf(update);
            var delete = update.Name.LocalName == "DeleteItemField";
            // Fields not listed are ignored without error; extended properties are handled
            // separately below.
            switch (field)
            {
                case "message:IsRead":
                    // IsRead sets \Seen only for an explicit true that is not a delete; false, a
                    // missing value or DeleteItemField all clear it.
                    flags = (EwsXml.Bool(value, "IsRead") == true && !delete) ? flags | MessageFlags.Seen : flags & ~MessageFlags.Seen;
                    break;
                case "item:Categories":
                    // Kategorien als IMAP‑Schlüsselwörter; Schlüsselwörter mit führendem $ oder \
                    // bleiben erhalten
                    var cats = delete ? [] : CategoriesOf(value);
                    var userFlags = keywords.Where(k => k.StartsWith('$') || k.StartsWith('\\'));
                    // Example: stored ["$Junk","Old"] with new categories ["New"]. SetItemField
                    // gives ["$Junk","New"], while AppendToItemField gives ["$Junk","Old","New"]:
                    // the duplicate "$Junk" from the concatenation is removed case-insensitively.
                    var kept = update.Name.LocalName == "AppendToItemField" ? keywords.Concat(cats) : cats;
                    keywords = userFlags.Concat(kept).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    break;
                case "item:Flag" or "message:Flag":
                    // Only FlagStatus "Flagged" sets \Flagged; "Complete", "NotFlagged" or a
                    // delete all clear it.
                    var flagged = !delete && EwsXml.Val(EwsXml.Child(value, "Flag"), "FlagStatus") == "Flagged";
                    flags = flagged ? flags | MessageFlags.Flagged : flags & ~MessageFlags.Flagged;
                    break;
                // Content fields are only collected here; they are applied in a second pass after
                // the draft check, so a received message is refused before its MIME is read.
                case "item:Importance" or "message:ReplyTo" or "item:Body" or "item:Subject"
                     or "message:From" or "item:MimeContent"
                     or "message:ToRecipients" or "message:CcRecipients" or "message:BccRecipients":
                    planChange = true;
                    planUpdates.Add(update);
                    break;
            }
        }
        // Extended properties are written first, separately from the MIME and flags. The returned
        // bool makes sure a change to them alone still leads to the flags write below.
        var extendedChanged = await EwsExtendedProperties.ApplyUpdatesAsync(
            ctx, item.Folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(meta.Id), updates);
        var key = item.Key;
        if (planChange)
        {
            // Draft is checked on the flags after this request's changes; IsRead, Flag and
            // Categories cannot set or clear it.
            if (!flags.HasFlag(MessageFlags.Draft))
                throw new EwsError("ErrorInvalidPropertyUpdateSentMessage",
                    "Only drafts can be changed.");
            var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex)
                ?? throw EwsError.ItemNotFound();
            var mime = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
            // Updates are applied in request order to one loaded MimeMessage, so a later update of
            // the same field wins.
            foreach (var update in planUpdates)
            {
                var value = ValueOf(update);
                var field = FieldOf(update);
            {
                switch (field)
                {
                    case "item:MimeContent":
                        if (EwsXml.Child(value, "MimeContent") is { } conv)
                        {
                            // MimeContent replaces the whole message. Updates after it in the same
                            // request then apply to the new content, and flags and keywords still
                            // come from the stored item and this request.
                            var loaded = await MimeMessage.LoadAsync(
                                new MemoryStream(Convert.FromBase64String(conv.Value.Trim())), ctx.Ct);
                            mime = loaded;
                        }
                        else if (value is not null) ApplyMessageProperties(mime, value);
                        break;
                    case "item:Subject":
                        mime.Subject = EwsXml.Val(value, "Subject");
                        break;
                    case "item:Body":
                        // A Body value rebuilds only the body parts and keeps the existing
                        // attachments through ReplaceBody.
                        if (EwsXml.Child(value, "Body") is { } b) mime = ReplaceBody(mime, b);
                        else if (value is not null) ApplyMessageProperties(mime, value);
                        break;
                    case "item:Importance":
                        // Only "High" and "Low" are recognised; any other value, including a
                        // missing one, resets the importance to Normal.
                        mime.Importance = EwsXml.Val(value, "Importance") switch
                        { "High" => MessageImportance.High, "Low" => MessageImportance.Low, _ => MessageImportance.Normal };
                        break;
                    default:
                        // Empfänger und Betreff aus dem Item übernehmen
                        if (value is not null) EwsItemWrites.ApplyMessageProperties(mime, value);
                        break;
                }
            }
            }
            // The edited MIME is stored as a new message and the old one is removed, so the
            // returned key points to the new id.
            var stored = await ReplaceMessageAsync(ctx, item, mime, flags, [.. keywords]);
            key = EwsItemKey.ForMessage(stored.Id);
        }
        else if (flags != meta.Flags || !keywords.SequenceEqual(meta.Keywords) || extendedChanged)
        {
            await ctx.Store.UpdateMessageFlagsAsync(meta.Id, flags, keywords.ToArray(), ctx.Ct);
            ctx.Bus.Publish(new MessageFlagsChangedEvent(meta.PrincipalId, meta.MailboxId, meta.Id, meta.Uid,
                meta.ModSeq + 1, flags));
        }
        return key;
    }

    /// <summary>
    /// Builds a fresh body of the requested type. Existing parts go to LinkedResources when they
    /// are MIME parts not marked as attachments (inline content) and to Attachments otherwise, so
    /// inline images stay inline. The same MimeMessage instance is returned.
    /// </summary>
    static MimeMessage ReplaceBody(MimeMessage mime, XElement body)
    {
        var b = new BodyBuilder();
        if (EwsXml.Attr(body, "BodyType").Equals("HTML", StringComparison.OrdinalIgnoreCase))
            b.HtmlBody = body.Value;
        else b.TextBody = body.Value;
        foreach (var att in EwsMessageMapper.AttachmentsOf(mime))
        {
            if (att is MimePart && !att.IsAttachment) b.LinkedResources.Add(att); else b.Attachments.Add(att);
        }
        mime.Body = b.ToMessageBody();
        return mime;
    }

    /// <summary>
    /// The new message is stored first. If that fails on size or quota, the old one is left
    /// untouched. Only then are the extended properties moved to the new id, the old message
    /// expunged and taken out of the search index, and the expunge event published.
    /// </summary>
    static async Task<MailMessageMeta> ReplaceMessageAsync(EwsContext ctx, EwsResolvedItem item,
        MimeMessage mime, MessageFlags flags, string[] keywords)
    {
        var meta = item.Message!;
        var stored = await StoreMessageAsync(ctx, item.Folder, mime, flags, keywords);
        await EwsExtendedProperties.CopyAsync(
            ctx, item.Folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(meta.Id),
            item.Folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(stored.Id));
        await EwsExtendedProperties.DeleteAllAsync(
            ctx, item.Folder.Owner.Id, EwsExtendedProperties.ObjectKeyForMessage(meta.Id));
        await ctx.Store.SoftDeleteOrExpungeAsync(meta.Id, true, ctx.Ct);
        // A search engine that does not support removal throws NotSupportedException, which is
        // ignored so the replacement still completes.
        try { await ctx.Service<Evribex.Core.Abstractions.ISearchEngine>().RemoveMessageAsync(meta.Id, ctx.Ct); }
        catch (NotSupportedException) { }
        ctx.Bus.Publish(new MessageExpungedEvent(meta.PrincipalId, meta.MailboxId, meta.Uid, meta.ModSeq));
        return stored;
    }

    // ---------- Termin/Kontakt/Aufgabe ergänzen ----------

    static async Task<EwsItemKey> UpdateDavAsync(EwsContext ctx, EwsResolvedItem item,
        List<XElement> updates, string invitations)
    {
        var dav = item.Dav!;
        var folder = item.Folder;
        // Freigegebene, geschützte Kalender-/Kontakt-/Aufgabenobjekte sind über EWS schreibgeschützt.
        if (!folder.CanWrite || SharedCalendarDav.IsProtectedFrom(ctx.User, folder.Owner.Id, dav))
            throw EwsError.AccessDenied();
        // Extended-property updates are applied before the kind-specific save; the loops below
        // skip them by their ExtendedFieldURI.
        await EwsExtendedProperties.ApplyUpdatesAsync(
            ctx, folder.Owner.Id, EwsExtendedProperties.ObjectKeyForDav(dav.Id), updates);
        switch (item.Key.DavKind)
        {
            case DavCollectionKind.Calendar:
                // As on create, the stored data is parsed twice: oldCal stays as the before-image
                // for the mail plan and cal is edited.
                var oldCal = CalendarObject.Parse(dav.RawData) ?? throw EwsError.ItemNotFound();
                var cal = CalendarObject.Parse(dav.RawData)!;
                // An occurrence id edits the override for that recurrence id, created if needed;
                // otherwise the master is edited. The flag !occurrence passed to the mapper tells
                // it which of the two it is editing.
                var comp = item.Key.OccurrenceUtc is { } rid
                    ? cal.GetOrCreateOverride(rid) : cal.Master ?? throw EwsError.ItemNotFound();
                var occurrence = item.Key.OccurrenceUtc is not null;
                foreach (var update in updates)
                {
                    if (update.Elements().Any(c => c.Name.LocalName == "ExtendedFieldURI"))
                        continue; // bereits serverseitig angewendet
                    // Set and append updates both carry a value and go through the mapper; only
                    // DeleteItemField without a value clears a field.
                    if (ValueOf(update) is { } v)
                        EwsCalendarMapper.ApplyFromEws(v, cal, comp, !occurrence, ctx.Zone, ctx.ZoneId);
                    else if (update.Name.LocalName == "DeleteItemField")
                        ClearCalendarField(comp, FieldOf(update));
                }
                // Only the edited component gets new DTSTAMP and LAST-MODIFIED values, so editing
                // one occurrence leaves the master's timestamps alone.
                var stamp = ICalDateTime.Utc(DateTimeOffset.UtcNow).Format();
                comp.Set("DTSTAMP", stamp);
                comp.Set("LAST-MODIFIED", stamp);
                // The plan compares before and after for the affected occurrence and is worked out
                // before saving; the mail goes out only after the save succeeded.
                MeetingMailPlan? plan = invitations == "SendToNone" ? null
                    : ctx.OptionalService<CalendarService>() is { } calendars
                        ? await MeetingNotifications.PlanAsync(calendars, folder.Owner, oldCal, cal, item.Key.OccurrenceUtc,
                            ctx.Ct) : null;
                await SaveCalendarWithinLimitsAsync(
                    ctx,
                    folder,
                    dav,
                    dav.HrefName,
                    cal);
                if (plan is not null && ctx.OptionalService<CalendarInvitationMailer>() is { } mailer)
                    await MeetingNotifications.SendAsync(mailer, folder.Owner, cal, plan,
                        await MailContextAsync(ctx, cal), ctx.Ct, actingUser: ctx.User);
                return item.Key; // Slug/HrefName unverändert
            case DavCollectionKind.Contacts:
                // The lambda runs inside SaveContactAsync after the stored vCard is parsed, so all
                // updates apply to one contact, which is then saved once.
                await SaveContactAsync(ctx, folder, dav, c =>
                {
                    foreach (var update in updates)
                    {
                        if (update.Elements().Any(c => c.Name.LocalName == "ExtendedFieldURI")) continue;
                        if (ValueOf(update) is { } v) EwsContactMapper.ApplyFromEws(v, c);
                        else if (update.Name.LocalName == "DeleteItemField")
                        {
                            // For DeleteItemField the path element itself is read: its FieldURI
                            // names the field, and FieldIndex selects an indexed entry such as one
                            // of several addresses.
                            var leaf = update.Elements().First();
                            EwsContactMapper.ClearField(c, EwsXml.Attr(leaf, "FieldURI"),
                                leaf.Attribute("FieldIndex")?.Value);
                        }
                    }
                });
                return item.Key;
            default:
                // Every DAV kind other than calendar and contacts is treated as a task here.
                await SaveTaskAsync(ctx, folder, dav, t =>
                {
                    foreach (var update in updates)
                    {
                        if (update.Elements().Any(c => c.Name.LocalName == "ExtendedFieldURI")) continue;
                        if (ValueOf(update) is { } v) EwsTaskMapper.ApplyFromEws(v, t);
                        else if (update.Name.LocalName == "DeleteItemField") EwsTaskMapper.ClearField(t, FieldOf(update));
                    }
                });
                return item.Key;
        }
    }

    /// <summary>
    /// Maps an EWS field path to the iCalendar property it clears; unknown paths do nothing.
    /// </summary>
    static void ClearCalendarField(ICalComponent target, string field)
    {
        switch (field)
        {
            case "item:Body": target.Remove("DESCRIPTION"); break;
            case "calendar:Location": target.Remove("LOCATION"); break;
            case "item:Categories": target.Remove("CATEGORIES"); break;
            case "item:ReminderIsSet" or "item:ReminderMinutesBeforeStart":
                // Both reminder fields clear the reminder by passing null minutes.
                CalendarEventFields.SetReminderMinutes(target, null, string.Empty); break;
            case "calendar:Recurrence": target.Remove("RRULE"); break;
            // Clearing required attendees keeps optional ones and resources; clearing optional
            // attendees keeps required ones and resources, even optional resources; clearing
            // resources removes only resource attendees.
            case "calendar:RequiredAttendees":
                CalendarEventFields.SetAttendees(target, CalendarEventFields.GetAttendees(target)
                    .Where(a => a.IsOptional || a.IsResource)); break;
            case "calendar:OptionalAttendees":
                CalendarEventFields.SetAttendees(target, CalendarEventFields.GetAttendees(target)
                    .Where(a => !a.IsOptional || a.IsResource)); break;
            case "calendar:Resources":
                CalendarEventFields.SetAttendees(target, CalendarEventFields.GetAttendees(target)
                    .Where(a => !a.IsResource)); break;
        }
    }

    // ---------------- DeleteItem ----------------

    public static async Task<XElement> DeleteItemAsync(EwsContext ctx, XElement req)
    {
        // A missing DeleteType means MoveToDeletedItems and a missing SendMeetingCancellations
        // means SendToNone. DeleteType applies to messages only, cancellations to calendar items
        // only.
        var deleteType = EwsXml.Attr(req, "DeleteType") is { Length: > 0 } d ? d : "MoveToDeletedItems";
        var cancellations = EwsXml.Attr(req, "SendMeetingCancellations") is { Length: > 0 } c ? c : "SendToNone";
        var messages = new List<XElement>();
        foreach (var id in EwsXml.Child(req, "ItemIds")?.Elements() ?? [])
            try
            {
                var target = await EwsItems.ResolveAsync(ctx, id);
                // Deleting needs delete rights on the source folder, checked before the item kind
                // is looked at.
                if (!target.Folder.CanDelete) throw EwsError.AccessDenied();
                if (target.Message is { } meta)
                    await DeleteMessageAsync(ctx, meta, target.Folder.Mailbox!, deleteType);
                else
                    await DeleteDavAsync(ctx, target, cancellations);
                messages.Add(EwsSoap.Success("DeleteItem"));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("DeleteItem", e)); }
        return EwsSoap.Response("DeleteItem", messages);
    }

    public static async Task DeleteMessageAsync(EwsContext ctx, MailMessageMeta meta, Mailbox mailbox,
        string deleteType)
    {
        // MoveToDeletedItems moves the message to the first Trash mailbox of the mailbox owner,
        // not the caller. Outside that case, or when there is no Trash, or when the message is
        // already in Trash, it falls through to a soft delete.
        if (deleteType == "MoveToDeletedItems" && mailbox.SpecialUse != SpecialUseFolder.Trash)
        {
            var trash = (await ctx.Store.ListMailboxesAsync(mailbox.PrincipalId, ctx.Ct))
                .FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Trash);
            if (trash is not null)
            {
                await MoveMessageAsync(ctx, meta, trash);
                return;
            }
        }
        // Extended properties are only removed on HardDelete; a soft-deleted message keeps them.
        if (deleteType == "HardDelete")
            await EwsExtendedProperties.DeleteAllAsync(
                ctx, meta.PrincipalId, EwsExtendedProperties.ObjectKeyForMessage(meta.Id));
        // The bool picks a hard expunge for HardDelete and a soft delete for SoftDelete and for
        // the MoveToDeletedItems fallbacks. The search entry and the expunge event follow in every
        // case.
        await ctx.Store.SoftDeleteOrExpungeAsync(meta.Id, deleteType == "HardDelete", ctx.Ct);
        try { await ctx.Service<Evribex.Core.Abstractions.ISearchEngine>().RemoveMessageAsync(meta.Id, ctx.Ct); }
        catch (NotSupportedException) { }
        ctx.Bus.Publish(new MessageExpungedEvent(meta.PrincipalId, meta.MailboxId, meta.Uid, meta.ModSeq));
    }

    static async Task DeleteDavAsync(EwsContext ctx, EwsResolvedItem item, string cancellations)
    {
        var dav = item.Dav!;
        var folder = item.Folder;
        // Freigegebene, geschützte Objekte sind nicht löschbar
        if (!folder.CanDelete || SharedCalendarDav.IsProtectedFrom(ctx.User, folder.Owner.Id, dav))
            throw EwsError.AccessDenied();
        var col = folder.Collection!;
        // Calendar items may need cancellations first; contacts and tasks go straight to the
        // deletion at the end.
        if (item.Key.DavKind == DavCollectionKind.Calendar)
        {
            var cal = CalendarObject.Parse(dav.RawData);
            var calendars = ctx.OptionalService<CalendarService>();
            var mailer = ctx.OptionalService<CalendarInvitationMailer>();
            // Cancellation mail needs a value other than SendToNone, a parsable event with a
            // master, and both calendar services; if any is missing the delete goes ahead without
            // mail.
            var notify = cancellations != "SendToNone" && cal?.Master is not null
                && calendars is not null && mailer is not null;
            // Deleting one occurrence does not remove the object: the recurrence id is added as an
            // EXDATE and the series is saved again. The cancellation is built from the unchanged
            // before-copy. Without a master the occurrence id is ignored and the whole object is
            // deleted.
            if (item.Key.OccurrenceUtc is { } rid && cal?.Master is not null)
            {
                var before = CalendarObject.Parse(dav.RawData)!;
                cal.AddExDate(rid);
                cal.Master.Set("DTSTAMP", ICalDateTime.Utc(DateTimeOffset.UtcNow).Format());
                await CalendarStore.SaveAsync(ctx.Store, ctx.Bus, col, folder.Owner.Id, dav, dav.HrefName, cal, ctx.Ct);
                if (notify)
                    await MeetingNotifications.SendCancelOnDeleteAsync(calendars!, mailer!, folder.Owner,
                        before, rid, await MailContextAsync(ctx, before), ctx.Ct, actingUser: ctx.User);
                return;
            }
            // For a whole event the cancellation is sent before the object is deleted, while the
            // event data is still available.
            if (notify)
                await MeetingNotifications.SendCancelOnDeleteAsync(calendars!, mailer!, folder.Owner, cal!, null,
                    await MailContextAsync(ctx, cal), ctx.Ct, actingUser: ctx.User);
        }
        // The DAV record is removed by collection and href, and a change event for the owner's
        // collection follows.
        await ctx.Store.DeleteDavItemAsync(col.Id, dav.HrefName, cancellationToken: ctx.Ct);
        ctx.Bus.Publish(new GroupwareChangedEvent(folder.Owner.Id, item.Key.DavKind, col.Slug));
    }

    // ---------------- MoveItem / CopyItem ----------------

    public static Task<XElement> MoveItemAsync(EwsContext ctx, XElement req)
        => MoveOrCopyAsync(ctx, req, copy: false);

    public static Task<XElement> CopyItemAsync(EwsContext ctx, XElement req)
        => MoveOrCopyAsync(ctx, req, copy: true);

    /// <summary>
    /// The destination folder is resolved once for the whole request. If it is missing or not
    /// writable, one error message is returned for the request and no item is touched.
    /// </summary>
    static async Task<XElement> MoveOrCopyAsync(EwsContext ctx, XElement req, bool copy)
    {
        string op = copy ? "CopyItem" : "MoveItem";
        EwsFolder target;
        try
        {
            target = await EwsFolders.ResolveAsync(ctx,
                EwsXml.Child(req, "ToFolderId") ?? throw EwsError.Invalid("ToFolderId missing."));
            if (!target.CanWrite) throw EwsError.AccessDenied();
        }
        catch (EwsError e) { return EwsSoap.Response(op, EwsSoap.FromError(op, e)); }

        var messages = new List<XElement>();
        foreach (var id in EwsXml.Child(req, "ItemIds")?.Elements() ?? [])
            try
            {
                var item = await EwsItems.ResolveAsync(ctx, id);
                // Moving needs delete rights on the source folder; copying only needs the source
                // to be readable by resolution.
                if (!copy && !item.Folder.CanDelete) throw EwsError.AccessDenied();
                XElement resultId;
                if (item.Message is { } meta)
                {
                    // Messages can only go into mail folders; a DAV folder as target fails per
                    // item.
                    if (target.Mailbox is null)
                        throw new EwsError("ErrorMoveCopyFailed", "Messages can only be moved to mail folders.");
                    MailMessageMeta moved;
                    if (copy)
                    {
                        // A copy is a new message stored from the original raw MIME. \Recent is
                        // dropped, keywords are kept, and extended properties are copied to the
                        // target owner under the new id.
                        var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
                        var mime = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
                        moved = await StoreMessageAsync(ctx, target, mime,
                            meta.Flags & ~MessageFlags.Recent, meta.Keywords);
                        await EwsExtendedProperties.CopyAsync(
                            ctx, meta.PrincipalId, EwsExtendedProperties.ObjectKeyForMessage(meta.Id),
                            target.Owner.Id,
                            EwsExtendedProperties.ObjectKeyForMessage(moved.Id));
                    }
                    else
                        moved = await MoveMessageAsync(ctx, meta, target.Mailbox)
                            ?? throw new EwsError("ErrorMoveCopyFailed", "The message could not be moved.");
                    // A move inside one owner keeps the message id. A move across owners or into
                    // an archive gives a new id, and the extended properties are then copied to
                    // it.
                    if (!copy && moved.Id != meta.Id)
                        await EwsExtendedProperties.CopyAsync(
                            ctx, meta.PrincipalId, EwsExtendedProperties.ObjectKeyForMessage(meta.Id),
                            moved.PrincipalId,
                            EwsExtendedProperties.ObjectKeyForMessage(moved.Id));
                    resultId = IdOnly("Message", EwsIds.ItemId(EwsItemKey.ForMessage(moved.Id)), EwsIds.ChangeKey(moved.ModSeq));
                }
                else
                {
                    var dav = item.Dav!;
                    // DAV items move only between collections of the same kind, and single
                    // occurrences cannot be moved or copied on their own.
                    if (target.Collection is null || target.Key.DavKind != item.Key.DavKind
                        || item.Key.Kind == EwsItemIdKind.Occurrence)
                        throw new EwsError("ErrorMoveCopyFailed", "The item can only be moved to a folder of the same kind.");
                    // Geschützte, freigegebene Objekte lassen sich weder verschieben noch kopieren —
                    // weder als Quelle noch als Ziel/Überschreibziel.
                    if (SharedCalendarDav.IsProtectedFrom(ctx.User, item.Folder.Owner.Id, dav))
                        throw EwsError.AccessDenied();
                    // A move or copy into its own collection changes nothing and returns the
                    // current id and change key.
                    if (target.Collection.Id == item.Folder.Collection!.Id)
                        resultId = IdOnly("Item", item.Id, EwsIds.ChangeKey(dav.SyncSeq));
                    else
                    {
                        var sameUid = await CalendarStore.FindByUidAsync(ctx.Store, target.Collection.Id, dav.Uid, ctx.Ct);
                        // The lookup by UID covers every DAV kind. A copy into a collection that
                        // already holds the UID gets a new href of 32 hex digits plus the old
                        // extension, e.g. "x.ics" becomes "<guid>.ics". Otherwise the original
                        // href is used, and an object already at that href is overwritten.
                        var href = copy && sameUid is not null
                            ? $"{Guid.CreateVersion7():N}{Path.GetExtension(dav.HrefName)}" : dav.HrefName;
                        var atHref = await ctx.Store.GetDavItemByHrefAsync(target.Collection.Id, href, ctx.Ct);
                        // Neither an object with the same UID nor the object at the destination
                        // href may be a protected shared object of the target owner.
                        if (SharedCalendarDav.IsProtectedFrom(ctx.User, target.Owner.Id, sameUid)
                            || SharedCalendarDav.IsProtectedFrom(ctx.User, target.Owner.Id, atHref))
                            throw EwsError.AccessDenied();
                        // The object already at the destination href is passed as the existing
                        // item, so the limits treat the write as an overwrite of that object.
                        await EnsureDavLimitsAsync(ctx, target.Owner, target.Collection.Id, atHref, dav.RawData.Length);
                        // The copy is the source record with a new Id, the target collection and
                        // owner, the chosen href, a placeholder ETag and no deletion mark; content
                        // and UID are taken over unchanged.
                        var (_, saved) = await ctx.Store.PutDavItemAsync(dav with
                        {
                            Id = Guid.CreateVersion7(), CollectionId = target.Collection.Id,
                            PrincipalId = target.Owner.Id, HrefName = href,
                            ETag = "\"pending\"", DeletedAtUtc = null,
                        }, cancellationToken: ctx.Ct);
                        // The recorded change is the copied length minus the length of any
                        // overwritten object at that href.
                        DavResourceLimits.Record(
                            target.Owner.Id,
                            dav.RawData.Length - (atHref?.RawData.Length ?? 0));
                        ctx.Bus.Publish(new GroupwareChangedEvent(target.Owner.Id, item.Key.DavKind, target.Collection.Slug));
                        // A move deletes the source only after the copy is stored; if storing
                        // fails, the source stays where it was.
                        if (!copy)
                        {
                            await ctx.Store.DeleteDavItemAsync(item.Folder.Collection!.Id, dav.HrefName, cancellationToken: ctx.Ct);
                            ctx.Bus.Publish(new GroupwareChangedEvent(item.Folder.Owner.Id, item.Key.DavKind,
                                item.Folder.Collection!.Slug));
                        }
                        var key = EwsItemKey.ForDav(target.Owner.Id, item.Key.DavKind, target.Collection.Slug, saved.HrefName);
                        resultId = IdOnly("Item", EwsIds.ItemId(key), EwsIds.ChangeKey(saved.SyncSeq));
                    }
                }
                messages.Add(EwsSoap.Success(op, new XElement(M + "Items", resultId)));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError(op, e)); }
        return EwsSoap.Response(op, messages);
    }

    public static async Task<MailMessageMeta?> MoveMessageAsync(EwsContext ctx, MailMessageMeta meta,
        Mailbox target)
    {
        // A target equal to the current mailbox is a no-op that returns the unchanged metadata.
        if (target.Id == meta.MailboxId) return meta;
        // Moves between owners first try the online archive when it is registered. When it does
        // not take the message, the move goes through the shared-mailbox path; either way the
        // result carries a new message id.
        if (target.PrincipalId != meta.PrincipalId)
        {
            if (ctx.OptionalService<OnlineArchiveService>() is { } archives
                && await archives.TryTransferWithinOwnerAsync(meta, target, ctx.Ct) is { } transferred)
                return transferred;
            return await SharedMailboxOperations.MoveAcrossOwnersAsync(meta, target,
                ctx.Store, ctx.Blobs, ctx.Service<Evribex.Core.Abstractions.ISearchEngine>(),
                ctx.Service<MailDeliveryPipeline>(), ctx.Bus, ctx.Ct);
        }
        // Within one owner the store moves the message. Listeners get an expunge for the old place
        // and an arrival, with Delivered set to false, for the new one.
        var stored = await ctx.Store.MoveMessageAsync(meta.Id, target.Id, ctx.Ct);
        if (stored is null) return null;
        ctx.Bus.Publish(new MessageExpungedEvent(meta.PrincipalId, meta.MailboxId, meta.Uid, meta.ModSeq));
        ctx.Bus.Publish(new MessageArrivedEvent(stored.PrincipalId, stored.MailboxId, stored.Id, stored.Uid,
            stored.Subject, stored.FromAddress, stored.SizeBytes, Delivered: false));
        return stored;
    }

    // ---------------- SendItem ----------------

    public static async Task<XElement> SendItemAsync(EwsContext ctx, XElement req)
    {
        // The copy is kept unless SaveItemToFolder is "false" in any letter case; a missing
        // attribute means keep it.
        var save = !string.Equals(EwsXml.Attr(req, "SaveItemToFolder"), "false", StringComparison.OrdinalIgnoreCase);
        XElement? savedFolderRef = EwsXml.Child(req, "SavedItemFolderId");
        var messages = new List<XElement>();
        foreach (var id in EwsXml.Child(req, "ItemIds")?.Elements() ?? [])
            try
            {
                var item = await EwsItems.ResolveAsync(ctx, id);
                var meta = item.Message ?? throw new EwsError("ErrorInvalidItemForOperationSendItem",
                    "Only messages can be sent.");
                // Only messages in the caller's own folders can be sent, so drafts in shared
                // mailboxes are refused.
                if (!item.Folder.IsOwn(ctx.User)) throw EwsError.AccessDenied();
                var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
                var mime = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
                if (mime.From.Mailboxes.FirstOrDefault() is null) mime.From.Add(DefaultFrom(ctx));
                Mailbox? copyTo = null;
                if (save)
                {
                    var folder = savedFolderRef is not null
                        ? await EwsFolders.ResolveAsync(ctx, savedFolderRef)
                        : await EwsFolders.ResolveDistinguishedAsync(ctx, ctx.User, "sentitems");
                    // The copy goes to the given folder or to sent items, and only when that
                    // folder belongs to the caller; otherwise the send goes ahead without a copy.
                    copyTo = folder.IsOwn(ctx.User) ? folder.Mailbox : null;
                }
                await SubmitAsync(ctx, mime, copyTo);
                // After a successful send the draft is removed with HardDelete. If SubmitAsync
                // throws, this line is not reached and the draft stays.
                await DeleteMessageAsync(ctx, meta, item.Folder.Mailbox!, "HardDelete");
                messages.Add(EwsSoap.Success("SendItem"));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("SendItem", e)); }
        return EwsSoap.Response("SendItem", messages);
    }

    // ---------------- MarkAllItemsAsRead ----------------

    public static async Task<XElement> MarkAllItemsAsReadAsync(EwsContext ctx, XElement req)
    {
        // Any ReadFlag other than "false" (in any letter case), including a missing one, marks
        // messages as read.
        var read = !string.Equals(EwsXml.Val(req, "ReadFlag"), "false", StringComparison.OrdinalIgnoreCase);
        var messages = new List<XElement>();
        foreach (var f in EwsXml.Child(req, "FolderIds")?.Elements() ?? [])
            try
            {
                var folder = await EwsFolders.ResolveAsync(ctx, f);
                if (!folder.CanWrite) throw EwsError.AccessDenied();
                // Folders without a mailbox, such as calendar or contact collections, report
                // success without changing anything.
                if (folder.Mailbox is { } mailbox)
                {
                    var messagesInFolder = await ctx.Store.ListMessagesInMailboxAsync(mailbox.Id, cancellationToken: ctx.Ct);
                    foreach (var m in messagesInFolder)
                    {
                        // Only messages whose \Seen state actually changes are written and
                        // announced; the others are skipped.
                        var flags = read ? m.Flags | MessageFlags.Seen : m.Flags & ~MessageFlags.Seen;
                        if (flags == m.Flags) continue;
                        await ctx.Store.UpdateMessageFlagsAsync(m.Id, flags, m.Keywords, ctx.Ct);
                        ctx.Bus.Publish(new MessageFlagsChangedEvent(m.PrincipalId, m.MailboxId, m.Id, m.Uid,
                            m.ModSeq + 1, flags));
                    }
                }
                messages.Add(EwsSoap.Success("MarkAllItemsAsRead"));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("MarkAllItemsAsRead", e)); }
        return EwsSoap.Response("MarkAllItemsAsRead", messages);
    }

    // ---------------- Anhänge ----------------

    public static async Task<XElement> GetAttachmentAsync(EwsContext ctx, XElement req)
    {
        var messages = new List<XElement>();
        foreach (var att in EwsXml.Child(req, "AttachmentIds")?.Elements() ?? [])
            try
            {
                // The response budget is checked before each attachment, and each returned
                // attachment is charged against it, so large batches stop with an error per item
                // once the budget is used up.
                ctx.EnsureResponseBudget();
                var id = EwsXml.Attr(att, "Id");
                // An id whose decoded form starts with the "patt:" prefix refers to a contact
                // photo. The text after the five prefix characters is encoded again as an item id
                // and resolved to the contact.
                if (EwsIds.DecodeRaw(id) is { } raw && raw.StartsWith("patt:", StringComparison.Ordinal))
                {
                    var target = await EwsItems.ResolveKeyAsync(ctx,
                        EwsIds.ParseItem(EwsIds.Encode(raw[5..])) ?? throw EwsError.MalformedId());
                    var contact = VCardContact.Parse(target.Dav!.RawData);
                    // A contact without photo data reports ErrorAttachmentNotFound; otherwise the
                    // photo is returned as ContactPicture.jpg with its stored MIME type and marked
                    // as a contact photo.
                    if (contact.Photo is not { Length: > 0 })
                        throw new EwsError("ErrorAttachmentNotFound", "The attachment was not found.");
                    messages.Add(EwsSoap.Success("GetAttachment",
                        new XElement(M + "Attachments",
                            ctx.ChargeResponse(FileAttachment(id!, "ContactPicture.jpg", contact.PhotoMimeType,
                                contact.Photo, null, contactPhoto: true)))));
                    continue;
                }
                // Any other id names a message and the position of the attachment in the
                // AttachmentsOf list of that message's MIME.
                var key = EwsIds.ParseAttachment(id) ?? throw EwsError.MalformedId();
                var item = await EwsItems.ResolveKeyAsync(ctx, EwsItemKey.ForMessage(key.MessageId));
                var raw2 = await EwsItems.ReadBlobAsync(ctx, item.Message!.BlobSha256Hex)
                    ?? throw EwsError.ItemNotFound();
                var mime = await MimeMessage.LoadAsync(new MemoryStream(raw2, false), ctx.Ct);
                var list = EwsMessageMapper.AttachmentsOf(mime);
                // An index at or past the end of the list reports ErrorAttachmentNotFound. For
                // example, index 2 fails on a message with two attachments.
                if (key.Index >= list.Count) throw new EwsError("ErrorAttachmentNotFound", "The attachment was not found.");
                var part = list[key.Index];
                messages.Add(EwsSoap.Success("GetAttachment",
                    new XElement(M + "Attachments", ctx.ChargeResponse(FileAttachment(id!,
                        EwsMessageMapper.AttachmentName(part, key.Index), part.ContentType.MimeType,
                        EwsMessageMapper.AttachmentBytes(part),
                        part is MimePart mp ? mp.ContentId : null, contactPhoto: false)))));
            }
            catch (EwsError e) { messages.Add(EwsSoap.FromError("GetAttachment", e)); }
        return EwsSoap.Response("GetAttachment", messages);
    }

    /// <summary>
    /// Builds a FileAttachment element with id, sanitized name, content type and, if present,
    /// sanitized ContentId. Size is the byte count and Content the base64 bytes; IsContactPhoto is
    /// only added for contact photos.
    /// </summary>
    static XElement FileAttachment(string id, string name, string contentType, byte[] content,
        string? contentId, bool contactPhoto)
    {
        var node = new XElement(T + "FileAttachment",
            new XElement(T + "AttachmentId", new XAttribute("Id", id)),
            new XElement(T + "Name", Sanitize(name)),
            new XElement(T + "ContentType", contentType));
        if (!string.IsNullOrEmpty(contentId)) node.Add(new XElement(T + "ContentId", Sanitize(contentId)));
        node.Add(new XElement(T + "Size", content.Length));
        if (contactPhoto) node.Add(new XElement(T + "IsContactPhoto", "true"));
        node.Add(new XElement(T + "Content", Convert.ToBase64String(content)));
        return node;
    }


   // ---------------- CreateAttachment ----------------

   /// <summary>EWS CreateAttachment: Anhaenge zum Entwurf hinzufuegen (Base64-Content,
   /// inline via IsInline + ContentId). Die Nachricht wird dabei neu gespeichert —
   /// die ItemId aendert sich, das Ergebnis wird direkt mit der neuen ItemId
   /// zurueckgegeben.</summary>
   public static async Task<XElement> CreateAttachmentAsync(EwsContext ctx, XElement req)
   {
      // The whole request runs in one try, so any error gives a single error response and nothing
      // is stored. Attachments can only be added to drafts in a writable folder, and the draft is
      // stored again under a new id.
      try
      {
         var item = await EwsItems.ResolveAsync(ctx,
            EwsXml.Child(req, "ParentItemId") ?? throw EwsError.Invalid("ParentItemId missing."));
         var meta = item.Message;
         if (meta is null || (meta.Flags & MessageFlags.Draft) == 0)
            throw new EwsError("ErrorInvalidOperation", "Attachments can only be added to drafts.");
         if (!item.Folder.CanWrite)
            throw EwsError.AccessDenied();
         var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
         var loaded = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
         // The body is rebuilt from the draft's HTML and text parts. Existing parts are added
         // back, inline ones as linked resources and the others as attachments, before the new
         // ones.
         var builder = new BodyBuilder { HtmlBody = loaded.HtmlBody, TextBody = loaded.TextBody };
         foreach (var a in EwsMessageMapper.AttachmentsOf(loaded))
         {
            if (a is MimePart && !a.IsAttachment) builder.LinkedResources.Add(a); else builder.Attachments.Add(a);
         }
         // The number of parts already present marks where the new attachments begin in the
         // rebuilt message.
         var existing = builder.Attachments.Count + builder.LinkedResources.Count;
         foreach (var fa in EwsXml.Children(EwsXml.Child(req, "Attachments"), "FileAttachment"))
         {
            // Invalid base64 in any attachment aborts the request before the draft is replaced.
            if (!EwsMessageMapper.AddFileAttachment(builder, fa))
               throw EwsError.Invalid("Attachment content is not valid base64.");
         }
         loaded.Body = builder.ToMessageBody();
         var replaced = await ReplaceMessageAsync(ctx, item, loaded, meta.Flags, meta.Keywords);
         var rootId = EwsIds.ItemId(EwsItemKey.ForMessage(replaced.Id));
         var allAttachments = EwsMessageMapper.AttachmentsOf(loaded);
         // Only the new attachments are reported. Example: with two existing parts and one added,
         // index 2 is returned, and each id is built from the new message id and that index
         // together with the new root id and change key.
         System.Collections.Generic.IEnumerable<XElement> created = allAttachments
             .Select((a, i) => (a, i)).Skip(existing).Select(x => new XElement(T + "FileAttachment",
            new XElement(T + "AttachmentId",
               new XAttribute("Id", EwsIds.AttachmentId(replaced.Id, x.i)),
               new XAttribute("RootItemId", rootId),
               new XAttribute("RootItemChangeKey", EwsIds.ChangeKey(replaced.ModSeq)))));
         return EwsSoap.Response("CreateAttachment",
            EwsSoap.Success("CreateAttachment", new XElement(M + "Attachments", created)));
      }
      catch (EwsError e) { return EwsSoap.Response("CreateAttachment", EwsSoap.FromError("CreateAttachment", e)); }
   }

   // ---------------- DeleteAttachment ----------------

   /// <summary>EWS DeleteAttachment: entfernt einen Anhang aus einem Entwurf (neuer
   /// ChangeKey; das Ergebnis liefert RootItemId/RootItemChangeKey).</summary>
   public static async Task<XElement> DeleteAttachmentAsync(EwsContext ctx, XElement req)
   {
      // Each AttachmentId is handled on its own. The draft is stored again under a new id for each
      // removal, so the returned RootItemId and change key replace any earlier ones.
      var messages = new List<XElement>();
      foreach (var idEl in EwsXml.Child(req, "AttachmentIds")?.Elements() ?? [])
         try
         {
            var key = EwsIds.ParseAttachment(EwsXml.Attr(idEl, "Id")) ?? throw EwsError.MalformedId();
            var item = await EwsItems.ResolveKeyAsync(ctx, EwsItemKey.ForMessage(key.MessageId));
            var meta = item.Message!;
            // The draft check and the writability check share one error; either failing reports
            // that only drafts allow removal.
            if ((meta.Flags & MessageFlags.Draft) == 0 || !item.Folder.CanWrite)
               throw new EwsError("ErrorInvalidOperation", "Attachments can only be removed from drafts.");
            var raw = await EwsItems.ReadBlobAsync(ctx, meta.BlobSha256Hex) ?? throw EwsError.ItemNotFound();
            var loaded = await MimeMessage.LoadAsync(new MemoryStream(raw, false), ctx.Ct);
            var builder = new BodyBuilder { HtmlBody = loaded.HtmlBody, TextBody = loaded.TextBody };
            var all = EwsMessageMapper.AttachmentsOf(loaded);
            if (key.Index >= all.Count)
               throw new EwsError("ErrorAttachmentNotFound", "The attachment was not found.");
            // Every part except the one at the given index is added back, with inline parts as
            // linked resources. Later attachments then move down by one, e.g. removing index 1 of
            // three makes the old index 2 the new index 1.
            for (var i = 0; i < all.Count; i++)
            {
               if (i == key.Index) continue;
               if (all[i] is MimePart && !all[i].IsAttachment) builder.LinkedResources.Add(all[i]); else builder.Attachments.Add(all[i]);
            }
            loaded.Body = builder.ToMessageBody();
            var replaced = await ReplaceMessageAsync(ctx, item, loaded, meta.Flags, meta.Keywords);
            messages.Add(EwsSoap.Success("DeleteAttachment", new XElement(M + "RootItemId",
               new XAttribute("RootItemId", EwsIds.ItemId(EwsItemKey.ForMessage(replaced.Id))),
               new XAttribute("RootItemChangeKey", EwsIds.ChangeKey(replaced.ModSeq)))));
         }
         catch (EwsError e) { messages.Add(EwsSoap.FromError("DeleteAttachment", e)); }
      return EwsSoap.Response("DeleteAttachment", messages);
   }
}
