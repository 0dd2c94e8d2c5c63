using System.Globalization;

namespace Evribex.Server.Localization;

/// <summary>
/// Supported interface languages. The codes are fixed (they are what users and
/// browsers see).
/// </summary>
public static class UiLanguages
{
    /// <summary>One supported language.</summary>
    /// <param name="Code">ISO 639-1 plus a region suffix for Chinese. Fixed.</param>
    /// <param name="NativeName">The language's name in itself, for the switcher.</param>
    /// <param name="Culture">Culture used for formatting dates and numbers.</param>
    /// <param name="RightToLeft">Whether the page direction must be "rtl".</param>
    public sealed record Language(
        string Code,
        string NativeName,
        string Culture,
        bool RightToLeft);

    /// <summary>Every language the app ships. Codes are permanent.</summary>
    public static readonly IReadOnlyList<Language> All =
    [
        new("en", "English", "en-US", false),
        new("de", "Deutsch", "de-DE", false),
        new("fr", "Français", "fr-FR", false),
        new("es", "Español", "es-ES", false),
        new("it", "Italiano", "it-IT", false),
        new("pt", "Português", "pt-BR", false),
        new("ro", "Română", "ro-RO", false),
        new("nl", "Nederlands", "nl-NL", false),
        new("sv", "Svenska", "sv-SE", false),
        new("da", "Dansk", "da-DK", false),
        new("no", "Norsk", "nb-NO", false),
        new("fi", "Suomi", "fi-FI", false),
        new("pl", "Polski", "pl-PL", false),
        new("cs", "Čeština", "cs-CZ", false),
        new("hr", "Hrvatski", "hr-HR", false),
        new("sr", "Srpski", "sr-Latn-RS", false),
        new("sq", "Shqip", "sq-AL", false),
        new("hu", "Magyar", "hu-HU", false),
        new("tr", "Türkçe", "tr-TR", false),
        new("ru", "Русский", "ru-RU", false),
        new("bg", "Български", "bg-BG", false),
        new("el", "Ελληνικά", "el-GR", false),
        new("ja", "日本語", "ja-JP", false),
        new("zh", "简体中文", "zh-CN", false),
        new("zh-tw", "繁體中文", "zh-TW", false),
        new("id", "Bahasa Indonesia", "id-ID", false),
        new("th", "ไทย", "th-TH", false),
        new("ar", "العربية", "ar-EG", RightToLeft: true),
        new("he", "עברית", "he-IL", RightToLeft: true),
        new("ko", "한국어", "ko-KR", false),
        new("hi", "हिन्दी", "hi-IN", false)
    ];

    /// <summary>Codes only, for fast membership checks.</summary>
    public static readonly string[] Codes = [.. All.Select(l => l.Code)];

    /// <summary>Fallback for translations missing from a language file.</summary>
    public const string Fallback = "en";

    /// <summary>
    /// <paramref name="translated"/> unless it is empty or the bare key that I18n.T answers for a
    /// missing entry (no whitespace, dotted); then <paramref name="fallback"/>.
    /// </summary>
    public static string ValueOrFallback(string? language, string? translated, string fallback)
    {
        if (string.IsNullOrWhiteSpace(translated)) return fallback;
        var looksLikeKey = translated.Contains('.') && !translated.Any(char.IsWhiteSpace);
        return looksLikeKey ? fallback : translated;
    }

    /// <summary>
    /// Normalises any spelling of a language tag to one of the supported
    /// codes, or returns null when it does not resolve to one we ship.
    /// Accepts case differences, underscores, and regional variants:
    /// "de-AT", "DE", "pt_BR", "zh-Hant" all resolve to something sensible.
    /// </summary>
    public static string? Normalize(string? tag)
    {
        // Blank or null input never reaches the table lookups and yields null, so Resolve moves on
        // to the next candidate.
        if (string.IsNullOrWhiteSpace(tag)) return null;

        var t = tag.Trim();
        // Q-values and parameters do not belong in a language preference.
        var semi = t.IndexOfAny([';', ',']);
        // Keeps only the tag before any parameter, so "fr;q=0.5" becomes "fr".
        if (semi > 0) t = t[..semi].Trim();
        // "pt_BR" becomes "pt-br". Table codes are lower case, so "zh-tw" matches after this.
        t = t.Replace('_', '-').ToLowerInvariant();
        if (t.Length == 0) return null;

        // Chinese has two forms and they are not interchangeable.
        if (t is "zh-tw" or "zh-hk" or "zh-mo" or "zh-hant" || t.StartsWith("zh-hant-", StringComparison.Ordinal))
        {
            // The traditional-script forms must be checked before the general "zh-" prefix below,
            // which would otherwise claim them. For example, "zh-HK" yields "zh-tw".
            return "zh-tw";
        }
        if (t == "zh" || t.StartsWith("zh-", StringComparison.Ordinal))
        {
            // Every other Chinese tag ("zh-CN", "zh-Hans", "zh-SG") maps to simplified. No Chinese
            // tag reaches the regional step.
            return "zh";
        }

        // An exact code such as "de" or "no" is returned as is.
        if (Array.IndexOf(Codes, t) >= 0) return t;

        // Regional variant: try the language part alone (de-AT -> de).
        var dash = t.IndexOf('-');
        var primary = dash > 0 ? t[..dash] : t;
        // Alternative or withdrawn ISO codes map to the ones we ship.
        primary = primary switch { "nb" or "nn" => "no", "iw" => "he", "in" => "id", _ => primary };
        // Checked after the alias mapping, so "nb-NO" resolves to "no" and "iw" to "he".
        if (Array.IndexOf(Codes, primary) < 0) return null;
        return primary;
    }

    /// <summary>
    /// Picks the first candidate that resolves to a supported language,
    /// falling back to English. Accepts nulls so callers can chain sources
    /// (account setting, browser header) without any guard code.
    /// </summary>
    public static string Resolve(params string?[] candidates)
    {
        // Argument order is precedence. The first candidate that resolves wins, and later ones are
        // never looked at.
        foreach (var candidate in candidates)
        {
            var normalised = Normalize(candidate);
            if (normalised is not null) return normalised;
        }
        // Used only when no candidate resolves, including when none are passed.
        return Fallback;
    }

    /// <summary>
    /// Parses an Accept-Language header and returns the best supported
    /// language, honouring q-values. Null for an absent or unusable header.
    /// </summary>
    public static string? FromAcceptLanguage(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;

        // Each entry is "tag;q=0.8"; entries without a q are weighted 1.
        var ranked = header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select((part, order) =>
            {
                // bits[0] always exists because Split returns at least one element.
                var bits = part.Split(';', StringSplitOptions.TrimEntries);
                double q = 1.0;
                foreach (var bit in bits.Skip(1))
                {
                    // An unparsable q is ignored and keeps the default weight of 1. If q appears
                    // twice, the last valid value counts.
                    if (bit.StartsWith("q=", StringComparison.OrdinalIgnoreCase) &&
                        double.TryParse(bit[2..], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        q = parsed;
                    }
                }
                // For example, "fr;q=0.5, de-AT, *" ranks "de" at 1, then "fr" at 0.5, and drops
                // "*" as null.
                return (Code: Normalize(bits[0]), Q: q, Order: order);
            })
            // "*" matches nothing we can name, and q=0 means explicitly refused.
            .Where(x => x.Code is not null && x.Q > 0)
            .OrderByDescending(x => x.Q)
            .ThenBy(x => x.Order);

        // Null when every entry was unsupported or refused.
        return ranked.Select(x => x.Code).FirstOrDefault();
    }

    /// <summary>Looks a language up by code, or the English default.</summary>
    public static Language Get(string? code) =>
        All.FirstOrDefault(l => l.Code == Normalize(code)) ?? All[0];

    /// <summary>HTML attributes for a page: language and direction.</summary>
    public static string HtmlAttributes(string? code)
    {
        // The lang value always comes from the table, never from the caller's string, because Get
        // falls back to the first entry.
        var language = Get(code);
        return language.RightToLeft
            ? $"lang=\"{language.Code}\" dir=\"rtl\""
            : $"lang=\"{language.Code}\"";
    }

    /// <summary>The culture to use for date and number formatting.</summary>
    public static CultureInfo Culture(string? code) =>
        CultureInfo.GetCultureInfo(Get(code).Culture);
}
