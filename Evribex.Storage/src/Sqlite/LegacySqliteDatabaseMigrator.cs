namespace Evribex.Storage.Sqlite;

using Microsoft.Data.Sqlite;

/// <summary>
/// One-time takeover of the legacy SharpMailserver SQLite database
/// (<c>sharpmail.db</c>) as evribex.db, run before any pool or connection
/// touches the file.
/// </summary>
/// <remarks>
/// <para>The source's write-ahead log is checkpointed first (<c>PRAGMA
/// busy_timeout = 10000; PRAGMA wal_checkpoint(TRUNCATE);</c>) and the result
/// asserted not busy, so every committed write is merged into the single main
/// file before it is copied. If a non-empty <c>-wal</c> sidecar remains, the
/// migration fails rather than copy just the main file and lose data.</para>
/// <para>The source file is left in place as a backup, and a marker file
/// records the migration.</para>
/// </remarks>
public static class LegacySqliteDatabaseMigrator
{
    public const string DatabaseFileName = "evribex.db";
    public const string LegacyDatabaseFileName = "sharpmail.db";
    public const string MarkerFileName = "evribex.db.migrated-from-sharpmail.txt";

    /// <summary>
    /// If <paramref name="dataDir"/> holds a legacy sharpmail.db and no
    /// evribex.db, checkpoint the source and copy it to evribex.db.
    /// No-ops when the target already exists or no source exists.
    /// </summary>
    public static bool MigrateIfNeeded(string dataDir)
    {
        var target = Path.Combine(dataDir, DatabaseFileName);
        var source = Path.Combine(dataDir, LegacyDatabaseFileName);

        // An existing target always wins, even when the source is still present. Deleting
        // evribex.db would make the takeover run again.
        if (File.Exists(target) || !File.Exists(source))
        {
            return false;
        }

        // Checkpoint the source's WAL into its main file before copying.
        // Without this the copy would carry only the main file and drop
        // committed frames still held in the write-ahead log.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        // Pooling is off so disposing the connection really closes the file before it is copied.
        using (var checkpoint = new SqliteConnection(builder.ToString()))
        {
            checkpoint.Open();
            using (var configure = checkpoint.CreateCommand())
            {
                // Waits up to 10 seconds on locks held by other connections before the checkpoint
                // gives up as busy.
                configure.CommandText = "PRAGMA busy_timeout = 10000;";
                configure.ExecuteNonQuery();
            }
            using (var probe = checkpoint.CreateCommand())
            {
                probe.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                using var reader = probe.ExecuteReader();
                // The first column is the busy flag. Any non-zero value means the checkpoint could
                // not finish.
                if (reader.Read() && reader.GetInt64(0) != 0)
                {
                    throw new InvalidOperationException(
                        $"Cannot take over '{source}': the database is in use (WAL checkpoint busy). " +
                        "Stop the SharpMailserver service and start evribex again.");
                }
            }
        }

        // Checked after the checkpoint connection is closed. A completed TRUNCATE checkpoint
        // leaves this file empty or absent.
        var walPath = source + "-wal";
        if (File.Exists(walPath) && new FileInfo(walPath).Length > 0)
        {
            // A non-empty WAL sidecar means the checkpoint did not merge every
            // committed frame into the main file, so a single-file copy would
            // silently drop it.
            throw new InvalidOperationException(
                $"Cannot take over '{source}': its write-ahead log could not be checkpointed. " +
                "Stop the SharpMailserver service and start evribex again.");
        }

        // File.Copy then File.Move: never leave a truncated evribex.db behind
        // on a crash mid-copy.
        var staging = target + ".migrating";
        // Overwrite replaces a staging file left over from an earlier interrupted run.
        File.Copy(source, staging, overwrite: true);
        // Move does not overwrite, so it throws if evribex.db appeared since the existence check.
        File.Move(staging, target);

        // The marker is written after the move. A crash in between leaves evribex.db without a
        // marker, and later runs no-op because the target exists.
        File.WriteAllLines(Path.Combine(dataDir, MarkerFileName), new[]
        {
            $"Migrated (UTC): {DateTime.UtcNow:u}",
            "Source:         " + source,
            "Target:         " + target,
            $"Size (bytes):   {new FileInfo(target).Length}",
            "The source file is kept as a backup (same content; its write-ahead log was " +
            "checkpointed into it) and can be deleted once evribex runs correctly."
        });
        // True only when a copy was actually made.
        return true;
    }
}
