namespace Evribex.Security.EmailAuth;

#pragma warning disable MA0048 // File name must match the first declared type name: this file carries the result-view types
/// <summary>One method's result from an Authentication-Results header (RFC 8601).</summary>
public sealed record AuthMethodResult(
    string Method,                            // "spf" | "dkim" | "dmarc" | ...
    string Result,                            // "pass" | "fail" | "none" | "neutral" | "permerror" | ...
    IReadOnlyDictionary<string, string> Properties)
{
    /// <summary>A Properties value by dotted key (e.g. "smtp.mailfrom", "header.d"), or null.</summary>
    public string? Property(string name)
        => Properties.TryGetValue(name, out var v) ? v : null;
}

/// <summary>The receiving side's parsed Authentication-Results, reduced to the properties the filter needs.</summary>
public sealed record AuthResultsView(
    string AuthServId,
    IReadOnlyList<AuthMethodResult> Results)
{
    /// <summary>The result token for a method ("spf"/"dkim"/"dmarc"), or "none" when absent.</summary>
    public string Result(string method)
        => Find(method)?.Result ?? "none";

    /// <summary>The named method's result, or null when the header has no such method.</summary>
    public AuthMethodResult? Find(string method)
        => Results.FirstOrDefault(r => r.Method.Equals(method, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Result tokens are lower-cased by the reader, so these exact comparisons hold for a
    /// mixed-case header such as "SPF=Pass"; an absent method reads as "none" and so is neither
    /// pass nor fail.
    /// </summary>
    public bool SpfPass => Result("spf") == "pass";
    public bool DkimPass => Result("dkim") == "pass";
    public bool DmarcPass => Result("dmarc") == "pass";
    /// <summary>
    /// Fail is tested separately from pass because "none", "neutral", "softfail" and error results
    /// are neither, and callers can tell a missing verdict from a failed one.
    /// </summary>
    public bool SpfFail => Result("spf") == "fail";
    public bool DmarcFail => Result("dmarc") == "fail";

    /// <summary>The dkim method's header.d property — the domain the key was verified for
    /// (the signing domain), or null.</summary>
    public string? DkimDomain => Find("dkim")?.Property("header.d");

    /// <summary>The spf method's smtp.mailfrom property — the SMTP envelope sender the
    /// check ran against, or null.</summary>
    public string? SpfDomain => Find("spf")?.Property("smtp.mailfrom");

    /// <summary>True when a DKIM pass applies to the message's own From: domain —
    /// the binding RFC 7489 alignment that actually stops From: forgery (a genuine pass
    /// for one domain proves nothing about another). Null header.d never aligns.</summary>
    public bool DkimAlignedWith(string fromDomain)
        => Results.Any(r => r.Method.Equals("dkim", StringComparison.OrdinalIgnoreCase)
                            && r.Result == "pass"
                            && SpfDkimDmarcArcService.IsRelaxedAligned(r.Property("header.d"), fromDomain));

    /// <summary>True when an SPF pass applies to the message's own From: domain (RFC 7489
    /// §3.1.1 alignment on the envelope sender).</summary>
    public bool SpfAlignedWith(string fromDomain)
        => SpfPass && SpfDkimDmarcArcService.IsRelaxedAligned(SpfDomain, fromDomain);

    /// <summary>True when the From: domain is authenticated by THIS header: DMARC pass, or
    /// an aligned DKIM or SPF pass. The header may carry no DMARC result while SPF or
    /// DKIM passed, and dropping that genuine mail is the worse failure.</summary>
    public bool FromDomainAuthenticated(string fromDomain)
        => !string.IsNullOrWhiteSpace(fromDomain)
           && (DmarcPass || DkimAlignedWith(fromDomain) || SpfAlignedWith(fromDomain));
}
#pragma warning restore MA0048
