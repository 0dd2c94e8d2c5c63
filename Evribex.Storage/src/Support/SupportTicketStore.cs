/*
 * Stores support tickets in a single table on file SQLite, PostgreSQL or SQL Server, using the SQL
 * dialect of the provider chosen at construction. Every public method creates the schema on first
 * use through InitializeAsync. Every write goes through WriteAsync, which on SQLite serializes
 * writers on a per-file lock. A ticket is inserted as pending; a worker leases due tickets with
 * ClaimDueAsync and then records the outcome with MarkSentAsync, MarkRetryAsync or MarkFinalAsync,
 * each of which clears the lease. Values cross the driver boundary through the P and Read helpers,
 * which encode GUIDs and times as text on SQLite and use native types elsewhere.
 */
using System.Globalization;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Domain;
using Evribex.Storage.Sqlite;

namespace Evribex.Storage.Support;

/// <summary>
/// 支持工单持久化（文件 SQLite / PostgreSQL / SQL Server）。<para/>
/// 工单先落库，<c>state</c> 记录转发状态（pending/sent 等），再由后台领取到期工单转发——
/// 邮件随后送达与否，工单都不会丢失。
/// </summary>
public sealed class SupportTicketStore
{
    /// <summary>
    /// Unqualified table name used by the schema statements; queries go through Tbl, which adds the
    /// dbo schema on SQL Server.
    /// </summary>
    private const string Table = "support_tickets";

    /// <summary>
    /// Column list shared by the insert and every read. Map reads by ordinal in exactly this order,
    /// so reordering or adding a name here needs the same change in Map and in the INSERT VALUES
    /// list. The lease columns are left out, so reads never return lease data and inserts leave
    /// them NULL.
    /// </summary>
    private const string Columns =
        "ticket_id, ticket_number, tenant_id, principal_id, reporter_email, reporter_name, app, category, subject, description, " +
        "version, browser, view_path, language, created_at_utc, state, attempts, next_attempt_at_utc, forwarded_at_utc, " +
        "last_error, remote_reference";

    /// <summary>
    /// Fixed per instance; every SQL variant and parameter encoding in this class branches on it.
    /// </summary>
    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Returns an already opened connection that the caller owns and disposes; each operation opens
    /// its own.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    /// <summary>
    /// Non-null only for file SQLite, where ForSqliteFile obtains it for the normalized file path.
    /// </summary>
    private readonly SemaphoreSlim? _sqliteWrite;
    /// <summary>
    /// Volatile because it is read outside _initLock as a fast path; it turns true only after every
    /// schema statement has succeeded.
    /// </summary>
    private volatile bool _initialized;
    /// <summary>
    /// Keeps concurrent first callers from running the schema statements at the same time.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    private SupportTicketStore(StorageProviderType dialect, Func<CancellationToken, Task<DbConnection>> open, SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    public StorageProviderType Dialect => _dialect;

    /// <summary>按存储配置创建。</summary>
    public static SupportTicketStore Create(IOptions<StorageOptions> options, Func<NpgsqlDataSource> postgres)
    {
        var value = options.Value;
        // Provider values other than PostgreSql and SqlServer fall through to the file SQLite
        // branch.
        switch (value.Provider)
        {
            case StorageProviderType.PostgreSql:
                {
                    // The data source factory runs once here, and its result is captured and
                    // reused for every connection this store opens.
                    var ds = postgres();
                    return new SupportTicketStore(StorageProviderType.PostgreSql, async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false), null);
                }
            case StorageProviderType.SqlServer:
                {
                    // A missing connection string fails at construction rather than at the first
                    // query.
                    var cs = value.SqlServerConnectionString
                        ?? throw new InvalidOperationException("Storage:SqlServerConnectionString is required for SQL Server.");
                    return new SupportTicketStore(StorageProviderType.SqlServer, async ct =>
                    {
                        var c = new SqlConnection(cs);
                        await c.OpenAsync(ct).ConfigureAwait(false);
                        return c;
                    }, null);
                }
            default:
                {
                    // A relative DataDirectory resolves against the current directory, and the
                    // directory is created if absent so the database file can be created inside
                    // it.
                    var dir = Path.GetFullPath(value.DataDirectory);
                    Directory.CreateDirectory(dir);
                    return ForSqliteFile(Path.Combine(dir, "evribex.db"));
                }
        }
    }

    /// <summary>文件 SQLite（写入经由该文件共用的写锁串行化）。</summary>
    public static SupportTicketStore ForSqliteFile(string path)
    {
        // The same normalized path builds the connection string, keys the write lock and is passed
        // to every open.
        var fullPath = SqliteConnectionManager.NormalizePath(path);
        var cs = SqliteConnectionManager.BuildConnectionString(fullPath);
        var sem = SqliteConnectionManager.GetWriteLock(fullPath);
        return new SupportTicketStore(StorageProviderType.Sqlite, async ct => await SqliteConnectionManager.OpenAsync(fullPath, cs, ct).ConfigureAwait(false), sem);
    }

    /// <summary>
    /// Builds the same connection opener as the PostgreSQL branch of Create, but from a data source
    /// the caller supplies.
    /// </summary>
    public static SupportTicketStore ForPostgres(NpgsqlDataSource dataSource)
        => new(StorageProviderType.PostgreSql, async ct => await dataSource.OpenConnectionAsync(ct).ConfigureAwait(false), null);

    public static SupportTicketStore ForSqlServer(string connectionString)
        => new(StorageProviderType.SqlServer, async ct =>
        {
            var c = new SqlConnection(connectionString);
            await c.OpenAsync(ct).ConfigureAwait(false);
            return c;
        }, null);

    // ------------------------------------------------------------------ helpers

    private object P(Guid g) => _dialect == StorageProviderType.Sqlite ? g.ToString("D") : g;

    /// <summary>
    /// On SQLite, GUIDs become 36-character hyphenated strings and times become fixed-width UTC
    /// round-trip strings ending in +00:00. SQLite therefore compares them as text in the same
    /// order as time, which the due, lease and purge queries rely on. Other providers get the
    /// native Guid and a UTC DateTimeOffset.
    /// </summary>
    private object P(DateTimeOffset t)
        => _dialect == StorageProviderType.Sqlite ? t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture) : t.ToUniversalTime();

    /// <summary>
    /// A null optional time becomes DBNull, so the column is written as SQL NULL.
    /// </summary>
    private object P(DateTimeOffset? t) => t.HasValue ? P(t.Value) : DBNull.Value;

    /// <summary>
    /// Maps a null string to DBNull; non-null strings, including empty ones, pass through
    /// unchanged.
    /// </summary>
    private static object PS(string? s) => s is null ? DBNull.Value : s!;

    /// <summary>
    /// Accepts either a native Guid or the text form written on SQLite. Any other value, including
    /// DBNull, yields Guid.Empty, while malformed text makes Guid.Parse throw.
    /// </summary>
    private static Guid ReadGuid(object? v) => v switch { Guid g => g, string s => Guid.Parse(s), _ => Guid.Empty };

    /// <summary>
    /// Normalizes every stored time to UTC. A DateTime is taken as already UTC whatever its Kind,
    /// text without an offset is assumed UTC, and an unrecognized value falls back to the Unix
    /// epoch instead of throwing.
    /// </summary>
    private static DateTimeOffset ReadTime(object? v) => v switch
    {
        DateTimeOffset o => o.ToUniversalTime(),
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
        _ => DateTimeOffset.UnixEpoch,
    };

    /// <summary>
    /// SQL NULL maps to a null time rather than to the epoch fallback of ReadTime.
    /// </summary>
    private static DateTimeOffset? ReadTimeN(object? v) => v is DBNull or null ? null : ReadTime(v);

    /// <summary>
    /// Non-string values are converted with the invariant culture, so numbers read back the same
    /// under any machine locale.
    /// </summary>
    private static string? ReadStrN(object? v) => v is DBNull or null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// Used for NOT NULL columns; a NULL there reads as an empty string instead of null.
    /// </summary>
    private static string ReadStr(object? v) => ReadStrN(v) ?? string.Empty;

    /// <summary>
    /// Builds a command with one parameter per (name, value) pair, in order and bound to the
    /// optional transaction; the caller disposes it.
    /// </summary>
    private static DbCommand Cmd(DbConnection c, DbTransaction? tx, string sql, IEnumerable<(string, object?)> ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (n, v) in ps)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = n;
            // A null value is bound as DBNull, which ADO.NET needs in order to send SQL NULL.
            p.Value = v ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    /// <summary>
    /// SQL Server queries name the dbo schema explicitly, matching where CreateTable puts the table
    /// there.
    /// </summary>
    private string Tbl => _dialect == StorageProviderType.SqlServer ? "dbo.support_tickets" : Table;

    /// <summary>
    /// Row limits differ by dialect, and each query includes both Top and Limit so that exactly one
    /// is non-empty. With 20, SQL Server gets SELECT TOP (20) ticket_id and the others get a
    /// trailing ORDER BY created_at_utc LIMIT 20.
    /// </summary>
    private string Top(int n) => _dialect == StorageProviderType.SqlServer ? $"TOP ({n}) " : string.Empty;

    private string Limit(int n) => _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {n}";

    /// <summary>
    /// Wraps every mutation: it ensures the schema exists, then on SQLite holds the file's write
    /// lock for the whole unit of work, including opening the connection.
    /// </summary>
    private async Task<TResult> WriteAsync<TResult>(Func<Task<TResult>> work, CancellationToken ct)
    {
        // Runs before the lock is taken because InitializeAsync waits on the same write lock
        // itself, so this call must not already hold it.
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        if (_sqliteWrite is not null) await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await work().ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled write does not leave later writers
            // waiting; if WaitAsync itself throws, the try is never entered and nothing is
            // released.
            _sqliteWrite?.Release();
        }
    }

    /// <summary>
    /// Used by reads and by the work inside WriteAsync; reads take no write lock.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        return await _open(ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ schema

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Fast path without the lock once the schema is known to exist.
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished initialization
            // while this one waited.
            if (_initialized)
            {
                return;
            }

            // Schema changes on SQLite also take the file's write lock, so they do not interleave
            // with other writers on that file.
            if (_sqliteWrite is not null)
            {
                await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
            }

            try
            {
                // All statements run on one connection without a transaction. Each one skips
                // objects that already exist, so if one throws part way, the next call runs the
                // whole list again.
                await using var c = await _open(ct).ConfigureAwait(false);
                foreach (var sql in SchemaStatements())
                {
                    await using var cmd = Cmd(c, null, sql, Array.Empty<(string, object?)>());
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                await AddMissingColumnsAsync(c, ct).ConfigureAwait(false);
                // Set last, so a throw from any statement leaves initialization to be retried by a
                // later call.
                _initialized = true;
            }
            finally
            {
                _sqliteWrite?.Release();
            }
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Yields the create-table and create-index statements for the current dialect, each guarded so
    /// that rerunning it changes nothing.
    /// </summary>
    private IEnumerable<string> SchemaStatements()
    {
        // Per-dialect types for GUIDs, timestamps, long text and integers. SQLite stores GUIDs and
        // times as TEXT, matching how P encodes them there.
        var (u, d, ln, i) = _dialect switch
        {
            StorageProviderType.PostgreSql => ("UUID", "TIMESTAMPTZ", "TEXT", "INTEGER"),
            StorageProviderType.SqlServer => ("UNIQUEIDENTIFIER", "DATETIMEOFFSET", "NVARCHAR(MAX)", "INT"),
            _ => ("TEXT", "TEXT", "TEXT", "INTEGER"),
        };

        // lease_until_utc and lease_owner back the claim protocol and are absent from Columns, so
        // only ClaimDueAsync, the state updates and the requeue touch them.
        yield return CreateTable(Table,
            $"ticket_id {u} NOT NULL PRIMARY KEY, " +
            $"ticket_number {V(32)} NOT NULL, " +
            $"tenant_id {u} NOT NULL, " +
            $"principal_id {u} NOT NULL, " +
            $"reporter_email {V(320)} NOT NULL, " +
            $"reporter_name {V(200)} NOT NULL, " +
            $"app {V(16)} NOT NULL, " +
            $"category {V(16)} NULL, " +
            $"subject {V(200)} NOT NULL, " +
            $"description {ln} NOT NULL, " +
            $"version {V(64)} NOT NULL, " +
            $"browser {V(400)} NOT NULL, " +
            $"view_path {V(300)} NOT NULL, " +
            $"language {V(16)} NOT NULL, " +
            $"created_at_utc {d} NOT NULL, " +
            $"state {V(16)} NOT NULL, " +
            $"attempts {i} NOT NULL, " +
            $"next_attempt_at_utc {d} NULL, " +
            $"forwarded_at_utc {d} NULL, " +
            $"last_error {V(400)} NULL, " +
            $"remote_reference {V(64)} NULL, " +
            $"lease_until_utc {d} NULL, " +
            $"lease_owner {V(64)} NULL");

        // The unique index makes a duplicate ticket number fail in InsertAsync, which then checks
        // for that case and tries a new number.
        yield return CreateIndex("ux_support_tickets_number", Table, "ticket_number", unique: true);
        // Serves the ClaimDueAsync filter on state and next_attempt_at_utc; the next two serve the
        // per-principal and newest-first lists and counts.
        yield return CreateIndex("ix_support_tickets_due", Table, "state, next_attempt_at_utc");
        yield return CreateIndex("ix_support_tickets_principal", Table, "principal_id, created_at_utc");
        yield return CreateIndex("ix_support_tickets_created", Table, "created_at_utc");
    }

    // 为已有表补列（升级库）；新字段加在此
    private IEnumerable<(string Col, string Type)> AddedColumns()
    {
        yield break;
    }

    /// <summary>
    /// Adds each column from AddedColumns as nullable, using a form that skips columns already
    /// present, so reruns on an upgraded database change nothing.
    /// </summary>
    private async Task AddMissingColumnsAsync(DbConnection c, CancellationToken ct)
    {
        foreach (var (col, type) in AddedColumns())
        {
            string sql;
            switch (_dialect)
            {
                case StorageProviderType.PostgreSql:
                    // PostgreSQL checks for the column itself with IF NOT EXISTS.
                    sql = $"ALTER TABLE {Table} ADD COLUMN IF NOT EXISTS {col} {type} NULL";
                    break;
                case StorageProviderType.SqlServer:
                    // SQL Server reports a missing column as a NULL COL_LENGTH, and the ALTER runs
                    // only in that case.
                    sql = $"IF COL_LENGTH(N'dbo.{Table}', N'{col}') IS NULL ALTER TABLE dbo.{Table} ADD {col} {type} NULL";
                    break;
                default:
                    // SQLite's ALTER TABLE ADD COLUMN has no existence check, so the table's
                    // column list is probed first and a present column is skipped with continue.
                    await using (var probe = Cmd(c, null, "SELECT COUNT(*) FROM pragma_table_info('support_tickets') WHERE name = @n", [("@n", col)]))
                    {
                        if (Convert.ToInt32(await probe.ExecuteScalarAsync(ct).ConfigureAwait(false), CultureInfo.InvariantCulture) > 0)
                        {
                            continue;
                        }
                    }

                    sql = $"ALTER TABLE {Table} ADD COLUMN {col} {type} NULL";
                    break;
            }

            await using var cmd = Cmd(c, null, sql, Array.Empty<(string, object?)>());
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// SQL Server lacks CREATE TABLE IF NOT EXISTS, so it tests OBJECT_ID for a user table in dbo
    /// instead.
    /// </summary>
    private string CreateTable(string name, string columns)
        => _dialect == StorageProviderType.SqlServer
            ? $"IF OBJECT_ID(N'dbo.{name}', N'U') IS NULL CREATE TABLE dbo.{name} ({columns})"
            : $"CREATE TABLE IF NOT EXISTS {name} ({columns})";

    /// <summary>
    /// SQL Server looks the index name up in sys.indexes for that table; the others use IF NOT
    /// EXISTS. For example, CreateIndex("ix_a", "t", "c", unique: true) gives CREATE UNIQUE INDEX
    /// IF NOT EXISTS ix_a ON t (c) outside SQL Server.
    /// </summary>
    private string CreateIndex(string name, string table, string columns, bool unique = false)
        => _dialect == StorageProviderType.SqlServer
            ? $"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'{name}' AND object_id = OBJECT_ID(N'dbo.{table}')) " +
              $"CREATE {(unique ? "UNIQUE " : "")}INDEX {name} ON dbo.{table} ({columns})"
            : $"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {name} ON {table} ({columns})";

    // ------------------------------------------------------------------ CRUD

    /// <summary>
    /// 插入工单。<paramref name="nextNumber"/> 非空时，若插入失败且原号已被占（并发），
    /// 换一个号再试（最多重试 3 次）。
    /// </summary>
    public async Task InsertAsync(SupportTicketRecord t, Func<string>? nextNumber = null, CancellationToken ct = default)
    {
        // The catch filter allows a retry after attempts 0, 1 and 2, so at most four inserts run
        // and the fourth failure propagates; without nextNumber the first failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // Each attempt is its own WriteAsync call, so on SQLite the write lock is already
                // released when the catch block runs its lookup, and the next attempt takes it
                // again.
                await WriteAsync(async () =>
                {
                    await using var c = await OpenAsync(ct).ConfigureAwait(false);
                    await using var cmd = Cmd(c, null,
                        $"INSERT INTO {Tbl} ({Columns})\r\n" +
                        $"VALUES (@id, @no, @t, @p, @em, @nm, @app, @cat, @subj, @desc, @ver, @br, @view, @lang, @c, @st, @att, @next, @fwd, @err, @ref)",
                        new List<(string, object?)>
                        {
                            ("@id", P(t.TicketId)), ("@no", t.TicketNumber), ("@t", P(t.TenantId)), ("@p", P(t.PrincipalId)),
                            ("@em", t.ReporterEmail), ("@nm", t.ReporterName), ("@app", t.App), ("@cat", PS(t.Category)),
                            ("@subj", t.Subject), ("@desc", t.Description), ("@ver", t.Version), ("@br", t.Browser),
                            ("@view", t.View), ("@lang", t.Language), ("@c", P(t.CreatedAtUtc)), ("@st", t.State),
                            ("@att", t.Attempts), ("@next", P(t.NextAttemptAtUtc)), ("@fwd", P(t.ForwardedAtUtc)),
                            ("@err", PS(t.LastError)), ("@ref", PS(t.RemoteReference)),
                        });
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    return true;
                }, ct).ConfigureAwait(false);

                return;
            }
            catch (DbException) when (nextNumber is not null && attempt < 3)
            {
                // 是否真是“号已被占”；否则照原样抛出（真的写不进去，别静默吃掉）
                if (!await NumberExistsAsync(t.TicketNumber, ct).ConfigureAwait(false))
                {
                    throw;
                }

                // The new number is written into the caller's record, so after a successful return
                // t.TicketNumber holds the number actually stored.
                t.TicketNumber = nextNumber();
            }
        }
    }

    /// <summary>
    /// The unique index on ticket_number keeps this count at zero or one.
    /// </summary>
    private async Task<bool> NumberExistsAsync(string number, CancellationToken ct)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, $"SELECT COUNT(*) FROM {Tbl} WHERE ticket_number = @no", [("@no", number)]);
        var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(v, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// 原子领取到期的待转发工单（租约）：先挑出可用且到期的候选，再用带租约条件的
    /// <c>UPDATE … WHERE (lease 空或过期)</c> 逐条抢占。抢占成功才算本 Worker 处理——
    /// 进程崩溃时 <c>state</c> 仍为 pending，租约过期后可被再次领取。
    /// </summary>
    public async Task<IReadOnlyList<SupportTicketRecord>> ClaimDueAsync(
        DateTimeOffset now, DateTimeOffset leaseUntil, string owner, int limit = 20, CancellationToken ct = default)
    {
        // For example, a limit of 0 becomes 1 and 1000 becomes 200.
        limit = Math.Clamp(limit, 1, 200);
        // lease_owner is sized for 64 characters: a null or empty owner becomes "-", and a
        // 70-character owner keeps its first 64.
        var cleanOwner = string.IsNullOrEmpty(owner) ? "-" : owner.Length > 64 ? owner[..64] : owner;

        // Phase one reads candidate ids, oldest first, without the write lock. They are only
        // hints, since another worker may claim them before phase two.
        var candidates = new List<Guid>();
        await using (var c = await OpenAsync(ct).ConfigureAwait(false))
        {
            await using var cmd = Cmd(c, null,
                $"SELECT {Top(limit)}ticket_id FROM {Tbl}\r\n" +
                "WHERE state = @st AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc <= @now) AND (lease_until_utc IS NULL OR lease_until_utc < @now)\r\n" +
                $"ORDER BY created_at_utc{Limit(limit)}",
                [("@st", "pending"), ("@now", P(now))]);

            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                candidates.Add(ReadGuid(r.GetValue(0)));
            }
        }

        // Phase two claims each candidate with its own conditional UPDATE that repeats the pending
        // and expired-lease checks. Once a competing worker has set a lease later than now, this
        // UPDATE matches no row and the candidate is skipped.
        var claimed = new List<SupportTicketRecord>();
        foreach (var id in candidates)
        {
            var ok = await WriteAsync(async () =>
            {
                await using var c = await OpenAsync(ct).ConfigureAwait(false);
                await using var cmd = Cmd(c, null,
                    $"UPDATE {Tbl} SET lease_until_utc = @lease, lease_owner = @owner\r\n" +
                    $"WHERE ticket_id = @id AND state = @st AND (lease_until_utc IS NULL OR lease_until_utc < @now)",
                    [
                        ("@lease", P(leaseUntil)), ("@owner", cleanOwner),
                        ("@id", P(id)), ("@st", "pending"), ("@now", P(now)),
                    ]);
                return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false) == 1;

            if (!ok)
            {
                continue; // 被别的 Worker 抢到
            }

            // The full row is read after the lease is taken, so it reflects the current state; a
            // row that no longer exists is skipped.
            var rec = await GetAsync(id, ct).ConfigureAwait(false);
            if (rec is not null)
            {
                claimed.Add(rec);
            }
        }

        return claimed;
    }

    // ------------------------------------------------------------------ writes

    public Task MarkSentAsync(Guid ticketId, string remoteReference, DateTimeOffset now, int attempts, CancellationToken ct = default)
        => UpdateStateAsync(ticketId, "sent", attempts, null, now, null, remoteReference, onlyWhenPending: false, ct);

    /// <summary>退避等待下一次重试（状态保持 pending）。</summary>
    public Task MarkRetryAsync(Guid ticketId, int attempts, DateTimeOffset nextAttemptAtUtc, string error, CancellationToken ct = default)
        => UpdateStateAsync(ticketId, "pending", attempts, nextAttemptAtUtc, null, error, null, onlyWhenPending: true, ct);

    /// <summary>
    /// The state is stored as given, and only while the ticket is still pending.
    /// </summary>
    public Task MarkFinalAsync(Guid ticketId, string state, int attempts, string? error, CancellationToken ct = default)
        => UpdateStateAsync(ticketId, state, attempts, null, null, error, null, onlyWhenPending: true, ct);

    /// <summary>
    /// Shared by the three Mark methods. The pending guard stops retry and final outcomes from
    /// overwriting a ticket whose state has already moved on, while MarkSentAsync writes without
    /// it. Every path clears the lease, so a retried ticket becomes claimable again once
    /// next_attempt_at_utc passes.
    /// </summary>
    private Task UpdateStateAsync(Guid id, string state, int attempts, DateTimeOffset? next, DateTimeOffset? forwarded, string? error, string? remote, bool onlyWhenPending, CancellationToken ct)
        => WriteAsync(async () =>
        {
            await using var c = await OpenAsync(ct).ConfigureAwait(false);
            var guard = onlyWhenPending ? "WHERE ticket_id = @id AND state = @pending" : "WHERE ticket_id = @id";
            // last_error is cut to 400 characters and remote_reference to 64 to fit their column
            // sizes; for example, a 500-character error keeps its first 400.
            var ps = new List<(string, object?)>
            {
                ("@st", state), ("@att", attempts), ("@next", P(next)), ("@fwd", P(forwarded)),
                ("@err", PS(error is { Length: > 400 } e ? e[..400] : error)),
                ("@ref", PS(remote is { Length: > 64 } r ? r[..64] : remote)), ("@id", P(id)),
            };
            if (onlyWhenPending)
            {
                ps.Add(("@pending", "pending"));
            }

            // COALESCE keeps the existing forwarded time and remote reference when null is passed,
            // so retries and final outcomes preserve them. last_error and next_attempt_at_utc are
            // always overwritten, with NULL if null is passed.
            await using var cmd = Cmd(c, null,
                $"UPDATE {Tbl} SET state = @st, attempts = @att, next_attempt_at_utc = @next,\r\n" +
                $"  forwarded_at_utc = COALESCE(@fwd, forwarded_at_utc), last_error = @err, remote_reference = COALESCE(@ref, remote_reference),\r\n" +
                $"  lease_until_utc = NULL, lease_owner = NULL\r\n{guard}", ps);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>清理超龄的已完结工单（state 非 pending 且 created_at 早于 cutoff）。返回清理条数。</summary>
    public Task<int> PurgeAsync(DateTimeOffset olderThanUtc, CancellationToken ct = default)
        => WriteAsync(async () =>
        {
            // Pending tickets are never purged however old. The comparison is strict, so a ticket
            // created exactly at the cutoff is kept.
            await using var c = await OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = Cmd(c, null,
                $"DELETE FROM {Tbl} WHERE state <> @st AND created_at_utc < @before",
                [("@st", "pending"), ("@before", P(olderThanUtc))]);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    // ------------------------------------------------------------------ reads

    public async Task<SupportTicketRecord?> GetAsync(Guid ticketId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, $"SELECT {Columns} FROM {Tbl} WHERE ticket_id = @id", [("@id", P(ticketId))]);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Returns the row, or null when the id is unknown; ticket_id is the primary key, so at
        // most one row matches.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? Map(r) : null;
    }

    /// <summary>
    /// ticket_number is unique, so at most one row matches.
    /// </summary>
    public async Task<SupportTicketRecord?> GetByNumberAsync(string ticketNumber, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null, $"SELECT {Columns} FROM {Tbl} WHERE ticket_number = @no", [("@no", ticketNumber)]);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? Map(r) : null;
    }

    /// <summary>最近的工单（可按登录主体过滤），新者在前。</summary>
    public async Task<IReadOnlyList<SupportTicketRecord>> ListRecentAsync(Guid? principalId = null, int limit = 50, CancellationToken ct = default)
    {
        // For example, a limit of 0 becomes 1 and 1000 becomes 500.
        limit = Math.Clamp(limit, 1, 500);
        var list = new List<SupportTicketRecord>();
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // Without a principal, the list spans all principals and tenants.
        var where = principalId.HasValue ? " WHERE principal_id = @p" : string.Empty;
        await using var cmd = Cmd(c, null, $"SELECT {Top(limit)}{Columns} FROM {Tbl}{where} ORDER BY created_at_utc DESC{Limit(limit)}",
            principalId.HasValue ? [("@p", P(principalId.Value))] : Array.Empty<(string, object?)>());
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(Map(r));
        }

        return list;
    }

    /// <summary>平台管理员的工单表（可按租户过滤、可按状态过滤）。</summary>
    public async Task<IReadOnlyList<SupportTicketRecord>> ListAdminAsync(
        Guid? tenantId = null, string? state = null, int limit = 100, CancellationToken ct = default)
    {
        limit = Math.Clamp(limit, 1, 500);
        var list = new List<SupportTicketRecord>();
        var filters = new List<string>(2);
        var ps = new List<(string Name, object? Value)>(2);

        if (tenantId.HasValue)
        {
            filters.Add("tenant_id = @tid");
            ps.Add(("@tid", P(tenantId.Value)));
        }

        if (!string.IsNullOrWhiteSpace(state))
        {
            filters.Add("state = @st");
            // The state filter is trimmed and lower-cased, so " Pending " matches the stored
            // pending; a null or whitespace-only state applies no filter.
            ps.Add(("@st", state.Trim().ToLowerInvariant()));
        }

        // Filters combine with AND; with neither filter, all tickets are listed newest first.
        var where = filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters);

        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, null,
            $"SELECT {Top(limit)}{Columns} FROM {Tbl}{where} ORDER BY created_at_utc DESC{Limit(limit)}", ps);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(Map(r));
        }

        return list;
    }

    /// <summary>
    /// 平台管理员重新排队一条工单（置 pending、清租约、安排立即处理）。已送达（sent）的不重发，以免重复发信。
    /// <paramref name="tenantId"/> 非 null 时只处理该租户的工单。
    /// </summary>
    public Task<bool> RequeueForAdminAsync(Guid ticketId, Guid? tenantId, DateTimeOffset now, CancellationToken ct = default)
        => WriteAsync(async () =>
        {
            await using var c = await OpenAsync(ct).ConfigureAwait(false);
            // With a tenant id, a ticket of another tenant matches no row, so the call reports it
            // the same way as an unknown id.
            var guard = tenantId.HasValue ? "WHERE ticket_id = @id AND tenant_id = @tid AND state <> @sent" : "WHERE ticket_id = @id AND state <> @sent";
            var ps = new List<(string, object?)>
            {
                ("@pending", "pending"), ("@now", P(now)), ("@id", P(ticketId)), ("@sent", "sent"),
            };
            if (tenantId.HasValue)
            {
                ps.Add(("@tid", P(tenantId.Value)));
            }

            // Setting next_attempt_at_utc to now makes the ticket due for the next claim, since
            // ClaimDueAsync accepts next_attempt_at_utc <= now.
            await using var cmd = Cmd(c, null,
                    "UPDATE " + Tbl + "\r\n" +
                    "SET state = @pending, next_attempt_at_utc = @now, lease_until_utc = NULL, lease_owner = NULL\r\n" +
                    guard, ps);
            var n = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            // True only when exactly one row changed; an unknown id, a sent ticket or another
            // tenant's ticket all yield false.
            return n == 1;
        }, ct);

    /// <summary>
    /// Counts tickets created at or after sinceUtc, with an inclusive bound, optionally for a
    /// single principal.
    /// </summary>
    public async Task<int> CountSinceAsync(DateTimeOffset sinceUtc, Guid? principalId = null, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        var ps = new List<(string, object?)> { ("@since", P(sinceUtc)) };
        var sql = $"SELECT COUNT(*) FROM {Tbl} WHERE created_at_utc >= @since";
        if (principalId.HasValue)
        {
            sql += " AND principal_id = @p";
            ps.Add(("@p", P(principalId.Value)));
        }

        await using var cmd = Cmd(c, null, sql, ps);
        var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads columns by ordinal in the order of Columns; attempts is NOT NULL in the schema and is
    /// converted directly, without a null check.
    /// </summary>
    private static SupportTicketRecord Map(DbDataReader r) => new()
    {
        TicketId = ReadGuid(r.GetValue(0)),
        TicketNumber = ReadStr(r.GetValue(1)),
        TenantId = ReadGuid(r.GetValue(2)),
        PrincipalId = ReadGuid(r.GetValue(3)),
        ReporterEmail = ReadStr(r.GetValue(4)),
        ReporterName = ReadStr(r.GetValue(5)),
        App = ReadStr(r.GetValue(6)),
        Category = ReadStrN(r.GetValue(7)),
        Subject = ReadStr(r.GetValue(8)),
        Description = ReadStr(r.GetValue(9)),
        Version = ReadStr(r.GetValue(10)),
        Browser = ReadStr(r.GetValue(11)),
        View = ReadStr(r.GetValue(12)),
        Language = ReadStr(r.GetValue(13)),
        CreatedAtUtc = ReadTime(r.GetValue(14)),
        State = ReadStr(r.GetValue(15)),
        Attempts = Convert.ToInt32(r.GetValue(16), CultureInfo.InvariantCulture),
        NextAttemptAtUtc = ReadTimeN(r.GetValue(17)),
        ForwardedAtUtc = ReadTimeN(r.GetValue(18)),
        LastError = ReadStrN(r.GetValue(19)),
        RemoteReference = ReadStrN(r.GetValue(20)),
    };

    /// <summary>
    /// Only SQL Server gets declared string lengths; the other dialects use unbounded TEXT.
    /// </summary>
    private string V(int n) => _dialect == StorageProviderType.SqlServer ? $"NVARCHAR({n})" : "TEXT";
}
