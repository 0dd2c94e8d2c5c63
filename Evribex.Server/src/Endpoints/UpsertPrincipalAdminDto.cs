using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

// Request DTOs for the admin API.

/// <summary>
/// Payload for create (<see cref="Id"/> null) and update (<see cref="Id"/> set) of a principal.
/// </summary>
public sealed record UpsertPrincipalAdminDto(
    Guid? Id,
    Guid TenantId,
    Guid? DomainId,
    string Email,
    string DisplayName,
    string InitialPassword,   // plaintext
    AdminRole Role = AdminRole.None,
    long QuotaMb = 5120,
    int OutboundDailyLimit = 500,
    bool IsBulkExempt = false,
    bool IsActive = true,
    PrincipalType? Type = null,
    string? ForwardAddress = null,
    bool? ForwardKeepOriginal = null,
    bool? VacationEnabled = null,
    string? VacationSubject = null,
    string? VacationBody = null,
    DateTimeOffset? VacationStartsAtUtc = null,
    DateTimeOffset? VacationExpiresAtUtc = null,
    string? SignatureText = null,
    DistributionListMode? ListMode = null,
    string? ListSpecificSender = null,
    IReadOnlyList<string>? Members = null,
    string? PublicEncryptionKeyPem = null,
    string? Username = null,
    bool KeepAppPasswords = false);
