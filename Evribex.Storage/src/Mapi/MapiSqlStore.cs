/*
 * Persists per-mailbox MAPI state in PostgreSQL, SQL Server or SQLite behind one IMapiStore:
 * GLOBCNT counters, the GLOBCNT ↔ object-key map, raw property blobs, named-property ids, and the
 * object hierarchy with its change numbers. Each public call opens its own connection through the
 * factory chosen in Create or ForSqliteFile. Reads go through OpenAsync and writes through
 * WriteAsync; both create the schema on first use, and for SQLite WriteAsync also lets only one
 * writer in at a time. SQL text branches on the dialect: SQL Server uses UPDATE-then-INSERT under
 * lock hints, while the other two engines use INSERT … ON CONFLICT. Every row is scoped by
 * principal_id, and GUIDs and timestamps go through P so SQLite gets text while the other engines
 * get native types.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Npgsql;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Sqlite;
using System.Data.Common;

namespace Evribex.Storage.Mapi;

/// <summary>
/// Per-account MAPI mailbox tables (in whichever engine the account uses):
/// <para><c>mapi_counters(principal,next_globcnt)</c> — the next GLOBCNT to hand out per mailbox.</para>
/// <para><c>mapi_ids(principal,globcnt,object_key)</c> — the GLOBCNT ↔ object-key map.</para>
/// <para><c>mapi_props(principal,object_key,prop_tag,value)</c> — raw property blobs; the
/// dictionary is open (any tag round-trips) so first-class columns aren't needed.</para>
/// <para><c>mapi_named_props(principal,prop_id,prop_set,lid,name)</c> — the account's 0x8000+ →
/// (GUID, LID|name) table.</para>
/// <para><c>mapi_objects(principal,object_key,parent_key,kind,change_number,…)</c> — container /
/// message hierarchy; every row carries its change number, so an incremental sync is a range scan.</para>
/// </summary>
public sealed class MapiSqlStore : IMapiStore
{
    /// <summary>
    /// First GLOBCNT handed out per mailbox; lower values stay reserved and are never bound.
    /// </summary>
    public const long FirstGlobCnt = 0x1000;

    /// <summary>
    /// GetNamedPropertyIdAsync stops allocating once the next id would pass this value, so 0xFFFF
    /// is never handed out.
    /// </summary>
    private const int MaxNamedPropertyId = 0xFFFE;     // 0x8000 + 32767 named props per mailbox

    /// <summary>
    /// Selects the SQL syntax in SchemaStatements and in the upsert paths, and how P encodes GUIDs
    /// and timestamps.
    /// </summary>
    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Returns a connection that is already open; each caller disposes it, so every operation runs
    /// on its own connection and none is shared between calls.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    /// <summary>
    /// Set only on the SQLite path; when it is null, the engine's own locking and the lock hints
    /// written into the SQL handle concurrent writers.
    /// </summary>
    private readonly SemaphoreSlim? _sqliteWrite;      // SQLite: one writer at a time
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Only serialises creators within this instance; writers in other processes are handled by the
    /// unique index on name_key together with the retry loop in GetNamedPropertyIdAsync.
    /// </summary>
    private readonly SemaphoreSlim _namedLock = new(1, 1); // process-local serialisation of named-prop creation
    /// <summary>
    /// Volatile, so the lock-free checks in OpenAsync, WriteAsync and InitializeAsync see the value
    /// that was set while _initLock was held.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>
    /// ReadObject reads these columns by index (0 = object_key … 6 = deleted_at_utc), so reordering
    /// this list means changing ReadObject too.
    /// </summary>
    private const string ObjectColumns =
        "object_key, parent_key, kind, change_number, created_at_utc, updated_at_utc, deleted_at_utc";

    /// <summary>
    /// Private; instances come only from Create or ForSqliteFile, and only the SQLite path passes a
    /// write gate.
    /// </summary>
    private MapiSqlStore(StorageProviderType dialect,
                         Func<CancellationToken, Task<DbConnection>> open, SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    /// <summary>
    /// Chooses the engine from StorageOptions.Provider: Postgres and SqlServer get their own
    /// factories, and any other value falls through to a SQLite file.
    /// </summary>
    public static MapiSqlStore Create(IOptions<StorageOptions> options,
                                      Func<NpgsqlDataSource> postgres)
    {
        var opt = options.Value;
        switch (opt.Provider)
        {
            case StorageProviderType.Postgres:
            { var ds = postgres();
                return new MapiSqlStore(StorageProviderType.Postgres,
                    async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false)); }
            case StorageProviderType.SqlServer:
            { var cs = opt.SqlServerConnectionString
                    ?? throw new InvalidOperationException("Storage:SqlServerConnectionString is required for SQL Server.");
                return new MapiSqlStore(StorageProviderType.SqlServer, async ct =>
                {
                    // A new SqlConnection is created and opened per call, which keeps the _open
                    // contract of returning an open connection the caller disposes.
                    var c = new SqlConnection(cs);
                    await c.OpenAsync(ct).ConfigureAwait(false);
                    return c;
                }); }
            default:
            {
                // DataDirectory is made absolute and created if it is absent; the database file is
                // evribex.db inside it.
                var dir = Path.GetFullPath(opt.DataDirectory);
                Directory.CreateDirectory(dir);
                return ForSqliteFile(Path.Combine(dir, "evribex.db"));
            }
        }
    }

    /// <summary>Store over a single SQLite file.</summary>
    public static MapiSqlStore ForSqliteFile(string path)
    {
        // The same normalised path feeds the connection string, the write-lock lookup and every
        // later open.
        var fullPath = SqliteConnectionManager.NormalizePath(path);
        var cs = SqliteConnectionManager.BuildConnectionString(fullPath);
        var gate = SqliteConnectionManager.GetWriteLock(fullPath);
        return new MapiSqlStore(StorageProviderType.Sqlite,
            async ct => await SqliteConnectionManager.OpenAsync(fullPath, cs, ct).ConfigureAwait(false), gate);
    }

    /// <summary>
    /// SQLite columns are TEXT, so GUIDs are written as 36-character hyphenated "D" strings; the
    /// other engines take Guid directly. ListNamedPropertiesAsync accepts either form when reading
    /// back.
    /// </summary>
    private object P(Guid g) => _dialect == StorageProviderType.Sqlite ? g.ToString("D") : g;
    /// <summary>
    /// SQLite stores round-trip "O" strings, which ReadTime parses back; the other engines receive
    /// the value converted to UTC.
    /// </summary>
    private object P(DateTimeOffset t) => _dialect switch
    {
        StorageProviderType.Sqlite => t.ToUniversalTime().ToString("O"),
        StorageProviderType.Postgres => t.ToUniversalTime(),
        _ => t.ToUniversalTime()         // SQL Server: SqlParameter.Value=DateTimeOffset — a DateTime is read back as Unspecified
    };

    /// <summary>
    /// Turns a null value into DBNull for a parameter; used for the optional name when a named
    /// property is inserted.
    /// </summary>
    private static object PN(object? v) => v ?? DBNull.Value;

    /// <summary>
    /// Undoes P when reading. A DateTimeOffset passes through, a DateTime has its Kind forced to
    /// UTC, and a string is parsed invariantly. Any other type yields UnixEpoch instead of
    /// throwing.
    /// </summary>
    private static DateTimeOffset ReadTime(object v) => v switch
    {
        DateTimeOffset d => d,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture),
        _ => DateTimeOffset.UnixEpoch
    };

    /// <summary>
    /// Read path: it ensures the schema exists, then returns an open connection that the caller
    /// must dispose. It never takes the SQLite write gate.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        return await _open(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the SQLite gate for the whole callback, including any transaction the callback opens.
    /// The connection is disposed at the end of the try block, before the gate is released.
    /// Callbacks with nothing to report return 0.
    /// </summary>
    private async Task<T> WriteAsync<T>(Func<DbConnection, Task<T>> work, CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        if (_sqliteWrite is not null) await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var c = await _open(ct).ConfigureAwait(false);
            return await work(c).ConfigureAwait(false);
        }
        finally { _sqliteWrite?.Release(); }
    }

    /// <summary>
    /// Builds a command with named parameters; a null value is sent as DBNull, so callers can pass
    /// nullable values directly.
    /// </summary>
    private static DbCommand Cmd(DbConnection c, string sql, params (string Name, object? Value)[] ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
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
    /// Double-checked initialisation: the outer check skips the lock once the schema is ready, and
    /// the inner check after the lock stops a second waiter from running the DDL again.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            // Uses the gate and _open directly instead of WriteAsync. WriteAsync would call back
            // into this method while _initLock is still held, and a SemaphoreSlim cannot be
            // re-entered.
            if (_sqliteWrite is not null) await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await using var c = await _open(ct).ConfigureAwait(false);
                // Every statement is guarded (IF NOT EXISTS, or an OBJECT_ID / sys.indexes check),
                // so running the list against an existing database changes nothing. If one
                // statement throws, _initialized stays false and the next call retries the whole
                // list.
                foreach (var sql in SchemaStatements())
                    await using (var cmd = Cmd(c, sql)) await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                _initialized = true;
            }
            finally { _sqliteWrite?.Release(); }
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// Produces the DDL for the dialect. All three branches create the same five tables and
    /// indexes, differing only in column types and in how existence is tested.
    /// </summary>
    private IEnumerable<string> SchemaStatements()
    {
        switch (_dialect)
        {
            case StorageProviderType.Postgres:
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_counters (principal_id UUID PRIMARY KEY, next_globcnt BIGINT NOT NULL)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_ids (principal_id UUID NOT NULL, globcnt BIGINT NOT NULL, object_key TEXT NOT NULL, PRIMARY KEY (principal_id, globcnt))";
                // The primary key lets a GLOBCNT map to at most one key, and this unique index
                // lets a key hold at most one GLOBCNT.
                yield return
                    "CREATE UNIQUE INDEX IF NOT EXISTS ux_mapi_ids_key ON mapi_ids (principal_id, object_key)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_props (principal_id UUID NOT NULL, object_key TEXT NOT NULL, prop_tag BIGINT NOT NULL, value BYTEA NOT NULL, PRIMARY KEY (principal_id, object_key, prop_tag))";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_named_props (principal_id UUID NOT NULL, prop_id INTEGER NOT NULL, prop_set UUID NOT NULL, lid BIGINT NULL, name TEXT NULL, name_key TEXT NOT NULL, PRIMARY KEY (principal_id, prop_id))";
                // name_key holds "L:<lid>" or "N:<name>", as built in GetNamedPropertyIdAsync.
                // This index gives each (set, name) pair one prop_id per mailbox, and concurrent
                // creators collide on it.
                yield return
                    "CREATE UNIQUE INDEX IF NOT EXISTS ux_mapi_named ON mapi_named_props (principal_id, prop_set, name_key)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_objects (principal_id UUID NOT NULL, object_key TEXT NOT NULL, parent_key TEXT NOT NULL, kind INTEGER NOT NULL, change_number BIGINT NOT NULL, created_at_utc TIMESTAMPTZ NOT NULL, updated_at_utc TIMESTAMPTZ NOT NULL, deleted_at_utc TIMESTAMPTZ NULL, PRIMARY KEY (principal_id, object_key))";
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_parent ON mapi_objects (principal_id, parent_key)";
                // Matches the filter and ordering of ListObjectsByKindAsync: kind, then
                // deleted_at_utc, ordered by change_number.
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_kind_cn ON mapi_objects (principal_id, kind, deleted_at_utc, change_number)";
                // Matches ListObjectsAsync: children of one parent, live-only filter, ordered by
                // change_number.
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_parent_cn ON mapi_objects (principal_id, parent_key, deleted_at_utc, change_number)";
                break;
            case StorageProviderType.SqlServer:
                yield return
                    "IF OBJECT_ID(N'dbo.mapi_counters', N'U') IS NULL CREATE TABLE dbo.mapi_counters (principal_id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, next_globcnt BIGINT NOT NULL)";
                // The BIN2 collation makes key comparisons binary and case-sensitive, in line with
                // the ordinal comparers used for keys in the C# dictionaries.
                yield return
                    "IF OBJECT_ID(N'dbo.mapi_ids', N'U') IS NULL CREATE TABLE dbo.mapi_ids (principal_id UNIQUEIDENTIFIER NOT NULL, globcnt BIGINT NOT NULL, object_key NVARCHAR(200) COLLATE Latin1_General_100_BIN2 NOT NULL, CONSTRAINT pk_mapi_ids PRIMARY KEY (principal_id, globcnt))";
                yield return
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ux_mapi_ids_key') CREATE UNIQUE INDEX ux_mapi_ids_key ON dbo.mapi_ids (principal_id, object_key)";
                yield return
                    "IF OBJECT_ID(N'dbo.mapi_props', N'U') IS NULL CREATE TABLE dbo.mapi_props (principal_id UNIQUEIDENTIFIER NOT NULL, object_key NVARCHAR(200) COLLATE Latin1_General_100_BIN2 NOT NULL, prop_tag BIGINT NOT NULL, value VARBINARY(MAX) NOT NULL, CONSTRAINT pk_mapi_props PRIMARY KEY (principal_id, object_key, prop_tag))";
                yield return
                    "IF OBJECT_ID(N'dbo.mapi_named_props', N'U') IS NULL CREATE TABLE dbo.mapi_named_props (principal_id UNIQUEIDENTIFIER NOT NULL, prop_id INT NOT NULL, prop_set UNIQUEIDENTIFIER NOT NULL, lid BIGINT NULL, name NVARCHAR(256) NULL, name_key NVARCHAR(260) COLLATE Latin1_General_100_BIN2 NOT NULL, CONSTRAINT pk_mapi_named_props PRIMARY KEY (principal_id, prop_id))";
                yield return
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ux_mapi_named') CREATE UNIQUE INDEX ux_mapi_named ON dbo.mapi_named_props (principal_id, prop_set, name_key)";
                yield return
                    "IF OBJECT_ID(N'dbo.mapi_objects', N'U') IS NULL CREATE TABLE dbo.mapi_objects (principal_id UNIQUEIDENTIFIER NOT NULL, object_key NVARCHAR(200) COLLATE Latin1_General_100_BIN2 NOT NULL, parent_key NVARCHAR(200) COLLATE Latin1_General_100_BIN2 NOT NULL, kind INT NOT NULL, change_number BIGINT NOT NULL, created_at_utc DATETIMEOFFSET NOT NULL, updated_at_utc DATETIMEOFFSET NOT NULL, deleted_at_utc DATETIMEOFFSET NULL, CONSTRAINT pk_mapi_objects PRIMARY KEY (principal_id, object_key))";
                yield return
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_mapi_objects_parent') CREATE INDEX ix_mapi_objects_parent ON dbo.mapi_objects (principal_id, parent_key)";
                yield return
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_mapi_objects_kind_cn' AND object_id = OBJECT_ID(N'dbo.mapi_objects')) CREATE INDEX ix_mapi_objects_kind_cn ON dbo.mapi_objects (principal_id, kind, deleted_at_utc, change_number)";
                yield return
                    "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_mapi_objects_parent_cn' AND object_id = OBJECT_ID(N'dbo.mapi_objects')) CREATE INDEX ix_mapi_objects_parent_cn ON dbo.mapi_objects (principal_id, parent_key, deleted_at_utc, change_number)";
                break;
            default:
                // SQLite keeps GUIDs and timestamps as TEXT, matching P, and its INTEGER is
                // 64-bit, so unsigned 32-bit tags stored as long fit here as they do in BIGINT.
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_counters (principal_id TEXT PRIMARY KEY, next_globcnt INTEGER NOT NULL)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_ids (principal_id TEXT NOT NULL, globcnt INTEGER NOT NULL, object_key TEXT NOT NULL, PRIMARY KEY (principal_id, globcnt))";
                yield return
                    "CREATE UNIQUE INDEX IF NOT EXISTS ux_mapi_ids_key ON mapi_ids (principal_id, object_key)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_props (principal_id TEXT NOT NULL, object_key TEXT NOT NULL, prop_tag INTEGER NOT NULL, value BLOB NOT NULL, PRIMARY KEY (principal_id, object_key, prop_tag))";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_named_props (principal_id TEXT NOT NULL, prop_id INTEGER NOT NULL, prop_set TEXT NOT NULL, lid INTEGER NULL, name TEXT NULL, name_key TEXT NOT NULL, PRIMARY KEY (principal_id, prop_id))";
                yield return
                    "CREATE UNIQUE INDEX IF NOT EXISTS ux_mapi_named ON mapi_named_props (principal_id, prop_set, name_key)";
                yield return
                    "CREATE TABLE IF NOT EXISTS mapi_objects (principal_id TEXT NOT NULL, object_key TEXT NOT NULL, parent_key TEXT NOT NULL, kind INTEGER NOT NULL, change_number INTEGER NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL, deleted_at_utc TEXT NULL, PRIMARY KEY (principal_id, object_key))";
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_parent ON mapi_objects (principal_id, parent_key)";
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_kind_cn ON mapi_objects (principal_id, kind, deleted_at_utc, change_number)";
                yield return
                    "CREATE INDEX IF NOT EXISTS ix_mapi_objects_parent_cn ON mapi_objects (principal_id, parent_key, deleted_at_utc, change_number)";
                break;
        }
    }

    // ---- GLOBCNTs + the entry-id ↔ object-key map ------------------------------------------

    public Task<long> AllocateGlobCntAsync(Guid principalId, int count = 1, CancellationToken ct = default)
    {
        // Rejects zero, negative and oversized blocks before any connection is opened.
        if (count is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(count));
        // Returns the first value of a contiguous block [first, first + count) reserved for this
        // mailbox.
        return WriteAsync(c => AllocateGlobCntCoreAsync(c, principalId, count, ct), ct);
    }

    /// <summary>Atomic block allocation against an open connection (used both standalone and inside other transactions).</summary>
    private async Task<long> AllocateGlobCntCoreAsync(DbConnection c, Guid principalId, int count, CancellationToken ct)
    {
        // Returns the block start, while the counter row keeps the next free value. Example: on a
        // new mailbox, count 3 seeds next_globcnt at 0x1003 and returns 0x1000. A following count
        // 2 moves the counter to 0x1005 and returns 0x1003.
        if (_dialect == StorageProviderType.SqlServer)
        {
            // UPDATE-then-INSERT: the first allocation for a mailbox can race another session on
            // the primary key, so a failed INSERT goes back through the UPDATE (up to three retries)
            for (var attempt = 0; ; attempt++)
            {
                // OUTPUT inserted.next_globcnt yields the value after the increment, so
                // subtracting count gives the block start. UPDLOCK/HOLDLOCK keep the row locked
                // for the statement.
                await using var sel = Cmd(c, "UPDATE dbo.mapi_counters WITH (UPDLOCK, HOLDLOCK) SET next_globcnt = next_globcnt + @n OUTPUT inserted.next_globcnt WHERE principal_id = @p",
                    ("@n", (long)count), ("@p", P(principalId)));
                var cur = await sel.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // When the mailbox has no counter row the UPDATE returns no value, and control
                // falls through to seeding the row.
                if (cur is long prior) return prior - count;

                try
                {
                    await using var ins = Cmd(c, "INSERT INTO dbo.mapi_counters (principal_id, next_globcnt) VALUES (@p, @v)",
                        ("@p", P(principalId)), ("@v", FirstGlobCnt + count));
                    await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    return FirstGlobCnt;
                }
                catch (SqlException) when (attempt < 3) { }
            }
        }
        // Postgres and SQLite do this in one statement. A new row starts at FirstGlobCnt + count,
        // an existing row is incremented by count, and RETURNING gives the new next value in both
        // cases.
        await using var cmd = Cmd(c, """
            INSERT INTO mapi_counters (principal_id, next_globcnt) VALUES (@p, @first)
            ON CONFLICT (principal_id) DO UPDATE SET next_globcnt = mapi_counters.next_globcnt + @n
            RETURNING next_globcnt
            """, ("@p", P(principalId)), ("@first", FirstGlobCnt + count), ("@n", (long)count));
        // Convert.ToInt64 absorbs whichever integer type the provider returns for the scalar.
        var end = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        return end - count;
    }

    /// <summary>
    /// Returns a GLOBCNT for every distinct key: known keys are read, and unknown ones are bound to
    /// a freshly allocated block. An empty input returns an empty map without opening a connection.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetOrAssignGlobCntsAsync(
        Guid principalId, IReadOnlyCollection<string> objectKeys, CancellationToken ct = default)
    {
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        if (objectKeys.Count == 0) return result;
        var wanted = objectKeys.Distinct(StringComparer.Ordinal).ToList();

        // First pass is read-only and takes no write gate; a call where every key is already bound
        // ends here.
        await using (var c = await OpenAsync(ct).ConfigureAwait(false))
            await ReadIdsAsync(c, principalId, wanted, result, ct).ConfigureAwait(false);
        var missing = wanted.Where(k => !result.ContainsKey(k)).ToList();
        if (missing.Count == 0) return result;

        await WriteAsync(async c =>
        {
            // The block is allocated before the transaction begins, so the allocation stands on
            // its own. A value reserved for a key that another writer bound first stays minted but
            // unbound.
            var first = await AllocateGlobCntCoreAsync(c, principalId, missing.Count, ct).ConfigureAwait(false);
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Both forms skip a key that already has an id. The SQL Server probe-then-insert can
            // still race another session, and that case is caught below.
            var sql = _dialect == StorageProviderType.SqlServer
                ? "IF NOT EXISTS (SELECT 1 FROM dbo.mapi_ids WHERE principal_id = @p AND object_key = @k) INSERT INTO dbo.mapi_ids (principal_id, globcnt, object_key) VALUES (@p, @g, @k)"
                : "INSERT INTO mapi_ids (principal_id, globcnt, object_key) VALUES (@p, @g, @k) ON CONFLICT DO NOTHING";
            for (var i = 0; i < missing.Count; i++)
            {
                try
                {
                    await using var ins = Cmd(c, sql,
                        ("@p", P(principalId)), ("@g", first + i), ("@k", missing[i]));
                    ins.Transaction = tx;
                    await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                catch (SqlException e) when (e.Number is 2601 or 2627) { /* lost the reserved-key race — read back below */ }
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            // Reads back after the commit, so a key that lost a race gets the winner's GLOBCNT,
            // not the value reserved for it here.
            await ReadIdsAsync(c, principalId, missing, result, ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Adds each found (key, GLOBCNT) pair to `into`; keys without a row stay absent.
    /// </summary>
    private async Task ReadIdsAsync(DbConnection c, Guid principalId, List<string> keys,
                                    Dictionary<string, long> into, CancellationToken ct)
    {
        // For example, 450 keys run as three queries of 200, 200 and 50 keys.
        foreach (var chunk in keys.Chunk(200))              // keep the IN-list well under dialect dependent limits
        {
            var ps = new List<(string, object?)> { ("@p", P(principalId)) };
            var ins = new List<string>();
            // Placeholders @k0…@kN-1 are numbered from zero again in each chunk, alongside the
            // shared @p.
            for (var i = 0; i < chunk.Length; i++) { ins.Add($"@k{i}"); ps.Add(($"@k{i}", chunk[i])); }
            await using var cmd = Cmd(c,
                $"SELECT object_key, globcnt FROM mapi_ids WHERE principal_id = @p AND object_key IN ({string.Join(",", ins)})",
                ps.ToArray());
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                into[r.GetString(0)] = Convert.ToInt64(r.GetValue(1));
        }
    }

    /// <summary>
    /// True when globCnt ends up bound to objectKey, including when it already was. False when the
    /// value was never minted, another key holds it, or the insert fails.
    /// </summary>
    public async Task<bool> BindGlobCntAsync(Guid principalId, long globCnt, string objectKey, CancellationToken ct = default)
    {
        return await WriteAsync(async c =>
        {
            // only a GLOBCNT this mailbox has already minted can be bound; one another key
            // already holds is a conflict
            await using (var mx = Cmd(c, "SELECT next_globcnt FROM mapi_counters WHERE principal_id = @p", ("@p", P(principalId))))
            {
                var max = await mx.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // Valid range is [FirstGlobCnt, next_globcnt). With next_globcnt 0x1005, 0x1004
                // passes while 0x1005 and 0x0FFF fail. With no counter row nothing has been
                // minted, so every value fails.
                if (max is null or DBNull || globCnt < FirstGlobCnt || globCnt >= Convert.ToInt64(max)) return false;
            }
            // An existing binding is never changed here: the result is true only if it already
            // points at objectKey.
            await using (var sel = Cmd(c, "SELECT object_key FROM mapi_ids WHERE principal_id = @p AND globcnt = @g",
                ("@p", P(principalId)), ("@g", globCnt)))
                if (await sel.ExecuteScalarAsync(ct).ConfigureAwait(false) is string owner)
                    return owner == objectKey;
            // The insert also fails when objectKey already holds a different GLOBCNT (unique index
            // on object_key) or another writer took the slot, and both cases return false.
            try
            {
                await using var ins = Cmd(c, "INSERT INTO mapi_ids (principal_id, globcnt, object_key) VALUES (@p, @g, @k)",
                    ("@p", P(principalId)), ("@g", globCnt), ("@k", objectKey));
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                return true;
            }
            catch (DbException) { return false; }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves objectKey's existing id row to newGlobCnt. It returns false when the value is outside
    /// the minted range, the key has no id row, or another row holds the target.
    /// </summary>
    public async Task<bool> ReassignGlobCntAsync(Guid principalId, string objectKey, long newGlobCnt, CancellationToken ct = default)
    {
        return await WriteAsync(async c =>
        {
            // same guard as Bind: only a GLOBCNT this mailbox has already minted is accepted
            await using (var mx = Cmd(c, "SELECT next_globcnt FROM mapi_counters WHERE principal_id = @p", ("@p", P(principalId))))
            {
                var max = await mx.ExecuteScalarAsync(ct).ConfigureAwait(false);
                // Range check identical to BindGlobCntAsync, against the same counter row.
                if (max is null or DBNull || newGlobCnt < FirstGlobCnt || newGlobCnt >= Convert.ToInt64(max)) return false;
            }
            try
            {
                // the NOT EXISTS probe and the UPDATE are one statement: a target another key
                // already holds updates 0 rows → false
                await using var upd = Cmd(c,
                    "UPDATE mapi_ids SET globcnt = @g WHERE principal_id = @p AND object_key = @k AND NOT EXISTS (SELECT 1 FROM mapi_ids x WHERE x.principal_id = @p AND x.globcnt = @g)",
                    ("@p", P(principalId)), ("@g", newGlobCnt), ("@k", objectKey));
                // Success means exactly one row changed. Reassigning a key to the value it already
                // holds also yields false, because its own row satisfies the NOT EXISTS probe.
                return await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false) == 1;
            }
            catch (DbException) { return false; }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the GLOBCNT is unbound; the `as string` cast turns a missing scalar into
    /// null.
    /// </summary>
    public async Task<string?> ResolveGlobCntAsync(Guid principalId, long globCnt, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, "SELECT object_key FROM mapi_ids WHERE principal_id = @p AND globcnt = @g", ("@p", P(principalId)), ("@g", globCnt));
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) as string;
    }

    // ---- raw property blobs ----------------------------------------------------------------

    public async Task<IReadOnlyList<MapiStoredProperty>> GetPropertiesAsync(
        Guid principalId, string objectKey, CancellationToken ct = default) =>
        (await GetPropertiesAsync(principalId, new[] { objectKey }, ct).ConfigureAwait(false)).TryGetValue(objectKey, out var p)
            ? p : Array.Empty<MapiStoredProperty>();

    /// <summary>
    /// Duplicate keys are collapsed, and a key with no stored properties is absent from the result.
    /// An empty input returns an empty map without opening a connection.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<MapiStoredProperty>>> GetPropertiesAsync(
        Guid principalId, IReadOnlyCollection<string> objectKeys, CancellationToken ct = default)
    {
        var result = new Dictionary<string, List<MapiStoredProperty>>(StringComparer.Ordinal);
        if (objectKeys.Count > 0)
        {
            await using var c = await OpenAsync(ct).ConfigureAwait(false);
            foreach (var chunk in objectKeys.Distinct(StringComparer.Ordinal).Chunk(200))
            {
                var ps = new List<(string, object?)> { ("@p", P(principalId)) };
                var ins = new List<string>();
                for (var i = 0; i < chunk.Length; i++) { ins.Add($"@k{i}"); ps.Add(($"@k{i}", chunk[i])); }
                await using var cmd = Cmd(c,
                    $"SELECT object_key, prop_tag, value FROM mapi_props WHERE principal_id = @p AND object_key IN ({string.Join(",", ins)})",
                    ps.ToArray());
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    var k = r.GetString(0);
                    if (!result.TryGetValue(k, out var list)) result[k] = list = [];
                    // prop_tag is stored as a signed 64-bit value and comes back through long to
                    // uint. For example, 0x8001001F is stored as 2147549215 and returns intact.
                    list.Add(new MapiStoredProperty((uint)Convert.ToInt64(r.GetValue(1)), (byte[])r.GetValue(2)));
                }
            }
        }
        // Exposes each list as IReadOnlyList and keeps the ordinal comparer for lookups by key.
        return result.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<MapiStoredProperty>)kv.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// An empty property list is a no-op and skips the write gate.
    /// </summary>
    public Task SetPropertiesAsync(Guid principalId, string objectKey,
                                   IReadOnlyList<MapiStoredProperty> properties, CancellationToken ct = default) =>
        properties.Count == 0
            ? Task.CompletedTask
            : SetManyPropertiesAsync(principalId, [(objectKey, properties)], ct);

    public async Task SetManyPropertiesAsync(Guid principalId,
                                             IReadOnlyList<(string ObjectKey, IReadOnlyList<MapiStoredProperty> Properties)> items,
                                             CancellationToken ct = default)
    {
        // Returns before taking the write gate when no item carries any property.
        if (items.Count == 0 || !items.Any(x => x.Properties.Count > 0)) return;
        await WriteAsync(async c =>
        {
            // All items share one transaction, so either every property is written or none is.
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // On SQL Server, UPDLOCK/SERIALIZABLE hold a range lock between the UPDATE and the
            // fallback INSERT, so a concurrent writer of the same tag cannot insert in between.
            // The other engines use ON CONFLICT with excluded.value.
            var upsert = _dialect == StorageProviderType.SqlServer
                ? "UPDATE dbo.mapi_props WITH (UPDLOCK, SERIALIZABLE) SET value = @v WHERE principal_id = @p AND object_key = @k AND prop_tag = @t;\r\nIF @@ROWCOUNT = 0 INSERT INTO dbo.mapi_props (principal_id, object_key, prop_tag, value) VALUES (@p, @k, @t, @v);"
                : "INSERT INTO mapi_props (principal_id, object_key, prop_tag, value) VALUES (@p, @k, @t, @v) ON CONFLICT (principal_id, object_key, prop_tag) DO UPDATE SET value = excluded.value";
            var pid = P(principalId);
            foreach (var (objectKey, properties) in items)
            foreach (var prop in properties)
            {
                // PT_UNICODE↔PT_STRING8 twins of the same column share one stored value — a set
                // through either type must not leave the old sibling encoding behind
                var t16 = (ushort)(prop.Tag & 0xFFFF);
                // 0x001E/0x001F are the single-valued string types and 0x101E/0x101F their
                // multi-valued forms. Writing tag 0x0037001F first deletes 0x0037001E, so one
                // encoding per property id remains.
                if (t16 is 0x001E or 0x001F or 0x101E or 0x101F)
                {
                    var other16 = (ushort)(t16 switch { 0x001E => 0x001F, 0x001F => 0x001E, 0x101E => 0x101F, _ => 0x101E });
                    // Keeps the upper 16 bits (the property id) and swaps only the type half.
                    var otherTag = (prop.Tag & 0xFFFF0000u) | other16;
                    await using var del = Cmd(c, "DELETE FROM mapi_props WHERE principal_id = @p AND object_key = @k AND prop_tag = @other",
                        ("@p", pid), ("@k", objectKey), ("@other", (long)otherTag));
                    del.Transaction = tx;
                    await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // The tag is passed as long so that values above 0x7FFFFFFF fit the signed
                // BIGINT/INTEGER column.
                await using var ins = Cmd(c, upsert, ("@p", pid), ("@k", objectKey), ("@t", (long)prop.Tag), ("@v", prop.Value));
                ins.Transaction = tx;
                await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    public async Task DeletePropertiesAsync(Guid principalId, string objectKey,
                                            IReadOnlyCollection<uint> tags, CancellationToken ct = default)
    {
        // An empty tag set is a no-op and takes no write gate.
        if (tags.Count == 0) return;
        await WriteAsync(async c =>
        {
            // a tag drops every type variant of its property id (the whole low 16-bit range),
            // MULTI_VALUE variants (0x1xxx) included
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            var pid = P(principalId);
            foreach (var tag in tags)
            {
                await using var del = Cmd(c,
                    "DELETE FROM mapi_props WHERE principal_id = @p AND object_key = @k AND prop_tag >= @lo AND prop_tag <= @hi",
                    ("@p", pid), ("@k", objectKey), ("@lo", (long)(tag & 0xFFFF0000)), ("@hi", (long)(tag | 0xFFFF)));
                del.Transaction = tx;
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    // ---- named properties ------------------------------------------------------------------

    public async Task<IReadOnlyList<MapiNamedProperty>> ListNamedPropertiesAsync(Guid principalId, CancellationToken ct = default)
    {
        // Lists the mailbox's named-property table in ascending prop_id order, 0x8000 upward.
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, "SELECT prop_id, prop_set, lid, name FROM mapi_named_props WHERE principal_id = @p ORDER BY prop_id",
            ("@p", P(principalId)));
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<MapiNamedProperty>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            var set = r.GetValue(1);
            // prop_set arrives as a Guid from the native engines and as text from SQLite; lid is
            // read through long and narrowed to uint.
            list.Add(new MapiNamedProperty((ushort)Convert.ToInt32(r.GetValue(0)), set is Guid g ? g : Guid.Parse((string)set),
                r.IsDBNull(2) ? null : (uint)Convert.ToInt64(r.GetValue(2)),
                r.IsDBNull(3) ? null : r.GetString(3)));
        }
        return list;
    }

    /// <summary>
    /// Looks up the id for (set, lid or name), creating one when create is true. It returns null
    /// when no mapping exists, the name is too long, the id space is full, or five creation
    /// attempts fail.
    /// </summary>
    public async Task<ushort?> GetNamedPropertyIdAsync(
        Guid principalId, Guid propertySet, uint? lid, string? name, bool create, CancellationToken ct = default)
    {
        // Throws when both lid and name are given, or neither: with lid null and name null the
        // comparison is true == true.
        if (!lid.HasValue == (name is null)) throw new ArgumentException("Exactly one of lid or name must be given");
        // An over-long name returns null before any database work, even when create is true.
        if (name is not null && name.Length > 256) return null;   // the name column holds 256 characters
        // The prefixes keep a numeric and a string identity apart: lid 5 gives "L:5", while name
        // "5" gives "N:5".
        var nameKey = lid.HasValue ? $"L:{lid.Value}" : $"N:{name}";

        async Task<ushort?> FindNamedAsync(DbConnection c)
        {
            await using var cmd = Cmd(c, "SELECT prop_id FROM mapi_named_props WHERE principal_id = @p AND prop_set = @s AND name_key = @nk",
                ("@p", P(principalId)), ("@s", P(propertySet)), ("@nk", nameKey));
            // The pattern rejects both a null scalar (no row) and DBNull before converting to
            // ushort.
            return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is { } v && v is not DBNull
                ? (ushort)Convert.ToInt32(v) : null;
        }

        // Lookup without the named lock or the write gate, so resolving an existing mapping never
        // waits on creators.
        await using (var c = await OpenAsync(ct).ConfigureAwait(false))           // read-first: lookup(+create rarely)
        {
            var existing = await FindNamedAsync(c).ConfigureAwait(false);
            // Returns the found id, or null when the id is missing and create is false.
            if (existing.HasValue || !create) return existing;
        }

        await _namedLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Each attempt runs in its own WriteAsync; an attempt that loses an insert race
            // releases the gate before the next one starts.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var id = await WriteAsync(async c =>
                {
                    // Checks again under the write gate, because another writer may have created
                    // the mapping since the first read.
                    var found = await FindNamedAsync(c).ConfigureAwait(false);
                    if (found.HasValue) return found;
                    await using var mx = Cmd(c, "SELECT MAX(prop_id) FROM mapi_named_props WHERE principal_id = @p",
                        ("@p", P(principalId)));
                    var max = await mx.ExecuteScalarAsync(ct).ConfigureAwait(false);
                    // The first id is 0x8000, after which each id is the current maximum plus one;
                    // gaps are not refilled.
                    var next = max is null or DBNull ? 0x8000 : Convert.ToInt32(max) + 1;
                    // 0 marks a full id space; it cannot clash with a real id, which always starts
                    // at 0x8000.
                    if (next > MaxNamedPropertyId) return (ushort?)0;
                    try
                    {
                        await using var ins = Cmd(c,
                            "INSERT INTO mapi_named_props (principal_id, prop_id, prop_set, lid, name, name_key) VALUES (@p, @id, @s, @lid, @n, @nk)",
                            ("@p", P(principalId)), ("@id", next), ("@s", P(propertySet)),
                            ("@lid", lid.HasValue ? (long)lid.Value : null), ("@n", PN(name)), ("@nk", nameKey));
                        await ins.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                        return (ushort?)next;
                    }
                    catch (DbException) { return (ushort?)null; }     // lost the race — loop and re-read
                }, ct).ConfigureAwait(false);
                // Maps the full-space marker 0 to null; any other value is the id, found or newly
                // created.
                if (id is { } v) return v == 0 ? null : v;
            }
            // All five attempts lost their insert.
            return null;
        }
        finally { _namedLock.Release(); }
    }

    // ---- container / message objects + change numbers --------------------------------------

    public async Task UpsertObjectAsync(MapiObjectRecord record, CancellationToken ct = default)
    {
        // Inserts or overwrites the row for (principal, key). On update every column except
        // created_at_utc is replaced, deleted_at_utc included, so a record with no DeletedAtUtc
        // makes a soft-deleted row live again.
        await WriteAsync(async c =>
        {
            // Values are set out in the order of the parameter names bound below; the deleted time
            // stays null for a live object.
            object?[] ps = [P(record.PrincipalId), record.ObjectKey, record.ParentKey, (int)record.Kind,
                record.ChangeNumber, P(record.CreatedAtUtc), P(record.UpdatedAtUtc),
                record.DeletedAtUtc is { } d ? P(d) : null];
            // The SQL Server batch runs its own transaction under XACT_ABORT, so an error rolls
            // back the UPDATE/INSERT pair. UPDLOCK/SERIALIZABLE stop two sessions from both taking
            // the INSERT branch.
            var sql = _dialect == StorageProviderType.SqlServer
                ? "SET XACT_ABORT ON;\r\nBEGIN TRANSACTION;\r\nUPDATE dbo.mapi_objects WITH (UPDLOCK, SERIALIZABLE) SET parent_key = @parent, kind = @kind, change_number = @cn, updated_at_utc = @u, deleted_at_utc = @d WHERE principal_id = @p AND object_key = @k;\r\nIF @@ROWCOUNT = 0 INSERT INTO dbo.mapi_objects (principal_id, object_key, parent_key, kind, change_number, created_at_utc, updated_at_utc, deleted_at_utc) VALUES (@p, @k, @parent, @kind, @cn, @c, @u, @d);\r\nCOMMIT TRANSACTION;"
                : "INSERT INTO mapi_objects (principal_id, object_key, parent_key, kind, change_number, created_at_utc, updated_at_utc, deleted_at_utc) VALUES (@p, @k, @parent, @kind, @cn, @c, @u, @d)\r\nON CONFLICT (principal_id, object_key) DO UPDATE SET parent_key = excluded.parent_key, kind = excluded.kind, change_number = excluded.change_number, updated_at_utc = excluded.updated_at_utc, deleted_at_utc = excluded.deleted_at_utc";
            await using var cmd = Cmd(c, sql,
                ("@p", ps[0]), ("@k", ps[1]), ("@parent", ps[2]), ("@kind", ps[3]), ("@cn", ps[4]),
                ("@c", ps[5]), ("@u", ps[6]), ("@d", ps[7]));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the columns by their position in ObjectColumns; principal_id is not selected and is
    /// passed in by the caller.
    /// </summary>
    private static MapiObjectRecord ReadObject(DbDataReader r, Guid principalId) => new()
    {
        PrincipalId = principalId, ObjectKey = r.GetString(0), ParentKey = r.GetString(1),
        Kind = (MapiObjectKind)Convert.ToInt32(r.GetValue(2)), ChangeNumber = Convert.ToInt64(r.GetValue(3)),
        CreatedAtUtc = ReadTime(r.GetValue(4)), UpdatedAtUtc = ReadTime(r.GetValue(5)),
        DeletedAtUtc = r.IsDBNull(6) ? null : ReadTime(r.GetValue(6))
    };

    /// <summary>
    /// Returns null when no row exists. Soft-deleted rows are returned too, since no deleted filter
    /// is applied.
    /// </summary>
    public async Task<MapiObjectRecord?> GetObjectAsync(Guid principalId, string objectKey, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(c, $"SELECT {ObjectColumns} FROM mapi_objects WHERE principal_id = @p AND object_key = @k",
            ("@p", P(principalId)), ("@k", objectKey));
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? ReadObject(r, principalId) : null;
    }

    /// <summary>Children of a container (live only by default), ordered by change number.</summary>
    public async Task<IReadOnlyList<MapiObjectRecord>> ListObjectsAsync(Guid principalId, string parentKey,
        bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // Soft-deleted children are left out unless includeDeleted is set; ordering by
        // change_number matches the ix_mapi_objects_parent_cn index.
        var sql = $"SELECT {ObjectColumns} FROM mapi_objects WHERE principal_id = @p AND parent_key = @k" +
                  (includeDeleted ? "" : " AND deleted_at_utc IS NULL") + " ORDER BY change_number";
        await using var cmd = Cmd(c, sql, ("@p", P(principalId)), ("@k", parentKey));
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<MapiObjectRecord>();
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadObject(r, principalId));
        return list;
    }

    public async Task<IReadOnlyList<MapiObjectRecord>> ListObjectsByKindAsync(Guid principalId, MapiObjectKind kind,
        bool includeDeleted = false, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct).ConfigureAwait(false);
        // Same shape as ListObjectsAsync, filtered on kind instead of parent_key.
        var sql = $"SELECT {ObjectColumns} FROM mapi_objects WHERE principal_id = @p AND kind = @kind" +
                  (includeDeleted ? "" : " AND deleted_at_utc IS NULL") + " ORDER BY change_number";
        await using var cmd = Cmd(c, sql, ("@p", P(principalId)), ("@kind", (int)kind));
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<MapiObjectRecord>();
        while (await r.ReadAsync(ct).ConfigureAwait(false)) list.Add(ReadObject(r, principalId));
        return list;
    }

    /// <summary>Moves an object's id, properties and children to a new key and drops its old object row.</summary>
    public async Task RekeyObjectAsync(Guid principalId, string oldKey, string newKey, CancellationToken ct = default)
    {
        // All four statements share one transaction, so a failure in any of them leaves every
        // table as it was.
        await WriteAsync(async c =>
        {
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Order: move the id row, move the properties, delete the old object row, then
            // reparent its children. Nothing here creates an object row for newKey. If newKey
            // already has an id row, the unique index fails the first UPDATE and the commit is
            // never reached.
            foreach (var sql in new[]
            {
                "UPDATE mapi_ids SET object_key = @n WHERE principal_id = @p AND object_key = @o",
                "UPDATE mapi_props SET object_key = @n WHERE principal_id = @p AND object_key = @o",
                "DELETE FROM mapi_objects WHERE principal_id = @p AND object_key = @o",
                "UPDATE mapi_objects SET parent_key = @n WHERE principal_id = @p AND parent_key = @o"
            })
            {
                await using var cmd = Cmd(c, sql, ("@p", P(principalId)), ("@o", oldKey), ("@n", newKey));
                cmd.Transaction = tx;
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Soft delete — stamps the row deleted with the given change number so the deletion shows up in the next sync; its properties are dropped.</summary>
    public async Task DeleteObjectAsync(Guid principalId, string objectKey, long changeNumber, CancellationToken ct = default)
    {
        // mapi_ids is not touched, so the object's GLOBCNT still resolves to its key after the
        // soft delete.
        await WriteAsync(async c =>
        {
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // The same UtcNow value stamps both deleted_at_utc and updated_at_utc. A key with no
            // object row updates nothing here, but its properties are still removed below.
            await using (var upd = Cmd(c,
                "UPDATE mapi_objects SET deleted_at_utc = @d, updated_at_utc = @d, change_number = @cn WHERE principal_id = @p AND object_key = @k",
                ("@d", P(DateTimeOffset.UtcNow)), ("@cn", changeNumber), ("@p", P(principalId)), ("@k", objectKey)))
            { upd.Transaction = tx; await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false); }
            await using (var upd = Cmd(c, "DELETE FROM mapi_props WHERE principal_id = @p AND object_key = @k",
                ("@p", P(principalId)), ("@k", objectKey)))
            { upd.Transaction = tx; await upd.ExecuteNonQueryAsync(ct).ConfigureAwait(false); }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }

    public async Task PurgeMailboxAsync(Guid principalId, CancellationToken ct = default)
    {
        // Removes every row for the principal from all five tables in one transaction.
        await WriteAsync(async c =>
        {
            await using var tx = await c.BeginTransactionAsync(ct).ConfigureAwait(false);
            // The table names come from this fixed list. Because the counter row is deleted, the
            // next allocation restarts at FirstGlobCnt and may hand out values that were issued
            // before the purge.
            foreach (var t in new[] { "mapi_props", "mapi_objects", "mapi_named_props", "mapi_ids", "mapi_counters" })
            {
                await using var del = Cmd(c, $"DELETE FROM {t} WHERE principal_id = @p", ("@p", P(principalId)));
                del.Transaction = tx;
                await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
    }
}
