/*
 * Maps the admin HTTP endpoints under /api/admin/resource-access for listing, searching, creating,
 * updating, deleting and previewing resource access rules. Each handler first calls
 * AdminEndpoints.RequireAdminAsync with a minimum role of TenantAdmin. It then fixes a tenant
 * through GalVisibilityEndpoints.ScopeTenantAsync, and a null tenant becomes 404. Create and
 * update both go through SaveAsync, which checks the viewer with ResolveAsync (asViewer true),
 * then every target (asViewer false), then categories and access, before
 * DirectoryService.SaveResourceRuleAsync persists the rule. Responses render rules through
 * RuleViewAsync, which turns the stored viewer and target references into views with a RefLookup
 * built for each request.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Ressourcenzugriff im Administrationsbereich: Regeln, wer welche Räume und Ressourcen sehen
/// oder buchen darf. Nutzer sind Konten oder Gruppen, Ziele sind Ressourcen, Domains oder der
/// Mandant – wahlweise nach Kategorie (room, projector, vehicle, equipment) eingeschränkt.
/// Nutzer und Ziel müssen im selben Mandanten liegen wie die Regel.
/// </summary>
public static class ResourceAccessEndpoints
{
    /// <summary>Höchstzahl Regeln pro Mandant.</summary>
    public const int MaxRulesPerTenant = 1000;

    /// <summary>Höchstzahl Ziele je Regel.</summary>
    public const int MaxTargetsPerRule = 200;

    /// <summary>
    /// Registers all five routes on one route group; the group adds no filters here, so each
    /// handler does its own admin check before touching data.
    /// </summary>
    public static void MapResourceAccessEndpoints(this IEndpointRouteBuilder app)
    {
        var admin = app.MapGroup("/api/admin/resource-access");

        admin.MapGet("", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            DirectoryService directory, RoomService rooms, CancellationToken ct) =>
        {
            // The handler continues only when an admin principal comes back and no failure result
            // does; otherwise the failure result is the response.
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            // The tenant comes from the optional tenantId query value as ScopeTenantAsync allows
            // it for this admin; any null result from that call is answered with 404.
            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(a, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            // Server admins get all tenants, sorted by name ignoring case under the current
            // culture; other admins get only the scoped tenant. That branch is wrapped in a
            // one-element list so both branches of the conditional yield a List of the same
            // anonymous type.
            var tenants = a.Role == AdminRole.ServerAdmin
                ? (await store.ListTenantsAsync(ct)).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => new { id = t.Id, name = t.Name }).ToList()
                : new[] { new { id = tenant.Id, name = tenant.Name } }.ToList();

            // One RefLookup serves all rules of this response.
            var lookup = new GalVisibilityEndpoints.RefLookup(store, tenant);
            var rules = new List<object>();
            // Rules are rendered one after another, in the order ListResourceRules returns them.
            foreach (var r in directory.ListResourceRules(tenant.Id)) rules.Add(await RuleViewAsync(r, lookup, ct));

            var domains = await store.ListDomainsAsync(tenant.Id, ct);
            // Only domains whose TenantId matches are kept, although the store is already asked
            // per tenant. The id-to-name map built from them feeds domainName below.
            var domainList = domains.Where(d => d.TenantId == tenant.Id)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var names = domainList.ToDictionary(d => d.Id, d => d.Name);

            // Die Ressourcen des Mandanten (Räume und Ressourcen wie Geräte oder Präsentationsmittel).
            var principals = await rooms.ListAsync(tenant.Id, ct);
            // Resources are filtered to the tenant in the same way; resourceCount in the domain
            // list counts resources whose DomainId equals that domain, so resources without a
            // domain count for none.
            var resources = principals.Where(r => r.TenantId == tenant.Id).ToList();

            // domainName ends up null when a resource has no DomainId or its domain is not among
            // the filtered domains; names are lowercased with the invariant culture.
            return Results.Ok(new
            {
                tenantId = tenant.Id,
                tenantName = tenant.Name,
                isSuperAdmin = a.Role == AdminRole.ServerAdmin,
                tenants,
                mode = "legacy",
                categories = RoomEndpoints.Categories,
                domains = domainList.Select(d => new
                {
                    id = d.Id,
                    name = d.Name,
                    resourceCount = resources.Count(r => r.DomainId is { } did && did == d.Id),
                }),
                resources = resources.Select(r =>
                {
                    // Allowed bookers are read through rooms.Get by id rather than from the listed
                    // principal. ruleCount takes Count from the result of RulesForResource through
                    // a cast to IReadOnlyCollection instead of enumerating it.
                    var bookers = rooms.Get(r.Id).AllowedBookers;
                    return new
                    {
                        id = r.Id,
                        name = r.Name.ToLowerInvariant(),
                        displayName = r.DisplayName,
                        category = rooms.CategoryOf(r),
                        domainId = r.DomainId,
                        domainName = r.DomainId is { } did && names.TryGetValue(did, out var dn) ? dn : null,
                        allowedBookers = bookers,
                        ruleCount = ((IReadOnlyCollection<ResourceAccessRule>)directory.RulesForResource(r)).Count,
                    };
                }),
                rules,
            });
        });

        // Suche nach Konto, Gruppe, Domain oder Mandant – als Nutzer (sehen/buchen) bzw. als Ziel.
        admin.MapGet("/search", async (Guid? tenantId, string? q, string? purpose, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(a, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            // Any purpose other than "target" (case-insensitive), including a missing one,
            // searches for viewers.
            var viewer = !string.Equals(purpose, "target", StringComparison.OrdinalIgnoreCase);
            var text = (q ?? string.Empty).Trim();
            // An empty or blank query matches everything; otherwise the match is a culture-aware,
            // case-insensitive substring test, and a null string never matches.
            bool Hit(string? s) => text.Length == 0 || (s?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false);

            var results = new List<object>();

            // The tenant entry is offered for both purposes. Besides its name, the keywords also
            // match: q = "Ten" hits "tenant", so the tenant appears even when its name does not
            // contain "Ten".
            if (Hit(tenant.Name) || Hit("mandant") || Hit("tenant") || Hit("organisation") || Hit("organization"))
                results.Add(new { type = "tenant", id = tenant.Id, name = tenant.Name, kind = "tenant" });

            var domains = await store.ListDomainsAsync(tenant.Id, ct);
            // At most 20 matching domains of the tenant, sorted by name ignoring case.
            foreach (var d in domains.Where(d => d.TenantId == tenant.Id && Hit(d.Name))
                         .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(20))
                results.Add(new { type = "domain", id = d.Id, name = d.Name, kind = "domain" });

            var principals = await store.ListPrincipalsAsync(tenant.Id, null, false, ct);
            // A principal qualifies when it is not deleted and belongs to the tenant. For viewer
            // searches it must be a user or API-key account or a distribution list, for target
            // searches a resource as RoomService.IsResource decides; its name or display name must
            // match the query.
            bool Eligible(Principal p) => !p.DeletedAtUtc.HasValue && p.TenantId == tenant.Id
                && (viewer ? (IsViewerAccount(p) || IsGroup(p)) : RoomService.IsResource(p))
                && (Hit(p.Name) || Hit(p.DisplayName));
            // Only the first 30 qualifying principals by name are returned. Distribution lists are
            // reported as "group", everything else as "account".
            foreach (var p in principals.Where(Eligible).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Take(30))
                results.Add(new
                {
                    type = IsGroup(p) ? "group" : "account",
                    id = p.Id,
                    name = p.Name.ToLowerInvariant(),
                    displayName = SharingService.DisplayNameOf(p),
                    kind = GalVisibilityEndpoints.AccountKind(p),
                });

            return Results.Ok(new { tenantId = tenant.Id, results });
        });

        admin.MapPost("/rules", async (ResourceAccessRuleDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            DirectoryService directory, CancellationToken ct) =>
        {
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(a, req.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            // The limit is checked before the request is validated: with 1000 rules already
            // stored, any new rule is refused with RULE_LIMIT.
            if (directory.ListResourceRules(tenant.Id).Count >= MaxRulesPerTenant)
                return Results.BadRequest(new { code = "RULE_LIMIT", message = $"Maximal {MaxRulesPerTenant} Regeln pro Mandant." });

            // A new version 7 Guid, which is time-ordered, becomes the id of the new rule.
            return await SaveAsync(Guid.CreateVersion7(), tenant, req, a, store, directory, ct);
        });

        admin.MapPut("/rules/{id:guid}", async (Guid id, ResourceAccessRuleDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            // The tenant comes from the stored rule, not from the request, so an unknown id and a
            // rule outside the admin's scope both give 404.
            var existing = directory.GetResourceRule(id);
            var tenant = existing is null ? null
                : await GalVisibilityEndpoints.ScopeTenantAsync(a, existing.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            // existing is non-null here because tenant is only set when the rule was found. A
            // request may omit TenantId; if it sends one, it must equal the rule's tenant.
            if (req.TenantId is { } t && t != existing!.TenantId)
                return Results.BadRequest(new { code = "TENANT_FIXED", message = "Eine Regel bleibt in ihrem Mandanten." });

            // The route id is passed on, so SaveAsync builds the rule under its existing id.
            return await SaveAsync(id, tenant, req, a, store, directory, ct);
        });

        admin.MapDelete("/rules/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            var existing = directory.GetResourceRule(id);
            var tenant = existing is null ? null
                : await GalVisibilityEndpoints.ScopeTenantAsync(a, existing.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            // The admin's name is passed along with the id of the rule to delete.
            await directory.DeleteResourceRuleAsync(id, a.Name, ct);
            return Results.Ok(new { deleted = true });
        });

        // Vorschau: was ein Konto sehen und buchen dürfte – zur Fehlersuche ("Warum darf der das?").
        // Die Antwort trägt je Ressource die auslösenden Regeln, statt nur ja/nein zu zeigen.
        admin.MapGet("/preview", async (string account, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, RoomService rooms, CancellationToken ct) =>
        {
            var (a, fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (fail is not null || a is null) return fail!;

            // The account parameter is reduced with SharingService.BareAddress before lookup. A
            // deleted principal is answered like an unknown one.
            var p = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(account), ct);
            if (p is null || p.DeletedAtUtc.HasValue) return Results.NotFound();
            // Scoping uses the account's own tenant, so the admin must be allowed into that tenant
            // to preview it.
            var tenant = await GalVisibilityEndpoints.ScopeTenantAsync(a, p.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            var all = await rooms.ListAsync(tenant.Id, ct);
            var resources = all.Where(r => r.TenantId == tenant.Id).ToList();

            var allRules = directory.ListResourceRules(tenant.Id);
            // EvaluateResourcesAsync gives, per resource id, CanSee, CanBook, Source and the ids
            // of the rules behind the decision.
            var decisions = await directory.EvaluateResourcesAsync(p, resources, ct);
            // The union of all cited rule ids decides which rules are rendered below; rules of the
            // tenant that decided nothing are left out.
            var ruleIds = decisions.Values.SelectMany(d => d.RuleIds).ToHashSet();
            var domains = await store.ListDomainsAsync(tenant.Id, ct);
            var domainNames = domains.ToDictionary(d => d.Id, d => d.Name);
            // Ids of the principals in this account's address book listing, so each resource can
            // show whether it is listed there next to the rule outcome.
            var inAddressBook = (await directory.ListAsync(p, ct)).Select(e => e.PrincipalId).ToHashSet();

            var lookup = new GalVisibilityEndpoints.RefLookup(store, tenant);
            var rules = new List<object>();
            foreach (var rule in allRules.Where(r => ruleIds.Contains(r.Id))) rules.Add(await RuleViewAsync(rule, lookup, ct));

            // visibleCount and bookableCount count the decisions, one per evaluated resource.
            return Results.Ok(new
            {
                tenantId = tenant.Id,
                visibleCount = decisions.Values.Count(d => d.CanSee),
                bookableCount = decisions.Values.Count(d => d.CanBook),
                rules,
                resources = resources.Select(r =>
                {
                    var d = decisions[r.Id];
                    return new
                    {
                        id = r.Id,
                        name = r.Name.ToLowerInvariant(),
                        displayName = r.DisplayName,
                        category = rooms.CategoryOf(r),
                        domainName = r.DomainId is { } did && domainNames.TryGetValue(did, out var dn) ? dn : null,
                        canSee = d.CanSee,
                        canBook = d.CanBook,
                        source = d.Source,
                        ruleIds = d.RuleIds,
                        inAddressBook = inAddressBook.Contains(r.Id),
                    };
                }),
            });
        });
    }

    /// <summary>
    /// API keys count as viewer accounts alongside users.
    /// </summary>
    private static bool IsViewerAccount(Principal p) => p.Type is PrincipalType.User or PrincipalType.ApiKey;

    /// <summary>
    /// Only distribution lists count as groups.
    /// </summary>
    private static bool IsGroup(Principal p) => p.Type is PrincipalType.DistributionList;

    /// <summary>Prüft die Eingabe und legt die Regel (neu) an oder ändert sie.</summary>
    private static async Task<IResult> SaveAsync(Guid id, Tenant tenant, ResourceAccessRuleDto req, Principal admin,
        IMailStore store, DirectoryService directory, CancellationToken ct)
    {
        // Checks run in this order: viewer, targets, categories, access. The first failure is
        // returned and nothing is saved.
        if (req.Viewer is null) return Bad("MISSING_VIEWER", "Bitte angeben, wer sehen oder buchen darf.");

        var (viewer, viewerError) = await ResolveAsync(req.Viewer, tenant, asViewer: true, store, ct);
        if (viewerError is not null) return viewerError;

        // Missing targets count as an empty list and give MISSING_TARGETS. The count is checked
        // before any lookup, so a request with 201 targets is refused without resolving any of
        // them.
        var targets = req.Targets ?? Array.Empty<GalVisibilityRefDto>();
        if (targets.Count == 0) return Bad("MISSING_TARGETS", "Bitte mindestens ein Ziel angeben (Ressource, Domain oder Mandant).");
        if (targets.Count > MaxTargetsPerRule) return Bad("TOO_MANY_TARGETS", $"Maximal {MaxTargetsPerRule} Ziele pro Regel.");
        var targetList = new List<GalVisibilityRef>();
        foreach (var t in targets)
        {
            // Targets are resolved one by one; the first invalid one aborts the whole save.
            // Duplicate targets are not removed here.
            var (tr, te) = await ResolveAsync(t, tenant, asViewer: false, store, ct);
            if (te is not null) return te;
            targetList.Add(tr!);
        }

        // Kategorien: nur bekannte (und dieselben wie im Kalender) – leere Liste = alle.
        var categories = (req.Categories ?? Array.Empty<string>())
            .Select(c => (c ?? string.Empty).Trim().ToLowerInvariant()).Where(c => c.Length > 0).Distinct().ToList();
        // Categories are trimmed and lowercased, blanks are dropped and duplicates removed before
        // the check: [" Room", "room", ""] becomes ["room"]. Any value not in
        // RoomEndpoints.Categories is reported by name.
        var unknown = categories.FirstOrDefault(c => !RoomEndpoints.Categories.Contains(c));
        if (unknown is not null) return Bad("INVALID_CATEGORY", $"Unbekannte Kategorie \"{unknown}\" (room, projector, vehicle, equipment).");

        // Access defaults to "book" when omitted and is normalised before the check: " SEE "
        // becomes "see".
        var access = (req.Access ?? "book").Trim().ToLowerInvariant();
        if (!ResourceAccessRule.AccessLevels.Contains(access))
            return Bad("INVALID_ACCESS", "Zugriff muss \"see\" oder \"book\" sein.");

        // The rule stores the resolved references rather than the request values, and the admin's
        // name is passed along. The returned rule, not the input, is rendered.
        var saved = await directory.SaveResourceRuleAsync(new ResourceAccessRule
        {
            Id = id,
            TenantId = tenant.Id,
            Viewer = viewer!,
            Targets = targetList,
            Categories = categories,
            Access = access,
            Note = req.Note,
        }, admin.Name, ct);

        var lookup = new GalVisibilityEndpoints.RefLookup(store, tenant);
        return Results.Ok(new { rule = await RuleViewAsync(saved, lookup, ct) });
    }

    /// <summary>
    /// Gives every validation error the same code-and-message body with status 400.
    /// </summary>
    private static IResult Bad(string code, string message) => Results.BadRequest(new { code, message });

    /// <summary>
    /// Löst eine Angabe in Typ+Bezug auf – für das Ziel auf Ressource/Domain/Mandant, für den
    /// Nutzer auf Konto/Gruppe. Alles muss zum selben Mandanten gehören.
    /// </summary>
    private static async Task<(GalVisibilityRef? ref_, IResult? error)> ResolveAsync(
        GalVisibilityRefDto dto, Tenant tenant, bool asViewer, IMailStore store, CancellationToken ct)
    {
        // Bequemlichkeit wie bei der Sichtbarkeit: user/room/konto → account, organization/mandant → tenant.
        var type = (dto.Type ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "user" or "room" or "principal" or "konto" or "resource" => "account",
            "organization" or "mandant" => "tenant",
            "list" or "gruppe" => "group",
            var x => x,
        };
        // value is only used when the reference carries no Id.
        var value = (dto.Value ?? string.Empty).Trim();

        // Matching happens after aliasing: "Konto" becomes "konto" and then "account". "room" and
        // "resource" also map to "account", so resource targets are stored as account references.
        switch (type)
        {
            case "tenant":
                // A tenant reference may omit its Id; an Id other than the current tenant is
                // refused. The result always points at the current tenant.
                if (dto.Id is { } tid && tid != tenant.Id)
                    return (null, Bad("OUTSIDE_TENANT", "Regeln gelten nur innerhalb eines Mandanten."));
                return (new GalVisibilityRef { Type = "tenant", Id = tenant.Id }, null);

            case "domain":
            {
                // An Id wins over value. A value such as "@Example.org" is looked up as
                // "example.org", and with neither one present the domain counts as not found.
                MailDomain? domain = dto.Id is { } did ? await store.GetDomainByIdAsync(did, ct)
                    : value.Length > 0 ? await store.GetDomainByNameAsync(value.TrimStart('@').ToLowerInvariant(), ct)
                    : null;
                if (domain is null) return (null, Bad("UNKNOWN_DOMAIN", "Domain nicht gefunden."));
                if (domain.TenantId != tenant.Id)
                    return (null, Bad("OUTSIDE_TENANT", $"Die Domain {domain.Name} gehört zu einem anderen Mandanten."));
                return (new GalVisibilityRef { Type = "domain", Id = domain.Id }, null);
            }

            case "account":
            case "group":
            {
                // As with domains, an Id wins. Otherwise value is reduced to its bare address and
                // looked up; with neither one present the result is UNKNOWN_ACCOUNT.
                Principal? p = dto.Id is { } pid ? await store.GetPrincipalByIdAsync(pid, ct)
                    : value.Length > 0 ? await store.GetPrincipalByAddressAsync(SharingService.BareAddress(value), ct)
                    : null;
                // A deleted principal counts as not found.
                if (p is null || p.DeletedAtUtc.HasValue) return (null, Bad("UNKNOWN_ACCOUNT", "Konto nicht gefunden."));
                if (p.TenantId != tenant.Id)
                    return (null, Bad("OUTSIDE_TENANT", $"Das Konto {p.Name} gehört zu einem anderen Mandanten."));
                // Nutzer: Konten und Gruppen. Ziel (asViewer=false): nur Räume und Ressourcen.
                if (asViewer)
                {
                    // As viewer, a distribution list always becomes a group reference, even when
                    // "account" was requested.
                    if (IsGroup(p)) return (new GalVisibilityRef { Type = "group", Id = p.Id }, null);
                    // A user or API key is accepted only when "group" was not requested; any other
                    // principal type is refused.
                    return type != "group" && IsViewerAccount(p)
                        ? (new GalVisibilityRef { Type = "account", Id = p.Id }, null)
                        : (null, Bad("ACCOUNT_TYPE", "Sehen und buchen dürfen Benutzerkonten, API-Schlüssel und Mitglieder von Gruppen oder Verteilerlisten."));
                }
                // As target, a "group" request is always refused; otherwise only principals that
                // RoomService.IsResource accepts pass.
                if (type == "group") return (null, Bad("ACCOUNT_TYPE", "Als Ziel sind nur Räume und Ressourcen möglich (oder deren Domain bzw. der Mandant)."));
                return RoomService.IsResource(p)
                    ? (new GalVisibilityRef { Type = "account", Id = p.Id }, null)
                    : (null, Bad("ACCOUNT_TYPE", "Als Ziel sind nur Räume und Ressourcen möglich (oder deren Domain bzw. der Mandant)."));
            }

            // Unknown and empty types both end here.
            default:
                return (null, Bad("INVALID_TYPE", "Typ muss \"account\", \"group\", \"domain\" oder \"tenant\" sein."));
        }
    }

    /// <summary>
    /// Target views are awaited one after another in stored order and then the viewer's view; the
    /// result also carries the audit fields of the stored rule.
    /// </summary>
    private static async Task<object> RuleViewAsync(ResourceAccessRule r, GalVisibilityEndpoints.RefLookup lookup, CancellationToken ct)
    {
        var targets = new List<object>();
        foreach (var t in r.Targets) targets.Add(await lookup.ViewAsync(t, ct));
        return new
        {
            id = r.Id,
            tenantId = r.TenantId,
            viewer = await lookup.ViewAsync(r.Viewer, ct),
            targets,
            categories = r.Categories,
            access = r.Access,
            note = r.Note,
            createdBy = r.CreatedBy,
            createdAtUtc = r.CreatedAtUtc,
            updatedAtUtc = r.UpdatedAtUtc,
        };
    }
}
