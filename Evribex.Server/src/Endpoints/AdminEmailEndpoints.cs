/*
 * Two immutable positional records hold per-locale email template text and email layout fields,
 * with every parameter given a default.
 */
using System;

namespace Evribex.Server.Endpoints;

/// <summary>
/// The body text can sit in either of two pairs of optional fields, and all four default to null.
/// </summary>
public sealed record EmailTemplateLocaleDto(string Subject = "", string? HtmlBody = null, string? TextBody = null, string? Html = null, string? Text = null);
public sealed record EmailLayoutUpsertRequestDto(Guid? Id = null, Guid? TenantId = null, string Slug = "", string Name = "", string? Description = null, string? HtmlWrapper = null, string? TextWrapper = null);
