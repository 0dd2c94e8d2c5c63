using System.Net;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// Optional external credential-verification provider.
/// </summary>
public interface IExternalCredentialVerifier
{
    /// <summary>Verify a password attempt on an already-resolved principal.</summary>
    Task<ExternalCredentialOutcome> VerifyPasswordAsync(
        Principal principal, string password, string scope, IPAddress remoteIp,
        CancellationToken ct = default);

    /// <summary>
    /// Resolve a login name to a local principal so the external verifier can be
    /// called with one. Null if no match.
    /// </summary>
    Task<Principal?> ResolveLoginNameAsync(string loginName, CancellationToken ct = default);

    /// <summary>
    /// Denies a principal the local presentation rules forbid logging in with for the
    /// given scope. True is the fail-open default so a provider without the notion
    /// behaves as before.
    /// </summary>
    bool IsPasswordAuthAllowed(Principal principal, string scope) => true;

    /// <summary>
    /// Consulted at login-name resolution: deny an email-address login for a principal
    /// whose mailbox-login rule disables it. True is the fail-open default.
    /// </summary>
    bool IsEmailLoginAllowed(Principal principal) => true;
}
