using Evribex.Security.Spam;

namespace Evribex.Security.Forensics;

/// <summary>Risk of a single link, lowest first.</summary>
public enum NexSocPhishingRiskLevel
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
}

/// <summary>The verdict on one link: its host, the risk and the reasons that made it.</summary>
public sealed record GenericPhishingUrlAnalysis(string Url, string Host, NexSocPhishingRiskLevel Risk, IReadOnlyList<string> Reasons);

/// <summary>
/// Judges one http(s) link on its own, without the message around it, by the host rules of the
/// inbound phishing heuristics (<see cref="PhishingHeuristics"/>): a bare IP address, a punycode
/// host, a high- or mild-risk top-level domain, a shortener, cloud-storage or throwaway host, user
/// info before the host, plain http.
/// </summary>
public static class GenericPhishingDetectionModule
{
    public static GenericPhishingUrlAnalysis TryAnalyzeHttpUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new(url, string.Empty, NexSocPhishingRiskLevel.High, new[] { "Not an http(s) link." });
        var host = uri.IdnHost.ToLowerInvariant();
        var reasons = new List<string>();
        var score = 0;
        void Add(int points, string reason) { score += points; reasons.Add(reason); }
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) Add(2, "The host is a bare IP address.");
        if (host.StartsWith("xn--", StringComparison.Ordinal) || host.Contains(".xn--", StringComparison.Ordinal)) Add(2, "The host is punycode (look-alike characters).");
        var tld = host[(host.LastIndexOf('.') + 1)..];
        if (PhishingHeuristics.SuspiciousTlds.Contains(tld)) Add(2, $"High-risk top-level domain .{tld}.");
        else if (PhishingHeuristics.MildRiskTlds.Contains(tld)) Add(1, $"Often misused top-level domain .{tld}.");
        if (PhishingHeuristics.BelongsTo(host, PhishingHeuristics.DefaultSuspiciousHostSuffixes)) Add(2, "Link shortener, cloud-storage or throwaway host.");
        if (uri.UserInfo.Length > 0) Add(2, "User info stands before the host.");
        if (uri.Scheme == Uri.UriSchemeHttp) Add(1, "Unencrypted http.");
        var risk = score switch
        {
            >= 3 => NexSocPhishingRiskLevel.High,
            2 => NexSocPhishingRiskLevel.Medium,
            1 => NexSocPhishingRiskLevel.Low,
            _ => NexSocPhishingRiskLevel.None,
        };
        return new(url, host, risk, reasons);
    }
}
