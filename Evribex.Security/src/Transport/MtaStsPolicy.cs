namespace Evribex.Security.Transport;

/// <summary>
/// RFC 8461 MTA-STS policy document, as served from
/// <c>https://mta-sts.{domain}/.well-known/mta-sts.txt</c>.
/// </summary>
public sealed record MtaStsPolicy(
    string Version,                               // "STSv1"
    string Mode,                                  // "enforce" | "testing" | "none"
    IReadOnlyList<string> MxPatterns,             // e.g. ["*.mail.example", "mx1.mail.example"]
    int MaxAgeSeconds)
{
    /// <summary>
    /// Returns true when the host equals a pattern or fits a one-label wildcard; an empty pattern
    /// list always yields false.
    /// </summary>
    public bool MatchesMxHost(string mxHost)
    {
        // MTA-STS mx: patterns can be exact (`mail.example.com`) or wildcarded
        // (`*.smtp.example.com`). The wildcard stands for exactly one leading label:
        // `*.example.com` matches `mx1.example.com` but NOT `example.com` itself
        // nor `a.b.example.com`.
        var mx = mxHost.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (var pattern in MxPatterns)
        {
            // Both sides drop a trailing root dot and are lowercased, so "MX1.Example.COM." still
            // matches "mx1.example.com".
            var p = pattern.Trim().TrimEnd('.').ToLowerInvariant();
            if (p.Equals(mx, StringComparison.Ordinal)) return true;
            if (p.StartsWith("*.", StringComparison.Ordinal))
            {
                var parentSuffix = p.Substring(1);          // ".example.com" (includes leading dot)
                var firstDot = mx.IndexOf('.');
                // firstDot > 0 rejects ".example.com" with an empty first label; the suffix check
                // rejects deeper hosts like "a.b.example.com".
                if (firstDot > 0 && mx.Substring(firstDot).Equals(parentSuffix, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }
}
