namespace Evribex.Server.Services;

public sealed partial class FormsService
{
    /// <summary>The guest receipt goes to the invited recipient of a check; a survey without a check has none.</summary>
    private static string? GuestReceiptRecipient(FormCheckDispatch? check) =>
        check is not null && !string.IsNullOrWhiteSpace(check.RecipientEmail) && check.RecipientEmail.Contains('@')
            ? check.RecipientEmail
            : null;

    /// <summary>
    /// ISO 13616 check: country letters, two check digits, up to 30 alphanumerics (15 to 34 in all);
    /// the first four characters moved to the end and letters read as 10..35 must leave 1 modulo 97.
    /// <paramref name="normalized"/> is the IBAN without spaces, upper case.
    /// </summary>
    private static bool ValidateIbanMod97(string value, out string normalized)
    {
        normalized = new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (normalized.Length is < 15 or > 34) return false;
        if (!char.IsAsciiLetterUpper(normalized[0]) || !char.IsAsciiLetterUpper(normalized[1])
            || !char.IsAsciiDigit(normalized[2]) || !char.IsAsciiDigit(normalized[3]))
            return false;
        var remainder = 0;
        foreach (var c in normalized[4..] + normalized[..4])
        {
            if (char.IsAsciiDigit(c)) remainder = (remainder * 10 + (c - '0')) % 97;
            else if (char.IsAsciiLetterUpper(c)) remainder = (remainder * 100 + (c - 'A' + 10)) % 97;
            else return false;
        }
        return remainder == 1;
    }
}
