/*
 * Registers the HTTP routes for centrally managed mail signatures: an admin group under
 * /api/admin/signatures and one read-only route for any signed-in mail user. Each admin handler
 * first authenticates the caller through AdminEndpoints.RequireAdminAsync. For tenant
 * administrators it then checks every scope the request reads or writes against the caller's
 * tenant, and only after that hands the work to CentralSignatureService. Scope checks go through
 * CanManageScopeAsync and IsAccountInTenantAsync, which look up domains and principals in
 * IMailStore; server administrators pass both at once. The list routes run the service's full
 * lists through the Filter helpers, so a tenant administrator sees only entries within reach.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.Outbound;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Endpoints for Central Signatures & Campaign Manager.
/// Tenant admins: CRUD rules, campaigns, profiles; preview rendering.
/// All users: read-only effective signature endpoint.
/// </summary>
public static class CentralSignatureEndpoints
{
    /// <summary>
    /// Extension entry point for the route builder. It maps the admin group and the mail-user
    /// route, which do not depend on each other.
    /// </summary>
    public static void MapCentralSignatureEndpoints(this IEndpointRouteBuilder app)
    {
        MapAdminEndpoints(app);
        MapMailUserEndpoints(app);
    }

    /// <summary>
    /// Each handler below takes its services from dependency injection and shares the same opening
    /// step. The handler returns whatever error result RequireAdminAsync produced before touching
    /// the service. Most routes demand TenantAdmin, and policy updates demand ServerAdmin.
    /// </summary>
    private static void MapAdminEndpoints(IEndpointRouteBuilder app)
    {
        // Every route in this group is relative to this prefix, so "/rules/{id}" is served at
        // /api/admin/signatures/rules/{id}.
        var admin = app.MapGroup("/api/admin/signatures");

        // Dashboard summary. Returns the global policy plus counts computed only over the rules,
        // campaigns and profile overrides the caller is allowed to see.
        admin.MapGet("/policy", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            // When authentication or the role check fails, the prepared error result goes straight
            // back to the client.
            if (err is not null || adminUser is null) return err!;

            // One timestamp is taken up front so every campaign in the active count is judged
            // against the same instant.
            var now = DateTimeOffset.UtcNow;
            var policy = svc.GetPolicy();
            // Tenant administrators get the filtered list, so the counts below describe their
            // slice, not the whole server.
            var rules = await FilterRulesForAdminAsync(adminUser, svc.ListRules(), store, ct);
            var campaigns = await FilterCampaignsForAdminAsync(adminUser, svc.ListCampaigns(), store, ct);
            var overrides = await FilterOverridesForAdminAsync(adminUser, svc.ListProfileOverrides(), store, ct);

            // The isSuperAdmin flag is true only for ServerAdmin. teamActive asks
            // SignatureTemplateEngine, not ComputeCampaignStatus, whether each campaign is live at
            // the captured time.
            return Results.Ok(new
            {
                policy,
                isSuperAdmin     = adminUser.Role == AdminRole.ServerAdmin,
                counts = new
                {
                    teamCount        = rules.Count,
                    teamEnabled      = rules.Count(x => x.Enabled),
                    teamCampaigns    = campaigns.Count,
                    teamActive       = campaigns.Count(c => SignatureTemplateEngine.IsCampaignActive(c, now)),
                    userProfileCount = overrides.Count,
                },
            });
        });

        // Replaces the server-wide policy. It requires ServerAdmin, not TenantAdmin, so tenant
        // administrators receive the error from RequireAdminAsync.
        admin.MapPut("/policy", async (CentralSignaturePolicyUpdateDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // The response carries the policy object the service returns after saving, not the
            // request body.
            var saved = await svc.UpdatePolicyAsync(req, ct);
            return Results.Ok(new { ok = true, policy = saved });
        });

        admin.MapGet("/rules", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            var rules = await FilterRulesForAdminAsync(adminUser, svc.ListRules(), store, ct);
            // Tenant administrators receive Global rules in this list as well, but the edit and
            // delete routes refuse them because CanManageScopeAsync returns false for Global.
            return Results.Ok(new { rules, isSuperAdmin = adminUser.Role == AdminRole.ServerAdmin });
        });

        admin.MapPost("/rules", async (SignatureRuleUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // Creation is checked against the requested scope only. A missing ScopeType becomes
            // the enum's default value, which is then judged like any other scope type.
            if (!await CanManageScopeAsync(adminUser, req.ScopeType.GetValueOrDefault(),
                req.ScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Scope is outside your administrative boundary." }, statusCode: 403);

            // A null id asks the service to create a rule. When the service rejects the input, it
            // returns a null rule with an explanation, and that explanation becomes a 400.
            var (rule, error) = await svc.UpsertRuleAsync(req, null, ct);
            if (rule is null) return Results.BadRequest(new { error = "INVALID_RULE", message = error });
            return Results.Ok(new { ok = true, rule });
        });

        admin.MapPut("/rules/{id}", async (string id, SignatureRuleUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // The stored rule must exist before scope checks can run, so an unknown id yields 404
            // even for a tenant administrator.
            var existing = svc.GetRule(id);
            if (existing is null)
                return Results.NotFound(new { error = "NOT_FOUND", message = "Signature rule not found." });
            // The first check guards the rule as it stands now, so an administrator cannot take
            // over a rule that belongs to another tenant's scope.
            if (!await CanManageScopeAsync(
                adminUser, existing.ScopeType, existing.ScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Rule is outside your administrative boundary." }, statusCode: 403);
            // The second check guards the scope after the update. Fields the request leaves null
            // fall back to the stored values. For example, a request that changes only ScopeValue
            // to "other.example" is checked as the stored ScopeType with "other.example".
            if (!await CanManageScopeAsync(
                adminUser,
                req.ScopeType ?? existing.ScopeType,
                req.ScopeValue ?? existing.ScopeValue,
                store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Target scope is outside your administrative boundary." }, statusCode: 403);

            // Passing the route id makes the service update that rule rather than create a new
            // one. Validation failures come back as a null rule and a 400.
            var (rule, error) = await svc.UpsertRuleAsync(req, id, ct);
            if (rule is null) return Results.BadRequest(new { error = "INVALID_RULE", message = error });
            return Results.Ok(new { ok = true, rule });
        });

        // Deletion needs only the current scope to be manageable; there is no target scope to
        // check.
        admin.MapDelete("/rules/{id}", async (string id, HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            var existing = svc.GetRule(id);
            if (existing is null)
                return Results.NotFound(new { error = "NOT_FOUND", message = "Signature rule not found." });
            if (!await CanManageScopeAsync(
                adminUser, existing.ScopeType, existing.ScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Rule is outside your administrative boundary." }, statusCode: 403);

            // Deletion happens only after the 404 and 403 checks above.
            await svc.DeleteRuleAsync(id, ct);
            return Results.Ok(new { ok = true });
        });

        // Lists campaigns with their stored fields plus two derived ones: the resolved link URL
        // and a status string.
        admin.MapGet("/campaigns", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // Capturing the time once keeps every row's status consistent within a single
            // response.
            var now       = DateTimeOffset.UtcNow;
            var campaigns = await FilterCampaignsForAdminAsync(adminUser, svc.ListCampaigns(), store, ct);
            // The projection flattens each campaign into an anonymous object. Any field added to
            // SignatureCampaign must also be listed here to reach the client.
            var result    = campaigns.Select(c => new
            {
                c.Id,
                c.Name,
                c.Enabled,
                c.StartUtc,
                c.EndUtc,
                c.BannerHtml,
                c.BannerText,
                c.LinkUrl,
                resolvedLinkUrl = SignatureTemplateEngine.BuildCampaignLinkUrl(c),
                c.ImageUrl,
                c.AltText,
                c.Headline,
                c.CtaText,
                c.UtmSource,
                c.UtmMedium,
                c.UtmCampaign,
                c.UtmContent,
                c.TargetScopeType,
                c.TargetScopeValue,
                c.UpdatedUtc,
                status = ComputeCampaignStatus(c, now),
            });
            return Results.Ok(new { campaigns=result, isSuperAdmin=adminUser.Role == AdminRole.ServerAdmin });
        });

        admin.MapPost("/campaigns", async (SignatureCampaignUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // As with rules, a new campaign is checked only against its requested target scope,
            // and a missing TargetScopeType falls back to the enum default.
            if (!await CanManageScopeAsync(
                adminUser, req.TargetScopeType.GetValueOrDefault(),
                req.TargetScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Campaign scope is outside your administrative boundary." }, statusCode: 403);

            // A null id means create. A null campaign from the service means validation failed,
            // and its message is returned in a 400.
            var (campaign, error) = await svc.UpsertCampaignAsync(req, null, ct);
            if (campaign is null)
                return Results.BadRequest(new { error = "INVALID_CAMPAIGN", message = error });
            return Results.Ok(new { ok = true, campaign });
        });

        admin.MapPut("/campaigns/{id}", async (string id, SignatureCampaignUpsertDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            var existing = svc.GetCampaign(id);
            if (existing is null)
                return Results.NotFound(new { error = "NOT_FOUND",
                    message = "Signature campaign not found." });
            // The campaign's current target scope must be manageable before any change is
            // accepted.
            if (!await CanManageScopeAsync(
                adminUser, existing.TargetScopeType, existing.TargetScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Campaign is outside your administrative boundary." }, statusCode: 403);
            // The resulting target scope is checked too, using stored values wherever the request
            // leaves a field null, so a campaign cannot be redirected outside the caller's tenant.
            if (!await CanManageScopeAsync(
                adminUser,
                req.TargetScopeType ?? existing.TargetScopeType,
                req.TargetScopeValue ?? existing.TargetScopeValue,
                store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Target campaign scope is outside your administrative boundary." },
                    statusCode: 403);

            var (campaign, error) = await svc.UpsertCampaignAsync(req, id, ct);
            if (campaign is null)
                return Results.BadRequest(new { error = "INVALID_CAMPAIGN", message = error });
            return Results.Ok(new { ok = true, campaign });
        });

        admin.MapDelete("/campaigns/{id}", async (string id, HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            var existing = svc.GetCampaign(id);
            if (existing is null)
                return Results.NotFound(new { error = "NOT_FOUND",
                    message = "Signature campaign not found." });
            // Same rule as for rule deletion: the current target scope must be within the caller's
            // reach.
            if (!await CanManageScopeAsync(
                adminUser, existing.TargetScopeType, existing.TargetScopeValue, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Campaign is outside your administrative boundary." }, statusCode: 403);

            await svc.DeleteCampaignAsync(id, ct);
            return Results.Ok(new { ok = true });
        });

        admin.MapGet("/profiles", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;
            // Overrides are kept only when their mailbox passes the tenant check. For server
            // administrators that check always passes, so they see every override.
            var overrides = await FilterOverridesForAdminAsync(
                adminUser, svc.ListProfileOverrides(), store, ct);
            return Results.Ok(new { overrides });
        });

        admin.MapGet("/profiles/{email}", async (string email,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            var cleanEmail = Uri.UnescapeDataString(email).Trim().ToLowerInvariant();
            // The only format check is the presence of '@'; anything else reaches the tenant
            // check.
            if (!cleanEmail.Contains('@'))
                return Results.BadRequest(new { error = "INVALID_EMAIL",
                    message = "A valid mailbox email address is required." });
            // Tenant membership is decided by principal first and then by domain, so an address
            // with no mailbox is still allowed when its domain belongs to the caller's tenant.
            if (!await IsAccountInTenantAsync(adminUser, cleanEmail, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Mailbox is outside your tenant." }, statusCode: 403);

            // When no override is stored, an empty override object is returned so the client
            // always receives an object.
            var ov = svc.GetProfileOverride(cleanEmail) ?? new UserProfileOverride();
            // Alongside the raw override, the response includes the resolved sender profile and
            // its placeholder map as the template engine would see them.
            var resolved = await svc.ResolveSenderProfileAsync(cleanEmail, ct);
            return Results.Ok(new
            {
                email = cleanEmail,
                @override = ov,
                resolved,
                placeholders = resolved.ToPlaceholderMap(),
            });
        });

        admin.MapPut("/profiles/{email}", async (string email,
            UserProfileOverride req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // Normalised the same way as in the GET route, so the saved key matches later lookups.
            var cleanEmail = Uri.UnescapeDataString(email).Trim().ToLowerInvariant();
            if (!cleanEmail.Contains('@'))
                return Results.BadRequest(new { error = "INVALID_EMAIL",
                    message = "A valid mailbox email address is required." });
            if (!await IsAccountInTenantAsync(adminUser, cleanEmail, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Mailbox is outside your tenant." }, statusCode: 403);

            // The profile is resolved after the save, so the response reflects the override just
            // stored.
            var saved    = await svc.UpsertProfileOverrideAsync(cleanEmail, req, ct);
            var resolved = await svc.ResolveSenderProfileAsync(cleanEmail, ct);
            return Results.Ok(new
            {
                ok = true,
                email = cleanEmail,
                @override = saved,
                resolved,
                placeholders = resolved.ToPlaceholderMap(),
            });
        });

        admin.MapDelete("/profiles/{email}", async (string email, HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // The address is normalised the same way as in the other profile routes before the
            // tenant check and the delete.
            var cleanEmail = Uri.UnescapeDataString(email).Trim().ToLowerInvariant();
            if (!await IsAccountInTenantAsync(adminUser, cleanEmail, store, ct))
                return Results.Json(new { error = "FORBIDDEN",
                    message = "Mailbox is outside your tenant." }, statusCode: 403);

            await svc.DeleteProfileOverrideAsync(cleanEmail, ct);
            return Results.Ok(new { ok = true });
        });

        // Renders a signature without sending mail. It can use a stored rule, given by RuleId, or
        // an unsaved DraftRule, for a sample sender who may be replying or writing to external
        // recipients.
        admin.MapPost("/preview", async (SignaturePreviewRequestDto req,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;

            // With no sample address, the caller's own principal name is used as the sender;
            // otherwise the given address is trimmed and lowercased.
            var sampleEmail = string.IsNullOrWhiteSpace(req.SampleSenderEmail)
                ? adminUser.Name
                : req.SampleSenderEmail.Trim().ToLowerInvariant();
            // Tenant administrators may not preview with a mailbox that belongs to another tenant.
            if (adminUser.Role != AdminRole.ServerAdmin)
            {
                var p = await store.GetPrincipalByAddressAsync(sampleEmail, ct);
                if (p is not null && p.TenantId != adminUser.TenantId)
                    return Results.Json(new { error = "FORBIDDEN",
                        message = "Preview mailbox is outside your tenant." }, statusCode: 403);
            }

            // Named arguments are used here, and the draft rule comes after the cancellation token
            // in the call.
            var result = await svc.RenderPreviewAsync(
                ruleId: req.RuleId,
                sampleSenderEmail: sampleEmail,
                isReply: req.IsReply,
                isExternal: req.IsExternal,
                ct: ct,
                draftRule: req.DraftRule);

            // Every field of the render result is copied into a camelCase anonymous object for the
            // client.
            return Results.Ok(new
            {
                html = result.Html,
                text = result.Text,
                matchedRule = result.MatchedRule,
                activeCampaigns = result.ActiveCampaigns,
                resolvedFields = result.ResolvedFields,
                placement = result.Placement,
                isReplyTemplateUsed = result.IsReplyTemplateUsed,
                policyEnabled = result.PolicyEnabled,
            });
        });

        // Read-only reference data for the editor: the service's starter templates and the
        // placeholder names the template engine supports.
        admin.MapGet("/templates", async (HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, AdminRole.TenantAdmin, ct);
            if (err is not null || adminUser is null) return err!;
            return Results.Ok(new
            {
                templates = svc.GetStarterTemplates(),
                placeholders = SignatureTemplateEngine.SupportedPlaceholders,
            });
        });
    }

    /// <summary>
    /// This route sits outside the admin group and needs no admin role, only an authenticated
    /// principal.
    /// </summary>
    private static void MapMailUserEndpoints(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/mail/signatures/effective", async (
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            CentralSignatureService svc,
            CancellationToken ct) =>
        {
            // The second element of the returned tuple is discarded; a null principal is the only
            // failure signal used.
            var (senderPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (senderPrincipal is null) return Results.Unauthorized();
            // The service computes the signature from the caller's own principal, so a user can
            // only fetch their own.
            var result = await svc.GetEffectiveForUserAsync(senderPrincipal, ct);
            return Results.Ok(result);
        });
    }

    /// <summary>
    /// Turns a campaign's flags and schedule into a display status. Disabled wins over everything
    /// else. With StartUtc at 10:00, a now of 09:00 gives "scheduled". Both comparisons are strict,
    /// so a now exactly equal to StartUtc or EndUtc is "active".
    /// </summary>
    private static string ComputeCampaignStatus(SignatureCampaign c, DateTimeOffset nowUtc)
    {
        if (!c.Enabled) return "disabled";
        if (c.StartUtc.HasValue && nowUtc < c.StartUtc.Value) return "scheduled";
        if (c.EndUtc.HasValue && nowUtc > c.EndUtc.Value) return "expired";
        return "active";
    }

    /// <summary>
    /// Decides whether an address falls inside the caller's tenant. A matching principal decides
    /// first; if there is none, the domain after the last '@' decides; otherwise the answer is
    /// false.
    /// </summary>
    private static async Task<bool> IsAccountInTenantAsync(
        Principal admin,
        string email,
        IMailStore store,
        CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin) return true;
        // A principal found by address settles the question even when its domain belongs to the
        // caller's tenant.
        var sender = await store.GetPrincipalByAddressAsync(email, ct);
        if (sender is not null) return sender.TenantId == admin.TenantId;
        // The last '@' is used, so the domain is whatever follows the final one.
        var at = email.LastIndexOf('@');
        if (at > 0 && at < email.Length - 1)
        {
            var domain = await store.GetDomainByNameAsync(email[(at + 1)..], ct);
            if (domain is not null) return domain.TenantId == admin.TenantId;
        }
        return false;
    }

    /// <summary>
    /// The central scope guard behind create, update, delete and the list filters. It is true for
    /// server administrators. For others, a Domain or Account value must resolve to the caller's
    /// tenant, and a Group value must name one of its distribution lists.
    /// </summary>
    private static async Task<bool> CanManageScopeAsync(
        Principal admin,
        SignatureScopeType scopeType,
        string? scopeValue,
        IMailStore store,
        CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin) return true;

        // A null value becomes empty and the text is trimmed, so every case below can test for
        // length zero.
        var value = (scopeValue ?? string.Empty).Trim();
        switch (scopeType)
        {
            // Global affects every tenant, so only server administrators, already accepted above,
            // may manage it.
            case SignatureScopeType.Global:
                return false;
            case SignatureScopeType.Domain:
                if (value.Length == 0) return false;
                // Domain names are lowercased before lookup. An unknown domain fails as well as
                // one owned by another tenant.
                var domain = await store.GetDomainByNameAsync(value.ToLowerInvariant(), ct);
                return domain is not null && domain.TenantId == admin.TenantId;
            case SignatureScopeType.Account:
                if (value.Length == 0) return false;
                // Account scope uses the same principal-then-domain rule as the profile routes.
                return await IsAccountInTenantAsync(admin, value.ToLowerInvariant(), store, ct);
            case SignatureScopeType.Group:
                // The group value must match the name, display name or id of an
                // Organisational Unit / Group principal in the caller's tenant.
                if (value.Length == 0) return false;
                // This lists all non-deleted principals of the tenant on every call, which also
                // happens once per group-scoped entry when lists are filtered.
                var tenantPrincipals = await store.ListPrincipalsAsync(
                    tenantId: admin.TenantId, domainId: null, includeDeleted: false, ct);
                // Only principals of type DistributionList can match. The value is compared
                // case-insensitively with the name, the display name, or the id formatted with
                // "D".
                return tenantPrincipals.Any(p =>
                    p.Type == PrincipalType.DistributionList &&
                    (string.Equals(p.Name, value, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(p.DisplayName, value, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(p.Id.ToString("D"), value, StringComparison.OrdinalIgnoreCase)));
            case SignatureScopeType.Department:
                // A department name matches senders of every tenant, so like Global it is left to
                // server administrators.
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds the rule list a tenant administrator may see. Server administrators receive the input
    /// list itself.
    /// </summary>
    private static async Task<IReadOnlyList<SignatureRule>> FilterRulesForAdminAsync(
        Principal admin,
        IReadOnlyList<SignatureRule> rules,
        IMailStore store,
        CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin) return rules;
        var visible = new List<SignatureRule>(rules.Count);
        foreach (var r in rules)
        {
            // Global rules are shown without a scope check, so tenant administrators can see them
            // even though they cannot change them.
            var scoped = r.ScopeType == SignatureScopeType.Global;
            if (!scoped)
                scoped = await CanManageScopeAsync(admin, r.ScopeType, r.ScopeValue, store, ct);
            if (scoped) visible.Add(r);
        }
        return visible;
    }

    /// <summary>
    /// The same visibility rule applied to campaigns, using each campaign's target scope.
    /// </summary>
    private static async Task<IReadOnlyList<SignatureCampaign>> FilterCampaignsForAdminAsync(
        Principal admin,
        IReadOnlyList<SignatureCampaign> campaigns,
        IMailStore store,
        CancellationToken ct)
    {
        if (admin.Role == AdminRole.ServerAdmin) return campaigns;
        var visible = new List<SignatureCampaign>(campaigns.Count);
        foreach (var c in campaigns)
        {
            // Global campaigns are always listed for tenant administrators; other campaigns need a
            // manageable target scope.
            var scoped = c.TargetScopeType == SignatureScopeType.Global;
            if (!scoped)
                scoped = await CanManageScopeAsync(
                    admin, c.TargetScopeType, c.TargetScopeValue, store, ct);
            if (scoped) visible.Add(c);
        }
        return visible;
    }

    /// <summary>
    /// Unlike the two filters above, this one has no shortcut for server administrators. It always
    /// copies into a new case-insensitive dictionary and relies on IsAccountInTenantAsync returning
    /// true for them.
    /// </summary>
    private static async Task<Dictionary<string, UserProfileOverride>> FilterOverridesForAdminAsync(
        Principal admin,
        IReadOnlyDictionary<string, UserProfileOverride> overrides,
        IMailStore store,
        CancellationToken ct)
    {
        // Keys are compared ignoring case. If two input keys differ only in case, the later one
        // overwrites the earlier in the result.
        var result = new Dictionary<string, UserProfileOverride>(StringComparer.OrdinalIgnoreCase);
        // Each override key is treated as a mailbox address and checked separately, which may mean
        // up to two store lookups per entry.
        foreach (var (email, ov) in overrides)
        {
            if (await IsAccountInTenantAsync(admin, email, store, ct))
                result[email] = ov;
        }
        return result;
    }
}
