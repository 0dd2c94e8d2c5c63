/*
 * Request body for creating a tenant API key, optionally narrowed to a domain, sender address or
 * CIDR list.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Role defaults to the zero value of AdminRole.
/// </summary>
public sealed record CreateApiKeyRequestDto(
    Guid TenantId,
    Guid? DomainId = null,
    string? SenderAddress = null,
    string Label = "API Key",
    AdminRole Role = default,
    IReadOnlyList<string>? AllowedCidrs = null,
    int? ExpiresInDays = null,
    int? OutboundDailyLimit = null,
    string? DefaultCategory = null,
    int? OutboundMonthlyLimit = null);
