/*
 * Handles the OpenMessage ROP and turns pending folder changes into table notifications for the
 * session. RopOpenMessageAsync resolves the parent folder from the input handle and checks
 * visibility, then write rights. It loads the message and its content, binds the message as the
 * output handle, and writes the subject fields and as many recipient rows as fit.
 * QueueTableNotificationsAsync takes the session's pending changes once. It then walks the open
 * hierarchy tables, queuing a reload, per-folder row updates and search-folder count updates, and
 * after that the open search contents tables, reloading those whose scope or snapshot was touched.
 * One StrongBox budget caps search scanning across both passes.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Evribex.Storage;
using Npgsql;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// Executes ROP requests against a mailbox session.
/// </summary>
public sealed partial class RopExecutor
{
    /// <summary>OpenMessage (0x03, [MS-OXCROPS] 2.2.6.2).</summary>
    private async Task RopOpenMessageAsync(RopOpenMessageRequest r, MapiWriter w, CancellationToken ct)
    {
        ServerObject folderRef = Input(r); LogonObject lon = LogonOf(folderRef);
        MapiFolder? folder = await ResolveFolderAsync(lon, r.FolderId, ct).ConfigureAwait(false);
        // Only bit 1 of OpenModeFlags selects read-write here.
        bool rw = (r.OpenModeFlags & 1) != 0;
        Require(lon.Mailbox, folder, SharePermissions.FolderVisible);
        // Read-write on another person's folder needs write rights; a BestAccess request
        // falls back to read-only instead of failing.
        if (rw && !lon.Mailbox.Access.IsOwner && !lon.Mailbox.Access.RightsOf(folder).HasFlag(SharePermissions.Write))
        {
            const uint bestAccess = 3;
            // Both bits of bestAccess must be set to fall back. For example, flags 1 throws
            // AccessDenied, while flags 3 continues as read-only.
            if ((r.OpenModeFlags & bestAccess) != bestAccess) throw new RopException(MapiError.AccessDenied, null);
            rw = false;
        }
        // Passes rw after any downgrade above, so the message is loaded read-only when write
        // rights were missing.
        MessageObject msg = await LoadMessageAsync(lon, folder, r.MessageId, rw, ct)
            .ConfigureAwait(false);
        // If loading the content throws, SetOutput is never reached and no output handle is bound.
        await EnsureMessageContentAsync(msg, ct).ConfigureAwait(false);
        SetOutput(r, msg, folderRef);
        Note($"{msg.Key}{(msg.Associated ? " FAI" : "")} {msg.Props.GetValue<string>(0x001A001Fu)}");
        WriteHeader(w, r);
        w.WriteByte(1);  // HasNamedProperties
        // Subject prefix (0x003D).
        WriteTypedString(w, msg.Props.GetValue<string>(0x003D001Fu));
        // Normalized subject (0x0E1D), falling back to the subject (0x0037).
        WriteTypedString(w, msg.Props.GetValue<string>(0x0E1D001Fu) ?? msg.Props.GetValue<string>(0x0037001Fu));
        // The declared count is clamped to fit a UInt16, but the rows written below may be fewer;
        // the patched row count is what matters.
        w.WriteUInt16((ushort)Math.Min(msg.Recipients.Count, 0xFFFF));
        w.WriteUInt16((ushort)RecipientColumns.Length);
        foreach (uint ct2 in RecipientColumns) w.WriteUInt32(ct2);
        // Writes a placeholder byte for the row count and remembers its offset; it is patched once
        // the loop knows how many rows fit.
        int rowCountAt = w.Length; w.WriteByte(0); byte n = 0;
        foreach (MapiRecipient rec in msg.Recipients)
        {
            // Stops at 255 rows (the byte's maximum) or once the buffer exceeds ResponseSafeBytes.
            // The check runs before each row, so a buffer at 16000 bytes still gets one more row
            // and can end past the limit.
            if (n == 0xFF || w.Length > ResponseSafeBytes) break;
            WriteRecipientRow(w, rec, false); n++;
        }
        w.PatchByte(rowCountAt, n);
    }

    /// <summary>Recipient rows stop once the response grows past this size.</summary>
    private const int ResponseSafeBytes = 16380;

    /// <summary>Turns pending folder changes into row notifications for open hierarchy tables
    /// and reloads of open search tables.</summary>
    private async Task QueueTableNotificationsAsync(CancellationToken ct)
    {
        // changed holds (store, folder key, own) entries; hierarchy holds (store, own) entries.
        // Returning early skips all later work when nothing is pending.
        var (changed, hierarchy) = _session.TakeTableChanges();
        if (changed.Count == 0 && hierarchy.Count == 0) return;
        // Boxed so the calls below share one mutable count across every table processed in this
        // call.
        var budget = new StrongBox<int>(SearchScanBudget);

        foreach (HierarchyTableWatch watch in _session.HierarchyTables.Values)
        {
            TableObject? table = _session.Get<TableObject>(watch.Handle);
            if (table == null || table.Kind != TableKind.Hierarchy || table.Folder == null) continue;
            // A hierarchy change for the watched store replaces per-folder updates with a full
            // reload of the table.
            int hit = hierarchy.FindIndex(h => h.Item1 == watch.StoreOwner);
            if (hit >= 0)
            {
                // A hierarchy change marked as the session's own is skipped when the watch
                // suppresses own changes.
                if (hierarchy[hit].Item2 && watch.SuppressOwn) continue;
                Reload(table, watch, "hierarchy changed");
                continue;
            }

            bool any = false;
            var touched = new HashSet<string>(StringComparer.Ordinal);
            foreach ((Guid store, string folderKey, bool own) in changed)
            {
                // && binds tighter than ||, so an entry is skipped if it belongs to another store,
                // or if it is own and the watch suppresses own changes.
                if (store != watch.StoreOwner || own && watch.SuppressOwn) continue;
                any = true;
                touched.Add(folderKey);
                try
                {
                    await QueueRowModifiedAsync(table, watch, folderKey, ct, budget).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogInformation("MAPI table notification for {Folder} of {User} not queued: {Message}",
                        folderKey, _session.Principal.Name, ex.Message);
                }
            }
            // The search-count pass runs only when some change applied to this table and the table
            // already has rows loaded.
            if (!any || table.Rows is not { Count: > 0 }) continue;

            // Search folders below the finder show counts that change with their scope folders.
            try
            {
                MapiMailbox mailbox = table.Logon.Mailbox;
                IReadOnlyList<MapiFolder> folders = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
                Dictionary<string, MapiFolder> byKey = folders.ToDictionary(f => f.Key, StringComparer.Ordinal);
                foreach (MapiFolder folder in folders)
                {
                    List<TableRow>? rows = table.Rows;
                    if (rows == null) break;
                    // Folders already queued in the loop above are not queued twice.
                    if (touched.Contains(folder.Key) || !IsUnderFinder(folder, byKey)) continue;
                    ulong sfFid = mailbox.Fid(folder);
                    // Only search folders already shown as a row in this table can be updated.
                    int index = rows.FindIndex(x => x.FolderId == sfFid);
                    if (index < 0) continue;
                    var counts = new PropertyBag();
                    await ApplySearchCountsAsync(mailbox, folder, counts, budget, ct, null).ConfigureAwait(false);
                    // If no total count was produced, the row is left unchanged.
                    if (!counts.Contains(0x36020003u)) continue;
                    int total = counts.GetValue<int>(0x36020003u);
                    int unread = counts.GetValue<int>(0x36030003u);
                    int? oldTotal = rows[index].Props.Get(0x36020003u)?.Value as int?;
                    int? oldUnread = rows[index].Props.Get(0x36030003u)?.Value as int?;
                    // A missing or non-int old value compares unequal, so such a row is always
                    // queued.
                    if (oldTotal == total && oldUnread == unread) continue;
                    await QueueRowModifiedAsync(table, watch, folder.Key, ct, budget).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogInformation("MAPI search hierarchy count notification for {User} not queued: {Message}",
                    _session.Principal.Name, ex.Message);
            }
        }

        foreach (HierarchyTableWatch watch in _session.SearchTables.Values)
        {
            TableObject? table = _session.Get<TableObject>(watch.Handle);
            // Only search contents tables bound to a folder are considered.
            if (table == null || table.Kind != TableKind.Contents || !table.Search || table.Folder == null) continue;
            bool hierarchyChanged = hierarchy.Any(h => h.Item1 == watch.StoreOwner);
            List<(Guid, string, bool)> scoped = changed.Where(c => c.Item1 == watch.StoreOwner).ToList();
            if (!hierarchyChanged && scoped.Count == 0) continue;
            try
            {
                MapiMailbox mailbox = table.Logon.Mailbox;
                SearchCriteria? criteria = await LoadSearchCriteriaAsync(mailbox, table.Folder, ct).ConfigureAwait(false);
                if (criteria == null) continue;
                // Static or stopped criteria mean a fixed member set, so only changes touching
                // that set matter; otherwise any change in the store reloads the table.
                bool snapshot = criteria.Static || criteria.Stopped;
                if (snapshot)
                {
                    List<TableRow>? rows = table.SearchRows;
                    if (rows == null)
                    {
                        // With no cached rows, a non-empty snapshot is enough to reload; the
                        // changed folders are not matched against it.
                        HashSet<ulong>? members = await LoadSearchSnapshotAsync(mailbox, table.Folder, ct).ConfigureAwait(false);
                        if (members == null || members.Count == 0) continue;
                    }
                    else
                    {
                        if (rows.Count == 0) continue;
                        // A hierarchy change skips the per-folder filter and always leads to a
                        // reload.
                        if (!hierarchyChanged)
                        {
                            var changedFids = new HashSet<ulong>();
                            foreach ((Guid, string, bool) c in scoped)
                            {
                                MapiFolder? changedFolder = await mailbox.GetFolderByKeyAsync(c.Item2, ct).ConfigureAwait(false);
                                if (changedFolder != null) changedFids.Add(mailbox.Fid(changedFolder));
                            }
                            if (!rows.Any(x => changedFids.Contains(x.FolderId))) continue;
                        }
                    }
                }
                // Throttles reloads: cached rows from a scan of at least SearchCheapScanRows rows,
                // computed less than SearchRefreshIntervalMs ago on the TickCount64 millisecond
                // clock, are kept as they are.
                if (table.SearchRows != null && table.SearchScanned >= SearchCheapScanRows
                    && Environment.TickCount64 - table.SearchComputedAtMs < SearchRefreshIntervalMs) continue;
                table.SearchRows = null;
                Reload(table, watch, snapshot ? "search snapshot item changed" : "search scope changed");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogInformation("MAPI search table notification for {Folder} of {User} not queued: {Message}",
                    table.Folder.Key, _session.Principal.Name, ex.Message);
            }
        }
    }
}
