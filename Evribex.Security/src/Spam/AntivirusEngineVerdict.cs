namespace Evribex.Security.Spam;

/// <summary>
/// Antivirus verdict for one engine.
/// </summary>
public sealed record AntivirusEngineVerdict(
    string EngineId,
    string EngineName,
    bool Available,
    bool Infected,
    string Signature,
    int LatencyMs,
    string Detail);
