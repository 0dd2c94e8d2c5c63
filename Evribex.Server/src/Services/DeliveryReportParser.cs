namespace Evribex.Server.Services;

/// <summary>One parsed delivery failure.</summary>
public sealed record ParsedReportRecipient(
    string Address,                 // recipient address
    string? Action,                 // DSN Action value
    string? Status,                 // enhanced code, e.g. "5.1.1"
    int? SmtpCode,                  // 3-digit SMTP reply code
    string? Diagnostic,             // diagnostic / reason text
    string? BounceClass,            // class assigned by BounceClassifier; null = unclassified
    bool Permanent,                 // permanent (5xx) failure
    string? OriginalAddress = null); // original recipient address, when it differs from Address

/// <summary>
/// Result of parsing one inbound delivery report.
/// </summary>
public sealed record ParsedDeliveryReport(
    string Kind,
    IReadOnlyList<string> OriginalMessageIds,
    IReadOnlyList<ParsedReportRecipient> Recipients,
    string? FeedbackType = null,
    string? BodyText = null,
    IReadOnlyList<string>? AddressCandidates = null);
