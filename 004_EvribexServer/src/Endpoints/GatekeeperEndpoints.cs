namespace Evribex.Server.Endpoints;

/// <summary>
/// Pairs a proof-of-work nonce with a human answer; Reason may be null.
/// </summary>
public sealed record GatekeeperVerifyRequestDto(string ChallengeToken, string PowNonce, int HumanAnswer, string? Reason);

public sealed record ScreenerDecisionRequestDto(string Action);
