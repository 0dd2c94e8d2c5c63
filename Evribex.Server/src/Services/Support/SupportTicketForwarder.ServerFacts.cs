using System.Net.Security;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Protocols.Dns;
using Evribex.Protocols.Http;
using Evribex.Security.Auth;
using Npgsql;

namespace Evribex.Server.Services.Support;

/// <summary>
/// Runs as a hosted background service, so the host starts it and stops it with the application.
/// </summary>
public sealed class SupportTicketForwarder : BackgroundService
{
    /// <summary>
    /// Server-side remote facts for doctor: this server's listener posture and the handler cluster's
    /// database settings.
    /// </summary>
    private sealed record ServerFacts(string Listeners, string Ssl, string HandlerDatabase,
        string PostgresUser, int PostgresConnectionLimit);
}
