using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;
using Evribex.Core.Domain;
using Evribex.Storage;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// One database capture taken at creation. Every later read goes through this capture.
/// </summary>
public sealed class DatabaseSnapshot : IAsyncDisposable
{
    /// <summary>Durable cluster state excluded from backup payloads and restore classification.</summary>
    public static readonly IReadOnlySet<string> RuntimeTables =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "cluster_ephemeral", "cluster_nodes", "cluster_events" };

    private readonly DbConnection _conn;
    private readonly DbTransaction? _tx;
    private readonly string? _tempFile;
    private readonly string? _sqlServerConnectionString;
    private SqlConnection? _fallback;

    public StorageProviderType Provider { get; }
    public string Method { get; }
    public string Consistency { get; }
    public DateTimeOffset SnapshotUtc { get; }

    /// <summary>Set when an online SQL Server table scan cannot retain its snapshot. The rest of
    /// the backup then proceeds on one fresh connection.</summary>
    public string? SnapshotBrokenAt { get; private set; }

    private DatabaseSnapshot(StorageProviderType provider, DbConnection conn, DbTransaction? tx, string method, string consistency, string? tempFile, string? sqlServerConnectionString = null)
    {
        _sqlServerConnectionString = sqlServerConnectionString;
        Provider = provider;
        _conn = conn;
        _tx = tx;
        Method = method;
        Consistency = consistency;
        _tempFile = tempFile;
        SnapshotUtc = DateTimeOffset.UtcNow;
    }

    public static async Task<DatabaseSnapshot> OpenAsync(StorageOptions options, Func<NpgsqlDataSource>? postgres, string tempDir, CancellationToken ct)
    {
        switch (options.Provider)
        {
            case StorageProviderType.Postgres:
            {
                var owned = postgres?.Invoke()
                    ?? NpgsqlDataSource.Create(options.PostgresConnectionString ?? throw new InvalidOperationException("Storage:PostgresConnectionString missing."));
                var conn = await owned.OpenConnectionAsync(ct).ConfigureAwait(false);
                // RepeatableRead in PostgreSQL keeps one snapshot for the whole transaction, so
                // all tables share one instant.
                var tx = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
                // Readers and migrators are unaffected; the backup never becomes a writer.
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "SET TRANSACTION READ ONLY";
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                return new DatabaseSnapshot(StorageProviderType.Postgres, conn, tx, "postgres-repeatable-read", "snapshot", null);
            }
            case StorageProviderType.SqlServer:
            {
                var conn = new SqlConnection(options.SqlServerConnectionString ?? throw new InvalidOperationException("Storage:SqlServerConnectionString missing."));
                await conn.OpenAsync(ct).ConfigureAwait(false);
                bool snapshotAllowed;
                await using (var probe = conn.CreateCommand())
                {
                    probe.CommandText = "SELECT snapshot_isolation_state FROM sys.databases WHERE name = DB_NAME()";
                    var state = await probe.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // A missing row or NULL state counts as 0, so the snapshot path is taken only
                    // when the database reports state 1 (snapshot isolation on).
                    snapshotAllowed = Convert.ToInt32(state ?? 0, CultureInfo.InvariantCulture) == 1;
                }
                if (snapshotAllowed)
                {
                    var tx = conn.BeginTransaction(System.Data.IsolationLevel.Snapshot);
                    // The connection string is passed only here, so only a snapshot capture can
                    // later switch to a fallback connection.
                    return new DatabaseSnapshot(StorageProviderType.SqlServer, conn, tx, "sqlserver-snapshot", "snapshot", null, options.SqlServerConnectionString);
                }
                // Without snapshot isolation each table is read at read-committed, so rows in
                // different tables may come from different instants; Consistency records this.
                return new DatabaseSnapshot(
                    StorageProviderType.SqlServer, conn, null, "sqlserver-read-committed", "read-committed", null);
            }
            default:
            {
                // The backup copies into a new temp file, so the live file stays with its writers
                // and the snapshot is released in DisposeAsync.
                var main = Path.Combine(Path.GetFullPath(options.DataDirectory), "evribex.db");
                Directory.CreateDirectory(tempDir);
                var temp = Path.Combine(tempDir, $"snapshot-{Guid.NewGuid():N}.db");
                // The WAL database is reached through an online backup, so a concurrent writer
                // keeps running and every captured table shares one instant.
                await using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = main, Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString()))
                await using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
                {
                    await src.OpenAsync(ct).ConfigureAwait(false);
                    await using (var pragma = src.CreateCommand())
                    {
                        // Waits up to 10000 ms for locks held by the live writer before the online
                        // backup fails.
                        pragma.CommandText = "PRAGMA busy_timeout = 10000;";
                        await pragma.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    }
                    await dst.OpenAsync(ct).ConfigureAwait(false);
                    src.BackupDatabase(dst);
                }
                // Later reads come from the private copy, opened read-only, so they never touch
                // the live database.
                var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                await conn.OpenAsync(ct).ConfigureAwait(false);
                return new DatabaseSnapshot(StorageProviderType.Sqlite, conn, null, "sqlite-online-backup", "snapshot", temp);
            }
        }
    }

    private DbCommand Command(string sql)
    {
        // Once the fallback exists, every command uses it with no transaction, and the original
        // transaction stays open until disposal.
        if (_fallback is not null)
        {
            var fb = _fallback.CreateCommand();
            fb.CommandText = sql;
            // The tables scan for minutes on a live SQL Server; the default 30-second limit killed the reader.
            fb.CommandTimeout = 0;
            return fb;
        }
        var cmd = _conn.CreateCommand();
        cmd.Transaction = _tx;
        cmd.CommandText = sql;
        cmd.CommandTimeout = 0;
        return cmd;
    }

    public async Task<(IReadOnlyList<string> Tables, IReadOnlyList<string> Objects)> ListTablesAsync(CancellationToken ct)
    {
        var sql = Provider switch
        {
            StorageProviderType.Postgres => "SELECT table_name, '' FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE'",
            StorageProviderType.SqlServer => "SELECT TABLE_NAME, '' FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_TYPE = 'BASE TABLE'",
            _ => "SELECT name, COALESCE(sql, '') FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'",
        };
        var all = new List<(string Name, string Sql)>();
        await using (var cmd = Command(sql))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                all.Add((r.GetString(0), r.IsDBNull(1) ? string.Empty : r.GetString(1)));
        // Only SQLite supplies definition text; the server queries select an empty string, so
        // nothing is classified as virtual there.
        var virtualTables = all.Where(t => t.Sql.StartsWith("CREATE VIRTUAL TABLE", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Name).ToList();
        var data = new List<string>();
        var objects = new List<string>();
        foreach (var (name, _) in all)
        {
            // Runtime tables, virtual tables and their shadow tables are kept apart from the data tables.
            var derived = RuntimeTables.Contains(name) || virtualTables.Any(v =>
                name.Equals(v, StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(v + "_", StringComparison.OrdinalIgnoreCase));
            (derived ? objects : data).Add(name);
        }
        // Ordinal sort gives the same table order on every run and machine, whatever the culture.
        return (data.OrderBy(t => t, StringComparer.Ordinal).ToList(), objects.OrderBy(t => t, StringComparer.Ordinal).ToList());
    }

    private string Quote(string table) => Provider == StorageProviderType.SqlServer
        ? $"[dbo].[{table.Replace("]", "]]")}]"
        : $"\"{table.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Quote an arbitrary object name — an enum type, a domain, a constraint, a swept owned
    /// table.
    /// </summary>
    public string QuoteIdentifier(string name) => Provider == StorageProviderType.SqlServer
        ? $"[{name.Replace("]", "]]")}]"
        : $"\"{name.Replace("\"", "\"\"")}\"";

    /// <summary>Quote a captured table name for an object definition or cast comparison.</summary>
    public string QuoteTable(string table) => Quote(table);

    /// <summary>
    /// A deterministic lower-case textual comparison form for any column.
    /// </summary>
    public string TextExpr(string quotedColumn) => Provider switch
    {
        StorageProviderType.Postgres => $"lower(CAST({quotedColumn} AS text))",
        StorageProviderType.SqlServer => $"LOWER(CAST({quotedColumn} AS nvarchar(450)))",
        _ => $"lower({quotedColumn})",
    };

    /// <summary>
    /// Error 3961 is a snapshot transaction failing on a table changed underneath it. The fallback
    /// is allowed once per snapshot and only when a connection string was kept.
    /// </summary>
    private bool CanBreakSnapshot(SqlException ex) =>
        ex.Number == 3961 && Provider == StorageProviderType.SqlServer && _fallback is null && _sqlServerConnectionString is not null;

    /// <summary>
    /// Tables read after this point come from a fresh connection with no transaction, so
    /// SnapshotBrokenAt names the first table outside the shared instant.
    /// </summary>
    private async Task BreakSnapshotAsync(string table, CancellationToken ct)
    {
        var fb = new SqlConnection(_sqlServerConnectionString!);
        await fb.OpenAsync(ct).ConfigureAwait(false);
        _fallback = fb;
        SnapshotBrokenAt = table;
    }

    /// <summary>
    /// Open a table reader, CommandBehavior.SequentialAccess. Sequential behavior is the precondition
    /// for GetStream on streaming-capable providers, allowing the archive writer to stream large blobs
    /// directly to their file without holding them in memory.
    /// </summary>
    public async Task<DbDataReader> OpenTableAsync(string table, CancellationToken ct, string? where = null)
    {
        // At most two attempts: the first may swap to the fallback connection; the second is not
        // filtered, so its SqlException propagates unchanged.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var cmd = Command("SELECT * FROM " + Quote(table) + (where is null ? string.Empty : " WHERE " + where));
            try
            {
                return await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct).ConfigureAwait(false);
            }
            catch (SqlException ex) when (attempt == 0 && CanBreakSnapshot(ex))
            {
                // The failed command belongs to the old transaction and is disposed before Command
                // switches to the fallback.
                await cmd.DisposeAsync().ConfigureAwait(false);
                await BreakSnapshotAsync(table, ct).ConfigureAwait(false);
                continue;
            }
        }
        // Unreachable: the retry either breaks the snapshot and opens the replacement, or
        // rethrows on its second iteration, so every exit from this method returns or throws.
        throw new InvalidOperationException("Backup table reader retry produced no result.");
    }

    // --- value normalization: one canonical JSON value per provider type ---

    /// <summary>
    /// Normalize a captured value to its canonical JSON form, one representation per value
    /// regardless of provider. Numbers use the invariant culture.
    /// </summary>
    public static void WriteValue(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null or DBNull: w.WriteNullValue(); break;
            case string s: w.WriteStringValue(s); break;
            case bool b: w.WriteBooleanValue(b); break;
            case long n: w.WriteNumberValue(n); break;
            case int n: w.WriteNumberValue(n); break;
            case short n: w.WriteNumberValue(n); break;
            case byte n: w.WriteNumberValue(n); break;
            case sbyte n: w.WriteNumberValue(n); break;
            case ushort n: w.WriteNumberValue(n); break;
            case uint n: w.WriteNumberValue(n); break;
            case ulong n: w.WriteNumberValue(n); break;
            case char c: w.WriteStringValue(c.ToString()); break;
            case DateOnly d: w.WriteStringValue(d.ToString("O", CultureInfo.InvariantCulture)); break;
            case TimeOnly t: w.WriteStringValue(t.ToString("O", CultureInfo.InvariantCulture)); break;
            // Bits become a string of '0'/'1' in index order, e.g. three bits true,false,true give
            // "101".
            case BitArray bits: w.WriteStringValue(string.Create(bits.Length, bits, static (span, b) =>
            {
                for (var i = 0; i < span.Length; i++) span[i] = b[i] ? '1' : '0';
            })); break;
            // This case runs before the generic array case, and it only matches values that
            // implement IDictionary, such as hstore maps.
            case IDictionary dict: w.WriteStringValue(HstoreText(dict)); break;
            // NaN and infinities cannot be JSON numbers; they pass the finite guards and reach the
            // default case as invariant strings such as "NaN".
            case double d when double.IsFinite(d): w.WriteNumberValue(d); break;
            case float f when float.IsFinite(f): w.WriteNumberValue(f); break;
            case decimal m: w.WriteNumberValue(m); break;
            case Guid g: w.WriteStringValue(g.ToString("D")); break;
            case DateTime dt: w.WriteStringValue(dt.ToString("O", CultureInfo.InvariantCulture)); break;
            case DateTimeOffset dto: w.WriteStringValue(dto.ToString("O", CultureInfo.InvariantCulture)); break;
            case TimeSpan ts: w.WriteStringValue(ts.ToString("c", CultureInfo.InvariantCulture)); break;
            // Bytes are wrapped as {"b64": ...} so a blob can be told apart from an ordinary
            // string value.
            case byte[] b: w.WriteStartObject(); w.WriteString("b64", Convert.ToBase64String(b)); w.WriteEndObject(); break;
            // Any other array becomes one JSON array of its canonical elements.
            case Array arr:
                w.WriteStartArray();
                foreach (var element in arr) WriteValue(w, element);
                w.WriteEndArray();
                break;
            // Any other type is written as its invariant-culture text; a null result becomes JSON
            // null.
            default: w.WriteStringValue(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }

    /// <summary>
    /// Serialize a dictionary in PostgreSQL <c>hstore</c> text syntax: every key and value a
    /// double-quoted string, NULL left bare, separated by a comma and space.
    /// </summary>
    public static string HstoreText(IDictionary dict)
    {
        // Only backslash and double quote are escaped. Example: a"b\ becomes "a\"b\\".
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
        var parts = new List<string>(dict.Count);
        foreach (DictionaryEntry entry in dict)
        {
            var key = Quote(Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty);
            // A NULL value stays unquoted, so it stays distinct from the string "NULL". Example:
            // a=>NULL versus a=>"NULL".
            parts.Add(entry.Value is null or DBNull ? key + "=>NULL" : key + "=>" + Quote(Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? string.Empty));
        }
        return string.Join(", ", parts);
    }

    /// <summary>Lower-case ordinal textual form for comparing values of differing provider types.</summary>
    public static string? Text(object? v) => v switch
    {
        null or DBNull => null,
        Guid g => g.ToString("D"),
        string s => s.ToLowerInvariant(),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)?.ToLowerInvariant(),
    };

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_tx is not null)
            {
                // The capture only read data; rollback ends the transaction, and a failure on a
                // read-only or dropped connection is ignored.
                try { await _tx.RollbackAsync().ConfigureAwait(false); }
                catch (Exception ex) when (ex is DbException or InvalidOperationException) { /* read-only (or gone) */ }
                await _tx.DisposeAsync().ConfigureAwait(false);
            }
            await _conn.DisposeAsync().ConfigureAwait(false);
            if (_fallback is not null)
                await _fallback.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The temp copy is removed even when closing the connections throws.
            if (_tempFile is not null) BackupTargetStores.TryDelete(_tempFile);
        }
    }

}
