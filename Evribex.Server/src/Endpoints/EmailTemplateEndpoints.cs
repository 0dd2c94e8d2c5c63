/*
 * Exposes email templates and layouts over HTTP in two route groups: a partner API authorized per
 * request by an API key and a permission string, and an admin API gated by an admin session. Every
 * handler first authorizes, then resolves the tenant (from the key, or for server admins
 * optionally from the request), calls EmailTemplateService to list, find, upsert, publish, render
 * or delete, and maps the service's (result, code, error) tuple to an HTTP status. Keys bound to a
 * domain are confined to that domain: they cannot touch tenant-wide layouts, and their domain
 * overrides any domain the request names. Request DTOs pass through ToUpsertInput, and entities go
 * out through the anonymous-object shapers at the end.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using System.Text.Json;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Email template / layout management API.
///
///   • Partner API (<c>/api/v1/templates…</c>, <c>/api/v1/templates/layouts…</c>) — authenticated with a
///     partner API key that holds the templates permission.
///   • Admin API   (<c>/api/admin/esp/templates…</c>, <c>/api/admin/esp/layouts…</c>) — admin session
///     for the portal's Creative ▸ Templates screen.
///
/// Templates are tenant-scoped; an optional domain scope (from the API key, or an explicit request
/// parameter) layers a per-domain override on top of the tenant catch-all. See
/// <see cref="EmailTemplateService"/> for the resolution and versioning rules.
/// </summary>
public static class EmailTemplateEndpoints
{
    /// <summary>
    /// Registers every route on the given builder; the partner group answers under
    /// /api/v1/templates and the admin group under /api/admin/esp.
    /// </summary>
    public static void MapEmailTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        // -------------------- Partner API v1 --------------------
        var v1 = app.MapGroup("/api/v1/templates");

        // Lists all layouts of the caller's tenant, then pages the projected list in memory with
        // the caller's limit and cursor.
        v1.MapGet("/layouts", async (int? limit, string? cursor, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            // When authorization fails, caller is null and fail carries the ready-made error
            // response, which is returned as is.
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.read", false, ct);
            if (caller == null) return fail!;
            var layouts = templates.ListLayouts(caller.TenantId).Select(LayoutJson).ToList();
            return PublicApiV1Auth.Page(layouts, limit, cursor);
        });

        // Creates a layout from the body; no Id is passed, so the service allocates one, and
        // success answers 201.
        v1.MapPost("/layouts", async (EmailLayoutUpsertRequestDto req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            // Layouts are tenant-wide, so any key with a DomainId is refused before the service is
            // called.
            if (caller.Entry?.DomainId != null)
                return PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "DOMAIN_RESTRICTED_KEY", "A domain-restricted API key cannot modify tenant-wide layouts.");

            var (layout, code, error) = await templates.UpsertLayoutAsync(caller.TenantId, new UpsertEmailLayoutInput(
                Id: null, Slug: req.Slug, Name: req.Name, Description: req.Description,
                HtmlWrapper: req.HtmlWrapper, TextWrapper: req.TextWrapper), ct);
            if (layout == null)
            {
                // Slug or id clashes become 409 and every other failure 400; a null code or
                // message from the service falls back to a generic one.
                var status = code is "LAYOUT_SLUG_EXISTS" or "LAYOUT_ID_CONFLICT" ? StatusCodes.Status409Conflict : StatusCodes.Status400BadRequest;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_REQUEST", error ?? "Invalid layout.");
            }
            return PublicApiV1Auth.Ok(LayoutJson(layout), StatusCodes.Status201Created);
        });

        // Partial update: the layout is looked up first so that fields missing from the body keep
        // their stored values.
        v1.MapPut("/layouts/{idOrSlug}", async (string idOrSlug, EmailLayoutUpsertRequestDto req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            if (caller.Entry?.DomainId != null)
                return PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "DOMAIN_RESTRICTED_KEY", "A domain-restricted API key cannot modify tenant-wide layouts.");

            // idOrSlug may be either form; the service resolves it within the caller's tenant
            // only.
            var existing = templates.FindLayout(caller.TenantId, idOrSlug);
            if (existing == null || existing.Id == Guid.Empty) // Empty = built-in default
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "LAYOUT_NOT_FOUND", "No such custom layout in this tenant.");
            // Slug and Name keep the stored value when blank or whitespace, while the other fields
            // keep it only when null. An empty Description therefore clears it, but an empty Name
            // does not.
            var slug = string.IsNullOrWhiteSpace(req.Slug) ? existing.Slug : req.Slug!;
            var name = string.IsNullOrWhiteSpace(req.Name) ? existing.Name : req.Name!;
            // Passing existing.Id makes the service update that record rather than insert, even
            // when the slug is being renamed.
            var (layout, code, error) = await templates.UpsertLayoutAsync(caller.TenantId, new UpsertEmailLayoutInput(
                Id: existing.Id, Slug: slug, Name: name, Description: req.Description ?? existing.Description,
                HtmlWrapper: req.HtmlWrapper ?? existing.HtmlWrapper, TextWrapper: req.TextWrapper ?? existing.TextWrapper), ct);
            if (layout == null)
            {
                var status = code is "LAYOUT_SLUG_EXISTS" or "LAYOUT_ID_CONFLICT" ? StatusCodes.Status409Conflict : StatusCodes.Status400BadRequest;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_REQUEST", error ?? "Invalid layout.");
            }
            return PublicApiV1Auth.Ok(LayoutJson(layout));
        });

        // Deletes a layout by id or slug; domain-restricted keys are refused as for create and
        // update.
        v1.MapDelete("/layouts/{idOrSlug}", async (string idOrSlug, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            if (caller.Entry?.DomainId != null)
                return PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "DOMAIN_RESTRICTED_KEY", "A domain-restricted API key cannot delete tenant-wide layouts.");

            // The built-in default layout is not deletable.
            if (idOrSlug.Equals("default-business", StringComparison.OrdinalIgnoreCase)
                && templates.FindLayout(caller.TenantId, idOrSlug)?.Id == Guid.Empty)
                return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "BUILTIN_LAYOUT", "The built-in default layout cannot be deleted.");

            // Reached only if the built-in guard above did not fire; a custom layout that uses the
            // default-business slug (non-empty Id) is deleted normally. A false result from the
            // service becomes 404.
            var ok = await templates.DeleteLayoutAsync(caller.TenantId, idOrSlug, ct);
            return ok ? PublicApiV1Auth.Ok(new { deleted = true }) : PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "LAYOUT_NOT_FOUND", "No such layout.");
        });

        // Lists templates for the tenant, optionally narrowed by domain and category, and pages
        // them in memory. Items use the summary shape, which carries locale names rather than
        // bodies.
        v1.MapGet("", async (Guid? domainId, string? category, int? limit, string? cursor, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.read", false, ct);
            if (caller == null) return fail!;
            // A domain-restricted key always lists its own domain; the domainId query parameter
            // only takes effect for unrestricted keys.
            var scopedDomainId = caller.Entry?.DomainId ?? domainId;
            var items = templates.ListTemplates(caller.TenantId, scopedDomainId, category).Select(TemplateSummaryJson).ToList();
            return PublicApiV1Auth.Page(items, limit, cursor);
        });

        // Creates a template, optionally publishing it at once if the body asks, and answers 201
        // with the full detail shape.
        v1.MapPost("", async (EmailTemplateUpsertRequestDto req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            // A restricted key may name only its own domain; for example, key domain A with body
            // domain B gives 403, while a body with no domain passes and is filled with A below.
            if (caller.Entry?.DomainId is { } keyDomain && req.DomainId is { } reqDomain && reqDomain != keyDomain)
                return PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "DOMAIN_FORBIDDEN", "This key is restricted to a single domain.");

            // forceId is null, so the id comes from the body if one is given; defaultDomainId
            // supplies the key's domain when the body sets none.
            var input = ToUpsertInput(req, forceId: null, defaultDomainId: caller.Entry?.DomainId);
            // The actor recorded by the service is the key id in 32-digit hex form without dashes
            // (format N).
            var (entry, code, error) = await templates.UpsertTemplateAsync(caller.TenantId, input, actor: $"apikey:{caller.Key.Id:N}", ct);
            if (entry == null)
            {
                // Slug clashes give 409, a missing domain or layout reference 404, and anything
                // else 400.
                var status = code switch
                {
                    "TEMPLATE_SLUG_EXISTS" => StatusCodes.Status409Conflict,
                    "DOMAIN_NOT_FOUND" or "LAYOUT_NOT_FOUND" => StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status400BadRequest
                };
                return PublicApiV1Auth.Error(status, code ?? "INVALID_REQUEST", error ?? "Invalid template.");
            }
            return PublicApiV1Auth.Ok(TemplateDetailJson(entry), StatusCodes.Status201Created);
        });

        // Fetches one template by id or slug, using the key's domain or else the query domainId
        // for the lookup.
        v1.MapGet("/{idOrSlug}", async (string idOrSlug, Guid? domainId, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.read", false, ct);
            if (caller == null) return fail!;
            var entry = templates.FindTemplate(caller.TenantId, idOrSlug, caller.Entry?.DomainId ?? domainId);
            // For a restricted key, a template bound to another domain is reported as not found
            // rather than forbidden. A tenant-wide template (null DomainId) stays readable,
            // because the pattern only matches a non-null DomainId.
            if (entry == null || (caller.Entry?.DomainId is { } keyDomain && entry.DomainId is { } entryDomain && entryDomain != keyDomain))
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");
            return PublicApiV1Auth.Ok(TemplateDetailJson(entry));
        });

        // Partial update of a template; unlike reads, a restricted key may only change templates
        // bound to its own domain.
        v1.MapPut("/{idOrSlug}", async (string idOrSlug, EmailTemplateUpsertRequestDto req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            // Same domain gate as create: the body may not move the template to a domain other
            // than the key's.
            if (caller.Entry?.DomainId is { } restrictedDomain && req.DomainId is { } reqDomain && reqDomain != restrictedDomain)
                return PublicApiV1Auth.Error(StatusCodes.Status403Forbidden, "DOMAIN_FORBIDDEN", "This key is restricted to a single domain.");
            // The lookup uses only the key's domain, never a domain from the body, so the record
            // to change is found exactly as a restricted key sees it.
            var existing = templates.FindTemplate(caller.TenantId, idOrSlug, caller.Entry?.DomainId);
            // Here a null DomainId also fails the comparison, so a restricted key gets 404 for
            // tenant-wide templates it could still read through GET.
            if (existing == null || (caller.Entry?.DomainId is { } keyDomain && existing.DomainId != keyDomain))
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");

            // Fills blanks from the stored template. Slug and Name fall back on whitespace, the
            // other listed fields on null, and DomainId prefers the key, then the body, then the
            // stored value. StrictVariables, Publish and the body fields are left as sent.
            var mergedReq = req with
            {
                Slug = string.IsNullOrWhiteSpace(req.Slug) ? existing.Slug : req.Slug,
                Name = string.IsNullOrWhiteSpace(req.Name) ? existing.Name : req.Name,
                Description = req.Description ?? existing.Description,
                Category = req.Category ?? existing.Category,
                LayoutSlug = req.LayoutSlug ?? existing.LayoutSlug,
                DefaultLocale = req.DefaultLocale ?? existing.DefaultLocale,
                DomainId = caller.Entry?.DomainId ?? req.DomainId ?? existing.DomainId
            };
            // Pinning the id makes this an update of the found record. The stored locales are the
            // fallback, so a save that sends no subject or body leaves all locale content intact.
            var input = ToUpsertInput(mergedReq, forceId: existing.Id, defaultDomainId: caller.Entry?.DomainId ?? existing.DomainId, fallbackLocales: existing.Locales);
            var (entry, code, error) = await templates.UpsertTemplateAsync(caller.TenantId, input, actor: $"apikey:{caller.Key.Id:N}", ct);
            if (entry == null)
            {
                // Unlike create, only slug and id conflicts are mapped specially here (409); every
                // other failure, including unknown domain or layout, gives 400.
                var status = code is "TEMPLATE_SLUG_EXISTS" or "TEMPLATE_ID_CONFLICT" ? StatusCodes.Status409Conflict : StatusCodes.Status400BadRequest;
                return PublicApiV1Auth.Error(status, code ?? "INVALID_REQUEST", error ?? "Invalid template.");
            }
            return PublicApiV1Auth.Ok(TemplateDetailJson(entry));
        });

        // Deletes one template after the same lookup and domain check as update.
        v1.MapDelete("/{idOrSlug}", async (string idOrSlug, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            var entry = templates.FindTemplate(caller.TenantId, idOrSlug, caller.Entry?.DomainId);
            if (entry == null || (caller.Entry?.DomainId is { } keyDomain && entry.DomainId != keyDomain))
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");
            // Deletes by the canonical dashed id of the record already checked, so a slug cannot
            // resolve to some other record in the service.
            var ok = await templates.DeleteTemplateAsync(caller.TenantId, entry.Id.ToString("D"), ct);
            return ok ? PublicApiV1Auth.Ok(new { deleted = true }) : PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");
        });

        // Publishes the current draft of a template as a new version, with an optional comment;
        // the body itself may be absent.
        v1.MapPost("/{idOrSlug}/publish", async (string idOrSlug, EmailTemplatePublishRequestDto? req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.write", false, ct);
            if (caller == null) return fail!;
            var entry = templates.FindTemplate(caller.TenantId, idOrSlug, caller.Entry?.DomainId);
            if (entry == null || (caller.Entry?.DomainId is { } keyDomain && entry.DomainId != keyDomain))
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");
            // Any failure from the service is reported as 400, including codes that other routes
            // map to 404 or 409.
            var (result, code, error) = await templates.PublishTemplateAsync(caller.TenantId, entry.Id.ToString("D"), actor: $"apikey:{caller.Key.Id:N}", req?.Comment, ct);
            if (result == null) return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, code ?? "PUBLISH_FAILED", error ?? "Could not publish template.");
            return PublicApiV1Auth.Ok(TemplateDetailJson(result));
        });

        // Renders a stored template with caller-supplied variables and returns subject, HTML and
        // text; it needs only read permission.
        v1.MapPost("/{idOrSlug}/render", async (string idOrSlug, EmailTemplateRenderRequestDto? req, HttpContext http, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (caller, fail) = await PublicApiV1Auth.AuthorizeAsync(http, "templates.read", false, ct);
            if (caller == null) return fail!;
            var entry = templates.FindTemplate(caller.TenantId, idOrSlug, caller.Entry?.DomainId);
            // Same read-side rule as GET: tenant-wide templates are allowed and only another
            // domain's templates are hidden.
            if (entry == null || (caller.Entry?.DomainId is { } keyDomain && entry.DomainId is { } d && d != keyDomain))
                return PublicApiV1Auth.Error(StatusCodes.Status404NotFound, "TEMPLATE_NOT_FOUND", "No such email template.");
            // An empty or absent variables object becomes null rather than an empty dictionary.
            var vars = ToObjectDictionary(req?.Variables);
            // The id is known, so no slug is passed. Only the key's own domain goes to the
            // renderer. Unless the request says otherwise, a never-published template
            // (PublishedVersion 0) renders its draft and any other renders its published version.
            var (rendered, code, error) = templates.RenderStoredTemplate(caller.TenantId, caller.Entry?.DomainId, entry.Id, templateSlug: null,
                locale: req?.Locale, variables: vars, fallbackSubject: req?.FallbackSubject,
                strictVariablesOverride: req?.StrictVariables, useDraft: req?.UseDraft ?? (entry.PublishedVersion == 0), requestedVersion: req?.Version,
                ct: ct);
            if (rendered == null)
            {
                // A missing template variable (the code the service uses under strict variables)
                // yields 422, and all other render failures 400.
                var status = code == "MISSING_TEMPLATE_VARIABLE" ? StatusCodes.Status422UnprocessableEntity : StatusCodes.Status400BadRequest;
                return PublicApiV1Auth.Error(status, code ?? "RENDER_FAILED", error ?? "Could not render template.");
            }
            return PublicApiV1Auth.Ok(new
            {
                templateId = rendered.TemplateId, templateSlug = rendered.TemplateSlug, version = rendered.Version,
                locale = rendered.Locale, subject = rendered.Subject, html = rendered.HtmlBody, text = rendered.TextBody
            });
        });

        // -------------------- Admin API (portal Creative ▸ Templates) --------------------
        var admin = app.MapGroup("/api/admin/esp");

        // Returns everything the portal screen needs in one call: full template details plus all
        // layouts for the chosen tenant.
        admin.MapGet("/templates", async (Guid? tenantId, Guid? domainId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            // Returns the denial response produced by the admin check when access is refused.
            if (deny != null || principal == null) return deny!;
            // Server admins may inspect another tenant through the query; absent or Guid.Empty
            // falls back to their own. Any other admin is pinned to their own tenant whatever is
            // sent.
            var scopeTenant = AdminRoles.IsServerAdmin(principal!) ? (tenantId is { } t && t != Guid.Empty ? t : principal!.TenantId) : principal!.TenantId;
            return Results.Ok(new
            {
                success = true,
                tenantId = scopeTenant,
                templates = templates.ListTemplates(scopeTenant, domainId).Select(TemplateDetailJson).ToList(),
                layouts = templates.ListLayouts(scopeTenant).Select(LayoutJson).ToList()
            });
        });

        // Create-or-update of a template from the portal. The target tenant comes from the body
        // under the same server-admin rule, and errors are flattened to 400 with a success flag.
        admin.MapPost("/templates", async (EmailTemplateUpsertRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            // Same tenant choice as the list route, but read from the request body.
            var tenantId = AdminRoles.IsServerAdmin(principal!) && req.TenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            // Only a real, non-empty id counts as an existing template to load.
            Guid? forceId = req.Id is { } id && id != Guid.Empty ? id : null;
            // Preserve existing locale bodies for plain draft saves.
            var existing = forceId is { } existingId ? templates.FindTemplate(tenantId, existingId.ToString("D")) : null;
            // Existing locales are offered as the fallback, so a draft save that sends only
            // metadata keeps its bodies. No key domain applies here, so the domain is just what
            // the body names.
            var input = ToUpsertInput(req, forceId: req.Id, defaultDomainId: req.DomainId, fallbackLocales: existing?.Locales);
            // The actor recorded is the admin principal's name.
            var (entry, code, error) = await templates.UpsertTemplateAsync(tenantId, input, actor: principal!.Name, ct);
            return entry == null
                ? Results.BadRequest(new { success = false, code = code ?? "INVALID_REQUEST", message = error ?? "Invalid template." })
                : Results.Ok(new { success = true, template = TemplateDetailJson(entry) });
        });

        // Publishes by GUID. The route constraint rejects non-GUID ids before the handler runs,
        // and the tenant comes from the optional body.
        admin.MapPost("/templates/{id:guid}/publish", async (Guid id, EmailTemplatePublishRequestDto? req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            // With no body the admin's own tenant is used, since req?.TenantId is then null.
            var tenantId = AdminRoles.IsServerAdmin(principal!) && req?.TenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            var (entry, code, error) = await templates.PublishTemplateAsync(tenantId, id.ToString("D"), actor: principal!.Name, req?.Comment, ct);
            // A not-found code from the service becomes 404; any other failure is 400 with
            // PUBLISH_FAILED as the fallback code.
            if (entry == null)
                return code == "TEMPLATE_NOT_FOUND" ? Results.NotFound(new { success = false, code, message = error }) : Results.BadRequest(new { success = false, code = code ?? "PUBLISH_FAILED", message = error });
            return Results.Ok(new { success = true, template = TemplateDetailJson(entry) });
        });

        // Deletes a template by GUID. Server admins may name another tenant through the tenantId
        // query parameter.
        admin.MapDelete("/templates/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            // Same rule as the list route: a non-empty query tenant only counts for server admins.
            var scopeTenant = AdminRoles.IsServerAdmin(principal!) && tenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            var ok = await templates.DeleteTemplateAsync(scopeTenant, id.ToString("D"), ct);
            return ok ? Results.Ok(new { success = true }) : Results.NotFound(new { success = false, code = "TEMPLATE_NOT_FOUND", message = "Template not found." });
        });

        // Renders unsaved subject and body text with a layout and variables, so the portal can
        // preview before saving; nothing is stored.
        admin.MapPost("/templates/preview", async (EmailTemplatePreviewRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            var tenantId = AdminRoles.IsServerAdmin(principal!) && req.TenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            var variables = ToObjectDictionary(req.Variables);
            // When both aliases are sent, Html wins over HtmlBody and Text over TextBody. This is
            // the reverse of the precedence in ToUpsertInput.
            var result = templates.RenderInline(req.Subject, req.Html ?? req.HtmlBody, req.Text ?? req.TextBody,
                req.LayoutSlug, tenantId, req.Locale, variables, req.StrictVariables, null, ct);
            return result.Succeeded
                ? Results.Ok(new { success = true, subject = result.Subject, html = result.HtmlBody, text = result.TextBody })
                : Results.BadRequest(new { success = false, code = result.ErrorCode, message = result.ErrorMessage });
        });

        // Create-or-update of a layout from the portal; the body's Id, if any, chooses which
        // record is updated.
        admin.MapPost("/layouts", async (EmailLayoutUpsertRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            var tenantId = AdminRoles.IsServerAdmin(principal!) && req.TenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            // Fields are passed exactly as sent with no merge against the stored layout, unlike
            // the partner PUT, so any omitted field reaches the service as null.
            var (layout, code, error) = await templates.UpsertLayoutAsync(tenantId, new UpsertEmailLayoutInput(
                Id: req.Id, Slug: req.Slug, Name: req.Name, Description: req.Description,
                HtmlWrapper: req.HtmlWrapper, TextWrapper: req.TextWrapper), ct);
            return layout == null
                ? Results.BadRequest(new { success = false, code = code ?? "INVALID_REQUEST", message = error ?? "Invalid layout." })
                : Results.Ok(new { success = true, layout = LayoutJson(layout) });
        });

        // Deletes a layout by GUID in the tenant chosen by the same server-admin rule. A false
        // result from the service is answered with 404.
        admin.MapDelete("/layouts/{id:guid}", async (Guid id, Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EmailTemplateService templates, CancellationToken ct) =>
        {
            var (principal, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny != null || principal == null) return deny!;
            var scopeTenant = AdminRoles.IsServerAdmin(principal!) && tenantId is { } t && t != Guid.Empty ? t : principal!.TenantId;
            // The id goes to the service in dashed D format, the same form used for template
            // deletes.
            var ok = await templates.DeleteLayoutAsync(scopeTenant, id.ToString("D"), ct);
            return ok ? Results.Ok(new { success = true }) : Results.NotFound(new { success = false, code = "LAYOUT_NOT_FOUND", message = "Layout not found." });
        });
    }

    // ---------------------------------------------------------------- request mapping

    private static UpsertEmailTemplateInput ToUpsertInput(EmailTemplateUpsertRequestDto req, Guid? forceId, Guid? defaultDomainId, IReadOnlyDictionary<string, TemplateLocaleContent>? fallbackLocales = null)
    {
        // Three outcomes: explicit Locales replace everything; no locale or body fields at all
        // reuse the fallback locales; otherwise locales stays null and the flat Subject and body
        // fields below carry the content.
        Dictionary<string, TemplateLocaleContent>? locales = null;
        // An empty Locales map counts as absent, so it cannot be used to clear every locale.
        if (req.Locales is { Count: > 0 })
        {
            // Locale keys are case-insensitive; for example "en-US" and "en-us" in one request
            // collapse to one entry, and the later one wins.
            locales = new Dictionary<string, TemplateLocaleContent>(StringComparer.OrdinalIgnoreCase);
            // Each locale accepts either body alias, with HtmlBody and TextBody taking precedence
            // over Html and Text.
            foreach (var (loc, content) in req.Locales)
                locales[loc] = new TemplateLocaleContent { Subject = content.Subject, HtmlBody = content.HtmlBody ?? content.Html, TextBody = content.TextBody ?? content.Text };
        }
        else if (req.Subject == null && req.HtmlBody == null && req.Html == null && req.TextBody == null && req.Text == null && fallbackLocales != null)
        {
            // Nothing to change in the locale bodies — preserve the existing ones for this save.
            locales = new Dictionary<string, TemplateLocaleContent>(fallbackLocales, StringComparer.OrdinalIgnoreCase);
        }

        // forceId beats any id in the body, and the body's DomainId beats the default. The partner
        // create route has already checked that the body's domain matches the key's.
        return new UpsertEmailTemplateInput(
            Id: forceId ?? req.Id,
            DomainId: req.DomainId ?? defaultDomainId,
            Slug: req.Slug,
            Name: req.Name,
            Description: req.Description,
            Category: req.Category,
            LayoutSlug: req.LayoutSlug,
            DefaultLocale: req.DefaultLocale,
            StrictVariables: req.StrictVariables,
            Locales: locales,
            Subject: req.Subject,
            HtmlBody: req.HtmlBody ?? req.Html,
            TextBody: req.TextBody ?? req.Text,
            PublishImmediately: req.Publish,
            PublishComment: req.PublishComment);
    }

    /// <summary>Converts a JSON variables dictionary into the object dictionary the renderer expects (nested objects stay as JsonElement).</summary>
    internal static Dictionary<string, object>? ToObjectDictionary(Dictionary<string, JsonElement>? raw)
    {
        // Null and empty input both give null, so callers and the renderer see one "no variables"
        // case.
        if (raw == null || raw.Count == 0) return null;
        // Keys are case-insensitive; names that differ only in case collapse, and the last one
        // enumerated wins. Values stay boxed JsonElement, including nested objects and arrays.
        var dict = new Dictionary<string, object>(raw.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in raw) dict[k] = v;
        return dict;
    }

    // ---------------------------------------------------------------- response mapping

    private static object LayoutJson(EmailTemplateLayout l) => new
    {
        id = l.Id,
        tenantId = l.TenantId,
        slug = l.Slug,
        name = l.Name,
        description = l.Description,
        builtin = l.Id == Guid.Empty,
        htmlWrapper = l.HtmlWrapper,
        textWrapper = l.TextWrapper,
        createdAtUtc = l.CreatedAtUtc,
        updatedAtUtc = l.UpdatedAtUtc
    };

    /// <summary>
    /// List shape: locale names only, sorted case-insensitively, and a version count instead of the
    /// version history, so lists stay small.
    /// </summary>
    private static object TemplateSummaryJson(EmailTemplateEntry t) => new
    {
        id = t.Id,
        tenantId = t.TenantId,
        domainId = t.DomainId,
        slug = t.Slug,
        name = t.Name,
        description = t.Description,
        category = t.Category,
        layoutSlug = t.LayoutSlug,
        defaultLocale = t.DefaultLocale,
        strictVariables = t.StrictVariables,
        locales = t.Locales.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray(),
        publishedVersion = t.PublishedVersion,
        versionCount = t.Versions.Count,
        createdAtUtc = t.CreatedAtUtc,
        updatedAtUtc = t.UpdatedAtUtc
    };

    /// <summary>
    /// Full shape: every locale with its subject and bodies, and the version history newest first.
    /// For each version only its locale names are included, not its content.
    /// </summary>
    private static object TemplateDetailJson(EmailTemplateEntry t) => new
    {
        id = t.Id,
        tenantId = t.TenantId,
        domainId = t.DomainId,
        slug = t.Slug,
        name = t.Name,
        description = t.Description,
        category = t.Category,
        layoutSlug = t.LayoutSlug,
        defaultLocale = t.DefaultLocale,
        strictVariables = t.StrictVariables,
        locales = t.Locales.ToDictionary(kv => kv.Key, kv => new { subject = kv.Value.Subject, htmlBody = kv.Value.HtmlBody, textBody = kv.Value.TextBody }, StringComparer.OrdinalIgnoreCase),
        publishedVersion = t.PublishedVersion,
        versions = t.Versions.OrderByDescending(v => v.Version).Select(v => new { version = v.Version, publishedAtUtc = v.PublishedAtUtc, publishedBy = v.PublishedBy, comment = v.Comment, layoutSlug = v.LayoutSlug, defaultLocale = v.DefaultLocale, strictVariables = v.StrictVariables, locales = v.Locales.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray() }).ToList(),
        createdAtUtc = t.CreatedAtUtc,
        updatedAtUtc = t.UpdatedAtUtc
    };
}
