/*
 * Immutable check result; the HTTP status and server version default to null, and the latency
 * defaults to zero.
 */
namespace Evribex.Core.Abstractions;

public sealed record MeetingProviderHealthResult(
    MeetingProviderKind Kind,
    string ProviderId,
    bool Succeeded,
    string Message,
    int? HttpStatusCode = null,
    long LatencyMs = 0,
    string? ServerVersion = null);
