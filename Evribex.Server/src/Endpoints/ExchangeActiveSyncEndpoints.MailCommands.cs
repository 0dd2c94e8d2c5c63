/*
 * Implements several Exchange ActiveSync command handlers: sending, replying to and forwarding
 * mail, serving attachments, estimating pending sync items, moving messages, and building per-item
 * sync data for notes, tasks, calendar and contacts. Each handler reads the request, resolves ids
 * to stored messages, mailboxes or DAV collections, and acts only on objects whose PrincipalId
 * matches the calling user. Failures are answered with a protocol Status element or a 404 rather
 * than an exception. The send path loads the client's MIME, optionally threads or quotes a source
 * message, checks header senders, and hands off to MailSubmission. Small helpers cover strict
 * UTF-8 decoding, HTML wrapping, body-type choice and outbound disclaimer policy.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Extensions;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Notes;
using Evribex.Security.Outbound;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Strict UTF-8 decode without allowing raw NUL bytes. Invalid sequences fail instead of being replaced
    /// with U+FFFD.
    /// </summary>
    private static bool TryDecodeStrictUtf8WithoutNul(ReadOnlySpan<byte> bytes, out string text)
    {
        // Assigned before any early return so the out parameter is always set; an empty span
        // passes both checks and yields an empty string with true.
        text = string.Empty;
        // The NUL bytes are rejected before decoding, because valid UTF-8 may legally contain
        // U+0000 and the strict decoder would accept it.
        if (bytes.IndexOf((byte)0) >= 0) return false;
        try
        {
            // With throwOnInvalidBytes set, malformed sequences throw instead of being replaced,
            // and the catch below turns that into a false result.
            UTF8Encoding strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            text = strictUtf8.GetString(bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Anchor valid EAS bodies so snippet-only editor output still opens as an HTML document.</summary>
    private static string EnsureCompleteEasHtmlDocument(string html)
    {
        // A leading byte-order mark is stripped first and surrounding whitespace after that; input
        // that is only a BOM or whitespace yields an empty string rather than an empty HTML shell.
        string trimmed = html.TrimStart('\uFEFF').Trim();
        if (trimmed.Length == 0) return string.Empty;
        // Any case-insensitive "<html" marker counts as a full document and is returned trimmed
        // but otherwise untouched.
        if (trimmed.Contains("<html", StringComparison.OrdinalIgnoreCase)) return trimmed;
        // A snippet such as "<p>Hi</p>" is placed inside a minimal UTF-8 document, between the
        // body tags.
        return "<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">\r\n</head>\r\n<body>\r\n" + trimmed + "\r\n</body>\r\n</html>";
    }

    /// <summary>
    /// Picks ASBody type + body text from the client-requested BodyPreference Type.
    /// 1=Plain, 2=HTML, 4=MIME.
    /// </summary>
    private static (string Text, string Type) ResolveBodyForType(
        int prefType, string plainFallback, string htmlText, string rawMimeText)
    {
        // MIME is returned only when it was requested and raw MIME text exists. For example,
        // prefType 4 with empty rawMimeText falls through to the switch and ends as plain type
        // "1".
        if (prefType == 4 && !string.IsNullOrEmpty(rawMimeText))
            return (rawMimeText, "4");
        // HTML likewise needs non-empty htmlText; every other preference, including 2 with no
        // HTML, falls back to the plain text as type "1".
        return prefType switch
        {
            2 when !string.IsNullOrEmpty(htmlText) => (htmlText, "2"),
            _ => (plainFallback, "1"),
        };
    }

    /// <summary>Applies tenant outbound disclaimer + uniform part transfer encodings before signing.</summary>
    public static void ApplyEasOutboundPolicy(MimeKit.MimeMessage mime, ITransportRulesProvider? transportRules, string fromAddress, bool allRecipientsInternal)
    {
        // The domain is the text after the last '@'; at > 0 also requires a non-empty local part,
        // so "@example.com" or an address with no '@' skips the disclaimer lookup.
        int at = fromAddress.LastIndexOf('@');
        if (transportRules is not null && at > 0)
        {
            (bool hasEffective, string effectiveText, string effectiveHtml)
                = transportRules.ResolveOutboundDisclaimer(fromAddress[(at + 1)..].ToLowerInvariant(), allRecipientsInternal);
            if (hasEffective)
                OutboundMimeNormalizer.ApplyOutboundLegalFooterIfConfigured(mime, effectiveText, effectiveHtml);
        }
        // Runs whether or not a disclaimer was applied, so every outgoing message gets explicit
        // part encodings before any signing.
        OutboundMimeNormalizer.EnsureExplicitTransferEncodingsBeforeSigning(mime);
    }

    // ── Per-type application data (MS-ASCAL / MS-ASCON / MS-ASTASK / MS-ASNOTE) ─

    /// <summary>Builds the AirSync ApplicationData for one synced item, per collection type.</summary>
    private static XElement BuildGroupwareApplicationData(DavCollectionKind kind, DavResourceItem item, Principal user)
    {
        XNamespace airSync = EasWbxmlCodec.NsAirSync;
        XNamespace airSyncBase = EasWbxmlCodec.NsAirSyncBase;

        if (kind == DavCollectionKind.Note)
        {
            XNamespace notes = EasWbxmlCodec.NsNotes;
            ParsedNoteItem parsed = AppleImapNotesBridge.ParseVJournal(item);
            // EstimatedDataSize below counts UTF-8 bytes of this sanitized body, not characters;
            // "Grüße" gives 7.
            string body = EasWbxmlCodec.SanitizeXmlText(parsed.Body);
            // EstimatedDataSize follows Data.
            return new XElement(airSync + "ApplicationData",
                new XElement(notes + "Subject", EasWbxmlCodec.SanitizeXmlText(parsed.Title)),
                new XElement(notes + "MessageClass", "IPM.StickyNote"),
                new XElement(notes + "LastModifiedDate",
                    parsed.UpdatedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                        CultureInfo.InvariantCulture)),
                new XElement(airSyncBase + "Body",
                    new XElement(airSyncBase + "Type", "1"),
                    new XElement(airSyncBase + "EstimatedDataSize",
                        System.Text.Encoding.UTF8.GetByteCount(body).ToString(CultureInfo.InvariantCulture)),
                    new XElement(airSyncBase + "Data", body)),
                string.IsNullOrWhiteSpace(parsed.Category)
                    ? null
                    : new XElement(notes + "Categories",
                        new XElement(notes + "Category", EasWbxmlCodec.SanitizeXmlText(parsed.Category))));
        }

        if (kind == DavCollectionKind.Task)
            return EasTaskMapper.ToEas(item.RawData, string.IsNullOrWhiteSpace(item.Summary) ? "Aufgabe" : item.Summary, item.Uid, airSync, EasTaskFallbackZone);

        if (kind == DavCollectionKind.Calendar)
        {
            // If the raw data cannot be parsed, an empty calendar object with a fixed product
            // identifier is used instead, so the mapper still gets a usable object.
            CalendarObject obj = CalendarObject.Parse(item.RawData)
                                 ?? CalendarObject.Create("-//garnonia GmbH//evribex Calendar 1.3//DE");
            // With no master component, a minimal one is built from the stored item fields so the
            // client still gets a title and a time range.
            if (obj.Master is null)
            {
                var master = obj.EnsureMaster(item.Uid);
                master.SetText("SUMMARY", item.Summary);
                // Missing start falls back to the item's last update time, and missing end to one
                // hour after start; a 09:00 start with no end gives 09:00–10:00.
                var start = item.StartUtc ?? item.UpdatedAtUtc;
                obj.SetTimes(master, start, item.EndUtc ?? start.AddHours(1), false, null);
            }
            return EasCalendarMapper.ToEas(obj, user.Name, item.Uid, airSync);
        }

        VCardContact contact = VCardContact.Parse(item.RawData);
        // The item summary fills in a missing full name, but never overwrites one from the vCard.
        if (string.IsNullOrWhiteSpace(contact.FullName) && !string.IsNullOrWhiteSpace(item.Summary))
            contact.FullName = item.Summary;
        string noteBody = EasWbxmlCodec.SanitizeXmlText(contact.Note);
        XElement appData = new(airSync + "ApplicationData", EasContactMapper.ToEas(contact));
        // The contact note is sent as a plain-text Body only when its sanitized text is non-empty.
        if (!string.IsNullOrEmpty(noteBody))
            appData.Add(new XElement(airSyncBase + "Body",
                new XElement(airSyncBase + "Type", "1"),
                new XElement(airSyncBase + "EstimatedDataSize",
                    System.Text.Encoding.UTF8.GetByteCount(noteBody).ToString(CultureInfo.InvariantCulture)),
                new XElement(airSyncBase + "Data", noteBody)));
        return appData;
    }

    // ── Attachment serving ────────────────────────────────────────────────────

    /// <summary>
    /// Serves an email attachment (FileReference format: "messageId:attIndex").
    /// </summary>
    private static async Task<IResult> HandleGetAttachmentAsync(Principal user, EasParsedQuery easQuery, IMailStore store, IBlobStore blobStore, CancellationToken ct)
    {
        // The reference has the form "messageGuid:index", where index is a zero-based position in
        // the message's attachment list.
        string fileRef = easQuery.AttachmentName;
        if (!string.IsNullOrEmpty(fileRef) && fileRef.Contains(':'))
        {
            // The split happens only at the first colon; with a reference like "guid:2:x", "2:x"
            // fails int.TryParse and the request ends in 404.
            string[] parts = fileRef.Split(':', 2);
            if (Guid.TryParse(parts[0], out Guid msgId) && int.TryParse(parts[1], out int attIdx))
            {
                MailMessageMeta? meta = await store.GetMessageByIdAsync(msgId, ct);
                // A message owned by another principal is treated the same as a missing one, so
                // the response does not reveal that it exists.
                if (meta is not null && meta.PrincipalId == user.Id)
                {
                    Stream? bodyStream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
                    if (bodyStream is not null)
                    {
                        await using (bodyStream)
                        {
                            MimeMessage mime = await MimeMessage.LoadAsync(bodyStream, ct);
                            // Indexes follow MimeKit's attachment enumeration order, so the
                            // client's index must come from the same enumeration used when the
                            // reference was issued.
                            List<MimeKit.MimeEntity> attachments = [.. mime.Attachments];
                            if (attIdx >= 0 && attIdx < attachments.Count)
                            {
                                MimeKit.MimeEntity att = attachments[attIdx];
                                // Only leaf MIME parts with content can be served; attached
                                // messages or multiparts at that index fall through to 404.
                                if (att is MimeKit.MimePart part && part.Content is not null)
                                {
                                    using MemoryStream attMs = new();
                                    // The content is decoded out of its transfer encoding, so the
                                    // client receives the original bytes under the part's own MIME
                                    // type.
                                    await part.Content.DecodeToAsync(attMs, ct);
                                    return Results.Bytes(attMs.ToArray(), part.ContentType.MimeType);
                                }
                            }
                        }
                    }
                }
            }
        }
        // Every failed check above (bad format, unknown or foreign message, missing blob, bad
        // index) ends here with the same 404.
        return Results.NotFound();
    }

    // ── SendMail & SmartReply/Forward ─────────────────────────────────────────

    /// <summary>
    /// Parses a SendMail, SmartReply or SmartForward request, submits it through the outbound path
    /// (saving a copy into Sent Items when requested), and answers with an empty body.
    /// Failures answer with a Status code instead.
    /// </summary>
    private static async Task<IResult> HandleSendMailAsync(
        Principal sender, EasParsedQuery easQuery, byte[] rawBody, bool wantsPlainXml,
        IMailStore store, IBlobStore blobStore, OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline, IMailEventBus eventBus, CancellationToken ct,
        ITransportRulesProvider? transportRules = null, string lang = "de",
        IShareAccessResolver? shareAccess = null, Microsoft.Extensions.Logging.ILogger? logger = null,
        ICentralSignatureApplier? centralSignatures = null, OutboundDlpService? dlpService = null)
    {
        MailMessageMeta? sourceMeta = null;
        // EAS clients may send a WBXML or XML body; parse it and extract the Mime element before submission.
        byte[]? mimeBytes = null;
        // The query-string values are the defaults; a parsed XML or WBXML body can override them
        // below.
        bool saveInSent = easQuery.SaveInSent;
        string? sourceItemId = easQuery.ItemId;
        bool replaceMime = false;
        // 0x3C is '<', which starts XML text, and 0x03 is taken as the first byte of WBXML; any
        // other non-empty body is treated as raw MIME.
        if (rawBody.Length > 0 && (rawBody[0] == 0x03 || rawBody[0] == 0x3C))
        {
            XDocument reqXml = ParseRequestXmlOrWbxml(rawBody, null);
            XElement? mimeElem = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Mime");
            mimeBytes = EasWbxmlCodec.ExtractElementRawBytes(mimeElem);
            // The mere presence of a SaveInSentItems element turns saving on, and it can only add
            // to the query flag, never clear it.
            saveInSent = reqXml.Descendants().Any(e => e.Name.LocalName == "SaveInSentItems") || easQuery.SaveInSent;
            replaceMime = reqXml.Descendants().Any(e => e.Name.LocalName == "ReplaceMime");
            XElement? sendItemSource = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Source");
            // A Source child's trimmed text, or null when it is missing or blank.
            string? Ids(string name) =>
                sendItemSource?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value?.Trim() is { Length: > 0 } v ? v : null;
            // Source ids are tried in the order LongId, then ItemId, then the query ItemId.
            sourceItemId = Ids("LongId") ?? Ids("ItemId") ?? sourceItemId;
        }
        else if (rawBody.Length > 0)
        {
            mimeBytes = rawBody;
        }

        // The command name chooses the response root element and whether source-message handling
        // runs.
        string respRootName = easQuery.Cmd.Equals("SmartReply", StringComparison.OrdinalIgnoreCase) ? "SmartReply"
            : easQuery.Cmd.Equals("SmartForward", StringComparison.OrdinalIgnoreCase) ? "SmartForward"
            : "SendMail";
        // An empty or missing MIME payload is rejected before any parsing or store access.
        if (mimeBytes is null || mimeBytes.Length == 0)
        {
            // Status 107 = invalid message.
            XDocument fail = new(new XElement(EasWbxmlCodec.NsComposeMail + respRootName,
                new XElement(EasWbxmlCodec.NsComposeMail + "Status", "107")));
            return FormatResponse(fail, wantsPlainXml);
        }

        MimeMessage mime;
        using (MemoryStream ms = new(mimeBytes, writable: false))
            mime = await MimeMessage.LoadAsync(ms, ct);

        // Smart commands carry the source item; honour it only when it belongs to this principal.
        if (respRootName != "SendMail" && !string.IsNullOrWhiteSpace(sourceItemId))
        {
            // Only the text after the last colon is parsed as the message Guid, so a prefixed id
            // such as "x:guid" resolves to "guid".
            string rawSrcId = sourceItemId.Contains(':') ? sourceItemId[(sourceItemId.LastIndexOf(':') + 1)..] : sourceItemId;
            // sourceMeta is assigned inside the condition; if the source id is unparsable, missing
            // or foreign, the message is still sent, but without threading or quoting.
            if (Guid.TryParse(rawSrcId, out Guid srcId)
                && (sourceMeta = await store.GetMessageByIdAsync(srcId, ct)) is not null
                && sourceMeta.PrincipalId == sender.Id)
            {
                await using Stream? srcStream = await blobStore.OpenReadAsync(sourceMeta.BlobSha256Hex, ct);
                if (srcStream is not null)
                {
                    MimeMessage srcMime = await MimeMessage.LoadAsync(srcStream, ct);
                    // Threading is applied for both SmartReply and SmartForward.
                    EasSmartMail.ApplyThreading(mime, srcMime);
                    // ReplaceMime means the client already included the original content, so the
                    // quoted original is appended only when it is absent.
                    if (respRootName == "SmartForward" && !replaceMime)
                        EasSmartMail.AppendOriginal(mime, srcMime, new EasSmartMail.ForwardLabels(
                            I18n.T(lang, "server.eas.forwardHeader"),
                            I18n.T(lang, "server.eas.from"),
                            I18n.T(lang, "server.eas.date"),
                            I18n.T(lang, "server.eas.subject"),
                            I18n.T(lang, "server.eas.to")));
                }
            }
        }

        // A message without a From mailbox gets the authenticated principal (lower-cased name) as sender.
        string chosenFrom = sender.Name.ToLowerInvariant();
        // A From mailbox supplied by the client is kept as is; the default is used only when none
        // exists.
        if (mime.From.Mailboxes.FirstOrDefault() is null)
            mime.From.Add(new MailboxAddress(
                string.IsNullOrWhiteSpace(sender.DisplayName) ? chosenFrom : sender.DisplayName, chosenFrom));

        // The header check runs after the default From has been added, so messages that had no
        // From are checked against the principal's own address.
        HeaderSenderCheck headerCheck = await new SubmissionSenderPolicy(shareAccess, store)
            .CheckHeaderSendersAsync(sender, mime.Headers, "ActiveSync " + respRootName, ct);
        if (!headerCheck.Allowed)
        {
            logger?.LogWarning("EAS {Cmd} by {User} rejected: {Reason}", respRootName, sender.Name, headerCheck.Rejection);
            XDocument deny = new(new XElement(EasWbxmlCodec.NsComposeMail + respRootName,
                new XElement(EasWbxmlCodec.NsComposeMail + "Status", "120")));
            // A rejected header sender is logged and answered with Status 120 without submitting
            // anything.
            return FormatResponse(deny, wantsPlainXml);
        }
        // Called only after the check has passed, with the delegation result that the check
        // returned.
        SubmissionSenderPolicy.ApplyDelegationSender(mime, sender, headerCheck.FromDelegation);

        Mailbox? target = null;
        // The first mailbox flagged as Sent is used; if the user has none, target stays null, as
        // it does when saving was not requested.
        if (saveInSent)
        {
            IReadOnlyList<Mailbox> mailboxes = await store.ListMailboxesAsync(sender.Id, ct);
            target = mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Sent);
        }

        // The lower-cased principal name is passed separately from the MIME From, which may now
        // hold a delegated or client-chosen address.
        MailSubmitStatus result = await MailSubmission.SubmitAsync(
            sender, mime,
            chosenFrom,
            target, store, blobStore, outboundGuard, deliveryPipeline, eventBus,
            transportRules, "ActiveSync",
            ct, centralSignatures, dlpService);

        if (result != MailSubmitStatus.Sent)
        {
            XDocument fail = new(new XElement(EasWbxmlCodec.NsComposeMail + respRootName,
                new XElement(EasWbxmlCodec.NsComposeMail + "Status", result == MailSubmitStatus.NoRecipients ? "119" : "120")));
            return FormatResponse(fail, wantsPlainXml);
        }
        // Success returns no body at all, not an empty XML document.
        return Results.Empty;
    }

    // ── GetItemEstimate ───────────────────────────────────────────────────────

    /// <summary>
    /// Counts, per requested collection, the items pending since the client's SyncKey,
    /// honouring the FilterType cutoff.
    /// </summary>
    private static async Task<XDocument> HandleGetItemEstimateAsync(
        Principal user, XDocument reqXml, int easVersion, IMailStore store, CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsGetItemEstimate;
        XElement root = new(ns + "GetItemEstimate");
        // Each requested Collection element gets exactly one Response, in request order.
        foreach (XElement colls in reqXml.Descendants().Where(e => e.Name.LocalName == "Collection"))
        {
            string cid = colls.Elements().FirstOrDefault(e => e.Name.LocalName == "CollectionId")?.Value?.Trim() ?? string.Empty;
            string? explicitClass = colls.Elements().FirstOrDefault(e => e.Name.LocalName == "Class")?.Value?.Trim();
            // An explicit Class element takes precedence; otherwise the class is inferred from the
            // collection id.
            string itemClass = explicitClass ?? InferClassFromCollectionId(cid);
            // A missing SyncKey is treated as "0", the initial state.
            string syncKey = colls.Descendants().FirstOrDefault(e => e.Name.LocalName == "SyncKey")?.Value?.Trim() ?? "0";
            int filterType = ParseFilterType(colls);
            DateTimeOffset? cutoff = ResolveFilterCutoffUtc(filterType);

            // A collection still at SyncKey "0" gets Status 3 and no Estimate element.
            if (syncKey == "0")
            {
                XElement Cres2(int? c)
                {
                    List<XElement> kids =
                    [
                        new XElement(ns + "Class", itemClass),
                        new XElement(ns + "CollectionId", cid),
                    ];
                    if (c is { } n)
                        kids.Add(new XElement(ns + "Estimate", n.ToString(CultureInfo.InvariantCulture)));
                    return new XElement(ns + "Collection", kids);
                }

                root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "3"), Cres2(null)));
                continue;
            }
            // The key is rejected with Status 4 when it cannot be parsed, or when it records a
            // filter type that differs from the requested one after the first sync (since > 0);
            // for example, a key anchored to filter 3 followed by a request with filter 5.
            if (!TryParseSyncKey(syncKey, cid.StartsWith("mbx:", StringComparison.OrdinalIgnoreCase), out long since, out int? syncAnchorClient)
                || (syncAnchorClient is { } ac && ac != filterType && since > 0))
            {
                XElement Cres(int? c)
                {
                    List<XElement> kids =
                    [
                        new XElement(ns + "Class", itemClass),
                        new XElement(ns + "CollectionId", cid),
                    ];
                    if (c is { } n)
                        kids.Add(new XElement(ns + "Estimate", n.ToString(CultureInfo.InvariantCulture)));
                    return new XElement(ns + "Collection", kids);
                }

                root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "4"), Cres(null)));
                continue;
            }
            // Mailbox ids are tried first, then DAV collection ids; anything else gets Status 2,
            // the same answer as an unknown or foreign collection.
            if (TryParseMailboxGuid(cid, out Guid mbId))
            {
                Mailbox? mb = await store.GetMailboxByIdAsync(mbId, ct);
                bool owned = mb is not null && mb.PrincipalId == user.Id;
                if (!owned)
                    root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "2"),
                        new XElement(ns + "Collection", new XElement(ns + "Class", itemClass), new XElement(ns + "CollectionId", cid))));
                else
                {
                    // Soft-deleted messages are listed only after the initial sync, and they then
                    // count as pending changes if their ModSeq is newer.
                    IReadOnlyList<MailMessageMeta> pending = await store.ListMessagesInMailboxAsync(mbId, includeSoftDeleted: since > 0, ct);
                    // A message counts when its ModSeq is above the key's value and it is not
                    // older than the filter cutoff; a default InternalDateUtc never excludes it.
                    int count = pending.Count(m => m.ModSeq > since && !(cutoff is { } cut && m.InternalDateUtc != default && m.InternalDateUtc < cut));
                    root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "1"),
                        new XElement(ns + "Collection",
                            new XElement(ns + "Class", itemClass),
                            new XElement(ns + "CollectionId", cid),
                            new XElement(ns + "Estimate", count.ToString(CultureInfo.InvariantCulture)))));
                }
            }
            else if (TryResolveDavKind(cid, out DavCollectionKind kind, out string davCollectionKey))
            {
                var resolvedDavShare = await ResolveEasDavCollectionAsync(user, kind, davCollectionKey, store, ct);
                DavCollection? coll = resolvedDavShare?.collection;
                if (coll is null)
                    root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "2"),
                        new XElement(ns + "Collection", new XElement(ns + "Class", itemClass), new XElement(ns + "CollectionId", cid))));
                else
                {
                    // Deleted DAV items are included under the same since > 0 rule, compared by
                    // SyncSeq.
                    IReadOnlyList<DavResourceItem> pending = await store.ListDavItemsAsync(coll.Id, includeDeleted: since > 0, ct);
                    // The date filter applies only to calendar collections; other kinds pass a
                    // null cutoff.
                    DateTimeOffset? davCutoff = kind == DavCollectionKind.Calendar ? cutoff : null;
                    // Calendar items are judged by start time, or by update time when they have no
                    // start.
                    int count = pending.Count(it => it.SyncSeq > since
                        && InclusiveEasCutoff(it.StartUtc ?? it.UpdatedAtUtc, davCutoff));
                    root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "1"),
                        new XElement(ns + "Collection",
                            new XElement(ns + "Class", itemClass),
                            new XElement(ns + "CollectionId", cid),
                            new XElement(ns + "Estimate", count.ToString(CultureInfo.InvariantCulture)))));
                }
            }
            else
                root.Add(new XElement(ns + "Response", new XElement(ns + "Status", "2"),
                    new XElement(ns + "Collection", new XElement(ns + "Class", itemClass), new XElement(ns + "CollectionId", cid))));
        }
        return new XDocument(root);
    }

    /// <summary>
    /// Moves each source message to the requested destination mailbox when both belong to the user.
    /// </summary>
    private static async Task<XDocument> HandleMoveItemsAsync(Principal user, XDocument reqXml, IMailStore store, CancellationToken ct)
    {
        XNamespace ns = EasWbxmlCodec.NsMove;
        XElement root = new(ns + "MoveItems");
        foreach (XElement mv in reqXml.Descendants().Where(e => e.Name.LocalName == "Move"))
        {
            string srcMsg = mv.Elements().FirstOrDefault(e => e.Name.LocalName == "SrcMsgId")?.Value?.Trim() ?? string.Empty;
            string dstFld = mv.Elements().FirstOrDefault(e => e.Name.LocalName == "DstFldId")?.Value?.Trim() ?? string.Empty;
            // Both ids must parse before any store lookup; a parse failure produces the generic
            // failure response below.
            if (Guid.TryParse(srcMsg, out Guid srcId) && TryParseMailboxGuid(dstFld, out Guid dstMbId))
            {
                MailMessageMeta? msg = await store.GetMessageByIdAsync(srcId, ct);
                Mailbox? dst = await store.GetMailboxByIdAsync(dstMbId, ct);
                // Both the message and the destination must belong to the caller, so messages
                // cannot be moved into or out of another user's mailbox.
                if (msg is not null && msg.PrincipalId == user.Id && dst is not null && dst.PrincipalId == user.Id)
                {
                    // A null result from the store is treated like any other failure and falls
                    // through to Status 1.
                    MailMessageMeta? moved = await store.MoveMessageAsync(msg.Id, dst.Id, ct);
                    if (moved is not null)
                    {
                        root.Add(new XElement(ns + "Response",
                            new XElement(ns + "SrcMsgId", srcMsg),
                            new XElement(ns + "Status", "3"),
                            new XElement(ns + "DstMsgId", moved.Id.ToString("N"))));
                        continue;
                    }
                }
            }
            // Every failed move echoes the client's original SrcMsgId with Status 1; successful
            // ones return Status 3 and skip this step via continue.
            root.Add(new XElement(ns + "Response", new XElement(ns + "SrcMsgId", srcMsg),
                new XElement(ns + "Status", "1")));
        }
        return new XDocument(root);
    }
}
