/*
 * Stores the delivery read model (sends, their recipients, an event log numbered by an increasing
 * seq, and per-scope suppressions) on one of three SQL dialects, choosing column types, table
 * prefixes, paging syntax, bounded-delete shapes and value encodings per dialect as each statement
 * is built. Each database operation opens its own connection through the factory captured at
 * construction, and the first operation, or an explicit InitializeAsync, creates the schema once
 * per instance. On SQLite every write holds the file's shared write semaphore for its whole unit
 * of work, while reads take no lock. Flushed sink batches insert and update rows in one
 * transaction, sweep passes rewrite stale or resolved recipient rows and log one event per row
 * they change, and retention passes delete in bounded batches. Reads that take a
 * DeliveryAccessFilter narrow results by tenant, owner and key through one shared predicate
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Evribex.Core.Domain;
using Evribex.Storage.Sqlite;
using Npgsql;

namespace Evribex.Storage.Delivery;

/// <summary>Storage for the delivery-insight read model (sends, recipients, events and suppressions) on
/// SQLite, PostgreSQL or SQL Server. On SQLite, GUIDs and timestamps are stored as text; booleans are
/// stored as 0/1 on every engine.</summary>
public sealed class DeliveryInsightStore
{
    /// <summary>
    /// Rows per multi-row recipient insert and per semicolon-joined update statement in WriteAsync.
    /// A full insert chunk binds 40 × 27 = 1,080 parameters and a full update chunk 40 × 14 = 560,
    /// both under SQL Server's limit of 2,100 parameters per command.
    /// </summary>
    private const int UpdateChunk = 40;
    /// <summary>
    /// Rows per delete statement in PurgeAsync, and the row cap of each sweep read in
    /// ReadSweepRowsAsync. PromoteResolvedAttemptsAsync also compares its read count with this
    /// value to tell when the cap cut a read short.
    /// </summary>
    private const int PurgeBatchSize = 2000;

    /// <summary>
    /// Fixed at construction. The SQL builders below branch on it for column types, the dbo prefix,
    /// TOP versus LIMIT, and whether GUIDs and times are sent as text.
    /// </summary>
    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Returns a new open connection on each call, and every caller disposes it with await using.
    /// It does not create the schema, so read paths call OpenAsync, which initializes first, while
    /// write paths initialize explicitly before taking the write lock and then call this directly.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    /// <summary>
    /// Set only through ForSqliteFile. It is null on PostgreSQL and SQL Server, so each guarded
    /// WaitAsync is skipped and each `?.Release()` does nothing there. A SemaphoreSlim is not
    /// reentrant, so code holding it must not call another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim? _sqliteWrite;
    /// <summary>
    /// Lets one caller at a time run the schema statements. InitializeAsync takes it before
    /// _sqliteWrite, and the write methods finish initialization before they wait on _sqliteWrite,
    /// so the two locks are always acquired in the same order.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path checks in OpenAsync and the write methods see the true
    /// written under _initLock without taking the lock themselves.
    /// </summary>
    private volatile bool _initialized;

    private DeliveryInsightStore(
        StorageProviderType dialect,
        Func<CancellationToken, Task<DbConnection>> open,
        SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    public StorageProviderType Dialect => _dialect;

    #region Cursor safety

    // A single SQLite file has one writer at a time, so rows become visible in commit order and a cursor
    // may advance straight to the newest row. PostgreSQL and SQL Server run concurrent transactions that
    // can commit out of order, so reads there stay behind (now - settle delay); a clustered deployment
    // gets the delay on every engine.

    /// <summary>Sink/cursor settle delay for a dialect: zero for SQLite outside a cluster, otherwise one second.</summary>
    public static TimeSpan CursorSettleDelay(StorageProviderType dialect, bool clusterActive = false)
    {
        // Only a standalone SQLite file skips the delay. For example, SQLite with clusterActive
        // true, or PostgreSQL in any mode, gets one second.
        if (dialect == StorageProviderType.Sqlite && !clusterActive)
        {
            return TimeSpan.Zero;
        }

        return TimeSpan.FromSeconds(1);
    }

    /// <summary>The read ceiling a cursor query must apply: <paramref name="until"/> unchanged when the
    /// dialect needs no delay, otherwise <c>min(<paramref name="until"/>, now - delay)</c>.</summary>
    public static DateTimeOffset? SafeUntil(
        StorageProviderType dialect,
        DateTimeOffset now,
        DateTimeOffset? until,
        bool clusterActive = false)
    {
        // Worked example with one second of delay and now at 12:00:10. An until of 12:00:05 is
        // returned unchanged, an until of 12:00:20 or a null until both become 12:00:09, and on
        // standalone SQLite the until passes straight through, null included.
        var delay = CursorSettleDelay(dialect, clusterActive);
        if (delay == TimeSpan.Zero)
        {
            return until;
        }

        var ceiling = now - delay;
        // The result is never null once a delay applies, so a cursor query on a delayed dialect
        // always gets an upper bound even when the caller gave none.
        return until is { } u && u < ceiling ? u : ceiling;
    }

    #endregion

    #region Construction

    /// <summary>Builds the configured provider's store. For <see cref="StorageProviderType.Sqlite"/> the
    /// database file in <see cref="StorageOptions.DataDirectory"/> is used, and the directory is created
    /// when missing.</summary>
    public static DeliveryInsightStore Create(
        IOptions<StorageOptions> options,
        Func<NpgsqlDataSource> postgres)
    {
        // Any provider value other than PostgreSql and SqlServer takes the SQLite branch, which
        // has its own default case.
        var value = options.Value;
        switch (value.Provider)
        {
            case StorageProviderType.PostgreSql:
            {
                // The data-source factory is called once, here. Every later open asks that same
                // source for a connection, cancelled through the token passed to that open.
                var ds = postgres();
                return new DeliveryInsightStore(
                    StorageProviderType.PostgreSql,
                    async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false));
            }
            case StorageProviderType.SqlServer:
            {
                // Checked while the store is built, so a missing setting throws from Create and
                // not from the first query.
                var cs = value.SqlServerConnectionString
                    ?? throw new InvalidOperationException(
                        "Storage:SqlServerConnectionString is required for SQL Server.");
                return new DeliveryInsightStore(
                    StorageProviderType.SqlServer,
                    async ct =>
                    {
                        // Each open builds a new SqlConnection and opens it before returning, so
                        // callers receive an open connection exactly as from the other two
                        // branches.
                        var connection = new SqlConnection(cs);
                        await connection.OpenAsync(ct).ConfigureAwait(false);
                        return connection;
                    });
            }
            default:
                // A relative DataDirectory resolves against the process's current directory. The
                // file name is fixed, so every store created over the same directory uses the same
                // database file.
                var dir = Path.GetFullPath(value.DataDirectory);
                Directory.CreateDirectory(dir);
                return ForSqliteFile(Path.Combine(dir, "evribex.db"));
        }
    }

    /// <summary>A SQLite-backed store over an explicit file path, sharing that file's write lock.</summary>
    public static DeliveryInsightStore ForSqliteFile(string path)
    {
        // The normalized path is used both to build the connection string and as the key for the
        // write lock, so the store writes to the same file that the lock guards.
        var fullPath = SqliteConnectionManager.NormalizePath(path);
        var cs = SqliteConnectionManager.BuildConnectionString(fullPath);
        var gate = SqliteConnectionManager.GetWriteLock(fullPath);
        return new DeliveryInsightStore(
            StorageProviderType.Sqlite,
            async ct => await SqliteConnectionManager.OpenAsync(fullPath, cs, ct).ConfigureAwait(false),
            gate);
    }

    #endregion

    #region Reference mapping

    // On SQLite, GUIDs are lowercase "D" text and timestamps are round-trip UTC text.

    private object P(Guid g) => _dialect == StorageProviderType.Sqlite ? g.ToString("D") : g;
    /// <summary>
    /// A null value becomes DBNull so the parameter binds as SQL NULL. Otherwise the non-null
    /// overload applies the dialect's GUID encoding.
    /// </summary>
    private object P(Guid? g) => g is { } v ? P(v) : DBNull.Value;
    private object P(DateTimeOffset t) => _dialect == StorageProviderType.Sqlite
        ? t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture)
        : t.ToUniversalTime();
    private object P(DateTimeOffset? t) => t is { } v ? P(v) : DBNull.Value;
    /// <summary>
    /// Turns a null string into DBNull. Non-null strings, including empty ones, are bound as they
    /// are.
    /// </summary>
    private static object PS(string? s) => (object?)s ?? DBNull.Value;

    /// <summary>
    /// PostgreSQL and SQL Server return Guid values, and SQLite returns text that Guid.Parse reads.
    /// Any other non-null value reads as Guid.Empty; unparseable text throws from Guid.Parse.
    /// </summary>
    private static Guid ReadGuid(object? v) => v is Guid g ? g : v is string s ? Guid.Parse(s) : Guid.Empty;
    /// <summary>
    /// Only null or DBNull yields null; any other value follows ReadGuid, including its Guid.Empty
    /// fallback.
    /// </summary>
    private static Guid? ReadGuidN(object? v) => v is null or DBNull ? null : ReadGuid(v);

    /// <summary>
    /// DateTimeOffset values are normalized to UTC, DateTime values (which some providers return
    /// for these columns) are taken as already UTC, and SQLite text is parsed with AssumeUniversal.
    /// Any other value, including DBNull, falls back to the Unix epoch, so only nullable columns
    /// should go through ReadTimeN.
    /// </summary>
    private static DateTimeOffset ReadTime(object? v) => v switch
    {
        DateTimeOffset dto => dto.ToUniversalTime(),
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
            .ToUniversalTime(),
        _ => DateTimeOffset.UnixEpoch,
    };

    /// <summary>
    /// These nullable readers all return null for null or DBNull. ReadIntN converts any numeric
    /// type the provider returns, such as a SQLite Int64, to int.
    /// </summary>
    private static DateTimeOffset? ReadTimeN(object? v) => v is null or DBNull ? null : ReadTime(v);
    private static string? ReadStrN(object? v) => v is null or DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    private static int? ReadIntN(object? v) => v is null or DBNull ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Wraps the tags in bars at both ends so each tag is delimited on both sides. For example,
    /// ["a", "b"] becomes "|a|b|", and an empty list becomes the empty string, which the NOT NULL
    /// tags column accepts.
    /// </summary>
    public static string TagsToColumn(IReadOnlyList<string> tags) => tags.Count == 0
        ? string.Empty
        : "|" + string.Join('|', tags) + "|";

    /// <summary>
    /// The inverse of TagsToColumn: "|a|b|" splits into ["a", "b"], with the empty pieces at both
    /// ends dropped. Null or empty text gives an empty array.
    /// </summary>
    public static IReadOnlyList<string> TagsFromColumn(string? col) => string.IsNullOrEmpty(col)
        ? Array.Empty<string>()
        : col.Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>LIKE-safe exact-tag pattern for the <c>|tag|</c> encoding.</summary>
    private static string TagPattern(string tag)
    {
        // Backslash is escaped first so the escapes added for % and _ are not doubled. The callers
        // pair this pattern with ESCAPE '\'. For example, "a_b" becomes "%|a\_b|%", which matches
        // "|x|a_b|" but not "|a_bc|" or "|axb|".
        var escaped = tag
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);
        return "%|" + escaped + "|%";
    }

    /// <summary>
    /// Creates a command on the given connection, enlisted in tx when one is passed. A null
    /// parameter value binds as DBNull. The same parameter list can be passed to several commands,
    /// because each call creates new parameter objects.
    /// </summary>
    private static DbCommand Cmd(
        DbConnection c,
        DbTransaction? tx,
        string sql,
        IEnumerable<(string, object?)> ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, value) in ps)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        return cmd;
    }

    /// <summary>
    /// SQL Server tables live in the dbo schema, matching the names used by Table and Index. The
    /// other dialects use the bare name.
    /// </summary>
    private string T(string table) => _dialect == StorageProviderType.SqlServer ? "dbo." + table : table;

    /// <summary>
    /// For example, limit 20 and offset 40 give " OFFSET 40 ROWS FETCH NEXT 20 ROWS ONLY" on SQL
    /// Server and " LIMIT 20 OFFSET 40" elsewhere. The SQL Server form needs an ORDER BY, and each
    /// caller supplies one.
    /// </summary>
    private string Page(int limit, int offset) => _dialect == StorageProviderType.SqlServer
        ? $" OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY"
        : $" LIMIT {limit} OFFSET {offset}";

    /// <summary>Tenant, owner and API-key scoping predicates; <paramref name="alias"/> qualifies the table.</summary>
    private static void Access(
        StringBuilder sql,
        List<(string, object?)> ps,
        DeliveryAccessFilter f,
        string alias,
        Func<Guid, object> p)
    {
        // Each filter value that is present appends one AND clause under a fixed parameter name
        // (@f_t, @f_o or @f_k). Because the names are fixed, a statement can take this helper only
        // once. A filter with all three values null adds nothing and leaves the query unscoped.
        // The alias must include its trailing dot, for example "s.".
        if (f.TenantId is { } tenant)
        {
            sql.Append($" AND {alias}tenant_id = @f_t");
            ps.Add(("@f_t", p(tenant)));
        }

        if (f.OwnerPrincipalId is { } owner)
        {
            sql.Append($" AND {alias}owner_principal_id = @f_o");
            ps.Add(("@f_o", p(owner)));
        }

        if (f.ApiKeyId is { } key)
        {
            sql.Append($" AND {alias}api_key_id = @f_k");
            ps.Add(("@f_k", p(key)));
        }
    }

    /// <summary>
    /// The read path's entry point: the schema is created on first use, then a connection is
    /// returned without touching the write lock.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        return await _open(ct).ConfigureAwait(false);
    }

    #endregion

    #region Schema

    /// <summary>Creates the tables, indexes and added columns (idempotent); runs once per store instance.</summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Fast path, skipped once the flag is set, so later calls cost no lock.
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished initializing
            // while this one waited.
            if (_initialized)
            {
                return;
            }

            // On SQLite the DDL runs under the file's write lock, so it does not collide with
            // another store's writes to the same file.
            if (_sqliteWrite is not null)
            {
                await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
            }

            try
            {
                // All schema statements run on one connection, outside any transaction. They are
                // written to be idempotent, so a run cut short by an error can be repeated by the
                // next call, because the flag stays false.
                await using var c = await _open(ct).ConfigureAwait(false);
                foreach (var sql in SchemaStatements())
                {
                    await using var cmd = Cmd(c, null, sql, Array.Empty<(string, object?)>());
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Runs after the CREATE statements, so on a new database the ALTERs find the table
                // already present. On an older database this adds the columns that the multi-row
                // insert in WriteAsync names.
                await AddMissingColumnsAsync(c, ct).ConfigureAwait(false);

                // Covers the added envelope_sender column, so it is created once the columns exist.
                await using (var idx = Cmd(c, null, Index("ix_dlv_rcpts_envsender", "delivery_recipients", "envelope_sender, created_at_utc"), Array.Empty<(string, object?)>()))
                {
                    await idx.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Set only after every statement has succeeded, so a failure leaves the next
                // caller to retry the whole sequence.
                _initialized = true;
            }
            finally
            {
                // Released in finally so a failed DDL statement does not leave the SQLite writers
                // blocked.
                _sqliteWrite?.Release();
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Column types per dialect: g for GUIDs, ts for timestamps, str for short text, x for long
    /// text, i for integers, and seq for the events' auto-increment key. SQLite stores GUIDs and
    /// times as TEXT, matching how P encodes them.
    /// </summary>
    private IEnumerable<string> SchemaStatements()
    {
        var (g, ts, str, x, i, seq) = _dialect switch
        {
            StorageProviderType.PostgreSql => ("UUID", "TIMESTAMPTZ", "TEXT", "TEXT", "INTEGER", "BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY"),
            StorageProviderType.SqlServer => ("UNIQUEIDENTIFIER", "DATETIMEOFFSET", "NVARCHAR(400)", "NVARCHAR(MAX)", "INT", "BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY"),
            _ => ("TEXT", "TEXT", "TEXT", "TEXT", "INTEGER", "INTEGER PRIMARY KEY AUTOINCREMENT"),
        };

        // Sends are keyed by send_id. Tags use the bar encoding from TagsToColumn, and
        // recipient_count is later corrected by AggregateAsync and UpdateSendAsync.
        yield return Table("delivery_sends",
            $"send_id {g} NOT NULL PRIMARY KEY, tenant_id {g} NOT NULL, owner_principal_id {g} NULL, api_key_id {g} NULL, batch_id {A(128)} NOT NULL, " +
            $"tags {str} NOT NULL, metadata_json {x} NULL, message_id {str} NULL, sender {A(320)} NOT NULL, category {A(64)} NULL, recipient_count {i} NOT NULL, created_at_utc {ts} NOT NULL");
        yield return Index("ix_dlv_sends_owner", "delivery_sends", "owner_principal_id, created_at_utc");
        yield return Index("ix_dlv_sends_key", "delivery_sends", "api_key_id, created_at_utc");
        yield return Index("ix_dlv_sends_tenant", "delivery_sends", "tenant_id, created_at_utc");
        yield return Index("ix_dlv_sends_batch", "delivery_sends", "batch_id");
        yield return Index("ix_dlv_sends_created", "delivery_sends", "created_at_utc");

        yield return Table("delivery_recipients",
            $"recipient_id {g} NOT NULL PRIMARY KEY, send_id {g} NOT NULL, queue_item_id {g} NULL, tenant_id {g} NOT NULL, owner_principal_id {g} NULL, api_key_id {g} NULL, " +
            $"batch_id {A(128)} NOT NULL, address {A(320)} NOT NULL, provider {A(200)} NOT NULL, state {A(16)} NOT NULL, attempts {i} NOT NULL, " +
            $"last_attempt_at_utc {ts} NULL, next_attempt_at_utc {ts} NULL, smtp_code {i} NULL, last_response {x} NULL, target_mx {A(255)} NULL, tls_used {i} NULL, " +
            $"throttle_reason {A(32)} NULL, created_at_utc {ts} NOT NULL, updated_at_utc {ts} NOT NULL");
        yield return Index("ix_dlv_rcpts_send", "delivery_recipients", "send_id, state");
        yield return Index("ix_dlv_rcpts_queue", "delivery_recipients", "queue_item_id");
        yield return Index("ix_dlv_rcpts_batch", "delivery_recipients", "batch_id, state");
        yield return Index("ix_dlv_rcpts_created", "delivery_recipients", "created_at_utc");
        yield return Index("ix_dlv_rcpts_tenant_state", "delivery_recipients", "tenant_id, state, created_at_utc");
        yield return Index("ix_dlv_rcpts_tenant_created", "delivery_recipients", "tenant_id, created_at_utc");
        yield return Index("ix_dlv_rcpts_address", "delivery_recipients", "address, state");
        // Indexes only recipients that are still open and tied to a queue item, which is the
        // predicate ListOpenQueueItemIdsAsync uses. SQL Server gets N-prefixed Unicode literals;
        // the other dialects use plain quotes.
        yield return FilteredIndex("ix_dlv_rcpts_open_queue", "delivery_recipients", "queue_item_id",
            _dialect == StorageProviderType.SqlServer
                ? "queue_item_id IS NOT NULL AND state IN (N'scheduled', N'queued', N'deferred')"
                : "queue_item_id IS NOT NULL AND state IN ('scheduled', 'queued', 'deferred')");

        // seq is assigned by the database in insert order within each engine. ListEventsAsync
        // pages on seq > @after and GetMaxEventSeqAsync reads its maximum, and those cursors are
        // what CursorSettleDelay holds back on engines with concurrent committers.
        yield return Table("delivery_events",
            $"seq {seq}, event_id {A(64)} NOT NULL, tenant_id {g} NOT NULL, owner_principal_id {g} NULL, api_key_id {g} NULL, send_id {g} NOT NULL, recipient_id {g} NULL, " +
            $"batch_id {A(128)} NOT NULL, tags {str} NOT NULL, type {A(40)} NOT NULL, state {A(16)} NOT NULL, created_at_utc {ts} NOT NULL, data_json {x} NOT NULL");
        yield return Index("ix_dlv_events_owner", "delivery_events", "owner_principal_id, created_at_utc");
        yield return Index("ix_dlv_events_key", "delivery_events", "api_key_id, seq");
        yield return Index("ix_dlv_events_tenant", "delivery_events", "tenant_id, seq");
        yield return Index("ix_dlv_events_send", "delivery_events", "send_id");
        yield return Index("ix_dlv_events_batch", "delivery_events", "batch_id, seq");
        yield return Index("ix_dlv_events_created", "delivery_events", "created_at_utc");
        yield return Index("ix_dlv_events_created_type", "delivery_events", "created_at_utc, type, send_id");
        yield return Index("ix_dlv_sends_mid", "delivery_sends", "message_id");

        // The primary key (scope_id, address) allows one row per address per scope, live or
        // expired. This is why UpsertSuppressionAsync deletes before it inserts.
        yield return Table("delivery_suppressions",
            $"tenant_id {g} NOT NULL, scope_id {g} NOT NULL, address {A(320)} NOT NULL, reason {A(32)} NOT NULL, bounce_class {A(32)} NULL, " +
            $"diagnostic {x} NULL, send_id {g} NULL, recipient_id {g} NULL, created_at_utc {ts} NOT NULL, expires_at_utc {ts} NULL, PRIMARY KEY (scope_id, address)");
        yield return Index("ix_dlv_supp_tenant", "delivery_suppressions", "tenant_id, created_at_utc");
    }

    /// <summary>Columns added to the recipient table after its first layout. PostgreSQL takes
    /// <c>ADD COLUMN IF NOT EXISTS</c>, SQL Server a <c>COL_LENGTH</c> guard and SQLite a guarded probe.</summary>
    private IEnumerable<(string Column, string Type)> AddedRecipientColumns()
    {
        // GUID column type for the added redirect ids, matching g in SchemaStatements.
        var g = _dialect switch
        {
            StorageProviderType.PostgreSql => "UUID",
            StorageProviderType.SqlServer => "UNIQUEIDENTIFIER",
            _ => "TEXT",
        };
        // The blob size needs 64 bits. SQLite's INTEGER already holds 64-bit values, while the
        // other engines need BIGINT.
        var big = _dialect == StorageProviderType.Sqlite ? "INTEGER" : "BIGINT";
        var intT = _dialect == StorageProviderType.SqlServer ? "INT" : "INTEGER";

        yield return ("bounce_class", A(32));
        yield return ("redirect_of_id", g);
        yield return ("redirected_to_id", g);
        yield return ("blob_sha256", A(64));
        yield return ("blob_size", big);
        yield return ("envelope_sender", A(320));
        yield return ("priority", intT);
    }

    private async Task AddMissingColumnsAsync(DbConnection c, CancellationToken ct)
    {
        // Columns are added one statement at a time, in the order listed. A column that already
        // exists is skipped (SQLite) or made a no-op by the SQL guard (the other two).
        foreach (var (column, type) in AddedRecipientColumns())
        {
            string sql;
            switch (_dialect)
            {
                case StorageProviderType.PostgreSql:
                    sql = $"ALTER TABLE delivery_recipients ADD COLUMN IF NOT EXISTS {column} {type} NULL";
                    break;
                case StorageProviderType.SqlServer:
                    // COL_LENGTH returns NULL when the column does not exist, so the ALTER runs
                    // only for a missing column.
                    sql = $"IF COL_LENGTH(N'dbo.delivery_recipients', N'{column}') IS NULL ALTER TABLE dbo.delivery_recipients ADD {column} {type} NULL";
                    break;
                default:
                {
                    await using var probe = Cmd(c, null,
                        "SELECT COUNT(*) FROM pragma_table_info('delivery_recipients') WHERE name = @n",
                        new[] { ("@n", (object?)column) });
                    if (Convert.ToInt32(await probe.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
                    {
                        // The column exists, so no ALTER is issued for it.
                        continue;
                    }

                    sql = $"ALTER TABLE delivery_recipients ADD COLUMN {column} {type} NULL";
                    break;
                }
            }

            await using var cmd = Cmd(c, null, sql, Array.Empty<(string, object?)>());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Makes the CREATE TABLE idempotent: SQL Server checks OBJECT_ID for a user table, and the
    /// others use IF NOT EXISTS.
    /// </summary>
    private string Table(string name, string columns) => _dialect == StorageProviderType.SqlServer
        ? $"IF OBJECT_ID(N'dbo.{name}', N'U') IS NULL CREATE TABLE dbo.{name} ({columns})"
        : $"CREATE TABLE IF NOT EXISTS {name} ({columns})";

    /// <summary>
    /// SQL Server has no CREATE INDEX IF NOT EXISTS, so the index name is looked up in sys.indexes
    /// for that table first.
    /// </summary>
    private string Index(string name, string table, string columns) => _dialect == StorageProviderType.SqlServer
        ? $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) CREATE INDEX {name} ON dbo.{table} ({columns})"
        : $"CREATE INDEX IF NOT EXISTS {name} ON {table} ({columns})";

    /// <summary>
    /// Same guard as Index, with a WHERE predicate that makes it a filtered index on SQL Server and
    /// a partial index on PostgreSQL and SQLite.
    /// </summary>
    private string FilteredIndex(string name, string table, string columns, string wherePredicate) => _dialect == StorageProviderType.SqlServer
        ? $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) CREATE INDEX {name} ON dbo.{table} ({columns}) WHERE {wherePredicate}"
        : $"CREATE INDEX IF NOT EXISTS {name} ON {table} ({columns}) WHERE {wherePredicate}";

    /// <summary>Bounded text column type: <c>NVARCHAR(n)</c> on SQL Server, <c>TEXT</c> elsewhere.</summary>
    private string A(int n) => _dialect == StorageProviderType.SqlServer ? $"NVARCHAR({n})" : "TEXT";

    #endregion

    #region Writes (SinkWriter)

    /// <summary>Applies one flushed batch in a single transaction. Inserts are multi-row; recipient
    /// updates are chunked <c>;</c>-joined statements so each row is not a round trip apiece.</summary>
    public async Task WriteAsync(DeliveryWriteBatch batch, CancellationToken ct = default)
    {
        // A batch with nothing in it returns before any initialization, lock or connection.
        if (batch.NewSend is null && batch.NewRecipients.Count == 0 && batch.ChangedRecipients.Count == 0 && batch.Events.Count == 0)
        {
            return;
        }

        // Initialization runs before the write lock is taken because InitializeAsync takes that
        // same lock itself; waiting for it while already holding it would never finish.
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        // The SQLite lock is held across open, all the statements and the commit, so other writers
        // to the file wait for the whole batch.
        if (_sqliteWrite is not null)
        {
            await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await using var c = await _open(ct).ConfigureAwait(false);
            // One transaction covers the send, recipient inserts, recipient updates and events. If
            // any statement throws, disposing the uncommitted transaction applies none of the
            // batch.
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);

            // The send row goes first, before the recipient and event rows that refer to its
            // send_id.
            if (batch.NewSend is { } send)
            {
                await using var cmd = Cmd(c, tx,
                    "INSERT INTO " + T("delivery_sends") + " (send_id, tenant_id, owner_principal_id, api_key_id, batch_id, tags, metadata_json, message_id, sender, category, recipient_count, created_at_utc)\r\n" +
                    "VALUES (@id, @t, @o, @k, @b, @tags, @meta, @mid, @sender, @cat, @n, @c)",
                    new[]
                    {
                        ("@id", P(send.SendId)), ("@t", P(send.TenantId)), ("@o", P(send.OwnerPrincipalId)), ("@k", P(send.ApiKeyId)),
                        ("@b", (object)send.BatchId), ("@tags", TagsToColumn(send.Tags)), ("@meta", PS(send.MetadataJson)), ("@mid", PS(send.MessageId)),
                        ("@sender", send.Sender), ("@cat", PS(send.Category)), ("@n", send.RecipientCount), ("@c", P(send.CreatedAtUtc)),
                    });
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Each chunk of up to 40 new recipients becomes a single INSERT with one VALUES tuple
            // per row. For example, 95 recipients give three statements of 40, 40 and 15 rows.
            foreach (var chunk in batch.NewRecipients.Chunk(UpdateChunk))
            {
                var sql = new StringBuilder(
                    "INSERT INTO " + T("delivery_recipients") + " (recipient_id, send_id, queue_item_id, tenant_id, owner_principal_id, api_key_id, batch_id, address, provider, state, attempts, " +
                    "last_attempt_at_utc, next_attempt_at_utc, smtp_code, last_response, target_mx, tls_used, throttle_reason, created_at_utc, updated_at_utc, " +
                    "bounce_class, redirect_of_id, redirected_to_id, blob_sha256, blob_size, envelope_sender, priority) VALUES ");
                // 27 parameters per row. Their names carry the row index as a suffix, so row 3's
                // address is @h3; the letters run a to s, then u to z, za and zb.
                var ps = new List<(string, object?)>(chunk.Length * 27);
                for (var i = 0; i < chunk.Length; i++)
                {
                    var r = chunk[i];
                    if (i > 0)
                    {
                        sql.Append(',');
                    }

                    // The tuple's placeholders must stay in the same order as the column list
                    // above; this order is the only thing that pairs each value with its column.
                    sql.Append(
                        $"(@a{i},@b{i},@c{i},@d{i},@e{i},@f{i},@g{i},@h{i},@i{i},@j{i},@k{i},@l{i},@m{i},@n{i},@o{i},@p{i},@q{i},@r{i},@s{i},@u{i},@v{i},@w{i},@x{i},@y{i},@z{i},@za{i},@zb{i})");
                    ps.AddRange(new (string, object?)[]
                    {
                        ($"@a{i}", P(r.RecipientId)), ($"@b{i}", P(r.SendId)), ($"@c{i}", P(r.QueueItemId)), ($"@d{i}", P(r.TenantId)),
                        ($"@e{i}", P(r.OwnerPrincipalId)), ($"@f{i}", P(r.ApiKeyId)), ($"@g{i}", r.BatchId), ($"@h{i}", r.Address),
                        ($"@i{i}", r.Provider), ($"@j{i}", r.State), ($"@k{i}", r.Attempts), ($"@l{i}", P(r.LastAttemptAtUtc)),
                        ($"@m{i}", P(r.NextAttemptAtUtc)), ($"@n{i}", (object?)r.SmtpCode ?? DBNull.Value), ($"@o{i}", PS(r.LastResponse)), ($"@p{i}", PS(r.TargetMx)),
                        ($"@q{i}", r.Tls is { } t ? (t ? 1 : 0) : DBNull.Value), ($"@r{i}", PS(r.ThrottleReason)), ($"@s{i}", P(r.CreatedAtUtc)), ($"@u{i}", P(r.UpdatedAtUtc)),
                        ($"@v{i}", PS(r.BounceClass)), ($"@w{i}", P(r.RedirectOfId)), ($"@x{i}", P(r.RedirectedToId)), ($"@y{i}", PS(r.BlobSha256)),
                        ($"@z{i}", r.BlobSize), ($"@za{i}", PS(r.EnvelopeSender)), ($"@zb{i}", r.Priority),
                    });
                }

                await using var cmd = Cmd(c, tx, sql.ToString(), ps);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Changed recipients become chunks of 40 UPDATE statements joined by semicolons and
            // sent as one command, keyed by recipient_id. The update rewrites the attempt, outcome
            // and redirect-target fields. The send, address, provider, creation and blob columns
            // are never changed.
            foreach (var chunk in batch.ChangedRecipients.Chunk(UpdateChunk))
            {
                var sql = new StringBuilder();
                var ps = new List<(string, object?)>(chunk.Length * 14);
                for (var i = 0; i < chunk.Length; i++)
                {
                    var r = chunk[i];
                    // A bool? Tls is stored as 1, 0 or NULL (see the array below), matching the
                    // tls_used integer column and ReadRecipient's != 0 test.
                    sql.Append(
                        $"UPDATE {T("delivery_recipients")} SET queue_item_id = @q{i}, state = @s{i}, attempts = @a{i}, last_attempt_at_utc = @la{i}, next_attempt_at_utc = @na{i}, " +
                        $"smtp_code = @code{i}, last_response = @resp{i}, target_mx = @mx{i}, tls_used = @tls{i}, throttle_reason = @tr{i}, bounce_class = @bc{i}, redirected_to_id = @rt{i}, " +
                        $"updated_at_utc = @u{i} WHERE recipient_id = @id{i};\n");
                    ps.AddRange(new (string, object?)[]
                    {
                        ($"@q{i}", P(r.QueueItemId)), ($"@s{i}", r.State), ($"@a{i}", r.Attempts), ($"@la{i}", P(r.LastAttemptAtUtc)), ($"@na{i}", P(r.NextAttemptAtUtc)),
                        ($"@code{i}", (object?)r.SmtpCode ?? DBNull.Value), ($"@resp{i}", PS(r.LastResponse)), ($"@mx{i}", PS(r.TargetMx)),
                        ($"@tls{i}", r.Tls is { } t ? (t ? 1 : 0) : DBNull.Value), ($"@tr{i}", PS(r.ThrottleReason)),
                        ($"@bc{i}", PS(r.BounceClass)), ($"@rt{i}", P(r.RedirectedToId)), ($"@u{i}", P(r.UpdatedAtUtc)), ($"@id{i}", P(r.RecipientId)),
                    });
                }

                await using var cmd = Cmd(c, tx, sql.ToString(), ps);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Events are inserted 50 rows per statement, 12 parameters each, so a full chunk binds
            // 600. seq is left out so the database assigns it.
            foreach (var chunk in batch.Events.Chunk(50))
            {
                var sql = new StringBuilder(
                    "INSERT INTO " + T("delivery_events") + " (event_id, tenant_id, owner_principal_id, api_key_id, send_id, recipient_id, batch_id, tags, type, state, created_at_utc, data_json) VALUES ");
                var ps = new List<(string, object?)>(chunk.Length * 12);
                for (var i = 0; i < chunk.Length; i++)
                {
                    var e = chunk[i];
                    if (i > 0)
                    {
                        sql.Append(',');
                    }

                    sql.Append($"(@a{i},@b{i},@c{i},@d{i},@e{i},@f{i},@g{i},@h{i},@i{i},@j{i},@k{i},@l{i})");
                    ps.AddRange(new (string, object?)[]
                    {
                        ($"@a{i}", e.EventId), ($"@b{i}", P(e.TenantId)), ($"@c{i}", P(e.OwnerPrincipalId)), ($"@d{i}", P(e.ApiKeyId)),
                        ($"@e{i}", P(e.SendId)), ($"@f{i}", P(e.RecipientId)), ($"@g{i}", e.BatchId), ($"@h{i}", TagsToColumn(e.Tags)),
                        ($"@i{i}", e.Type), ($"@j{i}", e.State), ($"@k{i}", P(e.CreatedAtUtc)), ($"@l{i}", e.DataJson),
                    });
                }

                await using var cmd = Cmd(c, tx, sql.ToString(), ps);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // The commit is the only point where the batch becomes visible. Until it runs, readers
            // on other connections see none of the rows.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally even when the transaction failed, after the connection and
            // transaction have been disposed.
            _sqliteWrite?.Release();
        }
    }

    /// <summary>Fills in the message id and final recipient count of an already recorded send.</summary>
    public async Task UpdateSendAsync(Guid sendId, string? messageId, int recipientCount, CancellationToken ct = default)
    {
        // Initializes before taking the write lock, for the same lock-ordering reason as
        // WriteAsync.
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
            await using var c = await _open(ct).ConfigureAwait(false);
            // A single statement with no explicit transaction. An unknown sendId updates nothing
            // and raises no error.
            await using var cmd = Cmd(c, null,
                "UPDATE " + T("delivery_sends") + " SET message_id = @mid, recipient_count = @n WHERE send_id = @id",
                new[] { ("@mid", PS(messageId)), ("@n", (object)recipientCount), ("@id", P(sendId)) });
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>Deletes rows created before <paramref name="before"/>: events, then recipients, then sends
    /// (children first), each in bounded batches so a huge backlog never holds one long transaction.</summary>
    public async Task<int> PurgeAsync(DateTimeOffset before, CancellationToken ct = default)
    {
        // Initialization happens once up front; each delete batch below then only takes the write
        // lock.
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        var total = 0;
        // Tables are purged in this order: events, then recipients, then sends, so rows that refer
        // to a send are removed before the send itself. Each table is drained completely before
        // the next one starts.
        foreach (var (table, key) in new[]
        {
            ("delivery_events", "seq"),
            ("delivery_recipients", "recipient_id"),
            ("delivery_sends", "send_id"),
        })
        {
            // Deletes at most PurgeBatchSize rows older than @b by first selecting their keys.
            // PostgreSQL joins a CTE through USING, SQL Server deletes from a TOP CTE, and SQLite
            // uses an IN subquery with LIMIT.
            var sql = _dialect switch
            {
                StorageProviderType.PostgreSql => $"WITH doomed AS (SELECT {key} FROM {table} WHERE created_at_utc < @b LIMIT {PurgeBatchSize}) DELETE FROM {table} USING doomed WHERE {table}.{key} = doomed.{key}",
                StorageProviderType.SqlServer => $"WITH doomed AS (SELECT TOP ({PurgeBatchSize}) {key} FROM dbo.{table} WHERE created_at_utc < @b) DELETE FROM doomed",
                _ => $"DELETE FROM {table} WHERE {key} IN (SELECT {key} FROM {table} WHERE created_at_utc < @b LIMIT {PurgeBatchSize})",
            };

            // Cancellation noticed between batches ends the loops and returns the count so far.
            // Cancellation that arrives during a wait or a statement surfaces from that awaited
            // call.
            while (!ct.IsCancellationRequested)
            {
                // The write lock is taken per batch and not for the whole purge, so other SQLite
                // writers can run between batches.
                if (_sqliteWrite is not null)
                {
                    await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
                }

                int deleted;
                try
                {
                    await using var c = await _open(ct).ConfigureAwait(false);
                    await using var cmd = Cmd(c, null, sql, new[] { ("@b", P(before)) });
                    deleted = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    _sqliteWrite?.Release();
                }

                total += deleted;
                // A short batch means nothing older than the cutoff is left in this table. For
                // example, batches of 2000, 2000 and 713 rows run three statements and add 4713 to
                // the total.
                if (deleted < PurgeBatchSize)
                {
                    break;
                }
            }
        }

        return total;
    }

    #endregion

    #region Sweep (the insight loop's passes)

    /// <summary>
    /// The non-final recipient states. Sweep code uses this array in C#, and the same three values
    /// appear as SQL literals in several queries.
    /// </summary>
    private static readonly string[] OpenStates = ["scheduled", "queued", "deferred"];

    // The provider monitor uses the limits the reputation circuit breaker names: at least 50 attempted
    // recipients in the last 24 hours, more than 5% hard bounces or more than 0.2% complaints.
    private const int MonitorMinSample = 50;
    private const double MonitorMaxHardBouncePercent = 5.0;
    private const double MonitorMaxComplaintPercent = 0.2;

    /// <summary>The suppression reason of a provider pool pause. The pause is an instance-wide entry
    /// (tenant and scope <see cref="Guid.Empty"/>, the provider as its address) without expiry, kept until
    /// an administrator removes it.</summary>
    public const string ProviderPauseReason = "provider_pause";

    /// <summary>Fills each send's recipient counter, the figure the statistics add up, from its recipient
    /// rows (redirect copies not counted). Sends without recipient rows keep theirs. Returns the sends changed.</summary>
    public Task<int> AggregateAsync(CancellationToken ct = default)
    {
        // A correlated count of a send's recipient rows that are not redirect copies
        // (redirect_of_id IS NULL). It appears twice in the statement below: once in SET and once
        // in the WHERE that skips sends whose count is already right.
        var count = $"(SELECT COUNT(*) FROM {T("delivery_recipients")} r WHERE r.send_id = {T("delivery_sends")}.send_id AND r.redirect_of_id IS NULL)";
        // Example: a send with recipient_count 3 and five recipient rows, one of them a redirect
        // copy, is set to 4. A send with no recipient rows fails the EXISTS test and keeps its
        // stored count. The result is the number of rows the UPDATE changed.
        return ExecuteWriteAsync(
            $"UPDATE {T("delivery_sends")} SET recipient_count = {count} WHERE recipient_count <> {count} " +
            $"AND EXISTS (SELECT 1 FROM {T("delivery_recipients")} r WHERE r.send_id = {T("delivery_sends")}.send_id)",
            Array.Empty<(string, object?)>(), ct);
    }

    /// <summary>Pauses every provider pool whose last 24 hours breach the monitor's limits, for all tenants,
    /// and returns the pools paused by this call with the reason; a pool already paused is not repeated.</summary>
    public async Task<IReadOnlyList<(string Provider, string Reason)>> PauseProvidersBreachingAsync(CancellationToken ct = default)
    {
        // A single now is used both for the 24-hour window and as the created time of each pause
        // entry.
        var now = DateTimeOffset.UtcNow;
        var breaching = new List<(string Provider, string Reason)>();
        // Groups recipients by provider over rows updated in the last 24 hours that reached an
        // attempted state. A hard bounce is a bounced row with bounce_class mailbox_unknown. A
        // complaint is a recipient with at least one delivery.complained event in the window; the
        // DISTINCT counts that recipient once.
        await using (var c = await OpenAsync(ct).ConfigureAwait(false))
        await using (var cmd = Cmd(c, null,
            "SELECT r.provider AS prov, COUNT(*) AS n, " +
            "COALESCE(SUM(CASE WHEN r.state = 'bounced' AND r.bounce_class = 'mailbox_unknown' THEN 1 ELSE 0 END), 0) AS hard, " +
            "COALESCE(SUM(CASE WHEN cp.recipient_id IS NULL THEN 0 ELSE 1 END), 0) AS compl " +
            $"FROM {T("delivery_recipients")} r LEFT JOIN (SELECT DISTINCT recipient_id FROM {T("delivery_events")} " +
            "WHERE type = 'delivery.complained' AND created_at_utc >= @since) cp ON cp.recipient_id = r.recipient_id " +
            "WHERE r.updated_at_utc >= @since AND r.state IN ('delivered', 'bounced', 'deferred', 'expired') GROUP BY r.provider",
            new[] { ("@since", P(now.AddHours(-24))) }))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var n = Convert.ToInt64(r["n"], CultureInfo.InvariantCulture);
                // Percentages of n, which is at least 1 because each group comes from at least one
                // row. Example: 200 recipients with 12 hard bounces gives 6.00%, which is over the
                // 5% limit; 400 with 1 complaint gives 0.25%, which is over 0.2%.
                var hard = Convert.ToInt64(r["hard"], CultureInfo.InvariantCulture) * 100.0 / n;
                var complaints = Convert.ToInt64(r["compl"], CultureInfo.InvariantCulture) * 100.0 / n;
                // Groups under 50 recipients are skipped whatever their rates; 40 recipients that
                // all bounced are not a breach.
                if (n >= MonitorMinSample && (hard > MonitorMaxHardBouncePercent || complaints > MonitorMaxComplaintPercent))
                {
                    breaching.Add((Convert.ToString(r["prov"], CultureInfo.InvariantCulture) ?? string.Empty, string.Create(CultureInfo.InvariantCulture,
                        $"{hard:F2}% hard bounces (limit {MonitorMaxHardBouncePercent}%), {complaints:F2}% complaints (limit {MonitorMaxComplaintPercent}%) of {n} recipients in 24 hours")));
                }
            }
        }

        var paused = new List<(string Provider, string Reason)>();
        // The reader and its connection are closed before any pause is written, because
        // UpsertSuppressionAsync takes the write lock and opens its own connection.
        foreach (var (provider, reason) in breaching)
        {
            // replace: false keeps an existing live pause. The call returns true only when it
            // inserted a new entry, so a provider that is already paused is neither rewritten nor
            // reported again.
            if (await UpsertSuppressionAsync(new DeliverySuppressionRecord
                {
                    TenantId = Guid.Empty, ScopeId = Guid.Empty, Address = provider, Reason = ProviderPauseReason,
                    Diagnostic = reason, CreatedAtUtc = now,
                }, replace: false, ct).ConfigureAwait(false))
            {
                paused.Add((provider, reason));
            }
        }

        return paused;
    }

    /// <summary>Open rows of a queue item whose last attempt left none of its rows open: the item is done,
    /// and those rows, which that attempt did not name, take its outcome (delivered when it delivered any).
    /// Returns the rows moved.</summary>
    public async Task<int> PromoteResolvedAttemptsAsync(CancellationToken ct = default)
    {
        // Selects rows of queue items that still have an open row and also have an attempted row
        // in a final state. Ordering by queue_item_id keeps each item's rows together, and the
        // read is capped at PurgeBatchSize rows.
        var rows = await ReadSweepRowsAsync(
            $"r.queue_item_id IN (SELECT o.queue_item_id FROM {T("delivery_recipients")} o WHERE o.state IN ('scheduled', 'queued', 'deferred')) " +
            $"AND r.queue_item_id IN (SELECT d.queue_item_id FROM {T("delivery_recipients")} d WHERE d.last_attempt_at_utc IS NOT NULL " +
            "AND d.state IN ('delivered', 'bounced', 'suppressed', 'expired', 'cancelled'))",
            "r.queue_item_id", Array.Empty<(string, object?)>(), ct).ConfigureAwait(false);
        // A full read may have cut the last item short, so that item waits for the next pass.
        var items = rows.GroupBy(x => x.Row.QueueItemId).ToList();
        // GroupBy keeps first-appearance order, so with the ordering above the last group is the
        // last item read, which is the one that may be missing rows.
        if (rows.Count == PurgeBatchSize) items.RemoveAt(items.Count - 1);
        var now = DateTimeOffset.UtcNow;
        var resolved = new List<(DeliveryRecipientRecord Row, DateTimeOffset Read, IReadOnlyList<string> Tags)>();
        foreach (var item in items)
        {
            // The newest attempt time across the item. Rows with that exact time count as the last
            // attempt, and rows never attempted are ignored by Max.
            var latest = item.Max(x => x.Row.LastAttemptAtUtc);
            var last = item.Select(x => x.Row).Where(r => r.LastAttemptAtUtc == latest).ToList();
            // If any row of the last attempt is still open, the item is not finished and is left
            // for a later pass.
            if (latest is null || last.Any(r => OpenStates.Contains(r.State)))
            {
                continue;
            }

            // Example: a last attempt with one delivered row and one bounced row resolves to
            // delivered. With only bounced and expired rows, it takes the state of whichever row
            // comes first among them.
            var final = last.Any(r => r.State == "delivered") ? "delivered" : last[0].State;
            // Only the open rows change; rows that already hold a final state keep it. Each
            // changed row is stamped with now. Its Read value still holds the update time as read,
            // which WriteSweepAsync uses to detect concurrent changes.
            foreach (var x in item.Where(x => OpenStates.Contains(x.Row.State)))
            {
                x.Row.State = final;
                x.Row.NextAttemptAtUtc = null;
                x.Row.UpdatedAtUtc = now;
                resolved.Add(x);
            }
        }

        return await WriteSweepAsync(resolved, ct).ConfigureAwait(false);
    }

    /// <summary>Scheduled and deferred rows whose next attempt is past due: the attempt they waited for is
    /// over, and they are queued again, due now. Returns the attempts (queue items) and recipients requeued.</summary>
    public async Task<(int Attempts, int Recipients)> ExpireStaleAttemptsAsync(CancellationToken ct = default)
    {
        // Rows whose next attempt is before now and that are still scheduled or deferred are read,
        // oldest next attempt first, at most PurgeBatchSize per pass.
        var now = DateTimeOffset.UtcNow;
        var rows = await ReadSweepRowsAsync("r.state IN ('scheduled', 'deferred') AND r.next_attempt_at_utc < @now",
            "r.next_attempt_at_utc", new[] { ("@now", P(now)) }, ct).ConfigureAwait(false);
        // Each row becomes queued and due at now. WriteSweepAsync then logs a delivery.queued
        // event for each row it writes.
        foreach (var (row, _, _) in rows)
        {
            row.State = "queued";
            row.NextAttemptAtUtc = now;
            row.UpdatedAtUtc = now;
        }

        var written = await WriteSweepAsync(rows, ct).ConfigureAwait(false);
        // WriteSweepAsync puts the read time back on rows it skipped, so only rows actually
        // written still have UpdatedAtUtc equal to now. Those rows are counted by distinct queue
        // item, falling back to the recipient id when there is no queue item. Example: five rows
        // written across two queue items return (2, 5).
        return (rows.Where(x => x.Row.UpdatedAtUtc == now).Select(x => x.Row.QueueItemId ?? x.Row.RecipientId).Distinct().Count(), written);
    }

    /// <summary>Drops at most <paramref name="limit"/> queue-progress events (<c>delivery.queued</c>), which
    /// only the live stream replays, created before <paramref name="before"/>.</summary>
    public Task<int> ExpireStreamsAsync(DateTimeOffset before, int limit, CancellationToken ct = default) =>
        DeleteBoundedAsync("delivery_events", "seq", "type = 'delivery.queued' AND created_at_utc < @b",
            new[] { ("@b", P(before)) }, limit, ct);

    /// <summary>Retention, at most <paramref name="limit"/> rows per table and pass: events created before
    /// <paramref name="before"/>; recipients created before it once final, open ones only
    /// <paramref name="openGrace"/> later; then sends before it that have no recipient left.</summary>
    public async Task<int> RetainRecipientsAsync(DateTimeOffset before, TimeSpan openGrace, int limit, CancellationToken ct = default)
    {
        // Runs three bounded deletes in turn, so one pass removes at most 3 × limit rows. Events
        // go first, then recipients, then sends.
        var total = await DeleteBoundedAsync("delivery_events", "seq", "created_at_utc < @b",
            new[] { ("@b", P(before)) }, limit, ct).ConfigureAwait(false);
        // Example with before T and a seven-day openGrace: final recipients created before T are
        // removed, while open ones stay until they were created before T minus seven days.
        total += await DeleteBoundedAsync("delivery_recipients", "recipient_id",
            "(created_at_utc < @g OR (created_at_utc < @b AND state NOT IN ('scheduled', 'queued', 'deferred')))",
            new[] { ("@b", P(before)), ("@g", P(before - openGrace)) }, limit, ct).ConfigureAwait(false);
        // A send is removed only when none of its recipient rows remain. A send whose recipients
        // are still inside the grace period therefore survives this pass.
        total += await DeleteBoundedAsync("delivery_sends", "send_id",
            $"created_at_utc < @b AND NOT EXISTS (SELECT 1 FROM {T("delivery_recipients")} r WHERE r.send_id = {T("delivery_sends")}.send_id)",
            new[] { ("@b", P(before)) }, limit, ct).ConfigureAwait(false);
        return total;
    }

    private async Task<List<(DeliveryRecipientRecord Row, DateTimeOffset Read, IReadOnlyList<string> Tags)>> ReadSweepRowsAsync(
        string where, string orderBy, IEnumerable<(string, object?)> ps, CancellationToken ct)
    {
        // SQL Server caps the read with TOP; the other dialects append LIMIT after the ORDER BY.
        var top = _dialect == StorageProviderType.SqlServer ? $"TOP ({PurgeBatchSize}) " : string.Empty;
        var lim = _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {PurgeBatchSize}";
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // The LEFT JOIN brings in the send's tags so the sweep events can carry them. A recipient
        // with no send row gets empty tags.
        await using var cmd = Cmd(c, null,
            $"SELECT {top}r.*, s.tags AS s_tags FROM {T("delivery_recipients")} r LEFT JOIN {T("delivery_sends")} s ON s.send_id = r.send_id WHERE {where} ORDER BY {orderBy}{lim}",
            ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<(DeliveryRecipientRecord, DateTimeOffset, IReadOnlyList<string>)>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var row = ReadRecipient(r);
            // The update time as read is kept next to the row. WriteSweepAsync compares it with
            // the database value to decide whether the row may still be overwritten.
            list.Add((row, row.UpdatedAtUtc, TagsFromColumn(ReadStrN(r["s_tags"]))));
        }

        return list;
    }

    /// <summary>Writes each row's new state with its event in one transaction. A row another writer
    /// changed since it was read (its update time moved) is left as that writer put it. Returns the rows written.</summary>
    private async Task<int> WriteSweepAsync(
        IReadOnlyList<(DeliveryRecipientRecord Row, DateTimeOffset Read, IReadOnlyList<string> Tags)> rows, CancellationToken ct)
    {
        // An empty set returns 0 without taking the lock or opening a connection.
        if (rows.Count == 0)
        {
            return 0;
        }

        // Callers reach this method after a read through OpenAsync, so the schema already exists
        // and only the write lock is needed here.
        if (_sqliteWrite is not null)
        {
            await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            var written = 0;
            await using var c = await _open(ct).ConfigureAwait(false);
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            foreach (var (r, read, tags) in rows)
            {
                // Compare-and-set on updated_at_utc: the row is written only if nobody changed it
                // since the read. The same statement also clears throttle_reason.
                await using (var up = Cmd(c, tx,
                    $"UPDATE {T("delivery_recipients")} SET state = @s, next_attempt_at_utc = @na, throttle_reason = NULL, updated_at_utc = @u WHERE recipient_id = @id AND updated_at_utc = @read",
                    new[] { ("@s", (object)r.State), ("@na", P(r.NextAttemptAtUtc)), ("@u", P(r.UpdatedAtUtc)), ("@id", P(r.RecipientId)), ("@read", P(read)) }))
                {
                    // Zero rows means another writer moved the row, or it was deleted. The row is
                    // skipped and no event is written for it.
                    if (await up.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 0)
                    {
                        // The read time is restored on the skipped row so that
                        // ExpireStaleAttemptsAsync's UpdatedAtUtc == now test leaves it out of its
                        // counts.
                        r.UpdatedAtUtc = read;
                        continue;
                    }
                }

                // Cleared on the object as well, so the event payload shows the null that was just
                // written.
                r.ThrottleReason = null;
                // The event id comes from this key: recipient id, new state, attempt count and
                // next attempt in Unix seconds (empty when there is none). Repeating the same
                // transition produces the same id, "evt_" followed by the first 24 hex characters
                // of the key's SHA-256.
                var key = $"{r.RecipientId:N}|{r.State}|{r.Attempts}|{r.NextAttemptAtUtc?.ToUnixTimeSeconds()}";
                var data = JsonSerializer.Serialize(new
                {
                    sendId = r.SendId, recipientId = r.RecipientId, batchId = r.BatchId, address = r.Address, state = r.State,
                    attempts = r.Attempts, lastAttemptAt = r.LastAttemptAtUtc, nextAttemptAt = r.NextAttemptAtUtc, smtpCode = r.SmtpCode,
                    lastResponse = r.LastResponse, targetMx = r.TargetMx, tls = r.Tls, throttleReason = r.ThrottleReason,
                    bounceClass = r.BounceClass, redirectOfId = r.RedirectOfId, redirectedToId = r.RedirectedToId, provider = r.Provider,
                });
                // The event uses the row's new update time and state. A scheduled row is logged as
                // delivery.queued; any other state becomes "delivery." followed by the state, for
                // example delivery.queued for a requeued row.
                await using var ev = Cmd(c, tx,
                    "INSERT INTO " + T("delivery_events") + " (event_id, tenant_id, owner_principal_id, api_key_id, send_id, recipient_id, batch_id, tags, type, state, created_at_utc, data_json) " +
                    "VALUES (@a, @b, @c, @d, @e, @f, @g, @h, @i, @j, @k, @l)",
                    new[]
                    {
                        ("@a", (object)("evt_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24])),
                        ("@b", P(r.TenantId)), ("@c", P(r.OwnerPrincipalId)), ("@d", P(r.ApiKeyId)), ("@e", P(r.SendId)), ("@f", P(r.RecipientId)),
                        ("@g", r.BatchId), ("@h", TagsToColumn(tags)), ("@i", r.State == "scheduled" ? "delivery.queued" : "delivery." + r.State),
                        ("@j", r.State), ("@k", P(r.UpdatedAtUtc)), ("@l", data),
                    });
                await ev.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // Counts only rows whose update succeeded. All of them commit together below, or
                // none do if a statement throws.
                written++;
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            return written;
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>Deletes at most <paramref name="limit"/> rows of <paramref name="table"/> matching
    /// <paramref name="where"/>, the way <see cref="PurgeAsync"/> deletes one batch.</summary>
    private Task<int> DeleteBoundedAsync(string table, string key, string where, IEnumerable<(string, object?)> ps, int limit, CancellationToken ct)
    {
        // The same three delete shapes as PurgeAsync, with a caller-supplied predicate and limit.
        // On SQL Server the table name gets the dbo prefix in the template; on the others the bare
        // name is used. The result is the number of rows deleted, not the number selected.
        var sql = _dialect switch
        {
            StorageProviderType.PostgreSql => $"WITH doomed AS (SELECT {key} FROM {table} WHERE {where} LIMIT {limit}) DELETE FROM {table} USING doomed WHERE {table}.{key} = doomed.{key}",
            StorageProviderType.SqlServer => $"WITH doomed AS (SELECT TOP ({limit}) {key} FROM dbo.{table} WHERE {where}) DELETE FROM doomed",
            _ => $"DELETE FROM {table} WHERE {key} IN (SELECT {key} FROM {table} WHERE {where} LIMIT {limit})",
        };
        return ExecuteWriteAsync(sql, ps, ct);
    }

    /// <summary>
    /// Shared path for single-statement writes: initialize first, then the write lock, then one
    /// statement on a new connection. The result is the number of affected rows the provider
    /// reports.
    /// </summary>
    private async Task<int> ExecuteWriteAsync(string sql, IEnumerable<(string, object?)> ps, CancellationToken ct)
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
            await using var c = await _open(ct).ConfigureAwait(false);
            await using var cmd = Cmd(c, null, sql, ps);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    #endregion

    #region Queries (API reads + worker reports)

    /// <summary>
    /// Maps a delivery_sends row. Missing text falls back to an empty string, and tags are decoded
    /// from their bar encoding.
    /// </summary>
    private static DeliverySendRecord ReadSend(DbDataReader r) => new()
    {
        SendId = ReadGuid(r["send_id"]),
        TenantId = ReadGuid(r["tenant_id"]),
        OwnerPrincipalId = ReadGuidN(r["owner_principal_id"]),
        ApiKeyId = ReadGuidN(r["api_key_id"]),
        BatchId = Convert.ToString(r["batch_id"], CultureInfo.InvariantCulture) ?? string.Empty,
        Tags = TagsFromColumn(ReadStrN(r["tags"])),
        MetadataJson = ReadStrN(r["metadata_json"]),
        MessageId = ReadStrN(r["message_id"]),
        Sender = Convert.ToString(r["sender"], CultureInfo.InvariantCulture) ?? string.Empty,
        Category = ReadStrN(r["category"]),
        RecipientCount = Convert.ToInt32(r["recipient_count"], CultureInfo.InvariantCulture),
        CreatedAtUtc = ReadTime(r["created_at_utc"]),
    };

    /// <summary>
    /// Maps a delivery_recipients row, including the columns added later. For rows from before
    /// those columns existed, a NULL blob_size reads as 0, a NULL priority as 0, and tls_used is
    /// read as a nullable bool.
    /// </summary>
    private static DeliveryRecipientRecord ReadRecipient(DbDataReader r) => new()
    {
        RecipientId = ReadGuid(r["recipient_id"]),
        SendId = ReadGuid(r["send_id"]),
        QueueItemId = ReadGuidN(r["queue_item_id"]),
        TenantId = ReadGuid(r["tenant_id"]),
        OwnerPrincipalId = ReadGuidN(r["owner_principal_id"]),
        ApiKeyId = ReadGuidN(r["api_key_id"]),
        BatchId = Convert.ToString(r["batch_id"], CultureInfo.InvariantCulture) ?? string.Empty,
        Address = Convert.ToString(r["address"], CultureInfo.InvariantCulture) ?? string.Empty,
        Provider = Convert.ToString(r["provider"], CultureInfo.InvariantCulture) ?? string.Empty,
        State = Convert.ToString(r["state"], CultureInfo.InvariantCulture) ?? string.Empty,
        Attempts = Convert.ToInt32(r["attempts"], CultureInfo.InvariantCulture),
        LastAttemptAtUtc = ReadTimeN(r["last_attempt_at_utc"]),
        NextAttemptAtUtc = ReadTimeN(r["next_attempt_at_utc"]),
        SmtpCode = ReadIntN(r["smtp_code"]),
        LastResponse = ReadStrN(r["last_response"]),
        TargetMx = ReadStrN(r["target_mx"]),
        Tls = ReadIntN(r["tls_used"]) is { } tval ? tval != 0 : null,
        ThrottleReason = ReadStrN(r["throttle_reason"]),
        BounceClass = ReadStrN(r["bounce_class"]),
        RedirectOfId = ReadGuidN(r["redirect_of_id"]),
        RedirectedToId = ReadGuidN(r["redirected_to_id"]),
        BlobSha256 = ReadStrN(r["blob_sha256"]),
        BlobSize = r["blob_size"] is DBNull or null ? 0L : Convert.ToInt64(r["blob_size"], CultureInfo.InvariantCulture),
        EnvelopeSender = ReadStrN(r["envelope_sender"]),
        Priority = ReadIntN(r["priority"]) ?? 0,
        CreatedAtUtc = ReadTime(r["created_at_utc"]),
        UpdatedAtUtc = ReadTime(r["updated_at_utc"]),
    };

    /// <summary>
    /// Maps an event row. MetadataJson comes from the s_metadata alias, which only ListEventsAsync
    /// selects, and DataJson falls back to "{}".
    /// </summary>
    private static DeliveryEventRecord ReadEvent(DbDataReader r) => new()
    {
        Seq = Convert.ToInt64(r["seq"], CultureInfo.InvariantCulture),
        EventId = Convert.ToString(r["event_id"], CultureInfo.InvariantCulture) ?? string.Empty,
        TenantId = ReadGuid(r["tenant_id"]),
        OwnerPrincipalId = ReadGuidN(r["owner_principal_id"]),
        ApiKeyId = ReadGuidN(r["api_key_id"]),
        SendId = ReadGuid(r["send_id"]),
        RecipientId = ReadGuidN(r["recipient_id"]),
        BatchId = Convert.ToString(r["batch_id"], CultureInfo.InvariantCulture) ?? string.Empty,
        Tags = TagsFromColumn(ReadStrN(r["tags"])),
        Type = Convert.ToString(r["type"], CultureInfo.InvariantCulture) ?? string.Empty,
        State = Convert.ToString(r["state"], CultureInfo.InvariantCulture) ?? string.Empty,
        CreatedAtUtc = ReadTime(r["created_at_utc"]),
        DataJson = Convert.ToString(r["data_json"], CultureInfo.InvariantCulture) ?? "{}",
        MetadataJson = ReadStrN(r["s_metadata"]),
    };

    public async Task<DeliverySendRecord?> GetSendAsync(
        Guid sendId,
        DeliveryAccessFilter filter,
        CancellationToken ct = default)
    {
        // A send outside the filter's scope returns null, just like a send id that does not exist.
        var sql = new StringBuilder("SELECT * FROM " + T("delivery_sends") + " WHERE send_id = @id");
        var ps = new List<(string, object?)> { ("@id", P(sendId)) };
        Access(sql, ps, filter, string.Empty, g => P(g));
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, sql.ToString(), ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSend(r) : null;
    }

    /// <summary>Every recipient of a send, bounded by <paramref name="limit"/>.</summary>
    public async Task<IReadOnlyList<DeliveryRecipientRecord>> ListRecipientsBySendAsync(
        Guid sendId,
        int limit = 5000,
        CancellationToken ct = default)
    {
        // This query takes no access filter; the list is ordered by address and capped at limit,
        // 5000 by default.
        var top = _dialect == StorageProviderType.SqlServer ? $"TOP ({limit}) " : string.Empty;
        var page = _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {limit}";
        return await ReadRecipientsAsync(
            $"SELECT {top}* FROM {T("delivery_recipients")} WHERE send_id = @id ORDER BY address{page}",
            new List<(string, object?)> { ("@id", P(sendId)) },
            ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<DeliveryRecipientRecord>> ListRecipientsByQueueItemAsync(
        Guid queueItemId,
        CancellationToken ct = default)
    {
        // No cap and no access filter: every recipient row linked to the queue item is returned.
        return ReadRecipientsAsync(
            "SELECT * FROM " + T("delivery_recipients") + " WHERE queue_item_id = @q",
            new List<(string, object?)> { ("@q", P(queueItemId)) },
            ct);
    }

    /// <summary>
    /// Shared reader for recipient queries. It initializes through OpenAsync and materializes every
    /// row before the connection is disposed.
    /// </summary>
    private async Task<IReadOnlyList<DeliveryRecipientRecord>> ReadRecipientsAsync(
        string sql,
        List<(string, object?)> ps,
        CancellationToken ct)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, sql, ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<DeliveryRecipientRecord>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadRecipient(r));
        }

        return list;
    }

    public async Task<(IReadOnlyList<DeliverySendRecord> Items, int Total)> ListSendsAsync(
        DeliveryAccessFilter filter,
        DateTimeOffset since,
        DateTimeOffset? until,
        string? tag,
        string? state,
        string? batchId,
        int offset,
        int limit,
        CancellationToken ct = default)
    {
        // The window is closed at both ends, since >= since and <= until, and until is optional.
        var where = new StringBuilder(" WHERE s.created_at_utc >= @since");
        var ps = new List<(string, object?)> { ("@since", P(since)) };
        if (until is { } u)
        {
            where.Append(" AND s.created_at_utc <= @until");
            ps.Add(("@until", P(u)));
        }

        Access(where, ps, filter, "s.", g => P(g));
        // A tag matches only as a whole bar-delimited tag, through TagPattern with backslash as
        // the escape character.
        if (!string.IsNullOrEmpty(tag))
        {
            where.Append(" AND s.tags LIKE @tag ESCAPE '\\'");
            ps.Add(("@tag", TagPattern(tag)));
        }

        if (!string.IsNullOrEmpty(batchId))
        {
            where.Append(" AND s.batch_id = @batch");
            ps.Add(("@batch", batchId));
        }

        // The state filter keeps a send when at least one of its recipients is in that state.
        if (!string.IsNullOrEmpty(state))
        {
            where.Append(" AND EXISTS (SELECT 1 FROM " + T("delivery_recipients") + " r WHERE r.send_id = s.send_id AND r.state = @state)");
            ps.Add(("@state", state));
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // The count and the page use the same WHERE text and parameter list. Cmd makes new
        // parameters for each command, so reusing the list is allowed.
        await using (var cnt = Cmd(c, null, "SELECT COUNT(*) FROM " + T("delivery_sends") + " s" + where, ps))
        {
            var total = Convert.ToInt32(await cnt.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
            var list = new List<DeliverySendRecord>();
            // Newest first, with send_id as a tie-breaker so rows created at the same time keep a
            // stable order from page to page.
            await using (var cmd = Cmd(c, null,
                "SELECT s.* FROM " + T("delivery_sends") + " s" + where + " ORDER BY s.created_at_utc DESC, s.send_id DESC" + Page(limit, offset),
                ps))
            {
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    list.Add(ReadSend(r));
                }
            }

            return (list, total);
        }
    }

    /// <summary>Recipient state counts per send for a set of sends (one grouped query, not N+1).</summary>
    public async Task<Dictionary<Guid, Dictionary<string, int>>> CountStatesAsync(
        IReadOnlyList<Guid> sendIds,
        CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, Dictionary<string, int>>();
        // Returns early because an empty IN () list is not valid SQL.
        if (sendIds.Count == 0)
        {
            return result;
        }

        var ps = new List<(string, object?)>();
        var names = new List<string>();
        // One parameter per send id. Sends with no recipient rows do not appear in the result.
        // Example: ids A and B, where only A has two delivered and one bounced row, give {A:
        // {delivered: 2, bounced: 1}}.
        for (var i = 0; i < sendIds.Count; i++)
        {
            names.Add($"@s{i}");
            ps.Add(($"@s{i}", P(sendIds[i])));
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null,
            $"SELECT send_id, state, COUNT(*) AS n FROM {T("delivery_recipients")} WHERE send_id IN ({string.Join(',', names)}) GROUP BY send_id, state",
            ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var sendId = ReadGuid(r["send_id"]);
            // Rows for the same send come back in several groups, one per state, and share one
            // inner dictionary.
            if (!result.TryGetValue(sendId, out var states))
            {
                result[sendId] = states = new Dictionary<string, int>(StringComparer.Ordinal);
            }

            states[Convert.ToString(r["state"], CultureInfo.InvariantCulture) ?? string.Empty] =
                Convert.ToInt32(r["n"], CultureInfo.InvariantCulture);
        }

        return result;
    }

    /// <summary>Batch-wide totals: send count, first send time, and recipient groups by state/throttle/provider.</summary>
    public async Task<(int Sends, DateTimeOffset? First, IReadOnlyList<DeliveryBatchGroup> Groups)> SummarizeBatchAsync(
        string batchId,
        DeliveryAccessFilter filter,
        CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);

        // The same WHERE text and parameters are reused against delivery_recipients. This works
        // because both tables have batch_id, tenant_id, owner_principal_id and api_key_id columns.
        var sw = new StringBuilder(" WHERE batch_id = @b");
        var sps = new List<(string, object?)> { ("@b", batchId) };
        Access(sw, sps, filter, string.Empty, g => P(g));
        DateTimeOffset? first = null;
        int sends;
        await using (var cmd = Cmd(c, null, "SELECT COUNT(*) AS n, MIN(created_at_utc) AS first_at FROM " + T("delivery_sends") + sw, sps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // An aggregate query with no GROUP BY returns exactly one row, so the result of
            // ReadAsync can be ignored. MIN is NULL when nothing matched, and ReadTimeN turns it
            // into null.
            await r.ReadAsync(ct).ConfigureAwait(false);
            sends = Convert.ToInt32(r["n"], CultureInfo.InvariantCulture);
            first = ReadTimeN(r["first_at"]);
        }

        var groups = new List<DeliveryBatchGroup>();
        // With no matching sends the recipient query is skipped and an empty group list is
        // returned.
        if (sends == 0)
        {
            return (0, null, groups);
        }

        // Recipients are grouped by state, throttle reason and provider. Each group carries its
        // earliest next attempt and latest update, so the summary can show when the group moves
        // next and when it last changed.
        await using (var cmd = Cmd(c, null,
            $"SELECT state, throttle_reason, provider, COUNT(*) AS n, MIN(next_attempt_at_utc) AS next_at, MAX(updated_at_utc) AS last_at FROM {T("delivery_recipients")}{sw} GROUP BY state, throttle_reason, provider",
            sps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                groups.Add(new DeliveryBatchGroup(
                    Convert.ToString(r["state"], CultureInfo.InvariantCulture) ?? string.Empty,
                    ReadStrN(r["throttle_reason"]),
                    Convert.ToString(r["provider"], CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToInt32(r["n"], CultureInfo.InvariantCulture),
                    ReadTimeN(r["next_at"]),
                    ReadTimeN(r["last_at"])));
            }
        }

        return (sends, first, groups);
    }

    public async Task<IReadOnlyList<DeliveryEventRecord>> ListEventsAsync(
        DeliveryAccessFilter filter,
        long afterSeq,
        DateTimeOffset since,
        DateTimeOffset? until,
        string? batchId,
        string? tag,
        Guid? sendId,
        int limit,
        CancellationToken ct = default)
    {
        var sql = new StringBuilder();
        // Cursor read: events with seq greater than afterSeq, inside the time window, in seq
        // order, at most limit rows.
        var top = _dialect == StorageProviderType.SqlServer ? $"TOP ({limit}) " : string.Empty;
        // The LEFT JOIN attaches the send's metadata as s_metadata. Events whose send row is gone
        // still come back, with null metadata.
        sql.Append($"SELECT {top}e.*, s.metadata_json AS s_metadata FROM {T("delivery_events")} e LEFT JOIN {T("delivery_sends")} s ON s.send_id = e.send_id WHERE e.seq > @after AND e.created_at_utc >= @since");
        // afterSeq is bound as a raw long; only GUIDs and times go through P.
        var ps = new List<(string, object?)> { ("@after", afterSeq), ("@since", P(since)) };
        if (until is { } u)
        {
            sql.Append(" AND e.created_at_utc <= @until");
            ps.Add(("@until", P(u)));
        }

        Access(sql, ps, filter, "e.", g => P(g));
        if (!string.IsNullOrEmpty(batchId))
        {
            sql.Append(" AND e.batch_id = @batch");
            ps.Add(("@batch", batchId));
        }

        if (!string.IsNullOrEmpty(tag))
        {
            sql.Append(" AND e.tags LIKE @tag ESCAPE '\\'");
            ps.Add(("@tag", TagPattern(tag)));
        }

        if (sendId is { } send)
        {
            sql.Append(" AND e.send_id = @send");
            ps.Add(("@send", P(send)));
        }

        // Ordering by seq lets the caller pass the last seq it received as the next afterSeq. SQL
        // Server already applied TOP at the start of the statement.
        sql.Append(" ORDER BY e.seq");
        if (_dialect != StorageProviderType.SqlServer)
        {
            sql.Append($" LIMIT {limit}");
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, sql.ToString(), ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<DeliveryEventRecord>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadEvent(r));
        }

        return list;
    }

    /// <summary>Distinct queue items of recipients that are still scheduled, queued or deferred.</summary>
    public async Task<IReadOnlyList<Guid>> ListOpenQueueItemIdsAsync(int limit, CancellationToken ct = default)
    {
        var top = _dialect == StorageProviderType.SqlServer ? $"TOP ({limit}) " : string.Empty;
        var lim = _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {limit}";
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // The WHERE clause is the same predicate as the filtered index ix_dlv_rcpts_open_queue.
        // DISTINCT is applied before TOP or LIMIT, so limit counts queue items, not rows.
        await using var cmd = Cmd(c, null,
            $"SELECT DISTINCT {top}queue_item_id FROM {T("delivery_recipients")} WHERE queue_item_id IS NOT NULL AND state IN ('scheduled', 'queued', 'deferred'){lim}",
            Array.Empty<(string, object?)>());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<Guid>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(ReadGuid(r[0]));
        }

        return list;
    }

    /// <summary>Access-filtered point read of one recipient. <c>null</c> on miss.</summary>
    public async Task<DeliveryRecipientRecord?> GetRecipientAsync(
        Guid recipientId,
        DeliveryAccessFilter filter,
        CancellationToken ct = default)
    {
        // A recipient outside the filter's scope reads as null, the same as one that does not
        // exist.
        var sql = new StringBuilder("SELECT * FROM " + T("delivery_recipients") + " WHERE recipient_id = @id");
        var ps = new List<(string, object?)> { ("@id", P(recipientId)) };
        Access(sql, ps, filter, string.Empty, g => P(g));
        var rows = await ReadRecipientsAsync(sql.ToString(), ps, ct).ConfigureAwait(false);
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>Access-filtered recipient search by send, batch and states. The state IN-list is a
    /// parameter run, never interpolated.</summary>
    public async Task<IReadOnlyList<DeliveryRecipientRecord>> ListRecipientsAsync(
        Guid? sendId,
        string? batchId,
        DeliveryAccessFilter filter,
        IReadOnlyList<string>? states,
        int limit,
        CancellationToken ct = default)
    {
        var top = _dialect == StorageProviderType.SqlServer ? $"TOP ({limit}) " : string.Empty;
        // WHERE 1 = 1 lets every optional predicate below start with AND whatever was appended
        // before it.
        var sql = new StringBuilder($"SELECT {top}* FROM {T("delivery_recipients")} WHERE 1 = 1");
        var ps = new List<(string, object?)>();
        if (sendId is { } send)
        {
            sql.Append(" AND send_id = @send");
            ps.Add(("@send", P(send)));
        }

        // Only a null batchId skips this filter. An empty string still filters, and matches rows
        // whose batch_id is empty.
        if (batchId is not null)
        {
            sql.Append(" AND batch_id = @batch");
            ps.Add(("@batch", batchId));
        }

        Access(sql, ps, filter, string.Empty, g => P(g));
        // One parameter per state, named @st0, @st1 and so on. A null or empty list adds no state
        // filter at all.
        if (states is { Count: > 0 })
        {
            var names = new List<string>();
            for (var i = 0; i < states.Count; i++)
            {
                names.Add($"@st{i}");
                ps.Add(($"@st{i}", states[i]));
            }

            sql.Append($" AND state IN ({string.Join(',', names)})");
        }

        // Oldest first. SQL Server already applied TOP in the SELECT, so only the other dialects
        // get LIMIT.
        sql.Append(" ORDER BY created_at_utc");
        if (_dialect != StorageProviderType.SqlServer)
        {
            sql.Append($" LIMIT {limit}");
        }

        return await ReadRecipientsAsync(sql.ToString(), ps, ct).ConfigureAwait(false);
    }

    /// <summary>The most recent send with this message id.</summary>
    public async Task<DeliverySendRecord?> FindSendByMessageIdAsync(
        string messageId,
        CancellationToken ct = default)
    {
        // Several sends may share a message id; the newest one by created time wins.
        var top = _dialect == StorageProviderType.SqlServer ? "TOP (1) " : string.Empty;
        var lim = _dialect == StorageProviderType.SqlServer ? string.Empty : " LIMIT 1";
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null,
            $"SELECT {top}* FROM {T("delivery_sends")} WHERE message_id = @mid ORDER BY created_at_utc DESC{lim}",
            new[] { ("@mid", (object?)messageId) });
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSend(r) : null;
    }

    /// <summary>The most recent send with this message id within one tenant.</summary>
    public async Task<DeliverySendRecord?> FindSendByMessageIdAsync(
        string messageId,
        Guid tenantId,
        CancellationToken ct = default)
    {
        // Same lookup as the overload above, restricted to one tenant.
        var top = _dialect == StorageProviderType.SqlServer ? "TOP (1) " : string.Empty;
        var lim = _dialect == StorageProviderType.SqlServer ? string.Empty : " LIMIT 1";
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null,
            $"SELECT {top}* FROM {T("delivery_sends")} WHERE message_id = @mid AND tenant_id = @t ORDER BY created_at_utc DESC{lim}",
            new[] { ("@mid", (object?)messageId), ("@t", P(tenantId)) });
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadSend(r) : null;
    }

    /// <summary>
    /// True when any of (up to 20 of) <paramref name="addresses"/>, trimmed and lower-cased, has been
    /// recorded as an SMTP envelope sender since <paramref name="since"/>: first as an exact match, then,
    /// per address, as a <c>local+nxb-...@domain</c> variant found by a range scan on the local part plus
    /// a domain suffix match.
    /// </summary>
    public async Task<bool> HasRecentEnvelopeSenderAsync(
        IReadOnlyCollection<string> addresses,
        DateTimeOffset since,
        CancellationToken ct = default)
    {
        // Blank values and values without '@' are dropped. The rest are trimmed, lower-cased,
        // deduplicated and limited to the first 20, so at most 21 queries run (one exact, then one
        // per address).
        var distinct = addresses
            .Where(a => !string.IsNullOrWhiteSpace(a) && a.Contains('@'))
            .Select(a => a.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .Take(20)
            .ToList();
        // Nothing usable to look up, so the result is false without opening a connection.
        if (distinct.Count == 0)
        {
            return false;
        }

        var top = _dialect == StorageProviderType.SqlServer ? "TOP (1) " : string.Empty;
        var lim = _dialect == StorageProviderType.SqlServer ? string.Empty : " LIMIT 1";
        var sinceValue = P(since);
        await using var c = await OpenAsync(ct).ConfigureAwait(false);

        // @since is the first parameter, followed by @e0 through @e19 for the exact IN list.
        var exactParams = new List<(string, object?)>(distinct.Count + 1) { ("@since", sinceValue) };
        var exactNames = new List<string>(distinct.Count);
        for (var i = 0; i < distinct.Count; i++)
        {
            exactNames.Add($"@e{i}");
            exactParams.Add(($"@e{i}", (object)distinct[i]));
        }

        // A single exact-match query covers every address. Any returned row, read through
        // ExecuteScalar, ends the search with true.
        await using (var cmd = Cmd(c, null,
            $"SELECT {top}1 FROM {T("delivery_recipients")} WHERE envelope_sender IN ({string.Join(',', exactNames)}) AND created_at_utc >= @since{lim}",
            exactParams))
        {
            var hit = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (hit is not null and not DBNull)
            {
                return true;
            }
        }

        foreach (var address in distinct)
        {
            var at = address.LastIndexOf('@');
            // An address that starts with '@' has no local part, so it is skipped.
            if (at <= 0)
            {
                continue;
            }

            var localPart = address[..at];
            var domain = address[at..];
            // In code-point order '.' is the character right after '-', so the half-open range
            // from local+nxb- up to local+nxb. holds the strings that begin with local+nxb-.
            // Example: for local part a, the range runs from "a+nxb-" to "a+nxb.".
            var low = localPart + "+nxb-";
            var hi = localPart + "+nxb.";
            // The domain, which includes its '@', is escaped for LIKE and prefixed with %. The
            // range scan and this suffix match must both succeed, so "a+nxb-x@d" matches for the
            // address a@d.
            var suffix = domain
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("%", "\\%", StringComparison.Ordinal)
                .Replace("_", "\\_", StringComparison.Ordinal);
            await using var cmd = Cmd(c, null,
                $"SELECT {top}1 FROM {T("delivery_recipients")} WHERE envelope_sender >= @lo AND envelope_sender < @hi AND envelope_sender LIKE @suf ESCAPE '\\' AND created_at_utc >= @since{lim}",
                new (string, object?)[] { ("@lo", low), ("@hi", hi), ("@suf", "%" + suffix), ("@since", sinceValue) });
            var hit = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (hit is not null and not DBNull)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Count of one address's bounces of a class since a point in time.</summary>
    public async Task<int> CountBouncesAsync(
        DeliveryAccessFilter filter,
        string address,
        string bounceClass,
        DateTimeOffset since,
        CancellationToken ct = default)
    {
        // Counts bounces whose last update falls at or after since, for the exact address string
        // (no normalization) and class given, scoped by the filter.
        var sql = new StringBuilder("SELECT COUNT(*) FROM " + T("delivery_recipients") + " WHERE address = @a AND state = 'bounced' AND bounce_class = @bc AND updated_at_utc >= @since");
        var ps = new List<(string, object?)> { ("@a", address), ("@bc", bounceClass), ("@since", P(since)) };
        Access(sql, ps, filter, string.Empty, g => P(g));
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, sql.ToString(), ps);
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
    }

    #endregion

    #region Suppressions

    /// <summary>
    /// Maps a suppression row. A missing reason reads as "manual"; the column is NOT NULL, so this
    /// fallback applies only if the provider returns null.
    /// </summary>
    private static DeliverySuppressionRecord ReadSuppression(DbDataReader r) => new()
    {
        TenantId = ReadGuid(r["tenant_id"]),
        ScopeId = ReadGuid(r["scope_id"]),
        Address = Convert.ToString(r["address"], CultureInfo.InvariantCulture) ?? string.Empty,
        Reason = Convert.ToString(r["reason"], CultureInfo.InvariantCulture) ?? "manual",
        BounceClass = ReadStrN(r["bounce_class"]),
        Diagnostic = ReadStrN(r["diagnostic"]),
        SendId = ReadGuidN(r["send_id"]),
        RecipientId = ReadGuidN(r["recipient_id"]),
        CreatedAtUtc = ReadTime(r["created_at_utc"]),
        ExpiresAtUtc = ReadTimeN(r["expires_at_utc"]),
    };

    /// <summary>Inserts a suppression; <paramref name="replace"/> decides whether an existing live row for
    /// the same scope+address is replaced or kept. Returns true when no live row existed before.</summary>
    public async Task<bool> UpsertSuppressionAsync(DeliverySuppressionRecord s, bool replace, CancellationToken ct = default)
    {
        if (!_initialized)
        {
            await InitializeAsync(ct).ConfigureAwait(false);
        }

        // The probe, delete and insert all run under the SQLite write lock and inside one
        // transaction, so another writer cannot slip between the check and the write.
        if (_sqliteWrite is not null)
        {
            await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            await using var c = await _open(ct).ConfigureAwait(false);
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);

            bool exists;
            // A row is live when it has no expiry or expires after the current moment. An expired
            // row counts as absent here.
            await using (var probe = Cmd(c, tx,
                "SELECT COUNT(*) FROM " + T("delivery_suppressions") + " WHERE scope_id = @s AND address = @a AND (expires_at_utc IS NULL OR expires_at_utc > @now)",
                new[] { ("@s", P(s.ScopeId)), ("@a", (object)s.Address), ("@now", P(DateTimeOffset.UtcNow)) }))
            {
                exists = Convert.ToInt32(await probe.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0;
            }

            // The transaction is disposed without a commit, so nothing changes and false is
            // returned.
            if (exists && !replace)
            {
                return false;
            }

            // Whatever row already holds this scope and address, live or expired, is removed
            // first, because the (scope_id, address) primary key would reject the insert
            // otherwise.
            await using (var del = Cmd(c, tx,
                "DELETE FROM " + T("delivery_suppressions") + " WHERE scope_id = @s AND address = @a",
                new[] { ("@s", P(s.ScopeId)), ("@a", (object)s.Address) }))
            {
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await using (var ins = Cmd(c, tx,
                "INSERT INTO " + T("delivery_suppressions") + " (tenant_id, scope_id, address, reason, bounce_class, diagnostic, send_id, recipient_id, created_at_utc, expires_at_utc)\r\n" +
                "VALUES (@t, @s, @a, @r, @bc, @d, @send, @rcpt, @c, @x)",
                new[]
                {
                    ("@t", P(s.TenantId)), ("@s", P(s.ScopeId)), ("@a", (object)s.Address), ("@r", (object)s.Reason),
                    ("@bc", PS(s.BounceClass)), ("@d", PS(s.Diagnostic)), ("@send", P(s.SendId)), ("@rcpt", P(s.RecipientId)),
                    ("@c", P(s.CreatedAtUtc)), ("@x", P(s.ExpiresAtUtc)),
                }))
            {
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
            // Example: with only an expired row present and replace false, exists is false, so the
            // expired row is replaced and the result is true. With a live row and replace true,
            // the row is replaced and the result is false.
            return !exists;
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>Removes one suppression; <c>false</c> when no such row exists.</summary>
    public async Task<bool> DeleteSuppressionAsync(Guid scopeId, string address, CancellationToken ct = default)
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
            await using var c = await _open(ct).ConfigureAwait(false);
            // Deletes the row whether or not it has expired, so an expired entry still makes this
            // return true.
            await using var cmd = Cmd(c, null,
                "DELETE FROM " + T("delivery_suppressions") + " WHERE scope_id = @s AND address = @a",
                new[] { ("@s", P(scopeId)), ("@a", (object)address) });
            var n = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return n > 0;
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>Of the given addresses, the ones currently suppressed in the scope (keyed case-insensitively by address).</summary>
    public async Task<Dictionary<string, DeliverySuppressionRecord>> GetSuppressedAsync(
        Guid scopeId,
        IReadOnlyCollection<string> addresses,
        CancellationToken ct = default)
    {
        // The result is keyed without regard to case, so a caller can look up either spelling of
        // an address. Which rows match is decided by the database's comparison of the address
        // column.
        var result = new Dictionary<string, DeliverySuppressionRecord>(StringComparer.OrdinalIgnoreCase);
        if (addresses.Count == 0)
        {
            return result;
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);

        // Chunked IN-list: bounded parameter count and statement length on every dialect.
        foreach (var chunk in addresses.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(500))
        {
            // Each chunk has up to 500 addresses plus the scope and a fresh now. Example: 1,200
            // distinct addresses run three queries of 500, 500 and 200.
            var ps = new List<(string, object?)> { ("@s", P(scopeId)), ("@now", P(DateTimeOffset.UtcNow)) };
            var names = new List<string>();
            for (var i = 0; i < chunk.Length; i++)
            {
                names.Add($"@a{i}");
                ps.Add(($"@a{i}", chunk[i]));
            }

            await using var cmd = Cmd(c, null,
                $"SELECT * FROM {T("delivery_suppressions")} WHERE scope_id = @s AND address IN ({string.Join(',', names)}) AND (expires_at_utc IS NULL OR expires_at_utc > @now)",
                ps);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var row = ReadSuppression(r);
                // If two stored rows differ only in case, the later one read replaces the earlier
                // in the dictionary.
                result[row.Address] = row;
            }
        }

        return result;
    }

    public async Task<(IReadOnlyList<DeliverySuppressionRecord> Items, int Total)> ListSuppressionsAsync(
        Guid? tenantId,
        Guid? scopeId,
        string? query,
        string? reason,
        int offset,
        int limit,
        CancellationToken ct = default)
    {
        // Only live suppressions are listed; expired rows are left out of both the total and the
        // page.
        var where = new StringBuilder(" WHERE (expires_at_utc IS NULL OR expires_at_utc > @now)");
        var ps = new List<(string, object?)> { ("@now", P(DateTimeOffset.UtcNow)) };
        if (tenantId is { } t)
        {
            where.Append(" AND tenant_id = @t");
            ps.Add(("@t", P(t)));
        }

        if (scopeId is { } s)
        {
            where.Append(" AND scope_id = @s");
            ps.Add(("@s", P(s)));
        }

        if (!string.IsNullOrEmpty(query))
        {
            where.Append(" AND address LIKE @q ESCAPE '\\'");
            // A contains-match on the address, with backslash, % and _ escaped so the query text
            // is matched literally.
            ps.Add(("@q", "%" + query.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("%", "\\%", StringComparison.Ordinal).Replace("_", "\\_", StringComparison.Ordinal) + "%"));
        }

        if (!string.IsNullOrEmpty(reason))
        {
            where.Append(" AND reason = @r");
            ps.Add(("@r", reason));
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cnt = Cmd(c, null, "SELECT COUNT(*) FROM " + T("delivery_suppressions") + where, ps);
        var total = Convert.ToInt32(await cnt.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        var list = new List<DeliverySuppressionRecord>();
        await using (var cmd = Cmd(c, null,
            "SELECT * FROM " + T("delivery_suppressions") + where + " ORDER BY created_at_utc DESC, address" + Page(limit, offset),
            ps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                list.Add(ReadSuppression(r));
            }
        }

        return (list, total);
    }

    #endregion

    #region Stats

    public async Task<long> GetMaxEventSeqAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // COALESCE makes an empty event table report 0, so a cursor starting from this value with
        // afterSeq 0 reads from the first event onward.
        await using var cmd = Cmd(c, null, "SELECT COALESCE(MAX(seq), 0) FROM " + T("delivery_events"), Array.Empty<(string, object?)>());
        var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt64(scalar, CultureInfo.InvariantCulture);
    }

    /// <summary>One access-filtered read of the aggregation inputs in the closed window
    /// <c>[since, until]</c>: send slices, recipient slices, engagement totals, engagement slices by
    /// category and tags, and event counts per time bucket. Tenant/owner/key scope, category, tag and
    /// provider are SQL predicates; buckets are labelled per hour or per day in UTC.</summary>
    public async Task<DeliveryStatsRawAggregation> AggregateStatsAsync(
        DeliveryAccessFilter filter,
        DateTimeOffset since,
        DateTimeOffset until,
        bool hourly,
        string? category = null,
        string? tag = null,
        string? provider = null,
        CancellationToken ct = default)
    {
        // Applies the shared access predicates on the send alias. When a tenant is set it also
        // pins the recipient and event aliases to that tenant, under separate parameter names @r_t
        // and @e_t so they can sit beside @f_t in one statement.
        void Scope(StringBuilder where, List<(string, object?)> ps, string sendAlias, string? rcptAlias, string? eventAlias = null)
        {
            Access(where, ps, filter, sendAlias, g => P(g));
            if (filter.TenantId is { } tenant)
            {
                if (rcptAlias is not null)
                {
                    where.Append($" AND {rcptAlias}tenant_id = @r_t");
                    ps.Add(("@r_t", P(tenant)));
                }

                if (eventAlias is not null)
                {
                    where.Append($" AND {eventAlias}tenant_id = @e_t");
                    ps.Add(("@e_t", P(tenant)));
                }
            }

            // A send with a null category counts as transactional. The filter value is trimmed and
            // lower-cased, so " Marketing " matches rows stored as "marketing".
            if (!string.IsNullOrWhiteSpace(category))
            {
                where.Append($" AND COALESCE({sendAlias}category, 'transactional') = @f_cat");
                ps.Add(("@f_cat", category.Trim().ToLowerInvariant()));
            }

            // Tags are lower-cased before matching, so this filter finds only tags stored in lower
            // case.
            if (!string.IsNullOrWhiteSpace(tag))
            {
                where.Append($" AND {sendAlias}tags LIKE @f_tag ESCAPE '\\'");
                ps.Add(("@f_tag", TagPattern(tag.Trim().ToLowerInvariant())));
            }

            // With a recipient alias in the query the provider is matched directly. Otherwise, for
            // send slices, a send qualifies when any of its recipients used that provider.
            if (!string.IsNullOrWhiteSpace(provider))
            {
                var prov = provider.Trim();
                if (rcptAlias is not null)
                {
                    where.Append($" AND {rcptAlias}provider = @f_prov");
                }
                else
                {
                    where.Append($" AND EXISTS (SELECT 1 FROM {T("delivery_recipients")} rp WHERE rp.send_id = {sendAlias}send_id AND rp.provider = @f_prov)");
                }

                ps.Add(("@f_prov", prov));
            }
        }

        // All five aggregation queries run one after another on this single connection, with no
        // transaction spanning them.
        await using var c = await OpenAsync(ct).ConfigureAwait(false);

        var sendSlices = new List<DeliveryStatsSendSlice>();
        // Send slices: sends created in the window, grouped by category (null counted as
        // transactional) and by the exact tag string, with the count of sends and the sum of their
        // recipient counts.
        var swh = new StringBuilder(" WHERE s.created_at_utc >= @since AND s.created_at_utc <= @until");
        var sps = new List<(string, object?)> { ("@since", P(since)), ("@until", P(until)) };
        Scope(swh, sps, "s.", null, null);

        var sendSql =
            "SELECT COALESCE(s.category, 'transactional') AS cat, s.tags AS tcol, COUNT(*) AS send_cnt, COALESCE(SUM(s.recipient_count), 0) AS rcpt_sum " +
            "FROM " + T("delivery_sends") + " s" + swh + " GROUP BY COALESCE(s.category, 'transactional'), s.tags";
        await using (var cmd = Cmd(c, null, sendSql, sps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                sendSlices.Add(new DeliveryStatsSendSlice(
                    Convert.ToString(r["cat"], CultureInfo.InvariantCulture) ?? "transactional",
                    TagsFromColumn(ReadStrN(r["tcol"])),
                    Convert.ToInt64(r["send_cnt"], CultureInfo.InvariantCulture),
                    Convert.ToInt64(r["rcpt_sum"], CultureInfo.InvariantCulture)));
            }
        }

        var rcptSlices = new List<DeliveryStatsRecipientSlice>();
        var wrh = new StringBuilder(" WHERE r.created_at_utc >= @since AND r.created_at_utc <= @until");
        var rps = new List<(string, object?)> { ("@since", P(since)), ("@until", P(until)) };
        Scope(wrh, rps, "s.", "r.", null);
        // Recipient slices: counted by provider, state, category and tags. The INNER JOIN drops
        // recipients whose send row no longer exists.
        var recipientSql =
            "SELECT r.provider AS prov, r.state AS st, COALESCE(s.category, 'transactional') AS cat, s.tags AS tcol, COUNT(*) AS cnt " +
            "FROM " + T("delivery_recipients") + " r INNER JOIN " + T("delivery_sends") + " s ON s.send_id = r.send_id" + wrh +
            " GROUP BY r.provider, r.state, COALESCE(s.category, 'transactional'), s.tags";
        await using (var cmd = Cmd(c, null, recipientSql, rps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                rcptSlices.Add(new DeliveryStatsRecipientSlice(
                    Convert.ToString(r["prov"], CultureInfo.InvariantCulture) ?? "other",
                    Convert.ToString(r["st"], CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToString(r["cat"], CultureInfo.InvariantCulture) ?? "transactional",
                    TagsFromColumn(ReadStrN(r["tcol"])),
                    Convert.ToInt64(r["cnt"], CultureInfo.InvariantCulture)));
            }
        }

        // Each total stays 0 when its event type has no rows in the window.
        long opened = 0, uniqueOpened = 0, preFetchOpened = 0, clicked = 0, uniqueClicked = 0, complained = 0, unsubscribed = 0;
        // Events are tied to recipients only when a provider filter is given. The INNER JOIN then
        // drops events that have no recipient_id.
        var engJoin = !string.IsNullOrWhiteSpace(provider)
            ? " INNER JOIN " + T("delivery_recipients") + " r ON r.recipient_id = e.recipient_id"
            : string.Empty;
        var ewh = new StringBuilder(" WHERE e.created_at_utc >= @since AND e.created_at_utc <= @until AND e.type IN ('delivery.opened', 'delivery.clicked', 'delivery.complained', 'delivery.unsubscribed')");
        var eps = new List<(string, object?)> { ("@since", P(since)), ("@until", P(until)) };
        Scope(ewh, eps, "s.", !string.IsNullOrWhiteSpace(provider) ? "r." : null, "e.");
        // Unique counts take distinct recipient ids, and COUNT(DISTINCT) skips nulls. Pre-fetch
        // opens are detected by a text match on data_json that accepts the "isPreFetch" key
        // followed by true, with or without a space after the colon.
        var engSql =
            "SELECT e.type AS tp, COUNT(*) AS total_cnt, COUNT(DISTINCT e.recipient_id) AS uniq_cnt, " +
            "COALESCE(SUM(CASE WHEN e.data_json LIKE '%\"isPreFetch\":true%' OR e.data_json LIKE '%\"isPreFetch\": true%' THEN 1 ELSE 0 END), 0) AS pf_cnt " +
            "FROM " + T("delivery_events") + " e INNER JOIN " + T("delivery_sends") + " s ON s.send_id = e.send_id" + engJoin + ewh + " GROUP BY e.type";
        await using (var cmd = Cmd(c, null, engSql, eps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var tp = Convert.ToString(r["tp"], CultureInfo.InvariantCulture) ?? string.Empty;
                var total = Convert.ToInt64(r["total_cnt"], CultureInfo.InvariantCulture);
                var uniq = Convert.ToInt64(r["uniq_cnt"], CultureInfo.InvariantCulture);
                var pf = Convert.ToInt64(r["pf_cnt"], CultureInfo.InvariantCulture);
                // Only opens and clicks keep unique and pre-fetch figures; complaints and
                // unsubscribes keep only their totals.
                switch (tp)
                {
                    case "delivery.opened": opened = total; uniqueOpened = uniq; preFetchOpened = pf; break;
                    case "delivery.clicked": clicked = total; uniqueClicked = uniq; break;
                    case "delivery.complained": complained = total; break;
                    case "delivery.unsubscribed": unsubscribed = total; break;
                }
            }
        }

        // Per-slice engagement: same four types and same provider join as the totals above, grouped by
        // send category and tags.
        var eventSlices = new List<DeliveryStatsEventSlice>();
        var esEngJoin = !string.IsNullOrWhiteSpace(provider)
            ? " INNER JOIN " + T("delivery_recipients") + " r ON r.recipient_id = e.recipient_id"
            : string.Empty;
        // Same window, the same four types and the same scoping as the totals, but grouped per
        // category and tag string instead of per type alone.
        var esWhere = new StringBuilder(" WHERE e.created_at_utc >= @since AND e.created_at_utc <= @until AND e.type IN ('delivery.opened', 'delivery.clicked', 'delivery.complained', 'delivery.unsubscribed')");
        var esPs = new List<(string, object?)> { ("@since", P(since)), ("@until", P(until)) };
        Scope(esWhere, esPs, "s.", !string.IsNullOrWhiteSpace(provider) ? "r." : null, "e.");
        var engCatSql =
            "SELECT e.type AS tp, COALESCE(s.category, 'transactional') AS cat, s.tags AS tcol, COUNT(*) AS cnt " +
            "FROM " + T("delivery_events") + " e INNER JOIN " + T("delivery_sends") + " s ON s.send_id = e.send_id" + esEngJoin + esWhere +
            " GROUP BY e.type, COALESCE(s.category, 'transactional'), s.tags";
        await using (var cmd = Cmd(c, null, engCatSql, esPs))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                eventSlices.Add(new DeliveryStatsEventSlice(
                    Convert.ToString(r["tp"], CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToString(r["cat"], CultureInfo.InvariantCulture) ?? "transactional",
                    TagsFromColumn(ReadStrN(r["tcol"])),
                    Convert.ToInt64(r["cnt"], CultureInfo.InvariantCulture)));
            }
        }

        var bucketSlices = new List<DeliveryStatsBucketSlice>();
        string bktExpr;
        switch (_dialect)
        {
            case StorageProviderType.PostgreSql:
                // PostgreSQL converts the timestamptz to a UTC timestamp and formats it as
                // yyyy-MM-ddTHH or yyyy-MM-dd, the same labels the other two dialects produce.
                bktExpr = hourly
                    ? "TO_CHAR(e.created_at_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD\"T\"HH24')"
                    : "TO_CHAR(e.created_at_utc AT TIME ZONE 'UTC', 'YYYY-MM-DD')";
                break;
            case StorageProviderType.SqlServer:
                // SQL Server shifts the value to +00:00 and converts it with ISO style 126. The
                // VARCHAR length cuts the text to 13 characters (date and hour) or 10 (date only).
                bktExpr = hourly
                    ? "CONVERT(VARCHAR(13), SWITCHOFFSET(e.created_at_utc, '+00:00'), 126)"
                    : "CONVERT(VARCHAR(10), SWITCHOFFSET(e.created_at_utc, '+00:00'), 126)";
                break;
            default:
                // SQLite cuts the stored round-trip UTC text directly: the first 13 characters are
                // date and hour, the first 10 the date.
                bktExpr = hourly ? "SUBSTR(e.created_at_utc, 1, 13)" : "SUBSTR(e.created_at_utc, 1, 10)";
                break;
        }

        var bktJoin = !string.IsNullOrWhiteSpace(provider)
            ? " INNER JOIN " + T("delivery_recipients") + " r ON r.recipient_id = e.recipient_id"
            : string.Empty;
        // Buckets count both delivery outcomes (delivered, bounced, deferred) and the four
        // engagement types, per bucket label and type.
        var bwh = new StringBuilder(" WHERE e.created_at_utc >= @since AND e.created_at_utc <= @until AND e.type IN ('delivery.delivered', 'delivery.bounced', 'delivery.deferred', 'delivery.opened', 'delivery.clicked', 'delivery.complained', 'delivery.unsubscribed')");
        var bps = new List<(string, object?)> { ("@since", P(since)), ("@until", P(until)) };
        Scope(bwh, bps, "s.", !string.IsNullOrWhiteSpace(provider) ? "r." : null, "e.");
        var bucketSql =
            "SELECT " + bktExpr + " AS bkt, e.type AS tp, COUNT(*) AS cnt " +
            "FROM " + T("delivery_events") + " e INNER JOIN " + T("delivery_sends") + " s ON s.send_id = e.send_id" + bktJoin + bwh +
            " GROUP BY " + bktExpr + ", e.type";
        await using (var cmd = Cmd(c, null, bucketSql, bps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var bkt = ReadStrN(r["bkt"]);
                // Rows with a null or empty bucket label are dropped and not reported under a
                // blank bucket.
                if (!string.IsNullOrEmpty(bkt))
                {
                    bucketSlices.Add(new DeliveryStatsBucketSlice(
                        bkt,
                        Convert.ToString(r["tp"], CultureInfo.InvariantCulture) ?? string.Empty,
                        Convert.ToInt64(r["cnt"], CultureInfo.InvariantCulture)));
                }
            }
        }

        return new DeliveryStatsRawAggregation(
            sendSlices,
            rcptSlices,
            new DeliveryStatsEngagementTotals(opened, uniqueOpened, preFetchOpened, clicked, uniqueClicked, complained, unsubscribed),
            eventSlices,
            bucketSlices);
    }

    #endregion

    #region Message log

    /// <summary>Recipient delivery log, newest first, with a total count for pagination. The tag
    /// predicate joins the send row the way <see cref="ListSendsAsync"/> does.</summary>
    public async Task<(IReadOnlyList<DeliveryRecipientRecord> Items, int Total)> PageRecipientsAsync(
        DeliveryAccessFilter filter,
        DateTimeOffset since,
        DateTimeOffset? until,
        string? batchId,
        string? tag,
        string? state,
        int offset,
        int limit,
        CancellationToken ct = default)
    {
        var where = new StringBuilder(" WHERE r.created_at_utc >= @since");
        var ps = new List<(string, object?)> { ("@since", P(since)) };
        if (until is { } u)
        {
            where.Append(" AND r.created_at_utc <= @until");
            ps.Add(("@until", P(u)));
        }

        // The access predicates go on the recipient row itself, through the r. alias, not on its
        // send.
        Access(where, ps, filter, "r.", g => P(g));
        if (!string.IsNullOrEmpty(batchId))
        {
            where.Append(" AND r.batch_id = @batch");
            ps.Add(("@batch", batchId));
        }

        if (!string.IsNullOrEmpty(state))
        {
            where.Append(" AND r.state = @state");
            ps.Add(("@state", state));
        }

        // The tag lives only on the send, so a recipient matches when its send carries the tag as
        // a whole bar-delimited entry.
        if (!string.IsNullOrEmpty(tag))
        {
            where.Append(" AND EXISTS (SELECT 1 FROM " + T("delivery_sends") + " s WHERE s.send_id = r.send_id AND s.tags LIKE @tag ESCAPE '\\')");
            ps.Add(("@tag", TagPattern(tag)));
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cnt = Cmd(c, null, "SELECT COUNT(*) FROM " + T("delivery_recipients") + " r" + where, ps);
        var total = Convert.ToInt32(await cnt.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture);
        var list = new List<DeliveryRecipientRecord>();
        // Newest first with recipient_id as the tie-breaker, using the same count-then-page
        // pattern as ListSendsAsync.
        await using (var cmd = Cmd(c, null,
            "SELECT r.* FROM " + T("delivery_recipients") + " r" + where + " ORDER BY r.created_at_utc DESC, r.recipient_id DESC" + Page(limit, offset),
            ps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                list.Add(ReadRecipient(r));
            }
        }

        return (list, total);
    }

    /// <summary>Batch totals restricted to rows created at or after <paramref name="since"/>: send count,
    /// first send time and recipient groups. Without a window start this is <see cref="SummarizeBatchAsync"/>.</summary>
    public async Task<(int Sends, DateTimeOffset? First, IReadOnlyList<DeliveryBatchGroup> Groups)> SummarizeBatchInWindowAsync(
        string batchId,
        DeliveryAccessFilter filter,
        DateTimeOffset? since,
        CancellationToken ct = default)
    {
        // With no window start this is exactly the unwindowed summary, so both paths return the
        // same shape.
        if (since is null)
        {
            return await SummarizeBatchAsync(batchId, filter, ct).ConfigureAwait(false);
        }

        await using var c = await OpenAsync(ct).ConfigureAwait(false);

        // The window predicate applies to both tables through the shared WHERE text. Only sends
        // created at or after since are counted, and only recipients created at or after since are
        // grouped.
        var sw = new StringBuilder(" WHERE batch_id = @b AND created_at_utc >= @since");
        var sps = new List<(string, object?)> { ("@b", batchId), ("@since", P(since.Value)) };
        Access(sw, sps, filter, string.Empty, g => P(g));
        DateTimeOffset? first = null;
        int sends;
        await using (var cmd = Cmd(c, null, "SELECT COUNT(*) AS n, MIN(created_at_utc) AS first_at FROM " + T("delivery_sends") + sw, sps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            await r.ReadAsync(ct).ConfigureAwait(false);
            sends = Convert.ToInt32(r["n"], CultureInfo.InvariantCulture);
            first = ReadTimeN(r["first_at"]);
        }

        var groups = new List<DeliveryBatchGroup>();
        if (sends == 0)
        {
            return (0, null, groups);
        }

        // Same grouping as SummarizeBatchAsync, with recipient rows limited to the window.
        await using (var cmd = Cmd(c, null,
            $"SELECT state, throttle_reason, provider, COUNT(*) AS n, MIN(next_attempt_at_utc) AS next_at, MAX(updated_at_utc) AS last_at FROM {T("delivery_recipients")}{sw} GROUP BY state, throttle_reason, provider",
            sps))
        await using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                groups.Add(new DeliveryBatchGroup(
                    Convert.ToString(r["state"], CultureInfo.InvariantCulture) ?? string.Empty,
                    ReadStrN(r["throttle_reason"]),
                    Convert.ToString(r["provider"], CultureInfo.InvariantCulture) ?? string.Empty,
                    Convert.ToInt32(r["n"], CultureInfo.InvariantCulture),
                    ReadTimeN(r["next_at"]),
                    ReadTimeN(r["last_at"])));
            }
        }

        return (sends, first, groups);
    }
    #endregion
}
