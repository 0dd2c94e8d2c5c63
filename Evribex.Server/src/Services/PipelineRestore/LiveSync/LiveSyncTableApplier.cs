/*
 * Brings each table on this server up to a newer backup version by comparing the newer backup with
 * an older one. Tables are taken parent-first by foreign keys. Per table, the key sets of the
 * older backup, the newer backup and, when reconciling, this server are sorted and merged in one
 * pass. Changed rows are written in batches, and keys to delete go to a per-table file. Once all
 * tables are written, the delete files are replayed child-first, and a checkpoint after each step
 * lets a restarted run skip finished work.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Wendet die Änderungen zwischen zwei Sicherungsversionen tabellenweise auf diesen Server an:
/// nach Änderungsspalte oder Zeilenhash, wahlweise mit Abgleich gegen den Zielzustand, in keinem
/// Fall durch vollständiges Ersetzen einer Tabelle mit Primärschlüssel. Die Schlüsselmengen laufen
/// über eine externe Sortierung auf dem Datenträger, Löschungen werden je Tabelle in einer
/// Arbeitsdatei gesammelt.
/// </summary>
public sealed class LiveSyncTableApplier(IDeltaSource source, IDeltaTableWriter writer)
{
    /// <summary>Zeilen pro Schreibbündel in der Tabelle.</summary>
    public const int BatchRows = 500;

    /// <summary>Speicherrahmen der drei externen Sortierungen einer Tabelle; jede erhält ein
    /// Drittel davon.</summary>
    public const long DefaultSortMemoryBytes = 48L * 1024 * 1024;

    private readonly IDeltaSource source = source;
    private readonly IDeltaTableWriter writer = writer;

    /// <summary>
    /// The name is lower-cased, so tables whose names differ only by case share one delete file,
    /// matching the case-insensitive comparisons used throughout.
    /// </summary>
    private string DeletePath(LiveSyncTableOptions o, string table)
        => Path.Combine(o.WorkDirectory, table.ToLowerInvariant() + ".del");

    /// <summary>Wendet alle Tabellen in Fremdschlüsselreihenfolge an und führt danach die
    /// gesammelten Löschungen in umgekehrter Reihenfolge aus; der Fortschritt wird nach jedem
    /// Schritt gesichert, sodass ein abgebrochener Lauf fortgesetzt werden kann.</summary>
    public async Task ApplyAsync(
        DeltaRequest dreq,
        string baseVersionId,
        string versionId,
        DeltaVersionContent baseContent,
        DeltaVersionContent newContent,
        LiveSyncTableProgress progress,
        LiveSyncTableOptions o,
        LiveSyncResult r,
        Func<LiveSyncTableResult?, Task> checkpoint,
        CancellationToken ct)
    {
        // Table names are matched without regard to case everywhere in this method, so backup and
        // progress entries may differ in case from each other.
        var cmp = StringComparer.OrdinalIgnoreCase;
        var baseTables = baseContent.Tables.ToDictionary(t => t.Name, cmp);
        var newTables = newContent.Tables.ToDictionary(t => t.Name, cmp);

        if (!o.DryRun)
            Directory.CreateDirectory(o.WorkDirectory); // Sortierung und Löschdatei brauchen ihn

        // ReconcileAll turns on reconciliation for every table, while ReconcileTables also makes a
        // listed table be rewritten (see the rewrite argument below).
        bool NeedsReconcile(string name) => progress.ReconcileAll
                                            || progress.ReconcileTables.Contains(name, cmp);
        // Eine fertige Tabelle, deren Löschphase noch aussteht, gilt nur dann weiter als fertig,
        // wenn ihre Löschdatei noch da ist; sonst wird sie erneut angewendet.
        for (int i = progress.TablesDone.Count - 1; i >= 0; i--)
        {
            // The list is walked from the end so RemoveAt does not shift entries not yet visited;
            // a table whose deletes are recorded as done is kept without checking any file.
            string t = progress.TablesDone[i];
            if (progress.DeletesDone.Contains(t, cmp))
                continue;
            if (!o.DryRun && File.Exists(DeletePath(o, t)))
                continue;
            progress.TablesDone.RemoveAt(i);
        }
        // Collects tables not yet done whose content may differ; the rest are reported as resumed
        // or counted as unchanged.
        var plainWork = new List<DeltaTable>();
        foreach (var t in newContent.Tables)
        {
            if (progress.TablesDone.Contains(t.Name, cmp))
            {
                r.Tables.Add(new LiveSyncTableResult(t.Name, "done", 0, 0, "Applied before (resumed run)."));
                continue;
            }
            // An empty content hash never counts as equal, so such a table is always processed, as
            // is any table missing from the older backup.
            baseTables.TryGetValue(t.Name, out var bt);
            // Tabellen im Abgleich werden auch bei gleichem Inhaltshash bearbeitet.
            if (!NeedsReconcile(t.Name) && bt is not null
                && !string.IsNullOrEmpty(t.ContentHash)
                && string.Equals(t.ContentHash, bt.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                r.TablesUnchanged++;
                continue;
            }
            plainWork.Add(t);
        }

        // Tables dropped from the newer backup are only reported; nothing here deletes a whole
        // table.
        foreach (var b in baseContent.Tables.Where(
            b => !newTables.ContainsKey(b.Name)))
            r.Warnings.Add($"Table {b.Name} is no longer in the backup of the old server; it is left unchanged here.");

        var foreignKeys = await writer.ReadForeignKeysAsync(ct);
        // The rank is taken over all tables of the newer backup, so it also orders the later
        // delete phase for tables finished in an earlier run.
        var order = OrderByForeignKeys(newContent.Tables.Select(t => t.Name), foreignKeys);
        var rank = order.Select((name, i) => (name, i)).ToDictionary(x => x.name, x => x.i, cmp);
        IEnumerable<DeltaTable> work = plainWork.OrderBy(t => rank[t.Name]);

        foreach (var t in work)
        {
            ct.ThrowIfCancellationRequested();

            // This flag is passed as rewrite, and NeedsReconcile as reconcile; a table only
            // covered by ReconcileAll is reconciled without being rewritten.
            bool reconcile = progress.ReconcileTables.Contains(t.Name, cmp);
            var outcome = await ApplyTableAsync(
                                dreq, baseVersionId, versionId, t,
                                baseTables.GetValueOrDefault(t.Name), NeedsReconcile(t.Name),
                                reconcile, o, r, ct);
            var tr = outcome.Result;
            r.Tables.Add(tr);
            r.RowsUpserted += tr.Upserts;
            r.RowsDeleted += tr.Deletes;
            // A dry run records no progress; otherwise even a missing or aborted table is recorded
            // as done and will not be retried on resume.
            if (!o.DryRun)
            {
                progress.TablesDone.Add(t.Name); // die Tabelle selbst ist fertig, ihre Löschungen können noch ausstehen
                if (!outcome.DeletesPending)
                    progress.DeletesDone.Add(t.Name);
                // Saving here, after the delete file has been moved into place, is what lets the
                // resume check above rely on that file.
                await checkpoint(tr);
            }
        }

        // A dry run ends before any delete files are read, since none were written.
        if (o.DryRun)
            return;

        // Deletes run children before parents, the reverse of the write order; names without a
        // rank get -1 and come last.
        foreach (var name in progress.TablesDone.Where(n => !progress.DeletesDone.Contains(n, cmp))
                     .OrderByDescending(n => rank.GetValueOrDefault(n, -1)))
        {
            ct.ThrowIfCancellationRequested();

            var path = DeletePath(o, name);
            // If the file is gone or the table has left the newer backup, the table is still
            // marked as having its deletes done.
            if (File.Exists(path) && newTables.TryGetValue(name, out var nt))
            {
                var batch = new List<JsonElement>(BatchRows);
                foreach (var line in File.ReadLines(path))
                {
                    if (line.Length == 0)
                        continue;
                    using var doc = JsonDocument.Parse(line);
                    batch.Add(doc.RootElement.Clone());
                    if (batch.Count >= BatchRows)
                    {
                        // Each line holds one key as JSON; the batch goes in the delete position
                        // with an empty upsert list, 500 keys per call.
                        await writer.ApplyAsync(name, nt.Columns, [], batch, ct);
                        batch.Clear();
                    }
                }
                if (batch.Count > 0)
                    await writer.ApplyAsync(name, nt.Columns, [], batch, ct);
            }
            // Marking and checkpointing come before removing the file; a failed removal is
            // harmless because the resume check looks at DeletesDone first.
            progress.DeletesDone.Add(name);
            await checkpoint(null);
            TryDelete(path);
        }
    }

    private async Task<TableOutcome> ApplyTableAsync(
        DeltaRequest dreq,
        string baseVersionId,
        string versionId,
        DeltaTable t,
        DeltaTable? bt,
        bool reconcile,
        bool rewrite,
        LiveSyncTableOptions o,
        LiveSyncResult r,
        CancellationToken ct)
    {
        // With any scope other than "all", rows present only on this server are kept and tables
        // without keys are not replaced.
        bool scopeAll = o.ScopeKind == "all";
        var d = await writer.DescribeAsync(t.Name, ct);
        if (d is null)
        {
            r.Warnings.Add($"Table {t.Name} does not exist on this server (older version?); its changes are skipped.");
            return new TableOutcome(new LiveSyncTableResult(t.Name, "missing", 0, 0, "Not on this server."), false);
        }

        // Each key column of this server is located by name in the newer backup's columns, giving
        // -1 when absent.
        var keyIdx = d.KeyColumns.Select(k => IndexOf(t.Columns, k)).ToList();
        if (keyIdx.Count == 0)
        {
            if (!scopeAll)
                return Aborted(r, t.Name,
                    "it has no primary key on this server, and a sync of one domain or mailbox cannot replace it as a whole (that would delete the rows of all other domains). Sync it with scope all or restore it.");
            // Without a key, every row of the newer backup is held in memory and the table is
            // replaced as a whole; no deletes follow.
            var all = new List<JsonElement>();
            await foreach (var row in source.ReadRowsAsync(dreq, versionId, t.Name, ct))
                all.Add(row.Clone());
            if (!o.DryRun)
                await writer.ReplaceAllAsync(t.Name, t.Columns, all, ct);
            return new TableOutcome(new LiveSyncTableResult(t.Name, o.DryRun ? "planned" : "replaced", all.Count, 0,
                "No primary key: replaced as a whole."), false);
        }
        // For example, key columns (Id, Domain) with Domain absent from the backup abort the
        // table, naming Domain.
        if (keyIdx.Any(i => i < 0))
        {
            var missing = d.KeyColumns.Where((_, i) => keyIdx[i] < 0);
            return Aborted(r, t.Name,
                $"the backup lacks the primary key column(s) {string.Join(", ", missing)} of this server (schema drift between the two versions), so its rows cannot be matched. Update the old server to the same version or restore the table.");
        }

        int changeIdx = -1, baseChangeIdx = -1; // Positionen der Änderungsspalte in beiden Spaltensätzen
        // A change column is used only for a plain diff with an older version present, and only
        // the first name from ChangeColumns found in both column sets.
        if (!o.FullDiff && !reconcile && bt is not null)
            foreach (var name in LiveSyncService.ChangeColumns)
            {
                int x = IndexOf(t.Columns, name), y = IndexOf(bt.Columns, name);
                if (x >= 0 && y >= 0)
                {
                    changeIdx = x;
                    baseChangeIdx = y;
                    break;
                }
            }

        // Die drei Sortierungen teilen sich den Speicherrahmen zu gleichen Teilen, mit einer
        // Untergrenze von 4 KiB je Sortierung.
        long spill = Math.Max(4096, o.SortMemoryBytes / 3);
        // With the default 48 MiB each sorter gets 16 MiB; with 6000 bytes, 6000 / 3 = 2000 is
        // raised to 4096.
        string sortPath = Path.Combine(o.WorkDirectory, "sort");
        using var baseSort = new DeltaKeySorter(sortPath, spill);
        using var newSort = new DeltaKeySorter(sortPath, spill);
        using var targetSort = new DeltaKeySorter(sortPath, spill);

        JsonElement? maxChange = null;
        if (bt is not null)
        {
            // If the older version lacks a key column, the base sorter stays empty, so every new
            // row counts as new and is upserted.
            var baseKeyIdx = d.KeyColumns.Select(k => IndexOf(bt.Columns, k)).ToList();
            if (baseKeyIdx.Any(i => i < 0))
            {
                // Der alten Version fehlt eine Schlüsselspalte: Zeilen werden weiter geschrieben,
                // Löschungen lassen sich aber nicht erkennen.
                r.Warnings.Add($"Table {t.Name}: the base version lacks a key column; rows deleted on the old server are not removed here.");
            }
            else
            {
                await foreach (var row in source.ReadRowsAsync(dreq, baseVersionId, t.Name, ct))
                {
                    // Base records keep the key text for the delete file and a row hash only when
                    // no change column is used; the highest change value seen is tracked
                    // alongside.
                    baseSort.Add(new DeltaKeyRecord(
                        SqlDeltaTableWriter.CanonicalKey(row, baseKeyIdx),
                        SqlDeltaTableWriter.KeyText(row, baseKeyIdx),
                        changeIdx >= 0 ? null : RowHash(row),
                        null));
                    if (changeIdx >= 0)
                    {
                        var v = row[baseChangeIdx];
                        if (maxChange is null || LiveSyncService.CompareChange(v, maxChange.Value) > 0)
                            maxChange = v.Clone();
                    }
                }
            }
        }
        await foreach (var row in source.ReadRowsAsync(dreq, versionId, t.Name, ct))
        {
            // New records carry the full row text so it can be written later; their key text is
            // never needed.
            newSort.Add(new DeltaKeyRecord(
                SqlDeltaTableWriter.CanonicalKey(row, keyIdx),
                null,
                changeIdx >= 0 ? null : RowHash(row),
                row.GetRawText()));
        }
        if (reconcile)
        {
            // Only when reconciling are this server's own keys read, so the target stream is empty
            // otherwise.
            await foreach (var key in writer.ReadKeysAsync(t.Name, ct))
                targetSort.Add(new DeltaKeyRecord(key.Canonical, key.Raw, null, null));
        }

        int upserts = 0, deletes = 0;
        var batch = new List<JsonElement>(BatchRows);
        string delPath = DeletePath(o, t.Name);
        // Deletes go to a temporary file first, so a failing table never leaves a partial delete
        // file under the final name.
        StreamWriter? deleteSink = o.DryRun ? null : new StreamWriter(delPath + ".tmp", false, new UTF8Encoding(false));
        try
        {
            using var bs = baseSort.Sorted().GetEnumerator();
            using var ns = newSort.Sorted().GetEnumerator();
            using var ts = targetSort.Sorted().GetEnumerator();
            // The target stream is only advanced when reconciling.
            bool bHas = bs.MoveNext(), nHas = ns.MoveNext(), tHas = reconcile && ts.MoveNext();
            while (bHas || nHas || tHas)
            {
                // The smallest current key by ordinal order is chosen, and every stream positioned
                // on that key is consumed, so each key is handled once with its presence in all
                // three sets.
                string? key = null;
                if (bHas) key = bs.Current.Key;
                if (nHas && (key is null || string.CompareOrdinal(ns.Current.Key, key) < 0)) key = ns.Current.Key;
                if (tHas && (key is null || string.CompareOrdinal(ts.Current.Key, key) < 0)) key = ts.Current.Key;
                DeltaKeyRecord? bCur = null, nCur = null, tCur = null;
                if (bHas && bs.Current.Key == key) { bCur = bs.Current; bHas = bs.MoveNext(); }
                if (nHas && ns.Current.Key == key) { nCur = ns.Current; nHas = ns.MoveNext(); }
                if (tHas && ts.Current.Key == key) { tCur = ts.Current; tHas = ts.MoveNext(); }

                // When reconciling, no change column is chosen, so an existing row is compared by
                // hash unless rewrite forces it.
                if (nCur is not null)
                {
                    bool upsert;
                    if (reconcile && tCur is null)
                        upsert = true; // fehlt dem Zielzustand
                    else if (bCur is null || rewrite)
                        upsert = true; // neue Zeile, oder die Tabelle wird neu geschrieben
                    else if (changeIdx >= 0)
                    {
                        // A row is upserted if its change value is newer than the newest value in
                        // the older backup; with no value found there, every matched row is
                        // upserted.
                        using var doc = JsonDocument.Parse(nCur.Row!);
                        upsert = maxChange is null
                                 || LiveSyncService.CompareChange(doc.RootElement[changeIdx], maxChange.Value) > 0;
                    }
                    else
                        upsert = !bCur.Hash.AsSpan().SequenceEqual(nCur.Hash);

                    if (upsert)
                    {
                        upserts++;
                        if (!o.DryRun)
                        {
                            using var doc = JsonDocument.Parse(nCur.Row!);
                            batch.Add(doc.RootElement.Clone());
                            if (batch.Count >= BatchRows)
                            {
                                await writer.ApplyAsync(t.Name, t.Columns, batch, [], ct);
                                batch.Clear();
                            }
                        }
                    }
                }
                else if (bCur is not null)
                {
                    // A key only in the older backup was deleted on the old server; it is counted
                    // even in a dry run but only written when a file is open.
                    deletes++;
                    deleteSink?.WriteLine(bCur.RawKey);
                }
                else if (tCur is not null && scopeAll)
                {
                    // A key only on this server is removed just for scope all; otherwise
                    // reconciling adds missing rows but removes none.
                    deletes++;
                    deleteSink?.WriteLine(tCur.RawKey);
                }
            }
            // Writes the last partial batch of upserts.
            if (batch.Count > 0)
                await writer.ApplyAsync(t.Name, t.Columns, batch, [], ct);
        }
        finally
        {
            if (deleteSink is not null)
                await deleteSink.DisposeAsync();
        }
        // Only reached without an exception, so an existing delete file from an earlier run is
        // overwritten only by a complete one.
        if (deleteSink is not null)
            File.Move(delPath + ".tmp", delPath, overwrite: true);

        // For example, a plain diff using a change column named Modified yields "by Modified".
        string note = rewrite
            ? "written again and reconciled with this server"
            : reconcile
                ? (scopeAll ? "reconciled with this server" : "reconciled with this server (missing rows only)")
                : bt is null ? "new table" : changeIdx >= 0
                    ? $"by {t.Columns[changeIdx]}"
                    : "by row hash";
        // Runs counts chunks spilled to disk; zero means all three sorts stayed in memory.
        if (baseSort.Runs + newSort.Runs + targetSort.Runs > 0)
            note += $", sorted on disk ({baseSort.Runs + newSort.Runs + targetSort.Runs} runs)";
        // Deletes stay pending even when none were found; the delete phase then reads an empty
        // file.
        return new TableOutcome(new LiveSyncTableResult(t.Name, o.DryRun ? "planned" : "applied", upserts, deletes, note),
                                !o.DryRun);
    }

    /// <summary>
    /// DeletesPending tells ApplyAsync whether to hold back DeletesDone until the delete phase.
    /// </summary>
    private sealed record TableOutcome(LiveSyncTableResult Result, bool DeletesPending);

    /// <summary>
    /// Aborted tables write nothing and leave no pending deletes.
    /// </summary>
    private static TableOutcome Aborted(LiveSyncResult r, string table, string why)
    {
        r.Warnings.Add($"Table {table} was not synchronised: {why}");
        return new TableOutcome(new LiveSyncTableResult(table, "aborted", 0, 0, "Not applied: " + why), false);
    }

    /// <summary>Eltern- vor Kindtabellen; Zyklen werden in alphabetischer Reihenfolge aufgelöst,
    /// Selbstbezüge und Fremdschlüssel auf unbekannte Tabellen bleiben unberücksichtigt.</summary>
    public static IReadOnlyList<string> OrderByForeignKeys(
        IEnumerable<string> tables,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> foreignKeys)
    {
        var cmp = StringComparer.OrdinalIgnoreCase;
        // The sorted set yields alphabetical order, which decides ties and cycle breaking.
        var set = new SortedSet<string>(tables, StringComparer.Create(CultureInfo.InvariantCulture, ignoreCase: true));
        // Parents are limited to tables in the set, and a table referencing itself is not its own
        // parent.
        var parents = set.ToDictionary(
            t => t,
            t => foreignKeys.GetValueOrDefault(t)?
                     .Where(p => set.Contains(p) && !cmp.Equals(p, t))
                     .ToHashSet(cmp) ?? new HashSet<string>(cmp),
            cmp);
        var ordered = new List<string>(set.Count);
        var placed = new HashSet<string>(cmp);
        while (placed.Count < set.Count)
        {
            // Picks the first table, alphabetically, whose parents are all placed; if a cycle
            // blocks all, the first unplaced one is taken, e.g. A and B referencing each other
            // give A, then B.
            string pick = set.FirstOrDefault(t => !placed.Contains(t) && placed.IsSupersetOf(parents[t]))
                          ?? set.First(t => !placed.Contains(t));
            placed.Add(pick);
            ordered.Add(pick);
        }
        return ordered;
    }

    /// <summary>
    /// Returns the first case-insensitive match, or -1.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (int i = 0; i < columns.Count; i++)
            if (columns[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>
    /// The hash covers the raw JSON text, so any difference in that text counts as a change.
    /// </summary>
    private static byte[] RowHash(JsonElement row)
        => SHA256.HashData(Encoding.UTF8.GetBytes(row.GetRawText()));

    /// <summary>
    /// Only I/O and access errors are ignored; a leftover file is ignored later because DeletesDone
    /// is checked first.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
