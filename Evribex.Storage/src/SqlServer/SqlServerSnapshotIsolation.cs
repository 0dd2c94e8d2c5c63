namespace Evribex.Storage.SqlServer;

using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;

/// <summary>
/// Ensures the mail database has <c>ALLOW_SNAPSHOT_ISOLATION</c> ON, which
/// snapshot-isolated reads depend on.
/// </summary>
/// <remarks>
/// <para>The option is off by default. Failures to enable it are captured in the
/// returned <see cref="Status"/> and remembered per server/database.</para>
/// </remarks>
public static class SqlServerSnapshotIsolation
{
    /// <summary>Outcome last observed for a connection string.</summary>
    public sealed record Status(string Database, bool Enabled, bool ChangedNow, string? Error);

    /// <summary>
    /// One entry per server and database, shared by every login that reaches the same pair. Keys
    /// compare case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Status> Last =
        new(StringComparer.OrdinalIgnoreCase);

    private static string Key(string connectionString)
    {
        // Host/Database identify the SQL server, not the login.
        var builder = new SqlConnectionStringBuilder(connectionString);
        // For example, "Data Source=sql1;Initial Catalog=Mail" gives the key "sql1|Mail". A
        // missing part becomes an empty segment.
        return (builder.DataSource ?? "") + "|" + (builder.InitialCatalog ?? "");
    }

    /// <summary>
    /// <c>ALTER DATABASE [db] SET ALLOW_SNAPSHOT_ISOLATION ON;</c> with the
    /// database name bracket-escaped.
    /// </summary>
    public static string EnableStatement(string database)
        => "ALTER DATABASE [" + database.Replace("]", "]]", StringComparison.Ordinal) + "] SET ALLOW_SNAPSHOT_ISOLATION ON;";

    /// <summary>Last recorded status for this server/database, or <see langword="null"/> if never checked.</summary>
    public static Status? GetLast(string connectionString)
        => Last.TryGetValue(Key(connectionString), out var status) ? status : null;

    /// <summary>Read the current state without changing anything.</summary>
    public static async Task<Status> QueryAsync(string connectionString, CancellationToken ct)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        var (db, enabled) = await ReadAsync(conn, ct).ConfigureAwait(false);
        var prior = GetLast(connectionString);
        // A failed check must not wipe the error recorded by an earlier ALTER attempt.
        var status = new Status(db, enabled, ChangedNow: false, enabled ? null : prior?.Error);
        Last[Key(connectionString)] = status;
        return status;
    }

    /// <summary>
    /// Turn the option on if it is off (requires ALTER privilege). Any SQL
    /// failure is captured in the returned status rather than thrown.
    /// </summary>
    public static async Task<Status> EnsureAsync(string connectionString, CancellationToken ct)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        var (db, enabled) = await ReadAsync(conn, ct).ConfigureAwait(false);
        Status status;
        if (enabled)
        {
            status = new Status(db, Enabled: true, ChangedNow: false, Error: null);
        }
        else
        {
            try
            {
                await using var alter = conn.CreateCommand();
                alter.CommandTimeout = 60;
                alter.CommandText = EnableStatement(db); // db is from DB_NAME(), not user input
                await alter.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                // The check re-reads on the same connection. A state still in transition to ON
                // already counts as enabled.
                var (_, verified) = await ReadAsync(conn, ct).ConfigureAwait(false);
                status = new Status(db, verified, verified, verified ? null : "ALLOW_SNAPSHOT_ISOLATION is still off after ALTER DATABASE.");
            }
            catch (SqlException ex)
            {
                // Only SqlException is captured. Cancellation and other exceptions propagate and
                // leave the previous entry in Last untouched.
                status = new Status(db, false, false, ex.Message);
            }
        }
        // Written on both branches, so a later success replaces an earlier recorded error.
        Last[Key(connectionString)] = status;
        return status;
    }

    /// <summary>
    /// Reads the state of the connection's current database, not a database passed by the caller.
    /// </summary>
    private static async Task<(string Database, bool Enabled)> ReadAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DB_NAME(), snapshot_isolation_state FROM sys.databases WHERE name = DB_NAME()";
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // With no row, the connection's own database name is reported and the option is
            // treated as off.
            return (conn.Database, false);
        }
        var db = r.GetString(0);
        // 1 = ON, 3 = IN_TRANSITION_TO_ON; sys.databases exposes this as tinyint,
        // so read it loosely rather than assuming a boxed byte type.
        var state = Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture);
        // Only 1 and 3 count as enabled. OFF (0) and in transition to OFF (2) both report false.
        return (db, state is 1 or 3);
    }
}
