namespace Evribex.Security.Spam;

/// <summary>Verdict returned by <see cref="IAliasSenderLeakDetector"/>.</summary>
public sealed record AliasLeakVerdict(
    string AliasAddress,
    string ExpectedDomain,
    string ActualSenderDomain);
