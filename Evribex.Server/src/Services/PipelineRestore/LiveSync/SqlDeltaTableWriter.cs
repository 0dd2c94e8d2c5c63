/*
 * Applies row changes to the server's own database for live sync and reads back what it holds.
 * Every public call opens its own connection through OpenAsync and reads the table's columns,
 * column types and primary key through ShapeAsync. The write calls read that shape inside the same
 * transaction they write in, so the shape used and the rows written come from one view. ApplyAsync
 * deletes by key and then upserts, ReplaceAllAsync empties and refills a table, and ReadKeysAsync
 * streams the keys present so a caller can compare them with backup rows through CanonicalKey.
 * Identifier quoting, parameter names and casts follow the configured provider.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Domain;
using Evribex.Server.Services.DataBackup;
using Evribex.Storage;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Writes live-sync changes into this server's own database (PostgreSQL, SQL Server or SQLite):
/// table shape and primary key from the catalog, upserts by primary key, deletes by key, whole
/// table replacement for tables without one. Row values arrive as the JSON the data backup wrote
/// and are bound as parameters with the target column's type.
/// </summary>
public sealed partial class SqlDeltaTableWriter : IDeltaTableWriter
{
    /// <summary>
    /// PostgreSQL type names that a string parameter is bound to without a cast; Value leaves these
    /// alone and casts strings for other types.
    /// </summary>
    private static readonly HashSet<string> PgTextTypes = new(StringComparer.OrdinalIgnoreCase)
        { "text", "character varying", "varchar", "character", "char", "bpchar", "name", "citext" };

    /// <summary>
    /// Table names must match this before any SQL is built: a letter or underscore, then up to 127
    /// letters, digits or underscores, so 128 characters at most.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,127}$")]
    private static partial Regex IdentifierRegex();

    private readonly StorageOptions _storage;
    /// <summary>
    /// Invoked only in OpenAsync for the PostgreSQL provider, so the other providers never build a
    /// data source.
    /// </summary>
    private readonly Func<NpgsqlDataSource> _postgres;

    private SqlDeltaTableWriter(StorageOptions storage, Func<NpgsqlDataSource> postgres)
    {
        _storage = storage;
        _postgres = postgres;
    }

    /// <summary>The data source is taken from the delegate only when PostgreSQL is actually used.</summary>
    public static SqlDeltaTableWriter Create(IOptions<StorageOptions> storage, Func<NpgsqlDataSource> postgres)
        => new(storage.Value, postgres);

    // ---------------------------------------------------------------- Keys

    /// <summary>
    /// The comparable form of a row's key: the key values joined by U+001F, strings as they are,
    /// numbers in invariant form, booleans and null by name. Backup rows and target keys meet here.
    /// </summary>
    public static string CanonicalKey(JsonElement row, IReadOnlyList<int> keyIdx)
    {
        // Example: with keyIdx [0, 1] and row ["x", 7, true] the result is x, U+001F, 7; a JSON
        // null becomes a NUL character followed by null, so it never equals the string "null".
        var sb = new StringBuilder();
        for (var i = 0; i < keyIdx.Count; i++)
        {
            if (i > 0) sb.Append('\u001f');
            var v = row[keyIdx[i]];
            sb.Append(v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.TryGetDecimal(out var d) ? d.ToString(CultureInfo.InvariantCulture) : v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null or JsonValueKind.Undefined => "\u0000null",
                _ => v.GetRawText(),
            });
        }
        return sb.ToString();
    }

    /// <summary>The key values of a row as a JSON array, the form a delete key is handed back in.</summary>
    public static string KeyText(JsonElement row, IReadOnlyList<int> keyIdx)
    {
        // Example: with keyIdx [1] and row ["x", 7, true] the result is [7]; elements are copied
        // as JSON, so strings keep their quotes and escapes.
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartArray();
            foreach (var i in keyIdx) row[i].WriteTo(w);
            w.WriteEndArray();
        }
        // The writer's using block has ended by now, which flushes it, so the buffer holds the
        // complete array.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    // ---------------------------------------------------------------- Schema

    private sealed record TableShape(string Name, List<string> Columns, List<string> KeyColumns,
        Dictionary<string, Type> Types, Dictionary<string, string> DbTypes);

    /// <summary>
    /// Reads the shape outside any transaction; a table that is missing, or whose name fails
    /// IdentifierRegex, yields null rather than a schema.
    /// </summary>
    public async Task<DeltaTableSchema> DescribeAsync(string table, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        var shape = await ShapeAsync(conn, null, table, ct).ConfigureAwait(false);
        return shape is null ? null! : new DeltaTableSchema(shape.Columns, shape.KeyColumns);
    }

    /// <summary>
    /// Returns null for a name that fails IdentifierRegex or a table the server lacks; otherwise
    /// the columns in database order, the key columns in key order, and per column the .NET field
    /// type used for binding and the database type name used for casts. Passing tx runs the reads
    /// inside the caller's transaction, which SqlClient requires for commands on a connection with
    /// an open transaction.
    /// </summary>
    private async Task<TableShape?> ShapeAsync(DbConnection conn, DbTransaction? tx, string table, CancellationToken ct)
    {
        if (!IdentifierRegex().IsMatch(table)) return null;
        var keys = new List<string>();
        if (_storage.Provider == StorageProviderType.Sqlite)
        {
            var pk = new List<(int Order, string Name)>();
            var exists = false;
            await using (var cmd = Command(conn, tx, $"PRAGMA table_info({Quote(table)})"))
            await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    exists = true;
                    var order = Convert.ToInt32(r["pk"], CultureInfo.InvariantCulture);
                    if (order > 0) pk.Add((order, Convert.ToString(r["name"], CultureInfo.InvariantCulture)!));
                }
            }
            if (!exists) return null;
            // Example: pk values 2 for b and 1 for a give the key order a, b.
            keys.AddRange(pk.OrderBy(p => p.Order).Select(p => p.Name));
        }
        else
        {
            // Only the dbo schema on SQL Server and the current schema on PostgreSQL are searched,
            // matching how QuoteTable names tables.
            var schemaFilter = _storage.Provider == StorageProviderType.SqlServer
                ? "tc.TABLE_SCHEMA = 'dbo'" : "tc.table_schema = current_schema()";
            await using var cmd = Command(conn, tx,
                "SELECT kcu.column_name FROM information_schema.table_constraints tc "
                + "JOIN information_schema.key_column_usage kcu ON kcu.constraint_name = tc.constraint_name "
                + "AND kcu.table_schema = tc.table_schema AND kcu.table_name = tc.table_name "
                + $"WHERE tc.constraint_type = 'PRIMARY KEY' AND {schemaFilter} AND tc.table_name = {Param(0)} "
                + "ORDER BY kcu.ordinal_position");
            AddParameter(cmd, 0, table);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false)) keys.Add(r.GetString(0));
        }

        var columns = new List<string>();
        // Both dictionaries ignore case, so column names from the caller match the database's
        // spelling in any case.
        var types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        var dbTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // WHERE 1 = 0 returns no rows but still exposes column names and types, so the shape
            // is read without scanning the table; on PostgreSQL and SQL Server a missing table is
            // detected here, because the key query above just returns no rows for it.
            await using var cmd = Command(conn, tx, $"SELECT * FROM {QuoteTable(table)} WHERE 1 = 0");
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            for (var i = 0; i < r.FieldCount; i++)
            {
                var name = r.GetName(i);
                columns.Add(name);
                types[name] = r.GetFieldType(i);
                dbTypes[name] = r.GetDataTypeName(i);
            }
        }
        catch (DbException)
        {
            // The table does not exist on this server.
            return null;
        }
        return new TableShape(table, columns, keys, types, dbTypes);
    }

    // ---------------------------------------------------------------- Writes

    public async Task ApplyAsync(string table, IReadOnlyList<string> columns, IReadOnlyList<JsonElement> upserts,
        IReadOnlyList<JsonElement> deleteKeys, CancellationToken ct)
    {
        // Everything runs in one transaction committed only at the end; an exception leaves it
        // uncommitted, and disposing it rolls back the deletes and upserts already sent.
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        var shape = await ShapeAsync(conn, tx, table, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Table {table} does not exist on this server.");
        // Deletes and upserts match rows by primary key, so a keyless table is refused here;
        // ReplaceAllAsync is the path for such tables.
        if (shape.KeyColumns.Count == 0)
            throw new InvalidOperationException($"Table {table} has no primary key on this server.");

        // Deletes run before upserts, so a key that is both deleted and upserted in one call ends
        // up present.
        if (deleteKeys.Count > 0)
        {
            // One command with a parameter per key column is built once and run again for each
            // key. Example: keys id, tenant give DELETE FROM "t" WHERE "id" = @p0 AND "tenant" =
            // @p1 on PostgreSQL.
            await using var del = Command(conn, tx, $"DELETE FROM {QuoteTable(table)} WHERE "
                + string.Join(" AND ", shape.KeyColumns.Select((k, i) => $"{Quote(k)} = {Value(shape, k, Param(i))}")));
            for (var i = 0; i < shape.KeyColumns.Count; i++) AddParameter(del, i, null);
            foreach (var key in deleteKeys)
            {
                // Each delete key is a JSON array of values in key-column order, as KeyText writes
                // it; missing trailing values are bound as NULL, and a comparison with NULL
                // matches no row.
                var values = key.EnumerateArray().ToArray();
                for (var i = 0; i < shape.KeyColumns.Count; i++)
                    del.Parameters[i].Value = i < values.Length
                        ? DataBackupServerRestore.ToParameter(values[i], shape.Types[shape.KeyColumns[i]]) ?? DBNull.Value
                        : DBNull.Value;
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        if (upserts.Count > 0)
        {
            // Only the columns both sides have are written; the target's extra columns keep their
            // defaults or current values.
            var kept = columns.Select((c, i) => (Name: c, Source: i)).Where(c => shape.Types.ContainsKey(c.Name)).ToList();
            // kept pairs each column the target has with its index in the incoming rows, because
            // dropping unknown columns shifts parameter indexes away from row indexes. Example:
            // columns [id, legacy, name] against a table with id and name keep id from 0 and name
            // from 2, bound to @p0 and @p1.
            var keySet = new HashSet<string>(shape.KeyColumns, StringComparer.OrdinalIgnoreCase);
            // Only non-key columns are updated on a conflict; when there are none, UpsertSql
            // inserts missing rows and leaves existing ones as they are.
            var nonKeys = kept.Where(c => !keySet.Contains(c.Name)).ToList();
            await using var cmd = Command(conn, tx, UpsertSql(shape, kept.Select(c => c.Name).ToList(), nonKeys.Select(c => c.Name).ToList()));
            // Parameters are created once, in kept order, and only their values change per row.
            for (var i = 0; i < kept.Count; i++) AddParameter(cmd, i, null);
            foreach (var row in upserts)
            {
                var values = row.EnumerateArray().ToArray();
                // A row shorter than the column list binds NULL for its missing columns;
                // ToParameter converts each JSON value to the column's .NET type, and a null
                // result is bound as DBNull.
                for (var i = 0; i < kept.Count; i++)
                    cmd.Parameters[i].Value = kept[i].Source < values.Length
                        ? DataBackupServerRestore.ToParameter(values[kept[i].Source], shape.Types[kept[i].Name]) ?? DBNull.Value
                        : DBNull.Value;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Insert-or-update by primary key in the dialect of the provider.</summary>
    private string UpsertSql(TableShape shape, List<string> kept, List<string> nonKeys)
    {
        // Parameters are numbered by position in kept, the same order ApplyAsync binds them in.
        var cols = string.Join(", ", kept.Select(Quote));
        var vals = string.Join(", ", kept.Select((c, i) => Value(shape, c, Param(i))));
        // SQL Server has no ON CONFLICT, so the batch updates first and inserts only when the
        // update touched nothing and no row with the key exists; the NOT EXISTS test also covers
        // batches with no UPDATE because every kept column is a key.
        if (_storage.Provider == StorageProviderType.SqlServer)
        {
            // Key columns are found in kept by name, ignoring case, so the condition reuses the
            // parameters already bound to them.
            var where = string.Join(" AND ", shape.KeyColumns.Select(k => $"{Quote(k)} = {Param(kept.FindIndex(c => c.Equals(k, StringComparison.OrdinalIgnoreCase)))}"));
            var update = nonKeys.Count == 0 ? string.Empty
                : $"UPDATE {QuoteTable(shape.Name)} SET {string.Join(", ", nonKeys.Select(c => $"{Quote(c)} = {Param(kept.IndexOf(c))}"))} WHERE {where}; ";
            return update + $"IF @@ROWCOUNT = 0 AND NOT EXISTS (SELECT 1 FROM {QuoteTable(shape.Name)} WHERE {where}) "
                + $"INSERT INTO {QuoteTable(shape.Name)} ({cols}) VALUES ({vals});";
        }
        // PostgreSQL and SQLite share the ON CONFLICT form, where excluded is the row that failed
        // to insert. Example: kept id, name with key id give INSERT INTO "t" ("id", "name") VALUES
        // (@p0, @p1) ON CONFLICT ("id") DO UPDATE SET "name" = excluded."name".
        var conflict = string.Join(", ", shape.KeyColumns.Select(Quote));
        var set = nonKeys.Count == 0 ? "NOTHING"
            : "UPDATE SET " + string.Join(", ", nonKeys.Select(c => $"{Quote(c)} = excluded.{Quote(c)}"));
        return $"INSERT INTO {QuoteTable(shape.Name)} ({cols}) VALUES ({vals}) ON CONFLICT ({conflict}) DO {set}";
    }

    /// <summary>
    /// Empties the table and inserts the given rows in one transaction, so an error part way rolls
    /// back to the old contents; no primary key is needed.
    /// </summary>
    public async Task ReplaceAllAsync(string table, IReadOnlyList<string> columns, IReadOnlyList<JsonElement> rows, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        var shape = await ShapeAsync(conn, tx, table, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Table {table} does not exist on this server.");
        await using (var del = Command(conn, tx, $"DELETE FROM {QuoteTable(table)}"))
            await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        var kept = columns.Select((c, i) => (Name: c, Source: i)).Where(c => shape.Types.ContainsKey(c.Name)).ToList();
        // With no rows, or no column the target has, nothing is inserted and the committed result
        // is an empty table.
        if (rows.Count > 0 && kept.Count > 0)
        {
            // The insert is built once with one parameter per kept column, and each row rebinds
            // the values as in ApplyAsync.
            await using var cmd = Command(conn, tx, $"INSERT INTO {QuoteTable(table)} ({string.Join(", ", kept.Select(c => Quote(c.Name)))}) "
                + $"VALUES ({string.Join(", ", kept.Select((c, i) => Value(shape, c.Name, Param(i))))})");
            for (var i = 0; i < kept.Count; i++) AddParameter(cmd, i, null);
            foreach (var row in rows)
            {
                var values = row.EnumerateArray().ToArray();
                for (var i = 0; i < kept.Count; i++)
                    cmd.Parameters[i].Value = kept[i].Source < values.Length
                        ? DataBackupServerRestore.ToParameter(values[kept[i].Source], shape.Types[kept[i].Name]) ?? DBNull.Value
                        : DBNull.Value;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- Reads

    public async Task<IReadOnlyDictionary<string, IReadOnlyCollection<string>>> ReadForeignKeysAsync(CancellationToken ct)
    {
        // The foreign-key read runs inside a transaction committed straight after; the map
        // returned is exactly what ForeignKeyOrder.ReadAsync produced.
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        var edges = await ForeignKeyOrder.ReadAsync(_storage.Provider, conn, tx, ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return edges;
    }

    /// <summary>
    /// Streams one DeltaTargetKey per row: the canonical key, to compare with CanonicalKey of
    /// backup rows, and the key array as JSON text, the form KeyText produces for delete keys. The
    /// connection and reader stay open until the caller finishes enumerating; a missing or keyless
    /// table yields nothing.
    /// </summary>
    public async IAsyncEnumerable<DeltaTargetKey> ReadKeysAsync(string table, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        var shape = await ShapeAsync(conn, null, table, ct).ConfigureAwait(false);
        if (shape is null || shape.KeyColumns.Count == 0) yield break;
        // The query selects only the key columns, so the key indexes into each result row are
        // simply 0 to count - 1.
        var idx = Enumerable.Range(0, shape.KeyColumns.Count).ToList();
        await using var cmd = Command(conn, null, $"SELECT {string.Join(", ", shape.KeyColumns.Select(Quote))} FROM {QuoteTable(table)}");
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Written the way the data backup writes values, so the canonical forms agree.
            using var buffer = new MemoryStream();
            using (var w = new Utf8JsonWriter(buffer))
            {
                w.WriteStartArray();
                for (var i = 0; i < r.FieldCount; i++)
                    DatabaseSnapshot.WriteValue(w, r.IsDBNull(i) ? null : r.GetValue(i));
                w.WriteEndArray();
            }
            // Parsing the array back lets CanonicalKey see JsonElements as backup rows supply
            // them; both strings are built before the yield, so disposing the document afterwards
            // does not affect them.
            using var doc = JsonDocument.Parse(buffer.ToArray());
            yield return new DeltaTargetKey(CanonicalKey(doc.RootElement, idx), doc.RootElement.GetRawText());
        }
    }

    // ---------------------------------------------------------------- Plumbing

    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the returned open connection and disposes it.
        switch (_storage.Provider)
        {
            case StorageProviderType.Postgres:
                return await _postgres().OpenConnectionAsync(ct).ConfigureAwait(false);
            case StorageProviderType.SqlServer:
            {
                // A missing SQL Server connection string fails here, before any table work.
                var conn = new SqlConnection(_storage.SqlServerConnectionString
                    ?? throw new InvalidOperationException("Storage:SqlServerConnectionString missing."));
                await conn.OpenAsync(ct).ConfigureAwait(false);
                return conn;
            }
            default:
            {
                // ReadWrite mode opens an existing database file without creating one, so a
                // missing file fails instead of giving an empty database.
                var conn = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = Path.Combine(Path.GetFullPath(_storage.DataDirectory), "evribex.db"),
                    Mode = SqliteOpenMode.ReadWrite,
                }.ToString());
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // busy_timeout makes SQLite wait up to 30000 ms for a lock held by another
                // connection instead of failing at once with a busy error.
                await using var busy = Command(conn, null, "PRAGMA busy_timeout = 30000;");
                await busy.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return conn;
            }
        }
    }

    private static DbCommand Command(DbConnection conn, DbTransaction? tx, string sql)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // 0 means no time limit, so long deletes and replacements are not cut off.
        cmd.CommandTimeout = 0;
        return cmd;
    }

    private string Param(int i) => (_storage.Provider == StorageProviderType.Sqlite ? "$p" : "@p") + i.ToString(CultureInfo.InvariantCulture);

    private void AddParameter(DbCommand cmd, int i, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = Param(i);
        // Parameters start as DBNull and receive their real value per row before each execution.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    /// <summary>A string bound into a non-text PostgreSQL column (uuid, jsonb, inet) needs a cast.</summary>
    private string Value(TableShape shape, string column, string parameter)
    {
        // Example: a PostgreSQL jsonb column read as string turns @p1 into CAST(@p1 AS jsonb);
        // text types, arrays, non-string columns, other providers and type names with characters
        // outside the pattern keep the bare parameter.
        if (_storage.Provider != StorageProviderType.Postgres
            || shape.Types[column] != typeof(string)
            || !shape.DbTypes.TryGetValue(column, out var pgType)
            || PgTextTypes.Contains(pgType)
            || pgType.EndsWith("[]", StringComparison.Ordinal)
            || !Regex.IsMatch(pgType, @"^[A-Za-z_][A-Za-z0-9_ .""]*$"))
            return parameter;
        return $"CAST({parameter} AS {pgType})";
    }

    /// <summary>
    /// Doubling the closing bracket or double quote keeps any such character inside the quoted
    /// name.
    /// </summary>
    private string Quote(string name) => _storage.Provider is StorageProviderType.SqlServer
        ? "[" + name.Replace("]", "]]") + "]"
        : "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// On SQL Server tables are always named in dbo, the schema ShapeAsync reads keys from.
    /// </summary>
    private string QuoteTable(string table) => _storage.Provider is StorageProviderType.SqlServer
        ? "[dbo]." + Quote(table)
        : Quote(table);
}
