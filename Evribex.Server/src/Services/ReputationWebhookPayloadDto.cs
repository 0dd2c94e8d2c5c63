namespace Evribex.Server.Services;

/// <summary>One event in a POST body.</summary>
public sealed record ReputationWebhookPayloadDto(
    Guid EventId,
    string EventType,
    DateTimeOffset OccurredAtUtc,
    string? Recipient,
    string? Sender,
    string? DestinationDomain,
    string? MessageId,
    int? SmtpCode,
    string? Diagnostic,
    string? Reason);
