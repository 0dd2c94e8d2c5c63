/*
 * Positional records that carry request fields for audiences, contacts, double opt-in
 * subscriptions and CSV imports; every parameter has a default, so each record can be built with
 * no arguments.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// DoubleOptInDefault is a nullable bool, so leaving it out stays distinct from an explicit false.
/// </summary>
public sealed record EspAudienceUpsertDto(
    Guid? Id = null,
    Guid? TenantId = null,
    string Name = "",
    string? Description = null,
    string? DefaultLocale = null,
    bool? DoubleOptInDefault = null);

public sealed record EspContactUpsertDto(
    string Email = "",
    string? FirstName = null,
    string? LastName = null,
    string? Locale = null,
    string? Status = null,
    List<string>? Tags = null,
    Dictionary<string, string>? Attributes = null,
    List<string>? UnsubscribedTopics = null);

/// <summary>
/// Double opt-in subscription request body.
/// </summary>
public sealed record EspDoiSubscribeRequestDto(
    string Email = "",
    string? FirstName = null,
    string? LastName = null,
    string? Locale = null,
    List<string>? Tags = null,
    Dictionary<string, string>? Attributes = null,
    string? SourceHint = null,
    string? FromAddress = null,
    string? FromName = null,
    string? RedirectUrl = null,
    string? TemplateSlug = null,
    bool Resend = false);

/// <summary>
/// Csv holds the whole import as one string inside JSON; both fields default to null.
/// </summary>
public sealed record EspCsvImportJsonDto(string? Csv = null, string? DefaultStatus = null);
