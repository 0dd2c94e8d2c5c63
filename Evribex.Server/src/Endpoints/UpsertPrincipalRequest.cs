using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Body of POST /api/admin/principals (create with no Id, update with one). Nullable settings
/// keep the stored value when left out; TenantId counts only for a ServerAdmin; QuotaMb and
/// OutboundDailyLimit default to the account defaults (5 GiB, 500 per day).
/// </summary>
public sealed record UpsertPrincipalRequest(
    Guid? Id = null,
    string? Email = null,
    string DisplayName = "",
    AdminRole Role = default,
    Guid TenantId = default,
    Guid? DomainId = null,
    PrincipalType? Type = null,
    bool IsActive = true,
    string? InitialPassword = null,
    string? Username = null,
    long QuotaMb = 5120,
    int OutboundDailyLimit = 500,
    bool IsBulkExempt = false,
    string? SignatureText = null,
    string? ForwardAddress = null,
    bool? ForwardKeepOriginal = null,
    bool? VacationEnabled = null,
    string? VacationSubject = null,
    string? VacationBody = null,
    DateTimeOffset? VacationStartsAtUtc = null,
    DateTimeOffset? VacationExpiresAtUtc = null,
    DistributionListMode? ListMode = null,
    string? ListSpecificSender = null,
    string? PublicEncryptionKeyPem = null,
    IReadOnlyList<string>? Members = null,
    bool KeepAppPasswords = false);
