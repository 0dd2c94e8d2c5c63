/*
 * Immutable result records for operator drain and resume of a node, each giving the node's state
 * before and after the action and whether it is ready for traffic.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Response DTOs for operator drain and resume.
/// </summary>
public sealed record NodeDrainResultDto(
    string NodeId,
    string PreviousState,
    string CurrentState,
    bool IsLocalNode,
    bool ReadyForTraffic,
    int ReleasedLeaderLocksCount,
    int RemainingInFlightOperations,
    bool TimedOut,
    long ElapsedMs,
    string? Reason,
    DateTimeOffset CompletedAtUtc);

/// <summary>
/// Unlike the drain result, this has no lock, in-flight or timeout fields.
/// </summary>
public sealed record NodeResumeResultDto(
    string NodeId,
    string PreviousState,
    string CurrentState,
    bool IsLocalNode,
    bool ReadyForTraffic,
    DateTimeOffset ResumedAtUtc);
