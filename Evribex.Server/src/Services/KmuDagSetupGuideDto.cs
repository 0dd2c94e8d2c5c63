/*
 * Carries an immutable snapshot of DAG setup readiness: when it was evaluated, the local node,
 * pass counts, health URLs, a checklist and two configuration snippet strings.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

public sealed record KmuDagSetupGuideDto(
    DateTimeOffset EvaluatedAtUtc,
    string LocalNodeId,
    int ReadinessPercent,
    int PassedCount,
    int TotalCount,
    string HealthReadyUrl,
    string HealthLiveUrl,
    string PeerBlobBasePath,
    IReadOnlyList<KmuDagChecklistItemDto> Checklist,
    string HaProxySnippet,
    string AppSettingsSnippet);
