using System.Net;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>Enforcement hook for the legacy-credential deprecation and the MFA gate, consulted by the protocol
/// adapters after credential verification.</summary>
public interface ICredentialUsePolicy
{
    /// <summary>
    /// This is read after credentials are verified, so it gates use rather than verification.
    /// </summary>
    bool AllowLegacyCredentialUse { get; }

    /// <summary>
    /// The protocol adapters consult this after credential verification.
    /// </summary>
    bool EnforceMfaOnProtocols { get; }

    /// <summary>Called after a legacy credential is used.</summary>
    void ReportLegacyUse(string kind, Principal principal, string scope, IPAddress? remoteIp);
}
