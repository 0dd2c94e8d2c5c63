/*
 * Immutable records carrying domain settings, rename options and a node HELO host name; they hold
 * values only and do no checking.
 */
using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Non-nullable settings fall back to fixed defaults, such as 50 MB per message, while nullable
/// ones stay null when omitted, which tells them apart from an explicit false or zero.
/// </summary>
public sealed record UpsertDomainDto(
    Guid? Id,
    Guid TenantId,
    string Name,
    string PostmasterAddress,
    long MaxMessageSizeMb = 50,
    long QuotaGb = 50,
    int OutboundDailyLimit = 5000,
    bool IsBulkExempt = false,
    BlobLockMode RetentionLockMode = BlobLockMode.None,
    int RetentionDays = 0,
    bool GenerateDkimRsaKey = true,
    bool? IsActive = null,
    Guid? PrimaryDomainId = null,
    Guid? CatchAllPrincipalId = null,
    bool? UsePlusAddressing = null,
    string? PlusAddressingChar = null,
    int? MaxAccounts = null,
    int? OutboundHourlyLimit = null,
    bool? BimiEnabled = null,
    string? BimiSelector = null,
    string? BimiLogoUrl = null,
    string? BimiAuthorityUrl = null,
    string? BimiHostedSvg = null,
    string? BimiHostedVmcPem = null,
    string? NetBiosName = null);

/// <summary>
/// KeepOldAsAlias is true unless the caller passes false.
/// </summary>
public sealed record RenameDomainDto(
    string NewName,
    bool KeepOldAsAlias = true);

public sealed record UpdateNodeHeloDto(string HeloHostName);
