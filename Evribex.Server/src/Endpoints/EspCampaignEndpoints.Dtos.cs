/*
 * Holds plain data shapes for creating or updating a campaign and for asking to send it, with
 * defaults so callers can leave fields out.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// An omitted AudienceId binds to Guid.Empty rather than null, and TrackClicks is a string, unlike
/// the boolean TrackOpens.
/// </summary>
public sealed record EspCampaignUpsertDto(
    Guid? Id = null,
    Guid? TenantId = null,
    string Name = "",
    Guid AudienceId = default,
    List<string>? RequiredTags = null,
    List<string>? ExcludedTags = null,
    Dictionary<string, string>? AttributeFilters = null,
    string? TopicSlug = null,
    string FromAddress = "",
    string? FromName = null,
    List<string>? ReplyTo = null,
    string? Subject = null,
    Guid? TemplateId = null,
    string? TemplateSlug = null,
    string? HtmlBody = null,
    string? Html = null,
    string? TextBody = null,
    string? Text = null,
    string? StreamSlug = null,
    bool? TrackOpens = null,
    string? TrackClicks = null,
    DateTimeOffset? ScheduledAtUtc = null);

/// <summary>
/// With no values given, SendNow is false and ScheduledAtUtc is null.
/// </summary>
public sealed record EspCampaignSendRequestDto(
    bool SendNow = false,
    DateTimeOffset? ScheduledAtUtc = null,
    Guid? TenantId = null);
