using MimeKit;

namespace Evribex.Sieve;

/// <summary>
/// The headers through which Sieve placement, classification and labels travel with a delivered
/// message, and how the reader reads them back. Values are short tokens: letters, digits,
/// '-', '_' and '.', at most 64 characters; anything else counts as unreadable.
/// </summary>
public static class SieveManagement
{
    /// <summary>Placement (severity band) decided by Sieve.</summary>
    public const string PlacementHeader = "X-Evribex-Sieve-Placement";

    /// <summary>Classification (category band) decided by Sieve.</summary>
    public const string ClassificationHeader = "X-Evribex-Sieve-Classification";

    /// <summary>Labels set by Sieve; one header may hold several, separated by commas.</summary>
    public const string LabelHeader = "X-Evribex-Sieve-Label";

    private const int MaxTokenLength = 64;

    /// <summary>True with the trimmed placement when <paramref name="headerValue"/> holds a readable token.</summary>
    public static bool TryReadPlacement(string? headerValue, out string? placement)
        => TryReadToken(headerValue, out placement);

    /// <summary>True with the trimmed classification when <paramref name="headerValue"/> holds a readable token.</summary>
    public static bool TryReadClassification(string? headerValue, out string? classification)
        => TryReadToken(headerValue, out classification);

    /// <summary>The readable labels of every label header, in order, each once (ignoring case).</summary>
    public static string[] ReadLabelNames(HeaderList headers)
    {
        var labels = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in headers)
        {
            if (!header.Field.Equals(LabelHeader, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var piece in (header.Value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (TryReadToken(piece, out var label) && seen.Add(label!)) labels.Add(label!);
            }
        }
        return labels.ToArray();
    }

    private static bool TryReadToken(string? value, out string? token)
    {
        token = null;
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxTokenLength) return false;
        foreach (var c in trimmed)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.')) return false;
        }
        token = trimmed;
        return true;
    }
}
