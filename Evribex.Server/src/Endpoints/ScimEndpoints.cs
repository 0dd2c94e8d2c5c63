/*
 * Serves a SCIM 2.0 API under /scim/v2. It reads and writes user accounts and group principals
 * (distribution lists and shared mailboxes) in the mail store. Each resource route first
 * authenticates the caller through AuthenticateAsync and then loads and scopes the target with
 * LoadAsync. Write routes also check which identity source owns the target, turn the SCIM JSON
 * into an ExternalAccountSpec or ExternalGroupSpec, and pass it to the provisioner's upsert. After
 * a successful write, the returned identity link is stored, the caches are refreshed and the
 * resource is rendered again from the store. PATCH applies its operations to the rendered resource
 * and then takes the same save path as PUT.
 */
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/// <summary>
/// SCIM 2.0 (RFC 7643/7644) as a read-write view over the existing user store and identity links. Users
/// are the principal accounts of hosted domains, groups are distribution lists or shared mailboxes.
/// Callers authenticate with the SCIM token of an identity source or as an administrator. When neither
/// the evribex extension nor emails carry an address, the userName is used if it is an address.
/// </summary>
public static partial class ScimEndpoints
{
    /// <summary>
    /// Registers every SCIM route on the given route builder. The three discovery routes
    /// (ServiceProviderConfig, ResourceTypes, Schemas) return fixed documents and never call
    /// AuthenticateAsync. Every Users and Groups route authenticates first and answers 401 when no
    /// caller is found.
    /// </summary>
    public static void MapScimV2Endpoints(this IEndpointRouteBuilder app)
    {
        // All routes share this prefix. The URLs built by Location() and the meta locations below
        // hard-code the same /scim/v2 path, so they must change together with it.
        var scim = app.MapGroup("/scim/v2");

        // Static capability document. It advertises PATCH and filtering with 500 results at most,
        // which matches the page clamp used by the list routes. It also advertises no bulk, sort,
        // etag or password-change support.
        scim.MapGet("/ServiceProviderConfig", () => Json(new JsonObject
        {
            ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:ServiceProviderConfig"),
            ["documentationUri"] = "https://evribex.com/docs#identity",
            ["patch"] = new JsonObject { ["supported"] = true },
            ["bulk"] = new JsonObject { ["supported"] = false, ["maxOperations"] = 0, ["maxPayloadSize"] = 0 },
            ["filter"] = new JsonObject { ["supported"] = true, ["maxResults"] = 500 },
            ["changePassword"] = new JsonObject { ["supported"] = false },
            ["sort"] = new JsonObject { ["supported"] = false },
            ["etag"] = new JsonObject { ["supported"] = false },
            ["authenticationSchemes"] = new JsonArray
            {
                new JsonObject
                {
                    // One bearer scheme entry covers both identity-source tokens and admin
                    // sessions.
                    ["type"] = "oauthbearertoken",
                    ["name"] = "OAuth Bearer Token",
                    ["description"] = "SCIM token of an identity source (admin: Identity sources) or an admin session",
                    ["primary"] = true
                }
            },
            ["meta"] = new JsonObject { ["resourceType"] = "ServiceProviderConfig", ["location"] = "/scim/v2/ServiceProviderConfig" }
        }));

        // Lists the two resource types. The User type declares the enterprise extension and the
        // custom User extension as optional. ListOf receives start index 1, and totalResults falls
        // back to the list count, which is 2 here.
        scim.MapGet("/ResourceTypes", () => Json(ListOf([
            new JsonObject
            {
                ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:ResourceType"),
                ["id"] = "User",
                ["name"] = "User",
                ["endpoint"] = "/Users",
                ["schema"] = "urn:ietf:params:scim:schemas:core:2.0:User",
                ["schemaExtensions"] = new JsonArray
                {
                    new JsonObject { ["schema"] = "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User", ["required"] = false },
                    new JsonObject { ["schema"] = "urn:ietf:params:scim:schemas:extension:evribex:2.0:User", ["required"] = false }
                },
                ["meta"] = new JsonObject { ["resourceType"] = "ResourceType", ["location"] = "/scim/v2/ResourceTypes/User" }
            },
            new JsonObject
            {
                ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:ResourceType"),
                ["id"] = "Group",
                ["name"] = "Group",
                ["endpoint"] = "/Groups",
                ["schema"] = "urn:ietf:params:scim:schemas:core:2.0:Group",
                ["meta"] = new JsonObject { ["resourceType"] = "ResourceType", ["location"] = "/scim/v2/ResourceTypes/Group" }
            }
        ], 1)));

        // Schema documents generated by SchemaDoc from attribute names. Names in the first array
        // become single-valued attributes, and names in the second array become complex
        // attributes.
        scim.MapGet("/Schemas", () => Json(ListOf([
            SchemaDoc("urn:ietf:params:scim:schemas:core:2.0:User", "User", ["userName", "displayName", "active", "externalId", "title", "preferredLanguage"], ["name", "emails", "phoneNumbers"]),
            SchemaDoc("urn:ietf:params:scim:schemas:core:2.0:Group", "Group", ["displayName", "externalId"], ["members"]),
            SchemaDoc("urn:ietf:params:scim:schemas:extension:enterprise:2.0:User", "EnterpriseUser", ["employeeNumber", "department", "organization", "division"], ["manager"]),
            SchemaDoc("urn:ietf:params:scim:schemas:extension:evribex:2.0:User", "EvribexUser", [], ["proxyAddresses"])
        ], 1)));

        // Lists user accounts. A server administrator lists across all tenants; every other caller
        // sees only their own tenant. Accounts for which IsScimDeleted is true are left out, as
        // are non-user principals.
        scim.MapGet("/Users", async (string? filter, int? startIndex, int? count, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }

            ScimFilter? parsed = null;
            // A missing or blank filter means no filtering. A filter that does not parse is
            // rejected with 400 invalidFilter instead of being ignored.
            if (!string.IsNullOrWhiteSpace(filter) && !ScimFilter.TryParse(filter, out parsed))
            {
                return Err(400, "Invalid filter.", "invalidFilter");
            }

            var svc = Services(http);
            // A null tenant argument asks the store for principals of every tenant, and only
            // AllTenants callers pass it.
            var allUsers = await svc.Store.ListPrincipalsAsync(caller.AllTenants ? null : caller.TenantId, null, false, ct);
            var candidates = allUsers.Where(p => p.Type == PrincipalType.User && !IsScimDeleted(svc, p));
            if (parsed is ScimFilter.Cmp { Op: "eq" } eq && eq.Value is not null)
            {
                // userName matches the account address, the userName stored by SCIM or a login name.
                candidates = eq.Path.ToLowerInvariant() switch
                {
                    "username" => candidates.Where(p => p.Name.Equals(eq.Value, StringComparison.OrdinalIgnoreCase)
                        || (svc.Identity.GetLink(p.Id) is { } l && ((l.Attributes.TryGetValue("scim.userName", out var un) && un.Equals(eq.Value, StringComparison.OrdinalIgnoreCase)) || l.LoginNames.Contains(eq.Value.ToLowerInvariant())))),
                    "externalid" => candidates.Where(p => svc.Identity.GetLink(p.Id) is { } l && l.ExternalId.Equals(eq.Value, StringComparison.OrdinalIgnoreCase)),
                    "id" => candidates.Where(p => p.Id.ToString("D").Equals(eq.Value, StringComparison.OrdinalIgnoreCase)),
                    _ => candidates
                };
            }

            var matched = new List<JsonObject>();
            // Ordering by creation time keeps pages stable between requests. Every candidate is
            // rendered and tested before paging, so totalResults counts all matches, not just the
            // returned page.
            foreach (var p in candidates.OrderBy(p => p.CreatedAtUtc))
            {
                var resource = await UserResourceAsync(svc, http, p, ct);
                if (parsed is null || parsed.Matches(resource))
                {
                    matched.Add(resource);
                }
            }

            // startIndex is 1-based, and values below 1 become 1. count defaults to 100 and is
            // clamped to 0..500. Example: startIndex=3 and count=2 over 10 matches skips 2,
            // returns matches 3 and 4, and reports totalResults 10. count=0 returns only the
            // total.
            var start = Math.Max(1, startIndex ?? 1);
            var page = Math.Clamp(count ?? 100, 0, 500);
            return Json(ListOf(matched.Skip(start - 1).Take(page).ToList(), start, matched.Count));
        });

        // LoadAsync returns null for a non-GUID id, a missing or SCIM-deleted principal, another
        // tenant, or a non-user principal. All of these cases are answered with 404.
        scim.MapGet("/Users/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var p = await LoadAsync(svc, caller, id, user: true, ct);
            return p is null
                ? Err(404, $"Resource {id} not found.")
                : Json(await UserResourceAsync(svc, http, p, ct));
        });

        // Creates a user. The body is parsed with no existing externalId, so a body without
        // externalId gets one derived from the userName.
        scim.MapPost("/Users", async (HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var body = await ReadBodyAsync(http, ct);
            if (body is null) { return Err(400, "Request body must be a JSON object.", "invalidSyntax"); }

            // Builds the account spec and the trimmed userName. A null spec means validation
            // failed, and error holds the reason.
            var spec = SpecFromResource(body, null, out var userName, out var error);
            if (spec is null) { return Err(400, error ?? "Invalid user.", "invalidValue"); }

            // Conflict: address already assigned to an existing account. A deleted (grace period)
            // owner is adopted into the new identity.
            var existing = await svc.Store.GetAddressOwnerAsync(spec.PrimaryEmail, ct);
            if (existing is not null && !IsScimDeleted(svc, existing))
            {
                return Err(409, $"User '{userName}' already exists.", "uniqueness");
            }

            // existing?.Id is non-null only when the address belongs to a SCIM-deleted account.
            // The provisioner is then pointed at that account, which is taken over instead of a
            // second account being created.
            return await SaveUserAsync(svc, http, caller, body, spec, userName, existing?.Id, created: true, ct);
        });

        // Full replacement of a user. The current link's externalId is passed so that a body
        // without externalId keeps the existing external identity.
        scim.MapPut("/Users/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var p = await LoadAsync(svc, caller, id, user: true, ct);
            if (p is null) { return Err(404, $"Resource {id} not found."); }
            // The ownership check runs before the body is read. An account mastered by another
            // enabled source is refused with 409 regardless of the payload.
            if (OwnedByOtherSource(svc, caller, p) is { } owned) { return owned; }

            var body = await ReadBodyAsync(http, ct);
            if (body is null) { return Err(400, "Request body must be a JSON object.", "invalidSyntax"); }

            var spec = SpecFromResource(body, svc.Identity.GetLink(p.Id)?.ExternalId, out var userName, out var error);
            if (spec is null) { return Err(400, error ?? "Invalid user.", "invalidValue"); }
            return await SaveUserAsync(svc, http, caller, body, spec, userName, p.Id, created: false, ct);
        });

        // Partial update of a user. It answers 400 invalidSyntax unless the body is an object with
        // an Operations array.
        scim.MapPatch("/Users/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var p = await LoadAsync(svc, caller, id, user: true, ct);
            if (p is null) { return Err(404, $"Resource {id} not found."); }
            if (OwnedByOtherSource(svc, caller, p) is { } owned) { return owned; }

            var body = await ReadBodyAsync(http, ct);
            if (body?.Get("Operations") is not JsonArray ops)
            {
                return Err(400, "PatchOp with Operations expected.", "invalidSyntax");
            }

            // The patch is applied to the current rendered resource and the result is re-read as a
            // full PUT body. Attributes that are not rendered, such as password or the evribex
            // extension, only come from the operations.
            var resource = await UserResourceAsync(svc, http, p, ct);
            // ApplyPatch reports a bad path or operation as a FormatException, which becomes 400
            // invalidPath. Up to this point nothing has been written to the store.
            try { Scim.ApplyPatch(resource, ops); }
            catch (FormatException fx) { return Err(400, fx.Message, "invalidPath"); }

            var spec = SpecFromResource(resource, svc.Identity.GetLink(p.Id)?.ExternalId, out var userName, out var error);
            if (spec is null) { return Err(400, error ?? "Invalid user.", "invalidValue"); }
            // The patched resource goes through the same validation and save as a PUT body. The
            // rendered resource still has its id and meta, and SpecFromResource does not read
            // them.
            return await SaveUserAsync(svc, http, caller, resource, spec, userName, p.Id, created: false, ct, body);
        });

        // Soft-deletes a user. Source ownership is checked first, then whether the caller may
        // manage the target's role. The account is disabled and its grace period starts, but the
        // principal is not removed.
        scim.MapDelete("/Users/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var p = await LoadAsync(svc, caller, id, user: true, ct);
            if (p is null) { return Err(404, $"Resource {id} not found."); }
            if (OwnedByOtherSource(svc, caller, p) is { } owned) { return owned; }
            if (ProtectedTarget(svc, caller, p) is { } protectedErr) { return protectedErr; }

            await MarkDeletedAsync(svc, http, caller, p, ct);
            return Results.NoContent();
        });

        // Lists groups: distribution lists and shared mailboxes of the caller's scope that are not
        // SCIM-deleted. The list is ordered by creation time for stable paging.
        scim.MapGet("/Groups", async (string? filter, int? startIndex, int? count, string? excludedAttributes, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }

            ScimFilter? parsed = null;
            if (!string.IsNullOrWhiteSpace(filter) && !ScimFilter.TryParse(filter, out parsed))
            {
                return Err(400, "Invalid filter.", "invalidFilter");
            }

            // Members are left out when excludedAttributes contains "members" anywhere, compared
            // case-insensitively.
            var withMembers = !(excludedAttributes ?? string.Empty).Contains("members", StringComparison.OrdinalIgnoreCase);
            var svc = Services(http);
            var all = await svc.Store.ListPrincipalsAsync(caller.AllTenants ? null : caller.TenantId, null, false, ct);
            var candidates = all.Where(p => p.Type is PrincipalType.DistributionList or PrincipalType.SharedMailbox
                && !IsScimDeleted(svc, p)).OrderBy(p => p.CreatedAtUtc).ToList();
            // Prefilter for displayName eq. It compares against the same effective name that
            // GroupResourceAsync renders, which is the display name or the address when the
            // display name is blank.
            if (parsed is ScimFilter.Cmp { Op: "eq" } eq && eq.Value is { } eqVal && eq.Path.Equals("displayName", StringComparison.OrdinalIgnoreCase))
            {
                candidates = candidates.Where(g => (string.IsNullOrWhiteSpace(g.DisplayName) ? g.Name : g.DisplayName).Equals(eqVal, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            var matched = new List<JsonObject>();
            foreach (var g in candidates)
            {
                // Members are rendered whenever a filter is present, even if they were excluded,
                // so the filter can test them. They are removed again after matching when the
                // client excluded them.
                var resource = await GroupResourceAsync(svc, http, g, withMembers || parsed is not null, ct);
                if (parsed is null || parsed.Matches(resource))
                {
                    if (!withMembers)
                    {
                        resource.Remove("members");
                    }
                    matched.Add(resource);
                }
            }

            // Same 1-based paging and 0..500 clamp as the Users list.
            var start = Math.Max(1, startIndex ?? 1);
            var page = Math.Clamp(count ?? 100, 0, 500);
            return Json(ListOf(matched.Skip(start - 1).Take(page).ToList(), start, matched.Count));
        });

        // Reads one group. LoadAsync gives 404 for ids that are not groups, are deleted or belong
        // to another tenant. excludedAttributes controls the member list as in the list route.
        scim.MapGet("/Groups/{id}", async (string id, string? excludedAttributes, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var g = await LoadAsync(svc, caller, id, user: false, ct);
            if (g is null) { return Err(404, $"Resource {id} not found."); }

            var withMembers = !(excludedAttributes ?? string.Empty).Contains("members", StringComparison.OrdinalIgnoreCase);
            return Json(await GroupResourceAsync(svc, http, g, withMembers, ct));
        });

        // Creates a group. It needs a trimmed displayName, finds an address for it, checks that
        // the address is free, resolves the members and upserts the group through the provisioner.
        scim.MapPost("/Groups", async (HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var body = await ReadBodyAsync(http, ct);
            if (body is null) { return Err(400, "Request body must be a JSON object.", "invalidSyntax"); }

            // A missing, null or whitespace displayName becomes an empty string and is rejected
            // with 400.
            var displayName = (Scim.Str(body.Get("displayName")) ?? string.Empty).Trim();
            if (displayName.Length == 0) { return Err(400, "displayName is required.", "invalidValue"); }
            // The address comes from emails or the extension's mail attribute. When neither holds
            // a valid address, one is derived from the displayName.
            var email = GroupEmailOf(body);
            if (email is null)
            {
                var domains = (await svc.Store.ListDomainsAsync(caller.TenantId, ct))
                    .Where(d => d.TenantId == caller.TenantId).ToList();
                var src = caller.Source;
                var dom = src is not null && src.DomainIds is { Count: > 0 } ? domains.FirstOrDefault(d => src.DomainIds.Contains(d.Id)) : domains.FirstOrDefault();
                if (dom is null) { return Err(400, "No mail domain for the group address.", "invalidValue"); }
                email = (displayName.Contains('@') ? displayName.ToLowerInvariant() : Slug(displayName) + "@" + dom.Name);
            }

            // Same conflict rule as for users: an address held by a live principal gives 409. A
            // SCIM-deleted holder is passed as the target id below and taken over.
            var holder = await svc.Store.GetAddressOwnerAsync(email, ct);
            if (holder is not null && !IsScimDeleted(svc, holder))
            {
                return Err(409, $"Group '{displayName}' already exists.", "uniqueness");
            }

            // Without a client externalId, a generated id with the "scim-group:" prefix is used.
            // GroupResourceAsync hides ids with this prefix, so generated ids are never returned
            // as externalId.
            var externalId = Scim.Str(body.Get("externalId")) ?? "scim-group:" + Guid.CreateVersion7().ToString("N");
            var members = await MemberEmailsAsync(svc, body.Get("members") as JsonArray, ct);
            // Repeats the domain check for the final address, which may have come from the body
            // and so may lie outside the caller's tenant.
            var ctx = await ContextForAsync(svc, caller, email, ct);
            if (ctx is null) { return Err(400, "The domain of " + email + " is not hosted for this tenant or source.", "invalidValue"); }
            var spec = new ExternalGroupSpec(externalId, email, [], displayName, members);
            var r = await svc.Provisioner.UpsertGroupAsync(ctx, spec, apply: true, ct, holder?.Id);
            // The group counts as created only if the provisioner returns both a principal and a
            // link and did not skip or report a conflict. Any other outcome is reported as 409
            // with the provisioner's message when it gives one.
            if (r.Principal is null || r.Link is null || r.Action is "skipped" or "conflict")
            {
                return Err(409, r.Message ?? "Group could not be created.", "uniqueness");
            }
            // The link is stored before the caches are refreshed, so the response and later reads
            // resolve the new link. The reply is 201 with the resource and a Location header.
            await svc.Identity.UpsertLinksAsync([r.Link], ct);
            await RefreshCachesAsync(svc, ct);
            return Json(await GroupResourceAsync(svc, http, r.Principal, withMembers: true, ct), 201, Location(http, "Groups", r.Principal.Id));
        });

        // Full replacement of a group through SaveGroupAsync, after the same ownership check as
        // for users.
        scim.MapPut("/Groups/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var g = await LoadAsync(svc, caller, id, user: false, ct);
            if (g is null) { return Err(404, $"Resource {id} not found."); }
            if (OwnedByOtherSource(svc, caller, g) is { } owned) { return owned; }

            var body = await ReadBodyAsync(http, ct);
            if (body is null) { return Err(400, "Request body must be a JSON object.", "invalidSyntax"); }
            return await SaveGroupAsync(svc, http, caller, g, body, ct);
        });

        // Partial update of a group. The operations are applied to the rendered group and saved
        // like a PUT body, but the reply is 204 without a body.
        scim.MapPatch("/Groups/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var g = await LoadAsync(svc, caller, id, user: false, ct);
            if (g is null) { return Err(404, $"Resource {id} not found."); }
            if (OwnedByOtherSource(svc, caller, g) is { } owned) { return owned; }

            var body = await ReadBodyAsync(http, ct);
            if (body?.Get("Operations") is not JsonArray ops)
            {
                return Err(400, "PatchOp with Operations expected.", "invalidSyntax");
            }
            // Members are always rendered here, so add and remove operations on members work
            // against the complete current list.
            var resource = await GroupResourceAsync(svc, http, g, withMembers: true, ct);
            try { Scim.ApplyPatch(resource, ops); }
            catch (FormatException fx) { return Err(400, fx.Message, "invalidPath"); }
            return await SaveGroupAsync(svc, http, caller, g, resource, ct, returnBody: false);
        });

        // Deletes a group. Unlike user deletion, there is no role check through ProtectedTarget.
        scim.MapDelete("/Groups/{id}", async (string id, HttpContext http, CancellationToken ct) =>
        {
            var caller = await AuthenticateAsync(http, ct);
            if (caller is null) { return Unauthorized(http); }
            var svc = Services(http);
            var g = await LoadAsync(svc, caller, id, user: false, ct);
            if (g is null) { return Err(404, $"Resource {id} not found."); }
            if (OwnedByOtherSource(svc, caller, g) is { } owned) { return owned; }

            // A group has no grace period: it is marked deleted at once and its identity link removed.
            await svc.Store.UpsertPrincipalAsync(g with { IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow }, ct);
            // The link is removed after the principal is marked deleted, and then the caches are
            // refreshed so the group disappears from reads.
            await svc.Identity.RemoveLinkAsync(g.Id, ct);
            await RefreshCachesAsync(svc, ct);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// The authenticated SCIM caller. Actor is the principal used for role checks and log entries.
    /// TenantId is the scope unless AllTenants is set, which happens only for ServerAdmin sessions
    /// or Basic logins. Source is set only when the caller presented a source token.
    /// </summary>
    private sealed record ScimCaller(Principal Actor, Guid TenantId, bool AllTenants, IdentitySource? Source)
    {
        /// <summary>Source id under which the links of all ext accounts of this caller are mastered.</summary>
        public Guid ProvisioningSourceId => Source?.Id ?? IdentitySourceService.LegacyScimSourceId;

        /// <summary>
        /// Link kind written into provisioning contexts and synthesized links: "scim" for callers
        /// without a source and "oidc" for any identity-source token.
        /// </summary>
        public string Kind => Source is null ? "scim" : "oidc";
    }

    /// <summary>SCIM provisioning routes through <see cref="ExternalAccountProvisioner"/>, the same upsert path the sync engines use.</summary>
    private sealed record Svc(IMailStore Store, IdentitySourceService Identity, ExternalAccountProvisioner Provisioner,
        DirectoryService? Directory, HotPathCache HotCache, IClusterCoordinator Cluster);

    /// <summary>Writes a SCIM JSON body with status code and optional Location header.</summary>
    private sealed class ScimResult : IResult
    {
        /// <summary>
        /// Serialized into the response body as written, with no further processing.
        /// </summary>
        private readonly JsonObject _body;
        private readonly int _status;
        private readonly string? _location;

        public ScimResult(JsonObject body, int status, string? location)
        {
            _body = body;
            _status = status;
            _location = location;
        }

        /// <summary>
        /// Sets the status, the SCIM media type and an optional Location header before writing the
        /// body, since headers cannot be changed once body writing has started.
        /// </summary>
        public Task ExecuteAsync(HttpContext http)
        {
            http.Response.StatusCode = _status;
            http.Response.ContentType = "application/scim+json; charset=utf-8";
            if (_location is not null)
            {
                http.Response.Headers.Location = _location;
            }
            return http.Response.WriteAsync(_body.ToJsonString(), Encoding.UTF8);
        }
    }

    /// <summary>
    /// Resolves the services for each request. Only DirectoryService is optional and may be null,
    /// which is why its uses go through null-conditional calls.
    /// </summary>
    private static Svc Services(HttpContext http)
    {
        var sp = http.RequestServices;
        return new Svc(sp.GetRequiredService<IMailStore>(), sp.GetRequiredService<IdentitySourceService>(),
            sp.GetRequiredService<ExternalAccountProvisioner>(), sp.GetService<DirectoryService>(), sp.GetRequiredService<HotPathCache>(), sp.GetRequiredService<IClusterCoordinator>());
    }

    /// <summary>
    /// Every response from these routes, success or error, goes through ScimResult, so all of them
    /// carry the SCIM content type.
    /// </summary>
    private static IResult Json(JsonObject body, int status = 200, string? location = null) => new ScimResult(body, status, location);

    /// <summary>
    /// The status appears both in the SCIM error object and as the HTTP status code. scimType is
    /// optional and only set for error kinds that SCIM defines.
    /// </summary>
    private static IResult Err(int status, string detail, string? scimType = null) => Json(Scim.Error(status, detail, scimType), status);

    /// <summary>
    /// Adds a Bearer challenge with the realm before returning the 401 error body.
    /// </summary>
    private static IResult Unauthorized(HttpContext http)
    {
        http.Response.Headers.WWWAuthenticate = "Bearer realm=\"evribex-scim\"";
        return Err(401, "Authentication required (SCIM bearer token or admin credentials).");
    }

    /// <summary>
    /// Wraps a page of resources in a ListResponse. totalResults is the full match count when one
    /// is given, otherwise the page size. itemsPerPage is always the page size. Example: 10 matches
    /// with a page of 2 give totalResults 10 and itemsPerPage 2.
    /// </summary>
    private static JsonObject ListOf(IReadOnlyList<JsonObject> resources, int start, int? total = null) => new()
    {
        ["schemas"] = new JsonArray("urn:ietf:params:scim:api:messages:2.0:ListResponse"),
        ["totalResults"] = total ?? resources.Count,
        ["startIndex"] = start,
        ["itemsPerPage"] = resources.Count,
        ["Resources"] = new JsonArray(resources.Select(r => (JsonNode?)r).ToArray())
    };

    /// <summary>
    /// Attributes in the simple list are strings, except active, which is boolean. Only userName is
    /// marked required and server-unique. Attributes in the complex list are multi-valued, except
    /// name and manager.
    /// </summary>
    private static JsonObject SchemaDoc(string id, string name, string[] simple, string[] complex) => new()
    {
        ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:Schema"),
        ["id"] = id,
        ["name"] = name,
        ["attributes"] = new JsonArray(simple.Select(a => (JsonNode?)new JsonObject
        {
            ["name"] = a,
            ["type"] = a == "active" ? "boolean" : "string",
            ["multiValued"] = false,
            ["required"] = a == "userName",
            ["mutability"] = "readWrite",
            ["returned"] = "default",
            ["uniqueness"] = a == "userName" ? "server" : "none"
        }).Concat(complex.Select(a => (JsonNode?)new JsonObject
        {
            ["name"] = a,
            ["type"] = "complex",
            ["multiValued"] = a != "name" && a != "manager",
            ["required"] = false,
            ["mutability"] = "readWrite",
            ["returned"] = "default"
        })).ToArray()),
        ["meta"] = new JsonObject { ["resourceType"] = "Schema", ["location"] = "/scim/v2/Schemas/" + id }
    };

    /// <summary>
    /// Returns null for malformed JSON or for JSON that is not an object, such as an array. Callers
    /// turn null into a 400 invalidSyntax.
    /// </summary>
    private static async Task<JsonObject?> ReadBodyAsync(HttpContext http, CancellationToken ct)
    {
        try { return await JsonNode.ParseAsync(http.Request.Body, cancellationToken: ct) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Absolute resource URL built from the request's scheme and host, with the id in hyphenated
    /// GUID form.
    /// </summary>
    private static string Location(HttpContext http, string type, Guid id)
        => $"{http.Request.Scheme}://{http.Request.Host}/scim/v2/{type}/{id:D}";

    /// <summary>
    /// Bearer token of an identity source, else an admin session — SCIM tokens and admins can coexist.
    /// Basic authentication with admin credentials works for connector tools.
    /// </summary>
    private static async Task<ScimCaller?> AuthenticateAsync(HttpContext http, CancellationToken ct)
    {
        // Checks run in a fixed order: a source token, then an admin session, then Basic admin
        // credentials. The first one that succeeds decides the caller.
        var sp = http.RequestServices;
        var authHeader = http.Request.Headers.Authorization.FirstOrDefault();
        if (authHeader is not null && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // A bearer value without the SCIM token prefix is not treated as a source token and
            // falls through to the session check.
            var bearer = authHeader["Bearer ".Length..].Trim();
            if (bearer.StartsWith("nxscim_", StringComparison.Ordinal))
            {
                var source = sp.GetRequiredService<IdentitySourceService>().FindSourceByScimToken(bearer);
                // A prefixed token that matches no source ends authentication at once; the session
                // and Basic checks are not tried.
                if (source is null) { return null; }
                // A principal built in memory to stand for the source. It is not read from the
                // store. It carries the TenantAdmin role for permission checks and "scim:" plus
                // the source name as the actor name in logs.
                var actor = new Principal
                {
                    TenantId = source.TenantId,
                    Name = "scim:" + source.Name,
                    Role = AdminRole.TenantAdmin,
                    DisplayName = source.Name
                };
                // Token callers are always limited to the source's tenant.
                return new ScimCaller(actor, source.TenantId, false, source);
            }
        }

        var store = sp.GetRequiredService<IMailStore>();
        var (sessionPrincipal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, sp.GetRequiredService<WebAuthnAndStepUpService>(), store, ct);
        // Only ServerAdmin and TenantAdmin sessions are accepted, and only a ServerAdmin is given
        // AllTenants.
        if (sessionPrincipal is { Role: AdminRole.ServerAdmin or AdminRole.TenantAdmin } a)
        {
            return new ScimCaller(a, a.TenantId, a.Role == AdminRole.ServerAdmin, null);
        }

        if (authHeader is not null && authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Decodes "user:password" and splits at the first colon, so the password may
                // contain colons. colon > 0 requires a non-empty user name. Invalid base64 throws
                // FormatException, which is caught and ends in null.
                var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(authHeader["Basic ".Length..].Trim()));
                var colon = decoded.IndexOf(':');
                if (colon > 0)
                {
                    // The credentials are checked under the protocol label "SCIM" together with
                    // the client IP. Only a successful result whose principal is a ServerAdmin or
                    // TenantAdmin is accepted.
                    var result = await sp.GetRequiredService<Protocols.Auth.ProtocolAuthenticator>().AuthenticateCredentialsAsync(
                        decoded[..colon], decoded[(colon + 1)..], "SCIM", http.Connection.RemoteIpAddress, ct);
                    if (result?.Succeeded == true && result.Principal is { Role: AdminRole.ServerAdmin or AdminRole.TenantAdmin } admin)
                    {
                        return new ScimCaller(admin, admin.TenantId, admin.Role == AdminRole.ServerAdmin, null);
                    }
                }
            }
            catch (FormatException) { }
        }

        // Callers answer null with 401 and the Bearer challenge.
        return null;
    }

    /// <summary>
    /// Resolves a route id to a principal the caller may address. It returns null for a non-GUID
    /// id, a missing or SCIM-deleted principal, a principal of another tenant when the caller is
    /// not AllTenants, or a principal of the wrong kind.
    /// </summary>
    private static async Task<Principal?> LoadAsync(Svc svc, ScimCaller caller, string id, bool user, CancellationToken ct)
    {
        if (!Guid.TryParse(id, out var guid)) { return null; }
        var p = await svc.Store.GetPrincipalByIdAsync(guid, ct);
        if (p is null || IsScimDeleted(svc, p)) { return null; }
        if (!caller.AllTenants && p.TenantId != caller.TenantId) { return null; }
        var wantUser = p.Type == PrincipalType.User;
        var wantGroup = p.Type is PrincipalType.DistributionList or PrincipalType.SharedMailbox;
        // On user routes only the User type passes; on group routes only distribution lists and
        // shared mailboxes pass.
        return user ? wantUser ? p : null : wantGroup ? p : null;
    }

    /// <summary>An identity source may not manage ServerAdmin / ComplianceAuditor accounts outside itself.</summary>
    private static IResult? ProtectedTarget(Svc svc, ScimCaller caller, Principal target)
    {
        // When AdminRoles allows the actor to manage the target, there is no objection. Otherwise
        // a source caller may still act on targets whose link belongs to its own source. Every
        // other case gets 403 mutability. Example: a token caller, whose actor is a TenantAdmin,
        // may change a ServerAdmin account only if that account's link names the caller's source.
        if (AdminRoles.CanManagePrincipal(caller.Actor, target)) { return null; }
        var link = caller.Source is { } src ? svc.Identity.GetLink(target.Id) : null;
        return link is not null && link.SourceId == caller.Source!.Id
            ? null
            : Err(403, "Only a server administrator can change ServerAdmin or ComplianceAuditor accounts.", "mutability");
    }

    /// <summary>Accounts linked to another enabled source are not changed via SCIM.</summary>
    private static IResult? OwnedByOtherSource(Svc svc, ScimCaller caller, Principal p)
    {
        // Unlinked accounts and accounts linked to the caller's provisioning source are editable.
        // For callers without a source, that source is the legacy SCIM source id.
        var (link, src) = svc.Identity.Resolve(p.Id);
        if (link is null || link.SourceId == caller.ProvisioningSourceId) { return null; }
        // A legacy SCIM account stays editable by callers without an identity source.
        if (link.Kind == "scim" && caller.Source is null) { return null; }
        // The remaining links belong to a different source. They are refused with 409 when that
        // source is enabled or the link kind is "scim". Example: a caller with source A editing an
        // account linked to enabled source B gets 409 naming B. If B is disabled or cannot be
        // resolved and the link kind is not "scim", the edit is allowed.
        return src is { Enabled: true } || link.Kind == "scim"
            ? Err(409, $"The account is managed by the identity source '{src?.Name ?? "SCIM"}'.", "mutability")
            : null;
    }

    /// <summary>
    /// Checks that the domain of the address is hosted for the caller's tenant and builds the
    /// provisioning context for the upsert.
    /// </summary>
    private static async Task<ProvisioningContext?> ContextForAsync(Svc svc, ScimCaller caller, string email, CancellationToken ct)
    {
        // The host part is the text after the first '@'. Without an '@', IndexOf gives -1 and the
        // whole string is looked up as the domain name.
        var hostName = email[(email.IndexOf('@') + 1)..];
        var domain = await svc.Store.GetDomainByNameAsync(hostName, ct);
        if (domain is null) { return null; }
        // An AllTenants caller adopts the domain's own tenant, so any hosted domain passes. Other
        // callers pass only for domains of their own tenant.
        var tenant = caller.AllTenants ? domain.TenantId : caller.TenantId;
        // The context carries the caller's provisioning source and kind and the source's domain
        // ids, or an empty list without a source. It lets the provisioner take over existing
        // accounts by address and sets a default quota of 5120 MB.
        return domain.TenantId != tenant ? null : new ProvisioningContext(
            caller.ProvisioningSourceId, caller.Kind, tenant,
            caller.Source?.DomainIds ?? new List<Guid>(), AdoptExistingByEmail: true, DefaultQuotaMb: 5120);
    }

    /// <summary>
    /// Called after every successful write. It refreshes the local hot-path cache, tells other
    /// cluster nodes to invalidate theirs when clustering is active, and invalidates the directory
    /// if one is registered.
    /// </summary>
    private static async Task RefreshCachesAsync(Svc svc, CancellationToken ct)
    {
        await svc.HotCache.RefreshAsync(ct);
        if (svc.Cluster.IsClusterActive) { await svc.Cluster.BroadcastInvalidationAsync("hotcache", ct); }
        svc.Directory?.Invalidate();
    }

    /// <summary>
    /// Saves a SCIM user through <see cref="ExternalAccountProvisioner"/> and records the SCIM userName
    /// on the identity link. A password is only set for callers without an identity source.
    /// </summary>
    private static async Task<IResult> SaveUserAsync(Svc svc, HttpContext http, ScimCaller caller, JsonObject resource,
        ExternalAccountSpec spec, string userName, Guid? principalId, bool created, CancellationToken ct, JsonObject? patchBody = null)
    {
        // When the save targets an existing account (PUT, PATCH, or POST taking over a deleted
        // owner), role protection is checked before anything is written.
        if (principalId is { } pid)
        {
            var target = await svc.Store.GetPrincipalByIdAsync(pid, ct);
            if (target is not null && ProtectedTarget(svc, caller, target) is { } protectedErr) { return protectedErr; }
        }

        // The primary address must be on a domain this caller may provision into; otherwise the
        // reply is 400 invalidValue.
        var ctx = await ContextForAsync(svc, caller, spec.PrimaryEmail, ct);
        if (ctx is null)
        {
            return Err(400, "The domain of " + spec.PrimaryEmail + " is not hosted for this tenant or source.", "invalidValue");
        }

        var r = await svc.Provisioner.UpsertUserAsync(ctx, spec, apply: true, ct, principalId);
        // A skip whose message starts with "License" is reported as 402 quotaExceeded. This check
        // must come before the general skip check, which would otherwise turn it into 409.
        if (r.Action == "skipped" && (r.Message?.StartsWith("License", StringComparison.Ordinal) ?? false))
        {
            return Err(402, r.Message, "quotaExceeded");
        }
        if (r.Action == "skipped" || r.Action == "conflict" || r.Principal is null || r.Link is null)
        {
            return Err(409, r.Message ?? "The user could not be saved.", "uniqueness");
        }

        // Stores the client's userName on the link so later renders return it unchanged and the
        // userName filter can find it.
        var link = r.Link;
        link.Attributes["scim.userName"] = userName;
        await svc.Identity.UpsertLinksAsync([link], ct);

        // Reads the account back from the store so that the password step and the response start
        // from the saved state.
        var user = await svc.Store.GetPrincipalByIdAsync(r.Principal.Id, ct)!;
        var password = Scim.Str(resource.Get("password"));
        // A password is taken only from callers without an identity source and only when it has at
        // least 8 characters; shorter values are ignored without an error. It is stored as a PHC
        // hash.
        if (caller.Source is null && !string.IsNullOrEmpty(password) && password.Length >= 8)
        {
            user = user with { PasswordPhc = PasswordHasher.Hash(password) };
            await svc.Store.UpsertPrincipalAsync(user, ct);
        }

        // An account saved as inactive (for example, active=false in the body) has all its
        // sessions revoked.
        if (!user.IsActive) { http.RequestServices.GetService<WebAuthnAndStepUpService>()?.RevokeAllSessionsForPrincipal(user.Id); }
        await RefreshCachesAsync(svc, ct);
        var result = await UserResourceAsync(svc, http, user, ct);
        // Creation answers 201 with a Location header; updates answer 200 with the rendered
        // resource.
        return created ? Json(result, 201, Location(http, "Users", user.Id)) : Json(result);
    }

    /// <summary>
    /// SCIM DELETE: disables the account at once, marks its identity link as missing and disabled at the
    /// source (the grace period starts from that moment), revokes its sessions and logs the action.
    /// </summary>
    private static async Task MarkDeletedAsync(Svc svc, HttpContext http, ScimCaller caller, Principal p, CancellationToken ct)
    {
        // Reuses the existing link. For an unlinked account, a new link is built under the
        // caller's source with an external id of "scim:" plus the compact principal id and the
        // account address as its source address.
        var link = svc.Identity.GetLink(p.Id) ?? new PrincipalIdentityLink
        {
            PrincipalId = p.Id,
            SourceId = caller.ProvisioningSourceId,
            Kind = caller.Kind,
            ExternalId = "scim:" + p.Id.ToString("N"),
            SourceAddresses = [p.Name]
        };
        // ??= keeps an earlier timestamp, so a repeated DELETE does not restart the grace period.
        link.MissingSinceUtc ??= DateTimeOffset.UtcNow;
        link.SourceDisabled = true;
        await svc.Identity.UpsertLinksAsync([link], ct);
        // The principal is written only when it is still active. The sessions are revoked and the
        // log entry is appended in either case.
        if (p.IsActive)
        {
            await svc.Store.UpsertPrincipalAsync(p with { IsActive = false }, ct);
        }
        http.RequestServices.GetService<WebAuthnAndStepUpService>()?.RevokeAllSessionsForPrincipal(p.Id);
        await svc.Identity.AppendLogAsync(new IdentitySyncLogEntry
        {
            SourceId = caller.ProvisioningSourceId,
            TenantId = p.TenantId,
            Mode = "scim",
            Disabled = 1,
            Summary = $"SCIM DELETE {p.Name}: disabled, grace period started.",
            Actor = caller.Actor.Name
        }, ct);
        await RefreshCachesAsync(svc, ct);
    }

    /// <summary>
    /// Renders a user from the principal, its link attributes, its enabled addresses and the
    /// optional directory profile. Attr treats blank values as missing, so such attributes are left
    /// out instead of being rendered empty.
    /// </summary>
    private static async Task<JsonObject> UserResourceAsync(Svc svc, HttpContext http, Principal p, CancellationToken ct)
    {
        var link = svc.Identity.GetLink(p.Id);
        // Without a link, an empty case-insensitive map is used, so every Attr lookup returns
        // null.
        var attrs = link?.Attributes ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? Attr(string k) => attrs.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

        var addresses = await svc.Store.ListAddressesAsync(p.Id, ct);
        // The principal's own address is always the first email, typed work and primary. Other
        // addresses are added as type other only when enabled and not masked, and the primary is
        // never listed twice.
        var emails = new JsonArray((JsonNode?)new JsonObject { ["value"] = p.Name, ["type"] = "work", ["primary"] = true });
        foreach (var a in addresses.Where(a => a.IsEnabled && !a.IsMasked && !a.Address.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
        {
            emails.Add((JsonNode?)new JsonObject { ["value"] = a.Address, ["type"] = "other", ["primary"] = false });
        }

        var profile = svc.Directory?.GetProfile(p.Id);
        // userName is the stored SCIM userName, falling back to the account address. active is
        // false once a deletion timestamp is set, even if IsActive is still true. givenName and
        // familyName come from link attributes.
        var resource = new JsonObject
        {
            ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:User", "urn:ietf:params:scim:schemas:extension:enterprise:2.0:User"),
            ["id"] = p.Id.ToString("D"),
            ["userName"] = Attr("scim.userName") ?? p.Name,
            ["displayName"] = p.DisplayName,
            ["active"] = p.IsActive && p.DeletedAtUtc is null,
            ["name"] = new JsonObject { ["formatted"] = p.DisplayName, ["givenName"] = Attr("givenName"), ["familyName"] = Attr("surname") },
            ["emails"] = emails
        };
        // externalId is left out when it is empty or uses the "scim:" prefix, which marks ids
        // generated by SpecFromResource or MarkDeletedAsync rather than ids sent by a client.
        if (link is not null && !string.IsNullOrEmpty(link.ExternalId) && !link.ExternalId.StartsWith("scim:", StringComparison.Ordinal))
        {
            resource["externalId"] = link.ExternalId;
        }
        // A title stored on the link takes precedence over the directory profile's title.
        if ((Attr("title") ?? profile?.Title) is { } title)
        {
            resource["title"] = title;
        }
        if (Attr("preferredLanguage") is { } lang)
        {
            resource["preferredLanguage"] = lang;
        }

        // The work phone comes from the directory profile; mobile and fax come from link
        // attributes. phoneNumbers is only added when at least one of them exists.
        var phones = new JsonArray();
        if (profile?.Phone is { } phone)
        {
            phones.Add((JsonNode?)new JsonObject { ["value"] = phone, ["type"] = "work" });
        }
        if (Attr("mobile") is { } mobile)
        {
            phones.Add((JsonNode?)new JsonObject { ["value"] = mobile, ["type"] = "mobile" });
        }
        if (Attr("fax") is { } fax)
        {
            phones.Add((JsonNode?)new JsonObject { ["value"] = fax, ["type"] = "fax" });
        }
        if (phones.Count > 0)
        {
            resource["phoneNumbers"] = phones;
        }

        // The enterprise block is always added, even when empty. Link attribute "company" is
        // rendered as organization, and manager is rendered as an object holding only a value.
        var ent = new JsonObject();
        if (profile?.Department is { } dept)
        {
            ent["department"] = dept;
        }
        if (Attr("employeeNumber") is { } employeeNumber)
        {
            ent["employeeNumber"] = employeeNumber;
        }
        if (Attr("company") is { } org)
        {
            ent["organization"] = org;
        }
        if (Attr("division") is { } division)
        {
            ent["division"] = division;
        }
        if (Attr("costCenter") is { } costCenter)
        {
            ent["costCenter"] = costCenter;
        }
        if (Attr("manager") is { } manager)
        {
            ent["manager"] = new JsonObject { ["value"] = manager };
        }
        resource["urn:ietf:params:scim:schemas:extension:enterprise:2.0:User"] = ent;
        // lastModified is the link's last sync time, or the creation time when there is no link or
        // no sync time.
        resource["meta"] = new JsonObject
        {
            ["resourceType"] = "User",
            ["created"] = p.CreatedAtUtc.ToString("O"),
            ["lastModified"] = (link?.LastSyncedUtc ?? p.CreatedAtUtc).ToString("O"),
            ["location"] = Location(http, "Users", p.Id)
        };
        return resource;
    }

    /// <summary>
    /// Turns a SCIM user object into an account spec. The primary address is chosen in this order:
    /// the first "SMTP:" proxy address, then an email marked primary, then the first work email,
    /// then the first valid email, then the userName if it is an address. Returns null with error
    /// set when userName is blank or no valid primary address remains.
    /// </summary>
    private static ExternalAccountSpec? SpecFromResource(JsonObject r, string? existingExternalId, out string userName, out string? error)
    {
        error = null;
        userName = Scim.Str(r.Get("userName"))?.Trim()!;
        if (string.IsNullOrWhiteSpace(userName)) { error = "userName is required."; return null; }

        // The SMTP: value of the proxyAddresses extension wins as the address.
        string? primary = null;
        var aliases = new List<string>();
        if (r.Get("urn:ietf:params:scim:schemas:extension:evribex:2.0:User") is JsonObject nx && nx.Get("proxyAddresses") is JsonArray proxies)
        {
            foreach (var v in proxies.Select(Scim.Str).OfType<string>())
            {
                if (v.StartsWith("SMTP:", StringComparison.Ordinal))
                {
                    primary ??= v[5..].Trim().ToLowerInvariant();
                }
                else if (v.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
                {
                    aliases.Add(v[5..].Trim().ToLowerInvariant());
                }
            }
        }

        // E-mails: the e-mails[primary] flag and type work win; otherwise the userName address.
        if (r.Get("emails") is JsonArray emails)
        {
            // Only email values that are valid addresses are kept, trimmed and lowercased. An
            // email's primary flag counts only when it is literally true.
            var parsed = emails.OfType<JsonObject>()
                .Select(e => (Value: Scim.Str(e.Get("value"))?.Trim().ToLowerInvariant(), Primary: Scim.Bool(e.Get("primary")) == true, Type: Scim.Str(e.Get("type"))))
                .Where(e => e.Value is not null && LdapAttributeMapper.IsAddress(e.Value))
                .ToList();
            // A default tuple has a null Value, so each FirstOrDefault falls through to the next
            // rule when nothing matches.
            var chosen = parsed.FirstOrDefault(e => e.Primary).Value ?? parsed.FirstOrDefault(e => string.Equals(e.Type, "work", StringComparison.OrdinalIgnoreCase)).Value ?? parsed.FirstOrDefault().Value;
            primary ??= chosen;
            // Every other valid email becomes an alias. When a proxy address already set the
            // primary, the email chosen here becomes an alias as well unless it equals the
            // primary.
            aliases.AddRange(parsed.Select(e => e.Value!).Where(v => v != primary));
        }

        if (primary is null && LdapAttributeMapper.IsAddress(userName.ToLowerInvariant()))
        {
            primary = userName.ToLowerInvariant();
        }
        // This check also covers a primary taken from proxyAddresses, which has not been validated
        // as an address up to this point.
        if (primary is null || !LdapAttributeMapper.IsAddress(primary))
        {
            error = "No mail address: set userName or emails to an address of a hosted domain.";
            return null;
        }

        var name = r.Get("name") as JsonObject;
        var given = name is null ? null : Scim.Str(name.Get("givenName"));
        var surname = name is null ? null : Scim.Str(name.Get("familyName"));
        // The display name falls back in this order: displayName, name.formatted, given name and
        // surname joined, then userName. Example: given "Ann" with no surname gives "Ann ", which
        // Trim turns into "Ann".
        var displayName = Scim.Str(r.Get("displayName"))
            ?? (name is null ? null : Scim.Str(name.Get("formatted")))
            ?? (given is not null || surname is not null ? (given + " " + surname).Trim() : null)
            ?? userName;

        // Enterprise extension: employee metadata and manager.
        var ent = r.Get("urn:ietf:params:scim:schemas:extension:enterprise:2.0:User") as JsonObject;
        string? Ent(string k) => ent is null ? null : Scim.Str(ent.Get(k));
        // manager is accepted either as an object with a value or as a plain string.
        var manager = ent?.Get("manager") is { } mgr
            ? mgr is JsonObject mo ? Scim.Str(mo.Get("value")) : Scim.Str(mgr)
            : null;

        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Blank values are skipped and the rest are trimmed. These keys are the link attribute
        // names that UserResourceAsync reads back, for example organization is stored under
        // "company".
        void Put(string k, string? v) { if (!string.IsNullOrWhiteSpace(v)) { attrs[k] = v.Trim(); } }
        Put("givenName", given);
        Put("surname", surname);
        // Returns the first non-blank value among phone entries of the given type, with the type
        // compared case-insensitively. The work number goes into the spec's phone field, not into
        // the attributes.
        string? Phone(string type) => r.Get("phoneNumbers") is JsonArray arr
            ? arr.OfType<JsonObject>().Where(x => string.Equals(Scim.Str(x.Get("type")), type, StringComparison.OrdinalIgnoreCase))
                .Select(x => Scim.Str(x.Get("value"))).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            : null;
        Put("mobile", Phone("mobile"));
        Put("fax", Phone("fax"));
        Put("title", Scim.Str(r.Get("title")));
        Put("preferredLanguage", Scim.Str(r.Get("preferredLanguage")));
        Put("employeeNumber", Ent("employeeNumber"));
        Put("company", Ent("organization"));
        Put("division", Ent("division"));
        Put("costCenter", Ent("costCenter"));
        Put("manager", manager);

        var externalId = Scim.Str(r.Get("externalId"))?.Trim();
        // externalId comes from the body, then from the existing link, then from "scim:" plus the
        // lowercased userName. A value that is empty after trimming counts as missing.
        externalId = externalId is { Length: > 0 } ? externalId : existingExternalId ?? ("scim:" + userName.ToLowerInvariant());

        // An absent or non-boolean active value means the account is active.
        var active = Scim.Bool(r.Get("active")) ?? true;
        var logins = userName.Equals(primary, StringComparison.OrdinalIgnoreCase) ? Array.Empty<string>() : [userName.ToLowerInvariant()];
        // Aliases must be valid addresses other than the primary. Duplicates are removed, and
        // since all were lowercased, this removal is effectively case-insensitive.
        return new ExternalAccountSpec(externalId, primary, aliases.Where(a => a != primary && LdapAttributeMapper.IsAddress(a)).Distinct().ToList(),
            displayName, active, Ent("department"), Phone("work"), Scim.Str(r.Get("title")), attrs, logins);
    }

    /// <summary>
    /// Saves an existing group from a full resource. The group's address is always kept, whatever
    /// the body contains. The display name falls back to the current one, then to the address. A
    /// missing members attribute becomes an empty member list.
    /// </summary>
    private static async Task<IResult> SaveGroupAsync(Svc svc, HttpContext http, ScimCaller caller, Principal g, JsonObject resource, CancellationToken ct, bool returnBody = true)
    {
        var displayName = (Scim.Str(resource.Get("displayName")) ?? g.DisplayName).Trim();
        var members = await MemberEmailsAsync(svc, resource.Get("members") as JsonArray, ct);
        var link = svc.Identity.GetLink(g.Id);
        // externalId comes from the body, then from the current link, then from "scim-group:" plus
        // the compact group id.
        var externalId = Scim.Str(resource.Get("externalId")) ?? link?.ExternalId ?? ("scim-group:" + g.Id.ToString("N"));
        var ctx = await ContextForAsync(svc, caller, g.Name, ct);
        if (ctx is null) { return Err(400, "The domain of " + g.Name + " is not hosted for this tenant or source.", "invalidValue"); }
        var spec = new ExternalGroupSpec(externalId, g.Name, [], displayName.Length > 0 ? displayName : g.Name, members);
        var r = await svc.Provisioner.UpsertGroupAsync(ctx, spec, apply: true, ct, g.Id);
        if (r.Principal is null || r.Link is null || r.Action is "skipped" or "conflict")
        {
            return Err(409, r.Message ?? "Group could not be saved.", "uniqueness");
        }
        await svc.Identity.UpsertLinksAsync([r.Link], ct);
        await RefreshCachesAsync(svc, ct);
        // Reads the group back after the caches are refreshed. PATCH passes returnBody false and
        // gets 204; PUT gets the rendered group.
        var fresh = await svc.Store.GetPrincipalByIdAsync(g.Id, ct)!;
        return returnBody ? Json(await GroupResourceAsync(svc, http, fresh, withMembers: true, ct)) : Results.NoContent();
    }

    /// <summary>
    /// Renders a group. displayName falls back to the address. externalId is left out for generated
    /// "scim-group:" ids. Member lookups are done only when withMembers is set.
    /// </summary>
    private static async Task<JsonObject> GroupResourceAsync(Svc svc, HttpContext http, Principal g, bool withMembers, CancellationToken ct)
    {
        var link = svc.Identity.GetLink(g.Id);
        var resource = new JsonObject
        {
            ["schemas"] = new JsonArray("urn:ietf:params:scim:schemas:core:2.0:Group"),
            ["id"] = g.Id.ToString("D"),
            ["displayName"] = string.IsNullOrWhiteSpace(g.DisplayName) ? g.Name : g.DisplayName
        };
        if (link is not null && !link.ExternalId.StartsWith("scim-group:", StringComparison.Ordinal))
        {
            resource["externalId"] = link.ExternalId;
        }
        if (withMembers)
        {
            var members = new JsonArray();
            // Each stored member address is resolved to a principal. A known member is rendered
            // with its id, its address as display and a $ref to its Users or Groups URL. An
            // unknown, external address becomes the value itself. MemberEmailsAsync accepts both
            // forms back.
            foreach (var addr in await svc.Store.ListMembersAsync(g.Id, ct))
            {
                var member = await svc.Store.GetPrincipalByAddressAsync(addr, ct);
                members.Add(member is not null
                    ? (JsonNode?)new JsonObject { ["value"] = member.Id.ToString("D"), ["display"] = addr, ["$ref"] = Location(http, member.Type == PrincipalType.User ? "Users" : "Groups", member.Id) }
                    : new JsonObject { ["value"] = addr, ["display"] = addr });
            }
            resource["members"] = members;
        }
        resource["meta"] = new JsonObject
        {
            ["resourceType"] = "Group",
            ["created"] = g.CreatedAtUtc.ToString("O"),
            ["lastModified"] = (link?.LastSyncedUtc ?? g.CreatedAtUtc).ToString("O"),
            ["location"] = Location(http, "Groups", g.Id)
        };
        return resource;
    }

    /// <summary>
    /// Group members as e-mail addresses: a member value may be the id of a user or group resource
    /// or an address directly.
    /// </summary>
    private static async Task<IReadOnlyList<string>> MemberEmailsAsync(Svc svc, JsonArray? members, CancellationToken ct)
    {
        // Reads each member's value from an object's value field or from a bare string. Values
        // containing '@' are taken as lowercased addresses without a lookup. GUIDs are resolved to
        // the address of a principal that is not deleted. Everything else is dropped, and
        // duplicates are removed case-insensitively.
        if (members is null) { return []; }
        var emails = new List<string>();
        foreach (var m in members)
        {
            var value = (m is JsonObject mo ? Scim.Str(mo.Get("value")) : Scim.Str(m))?.Trim();
            if (string.IsNullOrWhiteSpace(value)) { continue; }
            if (value.Contains('@')) { emails.Add(value.ToLowerInvariant()); continue; }
            if (Guid.TryParse(value, out var id) && await svc.Store.GetPrincipalByIdAsync(id, ct) is { DeletedAtUtc: null } p)
            {
                emails.Add(p.Name);
            }
        }
        return emails.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Group e-mail address for SCIM create: first valid address in emails, else the mail attribute of the evribex extension.</summary>
    private static string? GroupEmailOf(JsonObject body)
    {
        // The first valid address in emails is used, regardless of any primary flag. If there is
        // none, the extension's mail attribute is tried.
        if (body.Get("emails") is JsonArray emails)
        {
            var primary = emails.OfType<JsonObject>()
                .Select(e => Scim.Str(e.Get("value"))?.Trim().ToLowerInvariant())
                .FirstOrDefault(v => v is not null && LdapAttributeMapper.IsAddress(v));
            if (primary is not null) { return primary; }
        }
        if (body.Get("urn:ietf:params:scim:schemas:extension:evribex:2.0:User") is JsonObject nx)
        {
            var mail = Scim.Str(nx.Get("mail"))?.Trim().ToLowerInvariant();
            if (mail is not null && LdapAttributeMapper.IsAddress(mail)) { return mail; }
        }
        return null;
    }

    /// <summary>
    /// Builds the local part of a group address. ASCII letters, digits, '-', '.' and '_' are kept,
    /// and runs of other characters collapse to one '-'. Leading separators are skipped, and '-'
    /// and '.' are trimmed at both ends. Example: "Sales &amp; Marketing" gives "sales-marketing",
    /// and "Über" gives "ber". An empty result becomes "group-" plus 8 hex characters.
    /// </summary>
    private static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name.Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_') { sb.Append(ch); }
            else if (sb.Length > 0 && sb[^1] != '-') { sb.Append('-'); }
        }
        var slug = sb.ToString().Trim('-', '.');
        return slug.Length > 0 ? slug : "group-" + Guid.NewGuid().ToString("N")[..8];
    }
}
