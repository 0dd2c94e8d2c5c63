/*
 * Immutable request records for an admin creating a webhook, needing only Url and Events, or
 * switching one on or off.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminWebhookCreateDto(
    string Url,
    List<string> Events,
    string? Description = null,
    Guid? TenantId = null,
    string? UserEmail = null);

public sealed record AdminWebhookToggleDto(bool Enabled);
