namespace Evribex.Storage.Sqlite;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;

/// <summary>
/// Process-wide SQLite connection policy: one <see cref="SemaphoreSlim"/> per
/// database path to serialize writers within a process, plus pragma setup for
/// every new pooled connection.
/// </summary>
/// <remarks>
/// Write locks are keyed by the normalized full path, and the WAL pragmas are
/// verified on open, rechecked at most once per interval while the database
/// file keeps its identity.
/// </remarks>
internal static class SqliteConnectionManager
{
    /// <summary>
    /// Semaphores are never removed, so there is one per distinct normalized path for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriteLocks =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, WalPathState> WalStates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keyed by the native handle so entries disappear once a handle is collected. The value only
    /// marks presence.
    /// </summary>
    private static readonly ConditionalWeakTable<object, object> ConfiguredHandles = new();
    private static readonly object ConfiguredMarker = new();

    // Minimum interval between on-disk WAL checks for an already-initialized path.
    private const long WalStatCheckIntervalMs = 60_000L;

    // Per-connection page cache size in KiB, applied as a negative cache_size pragma.
    private static int s_defaultCacheSizeKb = 4096;

    /// <summary>Page cache size in KiB for newly configured connections, clamped to 512..65536.</summary>
    public static int DefaultCacheSizeKb
    {
        get => Volatile.Read(ref s_defaultCacheSizeKb);
        // For example, 100 becomes 512 and 100000 becomes 65536. Only connections configured after
        // the change pick up the new value.
        set => Volatile.Write(ref s_defaultCacheSizeKb, Math.Clamp(value, 512, 65536));
    }

    /// <summary>
    /// The dictionaries compare case-insensitively, so spellings of the same full path that differ
    /// only in case share a lock and WAL state.
    /// </summary>
    public static string NormalizePath(string dbPath)
        => Path.GetFullPath(dbPath);

    // Forces the next open of this path to re-verify the WAL pragmas.
    public static void InvalidatePath(string dbPath)
    {
        var normalized = NormalizePath(dbPath);
        if (WalStates.TryGetValue(normalized, out var walState))
        {
            // Zeroing the timestamp also marks the periodic recheck as due.
            walState.WalInitialized = false;
            Interlocked.Exchange(ref walState.LastStatCheckTicks, 0);
        }
    }

    // Per-path state for the WAL-consistency check.
    // WalInitialized: this process has applied journal_mode=WAL for this path.
    // CreationTicks: creation time of the database file we verified against; 0 means "no file".
    // LastStatCheckTicks: Environment.TickCount64 of the last on-disk check; throttles the
    // fast path so steady-state pooled connections do not pay a syscall on every open.
    // InitLock: serializes the slow path.
    private sealed class WalPathState
    {
        public volatile bool WalInitialized;
        public long CreationTicks;
        public long LastStatCheckTicks;
        public readonly SemaphoreSlim InitLock = new(1, 1);
    }

    public static string BuildConnectionString(string dbPath)
    {
        var fullPath = NormalizePath(dbPath);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            Pooling = true,
            ForeignKeys = true,
            DefaultTimeout = 5
        };
        return builder.ToString();
    }

    // Process-wide write gate. Writers in the same process serialize on this semaphore so SQLite
    // never sees two concurrent writers within one process. It does not coordinate across processes.
    public static SemaphoreSlim GetWriteLock(string dbPath)
        => WriteLocks.GetOrAdd(NormalizePath(dbPath), static _ => new SemaphoreSlim(1, 1));

    public static Task<SqliteConnection> OpenAsync(string dbPath, CancellationToken ct)
    {
        var fullPath = NormalizePath(dbPath);
        var connString = BuildConnectionString(fullPath);
        return OpenAsync(fullPath, connString, ct);
    }

    public static async Task<SqliteConnection> OpenAsync(string fullPath, string connectionString, CancellationToken ct)
    {
        var walState = WalStates.GetOrAdd(fullPath, static _ => new WalPathState());

        if (!walState.WalInitialized)
        {
            // Runs only until WAL is initialized. It creates the parent folder so ReadWriteCreate
            // can create the file.
            var directoryPath = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        var connection = new SqliteConnection(connectionString);
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);

            // Pooled connections reuse their native handle; remember which handles
            // already got the per-connection pragma batch.
            var newlyConfigured = false;
            var handle = connection.Handle;
            var alreadyConfigured = handle is not null && ConfiguredHandles.TryGetValue(handle, out _);
            if (!alreadyConfigured)
            {
                newlyConfigured = true;
                // busy_timeout goes first so the following pragmas already retry on
                // SQLITE_BUSY; cache_size is negative, i.e. in KiB.
                var cacheSizeKb = DefaultCacheSizeKb;
                await using (var pragmaCmd = connection.CreateCommand())
                {
                    pragmaCmd.CommandText =
                        "PRAGMA busy_timeout = 5000;\n" +
                        "PRAGMA synchronous = NORMAL;\n" +
                        "PRAGMA temp_store = MEMORY;\n" +
                        $"PRAGMA cache_size = -{cacheSizeKb};";
                    await pragmaCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                if (handle is not null)
                {
                    ConfiguredHandles.AddOrUpdate(handle, ConfiguredMarker);
                }
            }

            // Both operands are plain bools, so the non-short-circuit | gives the same result as
            // ||.
            var needsCheck = !walState.WalInitialized | newlyConfigured;
            if (!needsCheck)
            {
                var now = Environment.TickCount64;
                var lastCheck = Interlocked.Read(ref walState.LastStatCheckTicks);
                // The compare-exchange lets only one concurrent opener claim the periodic recheck.
                // The others take the fast return.
                if (now - lastCheck >= WalStatCheckIntervalMs
                    && Interlocked.CompareExchange(ref walState.LastStatCheckTicks, now, lastCheck) == lastCheck)
                {
                    needsCheck = true;
                }
            }

            if (!needsCheck)
            {
                return connection;
            }

            // Slow path: re-apply the WAL pragmas unless this path is initialized and the
            // database file still has the creation time we verified against.
            var dbFile = new FileInfo(fullPath);
            var creationTicks = dbFile.Exists && dbFile.Length > 0 ? dbFile.CreationTimeUtc.Ticks : 0L;
            if (!(walState.WalInitialized
                  && creationTicks != 0
                  && Volatile.Read(ref walState.CreationTicks) == creationTicks))
            {
                await walState.InitLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Re-read under the lock, because another opener may have finished
                    // initialization while this one waited.
                    dbFile.Refresh();
                    creationTicks = dbFile.Exists && dbFile.Length > 0 ? dbFile.CreationTimeUtc.Ticks : 0L;
                    if (!(walState.WalInitialized
                          && creationTicks != 0
                          && Volatile.Read(ref walState.CreationTicks) == creationTicks))
                    {
                        await using (var walCmd = connection.CreateCommand())
                        {
                            walCmd.CommandText =
                                "PRAGMA journal_mode = WAL;\n" +
                                "PRAGMA journal_size_limit = 67108864;\n" +
                                "PRAGMA synchronous = NORMAL;";
                            await walCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                            dbFile.Refresh();
                            Volatile.Write(ref walState.CreationTicks, dbFile.Exists ? dbFile.CreationTimeUtc.Ticks : 0L);
                            walState.WalInitialized = true;
                        }
                    }
                }
                finally
                {
                    walState.InitLock.Release();
                }
            }

            // Stamped after any check so the next periodic recheck waits a full interval.
            Interlocked.Exchange(ref walState.LastStatCheckTicks, Environment.TickCount64);
            return connection;
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, disposes the connection. Capture().Throw()
            // keeps the original stack, and the following throw only satisfies the compiler.
            await connection.DisposeAsync().ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
    }
}
