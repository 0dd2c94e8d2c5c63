using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// The deployment default: no legacy credential acceptance, and MFA is enforced on protocol auth paths.
/// This must be the policy for any non-single-admin or public deployment.
/// </summary>
public sealed class SecureDefaultCredentialUsePolicy : ICredentialUsePolicy
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly SecureDefaultCredentialUsePolicy Instance = new();

    public bool AllowLegacyCredentialUse => false;
    public bool EnforceMfaOnProtocols => true;

    /// <summary>
    /// Intentionally empty: since AllowLegacyCredentialUse is false, this policy records nothing
    /// when legacy use is reported.
    /// </summary>
    public void ReportLegacyUse(string kind, Principal? principal, string scope, System.Net.IPAddress? remoteIp)
    {
    }
}
