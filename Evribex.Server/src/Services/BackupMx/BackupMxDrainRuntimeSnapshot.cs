/*
 * Immutable positional record bundling a drain rate, connection counts and an optional next canary
 * time.
 */
using System;

namespace Evribex.Server.Services.BackupMx;

/// <summary>
/// Being a record, two snapshots with equal fields compare equal, and NextCanaryAtUtc may be null.
/// </summary>
public sealed record BackupMxDrainRuntimeSnapshot(
    int CurrentRatePerMin,
    int AllowedConnections,
    int ActiveConnections,
    DateTimeOffset? NextCanaryAtUtc);
