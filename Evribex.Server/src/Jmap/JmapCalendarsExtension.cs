/*
 * Serves the JMAP calendar methods for an account by reading calendar collections and their
 * iCalendar resources from the DAV store and mapping them to JMAP JSON. LoadAsync resolves the
 * account, lists the collections the user can see, indexes event resources from the readable ones
 * and collects the owner's addresses into a View, which the mapping and blob methods then read.
 * Non-owners see event data through SharedCalendarDav.ViewFor instead of the stored text.
 * Recurrence instances get ids built from a base id and a compact timestamp, and
 * TryParseInstanceId turns them back into a base id and override key. Blob ids are SHA-256 hex of
 * attachment bytes, found by scanning the visible events.
 */
namespace Evribex.Server.Jmap;

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

/// <summary>
///     JMAP calendars (RFC 8984). Calendar/CalendarEvent/ParticipantIdentity share state with
///     CalDAV/WebDAV (calendarevent, sharerights); id format
///     `<baseId>-<yyyyMMddTHHmmss>` for recurrence instances.
/// </summary>
public sealed partial class JmapCalendarsExtension : JmapGroupwareBase, IJmapExtension
{
    public const string CapCalendars = "urn:ietf:params:jmap:calendars";
    public const string CapParse = "urn:ietf:params:jmap:calendars:parse";
    private const int MaxInstances = 10000;
    private const int MaxDefaultAlerts = 20;
    private const int MaxDefaultAlertsChars = 4096;
    private CalendarService _calendars;
    private CalendarInvitationMailer _mailer;


    public JmapCalendarsExtension(IMailStore store, IMailEventBus bus, SharingService sharing, JmapCollectionPrefs prefs, CalendarService calendars,
        CalendarInvitationMailer mailer)
        : base(store, bus, sharing, prefs)
    {
        _calendars = calendars;
        _mailer = mailer;
        // Both capabilities are advertised; the method table below decides which one a given
        // method needs.
        Capabilities = [CapCalendars, CapParse];
        // Each method name maps to the capability a request must declare; only CalendarEvent/parse
        // needs the parse capability, all others need the base calendars one.
        Methods = new Dictionary<string, string>
        {
            ["Calendar/get"] = CapCalendars, ["Calendar/changes"] = CapCalendars, ["Calendar/set"] = CapCalendars,
            ["CalendarEvent/get"] = CapCalendars, ["CalendarEvent/changes"] = CapCalendars, ["CalendarEvent/query"] = CapCalendars,
            ["CalendarEvent/queryChanges"] = CapCalendars, ["CalendarEvent/set"] = CapCalendars, ["CalendarEvent/copy"] = CapCalendars,
            ["CalendarEvent/parse"] = CapParse,
            ["ParticipantIdentity/get"] = CapCalendars, ["ParticipantIdentity/changes"] = CapCalendars, ["ParticipantIdentity/set"] = CapCalendars,
        };
        BlobTypeNames = ["CalendarEvent"];
    }

    /// <summary>
    /// These two overrides pick the DAV collection kind and share resource kind that the base
    /// class's collection and sharing helpers work on.
    /// </summary>
    protected override DavCollectionKind DavKind => DavCollectionKind.Calendar;
    protected override ShareResourceKind ShareKind => ShareResourceKind.Calendar;

    // --- extension ---

    /// <inheritdoc />
    public IReadOnlyCollection<string> Capabilities { get; }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Methods { get; }

    /// <inheritdoc />
    public IReadOnlyCollection<string> BlobTypeNames { get; }


    /// <summary>
    /// A case-insensitive substring test on the raw text: a resource counts as an event if
    /// BEGIN:VEVENT appears anywhere in it, and a resource holding only other components is left
    /// out of the index.
    /// </summary>
    private static bool IsEvent(DavResourceItem item)
    {
        return item.RawData.Contains("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase);
    }

    // --- data ---
    private async Task<View> LoadAsync(Principal user, string accountId, CancellationToken ct)
    {
        var owner = await ResolveAccountAsync(user, accountId, ct).ConfigureAwait(false);
        var cals = await CollectionsAsync(user, owner, ct).ConfigureAwait(false);
        // Only collections the user can read are indexed, so events in collections visible only
        // for their metadata never reach the JMAP event methods.
        var events = await DavJmapIndex.LoadAsync(Store, cals.Where(c => c.CanRead), IsEvent, ct).ConfigureAwait(false);
        // The owner's own addresses are kept in the view so EventJson can decide isOrigin by
        // comparing them with the organizer.
        var owned = await _calendars.MyAddressesAsync(owner, ct).ConfigureAwait(false);
        return new View(owner, AccountIdOf(owner), cals, events, owned);
    }
    // Calendar/* + CalendarEvent/* + ParticipantIdentity/* — the latter for the owner account only, since identities are account-global rather than per-calendar.

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> GetStatesAsync(Principal user, string accountId, CancellationToken ct)
    {
        // Any JmapMethodException, for example from an account that cannot be resolved, gives an
        // empty state map instead of failing the caller.
        try
        {
            var owner = await ResolveAccountAsync(user, accountId, ct).ConfigureAwait(false);
            var cals = await CollectionsAsync(user, owner, ct).ConfigureAwait(false);
            // include the view principal's per-collection prefs so a Calendar/set update re-syncs observers.
            var states = new Dictionary<string, string>
            {
                ["Calendar"] = CollectionState(cals.Select(c => (c.Id, CalendarJson(user, c)))),
                ["CalendarEvent"] = DavJmapIndex.SnapshotOf(cals.Where(c => c.CanRead)).Encode(),
            };
            // Identity state is added only when the requested account is the user's own.
            if (owner.Id == user.Id)
                states["ParticipantIdentity"] = CollectionState(await IdentitiesAsync(user, ct).ConfigureAwait(false));
            return states;
        }
        catch (JmapMethodException)
        {
            return new Dictionary<string, string>();
        }
    }

    // --- mapping ---
    private JsonObject CalendarJson(Principal user, DavCollectionAccess c)
    {
        // Preferences are looked up per user and collection, so two users sharing a calendar can
        // see different sortOrder, visibility and alert settings.
        var pref = Prefs.Get(user.Id, c.Collection.Id);
        var isOwner = c.IsOwner(user);
        JsonObject? shareWith = null;
        // shareWith is filled only for the owner or a user with manage rights; everyone else gets
        // null.
        if (isOwner || c.CanManage)
        {
            shareWith = new JsonObject();
            foreach (var (p, perms) in DirectGrants(c))
                shareWith[p] = Rights(SharePermissionEvaluator.Normalize(ShareResourceKind.Calendar, perms), false);
        }

        // Subscription collections, like the owner's default calendar, are reported with mayDelete
        // false.
        var subscriptionSlug = CalendarSubscriptionService.IsSubscriptionSlug(c.Collection.Slug);
        return new JsonObject
        {
            ["id"] = c.Id,
            ["name"] = c.Collection.DisplayName,
            ["description"] = string.IsNullOrEmpty(c.Collection.Description) ? null : c.Collection.Description,
            ["color"] = string.IsNullOrEmpty(c.Collection.Color) ? null : c.Collection.Color,
            ["sortOrder"] = pref.SortOrder,
            ["isSubscribed"] = pref.IsSubscribed,
            ["isVisible"] = pref.IsVisible,
            ["isDefault"] = isOwner && c.Collection.Slug == "default",
            ["includeInAvailability"] = pref.IncludeInAvailability,
            ["defaultAlertsWithTime"] = pref.DefaultAlertsWithTime is null ? null : JsonNode.Parse(pref.DefaultAlertsWithTime),
            ["defaultAlertsWithoutTime"] = pref.DefaultAlertsWithoutTime is null ? null : JsonNode.Parse(pref.DefaultAlertsWithoutTime),
            ["timeZone"] = pref.TimeZone,
            ["shareWith"] = shareWith,
            ["myRights"] = Rights(c.Rights, isOwner && c.Collection.Slug != "default" && !subscriptionSlug),
        };
    }

    /// <summary>
    /// Write sets all four write-type rights at once, and Read also grants mayReadFreeBusy. For
    /// example Read|Write gives mayReadFreeBusy, mayReadItems and the four write rights true, and
    /// mayShare false.
    /// </summary>
    private static JsonObject Rights(SharePermissions p, bool mayDelete)
    {
        var write = p.HasFlag(SharePermissions.Write);
        return new JsonObject
        {
            ["mayReadFreeBusy"] = p.HasFlag(SharePermissions.ReadFreeBusy) || p.HasFlag(SharePermissions.Read),
            ["mayReadItems"] = p.HasFlag(SharePermissions.Read),
            ["mayWriteAll"] = write,
            ["mayWriteOwn"] = write,
            ["mayUpdatePrivate"] = write,
            ["mayRSVP"] = write,
            ["mayShare"] = p.HasFlag(SharePermissions.Manage),
            ["mayDelete"] = mayDelete,
        };
    }

    /// <summary>
    /// Absent or false keys add nothing. mayUpdatePrivate and mayRSVP are ignored, and either write
    /// right yields Write|Delete, so Rights(Write) fed back here returns Write|Delete.
    /// </summary>
    private static SharePermissions FromRights(JsonObject r)
    {
        var p = SharePermissions.None;
        if (JmapJson.Bool(r, "mayReadFreeBusy") == true) p |= SharePermissions.ReadFreeBusy;
        if (JmapJson.Bool(r, "mayReadItems") == true) p |= SharePermissions.Read;
        if (JmapJson.Bool(r, "mayWriteAll") == true || JmapJson.Bool(r, "mayWriteOwn") == true)
            p |= SharePermissions.Write | SharePermissions.Delete;
        if (JmapJson.Bool(r, "mayShare") == true) p |= SharePermissions.Manage;
        return p;
    }
    /// <summary>
    /// The 19-character key in yyyy-MM-ddTHH:mm:ss form loses its separators and becomes 15
    /// characters; ParseExact throws if the key is in any other form.
    /// </summary>
    private static string InstanceId(string baseId, string key)
    {
        return baseId + "-" + DateTime.ParseExact(key, "yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
            .ToString("yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool TryParseInstanceId(string id, out string baseId, out string key)
    {
        baseId = key = string.Empty;
        // 38 is a 22-character base id, a dash and the 15-character timestamp, so only base ids of
        // exactly 22 characters are recognised; on failure both outputs stay empty.
        if (id.Length != 38 || id[22] != '-')
            return false;
        if (!DateTime.TryParseExact(id[23..], "yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                out var ts))
            return false;
        baseId = id[..22];
        // The key is rebuilt in the separator form InstanceId accepts, making the two methods
        // inverses.
        key = ts.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    private static string VisibleRaw(Principal user, DavCollectionAccess access, DavResourceItem item)
    {
        // The owner reads the stored text; any other user reads the version that
        // SharedCalendarDav.ViewFor derives from the item.
        return access.IsOwner(user) ? item.RawData : SharedCalendarDav.ViewFor(item).RawData;
    }

    /// <summary>null when the stored data does not map to an event.</summary>
    private static JsonObject? EventJson(View view, Principal user, DavJmapObject o)
    {
        var cal = CalendarObject.Parse(VisibleRaw(user, o.PrimaryAccess, o.Primary));
        if (cal is null)
            return null;
        // Inline attachment data gets the same SHA-256 hex id that OpenBlobAsync and
        // LookupBlobAsync compare against.
        var js = JsCalendarMapper.ToJsEvent(cal, data => JmapJson.Sha256Hex(data));
        if (js is null)
            return null;
        js["id"] = o.Id;
        var cids = new JsonObject();
        // calendarIds lists every collection holding a copy of the event, each mapped to true.
        foreach (var (access, _) in o.Copies)
            cids[access.Id] = true;
        js["calendarIds"] = cids;
        // isDraft is set to false only when the mapper left it unset.
        js["isDraft"] ??= false;
        // isOrigin — true without an organizer or when the organizer is one of the account's own addresses.
        var org = cal.Master is not null ? CalendarEventFields.GetOrganizer(cal.Master) : null;
        js["isOrigin"] = org is null || view.OwnerAddresses.Contains(org.Value.Email);
        return js;
    }

    /// <summary>UTC mirrors on the response body.</summary>
    private static JsonObject WithUtc(JsonObject js)
    {
        // The object is changed in place and returned; when no UTC span can be computed it comes
        // back unchanged.
        var span = JsCalendarMapper.UtcSpan(js);
        if (span is { } u)
        {
            js["utcStart"] = JmapJson.Utc(u.start);
            js["utcEnd"] = JmapJson.Utc(u.end);
        }

        return js;
    }

    /// <summary>on-demand instanceId: JsCalendarMapper.InstanceOf over the event by rid; null when base unknown / excluded / on a non-existent occurrence.</summary>
    private static JsonObject? InstanceJson(View view, Principal user, string id)
    {
        if (!TryParseInstanceId(id, out var baseId, out var key) || !view.Events.TryGetValue(baseId, out var item))
            return null;
        // The base must map to an event and either recur or carry an override for this key.
        if (EventJson(view, user, item) is not { } baseJs || baseJs["recurrenceRules"] is null &&
            (baseJs["recurrenceOverrides"] as JsonObject)?.ContainsKey(key) != true)
            return null;
        // An override marked excluded means the occurrence was deleted, so no instance is
        // produced.
        if ((baseJs["recurrenceOverrides"] as JsonObject)?[key] is JsonObject ov && JmapJson.Bool(ov, "excluded") == true)
            return null;
        var cal = CalendarObject.Parse(VisibleRaw(user, item.PrimaryAccess, item.Primary));
        // The check expands from one second before the recurrence id to one day after, capped at
        // 50 occurrences, looking for one whose recurrence id or start equals it; an explicit
        // override for the key also passes.
        if (JsCalendarMapper.KeyToUtc(cal!, key) is not { } ridUtc ||
            !cal!.Expand(ridUtc.AddSeconds(-1), ridUtc.AddDays(1), 50).Any(x => (x.RecurrenceIdUtc ?? x.StartUtc) == ridUtc) &&
            (baseJs["recurrenceOverrides"] as JsonObject)?.ContainsKey(key) != true)
            return null;
        var js = JsCalendarMapper.InstanceOf(baseJs, key);
        js["id"] = id;
        js["baseEventId"] = baseId;
        // These values are deep-cloned because a JsonNode can have only one parent and baseJs
        // still owns the originals.
        js["calendarIds"] = baseJs["calendarIds"]!.DeepClone();
        js["isDraft"] = baseJs["isDraft"]?.DeepClone() ?? false;
        js["isOrigin"] = baseJs["isOrigin"]?.DeepClone();
        return js;
    }

    /// <summary>ParticipantIdentity entries: the principal's login name (default) plus each enabled, unmasked address.</summary>
    private async Task<List<(string, JsonObject)>> IdentitiesAsync(Principal user, CancellationToken ct)
    {
        // The login name comes first as the default identity; enabled, unmasked addresses equal to
        // it, ignoring case, are skipped so it is not listed twice.
        var list = new List<(string Id, JsonObject Json)>();
        AddIdentity(user.Name, true, list, user);
        foreach (var a in await Store.ListAddressesAsync(user.Id, ct).ConfigureAwait(false))
            if (a.IsEnabled && !a.IsMasked && !a.Address.Equals(user.Name, StringComparison.OrdinalIgnoreCase))
                AddIdentity(a.Address, false, list, user);
        return list;
    }

    // --- blobs ---
    /// <inheritdoc />
    public async Task<JmapBlobContent?> OpenBlobAsync(Principal user, string accountId, string blobId, CancellationToken ct)
    {
        // If the view cannot be loaded the blob is reported as not found rather than raising an
        // error.
        View view;
        try
        {
            view = await LoadAsync(user, accountId, ct).ConfigureAwait(false);
        }
        catch (JmapMethodException)
        {
            return null;
        }

        // A linear scan over the visible data of every indexed event; the first attachment whose
        // hash matches is returned with its content type, and empty attachments are never matched.
        foreach (var ev in view.Events.Values)
        {
            var cal = CalendarObject.Parse(VisibleRaw(user, ev.PrimaryAccess, ev.Primary));
            if (cal is null)
                continue;
            foreach (var c in cal.Events)
                foreach (var att in CalendarEventFields.GetAttachments(c))
                    if (att.Data is { Length: > 0 } bytes && JmapJson.Sha256Hex(bytes).Equals(blobId, StringComparison.OrdinalIgnoreCase))
                        return new JmapBlobContent(bytes, att.ContentType);
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> LookupBlobAsync(Principal user, string accountId, string typeName, string blobId, CancellationToken ct)
    {
        // Only the CalendarEvent type holds blobs here; any other type name gives an empty list.
        if (typeName != "CalendarEvent")
            return [];
        View view;
        try
        {
            view = await LoadAsync(user, accountId, ct).ConfigureAwait(false);
        }
        catch (JmapMethodException)
        {
            return [];
        }

        // Each event id is added at most once, however many of its attachments match, because Any
        // stops at the first hit.
        var found = new List<string>();
        foreach (var ev in view.Events.Values)
        {
            var cal = CalendarObject.Parse(VisibleRaw(user, ev.PrimaryAccess, ev.Primary));
            if (cal is null)
                continue;
            if (cal.Events.SelectMany(CalendarEventFields.GetAttachments).Any(att =>
                    att.Data is { Length: > 0 } bytes && JmapJson.Sha256Hex(bytes).Equals(blobId, StringComparison.OrdinalIgnoreCase)))
                found.Add(ev.Id);
        }

        return found;
    }
}
