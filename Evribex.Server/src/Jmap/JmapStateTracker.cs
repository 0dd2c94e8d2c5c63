using System.Text.Json.Nodes;

using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Jmap;
using Evribex.Server.Services;

using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Server.Jmap;

/// <summary>Per-connection JMAP state bookkeeping for EventSource push and WebSocket state-change
/// pushes: which accounts the principal may read (their own and any sharing-granted ones), the
/// aggregated type states per account, the changes against a previously announced state set, and
/// the per-user state event filter.</summary>
public sealed class JmapStateTracker
{
    private readonly IServiceProvider services;
    private readonly SharingService sharing;

    /// <summary>Creates a state tracker bound to the per-connection service scope.</summary>
    public JmapStateTracker(IServiceProvider services, SharingService sharing)
    {
        this.services = services;
        this.sharing = sharing;
    }

    /// <summary>
    /// Resolved from the connection's provider on every access rather than held in a field.
    /// </summary>
    private JmapService Jmap => services.GetRequiredService<JmapService>();

    /// <summary>The accounts the principal may read: their own, the owners of mail and groupware
    /// resources shared with them, and any extra accounts the JMAP service exposes.</summary>
    public async Task<List<string>> AccountIdsAsync(Principal user, CancellationToken ct)
    {
        // The own account always comes first, followed by mail owners, groupware owners and then
        // extra accounts, each added once in first-seen order.
        List<string> ids = [user.Id.ToString("D")];
        foreach (ShareResourceKind kind in new[] { ShareResourceKind.Mailbox, ShareResourceKind.Calendar })
        {
            IReadOnlyList<SharedResource> sharedWithMe =
                await sharing.ListSharedWithAsync(user, kind, ct).ConfigureAwait(false);
            foreach (SharedResource share in sharedWithMe)
            {
                string id = share.OwnerPrincipalId.ToString("D");
                if (!ids.Contains(id))
                {
                    ids.Add(id);
                }
            }
        }
        IReadOnlyCollection<string> extra =
            await Jmap.ExtraAccountIdsAsync(user, ct).ConfigureAwait(false);
        foreach (string id in extra)
        {
            if (!ids.Contains(id))
            {
                ids.Add(id);
            }
        }
        return ids;
    }

    /// <summary>The full push state object: account id to type-state map.</summary>
    public async Task<JsonObject> StatesAsync(Principal user, CancellationToken ct)
    {
        JsonObject all = [];
        List<string> accountIds = await AccountIdsAsync(user, ct).ConfigureAwait(false);
        foreach (string acct in accountIds)
        {
            Dictionary<string, string> states = await Jmap.GetStatesAsync(user, acct, ct).ConfigureAwait(false);
            // Accounts without any type state are left out of the object entirely, so Diff never
            // reports them.
            if (states.Count == 0)
            {
                continue;
            }
            JsonObject typeMap = [];
            // Types are sorted ordinally so equal states serialize to the same string, and
            // PushStateOf then gives the same hash. Account order still follows AccountIdsAsync.
            foreach ((string type, string state) in states.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                typeMap[type] = state;
            }
            all[acct] = typeMap;
        }
        return all;
    }

    /// <summary>The changed type states between an announced set and the current set: every
    /// (account, type) pair whose state is new or different, restricted to the subscribed
    /// <paramref name="types"/>.</summary>
    public static JsonObject Diff(JsonObject previous, JsonObject current, IReadOnlySet<string>? types)
    {
        JsonObject changed = [];
        // Only current is walked, so a type or account dropped since previous produces no entry.
        foreach ((string acct, JsonNode? value) in current)
        {
            if (value is not JsonObject now)
            {
                continue;
            }
            JsonObject? before = previous?[acct] as JsonObject;
            JsonObject delta = [];
            foreach ((string type, JsonNode? state) in now)
            {
                // A null types set means every type is subscribed.
                if (types is not null && !types.Contains(type))
                {
                    continue;
                }
                // An account missing from previous reports every subscribed type. A type missing
                // from before compares as null, so it counts as changed.
                if (before is null || !JsonNode.DeepEquals(before[type], state))
                {
                    // A node can belong to only one parent, so the state is cloned before it goes
                    // into the delta. Without the clone, attaching it would fail because it still
                    // sits in current.
                    delta[type] = state?.DeepClone();
                }
            }
            // Accounts with no changed type are omitted, so an empty result means there is nothing
            // to push.
            if (delta.Count > 0)
            {
                changed[acct] = delta;
            }
        }
        return changed;
    }

    /// <summary>The stable hash of a state object, used as the push state.</summary>
    public static string PushStateOf(JsonObject states) =>
        JmapJson.StableHash(states.ToJsonString());

    /// <summary>True when the server event concerns the user's data: their own account's, or a
    /// share-owner account shared with them; <paramref name="owners"/> carries the latter
    /// (refreshed as home shares are granted or revoked).</summary>
    public static bool Concerns(ServerEvent e, Principal user, IReadOnlySet<Guid> owners) => e switch
    {
        MessageArrivedEvent m => m.PrincipalId == user.Id,
        MessageFlagsChangedEvent m => m.PrincipalId == user.Id,
        MessageExpungedEvent m => m.PrincipalId == user.Id,
        GroupwareChangedEvent g => g.PrincipalId == user.Id || owners.Contains(g.PrincipalId),
        // Filestore home changes: follow the owner account when it carries an owner principal,
        // or the tenant's shared drives when not.
        FileSpaceChangedEvent f =>
            (f.OwnerPrincipalId == user.Id) ||
            (f.TenantId == user.TenantId &&
                (f.OwnerPrincipalId is null || owners.Contains(f.OwnerPrincipalId.Value))),
        MailServerEvent m when m.Category == "Sharing" =>
            // Sharing notices reach everyone when untenanted, otherwise the tenant's users.
            m.TenantId is null || m.TenantId == user.TenantId,
        _ => false,
    };

    /// <summary>The owning principal ids present among the sub-account account ids (home shares);
    /// the home account id maps to the connecting principal. Malformed ids are ignored.</summary>
    public static HashSet<Guid> OwnersOf(IEnumerable<string> accountIds) =>
        [.. accountIds.Select(a => Guid.TryParse(a, out Guid g) ? g : Guid.Empty).Where(g => g != Guid.Empty)];
}
