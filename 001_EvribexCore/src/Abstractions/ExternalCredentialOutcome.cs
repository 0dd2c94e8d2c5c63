namespace Evribex.Core.Abstractions;

/// <summary>
/// NotApplicable is zero, so an unset value reads as NotApplicable.
/// </summary>
public enum ExternalCredentialOutcome
{
    NotApplicable = 0,
    Succeeded = 1,
    Failed = 2,
    PasswordSignInDisabled = 3,
    Throttled = 4,
    Unavailable = 5
}
