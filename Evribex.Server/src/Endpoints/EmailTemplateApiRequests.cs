/*
 * Request bodies for the email template endpoints, carrying the fields to save a template, publish
 * it and render it; every parameter has a default, so callers may omit any field.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Content can come either as the Locales map, keyed by string, or as the flat Subject, body and
/// text fields.
/// </summary>
public sealed record EmailTemplateUpsertRequestDto(
    Guid? Id = null,
    Guid? TenantId = null,
    Guid? DomainId = null,
    string Slug = "",
    string Name = "",
    string? Description = null,
    string? Category = null,
    string? LayoutSlug = null,
    string? DefaultLocale = null,
    bool StrictVariables = false,
    Dictionary<string, EmailTemplateLocaleDto>? Locales = null,
    string? Subject = null,
    string? HtmlBody = null,
    string? TextBody = null,
    string? Html = null,
    string? Text = null,
    bool Publish = false,
    string? PublishComment = null);

public sealed record EmailTemplatePublishRequestDto(
    string? Comment = null,
    Guid? TenantId = null);

/// <summary>
/// Variables keeps each value as a raw JsonElement, so its JSON type survives. The nullable flags
/// and Version let an omitted value be told apart from false or zero.
/// </summary>
public sealed record EmailTemplateRenderRequestDto(
    string? Locale = null,
    Dictionary<string, JsonElement>? Variables = null,
    bool? StrictVariables = null,
    bool? UseDraft = null,
    int? Version = null,
    string? FallbackSubject = null);
