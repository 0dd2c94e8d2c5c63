namespace Evribex.Server.Services;

/// <summary>
/// One event for webhook subscribers: id (also the cluster de-duplication key), type, time,
/// tenant, the principals it concerns (a principal-bound subscription only gets its own) and the
/// data sent as JSON. Delivery events name the API key that sent the mail.
/// </summary>
public sealed class WebhookEvent
{
    public WebhookEvent(string id, string type, DateTimeOffset createdAtUtc, Guid tenantId,
        IReadOnlyCollection<Guid> principalIds, object? data, Guid? apiKeyId = null)
    {
        Id = id;
        Type = type;
        CreatedAtUtc = createdAtUtc;
        TenantId = tenantId;
        PrincipalIds = principalIds;
        Data = data;
        SourceKeyId = apiKeyId;
    }

    public string Id { get; }
    public string Type { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public Guid TenantId { get; }
    public IReadOnlyCollection<Guid> PrincipalIds { get; }
    public object? Data { get; }
    public Guid? SourceKeyId { get; }
}

/// <summary>A webhook subscription of a tenant (optionally bound to one principal); the signing secret is stored sealed.</summary>
public sealed class WebhookSubscription
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid? PrincipalId { get; set; }
    public string Url { get; set; } = string.Empty;
    public List<string> Events { get; set; } = [];
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string SecretProtected { get; set; } = string.Empty;
    /// <summary>The API key that created it.</summary>
    public Guid? CreatedByKeyId { get; set; }
    /// <summary>Delivery events only of mail sent with this key; null for all.</summary>
    public Guid? DeliveryKeyId { get; set; }
    /// <summary>Delivery events are folded into one request per window of this many seconds; 0 sends each at once.</summary>
    public int BatchSeconds { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>One delivery attempt chain of an event to a subscription: pending → succeeded / retrying / failed / dropped.</summary>
public sealed class WebhookDelivery
{
    public string Id { get; set; } = "whd_" + Guid.CreateVersion7().ToString("N");
    public Guid WebhookId { get; set; }
    public string EventId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public byte[] Body { get; set; } = [];
    public string Status { get; set; } = "pending";
    public int Attempts { get; set; }
    public int? HttpStatus { get; set; }
    public string? Error { get; set; }
    public int? DurationMs { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
    public DateTimeOffset? NextAttemptAtUtc { get; set; }
}
