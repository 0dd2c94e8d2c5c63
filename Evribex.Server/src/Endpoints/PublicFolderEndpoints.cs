/*
 * Serves public folders over HTTP in two route groups: one for signed-in users (listing visible
 * folders with their rights and counters, posting a plain-text message into a folder's mailbox,
 * creating subfolders) and one for administrators (listing, creating, updating and deleting
 * folders). Every handler authenticates the caller first and then checks that the folder belongs
 * to the caller's tenant before calling PublicFolderService. A post is built as a MIME message,
 * written to the blob store, and then stored and indexed by the delivery pipeline under the
 * tenant's shared store principal. ParseRole turns role strings from requests into
 * PublicFolderRole values for the admin handlers.
 */
using Evribex.Server.Auth;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using MimeKit;
using MimeKit.Utils;
using WebAuthnAndStepUpService = Evribex.Security.Auth.WebAuthnAndStepUpService;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Public folders: /api/mail/public-folders. Results carry <c>path</c>
/// (hierarchy), <c>role</c>, <c>mailboxId</c>, <c>my*</c> rights and
/// counters. Folder management lives under /api/admin/public-folders.
/// </summary>
public static class PublicFolderEndpoints
{
    /// <summary>
    /// Extension method that registers every route of both groups on the given route builder.
    /// </summary>
    public static void MapPublicFolderEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/mail/public-folders");
        g.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                            PublicFolderService pf, CancellationToken ct) =>
        {
            // Only the principal is used here; when it is null the handler answers 401.
            var (p, err) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Yields pairs of folder and the caller's role on it; that role alone determines the
            // my* flags below.
            var visible = await pf.ListVisibleAsync(p, ct);
            // The store id is nullable, as the post handler's fallback to Guid.Empty shows, and is
            // returned once for the whole list.
            var storeId = pf.StoreIdOf(p.TenantId);
            var outF = new List<object>();
            foreach (var (f, role) in visible)
            {
                var rights = PublicFolderService.RightsOf(role);
                // The mailbox is looked up only for folders that have a MailboxId, so folders
                // without one report zero messages and unread.
                var box = f.MailboxId is { } mb ? await store.GetMailboxByIdAsync(mb, ct) : null;
                // Counters are reported as 0 unless the role grants Read, even when the mailbox
                // holds messages.
                outF.Add(new
                {
                    id = f.Id, parentId = f.ParentId, name = f.Name, path = pf.PathOf(f), type = f.Type,
                    mailboxId = f.MailboxId, davSlug = f.DavSlug, role = role.ToString(),
                    myCanRead = rights.HasFlag(SharePermissions.Read),
                    myCanWrite = rights.HasFlag(SharePermissions.Write),
                    myCanManage = rights.HasFlag(SharePermissions.Manage),
                    myCanCreate = PublicFolderService.CanCreateSubfolders(role),
                    messages = rights.HasFlag(SharePermissions.Read) ? box?.MessageCount ?? 0 : 0,
                    unread = rights.HasFlag(SharePermissions.Read) ? box?.UnseenCount ?? 0 : 0,
                    mailAddress = f.MailAddress,
                });
            }
            return Results.Ok(new { storeId, folders = outF });
        });

        g.MapPost("/{id:guid}/post", async (Guid id, PublicFolderPostDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, PublicFolderService pf,
            MailDeliveryPipeline pipeline, IBlobStore blobs, CancellationToken ct) =>
        {
            var (p, err) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var folder = pf.GetFolder(id);
            // A missing folder, a folder of another tenant, and a folder without a mailbox all
            // give the same 404.
            if (folder is null || folder.TenantId != p.TenantId || folder.MailboxId is null) return Results.NotFound();
            // Write access is checked on the folder's mailbox as a Mailbox share resource, keyed
            // by the tenant's store id (Guid.Empty if none) and the mailbox id in "D" form, with
            // hyphens and no braces.
            var perms = await pf.GetPermissionsAsync(p, pf.StoreIdOf(folder.TenantId) ?? Guid.Empty,
                ShareResourceKind.Mailbox, folder.MailboxId.Value.ToString("D"), ct);
            if (!perms.HasFlag(SharePermissions.Write))
                return Results.Json(new ErrorDto("FORBIDDEN", "Keine Berechtigung, in diesem Ordner zu veröffentlichen."), statusCode: 403);
            // A subject of only whitespace is rejected; a null body later becomes empty text
            // instead.
            if (string.IsNullOrWhiteSpace(req.Subject))
                return Results.BadRequest(new ErrorDto("MISSING_SUBJECT", "Bitte einen Betreff angeben."));

            // The posting is stored as the tenant's shared store principal.
            var storeUser = await pf.EnsureStoreAsync(folder.TenantId, ct);
            var box = await store.GetMailboxByIdAsync(folder.MailboxId.Value, ct);
            if (box is null) return Results.NotFound();
            var mime = new MimeMessage();
            // The sender is the caller, with the display name from SharingService and the
            // principal's Name as the address.
            mime.From.Add(new MailboxAddress(SharingService.DisplayNameOf(p), p.Name));
            mime.Subject = req.Subject.Trim();
            mime.Date = DateTimeOffset.UtcNow;
            mime.MessageId = MimeUtils.GenerateMessageId(p.Name.Contains('@') ? p.Name[(p.Name.IndexOf('@') + 1)..] : "localhost");
            // Marks the item with the IPM.Post message class so clients can show it as a post.
            mime.Headers.Add("X-MS-Exchange-Organization-MessageClass", "IPM.Post");
            mime.Body = new TextPart("plain") { Text = req.Body ?? string.Empty };

            using var rawStream = new MemoryStream();
            // CRLF line endings are written so the stored bytes use the line format of RFC 5322.
            await mime.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, rawStream, ct);
            var raw = rawStream.ToArray();
            // The blob is written from a new stream over the byte array, which starts at position
            // 0, and the same array is passed to the pipeline.
            var blob = await blobs.PutAsync(new MemoryStream(raw), null, ct);
            // The message is stored as storeUser, not as the caller, so it belongs to the tenant's
            // shared store.
            var meta = await pipeline.StoreAndIndexIntoMailboxAsync(storeUser, box, mime, raw, blob, default, Array.Empty<string>(), null, ct);
            return Results.Ok(new { id = meta.Id });
        });

        g.MapPost("", async (PublicFolderCreateDto req, HttpContext http, IMailStore store,
                             WebAuthnAndStepUpService auth, PublicFolderService pf, CancellationToken ct) =>
        {
            var (p, err) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A request without ParentId gets 404, so this route cannot create top-level folders.
            if (req.ParentId is not { } parentId) return Results.NotFound();
            var parent = pf.GetFolder(parentId);
            if (parent is null || parent.TenantId != p.TenantId) return Results.NotFound();
            // The caller's role on the parent, not on the new folder, decides whether creation is
            // allowed.
            var role = await pf.GetRoleAsync(p, parent, ct);
            if (!PublicFolderService.CanCreateSubfolders(role))
                return Results.Json(new ErrorDto("FORBIDDEN", "Keine Berechtigung, hier Unterordner anzulegen."), statusCode: 403);
            // When no type is given the child takes the parent's type, and it always takes the
            // parent's default role.
            var r = await pf.CreateAsync(p.TenantId, parentId, req.Name, req.Type ?? parent.Type, parent.DefaultRole, ct);
            if (!r.Ok) return Results.BadRequest(new ErrorDto(r.Error!, r.Message));
            // The creator owns the new subfolder in addition to the parent's grants.
            await pf.UpdateAsync(r.Folder!.Id, null, null, false, null,
                [.. parent.Permissions, new PublicFolderPermission { PrincipalId = p.Id, Role = PublicFolderRole.Owner }],
                null, false, null, ct);
            // Returns only the id of the new folder.
            return Results.Ok(new { id = r.Folder.Id });
        });

        // Folder management (admin, scoped to the admin's tenant).
        var admin = app.MapGroup("/api/admin/public-folders");
        admin.MapGet("", async (Guid? tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                                PublicFolderService pf, CancellationToken ct) =>
        {
            // Any error result from the admin check is returned as it is.
            var (p, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            // The tenantId query value is used only when the caller's role is ServerAdmin; any
            // other admin is held to their own tenant.
            var tid = p!.Role == AdminRole.ServerAdmin && tenantId.HasValue ? tenantId.Value : p.TenantId;
            var list = new List<object>();
            foreach (var f in pf.ListFolders(tid))
            {
                var perms = new List<object>();
                foreach (var perm in f.Permissions)
                {
                    // Each grant costs one principal lookup; a grant whose principal is not found
                    // shows its id as the grantee.
                    var pr = await store.GetPrincipalByIdAsync(perm.PrincipalId, ct);
                    perms.Add(new { principalId = perm.PrincipalId, grantee = pr?.Name ?? perm.PrincipalId.ToString(), role = perm.Role.ToString() });
                }
                var box = f.MailboxId is { } mb ? await store.GetMailboxByIdAsync(mb, ct) : null;
                // Size and message count come from the folder's mailbox and are 0 when it has
                // none.
                list.Add(new { id = f.Id, parentId = f.ParentId, name = f.Name, path = pf.PathOf(f), type = f.Type, mailboxId = f.MailboxId, davSlug = f.DavSlug, defaultRole = f.DefaultRole.ToString(), permissions = perms, mailAddress = f.MailAddress, quotaBytes = f.QuotaBytes, sizeBytes = box?.TotalBytes ?? 0L, messageCount = box?.MessageCount ?? 0 });
            }
            return Results.Ok(new { tenantId = tid, storeId = pf.StoreIdOf(tid), folders = list });
        });
        admin.MapPost("", async (PublicFolderCreateDto req, Guid? tenantId, HttpContext http, IMailStore store,
                                   WebAuthnAndStepUpService auth, PublicFolderService pf, CancellationToken ct) =>
        {
            var (p, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            var tid = p!.Role == AdminRole.ServerAdmin && tenantId.HasValue ? tenantId.Value : p.TenantId;
            // A missing or unparsable default role falls back to Reviewer, and a missing type
            // falls back to "mail".
            var role = PublicFolderEndpoints.ParseRole(req.DefaultRole) ?? PublicFolderRole.Reviewer;
            // Unlike the user route, ParentId may be null here.
            var r = await pf.CreateAsync(tid, req.ParentId, req.Name, req.Type ?? "mail", role, ct);
            return r.Ok ? Results.Ok(r.Folder) : Results.BadRequest(new ErrorDto(r.Error!, r.Message));
        });
        admin.MapPut("/{id:guid}", async (Guid id, PublicFolderUpdateDto req, HttpContext http, IMailStore store,
                                            WebAuthnAndStepUpService auth, PublicFolderService pf, CancellationToken ct) =>
        {
            var (p, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            var folder = pf.GetFolder(id);
            // A ServerAdmin may edit folders of any tenant; other admins see folders outside their
            // tenant as missing.
            if (folder is null || (p!.Role != AdminRole.ServerAdmin && folder.TenantId != p.TenantId)) return Results.NotFound();
            // perms stays null when the request carries no Permissions, and that null is passed on
            // to UpdateAsync.
            List<PublicFolderPermission>? perms = null;
            if (req.Permissions is not null)
            {
                perms = new List<PublicFolderPermission>();
                foreach (var d in req.Permissions)
                {
                    // Grantees are addressed, not guid-matched: resolve the
                    // typed address to a principal in the folder's tenant;
                    // unknown grantees are rejected instead of storing a grant
                    // on a name.
                    var grantee = await store.GetPrincipalByAddressAsync((d.Grantee ?? string.Empty).Trim().ToLowerInvariant(), ct);
                    // The first grantee that is unknown, in another tenant, or not a user,
                    // distribution list or shared mailbox rejects the whole request before
                    // UpdateAsync runs.
                    if (grantee is null || grantee.TenantId != folder.TenantId ||
                        grantee.Type is not (PrincipalType.User or PrincipalType.DistributionList or PrincipalType.SharedMailbox))
                        return Results.BadRequest(new ErrorDto("UNKNOWN_GRANTEE", $"Unbekannter Benutzer oder Gruppe: {d.Grantee}"));
                    var pr = PublicFolderEndpoints.ParseRole(d.Role);
                    if (pr is null) return Results.BadRequest(new ErrorDto("INVALID_ROLE", $"Unbekannte Rolle: {d.Role}"));
                    perms.Add(new PublicFolderPermission { PrincipalId = grantee.Id, Role = pr.Value });
                }
            }
            // A null ParentId is passed along with the flag true; a null MailAddress becomes an
            // empty string.
            var r = await pf.UpdateAsync(id, req.Name, req.ParentId, req.ParentId is null, PublicFolderEndpoints.ParseRole(req.DefaultRole), perms, req.QuotaBytes, true, req.MailAddress ?? string.Empty, ct);
            return r.Ok ? Results.Ok(r.Folder) : Results.BadRequest(new ErrorDto(r.Error!, r.Message));
        });
        admin.MapDelete("/{id:guid}", async (Guid id, HttpContext http, IMailStore store,
                                               WebAuthnAndStepUpService auth, PublicFolderService pf, CancellationToken ct) =>
        {
            var (p, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            var folder = pf.GetFolder(id);
            // The same tenant scoping as the update route applies before deleting.
            if (folder is null || (p!.Role != AdminRole.ServerAdmin && folder.TenantId != p.TenantId)) return Results.NotFound();
            var r = await pf.DeleteAsync(id, ct);
            return r.Ok ? Results.Ok(new { deleted = true }) : Results.BadRequest(new ErrorDto(r.Error!, r.Message));
        });
    }

    /// <summary>
    /// Spaces are removed and case is ignored, so "owner" gives Owner; IsDefined turns a numeric
    /// string with no matching member into null, as it does null or empty input.
    /// </summary>
    internal static PublicFolderRole? ParseRole(string? role) =>
        Enum.TryParse<PublicFolderRole>((role ?? string.Empty).Replace(" ", string.Empty), true, out var r) && Enum.IsDefined(r)
            ? r : null;
}
