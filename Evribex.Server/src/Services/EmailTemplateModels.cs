namespace Evribex.Server.Services;

/// <summary>
/// A tenant's (optionally domain-bound) sending template: the editable draft in several locales,
/// and the published versions that sends use unless the draft is asked for.
/// </summary>
public sealed class EmailTemplateEntry
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid? DomainId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>The layout wrapped around the body; empty for none.</summary>
    public string LayoutSlug { get; set; } = string.Empty;
    public string DefaultLocale { get; set; } = "en";
    /// <summary>Unknown variables fail the render instead of rendering empty.</summary>
    public bool StrictVariables { get; set; }
    public Dictionary<string, TemplateLocaleContent> Locales { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>0 while nothing is published.</summary>
    public int PublishedVersion { get; set; }
    public List<TemplateVersionEntry> Versions { get; set; } = [];
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>One locale of a template: subject and bodies, with template variables.</summary>
public sealed class TemplateLocaleContent
{
    public string Subject { get; set; } = string.Empty;
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
}

/// <summary>A published, immutable snapshot of a template.</summary>
public sealed class TemplateVersionEntry
{
    public int Version { get; set; }
    public DateTimeOffset PublishedAtUtc { get; set; }
    public string PublishedBy { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public string LayoutSlug { get; set; } = string.Empty;
    public string DefaultLocale { get; set; } = "en";
    public bool StrictVariables { get; set; }
    public Dictionary<string, TemplateLocaleContent> Locales { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A layout: HTML and text wrappers with a <c>{{{body}}}</c> slot for the template's body.</summary>
public sealed class EmailTemplateLayout
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid? DomainId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string HtmlWrapper { get; set; } = "{{{body}}}";
    public string TextWrapper { get; set; } = "{{{body}}}";
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
