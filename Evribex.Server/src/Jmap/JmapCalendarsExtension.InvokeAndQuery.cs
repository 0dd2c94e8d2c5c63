/*
 * Routes JMAP calendar, calendar event and participant identity method calls to handlers and wraps
 * each result as a JMAP response. Most cases first load a per-account view. Calendar and identity
 * states are computed from the serialized collection. Event states come from a DavJmapIndex
 * snapshot of the readable collections. Event queries go through Query, which filters events and
 * can expand recurrences within a bounded window. Query returns small sort-key rows that
 * StandardQuery orders with CompareEvents. Participant identities can be read and diffed, but
 * every set request is refused.
 */
using System.Text.Json.Nodes;
using DnsClient;
using System.Net.Mail;
using Evribex.Core.Domain;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Imap;
using Evribex.Protocols.Jmap;
using Evribex.Protocols.Smtp;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Logging;
using static Evribex.Protocols.Jmap.JmapJson;

namespace Evribex.Server.Jmap;

/// <summary>Calendars, calendar events and participant identities.</summary>
public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    /// <summary>
    /// Each case returns a one-element list, except CalendarEvent/copy, which returns the list
    /// built by EventCopyAsync. Any method name not listed here falls through to unknownMethod.
    /// </summary>
    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(string method, JsonObject args, JmapCallContext ctx)
    {
        switch (method)
        {
            case "Calendar/get":
            {
                var view = await LoadAsync(ctx.User, Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
                var calendars = view.Calendars.ToDictionary(c => c.Id, c => CalendarJson(ctx.User, c));
                return [new JmapResponse(method, StandardGet(view.AccountId, CollectionState(calendars.Select(kv => (kv.Key, kv.Value))),
                    calendars, args, CalendarProps))];
            }
            case "Calendar/changes":
            {
                var view = await LoadAsync(ctx.User, Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
                var rows = view.Calendars.Select(c => (c.Id, CalendarJson(ctx.User, c))).ToList();
                var since = Str(args, "sinceState") ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
                // CollectionChanges yields null when the given state cannot be compared with the
                // current rows, and that null becomes cannotCalculateChanges.
                var (created, updated, destroyed) = CollectionChanges(since, rows)
                    ?? throw new JmapMethodException("cannotCalculateChanges");
                var result = StandardChanges(view.AccountId, since, CollectionState(rows), created, updated, destroyed, args);
                // In JMAP, a null updatedProperties means any property of the updated calendars
                // may have changed.
                result["updatedProperties"] = null;
                return [new JmapResponse(method, result)];
            }
            case "Calendar/set":
                return [new JmapResponse(method, await CalendarSetAsync(args, ctx).ConfigureAwait(false))];
            case "CalendarEvent/get":
                return [new JmapResponse(method, await EventGetAsync(args, ctx).ConfigureAwait(false))];
            case "CalendarEvent/changes":
            {
                var view = await LoadAsync(ctx.User, Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
                var since = Str(args, "sinceState") ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
                // Event changes are diffed against the readable collections, and only objects
                // accepted by IsEvent are counted. The new state is the encoded snapshot of those
                // same collections.
                var (created, updated, destroyed) = await DavJmapIndex.ChangesAsync(Store, view.Readable, view.Events, since, IsEvent, ctx.Ct).ConfigureAwait(false)
                    ?? throw new JmapMethodException("cannotCalculateChanges");
                return [new JmapResponse(method, StandardChanges(view.AccountId, since, DavJmapIndex.SnapshotOf(view.Readable).Encode(),
                    created, updated, destroyed, args))];
            }
            case "CalendarEvent/query":
            {
                var view = await LoadAsync(ctx.User, Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
                return [new JmapResponse(method, StandardQuery(view.AccountId, DavJmapIndex.SnapshotOf(view.Readable).Encode(),
                    Query(view, ctx.User, args, ctx.Ct), args, CompareEvents))];
            }
            case "CalendarEvent/queryChanges":
            {
                var view = await LoadAsync(ctx.User, Str(args, "accountId"), ctx.Ct).ConfigureAwait(false);
                // The state is encoded once, so the query result and the comparison with
                // sinceQueryState use the same value.
                var state = DavJmapIndex.SnapshotOf(view.Readable).Encode();
                var ids = IdList(StandardQuery(view.AccountId, state, Query(view, ctx.User, args, ctx.Ct), args, CompareEvents)["ids"]);
                var sinceQueryState = Str(args, "sinceQueryState");
                // A missing sinceQueryState, or one equal to the current state, skips the index
                // diff and passes null changes to QueryChangesFor.
                var changes = sinceQueryState == null || sinceQueryState == state
                    ? null
                    : await DavJmapIndex.ChangesAsync(Store, view.Readable, view.Events, sinceQueryState, IsEvent, ctx.Ct).ConfigureAwait(false);
                var expand = Bool(args, "expandRecurrences") == true;
                return [new JmapResponse(method, StandardQueryChanges(view.AccountId, state, ids, args,
                    since => QueryChangesFor(since, ids, changes, expand)))];
            }
            case "CalendarEvent/set":
                return [new JmapResponse(method, await EventSetAsync(args, ctx).ConfigureAwait(false))];
            case "CalendarEvent/copy":
                return await EventCopyAsync(args, ctx).ConfigureAwait(false);
            case "CalendarEvent/parse":
                return [new JmapResponse(method, await ParseAsync(args, ctx).ConfigureAwait(false))];
            case "ParticipantIdentity/get":
            {
                var own = AccountIdOf(ctx.User);
                // Only the caller's own account is accepted, because identities are derived from
                // the caller alone.
                var accountId = RequireAccount(args, id => id == own);
                var identities = await IdentitiesAsync(ctx.User, ctx.Ct).ConfigureAwait(false);
                return [new JmapResponse(method, StandardGet(accountId, CollectionState(identities),
                    identities.ToDictionary(x => x.Item1, x => x.Item2),
                    args, ["id", "name", "calendarAddress", "isDefault"]))];
            }
            case "ParticipantIdentity/changes":
            {
                var own = AccountIdOf(ctx.User);
                var accountId = RequireAccount(args, id => id == own);
                var identities = await IdentitiesAsync(ctx.User, ctx.Ct).ConfigureAwait(false);
                var since = Str(args, "sinceState") ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
                var (created, updated, destroyed) = CollectionChanges(since, identities)
                    ?? throw new JmapMethodException("cannotCalculateChanges");
                return [new JmapResponse(method, StandardChanges(accountId, since, CollectionState(identities), created, updated, destroyed, args))];
            }
            case "ParticipantIdentity/set":
            {
                var own = AccountIdOf(ctx.User);
                var accountId = RequireAccount(args, id => id == own);
                // The state is read so that the response can echo it as both oldState and
                // newState, since nothing is ever changed.
                var state = CollectionState(await IdentitiesAsync(ctx.User, ctx.Ct).ConfigureAwait(false));
                var notCreated = new JsonObject();
                var notUpdated = new JsonObject();
                var notDestroyed = new JsonObject();
                // Every create, update and destroy entry is rejected as forbidden, whatever its
                // contents.
                foreach (var (key, _) in args["create"] as JsonObject ?? new JsonObject())
                {
                    notCreated[key] = SetError("forbidden", "Identities follow the mailbox addresses.");
                }

                foreach (var (key, _) in args["update"] as JsonObject ?? new JsonObject())
                {
                    notUpdated[key] = SetError("forbidden", "Identities follow the mailbox addresses.");
                }

                foreach (var node in args["destroy"] as JsonArray ?? new JsonArray())
                {
                    // A null entry in the destroy array is reported under the empty-string key.
                    notDestroyed[node?.GetValue<string>() ?? string.Empty] = SetError("forbidden", "Identities follow the mailbox addresses.");
                }

                return [new JmapResponse(method, SetResponse(accountId, state, state, new JsonObject(), new JsonObject(), new JsonArray(),
                    notCreated, notUpdated, notDestroyed))];
            }
            default:
                throw new JmapMethodException("unknownMethod");
        }
    }

    /// <summary>
    /// Returns one sort-key row per matching event, or one per matching occurrence when recurrences
    /// are expanded. The rows carry only the id, uid and timestamps that CompareEvents sorts on.
    /// </summary>
    private List<JsonObject> Query(View view, Principal user, JsonObject args, CancellationToken ct)
    {
        CheckFilter(args["filter"]);
        var expand = Bool(args, "expandRecurrences") == true;
        DateTimeOffset? lower = null;
        DateTimeOffset? upper = null;
        var filter = args["filter"] as JsonObject;
        // The after and before bounds are read only from a plain condition filter. A filter with
        // an operator leaves both bounds null, so expandRecurrences then fails below.
        if (filter != null && Str(filter, "operator") == null)
        {
            if (TryParseUtc(Str(filter, "after"), out var a)) lower = a;
            if (TryParseUtc(Str(filter, "before"), out var b)) upper = b;
        }

        if (expand)
        {
            if (lower == null || upper == null)
            {
                throw new JmapMethodException("invalidArguments", "expandRecurrences needs a filter with both after and before.");
            }

            // The window between after and before must not be longer than
            // MaxExpandedQueryDuration.
            if (upper.Value - lower.Value > MaxExpandedQueryDuration)
            {
                throw new JmapMethodException("expandDurationTooLarge");
            }
        }

        var matched = new List<JsonObject>();
        foreach (var o in view.Events.Values)
        {
            // The event is parsed from the data the user is allowed to see. Objects with no master
            // component are skipped.
            var cal = CalendarObject.Parse(VisibleRaw(user, o.PrimaryAccess, o.Primary));
            if (cal?.Master == null)
            {
                continue;
            }

            var js = EventJson(view, user, o);
            if (js == null)
            {
                continue;
            }

            ct.ThrowIfCancellationRequested();
            string? locationsText = null;
            string? participantsText = null;
            string? virtualText = null;
            // These lazily built texts and the bound cache are kept per event. They are passed by
            // ref so that repeated filter checks, including one per occurrence, reuse them.
            var boundCache = new Dictionary<(bool, DateTimeOffset), bool>();

            // If expansion is off, or the event has no RRULE, RDATE or overrides, it yields at
            // most one row keyed by the master's start.
            if (!expand || (cal.Master.Get("RRULE") == null && !cal.Overrides.Any() && cal.Master.Get("RDATE") == null))
            {
                if (MatchFilter(args["filter"], row => MatchEventFilter(row, o, cal, js,
                        ref locationsText, ref participantsText, ref virtualText, boundCache)))
                {
                    var times = cal.GetTimes(cal.Master);
                    // A master with no times gives a null start, and SortKey turns that into an
                    // empty string.
                    matched.Add(SortKey(o.Id, o.Uid, times?.Item1, o));
                }

                continue;
            }

            // Each occurrence in the window is tested separately, and at most MaxInstances
            // occurrences are produced per event.
            foreach (var occurrence in cal.Expand(lower!.Value, upper!.Value, MaxInstances))
            {
                if (!MatchFilter(args["filter"], row => MatchEventFilter(row, o, cal, js, occurrence,
                        ref locationsText, ref participantsText, ref virtualText, boundCache), ct))
                {
                    continue;
                }

                // The instance id combines the event id with a key from the occurrence's
                // recurrence id, falling back to its start.
                matched.Add(SortKey(InstanceId(o.Id, JsCalendarMapper.UtcToKey(cal, occurrence.RecurrenceIdUtc ?? occurrence.StartUtc)),
                    o.Uid, occurrence.StartUtc, o));
                // The check runs after each add and counts rows from all events. It throws as soon
                // as the total passes MaxInstances, rather than silently truncating.
                if (matched.Count > MaxInstances)
                {
                    throw new JmapMethodException("cannotCalculateOccurrences", "Too many occurrences in the window.");
                }
            }
        }

        return matched;
    }

    /// <summary>
    /// A missing start is stored as an empty string, which sorts ordinally before any non-empty
    /// timestamp.
    /// </summary>
    private static JsonObject SortKey(string id, string uid, DateTimeOffset? start, DavJmapObject o) =>
        new JsonObject { ["id"] = id, ["uid"] = uid, ["start"] = start is { } v ? Utc(v) : string.Empty,
            ["created"] = Utc(o.Created), ["updated"] = Utc(o.Updated) };

    /// <summary>
    /// All supported properties are compared as strings with ordinal ordering. Any other sort
    /// property throws unsupportedSort.
    /// </summary>
    private static int CompareEvents(string prop, JsonObject a, JsonObject b) => prop switch
    {
        "start" or "uid" or "id" or "created" or "updated" => string.CompareOrdinal(Str(a, prop), Str(b, prop)),
        _ => throw new JmapMethodException("unsupportedSort", $"Cannot sort by '{prop}'.")
    };
}
