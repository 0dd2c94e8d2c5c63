/*
 * Holds a delivery widget token's scope and limits, and turns its tenant, owner and API key into a
 * delivery access filter.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed record DeliveryWidgetToken(
    Guid KeyId,
    Guid TenantId,
    Guid? OwnerPrincipalId,
    Guid? ApiKeyId,
    Guid? SendId,
    string? BatchId,
    bool IncludeRecipients,
    IReadOnlyList<string> Origins,
    DateTimeOffset ExpiresAtUtc,
    string Nonce)
{
    /// <summary>
    /// Builds a new filter on each read; the send, batch, origin and expiry limits are not part of
    /// it.
    /// </summary>
    public DeliveryAccessFilter Filter => new(TenantId, OwnerPrincipalId, ApiKeyId);
}
