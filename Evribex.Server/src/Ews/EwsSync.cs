/*
 * Answers an EWS SyncFolderItems request by comparing a folder's current items with the state the
 * client sends. It resolves and access-checks the folder, then builds a map from item id to
 * version out of either mailbox messages or DAV collection items. Each new or changed id becomes a
 * Create or Update, and each id no longer present becomes a Delete. It returns the re-encoded
 * state together with a flag that says whether every change fit.
 */
using System.Xml.Linq;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

public static class EwsSync
{
    private const string DeviceId = "ews";
    /// <summary>
    /// Local aliases of EwsXml's namespaces, so element names stay identical.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;
    private static readonly XNamespace M = EwsXml.M;

    /// <summary>
    /// SyncFolderItems: the items of one folder that are new, changed or gone since the state the
    /// client sends. The state is a snapshot of item ids and their versions (message ModSeq, DAV
    /// ETag) in the hierarchy-state format; at most MaxChangesReturned changes (1..512) go out,
    /// and the new state covers exactly the changes sent.
    /// </summary>
    public static async Task<XElement> SyncFolderItemsAsync(EwsContext ctx, XElement req)
    {
        // A state that cannot be decoded ends the call with ErrorInvalidSyncStateData before the
        // folder is even resolved.
        var previous = EwsHierarchySyncState.Decode(EwsXml.Val(req, "SyncState"));
        if (previous == null)
            return EwsSoap.Response("SyncFolderItems", EwsSoap.Error("SyncFolderItems", "ErrorInvalidSyncStateData",
                "The sync state is invalid."));
        EwsFolder folder;
        try
        {
            folder = await EwsFolders.ResolveAsync(ctx, EwsXml.Child(req, "SyncFolderId") ?? throw EwsError.Invalid("SyncFolderId missing."));
            if (!folder.CanRead) throw EwsError.AccessDenied();
        }
        catch (EwsError e)
        {
            return EwsSoap.Response("SyncFolderItems", EwsSoap.FromError("SyncFolderItems", e));
        }
        var shape = EwsItems.ParseShape(EwsXml.Child(req, "ItemShape"), findMode: false);
        // A missing or non-numeric value falls back to 512, and parsed values are clamped, so 0
        // becomes 1 and 1000 becomes 512.
        int max = int.TryParse(EwsXml.Val(req, "MaxChangesReturned"), out var m) ? Math.Clamp(m, 1, 512) : 512;

        var current = new Dictionary<string, (string Version, EwsResolvedItem Item)>(StringComparer.Ordinal);
        // A folder with neither a mailbox nor a collection leaves the map empty, so every id in
        // the previous state is reported as deleted.
        if (folder.Mailbox is { } box)
        {
            foreach (var meta in await ctx.Store.ListMessagesInMailboxAsync(box.Id, false, ctx.Ct))
            {
                var key = EwsItemKey.ForMessage(meta.Id);
                current[EwsIds.ItemId(key)] = (meta.ModSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    new EwsResolvedItem(key, folder, meta, null));
            }
        }
        else if (folder.Collection is { } col)
        {
            foreach (var dav in await ctx.Store.ListDavItemsAsync(col.Id, false, ctx.Ct))
            {
                var key = EwsItemKey.ForDav(folder.Owner.Id, col.Kind, col.Slug, dav.HrefName);
                current[EwsIds.ItemId(key)] = (dav.ETag, new EwsResolvedItem(key, folder, null, dav));
            }
        }

        // Starting from a copy of the old state keeps skipped changes at their old version, so the
        // next call reports them again.
        var next = new Dictionary<string, string>(previous, StringComparer.Ordinal);
        var changes = new XElement(M + "Changes");
        int sent = 0;
        bool complete = true;
        foreach (var (id, (version, item)) in current)
        {
            // Unchanged items are skipped and do not count against the limit.
            if (previous.TryGetValue(id, out var old) && old == version) continue;
            // Only this loop also checks the response budget; hitting either limit sets
            // IncludesLastItemInRange to false.
            if (sent == max || ctx.ResponseBudgetExhausted) { complete = false; break; }
            var xml = ctx.ChargeResponse(await EwsItems.ToXmlAsync(ctx, item, shape));
            changes.Add(new XElement(T + (previous.ContainsKey(id) ? "Update" : "Create"), xml));
            next[id] = version;
            sent++;
        }
        foreach (var gone in previous.Keys.Where(k => !current.ContainsKey(k)).ToList())
        {
            // Deletes run after creates and updates, so with max 2 and three changed items, any
            // deletion also waits for a later call.
            if (sent == max) { complete = false; break; }
            changes.Add(new XElement(T + "Delete", new XElement(T + "ItemId", new XAttribute("Id", gone))));
            next.Remove(gone);
            sent++;
        }
        return EwsSoap.Response("SyncFolderItems", EwsSoap.Success("SyncFolderItems",
            new XElement(M + "SyncState", EwsHierarchySyncState.Encode(next)),
            new XElement(M + "IncludesLastItemInRange", EwsXml.FormatBool(complete)), changes));
    }
}
