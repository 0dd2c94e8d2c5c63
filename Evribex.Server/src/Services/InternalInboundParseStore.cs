/*
 * Mutable models for inbound mail parsing. A route ties a tenant's domain and recipient pattern to
 * a webhook target, with an attachment size limit and an optional spam threshold. A delivery
 * records one inbound message, linked to its route by RouteId, along with its attempt state.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed class InboundParseRoute
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so new route ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid DomainId { get; set; }
    public string DomainName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RecipientPattern { get; set; } = string.Empty;
    public InboundParseMatchMode Mode { get; set; } = InboundParseMatchMode.WebhookOnly;
    public string WebhookUrl { get; set; } = string.Empty;
    public string SecretProtected { get; set; } = string.Empty;
    /// <summary>
    /// The default attachment cap is 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    public long MaxAttachmentBytes { get; set; } = 5 * 1024 * 1024;
    public bool IncludeRawMime { get; set; }
    public double? SpamThreshold { get; set; }
    public bool Enabled { get; set; } = true;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class InboundParseDelivery
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so ids look like "ipd_" plus 32
    /// characters.
    /// </summary>
    public string Id { get; init; } = "ipd_" + Guid.CreateVersion7().ToString("N");
    public Guid TenantId { get; init; }
    public Guid RouteId { get; init; }
    public string EventType { get; init; } = "inbound.email";
    public string Sender { get; init; } = string.Empty;
    public string Recipient { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string? MessageId { get; init; }
    public bool EInvoiceDetected { get; init; }
    /// <summary>
    /// Status, Attempts and the timing fields have setters, while the identity fields are
    /// init-only, so only the attempt state can change after creation.
    /// </summary>
    public string Status { get; set; } = "pending";
    public int Attempts { get; set; }
    public int? HttpStatus { get; set; }
    public string? Error { get; set; }
    public int DurationMs { get; set; }
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
    public DateTimeOffset? NextAttemptAtUtc { get; set; }
    /// <summary>
    /// Body starts as an empty array rather than null.
    /// </summary>
    internal byte[] Body { get; set; } = Array.Empty<byte>();
    internal int PendingBodyBytes;
}
