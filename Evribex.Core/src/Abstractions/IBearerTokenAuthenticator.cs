using System.Net;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Validates an OAuth2 bearer token (SASL XOAUTH2 / OAUTHBEARER) via token
/// introspection. An access token grants access only to the account that
/// belongs to the token (so: token subject == expected mailbox user).
/// </summary>
public interface IBearerTokenAuthenticator
{
    /// <summary>True when introspection is configured.</summary>
    bool Enabled { get; }

    /// <summary>
    /// expectedUser is the account the client asked for; a valid token whose subject differs must
    /// not grant access.
    /// </summary>
    Task<BearerTokenResult> ValidateAsync(string token, string expectedUser, string protocol, IPAddress remoteIp, CancellationToken ct = default);
}
