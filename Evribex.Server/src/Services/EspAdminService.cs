/*
 * Request shapes for updating message streams, IP pools and monthly quotas, in which each list,
 * single item and flat field is optional.
 */
namespace Evribex.Server.Services;

public sealed record UpdateEspStreamsRequestDto(
    Guid? TenantId = null,
    IReadOnlyList<EspMessageStreamDto>? Streams = null,
    EspMessageStreamDto? Stream = null);

public sealed record UpdateEspPoolsRequestDto(
    IReadOnlyList<EspIpPoolDto>? Pools = null,
    EspIpPoolDto? Pool = null);

public sealed record TenantQuotaUpdateItemDto(
    Guid TenantId,
    long MonthlyLimit,
    int WarnAtPercent = 80);

/// <summary>
/// Unlike the tenant item, an omitted MonthlyLimit here defaults to zero.
/// </summary>
public sealed record ApiKeyQuotaUpdateItemDto(
    Guid ApiKeyId,
    Guid? TenantId = null,
    long MonthlyLimit = 0,
    int WarnAtPercent = 80);

/// <summary>
/// Carries quota lists alongside flat fields describing one quota, and nothing in the record
/// decides which of them applies.
/// </summary>
public sealed record UpdateEspMonthlyQuotasRequestDto(
    IReadOnlyList<TenantQuotaUpdateItemDto>? TenantQuotas = null,
    IReadOnlyList<ApiKeyQuotaUpdateItemDto>? ApiKeyQuotas = null,
    Guid? TenantId = null,
    Guid? ApiKeyId = null,
    long? MonthlyLimit = null,
    int? WarnAtPercent = null);
