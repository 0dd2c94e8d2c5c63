using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>Input for creating or updating an email layout.</summary>
public sealed record UpsertEmailLayoutInput(
    Guid? Id,
    string Slug,
    string Name,
    string? Description,
    string HtmlWrapper,
    string TextWrapper);

/// <summary>Input for creating or updating an email template.</summary>
public sealed record UpsertEmailTemplateInput(
    Guid? Id,
    Guid? DomainId,
    string Slug,
    string Name,
    string? Description,
    string? Category,
    string? LayoutSlug,
    string DefaultLocale,
    bool StrictVariables,
    IReadOnlyDictionary<string, TemplateLocaleContent> Locales,
    string? Subject = null,
    string? HtmlBody = null,
    string? TextBody = null,
    bool PublishImmediately = false,
    string? PublishComment = null);

/// <summary>Result of rendering a template inline.</summary>
public sealed record InlineRenderResult(
    bool Succeeded,
    string? Subject,
    string? HtmlBody,
    string? TextBody,
    string? ErrorCode = null,
    string? ErrorMessage = null);
