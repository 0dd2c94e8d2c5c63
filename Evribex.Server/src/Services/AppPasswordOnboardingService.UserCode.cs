namespace Evribex.Server.Services;

public sealed partial class AppPasswordOnboardingService
{
    /// <summary>
    /// A typed pairing code in its stored form "XXXX-XXXX": separators dropped, upper case; empty
    /// when the input does not hold eight characters of the code alphabet.
    /// </summary>
    private static string NormalizeUserCode(string? rawCode)
    {
        var chars = (rawCode ?? string.Empty).Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray();
        if (chars.Length != 8 || chars.Any(c => Array.IndexOf(UserCodeAlphabet, c) < 0)) return string.Empty;
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }
}
