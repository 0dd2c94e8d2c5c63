namespace Evribex.Server.Services;

/// <summary>A tenant's contact list (audience) and its counters.</summary>
public sealed class EspAudience
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DefaultLocale { get; set; } = "de";
    /// <summary>Whether new contacts must confirm by double opt-in unless the call says otherwise.</summary>
    public bool DoubleOptInDefault { get; set; }
    public int TotalContacts { get; set; }
    public int SubscribedContacts { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>One recipient of an audience.</summary>
public sealed class AudienceContact
{
    public Guid Id { get; set; }
    public Guid AudienceId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>The workspace the contact belongs to; null when the audience names none.</summary>
    public string? WorkspaceId { get; set; }
    /// <summary>IANA zone of the contact; null when unknown.</summary>
    public string? Timezone { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string Locale { get; set; } = "de";
    /// <summary>subscribed, unsubscribed, pending, bounced or complained (see AudienceContactStatuses).</summary>
    public string Status { get; set; } = "subscribed";
    public DateTimeOffset? UnsubscribedAtUtc { get; set; }
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, string> Attributes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Slugs of the topics the contact opted out of.</summary>
    public List<string> UnsubscribedTopics { get; set; } = new();
    /// <summary>Proof of the double opt-in confirmation; null when the contact never confirmed.</summary>
    public GdprConsentProof? ConsentProof { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>What was recorded when a recipient confirmed a subscription (GDPR Art. 7(1)).</summary>
public sealed class GdprConsentProof
{
    public DateTimeOffset ConfirmedAtUtc { get; set; }
    /// <summary>SHA-256 of the confirmation token, never the token itself.</summary>
    public string TokenHashHex { get; set; } = string.Empty;
    public string? SourceHint { get; set; }
    public string? TemplateInfo { get; set; }
    /// <summary>Hash of the confirming client's address.</summary>
    public string? IpHashHex { get; set; }
    public bool DoubleOptIn { get; set; }
}

/// <summary>A subscription topic recipients can opt out of one by one.</summary>
public sealed class EspSubscriptionTopic
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string NameDe { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string? DescriptionDe { get; set; }
    public string? DescriptionEn { get; set; }
    public bool IsDefault { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>A broadcast campaign to (a filtered part of) an audience, and its progress.</summary>
public sealed class EspBroadcastCampaign
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid AudienceId { get; set; }
    /// <summary>The delivery batch id the campaign's sends are grouped under.</summary>
    public string BatchId { get; set; } = string.Empty;
    /// <summary>draft, scheduled, sending, sent, failed or cancelled.</summary>
    public string Status { get; set; } = "draft";
    public List<string> RequiredTags { get; set; } = new();
    public List<string> ExcludedTags { get; set; } = new();
    public Dictionary<string, string> AttributeFilters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? TopicSlug { get; set; }
    public string FromAddress { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public List<string> ReplyTo { get; set; } = new();
    public string Subject { get; set; } = string.Empty;
    public Guid? TemplateId { get; set; }
    public string? TemplateSlug { get; set; }
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    public string StreamSlug { get; set; } = "broadcast";
    public bool? TrackOpens { get; set; }
    public string? TrackClicks { get; set; }
    public DateTimeOffset? ScheduledAtUtc { get; set; }
    public DateTimeOffset? SentAtUtc { get; set; }
    public int TotalRecipients { get; set; }
    public int SentCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>A recipient's topic and marketing opt-outs within one tenant, across all audiences.</summary>
public sealed class TenantRecipientTopicEntry
{
    public Guid TenantId { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool MarketingUnsubscribed { get; set; }
    public List<string> UnsubscribedTopics { get; set; } = new();
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>What a preference-centre link shows: the recipient, the topics and the current opt-outs.</summary>
public sealed record PreferencesInspectionResult(
    bool Valid,
    Guid TenantId,
    string Email,
    string SenderDomain,
    string? SendId,
    bool MarketingUnsubscribed,
    IReadOnlyList<EspSubscriptionTopic> Topics,
    IReadOnlySet<string> UnsubscribedTopics,
    string? ErrorMessage);

/// <summary>What a double opt-in confirmation link stands for, and whether it can still be used.</summary>
public sealed record DoiInspectionResult(
    bool Valid,
    Guid TenantId,
    Guid AudienceId,
    string AudienceName,
    string Email,
    string Locale,
    string SenderDomain,
    string? RedirectUrl,
    bool AlreadyConfirmed,
    string? ErrorMessage);

/// <summary>Counts of a contact CSV import.</summary>
public sealed record CsvImportSummary(int Imported, int Updated, int Skipped, int Total);
