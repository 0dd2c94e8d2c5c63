/*
 * Exposes the web file manager's HTTP API under /api/files and its administration API under
 * /api/admin/files. Every user route runs through Run, which authenticates the caller, applies a
 * per-principal rate limit, resolves FileStorageService and turns FileStorageException into JSON
 * error responses. Each handler then calls the service and shapes anonymous-object DTOs. Folder
 * sharing resolves its target with ShareTargetAsync, maps file rights to share permissions and
 * writes grants through SharingService. Link sharing creates either a native share on an
 * OCS-enabled external mount or an encrypted transfer from files read on the server. Admin routes
 * check the admin role first, scope data by tenant for non-server admins, and replace team or
 * external-mount membership in one step through ReplaceSpaceMembersAsync.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Files;
using Evribex.Security.Auth;
using Evribex.Storage.Files;
using Evribex.Core.Domain;

namespace Evribex.Server.Endpoints;

public static partial class FileStorageEndpoints
{
    /// <summary>
    /// Registers the user routes and, at its end, the admin routes through MapAdmin, so startup
    /// needs only this one call to wire both route groups.
    /// </summary>
    public static void MapFileStorageEndpoints(this IEndpointRouteBuilder app)
    {
        // No authentication is attached to this group; each handler authenticates inside Run, so a
        // new route that skips Run gets no user check at all.
        var group = app.MapGroup("/api/files");

        // ---- Bereiche (persönlich + geteilt) ----

        // Bereiche des Nutzers; der Verbrauch wird für den privaten Bereich geliefert.
        group.MapGet("/spaces", (HttpContext http, CancellationToken _) => Run(http, async (actor, files) =>
        {
            // Returns the caller's own spaces together with spaces others shared with them;
            // entries shared with the caller carry IsSharedWithMe.
            var spaces = await files.ListSpacesAsync(actor, http.RequestAborted);
            // The effective policy is looked up by account name and supplies the flags and limits
            // echoed to the client, including the upload cap that PUT /content enforces.
            var pol = files.Policy.GetEffective(actor.Name);
            // Every WebDAV URL in the response is built from the scheme and host the request
            // reports, so it reflects whatever address the client used to reach the server.
            var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";
            // Picks the caller's own personal space; a personal space shared by someone else is
            // excluded by !IsSharedWithMe. If no such space exists, usage is returned as null
            // rather than failing.
            var personal = spaces.FirstOrDefault(s => s.Space.Kind == FileSpaceKind.Personal && !s.IsSharedWithMe);
            return Results.Ok(new
            {
                enabled = pol.Enabled,
                webDavEnabled = pol.WebDavEnabled,
                webDavUrl = baseUrl + "/dav/files/" + actor.Name.ToLowerInvariant() + "/",
                webDavPersonalUrl = baseUrl + "/dav/files/",
                maxUploadBytes = pol.MaxUploadBytes,
                versionsKept = pol.VersionsKept,
                trashRetentionDays = pol.TrashRetentionDays,
                spaces = spaces.Select(s =>
                {
                    // mount starts as null so TryGetMount can fill it; when ExternalMounts is null
                    // the ?. call yields null, and the == true comparison turns that into isExt
                    // false.
                    var mount = (ExternalStorageMount?)null;
                    var isExt = files.ExternalMounts?.TryGetMount(s.Space.Id, out mount) == true;
                    return new
                    {
                        id = s.Space.Id,
                        kind = s.IsSharedWithMe ? "shared" : isExt ? "external" : s.Space.Kind == FileSpaceKind.Team ? "team" : "personal",
                        displayName = s.DisplayName,
                        ownerAddress = s.OwnerAddress,
                        rootPath = s.RootPath,
                        rights = FileStorageService.RightsNames(s.Rights),
                        isExternal = isExt,
                        externalKind = isExt && mount != null ? mount.Provider.ToString() : null,
                        providerBadge = isExt && mount != null ? ExternalStorageMountService.ProviderBadge(mount.Provider) : null,
                        transport = isExt && mount != null ? mount.Transport.ToString() : null,
                        mountReadOnly = isExt && mount != null && mount.ReadOnly,
                        useOcsShareApi = isExt && mount != null && mount.UseOcsShareApi,
                        webDavUrl = !s.IsSharedWithMe
                            ? (s.Space.Kind == FileSpaceKind.Team
                                ? baseUrl + "/dav/files/shared/" + Uri.EscapeDataString(s.Space.Name) + "/"
                                : baseUrl + "/dav/files/" + actor.Name.ToLowerInvariant() + "/")
                            : $"{baseUrl}/dav/files/shared/{s.OwnerAddress}/{(s.RootPath == "/" ? string.Empty : Uri.EscapeDataString(s.DisplayName) + "/")}",
                    };
                }),
                usage = personal is null ? null : UsageDto(await files.GetUsageAsync(personal.Space.Id, http.RequestAborted)),
            });
        }));
        // Lists one folder; a missing path query value is treated as the root "/" for every lookup
        // below.
        group.MapGet("/list", (HttpContext http, Guid space, string? path)
            => Run(http, async (actor, files) =>
            {
                var children = await files.ListChildrenAsync(actor, space, path ?? "/", http.RequestAborted);
                // The caller's rights on the listed folder are returned with the items so the
                // client can enable or disable actions for that folder.
                var rights = await files.GetRightsAsync(actor, space, path ?? "/", http.RequestAborted);
                // The space is loaded only to learn whether the caller owns it as a personal
                // space, which decides whether share markers are computed.
                var sp = await files.Store.GetSpaceAsync(space, http.RequestAborted);
                // Grant resource IDs are compared against node IDs formatted with "N", so a
                // case-insensitive set keeps the match independent of letter case.
                var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The property pattern checks the kind, binds the owner ID and compares it to the
                // caller in one step. Only the owner of a personal space sees sharedPersonal
                // flags; for team spaces and shared views the set stays empty.
                if (sp is { Kind: FileSpaceKind.Personal, OwnerPrincipalId: { } owner } && owner == actor.Id)
                    foreach (var gr in http.RequestServices.GetRequiredService<SharingService>().ListGrantsByOwner(owner, ShareResourceKind.Files))
                        shared.Add(gr.ResourceId);
                // Sperren (WebDAV-Locks) je Eintrag — gemeinsame Ordner zeigen Sperren Dritter.
                var locks = await files.Store.ListLocksAsync(space, DateTimeOffset.UtcNow, http.RequestAborted);
                // One PrincipalNames cache per request, so a principal that modified many entries
                // is looked up in the store only once.
                var names = new PrincipalNames(http.RequestServices.GetRequiredService<IMailStore>());
                var items = new List<object>();
                foreach (var c in children)
                {
                    // The entry's path key is what lock records store, so locks are matched on
                    // keys rather than raw paths.
                    var key = FilePaths.Key(c.Path);
                    // locked is true when a lock sits on the entry itself, or when an
                    // infinite-depth lock sits on a strict ancestor. Example: a depth-infinity
                    // lock on /a marks /a/b.txt locked, while a depth-0 lock on /a marks only /a.
                    // sharedPersonal applies only to folders whose "N"-formatted ID appears among
                    // the owner's grants.
                    items.Add(new
                    {
                        id = c.Id, name = c.Name, path = c.Path, isFolder = c.IsFolder, size = c.Size,
                        contentType = c.ContentType, modifiedAtUtc = c.ModifiedAtUtc, createdAtUtc = c.CreatedAtUtc, eTag = c.ETag,
                        modifiedByName = await names.NameOfAsync(c.ModifiedBy, http.RequestAborted),
                        sharedPersonal = c.IsFolder && shared.Contains(c.Id.ToString("N")),
                        locked = locks.Any(l => l.PathKey == key || (l.DepthInfinity && FilePaths.IsStrictlyBelow(key, l.PathKey))),
                    });
                }
                // The path echoed back is the canonical form of the requested path, so the client
                // can use it as the current location even when it sent no path.
                return Results.Ok(new { path = FilePaths.Canonical(path), rights = FileStorageService.RightsNames(rights), items });
            }));

        // Ctx tags the operation with the caller, the client label and the remote IP; a missing
        // path becomes an empty string, and validation is left to the service.
        group.MapPost("/folder", (HttpContext http, FilePathRequestDto req)
            => Run(http, async (actor, files) =>
                Results.Ok(new { item = ItemDto(await files.CreateFolderAsync(Ctx(http, actor), req.Space, req.Path ?? string.Empty, http.RequestAborted)) })));

        // Roh-Upload: Body = Dateiinhalt, Zielpfad in Query (Drag-&-Drop, kein Multipart nötig)
        group.MapPut("/content", (HttpContext http, Guid space, string path, int? overwrite)
            => Run(http, async (actor, files) =>
            {
                // Anfrage-Limit serverseitig an die maximale Uploadgröße anpassen, nicht pauschal.
                var pol = files.Policy.GetEffective(actor.Name);
                // The server body limit is set from the policy instead of a fixed global value.
                // Once the body has started being read the feature is read-only, and then the
                // existing limit stays in force. The padding is 1L << 20 = 1,048,576 bytes; for
                // example, a 100 MiB upload cap allows 105,906,176 bytes. A larger body surfaces
                // as a 413 BadHttpRequestException, which Run maps to TOO_LARGE.
                var feature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (feature is not null && !feature.IsReadOnly)
                    feature.MaxRequestBodySize = pol.MaxUploadBytes + (1L << 20); // kleines Polster
                // overwrite=0 requests create-only behaviour through IfNoneMatchAny; any other
                // value, or no value, allows replacing an existing file. Content-Length is passed
                // as the declared size, and created tells the client whether a new node was made.
                var (node, created) = await files.PutAsync(Ctx(http, actor), space, path, http.Request.Body,
                    new FilePutOptions(http.Request.ContentType, null, IfNoneMatchAny: overwrite == 0, DeclaredLength: http.Request.ContentLength), http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node), created });
            }));

        // version selects an older file version when given. inline=1 flips the flag passed to
        // FileDownload.SendAsync; any other value, or none, passes true.
        group.MapGet("/download", (HttpContext http, Guid space, string path, Guid? version, int? inline)
            => Run(http, async (actor, files) =>
            {
                var node = await files.GetNodeAsync(actor, space, path, http.RequestAborted)
                    ?? throw new FileStorageException(FileErrorCode.NotFound, "Die Datei wurde nicht gefunden.");
                // Folders are rejected before streaming because SendAsync expects a file node.
                if (node.IsFolder) throw new FileStorageException(FileErrorCode.BadRequest, "Ordner können nicht direkt heruntergeladen werden.");
                // SendAsync writes the response body itself, so the handler returns Results.Empty.
                // If it throws after the response has started, Run also returns Empty instead of a
                // JSON error.
                await FileDownload.SendAsync(http, files, actor, node, version, inline != 1, false);
                return Results.Empty;
            }));

        group.MapPost("/move", (HttpContext http, FileTransferRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // When TargetSpace is omitted the move stays inside the source space; the second
                // tuple element from MoveAsync is discarded.
                var (node, _) = await files.MoveAsync(Ctx(http, actor), req.Space, req.Path, req.TargetSpace ?? req.Space, req.TargetPath, req.Overwrite, http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node) });
            }));

        group.MapPost("/copy", (HttpContext http, FileTransferRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // Copy uses the same target-space default as move, and additionally passes true to
                // CopyAsync.
                var (node, _) = await files.CopyAsync(Ctx(http, actor), req.Space, req.Path, req.TargetSpace ?? req.Space, req.TargetPath, req.Overwrite, true, http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node) });
            }));

        // Umbenennen ist nur ein Verschieben innerhalb desselben Ordners (nie Cross-Space)
        group.MapPost("/rename", (HttpContext http, FileRenameRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // The new name is validated before any path math, so a name containing separators
                // cannot redirect the rename into another folder.
                var name = FilePaths.ValidateName(req.NewName);
                var parts = FilePaths.Split(req.Path);
                // An empty split means the root folder, which has no parent to rename within.
                if (parts.Count == 0)
                    throw new FileStorageException(FileErrorCode.Forbidden, "Der Stammordner kann nicht umbenannt werden.");
                // The target keeps the parent and swaps only the last segment. Example:
                // /docs/a.txt renamed to b.txt gives parts [docs, a.txt], parent /docs and target
                // /docs/b.txt. overwrite is false, so an existing sibling with that name causes
                // the move to fail.
                var target = FilePaths.Combine(FilePaths.Join(parts.Take(parts.Count - 1)), name);
                var (node, _) = await files.MoveAsync(Ctx(http, actor), req.Space, req.Path, req.Space, target, overwrite: false, http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node) });
            }));

        group.MapPost("/delete", (HttpContext http, FileDeleteRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // Paths are de-duplicated, capped at 1000 and deleted one at a time. Example:
                // ["/a", "/a", "/b"] deletes two entries and returns 2. An exception stops the
                // loop; earlier deletions remain, and the caller then receives the error instead
                // of a count.
                var deleted = 0;
                foreach (var p in (req.Paths ?? []).Distinct().Take(1000))
                {
                    await files.DeleteAsync(Ctx(http, actor), req.Space, p, http.RequestAborted);
                    deleted++;
                }
                return Results.Ok(new { deleted });
            }));

        // ---- Papierkorb ----

        group.MapGet("/trash", (HttpContext http, Guid space)
            => Run(http, async (actor, files) =>
            {
                var items = await files.ListTrashAsync(actor, space, http.RequestAborted);
                // Retention comes from the global settings rather than the per-user policy used
                // elsewhere; purgeAtUtc is DeletedAtUtc plus this many days, or null when the
                // deletion time is missing.
                var days = files.Policy.Settings.TrashRetentionDays;
                var rows = new List<object>();
                foreach (var n in items)
                {
                    // Ordner zeigen die Summe ihres ganzen Inhalts, nicht nur dessen, was
                    // beim Löschen im Ordner selbst gelegen hat.
                    var size = n.Size;
                    if (n.IsFolder)
                    {
                        // All nodes trashed together share the folder's trash ID, so the displayed
                        // size is the sum of every file in that batch, at any depth. Example:
                        // files of 10 and 20 bytes plus an empty subfolder show as 30.
                        var content = await files.Store.ListByTrashIdAsync(n.Id, http.RequestAborted);
                        size = content.Where(f => !f.IsFolder).Sum(f => f.Size);
                    }
                    rows.Add(new
                    {
                        id = n.Id,
                        name = n.Name,
                        originalPath = n.TrashOriginalPath ?? "/" + n.Name,
                        isFolder = n.IsFolder,
                        size,
                        deletedAtUtc = n.DeletedAtUtc,
                        purgeAtUtc = n.DeletedAtUtc?.AddDays(days),
                    });
                }
                return Results.Ok(new { items = rows });
            }));

        group.MapPost("/trash/restore", (HttpContext http, FileTrashRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // Restore needs a specific trash ID; a missing one is rejected here as a bad
                // request.
                var tid = req.TrashId ?? throw new FileStorageException(FileErrorCode.BadRequest, "trashId fehlt.");
                var node = await files.RestoreFromTrashAsync(Ctx(http, actor), req.Space, tid, http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node) });
            }));

        group.MapPost("/trash/purge", (HttpContext http, FileTrashRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // Unlike restore, a missing TrashId is not rejected here; it is passed to
                // PurgeTrashAsync as null.
                var purged = await files.PurgeTrashAsync(Ctx(http, actor), req.Space, req.TrashId, http.RequestAborted);
                return Results.Ok(new { purged });
            }));

        // ---- Versionen ----

        group.MapGet("/versions", (HttpContext http, Guid space, string path)
            => Run(http, async (actor, files) =>
            {
                var versions = await files.ListVersionsAsync(actor, space, path, http.RequestAborted);
                // Creator names go through the same per-request cache as the folder listing.
                var names = new PrincipalNames(http.RequestServices.GetRequiredService<IMailStore>());
                var list = new List<object>();
                foreach (var v in versions)
                    list.Add(new { id = v.Id, versionNo = v.VersionNo, size = v.Size, createdAtUtc = v.CreatedAtUtc,
                        createdByName = await names.NameOfAsync(v.CreatedBy, http.RequestAborted) });
                return Results.Ok(new { versions = list });
            }));

        group.MapPost("/versions/restore", (HttpContext http, FileVersionRestoreDto req)
            => Run(http, async (actor, files) =>
            {
                // Restoring a version returns the node in its updated state, so the client can
                // refresh that single entry.
                var node = await files.RestoreVersionAsync(Ctx(http, actor), req.Space, req.Path, req.VersionId, http.RequestAborted);
                return Results.Ok(new { item = ItemDto(node) });
            }));

        // ---- Ordner freigeben (Share) ------------------------
        // Nutzt den ShareGrant-Mechanismus (Nutzer, Domain, Organisation, Gruppe); `path`
        // ist der freizugebende Ordner.

        group.MapGet("/shares", (HttpContext http, Guid space, string path)
            => Run(http, async (actor, files) =>
            {
                // ShareTargetAsync checks the Admin right and the folder requirement, and returns
                // the space owner rather than the caller together with the resource ID ("*" for
                // the root).
                var (ownerId, resourceId) = await ShareTargetAsync(http, actor, files, space, path);
                var sharing = http.RequestServices.GetRequiredService<SharingService>();
                // Grants are stored per owner, so the owner's file grants are filtered down to
                // this one folder by resource ID, ignoring case.
                var grants = sharing.ListGrantsByOwner(ownerId, ShareResourceKind.Files)
                    .Where(gr => string.Equals(gr.ResourceId, resourceId, StringComparison.OrdinalIgnoreCase)).ToList();
                return Results.Ok(new { grants = await GrantDtosAsync(http, grants) });
            }));

        group.MapPut("/shares", (HttpContext http, FileShareUpsertDto req)
            => Run(http, async (actor, files) =>
            {
                var (ownerId, resourceId) = await ShareTargetAsync(http, actor, files, req.Space, req.Path);
                var store = http.RequestServices.GetRequiredService<IMailStore>();
                var sharing = http.RequestServices.GetRequiredService<SharingService>();
                // The owner's tenant is the boundary every grantee below must fall inside.
                var owner = await store.GetPrincipalByIdAsync(ownerId, http.RequestAborted)
                    ?? throw new FileStorageException(FileErrorCode.NotFound, "Eigentümer nicht gefunden.");
                // Permission names are parsed into FileRights and then mapped to SharePermissions,
                // where the Admin right becomes Manage.
                var perm = ToSharePermissions(FileStorageService.RightsFromNames(req.Permissions));
                // "Verwalten" darf nur der Eigentümer selbst vergeben.
                if (actor.Id != ownerId && perm.HasFlag(SharePermissions.Manage))
                    throw new FileStorageException(FileErrorCode.Forbidden, "\"Verwalten\" kann nur der Eigentümer vergeben.");

                var targets = new List<(ShareGranteeKind kind, Guid id)>();
                // The grantee is trimmed and lowercased once and reused by every case below.
                var who = (req.Grantee ?? string.Empty).Trim().ToLowerInvariant();
                switch ((req.GranteeType ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "user":
                        // A user grantee must resolve by bare address, belong to the owner's
                        // tenant and be of type User; otherwise the request fails before any grant
                        // is written.
                        var u = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(who), http.RequestAborted);
                        if (u is null || u.TenantId != owner.TenantId || u.Type != PrincipalType.User)
                            throw new FileStorageException(FileErrorCode.BadRequest, "Dieser Benutzer wurde in der Organisation nicht gefunden.");
                        targets.Add((ShareGranteeKind.User, u.Id));
                        break;
                    case "domain":
                        // A leading "@" is stripped, so "@example.org" and "example.org" name the
                        // same domain, which must belong to the owner's tenant.
                        var domain = await store.GetDomainByNameAsync(who.TrimStart('@'), http.RequestAborted);
                        if (domain is null || domain.TenantId != owner.TenantId)
                            throw new FileStorageException(FileErrorCode.BadRequest, "Diese Domain gehört nicht zur Organisation.");
                        targets.Add((ShareGranteeKind.Domain, domain.Id));
                        break;
                    case "tenant":
                    case "organization":
                        // Both spellings grant the owner's whole tenant, and the grantee text is
                        // ignored.
                        targets.Add((ShareGranteeKind.Tenant, owner.TenantId));
                        break;
                    case "group":
                        // A group is expanded into individual user grants as it is shared. Members
                        // that do not resolve, are not users, belong to another tenant or are the
                        // owner are skipped, and a group left with no eligible member is rejected.
                        var g = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(who), http.RequestAborted);
                        if (g is null || g.TenantId != owner.TenantId || g.Type != PrincipalType.DistributionList)
                            throw new FileStorageException(FileErrorCode.BadRequest, "Diese Gruppe wurde in der Organisation nicht gefunden.");
                        foreach (var name in await store.ListMembersAsync(g.Id, http.RequestAborted))
                        {
                            var m = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(name), http.RequestAborted);
                            if (m is not null && m.Type == PrincipalType.User && m.TenantId == owner.TenantId && m.Id != ownerId)
                                targets.Add((ShareGranteeKind.User, m.Id));
                        }
                        if (targets.Count == 0)
                            throw new FileStorageException(FileErrorCode.BadRequest, "Die Gruppe hat keine Mitglieder in der Organisation.");
                        break;
                    default:
                        throw new FileStorageException(FileErrorCode.BadRequest, "Unbekannter Empfängertyp (user, domain, tenant, group).");
                }

                // Distinct removes duplicate targets, for example a user listed twice in a group.
                // Each grant covers the subtree. The first failed upsert returns 400, and grants
                // written before it remain.
                foreach (var (kind, gid) in targets.Distinct())
                {
                    var r = await sharing.UpsertGrantAsync(new ShareGrantRequest(
                        OwnerPrincipalId: ownerId, Kind: ShareResourceKind.Files, ResourceId: resourceId,
                        GranteeKind: kind, GranteeId: gid, Permissions: perm, IncludeSubtree: true), actor, http.RequestAborted);
                    if (!r.Succeeded)
                        return Results.BadRequest(new { error = r.ErrorCode, message = r.ErrorMessage });
                }
                // The grant list is read again after writing, so the response shows the stored
                // state for this folder, including grants made earlier.
                var list = sharing.ListGrantsByOwner(ownerId, ShareResourceKind.Files)
                    .Where(gr => string.Equals(gr.ResourceId, resourceId, StringComparison.OrdinalIgnoreCase)).ToList();
                return Results.Ok(new { grants = await GrantDtosAsync(http, list) });
            }));

        group.MapDelete("/shares/{grantId:guid}", (HttpContext http, Guid grantId)
            => Run(http, async (actor, files) =>
            {
                var sharing = http.RequestServices.GetRequiredService<SharingService>();
                // The grant is looked up by ID alone, so a grant of another resource kind is
                // reported as not found instead of being removed.
                var grant = sharing.GetGrant(grantId);
                if (grant is null || grant.Kind != ShareResourceKind.Files)
                    throw new FileStorageException(FileErrorCode.NotFound, "Freigabe nicht gefunden.");
                // Freigaben verwaltet der Eigentümer (weitere zusätzlich, die "Verwalten" halten)
                if (!await sharing.CanManageGrantsAsync(actor, grant.OwnerPrincipalId, ShareResourceKind.Files, grant.ResourceId, http.RequestAborted))
                    throw new FileStorageException(FileErrorCode.Forbidden, "Keine Berechtigung, diese Freigabe zu entfernen.");
                await sharing.RemoveGrantAsync(grantId, actor, http.RequestAborted);
                return Results.NoContent();
            }));

        // ---- Link teilen (verschlüsselter Dateilink) ----
        // Erstellt die im Dateimanager markierten Dateien/Ordner als verschlüsselten Transfer
        // (Download-Link, optional Passwort und begrenzte Gültigkeit) — wie im Webmail, aber
        // direkt vom Server gelesen, ohne Roundtrip über den Browser.
        group.MapPost("/link", (HttpContext http, FileLinkRequestDto req)
            => Run(http, async (actor, files) =>
            {
                // Selected paths are de-duplicated and capped at 200, and an empty selection is
                // rejected before any file is touched.
                var distinctPaths = (req.Paths ?? []).Distinct().Take(200).ToList();
                if (distinctPaths.Count == 0)
                    throw new FileStorageException(FileErrorCode.BadRequest, "Keine Dateien ausgewählt.");
                // Recipients are reduced to bare addresses; entries without "@" are silently
                // dropped and duplicates removed.
                var recipients = (req.Recipients ?? [])
                    .Select(r => SharingService.BareAddress(r)).Where(r => r.Contains('@')).Distinct().ToList();

                // Externes OCS-Mount ohne Empfänger und genau eine Datei: nativen
                // Nextcloud-Share anlegen und die Nextcloud-URL zurückgeben. Sonst greift
                // der verschlüsselte Dateilink.
                if (files.ExternalMounts is { } extMounts &&
                    extMounts.TryGetMount(req.Space, out var extMount) &&
                    extMount.UseOcsShareApi &&
                    distinctPaths.Count == 1 &&
                    recipients.Count == 0)
                {
                    var ocsFile = await files.GetNodeAsync(actor, req.Space, distinctPaths[0], http.RequestAborted)
                        ?? throw new FileStorageException(FileErrorCode.NotFound, $"'{distinctPaths[0]}' wurde nicht gefunden.");
                    var ocsShare = await extMounts.TryCreateOcsShareLinkAsync(extMount, actor, ocsFile.Path, req.Password, req.ExpiryDays, http.RequestAborted);
                    if (ocsShare is not null)
                    {
                        var (ocsUrl, ocsExpires) = ocsShare.Value;
                        // The response mirrors the encrypted-link shape so the client can handle
                        // both; transferId is Guid.Empty and nativeShare marks the external link.
                        return Results.Ok(new
                        {
                            transferId = Guid.Empty,
                            url = ocsUrl,
                            recipientLinks = new[] { new { recipient = string.Empty, url = ocsUrl } },
                            password = string.IsNullOrWhiteSpace(req.Password) ? null : req.Password,
                            expiresAtUtc = ocsExpires,
                            externalKind = ExternalStorageMountService.ProviderBadge(extMount.Provider),
                            nativeShare = true,
                        });
                    }
                }

                // Ordner werden rekursiv aufgelöst; die Dateien gehen als Anhänge in den
                // verschlüsselten Transfer.
                var secure = http.RequestServices.GetRequiredService<SecureShareService>();
                // Limits come from the encrypted-share policy, not the file storage policy.
                // Example: MaxTotalSizeMb 25 gives 25 × 1024 × 1024 = 26,214,400 bytes.
                var pol = secure.GetEffectivePolicy(actor.Name);
                var maxTotal = pol.MaxTotalSizeMb * 1024L * 1024L;

                var collected = new List<FileNode>();
                foreach (var p in distinctPaths)
                {
                    var node = await files.GetNodeAsync(actor, req.Space, p, http.RequestAborted)
                        ?? throw new FileStorageException(FileErrorCode.NotFound, $"'{p}' wurde nicht gefunden.");
                    // Folders are expanded recursively into their files, so the size and count
                    // checks below apply to the files only.
                    await CollectFilesAsync(files, actor, req.Space, node, collected, http.RequestAborted);
                }
                // A selection made up only of empty folders collects nothing and is rejected like
                // an empty selection.
                if (collected.Count == 0)
                    throw new FileStorageException(FileErrorCode.BadRequest, "Keine Dateien ausgewählt.");
                // The total is checked before any file is read, so an oversized selection fails
                // without loading content.
                if (collected.Sum(n => n.Size) > maxTotal)
                    throw new FileStorageException(FileErrorCode.TooLarge, $"Die Auswahl überschreitet das Encrypted File Share Limit von {pol.MaxTotalSizeMb} MB.");

                var inputs = new List<SecureShareFileInputDto>();
                foreach (var f in collected)
                {
                    // Each file is fully buffered and base64-encoded into the request, so memory
                    // use grows with the selected total.
                    await using var s = await files.OpenReadAsync(actor, f, ct: http.RequestAborted);
                    using var ms = new MemoryStream();
                    await s.CopyToAsync(ms, http.RequestAborted);
                    inputs.Add(new SecureShareFileInputDto(f.Name, f.ContentType,
                        Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length)));
                }

                // The transfer subject is the file name for a single file, otherwise the count,
                // for example "3 Dateien".
                var subject = collected.Count == 1 ? collected[0].Name : $"{collected.Count} Dateien";
                var createReq = new CreateSecureShareRequestDto(
                    "Outbound", subject, null, recipients,
                    string.IsNullOrWhiteSpace(req.Password) ? null : req.Password,
                    req.ExpiryDays, req.MaxDownloads,
                    false, true, false, false,
                    inputs, false,
                    recipients.Count == 0); // ohne Empfänger: Download-/öffentlicher Link

                // IsHttps forces "https", otherwise the request scheme is kept; this base URL is
                // passed to CreateTransferAsync together with the client IP and the language hints
                // from the query and the Accept-Language header.
                var baseUrl = $"{(http.Request.IsHttps ? "https" : http.Request.Scheme)}://{http.Request.Host}";
                var (ok, errorCode, errorMessage, transfer, password) = await secure.CreateTransferAsync(
                    actor, createReq, baseUrl, http.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                    http.RequestAborted, http.Request.Query["lang"], http.Request.Headers.AcceptLanguage);
                // A failed or empty result becomes a 400, with fallback code and message when the
                // service supplies none.
                if (!ok || transfer is null)
                    return Results.BadRequest(new { error = errorCode ?? "SECURESHARE_ERROR", message = errorMessage ?? "Der Link konnte nicht erstellt werden." });

                // Without recipients, recipient addresses are blanked in the response, and url is
                // the first link, or null when the transfer has none.
                var links = transfer.Recipients
                    .Select(r => new { recipient = recipients.Count == 0 ? string.Empty : r.RecipientEmail, url = r.ShareUrl }).ToList();
                return Results.Ok(new
                {
                    transferId = transfer.Id,
                    url = links.FirstOrDefault()?.url,
                    recipientLinks = links,
                    password = string.IsNullOrWhiteSpace(req.Password) ? transfer.GeneratedPasswordHint : req.Password,
                    expiresAtUtc = transfer.ExpiresAtUtc,
                });
            }));

        MapAdmin(app);
    }

    /// <summary>
    /// Each admin handler authenticates with RequireAdminAsync and returns its deny result first.
    /// Reading settings, overrides, usage, team folders and mounts needs TenantAdmin, while
    /// changing global settings needs ServerAdmin.
    /// </summary>
    private static void MapAdmin(IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/admin/files");

        group.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, FileStoragePolicyService policy, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            // Both checks keep the handler from continuing when the admin could not be resolved,
            // even without a deny result.
            if (deny is not null || admin is null) return deny;
            // A tenant admin sees only overrides inside their own domains; a server admin gets
            // null and sees all.
            var allowedDomains = await AllowedDomainsForAdminAsync(admin, store, ct);
            return Results.Ok(SettingsDto(policy, allowedDomains));
        });

        group.MapPut("/settings", async (HttpContext http, UpdateFileStorageSettingsDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStoragePolicyService policy, CancellationToken ct) =>
        {
            var (_, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;
            await policy.UpdateSettingsAsync(req, ct);
            // Passing null domains returns every override, matching the ServerAdmin-only access of
            // this route.
            return Results.Ok(SettingsDto(policy, null));
        });

        group.MapPut("/overrides", async (HttpContext http, FileOverrideRequestDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStoragePolicyService policy, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null || admin is null) return deny;
            // Any scope other than "account", in any letter case, is treated as a domain override.
            var isAccount = string.Equals(req.Scope, "account", StringComparison.OrdinalIgnoreCase);
            var key = (req.Key ?? string.Empty).Trim().ToLowerInvariant();
            if (key.Length == 0) return Results.BadRequest(new { error = "INVALID_KEY", message = "Domain oder Konto fehlt." });
            // Teamadmins dürfen nur Overrides für die eigenen Domains setzen.
            var allowedDomains = await AllowedDomainsForAdminAsync(admin, store, ct);
            if (allowedDomains is not null)
            {
                var domain = isAccount ? DomainOfAddress(key) : key;
                if (domain.Length == 0 || !allowedDomains.Contains(domain))
                    return Results.Json(new { error = "FORBIDDEN", message = "Nur eigene Domains und Konten." }, statusCode: StatusCodes.Status403Forbidden);
            }
            await policy.SetOverrideAsync(isAccount, key, new FileStorageOverrideDto(req.Enabled, req.QuotaMb, req.LegalHold, req.WebDavEnabled), ct);
            // The response lists overrides with the same domain filter, so a tenant admin never
            // sees other tenants' entries.
            return Results.Ok(new { overrides = OverridesDto(policy, allowedDomains) });
        });

        // Verbrauch je Speicherbereich (Systemadmin: alle, Teamadmin: eigene Org)
        group.MapGet("/usage", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // A server admin gets a null tenant filter and so sees every space; the ! relies on
            // RequireAdminAsync returning an admin whenever deny is null.
            Guid? tenant = admin!.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
            var spaces = await files.Store.ListSpacesAsync(tenant, ct: ct);
            var usage = await files.Store.ListUsageAsync(ct);
            var rows = new List<object>();
            long total = 0;
            foreach (var s in spaces)
            {
                // A space with no usage row counts as zero in every column instead of being
                // skipped.
                var u = usage.GetValueOrDefault(s.Id) ?? new FileSpaceUsageRow(s.Id, 0, 0, 0, 0, 0, 0);
                // Used bytes include trash and stored versions, not only live files. Example: 100
                // + 20 + 30 = 150, which also adds to the total.
                var used = u.FilesBytes + u.TrashBytes + u.VersionsBytes;
                total += used;
                rows.Add(new
                {
                    spaceId = s.Id,
                    kind = s.Kind == FileSpaceKind.Team ? "team" : "personal",
                    name = s.Name,
                    ownerAddress = s.Kind == FileSpaceKind.Personal ? s.Name : null,
                    usedBytes = used,
                    quotaBytes = await files.GetQuotaBytesAsync(s, ct),
                    fileCount = u.FileCount,
                    versionsBytes = u.VersionsBytes,
                    trashBytes = u.TrashBytes,
                });
            }
            return Results.Ok(new { totalUsedBytes = total, spaces = rows });
        });

        // ---- Teamordner ----

        group.MapGet("/team-folders", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            Guid? tenant = admin!.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
            var list = new List<object>();
            foreach (var s in await files.Store.ListSpacesAsync(tenant, FileSpaceKind.Team, ct))
            {
                // externe Dateisysteme erscheinen unter /external-mounts, nicht als Teamordner
                if (files.ExternalMounts?.TryGetMount(s.Id, out _) == true) continue;
                list.Add(await TeamDtoAsync(store, files, s, ct));
            }
            return Results.Ok(new { teams = list });
        });

        group.MapPost("/team-folders", async (HttpContext http, TeamFolderCreateDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // Systemadmin: Organisation per TenantId wählbar (leer = eigene)
            var tenantId = admin!.Role == AdminRole.ServerAdmin && req.TenantId is { } t && t != Guid.Empty
                ? t : admin.TenantId;
            try
            {
                // QuotaMb is converted to bytes, with null and negative values clamped to 0.
                // Examples: 5 gives 5,242,880, and -3 gives 0.
                var space = await files.CreateTeamSpaceAsync(
                    tenantId, req.Name, Math.Max(0L, req.QuotaMb ?? 0) * 1024L * 1024L, ct);
                return Results.Ok(new { team = await TeamDtoAsync(store, files, space, ct) });
            }
            catch (FileStorageException ex) { return Error(ex); }
        });

        group.MapPut("/team-folders/{id:guid}", async (HttpContext http, Guid id, TeamFolderUpdateDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var space = await files.Store.GetSpaceAsync(id, ct);
            // A missing space, a non-team space and another tenant's space all give the same 404,
            // so a tenant admin cannot tell them apart.
            if (space is null || space.Kind != FileSpaceKind.Team || (admin!.Role != AdminRole.ServerAdmin && space.TenantId != admin.TenantId))
                return Results.NotFound();
            try
            {
                // An omitted QuotaMb is passed as null; a given value is clamped to zero or more
                // and converted to bytes as on create.
                space = await files.UpdateTeamSpaceAsync(space, req.Name,
                    req.QuotaMb.HasValue ? Math.Max(0L, req.QuotaMb.Value) * 1024L * 1024L : null, ct);
                // Members are replaced only when the list is present; the name and quota update
                // above has already run, so a member error returns 400 after those changes.
                if (req.Members is not null)
                {
                    var ferr = await ReplaceSpaceMembersAsync(store, files, space.Id, space.TenantId, req.Members, ct);
                    if (ferr is not null) return ferr;
                }
                return Results.Ok(new { team = await TeamDtoAsync(store, files, space, ct) });
            }
            catch (FileStorageException ex) { return Error(ex); }
        });

        group.MapDelete("/team-folders/{id:guid}", async (HttpContext http, Guid id, int? force, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var space = await files.Store.GetSpaceAsync(id, ct);
            if (space is null || space.Kind != FileSpaceKind.Team || (admin!.Role != AdminRole.ServerAdmin && space.TenantId != admin.TenantId))
                return Results.NotFound();
            // force=1 is the only value passed on as true.
            try { await files.DeleteTeamSpaceAsync(space, force == 1, ct); return Results.NoContent(); }
            catch (FileStorageException ex) { return Error(ex); }
        });

        // ---- Externe Dateisysteme (Nextcloud, S3, FTP, WebDAV) ----

        group.MapGet("/external-mounts", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // Without an initialized mount service the list is simply empty, while create and test
            // report NOT_AVAILABLE.
            if (files.ExternalMounts is null) return Results.Ok(new { mounts = Array.Empty<object>() });
            Guid? tenant = admin!.Role == AdminRole.ServerAdmin ? null : admin.TenantId;
            var list = new List<object>();
            foreach (var m in files.ExternalMounts.ListMounts(tenant))
                list.Add(await ExternalMountDtoAsync(store, files, m, ct));
            return Results.Ok(new { mounts = list });
        });

        group.MapPost("/external-mounts", async (HttpContext http, ExternalMountAdminRequestDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            if (files.ExternalMounts is null) return Results.BadRequest(new { error = "NOT_AVAILABLE", message = "Externe Speicher sind nicht initialisiert." });
            // The tenant is chosen as for team folders: a server admin may target another tenant,
            // everyone else uses their own.
            var tenantId = admin!.Role == AdminRole.ServerAdmin && req.TenantId is { } t && t != Guid.Empty
                ? t : admin.TenantId;
            try
            {
                // tenantAdminSelfScope is true for any admin who is not a server admin, and
                // CreateMountAsync receives it.
                var created = await files.ExternalMounts.CreateMountAsync(tenantId, ToUpsertDto(req), ct,
                    tenantAdminSelfScope: !AdminRoles.IsServerAdmin(admin));
                if (req.Members is not null)
                {
                    var ferr = await ReplaceSpaceMembersAsync(store, files, created.SpaceId, created.TenantId, req.Members, ct);
                    if (ferr is not null) return ferr;
                }
                return Results.Ok(new { mount = await ExternalMountDtoAsync(store, files, created, ct) });
            }
            catch (FileStorageException ex) { return Error(ex); }
        });

        group.MapPut("/external-mounts/{id:guid}", async (HttpContext http, Guid id, ExternalMountAdminRequestDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            if (files.ExternalMounts is null)
                return Results.NotFound();
            // A mount ID is its space ID, so the route ID is looked up directly with TryGetMount;
            // a missing mount and another tenant's mount both give 404.
            if (!files.ExternalMounts.TryGetMount(id, out var existing))
                return Results.NotFound();
            if (admin!.Role != AdminRole.ServerAdmin && existing.TenantId != admin.TenantId)
                return Results.NotFound();
            try
            {
                var updated = await files.ExternalMounts.UpdateMountAsync(id, ToUpsertDto(req), ct,
                    tenantAdminSelfScope: !AdminRoles.IsServerAdmin(admin));
                if (req.Members is not null)
                {
                    var ferr = await ReplaceSpaceMembersAsync(store, files, updated.SpaceId, updated.TenantId, req.Members, ct);
                    if (ferr is not null) return ferr;
                }
                return Results.Ok(new { mount = await ExternalMountDtoAsync(store, files, updated, ct) });
            }
            catch (FileStorageException ex) { return Error(ex); }
        });

        group.MapDelete("/external-mounts/{id:guid}", async (HttpContext http, Guid id, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // The mount must exist and belong to the admin's tenant, unless the admin is a server
            // admin, before it is deleted.
            if (files.ExternalMounts is null || !files.ExternalMounts.TryGetMount(id, out var existing))
                return Results.NotFound();
            if (admin!.Role != AdminRole.ServerAdmin && existing.TenantId != admin.TenantId)
                return Results.NotFound();
            try
            {
                await files.ExternalMounts.DeleteMountAsync(id, ct);
                return Results.NoContent();
            }
            catch (FileStorageException ex) { return Error(ex); }
        });

        group.MapPost("/external-mounts/test", async (HttpContext http, ExternalMountTestRequestDto req, IMailStore store, WebAuthnAndStepUpService auth, FileStorageService files, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            if (files.ExternalMounts is null)
                return Results.BadRequest(new { error = "NOT_AVAILABLE", message = "Externe Speicher sind nicht initialisiert." });
            // The test builds an unsaved mount description with a default tenant, "Test" as the
            // fallback name and Enabled forced on; TestConnectionAsync receives it with the
            // optional space ID and the admin.
            var temp = new ExternalStorageMountUpsertDto(
                default,
                req.Name ?? "Test",
                req.Provider,
                req.Transport,
                Enabled: true,
                req.ReadOnly,
                req.AutoCreateRoot,
                req.LocalRootPath,
                req.EndpointUrl,
                req.RemoteSubPath,
                req.Username,
                req.Secret,
                req.BucketOrDriveId,
                req.Region,
                req.S3ForcePathStyle,
                req.UseOcsShareApi,
                req.AllowInsecureTls,
                null);
            var result = await files.ExternalMounts.TestConnectionAsync(temp, req.SpaceId, admin!, ct);
            return Results.Ok(result);
        });
    }

    /// <summary>
    /// Maps the admin request field by field onto the upsert DTO in constructor order, always
    /// passing null as the last argument.
    /// </summary>
    private static ExternalStorageMountUpsertDto ToUpsertDto(ExternalMountAdminRequestDto req) => new(
        req.TenantId,
        req.Name,
        req.Provider,
        req.Transport,
        req.Enabled,
        req.ReadOnly,
        req.AutoCreateRoot,
        req.LocalRootPath,
        req.EndpointUrl,
        req.RemoteSubPath,
        req.Username,
        req.Secret,
        req.BucketOrDriveId,
        req.Region,
        req.S3ForcePathStyle,
        req.UseOcsShareApi,
        req.AllowInsecureTls,
        null);

    /// <summary>
    /// Mitglieder eines Team- oder externen Speichers ersetzen.
    /// Benutzer & Gruppen werden innerhalb der eigenen Organisation aufgelöst, Domains & der
    /// Organisationsname nur, wenn zu ihr gehörig. Überspringt Einträge ohne Berechtigungen.
    /// </summary>
    private static async Task<IResult?> ReplaceSpaceMembersAsync(
        IMailStore store, FileStorageService files, Guid spaceId, Guid tenantId,
        List<TeamFolderMemberDto> memberDtos, CancellationToken ct)
    {
        // All entries are validated before anything is written: the first invalid one returns a
        // 400 result and ReplaceMembersAsync never runs, so the old membership stays intact.
        var members = new List<FileSpaceMember>();
        foreach (var member in memberDtos)
        {
            var rights = FileStorageService.RightsFromNames(member.Permissions);
            // An entry whose permission names parse to no rights is dropped instead of rejected.
            if (rights == FileRights.None) continue; // Einträge ohne Rechte überspringen
            var who = (member.Grantee ?? string.Empty).Trim().ToLowerInvariant();
            switch ((member.GranteeType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "user":
                    // A user grantee is resolved by bare address and must belong to the target
                    // tenant.
                    var u = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(who), ct);
                    if (u is null || u.TenantId != tenantId)
                        return Results.BadRequest(new { error = "GRANTEE_NOT_FOUND", message = $"Benutzer {who} nicht gefunden." });
                    members.Add(new FileSpaceMember(spaceId, FileSpaceMemberKind.Principal, u.Id, rights));
                    break;
                case "domain":
                    var domain = await store.GetDomainByNameAsync(who.TrimStart('@'), ct);
                    if (domain is null || domain.TenantId != tenantId)
                        return Results.BadRequest(new { error = "GRANTEE_NOT_FOUND", message = $"Domain {who} nicht gefunden." });
                    members.Add(new FileSpaceMember(spaceId, FileSpaceMemberKind.Domain, domain.Id, rights));
                    break;
                case "tenant":
                case "organization":
                    // A tenant member always refers to the space's own tenant, whatever grantee
                    // text was sent.
                    members.Add(new FileSpaceMember(spaceId, FileSpaceMemberKind.Tenant, tenantId, rights));
                    break;
                case "group":
                    var g = await store.GetPrincipalByAddressAsync(SharingService.BareAddress(who), ct);
                    if (g is null || g.TenantId != tenantId || g.Type != PrincipalType.DistributionList)
                        return Results.BadRequest(new { error = "GRANTEE_NOT_FOUND", message = $"Gruppe {who} nicht gefunden." });
                    // A group is stored as one Group member referring to the group itself, unlike
                    // folder sharing, which expands groups into user grants.
                    members.Add(new FileSpaceMember(spaceId, FileSpaceMemberKind.Group, g.Id, rights));
                    break;
                default:
                    return Results.BadRequest(new { error = "INVALID_GRANTEE", message = "Unbekannter Empfängertyp (user, domain, tenant, group)." });
            }
        }
        // Null signals success; callers return any non-null result directly as the HTTP response.
        await files.Store.ReplaceMembersAsync(spaceId, members, ct);
        return null;
    }

    /// <summary>
    /// Domains, die der Admin verantworten kann: bei Systemadmin null (alle), sonst die
    /// Domains der eigenen Organisation.
    /// </summary>
    private static async Task<HashSet<string>?> AllowedDomainsForAdminAsync(Principal admin, IMailStore store, CancellationToken ct)
    {
        // Null means no domain restriction; every caller treats it as "all domains".
        if (admin.Role == AdminRole.ServerAdmin) return null;
        var domains = await store.ListDomainsAsync(admin.TenantId, ct);
        // Names are lowercased and compared case-insensitively, matching the lowercased keys
        // checked against this set.
        return domains.Select(d => d.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static string DomainOfAddress(string email)
    {
        var at = email.LastIndexOf('@');
        return at <= 0 || at >= email.Length - 1 ? string.Empty : email[(at + 1)..];
    }

    /// <summary>
    /// Global settings plus filtered overrides; a null BlockedExtensions list is sent as an empty
    /// array.
    /// </summary>
    private static object SettingsDto(FileStoragePolicyService policy, HashSet<string>? allowedDomains)
    {
        var s = policy.Settings;
        return new
        {
            settings = new
            {
                s.Enabled, s.WebDavEnabled, s.DefaultQuotaMb, s.MaxUploadMb, s.VersionsKept, s.TrashRetentionDays,
                s.FilterAppleDouble, s.ScanWithClamAv, blockedExtensions = s.BlockedExtensions ?? []
            },
            overrides = OverridesDto(policy, allowedDomains),
        };
    }

    /// <summary>
    /// Listet die Overrides. Mit gesetzter <paramref name="allowedDomains"/> (Teamadmin) nur
    /// die innerhalb der eigenen Domains; Systemadmin sieht alle.
    /// </summary>
    private static object OverridesDto(FileStoragePolicyService policy, HashSet<string>? allowedDomains) => new
    {
        domains = policy.DomainOverrides
            .Where(k => allowedDomains is null || allowedDomains.Contains(k.Key))
            .ToDictionary(k => k.Key, k => (object)new { k.Value.Enabled, k.Value.QuotaMb, k.Value.LegalHold, k.Value.WebDavEnabled }),
        accounts = policy.AccountOverrides
            .Where(k => allowedDomains is null || allowedDomains.Contains(DomainOfAddress(k.Key)))
            .ToDictionary(k => k.Key, k => (object)new { k.Value.Enabled, k.Value.QuotaMb, k.Value.LegalHold, k.Value.WebDavEnabled }),
    };

    /// <summary>Mitgliederliste eines Dateibereichs für die Admin-UI (inkl. Rechte).</summary>
    private static async Task<List<object>> ListSpaceMemberDtosAsync(IMailStore store, FileStorageService files, Guid spaceId, CancellationToken ct)
    {
        // A principal or domain that no longer resolves is shown by its raw GUID with "?" as the
        // display; any other member kind is shown as the whole organization. Rights are normalized
        // before being turned into names.
        var members = new List<object>();
        foreach (var m in await files.Store.ListMembersAsync(spaceId, ct))
        {
            string kind, name, display;
            switch (m.Kind)
            {
                case FileSpaceMemberKind.Principal:
                case FileSpaceMemberKind.Group:
                    var p = await store.GetPrincipalByIdAsync(m.GranteeId, ct);
                    kind = m.Kind == FileSpaceMemberKind.Group ? "group" : "user";
                    (name, display) = p is null ? (m.GranteeId.ToString(), "?") : (p.Name.ToLowerInvariant(), SharingService.DisplayNameOf(p));
                    break;
                case FileSpaceMemberKind.Domain:
                    var domain = await store.GetDomainByIdAsync(m.GranteeId, ct);
                    kind = "domain";
                    (name, display) = domain is null ? (m.GranteeId.ToString(), "?") : (domain.Name, domain.Name);
                    break;
                default:
                    (kind, name, display) = ("tenant", string.Empty, "Gesamte Organisation");
                    break;
            }
            members.Add(new
            {
                kind,
                grantee = name,
                display,
                permissions = FileStorageService.RightsNames(FileStorageService.NormalizeRights(m.Rights)),
            });
        }
        return members;
    }

    /// <summary>Resolves email addresses for created_by / modified_by principal ids (cached per call).</summary>
    private sealed class PrincipalNames(IMailStore store)
    {
        /// <summary>
        /// Null results are cached too, so a deleted principal is looked up only once per request.
        /// </summary>
        private readonly Dictionary<Guid, string?> _cache = [];

        public async Task<string?> NameOfAsync(Guid? id, CancellationToken ct)
        {
            // A missing ID yields null without any store call.
            if (id is not { } g) return null;
            if (_cache.TryGetValue(g, out var cached)) return cached;
            var principal = await store.GetPrincipalByIdAsync(g, ct);
            // The assignment stores and returns the lowercased name in one step.
            return _cache[g] = principal?.Name.ToLowerInvariant();
        }
    }

    /// <summary>DTO eines Teamordners mit Mitgliedern und Verbrauch.</summary>
    private static async Task<object> TeamDtoAsync(IMailStore store, FileStorageService files, FileSpace s, CancellationToken ct)
    {
        var members = await ListSpaceMemberDtosAsync(store, files, s.Id, ct);
        var usage = await files.GetUsageAsync(s.Id, ct);
        // quotaMb uses integer division, so partial megabytes are truncated: 1,572,864 bytes shows
        // as 1.
        return new
        {
            id = s.Id,
            tenantId = s.TenantId,
            name = s.Name,
            quotaMb = s.QuotaBytes / (1024L * 1024L),
            usedBytes = usage.UsedBytes,
            members,
        };
    }

    /// <summary>DTO eines externen Dateisystems (das Geheimnis selbst wird nie ausgeliefert).</summary>
    private static async Task<object> ExternalMountDtoAsync(IMailStore store, FileStorageService files, ExternalStorageMount m, CancellationToken ct)
    {
        // The mount's space ID is exposed as its id, the same ID the PUT and DELETE routes expect.
        // The secret itself is never sent, only hasSecret.
        var members = await ListSpaceMemberDtosAsync(store, files, m.SpaceId, ct);
        return new
        {
            id = m.SpaceId,
            tenantId = m.TenantId,
            name = m.Name,
            provider = m.Provider.ToString(),
            providerBadge = ExternalStorageMountService.ProviderBadge(m.Provider),
            transport = m.Transport.ToString(),
            transportLabel = ExternalStorageMountService.TransportLabel(m.Transport),
            enabled = m.Enabled,
            readOnly = m.ReadOnly,
            autoCreateRoot = m.AutoCreateRoot,
            localRootPath = m.LocalRootPath,
            endpointUrl = m.EndpointUrl,
            remoteSubPath = m.RemoteSubPath,
            username = m.Username,
            hasSecret = !string.IsNullOrEmpty(m.SecretProtected),
            bucketOrDriveId = m.BucketOrDriveId,
            region = m.Region,
            s3ForcePathStyle = m.S3ForcePathStyle,
            useOcsShareApi = m.UseOcsShareApi,
            allowInsecureTls = m.AllowInsecureTls,
            createdAtUtc = m.CreatedAtUtc,
            members,
        };
    }

    /// <summary>
    /// Authentifiziert wie die Mail-API, begrenzt die Anfragerate und liefert den
    /// fachlichen FileStorageException-Code als JSON-Fehler aus.
    /// </summary>
    private static async Task<IResult> Run(HttpContext http, Func<Principal, FileStorageService, Task<IResult>> action)
    {
        // Authentication uses the same helper as the mail API; the second tuple value is ignored.
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        var auth = http.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
        var (actor, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, http.RequestAborted);
        if (actor is null) return Results.Unauthorized();
        var limiter = http.RequestServices.GetRequiredService<FileRequestRateLimiter>();
        // The rate limit is keyed per principal as "p:" plus the ID in "N" format, so all of a
        // user's sessions share one bucket.
        if (!limiter.TryAcquire($"p:{actor.Id.ToString("N")}"))
            return Results.Json(new { error = "RATE_LIMITED", message = "Zu viele Anfragen. Bitte kurz warten." }, statusCode: StatusCodes.Status429TooManyRequests);
        var files = http.RequestServices.GetRequiredService<FileStorageService>();
        try
        {
            return await action(actor, files);
        }
        catch (FileStorageException ex)
        {
            // Once a handler has started writing, for example a download, the status and headers
            // can no longer change, so the error JSON is dropped.
            if (http.Response.HasStarted) return Results.Empty;
            return Error(ex);
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Results.Json(new { error = "TOO_LARGE", message = "Die Datei überschreitet die maximale Uploadgröße." },
                statusCode: StatusCodes.Status413PayloadTooLarge);
        }
    }

    /// <summary>
    /// Malware gets 422; every other code takes the status WebDavFileEndpoints.StatusOf gives it.
    /// </summary>
    private static IResult Error(FileStorageException ex)
    {
        // Malware wird als 422 gemeldet.
        var status = ex.Code == FileErrorCode.Malware ? StatusCodes.Status422UnprocessableEntity
            : WebDavFileEndpoints.StatusOf(ex.Code);
        return Results.Json(new { error = ErrorName(ex.Code), message = ex.Message }, statusCode: status);
    }

    /// <summary>
    /// Inserts "_" at each lower-to-upper case boundary and uppercases the result. Examples:
    /// NotFound gives NOT_FOUND and TooLarge gives TOO_LARGE, while Malware is mapped to
    /// MALWARE_DETECTED instead.
    /// </summary>
    private static string ErrorName(FileErrorCode code)
        => code == FileErrorCode.Malware ? "MALWARE_DETECTED"
        : SnakeRegex().Replace(code.ToString(), "$1_$2").ToUpperInvariant();

    [GeneratedRegex("([a-z])([A-Z])")]
    private static partial Regex SnakeRegex();

    /// <summary>
    /// Labels the request as coming from the web client with the remote IP, which is null when
    /// unknown.
    /// </summary>
    private static FileRequestContext Ctx(HttpContext http, Principal actor)
        => new(actor, "Webmail", http.Connection.RemoteIpAddress?.ToString());

    /// <summary>
    /// The same core fields as a listing row, without modifiedByName, sharedPersonal or locked.
    /// </summary>
    private static object ItemDto(FileNode n) => new
    {
        id = n.Id, name = n.Name, path = n.Path, isFolder = n.IsFolder, size = n.Size,
        contentType = n.ContentType, modifiedAtUtc = n.ModifiedAtUtc, createdAtUtc = n.CreatedAtUtc, eTag = n.ETag,
    };

    private static object UsageDto(FileUsage u) => new
    {
        usedBytes = u.UsedBytes, quotaBytes = u.QuotaBytes, filesBytes = u.FilesBytes,
        versionsBytes = u.VersionsBytes, trashBytes = u.TrashBytes, fileCount = u.FileCount,
    };

    /// <summary>
    /// Maps each file right to its share permission: Admin becomes Manage, and any other FileRights
    /// bits are dropped. Example: Read|Write|Admin gives Read|Write|Manage. GrantDtosAsync maps
    /// back with MapShare.
    /// </summary>
    private static Evribex.Core.Domain.SharePermissions ToSharePermissions(FileRights r)
    {
        var p = SharePermissions.None;
        if (r.HasFlag(FileRights.Read)) p |= SharePermissions.Read;
        if (r.HasFlag(FileRights.Write)) p |= SharePermissions.Write;
        if (r.HasFlag(FileRights.Delete)) p |= SharePermissions.Delete;
        if (r.HasFlag(FileRights.Admin)) p |= SharePermissions.Manage;
        return p;
    }

    /// <summary>Eigentümer + Ressourcen-Schlüssel eines Ordner-Freigabeziels.</summary>
    private static async Task<(Guid ownerId, string resourceId)> ShareTargetAsync(
        HttpContext http, Principal actor, FileStorageService files, Guid spaceId, string? path)
    {
        // Only personal spaces with an owner qualify; team spaces are shared through their
        // membership in the admin API.
        var space = await files.Store.GetSpaceAsync(spaceId, http.RequestAborted)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Dateibereich wurde nicht gefunden.");
        if (space.Kind != FileSpaceKind.Personal || space.OwnerPrincipalId is not { } ownerId)
            throw new FileStorageException(FileErrorCode.BadRequest, "Teamordner werden in der Administration freigegeben.");
        // Freigeben verlangt das Recht "Verwalten".
        var rights = await files.GetRightsAsync(actor, spaceId, path ?? "/", http.RequestAborted);
        if (!rights.HasFlag(FileRights.Admin))
            throw new FileStorageException(FileErrorCode.Forbidden, "Keine Berechtigung, diesen Ordner freizugeben.");
        var node = await files.GetNodeAsync(actor, spaceId, path ?? "/", http.RequestAborted)
            ?? throw new FileStorageException(FileErrorCode.NotFound, "Der Ordner wurde nicht gefunden.");
        if (!node.IsFolder)
            throw new FileStorageException(FileErrorCode.BadRequest, "Nur Ordner können freigegeben werden; für Dateien gibt es den Link.");
        // The space root is keyed "*", any other folder by its ID in "N" format, matching the keys
        // /list compares against.
        return (ownerId, node.Id == spaceId ? "*" : node.Id.ToString("N"));
    }

    /// <summary>Freigaben als DTOs (Empfängertyp, -name, Anzeige und Rechte).</summary>
    private static async Task<List<object>> GrantDtosAsync(HttpContext http, IReadOnlyList<Evribex.Core.Domain.ShareGrant> grants)
    {
        // User and Domain grantees are resolved by ID, showing the raw GUID and "?" when they no
        // longer exist; every other kind is shown as the whole organization. The PUT /shares
        // handler only creates User, Domain and Tenant grants.
        var store = http.RequestServices.GetRequiredService<IMailStore>();
        var list = new List<object>();
        foreach (var gr in grants)
        {
            string gtype, gname, gdisplay;
            switch (gr.GranteeKind)
            {
                case ShareGranteeKind.User:
                    {
                        var u = await store.GetPrincipalByIdAsync(gr.GranteeId, http.RequestAborted);
                        (gtype, gname, gdisplay) = u is null ? ("user", gr.GranteeId.ToString(), "?") : ("user", u.Name.ToLowerInvariant(), SharingService.DisplayNameOf(u));
                        break;
                    }
                case ShareGranteeKind.Domain:
                    {
                        var d = await store.GetDomainByIdAsync(gr.GranteeId, http.RequestAborted);
                        (gtype, gname, gdisplay) = d is null ? ("domain", gr.GranteeId.ToString(), "?") : ("domain", d.Name, d.Name);
                        break;
                    }
                default:
                    (gtype, gname, gdisplay) = ("tenant", string.Empty, "Gesamte Organisation");
                    break;
            }
            list.Add(new
            {
                id = gr.Id, granteeType = gtype, grantee = gname, display = gdisplay,
                permissions = FileStorageService.RightsNames(FileStorageService.MapShare(gr.Permissions)),
            });
        }
        return list;
    }

    /// <summary>
    /// Walks depth-first and appends only files. The cap is checked before visiting each child, so
    /// the walk stops with TooLarge once more than 500 files have been collected and another child
    /// remains; empty folders add nothing.
    /// </summary>
    private static async Task CollectFilesAsync(FileStorageService files, Principal actor, Guid space, Evribex.Core.Domain.FileNode node, List<Evribex.Core.Domain.FileNode> into, CancellationToken ct)
    {
        if (!node.IsFolder) { into.Add(node); return; }
        var children = await files.ListChildrenAsync(actor, space, node.Path, ct);
        foreach (var c in children)
        {
            if (into.Count > 500)
                throw new FileStorageException(FileErrorCode.TooLarge, "Zu viele Dateien für einen Link.");
            await CollectFilesAsync(files, actor, space, c, into, ct);
        }
    }
}
