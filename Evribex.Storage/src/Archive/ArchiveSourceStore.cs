/*
 * Keeps archive connector settings, archived mailboxes, sync-run history, per-mailbox dedup
 * entries and protected source secrets in one relational database, which is SQLite, PostgreSQL or
 * SQL Server depending on how the store was built. A factory picks the provider and captures a
 * delegate that opens connections, and each data method opens a fresh connection through it,
 * builds dialect-specific SQL text, binds values encoded by the P helpers and decodes results with
 * the Read helpers. The schema is created lazily, before the first query or write, by
 * InitializeAsync. Writes pass through WriteAsync, which on SQLite serializes them with a
 * semaphore, while reads open connections without it. Upserts and dedup claims pair a check with a
 * write and rely on unique indexes to settle races.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Domain;

namespace Evribex.Storage.Archive;

/// <summary>
/// Persistence for the mailbox archive: source connectors, archived mailboxes, sync
/// runs, the dedup index and source secret bundles.
/// </summary>
/// <remarks>Provider-neutral; every method runs against SQLite, PostgreSQL and SQL Server.
/// Timestamps are ISO-8601 text on SQLite, native timestamps elsewhere, read back as UTC.</remarks>
public sealed class ArchiveSourceStore
{
    /// <summary>
    /// Decides the SQL text, the column types and how values are encoded for every helper below.
    /// </summary>
    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Returns an already opened connection; every caller disposes it with await using.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    /// <summary>
    /// Null for the server providers; only ForSqliteFile supplies it. When present, it is held
    /// around schema creation and around every write.
    /// </summary>
    private readonly SemaphoreSlim? _sqliteWrite;
    /// <summary>
    /// Serializes schema creation only. It is always taken before _sqliteWrite, never after, so the
    /// two locks cannot be acquired in opposite orders.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path checks in InitializeAsync, OpenAsync and WriteAsync see a
    /// value set by another thread.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>
    /// Private; instances come only from Create or ForSqliteFile, which pass the semaphore only for
    /// SQLite.
    /// </summary>
    private ArchiveSourceStore(StorageProviderType dialect, Func<CancellationToken, Task<DbConnection>> open, SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    public StorageProviderType Dialect => _dialect;

    /// <summary>
    /// Reads the provider from options and captures a connection opener for it. The postgres
    /// factory is only called when PostgreSQL is selected.
    /// </summary>
    public static ArchiveSourceStore Create(IOptions<StorageOptions> options, Func<NpgsqlDataSource> postgres)
    {
        StorageOptions o = options.Value;
        switch (o.Provider)
        {
            case StorageProviderType.PostgreSql:
            {
                // The factory runs once here, and the resulting data source is captured and reused
                // for every open.
                NpgsqlDataSource ds = postgres();
                return new ArchiveSourceStore(StorageProviderType.PostgreSql,
                    async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false));
            }
            case StorageProviderType.SqlServer:
            {
                // A missing connection string fails at construction time rather than at the first
                // query.
                string cs = o.SqlServerConnectionString ?? throw new InvalidOperationException("Storage:SqlServerConnectionString is required for SQL Server.");
                return new ArchiveSourceStore(StorageProviderType.SqlServer, async ct =>
                {
                    // A new SqlConnection is built from the captured string on each open.
                    SqlConnection c = new(cs);
                    await c.OpenAsync(ct).ConfigureAwait(false);
                    return c;
                });
            }
            // Covers Sqlite and any provider value not matched above.
            default:
            {
                // A relative DataDirectory resolves against the process working directory. The
                // directory is created if needed before the file path is built.
                string fullDir = Path.GetFullPath(o.DataDirectory);
                Directory.CreateDirectory(fullDir);
                return ForSqliteFile(Path.Combine(fullDir, "evribex.db"));
            }
        }
    }

    /// <summary>A SQLite-backed store over the given database file (tests and direct use).</summary>
    public static ArchiveSourceStore ForSqliteFile(string path)
    {
        // The normalized path is passed both to the write-lock lookup and to the opener, so the
        // two are resolved from the same path string.
        string fullPath = Sqlite.SqliteConnectionManager.NormalizePath(path);
        string conn = Sqlite.SqliteConnectionManager.BuildConnectionString(fullPath);
        SemaphoreSlim sem = Sqlite.SqliteConnectionManager.GetWriteLock(fullPath);
        // The semaphore from GetWriteLock becomes _sqliteWrite, so this store serializes its
        // SQLite writes through it.
        return new ArchiveSourceStore(StorageProviderType.Sqlite, async ct =>
            await Sqlite.SqliteConnectionManager.OpenAsync(fullPath, conn, ct).ConfigureAwait(false), sem);
    }

    // ---------- value marshalling ----------

    private object P(Guid g) => _dialect == StorageProviderType.Sqlite ? g.ToString("D") : g;
    /// <summary>
    /// A null Guid becomes DBNull; a present one uses the same encoding as the non-null overload,
    /// which is "D" text on SQLite and a native Guid elsewhere.
    /// </summary>
    private object P(Guid? g) => g.HasValue ? P(g.Value) : DBNull.Value;
    private object P(DateTimeOffset t) => _dialect == StorageProviderType.Sqlite
        ? t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
        : t.ToUniversalTime();
    private object P(DateTimeOffset? t) => t.HasValue ? P(t.Value) : DBNull.Value;
    /// <summary>
    /// Null strings become DBNull. Cmd would also map null to DBNull, so this only makes the intent
    /// explicit.
    /// </summary>
    private static object PS(string? s) => s ?? (object)DBNull.Value;
    /// <summary>
    /// Booleans are stored as 1 or 0 on every provider, which lets the queries filter with enabled
    /// = 1 and is_system = 0 in the same text for all dialects.
    /// </summary>
    private static object PB(bool b) => b ? 1 : 0;
    /// <summary>
    /// Null ints become DBNull, so the nullable retention_days column stays NULL rather than 0.
    /// </summary>
    private static object PI(int? i) => i ?? (object)DBNull.Value;

    /// <summary>
    /// Accepts a native Guid (PostgreSQL and SQL Server) or text (SQLite). Any other value,
    /// including DBNull, yields Guid.Empty instead of throwing.
    /// </summary>
    private static Guid ReadGuid(object v) => v switch
    {
        Guid g => g,
        string s => Guid.Parse(s),
        _ => Guid.Empty
    };
    /// <summary>
    /// Keeps NULL as null; a non-null value goes through ReadGuid.
    /// </summary>
    private static Guid? ReadGuidN(object v) => v is DBNull || v is null ? null : ReadGuid(v);
    /// <summary>
    /// Every branch returns UTC. A DateTime is tagged as UTC without shifting it. A string without
    /// an offset is assumed to be UTC, while a string with an offset such as "+02:00" is moved two
    /// hours back to UTC. Unrecognized values fall back to the Unix epoch.
    /// </summary>
    private static DateTimeOffset ReadTime(object v) => v switch
    {
        DateTimeOffset t => t.ToUniversalTime(),
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal).ToUniversalTime(),
        _ => DateTimeOffset.UnixEpoch
    };
    /// <summary>
    /// NULL stays null; anything else is read through ReadTime and so comes back in UTC.
    /// </summary>
    private static DateTimeOffset? ReadTimeN(object v) => v is DBNull || v is null ? null : ReadTime(v);
    /// <summary>
    /// Non-string values are formatted with the invariant culture, so a numeric column read here
    /// gives the same text on every machine.
    /// </summary>
    private static string? ReadStrN(object v) => v is DBNull || v is null
        ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns NULL into an empty string, so non-nullable record properties never receive null.
    /// </summary>
    private static string ReadStr(object v) => ReadStrN(v) ?? string.Empty;
    /// <summary>
    /// NULL reads as 0. Provider integer types (a long on SQLite, an int elsewhere) are all
    /// converted to Int32.
    /// </summary>
    private static int ReadInt(object v) => v is DBNull || v is null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Same conversion as ReadInt, except that NULL stays null so optional columns like
    /// retention_days round-trip as absent.
    /// </summary>
    private static int? ReadIntN(object v) => v is DBNull or null ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Used for the BIGINT counters; NULL reads as 0.
    /// </summary>
    private static long ReadLong(object v) => v is DBNull || v is null ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// A real bool is returned as is. Any other non-null value, such as SQLite's long 1 or SQL
    /// Server's int 0, is converted to Int64 and compared with zero. NULL and DBNull read as false.
    /// </summary>
    private static bool ReadBool(object v) => v is not DBNull and not null && v is not bool b
        ? Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 : v is not DBNull and not null && (bool)v;

    /// <summary>
    /// Reports whether paramName appears in sql as a whole token, so Cmd binds only the parameters
    /// the statement uses. Only the character after each hit is checked.
    /// </summary>
    private static bool ContainsSqlParameter(string sql, string paramName)
    {
        if (string.IsNullOrEmpty(paramName))
        {
            return false;
        }

        // The loop bound stops searching once fewer characters remain than the name has, since no
        // further hit is possible.
        for (int offset = 0; offset <= sql.Length - paramName.Length;)
        {
            int hit = sql.IndexOf(paramName, offset, StringComparison.Ordinal);
            if (hit < 0)
            {
                return false;
            }

            int end = hit + paramName.Length;
            // A hit counts only if the name ends the text or is followed by a character that
            // cannot continue an identifier. For example, in "NOT IN (@k10, @k1)", searching for
            // "@k1" first finds "@k10", where '0' follows, and so continues to the later "@k1",
            // which is followed by ')'.
            if (end == sql.Length || !IsSqlIdentChar(sql[end]))
            {
                return true;
            }

            // Resumes the search just past the rejected hit, so each occurrence is examined once.
            offset = end;
        }

        return false;
    }

    /// <summary>
    /// Only ASCII letters, digits and underscore are treated as identifier characters.
    /// </summary>
    private static bool IsSqlIdentChar(char c) =>
        (c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c == '_';

    private static DbCommand Cmd(DbConnection c, DbTransaction? tx, string sql,
        IEnumerable<(string Name, object? Value)> ps)
    {
        DbCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach ((string name, object? value) in ps)
        {
            // Binding an unused parameter can fail on some providers, so parameters the text never
            // names are skipped.
            if (!ContainsSqlParameter(sql, name))
            {
                continue;
            }

            DbParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            // A null value becomes DBNull because providers reject a parameter whose value is
            // null.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        return cmd;
    }

    // ---------- schema ----------

    /// <summary>Idempotent; also invoked lazily before first use.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Fast path: once the schema exists, no lock is taken.
        if (_initialized)
        {
            return;
        }

        // Concurrent first callers queue here so that only one of them runs the DDL.
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A caller that waited behind a successful initializer sees the flag set and returns
            // without re-running the statements.
            if (_initialized)
            {
                return;
            }

            // On SQLite the DDL is a write, so it takes the same semaphore as WriteAsync. This is
            // why WriteAsync must finish initializing before taking the semaphore itself.
            if (_sqliteWrite is not null)
            {
                await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
            }

            try
            {
                // All statements run on one connection, in the order SchemaStatements yields them,
                // so each table exists before its indexes.
                await using DbConnection c = await _open(ct).ConfigureAwait(false);
                foreach (string sql in SchemaStatements())
                {
                    await using DbCommand cmd = Cmd(c, null, sql, []);
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Set only after every statement succeeded. A failure leaves the flag false, and
                // the next call retries the whole idempotent sequence.
                _initialized = true;
            }
            finally
            {
                // Released on both success and failure; _initLock is released after it, in the
                // outer finally.
                _sqliteWrite?.Release();
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    private IEnumerable<string> SchemaStatements()
    {
        (string G, string Ts, string X, string I, string L) = _dialect switch
        {
            StorageProviderType.PostgreSql => ("UUID", "TIMESTAMPTZ", "TEXT", "INTEGER", "BIGINT"),
            StorageProviderType.SqlServer => ("UNIQUEIDENTIFIER", "DATETIMEOFFSET", "NVARCHAR(MAX)", "INT", "BIGINT"),
            _ => ("TEXT", "TEXT", "TEXT", "INTEGER", "INTEGER")
        };

        // Update and insert paths for sources read and write these columns in the same order as
        // SourceCols and MapSource.
        yield return Table("archive_sources",
            $"id {G} NOT NULL PRIMARY KEY, tenant_id {G} NOT NULL, kind {V(32)} NOT NULL, name {V(200)} NOT NULL, enabled {I} NOT NULL, " +
            $"settings_json {X} NOT NULL, retention_days {I} NULL, lock_mode {I} NOT NULL, legal_hold {I} NOT NULL, schedule_minutes {I} NOT NULL, " +
            $"auto_discover {I} NOT NULL, journal_address {V(320)} NULL, last_run_utc {Ts} NULL, last_status {V(32)} NULL, last_error {X} NULL, " +
            $"consecutive_failures {I} NOT NULL, created_at_utc {Ts} NOT NULL, updated_at_utc {Ts} NOT NULL");
        yield return Index("ix_arch_src_tenant", "archive_sources", "tenant_id");
        yield return Index("ix_arch_src_journal", "archive_sources", "journal_address");

        yield return Table("archived_mailboxes",
            $"id {G} NOT NULL PRIMARY KEY, source_id {G} NOT NULL, tenant_id {G} NOT NULL, external_id {V(400)} NOT NULL, address {V(320)} NOT NULL, " +
            $"display_name {V(400)} NULL, enabled {I} NOT NULL, is_system {I} NOT NULL, principal_id {G} NULL, sync_cursor {X} NULL, " +
            $"last_sync_utc {Ts} NULL, next_sync_utc {Ts} NULL, last_status {V(32)} NULL, last_error {X} NULL, consecutive_failures {I} NOT NULL, " +
            $"stored_count {L} NOT NULL, duplicate_count {L} NOT NULL, rejected_count {L} NOT NULL, stored_bytes {L} NOT NULL, " +
            $"created_at_utc {Ts} NOT NULL, updated_at_utc {Ts} NOT NULL");
        // At most one row per (source_id, external_id). UpsertMailboxAsync turns a violation of
        // this index into a false result.
        yield return UniqueIndex("ux_arch_mbx_ext", "archived_mailboxes", "source_id, external_id");
        yield return Index("ix_arch_mbx_tenant", "archived_mailboxes", "tenant_id");
        yield return Index("ix_arch_mbx_principal", "archived_mailboxes", "principal_id");
        // Supports the filter and sort in ListDueMailboxesAsync: enabled rows, ordered by
        // next_sync_utc.
        yield return Index("ix_arch_mbx_due", "archived_mailboxes", "enabled, next_sync_utc");

        yield return Table("archive_sync_runs",
            $"id {G} NOT NULL PRIMARY KEY, source_id {G} NOT NULL, mailbox_id {G} NULL, tenant_id {G} NOT NULL, run_trigger {V(32)} NOT NULL, " +
            $"started_utc {Ts} NOT NULL, finished_utc {Ts} NULL, status {V(32)} NOT NULL, stored {I} NOT NULL, duplicates {I} NOT NULL, " +
            $"rejected {I} NOT NULL, warning {X} NULL, error {X} NULL, node {V(128)} NOT NULL");
        yield return Index("ix_arch_runs_src", "archive_sync_runs", "source_id, started_utc");
        yield return Index("ix_arch_runs_mbx", "archive_sync_runs", "mailbox_id, started_utc");

        // The composite primary key gives each mailbox at most one row per content hash. This key
        // is what TryClaimItemAsync relies on to settle concurrent claims of the same message.
        yield return Table("archive_items",
            $"mailbox_id {G} NOT NULL, sha256 {V(64)} NOT NULL, message_id_hash {V(64)} NULL, message_row_id {G} NULL, source_id {G} NOT NULL, " +
            $"tenant_id {G} NOT NULL, external_message_id {V(400)} NULL, envelope_json {X} NULL, archived_at_utc {Ts} NOT NULL, " +
            "PRIMARY KEY (mailbox_id, sha256)");
        // The filter lets any number of rows have a NULL message_id_hash, while a non-null hash is
        // unique within a mailbox.
        yield return UniqueIndex("ux_arch_items_msgid", "archive_items", "mailbox_id, message_id_hash", "message_id_hash IS NOT NULL");
        yield return Index("ix_arch_items_src", "archive_items", "source_id, sha256");
        yield return Index("ix_arch_items_row", "archive_items", "message_row_id");

        // One row per (source_id, name); SetSecretAsync updates the row when it exists and inserts
        // it otherwise.
        yield return Table("archive_source_secrets",
            $"source_id {G} NOT NULL, name {V(100)} NOT NULL, protected_value {X} NOT NULL, updated_at_utc {Ts} NOT NULL, " +
            "PRIMARY KEY (source_id, name)");
    }

    /// <summary>
    /// SQL Server has no CREATE TABLE IF NOT EXISTS, so its form checks OBJECT_ID first and
    /// qualifies the name with the dbo schema.
    /// </summary>
    private string Table(string name, string columns) => _dialect != StorageProviderType.SqlServer
        ? $"CREATE TABLE IF NOT EXISTS {name} ({columns})"
        : $"IF OBJECT_ID(N'dbo.{name}', N'U') IS NULL CREATE TABLE dbo.{name} ({columns})";

    /// <summary>
    /// On SQL Server the index is looked up in sys.indexes by name and table before it is created.
    /// </summary>
    private string Index(string name, string table, string columns) => _dialect != StorageProviderType.SqlServer
        ? $"CREATE INDEX IF NOT EXISTS {name} ON {table} ({columns})"
        : $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) CREATE INDEX {name} ON dbo.{table} ({columns})";

    /// <summary>
    /// The optional filter is appended to both forms, so the index is partial on SQLite and
    /// PostgreSQL and filtered on SQL Server.
    /// </summary>
    private string UniqueIndex(string name, string table, string columns, string? where = null) =>
        _dialect != StorageProviderType.SqlServer
            ? $"CREATE UNIQUE INDEX IF NOT EXISTS {name} ON {table} ({columns}){(where is null ? "" : " WHERE " + where)}"
            : $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) CREATE UNIQUE INDEX {name} ON dbo.{table} ({columns}){(where is null ? "" : " WHERE " + where)}";

    /// <summary>True for a unique-constraint violation on any supported provider.</summary>
    public static bool IsUniqueViolation(Exception ex) => ex switch
    {
        SqliteException se => se.SqliteErrorCode == 19,
        PostgresException pe => pe.SqlState == "23505",
        SqlException sx => sx.Number is 2601 or 2627,
        _ => false
    };

    /// <summary>
    /// Only SQL Server gets the dbo prefix, matching the schema statements; other dialects use the
    /// bare name.
    /// </summary>
    private string T(string table) => _dialect == StorageProviderType.SqlServer ? "dbo." + table : table;
    /// <summary>
    /// Exactly one of Top and Limit produces text for a given dialect, so row-limited queries call
    /// both, Top before the column list and Limit at the end.
    /// </summary>
    private string Top(int n) => _dialect == StorageProviderType.SqlServer ? $"TOP ({n}) " : string.Empty;
    /// <summary>
    /// n is an int formatted into the text, so no string input reaches this part of the SQL.
    /// </summary>
    private string Limit(int n) => _dialect != StorageProviderType.SqlServer ? $" LIMIT {n}" : string.Empty;

    /// <summary>
    /// Used for reads. It ensures the schema exists but does not take the SQLite write semaphore.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        return await _open(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Initialization happens before the semaphore is taken. InitializeAsync acquires the same
    /// non-reentrant SemaphoreSlim, so reversing the order would make the first write wait on
    /// itself.
    /// </summary>
    private async Task<T> WriteAsync<T>(Func<DbConnection, Task<T>> work, CancellationToken ct)
    {
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        if (_sqliteWrite is not null)
        {
            await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            // The connection is opened and disposed inside the locked region, so on SQLite a
            // write's connection never outlives the lock.
            await using DbConnection c = await _open(ct).ConfigureAwait(false);
            return await work(c).ConfigureAwait(false);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>
    /// Returns the affected row count, which ScheduleMailboxesAsync and PurgeRunsAsync pass back to
    /// their callers.
    /// </summary>
    private Task<int> ExecAsync(string sql, IEnumerable<(string Name, object? Value)> ps, CancellationToken ct) =>
        WriteAsync(async c =>
        {
            await using DbCommand cmd = Cmd(c, null, sql, ps);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Reads every row into a list before the reader and connection are disposed, so callers never
    /// hold an open reader.
    /// </summary>
    private async Task<List<T>> QueryAsync<T>(string sql, IEnumerable<(string Name, object? Value)> ps,
        Func<DbDataReader, T> map, CancellationToken ct)
    {
        await using DbConnection c = await OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand cmd = Cmd(c, null, sql, ps);
        await using DbDataReader r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        List<T> list = new();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(map(r));
        }

        return list;
    }

    /// <summary>Portable update-then-insert (no native upsert).</summary>
    private Task UpsertAsync(string update, string insert,
        IEnumerable<(string Name, object? Value)> ps, CancellationToken ct) =>
        WriteAsync(async c =>
        {
            // Materialized once because the parameter sequence is enumerated twice, once for each
            // command.
            List<(string Name, object? Value)> p = ps.ToList();
            await using DbTransaction tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            await using (DbCommand u = Cmd(c, tx, update, p))
            {
                int n = await u.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // The INSERT runs only when the UPDATE matched no row, inside the same
                // transaction. If a concurrent writer inserts the same key first, the INSERT
                // raises a unique violation that propagates to the caller.
                if (n == 0)
                {
                    await using DbCommand i = Cmd(c, tx, insert, p);
                    await i.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }

            // Both statements commit together. If either one throws, the transaction is disposed
            // without a commit and neither takes effect.
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct);

    // ---------- sources ----------

    private const string SourceCols =
        "id, tenant_id, kind, name, enabled, settings_json, retention_days, lock_mode, legal_hold, schedule_minutes, auto_discover, " +
        "journal_address, last_run_utc, last_status, last_error, consecutive_failures, created_at_utc, updated_at_utc";

    /// <summary>
    /// Columns are read by position, so the ordinals must match the order in SourceCols. A NULL
    /// settings_json comes back as "{}".
    /// </summary>
    private static ArchiveSourceRecord MapSource(DbDataReader r) => new()
    {
        Id = ReadGuid(r[0]), TenantId = ReadGuid(r[1]), Kind = ReadStr(r[2]), Name = ReadStr(r[3]), Enabled = ReadBool(r[4]),
        SettingsJson = ReadStrN(r[5]) ?? "{}", RetentionDays = ReadIntN(r[6]), LockMode = (BlobLockMode)ReadInt(r[7]),
        LegalHold = ReadBool(r[8]), ScheduleMinutes = ReadInt(r[9]), AutoDiscover = ReadBool(r[10]),
        JournalAddress = ReadStrN(r[11]), LastRunUtc = ReadTimeN(r[12]), LastStatus = ReadStrN(r[13]), LastError = ReadStrN(r[14]),
        ConsecutiveFailures = ReadInt(r[15]), CreatedAtUtc = ReadTime(r[16]), UpdatedAtUtc = ReadTime(r[17])
    };

    /// <summary>
    /// The UPDATE changes only the editable settings. Tenant, kind, last-run fields, the failure
    /// count and the creation time are written only by the INSERT, and the run fields are later
    /// changed through UpdateSourceRunAsync.
    /// </summary>
    public Task UpsertSourceAsync(ArchiveSourceRecord s, CancellationToken ct = default)
    {
        // Sets the timestamp on the caller's record object as well as in the row.
        s.UpdatedAtUtc = DateTimeOffset.UtcNow;
        List<(string, object?)> ps = new()
        {
            ("@id", P(s.Id)), ("@tenant", P(s.TenantId)), ("@kind", s.Kind), ("@name", s.Name), ("@enabled", PB(s.Enabled)),
            ("@settings", s.SettingsJson ?? "{}"), ("@ret", PI(s.RetentionDays)), ("@lock", (int)s.LockMode),
            ("@hold", PB(s.LegalHold)), ("@sched", s.ScheduleMinutes), ("@auto", PB(s.AutoDiscover)),
            ("@journal", PS(s.JournalAddress)), ("@lastRun", P(s.LastRunUtc)), ("@lastStatus", PS(s.LastStatus)),
            ("@lastError", PS(s.LastError)), ("@fails", s.ConsecutiveFailures), ("@created", P(s.CreatedAtUtc)), ("@updated", P(s.UpdatedAtUtc))
        };

        // A source id already in the table updates that row; a new id is inserted with every
        // column.
        return UpsertAsync(
            $"UPDATE {T("archive_sources")} SET name = @name, enabled = @enabled, settings_json = @settings, retention_days = @ret, " +
            "lock_mode = @lock, legal_hold = @hold, schedule_minutes = @sched, auto_discover = @auto, journal_address = @journal, updated_at_utc = @updated WHERE id = @id",
            $"INSERT INTO {T("archive_sources")} ({SourceCols}) VALUES (@id, @tenant, @kind, @name, @enabled, @settings, @ret, @lock, @hold, @sched, @auto, @journal, @lastRun, @lastStatus, @lastError, @fails, @created, @updated)",
            ps, ct);
    }

    /// <summary>
    /// Returns null when no row matches.
    /// </summary>
    public async Task<ArchiveSourceRecord?> GetSourceAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync($"SELECT {SourceCols} FROM {T("archive_sources")} WHERE id = @id", [("@id", P(id))], MapSource, ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Both filters are optional. The placeholder WHERE 1 = 1 lets each filter append its own AND
    /// clause. Results are ordered by name, with id breaking ties so the order is stable.
    /// </summary>
    public Task<List<ArchiveSourceRecord>> ListSourcesAsync(Guid? tenantId = null, string? kind = null, CancellationToken ct = default)
    {
        List<(string, object?)> ps = [];
        string where = " WHERE 1 = 1";
        if (tenantId is not null)
        {
            where += " AND tenant_id = @t";
            ps.Add(("@t", P(tenantId.Value)));
        }

        if (kind is not null)
        {
            where += " AND kind = @k";
            ps.Add(("@k", kind));
        }

        return QueryAsync(
            $"SELECT {SourceCols} FROM {T("archive_sources")}{where} ORDER BY name, id", ps, MapSource, ct);
    }

    /// <summary>
    /// A null status is turned into DBNull by Cmd, so it does not need PS here.
    /// </summary>
    public Task UpdateSourceRunAsync(Guid id, DateTimeOffset lastRunUtc, string? status, string? error,
        int consecutiveFailures, CancellationToken ct = default) =>
        ExecAsync(
            $"UPDATE {T("archive_sources")} SET last_run_utc = @run, last_status = @status, last_error = @err, consecutive_failures = @fails WHERE id = @id",
            [("@id", P(id)), ("@run", P(lastRunUtc)), ("@status", status), ("@err", PS(error)), ("@fails", consecutiveFailures)],
            ct);

    /// <summary>
    /// All rows belonging to the source are removed in one transaction: child tables first, then
    /// the source row. Blob data referenced by the items is not touched here.
    /// </summary>
    public Task DeleteSourceAsync(Guid id, CancellationToken ct = default) => WriteAsync(async c =>
    {
        await using DbTransaction tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
        // Child tables are matched on source_id, so items and runs of every mailbox of the source
        // are removed as well.
        string[] tables = ["archive_source_secrets", "archive_sync_runs", "archive_items", "archived_mailboxes"];
        foreach (string table in tables)
        {
            await using DbCommand cmd = Cmd(c, tx, $"DELETE FROM {T(table)} WHERE source_id = @id", [("@id", P(id))]);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Removed last, in the same transaction, so a failure part way through leaves the source
        // and all its rows in place.
        await using DbCommand del = Cmd(c, tx, $"DELETE FROM {T("archive_sources")} WHERE id = @id", [("@id", P(id))]);
        await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return 0;
    }, ct);

    // ---------- mailboxes ----------

    private const string MailboxCols =
        "id, source_id, tenant_id, external_id, address, display_name, enabled, is_system, principal_id, sync_cursor, last_sync_utc, next_sync_utc, " +
        "last_status, last_error, consecutive_failures, stored_count, duplicate_count, rejected_count, stored_bytes, created_at_utc, updated_at_utc";

    /// <summary>
    /// Positional read that must follow the order in MailboxCols; ListDueMailboxesAsync reuses it
    /// for its prefixed column list.
    /// </summary>
    private static ArchivedMailboxRecord MapMailbox(DbDataReader r) => new()
    {
        Id = ReadGuid(r[0]), SourceId = ReadGuid(r[1]), TenantId = ReadGuid(r[2]), ExternalId = ReadStr(r[3]),
        Address = ReadStr(r[4]), DisplayName = ReadStrN(r[5]), Enabled = ReadBool(r[6]), IsSystem = ReadBool(r[7]),
        PrincipalId = ReadGuidN(r[8]), Cursor = ReadStrN(r[9]), LastSyncUtc = ReadTimeN(r[10]), NextSyncUtc = ReadTimeN(r[11]),
        LastStatus = ReadStrN(r[12]), LastError = ReadStrN(r[13]), ConsecutiveFailures = ReadInt(r[14]),
        StoredCount = ReadLong(r[15]), DuplicateCount = ReadLong(r[16]), RejectedCount = ReadLong(r[17]), StoredBytes = ReadLong(r[18]),
        CreatedAtUtc = ReadTime(r[19]), UpdatedAtUtc = ReadTime(r[20])
    };

    /// <returns>False when a (source, external id) row already exists under another id.</returns>
    public async Task<bool> UpsertMailboxAsync(ArchivedMailboxRecord m, CancellationToken ct = default)
    {
        // Stamped on the caller's object before the write, just as in UpsertSourceAsync.
        m.UpdatedAtUtc = DateTimeOffset.UtcNow;
        List<(string, object?)> ps = new()
        {
            ("@id", P(m.Id)), ("@src", P(m.SourceId)), ("@tenant", P(m.TenantId)), ("@ext", m.ExternalId), ("@addr", m.Address),
            ("@dn", PS(m.DisplayName)), ("@enabled", PB(m.Enabled)), ("@sys", PB(m.IsSystem)), ("@pid", P(m.PrincipalId)),
            ("@cursor", PS(m.Cursor)), ("@last", P(m.LastSyncUtc)), ("@next", P(m.NextSyncUtc)), ("@status", PS(m.LastStatus)),
            ("@err", PS(m.LastError)), ("@fails", m.ConsecutiveFailures), ("@stored", m.StoredCount), ("@dups", m.DuplicateCount),
            ("@rej", m.RejectedCount), ("@bytes", m.StoredBytes), ("@created", P(m.CreatedAtUtc)), ("@updated", P(m.UpdatedAtUtc))
        };

        // The UPDATE changes only the address, display name, enabled flag and principal. Sync
        // state and counters are written only by the INSERT, and afterwards through
        // UpdateMailboxSyncAsync and AddMailboxCountsAsync.
        try
        {
            await UpsertAsync(
                $"UPDATE {T("archived_mailboxes")} SET address = @addr, display_name = @dn, enabled = @enabled, principal_id = @pid, updated_at_utc = @updated WHERE id = @id",
                $"INSERT INTO {T("archived_mailboxes")} ({MailboxCols}) VALUES (@id, @src, @tenant, @ext, @addr, @dn, @enabled, @sys, @pid, @cursor, @last, @next, @status, @err, @fails, @stored, @dups, @rej, @bytes, @created, @updated)",
                ps, ct).ConfigureAwait(false);
            return true;
        }
        catch (DbException ex) when (IsUniqueViolation(ex))
        {
            // Any unique violation reports false, most directly a new id whose (source, external
            // id) pair is already taken. Other database errors still propagate.
            return false;
        }
    }

    public async Task<ArchivedMailboxRecord?> GetMailboxAsync(Guid id, CancellationToken ct = default) =>
        (await QueryAsync($"SELECT {MailboxCols} FROM {T("archived_mailboxes")} WHERE id = @id", [("@id", P(id))], MapMailbox, ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Matches the unique pair from ux_arch_mbx_ext, so at most one row is returned.
    /// </summary>
    public async Task<ArchivedMailboxRecord?> GetMailboxByExternalIdAsync(Guid sourceId, string externalId, CancellationToken ct = default) =>
        (await QueryAsync($"SELECT {MailboxCols} FROM {T("archived_mailboxes")} WHERE source_id = @s AND external_id = @e",
            [("@s", P(sourceId)), ("@e", externalId)], MapMailbox, ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// principal_id has a non-unique index; if several rows share a principal, the first returned
    /// row is used.
    /// </summary>
    public async Task<ArchivedMailboxRecord?> GetMailboxByPrincipalAsync(Guid principalId, CancellationToken ct = default) =>
        (await QueryAsync($"SELECT {MailboxCols} FROM {T("archived_mailboxes")} WHERE principal_id = @p", [("@p", P(principalId))], MapMailbox, ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Either filter may be omitted; with both null, every mailbox is listed, ordered by address
    /// and then id.
    /// </summary>
    public Task<List<ArchivedMailboxRecord>> ListMailboxesAsync(Guid? sourceId = null, Guid? tenantId = null, CancellationToken ct = default)
    {
        List<(string, object?)> ps = [];
        string where = " WHERE 1 = 1";
        if (sourceId is not null)
        {
            where += " AND source_id = @s";
            ps.Add(("@s", P(sourceId.Value)));
        }

        if (tenantId is not null)
        {
            where += " AND tenant_id = @t";
            ps.Add(("@t", P(tenantId.Value)));
        }

        return QueryAsync(
            $"SELECT {MailboxCols} FROM {T("archived_mailboxes")}{where} ORDER BY address, id", ps, MapMailbox, ct);
    }

    /// <summary>The licensed-mailbox count (system principal excluded, enabled only).</summary>
    public async Task<int> CountLicensedMailboxesAsync(CancellationToken ct = default)
    {
        // A read, so the SQLite write semaphore is not taken.
        await using DbConnection c = await OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand cmd = Cmd(c, null,
            $"SELECT COUNT(*) FROM {T("archived_mailboxes")} WHERE enabled = 1 AND is_system = 0", []);
        object? n = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) comes back as a long or an int depending on the provider, and Convert handles
        // both.
        return Convert.ToInt32(n, CultureInfo.InvariantCulture);
    }

    /// <summary>Mailboxes to sync now — enabled, not the system principal, on an enabled
    /// source whose connector kind is not excluded, and overdue.</summary>
    public Task<List<ArchivedMailboxRecord>> ListDueMailboxesAsync(DateTimeOffset now, int limit,
        IReadOnlyCollection<string> excludeKinds, CancellationToken ct = default)
    {
        // Each excluded kind gets its own numbered placeholder. For the kinds {"a", "b"}, the
        // clause becomes "NOT IN (@k0, @k1)" with @k0 = "a" and @k1 = "b". An empty collection
        // adds no clause.
        List<(string, object?)> ps = [("@now", P(now))];
        string kinds = string.Empty;
        int i = 0;
        foreach (string k in excludeKinds)
        {
            // The numbering keeps names distinct, and ContainsSqlParameter's token check keeps
            // "@k1" from matching inside "@k10".
            kinds += (kinds.Length == 0 ? "" : ", ") + "@k" + i;
            ps.Add(("@k" + i, k));
            i++;
        }

        // Prefixes each mailbox column with "m." because both joined tables have id, tenant_id,
        // enabled and other shared names. This relies on MailboxCols being separated by exactly ",
        // ".
        string cols = string.Join(", ", MailboxCols.Split(", ").Select(c => "m." + c));
        // A NULL next_sync_utc counts as due. On ascending sort, SQLite and SQL Server place NULLs
        // first and PostgreSQL places them last, so never-scheduled mailboxes come first or last
        // depending on the provider.
        string sql =
            $"SELECT {Top(limit)}{cols} FROM {T("archived_mailboxes")} m JOIN {T("archive_sources")} s ON s.id = m.source_id " +
            "WHERE m.enabled = 1 AND m.is_system = 0 AND s.enabled = 1 AND (m.next_sync_utc IS NULL OR m.next_sync_utc <= @now)" +
            (kinds.Length > 0 ? " AND s.kind NOT IN (" + kinds + ")" : string.Empty) +
            " ORDER BY m.next_sync_utc, m.id" + Limit(limit);
        return QueryAsync(sql, ps, MapMailbox, ct);
    }

    /// <summary>
    /// Replaces all sync-state fields at once, including nulls, so a null cursor clears the stored
    /// cursor. updated_at_utc is taken from the clock rather than from the state.
    /// </summary>
    public Task UpdateMailboxSyncAsync(Guid id, ArchivedMailboxSyncState s, CancellationToken ct = default) =>
        ExecAsync(
            $"UPDATE {T("archived_mailboxes")} SET sync_cursor = @cursor, last_sync_utc = @last, next_sync_utc = @next, last_status = @status, last_error = @err, consecutive_failures = @fails, updated_at_utc = @upd WHERE id = @id",
            [("@id", P(id)), ("@cursor", PS(s.Cursor)), ("@last", P(s.LastSyncUtc)), ("@next", P(s.NextSyncUtc)), ("@status", PS(s.LastStatus)), ("@err", PS(s.LastError)), ("@fails", s.ConsecutiveFailures), ("@upd", P(DateTimeOffset.UtcNow))],
            ct);

    /// <summary>Makes mailboxes due at <paramref name="nextSyncUtc"/> — the queued-sync /
    /// force-sync mechanism. Pass a mailbox id to target one mailbox; null targets every
    /// enabled mailbox of the source.</summary>
    public Task<int> ScheduleMailboxesAsync(Guid sourceId, Guid? mailboxId, DateTimeOffset nextSyncUtc, CancellationToken ct = default)
    {
        // With a mailbox id the update narrows to that row. Disabled mailboxes are never
        // rescheduled, even when targeted by id.
        string where = mailboxId is null ? string.Empty : " AND id = @m";
        List<(string, object?)> ps =
        [
            ("@next", P(nextSyncUtc)), ("@s", P(sourceId))
        ];
        if (mailboxId is not null)
        {
            ps.Add(("@m", P(mailboxId.Value)));
        }

        // The returned count is 0 when the mailbox is disabled, belongs to another source or does
        // not exist.
        return ExecAsync(
            $"UPDATE {T("archived_mailboxes")} SET next_sync_utc = @next WHERE source_id = @s AND enabled = 1" + where, ps, ct);
    }

    /// <summary>
    /// Increments are applied inside SQL, so concurrent calls add up rather than overwrite each
    /// other. The int counts are widened to long to match the BIGINT columns.
    /// </summary>
    public Task AddMailboxCountsAsync(Guid id, int stored, int duplicates, int rejected, long bytes, CancellationToken ct = default) =>
        ExecAsync(
            $"UPDATE {T("archived_mailboxes")} SET stored_count = stored_count + @st, duplicate_count = duplicate_count + @du, rejected_count = rejected_count + @re, stored_bytes = stored_bytes + @by WHERE id = @id",
            [("@id", P(id)), ("@st", (long)stored), ("@du", (long)duplicates), ("@re", (long)rejected), ("@by", bytes)],
            ct);

    // ---------- runs ----------

    private const string RunCols =
        "id, source_id, mailbox_id, tenant_id, run_trigger, started_utc, finished_utc, status, stored, duplicates, rejected, warning, error, node";

    /// <summary>
    /// Reads positions 0 to 13 in RunCols order; a NULL mailbox_id means a source-level run.
    /// </summary>
    private static ArchiveSyncRunRecord MapRun(DbDataReader r) => new()
    {
        Id = ReadGuid(r[0]), SourceId = ReadGuid(r[1]), MailboxId = ReadGuidN(r[2]), TenantId = ReadGuid(r[3]), Trigger = ReadStr(r[4]),
        StartedUtc = ReadTime(r[5]), FinishedUtc = ReadTimeN(r[6]), Status = ReadStr(r[7]),
        Stored = ReadInt(r[8]), Duplicates = ReadInt(r[9]), Rejected = ReadInt(r[10]),
        Warning = ReadStrN(r[11]), Error = ReadStrN(r[12]), Node = ReadStr(r[13])
    };

    /// <summary>
    /// The first save inserts the run. Later saves with the same id update only the outcome fields,
    /// so the source, mailbox, tenant, trigger, start time and node keep their first values.
    /// </summary>
    public Task SaveRunAsync(ArchiveSyncRunRecord run, CancellationToken ct = default)
    {
        List<(string, object?)> ps =
        [
            ("@id", P(run.Id)), ("@src", P(run.SourceId)), ("@mbx", P(run.MailboxId)), ("@tenant", P(run.TenantId)), ("@trig", run.Trigger),
            ("@start", P(run.StartedUtc)), ("@fin", P(run.FinishedUtc)), ("@status", run.Status), ("@st", run.Stored), ("@du", run.Duplicates),
            ("@re", run.Rejected), ("@warn", PS(Clip(run.Warning, 2000))), ("@err", PS(Clip(run.Error, 2000))), ("@node", Clip(run.Node, 128) ?? string.Empty)
        ];

        // Warning and error are cut to 2000 characters and the node to 128 before binding; a null
        // node is stored as an empty string because the column is NOT NULL.
        return UpsertAsync(
            $"UPDATE {T("archive_sync_runs")} SET finished_utc = @fin, status = @status, stored = @st, duplicates = @du, rejected = @re, warning = @warn, error = @err WHERE id = @id",
            $"INSERT INTO {T("archive_sync_runs")} ({RunCols}) VALUES (@id, @src, @mbx, @tenant, @trig, @start, @fin, @status, @st, @du, @re, @warn, @err, @node)",
            ps, ct);
    }

    /// <summary>
    /// Newest first, with id breaking ties among equal start times.
    /// </summary>
    public Task<List<ArchiveSyncRunRecord>> ListRunsAsync(Guid sourceId, Guid? mailboxId = null, int limit = 50, CancellationToken ct = default)
    {
        // Out-of-range limits are pulled into 1..500: a limit of 0 becomes 1, and 1000 becomes
        // 500.
        limit = Math.Clamp(limit, 1, 500);
        List<(string, object?)> ps = [("@s", P(sourceId))];
        string where = " WHERE source_id = @s";
        if (mailboxId is not null)
        {
            where += " AND mailbox_id = @m";
            ps.Add(("@m", P(mailboxId.Value)));
        }

        return QueryAsync(
            $"SELECT {Top(limit)}{RunCols} FROM {T("archive_sync_runs")}{where} ORDER BY started_utc DESC, id DESC{Limit(limit)}",
            ps, MapRun, ct);
    }

    /// <summary>
    /// Rows with status 'running' are kept whatever their age; all other runs started before the
    /// cutoff are deleted and counted.
    /// </summary>
    public Task<int> PurgeRunsAsync(DateTimeOffset startedBeforeUtc, CancellationToken ct = default) =>
        ExecAsync($"DELETE FROM {T("archive_sync_runs")} WHERE started_utc < @b AND status <> 'running'",
            [("@b", P(startedBeforeUtc))], ct);

    /// <summary>
    /// Returns the first max characters of a longer string and leaves shorter strings and null
    /// unchanged. For example, a 2500-character warning keeps its first 2000.
    /// </summary>
    private static string? Clip(string? s, int max) => s?.Length > max ? s[..max] : s;

    // ---------- dedup index ----------

    /// <summary>Claims the dedup slot for a stored message; a duplicate of either the hash
    /// or a previously seen message-id resolves without needing to claim.</summary>
    public async Task<ArchiveClaimResult> TryClaimItemAsync(ArchiveItemRecord item, CancellationToken ct = default)
    {
        // The pre-check avoids an insert when either hash is already recorded for this mailbox.
        ArchiveClaimResult? preDup = await FindDuplicateAsync(item.MailboxId, item.Sha256, item.MessageIdHash, ct).ConfigureAwait(false);
        if (preDup is not null)
        {
            return preDup.Value;
        }

        // On success the row has a NULL message_row_id until CompleteItemAsync fills it in, and
        // while it stays NULL, ReleaseItemAsync can delete it.
        try
        {
            await ExecAsync(
                $"INSERT INTO {T("archive_items")} (mailbox_id, sha256, message_id_hash, message_row_id, source_id, tenant_id, external_message_id, envelope_json, archived_at_utc) VALUES (@m, @sha, @mid, @row, @src, @tenant, @ext, @env, @at)",
                [("@m", P(item.MailboxId)), ("@sha", item.Sha256), ("@mid", PS(item.MessageIdHash)), ("@row", P(item.MessageRowId)),
                    ("@src", P(item.SourceId)), ("@tenant", P(item.TenantId)), ("@ext", PS(Clip(item.ExternalMessageId, 400))),
                    ("@env", PS(item.EnvelopeJson)), ("@at", P(item.ArchivedAtUtc))], ct).ConfigureAwait(false);
            return ArchiveClaimResult.Claimed;
        }
        catch (DbException ex) when (IsUniqueViolation(ex))
        {
            // A concurrent claim of the same sha (or the message-id index).
            ArchiveClaimResult? dup = await FindDuplicateAsync(item.MailboxId, item.Sha256, item.MessageIdHash, ct).ConfigureAwait(false);
            // If the re-check finds nothing, for example because the other claim was released in
            // the meantime, the violation is still reported as a hash duplicate.
            return dup ?? ArchiveClaimResult.DuplicateSha256;
        }
    }

    /// <summary>
    /// Both lookups use one read connection and are scoped to the mailbox. The hash check runs
    /// first, so a message matching on both reports DuplicateSha256.
    /// </summary>
    public async Task<ArchiveClaimResult?> FindDuplicateAsync(Guid mailboxId, string sha256, string? messageIdHash, CancellationToken ct = default)
    {
        await using DbConnection c = await OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand ds = Cmd(c, null,
            $"SELECT COUNT(*) FROM {T("archive_items")} WHERE mailbox_id = @m AND sha256 = @s", [("@m", P(mailboxId)), ("@s", sha256)]);
        // COUNT(*) is converted to Int64 because the scalar's type differs between providers.
        if (Convert.ToInt64(await ds.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
        {
            return ArchiveClaimResult.DuplicateSha256;
        }

        // Without a message-id hash, only the content hash is checked.
        if (messageIdHash is not null)
        {
            await using DbCommand dm = Cmd(c, null,
                $"SELECT COUNT(*) FROM {T("archive_items")} WHERE mailbox_id = @m AND message_id_hash = @h",
                [("@m", P(mailboxId)), ("@h", messageIdHash)]);
            if (Convert.ToInt64(await dm.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
            {
                return ArchiveClaimResult.DuplicateMessageId;
            }
        }

        return null;
    }

    /// <summary>
    /// Links the claimed slot to its stored message row. After this, ReleaseItemAsync no longer
    /// removes the slot.
    /// </summary>
    public Task CompleteItemAsync(Guid mailboxId, string sha256, Guid messageRowId, CancellationToken ct = default) =>
        ExecAsync($"UPDATE {T("archive_items")} SET message_row_id = @row WHERE mailbox_id = @m AND sha256 = @s",
            [("@row", P(messageRowId)), ("@m", P(mailboxId)), ("@s", sha256)], ct);

    /// <summary>Frees a claimed-but-incomplete slot after a failed ingest.</summary>
    public Task ReleaseItemAsync(Guid mailboxId, string sha256, CancellationToken ct = default) =>
        ExecAsync($"DELETE FROM {T("archive_items")} WHERE mailbox_id = @m AND sha256 = @s AND message_row_id IS NULL",
            [("@m", P(mailboxId)), ("@s", sha256)], ct);

    /// <summary>Every archived sha of a source.</summary>
    public Task<List<string>> ListSourceShasAsync(Guid sourceId, CancellationToken ct = default) =>
        QueryAsync($"SELECT DISTINCT sha256 FROM {T("archive_items")} WHERE source_id = @s", [("@s", P(sourceId))], r => ReadStr(r[0]), ct);

    /// <summary>True when some other source under legal hold references the sha.</summary>
    public async Task<bool> IsHeldByOtherSourceAsync(string sha256, Guid exceptSourceId, CancellationToken ct = default)
    {
        // Counts items with this hash in other sources whose legal_hold flag is 1; the excluded
        // source's own hold is not considered.
        await using DbConnection c = await OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand cmd = Cmd(c, null,
            $"SELECT COUNT(*) FROM {T("archive_items")} i JOIN {T("archive_sources")} s ON s.id = i.source_id " +
            "WHERE i.sha256 = @sha AND i.source_id <> @src AND s.legal_hold = 1",
            [("@sha", sha256), ("@src", P(exceptSourceId))]);
        // Any matching row, from any mailbox of another held source, makes the result true.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>The archive-ledger row owning a message row, or null when none does.</summary>
    public async Task<ArchiveItemRecord?> GetItemByMessageRowAsync(Guid messageRowId, CancellationToken ct = default) =>
        (await QueryAsync(
            $"SELECT mailbox_id, sha256, message_id_hash, message_row_id, source_id, tenant_id, external_message_id, envelope_json, archived_at_utc FROM {T("archive_items")} WHERE message_row_id = @r",
            [("@r", P(messageRowId))],
            r => new ArchiveItemRecord
            {
                MailboxId = ReadGuid(r[0]), Sha256 = ReadStr(r[1]), MessageIdHash = ReadStrN(r[2]),
                MessageRowId = ReadGuidN(r[3]), SourceId = ReadGuid(r[4]), TenantId = ReadGuid(r[5]),
                ExternalMessageId = ReadStrN(r[6]), EnvelopeJson = ReadStrN(r[7]), ArchivedAtUtc = ReadTime(r[8])
            }, ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Counts rows of every mailbox of the source; each row is one (mailbox, hash) pair.
    /// </summary>
    public async Task<long> CountItemsAsync(Guid sourceId, CancellationToken ct = default)
    {
        await using DbConnection c = await OpenAsync(ct).ConfigureAwait(false);
        await using DbCommand cmd = Cmd(c, null, $"SELECT COUNT(*) FROM {T("archive_items")} WHERE source_id = @s", [("@s", P(sourceId))]);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
    }

    // ---------- source secrets ----------

    /// <param name="protectedValue">An already-protected secret value; stored as given.</param>
    public Task SetSecretAsync(Guid sourceId, string name, string protectedValue, CancellationToken ct = default) =>
        UpsertAsync(
            $"UPDATE {T("archive_source_secrets")} SET protected_value = @v, updated_at_utc = @u WHERE source_id = @s AND name = @n",
            $"INSERT INTO {T("archive_source_secrets")} (source_id, name, protected_value, updated_at_utc) VALUES (@s, @n, @v, @u)",
            [("@s", P(sourceId)), ("@n", name), ("@v", protectedValue), ("@u", P(DateTimeOffset.UtcNow))], ct);

    /// <summary>
    /// Returns null both when no row exists and when the stored value is NULL.
    /// </summary>
    public async Task<string?> GetSecretAsync(Guid sourceId, string name, CancellationToken ct = default) =>
        (await QueryAsync(
            $"SELECT protected_value FROM {T("archive_source_secrets")} WHERE source_id = @s AND name = @n",
            [("@s", P(sourceId)), ("@n", name)], r => ReadStrN(r[0]), ct).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Only names are returned, in name order, and the protected values stay in the table.
    /// </summary>
    public Task<List<string>> ListSecretNamesAsync(Guid sourceId, CancellationToken ct = default) =>
        QueryAsync($"SELECT name FROM {T("archive_source_secrets")} WHERE source_id = @s ORDER BY name", [("@s", P(sourceId))], r => ReadStr(r[0]), ct);

    /// <summary>
    /// Deleting a name that does not exist affects no rows and does not throw.
    /// </summary>
    public Task DeleteSecretAsync(Guid sourceId, string name, CancellationToken ct = default) =>
        ExecAsync($"DELETE FROM {T("archive_source_secrets")} WHERE source_id = @s AND name = @n", [("@s", P(sourceId)), ("@n", name)], ct);

    /// <summary>A bounded <c>NVARCHAR(n)</c> column type on SQL Server; <c>TEXT</c> elsewhere.</summary>
    private string V(int n) => _dialect == StorageProviderType.SqlServer ? $"NVARCHAR({n})" : "TEXT";
}
