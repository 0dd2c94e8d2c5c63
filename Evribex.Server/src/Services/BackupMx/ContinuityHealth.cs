/*
 * Immutable records carrying continuity readiness per user and as a summary, plus the counts
 * returned by an outbox sync and a shadow purge; none holds logic.
 */
using System.Collections.Generic;

namespace Evribex.Server.Services.BackupMx;

public sealed record ContinuityUserReadinessDto(
    string Address,
    string DisplayName,
    bool HasPasskey,
    bool HasPassword,
    bool HasTotp,
    bool Ready,
    int ShadowMessages);

public sealed record ContinuityReadinessSummaryDto(
    int TotalUsers,
    int ReadyUsers,
    int PasskeyUsers,
    int PasswordUsers,
    int TotpUsers,
    int ReadinessPercent,
    IReadOnlyList<ContinuityUserReadinessDto> Users);

/// <summary>
/// LastError is nullable, so readers must handle a result that carries no error text.
/// </summary>
public sealed record ContinuityOutboxSyncResult(int SyncedNow, int PendingRemaining, int FailedCount, string? LastError);

public sealed record ContinuityShadowPurgeResult(int PurgedMessages, int PurgedDedupEntries);
