/*
 * Keeps the metadata of file spaces, files and folders, versions, dead properties, locks,
 * tombstones and space members in one of three SQL dialects through plain ADO.NET commands. Create
 * or ForSqliteFile fixes the dialect and a delegate that opens a new connection per call; SQLite
 * stores also get a semaphore that every write waits on. Each public method opens its own
 * connection through OpenAsync, ExecAsync or an equivalent sequence, and each of those runs
 * InitializeAsync first, so the idempotent schema is created lazily on first use. Values go in
 * through P, PN and PS and come out through G, T, L, B and the Map methods, which is how Guids and
 * timestamps become TEXT on SQLite. Methods that issue several statements run each one on its own
 * connection without a shared transaction.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;
using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Sqlite;

namespace Evribex.Storage.Files;

/// <summary>
/// Relational metadata store for the Files service on SQLite, SQL Server or PostgreSQL, written
/// with raw ADO.NET.
/// </summary>
/// <remarks>
/// DATETIMEOFFSET/TIMESTAMPTZ columns are mapped to <see cref="DateTimeOffset"/> on SQL Server and
/// PostgreSQL, and to ISO-8601 strings on SQLite (Microsoft.Data.Sqlite has no native
/// DateTimeOffset). <c>LIMIT</c> (SQLite/PostgreSQL) is spelled <c>TOP (n)</c> on SQL Server.
/// </remarks>
public sealed class FileMetadataSqlStore
{
    /// <summary>
    /// The column order is a contract with MapNode, which reads by ordinal r[0]..r[16]; inserting
    /// or reordering a name here shifts every field it maps. name_key is deliberately not selected,
    /// since it is derived from name on write.
    /// </summary>
    private const string NodeColumns =
        "id, space_id, parent_id, name, is_folder, size_bytes, blob_sha, content_type, created_at_utc, modified_at_utc, created_by, modified_by, deleted_at_utc, trash_id, trash_path, created_seq, change_seq";
    /// <summary>
    /// Order must match MapSpace's ordinals 0..7; name_key is left out here too.
    /// </summary>
    private const string SpaceColumns = "id, tenant_id, kind, owner_principal_id, name, quota_bytes, state_seq, created_at_utc";
    /// <summary>
    /// Order must match MapVersion's ordinals 0..7; space_id is stored in the table but not read
    /// back.
    /// </summary>
    private const string VersionColumns = "id, node_id, version_no, size_bytes, blob_sha, content_type, created_at_utc, created_by";
    /// <summary>
    /// Order must match MapLock's ordinals 0..9.
    /// </summary>
    private const string LockColumns = "token, space_id, path_key, depth_infinity, is_exclusive, owner_xml, principal_id, timeout_seconds, expires_at_utc, created_at_utc";

    /// <summary>
    /// Chooses the parameter encoding in P, the TOP/LIMIT spelling, the schema script and the SQL
    /// variants in NextSeqAsync, SetPropAsync and GetUsageAsync.
    /// </summary>
    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Returns an already opened connection that the caller owns and disposes; each store call
    /// opens a fresh one.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    /// <summary>
    /// Non-null only when the store was built by ForSqliteFile; every write path waits on it before
    /// opening a connection and releases it in a finally block, while reads never take it.
    /// </summary>
    private readonly SemaphoreSlim? _sqliteWrite;
    /// <summary>
    /// Lets only one caller at a time run the schema statements, so concurrent first calls do not
    /// race on table creation.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path checks in other threads see the true written at the end
    /// of InitializeAsync.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>
    /// Private, so stores exist only through Create and ForSqliteFile, which guarantee that a
    /// SQLite store always gets its write gate.
    /// </summary>
    private FileMetadataSqlStore(
        StorageProviderType dialect,
        Func<CancellationToken, Task<DbConnection>> open,
        SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    /// <summary>
    /// Exposes the dialect chosen at construction; it never changes afterwards.
    /// </summary>
    public StorageProviderType Dialect => _dialect;

    /// <summary>
    /// Chooses the backend from StorageOptions.Provider: PostgreSQL opens connections from the data
    /// source, SQL Server builds connections from its connection string, and every other provider
    /// value, SQLite included, falls to a SQLite file in DataDirectory.
    /// </summary>
    public static FileMetadataSqlStore Create(
        IOptions<StorageOptions> options,
        Func<NpgsqlDataSource> postgres)
    {
        var o = options.Value;
        switch (o.Provider)
        {
            case StorageProviderType.PostgreSql:
            {
                // The data source factory is invoked only in this branch and only once, so other
                // providers never construct one; the closure then reuses that one source for every
                // open.
                var ds = postgres();
                return new FileMetadataSqlStore(StorageProviderType.PostgreSql,
                    async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false));
            }
            case StorageProviderType.SqlServer:
            {
                // A missing connection string fails here at construction rather than at the first
                // query.
                var cs = o.SqlServerConnectionString
                    ?? throw new InvalidOperationException("Storage:SqlServerConnectionString is required for SQL Server.");
                return new FileMetadataSqlStore(StorageProviderType.SqlServer,
                    async ct =>
                    {
                        // A new SqlConnection per call, opened before it is returned; disposal by
                        // the caller returns it to the SqlClient pool.
                        var conn = new SqlConnection(cs);
                        await conn.OpenAsync(ct).ConfigureAwait(false);
                        return conn;
                    });
            }
            // Reached for SQLite and for any provider value not listed above.
            default:
            {
                // GetFullPath resolves a relative DataDirectory against the process's current
                // directory; CreateDirectory does nothing if the folder already exists, and the
                // database file is always named evribex.db.
                var directory = Path.GetFullPath(o.DataDirectory);
                Directory.CreateDirectory(directory);
                return ForSqliteFile(Path.Combine(directory, "evribex.db"));
            }
        }
    }

    /// <summary>A SQLite metadata store on an explicit file path.</summary>
    public static FileMetadataSqlStore ForSqliteFile(string path)
    {
        // The normalized path feeds the connection string, the write gate lookup and every later
        // open, so the same file is always addressed by the same string.
        var fullPath = SqliteConnectionManager.NormalizePath(path);
        var connectionString = SqliteConnectionManager.BuildConnectionString(fullPath);
        var gate = SqliteConnectionManager.GetWriteLock(fullPath);
        return new FileMetadataSqlStore(StorageProviderType.Sqlite,
            async ct => await SqliteConnectionManager.OpenAsync(fullPath, connectionString, ct).ConfigureAwait(false), gate);
    }

    // ---------------------------------------------------- value helpers

    /// <summary>
    /// SQLite persists Guids as TEXT; SQL Server/PostgreSQL use native UNIQUEIDENTIFIER/UUID.
    /// All values pass as ADO.NET params.
    /// </summary>
    private object P(Guid g) => _dialect == StorageProviderType.Sqlite ? (object)g.ToString("D") : g;
    /// <summary>
    /// Null becomes DBNull so the column is written as SQL NULL; a value goes through P and so gets
    /// the same dialect encoding.
    /// </summary>
    private object PN(Guid? g) => g.HasValue ? P(g.Value) : DBNull.Value;
    private object P(DateTimeOffset t)
    {
        return _dialect switch
        {
            StorageProviderType.Sqlite => t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            StorageProviderType.PostgreSql => t.ToUniversalTime(),
            StorageProviderType.SqlServer => t.ToUniversalTime(),
            _ => t.ToUniversalTime(),
        };
    }
    /// <summary>
    /// Null becomes DBNull so nullable timestamp columns such as deleted_at_utc are stored as SQL
    /// NULL.
    /// </summary>
    private object PN(DateTimeOffset? t) => t.HasValue ? P(t.Value) : DBNull.Value;
    /// <summary>
    /// Maps a null string to DBNull for nullable text columns such as blob_sha, trash_path and
    /// owner_xml.
    /// </summary>
    private static object PS(string? s) => s is null ? DBNull.Value : s;

    /// <summary>
    /// Accepts the three shapes a Guid column can come back in: a native Guid from SQL Server or
    /// PostgreSQL, text from SQLite, or a byte array. Any other value, DBNull included, yields
    /// Guid.Empty instead of throwing, while malformed text makes Guid.Parse throw FormatException.
    /// </summary>
    private static Guid G(object v) => v switch
    {
        Guid g => g,
        string s => Guid.Parse(s),
        byte[] b => new Guid(b),
        _ => Guid.Empty,
    };
    /// <summary>
    /// For nullable Guid columns: DBNull or null gives null, anything else goes through G.
    /// </summary>
    private static Guid? GN(object v) => v is DBNull or null ? null : G(v);
    /// <summary>
    /// A DateTime is relabelled as UTC without shifting its clock value, and a string is parsed
    /// with AssumeUniversal, so text without an offset is read as UTC. Any other type falls back to
    /// the Unix epoch rather than failing.
    /// </summary>
    private static DateTimeOffset T(object v) => v switch
    {
        DateTimeOffset t => t.ToUniversalTime(),
        DateTime d => new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
        _ => DateTimeOffset.UnixEpoch,
    };
    /// <summary>
    /// For nullable timestamp columns such as deleted_at_utc: DBNull gives null, anything else goes
    /// through T.
    /// </summary>
    private static DateTimeOffset? TN(object v) => v is DBNull or null ? null : T(v);
    /// <summary>
    /// Converts with the invariant culture, so numeric values read as text do not pick up local
    /// formatting.
    /// </summary>
    private static string? SN(object v) => v is DBNull or null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// DBNull gives 0, so a missing count or size reads as zero; provider integer types of any
    /// width are widened to long.
    /// </summary>
    private static long L(object v) => v is DBNull or null ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// The 0/1 integers stored for is_folder, depth_infinity and is_exclusive become bools; any
    /// non-zero value is true, and DBNull is false.
    /// </summary>
    private static bool B(object v) => !(v is DBNull or null) && Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;

    /// <summary>
    /// Top and Limit are used as a pair, and exactly one of them is non-empty for each dialect.
    /// With n = 50, SQL Server gets "SELECT TOP (50) id, ..." and the others get " LIMIT 50" after
    /// the ORDER BY; the trailing and leading spaces are what keep the SQL valid. n is interpolated
    /// as an int, not passed as a parameter.
    /// </summary>
    private string Top(int n) => _dialect == StorageProviderType.SqlServer ? $"TOP ({n}) " : string.Empty;
    private string Limit(int n) => _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {n}";

    // ------------------------------------------------------------- connection helper

    private async Task<DbConnection> OpenAsync(CancellationToken ct)
    {
        if (!_initialized) { await InitializeAsync(ct).ConfigureAwait(false); }
        return await _open(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates parameters through the connection, so each provider gets its own parameter type, and
    /// any null value is sent as DBNull. The caller disposes both the command and the connection.
    /// </summary>
    private static DbCommand Cmd(DbConnection conn, string sql, params (string Name, object Value)[] ps)
    {
        var cmd = conn.CreateCommand();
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
    /// Initialization must come before the gate is taken, because InitializeAsync waits on the same
    /// gate itself. The connection is opened inside the try block, so the gate is released even if
    /// opening fails. The result is the provider's affected-row count.
    /// </summary>
    private async Task<int> ExecAsync(string sql, CancellationToken ct, params (string, object)[] ps)
    {
        if (!_initialized) { await InitializeAsync(ct).ConfigureAwait(false); }
        if (_sqliteWrite is not null) { await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false); }
        try
        {
            await using var conn = await _open(ct).ConfigureAwait(false);
            await using var cmd = Cmd(conn, sql, ps);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>
    /// Reads every row into a list before the reader and connection are disposed, calling map once
    /// per row while the reader is positioned on it. No rows give an empty list, which the
    /// single-row getters turn into null through FirstOrDefault.
    /// </summary>
    private async Task<List<TResult>> QueryAsync<TResult>(string sql, Func<DbDataReader, TResult> map, CancellationToken ct, params (string, object)[] ps)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(conn, sql, ps);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<TResult>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(map(reader));
        }
        return list;
    }

    // ---------------------------------------------------------------------- init

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        if (_initialized) { return; }
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) { return; }
            if (_sqliteWrite is not null) { await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false); }
            try
            {
                await using var conn = await _open(ct).ConfigureAwait(false);
                foreach (var sql in SchemaStatements())
                {
                    await using var cmd = Cmd(conn, sql);
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // Set only after every statement has succeeded, so a partial failure is retried
                // later.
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
    /// Yields one statement at a time because InitializeAsync runs each as a separate command. All
    /// three dialects create the same seven tables and the same indexes, with only type names and
    /// existence checks differing.
    /// </summary>
    private IEnumerable<string> SchemaStatements()
    {
        switch (_dialect)
        {
            case StorageProviderType.PostgreSql:
                // name_key is stored next to the display name, and uniqueness of spaces is
                // enforced on (tenant_id, kind, name_key), not on name.
                yield return "CREATE TABLE IF NOT EXISTS file_spaces (id UUID PRIMARY KEY, tenant_id UUID NOT NULL, kind INTEGER NOT NULL, owner_principal_id UUID NULL, name TEXT NOT NULL, name_key TEXT NOT NULL, quota_bytes BIGINT NOT NULL DEFAULT 0, state_seq BIGINT NOT NULL DEFAULT 0, created_at_utc TIMESTAMPTZ NOT NULL)";
                yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_file_spaces_key ON file_spaces (tenant_id, kind, name_key)";

                yield return "CREATE TABLE IF NOT EXISTS file_nodes (id UUID PRIMARY KEY, space_id UUID NOT NULL, parent_id UUID NOT NULL, name TEXT NOT NULL, name_key TEXT NOT NULL, is_folder INTEGER NOT NULL, size_bytes BIGINT NOT NULL, blob_sha TEXT NULL, content_type TEXT NOT NULL, created_at_utc TIMESTAMPTZ NOT NULL, modified_at_utc TIMESTAMPTZ NOT NULL, created_by UUID NULL, modified_by UUID NULL, deleted_at_utc TIMESTAMPTZ NULL, trash_id UUID NULL, trash_path TEXT NULL, created_seq BIGINT NOT NULL, change_seq BIGINT NOT NULL)";
                // A partial unique index: only live rows (deleted_at_utc IS NULL) must have
                // distinct name_key values under one parent, so a trashed node can keep its name
                // while a new live sibling takes the same name.
                yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_file_nodes_name ON file_nodes (parent_id, name_key) WHERE deleted_at_utc IS NULL";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_parent ON file_nodes (parent_id)";
                // Supports the delta queries in ListChangedNodesAsync, which filter by space and
                // range-scan change_seq.
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_change ON file_nodes (space_id, change_seq)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_trash ON file_nodes (trash_id)";
                // Supports the blob reference counts and the blob lookups by hash.
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_blob ON file_nodes (blob_sha)";

                // space_id is stored on each version as well, so per-space usage and deletion do
                // not need a join to file_nodes; MoveVersionsAsync keeps it in step when a node
                // changes space.
                yield return "CREATE TABLE IF NOT EXISTS file_versions (id UUID PRIMARY KEY, node_id UUID NOT NULL, space_id UUID NOT NULL, version_no INTEGER NOT NULL, size_bytes BIGINT NOT NULL, blob_sha TEXT NOT NULL, content_type TEXT NOT NULL, created_at_utc TIMESTAMPTZ NOT NULL, created_by UUID NULL)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_node ON file_versions (node_id)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_blob ON file_versions (blob_sha)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_space_size ON file_versions (space_id, size_bytes)";

                // The three-column primary key is the conflict target of the upsert in
                // SetPropAsync, so one node holds at most one value per namespace and name.
                yield return "CREATE TABLE IF NOT EXISTS file_props (node_id UUID NOT NULL, prop_ns TEXT NOT NULL, prop_name TEXT NOT NULL, value_xml TEXT NOT NULL, PRIMARY KEY (node_id, prop_ns, prop_name))";
                yield return "CREATE TABLE IF NOT EXISTS file_locks (token TEXT PRIMARY KEY, space_id UUID NOT NULL, path_key TEXT NOT NULL, depth_infinity INTEGER NOT NULL, is_exclusive INTEGER NOT NULL, owner_xml TEXT NULL, principal_id UUID NOT NULL, timeout_seconds INTEGER NOT NULL, expires_at_utc TIMESTAMPTZ NOT NULL, created_at_utc TIMESTAMPTZ NOT NULL)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_locks_space ON file_locks (space_id)";
                // seq is part of the key, so the same node can be tombstoned again under a later
                // sequence, but repeating an identical triple fails.
                yield return "CREATE TABLE IF NOT EXISTS file_tombstones (space_id UUID NOT NULL, node_id UUID NOT NULL, seq BIGINT NOT NULL, PRIMARY KEY (space_id, node_id, seq))";
                yield return "CREATE TABLE IF NOT EXISTS file_space_members (space_id UUID NOT NULL, grantee_kind INTEGER NOT NULL, grantee_id UUID NOT NULL, rights INTEGER NOT NULL, PRIMARY KEY (space_id, grantee_kind, grantee_id))";
                break;

            case StorageProviderType.SqlServer:
                // SQL Server has no IF NOT EXISTS for CREATE, so tables are checked with OBJECT_ID
                // and indexes by name in sys.indexes. The BIN2 collation on name_key makes
                // comparisons exact and case-sensitive, so lowercasing through FileNameKey alone
                // decides which names collide.
                yield return "IF OBJECT_ID(N'dbo.file_spaces', N'U') IS NULL CREATE TABLE dbo.file_spaces (id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, tenant_id UNIQUEIDENTIFIER NOT NULL, kind INT NOT NULL, owner_principal_id UNIQUEIDENTIFIER NULL, name NVARCHAR(400) NOT NULL, name_key NVARCHAR(400) COLLATE Latin1_General_100_BIN2 NOT NULL, quota_bytes BIGINT NOT NULL DEFAULT 0, state_seq BIGINT NOT NULL DEFAULT 0, created_at_utc DATETIMEOFFSET NOT NULL)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ux_file_spaces_key') CREATE UNIQUE INDEX ux_file_spaces_key ON dbo.file_spaces (tenant_id, kind, name_key)";

                yield return "IF OBJECT_ID(N'dbo.file_nodes', N'U') IS NULL CREATE TABLE dbo.file_nodes (id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, space_id UNIQUEIDENTIFIER NOT NULL, parent_id UNIQUEIDENTIFIER NOT NULL, name NVARCHAR(400) NOT NULL, name_key NVARCHAR(400) COLLATE Latin1_General_100_BIN2 NOT NULL, is_folder INT NOT NULL, size_bytes BIGINT NOT NULL, blob_sha NVARCHAR(64) NULL, content_type NVARCHAR(200) NOT NULL, created_at_utc DATETIMEOFFSET NOT NULL, modified_at_utc DATETIMEOFFSET NOT NULL, created_by UNIQUEIDENTIFIER NULL, modified_by UNIQUEIDENTIFIER NULL, deleted_at_utc DATETIMEOFFSET NULL, trash_id UNIQUEIDENTIFIER NULL, trash_path NVARCHAR(MAX) NULL, created_seq BIGINT NOT NULL, change_seq BIGINT NOT NULL)";
                // A filtered unique index, with the same live-rows-only rule as the other
                // dialects.
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ux_file_nodes_name') CREATE UNIQUE INDEX ux_file_nodes_name ON dbo.file_nodes (parent_id, name_key) WHERE deleted_at_utc IS NULL";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_nodes_parent') CREATE INDEX ix_file_nodes_parent ON dbo.file_nodes (parent_id)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_nodes_change') CREATE INDEX ix_file_nodes_change ON dbo.file_nodes (space_id, change_seq)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_nodes_trash') CREATE INDEX ix_file_nodes_trash ON dbo.file_nodes (trash_id)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_nodes_blob') CREATE INDEX ix_file_nodes_blob ON dbo.file_nodes (blob_sha)";

                yield return "IF OBJECT_ID(N'dbo.file_versions', N'U') IS NULL CREATE TABLE dbo.file_versions (id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY, node_id UNIQUEIDENTIFIER NOT NULL, space_id UNIQUEIDENTIFIER NOT NULL, version_no INT NOT NULL, size_bytes BIGINT NOT NULL, blob_sha NVARCHAR(64) NOT NULL, content_type NVARCHAR(200) NOT NULL, created_at_utc DATETIMEOFFSET NOT NULL, created_by UNIQUEIDENTIFIER NULL)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_versions_node') CREATE INDEX ix_file_versions_node ON dbo.file_versions (node_id)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_versions_blob') CREATE INDEX ix_file_versions_blob ON dbo.file_versions (blob_sha)";
                // Only this index check is also limited to the file_versions table; the other
                // index checks match the index name across all tables.
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_versions_space_size' AND object_id = OBJECT_ID(N'dbo.file_versions')) CREATE INDEX ix_file_versions_space_size ON dbo.file_versions (space_id, size_bytes)";

                // prop_ns and prop_name use the binary collation, so property lookups match
                // exactly, as in the other dialects.
                yield return "IF OBJECT_ID(N'dbo.file_props', N'U') IS NULL CREATE TABLE dbo.file_props (node_id UNIQUEIDENTIFIER NOT NULL, prop_ns NVARCHAR(300) COLLATE Latin1_General_100_BIN2 NOT NULL, prop_name NVARCHAR(200) COLLATE Latin1_General_100_BIN2 NOT NULL, value_xml NVARCHAR(MAX) NOT NULL, CONSTRAINT pk_file_props PRIMARY KEY (node_id, prop_ns, prop_name))";
                // path_key is NVARCHAR(MAX) with a binary collation; no index is created on it, so
                // lock lookups use the token key or the space_id index.
                yield return "IF OBJECT_ID(N'dbo.file_locks', N'U') IS NULL CREATE TABLE dbo.file_locks (token NVARCHAR(100) NOT NULL PRIMARY KEY, space_id UNIQUEIDENTIFIER NOT NULL, path_key NVARCHAR(MAX) COLLATE Latin1_General_100_BIN2 NOT NULL, depth_infinity INT NOT NULL, is_exclusive INT NOT NULL, owner_xml NVARCHAR(MAX) NULL, principal_id UNIQUEIDENTIFIER NOT NULL, timeout_seconds INT NOT NULL, expires_at_utc DATETIMEOFFSET NOT NULL, created_at_utc DATETIMEOFFSET NOT NULL)";
                yield return "IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'ix_file_locks_space') CREATE INDEX ix_file_locks_space ON dbo.file_locks (space_id)";
                yield return "IF OBJECT_ID(N'dbo.file_tombstones', N'U') IS NULL CREATE TABLE dbo.file_tombstones (space_id UNIQUEIDENTIFIER NOT NULL, node_id UNIQUEIDENTIFIER NOT NULL, seq BIGINT NOT NULL, CONSTRAINT pk_file_tombstones PRIMARY KEY (space_id, node_id, seq))";
                yield return "IF OBJECT_ID(N'dbo.file_space_members', N'U') IS NULL CREATE TABLE dbo.file_space_members (space_id UNIQUEIDENTIFIER NOT NULL, grantee_kind INT NOT NULL, grantee_id UNIQUEIDENTIFIER NOT NULL, rights INT NOT NULL, CONSTRAINT pk_file_space_members PRIMARY KEY (space_id, grantee_kind, grantee_id))";
                break;

            default:
                // SQLite branch: Guids and timestamps are TEXT, which is why P and T convert them
                // to and from strings.
                yield return "CREATE TABLE IF NOT EXISTS file_spaces (id TEXT PRIMARY KEY, tenant_id TEXT NOT NULL, kind INTEGER NOT NULL, owner_principal_id TEXT NULL, name TEXT NOT NULL, name_key TEXT NOT NULL, quota_bytes INTEGER NOT NULL DEFAULT 0, state_seq INTEGER NOT NULL DEFAULT 0, created_at_utc TEXT NOT NULL)";
                yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_file_spaces_key ON file_spaces (tenant_id, kind, name_key)";

                yield return "CREATE TABLE IF NOT EXISTS file_nodes (id TEXT PRIMARY KEY, space_id TEXT NOT NULL, parent_id TEXT NOT NULL, name TEXT NOT NULL, name_key TEXT NOT NULL, is_folder INTEGER NOT NULL, size_bytes INTEGER NOT NULL, blob_sha TEXT NULL, content_type TEXT NOT NULL, created_at_utc TEXT NOT NULL, modified_at_utc TEXT NOT NULL, created_by TEXT NULL, modified_by TEXT NULL, deleted_at_utc TEXT NULL, trash_id TEXT NULL, trash_path TEXT NULL, created_seq INTEGER NOT NULL, change_seq INTEGER NOT NULL)";
                yield return "CREATE UNIQUE INDEX IF NOT EXISTS ux_file_nodes_name ON file_nodes (parent_id, name_key) WHERE deleted_at_utc IS NULL";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_parent ON file_nodes (parent_id)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_change ON file_nodes (space_id, change_seq)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_trash ON file_nodes (trash_id)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_nodes_blob ON file_nodes (blob_sha)";

                yield return "CREATE TABLE IF NOT EXISTS file_versions (id TEXT PRIMARY KEY, node_id TEXT NOT NULL, space_id TEXT NOT NULL, version_no INTEGER NOT NULL, size_bytes INTEGER NOT NULL, blob_sha TEXT NOT NULL, content_type TEXT NOT NULL, created_at_utc TEXT NOT NULL, created_by TEXT NULL)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_node ON file_versions (node_id)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_blob ON file_versions (blob_sha)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_versions_space_size ON file_versions (space_id, size_bytes)";

                yield return "CREATE TABLE IF NOT EXISTS file_props (node_id TEXT NOT NULL, prop_ns TEXT NOT NULL, prop_name TEXT NOT NULL, value_xml TEXT NOT NULL, PRIMARY KEY (node_id, prop_ns, prop_name))";
                yield return "CREATE TABLE IF NOT EXISTS file_locks (token TEXT PRIMARY KEY, space_id TEXT NOT NULL, path_key TEXT NOT NULL, depth_infinity INTEGER NOT NULL, is_exclusive INTEGER NOT NULL, owner_xml TEXT NULL, principal_id TEXT NOT NULL, timeout_seconds INTEGER NOT NULL, expires_at_utc TEXT NOT NULL, created_at_utc TEXT NOT NULL)";
                yield return "CREATE INDEX IF NOT EXISTS ix_file_locks_space ON file_locks (space_id)";
                yield return "CREATE TABLE IF NOT EXISTS file_tombstones (space_id TEXT NOT NULL, node_id TEXT NOT NULL, seq INTEGER NOT NULL, PRIMARY KEY (space_id, node_id, seq))";
                yield return "CREATE TABLE IF NOT EXISTS file_space_members (space_id TEXT NOT NULL, grantee_kind INTEGER NOT NULL, grantee_id TEXT NOT NULL, rights INTEGER NOT NULL, PRIMARY KEY (space_id, grantee_kind, grantee_id))";
                break;
        }
    }

    // ---------------------------------------------------------------- mappers

    private static FileSpace MapSpace(DbDataReader r) => new()
    {
        Id = G(r[0]), TenantId = G(r[1]), Kind = (FileSpaceKind)Convert.ToInt32(r[2], CultureInfo.InvariantCulture),
        OwnerPrincipalId = GN(r[3]), Name = Convert.ToString(r[4], CultureInfo.InvariantCulture) ?? string.Empty,
        QuotaBytes = L(r[5]), StateSeq = L(r[6]), CreatedAtUtc = T(r[7]),
    };

    /// <summary>
    /// Reads NodeColumns by position. A null content type falls back to application/octet-stream,
    /// and a null name becomes an empty string rather than null.
    /// </summary>
    private static FileNode MapNode(DbDataReader r) => new()
    {
        Id = G(r[0]), SpaceId = G(r[1]), ParentId = G(r[2]),
        Name = Convert.ToString(r[3], CultureInfo.InvariantCulture) ?? string.Empty,
        IsFolder = B(r[4]), Size = L(r[5]), BlobSha256 = SN(r[6]),
        ContentType = SN(r[7]) ?? "application/octet-stream",
        CreatedAtUtc = T(r[8]), ModifiedAtUtc = T(r[9]),
        CreatedBy = GN(r[10]), ModifiedBy = GN(r[11]),
        DeletedAtUtc = TN(r[12]), TrashId = GN(r[13]), TrashOriginalPath = SN(r[14]),
        CreatedSeq = L(r[15]), ChangeSeq = L(r[16]),
    };

    /// <summary>
    /// Reads VersionColumns by position; a missing blob hash becomes an empty string and a missing
    /// content type becomes application/octet-stream.
    /// </summary>
    private static FileVersion MapVersion(DbDataReader r) => new()
    {
        Id = G(r[0]), NodeId = G(r[1]), VersionNo = Convert.ToInt32(r[2], CultureInfo.InvariantCulture),
        Size = L(r[3]), BlobSha256 = Convert.ToString(r[4], CultureInfo.InvariantCulture) ?? string.Empty,
        ContentType = SN(r[5]) ?? "application/octet-stream", CreatedAtUtc = T(r[6]), CreatedBy = GN(r[7]),
    };

    /// <summary>
    /// Reads LockColumns by position; a null path key falls back to "/".
    /// </summary>
    private static FileLock MapLock(DbDataReader r) => new()
    {
        Token = Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? string.Empty,
        SpaceId = G(r[1]), PathKey = Convert.ToString(r[2], CultureInfo.InvariantCulture) ?? "/",
        DepthInfinity = B(r[3]), Exclusive = B(r[4]), OwnerXml = SN(r[5]),
        PrincipalId = G(r[6]), TimeoutSeconds = Convert.ToInt32(r[7], CultureInfo.InvariantCulture),
        ExpiresAtUtc = T(r[8]), CreatedAtUtc = T(r[9]),
    };

    // --------------------------------------------------- file_spaces

    public async Task<FileSpace?> GetSpaceAsync(Guid id, CancellationToken ct = default)
        => (await QueryAsync($"SELECT {SpaceColumns} FROM file_spaces WHERE id = @id", MapSpace, ct,
            ("@id", P(id))).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Matches the kind stored as integer 1 for the owner; if several rows match, the first one the
    /// engine returns is used, with no ordering.
    /// </summary>
    public async Task<FileSpace?> GetPersonalSpaceAsync(Guid ownerPrincipalId, CancellationToken ct = default)
        => (await QueryAsync($"SELECT {SpaceColumns} FROM file_spaces WHERE owner_principal_id = @o AND kind = 1", MapSpace, ct,
            ("@o", P(ownerPrincipalId))).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The WHERE clause is built only from fixed fragments, with values passed as parameters; with
    /// both filters null it lists every space. Sorting is by display name under the engine's own
    /// collation.
    /// </summary>
    public Task<List<FileSpace>> ListSpacesAsync(Guid? tenantId = null, FileSpaceKind? kind = null, CancellationToken ct = default)
    {
        var filters = new List<string>();
        var ps = new List<(string, object)>();
        if (tenantId.HasValue) { filters.Add("tenant_id = @t"); ps.Add(("@t", P(tenantId.Value))); }
        if (kind.HasValue) { filters.Add("kind = @k"); ps.Add(("@k", (int)kind.Value)); }
        var where = filters.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", filters);
        return QueryAsync($"SELECT {SpaceColumns} FROM file_spaces{where} ORDER BY name",
            MapSpace, ct, ps.ToArray());
    }

    /// <summary>
    /// Any DbException, such as a clash on the (tenant_id, kind, name_key) index or a duplicate id,
    /// gives false instead of an exception; other exceptions, including cancellation, propagate.
    /// nameKey comes from the caller and is not derived from s.Name here.
    /// </summary>
    public async Task<bool> TryInsertSpaceAsync(FileSpace s, string nameKey, CancellationToken ct = default)
    {
        try
        {
            await ExecAsync(
                "INSERT INTO file_spaces (id, tenant_id, kind, owner_principal_id, name, name_key, quota_bytes, state_seq, created_at_utc) " +
                "VALUES (@id, @t, @k, @o, @n, @nk, @q, @s, @c)", ct,
                ("@id", P(s.Id)), ("@t", P(s.TenantId)), ("@k", (int)s.Kind), ("@o", PN(s.OwnerPrincipalId)),
                ("@n", s.Name), ("@nk", nameKey), ("@q", s.QuotaBytes), ("@s", s.StateSeq), ("@c", P(s.CreatedAtUtc)))
                .ConfigureAwait(false);
            return true;
        }
        catch (DbException) { return false; }
    }

    /// <summary>
    /// Returns false both when no space has this id and when the update throws a DbException, such
    /// as a name_key clash, so callers cannot tell the two apart.
    /// </summary>
    public async Task<bool> UpdateSpaceAsync(Guid id, string name, string nameKey, long quotaBytes, CancellationToken ct = default)
    {
        try
        {
            var n = await ExecAsync(
                "UPDATE file_spaces SET name = @n, name_key = @nk, quota_bytes = @q WHERE id = @id", ct,
                ("@n", name), ("@nk", nameKey), ("@q", quotaBytes), ("@id", P(id))).ConfigureAwait(false);
            return n > 0;
        }
        catch (DbException) { return false; }
    }

    /// <summary>
    /// Child rows go first. The file_props delete finds its rows through file_nodes, so it must run
    /// before the nodes are removed. Each statement commits on its own, so a failure part-way
    /// leaves the earlier deletions in place; calling again finishes the rest, because every
    /// statement just deletes whatever still matches.
    /// </summary>
    public async Task DeleteSpaceAsync(Guid id, CancellationToken ct = default)
    {
        await ExecAsync("DELETE FROM file_props WHERE node_id IN (SELECT id FROM file_nodes WHERE space_id = @s)", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_versions WHERE space_id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_nodes WHERE space_id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_locks WHERE space_id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_tombstones WHERE space_id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_space_members WHERE space_id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_spaces WHERE id = @s", ct, ("@s", P(id))).ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically advances the space's sync sequence and returns the new value.
    /// </summary>
    public async Task<long> NextSeqAsync(Guid spaceId, CancellationToken ct = default)
    {
        // SQL Server reads the new value through OUTPUT inserted, and SQLite and PostgreSQL
        // through RETURNING. Because the increment and the read happen in one statement, two
        // concurrent callers get different numbers: with state_seq at 41, one caller gets 42 and
        // the next gets 43.
        var sql = _dialect == StorageProviderType.SqlServer
            ? "UPDATE file_spaces SET state_seq = state_seq + 1 OUTPUT inserted.state_seq WHERE id = @id"
            : "UPDATE file_spaces SET state_seq = state_seq + 1 WHERE id = @id RETURNING state_seq";
        // Repeats ExecAsync's sequence (initialize, then gate, then open) because a scalar result
        // is needed here, not a row count.
        if (!_initialized) { await InitializeAsync(ct).ConfigureAwait(false); }
        if (_sqliteWrite is not null) { await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false); }
        try
        {
            await using var conn = await _open(ct).ConfigureAwait(false);
            await using var cmd = Cmd(conn, sql, ("@id", P(spaceId)));
            var v = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // No row matched the id, so there is nothing to return; this surfaces as
            // FileStorageException with code NotFound.
            if (v is null or DBNull) { throw new FileStorageException(FileErrorCode.NotFound, "Dateibereich nicht gefunden."); }
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    // --------------------------------------------------- file_nodes

    public async Task<FileNode?> GetNodeAsync(Guid id, CancellationToken ct = default)
        => (await QueryAsync($"SELECT {NodeColumns} FROM file_nodes WHERE id = @id", MapNode, ct, ("@id", P(id))).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// nameKey must already be in FileNameKey form, since name_key is stored lowercased. Only live
    /// nodes match, mirroring the partial unique index, so at most one row can match.
    /// </summary>
    public async Task<FileNode?> GetChildAsync(Guid parentId, string nameKey, CancellationToken ct = default)
        => (await QueryAsync($"SELECT {NodeColumns} FROM file_nodes WHERE parent_id = @p AND name_key = @n AND deleted_at_utc IS NULL",
            MapNode, ct, ("@p", P(parentId)), ("@n", nameKey)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Folders come first, because is_folder 1 sorts before 0 with DESC, and then entries follow in
    /// name_key order. Trashed children appear only when includeDeleted is true.
    /// </summary>
    public Task<List<FileNode>> ListChildrenAsync(Guid parentId, bool includeDeleted = false, CancellationToken ct = default)
        => QueryAsync($"SELECT {NodeColumns} FROM file_nodes WHERE parent_id = @p{(includeDeleted ? string.Empty : " AND deleted_at_utc IS NULL")} ORDER BY is_folder DESC, name_key",
            MapNode, ct, ("@p", P(parentId)));

    /// <summary>
    /// Returns every row stamped with this trash id, the trash root and whatever else carries the
    /// same id, with no ordering.
    /// </summary>
    public Task<List<FileNode>> ListByTrashIdAsync(Guid trashId, CancellationToken ct = default)
        => QueryAsync($"SELECT {NodeColumns} FROM file_nodes WHERE trash_id = @t",
            MapNode, ct, ("@t", P(trashId)));

    /// <summary>
    /// Every trashed item of a space — its root rows only (<c>trash_id = id</c>) — newest-first.
    /// All rows belonging to one trash entry are found via <see cref="ListByTrashIdAsync"/>.
    /// </summary>
    public Task<List<FileNode>> ListTrashEntriesAsync(Guid spaceId, CancellationToken ct = default)
        => QueryAsync($"SELECT {NodeColumns} FROM file_nodes WHERE space_id = @s AND trash_id = id ORDER BY deleted_at_utc DESC",
            MapNode, ct, ("@s", P(spaceId)));

    /// <summary>
    /// Trash roots of every space deleted before <paramref name="cutoff"/>, oldest-first.
    /// </summary>
    public Task<List<FileNode>> ListTrashEntriesOlderThanAsync(DateTimeOffset cutoff, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}{NodeColumns} FROM file_nodes WHERE trash_id = id AND deleted_at_utc < @c ORDER BY deleted_at_utc{Limit(limit)}",
            MapNode, ct, ("@c", P(cutoff)));

    /// <summary>
    /// name_key is always derived from n.Name inside NodeParams, so callers cannot store a
    /// mismatched key. A live-name clash or a duplicate id throws a DbException, which is not
    /// caught here.
    /// </summary>
    public Task InsertNodeAsync(FileNode n, CancellationToken ct = default)
        => ExecAsync(
            "INSERT INTO file_nodes (id, space_id, parent_id, name, is_folder, size_bytes, blob_sha, content_type, created_at_utc, modified_at_utc, created_by, modified_by, deleted_at_utc, trash_id, trash_path, created_seq, change_seq, name_key) " +
            "VALUES (@id, @s, @p, @n, @f, @sz, @b, @ct, @ca, @ma, @cb, @mb, @da, @ti, @tp, @cs, @chs, @nk)", ct,
            NodeParams(n));

    /// <summary>
    /// Overwrites every column, including a name_key recomputed from Name. The result is the
    /// affected-row count, so 0 means no node has this id.
    /// </summary>
    public Task<int> UpdateNodeAsync(FileNode n, CancellationToken ct = default)
        => ExecAsync(
            "UPDATE file_nodes SET space_id = @s, parent_id = @p, name = @n, name_key = @nk, is_folder = @f, size_bytes = @sz, blob_sha = @b, content_type = @ct, " +
            "created_at_utc = @ca, modified_at_utc = @ma, created_by = @cb, modified_by = @mb, deleted_at_utc = @da, trash_id = @ti, trash_path = @tp, created_seq = @cs, change_seq = @chs " +
            "WHERE id = @id", ct, NodeParams(n));

    /// <summary>
    /// Shared by insert and update, so both bind identical parameter names; the bool is stored as
    /// 1/0 and nullable members go through PN or PS.
    /// </summary>
    private (string, object)[] NodeParams(FileNode n) =>
    [
        ("@id", P(n.Id)), ("@s", P(n.SpaceId)), ("@p", P(n.ParentId)), ("@n", n.Name), ("@f", n.IsFolder ? 1 : 0),
        ("@sz", n.Size), ("@b", PS(n.BlobSha256)), ("@ct", n.ContentType), ("@ca", P(n.CreatedAtUtc)), ("@ma", P(n.ModifiedAtUtc)),
        ("@cb", PN(n.CreatedBy)), ("@mb", PN(n.ModifiedBy)), ("@da", PN(n.DeletedAtUtc)), ("@ti", PN(n.TrashId)), ("@tp", PS(n.TrashOriginalPath)),
        ("@cs", n.CreatedSeq), ("@chs", n.ChangeSeq), ("@nk", FileNameKey(n.Name)),
    ];

    /// <summary>
    /// Uses invariant lowercasing, so "Report.PDF" and "report.pdf" both map to "report.pdf" and
    /// collide under ux_file_nodes_name; the result does not depend on the server's culture.
    /// </summary>
    public static string FileNameKey(string name) => name.ToLowerInvariant();

    /// <summary>
    /// Deletes a node's metadata, its versions and dead properties, and records the tombstone the
    /// delta feed needs. Version rows and dead properties are deleted explicitly rather than relying
    /// on engine-specific cascade behaviour.
    /// </summary>
    public async Task HardDeleteNodeAsync(FileNode n, long seq, CancellationToken ct = default)
    {
        // Properties and versions are removed before the node row, and the tombstone is written
        // last, so the delta feed records a deletion only once the rows are gone. Reusing a
        // (space, node, seq) triple already tombstoned makes the last step throw.
        await ExecAsync("DELETE FROM file_props WHERE node_id = @id", ct, ("@id", P(n.Id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_versions WHERE node_id = @id", ct, ("@id", P(n.Id))).ConfigureAwait(false);
        await ExecAsync("DELETE FROM file_nodes WHERE id = @id", ct, ("@id", P(n.Id))).ConfigureAwait(false);
        await InsertTombstoneAsync(n.SpaceId, n.Id, seq, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fails with a DbException if the same (space_id, node_id, seq) triple already exists.
    /// </summary>
    public Task InsertTombstoneAsync(Guid spaceId, Guid nodeId, long seq, CancellationToken ct = default)
        => ExecAsync("INSERT INTO file_tombstones (space_id, node_id, seq) VALUES (@s, @n, @q)", ct,
            ("@s", P(spaceId)), ("@n", P(nodeId)), ("@q", seq));

    /// <summary>
    /// Pages through changes with an exclusive lower bound: with sinceSeq 10 and limit 100 it
    /// returns at most 100 rows with change_seq 11 and up in ascending order, and the next page
    /// passes the last change_seq seen. Trashed rows are included, since deleted_at_utc is not
    /// filtered.
    /// </summary>
    public Task<List<FileNode>> ListChangedNodesAsync(Guid spaceId, long sinceSeq, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}{NodeColumns} FROM file_nodes WHERE space_id = @s AND change_seq > @q ORDER BY change_seq{Limit(limit)}",
            MapNode, ct, ("@s", P(spaceId)), ("@q", sinceSeq));

    /// <summary>
    /// Paged the same way as ListChangedNodesAsync, by seq after sinceSeq, ascending and capped at
    /// limit.
    /// </summary>
    public Task<List<(Guid NodeId, long Seq)>> ListTombstonesAsync(Guid spaceId, long sinceSeq, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}node_id, seq FROM file_tombstones WHERE space_id = @s AND seq > @q ORDER BY seq{Limit(limit)}",
            r => (G(r[0]), L(r[1])), ct, ("@s", P(spaceId)), ("@q", sinceSeq));

    /// <summary>Counts metadata references (nodes + versions) to a blob across the whole server.</summary>
    public async Task<long> CountBlobReferencesAsync(string sha256, CancellationToken ct = default)
    {
        // COUNT(*) always returns exactly one row, so indexing [0] below is safe; the count spans
        // all spaces and includes trashed nodes.
        var nodes = await QueryAsync("SELECT COUNT(*) FROM file_nodes WHERE blob_sha = @b",
            r => L(r[0]), ct, ("@b", sha256)).ConfigureAwait(false);
        var versions = await QueryAsync("SELECT COUNT(*) FROM file_versions WHERE blob_sha = @b",
            r => L(r[0]), ct, ("@b", sha256)).ConfigureAwait(false);
        // A blob is referenced if this sum is above zero; for example 2 node rows and 1 version
        // row give 3.
        return nodes[0] + versions[0];
    }

    /// <summary>
    /// Ordered by id with no cursor parameter, so repeated calls return the same first page; on
    /// SQLite the order is that of the id text.
    /// </summary>
    public Task<List<FileNode>> ListLiveNodesAsync(Guid spaceId, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}{NodeColumns} FROM file_nodes WHERE space_id = @s AND deleted_at_utc IS NULL ORDER BY id{Limit(limit)}",
            MapNode, ct, ("@s", P(spaceId)));

    /// <summary>
    /// Only live nodes of the space that point at this hash, capped at limit.
    /// </summary>
    public Task<List<FileNode>> ListNodesByBlobAsync(Guid spaceId, string sha256, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}{NodeColumns} FROM file_nodes WHERE space_id = @s AND blob_sha = @b AND deleted_at_utc IS NULL ORDER BY id{Limit(limit)}",
            MapNode, ct, ("@s", P(spaceId)), ("@b", sha256));

    /// <summary>
    /// Versions carry no deletion mark, so every version of the space with this hash qualifies,
    /// capped at limit.
    /// </summary>
    public Task<List<FileVersion>> ListVersionsByBlobAsync(Guid spaceId, string sha256, int limit, CancellationToken ct = default)
        => QueryAsync($"SELECT {Top(limit)}{VersionColumns} FROM file_versions WHERE space_id = @s AND blob_sha = @b ORDER BY id{Limit(limit)}",
            MapVersion, ct, ("@s", P(spaceId)), ("@b", sha256));

    /// <summary>All dead properties of a space under one namespace.</summary>
    public Task<List<(Guid NodeId, string Name, string ValueXml)>> ListPropsOfSpaceAsync(Guid spaceId, string ns, CancellationToken ct = default)
        => QueryAsync("SELECT p.node_id, p.prop_name, p.value_xml FROM file_props p INNER JOIN file_nodes n ON n.id = p.node_id WHERE n.space_id = @s AND p.prop_ns = @ns",
            r => (G(r[0]), Convert.ToString(r[1], CultureInfo.InvariantCulture) ?? string.Empty, Convert.ToString(r[2], CultureInfo.InvariantCulture) ?? string.Empty),
            ct, ("@s", P(spaceId)), ("@ns", ns));

    /// <summary>
    /// Four separate queries, each on its own connection, so the figures are not taken from a
    /// single snapshot. The first covers files only (is_folder = 0) and splits their size into live
    /// bytes, trashed bytes and the live file count; COALESCE turns an empty space into zeros.
    /// </summary>
    public async Task<FileSpaceUsageRow> GetUsageAsync(Guid spaceId, CancellationToken ct = default)
    {
        var nodes = await QueryAsync(
            "SELECT COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN size_bytes ELSE 0 END), 0), " +
            "COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN 0 ELSE size_bytes END), 0), " +
            "COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN 1 ELSE 0 END), 0) FROM file_nodes WHERE space_id = @s AND is_folder = 0",
            r => (live: L(r[0]), trash: L(r[1]), count: L(r[2])), ct, ("@s", P(spaceId))).ConfigureAwait(false);
        var versions = await QueryAsync("SELECT COALESCE(SUM(size_bytes), 0) FROM file_versions WHERE space_id = @s",
            r => L(r[0]), ct, ("@s", P(spaceId))).ConfigureAwait(false);
        // The property figure counts characters, not encoded bytes, and SQL Server's LEN also
        // ignores trailing spaces. For a 20-character value, a 5-character name and a 10-character
        // namespace, that property adds 35.
        var len = _dialect == StorageProviderType.SqlServer ? "LEN" : "LENGTH";
        var props = await QueryAsync(
            $"SELECT COALESCE(SUM(CAST({len}(p.value_xml) + {len}(p.prop_name) + {len}(p.prop_ns) AS BIGINT)), 0) FROM file_props p INNER JOIN file_nodes n ON n.id = p.node_id WHERE n.space_id = @s",
            r => L(r[0]), ct, ("@s", P(spaceId))).ConfigureAwait(false);
        // Counts every node row, folders and trashed rows included, unlike the live file count
        // above.
        var all = await QueryAsync("SELECT COUNT(*) FROM file_nodes WHERE space_id = @s",
            r => L(r[0]), ct, ("@s", P(spaceId))).ConfigureAwait(false);
        // The counts are narrowed to int for FileSpaceUsageRow.
        var (liveBytes, trashBytes, fileCount) = nodes[0];
        return new FileSpaceUsageRow(spaceId, liveBytes, trashBytes, versions[0], (int)fileCount, props[0], (int)all[0]);
    }

    /// <summary>
    /// Usage of every space from two grouped queries (nodes / versions). Dead-property bytes and the
    /// total node count are not computed here and are reported as zero.
    /// </summary>
    public async Task<Dictionary<Guid, FileSpaceUsageRow>> ListUsageAsync(CancellationToken ct = default)
    {
        // One grouped pass over all files and one over all versions. A space with no file rows and
        // no versions, or one that does not exist, has no entry in the result.
        var nodeRows = await QueryAsync(
            "SELECT space_id, COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN size_bytes ELSE 0 END), 0), " +
            "COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN 0 ELSE size_bytes END), 0), " +
            "COALESCE(SUM(CASE WHEN deleted_at_utc IS NULL THEN 1 ELSE 0 END), 0) FROM file_nodes WHERE is_folder = 0 GROUP BY space_id",
            r => (SpaceId: G(r[0]), Live: L(r[1]), Trash: L(r[2]), Count: L(r[3])), ct).ConfigureAwait(false);
        var versionRows = await QueryAsync("SELECT space_id, COALESCE(SUM(size_bytes), 0) FROM file_versions GROUP BY space_id",
            r => (SpaceId: G(r[0]), Bytes: L(r[1])), ct).ConfigureAwait(false);
        // GROUP BY space_id makes the keys unique, so ToDictionary cannot hit a duplicate.
        var versionsBySpace = versionRows.ToDictionary(x => x.SpaceId, x => x.Bytes);
        var result = new Dictionary<Guid, FileSpaceUsageRow>();
        // A space with files but no versions gets 0 version bytes from GetValueOrDefault.
        foreach (var (spaceId, live, trash, count) in nodeRows)
        {
            result[spaceId] = new FileSpaceUsageRow(
                spaceId, live, trash, versionsBySpace.GetValueOrDefault(spaceId), (int)count, 0, 0);
        }
        // Adds spaces that have versions but no file rows, with zeros for the node figures.
        foreach (var (spaceId, bytes) in versionsBySpace)
        {
            if (!result.ContainsKey(spaceId)) { result[spaceId] = new FileSpaceUsageRow(spaceId, 0, 0, bytes, 0, 0, 0); }
        }
        return result;
    }

    // --------------------------------------------------- file_versions

    public Task<List<FileVersion>> ListVersionsAsync(Guid nodeId, CancellationToken ct = default)
        => QueryAsync($"SELECT {VersionColumns} FROM file_versions WHERE node_id = @n ORDER BY version_no DESC",
            MapVersion, ct, ("@n", P(nodeId)));

    /// <summary>
    /// space_id comes from the argument, not from v, so the caller decides which space the version
    /// counts toward.
    /// </summary>
    public Task InsertVersionAsync(FileVersion v, Guid spaceId, CancellationToken ct = default)
        => ExecAsync("INSERT INTO file_versions (id, node_id, version_no, size_bytes, blob_sha, content_type, created_at_utc, created_by, space_id) " +
            "VALUES (@id, @n, @no, @sz, @b, @ct, @ca, @cb, @s)", ct,
            ("@id", P(v.Id)), ("@n", P(v.NodeId)), ("@no", v.VersionNo), ("@sz", v.Size), ("@b", v.BlobSha256),
            ("@ct", v.ContentType), ("@ca", P(v.CreatedAtUtc)), ("@cb", PN(v.CreatedBy)), ("@s", P(spaceId)));

    /// <summary>
    /// Deleting an id that does not exist affects no rows and does not fail.
    /// </summary>
    public Task DeleteVersionAsync(Guid versionId, CancellationToken ct = default)
        => ExecAsync("DELETE FROM file_versions WHERE id = @id", ct, ("@id", P(versionId)));

    /// <summary>Reassigns all versions of a node to the given space.</summary>
    public Task MoveVersionsAsync(Guid nodeId, Guid spaceId, CancellationToken ct = default)
        => ExecAsync("UPDATE file_versions SET space_id = @s WHERE node_id = @n", ct, ("@s", P(spaceId)), ("@n", P(nodeId)));

    // --------------------------------------------------- file_props

    public Task<List<FileDeadProperty>> ListPropsAsync(Guid nodeId, CancellationToken ct = default)
        => QueryAsync("SELECT prop_ns, prop_name, value_xml FROM file_props WHERE node_id = @n",
            r => new FileDeadProperty(Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? string.Empty,
                Convert.ToString(r[1], CultureInfo.InvariantCulture) ?? string.Empty,
                Convert.ToString(r[2], CultureInfo.InvariantCulture) ?? string.Empty), ct, ("@n", P(nodeId)));

    /// <summary>
    /// On SQL Server, XACT_ABORT rolls the whole batch back on any error, so a failed insert cannot
    /// leave the transaction open. The ON CONFLICT target is exactly the file_props primary key,
    /// and excluded.value_xml is the value that was being inserted.
    /// </summary>
    public async Task SetPropAsync(Guid nodeId, FileDeadProperty p, CancellationToken ct = default)
    {
        // SQLite/PostgreSQL: atomic upsert. SQL Server: update-then-insert inside a serializable
        // transaction with an update lock, so concurrent writers cannot both insert.
        var sql = _dialect == StorageProviderType.SqlServer
            ? "SET XACT_ABORT ON;\r\nBEGIN TRANSACTION;\r\n" +
              "UPDATE file_props WITH (UPDLOCK, SERIALIZABLE) SET value_xml = @v WHERE node_id = @n AND prop_ns = @ns AND prop_name = @nm;\r\n" +
              "IF @@ROWCOUNT = 0 INSERT INTO file_props (node_id, prop_ns, prop_name, value_xml) VALUES (@n, @ns, @nm, @v);\r\n" +
              "COMMIT TRANSACTION;"
            : "INSERT INTO file_props (node_id, prop_ns, prop_name, value_xml) VALUES (@n, @ns, @nm, @v) ON CONFLICT (node_id, prop_ns, prop_name) DO UPDATE SET value_xml = excluded.value_xml";
        // Runs through ExecAsync, so on SQLite the upsert also waits on the write gate.
        await ExecAsync(sql, ct, ("@n", P(nodeId)), ("@ns", p.Namespace), ("@nm", p.Name), ("@v", p.ValueXml)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes at most one row, since the three columns form the primary key; a missing property is
    /// a no-op.
    /// </summary>
    public Task RemovePropAsync(Guid nodeId, string ns, string name, CancellationToken ct = default)
        => ExecAsync("DELETE FROM file_props WHERE node_id = @n AND prop_ns = @ns AND prop_name = @nm", ct,
            ("@n", P(nodeId)), ("@ns", ns), ("@nm", name));

    // --------------------------------------------------- file_locks

    public Task<List<FileLock>> ListLocksAsync(Guid spaceId, DateTimeOffset now, CancellationToken ct = default)
        => QueryAsync($"SELECT {LockColumns} FROM file_locks WHERE space_id = @s AND expires_at_utc > @now",
            MapLock, ct, ("@s", P(spaceId)), ("@now", P(now)));

    /// <summary>
    /// Unlike ListLocksAsync, this applies no expiry filter, so an expired lock still stored is
    /// returned; callers must compare ExpiresAtUtc themselves.
    /// </summary>
    public async Task<FileLock?> GetLockAsync(string token, CancellationToken ct = default)
        => (await QueryAsync($"SELECT {LockColumns} FROM file_locks WHERE token = @t", MapLock, ct, ("@t", token)).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// The token is the primary key, so reusing a token throws a DbException; the booleans are
    /// stored as 1/0.
    /// </summary>
    public Task InsertLockAsync(FileLock l, CancellationToken ct = default)
        => ExecAsync(
            "INSERT INTO file_locks (token, space_id, path_key, depth_infinity, is_exclusive, owner_xml, principal_id, timeout_seconds, expires_at_utc, created_at_utc) " +
            "VALUES (@t, @s, @p, @d, @x, @o, @pr, @to, @e, @c)", ct,
            ("@t", l.Token), ("@s", P(l.SpaceId)), ("@p", l.PathKey), ("@d", l.DepthInfinity ? 1 : 0), ("@x", l.Exclusive ? 1 : 0),
            ("@o", PS(l.OwnerXml)), ("@pr", P(l.PrincipalId)), ("@to", l.TimeoutSeconds), ("@e", P(l.ExpiresAtUtc)), ("@c", P(l.CreatedAtUtc)));

    /// <summary>
    /// Only the timeout and expiry change; an unknown token updates nothing and this is not
    /// reported.
    /// </summary>
    public Task RefreshLockAsync(string token, int timeoutSeconds, DateTimeOffset expiresAtUtc, CancellationToken ct = default)
        => ExecAsync("UPDATE file_locks SET timeout_seconds = @to, expires_at_utc = @e WHERE token = @t", ct,
            ("@to", timeoutSeconds), ("@e", P(expiresAtUtc)), ("@t", token));

    /// <summary>
    /// An unknown token is a no-op.
    /// </summary>
    public Task DeleteLockAsync(string token, CancellationToken ct = default)
        => ExecAsync("DELETE FROM file_locks WHERE token = @t", ct, ("@t", token));

    /// <summary>
    /// Uses &lt;= while ListLocksAsync uses &gt;, so a lock expiring exactly at now is already
    /// hidden from listings and is removed here. Returns the number of locks deleted.
    /// </summary>
    public Task<int> DeleteExpiredLocksAsync(DateTimeOffset now, CancellationToken ct = default)
        => ExecAsync("DELETE FROM file_locks WHERE expires_at_utc <= @now", ct, ("@now", P(now)));

    // --------------------------------------------------- file_space_members

    public Task<List<FileSpaceMember>> ListMembersAsync(Guid spaceId, CancellationToken ct = default)
        => QueryAsync("SELECT space_id, grantee_kind, grantee_id, rights FROM file_space_members WHERE space_id = @s",
            r => new FileSpaceMember(G(r[0]), (FileSpaceMemberKind)Convert.ToInt32(r[1], CultureInfo.InvariantCulture), G(r[2]),
                (FileRights)Convert.ToInt32(r[3], CultureInfo.InvariantCulture)), ct, ("@s", P(spaceId)));

    /// <summary>
    /// Deletes all rows first and then inserts each member in its own statement, so an empty
    /// sequence clears the space's members and a reader in between can see a partial list.
    /// DistinctBy keeps the first entry for each (kind, grantee) pair, with its rights, which
    /// avoids a primary key violation on duplicates.
    /// </summary>
    public async Task ReplaceMembersAsync(Guid spaceId, IEnumerable<FileSpaceMember> members, CancellationToken ct = default)
    {
        await ExecAsync("DELETE FROM file_space_members WHERE space_id = @s", ct, ("@s", P(spaceId))).ConfigureAwait(false);
        foreach (var m in members.DistinctBy(x => (x.Kind, x.GranteeId)))
        {
            await ExecAsync("INSERT INTO file_space_members (space_id, grantee_kind, grantee_id, rights) VALUES (@s, @k, @g, @r)", ct,
                ("@s", P(spaceId)), ("@k", (int)m.Kind), ("@g", P(m.GranteeId)), ("@r", (int)m.Rights)).ConfigureAwait(false);
        }
    }
}
