/*
 * Immutable request records for an admin creating or updating an integration key; on create only
 * Label and Scopes must be given, and the rest default to null, "user" or false.
 */
namespace Evribex.Server.Endpoints;

public sealed record AdminIntegrationKeyCreateDto(
    string Label,
    List<string> Scopes,
    string Mode = "user",
    string? UserEmail = null,
    Guid? TenantId = null,
    Guid? DomainId = null,
    List<string>? AllowedCidrs = null,
    int? ExpiresInDays = null,
    string? SenderAddress = null,
    bool AllowPrivilegedActAs = false,
    List<string>? AllowedOrigins = null);

/// <summary>
/// On update only Scopes is required; Label and AllowedOrigins default to null when omitted.
/// </summary>
public sealed record AdminIntegrationKeyUpdateDto(
    List<string> Scopes,
    string? Label = null,
    List<string>? AllowedOrigins = null);
