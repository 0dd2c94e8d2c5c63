/*
 * Answers a DAV REPORT on one collection by choosing a branch from the local name of the request's
 * root element. sync-collection lists items whose sequence is past the one in the client's token
 * and reports deleted ones as 404 entries. calendar-multiget and addressbook-multiget look up each
 * requested href up to size limits. Any other or missing report name becomes a query over the
 * collection, filtered by time range for calendars or by text for address books. Each branch hands
 * its response elements to MultiStatusXml.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

public static partial class CalDavAndCardDavEndpoints {
    /// <summary>REPORT on a collection: sync-collection, calendar-multiget / addressbook-multiget, or a filtered query.</summary>
    private static async Task<IResult> HandleReportAsync(
        string kindPrefix,
        string ownerEmail,
        string urlSlug,
        Func<DavResourceItem, DavResourceItem>? view,
        bool isCal,
        XDocument? xmlDoc,
        IMailStore store,
        DavCollection collection,
        CancellationToken ct) {
        // With no document or root the name is empty, so no named branch matches and the request
        // falls through to the query branch.
        var reportName = xmlDoc?.Root?.Name.LocalName ?? string.Empty;
        // An identity view lets later calls skip a null check; the sync branch does not apply the
        // view.
        view ??= item => item;

        if (reportName.Equals("sync-collection", StringComparison.OrdinalIgnoreCase)) {
            var token = xmlDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "sync-token")?.Value?.Trim();
            // Only items with a strictly greater SyncSeq are sent, so from sequence 5 an item at 6
            // is returned and one at 5 is not.
            var sinceSeq = ExtractSyncSeqFromToken(token);
            var all = await store.ListDavItemsAsync(collection.Id, true, ct);
            var changed = all.Where(i => i.SyncSeq > sinceSeq).ToList();
            var syncResponses = new List<XElement>();
            foreach (var item in changed) {
                var href = $"/dav/{kindPrefix}/{ownerEmail}/{urlSlug}/{Uri.EscapeDataString(item.HrefName)}";
                if (item.DeletedAtUtc.HasValue) {
                    syncResponses.Add(new XElement(NsDav + "response",
                        new XElement(NsDav + "href", href),
                        new XElement(NsDav + "status", "HTTP/1.1 404 Not Found")));
                } else {
                    syncResponses.Add(BuildItemResponse(kindPrefix, ownerEmail, urlSlug, item, false, isCal));
                }
            }
            // Returning the collection's current token lets the client resume from this point.
            return MultiStatusXml(syncResponses, new XElement(NsDav + "sync-token", collection.SyncToken));
        }

        if (reportName.Equals("calendar-multiget", StringComparison.OrdinalIgnoreCase)
            || reportName.Equals("addressbook-multiget", StringComparison.OrdinalIgnoreCase)) {
            // Hrefs are trimmed, empty ones dropped and exact duplicates removed; a null document
            // gives an empty list and an empty multistatus.
            var hrefs = (xmlDoc?.Descendants(NsDav + "href")
                    .Select(h => h.Value.Trim())
                    .Where(h => !string.IsNullOrEmpty(h))
                ?? Array.Empty<string>())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var responses = new List<XElement>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            long totalChars = 0;
            var truncated = false;
            foreach (var href in hrefs) {
                // The limits are checked before each href, so totalChars can exceed the maximum by
                // one item's size, and 404 entries count toward MaxMultigetHrefs.
                if (responses.Count >= MaxMultigetHrefs || totalChars > MaxMultigetResponseChars) {
                    truncated = true;
                    break;
                }
                // Only the unescaped last path segment is used, so two hrefs ending in the same
                // name yield one response and the second gets none.
                var name = Uri.UnescapeDataString(href.TrimEnd('/').Split('/').Last());
                if (!seen.Add(name)) continue;
                var item = await store.GetDavItemByHrefAsync(collection.Id, name, ct);
                if (item is not null) {
                    totalChars += item.RawData.Length;
                    responses.Add(BuildItemResponse(kindPrefix, ownerEmail, urlSlug, view(item), true, isCal));
                } else {
                    responses.Add(new XElement(NsDav + "response",
                        new XElement(NsDav + "href", href),
                        new XElement(NsDav + "status", "HTTP/1.1 404 Not Found")));
                }
            }
            if (truncated) {
                // The truncation entry points at the collection itself.
                responses.Add(TruncatedResponse($"/dav/{kindPrefix}/{ownerEmail}/{urlSlug}/"));
            }
            return MultiStatusXml(responses, null);
        }

        IReadOnlyList<DavResourceItem> items = await store.ListDavItemsAsync(collection.Id, false, ct);
        // Item data is included when there is no body or when calendar-data or address-data
        // appears anywhere in it.
        var wantsData = xmlDoc is null
            || xmlDoc.Descendants().Any(e => e.Name.LocalName is "calendar-data" or "address-data");
        if (isCal) {
            var range = xmlDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "time-range");
            var rangeStart = ParseIcsTimestamp(range?.Attribute("start")?.Value);
            var rangeEnd = ParseIcsTimestamp(range?.Attribute("end")?.Value);
            if (rangeStart.HasValue || rangeEnd.HasValue) {
                // Overlap test where missing bounds or missing item times pass; for the range
                // 10:00–11:00, an event from 09:00 to 10:00 is excluded because its end is not
                // after 10:00.
                items = items.Where(i =>
                    (rangeEnd is null || i.StartUtc is null || i.StartUtc < rangeEnd)
                    && (rangeStart is null || i.EndUtc is null || i.EndUtc > rangeStart)).ToList();
            }
        } else {
            // Only the first text-match is used, as a case-insensitive substring search over the
            // whole raw data.
            var textMatch = xmlDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "text-match")?.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(textMatch)) {
                items = items.Where(i => i.RawData is not null
                    && i.RawData.Contains(textMatch, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        // This branch applies neither the multiget count limit nor its size limit.
        var queryResponses = items
            .Select(i => BuildItemResponse(kindPrefix, ownerEmail, urlSlug, view(i), wantsData, isCal))
            .ToList();
        return MultiStatusXml(queryResponses, null);
    }
}
