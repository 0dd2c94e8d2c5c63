/*
 * Answers the JMAP Principal methods and the availability call, always against the caller's own
 * account. Every principal call rebuilds the whole result: VisibleAsync gathers directory users
 * and principals reached through sharing, BuildAsync turns them into Principal objects, and
 * StateOf hashes that set into a state string. No change log is kept, so the state only
 * fingerprints current content and changes can only report "nothing changed" or fail. Availability
 * requests skip this building and go straight to AvailabilityAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Jmap;
using Evribex.Server;
using Evribex.Server.Services;
using static Evribex.Protocols.Jmap.JmapJson;

namespace Evribex.Server.Jmap;

/// <summary>JMAP Principals (RFC 9670) plus the calendar-availability method. Both principal
/// sources reduce to one entry shape: a user in the tenant's own directory, or a principal
/// reached through a share (an owner who shared with the caller, or a group the caller shared
/// to). <c>accountId</c> is the owning principal's id.</summary>
public sealed partial class JmapPrincipalsExtension(IMailStore store, SharingService sharing,
    DirectoryService directory, CalendarService calendars) : IJmapExtension
{
    public const string CapPrincipals = "urn:ietf:params:jmap:principals";
    public const string CapOwner = "urn:ietf:params:jmap:principals:owner";
    public const string CapAvailability = "urn:ietf:params:jmap:principals:availability";

    /// <summary>
    /// Property names handed to StandardGet; they match the keys BuildAsync sets on every Principal
    /// object.
    /// </summary>
    private static readonly string[] Props =
        ["id", "type", "name", "description", "email", "timeZone", "capabilities", "accounts"];

    public static readonly TimeSpan MaxAvailabilityDuration = TimeSpan.FromDays(42);

    public IReadOnlyCollection<string> Capabilities { get; } = new[] { CapPrincipals, CapOwner, CapAvailability };
    /// <summary>
    /// Maps each supported method to the capability a request must hold to call it; getAvailability
    /// alone needs the availability capability.
    /// </summary>
    public IReadOnlyDictionary<string, string> Methods { get; } = new Dictionary<string, string>
    {
        ["Principal/get"] = CapPrincipals,
        ["Principal/changes"] = CapPrincipals,
        ["Principal/query"] = CapPrincipals,
        ["Principal/queryChanges"] = CapPrincipals,
        ["Principal/getAvailability"] = CapAvailability
    };

    /// <summary>
    /// Type holds the JMAP type word (individual, group, location, resource, other); Description is
    /// null when there is nothing to show.
    /// </summary>
    private sealed record Entry(Guid Id, string Email, string Name, string Type, string? Description);

    /// <summary>Every principal the caller may see: the tenant directory, the caller itself,
    /// the owners of calendars and address books shared with the caller, and the groups the
    /// caller shared to — ordered by name.</summary>
    private async Task<List<Entry>> VisibleAsync(Principal user, CancellationToken ct)
    {
        // Keyed by principal id so a principal found both in the directory and through sharing
        // appears once; directory entries are written first and AddKnown never overwrites them.
        var map = new Dictionary<Guid, Entry>();
        foreach (var d in await directory.ListAsync(user, ct).ConfigureAwait(false))
        {
            var type = d.Type switch
            {
                "user" => "individual",
                "list" => "group",
                "room" => "location",
                "equipment" => "resource",
                _ => "other"
            };
            // Blank parts are dropped: Title "Engineer", Department "", Organization "Acme" gives
            // "Engineer, Acme"; if all are blank the result is empty and Description becomes null.
            var extra = string.Join(", ",
                new[] { d.Title, d.Department, d.Organization }.Where(s => !string.IsNullOrWhiteSpace(s)));
            map[d.PrincipalId] = new Entry(d.PrincipalId, d.Email, d.Name, type,
                extra.Length == 0 ? null : extra);
        }

        // Adds a principal from the store only when it is not yet in the map, exists, is not
        // deleted and belongs to the caller's tenant; its email is the lowercased principal name.
        async Task AddKnown(Guid id)
        {
            if (map.ContainsKey(id)) return;
            // A null lookup and a set DeletedAtUtc both fail this pattern, so either case returns
            // without adding.
            if (await store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) is not { DeletedAtUtc: null } p
                || p.TenantId != user.TenantId) return;
            var type = p.Type switch
            {
                PrincipalType.Room => "location",
                PrincipalType.Equipment => "resource",
                PrincipalType.DistributionList => "group",
                PrincipalType.User => "individual",
                _ => "other"
            };
            map[id] = new Entry(id, p.Name.ToLowerInvariant(), SharingService.DisplayNameOf(p), type, null);
        }

        // Adds the caller so it sees itself even when the directory listing leaves it out.
        await AddKnown(user.Id).ConfigureAwait(false);
        foreach (var kind in new[] { ShareResourceKind.Calendar, ShareResourceKind.AddressBook })
        {
            // Owners whose calendars or address books the caller has been given access to.
            var according = await sharing.ListSharedWithAsync(user, kind, ct).ConfigureAwait(false);
            foreach (var r in according) await AddKnown(r.OwnerPrincipalId).ConfigureAwait(false);
            // Groups the caller has granted its own calendars or address books to.
            foreach (var g in sharing.ListGrantsByOwner(user.Id, kind)
                         .Where(g => g.GranteeKind == ShareGranteeKind.Group))
                await AddKnown(g.GranteeId).ConfigureAwait(false);
        }

        // Name order is case-insensitive and depends on the current culture.
        return map.Values.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>One Principal object per visible entry, keyed by id, listing the calendar and
    /// contacts accounts the caller may open for it.</summary>
    private async Task<Dictionary<string, JsonObject>> BuildAsync(Principal user, CancellationToken ct)
    {
        // Computed once up front so each entry below costs only a set lookup to decide which
        // accounts the caller may open.
        var calendarSharedTo = (await sharing.ListSharedWithAsync(user, ShareResourceKind.Calendar, ct).ConfigureAwait(false))
            .Select(r => r.OwnerPrincipalId).ToHashSet();
        var contactsSharedTo = (await sharing.ListSharedWithAsync(user, ShareResourceKind.AddressBook, ct).ConfigureAwait(false))
            .Select(r => r.OwnerPrincipalId).ToHashSet();
        var all = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var e in await VisibleAsync(user, ct).ConfigureAwait(false))
        {
            var key = e.Id.ToString("D");
            // The caller is treated as having both calendar and contacts access to itself.
            var self = e.Id == user.Id;
            var showCalendars = self || calendarSharedTo.Contains(e.Id);
            var showContacts = self || contactsSharedTo.Contains(e.Id);
            var accounts = new JsonObject();
            // The accounts object has at most one key, the principal's own id, listing the
            // capabilities the caller may use there.
            if (showCalendars || showContacts)
            {
                var cap = new JsonObject();
                if (showCalendars)
                    cap["urn:ietf:params:jmap:calendars"] = new JsonObject();
                if (self || showContacts)
                    cap[JmapContactsExtension.CapContacts] = new JsonObject();
                accounts[key] = cap;
            }
            // accountId stays null unless the caller may open this principal's calendars;
            // availability may be asked of individuals, locations and resources; sharing is
            // offered only to other individuals; an empty accounts object becomes null.
            all[key] = new JsonObject
            {
                ["id"] = key,
                ["type"] = e.Type,
                ["name"] = e.Name,
                ["description"] = e.Description,
                ["email"] = e.Email,
                ["timeZone"] = null,
                ["capabilities"] = new JsonObject
                {
                    ["urn:ietf:params:jmap:calendars"] = new JsonObject
                    {
                        ["accountId"] = showCalendars ? key : null, ["mayGetAvailability"] = e.Type is "individual" or "location" or "resource",
                        ["mayShareWith"] = e.Type == "individual" && !self,
                        ["calendarAddress"] = "mailto:" + e.Email
                    }
                },
                ["accounts"] = accounts.Count > 0 ? accounts : null
            };
        }
        return all;
    }

    /// <summary>
    /// Keys are ordered ordinally so the same content always hashes the same way; any change to any
    /// field of any visible principal changes the state.
    /// </summary>
    private static string StateOf(Dictionary<string, JsonObject> all)
        => "p" + StableHash(string.Join("|", all.OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Value.ToJsonString())));

    /// <summary>
    /// Only the caller's own account has a Principal state; any other account id gets an empty
    /// dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetStatesAsync(Principal user, string accountId, CancellationToken ct)
        => accountId == user.Id.ToString("D")
            ? new Dictionary<string, string> { ["Principal"] = StateOf(await BuildAsync(user, ct).ConfigureAwait(false)) }
            : new Dictionary<string, string>();

    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(string method, JsonObject args, JmapCallContext ctx)
    {
        var own = ctx.User.Id.ToString("D");
        // Any account id other than the caller's own is rejected here, before any method runs.
        var accountId = RequireAccount(args, id => id == own);
        // Availability needs no Principal set, so it returns before the costly BuildAsync.
        if (method == "Principal/getAvailability")
            return [new(method, await AvailabilityAsync(accountId, args, ctx).ConfigureAwait(false))];
        var all = await BuildAsync(ctx.User, ctx.Ct).ConfigureAwait(false);
        var state = StateOf(all);
        switch (method)
        {
            case "Principal/get":
                return [new(method, StandardGet(accountId, state, all, args, Props))];
            // With only the current snapshot to compare, a matching sinceState yields empty
            // created, updated and destroyed lists.
            case "Principal/changes":
            {
                // A missing sinceState is an argument error, raised before any comparison.
                var sinceState = Str(args, "sinceState")
                    ?? throw new JmapMethodException("invalidArguments", "sinceState is required.");
                // sinceState mismatched -> cannotCalculateChanges (fetch all again; RFC 8620 5.2)
                return sinceState == state
                    ? [new(method, StandardChanges(accountId, sinceState, state, [], [], [], args))]
                    : throw new JmapMethodException("cannotCalculateChanges");
            }
            case "Principal/query":
                return [new(method, StandardQuery(accountId, state, Filter(all, args), args, Compare))];
            case "Principal/queryChanges":
            {
                // Reruns the query with the request's filter and sort and passes its id list to
                // StandardQueryChanges.
                var ids = IdList(StandardQuery(accountId, state, Filter(all, args), args, Compare)["ids"]!);
                return [new(method, StandardQueryChanges(accountId, state, ids, args, _ => null))];
            }
            default:
                // Reaching here means Methods listed a name this switch does not handle.
                throw new JmapMethodException("unknownMethod");
        }
    }

    /// <summary>
    /// MatchFilter runs the lambda on each filter condition; a principal passes a condition only if
    /// every key in it matches.
    /// </summary>
    private static List<JsonObject> Filter(Dictionary<string, JsonObject> all, JsonObject args)
        => all.Values.Where(p => MatchFilter(args["filter"], c =>
        {
            foreach (var (k, v) in c)
                switch (k)
                {
                    case "accountIds":
                        // Passes if the principal's accounts object holds any listed id;
                        // principals whose accounts is null never pass, and an empty array passes
                        // nobody.
                        if (!(v as JsonArray ?? []).Any(a => p["accounts"] is JsonObject acc && acc.ContainsKey(a?.GetValue<string>() ?? string.Empty))) return false;
                        break;
                    case "email": if (!ContainsText(Str(p, "email"), v?.GetValue<string>())) return false; break;
                    case "name": if (!ContainsText(Str(p, "name"), v?.GetValue<string>())) return false; break;
                    // Passes when the text occurs in the name, the email or the description.
                    case "text": if (!ContainsText(Str(p, "name"), v?.GetValue<string>()) && !ContainsText(Str(p, "email"), v?.GetValue<string>()) && !ContainsText(Str(p, "description"), v?.GetValue<string>())) return false; break;
                    case "type": if (Str(p, "type") != v?.GetValue<string>()) return false; break;
                    case "timeZone": if (Str(p, "timeZone") != v?.GetValue<string>()) return false; break;
                    // Compared case-insensitively against "mailto:" plus the email, the same form
                    // BuildAsync writes as calendarAddress.
                    case "calendarAddress": if (!string.Equals("mailto:" + Str(p, "email"), v?.GetValue<string>(), StringComparison.OrdinalIgnoreCase)) return false; break;
                    // An unknown key fails the whole request instead of being ignored.
                    default: throw new JmapMethodException("unsupportedFilter", $"Unknown filter '{k}'.");
                }
            return true;
        })).ToList();

    /// <summary>
    /// Sorting is allowed only by name, email or type; any other property is refused with
    /// unsupportedSort.
    /// </summary>
    private static int Compare(string prop, JsonObject a, JsonObject b)
        => prop is "name" or "email" or "type"
            ? CompareText(Str(a, prop), Str(b, prop))
            : throw new JmapMethodException("unsupportedSort", $"Cannot sort by '{prop}'.");
}
