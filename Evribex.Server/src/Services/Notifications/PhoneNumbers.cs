using System.Text.RegularExpressions;

namespace Evribex.Server.Services.Notifications;

public static partial class PhoneNumbers
{
    /// <summary>
    /// E.164 form: a plus, a non-zero first digit, then 6 to 14 more digits, so 8 to 16 characters
    /// in all.
    /// </summary>
    [GeneratedRegex(@"^\+[1-9][0-9]{6,14}$", RegexOptions.CultureInvariant)]
    private static partial Regex E164Regex();

    public static bool IsE164(string? number) =>
        number is not null && E164Regex().IsMatch(number);

    // Masks an E.164 number for logs and the recipient picker: keeps the first five characters
    // and the last two, hides the middle: +4178*****00.
    public static string Mask(string? number)
    {
        if (string.IsNullOrEmpty(number))
            return string.Empty;
        // Below seven characters the kept first five and last two would overlap, so everything is
        // starred.
        if (number.Length <= 6)
            return new string('*', number.Length);
        return string.Concat(number.AsSpan(0, 5), new string('*', number.Length - 7), number.AsSpan(number.Length - 2));
    }

    private static readonly HashSet<string> TrunkZeroCountries = new() { "41", "43", "49", "44", "33", "31", "32" };

    /// <summary>
    /// Brings a typed number into E.164: separators are dropped, "00" becomes "+", a "(0)" after the
    /// country code is removed, and a national number (leading 0) gets <paramref name="defaultCountryCode"/>,
    /// losing its trunk zero in the countries that dial one. Null when no E.164 number results.
    /// </summary>
    public static string? NormalizeE164(string? input, string? defaultCountryCode)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;
        var s = input.Trim().Replace("(0)", string.Empty, StringComparison.Ordinal);
        var plus = s.StartsWith('+');
        var digits = new string(s.Where(char.IsAsciiDigit).ToArray());
        if (s.Any(c => !char.IsAsciiDigit(c) && c is not ('+' or ' ' or '-' or '.' or '/' or '(' or ')')))
            return null;
        string candidate;
        if (plus)
            candidate = "+" + digits;
        else if (digits.StartsWith("00", StringComparison.Ordinal))
            candidate = "+" + digits[2..];
        else if (digits.StartsWith('0'))
        {
            var cc = (defaultCountryCode ?? string.Empty).Trim().TrimStart('+');
            if (cc.Length == 0 || !cc.All(char.IsAsciiDigit))
                return null;
            candidate = "+" + cc + (TrunkZeroCountries.Contains(cc) ? digits[1..] : digits);
        }
        else
            candidate = "+" + digits;
        return IsE164(candidate) ? candidate : null;
    }
}
