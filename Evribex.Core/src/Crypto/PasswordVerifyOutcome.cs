namespace Evribex.Core.Crypto;

/// <summary>
/// Result of bounded password verification. <see cref="Busy"/> means the verification
/// could not be started in time — treat as back-pressure, **not** as a failed password.
/// </summary>
public enum PasswordVerifyOutcome
{
    /// <summary>
    /// Busy must not count toward failed-login lockouts, since no password was checked.
    /// </summary>
    Invalid,
    Verified,
    Busy,

    // Other names the callers use for the same outcomes.
    Mismatch = Invalid,
    Match = Verified,
    Overloaded = Busy,
}
