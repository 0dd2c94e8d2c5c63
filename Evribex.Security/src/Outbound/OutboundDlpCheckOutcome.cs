namespace Evribex.Security.Outbound;

/// <summary>
/// Outcome of the outbound DLP check for one message. ModifiedMime tells that the enforcer changed
/// the message in memory (e.g. attachments moved to a secure share).
/// </summary>
public sealed record OutboundDlpCheckOutcome(
    bool Allowed,
    bool Quarantined,
    bool ModifiedMime,
    string? ErrorCode,
    string? ErrorMessage);
