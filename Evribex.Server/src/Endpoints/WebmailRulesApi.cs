/*
 * Describes one rule test result: the rule's name, whether it matched, a reason and an optional
 * error.
 */
using System.Text.Json.Serialization;
using Evribex.Core;

namespace Evribex.Server.Endpoints;

public sealed class TestRuleResultResponse
{
    public string FilterRuleName { get; set; } = "";
    public bool Matched { get; set; }
    public string Reason { get; set; } = "";
    public string? Error { get; set; }
}
