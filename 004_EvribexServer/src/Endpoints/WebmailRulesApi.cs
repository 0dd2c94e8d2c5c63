using System.Text.Json.Serialization;
using Evribex.Core;

namespace Evribex.Server.Endpoints;

/// <summary>
/// A null or empty Rules list clears every stored rule for the user.
/// </summary>
public sealed class SaveVisualRulesDto
{
    public List<VisualRuleDto>? Rules { get; set; }
}

/// <summary>
/// Must hold between 1 and 50 rules.
/// </summary>
public sealed class TestRulesRequestDto
{
    public List<VisualRuleDto>? Rules { get; set; }
}

/// <summary>
/// Returned by the rule test; a rule appears once per matching inbox message.
/// </summary>
public sealed class TestRuleResultResponse
{
    public string FilterRuleName { get; set; } = "";
    public bool Matched { get; set; }
    public string Reason { get; set; } = "";
    public string? Error { get; set; }
}
