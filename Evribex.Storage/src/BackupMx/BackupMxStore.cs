/*
 * Stores backup MX data in SQLite, PostgreSQL or SQL Server through one class, with the provider
 * fixed at construction by a factory that also supplies an async connection opener. Every
 * operation opens its own connection: reads go through OpenReadAsync and QueryAsync, and writes go
 * through WriteAsync and ExecAsync. On SQLite, writes hold a semaphore obtained from
 * SqliteConnectionManager for the database file. Before the first read or write, InitializeAsync
 * runs the schema statements once. Values go in as ParamSpec entries built by the P* helpers, Cmd
 * maps them to provider types, and the Read* helpers turn what the provider returns back into .NET
 * values.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Npgsql;
using NpgsqlTypes;
using Evribex.Core.Domain;
using Evribex.Storage.Sqlite;

namespace Evribex.Storage.BackupMx;

/// <summary>
/// EOP Backup MX persistence. Provider-aware (SQLite / PostgreSQL / SQL Server),
/// mirroring <c>OutboundStore</c>/<c>AppVersionStore</c>: one class, dialect-specific
/// SQL, parameters built via <see cref="ParamSpec"/> keyed on the provider. Concurrency
/// follows the established pattern exactly — serialized per-operation connections with
/// a SQLite write lock; NO ADO.NET transactions across awaits.
///
/// DECIMAL SAFETY: every <c>DecimalString</c> column is TEXT on SQLite (no affinity;
/// never round-trip through double) and NUMERIC(38,18) on Postgres / DECIMAL(38,18)
/// on SQL Server via implicit assignment casts (Npgsql/MsSql do NOT auto-coerce
/// string parameters into numeric columns). This store does no decimal arithmetic.
/// Callers normalize values (e.g. <c>DecimalString.FromDouble(0.95)</c> → "0.95").
/// </summary>
public sealed partial class BackupMxStore : IBackupMxStore
{
    /// <summary>Exact freeze message asserted by the >20% fail-safe drop test.</summary>
    public const string FailSafeFreezeErrorMessage =
        "Fail-safe freeze: Graph returned >20% fewer recipients than previously known.";

    /// <summary>
    /// These are bare table names; SQL text should wrap them in T so SQL Server gets the
    /// dbo-qualified form, while SQLite and PostgreSQL use them as they are.
    /// </summary>
    private const string DomainsTable = "backup_mx_domains";
    private const string RecipientsTable = "backup_mx_recipients";
    private const string QueueTable = "backup_mx_queue";
    private const string HourlyStatsTable = "backup_mx_hourly_stats";
    private const string ShadowDedupTable = "backup_mx_shadow_dedup";
    /// <summary>Durable mail-data-continuity outbox (Microsoft B2B Direct-Mode
    /// mirror of <c>OutboxTable</c>).</summary>
    private const string ContinuityOutboxTable = "backup_mx_continuity_outbox";

    /// <summary>
    /// Column lists are separated by a comma and a space. PrefixColumns splits on exactly ", ", so
    /// a new column entered with any other separator would come out of a joined projection with a
    /// malformed prefix.
    /// </summary>
    private const string DomainCols =
        "domain_id, tenant_id, domain_name, mode, enabled, verification_token, " +
        "verified_at_utc, verification_method, target_host, target_port, " +
        "allow_custom_target_host, m365_cloud, entra_tenant_id, graph_client_id, " +
        "credential_type, secret_source_id, certificate_thumbprint, " +
        "allow_plus_addressing, hold_days, drain_rate_per_min, max_concurrent_connections, " +
        "vip_addresses_json, alert_emails_json, alert_webhook_url, " +
        "alert_webhook_secret_protected, circuit_state, circuit_changed_at_utc, " +
        "consecutive_failures, last_eop_error, last_canary_at_utc, " +
        "last_self_test_at_utc, last_self_test_ok, last_self_test_summary, " +
        "last_sync_at_utc, last_sync_ok, last_sync_error, sync_frozen, " +
        "graph_delta_users_link, graph_delta_groups_link, recipient_count, " +
        "created_at_utc, updated_at_utc, continuity_emergency_active, " +
        "continuity_emergency_activated_at_utc, continuity_auto_activate_minutes, " +
        "shadow_retention_days, continuity_journal_token, " +
        "continuity_require_microsoft_ip, continuity_dkim_selector";

    private const string RecipientCols =
        "domain_id, address, source, external_object_id, display_name, is_vip, " +
        "first_seen_at_utc, last_seen_at_utc, soft_deleted_until_utc";

    private const string QueueCols =
        "queue_id, domain_id, tenant_id, domain_name, envelope_from, " +
        "recipients_json, is_vip, header_from_authenticated, header_from_address, " +
        "subject, message_id_header, size_bytes, encrypted_blob_path, plain_sha256_hex, " +
        "status, attempts, created_at_utc, next_attempt_at_utc, hold_until_utc, " +
        "completed_at_utc, last_smtp_code, last_smtp_response, target_host_used, " +
        "tls_verified";

    private const string HourlyStatCols =
        "domain_id, bucket_hour_utc, accepted_count, rejected_unknown_rcpt, " +
        "rejected_spam_av, delivered_to_eop, deferred_eop_down, max_queue_age_seconds";

    private const string ContinuityOutboxCols =
        "outbox_id, domain_id, tenant_id, principal_id, sender_address, " +
        "internet_message_id, subject, recipients_json, blob_sha256_hex, size_bytes, " +
        "status, attempts, last_error, external_graph_id, created_at_utc, " +
        "next_attempt_at_utc, synced_at_utc";

    private readonly StorageProviderType _dialect;
    /// <summary>
    /// Each call returns a newly opened connection, and the caller owns it and disposes it with
    /// await using.
    /// </summary>
    private readonly Func<CancellationToken, Task<DbConnection>> _open;
    // SQLite: process-wide per-file write lock shared with the other SQLite sub-stores.
    private readonly SemaphoreSlim? _sqliteWrite;
    /// <summary>
    /// Makes concurrent first callers of InitializeAsync run the schema only once. It is separate
    /// from _sqliteWrite, which serializes writes.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path checks in OpenReadAsync, WriteAsync and InitializeAsync
    /// see the flag once another thread has set it.
    /// </summary>
    private volatile bool _initialized;
    private long _lastQueuePurgeTicks;

    /// <summary>
    /// Private so instances come from the factories. Only the SQLite path passes a write gate, so
    /// PostgreSQL and SQL Server writes are not serialized by this class.
    /// </summary>
    private BackupMxStore(
        StorageProviderType dialect,
        Func<CancellationToken, Task<DbConnection>> open,
        SemaphoreSlim? sqliteWrite = null)
    {
        _dialect = dialect;
        _open = open;
        _sqliteWrite = sqliteWrite;
    }

    public StorageProviderType Dialect => _dialect;

    // ---------------------------------------------------------- factories

    public static BackupMxStore Create(
        IOptions<StorageOptions> options,
        Func<NpgsqlDataSource> postgres)
    {
        var s = options.Value;
        // Any provider value other than Postgres and SqlServer falls through to the SQLite
        // default.
        switch (s.Provider)
        {
            case StorageProviderType.Postgres:
                // The data source is resolved once, at creation, and captured; each later open
                // gets a connection from that same source.
                var ds = postgres();
                return new BackupMxStore(
                    StorageProviderType.Postgres,
                    async ct => await ds.OpenConnectionAsync(ct).ConfigureAwait(false));
            case StorageProviderType.SqlServer:
                // A missing SQL Server connection string fails here, at creation, instead of on
                // the first query.
                var cs = s.SqlServerConnectionString
                    ?? throw new InvalidOperationException(
                        "Storage:SqlServerConnectionString is required for SQL Server.");
                return new BackupMxStore(
                    StorageProviderType.SqlServer,
                    async ct =>
                    {
                        // A new SqlConnection is created for each call and returned already open;
                        // the caller disposes it.
                        var conn = new SqlConnection(cs);
                        await conn.OpenAsync(ct).ConfigureAwait(false);
                        return conn;
                    });
            default:
                // A relative DataDirectory resolves against the current working directory. The
                // directory is created if it is absent, and the database file is always named
                // evribex.db.
                var dir = Path.GetFullPath(s.DataDirectory);
                Directory.CreateDirectory(dir);
                return ForSqliteFile(Path.Combine(dir, "evribex.db"));
        }
    }

    /// <summary>Test seam: SQLite on an explicit file.</summary>
    public static BackupMxStore ForSqliteFile(string path)
    {
        // The normalized path is the key for both the connection string and the write lock, so
        // stores opened on the same file through differently spelled paths look up the lock under
        // the same key.
        var full = SqliteConnectionManager.NormalizePath(path);
        var cs = SqliteConnectionManager.BuildConnectionString(full);
        var gate = SqliteConnectionManager.GetWriteLock(full);
        return new BackupMxStore(
            StorageProviderType.Sqlite,
            async ct => await SqliteConnectionManager.OpenAsync(full, cs, ct).ConfigureAwait(false),
            gate);
    }

    /// <summary>Test seam: PostgreSQL via an existing data source.</summary>
    public static BackupMxStore ForPostgres(NpgsqlDataSource dataSource) =>
        new(StorageProviderType.Postgres,
            async ct => await dataSource.OpenConnectionAsync(ct).ConfigureAwait(false));

    /// <summary>Test seam: SQL Server via a connection string.</summary>
    public static BackupMxStore ForSqlServer(string connectionString) =>
        new(StorageProviderType.SqlServer,
            async ct =>
            {
                var conn = new SqlConnection(connectionString);
                await conn.OpenAsync(ct).ConfigureAwait(false);
                return conn;
            });

    // ---------------------------------------------------------- helpers

    private ParamSpec PG(Guid g) => _dialect switch
    {
        StorageProviderType.Sqlite /* SQLite stores GUIDs as canonical TEXT so lookups match across dialects */
            => new ParamSpec(g.ToString("D"), ParamKind.String),
        _ => new ParamSpec(g, ParamKind.Guid),
    };
    /// <summary>
    /// A null Guid becomes DBNull but keeps the kind a non-null value would have (String on SQLite,
    /// Guid elsewhere), so SQL Server and Npgsql still receive a typed parameter.
    /// </summary>
    private ParamSpec PG(Guid? g) => g.HasValue
        ? PG(g.Value)
        : new ParamSpec(DBNull.Value, _dialect == StorageProviderType.Sqlite ? ParamKind.String : ParamKind.Guid);

    /// <summary>
    /// Both branches convert to UTC first. On the other providers the stored value therefore has
    /// offset zero, and on SQLite the round-trip text ends in +00:00.
    /// </summary>
    private ParamSpec PT(DateTimeOffset t) => _dialect switch
    {
        // SQLite: canonical ISO TEXT (lexicographic == chronological for UTC).
        StorageProviderType.Sqlite => new ParamSpec(t.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture), ParamKind.String),
        _ => new ParamSpec(t.ToUniversalTime(), ParamKind.DateTimeOffset),
    };
    private ParamSpec PT(DateTimeOffset? t) => t.HasValue
        ? PT(t.Value)
        : new ParamSpec(DBNull.Value, _dialect == StorageProviderType.Sqlite ? ParamKind.String : ParamKind.DateTimeOffset);

    /// <summary>
    /// Null becomes DBNull, so the parameter is still added and binds SQL NULL.
    /// </summary>
    private static ParamSpec PS(string? s) => new(s ?? (object)DBNull.Value, ParamKind.String);
    private static ParamSpec PI(int i) => new(i, ParamKind.Int32);
    private static ParamSpec PI(int? i) => new(i ?? (object)DBNull.Value, ParamKind.Int32);
    private static ParamSpec PL(long l) => new(l, ParamKind.Int64);
    /// <summary>
    /// Booleans are written as Int32 1 or 0 on every provider; ReadBool accepts either a bool or
    /// any nonzero integer when reading back.
    /// </summary>
    private static ParamSpec PB(bool b) => new(b ? 1 : 0, ParamKind.Int32);

    /// <summary>
    /// A value of any other type yields Guid.Empty instead of throwing, while a malformed string
    /// throws from Guid.Parse.
    /// </summary>
    private static Guid ReadGuid(object v) => v switch
    {
        Guid g => g,
        string s => Guid.Parse(s),
        _ => Guid.Empty,
    };
    private static Guid? ReadGuidN(object v) =>
        v is DBNull or null ? null : ReadGuid(v);

    /// <summary>
    /// A DateTime from the provider is relabelled as UTC without shifting its clock value. Strings
    /// written by PT parse back exactly, because the round-trip format carries its offset;
    /// AssumeUniversal applies only to a string that has none. Any other type yields UnixEpoch.
    /// </summary>
    private static DateTimeOffset ReadTime(object v) => v switch
    {
        DateTimeOffset dto => dto.ToUniversalTime(),
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
        string s => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
            .ToUniversalTime(),
        _ => DateTimeOffset.UnixEpoch,
    };
    private static DateTimeOffset? ReadTimeN(object v) =>
        v is DBNull or null ? null : ReadTime(v);

    /// <summary>
    /// Uses the invariant culture so numeric values read as text keep a '.' decimal separator
    /// whatever the thread culture is.
    /// </summary>
    private static string? ReadStrN(object v) =>
        v is DBNull or null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    private static string ReadStr(object v) => ReadStrN(v) ?? string.Empty;
    /// <summary>
    /// Convert.ToInt32 throws OverflowException for a value outside the int range, such as a SQLite
    /// Int64 above int.MaxValue. DBNull reads as 0, so it is indistinguishable from a stored zero.
    /// </summary>
    private static int ReadInt(object v) =>
        v is DBNull or null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    private static int? ReadIntN(object v) =>
        v is DBNull or null ? null : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    private static long ReadLong(object v) =>
        v is DBNull or null ? 0L : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// SQLite returns integers as Int64, so any value that is not a bool is compared with zero: 1
    /// gives true, 0 gives false and DBNull gives false.
    /// </summary>
    private static bool ReadBool(object v) => v switch
    {
        DBNull or null => false,
        bool b => b,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0L,
    };

    /// <summary>
    /// Blank text, malformed JSON or a JSON null all read as an empty array instead of throwing, so
    /// one bad column does not fail the mapping of the whole row.
    /// </summary>
    private static string[] ReadJsonArray(object v)
    {
        var s = ReadStrN(v);
        if (string.IsNullOrWhiteSpace(s)) return Array.Empty<string>();
        try { return JsonSerializer.Deserialize<string[]>(s) ?? Array.Empty<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    private static string SerializeLowerArray(string[] values)
    {
        if (values is null || values.Length == 0) return "[]";
        var normalized = values
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return normalized.Length == 0 ? "[]" : JsonSerializer.Serialize(normalized);
    }

    private static string SerializeRecipientArray(string[] values)
    {
        if (values is null || values.Length == 0) return "[]";
        var normalized = values
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToArray();
        return normalized.Length == 0 ? "[]" : JsonSerializer.Serialize(normalized);
    }

    /// <summary>
    /// Whitespace is trimmed before dots, so " .Example.COM. " becomes "example.com". Null becomes
    /// an empty string.
    /// </summary>
    private static string NormalizeDomain(string? domainName) =>
        (domainName ?? string.Empty).Trim().Trim('.').ToLowerInvariant();

    private static string NormalizeAddress(string? address) =>
        (address ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Converts to UTC, then drops minutes, seconds and sub-second parts. For example, 10:47:31 at
    /// offset +02:00 becomes 08:00 at offset zero.
    /// </summary>
    private static DateTimeOffset TruncateToHourUtc(DateTimeOffset timestamp)
    {
        var u = timestamp.ToUniversalTime();
        return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
    }

    /// <summary>Prefixes each comma-separated column name (used by joined projections).</summary>
    private static string PrefixColumns(string csvColumns, string prefix) =>
        string.Join(", ", csvColumns.Split(", ", StringSplitOptions.RemoveEmptyEntries)
            .Select(c => prefix + c));

    /// <summary>
    /// A parameter whose name does not appear as a whole token in the SQL is skipped, so one shared
    /// list can serve several statements. SQL Server and Npgsql parameters get an explicit type
    /// from ParamKind, with String mapped to NVarChar or Text.
    /// </summary>
    private DbCommand Cmd(DbConnection c, DbTransaction? tx, string sql,
        params IEnumerable<(string Name, ParamSpec Spec)> ps)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        foreach (var (name, spec) in ps)
        {
            if (!SqlContainsParam(sql, name)) continue; // avoid unused-parameter warnings
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            switch (p)
            {
                case SqlParameter sp:
                    sp.SqlDbType = spec.Kind switch
                    {
                        ParamKind.Guid => SqlDbType.UniqueIdentifier,
                        ParamKind.DateTimeOffset => SqlDbType.DateTimeOffset,
                        ParamKind.Int32 => SqlDbType.Int,
                        ParamKind.Int64 => SqlDbType.BigInt,
                        _ => SqlDbType.NVarChar,
                    };
                    break;
                case NpgsqlParameter np:
                    np.NpgsqlDbType = spec.Kind switch
                    {
                        ParamKind.Guid => NpgsqlDbType.Uuid,
                        ParamKind.DateTimeOffset => NpgsqlDbType.TimestampTz,
                        ParamKind.Int32 => NpgsqlDbType.Integer,
                        ParamKind.Int64 => NpgsqlDbType.Bigint,
                        _ => NpgsqlDbType.Text,
                    };
                    break;
                default:
                    break; // Microsoft.Data.Sqlite infers type from .NET value
            }
            // A null spec value binds as DBNull, because ADO.NET represents SQL NULL with DBNull,
            // not null.
            p.Value = spec.Value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }

    /// <summary>
    /// Builds "@{prefix}0, @{prefix}1, ..." for an IN list and the matching Guid parameters.
    /// </summary>
    private string BuildGuidInClause(string prefix, IReadOnlyList<Guid> ids, out List<(string Name, ParamSpec Spec)> ps)
    {
        // With prefix "d" and three ids this yields "@d0, @d1, @d2" and three matching Guid
        // parameters. Callers must pass at least one id, since an empty list produces an empty IN
        // list.
        ps = new List<(string Name, ParamSpec Spec)>(ids.Count);
        var names = new string[ids.Count];
        for (var i = 0; i < ids.Count; i++)
        {
            names[i] = "@" + prefix + i.ToString(CultureInfo.InvariantCulture);
            ps.Add((names[i], PG(ids[i])));
        }
        return string.Join(", ", names);
    }

    /// <summary>Returns true when <paramref name="sql"/> references <paramref name="paramName"/> as a whole token.</summary>
    private static bool SqlContainsParam(string sql, string paramName)
    {
        // Checks every occurrence and counts one only when it is followed by the end of the text
        // or by a character that is not a letter, digit or underscore. For example, @d1 in "IN
        // (@d10, @d1)" fails at @d10 but matches at the later @d1.
        var index = 0;
        while ((index = sql.IndexOf(paramName, index, StringComparison.Ordinal)) >= 0)
        {
            var end = index + paramName.Length;
            if (end >= sql.Length || (!char.IsLetterOrDigit(sql[end]) && sql[end] != '_'))
                return true;
            index = end;
        }
        return false;
    }

    private string T(string table) => _dialect == StorageProviderType.SqlServer ? "dbo." + table : table;

    /// <summary>
    /// Used as a pair: on SQL Server, TOP (n) goes after SELECT and there is no LIMIT, while the
    /// other providers get a trailing LIMIT n. The int is formatted straight into the SQL text.
    /// </summary>
    private string Top(int n) => _dialect == StorageProviderType.SqlServer ? $"TOP ({n}) " : string.Empty;
    private string Limit(int n) => _dialect == StorageProviderType.SqlServer ? string.Empty : $" LIMIT {n}";

    /// <summary>
    /// True for a unique-key/primary-key violation on SQLite / PostgreSQL / SQL Server.
    /// Used by the UI create path to distinguish a duplicate domain-name conflict from
    /// a generic failure; the store also uses it internally to no-op duplicate
    /// recipient inserts race-safely (documented sync deviation).
    /// </summary>
    public static bool IsUniqueViolation(Exception ex) => ex switch
    {
        SqliteException se => se.SqliteErrorCode == 19, // SQLITE_CONSTRAINT
        PostgresException pe => pe.SqlState == "23505", // unique_violation
        SqlException se => se.Number is 2601 or 2627,   // duplicate key / PK
        _ => false,
    };

    /// <summary>
    /// Reads are not gated by the SQLite write lock, and the caller owns and disposes the returned
    /// connection.
    /// </summary>
    private async Task<DbConnection> OpenReadAsync(CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        return await _open(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// On SQLite the semaphore is held while the connection opens and the whole work delegate runs,
    /// so writes from this process to that file are serialized. The connection is disposed at the
    /// end of the try block, before finally releases the lock.
    /// </summary>
    private async Task<TResult> WriteAsync<TResult>(
        Func<DbConnection, Task<TResult>> work, CancellationToken ct)
    {
        if (!_initialized) await InitializeAsync(ct).ConfigureAwait(false);
        // Initialization runs before the write lock is taken, because InitializeAsync takes the
        // same semaphore itself and SemaphoreSlim is not reentrant.
        if (_sqliteWrite is not null) await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var conn = await _open(ct).ConfigureAwait(false);
            return await work(conn).ConfigureAwait(false);
        }
        finally
        {
            _sqliteWrite?.Release();
        }
    }

    /// <summary>
    /// Returns the affected-row count from ExecuteNonQueryAsync; no transaction is attached.
    /// </summary>
    private Task<int> ExecAsync(string sql,
        IEnumerable<(string Name, ParamSpec Spec)> ps, CancellationToken ct) =>
        WriteAsync(async c =>
        {
            await using var cmd = Cmd(c, null, sql, ps);
            return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Collects every row into a list before the reader and connection are disposed, so map must
    /// read its values from the current row synchronously and must not keep the reader.
    /// </summary>
    private async Task<IReadOnlyList<TItem>> QueryAsync<TItem>(
        string sql, IEnumerable<(string Name, ParamSpec Spec)> ps,
        Func<DbDataReader, TItem> map, CancellationToken ct)
    {
        await using var conn = await OpenReadAsync(ct).ConfigureAwait(false);
        await using var cmd = Cmd(conn, null, sql, ps);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<TItem>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) list.Add(map(reader));
        return list;
    }

    // ---------------------------------------------------------- lifecycle

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Double-checked: the unlocked check skips the lock once the store is ready, and the
        // second check catches callers that waited while another caller finished initializing.
        if (_initialized) return;
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            // The lock order is the init lock, then the write lock. WriteAsync never holds the
            // write lock while calling InitializeAsync, so the two locks cannot deadlock.
            if (_sqliteWrite is not null) await _sqliteWrite.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await using var conn = await _open(ct).ConfigureAwait(false);
                foreach (var sql in SchemaStatements())
                {
                    await using var cmd = Cmd(conn, null, sql, Array.Empty<(string, ParamSpec)>());
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                // Forward-compat ALTERs: columns are added only when absent,
                // so re-init never throws.
                await AddMissingColumnsAsync(conn, ct).ConfigureAwait(false);
                // The flag is set only after all statements and column additions have succeeded.
                // If any of them throws, the flag stays false and the next call runs the whole
                // sequence again.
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
}
