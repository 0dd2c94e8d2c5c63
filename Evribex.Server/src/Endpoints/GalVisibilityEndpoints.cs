/*
 * Admin HTTP endpoints for managing, per tenant, which viewers may see which directory entries in
 * the address book: an overview, a candidate search, create, update and delete of rules, and a
 * preview for one account. Every handler first calls RequireAdminAsync with the TenantAdmin role
 * and stops on a denial. It then confines itself to one tenant through ScopeTenantAsync, answering
 * 404 when that yields nothing. Create and update both run through SaveAsync, which resolves the
 * viewer and every target with ResolveAsync before DirectoryService stores the rule. Stored rules
 * are rendered by RuleViewAsync, whose RefLookup turns references into names and flags those that
 * no longer fit the tenant as stale.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>Sichtbarkeit im Verzeichnis: wer im Adressbuch was sehen darf.</summary>
public static class GalVisibilityEndpoints
{
    /// <summary>
    /// Checked only when a rule is created, against the tenant's current rule count; an update
    /// replaces an existing rule and is not counted.
    /// </summary>
    public const int MaxRulesPerTenant = 1000;
    /// <summary>
    /// SaveAsync checks this limit before resolving any target, so one request causes at most 200
    /// target lookups in the store.
    /// </summary>
    public const int MaxTargetsPerRule = 200;

    /// <summary>
    /// Extension method that registers all routes under one group; each handler repeats the same
    /// admin check and tenant scoping before doing any work.
    /// </summary>
    public static void MapGalVisibilityEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/admin/gal-visibility");

        // Übersicht: alle Regeln und Mandanten für die Auswahl.
        g.MapGet("", async (Guid? tenantId, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            // The handler returns the denial result as soon as RequireAdminAsync produces one.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            // tenantId comes from the query string; when it is absent, ScopeTenantAsync falls back
            // to the admin's own tenant.
            var tenant = await ScopeTenantAsync(admin, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            List<object> tenants;
            // Server admins get every tenant, sorted by name, to choose from; any other admin only
            // sees the tenant already in scope.
            if (admin.Role == AdminRole.ServerAdmin)
                tenants = (await store.ListTenantsAsync(ct))
                    .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(t => (object)new { id = t.Id, name = t.Name }).ToList();
            else
                tenants = [new { id = tenant.Id, name = tenant.Name }];

            // One lookup per request, bound to the scoped tenant, so every reference is checked
            // for staleness against that same tenant.
            var lookup = new RefLookup(store, tenant);
            var rules = new List<object>();
            // Rules are rendered one after another, and each target in them costs a store lookup.
            foreach (var r in directory.ListRules(tenant.Id))
                rules.Add(await RuleViewAsync(r, lookup, ct));

            // The extra TenantId filter keeps out any domain the store returns that belongs to
            // another tenant.
            var domains = (await store.ListDomainsAsync(tenant.Id, ct))
                .Where(d => d.TenantId == tenant.Id)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new { id = d.Id, name = d.Name, galVisible = directory.IsDomainGalEnabled(d.Id) })
                .ToList();

            return Results.Ok(new
            {
                tenantId = tenant.Id, tenantName = tenant.Name,
                isSystemAdmin = admin.Role == AdminRole.ServerAdmin,
                tenants,
                galVisible = directory.IsTenantGalEnabled(tenant.Id),
                roomListsFilter = "none",
                domains,
                rules
            });
        });

        // Suche für die Auswahl nach „wer sehen darf" / Ziel.
        g.MapGet("/search", async (Guid? tenantId, string? q, string? purpose,
                HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            // Same guard sequence as the overview: admin check first, then tenant scope, with a
            // 404 for an unknown or foreign tenant.
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            var tenant = await ScopeTenantAsync(admin, tenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            // Only purpose "viewer" (any case) switches to the viewer filter; a missing or
            // different value searches for targets.
            var viewer = string.Equals(purpose, "viewer", StringComparison.OrdinalIgnoreCase);
            var text = (q ?? string.Empty).Trim();

            // An empty or whitespace-only query matches everything, even null strings; otherwise
            // it is a case-insensitive substring test, so q="vert" matches "Vertrieb".
            bool Match(string? s) => text.Length == 0
                || (s?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false);

            var results = new List<object>();
            // The tenant is offered when the query matches its name or one of the generic words,
            // e.g. q="mand" matches "mandant".
            if (Match(tenant.Name) || Match("mandant") || Match("tenant") || Match("organisation") || Match("organization"))
                results.Add(new { type = "tenant", id = tenant.Id, name = tenant.Name, kind = "tenant" });
            // At most 20 matching domains, ordered by name.
            var domains = (await store.ListDomainsAsync(tenant.Id, ct))
                .Where(d => Match(d.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Take(20);
            foreach (var d in domains)
                results.Add(new { type = "domain", id = d.Id, name = d.Name, kind = "domain" });

            // Deleted accounts, accounts of other tenants and types not allowed for the chosen
            // purpose are dropped; at most 30 results remain, ordered by name.
            var accounts = (await store.ListPrincipalsAsync(tenant.Id, null, false, ct))
                .Where(p => !p.DeletedAtUtc.HasValue
                            && p.TenantId == tenant.Id
                            && IsAllowedAccount(p, viewer)
                            && (Match(p.Name) || Match(p.DisplayName)))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Take(30);
            foreach (var p in accounts)
                results.Add(new
                {
                    type = "account", id = p.Id, name = p.Name.ToLowerInvariant(),
                    displayName = SharingService.DisplayNameOf(p),
                    kind = AccountKind(p)
                });

            return Results.Ok(new { tenantId = tenant.Id, results });
        });

        // Regel anlegen.
        g.MapPost("/rules", async (GalVisibilityRuleDto req, HttpContext http,
                IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            var tenant = await ScopeTenantAsync(admin, req.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();
            // The limit is checked against the count before the new rule is saved, so the tenant
            // can reach exactly MaxRulesPerTenant rules.
            if (directory.ListRules(tenant.Id).Count >= MaxRulesPerTenant)
                return Results.BadRequest(new { code = "RULE_LIMIT", message = $"Maximal {MaxRulesPerTenant} Regeln pro Mandant." });
            // A new rule receives a fresh version-7 Guid; an update reuses the id from the route.
            return await SaveAsync(Guid.CreateVersion7(), tenant, req, admin, store, directory, ct);
        });

        // Regel ändern.
        g.MapPut("/rules/{id:guid}", async (Guid id, GalVisibilityRuleDto req, HttpContext http,
                IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            // The rule is looked up first so that its own tenant, not a value from the request,
            // decides the scope.
            var existing = directory.GetRule(id);
            Tenant? tenant = null;
            // An unknown rule and a rule in a tenant the admin may not manage both yield the same
            // 404; tenant is assigned inside the condition.
            if (existing is null || (tenant = await ScopeTenantAsync(admin, existing.TenantId, store, ct)) is null)
                return Results.NotFound();
            // TenantId in the body may be omitted; if it is given, it must equal the rule's
            // tenant.
            if (req.TenantId is { } t && t != existing.TenantId)
                return Results.BadRequest(new { code = "TENANT_FIXED", message = "Eine Regel bleibt in ihrem Mandanten." });
            // tenant is non-null here because the condition above returned otherwise.
            return await SaveAsync(id, tenant!, req, admin, store, directory, ct);
        });

        // Regel löschen.
        g.MapDelete("/rules/{id:guid}", async (Guid id, HttpContext http,
                IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            var existing = directory.GetRule(id);
            // Same scoping as for updates: a rule outside the admin's reach looks like a missing
            // rule.
            if (existing is null || (await ScopeTenantAsync(admin, existing.TenantId, store, ct)) is null)
                return Results.NotFound();
            // The admin's name is handed to the directory as the acting user.
            await directory.DeleteRuleAsync(id, admin.Name, ct);
            return Results.Ok(new { ok = true });
        });

        // Vorschau: die Regeln, in denen ein Konto sehen darf, und die Einträge des Verzeichnisses.
        g.MapGet("/preview", async (string? account, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny!;
            // A missing account parameter becomes an empty string, and the address is normalised
            // with BareAddress before the lookup.
            var subject = await store.GetPrincipalByAddressAsync(
                SharingService.BareAddress(account ?? string.Empty), ct);
            // An unknown or deleted account gives 400, not 404; 404 here only means the account's
            // tenant is out of scope.
            if (subject is null || subject.DeletedAtUtc.HasValue)
                return Results.BadRequest(new { code = "UNKNOWN_ACCOUNT", message = "Konto nicht gefunden." });
            // The scope comes from the account's own tenant, so a tenant admin previewing an
            // account of another tenant gets 404.
            var tenant = await ScopeTenantAsync(admin, subject.TenantId, store, ct);
            if (tenant is null) return Results.NotFound();

            var lookup = new RefLookup(store, tenant);
            var rules = new List<object>();
            foreach (var r in directory.ListRules(tenant.Id))
            {
                // Only rules whose viewer is exactly this account are listed; rules whose viewer
                // is a domain or a tenant are skipped even when the account falls under them.
                if (r.Viewer.Type != "account" || r.Viewer.Id != subject.Id) continue;
                rules.Add(await RuleViewAsync(r, lookup, ct));
            }
            // Katalog: die Einträge des Verzeichnisses im Mandanten.
            var entries = await directory.SearchAsync(subject, null, 5000, ct: ct);
            // Directory entries are reduced to email, name, type and domain id for the response.
            var others = entries
                .Select(e => new { email = e.Email, name = e.Name, type = e.Type, domainId = e.DomainId })
                .ToList();

            return Results.Ok(new
            {
                account = new { id = subject.Id, email = subject.Name, displayName = SharingService.DisplayNameOf(subject) },
                tenantId = tenant.Id, tenantName = tenant.Name,
                isSystemAdmin = admin.Role == AdminRole.ServerAdmin,
                rules, others
            });
        });
    }

    /// <summary>
    /// Der Mandant für die Ansicht und die Auswahl: der eigene für Mandanten­administratoren,
    /// sonst der angeforderte (oder der eigene).
    /// </summary>
    internal static async Task<Tenant?> ScopeTenantAsync(Principal admin, Guid? requested, IMailStore store, CancellationToken ct)
    {
        // Example: a tenant admin of A asking for B gets null, and so does asking for nothing when
        // A no longer exists; a server admin may request any tenant id.
        var id = requested ?? admin.TenantId;
        if (admin.Role != AdminRole.ServerAdmin && id != admin.TenantId) return null;
        return await store.GetTenantByIdAsync(id, ct);
    }

    // Sehen dürfen Benutzerkonten und API-Schlüssel, als Ziel sind
    // auch Verteilerlisten, Räume und Ressourcen erlaubt.
    private static bool IsAllowedAccount(Principal p, bool asViewer) => asViewer
        ? p.Type is PrincipalType.User or PrincipalType.ApiKey
        : p.Type is PrincipalType.User or PrincipalType.DistributionList
            or PrincipalType.Room or PrincipalType.Equipment;

    /// <summary>
    /// A distribution list shows as "list". Other types fall back to the lowercase enum name.
    /// </summary>
    internal static string AccountKind(Principal p) => p.Type switch
    {
        PrincipalType.User => "user",
        PrincipalType.DistributionList => "list",
        PrincipalType.Room => "room",
        PrincipalType.Equipment => "equipment",
        PrincipalType.ApiKey => "apikey",
        _ => p.Type.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Validation runs in a fixed order (missing viewer, viewer resolution, no targets, too many
    /// targets, then each target) and the first failure is returned; nothing is saved unless all of
    /// them pass.
    /// </summary>
    private static async Task<IResult> SaveAsync(Guid id, Tenant tenant, GalVisibilityRuleDto req,
        Principal admin, IMailStore store, DirectoryService directory, CancellationToken ct)
    {
        if (req.Viewer is null)
            return Results.BadRequest(new { code = "MISSING_VIEWER", message = "Bitte angeben, wer sehen darf." });
        // asViewer true restricts account viewers to users and API keys; domain and tenant viewers
        // are resolved the same way as for targets.
        var (viewer, viewerDeny) = await ResolveAsync(req.Viewer, tenant, asViewer: true, store, ct);
        if (viewerDeny is not null) return viewerDeny;

        // A null target list counts as empty and is refused.
        var targets = req.Targets ?? [];
        if (targets.Count == 0)
            return Results.BadRequest(new { code = "MISSING_TARGETS", message = "Bitte mindestens ein Ziel angeben (Konto, Domain oder Mandant)." });
        if (targets.Count > MaxTargetsPerRule)
            return Results.BadRequest(new { code = "TOO_MANY_TARGETS", message = $"Maximal {MaxTargetsPerRule} Ziele pro Regel." });
        var resolved = new List<GalVisibilityRef>();
        // Targets are resolved in request order and duplicates are kept as given.
        foreach (var dto in targets)
        {
            var (entry, deny) = await ResolveAsync(dto, tenant, asViewer: false, store, ct);
            if (deny is not null) return deny;
            resolved.Add(entry);
        }

        // The rule returned by the directory is rendered, so the response carries its stored
        // creator and timestamps.
        var rule = await directory.SaveRuleAsync(new GalVisibilityRule
        {
            Id = id, TenantId = tenant.Id, Viewer = viewer, Targets = resolved, Note = req.Note
        }, admin.Name, ct);
        var view = await RuleViewAsync(rule, new RefLookup(store, tenant), ct);
        return Results.Ok(new { rule = view });
    }

    /// <summary>Prüft, dass das Ziel zum Mandanten gehört und verweist es auf seinen Datensatz.</summary>
    private static async Task<(GalVisibilityRef Ref, IResult? Deny)> ResolveAsync(
        GalVisibilityRefDto dto, Tenant tenant, bool asViewer, IMailStore store, CancellationToken ct)
    {
        // Type aliases are folded into three canonical names, e.g. " Konto " becomes "account"; an
        // empty or unknown type reaches the default branch.
        var type = (dto.Type ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "user" or "principal" or "konto" => "account",
            "organization" or "mandant" => "tenant",
            var t => t
        };
        // Value is used only when no Id is given.
        var value = (dto.Value ?? string.Empty).Trim();
        switch (type)
        {
            case "tenant":
                // A tenant reference always points to the scoped tenant; an explicit Id is allowed
                // only if it matches.
                if (dto.Id is { } tid && tid != tenant.Id)
                    return (null!, Refuse("OUTSIDE_TENANT", "Regeln gelten nur innerhalb eines Mandanten."));
                return (new GalVisibilityRef { Type = "tenant", Id = tenant.Id }, null);
            case "domain":
                // Id takes precedence over Value; a value of "@Example.org" is looked up as
                // "example.org", and neither one present gives UNKNOWN_DOMAIN.
                var domain = dto.Id is { } did ? await store.GetDomainByIdAsync(did, ct)
                    : value.Length > 0 ? await store.GetDomainByNameAsync(value.TrimStart('@').ToLowerInvariant(), ct) : null;
                if (domain is null) return (null!, Refuse("UNKNOWN_DOMAIN", "Domain nicht gefunden."));
                // A domain that exists but belongs to another tenant is refused by name, so the
                // admin sees which domain caused it.
                if (domain.TenantId != tenant.Id)
                    return (null!, Refuse("OUTSIDE_TENANT", $"Die Domain {domain.Name} gehört zu einem anderen Mandanten."));
                return (new GalVisibilityRef { Type = "domain", Id = domain.Id }, null);
            case "account":
                // Accounts resolve by Id or by a normalised address, in the same way as domains.
                var p = dto.Id is { } pid ? await store.GetPrincipalByIdAsync(pid, ct)
                    : value.Length > 0 ? await store.GetPrincipalByAddressAsync(SharingService.BareAddress(value), ct) : null;
                // A deleted account is refused as unknown.
                if (p is null || p.DeletedAtUtc.HasValue)
                    return (null!, Refuse("UNKNOWN_ACCOUNT", "Konto nicht gefunden."));
                if (p.TenantId != tenant.Id)
                    return (null!, Refuse("OUTSIDE_TENANT", $"Das Konto {p.Name} gehört zu einem anderen Mandanten."));
                // The allowed account types depend on the role: viewers must be users or API keys,
                // targets may be users, lists, rooms or equipment.
                if (!IsAllowedAccount(p, asViewer))
                    return (null!, Refuse("ACCOUNT_TYPE", asViewer
                        ? "Sehen dürfen nur Benutzerkonten und API-Schlüssel."
                        : "Als Ziel sind Benutzer, Verteilerlisten, Räume und Ressourcen möglich."));
                return (new GalVisibilityRef { Type = "account", Id = p.Id }, null);
            // Every failure returns a null reference together with a result; callers check the
            // result before they use the reference.
            default:
                return (null!, Refuse("INVALID_TYPE", "Typ muss \"account\", \"domain\" oder \"tenant\" sein."));
        }
    }

    /// <summary>Anzeigeform einer Regel mit aufgelösten Verweisen.</summary>
    private static async Task<object> RuleViewAsync(GalVisibilityRule r, RefLookup lookup, CancellationToken ct)
    {
        // Targets are rendered one after another; domain and account targets each need a store
        // lookup.
        var targets = new List<object>();
        foreach (var t in r.Targets) targets.Add(await lookup.ViewAsync(t, ct));
        return new
        {
            id = r.Id, tenantId = r.TenantId,
            viewer = await lookup.ViewAsync(r.Viewer, ct),
            targets, note = r.Note,
            createdBy = r.CreatedBy, createdAtUtc = r.CreatedAtUtc, updatedAtUtc = r.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Common 400 shape of code and message, also used by the inline refusals above.
    /// </summary>
    internal static IResult Refuse(string code, string message) =>
        Results.BadRequest(new { code, message });

    /// <summary>Lesende Gegenstücke zu den Ziel­referenzen für die Ausgabe.</summary>
    internal sealed class RefLookup
    {
        private readonly IMailStore _store;
        private readonly Tenant _tenant;
        /// <summary>
        /// The tenant is kept so that names can be filled in and references can be compared against
        /// it for staleness.
        /// </summary>
        public RefLookup(IMailStore store, Tenant tenant) { _store = store; _tenant = tenant; }

        /// <summary>
        /// Any type other than "tenant" or "domain" is rendered as an account; a tenant reference
        /// is stale when its id differs from the current tenant.
        /// </summary>
        public async Task<object> ViewAsync(GalVisibilityRef r, CancellationToken ct) => r.Type switch
        {
            "tenant" => new
            {
                type = r.Type, id = r.Id, name = _tenant.Name, displayName = (string?)null,
                kind = "tenant", stale = r.Id != _tenant.Id
            },
            "domain" => await DomainViewAsync(r, ct),
            var _ => await AccountViewAsync(r, ct)
        };

        // Eine Domain bleibt die aufgeführte Domain – ist sie nicht mehr (oder im falschen
        // Mandanten), steht sie als überholt da, weil die Regel sie sonst leise verschwiegen hätte.
        private async Task<object> DomainViewAsync(GalVisibilityRef r, CancellationToken ct)
        {
            // When the domain is gone, its id string stands in as the name.
            var d = await _store.GetDomainByIdAsync(r.Id, ct);
            return new
            {
                type = r.Type, id = r.Id, name = d?.Name ?? r.Id.ToString(), displayName = (string?)null,
                kind = "domain", stale = d is null || d.TenantId != _tenant.Id
            };
        }

        // Ein Konto, das fehlt, gelöscht ist oder zu einem anderen Mandanten gehört, gilt als überholt.
        private async Task<object> AccountViewAsync(GalVisibilityRef r, CancellationToken ct)
        {
            // When the account is missing, kind defaults to "user" and its id string is used as
            // the name.
            var a = await _store.GetPrincipalByIdAsync(r.Id, ct);
            return new
            {
                type = r.Type, id = r.Id, name = a?.Name.ToLowerInvariant() ?? r.Id.ToString(),
                displayName = a is null ? null : SharingService.DisplayNameOf(a),
                kind = a is null ? "user" : AccountKind(a),
                stale = a is null || a.DeletedAtUtc.HasValue || a.TenantId != _tenant.Id
            };
        }
    }
}
