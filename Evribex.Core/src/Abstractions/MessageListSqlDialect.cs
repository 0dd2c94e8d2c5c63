/*
 * Lists three SQL dialects: SQLite, PostgreSQL and SQL Server.
 */
namespace Evribex.Core.Abstractions;

public enum MessageListSqlDialect
{
    /// <summary>
    /// Sqlite has the implicit value zero, so a default-initialised value is Sqlite.
    /// </summary>
    Sqlite,
    Postgres,
    SqlServer,
}
