/*
 * Enumerates the outcomes of checking an external credential as values zero to five; every member
 * after the first six is an alias sharing one of those values.
 */
namespace Evribex.Core.Abstractions;

public enum ExternalCredentialOutcome
{
    /// <summary>
    /// Zero, the default of any unset field, means not applicable.
    /// </summary>
    NotApplicable = 0,
    Succeeded = 1,
    Failed = 2,
    PasswordSignInDisabled = 3,
    Throttled = 4,
    Unavailable = 5,

    // Other names the callers use for the same outcomes.
    NotHandled = NotApplicable,
    NotExternal = NotApplicable,
    Accepted = Succeeded,
    Verified = Succeeded,
    Rejected = Failed,
    ProtocolNotAllowed = PasswordSignInDisabled,
    PasswordLoginDisabled = PasswordSignInDisabled,
    Unsupported = PasswordSignInDisabled,
    Locked = Throttled,
    LockedOut = Throttled,
    DirectoryUnavailable = Unavailable,
}
