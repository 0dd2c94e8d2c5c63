/*
 * Maps minimal-API routes for sharing grants and the global address list onto two route groups. In
 * the webmail group, each handler first resolves the signed-in principal through HttpAuthHelper.
 * In the admin group, each handler first calls AdminEndpoints.RequireAdminAsync with TenantAdmin
 * and then confines targets to the admin's tenant unless the admin is a ServerAdmin. Both
 * grant-writing routes funnel into UpsertAsync, which validates the request, resolves the grantee
 * to a principal, domain or tenant id and hands a ShareGrantRequest to SharingService. Every grant
 * returned to a client is shaped by ToViewAsync, which resolves names through a per-request
 * PrincipalLookup cache.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Sharing & delegation of access: per-resource Grants
/// (mailbox/calendar/addressbook/files) between principals, scoped to a tenant.
/// Two surfaces:
///
///   * <c>/api/mail/*</c> — the webmail user's own view: the org directory
///     (GAL), who/what received a grant, incoming shares ("shared with me"),
///     and managing the grants they are allowed to manage.
///   * <c>/api/admin/*</c> — administrators manage any principal's shares
///     within the acting administrator's effective tenant scope.
/// </summary>
public static class SharingEndpoints
{
    /// <summary>
    /// Extension entry point that registers both surfaces. The route handlers exist only inside
    /// MapWebmail and MapAdmin, so none of the routes below is reachable unless this is called
    /// during endpoint setup.
    /// </summary>
    public static void MapSharingEndpoints(this IEndpointRouteBuilder app)
    {
        // Each group prefixes the relative patterns used below, so "/directory" becomes
        // /api/mail/directory and "/principals/{id:guid}/sharing" becomes
        // /api/admin/principals/{id}/sharing.
        MapWebmail(app.MapGroup("/api/mail"));
        MapAdmin(app.MapGroup("/api/admin"));
    }

    // ------------------------------------------------------------------
    // Webmail surface (the signed-in user's own view)
    // ------------------------------------------------------------------

    private static void MapWebmail(RouteGroupBuilder mail)
    {
        // GET /api/mail/directory — the global address list as seen by the
        // caller, optionally filtered by a comma-separated list of entry types.
        mail.MapGet("/directory", async (string? q, int? limit, string? type, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // A null principal means the request carries no usable sign-in. Every webmail handler
            // below starts with this same guard and returns 401 before touching any service.
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Splitting "room, shared,," yields ["room", "shared"] because empty entries are
            // dropped and whitespace is trimmed. A blank or missing parameter passes null rather
            // than an empty array.
            string[]? calendarType = string.IsNullOrWhiteSpace(type) ? null : type.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Without a limit in the query, the search is capped at 50 entries. A supplied limit
            // is passed on unchanged, with no range check here.
            var entries = await directory.SearchAsync(principal, q, limit ?? 50, calendarType, ct);
            // Availability and its reason come from separate DirectoryService calls and are
            // returned even when results is empty. The entry projection copies only the listed
            // contact fields.
            return Results.Ok(new
            {
                available = directory.IsGalAvailable(principal),
                reason = directory.UnavailableReason(principal),
                results = entries.Select(static e => new
                {
                    e.Email,
                    e.Name,
                    e.Type,
                    department = e.Department,
                    phone = e.Phone,
                    title = e.Title
                })
            });
        });

        // GET /api/mail/sharing/grants?ownerId=&kind= — the grants created for
        // one owner's resources. Defaults to the caller's own principal; any
        // other owner requires the right to manage that owner's grants.
        mail.MapGet("/sharing/grants", async (string? kind, Guid? ownerId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // kindFilter stays null when the query omits kind, meaning all kinds. A present but
            // unrecognised value is rejected with 400 instead of being ignored.
            ShareResourceKind? kindFilter = null;
            if (!string.IsNullOrWhiteSpace(kind))
            {
                if (ParseKind(kind) is not { } parsed)
                {
                    return Results.BadRequest(new { error = "INVALID_KIND", message = "Unbekannte Art der Freigabe." });
                }

                kindFilter = parsed;
            }

            // Example: a caller with id A requesting ownerId=B gets owner B and must pass the
            // management check. Omitting ownerId, or passing A itself, skips that check.
            Guid owner = ownerId ?? principal.Id;
            if (owner != principal.Id)
            {
                // Non-owners may only look at grants for a resource they are
                // allowed to manage (the same rule UpsertAsync would enforce).
                var wide = await sharing.CanManageGrantsAsync(principal, owner, kindFilter ?? ShareResourceKind.Mailbox, "*", ct);
                if (!wide)
                {
                    return Forbidden("Keine Berechtigung, diese Freigaben zu verwalten.");
                }
            }

            // One lookup is shared across the loop, so a principal that appears on several grants
            // is fetched from the store only once.
            var lookup = new PrincipalLookup(store);
            var grants = new List<object>();
            foreach (var grant in sharing.ListGrantsByOwner(owner, kindFilter))
            {
                // Without a kind filter, a non-owner only sees grants of kinds they may manage.
                if (owner != principal.Id && kindFilter is null && grant.Kind != ShareResourceKind.Mailbox &&
                    !await sharing.CanManageGrantsAsync(principal, owner, grant.Kind, "*", ct))
                {
                    continue;
                }

                grants.Add(await ToViewAsync(grant, store, lookup, ct));
            }

            // ownerId is echoed so that a response for a defaulted owner still states whose grants
            // are listed.
            return Results.Ok(new { ownerId = owner, grants });
        });

        // PUT /api/mail/sharing/grants — upsert of one grant for a resource
        // the caller may manage (see SharingService.UpsertGrantAsync).
        mail.MapPut("/sharing/grants", async (ShareGrantUpsertDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // A body without OwnerId edits the caller's own grants. isAdminPath false makes
            // UpsertAsync run the per-resource CanManageGrantsAsync check.
            return await UpsertAsync(req, req.OwnerId ?? principal.Id, principal, store, sharing, isAdminPath: false, ct);
        });

        // DELETE /api/mail/sharing/grants/{grantId:guid}
        mail.MapDelete("/sharing/grants/{grantId:guid}", async (Guid grantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            var grant = sharing.GetGrant(grantId);
            // A grant belonging to another tenant gets the same 404 as an unknown id.
            if (grant is null || grant.TenantId != principal.TenantId)
            {
                return Results.NotFound();
            }

            // Unlike the listing route, this check uses the grant's own kind and resource id
            // rather than the "*" wildcard. Rights scoped to one resource are therefore tested
            // against exactly that resource.
            var allowed = await sharing.CanManageGrantsAsync(principal, grant.OwnerPrincipalId, grant.Kind, grant.ResourceId, ct);
            if (!allowed)
            {
                return Forbidden("Keine Berechtigung, diese Freigabe zu entfernen.");
            }

            // The caller is passed to RemoveGrantAsync as the acting principal. The response body
            // is fixed and does not depend on what that call returns.
            await sharing.RemoveGrantAsync(grantId, principal, ct);
            return Results.Ok(new { deleted = true });
        });

        // GET /api/mail/sharing/shared-with-me?kind= — resources others have
        // granted the caller (directly, via their domain, or tenant-wide).
        // Defaults to mailbox shares.
        mail.MapGet("/sharing/shared-with-me", async (string? kind, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // A missing kind is treated as "mailbox", so a bare request lists mailbox shares. An
            // empty string is not null, so it reaches ParseKind, returns null and gets 400 like
            // any other unknown value.
            if (ParseKind(kind ?? "mailbox") is not { } kindParsed)
            {
                return Results.BadRequest(new { error = "INVALID_KIND", message = "Unbekannte Art der Freigabe." });
            }

            // Kinds are projected through KindName, so the JSON uses the same lowercase strings
            // ParseKind accepts on input.
            var resources = await sharing.ListSharedWithAsync(principal, kindParsed, ct);
            return Results.Ok(new
            {
                shares = resources.Select(static r => new
                {
                    ownerId = r.OwnerPrincipalId,
                    ownerAddress = r.OwnerAddress,
                    ownerDisplayName = r.OwnerDisplayName,
                    kind = KindName(r.Kind),
                    resourceId = r.ResourceId,
                    permissions = SharePermissionEvaluator.ToNames(r.Permissions)
                })
            });
        });

        // GET /api/mail/shared-mailboxes — mailbox shares granted to the
        // caller, grouped by owner, each with the owner's folders the caller
        // may read (mailbox-wide rights plus per-folder grants).
        mail.MapGet("/shared-mailboxes", async (HttpContext http, IMailStore store, IMapiStore mapi,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (principal is null)
            {
                return Results.Unauthorized();
            }

            // Only mailbox shares feed this route; other kinds never appear in its response.
            var resources = await sharing.ListSharedWithAsync(principal, ShareResourceKind.Mailbox, ct);
            var shares = new List<object>();
            // One owner may contribute several entries: a "*" entry for the whole mailbox and
            // entries keyed by folder id.
            foreach (var owner in resources.GroupBy(static r => r.OwnerPrincipalId))
            {
                // If several "*" entries exist, only the first supplies mailbox-wide permissions.
                // With none, the base permissions are None and only per-folder grants can expose
                // folders.
                var broad = owner.FirstOrDefault(static r => r.ResourceId == "*");
                var permissions = broad?.Permissions ?? SharePermissions.None;
                // Resource ids that are not parseable GUIDs are skipped. ToDictionary throws on
                // duplicate keys, so two entries with the same folder id for one owner would fail
                // the whole request.
                var folderGrants = owner
                    .Where(static r => r.ResourceId != "*" && Guid.TryParse(r.ResourceId, out _))
                    .ToDictionary(static r => Guid.Parse(r.ResourceId), static r => r.Permissions);
                var folders = new List<object>();
                // Folders are loaded only when some folder could be readable: mailbox-wide Read,
                // or at least one folder grant. Otherwise the owner is still listed, with an empty
                // folder list, for example when the grant carries Send only.
                if (permissions.HasFlag(SharePermissions.Read) || folderGrants.Count > 0)
                {
                    // Make sure the owner's default folders exist before listing them.
                    await store.EnsureDefaultMailboxesAsync(owner.Key, ct);
                    var ownerMailboxes = await store.ListMailboxesAsync(owner.Key, ct);
                    // Folder ids in this set are excluded below, together with internal notes
                    // mirrors and soft-delete holders.
                    var outlookSync = await Evribex.Protocols.Mapi.OutlookSyncFolders.MailboxIdsAsync(
                        mapi, owner.Key, ownerMailboxes, ct);
                    foreach (var folder in ownerMailboxes
                        .Where(f => !Evribex.Protocols.Notes.AppleImapNotesBridge.IsInternalNotesMirrorMailbox(f))
                        // Soft-delete restore holders ("__deleted_…") are never listed.
                        .Where(f => !f.Name.StartsWith("__deleted_", StringComparison.Ordinal))
                        .Where(f => !outlookSync.Contains(f.Id))
                        .OrderBy(f => SpecialUseOrder(f.SpecialUse))
                        .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        // Folder permissions are the bitwise union of mailbox-wide and
                        // folder-specific rights. A folder grant can add rights but never remove
                        // the broad ones. Example: broad None plus a folder grant containing Read
                        // yields a readable folder, even though the mailbox as a whole is not
                        // readable.
                        var folderPermissions = permissions | (folderGrants.TryGetValue(folder.Id, out var extra)
                            ? extra
                            : SharePermissions.None);
                        // Read on the combined set decides visibility; a folder carrying only
                        // other rights is omitted.
                        if (!folderPermissions.HasFlag(SharePermissions.Read))
                        {
                            continue;
                        }

                        folders.Add(new
                        {
                            id = folder.Id,
                            parentId = folder.ParentId,
                            displayName = folder.Name,
                            specialUse = folder.SpecialUse.ToString(),
                            messageCount = folder.MessageCount,
                            unreadCount = folder.UnseenCount,
                            permissions = SharePermissionEvaluator.ToNames(folderPermissions)
                        });
                    }
                }

                // All entries in a group share OwnerPrincipalId, and the address and display name
                // are read from the first entry.
                var first = owner.First();
                shares.Add(new
                {
                    ownerId = owner.Key,
                    ownerAddress = first.OwnerAddress,
                    ownerDisplayName = first.OwnerDisplayName,
                    permissions = SharePermissionEvaluator.ToNames(permissions),
                    canSend = permissions.HasFlag(SharePermissions.Send),
                    canManage = permissions.HasFlag(SharePermissions.Manage),
                    folders
                });
            }

            return Results.Ok(new { mailboxes = shares });
        });
    }

    // ------------------------------------------------------------------
    // Admin surface (any principal, within the caller's effective scope)
    // ------------------------------------------------------------------

    private static void MapAdmin(RouteGroupBuilder admin)
    {
        // GET /api/admin/principals/{id}/sharing — every grant this
        // principal OWNS (resources it has shared out) and every grant
        // GRANTED TO it (resources others have shared with it), in one
        // round trip for the admin panel's selected detail drawer.
        admin.MapGet("/principals/{id:guid}/sharing", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            // RequireAdminAsync returns either an error result or the admin. The fallback covers
            // the case where both are null, which yields 401.
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            // LoadScopedPrincipalAsync returns null for a missing, soft-deleted or out-of-scope
            // principal, and all three cases become 404.
            var target = await LoadScopedPrincipalAsync(store, adminUser, id, ct);
            if (target is null)
            {
                return Results.NotFound();
            }

            var lookup = new PrincipalLookup(store);
            var owned = new List<object>();
            // No kind filter is passed, so every kind the target owns is listed. Unlike the
            // webmail listing, no per-kind management filtering is applied.
            foreach (var grant in sharing.ListGrantsByOwner(target.Id))
            {
                owned.Add(await ToViewAsync(grant, store, lookup, ct));
            }

            var received = new List<object>();
            // Grantee matching receives the full principal rather than only its id, unlike the
            // owner listing above.
            foreach (var grant in sharing.ListGrantsForGrantee(target))
            {
                received.Add(await ToViewAsync(grant, store, lookup, ct));
            }

            return Results.Ok(new { principalId = target.Id, name = target.Name, owned, received });
        });

        // PUT /api/admin/principals/{id}/sharing — set one grant on any
        // principal in scope, regardless of its kind. Skips the per-resource
        // management check (isAdminPath) because an administrator acting
        // here is already tenant-scoped via AdminEndpoints.RequireAdminAsync.
        admin.MapPut("/principals/{id:guid}/sharing", async (Guid id, ShareGrantUpsertDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            // The owner comes from the route and is scope-checked here. UpsertAsync receives
            // owner.Id explicitly, so any OwnerId in the body is not used on this path.
            var owner = await LoadScopedPrincipalAsync(store, adminUser, id, ct);
            if (owner is null)
            {
                return Results.NotFound();
            }

            // isAdminPath true skips CanManageGrantsAsync. Send and Manage may still be granted
            // only when the acting admin is a ServerAdmin, or a TenantAdmin of the owner's tenant,
            // as computed in UpsertAsync.
            return await UpsertAsync(req, owner.Id, adminUser, store, sharing, isAdminPath: true, ct);
        });

        // DELETE /api/admin/sharing/grants/{grantId:guid}
        admin.MapDelete("/sharing/grants/{grantId:guid}", async (Guid grantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            var grant = sharing.GetGrant(grantId);
            // A ServerAdmin may delete a grant in any tenant; other admins get 404 for grants
            // outside their tenant. No per-resource management check runs on this path.
            if (grant is null || (adminUser.Role != AdminRole.ServerAdmin && grant.TenantId != adminUser.TenantId))
            {
                return Results.NotFound();
            }

            await sharing.RemoveGrantAsync(grantId, adminUser, ct);
            return Results.Ok(new { deleted = true });
        });

        // GET /api/admin/principals/{id}/directory-profile — the per-user
        // GAL attributes (hidden flag, department/phone/title contact
        // card, entry kind).
        admin.MapGet("/principals/{id:guid}/directory-profile", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            var principal = await LoadScopedPrincipalAsync(store, adminUser, id, ct);
            if (principal is null)
            {
                return Results.NotFound();
            }

            // The response combines the stored profile with whether the GAL is enabled for the
            // principal's tenant and domain.
            var profile = directory.GetProfile(principal.Id);
            return Results.Ok(new
            {
                principalId = principal.Id,
                hidden = profile.Hidden,
                department = profile.Department,
                phone = profile.Phone,
                title = profile.Title,
                kind = profile.Kind,
                isGalEnabled = directory.IsGalEnabled(principal.TenantId, principal.DomainId)
            });
        });

        // PUT /api/admin/principals/{id}/directory-profile — replaces the principal's GAL profile
        // after the scope check and the entry-kind check.
        admin.MapPut("/principals/{id:guid}/directory-profile", async (Guid id, DirectoryProfileDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            var principal = await LoadScopedPrincipalAsync(store, adminUser, id, ct);
            if (principal is null)
            {
                return Results.NotFound();
            }

            // An empty or whitespace kind is allowed. Otherwise the value must be in
            // DirectoryService.EntryKinds, compared after trimming and lower-casing.
            if (!string.IsNullOrWhiteSpace(req.Kind) &&
                !DirectoryService.EntryKinds.Contains(req.Kind.Trim().ToLowerInvariant()))
            {
                return Results.BadRequest(new { error = "INVALID_KIND", message = "Typ muss leer, \"room\" oder \"shared\" sein." });
            }

            // The new profile is built from the request and then passed through WithContactDataOf
            // together with the currently stored profile. That stored profile is read before the
            // write.
            await directory.SetProfileAsync(principal.Id, new DirectoryProfile
            {
                Hidden = req.Hidden,
                Department = req.Department,
                Phone = req.Phone,
                Title = req.Title,
                Kind = req.Kind
            }.WithContactDataOf(directory.GetProfile(principal.Id)), ct);
            return Results.Ok(new { ok = true });
        });

        // GET /api/admin/directory/settings — GAL policy (tenant level when
        // domainId is omitted; per-domain setting when domainId is given).
        admin.MapGet("/directory/settings", async (Guid? domainId, Guid? tenantId, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            // The tenant is taken from the query, falling back to the admin's own tenant; a
            // domainId overrides both with that domain's tenant. Example: a TenantAdmin of T1
            // passing tenantId=T2 and a domain belonging to T1 resolves to T1 and is allowed.
            Guid resolvedTenant = tenantId ?? adminUser.TenantId;
            MailDomain? domain = null;
            if (domainId is { } domainGuid)
            {
                domain = await store.GetDomainByIdAsync(domainGuid, ct);
                if (domain is null)
                {
                    return Results.NotFound();
                }

                resolvedTenant = domain.TenantId;
            }

            // Non-ServerAdmins get 404 for a tenant outside their own, the same response as for an
            // unknown domain.
            if (adminUser.Role != AdminRole.ServerAdmin && resolvedTenant != adminUser.TenantId)
            {
                return Results.NotFound();
            }

            // domainGalEnabled is null rather than false when no domain was requested, so "not
            // asked" stays distinguishable from "disabled".
            return Results.Ok(new
            {
                tenantId = resolvedTenant,
                tenantGalEnabled = directory.IsTenantGalEnabled(resolvedTenant),
                domainId = domain?.Id,
                domainName = domain?.Name,
                domainGalEnabled = domain is null ? (bool?)null : directory.IsDomainGalEnabled(domain.Id)
            });
        });

        // PUT /api/admin/directory/tenants/{tenantId} — switches the tenant-wide GAL on or off and
        // echoes the new value.
        admin.MapPut("/directory/tenants/{tenantId:guid}", async (Guid tenantId, DirectoryToggleDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            // The scope check runs before the tenant lookup, so a non-ServerAdmin gets 404 for
            // another tenant whether or not that tenant exists.
            if (adminUser.Role != AdminRole.ServerAdmin && tenantId != adminUser.TenantId)
            {
                return Results.NotFound();
            }

            var tenant = await store.GetTenantByIdAsync(tenantId, ct);
            if (tenant is null)
            {
                return Results.NotFound();
            }

            await directory.SetTenantGalEnabledAsync(tenantId, req.Enabled, ct);
            return Results.Ok(new { tenantId, galEnabled = req.Enabled });
        });

        // PUT /api/admin/directory/domains/{domainId} — switches the GAL for one domain. An
        // unknown domain and a domain outside the admin's tenant both produce 404.
        admin.MapPut("/directory/domains/{domainId:guid}", async (Guid domainId, DirectoryToggleDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, CancellationToken ct) =>
        {
            (Principal? adminUser, IResult? fail) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (fail is not null || adminUser is null)
            {
                return fail ?? Results.Unauthorized();
            }

            var domain = await store.GetDomainByIdAsync(domainId, ct);
            if (domain is null || (adminUser.Role != AdminRole.ServerAdmin && domain.TenantId != adminUser.TenantId))
            {
                return Results.NotFound();
            }

            await directory.SetDomainGalEnabledAsync(domainId, req.Enabled, ct);
            return Results.Ok(new { domainId, galEnabled = req.Enabled });
        });
    }

    // ------------------------------------------------------------------
    // Shared helpers
    // ------------------------------------------------------------------

    internal static async Task<IResult> UpsertAsync(
        ShareGrantUpsertDto req,
        Guid ownerId,
        Principal actor,
        IMailStore store,
        SharingService sharing,
        bool isAdminPath,
        CancellationToken ct)
    {
        // Shared by the webmail and admin PUT routes; each step returns on the first failure.
        // Checks run in this order: kind, owner existence and tenant, management right (webmail
        // only), the Send/Manage restriction, grantee resolution, and finally the service write.
        if (ParseKind(req.Kind) is not { } kind)
        {
            return Results.BadRequest(new { error = "INVALID_KIND", message = "Unbekannte Art der Freigabe." });
        }

        // The resource id is normalised before the management check, so the check sees the same id
        // that will be stored.
        var resourceId = SharePermissionEvaluator.NormalizeResourceId(req.ResourceId);

        var owner = await store.GetPrincipalByIdAsync(ownerId, ct);
        // A soft-deleted owner counts as missing. For a non-ServerAdmin actor, an owner in another
        // tenant also returns 404.
        if (owner is null || owner.DeletedAtUtc is not null ||
            (actor.Role != AdminRole.ServerAdmin && owner.TenantId != actor.TenantId))
        {
            return Results.NotFound();
        }

        // The actor counts as owner-or-admin when it is the owner, any ServerAdmin, or a
        // TenantAdmin of the owner's tenant. A delegate who passes CanManageGrantsAsync is not in
        // this set.
        var isOwnerOrAdmin = actor.Id == owner.Id ||
                             actor.Role == AdminRole.ServerAdmin ||
                             (actor.Role == AdminRole.TenantAdmin && actor.TenantId == owner.TenantId);
        // On the admin path this check is skipped entirely; the admin route has already scoped the
        // owner.
        if (!isAdminPath && !await sharing.CanManageGrantsAsync(actor, owner.Id, kind, resourceId, ct))
        {
            return Forbidden("Keine Berechtigung, Freigaben dieses Kontos zu ändern.");
        }

        var permissions = SharePermissionEvaluator.FromNames(req.Permissions);
        // Delegates may grant other rights but not Send or Manage. A permission list containing
        // either flag is refused as a whole with 403, and nothing is stored.
        if (!isOwnerOrAdmin && (permissions & (SharePermissions.Send | SharePermissions.Manage)) != 0)
        {
            return Forbidden("Senderechte und Verwalten kann nur der Eigentümer oder ein Administrator vergeben.");
        }

        ShareGranteeKind granteeKind;
        Guid granteeId;
        // The grantee type is matched ignoring case and surrounding spaces. A null type falls to
        // default and returns INVALID_GRANTEE.
        switch ((req.GranteeType ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "user":
            case "principal":
            {
                // If BareAddress yields an empty string, no lookup is made and the request fails
                // as GRANTEE_NOT_FOUND.
                var address = SharingService.BareAddress(req.Grantee);
                Principal? grantee = null;
                if (address.Length != 0)
                {
                    // A GUID-shaped value is looked up as a principal id; anything else is looked
                    // up as an address.
                    grantee = Guid.TryParse(address, out var granteeGuid)
                        ? await store.GetPrincipalByIdAsync(granteeGuid, ct)
                        : await store.GetPrincipalByAddressAsync(address, ct);
                }

                // The grantee must belong to the owner's tenant, even when the actor is a
                // ServerAdmin.
                if (grantee is null || grantee.TenantId != owner.TenantId)
                {
                    return Results.BadRequest(new { error = "GRANTEE_NOT_FOUND", message = "Dieser Benutzer wurde in der Organisation nicht gefunden." });
                }

                granteeKind = ShareGranteeKind.Principal;
                granteeId = grantee.Id;
                break;
            }
            case "domain":
            {
                // " @Example.org " becomes "example.org": trimmed, leading @ removed, lower-cased.
                // A GUID-shaped value selects the domain by id instead of by name.
                var domainName = (req.Grantee ?? string.Empty).Trim().TrimStart('@').ToLowerInvariant();
                MailDomain? domain = Guid.TryParse(domainName, out var domainGuid)
                    ? await store.GetDomainByIdAsync(domainGuid, ct)
                    : await store.GetDomainByNameAsync(domainName, ct);
                if (domain is null || domain.TenantId != owner.TenantId)
                {
                    return Results.BadRequest(new { error = "GRANTEE_NOT_FOUND", message = "Diese Domain gehört nicht zur Organisation." });
                }

                granteeKind = ShareGranteeKind.Domain;
                granteeId = domain.Id;
                break;
            }
            case "tenant":
            case "organization":
                // A tenant grantee needs no lookup: it is always the owner's own tenant, and
                // req.Grantee is not read.
                granteeKind = ShareGranteeKind.Tenant;
                granteeId = owner.TenantId;
                break;
            default:
                return Results.BadRequest(new { error = "INVALID_GRANTEE", message = "Empfänger muss \"user\", \"domain\" oder \"tenant\" sein." });
        }

        // SaveSentCopyToOwner defaults to true when the body omits it.
        var result = await sharing.UpsertGrantAsync(new ShareGrantRequest(
            OwnerPrincipalId: owner.Id,
            Kind: kind,
            ResourceId: resourceId,
            GranteeKind: granteeKind,
            GranteeId: granteeId,
            Permissions: permissions,
            SaveSentCopyToOwner: req.SaveSentCopyToOwner ?? true), actor, ct);
        // Refusals from the service pass their error code and message through unchanged as 400.
        if (!result.Succeeded)
        {
            return Results.BadRequest(new { error = result.ErrorCode, message = result.ErrorMessage });
        }

        // A successful call that leaves no grant is reported as removed: true with grant null.
        return Results.Ok(new
        {
            removed = result.Grant is null,
            grant = result.Grant is null ? null : await ToViewAsync(result.Grant, store, new PrincipalLookup(store), ct)
        });
    }

    /// <summary>
    /// Returns the principal only if it exists, is not soft-deleted, and either the admin is a
    /// ServerAdmin or the principal is in the admin's tenant. Callers turn null into 404, so all
    /// failing cases look alike.
    /// </summary>
    private static async Task<Principal?> LoadScopedPrincipalAsync(IMailStore store, Principal adminUser, Guid id, CancellationToken ct)
    {
        var found = await store.GetPrincipalByIdAsync(id, ct);
        if (found is null || found.DeletedAtUtc is not null)
        {
            return null;
        }

        return adminUser.Role == AdminRole.ServerAdmin || found.TenantId == adminUser.TenantId ? found : null;
    }

    /// <summary>
    /// Produces a 403 whose JSON body has the same error/message shape as the 400 responses in this
    /// class.
    /// </summary>
    private static IResult Forbidden(string message) => Results.Json(
        new { error = "FORBIDDEN", message },
        statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Accepts the aliases "mail" for mailbox and "contacts" for addressbook, ignoring case and
    /// surrounding spaces. Null, empty or unknown input returns null, which callers report as
    /// INVALID_KIND.
    /// </summary>
    internal static ShareResourceKind? ParseKind(string? kind) => (kind ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "mailbox" or "mail" => ShareResourceKind.Mailbox,
        "calendar" => ShareResourceKind.Calendar,
        "addressbook" or "contacts" => ShareResourceKind.AddressBook,
        "files" => ShareResourceKind.Files,
        _ => null
    };

    /// <summary>
    /// Inverse of ParseKind for the four known kinds, so kind strings round-trip through the API.
    /// Any other enum value falls back to its lower-cased name.
    /// </summary>
    internal static string KindName(ShareResourceKind kind) => kind switch
    {
        ShareResourceKind.Mailbox => "mailbox",
        ShareResourceKind.Calendar => "calendar",
        ShareResourceKind.AddressBook => "addressbook",
        ShareResourceKind.Files => "files",
        _ => kind.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Sort key for shared folder listings: lower values come first, and every special use not
    /// listed, including none, shares rank 6.
    /// </summary>
    private static int SpecialUseOrder(SpecialUseFolder s) => s switch
    {
        SpecialUseFolder.Inbox => 0,
        SpecialUseFolder.Sent => 1,
        SpecialUseFolder.Drafts => 2,
        SpecialUseFolder.Archive => 3,
        SpecialUseFolder.Junk => 4,
        SpecialUseFolder.Trash => 5,
        _ => 6
    };

    /// <summary>
    /// Entry point for callers outside this class. Each call creates a fresh PrincipalLookup, so
    /// nothing is cached between calls.
    /// </summary>
    internal static Task<object> GrantViewAsync(ShareGrant g, IMailStore store, CancellationToken ct)
        => ToViewAsync(g, store, new PrincipalLookup(store), ct);

    /// <summary>
    /// Builds the client view of one grant. Grantee names fall back to the raw id string when the
    /// principal, domain or tenant is not found. Only principal grantees get a granteeEmail, and
    /// any GranteeKind other than Principal or Domain is treated as a tenant.
    /// </summary>
    private static async Task<object> ToViewAsync(ShareGrant g, IMailStore store, PrincipalLookup lookup, CancellationToken ct)
    {
        string? granteeEmail = null;
        string granteeType;
        string granteeName;
        switch (g.GranteeKind)
        {
            case ShareGranteeKind.Principal:
                var gp = await lookup.GetAsync(g.GranteeId, ct);
                granteeType = "user";
                // The principal's Name, lower-cased, serves as its email address here and for
                // ownerAddress below.
                granteeEmail = gp?.Name.ToLowerInvariant();
                granteeName = gp is null ? g.GranteeId.ToString() : Services.SharingService.DisplayNameOf(gp);
                break;
            case ShareGranteeKind.Domain:
                var d = await store.GetDomainByIdAsync(g.GranteeId, ct);
                granteeType = "domain";
                granteeName = d?.Name ?? g.GranteeId.ToString();
                break;
            default:
                var t = await store.GetTenantByIdAsync(g.GranteeId, ct);
                granteeType = "tenant";
                granteeName = t?.Name ?? g.GranteeId.ToString();
                break;
        }

        // The owner goes through the same lookup, so in a listing of one owner's grants it is
        // fetched only once for all of them.
        var owner = await lookup.GetAsync(g.OwnerPrincipalId, ct);
        return new
        {
            id = g.Id,
            ownerId = g.OwnerPrincipalId,
            ownerAddress = owner?.Name.ToLowerInvariant(),
            ownerDisplayName = owner is null ? null : Services.SharingService.DisplayNameOf(owner),
            kind = KindName(g.Kind),
            resourceId = g.ResourceId,
            granteeType,
            granteeId = g.GranteeId,
            granteeName,
            granteeEmail,
            permissions = SharePermissionEvaluator.ToNames(g.Permissions),
            saveSentCopyToOwner = g.SaveSentCopyToOwner,
            updatedAtUtc = g.UpdatedAtUtc
        };
    }

    /// <summary>
    /// Memo of principals by id, used sequentially within a single request. Misses are stored as
    /// null, so an unknown id is queried only once.
    /// </summary>
    private sealed class PrincipalLookup
    {
        private readonly IMailStore _store;
        private readonly Dictionary<Guid, Principal?> _cache = new();

        public PrincipalLookup(IMailStore store) => _store = store;

        public async Task<Principal?> GetAsync(Guid id, CancellationToken ct)
        {
            // TryGetValue tells a cached null apart from an absent key, which is why negative
            // results are reused rather than re-queried.
            if (!_cache.TryGetValue(id, out var found))
            {
                found = await _store.GetPrincipalByIdAsync(id, ct);
                _cache[id] = found;
            }

            return found;
        }
    }
}
