/*
 * Request body that names, by its scope key, the outbound lock to clear.
 */
using System.Net.Sockets;
using MimeKit;
using Npgsql;
using Evribex.Security.Auth;
using Evribex.Security.Tls;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Endpoints;

public sealed record ClearOutboundLockDto(string ScopeKey);
