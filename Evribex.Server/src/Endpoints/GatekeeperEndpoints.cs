/*
 * Declares a request record that carries one string, Action, for a screener decision.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// As a positional record, two instances are equal when their Action strings match.
/// </summary>
public sealed record ScreenerDecisionRequestDto(string Action);
