/*
 * Keeps a SQL Server connection string for the mail store and opens connections from it, rejecting
 * a missing or blank string at construction.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.SqlServer;

public sealed partial class SqlServerMailStore : IMailStore, ISmtpQueueRetentionStore
{

    private readonly string _connectionString;

    public StorageProviderType ProviderType => StorageProviderType.SqlServer;

    public SqlServerSnapshotIsolation.Status SnapshotIsolation { get; private set; }

    /// <summary>
    /// A null setting throws here, and an empty or whitespace one is rejected by the string
    /// constructor, so both cases give the same message.
    /// </summary>
    public SqlServerMailStore(IOptions<StorageOptions> options)
        : this(options.Value.SqlServerConnectionString
               ?? throw new InvalidOperationException("Storage:SqlServerConnectionString must be configured when Provider is SqlServer."))
    {
    }

    public SqlServerMailStore(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("Storage:SqlServerConnectionString must be configured when Provider is SqlServer.");
        }
        _connectionString = connectionString;
    }

    /// <summary>
    /// The caller owns the returned open connection. If opening fails or is cancelled, the
    /// connection is disposed before rethrowing, so none leaks.
    /// </summary>
    private async Task<SqlConnection> OpenConnectionAsync(CancellationToken ct)
    {
        var conn = new SqlConnection(_connectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return conn;
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
