namespace Evribex.Security.Spam;

/// <summary>
/// Result of <see cref="PhishingHeuristics.Analyze"/>: the rule hits, the registrable From domain
/// and the registrable domains of the links in the message.
/// </summary>
public sealed record PhishingAnalysis(
    IReadOnlyList<SpamRuleHit> Hits,
    string FromDomain,
    IReadOnlyList<string> LinkDomains);
