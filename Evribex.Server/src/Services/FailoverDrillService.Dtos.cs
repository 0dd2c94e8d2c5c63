namespace Evribex.Server.Services;

/// <summary>
/// Request and result DTOs for a failover drill.
/// </summary>
public sealed record FailoverDrillRequestDto(
    string? TargetNodeId = null,
    string? Notes = null,
    bool RequireMultiNode = false);

/// <summary>
/// Status and Id are free-form strings here, so the drill service decides their values.
/// </summary>
public sealed record FailoverDrillCheckItemDto(
    string Id,
    string Title,
    string Status,
    long DurationMs,
    string? Detail);

/// <summary>
/// HeldLockCount lets a drill compare leader locks per node.
/// </summary>
public sealed record FailoverDrillNodeSnapshotDto(
    string NodeId,
    string Hostname,
    string OperationalState,
    int HeldLockCount);
