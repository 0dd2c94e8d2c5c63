/*
 * Immutable value record holding a rendered subject and HTML and text bodies, tagged with the
 * template id, slug, version and locale.
 */
using System;

namespace Evribex.Server.Services;

public sealed record RenderedEmailTemplate(
    string Subject,
    string HtmlBody,
    string TextBody,
    Guid TemplateId,
    string TemplateSlug,
    int Version,
    string Locale);
