namespace Evribex.Security.Outbound;

/// <summary>
/// Result of checking a proposed send against all recipient volume rules.
/// If Allowed is false, the caller MUST NOT queue/deliver the message.
/// </summary>
public sealed record OutboundDecision(
    bool Allowed,
    string AlertFlag,               // "OK" | "WARN" | "LOCK"
    string ReasonCode,
    string Message,
    long ProjectedUserDailyRecipients,
    double? HistoricalDailyAverage = null,
    bool IsTemporary = false);
