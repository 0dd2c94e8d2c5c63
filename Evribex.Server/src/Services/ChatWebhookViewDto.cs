namespace Evribex.Server.Services;

/// <summary>List / read-side view (never includes token hash).</summary>
public sealed record ChatWebhookViewDto(
    Guid Id,
    Guid ChannelId,
    string Name,
    string TokenPrefix,
    string CreatedByName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastUsedAtUtc,
    long MessageCount);

/// <summary>Webhook view together with its raw Token and path.</summary>
public sealed record ChatWebhookCreatedDto(
    ChatWebhookViewDto Webhook,
    string Token,
    string WebhookPath);
