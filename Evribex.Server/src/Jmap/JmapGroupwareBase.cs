using System.Text;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

namespace Evribex.Server.Jmap;

// JMAP Calendars (draft-ietf-jmap-calendars) and JMAP Contacts (draft-ietf-jmap-contacts)
// over the DAV object model: each principal is one JMAP account holding its calendars/addressbooks.

/// <summary>Shared account/Foo-set plumbing for the JMAP calendar and contact packages. The per-package
/// subclasses supply the DAV collection kind and the share feature they serve.</summary>
public abstract class JmapGroupwareBase(IMailStore store, IMailEventBus bus, SharingService sharing,
    JmapCollectionPrefs prefs)
{
    /// <summary>The DAV collection kind served under this package ("calendar"/"addressbook").</summary>
    protected abstract DavCollectionKind DavKind { get; }

    /// <summary>The grantable share feature resource this package serves.</summary>
    protected abstract ShareResourceKind ShareKind { get; }

    protected IMailStore Store { get; } = store;
    protected IMailEventBus Bus { get; } = bus;
    protected SharingService Sharing { get; } = sharing;
    protected JmapCollectionPrefs Prefs { get; } = prefs;

    /// <summary>
    /// Produces the hyphenated 36-character form, which ResolveAccountAsync parses back.
    /// </summary>
    public static string AccountIdOf(Principal p) => p.Id.ToString("D");

    /// <summary>Share-based accounts visible to <paramref name="user"/>: each principal that shared at
    /// least one collection of this package, with the union of the grants' permissions.</summary>
    protected async Task<List<(Principal Owner, SharePermissions Permissions)>> SharingOwnersAsync(
        Principal user, CancellationToken ct)
    {
        var result = new List<(Principal, SharePermissions)>();
        var rows = await Sharing.ListSharedWithAsync(user, ShareKind, ct).ConfigureAwait(false);
        foreach (var group in rows.GroupBy(r => r.OwnerPrincipalId))
        {
            var owner = await Store.GetPrincipalByIdAsync(group.Key, ct).ConfigureAwait(false);
            // Missing or deleted owners are skipped rather than failing the whole list.
            if (owner is null || owner.DeletedAtUtc is not null)
            {
                continue;
            }

            // The OR covers grants on all of this owner's collections. The account-level rights
            // can therefore exceed those on any single collection.
            var perm = group.Aggregate(SharePermissions.None, (acc, r) => acc | r.Permissions);
            result.Add((owner, perm));
        }
        return result;
    }

    /// <summary>The account <paramref name="user"/> may access by JMAP account id: own account, or a
    /// sharer with at least one grant in this package; otherwise accountNotFound.</summary>
    protected async Task<Principal> ResolveAccountAsync(Principal user, string? accountId, CancellationToken ct)
    {
        if (accountId is null || !Guid.TryParse(accountId, out var id))
        {
            throw new JmapMethodException("accountNotFound");
        }

        if (id == user.Id)
        {
            return user;
        }

        var shared = await Sharing.ListSharedWithAsync(user, ShareKind, ct).ConfigureAwait(false);
        // Any grant of this share kind opens the account. Rights on each collection are checked
        // later in CollectionsAsync.
        if (!shared.Any(s => s.OwnerPrincipalId == id))
        {
            throw new JmapMethodException("accountNotFound");
        }

        return await Store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false)
               ?? throw new JmapMethodException("accountNotFound");
    }

    /// <summary>All non-destroyed collections of kind <see cref="DavKind"/> owned by <paramref name="owner"/>,
    /// each paired with the caller's effective permissions (owner/self: full; otherwise the share level).</summary>
    protected async Task<List<DavCollectionAccess>> CollectionsAsync(Principal user, Principal owner,
        CancellationToken ct)
    {
        // Default collections are created before listing, so a new principal has its defaults in
        // the result.
        await Store.EnsureDefaultDavCollectionsAsync(owner.Id, ct).ConfigureAwait(false);
        var cols = await Store.ListDavCollectionsAsync(owner.Id, DavKind, ct).ConfigureAwait(false);
        var result = new List<DavCollectionAccess>();
        foreach (var col in cols)
        {
            // Subscription collections (http_subscription) are calendar-only and strictly read-only:
            // cap permissions to mayRead|mayShareRead regardless of owner/grants.
            var subscription = DavKind == DavCollectionKind.Calendar
                               && CalendarSubscriptionService.IsSubscriptionSlug(col.Slug);

            var perm = owner.Id == user.Id
                ? SharePermissionEvaluator.Normalize(ShareKind, SharePermissions.All)
                : await Sharing.GetEffectivePermissionsAsync(user, owner.Id, ShareKind, col.Slug, ct).ConfigureAwait(false);
            if (subscription)
            {
                // The cap is applied after the owner branch, so even the owner gets only read
                // rights on a subscription collection.
                perm &= SharePermissions.MayRead | SharePermissions.MayShareRead;
            }

            // Collections the caller has no rights on are left out. A sharer's account can
            // therefore list fewer collections than it owns.
            if (perm != SharePermissions.None)
            {
                result.Add(new DavCollectionAccess(owner, col, perm));
            }
        }
        return result;
    }

    /// <summary>State string for a collection: "c" + base64url of the ordinal-sorted "uid:hash10" list.</summary>
    protected static string CollectionState(IEnumerable<(string Uid, JsonObject Object)> objects)
    {
        // Entries are sorted ordinally by Uid so the same set of objects always yields the same
        // state, whatever order the store returns them in. For Uids "b" and "a", the string is
        // "a:<hash10>,b:<hash10>", UTF-8 encoded, base64url'd and prefixed with "c".
        var str = string.Join(",", objects.OrderBy(o => o.Uid, StringComparer.Ordinal)
            .Select(o => o.Uid + ":" + JmapJson.StableHash(o.Object.ToJsonString()).Substring(0, 10)));
        return "c" + JmapJson.B64Url(Encoding.UTF8.GetBytes(str));
    }

    /// <summary>Decode a "&lt;Foo&gt;/changes" state into created/updated/destroyed UID lists, or null if too old
    /// (caller answers cannotCalculateChanges). created = now-not-then, destroyed = then-not-now, updated = shown in both but changed.</summary>
    protected static (List<string> Created, List<string> Updated, List<string> Destroyed)? CollectionChanges(
        string since, IEnumerable<(string Uid, JsonObject Object)> objects)
    {
        // A state that lacks the "c" prefix or is not valid base64url gives null, so the caller
        // answers cannotCalculateChanges.
        if (!since.StartsWith('c') || JmapJson.FromB64Url(since.Substring(1)) is not { } raw)
        {
            return null;
        }

        var old = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var tok in Encoding.UTF8.GetString(raw).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var c = tok.IndexOf(':');
            if (c < 0)
            {
                return null;
            }

            // The split is at the first ':', so the hash part keeps any later colons. A repeated
            // Uid token overwrites the earlier one.
            old[tok.Substring(0, c)] = tok.Substring(c + 1);
        }

        // Uses the same 10-character hash prefix as CollectionState, so an unchanged object
        // compares equal to its earlier token. A duplicate Uid in objects makes ToDictionary
        // throw.
        var now = objects.ToDictionary(o => o.Uid, o => JmapJson.StableHash(o.Object.ToJsonString()).Substring(0, 10), StringComparer.Ordinal);
        // An object counts as updated only if its Uid is in both sets and its hash prefix differs.
        // Uids with matching hashes appear in no list.
        return (now.Keys.Where(k => !old.ContainsKey(k)).ToList(),
                now.Where(kv => old.TryGetValue(kv.Key, out var h) && h != kv.Value).Select(kv => kv.Key).ToList(),
                old.Keys.Where(k => !now.ContainsKey(k)).ToList());
    }

    /// <summary>The collection's direct grants ("accountId" → permission bits), for Foo/get's shareWith.</summary>
    protected Dictionary<string, SharePermissions> DirectGrants(DavCollectionAccess access)
    {
        var d = new Dictionary<string, SharePermissions>(StringComparer.Ordinal);
        foreach (var g in Sharing.ListGrantsByOwner(access.Owner.Id, ShareKind))
        {
            // Only principal grantees are listed; other grantee kinds never appear in shareWith.
            if (g.GranteeKind != ShareGranteeKind.Principal
                || !SharePermissionEvaluator.CoversResource(g, ShareKind, access.Collection.Slug))
            {
                continue;
            }

            var acc = g.GranteeId.ToString("D");
            // Several grants to one grantee are ORed into a single entry.
            d[acc] = (d.TryGetValue(acc, out var cur) ? cur : SharePermissions.None) | g.Permissions;
        }
        return d;
    }

    /// <summary>Set shareWith on a collection. Requires this feature's mayAdmin on it (collection owner
    /// always passes). <paramref name="shareWith"/> maps account id → share object, converted by
    /// <paramref name="toPermissions"/>; null clears all direct shares. Upserts one collection grant per
    /// principal and revokes collection grants for principals no longer listed.</summary>
    protected async Task<JsonObject?> ApplyShareWithAsync(Principal user, DavCollectionAccess access,
        JsonObject? shareWith, Func<JsonObject, SharePermissions> toPermissions, CancellationToken ct)
    {
        if (!await Sharing.CanManageGrantsAsync(user, access.Owner.Id, ShareKind, access.Collection.Slug, ct).ConfigureAwait(false))
        {
            return JmapJson.SetError("forbidden", "You may not share this collection.");
        }

        // Snapshot taken before the upserts, so the revoke loop only considers grants that existed
        // before this call. Slugs are compared case-insensitively.
        var existing = Sharing.ListGrantsByOwner(access.Owner.Id, ShareKind)
            .Where(g => g.GranteeKind == ShareGranteeKind.Principal
                        && string.Equals(g.ResourceId, access.Collection.Slug, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Parse the desired set first so invalid input fails before mutating.
        var wanted = new Dictionary<Guid, SharePermissions>();
        // A null shareWith leaves wanted empty, so every existing direct grant is revoked below.
        foreach (var (acc, node) in shareWith ?? [])
        {
            if (!Guid.TryParse(acc, out var gid) || node is not JsonObject obj)
            {
                return JmapJson.SetError("invalidProperties", $"Invalid shareWith entry '{acc}'.", new JsonArray("shareWith"));
            }
            // Guid keys merge different spellings of the same id; the last entry wins.
            wanted[gid] = toPermissions(obj);
        }

        foreach (var (gid, perms) in wanted)
        {
            var res = await Sharing.UpsertGrantAsync(new ShareGrantRequest(
                    access.Owner.Id, ShareKind, access.Collection.Slug,
                    ShareGranteeKind.Principal, gid, perms, true), user, ct)
                .ConfigureAwait(false);
            // Returns on the first failed upsert. Grants upserted earlier in this loop stay, and
            // no revocations run.
            if (!res.Succeeded)
            {
                return JmapJson.SetError("invalidProperties", res.ErrorMessage, new JsonArray("shareWith"));
            }
        }

        // Revocation runs only after every upsert has succeeded.
        foreach (var g in existing.Where(g => !wanted.ContainsKey(g.GranteeId)))
        {
            await Sharing.RemoveGrantAsync(g.Id, user, ct).ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// Published after a change so that other access paths to the same collection stay consistent.
    /// </summary>
    protected void Changed(DavCollectionAccess access)
        => Bus.Publish(new GroupwareChangedEvent(access.Owner.Id, DavKind, access.Collection.Slug));

    /// <summary>
    /// Empty maps and arrays are emitted as null.
    /// </summary>
    protected static JsonObject SetResponse(string accountId, string oldState, string newState,
        JsonObject created, JsonObject updated, JsonArray destroyed,
        JsonObject notCreated, JsonObject notUpdated, JsonObject notDestroyed) => new()
    {
        ["accountId"] = accountId,
        ["oldState"] = oldState,
        ["newState"] = newState,
        ["created"] = created.Count > 0 ? created : null,
        ["updated"] = updated.Count > 0 ? updated : null,
        ["destroyed"] = destroyed.Count > 0 ? destroyed : null,
        ["notCreated"] = notCreated.Count > 0 ? notCreated : null,
        ["notUpdated"] = notUpdated.Count > 0 ? notUpdated : null,
        ["notDestroyed"] = notDestroyed.Count > 0 ? notDestroyed : null,
    };

    protected static int CountSetOps(JsonObject args)
        => ((args["create"] as JsonObject)?.Count ?? 0) + ((args["update"] as JsonObject)?.Count ?? 0)
               + ((args["destroy"] as JsonArray)?.Count ?? 0);

    /// <summary>
    /// Takes the first 10 hex digits of a fresh Guid. For example, NewSlug("cal") gives "cal-"
    /// followed by 10 lowercase hex characters.
    /// </summary>
    protected static string NewSlug(string prefix)
        => prefix + "-" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>Resolve "#proxy" back-references against creationResults; plain ids pass through.</summary>
    protected static string Resolve(JmapCallContext ctx, string raw) => ctx.ResolveId(raw) ?? raw;
}
