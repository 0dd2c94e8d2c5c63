/*
 * Restores a server-scope data backup into this server through a session object. OpenLocationAsync
 * turns a location string into a backup store. OpenAsync picks a version, checks its catalog
 * signature, unlocks it and returns a DataBackupRestoreSession, which every later call takes.
 * RestoreUnitAsync dispatches the three units: the database unit replaces rows inside one
 * transaction, the files unit stages state files that ApplyPendingFiles places at the next start,
 * and the archive unit re-checks archived blobs and reapplies their locks and holds. The cache
 * _pgTypes is filled while the schema is read and used when the insert text is built, so the
 * schema must be read before any insert.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;
using Evribex.Storage.Archive;
using Evribex.Storage.Delivery;
using Evribex.Storage.Files;
using Evribex.Storage.Mapi;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Restores a whole-server data backup: opens the backup location, unlocks
/// a version, replaces the relational database, stages the state files of
/// the data directory for the next start and verifies the archived blobs
/// with their retention locks and legal holds. Also describes the backup
/// configuration for the server documentation.
/// </summary>
public sealed class DataBackupServerRestore(
    IServiceProvider services,
    IOptions<StorageOptions> storage,
    ILogger<DataBackupServerRestore> logger)
{
    /// <summary>
    /// Unit ids returned by Units and matched by the switch in RestoreUnitAsync. A caller passes
    /// one back as unitId; any other id throws ArgumentException at the call itself, because that
    /// method is not async.
    /// </summary>
    public const string UnitDatabase = "db";
    public const string UnitFiles = "files";
    public const string UnitArchive = "archive";
    /// <summary>
    /// Both StageFilesAsync and ApplyPendingFiles build this directory through PendingDir, so the
    /// side that stages files and the side that applies them at start-up look in the same place.
    /// </summary>
    public const string PendingDirName = "restore-pending";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. These options write
    /// and read pending.json, so the PendingFiles record round-trips. They also write the indented
    /// safety-snapshot manifest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly IServiceProvider _services = services;
    private readonly StorageOptions _storage = storage.Value;
    private readonly ILogger<DataBackupServerRestore> _logger = logger;
    /// <summary>
    /// Scratch directory under the data directory. It is handed to the S3 store opened in
    /// OpenLocationAsync and to DatabaseSnapshot in WriteSafetySnapshotAsync.
    /// </summary>
    private readonly string _tmpDir = Path.Combine(
        storage.Value.DataDirectory, "data-backup", "tmp");
    /// <summary>
    /// PostgreSQL type names keyed by lower-case "table.column". TargetSchemaAsync writes them and
    /// ValueExpression reads them. Entries stay for the lifetime of this instance and are
    /// overwritten whenever a schema is read again.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _pgTypes = new(StringComparer.Ordinal);

    /// <summary>
    /// Static so that ApplyPendingFiles, which runs at start-up without an instance, builds the
    /// same path as StageFilesAsync.
    /// </summary>
    private static string PendingDir(string dataDirectory)
        => Path.Combine(dataDirectory, "data-backup", PendingDirName);

    /// <summary>
    /// Opens the source a restore started at: a configured target (by id
    /// or name), a directory of the server, or an
    /// S3 / S3-compatible location `s3://bucket/prefix` with credentials
    /// from the matching configured target or from EVRIBEX_RESTORE_S3_*.
    /// </summary>
    public async Task<IBackupTargetStore?> OpenLocationAsync(
        string location, CancellationToken ct)
    {
        // Null, empty and whitespace-only locations all end here with null, which OpenAsync
        // reports as NOT_AVAILABLE.
        var s = (location ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            return null;
        }

        var service = _services.GetService<DataBackupService>();
        var targets = service?.Settings.Targets ?? [];

        // A configured target of this server, by id or name.
        var named = targets.FirstOrDefault(t =>
            t.Id.ToString() == s
            || string.Equals(t.Name, s, StringComparison.OrdinalIgnoreCase));
        if (named is not null && service is not null)
        {
            return await service.OpenTargetAsync(named, ct).ConfigureAwait(false);
        }

        if (s.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
        {
            var rest = s["s3://".Length..];
            var slash = rest.IndexOf('/');
            var bucket = slash < 0 ? rest : rest[..slash];
            var prefix = slash < 0 ? string.Empty : rest[(slash + 1)..];
            if (prefix.Length > 0 && !prefix.EndsWith('/'))
            {
                prefix += '/';
            }

            if (bucket.Length is < 3 or > 63)
            {
                return null;
            }

            // Matches a configured S3 target with the same bucket and prefix, after both prefixes
            // are normalized. A configured prefix "x" and the parsed "x/" then match, and that
            // target's stored credentials are used instead of the environment variables.
            var configured = targets.FirstOrDefault(t =>
                t.Kind == "s3" && t.S3Bucket == bucket
                && NormalizePrefix(t.S3Prefix) == prefix);
            if (configured is not null && service is not null)
            {
                return await service.OpenTargetAsync(configured, ct).ConfigureAwait(false);
            }

            // Both the access key and the secret key must be set in the environment. If either is
            // unset or empty, the location cannot be opened and null is returned.
            var accessKey = Environment.GetEnvironmentVariable(
                "EVRIBEX_RESTORE_S3_ACCESS_KEY");
            var secretKey = Environment.GetEnvironmentVariable(
                "EVRIBEX_RESTORE_S3_SECRET_KEY");
            if (string.IsNullOrEmpty(accessKey) || string.IsNullOrEmpty(secretKey))
            {
                return null;
            }

            // A target built only for this call. Endpoint and region fall back to fixed defaults
            // when their environment variables are unset, and the secret key is passed separately
            // to BackupTargetStores.Open.
            var target = new DataBackupTarget
            {
                Name = "restore",
                Kind = "s3",
                S3Bucket = bucket,
                S3Prefix = prefix,
                S3AccessKey = accessKey,
                S3Endpoint = Environment.GetEnvironmentVariable(
                    "EVRIBEX_RESTORE_S3_ENDPOINT") ?? "https://s3.amazonaws.com",
                S3Region = Environment.GetEnvironmentVariable(
                    "EVRIBEX_RESTORE_S3_REGION") ?? "us-east-1",
            };
            // Uses the named client from IHttpClientFactory when one is registered, otherwise a
            // new HttpClient. In both cases the request timeout of that client is set to 30
            // minutes.
            var http = _services.GetService<IHttpClientFactory>()?
                .CreateClient("evribex-data-backup") ?? new HttpClient();
            http.Timeout = TimeSpan.FromMinutes(30);
            return BackupTargetStores.Open(target, secretKey, http, _tmpDir);
        }

        var directory = s.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                        && Uri.TryCreate(s, UriKind.Absolute, out var uri)
            ? uri.LocalPath
            : s;
        return Path.IsPathFullyQualified(directory) && Directory.Exists(directory)
            ? new DirectoryBackupTargetStore(directory)
            : null;
    }

    /// <summary>
    /// Examples: null or "" gives "", "a" gives "a/", and "a/" stays "a/". This matches the
    /// trailing-slash form that OpenLocationAsync gives to a parsed prefix.
    /// </summary>
    private static string NormalizePrefix(string p)
        => string.IsNullOrEmpty(p)
            ? string.Empty
            : (p.EndsWith('/') ? p : p + '/');

    /// <summary>
    /// Opens the newest complete server version of the source — or the
    /// version that <paramref name="versionId"/> names — and unlocks it
    /// with the passphrase or recovery key. Throws
    /// <see cref="DataBackupRestoreException"/> when the source, the
    /// version, the passphrase or the catalog signature is not acceptable.
    /// </summary>
    public async Task<DataBackupRestoreSession> OpenAsync(
        string location,
        string? versionId,
        string? passphrase,
        CancellationToken ct,
        bool allowUnsigned = false)
    {
        IBackupTargetStore? store;
        try
        {
            // Only these exception kinds become NOT_AVAILABLE with the original message. Any other
            // exception from opening the location propagates unchanged.
            store = await OpenLocationAsync(location, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or UnauthorizedAccessException or HttpRequestException)
        {
            throw new DataBackupRestoreException("NOT_AVAILABLE",
                $"The data backup location {location} cannot be opened: {ex.Message}");
        }

        // evribex-backup.json is the marker that the location holds a evribex data backup at
        // all, so a wrong directory fails here before any version is read.
        if (store is null || await store.SizeAsync("evribex-backup.json", ct)
                .ConfigureAwait(false) is null)
        {
            throw new DataBackupRestoreException("NOT_AVAILABLE",
                $"There is no evribex data backup at {location} (evribex-backup.json missing).");
        }

        // All later steps go through this reader over the opened store: listing versions, reading
        // catalogs, checking the signature and unlocking.
        var reader = new DataBackupReader(store);
        var versions = await reader.ListVersionIdsAsync(ct).ConfigureAwait(false);
        DataBackupCatalog? catalog = null;
        // With an explicit version, the trimmed id must be in the listed ids. A catalog that reads
        // back as null also fails the scope test, because null differs from "server", so it is
        // reported as VERSION_NOT_FOUND with an empty kind in the message.
        if (!string.IsNullOrWhiteSpace(versionId))
        {
            if (!versions.Contains(versionId.Trim()))
            {
                throw new DataBackupRestoreException("VERSION_NOT_FOUND",
                    $"The data backup version {versionId} is not at {location}.");
            }
            catalog = await reader.ReadCatalogAsync(versionId.Trim(), ct)
                .ConfigureAwait(false);
            if (catalog?.Scope.Kind != "server")
            {
                throw new DataBackupRestoreException("VERSION_NOT_FOUND",
                    $"The version {versionId} is a {catalog?.Scope.Kind} backup; "
                    + "a server restore needs a server backup.");
            }
        }
        else
        {
            // Newest complete server backup.
            foreach (var v in versions.Reverse())
            {
                // Walks the listed ids from the last one backward and takes the first catalog
                // whose scope kind is "server". Catalogs of other scopes, and ids whose catalog
                // reads as null, are passed over.
                var c = await reader.ReadCatalogAsync(v, ct).ConfigureAwait(false);
                if (c?.Scope.Kind == "server")
                {
                    catalog = c;
                    break;
                }
            }
            if (catalog is null)
            {
                throw new DataBackupRestoreException("NOT_AVAILABLE",
                    $"The data backup at {location} holds no complete server backup version.");
            }
        }

        // The signature result has three states. False means the catalog was changed and always
        // throws. Null means there is no signature and is accepted only with allowUnsigned. True
        // passes. The signature is checked before the passphrase, so a changed catalog is reported
        // even without a passphrase.
        var signature = await reader.VerifyCatalogSignatureAsync(
                catalog.Id, trustedPublicKey: null, ct)
            .ConfigureAwait(false);
        if (signature == false)
        {
            throw new DataBackupRestoreException("SIGNATURE_INVALID",
                $"The catalog of version {catalog.Id} does not match its signature; "
                + "the backup was changed.");
        }
        if (signature is null && !allowUnsigned)
        {
            throw new DataBackupRestoreException("SIGNATURE_MISSING",
                $"The catalog of version {catalog.Id} is not signed, so its "
                + "integrity cannot be checked. Restore it only if you trust the "
                + "location, with allowUnsigned (CLI --allow-unsigned).");
        }

        // A passphrase made only of whitespace counts as missing. Any other passphrase is trimmed
        // before it is used to unlock.
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            throw new DataBackupRestoreException("PASSPHRASE_REQUIRED",
                "The data backup is encrypted: give the backup passphrase or recovery key.");
        }
        var keyring = await reader.UnlockAsync(catalog, passphrase.Trim(), ct)
                      .ConfigureAwait(false)
                      ?? throw new DataBackupRestoreException("BAD_PASSPHRASE",
                          "The passphrase or recovery key does not open this data backup.");
        // Loads every listed data key plus the catalog's current data key into the keyring. Only
        // ids that pass DataBackupFormat.IsKeyId are loaded. Tables, files and blobs are decrypted
        // with these keys later.
        await keyring.LoadAsync(
            catalog.Encryption.DataKeyIds.Append(catalog.Encryption.DataKeyId)
                .Where(DataBackupFormat.IsKeyId),
            ct).ConfigureAwait(false);

        // The session keeps the signature result, so callers can show whether the version was
        // signed or accepted unsigned.
        return new DataBackupRestoreSession(store, reader, catalog, keyring, signature);
    }

    /// <summary>The units of the version that the restore can run.</summary>
    public static IReadOnlyList<(string Id, string Kind, string Summary)> Units(DataBackupCatalog c)
    {
        // The database unit is always listed, even for a catalog with no tables. Files are listed
        // only when the catalog has some, and the archive only when it has a manifest entry. For
        // example, tables with 10, 0 and 5 rows give "database snapshot: 3 table(s), 15 row(s)".
        var units = new List<(string, string, string)>();
        units.Add((UnitDatabase, "database",
            $"database snapshot: {c.Database.Tables.Count} table(s), "
            + $"{c.Database.Tables.Sum(t => t.Rows)} row(s)"));
        if (c.Files.Count > 0)
        {
            units.Add((UnitFiles, UnitFiles,
                $"{c.Files.Count} state file(s) of the data directory"));
        }
        if (c.Archive is not null)
        {
            units.Add((UnitArchive, UnitArchive,
                $"GoBD archive manifest: {c.Archive.Blobs} blob(s), "
                + $"{c.Archive.LegalHoldBlobs} under legal hold"));
        }
        return units;
    }

    /// <summary>The blobs of the version, decrypted index.</summary>
    public Task<List<DataBackupBlobEntry>> ListBlobsAsync(
        DataBackupRestoreSession s, CancellationToken ct)
        => s.Reader.ReadBlobIndexAsync(s.Catalog, ct);

    /// <summary>
    /// A blob of the version, decrypted, for downloading it into another
    /// store. The caller disposes the stream.
    /// </summary>
    public async Task<Stream> OpenBlobAsync(
        DataBackupRestoreSession s, string sha256, CancellationToken ct)
        => await s.Reader.OpenBlobAsync(sha256.ToLowerInvariant(), s.Keyring, ct).ConfigureAwait(false)
           ?? throw new InvalidDataException($"Blob {sha256} is missing on the backup target.");

    /// <summary>
    /// Puts one blob of the version back into this server's blob store,
    /// verified by its SHA-256. Returns false when the blob was already
    /// there (blobs are immutable, so that is never a different content).
    /// </summary>
    public async Task<bool> RestoreBlobAsync(
        DataBackupRestoreSession s, string sha256, CancellationToken ct)
    {
        // Returns false at once when the hash is already present, without reading the backup. A
        // missing backup blob throws InvalidDataException from OpenBlobAsync.
        var blobs = _services.GetRequiredService<IBlobStore>();
        // Lower-cased so that the existence check, the backup lookup and the hash comparison all
        // use the same spelling.
        var sha = sha256.ToLowerInvariant();
        if (await blobs.ExistsAsync(sha, ct).ConfigureAwait(false))
        {
            return false;
        }
        await using var content = await OpenBlobAsync(s, sha, ct).ConfigureAwait(false);
        // The store computes the hash of what it received. It is compared case-insensitively with
        // the requested hash, and a difference throws InvalidDataException.
        var descriptor = await blobs.PutAsync(content, cancellationToken: ct).ConfigureAwait(false);
        if (!string.Equals(descriptor.Sha256Hex, sha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Blob {sha} from the backup has the content hash {descriptor.Sha256Hex}; "
                + "the backup is damaged.");
        }
        return true;
    }

    /// <summary>Restores one unit into this server; returns a summary.</summary>
    public Task<string> RestoreUnitAsync(
        DataBackupRestoreSession s, string unitId, CancellationToken ct,
        bool replaceAllowed = false, bool force = false)
        => unitId switch
        {
            UnitDatabase => RestoreDatabaseAsync(s, replaceAllowed, force, ct),
            UnitFiles => StageFilesAsync(s, ct),
            UnitArchive => RestoreArchiveAsync(s, ct),
            _ => throw new ArgumentException($"Unknown restore unit '{unitId}'."),
        };

    /// <summary>
    /// Why a database restore must wait (a message naming what and how to
    /// go on), or null when no data would be lost: the first-run wizard is
    /// still available or the server is pristine.
    /// </summary>
    public async Task<string?> DatabaseReplaceRefusalAsync(CancellationToken ct)
    {
        // Either the wizard still being open or a pristine store is enough to allow the
        // replacement. Because of the short-circuit, the pristine check runs only when the wizard
        // is closed.
        var firstRun = _services.GetService<FirstRunSetupService>();
        if (firstRun is not null
            && (await firstRun.IsAvailableAsync(ct).ConfigureAwait(false)
                || await firstRun.IsPristineAsync(ct).ConfigureAwait(false)))
        {
            return null;
        }
        // Without FirstRunSetupService, the static pristine check over IMailStore decides instead.
        // A non-pristine server gets the refusal text.
        if (firstRun is null
            && await FirstRunSetupService.IsPristineAsync(
                    _services.GetRequiredService<IMailStore>(), ct)
                .ConfigureAwait(false))
        {
            return null;
        }
        return "This server is in use (more than the bootstrap tenant, domain "
               + "and account, and the first-run wizard is closed): the data "
               + "restore would replace its whole database. Pass force to "
               + "replace it anyway; a safety snapshot of the current database "
               + "is written to data-backup/pre-restore first.";
    }

    /// <summary>
    /// The replaced database, saved before a forced restore: a manifest
    /// plus every table as a gzipped ndjson file
    /// (data-backup/pre-restore/&lt;stamp&gt;). Returns the directory.
    /// Throws when a table cannot be read, so a forced restore never
    /// starts without the snapshot.
    /// </summary>
    public async Task<string> WriteSafetySnapshotAsync(CancellationToken ct)
    {
        // The directory name is a UTC stamp in the form yyyyMMddTHHmmssZ, followed by '-' and six
        // lower-case hex digits from three random bytes. Two snapshots in the same second
        // therefore get different directories.
        var moment = DateTimeOffset.UtcNow;
        var dir = Path.Combine(_storage.DataDirectory, "data-backup", "pre-restore",
            moment.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
            + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3)));
        // Creates the db subfolder up front, so every table file can be created directly inside
        // it.
        Directory.CreateDirectory(Path.Combine(dir, UnitDatabase));

        var tables = new List<object>();
        // The NpgsqlDataSource is resolved through a factory, so it is only requested when
        // DatabaseSnapshot needs it, not for SQLite or SQL Server.
        await using var db = await DatabaseSnapshot.OpenAsync(
                _storage, () => _services.GetRequiredService<NpgsqlDataSource>(), _tmpDir, ct)
            .ConfigureAwait(false);
        var names = await db.ListTablesAsync(ct).ConfigureAwait(false);
        foreach (var table in names.Item1)
        {
            // The file name keeps ASCII letters, digits, '-' and '_' and turns any other character
            // into '_'. For example, table "mail.items" is written to "db/mail_items.ndjson.gz".
            var relative = "db/" + new string(table.Select(c =>
                char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')
                .ToArray()) + ".ndjson.gz";
            long rows = 0;
            // Reader, file and gzip stream are disposed innermost first. The gzip trailer is
            // therefore written before the file closes.
            await using (var reader = await db.OpenTableAsync(table, ct).ConfigureAwait(false))
            await using (var file = File.Create(Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar))))
            await using (var gz = new System.IO.Compression.GZipStream(
                    file, System.IO.Compression.CompressionLevel.Fastest))
            {
                // The first record of each file names the table, the provider and the columns as
                // objects with a "name" field. This is the same "columns"/"name" shape that
                // InsertTableAsync reads from the first element of a table stream.
                await gz.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(
                    new { table, provider = db.Provider.ToString(),
                          columns = Enumerable.Range(0, reader.FieldCount).Select(i => new
                          {
                              name = reader.GetName(i),
                          }) }), ct).ConfigureAwait(false);
                // A newline byte ends each JSON record, so the file is newline-delimited JSON: one
                // header line, then one array line per row.
                gz.WriteByte(10);
                // One value buffer and one line buffer are reused for every row of the table
                // instead of being allocated per row.
                var row = new object?[reader.FieldCount];
                using var line = new MemoryStream();
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                    for (var i = 0; i < row.Length; i++)
                    {
                        // DBNull becomes null, so that DatabaseSnapshot.WriteValue writes a JSON
                        // null for it.
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    // Truncating to zero reuses the buffer's capacity. GetBuffer below may be
                    // longer than the data, which is why only Length bytes are written.
                    line.SetLength(0);
                    // The writer is disposed before the newline is appended, which flushes its
                    // buffered output into the line first. Appending while it was still open would
                    // put the newline ahead of the row.
                    using (var writer = new Utf8JsonWriter(line))
                    {
                        writer.WriteStartArray();
                        foreach (var v in row)
                        {
                            DatabaseSnapshot.WriteValue(writer, v);
                        }
                        writer.WriteEndArray();
                    }
                    line.WriteByte(10);
                    await gz.WriteAsync(line.GetBuffer().AsMemory(0, (int)line.Length), ct)
                        .ConfigureAwait(false);
                    rows++;
                }
            }
            // The row count and relative path of each table go into the manifest.
            tables.Add(new { table, rows, file = relative });
        }

        // The manifest is written only after every table has been written. An exception in any
        // table leaves a directory without manifest.json and propagates to the forced restore,
        // which then does not start.
        await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(
            new { kind = "pre-restore-safety-snapshot", exportedUtc = moment,
                  provider = _storage.Provider.ToString(), tables }, Json), ct)
            .ConfigureAwait(false);
        _logger.LogWarning(
            "Safety snapshot of the current database ({Count} table(s)) written to {Dir} before the forced data restore",
            tables.Count, dir);
        return dir;
    }

    /// <summary>
    /// Opens a raw connection to this server's configured database. SQLite is the fallback for any
    /// provider that is neither Postgres nor SQL Server.
    /// </summary>
    private async Task<DbConnection> OpenConnectionAsync(CancellationToken ct)
    {
        switch (_storage.Provider)
        {
            case StorageProviderType.Postgres:
            {
                // Prefers the registered data source. Without one, a new source is built from the
                // connection string, and a missing string throws InvalidOperationException.
                var source = _services.GetService<NpgsqlDataSource>()
                             ?? NpgsqlDataSource.Create(
                                 _storage.PostgresConnectionString
                                 ?? throw new InvalidOperationException(
                                     "Storage:PostgresConnectionString missing."));
                return await source.OpenConnectionAsync(ct).ConfigureAwait(false);
            }
            case StorageProviderType.SqlServer:
            {
                var conn = new SqlConnection(
                    _storage.SqlServerConnectionString
                    ?? throw new InvalidOperationException(
                        "Storage:SqlServerConnectionString missing."));
                await conn.OpenAsync(ct).ConfigureAwait(false);
                return conn;
            }
            default:
            {
                // busy_timeout waits out short locks of the running server;
                // foreign keys stay off while the tables are replaced.
                var path = Path.Combine(
                    Path.GetFullPath(_storage.DataDirectory), "evribex.db");
                // ReadWrite mode opens only an existing evribex.db and never creates one. With
                // pooling off, the file handle is released when the connection is disposed.
                var conn = new SqliteConnection(new SqliteConnectionStringBuilder
                {
                    DataSource = path,
                    Mode = SqliteOpenMode.ReadWrite,
                    Pooling = false,
                }.ToString());
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // A busy_timeout of 30000 is in milliseconds, so the wait is 30 seconds. The
                // foreign-key setting applies to this connection only.
                await ExecAsync(conn, null,
                    "PRAGMA busy_timeout = 30000; PRAGMA foreign_keys = OFF;", ct)
                    .ConfigureAwait(false);
                return conn;
            }
        }
    }

    private static async Task ExecAsync(DbConnection conn, DbTransaction? tx,
        string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A timeout of zero means no time limit, so long deletes or constraint changes on large
        // tables are not cut off.
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// SQL Server brackets the name and doubles ']'; the other engines use double quotes and double
    /// '"'. For example, a]b becomes [a]]b], and my"t becomes "my""t".
    /// </summary>
    private string Quote(string name) => _storage.Provider is StorageProviderType.SqlServer
        ? "[" + name.Replace("]", "]]") + "]"
        : "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Only SQL Server gets the dbo schema prefix. This matches the dbo filter used when the table
    /// list is read.
    /// </summary>
    private string QuoteTable(string table) => _storage.Provider is StorageProviderType.SqlServer
        ? "[dbo]." + Quote(table)
        : Quote(table);

    /// <summary>
    /// Maps each requested table that exists here to its columns and CLR types, keyed by the
    /// database's own spelling of the table name. Requested tables that do not exist here are left
    /// out.
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, Type>>> TargetSchemaAsync(
        DbConnection conn, DbTransaction? tx, IEnumerable<string> wanted,
        CancellationToken ct)
    {
        // Only base tables of the current schema (Postgres), of dbo (SQL Server), or outside
        // SQLite's internal sqlite_ tables count. Views are not included.
        var sql = _storage.Provider switch
        {
            StorageProviderType.Postgres =>
                """
                SELECT table_name FROM information_schema.tables
                WHERE table_schema = current_schema() AND table_type = 'BASE TABLE'
                """,
            StorageProviderType.SqlServer =>
                """
                SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_SCHEMA = 'dbo' AND TABLE_TYPE = 'BASE TABLE'
                """,
            _ => "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'",
        };
        // The set ignores case, and TryGetValue returns the stored spelling. A backup table
        // "Accounts" therefore resolves to "accounts" when that is how the database lists it, and
        // all later SQL uses that spelling.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                existing.Add(r.GetString(0));
            }
        }

        var result = new Dictionary<string, Dictionary<string, Type>>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in wanted)
        {
            if (!existing.TryGetValue(table, out var actual))
            {
                continue;
            }
            var columns = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            if (_storage.Provider is StorageProviderType.Sqlite)
            {
                // SQLite: only the column names; every value binds by its
                // own JSON kind (see ToParameter).
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText =
                    $"SELECT name FROM pragma_table_info({SqlLiteral(actual)})";
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                {
                    columns[r.GetString(0)] = typeof(object);
                }
            }
            else
            {
                await using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // WHERE 1 = 0 returns no rows but still yields column names and CLR types.
                // ToParameter later converts the backup's JSON values to these types.
                cmd.CommandText = "SELECT * FROM " + QuoteTable(actual) + " WHERE 1 = 0";
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                for (var i = 0; i < r.FieldCount; i++)
                {
                    columns[r.GetName(i)] = r.GetFieldType(i);
                    // PostgreSQL: the SQL type name, for ValueExpression.
                    if (_storage.Provider is StorageProviderType.Postgres)
                    {
                        // Stored under the same lower-cased "table.column" key that
                        // ValueExpression builds, with the table name in the database's spelling.
                        _pgTypes[$"{actual}.{r.GetName(i)}".ToLowerInvariant()] = r.GetDataTypeName(i);
                    }
                }
            }
            result[actual] = columns;
        }
        return result;
    }

    /// <summary>
    /// Wraps the text in single quotes and doubles embedded ones. For example, O'Hara becomes
    /// 'O''Hara'.
    /// </summary>
    private static string SqlLiteral(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Text column types of PostgreSQL: a string parameter goes into these
    /// without a cast.
    /// </summary>
    private static readonly HashSet<string> PgTextTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "text", "character varying", "varchar", "character", "char", "bpchar", "name", "citext",
    };

    /// <summary>
    /// The expression for one parameter of the insert: on PostgreSQL a
    /// string parameter is cast into the column's SQL type when that type
    /// is neither text nor an array; everywhere else the bare parameter.
    /// </summary>
    private string ValueExpression(
        string table, string column, Type target, string parameter)
    {
        // The bare parameter is used unless five conditions all hold: the engine is PostgreSQL,
        // the CLR type is string, the column's type name is known, that name is not a text type,
        // and it does not end in "[]". For example, a string column whose recorded type is "jsonb"
        // gets a cast, while "text" or "integer[]" does not.
        if (_storage.Provider != StorageProviderType.Postgres
            || target != typeof(string)
            || !_pgTypes.TryGetValue($"{table}.{column}".ToLowerInvariant(), out var pgType)
            || PgTextTypes.Contains(pgType)
            || pgType.EndsWith("[]", StringComparison.Ordinal))
        {
            return parameter;
        }
        // A non-identifier name cannot be spliced in; reject rather than
        // trust a value read back from the database.
        if (!System.Text.RegularExpressions.Regex.IsMatch(
                pgType, @"^[A-Za-z_][A-Za-z0-9_ .""]*$"))
        {
            return parameter;
        }
        // For example, parameter "@p3" and type "jsonb" give "CAST(@p3 AS jsonb)".
        return $"CAST({parameter} AS {pgType})";
    }

    /// <summary>
    /// The order the tables are filled in: along the foreign-key graph on
    /// PostgreSQL, as given on the other engines.
    /// </summary>
    private async Task<List<string>> InsertOrderAsync(
        DbConnection conn, DbTransaction tx, List<string> tables, CancellationToken ct)
    {
        // SQLite runs with foreign keys off and SQL Server with constraints set to NOCHECK during
        // the load, so on those engines the alphabetical list passed in is kept as it is.
        if (_storage.Provider is not StorageProviderType.Postgres)
            return tables;
        // ForeignKeyOrder sorts the tables inside the same transaction. The caller deletes in the
        // reverse of this order and inserts in this order.
        return await ForeignKeyOrder.SortAsync(
                _storage.Provider, conn, tx, tables, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the rows of every backup table that exists here, all in one transaction on one
    /// connection. Tables of this schema that the backup does not name are neither deleted nor
    /// filled.
    /// </summary>
    private async Task<string> RestoreDatabaseAsync(
        DataBackupRestoreSession s, bool replaceAllowed, bool force,
        CancellationToken ct)
    {
        var catalog = s.Catalog;
        // force saves the current database first; otherwise a server in
        // use refuses unless the replacement was allowed.
        string? safety = null;
        // With force, the snapshot must be written completely before anything changes; an
        // exception there stops the restore. With replaceAllowed and without force, the in-use
        // check is skipped and no snapshot is taken.
        if (force)
        {
            safety = await WriteSafetySnapshotAsync(ct).ConfigureAwait(false);
        }
        else if (!replaceAllowed
                 && await DatabaseReplaceRefusalAsync(ct).ConfigureAwait(false) is { } refusal)
        {
            throw new DataBackupRestoreException("DATABASE_IN_USE", refusal);
        }

        // The stores create their tables first, so the restore finds
        // every table of this server's schema.
        var sqlStore = _services.GetService<FileMetadataSqlStore>();
        // Each registered store creates its tables before the schema is read. Backup tables of
        // those stores then exist here and are restored rather than listed as missing. Each store
        // is optional.
        if (sqlStore is not null)
        {
            await sqlStore.InitializeAsync(ct).ConfigureAwait(false);
        }
        var mapiStore = _services.GetService<MapiSqlStore>();
        if (mapiStore is not null)
        {
            await mapiStore.InitializeAsync(ct).ConfigureAwait(false);
        }
        var deliveryStore = _services.GetService<DeliveryInsightStore>();
        if (deliveryStore is not null)
        {
            await deliveryStore.InitializeAsync(ct).ConfigureAwait(false);
        }
        var archiveStore = _services.GetService<ArchiveSourceStore>();
        if (archiveStore is not null)
        {
            await archiveStore.InitializeAsync(ct).ConfigureAwait(false);
        }

        await using var conn = await OpenConnectionAsync(ct).ConfigureAwait(false);
        // If anything throws before the commit, disposing the uncommitted transaction rolls it
        // back. The old rows then stay in place.
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        var schema = await TargetSchemaAsync(
                conn, tx, catalog.Database.Tables.Select(t => t.Name), ct)
            .ConfigureAwait(false);

        // Backup tables without a table of that name here, ignoring case, are not restored. They
        // are only named in the returned summary.
        var missing = catalog.Database.Tables
            .Where(t => !schema.ContainsKey(t.Name))
            .Select(t => t.Name)
            .ToList();
        // Sorting by ordinal first makes the order fixed on every engine before the foreign-key
        // sort on Postgres.
        var tables = schema.Keys.OrderBy(t => t, StringComparer.Ordinal).ToList();
        tables = await InsertOrderAsync(conn, tx, tables, ct).ConfigureAwait(false);

        // SQL Server: constraints are off while the tables are replaced
        // and checked again afterwards.
        if (_storage.Provider is StorageProviderType.SqlServer)
        {
            // SQL Server: NOCHECK is set on every table before the deletes, so neither deletes nor
            // inserts are blocked by foreign keys between the tables.
            foreach (var table in tables)
            {
                await ExecAsync(conn, tx,
                    "ALTER TABLE " + QuoteTable(table) + " NOCHECK CONSTRAINT ALL", ct)
                    .ConfigureAwait(false);
            }
        }
        // Deletes run in the reverse of the insert order. If the inserts go tenants, domains,
        // accounts, the deletes go accounts, domains, tenants, so child rows go before the rows
        // they reference.
        foreach (var table in tables.AsEnumerable().Reverse())
        {
            await ExecAsync(conn, tx, "DELETE FROM " + QuoteTable(table), ct)
                .ConfigureAwait(false);
        }

        long rows = 0;
        var skippedColumns = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var table in tables)
        {
            // The backup's own spelling of the table name is found ignoring case. It is passed for
            // reading the backup stream, while the database spelling is used for writing.
            var initialCount = rows;
            var chunkCount = await InsertTableAsync(
                conn, tx, s, catalog.Database.Tables
                    .First(x => string.Equals(x.Name, table, StringComparison.OrdinalIgnoreCase))
                    .Name, table, schema[table], skippedColumns, ct).ConfigureAwait(false);
            rows = initialCount + chunkCount;
        }

        if (_storage.Provider is StorageProviderType.SqlServer)
        {
            foreach (var table in tables)
            {
                await ExecAsync(conn, tx,
                    "ALTER TABLE " + QuoteTable(table) + " CHECK CONSTRAINT ALL", ct)
                    .ConfigureAwait(false);
            }
        }

        // A server's serial range must continue after the restored rows.
        if (_storage.Provider is StorageProviderType.Postgres)
        {
            // Runs inside the transaction before the commit, so the new sequence positions are
            // committed together with the rows.
            await ResetSequencesAsync(conn, tx, tables, ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
        // Example result: "12 table(s), 3400 row(s) restored from Postgres", possibly followed by
        // missing tables, at most 20 unknown columns and the snapshot directory.
        var primarySummary = $"{tables.Count} table(s), {rows} row(s) restored from "
                      + catalog.Database.Provider;
        if (missing.Count > 0)
        {
            primarySummary += "; not in this schema: " + string.Join(", ", missing);
        }
        if (skippedColumns.Count > 0)
        {
            primarySummary += "; columns unknown here: "
                              + string.Join(", ", skippedColumns.Take(20));
        }
        if (safety is not null)
        {
            primarySummary += "; the database before the restore is saved in " + safety;
        }
        _logger.LogWarning("Data restore from version {Version}: {Summary}",
            catalog.Id, primarySummary);

        // The search index is rebuilt for the restored data.
        var reindex = _services.GetService<SearchReindexService>();
        if (reindex is not null)
        {
            // The rebuild is requested only after the commit. The summary notes it only when the
            // reindex service is registered.
            reindex.RequestAsync($"data restore of version {catalog.Id}");
            primarySummary += "; search index rebuild started";
        }
        return primarySummary;
    }

    /// <summary>
    /// Writes every row of one table. The first element of the table's
    /// stream names the backup's columns; each following row runs one
    /// INSERT of the columns this schema has. Returns the rows written.
    /// </summary>
    private async Task<long> InsertTableAsync(
        DbConnection conn, DbTransaction tx, DataBackupRestoreSession s,
        string backupTable, string table,
        Dictionary<string, Type> columns, SortedSet<string> skippedColumns,
        CancellationToken ct)
    {
        // These values are set once, when the stream's first element (the column header) arrives.
        // They are then reused for every following row.
        long rows = 0;
        DbCommand? cmd = null;
        var hasIdentity = false;
        string[]? names = null;
        int[] kept = [];

        // Maps a backup column name to this schema's spelling by searching the keys ignoring case.
        // For example, backup "UserId" becomes "userid" when that is how the database lists it.
        string ColumnName(int i) => columns.Keys.First(
            k => string.Equals(k, names![i], StringComparison.OrdinalIgnoreCase));

        try
        {
            await foreach (var chunk in s.Reader.ReadTableAsync(
                               s.Catalog, backupTable, s.Keyring, ct).ConfigureAwait(false))
            {
                // Only the very first element of the stream is treated as the header. Every later
                // element is a candidate row.
                if (names is null)
                {
                    // The columns this schema has, in the backup's column order.
                    var cols = chunk.GetProperty("columns");
                    names = cols.EnumerateArray()
                        .Select(c => c.GetProperty("name").GetString() ?? string.Empty)
                        .ToArray();
                    // kept holds the backup positions of columns that exist here. For example,
                    // names [id, obsolete, name] with no "obsolete" column here give kept = [0,
                    // 2], and "table.obsolete" is added to skippedColumns.
                    kept = Enumerable.Range(0, names.Length)
                        .Where(i => columns.ContainsKey(names[i])).ToArray();
                    foreach (var missing in names.Where(n => !columns.ContainsKey(n)))
                    {
                        skippedColumns.Add($"{table}.{missing}");
                    }
                    // No column of the backup exists here: nothing to insert.
                    if (kept.Length == 0)
                    {
                        // Returns before any command is built or any row is read. The table stays
                        // empty after the earlier delete.
                        return 0;
                    }
                    // SQL Server: insert rows carrying identity values.
                    if (_storage.Provider is StorageProviderType.SqlServer)
                    {
                        // Checked once per table and only on SQL Server; the other engines take
                        // explicit key values without a setting.
                        hasIdentity = await HasIdentityAsync(conn, tx, table, ct).ConfigureAwait(false);
                    }
                    if (hasIdentity)
                    {
                        // SQL Server allows this setting on one table per session at a time. It is
                        // therefore switched on per table and switched off again once that table's
                        // rows are done.
                        await ExecAsync(conn, tx,
                            $"SET IDENTITY_INSERT {QuoteTable(table)} ON", ct)
                            .ConfigureAwait(false);
                    }
                    // A single command is built once per table and reused for every row; only the
                    // parameter values change. With kept = [0, 2] the text is INSERT INTO "t"
                    // ("id", "name") VALUES (@p0, @p1), and SQLite uses $p0 and $p1 instead.
                    cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandTimeout = 0;
                    var prefix = _storage.Provider is StorageProviderType.Sqlite ? "$p" : "@p";
                    cmd.CommandText =
                        $"INSERT INTO {QuoteTable(table)} "
                        + $"({string.Join(", ", kept.Select(i => Quote(ColumnName(i))))}) "
                        + "VALUES (" + string.Join(", ", kept.Select(
                            (i, j) => ValueExpression(table, ColumnName(i), columns[ColumnName(i)], prefix + j)))
                        + ")";
                    // Parameter j is bound to backup position kept[j], so parameter order matches
                    // the column list of the INSERT.
                    for (var j = 0; j < kept.Length; j++)
                    {
                        var p = cmd.CreateParameter();
                        p.ParameterName = prefix + j;
                        cmd.Parameters.Add(p);
                    }
                    continue;
                }
                // Elements after the header that are not JSON arrays are passed over without error
                // and are not counted as rows.
                if (chunk.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                var values = chunk.EnumerateArray().ToArray();
                // A row shorter than the header gets DBNull for its missing cells. For example,
                // values of length 2 with kept position 2 bind DBNull.
                for (var i = 0; i < kept.Length; i++)
                {
                    var source = kept[i];
                    var type = columns[names[source]];
                    cmd!.Parameters[i].Value = source < values.Length
                        ? ToParameter(values[source], type)
                        : DBNull.Value;
                }
                // One INSERT per row. A conversion or insert error propagates and rolls back the
                // whole database restore.
                await cmd!.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                rows++;
            }
        }
        finally
        {
            // The command is disposed on every exit path: normal end, early return and exception.
            if (cmd is not null)
            {
                await cmd.DisposeAsync().ConfigureAwait(false);
            }
        }
        // Runs only after the stream has been read to its end, so that the next table can switch
        // identity insert on.
        if (hasIdentity)
        {
            await ExecAsync(conn, tx,
                $"SET IDENTITY_INSERT {QuoteTable(table)} OFF", ct).ConfigureAwait(false);
        }
        return rows;
    }

    /// <summary>
    /// Counts identity columns of dbo.table through OBJECT_ID. Any count above zero means identity
    /// insert must be switched on.
    /// </summary>
    private static async Task<bool> HasIdentityAsync(
        DbConnection conn, DbTransaction tx, string table, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            $"SELECT COUNT(*) FROM sys.identity_columns WHERE object_id = OBJECT_ID({SqlLiteral("dbo." + table)})";
        var value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    private async Task ResetSequencesAsync(
        DbConnection conn, DbTransaction tx, List<string> tables, CancellationToken ct)
    {
        // Collects the columns of the current schema that draw from a sequence (nextval default)
        // or are identity columns. Only columns of restored tables are kept, compared ignoring
        // case.
        var serial = new List<(string Table, string Column)>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText =
                """
                SELECT table_name, column_name FROM information_schema.columns
                WHERE table_schema = current_schema()
                  AND (column_default LIKE 'nextval(%' OR is_identity = 'YES')
                """;
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                var t = r.GetString(0);
                if (tables.Contains(t, StringComparer.OrdinalIgnoreCase))
                {
                    serial.Add((t, r.GetString(1)));
                }
            }
        }
        foreach (var (table, column) in serial)
        {
            // With is_called false, setval makes the next value exactly MAX + 1. For example,
            // MAX(id) = 41 gives 42 as the next value, and an empty table gives 1. The table name
            // is quoted as an identifier first and then passed as a string literal.
            await ExecAsync(conn, tx,
                $"SELECT setval(pg_get_serial_sequence({SqlLiteral(Quote(table))}, "
                + $"{SqlLiteral(column)}), COALESCE((SELECT MAX({Quote(column)}) FROM {Quote(table)}), 0) + 1, false)",
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The database value of one JSON cell for a column of the given CLR
    /// type; a <c>{"b64":...}</c> object carries bytes.
    /// </summary>
    public static object? ToParameter(JsonElement v, Type target)
    {
        // JSON null becomes DBNull for every column type.
        if (v.ValueKind == JsonValueKind.Null)
        {
            return DBNull.Value;
        }
        // An object with a "b64" property always becomes a byte array, whatever the column type. A
        // null "b64" string gives an empty array.
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("b64", out var b64))
        {
            return Convert.FromBase64String(b64.GetString() ?? string.Empty);
        }
        // SQLite columns have no CLR type here. Strings stay strings, true and false become 1L and
        // 0L, and integral numbers become long; other numbers become double, and arrays or objects
        // become their raw JSON text. For example, 7 gives 7L and 2.5 gives 2.5.
        if (target == typeof(object))
        {
            // A column of unknown type (SQLite): the value keeps its own
            // JSON kind.
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                JsonValueKind.Number => v.TryGetInt64(out var n) ? n : v.GetDouble(),
                _ => v.GetRawText(),
            };
        }
        // A JSON string gives its content, and any other kind gives its raw text. For example, the
        // number 12.50 gives "12.50", which keeps its scale for the decimal branch below.
        var text = v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();
        var inv = CultureInfo.InvariantCulture;
        if (target == typeof(string)) return text;
        if (target == typeof(Guid)) return Guid.Parse(text);
        // A bool arrives as a JSON boolean or as its text form.
        if (target == typeof(bool)) return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => text == "1" || text == "true" || text == "True",
        };
        // Parsing uses the invariant culture. Text that does not parse throws, which aborts the
        // row and rolls back the whole database restore.
        if (target == typeof(long)) return long.Parse(text, inv);
        if (target == typeof(int)) return int.Parse(text, inv);
        if (target == typeof(short)) return short.Parse(text, inv);
        if (target == typeof(byte)) return byte.Parse(text, inv);
        if (target == typeof(double)) return double.Parse(text, inv);
        if (target == typeof(float)) return float.Parse(text, inv);
        // A decimal keeps the scale it was written with ("12.50").
        if (target == typeof(decimal)) return decimal.Parse(text, NumberStyles.Float, inv);
        // Text without an offset is taken as UTC. For example, 10:00 with +02:00 keeps that offset
        // here, while the DateTime branch below turns it into 08:00 UTC.
        if (target == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(text, inv, DateTimeStyles.AssumeUniversal);
        if (target == typeof(DateTime))
            return DateTimeOffset.Parse(text, inv, DateTimeStyles.AssumeUniversal).UtcDateTime;
        if (target == typeof(TimeSpan)) return TimeSpan.Parse(text, inv);
        // For a byte[] column, text that is not in the {"b64":...} object form is decoded as
        // Base64.
        if (target == typeof(byte[])) return Convert.FromBase64String(text);
        // Each element is converted recursively with the element type. A DBNull element is stored
        // as null in the new array.
        if (target.IsArray && v.ValueKind == JsonValueKind.Array)
        {
            // An array column: every element converted to the element type.
            var element = target.GetElementType()!;
            var items = v.EnumerateArray().Select(x => ToParameter(x, element)).ToArray();
            var arr = Array.CreateInstance(element, items.Length);
            for (var i = 0; i < items.Length; i++)
            {
                arr.SetValue(items[i] is DBNull ? null : items[i], i);
            }
            return arr;
        }
        // Any other CLR type gets the text as it is and leaves the conversion to the database
        // provider.
        return text;
    }

    /// <summary>
    /// A state file the restore may place under the data directory: a
    /// .json file at the top level or under secureshare/, every part made
    /// of ASCII letters, digits, '-', '.' and '_', and never "." or "..".
    /// </summary>
    internal static bool IsSafeStateFile(string rel)
    {
        // Examples: "settings.json" and "secureshare/a.json" pass. "other/a.json", "a/b/c.json",
        // "x.txt" and "secureshare/../x.json" are rejected. Backslashes are not among the allowed
        // characters, so Windows-style separators fail as well.
        var parts = rel.Split('/');
        if (parts.Length is < 1 or > 2)
        {
            return false;
        }
        if (parts.Length == 2 && parts[0] != "secureshare")
        {
            return false;
        }
        if (!rel.EndsWith(".json", StringComparison.Ordinal))
        {
            return false;
        }
        return parts.All(p => p.Length > 0 && p != "." && p != ".."
                              && p.All(c => char.IsAsciiLetterOrDigit(c)
                                            || c is '-' or '.' or '_'));
    }

    /// <summary>
    /// Stages the state files of the version under the data directory
    /// (restore-pending); they are put in place at the next start by
    /// <see cref="ApplyPendingFiles"/>.
    /// </summary>
    private async Task<string> StageFilesAsync(
        DataBackupRestoreSession s, CancellationToken ct)
    {
        // An earlier staging directory is deleted first. The staged set then holds only the files
        // of this version.
        var dir = PendingDir(_storage.DataDirectory);
        var filesDir = Path.Combine(dir, UnitFiles);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        Directory.CreateDirectory(filesDir);
        var staged = new List<string>();
        foreach (var f in s.Catalog.Files)
        {
            // Names that fail the check are logged and left out of the staged list, so
            // ApplyPendingFiles never sees them.
            if (!IsSafeStateFile(f.Path))
            {
                _logger.LogWarning(
                    "Data restore: file {Path} of the backup is not a known state file name; skipped",
                    f.Path);
                continue;
            }
            // Reading or verification that fails throws before pending.json is written. Without
            // that marker, ApplyPendingFiles places nothing from a partial staging.
            var bytes = await ReadVersionFileAsync(s, f.File, f.PlainSha256, ct)
                .ConfigureAwait(false);
            var target = Path.Combine(
                filesDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, bytes, ct).ConfigureAwait(false);
            staged.Add(f.Path);
        }
        // The marker is written last and lists only the files that were actually staged, together
        // with the version id and the staging time.
        await File.WriteAllTextAsync(Path.Combine(dir, "pending.json"),
            JsonSerializer.Serialize(
                new PendingFiles(s.Catalog.Id, DateTimeOffset.UtcNow, staged), Json), ct)
            .ConfigureAwait(false);
        return $"{staged.Count} state file(s) staged; they are put in place at the next start";
    }

    /// <summary>
    /// One file of the version, decrypted, checked against its SHA-256 in
    /// the catalog (when it has one) and unpacked when it was gzipped.
    /// </summary>
    internal static async Task<byte[]> ReadVersionFileAsync(
        DataBackupRestoreSession s, string relativeFile, string plainSha256,
        CancellationToken ct)
    {
        // The object key is the version's prefix joined with the checked relative file name from
        // the catalog entry.
        var key = DataBackupFormat.VersionPrefix(s.Catalog.Id)
                  + BackupTargetStores.CheckKey(relativeFile);
        await using var dec = await s.Reader.OpenDecryptedAsync(key, s.Keyring, ct)
                                  .ConfigureAwait(false)
                              ?? throw new InvalidDataException("File missing on the target: " + key);
        using var ms = new MemoryStream();
        await dec.CopyToAsync(ms, ct).ConfigureAwait(false);
        var bytes = ms.ToArray();
        // The hash covers the decrypted bytes before any gunzip. An empty hash in the catalog
        // skips the check.
        if (plainSha256.Length > 0
            && Convert.ToHexStringLower(SHA256.HashData(bytes)) != plainSha256)
        {
            throw new InvalidDataException(key + " does not match its SHA-256 in the catalog.");
        }
        // The envelope header says whether the decrypted content is gzip. Only then is it unpacked
        // into a second buffer.
        if (!dec.EnvelopeHeader.Gzip)
        {
            return bytes;
        }
        await using var gz = new System.IO.Compression.GZipStream(
            new MemoryStream(bytes), System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        await gz.CopyToAsync(output, ct).ConfigureAwait(false);
        return output.ToArray();
    }

    /// <summary>
    /// Places the state files staged by a data restore into the data
    /// directory and removes the staging directory; returns how many were
    /// placed. Runs at start-up, before the stores are opened. When placing
    /// fails, the staged files stay for the next start.
    /// </summary>
    public static int ApplyPendingFiles(string dataDirectory, ILogger? logger = null)
    {
        var pending = PendingDir(dataDirectory);
        var marker = Path.Combine(pending, "pending.json");
        // Without the marker nothing is placed, and any staging directory present is left
        // untouched.
        if (!File.Exists(marker))
        {
            return 0;
        }
        var placed = 0;
        try
        {
            var info = JsonSerializer.Deserialize<PendingFiles>(
                File.ReadAllText(marker), Json);
            // Files that a pending configuration restore puts back are
            // left to it.
            var restoredByDatabase = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A pending configuration restore lists its files under "files" or "Files". Property
            // lookup here is case-sensitive, which is why both spellings are tried. Those names
            // are left to the configuration restore.
            var databaseNotice = Path.Combine(dataDirectory, "config-backup",
                "pending-restore", "pending.json");
            if (File.Exists(databaseNotice))
            {
                using var notice = JsonDocument.Parse(File.ReadAllText(databaseNotice));
                if (notice.RootElement.TryGetProperty(UnitFiles, out var done)
                    || notice.RootElement.TryGetProperty("Files", out done))
                {
                    foreach (var item in done.EnumerateArray())
                    {
                        restoredByDatabase.Add(item.GetString() ?? string.Empty);
                    }
                }
            }
            foreach (var rel in info?.Files ?? [])
            {
                // The list comes from JSON in the backup; every staged name
                // is verified before it is joined with a trusted directory.
                if (!IsSafeStateFile(rel) || restoredByDatabase.Contains(rel))
                {
                    continue;
                }
                var staged = Path.Combine(
                    pending, UnitFiles, rel.Replace('/', Path.DirectorySeparatorChar));
                // A name listed in the marker without a staged file is passed over and does not
                // count toward the placed files.
                if (!File.Exists(staged))
                {
                    continue;
                }
                var target = Path.Combine(
                    dataDirectory, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The file is copied next to the target and then moved over it with overwrite. If
                // the copy fails, the existing target file is still intact.
                File.Copy(staged, target + ".restore-tmp", true);
                File.Move(target + ".restore-tmp", target, true);
                placed++;
            }
            logger?.LogWarning(
                "Data restore: {Count} state file(s) from data backup version {Version} applied at start-up",
                placed, info?.VersionId);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // On these errors the staging stays for the next start and the count so far is
            // returned. Files already placed stay placed, and other exception types propagate.
            logger?.LogError(ex,
                "Applying the state files of the data restore failed; they stay in {Dir}",
                pending);
            return placed;
        }
        // The staging directory is removed only after every listed file has been handled without
        // error.
        Directory.Delete(pending, true);
        return placed;
    }

    private async Task<string> RestoreArchiveAsync(
        DataBackupRestoreSession s, CancellationToken ct)
    {
        // The decrypted archive manifest is required. Without it the unit throws before any blob
        // is checked.
        var manifest = await s.Reader.ReadArchiveManifestAsync(s.Catalog, s.Keyring, ct)
                          .ConfigureAwait(false)
                       ?? throw new InvalidDataException("The archive manifest is missing on the target.");
        var blobs = _services.GetRequiredService<IBlobStore>();
        // Blobs that the catalog records as missing at the source or skipped as corrupt are not
        // expected in the blob store. They are neither checked nor locked.
        var gone = new HashSet<string>(
            s.Catalog.Blobs.MissingAtSource.Concat(s.Catalog.Blobs.SkippedCorrupt),
            StringComparer.OrdinalIgnoreCase);
        // Every archived blob must be in the blob store: it is verified by
        // its SHA-256, then its retention lock and legal hold are applied.
        var verified = 0;
        var locked = 0;
        var bad = new List<string>();
        foreach (var b in manifest.Blobs)
        {
            ct.ThrowIfCancellationRequested();
            var sha = b.Sha256.ToLowerInvariant();
            // Only blobs found in the store with the right SHA-256 go on to have their locks and
            // holds applied. A missing or differing blob is listed by its first 12 hex digits and
            // skipped.
            if (gone.Contains(sha))
            {
                continue;
            }
            await using (var stream = await blobs.OpenReadAsync(sha, ct).ConfigureAwait(false))
            {
                if (stream is null)
                {
                    bad.Add(sha[..12] + " missing");
                    continue;
                }
                if (Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)
                        .ConfigureAwait(false)) != sha)
                {
                    bad.Add(sha[..12] + " differs");
                    continue;
                }
                verified++;
            }
            // A retention lock is applied only for a non-zero lock mode with a parseable retention
            // date that is still in the future. Text without an offset is read as UTC.
            if (b.LockMode != 0
                && DateTimeOffset.TryParse(b.RetainUntilUtc, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal, out var until)
                && until > DateTimeOffset.UtcNow)
            {
                await blobs.ExtendRetentionAsync(sha, (BlobLockMode)b.LockMode, until, ct)
                    .ConfigureAwait(false);
                locked++;
            }
            if (b.LegalHold)
            {
                await blobs.SetLegalHoldAsync(sha, true, ct).ConfigureAwait(false);
            }
        }
        // Every blob is checked before this throw, so locks and holds of the intact blobs are
        // already applied. The message names at most 10 failures.
        if (bad.Count > 0)
        {
            throw new InvalidDataException(
                $"{bad.Count} archived blob(s) are not intact after the restore: "
                + string.Join(", ", bad.Take(10)));
        }
        return $"{verified} archived blob(s) verified by SHA-256 ({manifest.Messages.Count} archived message(s)), "
               + $"{locked} retention lock(s) and {manifest.Blobs.Count(b => b.LegalHold)} legal hold(s) applied";
    }

    /// <summary>
    /// What the documentation of the running server says about the data
    /// backup: every enabled schedule with its destination, the targets
    /// and their retention, the encryption, the verification and the
    /// moments of the last run and the last verification. The target
    /// locations are left out when a tenant scope is given. Null without
    /// the backup service or without any target.
    /// </summary>
    public ConfigBackup.DataBackupDocumentationInfo? Describe(Guid? tenantScope, bool english)
    {
        // Returns null without the backup service, and also when no target is configured.
        var service = _services.GetService<DataBackupService>();
        if (service is null)
        {
            return null;
        }
        var settings = service.Settings;
        if (settings.Targets.Count == 0)
        {
            // No target configured: nothing to document.
            return null;
        }
        var targetName = settings.Targets.ToDictionary(t => t.Id, t => t.Name);
        // Picks the German text (first argument) or the English text (second argument).
        string En(string de, string en) => english ? en : de;
        // "hourly" and "weekly" are named; any other frequency reads as daily. For example, a
        // daily schedule with Hour 3 and Minute 5 gives "daily 03:05".
        string Moment(DataBackupSchedule s) => s.Frequency switch
        {
            "hourly" => En($"stündlich zur Minute {s.Minute:D2}",
                $"hourly at minute {s.Minute:D2}"),
            "weekly" => En($"wöchentlich {s.DayOfWeek} {s.Hour:D2}:{s.Minute:D2}",
                $"weekly {s.DayOfWeek} {s.Hour:D2}:{s.Minute:D2}"),
            _ => En($"täglich {s.Hour:D2}:{s.Minute:D2}",
                $"daily {s.Hour:D2}:{s.Minute:D2}"),
        };
        string Scope(DataBackupScope sc) => sc.Kind switch
        {
            "domains" => En("Domains ", "domains ")
                         + string.Join(", ", sc.Domains),
            "mailboxes" => En("Postfächer ", "mailboxes ")
                           + string.Join(", ", sc.Mailboxes),
            _ => En("ganzer Server", "whole server"),
        };
        // Only enabled schedules are listed. A schedule without a target id, or with an id that
        // matches no target, shows "(first target)".
        var schedules = settings.Schedules.Where(s => s.Enabled).Select(s =>
            $"{s.Name}: {Moment(s)}, {(s.Type == "full" ? En("voll", "full") : En("inkrementell", "incremental"))}, "
            + $"{Scope(s.Scope)} {En("nach", "to")} "
            + (s.TargetId is { } tid && targetName.TryGetValue(tid, out var n)
                ? n : En("(erstes Ziel)", "(first target)")))
            .ToList();
        var destinations = settings.Targets.Select(t =>
        {
            var kind = t.Kind == "s3"
                ? "S3"
                : En("Verzeichnis/SMB", "directory/SMB");
            // With a tenant scope the location text is left out, and only the name, kind and lock
            // setting remain.
            var where = tenantScope is null ? " `" + DataBackupService.DescribeTarget(t) + "`" : string.Empty;
            // The Object Lock text appears only for S3 targets whose lock mode is not None.
            var lockText = t.Kind == "s3"
                           && t.ObjectLockMode != BlobLockMode.None
                ? $", Object Lock {t.ObjectLockMode} {t.ObjectLockDays} {En("Tage", "days")}"
                : string.Empty;
            return $"{t.Name} ({kind}{lockText}){where}";
        }).ToList();
        // One line per target with its five retention counts, joined with "<br>" into a single
        // string.
        var retention = string.Join("<br>", settings.Targets.Select(t =>
            $"{t.Name}: {En("die letzten", "the last")} {t.Retention.KeepLast}, {En("je Stunde", "per hour")} {t.Retention.KeepHourly}, "
            + $"{En("je Tag", "per day")} {t.Retention.KeepDaily}, {En("je Woche", "per week")} {t.Retention.KeepWeekly}, "
            + $"{En("je Monat", "per month")} {t.Retention.KeepMonthly}"));
        var encryption = En(
            "AES-256-GCM (NXB1, 1 MiB-Blöcke, an den Objektnamen gebunden), je Lauf ein Datenschlüssel, verpackt "
            + "für den Sicherungsschlüssel (ECDH P-256); dessen privater Teil ist nur mit Passphrase oder "
            + "Wiederherstellungsschlüssel zu öffnen (PBKDF2-SHA256, 600.000 Runden), der Server selbst kann "
            + "Sicherungen nicht lesen; Kataloge mit Ed25519 signiert",
            "AES-256-GCM (NXB1, 1 MiB chunks bound to the object name), one data key per run wrapped "
            + "for the backup key (ECDH P-256); its private part opens only with the passphrase or "
            + "recovery key (PBKDF2-SHA256, 600,000 rounds), the server itself cannot read backups; "
            + "catalogs signed with Ed25519");
        var status = service.Status;
        // Takes the newest verification by time. Its result is appended to the verification text
        // only when one exists.
        var latestVerification = status.Verifications
            .OrderByDescending(v => v.AtUtc).FirstOrDefault();
        var verification = En(
            $"automatisch alle {settings.VerifyEveryHours} Stunden: Hashes, Schlüsseldateien, "
            + $"Katalogsignatur und eine Stichprobe von {settings.VerifySampleSize} Blobs; mit Passphrase zusätzlich "
            + "Entschlüsselung",
            $"automatic every {settings.VerifyEveryHours} hours: hashes, key files, catalog signature and a "
            + $"sample of {settings.VerifySampleSize} blobs; with the passphrase also decryption")
            + (latestVerification is null ? string.Empty
                : En("; letzter Prüflauf " + (latestVerification.Ok ? "ohne Befund" : "mit Befund"),
                    "; last run " + (latestVerification.Ok ? "passed" : "found problems")));
        // The last run is the newest by completion time among runs whose status is "ok" or
        // "warning".
        var lastRun = status.Runs.Where(r => r.Status is "ok" or "warning")
            .OrderByDescending(r => r.CompletedUtc).FirstOrDefault();
        return new ConfigBackup.DataBackupDocumentationInfo(schedules,
            destinations, retention, encryption, verification,
            lastRun?.CompletedUtc, latestVerification?.AtUtc);
    }

    /// <summary>The marker of staged state files (restore-pending/pending.json).</summary>
    private sealed record PendingFiles(
        string VersionId, DateTimeOffset StagedUtc, List<string> Files);
}
