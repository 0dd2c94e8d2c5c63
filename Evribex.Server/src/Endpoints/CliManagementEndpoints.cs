using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Management endpoints used by the command-line client.
/// </summary>
public static partial class CliManagementEndpoints
{
    /// <summary>
    /// Name of the response header that carries the schema version.
    /// </summary>
    public const string SchemaVersionHeader = "X-Evribex-Schema-Version";
}
