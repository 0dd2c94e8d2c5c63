using Microsoft.Data.SqlClient;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore
{
    /// <summary>
    /// Creates the configured database when it does not exist yet and the login may create
    /// databases. A login without that right, or a server that refuses the connection to master,
    /// leaves provisioning to the administrator: the schema step that follows then reports the
    /// missing database.
    /// </summary>
    private async Task EnsureDatabaseExistsIfPermittedAsync(CancellationToken ct)
    {
        var builder = new SqlConnectionStringBuilder(_connectionString);
        var database = builder.InitialCatalog;
        if (string.IsNullOrWhiteSpace(database)) return;

        builder.InitialCatalog = "master";
        try
        {
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            // The name travels as a parameter for the existence check and through QUOTENAME for
            // the CREATE, so it never becomes part of the statement text.
            cmd.CommandText = """
                IF DB_ID(@db) IS NULL
                   AND (IS_SRVROLEMEMBER('sysadmin') = 1 OR IS_SRVROLEMEMBER('dbcreator') = 1 OR HAS_PERMS_BY_NAME(NULL, NULL, 'CREATE ANY DATABASE') = 1)
                BEGIN
                    DECLARE @sql NVARCHAR(400) = N'CREATE DATABASE ' + QUOTENAME(@db);
                    EXEC (@sql);
                END
                """;
            cmd.Parameters.AddWithValue("@db", database);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (SqlException)
        {
            // Not permitted or master unreachable: the database is expected to exist already.
        }
    }
}
