/*
 * Declares an immutable record of inbound parse route settings in which every parameter has a
 * default, so callers can supply any subset.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Nullable members default to null and required strings to empty; ClearSpamThreshold is a separate
/// flag alongside the nullable SpamThreshold.
/// </summary>
public sealed record InboundParseRouteUpsertDto(
    Guid? Id = null,
    Guid? TenantId = null,
    string Name = "",
    string RecipientPattern = "",
    string? Mode = null,
    string WebhookUrl = "",
    string? Secret = null,
    bool? IncludeRawMime = null,
    long? MaxAttachmentBytes = null,
    double? SpamThreshold = null,
    bool ClearSpamThreshold = false,
    bool? Enabled = null);
