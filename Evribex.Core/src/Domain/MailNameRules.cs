using System.Globalization;

namespace Evribex.Core.Domain;

/// <summary>The syntax rules for domain names and mail addresses that admin input and imports must meet.</summary>
public static class MailNameRules
{
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// A domain as stored: trimmed, without trailing dots, lower case, an internationalized name in
    /// its ASCII (punycode) form. Null gives an empty string; a name IDN cannot map stays lower case.
    /// </summary>
    public static string NormalizeDomain(string? domain)
    {
        var d = (domain ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (d.Length == 0 || d.All(char.IsAscii)) return d;
        try { return Idn.GetAscii(d); }
        catch (ArgumentException) { return d; }
    }

    /// <summary>
    /// At least two labels, at most 253 characters; each label 1 to 63 letters, digits or hyphens,
    /// not starting or ending with a hyphen; the last label not all digits.
    /// </summary>
    public static bool IsValidDomainName(string? domain)
    {
        if (string.IsNullOrEmpty(domain) || domain.Length > 253) return false;
        var labels = domain.Split('.');
        if (labels.Length < 2) return false;
        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-') return false;
            if (!label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return false;
        }
        return !labels[^1].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// local@domain with a dot-atom local part of 1 to 64 characters (RFC 5322 atext, no leading,
    /// trailing or double dots), a valid domain, and at most 254 characters in all.
    /// </summary>
    public static bool IsValidAddress(string? address)
    {
        if (string.IsNullOrEmpty(address) || address.Length > 254) return false;
        var at = address.LastIndexOf('@');
        if (at <= 0 || at == address.Length - 1) return false;
        var local = address[..at];
        if (local.Length > 64 || local[0] == '.' || local[^1] == '.' || local.Contains("..", StringComparison.Ordinal)) return false;
        const string specials = "!#$%&'*+-/=?^_`{|}~.";
        if (!local.All(c => char.IsAsciiLetterOrDigit(c) || specials.Contains(c))) return false;
        return IsValidDomainName(NormalizeDomain(address[(at + 1)..]));
    }
}
