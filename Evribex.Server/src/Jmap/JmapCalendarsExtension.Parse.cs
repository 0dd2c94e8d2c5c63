/*
 * Implements the CalendarEvent/parse method, which turns iCalendar blobs into JSCalendar event
 * objects. Each distinct blob reference is resolved, read under a byte budget shared by the whole
 * call, decoded as strict UTF-8 and parsed. The VEVENTs in a blob are then grouped by UID, and
 * each group becomes one event carrying the VTIMEZONEs it references. A reference that resolves to
 * an already seen blob reuses that blob's outcome. Each reference ends up in parsed, notParsable
 * or notFound.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;

namespace Evribex.Server.Jmap;

/// <summary><c>urn:ietf:params:jmap:calendars</c> per RFC 8984 JSCalendar — calendars, CalendarEvent *,
/// plus the <c>CalendarEvent/parse</c> method.</summary>
public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>Widest filter span a recurring expansion is materialised over.</summary>
    public static readonly TimeSpan MaxExpandedQueryDuration = TimeSpan.FromDays(1000);

    private static readonly string[] CalendarProps =
    {
        "id", "name", "description", "color", "sortOrder", "isSubscribed", "isVisible", "isDefault",
        "includeInAvailability", "defaultAlertsWithTime", "defaultAlertsWithoutTime", "timeZone", "shareWith", "myRights",
    };

    private static void AddIdentity(string email, bool isDefault, List<(string Id, JsonObject Json)> list, Principal user)
    {
        // The id is a hash of the lowercased address cut to 16 characters, so the same address in
        // any letter case yields the same identity id.
        string id = JmapJson.StableHash("ident:" + email.ToLowerInvariant())[..16];
        list.Add((id, new JsonObject
        {
            ["id"] = id,
            ["name"] = string.IsNullOrWhiteSpace(user.DisplayName) ? email : user.DisplayName,
            ["calendarAddress"] = "mailto:" + email.ToLowerInvariant(),
            ["isDefault"] = isDefault,
        }));
    }

    private async Task<JsonObject> ParseAsync(JsonObject args, JmapCallContext ctx)
    {
        string accountId = JmapJson.Str(args, "accountId")
            ?? throw new JmapMethodException("accountNotFound");
        await ResolveAccountAsync(ctx.User, accountId, ctx.Ct).ConfigureAwait(false);
        List<string> blobs = JmapJson.IdList(args["blobIds"])
            ?? throw new JmapMethodException("invalidArguments", "blobIds is required.");
        // The limit is checked before duplicates are removed, so 501 identical references are
        // still rejected.
        if (blobs.Count > 500)
            throw new JmapMethodException("requestTooLarge");
        List<string>? props = JmapJson.IdList(args["properties"]);
        JsonObject parsed = new();
        JsonArray notParsable = new(), notFound = new();
        // One budget covers every blob in the call, and each read is given only what remains. For
        // example, after a 30,000,000-octet blob the next read may take at most 20,000,000 octets.
        long budget = 50_000_000L;
        Dictionary<string, string> firstRaw = new(StringComparer.OrdinalIgnoreCase); // resolved addr → first raw ref sharing it
        // Distinct drops exact repeats. References that differ in text but resolve to the same
        // address are caught through firstRaw instead.
        foreach (string raw in blobs.Distinct(StringComparer.Ordinal))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            string blobId = Resolve(ctx, raw);
            if (firstRaw.TryGetValue(blobId, out string? prior))
            {
                // A duplicate ref to the same blob shares the first ref's outcome — a parsed entry is copied.
                if (parsed[prior] is { } aliasedValue) parsed[raw] = aliasedValue.DeepClone();
                else if (notParsable.Any(n => n?.GetValue<string>() == prior)) notParsable.Add(raw);
                else notFound.Add(raw);
                continue;
            }
            // The reference is recorded before the blob is opened, so a later alias also copies a
            // notFound or notParsable outcome.
            firstRaw[blobId] = raw;
            // Without a service, no blob can be opened and every reference lands in notFound.
            JmapBlobContent? content = ctx.Service is null
                ? null : await ctx.Service.OpenBlobAsync(ctx.User, accountId, blobId, ctx.Ct).ConfigureAwait(false);
            if (content is null) { notFound.Add(raw); continue; }
            byte[] bytes;
            try { bytes = await content.ReadAllBytesAsync(ctx.Ct, budget).ConfigureAwait(false); }
            catch (JmapBlobTooLargeException)
            {
                // Running out of budget fails the whole call instead of just marking one blob.
                throw new JmapMethodException("requestTooLarge",
                    "CalendarEvent/parse reads at most 50000000 octets per call.");
            }
            budget -= bytes.Length;
            string ics;
            // The decoder is built to throw on invalid bytes, which makes malformed input
            // detectable rather than silently replaced.
            try { ics = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { notParsable.Add(raw); continue; } // malformed UTF-8, not invalidArguments
            // All VEVENTs sharing a UID become ONE JSCalendar object, carrying the VTIMEZONEs the
            // group references through its own TZIDs.
            CalendarObject? doc = CalendarObject.Parse(ics);
            if (doc is null || !doc.Events.Any()) { notParsable.Add(raw); continue; } // no VEVENT at all
            JsonArray entry = new();
            // Time zones are keyed by TZID; a duplicate TZID keeps its first component, and one
            // without a TZID is keyed by the empty string.
            IReadOnlyDictionary<string, ICalComponent> tzs = doc.Root.Children
                .Where(c => c.Name == "VTIMEZONE").GroupBy(c => c.GetText("TZID") ?? string.Empty, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Events without a UID share the null key and are merged into a single object.
            foreach (IGrouping<string?, ICalComponent> group in doc.Events.GroupBy(e => e.GetText("UID")))
            {
                ctx.Ct.ThrowIfCancellationRequested();
                // The source PRODID is kept when it is non-empty; otherwise a fixed default is
                // used.
                CalendarObject one = CalendarObject.Create(doc.Root.GetText("PRODID") is { Length: > 0 } p ? p : "-//Example Corp//evribex Calendar 1.3//DE");
                // A TZID parameter on any property of any event in the group pulls in that zone; a
                // TZID with no matching VTIMEZONE is skipped.
                IEnumerable<string> refTzids = group.SelectMany(ev => ev.Properties).Select(pr => pr.GetParam("TZID"))
                    .Where(z => !string.IsNullOrEmpty(z)).Distinct(StringComparer.Ordinal)!;
                foreach (string tzid in refTzids)
                    if (tzs.TryGetValue(tzid, out ICalComponent tz)) one.Root.Children.Add(tz.Clone());
                foreach (ICalComponent ev in group) one.Root.Children.Add(ev.Clone());
                // A group the mapper cannot convert is dropped, and if no group in the blob
                // converts, the blob counts as notParsable.
                JsonObject? js = JsCalendarMapper.ToJsEvent(one, null);
                if (js is not null) entry.Add(JmapJson.Project(js, props));
            }
            if (entry.Count == 0) notParsable.Add(raw);
            else parsed[raw] = entry;
        }
        // An empty result set is returned as null, not as an empty object or array.
        return new JsonObject
        {
            ["accountId"] = accountId,
            ["parsed"] = parsed.Count > 0 ? parsed : null,
            ["notParsable"] = notParsable.Count > 0 ? notParsable : null,
            ["notFound"] = notFound.Count > 0 ? notFound : null,
        };
    }

    private sealed record View(Principal Owner, string AccountId, List<DavCollectionAccess> Calendars,
        Dictionary<string, DavJmapObject> Events, HashSet<string> OwnerAddresses)
    {
        /// <summary>
        /// Readable filters the calendars again on every access and returns a new list each time.
        /// </summary>
        public List<DavCollectionAccess> Readable => Calendars.Where(c => c.CanRead).ToList();
    }

    private sealed record Pending(DavJmapObject Obj, CalendarObject Before, CalendarObject After,
        DateTimeOffset? Rid, bool Destroy = false);
}
