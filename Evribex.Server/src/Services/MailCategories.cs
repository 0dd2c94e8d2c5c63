namespace Evribex.Server.Services;

/// <summary>
/// Helpers for the per-message <b>category</b> labels. Categories are stored as message keywords.
///
/// <b>IMAP4rev1</b> reserved system keywords (<c>\</c>-prefixed) and client-reserved keywords
/// (<c>$</c>-prefixed) are not user categories. Every other keyword is one.
/// </summary>
public static class MailCategories
{
    /// <summary>
    /// The per-message category cap.
    /// </summary>
    public const int MaxCategories = 50;

    /// <summary>
    /// The per-category length cap.
    /// </summary>
    public const int MaxLength = 255;

    /// <summary>
    /// True for a user category: not an IMAP system keyword (<c>\</c>) and not a client-reserved
    /// keyword (<c>$</c>).
    /// </summary>
    public static bool IsLabel(string keyword) =>
        !string.IsNullOrWhiteSpace(keyword) && keyword[0] is not '$' and not '\\';

    /// <summary>
    /// Every user category among <paramref name="keywords"/>. Case-insensitive duplicates are
    /// removed and the first spelling is kept.
    /// </summary>
    public static IReadOnlyList<string> FromKeywords(IEnumerable<string> keywords) =>
        (keywords ?? [])
        .Where(IsLabel)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// The keyword list afterwards. The system and reserved keywords never change, so a label edit
    /// cannot alter <c>\Seen</c>. The user categories become exactly <paramref name="categories"/>:
    /// cleaned, with empty results and case-insensitive duplicates removed, and capped at
    /// <see cref="MaxCategories"/>.
    /// </summary>
    public static string[] ApplyToKeywords(IEnumerable<string> keywords, IEnumerable<string> categories) =>
    [
        .. (keywords ?? [])
            .Where(k => !IsLabel(k)),
        .. categories
            .Select(Clean)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxCategories)
    ];

    /// <summary>
    /// Normalizes one category for the store. The text is trimmed and each remaining whitespace
    /// character becomes <c>-</c>. Control characters and the characters <c>(){}%*"\]</c> are
    /// dropped, so a <c>STORE</c> keyword stays on one unambiguous line. Leading client-reserved
    /// sigils (<c>$</c>) are then stripped, and the result is capped at <see cref="MaxLength"/>.
    /// Null or blank input gives an empty string.
    /// </summary>
    public static string Clean(string? category)
    {
        string text = (category ?? string.Empty).Trim();

        // Null, empty or blank input returns "", which ApplyToKeywords then discards.
        if (text.Length == 0)
            return string.Empty;

        // Whitespace is mapped to '-' before the control filter runs, so a tab or newline inside a
        // label (also a control character) becomes '-' rather than vanishing. For example, "a\tb"
        // becomes "a-b", not "ab". Swapping the two steps would change that.
        char[] kept = [.. text
            .Select(ch => char.IsWhiteSpace(ch) ? '-' : ch)
            .Where(ch => !char.IsControl(ch) && "(){}%*\"\\]".IndexOf(ch) < 0)];

        // Sigils are stripped only after filtering, so "$$Work" becomes "Work" and "$" becomes
        // empty. A leading '\' was already dropped by the filter and whitespace became '-', so a
        // non-empty result always passes IsLabel.
        string cleaned = new string(kept).TrimStart('$');

        // The cap applies after stripping, so a 300-character input keeps its first 255
        // characters.
        return cleaned.Length <= MaxLength ? cleaned : cleaned[..MaxLength];
    }
}
