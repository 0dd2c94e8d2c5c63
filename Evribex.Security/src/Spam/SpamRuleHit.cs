namespace Evribex.Security.Spam;

/// <summary>A single scored detection rule contribution.</summary>
public sealed record SpamRuleHit(string RuleId, double ScoreDelta, string Description);
