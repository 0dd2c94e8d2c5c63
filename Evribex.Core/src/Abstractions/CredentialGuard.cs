namespace Evribex.Core.Abstractions;

/// <summary>Lightweight input guards for credential surfaces.</summary>
public static class CredentialGuard
{
    /// <summary>
    /// True when <paramref name="password"/> is a non-empty non-whitespace password value. Rejects
    /// <c>null</c>, empty, all-whitespace, and values containing a NUL byte (which breaks Bcrypt and lets
    /// an attacker truncate a prefix into an auth bypass).
    /// </summary>
    public static bool IsAcceptablePassword(string? password)
        => !string.IsNullOrEmpty(password) && password.IndexOf('\0') < 0 && password.Trim().Length > 0;

    /// <summary>
    /// True when <paramref name="value"/> contains a NUL byte. Use for usernames and similar inputs where a
    /// NUL byte after truncation could match an unintended principal.
    /// </summary>
    public static bool ContainsNul(string? value) => value is not null && value.IndexOf('\0') >= 0;
}
