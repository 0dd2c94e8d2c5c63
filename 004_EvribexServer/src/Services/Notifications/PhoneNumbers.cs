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
}
