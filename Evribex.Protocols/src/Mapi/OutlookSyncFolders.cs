using System.Collections.Frozen;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Mapi;

/// <summary>
/// The set of mailboxes an Outlook profile syncs. The set is derived from the sync folder entry
/// ids (up to 4 entries) stored on the private store's Root row and on the top-level Inbox row.
/// </summary>
/// <remarks>
/// <para>
/// Only folder entry ids whose store guid is the principal's own are considered. Each such entry
/// must resolve to a mailbox of the account that is not a special-use folder; those mailboxes
/// are the roots of the synced subtree.
/// </para>
/// <para>
/// From each root the walk descends through children that are themselves
/// <c>SpecialUse.None</c> mailboxes and never crosses a special-use folder. When no entry
/// qualifies, the result is empty.
/// </para>
/// </remarks>
public static class OutlookSyncFolders
{
    /// <summary>
    /// Only the first four entries of the stored array are read; any further entries are ignored.
    /// </summary>
    private const int SyncFolderEntries = 4;

    /// <summary>
    /// The PRIVATE store's Root index row key.
    /// </summary>
    private const string RootKey = "sp:root";

    private static string MailboxKey(Guid id) => "mb:" + id.ToString("N");

    /// <summary>
    /// The mailboxes named, directly or as descendants, by the configured sync folder entries.
    /// <paramref name="mailboxes"/> is the account's mailbox list, Inbox included.
    /// </summary>
    public static async Task<IReadOnlySet<Guid>> MailboxIdsAsync(
        IMapiStore mapi, Guid principalId, IReadOnlyCollection<Mailbox> mailboxes, CancellationToken ct)
    {
        // Reads the Root row and, when there is one, the (preferably top-level) Inbox row.
        var inbox = mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Inbox && m.ParentId is null)
                    ?? mailboxes.FirstOrDefault(m => m.SpecialUse == SpecialUseFolder.Inbox);
        // The Root row is always requested; the Inbox row is added only when the account has an
        // Inbox, so the rows map holds one or two entries.
        var keys = new List<string> { RootKey };
        if (inbox is not null) keys.Add(MailboxKey(inbox.Id));
        var rows = await mapi.GetPropertiesAsync(principalId,
            keys, ct).ConfigureAwait(false);

        // A set, so an apparent id named on both the Root and the Inbox row is resolved once.
        var apparents = new HashSet<long>();
        foreach (var row in rows.Values)
        {
            var sp = row.FirstOrDefault(p => p.Tag == 0x36D81102u); // PidTagAdditionalRenEntryIds
            if (sp is null) continue;
            // A value that does not decode, or decodes to anything other than a binary array,
            // makes that row contribute nothing rather than failing the call.
            if (PropertyBag.Decode(sp)?.Value is not byte[]?[] entries) continue;
            for (var i = 0; i < Math.Min(SyncFolderEntries, entries.Length); i++)
            {
                // Entries naming another store, or anything other than a folder, are dropped here,
                // so a delegate's or public folder entry never becomes a root.
                var (kind, guid, apparent, _) = MapiIds.ParseEntryId(entries[i]);
                if (kind == MapiIds.EntryIdKind.Folder && guid == principalId)
                    apparents.Add(apparent);
            }
        }
        // Returning early skips building the lookup tables and resolving ids when no entry
        // qualifies.
        if (apparents.Count == 0) return FrozenSet<Guid>.Empty;
        var byId = mailboxes.ToDictionary(m => m.Id);

        // Each entry must resolve to a mailbox of this account that is not a special-use
        // folder; those mailboxes become the roots of the walk.
        var roots = new List<Guid>();
        foreach (var apparent in apparents)
        {
            var target = await mapi.ResolveGlobCntAsync(principalId, apparent, ct).ConfigureAwait(false);
            // The resolved key must have the "mb:" form that MailboxKey produces, name a mailbox
            // in this account's list, and be an ordinary folder; a stale id or a special-use
            // target yields no root.
            if (target is not null
                && target.StartsWith("mb:", StringComparison.Ordinal)
                && Guid.TryParseExact(target.AsSpan(3), "N", out var rootId)
                && byId.TryGetValue(rootId, out var root)
                && root.SpecialUse == SpecialUseFolder.None)
            {
                roots.Add(rootId);
            }
        }
        if (roots.Count == 0) return FrozenSet<Guid>.Empty;

        // Descend while a child is itself eligible, never across a folder that is not.
        var childrenOf = mailboxes
            .Where(m => m.ParentId is not null)
            .ToLookup(m => m.ParentId!.Value);

        // Because Add fails for an id already seen, a mailbox reachable from two roots, or a root
        // nested under another root, is visited once and the walk ends even if the parent links
        // form a cycle.
        var included = new HashSet<Guid>();
        var queue = new Queue<Guid>(roots);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!included.Add(id)) continue;
            // A special-use child is never enqueued, so its whole subtree is cut off even when
            // folders below it are ordinary.
            foreach (var c in childrenOf[id])
                if (c.SpecialUse == SpecialUseFolder.None) queue.Enqueue(c.Id);
        }
        return included;
    }

    /// <summary>
    /// Reads the account's mailbox list and delegates to the
    /// <see cref="IReadOnlyCollection{T}"/> overload. Empty when there is no MAPI store.
    /// </summary>
    public static async Task<IReadOnlySet<Guid>> MailboxIdsAsync(
        IMapiStore? mapi, IMailStore store, Guid principalId, CancellationToken ct)
    {
        // Without a MAPI store there are no sync entries to read, so the mailbox list is not
        // fetched at all.
        if (mapi is null) return FrozenSet<Guid>.Empty;
        var all = await store.ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
        return await MailboxIdsAsync(mapi, principalId, all, ct).ConfigureAwait(false);
    }
}
