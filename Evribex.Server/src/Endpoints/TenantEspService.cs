/*
 * Defines two immutable records carrying request data: one for creating or updating a topic, one
 * for a subscriber's unsubscribe choices.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Every parameter has a default, so callers may omit any field; Slug and NameDe default to empty
/// strings, the rest to null.
/// </summary>
public sealed record EspTopicUpsertDto(
    Guid? Id = null,
    Guid? TenantId = null,
    string Slug = "",
    string NameDe = "",
    string? NameEn = null,
    string? Name = null,
    string? DescriptionDe = null,
    string? DescriptionEn = null,
    string? Description = null,
    bool? IsDefault = null);

public sealed record EspPreferencesJsonUpdateDto(
    List<string>? UnsubscribedTopics = null,
    bool UnsubscribeAll = false);
