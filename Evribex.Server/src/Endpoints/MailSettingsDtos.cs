using System.Text.Json.Serialization;

namespace Evribex.Server.Endpoints;

/// <summary>Body for <c>PUT /api/mail/vacation</c>.</summary>
public sealed record UpdateVacationSettingsDto(
    [property: JsonRequired] bool Enabled,
    [property: JsonRequired] string Subject,
    [property: JsonRequired] string Body,
    DateTimeOffset? StartsAtUtc = null,
    DateTimeOffset? ExpiresAtUtc = null,
    bool? CalendarBlock = null,
    string? Language = null,
    string? BodyHtml = null,
    string? ExternalMode = null,
    string? ExternalAudience = null,
    string? ExternalSubject = null,
    string? ExternalBody = null,
    string? ExternalBodyHtml = null,
    bool? DeclineNewInvitations = null,
    bool? DeclineExistingMeetings = null,
    string? DeclineComment = null,
    string? TimeZone = null,
    /// <summary>Expected ETag from <c>GET /api/mail/vacation</c>; optimistic-concurrency guard.</summary>
    string? IfMatch = null);

/// <summary>Body for <c>PUT /api/mail/forwarding</c>.</summary>
public sealed record UpdateForwardingSettingsDto(
    [property: JsonRequired] string ForwardAddress,
    bool KeepLocalCopy = true,
    string? StepUpToken = null);

/// <summary>Body for <c>PUT /api/mail/rules</c> — the visual-builder rule list.</summary>
public sealed record SaveVisualRulesDto(
    [property: JsonRequired] IReadOnlyList<Evribex.Sieve.Models.VisualRule> Rules,
    /// <summary>A step-up token from <c>POST /api/mail/auth/step-up</c>.</summary>
    string? StepUpToken = null,
    /// <summary>Expected ETag from <c>GET /api/mail/rules</c>; optimistic-concurrency guard.</summary>
    string? IfMatch = null);

/// <summary>Body for <c>POST /api/mail/rules/test</c> — the Sandbox envelope.</summary>
public sealed record TestRulesRequestDto(
    [property: JsonRequired] string From,
    [property: JsonRequired] string To,
    [property: JsonRequired] string Subject,
    long SizeBytes = 2048,
    bool HasAttachments = false);
