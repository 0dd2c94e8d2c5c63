/*
 * Carries the outcome of a license trial request, with an optional error, message and the license
 * evaluation snapshot.
 */
using Evribex.Core.Licensing;

namespace Evribex.Server.Services;

/// <summary>
/// Requested and AlreadyRequested default to false when callers omit them.
/// </summary>
public sealed record LicenseTrialResult(
    bool Succeeded,
    string? Error,
    string? Message,
    LicenseEvaluationSnapshot Snapshot,
    bool Requested = false,
    bool AlreadyRequested = false);
