/*
 * Defines two immutable positional records that carry request data; neither record validates its
 * values.
 */
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Every field is nullable and defaults to null, so callers set only the ones they need; no range
/// or combination is checked here.
/// </summary>
public sealed record RetentionTriggerDto(
    Guid? TenantId = null,
    Guid? DomainId = null,
    Guid? PrincipalId = null,
    Guid? PolicyId = null,
    UpsertRetentionPolicyDto? PreviewPolicy = null,
    DateTimeOffset? AsOfUtc = null,
    int? MaxSampleItems = null,
    int? MaxMessagesPerRun = null);

/// <summary>
/// Both fields default to null, so this record can be built with no arguments.
/// </summary>
public sealed record RetentionDispositionReviewRequestDto(string? Note = null, DateTimeOffset? AsOfUtc = null);
