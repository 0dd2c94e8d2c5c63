using System.Collections.Generic;

namespace Evribex.Security.Spam;

/// <summary>
/// Aggregate of antivirus engine verdicts for one message.
/// </summary>
public sealed record MultiEngineAntivirusScanResult(
    bool Infected,
    string WinningEngine,
    string WinningSignature,
    int TotalLatencyMs,
    IReadOnlyList<AntivirusEngineVerdict> EngineVerdicts,
    IReadOnlyList<string> ScannedTargets,
    bool ScanIncomplete = false);
