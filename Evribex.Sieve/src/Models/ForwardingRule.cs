namespace Evribex.Sieve.Models;

/// <summary>
/// Service-level rule-less forwarder (SIEVE_SPEC §8.8.1). Forwards every
/// delivered message to <paramref name="ForwardToAddress"/>.
/// </summary>
public sealed record ForwardingRule(
    string ForwardToAddress,
    bool KeepLocalCopy = true);
