using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>Create / replace an inbound route.</summary>
public sealed record UpsertInboundParseRouteInput(
    Guid? Id, string Name, string RecipientPattern, InboundParseMatchMode Mode, string WebhookUrl,
    string? Secret = null, bool IncludeRawMime = false, long? MaxAttachmentBytes = null,
    double? SpamThreshold = null, bool Enabled = true);
