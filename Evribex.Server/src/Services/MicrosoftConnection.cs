using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>
/// A stored Microsoft-account connection: the account, its display name and tenant,
/// the protected refresh token and the time the connection was made.
/// </summary>
public sealed record MicrosoftConnection(
    string Account, string DisplayName, string TenantId,
    string RefreshTokenProtected, DateTimeOffset ConnectedAtUtc);
