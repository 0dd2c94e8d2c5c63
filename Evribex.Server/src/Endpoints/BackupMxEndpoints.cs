/*
 * Defines two immutable request records that carry input for backup MX domain operations: one for
 * creating or updating a domain's settings, and one for discovering a domain by name. The code
 * holds data only and contains no logic.
 */
using System.Text.Json;
using Evribex.Protocols;
using Evribex.Server.Services;
using Evribex.Server.Services.BackupMx;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Every member has a default, so a request may set any subset of them. All members are nullable
/// and default to null except DomainName, which defaults to an empty string.
/// </summary>
public sealed record BackupMxUpsertDomainRequest(
    Guid? DomainId = null,
    Guid? TenantId = null,
    string DomainName = "",
    string? Mode = null,
    bool? Enabled = null,
    string? TargetHost = null,
    int? TargetPort = null,
    bool? AllowCustomTargetHost = null,
    string? M365Cloud = null,
    string? EntraTenantId = null,
    string? GraphClientId = null,
    string? CredentialType = null,
    string? ClientSecret = null,
    string? CertificatePfxBase64 = null,
    string? CertificatePassword = null,
    string? CertificateThumbprint = null,
    bool? AllowPlusAddressing = null,
    int? HoldDays = null,
    int? DrainRatePerMin = null,
    int? MaxConcurrentConnections = null,
    IReadOnlyList<string>? VipAddresses = null,
    IReadOnlyList<string>? AlertEmails = null,
    string? AlertWebhookUrl = null,
    string? AlertWebhookSecret = null,
    bool? ContinuityEmergencyActive = null,
    int? ContinuityAutoActivateMinutes = null,
    int? ShadowRetentionDays = null,
    bool? ContinuityRequireMicrosoftIp = null,
    string? ContinuityDkimSelector = null);

/// <summary>
/// DomainName is a required positional argument, while M365Cloud may be left out and then stays
/// null.
/// </summary>
public sealed record BackupMxDiscoverRequest(string DomainName, string? M365Cloud = null);
