using System.Text.Json;

namespace Evribex.Server.Services;

/// <summary>
/// Request model for creating a BSI / NIS2 incident report.
/// </summary>
public sealed record CreateBsiIncidentRequestDto(
    string Stage = "early_warning_24h",
    string Title = "",
    string Severity = "hoch",
    DateTimeOffset? DetectedAtUtc = null,
    bool SuspectedMaliciousOrUnlawful = true,
    bool CrossBorderImpact = false,
    string Summary = "",
    string AffectedServices = "E-Mail / Groupware",
    string RootCauseAndVectors = "",
    string MitigationMeasures = "",
    int WindowHours = 72);
