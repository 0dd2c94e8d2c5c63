/*
 * Builds the results of search folders and feeds them into table notifications.
 * LoadSearchCriteriaAsync reads a folder's stored restriction, flags and scope.
 * LoadSearchRowsAsync uses that to either match messages live or filter them against a stored id
 * snapshot, under a scan budget. ApplySearchCountsAsync caches the row and unread totals per
 * session and reuses them until they go stale. QueueRowModifiedAsync turns one changed folder into
 * a single-row notification, or falls back to Reload when the table can no longer be patched in
 * place.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    async Task<SearchCriteria?> LoadSearchCriteriaAsync(MapiMailbox mailbox, MapiFolder folder, CancellationToken ct)
    {
        // Only natively stored folders can hold criteria. Others, a missing or empty criteria
        // value, or one that fails to parse all yield null, so callers treat the folder as having
        // no search.
        if (folder.Source != MapiFolderSource.MapiNative) return null;
        var properties = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, folder.Key, ct).ConfigureAwait(false);
        byte[]? data = properties.FirstOrDefault(p => p.Tag == SearchCriteriaTag)?.Value;
        if (data is not { Length: > 0 }) return null;
        Restriction restriction;
        try { restriction = SearchCriteria.ParseRestriction(data); }
        catch (MapiFormatException) { return null; }
        // A flags value that is absent or does not decode to an int becomes 0. The int is
        // reinterpreted bit for bit, so -1 becomes 0xFFFFFFFF.
        uint flags = properties.FirstOrDefault(p => p.Tag == SearchFlagsTag) is { } f
            && PropertyBag.Decode(f)?.Value is int i ? unchecked((uint)i) : 0u;
        ulong[] folderIds = properties.FirstOrDefault(p => p.Tag == SearchScopeTag)?.Value is { } scope
            ? SearchCriteria.DecodeFolderIds(scope)
            : Array.Empty<ulong>();
        // With no stored scope, the search covers the IPM subtree and 4 is ORed into the flags.
        if (folderIds.Length == 0)
        {
            folderIds = [await mailbox.SpecialFidAsync(MapiSpecialFolder.IpmSubtree, ct).ConfigureAwait(false)];
            flags |= 4u;
        }
        return new SearchCriteria(data, restriction, folderIds, flags);
    }

    /// <summary>Rows satisfying the container's criteria: static containers come from the sealed
    /// snapshot, running ones are matched live in their recorded scope.</summary>
    async Task<(List<TableRow> Rows, int Scanned, bool Truncated)> LoadSearchRowsAsync(
        MapiMailbox mailbox, MapiFolder searchFolder, CancellationToken ct, bool ignoreSnapshot = false)
    {
        var rows = new List<TableRow>();
        int scanned = 0;
        var criteria = await LoadSearchCriteriaAsync(mailbox, searchFolder, ct).ConfigureAwait(false);
        if (criteria is null) return (rows, 0, false);
        // A snapshot is consulted only for static or stopped searches, unless the caller forces
        // live matching. A null snapshot means every row is tested against the restriction.
        HashSet<ulong>? snapshot = ignoreSnapshot || (!criteria.Static && !criteria.Stopped)
            ? null
            : await LoadSearchSnapshotAsync(mailbox, searchFolder, ct).ConfigureAwait(false);
        // A search whose recorded scope no longer exists evaluates nothing - it must not
        // silently re-scan some other folder.
        var all = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
        var finder = all.FirstOrDefault(f => f.Special == MapiSpecialFolder.Finder);
        var scope = new List<MapiFolder>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ulong scopeFid in criteria.FolderIds)
        {
            // Scope ids that no longer resolve are skipped, and a folder reached twice is kept
            // once.
            if (await mailbox.GetFolderAsync(scopeFid, ct).ConfigureAwait(false) is not { } root
                || !seen.Add(root.Key)) continue;
            // With a recursive search, the list doubles as a breadth-first queue. Children are
            // appended behind the folders already present, so one root's whole subtree follows it.
            int start = scope.Count;
            scope.Add(root);
            // Deepest last, like a table's depth order.
            if (criteria.Recursive)
                for (int i = start; i < scope.Count; i++)
                    foreach (var child in all.Where(c => c.ParentKey == scope[i].Key))
                        if (seen.Add(child.Key)) scope.Add(child);
        }
        // Already-recorded search results are never matched again: the results container and
        // everything inside it are excluded, and so is the search's own folder.
        var excluded = new HashSet<string>(StringComparer.Ordinal) { searchFolder.Key };
        if (finder is not null)
        {
            excluded.Add(finder.Key);
            // The exclusion set is grown until a full pass adds nothing. This takes in descendants
            // of the finder at any depth, whatever order the folders come in.
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var f in all.Where(f => f.ParentKey is not null && excluded.Contains(f.ParentKey)))
                    grew |= excluded.Add(f.Key);
            }
        }
        foreach (var folder in scope)
        {
            if (excluded.Contains(folder.Key)) continue;
            // Non-owners only see folders where they hold ReadItems and that are not
            // free/busy-only.
            if (!mailbox.Access.IsOwner && ((mailbox.Access.RightsOf(folder) & SharePermissions.ReadItems) == 0 || IsFreeBusyOnly(mailbox, folder))) continue;
            // This check runs before the folder's contents are loaded, so a spent budget avoids
            // one more folder read.
            if (scanned >= SearchScanBudget) return (rows, scanned, true);
            var contents = await LoadContentRowsAsync(mailbox, folder, false, ct).ConfigureAwait(false);
            foreach (var row in contents)
            {
                scanned++;
                // Scanned counts the row that broke the budget and then returns one less. With a
                // budget of 1000, the 1001st row stops the scan and 1000 is reported as truncated.
                if (scanned > SearchScanBudget) return (rows, scanned - 1, true);
                bool matched = snapshot is not null ? snapshot.Contains(row.RowId) : criteria.Restriction.Evaluate(row.Props.Get);
                if (!matched) continue;
                // The parent display name is filled only when the row lacks one.
                row.Props.SetIfAbsent(PidTagParentDisplay, folder.DisplayName);
                rows.Add(row);
                // Reaching the table row cap ends the scan without marking it truncated.
                if (rows.Count >= MaxTableRows) return (rows, scanned, false);
            }
        }
        return (rows, scanned, false);
    }

    /// <summary>The sealed result set of a static search, if one has been recorded.</summary>
    async Task<HashSet<ulong>?> LoadSearchSnapshotAsync(MapiMailbox mailbox, MapiFolder folder, CancellationToken ct)
    {
        var properties = await _mapi.GetPropertiesAsync(mailbox.Owner.Id, folder.Key, ct).ConfigureAwait(false);
        byte[]? data = properties.FirstOrDefault(p => p.Tag == SearchSnapshotTag)?.Value;
        // A present but empty value decodes to an empty set, which matches nothing. Only a missing
        // value falls back to live matching.
        return data is { } ? DecodeRowIds(data) : null;
    }

    /// <summary>Persisted result row ids, deduplicated in match order, capped at MaxTableRows.</summary>
    static byte[] EncodeRowIds(IEnumerable<ulong> ids)
    {
        var distinct = ids.Distinct().Take(MaxTableRows).ToArray();
        // Each id takes 8 little-endian bytes, so three ids make a 24-byte value.
        var data = new byte[distinct.Length * 8];
        for (int i = 0; i < distinct.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(i * 8), distinct[i]);
        return data;
    }

    /// <summary>Ignores a trailing partial id (a truncated property value must not make
    /// BinaryPrimitives.ReadUInt64LittleEndian throw mid-snapshot).</summary>
    static HashSet<ulong> DecodeRowIds(byte[] data)
    {
        // A 20-byte value yields 2 ids and the trailing 4 bytes are ignored.
        int count = Math.Min(data.Length / 8, MaxTableRows);
        var ids = new HashSet<ulong>(count);
        for (int i = 0; i < count; i++)
            ids.Add(BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i * 8)));
        return ids;
    }

    /// <summary>
    /// Keys combine the owner id and folder key, so two mailboxes opened in one session do not
    /// share cached counts.
    /// </summary>
    static string SearchCountKey(MapiMailbox mailbox, MapiFolder folder) => mailbox.Owner.Id.ToString("N") + "/" + folder.Key;

    void RememberSearchCounts(MapiMailbox mailbox, MapiFolder folder, List<TableRow> rows, int scanned, long sequence, long generation)
    {
        // A row counts as unread when bit 0x1 of property 0x0E070003 is clear. A missing value
        // reads as 0, so such a row is counted as unread.
        int unread = rows.Count(x => (x.Props.GetValue<int>(0x0E070003) & 0x00000001) == 0);
        // The cache is bounded by emptying it completely at 256 entries rather than evicting
        // single keys.
        if (_session.SearchCounts.Count >= 256) _session.SearchCounts.Clear();
        _session.SearchCounts[SearchCountKey(mailbox, folder)] = new SearchFolderCounts(rows.Count, unread, sequence, generation, Environment.TickCount64, scanned);
    }

    internal static bool IsUnderFinder(MapiFolder folder, IReadOnlyDictionary<string, MapiFolder> byKey)
    {
        if (folder.Source != MapiFolderSource.MapiNative) return false;
        // Walks up the ancestors through the supplied map. A parent missing from the map ends the
        // walk with false.
        for (var parent = folder.ParentKey is { } pk ? byKey.GetValueOrDefault(pk) : null; parent is not null; parent = parent.ParentKey is { } ppk ? byKey.GetValueOrDefault(ppk) : null)
            if (parent.Special == MapiSpecialFolder.Finder) return true;
        return false;
    }

    async Task ApplySearchCountsAsync(
        MapiMailbox mailbox,
        MapiFolder folder,
        PropertyBag props,
        StrongBox<int> budget,
        CancellationToken ct,
        IReadOnlyDictionary<string, MapiFolder>? foldersByKey = null)
    {
        if (folder.Source != MapiFolderSource.MapiNative) return;
        // Callers handling many folders can pass a prebuilt map to avoid reloading the folder list
        // on each call.
        var byKey = foldersByKey ?? (await mailbox.GetFoldersAsync(ct).ConfigureAwait(false)).ToDictionary(f => f.Key, StringComparer.Ordinal);
        bool shouldCount = IsUnderFinder(folder, byKey)
            && await LoadSearchCriteriaAsync(mailbox, folder, ct).ConfigureAwait(false) is not null;
        if (!shouldCount) return;
        string key = SearchCountKey(mailbox, folder);
        _session.SearchCounts.TryGetValue(key, out var counts);
        // Cached counts are recomputed when there are none, when any search criteria changed
        // since, or when SearchRefreshDue judges them too old for the changes and scan cost seen.
        bool stale = counts is null
            || counts.Generation != _session.SearchCriteriaGeneration
            || SearchRefreshDue(counts.Sequence, _session.ChangeSequence, counts.ComputedAtMs, counts.Scanned, Environment.TickCount64);
        // The StrongBox budget is shared across calls. Once it is spent, stale counts are still
        // reported, and a folder with no cached entry gets no count properties.
        if (stale && budget.Value > 0)
        {
            // Sequence and generation are captured before the scan, so changes made during it
            // leave the new entry stale for the next call.
            long sequence = _session.ChangeSequence;
            long generation = _session.SearchCriteriaGeneration;
            var (rows, scanned, _) = await LoadSearchRowsAsync(mailbox, folder, ct).ConfigureAwait(false);
            // Each refresh costs at least 1, so even empty searches exhaust the budget eventually.
            budget.Value -= Math.Max(1, scanned);
            RememberSearchCounts(mailbox, folder, rows, scanned, sequence, generation);
            counts = _session.SearchCounts[key];
        }
        if (counts is null) return;
        // The cached total and unread count are written to tags 0x36020003 and 0x36030003.
        props.Set(0x3602_0003, counts.Count);
        props.Set(0x3603_0003, counts.Unread);
    }

    void Reload(TableObject table, HierarchyTableWatch watch, string reason)
    {
        // Dropping the rows, position and bookmarks makes the next read rebuild the table.
        // QueueRowModifiedAsync also relies on null Rows meaning "not read".
        table.Rows = null;
        table.Position = 0;
        table.Bookmarks.Clear();
        _session.QueueNotification(watch.Handle, $"t/{watch.Handle}", true,
            MapiNotifications.TableReload(watch.Handle, watch.LogonId, table.Kind == TableKind.Contents, table.Search));
        _log.LogInformation("MAPI table notification to {User}: table 0x{Handle:X} TableChanged ({Reason})",
            _session.Principal.Name, watch.Handle, reason);
    }

    /// <summary>A hierarchy notification per changed folder: an in-place change becomes a
    /// TableRowModified that names the previous row's folder; a row that left the restriction,
    /// is not among the rows read, sits in a sorted table or grew too large reloads the table.</summary>
    async Task QueueRowModifiedAsync(TableObject table, HierarchyTableWatch watch, string folderKey, CancellationToken ct, StrongBox<int>? budget = null)
    {
        uint[]? columns = table.Columns;
        var rows = table.Rows;
        // A table whose columns or rows were never read has nothing to patch.
        if (columns is null || rows is null) return;
        var mailbox = table.Logon.Mailbox;
        var scope = table.Folder;
        var folder = await mailbox.GetFolderByKeyAsync(folderKey, ct).ConfigureAwait(false);
        if (folder is null) return;
        var all = await mailbox.GetFoldersAsync(ct).ConfigureAwait(false);
        var byKey = all.ToDictionary(f => f.Key, StringComparer.Ordinal);
        int depth = 0;
        string? parentKey = folder.ParentKey;
        // Depth counts the ancestors strictly between the folder and the table's folder: a
        // grandchild of the scope gets depth 1. Non-depth tables only accept direct children, and
        // the walk gives up after 64 levels or at an unknown parent.
        while (parentKey is not null && parentKey != scope.Key)
        {
            if (!table.Depth || depth >= 64 || !byKey.TryGetValue(parentKey, out var parent)) return;
            parentKey = parent.ParentKey;
            depth++;
        }
        // Reaching the root without meeting the table's folder means the folder lies outside this
        // table.
        if (parentKey is null) return;
        ulong folderId = mailbox.Fid(folder);
        var rowProps = await mailbox.GetFolderPropertiesAsync(folder, ct).ConfigureAwait(false);
        // Without a caller budget, each notification gets a full scan budget of its own.
        await ApplySearchCountsAsync(mailbox, folder, rowProps, budget ?? new StrongBox<int>(SearchScanBudget), ct).ConfigureAwait(false);
        rowProps.Set(0x3005_0003, depth);
        rowProps.Set(0x0FF5_0003, 1);
        rowProps.Set(0x674D_0014, (long)folderId);
        rowProps.Set(0x674E_0003, 0);
        int rowIndex = rows.FindIndex(x => x.FolderId == folderId);
        if (table.Restriction is { } restriction && !restriction.Evaluate(rowProps.Get))
        {
            // A folder that fails the restriction and was never shown needs no notification.
            if (rowIndex >= 0)
                Reload(table, watch, $"folder 0x{folderId:X} left restriction");
            return;
        }
        if (rowIndex < 0)
        {
            Reload(table, watch, $"folder 0x{folderId:X} not among the rows read");
            return;
        }
        // In a sorted table the changed values may move the row, so an in-place patch could
        // misplace it.
        if (table.Sort.Count > 0)
        {
            Reload(table, watch, $"sorted table folder 0x{folderId:X} changed");
            return;
        }
        // Previous is the folder id of the row above, or 0 when the changed row is first.
        ulong previous = (ulong)(rowIndex > 0 ? rows[rowIndex - 1].FolderId : 0);
        var replacement = new TableRow(folderId, folderId, rowProps);
        var old = rows[rowIndex];
        // The cached row is replaced before the size check, so a reload still leaves it updated.
        rows[rowIndex] = replacement; // modified rows are captured at notification time
        var modified = new MapiWriter(256);
        WriteTableRow(modified, columns, replacement, table.Unicode);
        if (modified.Length > MaxNotifiedRowBytes)
        {
            Reload(table, watch, $"row of folder 0x{folderId:X} too large");
            return;
        }
        // The notification key includes the folder id, unlike the reload key, which is per table.
        _session.QueueNotification(watch.Handle, $"t/{watch.Handle}/{folderId:X}", true,
            MapiNotifications.HierarchyRowModified(watch.Handle, watch.LogonId, folderId, previous,
                modified.ToArray()));
        _log.LogInformation("MAPI table notification to {User}: table 0x{Handle:X} TableRowModified fid 0x{Fid:X} after 0x{After:X} row {Bytes} B: {Values}",
            _session.Principal.Name, watch.Handle, folderId, previous, modified.Length, DescribeRow(columns, replacement, old));
    }

    /// <summary>One entry per column with its value, plus the earlier value where that differs;
    /// a missing value shows as "-".</summary>
    static string DescribeRow(uint[] columns, TableRow row, TableRow? before)
    {
        var parts = new List<string>(columns.Length);
        foreach (uint tag in columns)
        {
            // Tags with both 0x3000 bits set are read with those bits cleared: 0x0E12300D is
            // looked up as 0x0E12000D. The label keeps the original tag.
            uint read = (tag & 0x3000u) == 0x3000u
                ? tag & ~0x3000u
                : tag;
            string value = DescribeValue(row.Props.Get(read));
            string keep = $"{tag:X8}={value}";
            // A null earlier row marks the folder as not previously among the rows read.
            if (before is null)
                keep += "(not read)";
            else
            {
                string was = DescribeValue(before.Props.Get(read));
                if (was != value) keep += $"(was {was})";
            }
            parts.Add(keep);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Strings show only their length, and binaries show at most 24 bytes of hex followed by the
    /// full length. Dates use an invariant ISO-like format and collections show their item count.
    /// </summary>
    static string DescribeValue(PropValue? v) => (v?.Value) switch
    {
        null => "-",
        MapiErrorValue e => $"err 0x{e.Code:X8}",
        string s => $"str{s.Length}",
        byte[] b => b.Length <= 24 ? Convert.ToHexString(b) : Convert.ToHexString(b, 0, 24) + $"..({b.Length})",
        DateTime t => t.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateTimeOffset t => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
        System.Collections.ICollection c => $"mv{c.Count}",
        var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "?",
    };
}
