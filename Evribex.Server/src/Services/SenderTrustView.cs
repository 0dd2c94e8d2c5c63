using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Evribex.Server.Services;

/// <summary>
/// The sender-trust parts of the webmail's message view: the sandboxed body wrapper, the sender
/// domain, the authentication and server-time summaries and the first external link host.
/// </summary>
public static partial class SenderTrustView
{
    /// <summary>Wraps already sanitized HTML in the sandbox container, labelled with the sender's domain.</summary>
    public static string ToHtmlSnippet(string safeHtml, string fromAddress)
        => $"<div class=\"sender-trust-sandbox\" data-sender-domain=\"{WebUtility.HtmlEncode(Domain(fromAddress))}\">{safeHtml}</div>";

    /// <summary>The lower-case domain of an address ("Name &lt;a@b.example&gt;" gives "b.example"); empty when there is none.</summary>
    public static string Domain(string? address)
    {
        var value = (address ?? string.Empty).Trim().TrimEnd('>').Trim();
        var at = value.LastIndexOf('@');
        return at < 0 || at == value.Length - 1 ? string.Empty : value[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>
    /// The stored Authentication-Results summary when there is one; otherwise
    /// "dkim=… spf=… dmarc=…" from the single results (pass, fail, or none when unknown).
    /// </summary>
    public static string AuthenticationSummary(string? authenticationResultsSummary, bool? dkimPass, bool? spfPass, bool? dmarcPass)
    {
        if (!string.IsNullOrWhiteSpace(authenticationResultsSummary)) return authenticationResultsSummary.Trim();
        static string Word(bool? pass) => pass switch { true => "pass", false => "fail", null => "none" };
        return $"dkim={Word(dkimPass)} spf={Word(spfPass)} dmarc={Word(dmarcPass)}";
    }

    /// <summary>When the server received the message, the time the message claims, and the gap between them.</summary>
    public static string SupportSummary(DateTime serverReceivedUtc, DateTime technicalEvidenceTimeUtc)
    {
        var skew = serverReceivedUtc - technicalEvidenceTimeUtc;
        return string.Create(CultureInfo.InvariantCulture,
            $"server-received={serverReceivedUtc:yyyy-MM-ddTHH:mm:ssZ}; message-date={technicalEvidenceTimeUtc:yyyy-MM-ddTHH:mm:ssZ}; skew-seconds={(long)skew.TotalSeconds}");
    }

    /// <summary>The host of the first absolute http(s) link or source in the HTML; empty when there is none.</summary>
    public static string FirstExternalHost(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        foreach (Match match in ExternalUrlRegex().Matches(html))
        {
            if (Uri.TryCreate(WebUtility.HtmlDecode(match.Groups["url"].Value), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return uri.Host.ToLowerInvariant();
        }
        return string.Empty;
    }

    [GeneratedRegex("""(?:href|src)\s*=\s*["']?(?<url>https?://[^"'\s>]+)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExternalUrlRegex();
}
