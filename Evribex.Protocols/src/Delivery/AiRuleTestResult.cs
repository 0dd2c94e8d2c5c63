using Evribex.Sieve;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Outcome of a what-if run of one conditional rule: whether it matched, the decision,
/// the resolved provider, whether that provider is a cloud service, which fields would
/// be sent, a reply excerpt and the run's duration.
/// </summary>
public sealed record AiRuleTestResult(
    bool Matched,
    SieveAiDecision Decision,
    string Provider,
    bool IsCloud,
    IReadOnlyList<string> SentFields,
    string Excerpt,
    long DurationMs);
