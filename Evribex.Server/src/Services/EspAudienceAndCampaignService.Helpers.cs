using System.Net;

namespace Evribex.Server.Services;

public sealed partial class EspAudienceAndCampaignService
{
    private static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);

    /// <summary>CSV cell per RFC 4180: quoted when it holds the separator, a quote or a line break.</summary>
    private static string EscapeCsvCell(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }
}

/// <summary>The status values an <see cref="AudienceContact"/> can hold.</summary>
public static class AudienceContactStatuses
{
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "subscribed", "unsubscribed", "pending_doi", "bounced", "complained",
    };

    /// <summary>The trimmed, lower-cased status when it is a known one, else <paramref name="fallback"/>.</summary>
    public static string Normalize(string? status, string fallback)
    {
        var norm = status?.Trim().ToLowerInvariant();
        return norm is not null && Known.Contains(norm) ? norm : fallback;
    }
}
