namespace Evribex.Core.Domain;

/// <summary>Database provider behind an <see cref="Abstractions.IMailStore"/>.</summary>
public enum StorageProviderType
{
    Sqlite = 0,
    SqlServer = 1,
    PostgreSql = 2,

    // Other names the callers use for the same providers.
    SqLite = Sqlite,
    Postgres = PostgreSql,
    Npgsql = PostgreSql,
}
