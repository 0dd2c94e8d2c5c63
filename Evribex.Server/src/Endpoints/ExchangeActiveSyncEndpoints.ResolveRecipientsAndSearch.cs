/*
 * Builds the XML bodies of two ActiveSync commands from the decoded request. ResolveRecipients
 * looks up each To string in the directory. When availability is asked for, it falls back to the
 * principals table for an email-shaped external invitee, and it adds a free/busy block per
 * recipient through the calendar service of the current EAS context. Search sends a GAL query to
 * the directory and any other SearchType to the full-text search engine, loading each mailbox
 * hit's metadata from the mail store. Both return a fresh XDocument, and absent request elements
 * become empty strings or defaults rather than errors.
 */
using System.Globalization;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.ActiveSync;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// ActiveSync command responses: ResolveRecipients (with per-recipient Availability) and Search (GAL or mailbox).
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// ResolveRecipients: resolves each To-string against the directory and, when the request carries an
    /// Availability range, stamps every resolved recipient with its free/busy block.
    /// </summary>
    private static async Task<XDocument> BuildResolveRecipientsResponseAsync(
        XDocument reqXml, DirectoryService? directory, Principal user, CancellationToken ct, IMailStore store)
    {
        // Caps both the number of To elements accepted and the number of Availability lookups made
        // in one request.
        const int MaxRecipients = 100;

        XNamespace ns = EasWbxmlCodec.NsResolveRecipients;
        var resp = new XElement(ns + "ResolveRecipients",
            new XElement(ns + "Status", "1"));

        // Elements are matched by local name only, so namespace prefixes in the request do not
        // matter; without an Availability element both time strings fall back to empty before
        // parsing.
        var availability = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Availability");
        var startStr = availability?.Elements().FirstOrDefault(e => e.Name.LocalName == "StartTime")?.Value ?? string.Empty;
        var endStr = availability?.Elements().FirstOrDefault(e => e.Name.LocalName == "EndTime")?.Value ?? string.Empty;
        var rangeStart = EasCalendarMapper.ParseUtc(startStr);
        var rangeEnd = EasCalendarMapper.ParseUtc(endStr);

        // Null when no EAS context is active or it has no calendar service; then no Availability
        // block is written even when a range was sent.
        var svc = CurrentEas.Value?.Service<CalendarService>();
        // Only To elements directly under the ResolveRecipients root count; To elements nested
        // anywhere else are ignored.
        var toElements = reqXml.Descendants()
            .Where(e => e.Name.LocalName == "To" && e.Parent?.Name.LocalName == "ResolveRecipients")
            .ToList();
        // More than MaxRecipients To entries rejects the whole request with top-level Status 5 and
        // no Response elements, before any directory call is made.
        if (toElements.Count > MaxRecipients)
            return new XDocument(new XElement(ns + "ResolveRecipients",
                new XElement(ns + "Status", "5")));

        // Counts Availability blocks across all To entries of the request, not per entry, so the
        // cap applies to the request as a whole.
        int availabilityRequested = 0;
        foreach (var toEl in toElements)
        {
            var toText = toEl.Value.Trim();
            // An empty To string or a missing directory yields no hits, which later gives that
            // entry Status 2; the directory search is limited to MaxPingsPerUser results.
            IReadOnlyList<DirectoryEntry> hits = directory == null || toText.Length == 0
                ? Array.Empty<DirectoryEntry>()
                : await directory.SearchAsync(user, toText, limit: MaxPingsPerUser, types: null, ct);

            // External-invitee branch: if directory search found nothing AND availability was
            // requested AND the To is shaped like an email, fall through to the principals table.
            if (hits.Count == 0 && rangeStart != null && rangeEnd != null
                && toText.Contains('@'))
            {
                var ldapPrincipal = await store.GetPrincipalByAddressAsync(
                    SharingService.BareAddress(toText), ct);
                // Accepts the principal only when it is active, not deleted, in the caller's
                // tenant, and a user, room or equipment. A resource is dropped only when the
                // directory returns a non-legacy evaluation saying the caller cannot see it, so a
                // legacy or null evaluation lets it through.
                if (ldapPrincipal is {IsActive: true, DeletedAtUtc: null}
                    && ldapPrincipal.TenantId == user.TenantId
                    && ldapPrincipal.Type is (PrincipalType.User
                        or PrincipalType.Room
                        or PrincipalType.Equipment)
                    && !(RoomService.IsResource(ldapPrincipal)
                         && directory != null
                         && (await directory.EvaluateResourceAsync(user, ldapPrincipal, ct) is {IsLegacy: false} d
                             && !d.CanSee)))
                {
                    // The bare address serves as both display name and email, and the entry type
                    // is always "user", even for rooms and equipment.
                    hits = new[] { new DirectoryEntry(ldapPrincipal.Id,
                        SharingService.BareAddress(toText), SharingService.BareAddress(toText), "user",
                        null, null, null, null, ldapPrincipal.DomainId, null
                    ) };
                }
            }

            // Status 1 marks at least one match and 2 marks none; the To text is echoed back
            // sanitized.
            var recipient = new XElement(ns + "Response",
                new XElement(ns + "To", EasWbxmlCodec.SanitizeXmlText(toText)),
                new XElement(ns + "Status", hits.Count > 0 ? "1" : "2"));

            foreach (var h in hits)
            {
                var rcpt = new XElement(ns + "Recipient",
                    new XElement(ns + "Type", "1"),
                    new XElement(ns + "DisplayName", EasWbxmlCodec.SanitizeXmlText(h.Name)),
                    new XElement(ns + "EmailAddress", h.Email));

                // Per-recipient Availability block; at most MaxRecipients AvailabilityAsync calls per request.
                if (rangeStart is { } rs
                    && rangeEnd is { } re
                    && svc is not null)
                {
                    availabilityRequested++;
                    // Worked example: three To entries with 40 hits each make 120 recipients. The
                    // first 100 get a real free/busy lookup, and the last 20 get an Availability
                    // block with Status 160 instead.
                    rcpt.Add(availabilityRequested <= MaxRecipients
                        ? await BuildAvailabilityAsync(ns, svc, user, h.Email, rs, re, ct)
                        : new XElement(ns + "Availability", new XElement(ns + "Status", "160")));
                }
                recipient.Add(rcpt);
            }
            resp.Add(recipient);
        }

        return new XDocument(resp);
    }

    /// <summary>Search: GAL lookups go to the directory, everything else to the search engine.</summary>
    private static async Task<XDocument> BuildSearchResponseAsync(
        XDocument reqXml, DirectoryService? directory, Principal user, CancellationToken ct,
        ISearchEngine searchEngine, IMailStore store)
    {
        XNamespace ns = EasWbxmlCodec.NsSearch;
        XNamespace nsGal = EasWbxmlCodec.NsGal;
        // A missing SearchType means a mailbox search; the comparison below ignores case, so "gal"
        // also selects the directory.
        var storeRoot = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "SearchType")?.Value?.Trim()
                       ?? "Mailbox";
        var queryText = reqXml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Query")?.Value?.Trim()
                        ?? string.Empty;
        var resp = new XElement(ns + "Store",
            new XElement(ns + "Status", "1"));
        if (storeRoot.Equals("GAL", StringComparison.OrdinalIgnoreCase))
        {
            // GAL results are capped at 50, and a missing directory gives an empty result with
            // Total 0.
            var entries = directory == null
                ? Array.Empty<DirectoryEntry>()
                : await directory.SearchAsync(user, queryText, 50, types: null, ct);
            foreach (var e in entries)
            {
                var props = new XElement(ns + "Properties",
                    new XElement(nsGal + "DisplayName", EasWbxmlCodec.SanitizeXmlText(e.Name)));
                if (!string.IsNullOrWhiteSpace(e.Phone))
                    props.Add(new XElement(nsGal + "Phone", EasWbxmlCodec.SanitizeXmlText(e.Phone)));
                if (!string.IsNullOrWhiteSpace(e.Department))
                    props.Add(new XElement(nsGal + "Office", EasWbxmlCodec.SanitizeXmlText(e.Department)));
                if (!string.IsNullOrWhiteSpace(e.Title))
                    props.Add(new XElement(nsGal + "Title", EasWbxmlCodec.SanitizeXmlText(e.Title)));
                if (!string.IsNullOrWhiteSpace(e.Organization))
                    props.Add(new XElement(nsGal + "Company", EasWbxmlCodec.SanitizeXmlText(e.Organization)));
                // Alias is the part of the email before the first '@'; an address without '@'
                // yields the whole address.
                props.Add(new XElement(nsGal + "Alias", e.Email.Split('@')[0]));
                props.Add(new XElement(nsGal + "EmailAddress", e.Email));
                resp.Add(new XElement(ns + "Result", props));
            }
            // Range is zero-based and inclusive: 3 entries give "0-2" with Total 3, and no entries
            // give "0-0" with Total 0.
            resp.Add(new XElement(ns + "Range", entries.Count == 0 ? "0-0" : $"0-{entries.Count - 1}"));
            resp.Add(new XElement(ns + "Total", entries.Count.ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            // Only the first 25 hits for the caller's own principal are fetched; every request
            // starts at offset 0.
            var hits = await searchEngine.SearchAsync(
                new SearchQuery(
                    PrincipalId: user.Id,
                    Text: queryText,
                    Limit: 25,
                    Offset: 0),
                ct);
            int rangeCount = 0;
            foreach (var h in hits)
            {
                var meta = await store.GetMessageByIdAsync(h.MessageId, ct);
                // Hits whose message is no longer in the store are skipped and not counted, so
                // Range and Total describe only the results actually written.
                if (meta is null) continue;
                rangeCount++;
                // LongId is the message id and CollectionId is "mbx:" plus the mailbox id, both as
                // 32 hex digits without hyphens; Read is 1 when the Seen flag is set.
                resp.Add(new XElement(ns + "Result",
                    new XElement(EasWbxmlCodec.NsAirSync + "Class", "Email"),
                    new XElement(ns + "LongId", meta.Id.ToString("N")),
                    new XElement(EasWbxmlCodec.NsAirSync + "CollectionId", $"mbx:{meta.MailboxId:N}"),
                    new XElement(ns + "Properties",
                        new XElement(EasWbxmlCodec.NsEmail + "Subject", EasWbxmlCodec.SanitizeXmlText(meta.Subject)),
                        new XElement(EasWbxmlCodec.NsEmail + "From", EasWbxmlCodec.SanitizeXmlText(meta.FromAddress)),
                        new XElement(EasWbxmlCodec.NsEmail + "To", EasWbxmlCodec.SanitizeXmlText(meta.ToAddresses)),
                        new XElement(EasWbxmlCodec.NsEmail + "DateReceived", FormatEasTime(meta.InternalDateUtc)),
                        new XElement(EasWbxmlCodec.NsEmail + "Read", meta.Flags.HasFlag(MessageFlags.Seen) ? "1" : "0"))));
            }
            resp.Add(new XElement(ns + "Range", rangeCount == 0 ? "0-0" : $"0-{rangeCount - 1}"));
            resp.Add(new XElement(ns + "Total", rangeCount.ToString(CultureInfo.InvariantCulture)));
        }
        // Search response envelope is <Search><Status/><Response/></Search>; SearchType is not echoed back.
        return new XDocument(
            new XElement(ns + "Search",
                new XElement(ns + "Status", "1"),
                new XElement(ns + "Response", resp)));
    }
}
