namespace Evribex.Core.Events;

/// <summary>Ein einzelner SMTP/Mailbox-Zustellereignis-Datensatz.</summary>
public sealed record MessageTraceRecordedEvent(
    Guid Id,
    DateTimeOffset TimestampUtc,
    Guid? TenantId,
    string Direction,
    string Status,
    string Sender,
    string Recipient,
    string? Subject,
    string? MessageIdHeader,
    long SizeBytes,
    string? RemoteHostOrIp,
    string? TlsSummary,
    int? SmtpStatusCode,
    string? SmtpResponse,
    double? SpamScore = null,
    int? LatencyMs = null,
    string? SenderService = null) : ServerEvent(TimestampUtc);
