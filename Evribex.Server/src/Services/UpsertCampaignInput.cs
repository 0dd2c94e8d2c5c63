/*
 * Declares one immutable value that carries a campaign's audience, tag and attribute filters,
 * sender, subject, template or body, tracking and schedule settings.
 */
using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>
/// Record equality compares every member, but the list and dictionary members compare by reference,
/// so two inputs holding equal yet separate collections are unequal.
/// </summary>
public sealed record UpsertCampaignInput(
    Guid? Id,
    string Name,
    Guid AudienceId,
    IReadOnlyList<string>? RequiredTags,
    IReadOnlyList<string>? ExcludedTags,
    IReadOnlyDictionary<string, string>? AttributeFilters,
    string? TopicSlug,
    string FromAddress,
    string? FromName,
    IReadOnlyList<string>? ReplyTo,
    string Subject,
    Guid? TemplateId,
    string? TemplateSlug,
    string? HtmlBody,
    string? TextBody,
    string? StreamSlug,
    bool? TrackOpens,
    string? TrackClicks,
    DateTimeOffset? ScheduledAtUtc);
