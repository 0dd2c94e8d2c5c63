using Evribex.Core.Domain;

namespace Evribex.Protocols.Auth;

/// <summary>
/// Principal is expected only on success; IsTransientOverload marks a failure worth retrying rather
/// than a bad credential.
/// </summary>
public sealed record ProtocolAuthResult(
    bool Succeeded,
    Principal? Principal = null,
    string? AuthenticatedVia = null,
    string? FailureReason = null,
    bool IsTransientOverload = false,
    /// <summary>True when the credential supplied a provider-asserted second factor
    /// (a TOTP code). Informational; protocols may surface it for logging.</summary>
    bool SecondFactorVerified = false,
    /// <summary>Optional client-facing rejection detail (e.g. an IMAP/ManageSieve
    /// application-password format hint). Already scrubbed of secrets and control
    /// characters by the producer; surfaced in the protocol's error text.</summary>
    string? ClientMessage = null);
