using Evribex.Core.Domain;

namespace Evribex.Server.Services.Identity;

/// <summary>An external account in transport-neutral form, the target of identity provisioning.
/// Maps onto an AD/Entra user or a Google Workspace user.</summary>
public sealed record ExternalAccountSpec(
    string ExternalId,                 // AD objectGUID (hex) or the provider's immutable id
    string PrimaryEmail,
    IReadOnlyList<string> Aliases,
    string DisplayName,
    bool Active,
    string? Department = null,
    string? Phone = null,
    string? Title = null,
    IReadOnlyDictionary<string, string>? Attributes = null,
    IReadOnlyList<string>? LoginNames = null,   // extra AD/Kerberos logon names (sAMAccountName, UPN, altSecurityIdentities)
    string? Dn = null,
    byte[]? Photo = null,              // thumbnail photo (jpegPhoto / thumbnailPhoto) — synced to the vCard photo
    bool PhotoKnown = false,           // true when the source exposes the photo attribute, so an empty photo is a real "no photo"
    string? DisabledReason = null);    // why it is inactive (accountexpired/passwordexpired/disabled)

/// <summary>An external group (AD group / Google group) in transport-neutral form, used to
/// create/refresh Evribex groups from an AD/GAL source.</summary>
public sealed record ExternalGroupSpec(
    string ExternalId,                 // AD objectGUID (hex) or the provider's group id
    string Email,
    IReadOnlyList<string> Aliases,
    string DisplayName,
    IReadOnlyList<string> MemberEmails,
    string? Dn = null);

/// <summary>The outcome of provisioning one external account.</summary>
public sealed record ProvisionResult(
    string Action,                     // matched | created | adopted | updated | disabled | enabled | skipped | error
    string Email,
    Principal? Principal,
    PrincipalIdentityLink? Link,
    IReadOnlyList<string> Changes,     // human-readable list of fields that were written
    string? Message = null)
{
    /// <summary>
    /// Only these five actions count as a change. "matched", "skipped", "error" and any other
    /// string do not, since the comparison is exact and case-sensitive. A differently cased or
    /// misspelled action set elsewhere would silently read as no change.
    /// </summary>
    public bool IsChange => Action is "created" or "adopted" or "updated" or "disabled" or "enabled";
}
