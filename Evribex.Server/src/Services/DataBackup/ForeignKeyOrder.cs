using System.Data.Common;
using System.Text.RegularExpressions;
using Evribex.Core.Domain;
using Evribex.Server.Services.PipelineRestore.LiveSync;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Table ordering by live foreign-key edges (dependencies first) for data backup export
/// and restore. Separated from the topological sort itself, which stays provider-neutral
/// in <see cref="LiveSyncTableApplier"/>.
/// </summary>
public static partial class ForeignKeyOrder
{
    // sqlite_master safety filter only — PRAGMA foreign_key_list() cannot be parameterised.
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,127}$")]
    private static partial Regex IdentifierRegex();

    /// <summary>
    /// Returns <paramref name="tables"/> ordered so referenced (parent) tables precede
    /// the tables whose foreign keys reference them. Table names are matched ordinally
    /// and case-insensitively throughout.
    /// </summary>
    public static async Task<List<string>> SortAsync(StorageProviderType provider,
        DbConnection conn, DbTransaction tx, IReadOnlyList<string> tables, CancellationToken ct)
    {
        var edges = await ReadAsync(provider, conn, tx, ct).ConfigureAwait(false);
        return LiveSyncTableApplier.OrderByForeignKeys(tables, edges).ToList();
    }

    /// <summary>
    /// Child -> referenced-parent edges for every user table (system/internal tables are
    /// excluded at the call site). Self-references are dropped. SQLite reads the table set
    /// under the open transaction and then walks a fresh reader per table, since a reader
    /// cannot be reused while another command on the same connection holds it.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, IReadOnlyCollection<string>>> ReadAsync(
        StorageProviderType provider, DbConnection conn, DbTransaction tx, CancellationToken ct)
    {
        // Case-insensitive keys merge names that differ only in case, e.g. "Orders" and "orders"
        // share one parent set.
        var edges = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        if (provider == StorageProviderType.SqLite)
        {
            var tables = new List<string>();
            // The braces dispose this reader before the per-table loop opens its own commands on
            // the same connection.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'""";

                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    tables.Add(r.GetString(0));
            }

            foreach (var t in tables.Where(t => IdentifierRegex().IsMatch(t)))
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Double quotes make the name a quoted identifier; this is only sound because the
                // filter above lets through names of letters, digits and underscores alone, so no
                // quote can close it early.
                cmd.CommandText = $"PRAGMA foreign_key_list(\"{t}\")";

                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    AddEdge(edges, child: t, parent: r.GetString(2));
            }
        }
        else
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Both queries limit edges to one schema: the session's current schema on PostgreSQL
            // and dbo on SQL Server.
            cmd.CommandText = provider == StorageProviderType.Npgsql
                ? """
                  SELECT cl.relname, pcl.relname FROM pg_constraint c
                  JOIN pg_class cl ON cl.oid = c.conrelid
                  JOIN pg_class pcl ON pcl.oid = c.confrelid
                  JOIN pg_namespace n ON n.oid = cl.relnamespace
                  WHERE c.contype = 'f' AND n.nspname = current_schema()
                  """
                : """
                  SELECT OBJECT_NAME(fk.parent_object_id), OBJECT_NAME(fk.referenced_object_id)
                  FROM sys.foreign_keys fk WHERE OBJECT_SCHEMA_NAME(fk.parent_object_id) = 'dbo'
                  """;

            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                AddEdge(edges, child: r.GetString(0), parent: r.GetString(1));
        }

        // The copy keeps the case-insensitive comparer so lookups by the sorter match the same way
        // as during collection.
        return edges.ToDictionary(e => e.Key, e => (IReadOnlyCollection<string>)e.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static void AddEdge(Dictionary<string, HashSet<string>> edges, string child, string parent)
    {
        // Self-references are dropped because a table pointing at itself would otherwise be a
        // cycle of one and could never be placed after its own parent.
        if (child.Equals(parent, StringComparison.OrdinalIgnoreCase)) return;
        if (!edges.TryGetValue(child, out var set))
            edges[child] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        set.Add(parent);
    }
}
