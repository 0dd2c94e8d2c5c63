/*
 * Keeps every tenant's email layouts and templates in one state object that is shared across the
 * cluster, and renders templates into a subject, an HTML body and a plain-text body. Reads use
 * `_state.Current` directly. Every write goes through `_state.UpdateAsync` with a lambda that
 * changes the state and returns it, so errors found inside the lambda are passed out through
 * captured locals. `ExecuteAsync` loads the cluster state and then listens on the event bus.
 * Rendering resolves a template by id or slug, chooses a requested version, the published snapshot
 * or the draft, and picks a locale. It renders the Mustache parts against a variable root, wraps
 * them in a layout, and derives plain text from the HTML when the template has no text part.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Hosts cluster-consistent ESP email template CRUD, versioning, and rendering state.
/// Data lives in <c>esp-templates.json</c> under <c>DataDirectory</c>. Every cluster node observes the
/// same <see cref="IMailEventBus"/> channel (<c>esp:templates:v1</c>) so writes propagate instantaneously.
/// </summary>
public sealed partial class EmailTemplateService : BackgroundService, IEmailTemplateRenderer
{
    /// <summary>Built-in layout slug; not persisted, always resolvable for rendering fallback.</summary>
    public const string DefaultBusinessLayoutSlug = "default-business";

    /// <summary>Maximum persisted versions per template (older versions are pruned).</summary>
    public const int MaxVersionsPerTemplate = 20;

    /// <summary>Maximum templates per tenant (soft-cap to protect memory and cluster sync).</summary>
    public const int MaxTemplatesPerTenant = 500;

    /// <summary>Maximum custom layouts per tenant.</summary>
    public const int MaxLayoutsPerTenant = 100;

    /// <summary>
    /// Serializer settings handed to the state store. Matching property names case-insensitively
    /// lets stored JSON bind whatever casing its property names use.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Holds layouts and templates for all tenants together, so every lookup in this class filters
    /// by TenantId first. The list, find and render methods read Current without taking a copy.
    /// </summary>
    private readonly ClusterJsonStateStore<EmailTemplateState> _state;
    private readonly IMailStore _mailStore;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<EmailTemplateService> _logger;

    /// <summary>
    /// The constructor only wires up dependencies and builds the state store. Loading and syncing
    /// state start later, in ExecuteAsync.
    /// </summary>
    public EmailTemplateService(
        IClusterCoordinator cluster,
        IMailStore mailStore,
        IMailEventBus eventBus,
        IOptions<StorageOptions> storage,
        ILogger<EmailTemplateService> logger)
    {
        _mailStore = mailStore;
        _eventBus = eventBus;
        _logger = logger;
        // The channel string passed here is the same one named in the class summary, so every node
        // that builds the store this way shares the same updates.
        _state = new ClusterJsonStateStore<EmailTemplateState>(
            Path.Combine(storage.Value.DataDirectory, "esp-templates.json"),
            "esp:templates:v1",
            "esptemplates",
            cluster,
            logger,
            StateJson);
    }

    /// <summary>
    /// Runs for the lifetime of the hosted service, and the order of the two calls matters: cluster
    /// state is initialized first, and only then does listening begin.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Nothing is rethrown. A stop request ends the method quietly, and any other failure is
        // logged, after which this node no longer runs the listener.
        try
        {
            // Must complete before ListenAsync so that incoming bus messages are applied on top of
            // a loaded state rather than an empty default.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // graceful shutdown
        }
        catch (Exception ex)
        {
            // Logged only as a warning because the exception does not leave ExecuteAsync, so the
            // host itself keeps running.
            _logger.LogWarning(ex, "EmailTemplateService cluster listener stopped unexpectedly.");
        }
    }

    // ---------------- layouts ----------------

    /// <summary>Returns the synthetic built-in layout used when tenants do not override it.</summary>
    public static EmailTemplateLayout CreateBuiltInDefaultLayout(Guid tenantId) =>
        new()
        {
            Id = Guid.Empty,
            TenantId = tenantId,
            Slug = DefaultBusinessLayoutSlug,
            Name = "Standard Business Layout",
            Description = "Built-in clean responsive business wrapper ({{{body}}}).",
            HtmlWrapper = "<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"color-scheme\" content=\"light dark\"></head><body style=\"margin:0;padding:24px 12px;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;font-size:15px;line-height:1.6;\"><div style=\"max-width:600px;margin:0 auto;padding:28px;border:1px solid rgba(128,128,128,0.25);border-radius:12px;\">{{{body}}}</div></body></html>",
            TextWrapper = "{{{body}}}",
            CreatedAtUtc = DateTimeOffset.UnixEpoch,
            UpdatedAtUtc = DateTimeOffset.UnixEpoch,
        };

    /// <summary>
    /// Returns the tenant's stored layouts sorted by slug, ignoring case. The built-in layout is
    /// put in front only when the tenant has not stored its own layout under that slug. Example:
    /// stored slugs "promo" and "news" give default-business, news, promo.
    /// </summary>
    public IReadOnlyList<EmailTemplateLayout> ListLayouts(Guid tenantId)
    {
        var result = _state.Current.Layouts
            .Where(l => l.TenantId == tenantId)
            .OrderBy(l => l.Slug, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A stored tenant layout with the slug "default-business" takes the place of the synthetic
        // one, so that slug never appears twice.
        if (!result.Any(l => l.Slug.Equals(DefaultBusinessLayoutSlug, StringComparison.OrdinalIgnoreCase)))
        {
            // A new instance is built on each call, so callers never share or change a stored
            // object through it.
            result.Insert(0, CreateBuiltInDefaultLayout(tenantId));
        }

        return result;
    }

    /// <summary>
    /// Resolves in this order: by id, then by slug ignoring case, then the built-in default. Null
    /// or whitespace input returns null without searching.
    /// </summary>
    public EmailTemplateLayout? FindLayout(Guid tenantId, string? idOrSlug)
    {
        if (string.IsNullOrWhiteSpace(idOrSlug)) return null;
        // Trimming lets " news " match the slug "news".
        var q = idOrSlug.Trim();

        var tenantLayouts = _state.Current.Layouts.Where(l => l.TenantId == tenantId).ToList();

        // Guid.Empty is excluded because the built-in layout's Id is Guid.Empty. An input that
        // parses as a GUID but matches no id still falls through to the slug comparison.
        if (Guid.TryParse(q, out var gid) && gid != Guid.Empty)
        {
            var byId = tenantLayouts.FirstOrDefault(l => l.Id == gid);
            if (byId is not null) return byId;
        }

        var bySlug = tenantLayouts.FirstOrDefault(l => l.Slug.Equals(q, StringComparison.OrdinalIgnoreCase));
        if (bySlug is not null) return bySlug;

        // Reached only when the tenant has stored no layout with this slug, so a stored override
        // always wins over the built-in.
        if (q.Equals(DefaultBusinessLayoutSlug, StringComparison.OrdinalIgnoreCase))
        {
            return CreateBuiltInDefaultLayout(tenantId);
        }

        return null;
    }

    /// <summary>
    /// Checks everything that does not depend on stored state before entering UpdateAsync. Checks
    /// that need current state (id ownership, slug uniqueness, the per-tenant limit) run inside the
    /// update lambda. Returns either the saved layout or an error code with a message, never both.
    /// </summary>
    public async Task<(EmailTemplateLayout? Layout, string? ErrorCode, string? ErrorMessage)> UpsertLayoutAsync(
        Guid tenantId,
        UpsertEmailLayoutInput input,
        CancellationToken ct = default)
    {
        // The slug is lowercased before matching because the pattern accepts only lowercase.
        // Example: " My_Layout " becomes "my_layout", which passes; "-x" fails because the first
        // character must be a letter or digit.
        var slug = NormalizeSlug(input.Slug);
        if (!SlugRegex().IsMatch(slug))
        {
            return (null, "INVALID_LAYOUT_SLUG", "Layout slug must be 1-80 characters (lowercase letters, digits, '.', '_', '-').");
        }

        var name = (input.Name ?? string.Empty).Trim();
        // The name is trimmed first, so a name made only of spaces counts as missing. The 160
        // limit applies to the trimmed length.
        if (string.IsNullOrEmpty(name) || name.Length > 160)
        {
            return (null, "INVALID_LAYOUT_NAME", "Layout name is required (max. 160 characters).");
        }

        // An empty wrapper becomes the bare body placeholder. Both placeholder spellings are
        // Mustache's unescaped form, which matters because the wrapper is rendered with HTML
        // escaping and receives already rendered HTML as body.
        var htmlWrapper = string.IsNullOrWhiteSpace(input.HtmlWrapper) ? "{{{body}}}" : input.HtmlWrapper!;
        if (!htmlWrapper.Contains("{{{body}}}", StringComparison.Ordinal) && !htmlWrapper.Contains("{{&body}}", StringComparison.Ordinal))
        {
            return (null, "MISSING_BODY_PLACEHOLDER", "Layout htmlWrapper must include the {{{body}}} placeholder.");
        }

        // The text wrapper is not required to contain the body placeholder; it only has to pass
        // the syntax check below.
        var textWrapper = string.IsNullOrWhiteSpace(input.TextWrapper) ? "{{{body}}}" : input.TextWrapper!;

        // ValidateSyntax returns an error description, or null when the template parses.
        var htmlSyntaxError = MustacheTemplateEngine.ValidateSyntax(htmlWrapper);
        if (htmlSyntaxError is not null)
        {
            return (null, "INVALID_TEMPLATE_SYNTAX", $"Layout HTML syntax error: {htmlSyntaxError}");
        }

        var textSyntaxError = MustacheTemplateEngine.ValidateSyntax(textWrapper);
        if (textSyntaxError is not null)
        {
            return (null, "INVALID_TEMPLATE_SYNTAX", $"Layout text syntax error: {textSyntaxError}");
        }

        // These locals carry results out of the update lambda, which can only return the state
        // object.
        EmailTemplateLayout? saved = null;
        string? errCode = null;
        string? errMsg = null;

        await _state.UpdateAsync(s =>
        {
            // Check if ID is already owned by a DIFFERENT tenant
            if (input.Id.HasValue && input.Id.Value != Guid.Empty)
            {
                // Blocks a tenant from claiming or overwriting a layout id that another tenant
                // already owns. The state is returned unchanged.
                var requestedId = input.Id.Value;
                if (s.Layouts.Any(l => l.Id == requestedId && l.TenantId != tenantId))
                {
                    errCode = "LAYOUT_ID_CONFLICT";
                    errMsg = "Layout ID is already in use.";
                    return s;
                }
            }

            // The id match is limited to this tenant. An empty or missing id skips it.
            var existing = input.Id is { } lid && lid != Guid.Empty
                ? s.Layouts.FirstOrDefault(l => l.TenantId == tenantId && l.Id == lid)
                : null;

            // If we did not explicitly provide an ID or the ID was not found, try to match by slug
            existing ??= s.Layouts.FirstOrDefault(l => l.TenantId == tenantId && l.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase));

            // Finds a different layout of this tenant that already uses the slug. This happens
            // when the input id matched layout A but the new slug belongs to layout B, which would
            // otherwise leave two layouts with one slug.
            var bySlug = s.Layouts.FirstOrDefault(l =>
                l.TenantId == tenantId &&
                l.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase) &&
                (existing is null || l.Id != existing.Id));

            if (bySlug is not null)
            {
                errCode = "LAYOUT_SLUG_EXISTS";
                errMsg = $"A layout with slug '{slug}' already exists in this tenant.";
                return s;
            }

            // The limit applies only to creating a layout, so updates still work at the cap.
            // Example: with 100 stored layouts a new slug is rejected, but editing one of them is
            // accepted. The built-in layout is not stored and is not counted.
            if (existing is null && s.Layouts.Count(l => l.TenantId == tenantId) >= MaxLayoutsPerTenant)
            {
                errCode = "LAYOUT_LIMIT_REACHED";
                errMsg = $"At most {MaxLayoutsPerTenant} custom layouts per tenant.";
                return s;
            }

            var now = DateTimeOffset.UtcNow;
            if (existing is null)
            {
                // A requested non-empty id is kept. Otherwise Guid.CreateVersion7 issues a new,
                // time-ordered id. When an unknown id is supplied but the slug matches an existing
                // layout, that layout is updated and keeps its old id.
                existing = new EmailTemplateLayout
                {
                    Id = input.Id is { } newId && newId != Guid.Empty ? newId : Guid.CreateVersion7(),
                    TenantId = tenantId,
                    CreatedAtUtc = now,
                };
                // The new layout is added before its fields are filled in; the assignments below
                // complete it inside the same update.
                s.Layouts.Add(existing);
            }

            // Every upsert overwrites all editable fields, so an omitted description becomes an
            // empty string rather than keeping the old value.
            existing.Slug = slug;
            existing.Name = name;
            existing.Description = Truncate(input.Description, 400);
            existing.HtmlWrapper = htmlWrapper;
            existing.TextWrapper = textWrapper;
            existing.UpdatedAtUtc = now;
            saved = existing;
            return s;
        }, ct).ConfigureAwait(false);

        // errCode is checked rather than saved, because a failed update leaves saved null and sets
        // errCode.
        return errCode is not null
            ? (null, errCode, errMsg)
            : (saved, null, null);
    }

    /// <summary>
    /// Removes every layout of this tenant whose id equals the parsed GUID or whose slug equals the
    /// input, ignoring case. More than one layout can match. The built-in layout is not stored, so
    /// deleting "default-business" returns false unless the tenant saved its own.
    /// </summary>
    public async Task<bool> DeleteLayoutAsync(Guid tenantId, string idOrSlug, CancellationToken ct = default)
    {
        var removed = false;
        // A null input becomes an empty string. That cannot equal a slug that passed the slug
        // pattern, so nothing is removed.
        var q = (idOrSlug ?? string.Empty).Trim();
        var isGuid = Guid.TryParse(q, out var gid) && gid != Guid.Empty;

        await _state.UpdateAsync(s =>
        {
            var n = s.Layouts.RemoveAll(l =>
                l.TenantId == tenantId &&
                ((isGuid && l.Id == gid) || l.Slug.Equals(q, StringComparison.OrdinalIgnoreCase)));
            // Reports whether anything was removed, using the count RemoveAll returns.
            removed = n > 0;
            return s;
        }, ct).ConfigureAwait(false);

        return removed;
    }

    // ---------------- templates ----------------

    public IReadOnlyList<EmailTemplateEntry> ListTemplates(Guid tenantId, Guid? domainId = null, string? category = null)
    {
        // When domainId is given, templates bound to that domain and tenant-wide templates (null
        // DomainId) are both returned. Templates bound to other domains are left out.
        IEnumerable<EmailTemplateEntry> query = _state.Current.Templates.Where(t => t.TenantId == tenantId);
        if (domainId is { } did)
        {
            query = query.Where(t => t.DomainId == did || t.DomainId is null);
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            // The category filter ignores case; stored categories are lowercased on save.
            var cat = category.Trim();
            query = query.Where(t => t.Category.Equals(cat, StringComparison.OrdinalIgnoreCase));
        }

        // Within one slug, the tenant-wide template comes before domain-bound ones. Example:
        // "welcome" stored tenant-wide and for domain D lists the tenant-wide entry first.
        return query.OrderBy(t => t.Slug, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.DomainId is not null ? 1 : 0)
            .ToList();
    }

    /// <summary>
    /// Returns null for blank input. A GUID match wins over every slug rule and ignores domainId,
    /// so a template bound to another domain can still be returned by id.
    /// </summary>
    public EmailTemplateEntry? FindTemplate(Guid tenantId, string? idOrSlug, Guid? domainId = null)
    {
        if (string.IsNullOrWhiteSpace(idOrSlug)) return null;
        var q = idOrSlug.Trim();

        // The tenant's templates are put in a list once because the id match and the slug matches
        // below each scan it.
        var tenantTemplates = _state.Current.Templates.Where(t => t.TenantId == tenantId).ToList();

        if (Guid.TryParse(q, out var gid) && gid != Guid.Empty)
        {
            var byId = tenantTemplates.FirstOrDefault(t => t.Id == gid);
            if (byId is not null) return byId;
        }

        // Only resolve a matching slug within the template's own scope: prefer the domain-bound version first, then fallback to tenant-wide
        if (domainId is { } did)
        {
            // A template bound to the given domain beats a tenant-wide template with the same
            // slug.
            var boundMatch = tenantTemplates.FirstOrDefault(t => t.DomainId == did && t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase));
            if (boundMatch is not null) return boundMatch;
        }

        // Ties on slug go to the tenant-wide template first, because false sorts before true. A
        // template bound to a domain can still match when no domain is given and no tenant-wide one exists.
        return tenantTemplates.OrderBy(t => t.DomainId is not null ? 1 : 0).FirstOrDefault(t => (domainId is null || t.DomainId is null) && t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validates the input, normalizes the locale content and checks that the domain and layout
    /// references exist. Then, inside UpdateAsync, it creates or updates the draft and can publish
    /// it in the same step. Slugs are unique per tenant and domain scope, so the same slug can
    /// exist once tenant-wide and once for each domain.
    /// </summary>
    public async Task<(EmailTemplateEntry? Template, string? ErrorCode, string? ErrorMessage)> UpsertTemplateAsync(
        Guid tenantId,
        UpsertEmailTemplateInput input,
        string actor,
        CancellationToken ct = default)
    {
        var slug = NormalizeSlug(input.Slug);
        if (!SlugRegex().IsMatch(slug))
        {
            return (null, "INVALID_TEMPLATE_SLUG", "Template slug must be 1-80 characters (lowercase letters, digits, '.', '_', '-').");
        }

        var name = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 160)
        {
            return (null, "INVALID_TEMPLATE_NAME", "Template name is required (max. 160 characters).");
        }

        // Guid.Empty counts as no domain, which makes the template tenant-wide.
        Guid? normalizedDomainId = input.DomainId is { } domainId && domainId != Guid.Empty ? domainId : null;
        if (normalizedDomainId is { } domainScope)
        {
            // The domain must exist in the mail store and belong to this tenant; a domain owned by
            // another tenant is reported as not found.
            var domain = await _mailStore.GetDomainByIdAsync(domainScope, ct).ConfigureAwait(false);
            if (domain is null || domain.TenantId != tenantId)
            {
                return (null, "DOMAIN_NOT_FOUND", "The specified domain does not exist in this tenant.");
            }
        }

        // A default locale that is missing or fails normalization falls back to "de".
        var defaultLocale = NormalizeLocaleKey(input.DefaultLocale) ?? "de";
        var locales = new Dictionary<string, TemplateLocaleContent>(StringComparer.OrdinalIgnoreCase);
        if (input.Locales is { Count: > 0 })
        {
            // Keys that fail normalization and null values are skipped without an error. Keys that
            // normalize the same way overwrite each other, so "en_US" and "en-us" both end up as
            // "en-us" and the one enumerated last is kept.
            foreach (var (k, v) in input.Locales)
            {
                var nk = NormalizeLocaleKey(k);
                if (nk is null || v is null) continue;
                locales[nk] = new TemplateLocaleContent
                {
                    Subject = (v.Subject ?? string.Empty).Trim(),
                    HtmlBody = v.HtmlBody,
                    TextBody = v.TextBody,
                };
            }
        }

        // The top-level subject and bodies are used only when no locale entry survived. They are
        // stored under the default locale.
        if (locales.Count == 0 && (input.Subject is not null || input.HtmlBody is not null || input.TextBody is not null))
        {
            locales[defaultLocale] = new TemplateLocaleContent
            {
                Subject = (input.Subject ?? string.Empty).Trim(),
                HtmlBody = input.HtmlBody,
                TextBody = input.TextBody,
            };
        }

        if (locales.Count == 0)
        {
            return (null, "MISSING_TEMPLATE_CONTENT", "Provide at least one locale entry (or subject and htmlBody/textBody).");
        }

        if (!locales.ContainsKey(defaultLocale))
        {
            // When the default locale has no content, the first key in the dictionary's
            // enumeration order becomes the default.
            defaultLocale = locales.Keys.First();
        }

        foreach (var (localeKey, content) in locales)
        {
            // Each locale must have a subject and at least one non-blank body. The first locale
            // that fails ends the method with its key in the message.
            if (string.IsNullOrWhiteSpace(content.Subject))
            {
                return (null, "MISSING_SUBJECT", $"Subject is required for locale '{localeKey}'.");
            }

            if (string.IsNullOrWhiteSpace(content.HtmlBody) && string.IsNullOrWhiteSpace(content.TextBody))
            {
                return (null, "MISSING_BODY", $"Either htmlBody or textBody is required for locale '{localeKey}'.");
            }

            // Strict compile-check on all locales at save-time to prevent saving garbage templates that fail at runtime
            var subjErr = MustacheTemplateEngine.ValidateSyntax(content.Subject);
            if (subjErr is not null) return (null, "INVALID_TEMPLATE_SYNTAX", $"Locale '{localeKey}' subject syntax error: {subjErr}");

            if (!string.IsNullOrEmpty(content.HtmlBody))
            {
                var htmlErr = MustacheTemplateEngine.ValidateSyntax(content.HtmlBody);
                if (htmlErr is not null) return (null, "INVALID_TEMPLATE_SYNTAX", $"Locale '{localeKey}' HTML syntax error: {htmlErr}");
            }

            if (!string.IsNullOrEmpty(content.TextBody))
            {
                var textErr = MustacheTemplateEngine.ValidateSyntax(content.TextBody);
                if (textErr is not null) return (null, "INVALID_TEMPLATE_SYNTAX", $"Locale '{localeKey}' text syntax error: {textErr}");
            }
        }

        // A blank layout slug means no layout. Otherwise the slug must resolve through FindLayout,
        // which also accepts the built-in "default-business".
        var layoutSlug = string.IsNullOrWhiteSpace(input.LayoutSlug)
            ? null
            : NormalizeSlug(input.LayoutSlug!);
        if (layoutSlug is not null && FindLayout(tenantId, layoutSlug) is null)
        {
            return (null, "LAYOUT_NOT_FOUND", $"No layout with slug '{layoutSlug}' exists in this tenant.");
        }

        // A blank category defaults to "transactional". Any other value is trimmed and lowercased
        // so that filtering in ListTemplates matches it.
        var category = string.IsNullOrWhiteSpace(input.Category) ? "transactional" : input.Category.Trim().ToLowerInvariant();

        EmailTemplateEntry? saved = null;
        string? errCode = null;
        string? errMsg = null;

        await _state.UpdateAsync(s =>
        {
            // Check if ID is already owned by a DIFFERENT tenant
            if (input.Id.HasValue && input.Id.Value != Guid.Empty)
            {
                var requestedId = input.Id.Value;
                // Same cross-tenant id protection as for layouts: an id owned by another tenant is
                // rejected and nothing is changed.
                if (s.Templates.Any(t => t.Id == requestedId && t.TenantId != tenantId))
                {
                    errCode = "TEMPLATE_ID_CONFLICT";
                    errMsg = "Template ID is already in use.";
                    return s;
                }
            }

            var existing = input.Id is { } tid && tid != Guid.Empty
                ? s.Templates.FirstOrDefault(t => t.TenantId == tenantId && t.Id == tid)
                : null;

            // The slug fallback looks only in the target scope (same tenant, same DomainId). A
            // tenant-wide "welcome" is never updated by an upsert meant for a domain-bound
            // "welcome".
            existing ??= s.Templates.FirstOrDefault(t =>
                t.TenantId == tenantId &&
                t.DomainId == normalizedDomainId &&
                t.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase));

            // Catches a slug clash in the target scope. This includes moving a template found by
            // id to another domain where that slug is already taken.
            var bySlug = s.Templates.FirstOrDefault(t =>
                t.TenantId == tenantId &&
                t.DomainId == normalizedDomainId &&
                t.Slug.Equals(slug, StringComparison.OrdinalIgnoreCase) &&
                (existing is null || t.Id != existing.Id));

            if (bySlug is not null)
            {
                errCode = "TEMPLATE_SLUG_EXISTS";
                errMsg = $"A template with slug '{slug}' already exists in this scope.";
                return s;
            }

            // The cap counts all of the tenant's templates across every domain, and only creating
            // a template is blocked.
            if (existing is null && s.Templates.Count(t => t.TenantId == tenantId) >= MaxTemplatesPerTenant)
            {
                errCode = "TEMPLATE_LIMIT_REACHED";
                errMsg = $"At most {MaxTemplatesPerTenant} templates per tenant.";
                return s;
            }

            var now = DateTimeOffset.UtcNow;
            if (existing is null)
            {
                existing = new EmailTemplateEntry
                {
                    Id = input.Id is { } newId && newId != Guid.Empty ? newId : Guid.CreateVersion7(),
                    TenantId = tenantId,
                    CreatedAtUtc = now,
                };
                s.Templates.Add(existing);
            }

            // An update through the id can move a template between domain scopes, because DomainId
            // is overwritten here.
            existing.DomainId = normalizedDomainId;
            existing.Slug = slug;
            existing.Name = name;
            existing.Description = Truncate(input.Description, 400);
            existing.Category = category;
            existing.LayoutSlug = layoutSlug;
            existing.DefaultLocale = defaultLocale;
            existing.StrictVariables = input.StrictVariables;
            // The stored template gets its own copy of the locale dictionary, built with the
            // case-insensitive comparer.
            existing.Locales = CloneLocales(locales);
            existing.UpdatedAtUtc = now;

            if (input.PublishImmediately)
            {
                // Takes a version snapshot of the draft fields just assigned, using the same
                // timestamp as UpdatedAtUtc.
                PublishInPlace(existing, actor, input.PublishComment, now);
            }

            saved = existing;
            return s;
        }, ct).ConfigureAwait(false);

        return errCode is not null
            ? (null, errCode, errMsg)
            : (saved, null, null);
    }

    /// <summary>
    /// Publishes the current draft of a template found by id or slug and returns the updated
    /// template. Unlike FindTemplate there is no domain argument.
    /// </summary>
    public async Task<(EmailTemplateEntry? Template, string? ErrorCode, string? ErrorMessage)> PublishTemplateAsync(
        Guid tenantId,
        string idOrSlug,
        string actor,
        string? comment = null,
        CancellationToken ct = default)
    {
        EmailTemplateEntry? updated = null;
        string? errCode = null;
        string? errMsg = null;

        var q = (idOrSlug ?? string.Empty).Trim();
        var isGuid = Guid.TryParse(q, out var gid) && gid != Guid.Empty;

        await _state.UpdateAsync(s =>
        {
            // For a slug, the tenant-wide template is chosen before domain-bound ones. Example:
            // "welcome" existing tenant-wide and for domain D publishes the tenant-wide one, so
            // the D-bound template can be published only by its id.
            var existing = s.Templates
                .Where(t => t.TenantId == tenantId)
                .OrderBy(t => t.DomainId is not null ? 1 : 0)
                .FirstOrDefault(t => (isGuid && t.Id == gid) || t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase));

            if (existing is null)
            {
                errCode = "TEMPLATE_NOT_FOUND";
                errMsg = "No such email template in this tenant.";
                return s;
            }

            // A template without locale content cannot be published, because rendering would then
            // fail with an empty locale.
            if (existing.Locales.Count == 0)
            {
                errCode = "EMPTY_TEMPLATE_DRAFT";
                errMsg = "Cannot publish an empty template draft.";
                return s;
            }

            PublishInPlace(existing, actor, comment, DateTimeOffset.UtcNow);
            updated = existing;
            return s;
        }, ct).ConfigureAwait(false);

        return errCode is not null
            ? (null, errCode, errMsg)
            : (updated, null, null);
    }

    /// <summary>
    /// Removes every match of this tenant by id or slug across all domain scopes. Deleting
    /// "welcome" removes the tenant-wide template and every domain-bound "welcome".
    /// </summary>
    public async Task<bool> DeleteTemplateAsync(Guid tenantId, string idOrSlug, CancellationToken ct = default)
    {
        var removed = false;
        var q = (idOrSlug ?? string.Empty).Trim();
        var isGuid = Guid.TryParse(q, out var gid) && gid != Guid.Empty;

        await _state.UpdateAsync(s =>
        {
            // Slug comparison ignores case, matching how slugs are stored lowercased.
            var n = s.Templates.RemoveAll(t =>
                t.TenantId == tenantId &&
                ((isGuid && t.Id == gid) || t.Slug.Equals(q, StringComparison.OrdinalIgnoreCase)));
            removed = n > 0;
            return s;
        }, ct).ConfigureAwait(false);

        return removed;
    }

    /// <summary>
    /// Adds a version snapshot of the current draft and makes it the published version. It changes
    /// the template object it is given, so callers run it inside UpdateAsync.
    /// </summary>
    private static void PublishInPlace(EmailTemplateEntry template, string actor, string? comment, DateTimeOffset now)
    {
        // Taking the maximum of PublishedVersion and the highest kept version means a version
        // number is not reused after older versions are pruned. Example: PublishedVersion 3 with
        // versions 1 to 3 gives 4. With no versions at all it gives 1.
        var nextVersion = Math.Max(template.PublishedVersion, template.Versions.Select(v => v.Version).DefaultIfEmpty(0).Max()) + 1;
        template.PublishedVersion = nextVersion;
        template.UpdatedAtUtc = now;

        // The snapshot copies the layout slug, default locale, strict flag and a cloned locale
        // dictionary. Later draft edits therefore do not change what is rendered for this
        // published version.
        template.Versions.Add(new TemplateVersionEntry
        {
            Version = nextVersion,
            PublishedAtUtc = now,
            PublishedBy = string.IsNullOrWhiteSpace(actor) ? "api" : actor,
            Comment = string.IsNullOrWhiteSpace(comment) ? null : Truncate(comment, 240),
            LayoutSlug = template.LayoutSlug,
            DefaultLocale = template.DefaultLocale,
            StrictVariables = template.StrictVariables,
            Locales = CloneLocales(template.Locales),
        });

        // Keeps the MaxVersionsPerTemplate newest versions in ascending order. Example: after
        // publishing version 21 the list holds versions 2 to 21, and rendering version 1 then
        // returns TEMPLATE_VERSION_NOT_FOUND.
        if (template.Versions.Count > MaxVersionsPerTemplate)
        {
            template.Versions = template.Versions
                .OrderByDescending(v => v.Version)
                .Take(MaxVersionsPerTemplate)
                .OrderBy(v => v.Version)
                .ToList();
        }
    }

    // ---------------- rendering ----------------

    public Task<(RenderedEmailTemplate? Rendered, string? ErrorCode, string? ErrorMessage)> RenderForSendAsync(
        Guid tenantId,
        Guid? domainId,
        Guid? templateId,
        string? templateSlug,
        string? locale,
        IReadOnlyDictionary<string, object?> variables,
        string? fallbackSubject = null,
        bool? strictVariablesOverride = null,
        CancellationToken ct = default)
    {
        // Sending always uses the published path with no explicit version. A template that was
        // never published renders from its draft.
        var result = RenderStoredTemplate(
            tenantId,
            domainId,
            templateId,
            templateSlug,
            locale,
            variables,
            fallbackSubject,
            strictVariablesOverride,
            useDraft: false,
            requestedVersion: null,
            ct);
        // All the work is synchronous, so the result is wrapped in a task that has already
        // completed.
        return Task.FromResult(result);
    }

    /// <summary>
    /// Resolve a stored template and render it. When <paramref name="useDraft"/> is true, the draft
    /// content (latest edits) is used; otherwise the published version is used (or the optional
    /// <paramref name="requestedVersion"/>).
    /// </summary>
    public (RenderedEmailTemplate? Rendered, string? ErrorCode, string? ErrorMessage) RenderStoredTemplate(
        Guid tenantId,
        Guid? domainId,
        Guid? templateId,
        string? templateSlug,
        string? locale,
        IReadOnlyDictionary<string, object?> variables,
        string? fallbackSubject = null,
        bool? strictVariablesOverride = null,
        bool useDraft = false,
        int? requestedVersion = null,
        CancellationToken ct = default)
    {
        // An id, when given, takes priority over the slug. If the id matches nothing, the slug is
        // not tried and the result is TEMPLATE_NOT_FOUND.
        EmailTemplateEntry? template = null;
        if (templateId is { } tid && tid != Guid.Empty)
        {
            template = _state.Current.Templates.FirstOrDefault(t => t.TenantId == tenantId && t.Id == tid);
            // The mismatch error applies only when both the template and the request name a domain
            // and the two differ. Tenant-wide templates and requests with no domain pass.
            if (template is not null && template.DomainId is not null && domainId is not null && template.DomainId != domainId)
            {
                return (null, "TEMPLATE_DOMAIN_MISMATCH", "This template is restricted to a different sender domain.");
            }
        }
        else if (!string.IsNullOrWhiteSpace(templateSlug))
        {
            // A slug lookup goes through FindTemplate, which prefers the template bound to the
            // requested domain and falls back to the tenant-wide one.
            template = FindTemplate(tenantId, templateSlug, domainId);
        }

        if (template is null)
        {
            return (null, "TEMPLATE_NOT_FOUND", "The requested email template was not found in this tenant.");
        }

        string activeLayoutSlug;
        string activeDefaultLocale;
        bool activeStrict;
        Dictionary<string, TemplateLocaleContent> sourceLocales;
        int activeVersion;

        // An explicit positive version overrides useDraft and renders that stored snapshot. Zero
        // or a negative number is treated as no version.
        if (requestedVersion is { } rv && rv > 0)
        {
            var versionEntry = template.Versions.FirstOrDefault(v => v.Version == rv);
            if (versionEntry is null)
            {
                return (null, "TEMPLATE_VERSION_NOT_FOUND", $"Version {rv} does not exist on template '{template.Slug}'.");
            }

            activeVersion = versionEntry.Version;
            activeLayoutSlug = versionEntry.LayoutSlug;
            activeDefaultLocale = versionEntry.DefaultLocale;
            // A non-null strictVariablesOverride wins over the flag stored on the snapshot or
            // draft, in every branch below.
            activeStrict = strictVariablesOverride ?? versionEntry.StrictVariables;
            sourceLocales = versionEntry.Locales;
        }
        else
        {
            // Renders the published snapshot unless the draft was asked for or nothing has been
            // published (PublishedVersion 0).
            if (!useDraft && template.PublishedVersion > 0)
            {
                var publishedVersionEntry = template.Versions.FirstOrDefault(v => v.Version == template.PublishedVersion);
                if (publishedVersionEntry is not null)
                {
                    activeVersion = publishedVersionEntry.Version;
                    activeLayoutSlug = publishedVersionEntry.LayoutSlug;
                    activeDefaultLocale = publishedVersionEntry.DefaultLocale;
                    activeStrict = strictVariablesOverride ?? publishedVersionEntry.StrictVariables;
                    sourceLocales = publishedVersionEntry.Locales;
                }
                else
                {
                    // When the published version number has no snapshot in Versions, draft fields
                    // are rendered but PublishedVersion is still reported as the version.
                    activeVersion = template.PublishedVersion;
                    activeLayoutSlug = template.LayoutSlug;
                    activeDefaultLocale = template.DefaultLocale;
                    activeStrict = strictVariablesOverride ?? template.StrictVariables;
                    sourceLocales = template.Locales;
                }
            }
            else
            {
                // The draft path reports PublishedVersion too, so a draft of a template that was
                // never published reports version 0.
                activeVersion = template.PublishedVersion;
                activeLayoutSlug = template.LayoutSlug;
                activeDefaultLocale = template.DefaultLocale;
                activeStrict = strictVariablesOverride ?? template.StrictVariables;
                sourceLocales = template.Locales;
            }
        }

        // Select locale
        var (pickedLocale, content) = PickLocale(sourceLocales, locale, activeDefaultLocale);
        // PickLocale returns null content only when the locale dictionary is empty.
        if (content is null)
        {
            return (null, "TEMPLATE_LOCALE_EMPTY", $"Template '{template.Slug}' has no locale content.");
        }

        // The locale that was picked is passed on, rather than the requested one, so the
        // template's locale variable names the content actually used.
        var result = RenderInline(
            content.Subject,
            content.HtmlBody,
            content.TextBody,
            activeLayoutSlug,
            tenantId,
            pickedLocale,
            variables,
            strictVariables: activeStrict,
            fallbackSubject: fallbackSubject,
            ct: ct);

        if (!result.Succeeded)
        {
            return (null, result.ErrorCode, result.ErrorMessage);
        }

        // The result records which template, version and locale produced the output, next to the
        // rendered parts.
        var rendered = new RenderedEmailTemplate(
            result.Subject,
            result.HtmlBody,
            result.TextBody,
            template.Id,
            template.Slug,
            activeVersion,
            pickedLocale);
        return (rendered, null, null);
    }

    /// <summary>
    /// Renders an inline subject, HTML part and text part against the caller's variables and
    /// optionally wraps the bodies in a layout. The first failing render step returns its engine
    /// error, with Succeeded false and an empty subject.
    /// </summary>
    public InlineRenderResult RenderInline(
        string? subjectTemplate,
        string? htmlTemplate,
        string? textTemplate,
        string? layoutSlug,
        Guid? tenantId,
        string? locale,
        IReadOnlyDictionary<string, object?> variables,
        bool strictVariables = false,
        string? fallbackSubject = null,
        CancellationToken ct = default)
    {
        // The same variable root is used for the subject and both bodies; it is built once here.
        var root = BuildVariableRoot(variables, locale);

        // The subject is rendered without HTML escaping because it goes into a mail header and not
        // into markup.
        var (subjectRendered, subjectErr, subjectErrMsg) = MustacheTemplateEngine.Render(
            subjectTemplate ?? string.Empty,
            root,
            htmlEscape: false,
            strictVariables: strictVariables,
            ct);
        if (subjectErr is not null)
        {
            return new InlineRenderResult(false, string.Empty, null, null, subjectErr, subjectErrMsg);
        }

        // Line breaks are folded into single spaces so the subject stays on one line. The fallback
        // subject is used only when the rendered subject ends up empty.
        var subject = StripLineBreaks(subjectRendered ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(subject) && !string.IsNullOrWhiteSpace(fallbackSubject))
        {
            subject = StripLineBreaks(fallbackSubject!).Trim();
        }

        // Resolve the layout (custom or built-in default)
        EmailTemplateLayout? resolvedLayout = null;
        // With a tenant, FindLayout resolves stored layouts and the built-in one. Without a
        // tenant, only "default-business" resolves. An unknown slug is not an error; the body is
        // simply left unwrapped.
        if (!string.IsNullOrWhiteSpace(layoutSlug) && tenantId is { } tid && tid != Guid.Empty)
        {
            resolvedLayout = FindLayout(tid, layoutSlug);
        }
        else if (!string.IsNullOrWhiteSpace(layoutSlug) && layoutSlug.Equals(DefaultBusinessLayoutSlug, StringComparison.OrdinalIgnoreCase))
        {
            resolvedLayout = CreateBuiltInDefaultLayout(Guid.Empty);
        }

        string? bodyHtml = null;
        if (!string.IsNullOrWhiteSpace(htmlTemplate))
        {
            // The HTML body is rendered with escaping, so variable values are HTML-encoded where
            // the template uses the escaped placeholder form.
            var (renderedHtml, htmlErr, htmlErrMsg) = MustacheTemplateEngine.Render(htmlTemplate!, root, htmlEscape: true, strictVariables: strictVariables, ct);
            if (htmlErr is not null)
            {
                return new InlineRenderResult(false, string.Empty, null, null, htmlErr, htmlErrMsg);
            }

            if (resolvedLayout is not null && !string.IsNullOrWhiteSpace(resolvedLayout.HtmlWrapper))
            {
                // The wrapper sees every root variable plus body and subject. These two override
                // caller variables with the same name in any letter case.
                var wrapperVariables = new Dictionary<string, object?>(root, StringComparer.OrdinalIgnoreCase)
                {
                    ["body"] = renderedHtml ?? string.Empty,
                    ["subject"] = subject,
                };
                // Wrappers are always rendered non-strict, whatever the template's setting.
                var (wrapped, wrapErr, wrapErrMsg) = MustacheTemplateEngine.Render(resolvedLayout.HtmlWrapper!, wrapperVariables, htmlEscape: true, strictVariables: false, ct);
                if (wrapErr is not null)
                {
                    return new InlineRenderResult(false, string.Empty, null, null, wrapErr, wrapErrMsg);
                }

                bodyHtml = wrapped;
            }
            else
            {
                bodyHtml = renderedHtml;
            }
        }

        string? bodyText = null;
        if (!string.IsNullOrWhiteSpace(textTemplate))
        {
            var (renderedText, textErr, textErrMsg) = MustacheTemplateEngine.Render(textTemplate!, root, htmlEscape: false, strictVariables: strictVariables, ct);
            if (textErr is not null)
            {
                return new InlineRenderResult(false, string.Empty, null, null, textErr, textErrMsg);
            }

            // A text wrapper that is exactly the bare body placeholder would reproduce the text
            // unchanged, so that render is skipped. The built-in layout's text wrapper is that
            // placeholder.
            if (resolvedLayout is not null && !string.IsNullOrWhiteSpace(resolvedLayout.TextWrapper) && resolvedLayout.TextWrapper != "{{{body}}}")
            {
                var wrapperVariables = new Dictionary<string, object?>(root, StringComparer.OrdinalIgnoreCase)
                {
                    ["body"] = renderedText ?? string.Empty,
                    ["subject"] = subject,
                };
                var (wrapped, wrapErr, wrapErrMsg) = MustacheTemplateEngine.Render(resolvedLayout.TextWrapper!, wrapperVariables, htmlEscape: false, strictVariables: false, ct);
                if (wrapErr is not null)
                {
                    return new InlineRenderResult(false, string.Empty, null, null, wrapErr, wrapErrMsg);
                }

                bodyText = wrapped;
            }
            else
            {
                bodyText = renderedText;
            }
        }
        else if (!string.IsNullOrWhiteSpace(bodyHtml))
        {
            // Derive plain text from the HTML rendering when the template has no separate text part
            bodyText = HtmlToPlainText(bodyHtml);
        }

        // Success can carry null bodies when both body templates were blank; only the subject is
        // always set.
        return new InlineRenderResult(true, subject, bodyHtml, bodyText, null, null);
    }

    // ---------------- helpers ----------------

    private static Dictionary<string, object?> BuildVariableRoot(IReadOnlyDictionary<string, object?>? variables, string? locale)
    {
        // Keys are case-insensitive, so "Name" and "name" from the caller refer to the same
        // variable and the later one wins.
        var root = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(locale))
        {
            root["locale"] = locale.Trim();
        }

        // The current UTC year, formatted with invariant culture.
        root["currentYear"] = DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture);

        if (variables is not null)
        {
            // Caller variables are added after the built-in ones, so a caller-supplied
            // "currentYear" or "locale" replaces them. Blank keys are skipped.
            foreach (var (key, value) in variables)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                root[key] = value;
            }
        }

        return root;
    }

    /// <summary>Chooses the best locale content: exact match, then language part, then default, then anything.</summary>
    private static (string Locale, TemplateLocaleContent? Content) PickLocale(
        Dictionary<string, TemplateLocaleContent> locales,
        string? requested,
        string defaultLocale)
    {
        // Order of preference: exact key, then the language part before the first dash, then the
        // default locale, then "de", then "en", then the first entry. The key returned is the one
        // that matched, not the requested one.
        if (locales.Count == 0)
        {
            return (defaultLocale, null);
        }

        if (!string.IsNullOrWhiteSpace(requested))
        {
            // The request is normalized the way NormalizeLocaleKey stores keys. Example: with keys
            // de and en, "en_GB" becomes "en-gb", finds no exact entry, and its base "en" matches.
            var key = requested.Trim().Replace('_', '-').ToLowerInvariant();
            if (locales.TryGetValue(key, out var exact))
            {
                return (key, exact);
            }

            var dash = key.IndexOf('-');
            // dash > 0 excludes a leading dash, which would leave an empty base key.
            if (dash > 0)
            {
                var baseKey = key[..dash];
                if (locales.TryGetValue(baseKey, out var baseHit))
                {
                    return (baseKey, baseHit);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(defaultLocale) && locales.TryGetValue(defaultLocale, out var def))
        {
            return (defaultLocale, def);
        }

        if (locales.TryGetValue("de", out var de))
        {
            return ("de", de);
        }

        if (locales.TryGetValue("en", out var en))
        {
            return ("en", en);
        }

        // Reached only when none of the preferred keys exist; it takes the first entry in
        // enumeration order.
        var first = locales.First();
        return (first.Key, first.Value);
    }

    private static Dictionary<string, TemplateLocaleContent> CloneLocales(
        IReadOnlyDictionary<string, TemplateLocaleContent> src)
    {
        // Builds a new dictionary with the case-insensitive comparer and new content objects.
        // String values are shared, which is harmless because strings are immutable.
        var dst = new Dictionary<string, TemplateLocaleContent>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in src)
        {
            dst[key] = new TemplateLocaleContent
            {
                Subject = value.Subject,
                HtmlBody = value.HtmlBody,
                TextBody = value.TextBody,
            };
        }

        return dst;
    }

    private static string NormalizeSlug(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Returns null when the key is blank, longer than 16 characters after trimming, or contains
    /// anything other than ASCII letters, digits and dashes. Example: " de_AT " becomes "de-at".
    /// </summary>
    private static string? NormalizeLocaleKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = raw.Trim().Replace('_', '-').ToLowerInvariant();
        return normalized.Length > 16 || normalized.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-')
            ? null
            : normalized;
    }

    private static string StripLineBreaks(string s)
    {
        // Fast path: no line breaks present — return original string reference (0 allocs):
        if (s.IndexOfAny(new[] { '\r', '\n' }) < 0) return s;

        // Any run of line breaks becomes one space. Leading breaks are dropped because the builder
        // is still empty, and no space is added right after an existing space. Example:
        // "Hello\r\nWorld" becomes "Hello World".
        var sb = new StringBuilder(s.Length);
        var pendingSpace = false;
        foreach (var ch in s)
        {
            if (ch == '\n' || ch == '\r')
            {
                // Collapse consecutive line breaks (and CR/LF pairs) into a single space
                if (!pendingSpace && sb.Length > 0)
                {
                    sb.Append(' ');
                    pendingSpace = true;
                }
            }
            else if (char.IsControl(ch) && ch != '\t')
            {
                // drop other control characters
            }
            else
            {
                sb.Append(ch);
                // Remembering a trailing space stops "a \nb" from becoming "a  b".
                pendingSpace = ch == ' ';
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Trims before measuring, so the result never has leading or trailing whitespace, and null
    /// becomes an empty string.
    /// </summary>
    private static string Truncate(string? value, int maxLength)
    {
        var s = (value ?? string.Empty).Trim();
        return s.Length <= maxLength ? s : s[..maxLength];
    }

    /// <summary>
    /// Best-effort HTML → plain text conversion used when a template has no explicit text part.
    /// Preserves link URLs (e.g. one-click action links) that would otherwise be lost by tag stripping.
    /// </summary>
    public static string HtmlToPlainText(string? html)
    {
        // Works as a single forward scan over tags and text, not a full HTML parser. Output is
        // finally passed through NormalizePlainTextWhitespace.
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // The starting capacity is capped at 64K characters; longer input only makes the builder
        // grow.
        var sb = new StringBuilder(Math.Min(html.Length, 64 * 1024));
        string? pendingHref = null;
        var pendingHrefStart = -1;
        var index = 0;
        var length = html.Length;

        while (index < length)
        {
            var lt = html.IndexOf('<', index);
            if (lt < 0)
            {
                // Text after the last tag is decoded and appended, and then the scan ends.
                AppendDecodedText(sb, html.AsSpan(index));
                break;
            }

            if (lt > index)
            {
                AppendDecodedText(sb, html.AsSpan(index, lt - index));
            }

            // comments
            if (lt + 3 < length && html.AsSpan(lt, 4).SequenceEqual("<!--".AsSpan()))
            {
                var end = html.IndexOf("-->", lt + 4, StringComparison.Ordinal);
                // An unterminated comment hides everything after it.
                index = end < 0 ? length : end + 3;
                continue;
            }

            var gt = html.IndexOf('>', lt + 1);
            // A '<' with no matching '>' ends the scan, so any text after it is dropped.
            if (gt < 0) break;

            // index moves past the tag before the tag is examined, so every branch below continues
            // from the right place.
            var tagContent = html.AsSpan(lt + 1, gt - lt - 1).Trim();
            index = gt + 1;
            if (tagContent.IsEmpty) continue;

            var isClosing = tagContent[0] == '/';
            // Leading and self-closing slashes are stripped so "</p>" and "<br/>" yield the plain
            // names "p" and "br".
            if (isClosing) tagContent = tagContent[1..].TrimStart();
            if (tagContent.EndsWith("/", StringComparison.Ordinal))
            {
                tagContent = tagContent[..^1].TrimEnd();
            }

            var nameEnd = -1;
            for (var i = 0; i < tagContent.Length; i++)
            {
                if (char.IsWhiteSpace(tagContent[i]))
                {
                    nameEnd = i;
                    break;
                }
            }

            var tagName = nameEnd < 0 ? tagContent : tagContent[..nameEnd];
            var attrs = nameEnd < 0 ? ReadOnlySpan<char>.Empty : tagContent[(nameEnd + 1)..];

            if (!isClosing && (tagName.Equals("head", StringComparison.OrdinalIgnoreCase)
                               || tagName.Equals("style", StringComparison.OrdinalIgnoreCase)
                               || tagName.Equals("script", StringComparison.OrdinalIgnoreCase)))
            {
                // Skip the whole block (its content has no visible text)
                var closing = "</" + tagName.ToString();
                // Skips ahead to the matching closing tag, compared without regard to case. If no
                // closing tag is found the scan stops, so everything after an unclosed head, style
                // or script is dropped.
                var endTag = html.IndexOf(closing, index, StringComparison.OrdinalIgnoreCase);
                if (endTag < 0)
                {
                    break;
                }

                var closeGt = html.IndexOf('>', endTag + closing.Length);
                index = closeGt < 0 ? length : closeGt + 1;
                continue;
            }

            if (!isClosing && tagName.Equals("a", StringComparison.OrdinalIgnoreCase))
            {
                var href = ExtractAttribute(attrs, "href");
                if (!string.IsNullOrWhiteSpace(href))
                {
                    var decodedHref = System.Net.WebUtility.HtmlDecode(href.Trim());
                    // Only absolute http and https links are remembered, together with the builder
                    // position where the link text starts. Other schemes and relative links
                    // produce only their text.
                    if (decodedHref.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                        || decodedHref.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        pendingHref = decodedHref;
                        pendingHrefStart = sb.Length;
                    }
                }
            }
            else if (isClosing && tagName.Equals("a", StringComparison.OrdinalIgnoreCase))
            {
                // Append "(url)" after the link text when the anchor text does not already contain the URL
                if (pendingHref is not null && pendingHrefStart >= 0 && pendingHrefStart <= sb.Length)
                {
                    // The anchor text is everything appended since the opening tag. Example: link
                    // text "Confirm" becomes "Confirm (" followed by the URL and ")". Empty text
                    // becomes the URL alone, and text that already contains the URL gets nothing
                    // added.
                    var anchorText = sb.ToString(pendingHrefStart, sb.Length - pendingHrefStart).Trim();
                    if (string.IsNullOrEmpty(anchorText))
                    {
                        sb.Append(pendingHref);
                    }
                    else if (!anchorText.Equals(pendingHref, StringComparison.OrdinalIgnoreCase)
                             && !anchorText.Contains(pendingHref, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.Append(" (").Append(pendingHref).Append(')');
                    }
                }

                pendingHref = null;
                pendingHrefStart = -1;
            }
            else if (tagName.Equals("br", StringComparison.OrdinalIgnoreCase))
            {
                // Both opening and closing br produce a line break.
                sb.Append('\n');
            }
            else if (!isClosing && tagName.Equals("hr", StringComparison.OrdinalIgnoreCase))
            {
                EnsureLineStart(sb);
                sb.Append("----------------------------------------\n");
            }
            else if (!isClosing && tagName.Equals("li", StringComparison.OrdinalIgnoreCase))
            {
                EnsureLineStart(sb);
                // A list item starts on its own line with a dash bullet. Closing li tags fall
                // through to the block-tag branch below.
                sb.Append("- ");
            }
            else if (tagName.Equals("p", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("div", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("tr", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("li", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("blockquote", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("section", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("article", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("header", StringComparison.OrdinalIgnoreCase)
                     || tagName.Equals("footer", StringComparison.OrdinalIgnoreCase)
                     || (tagName.Length == 2 && (tagName[0] == 'H' || tagName[0] == 'h') && tagName[1] >= '1' && tagName[1] <= '6'))
            {
                // An opening or closing p, and any closing block tag, adds a line break. Other
                // opening block tags only make sure output starts on a new line, so nested divs do
                // not stack blank lines.
                if (isClosing || tagName.Equals("p", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append('\n');
                }
                else
                {
                    EnsureLineStart(sb);
                }
                continue;
            }
            else if (isClosing && (tagName.Equals("td", StringComparison.OrdinalIgnoreCase) || tagName.Equals("th", StringComparison.OrdinalIgnoreCase)))
            {
                // Closing table cells become tabs so that cells in a row stay on one line.
                sb.Append('\t');
            }
        }

        return NormalizePlainTextWhitespace(sb.ToString());
    }

    private static void EnsureLineStart(StringBuilder sb)
    {
        // Adds a newline only when the builder is non-empty and not already at a line start.
        if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
        {
            sb.Append('\n');
        }
    }

    private static void AppendDecodedText(StringBuilder sb, ReadOnlySpan<char> raw)
    {
        if (raw.IsEmpty)
        {
            return;
        }

        // Entities are decoded first, then each run of spaces, tabs and line breaks becomes one
        // space. Example: "&amp;   b" becomes "& b". A decoded non-breaking space is not in the
        // set and is kept as it is.
        var decoded = System.Net.WebUtility.HtmlDecode(raw.ToString());
        // Seeded from the builder's last character so that text following a newline, tab or space
        // does not start with an extra space.
        var lastWasSpace = sb.Length > 0 && (sb[sb.Length - 1] == ' ' || sb[sb.Length - 1] == '\n' || sb[sb.Length - 1] == '\t');
        foreach (var ch in decoded)
        {
            if (ch is ' ' or '\t' or '\n' or '\r')
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
                continue;
            }

            sb.Append(ch);
            lastWasSpace = false;
        }
    }

    /// <summary>
    /// Scans name=value pairs and returns the first value whose name matches, ignoring case.
    /// Attributes without "=" are skipped. Values can be double-quoted, single-quoted or unquoted.
    /// Example: class=btn href='u' returns u.
    /// </summary>
    private static string? ExtractAttribute(ReadOnlySpan<char> attrs, string name)
    {
        var i = 0;
        while (i < attrs.Length)
        {
            // skip whitespace
            while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
            if (i >= attrs.Length) break;

            var nameStart = i;
            while (i < attrs.Length && !char.IsWhiteSpace(attrs[i]) && attrs[i] != '=') i++;
            var attrName = attrs[nameStart..i];

            while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
            if (i < attrs.Length && attrs[i] == '=')
            {
                i++;
                while (i < attrs.Length && char.IsWhiteSpace(attrs[i])) i++;
                if (i >= attrs.Length) break;

                string value;
                var quote = attrs[i];
                if (quote == '"' || quote == '\'')
                {
                    i++;
                    var valueStart = i;
                    while (i < attrs.Length && attrs[i] != quote) i++;
                    // An unterminated quote takes the rest of the span as the value.
                    value = attrs[valueStart..i].ToString();
                    if (i < attrs.Length && attrs[i] == quote)
                    {
                        i++;
                    }
                }
                else
                {
                    var valueStart = i;
                    while (i < attrs.Length && !char.IsWhiteSpace(attrs[i])) i++;
                    value = attrs[valueStart..i].ToString();
                }

                if (attrName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
        }

        return null;
    }

    private static string NormalizePlainTextWhitespace(string text)
    {
        // Line endings are unified to LF. Each line loses trailing spaces and tabs, and runs of
        // blank lines shrink to one blank line. Example: "a\n\n\n\nb" becomes "a\n\nb".
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
        var sb = new StringBuilder(text.Length);
        var blankRun = 0;
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd(' ', '\t');
            if (line.Length == 0)
            {
                blankRun++;
                // Blank lines before any content are never written because the builder is still
                // empty.
                if (blankRun <= 1 && sb.Length > 0) sb.Append('\n');
            }
            else
            {
                blankRun = 0;
                sb.Append(line).Append('\n');
            }
        }

        // The final Trim removes the last newline and any outer whitespace.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Source-generated pattern: a lowercase letter or digit first, then up to 79 characters from
    /// lowercase letters, digits, '.', '_' and '-'. It rejects uppercase, so slugs pass through
    /// NormalizeSlug first.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._\\-]{0,79}$", RegexOptions.CultureInvariant)]
    private static partial Regex SlugRegex();

    /// <summary>
    /// The serialized root held by the state store. Layouts and templates of all tenants share
    /// these two lists.
    /// </summary>
    public sealed class EmailTemplateState
    {
        public int Version { get; set; } = 1;
        public List<EmailTemplateLayout> Layouts { get; set; } = new();
        public List<EmailTemplateEntry> Templates { get; set; } = new();
    }
}
