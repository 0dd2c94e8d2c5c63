namespace Evribex.Core.Abstractions;

/// <summary>
/// Per-recipient SMTP/Evribex delivery outcome. Carries the server's response code and status string so a
/// rejected external send can be distinguished from a neutral one by operators and by
/// <see cref="IDeliveryFeedback"/>.
/// </summary>
public sealed record DeliveryRecipientOutcome(
    string Recipient,
    DeliveryOutcomeKind Kind,
    int? SmtpCode,
    string? Response,
    string? TargetHost,
    bool? Tls,
    string Source = "smtp");
