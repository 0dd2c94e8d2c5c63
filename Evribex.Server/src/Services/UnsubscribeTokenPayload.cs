/*
 * Holds the fields an unsubscribe token carries, with the issue time in Unix seconds and the send
 * id optional.
 */
using System.Security.Cryptography;
using Npgsql;

namespace Evribex.Server.Services;

public sealed record UnsubscribeTokenPayload(
    string RecipientEmail,
    string SenderDomain,
    string Category,
    long IssuedAtUnixSeconds,
    string? SendId = null);
