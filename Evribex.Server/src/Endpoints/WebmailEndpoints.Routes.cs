/*
 * Defines the webmail HTTP API under /api/mail: folder listing and management, message lists,
 * reading, raw and evidence downloads, attachment second-look, flags, moves, deletes, the bin,
 * search, sending and drafts, and per-user settings, rules and alias addresses. Each handler
 * registered here first resolves the calling principal through HttpAuthHelper and answers 401 when
 * there is none. Access to another principal's mailbox goes through MailboxAccessGuard.DenyAsync
 * with the SharePermissions the action needs, and a non-null result from it is returned to the
 * client unchanged. Writes go to IMailStore first, and events or Sieve recompilation follow. Other
 * partial members add more routes to this group and to the root builder.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MimeKit;
using Microsoft.AspNetCore.Http.HttpResults;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Domain;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Notes;
using Evribex.Security.Auth;
using Evribex.Security.Spam;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Localization;
using Evribex.Sieve;
using Evribex.Sieve.Models;
using Evribex.Storage.Caching;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

public static partial class WebmailEndpoints
{
    /// <summary>
    /// Every route below is registered on the group, so each relative path resolves under
    /// /api/mail. Two further extension calls add routes defined elsewhere in this class: the
    /// message-list call attaches its routes to the same group, and the final draft call attaches
    /// its routes to the root builder, not to the group.
    /// </summary>
    public static void MapWebmailEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/mail");

        // GET /folders
        group.MapGet("/folders",
            async (HttpContext http, IMailStore store, IMapiStore mapi, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            // The second tuple element is ignored in every handler here. A null principal means
            // the request carries no usable session, and the handler answers 401 before it touches
            // the store.
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // Creating the default mailboxes before the listing means a first-time user gets the
            // standard folders in this same response rather than an empty list.
            await store.EnsureDefaultMailboxesAsync(p.Id, ct);
            var folders = await store.ListMailboxesAsync(p.Id, ct);
            // This returns the ids of folders that Outlook synchronization owns through MAPI. They
            // are removed from the list below, together with the internal notes mirror and any
            // folder whose name starts with "__deleted_" (compared case-insensitively).
            var outlookSync = await OutlookSyncFolders.MailboxIdsAsync(mapi, p.Id, folders, ct);
            // Each special-use role has a fixed rank, from Inbox at 0 to Trash at 5, and all other
            // folders share rank 6. A case-insensitive name sort then orders folders with equal
            // rank. For example, custom folders "b" and "A" plus Junk come out as Junk, A, b. The
            // projection keeps only list fields and sends SpecialUse as its enum name.
            return Results.Ok(folders
                .Where(f => !AppleImapNotesBridge.IsInternalNotesMirrorMailbox(f)
                    && !f.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase)
                    && !outlookSync.Contains(f.Id))   // MAPI owns the Outlook system roots in webmail too
                .OrderBy(f => f.SpecialUse switch
                {
                    SpecialUseFolder.Inbox => 0,
                    SpecialUseFolder.Sent => 1,
                    SpecialUseFolder.Drafts => 2,
                    SpecialUseFolder.Archive => 3,
                    SpecialUseFolder.Junk => 4,
                    SpecialUseFolder.Trash => 5,
                    _ => 6
                })
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .Select(f => new
                {
                    f.Id,
                    f.ParentId,
                    f.Name,
                    SpecialUse = f.SpecialUse.ToString(),
                    f.MessageCount,
                    f.UnseenCount,
                    f.TotalBytes
                }));
        });

        // POST /folders
        group.MapPost("/folders",
            async (CreateFolderRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
                SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Names that are empty or only whitespace are rejected. The stored name is trimmed
            // later, so "  Projects " is saved as "Projects".
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { Error = "Folder name required." });

            // Create a folder in another mailbox (shared-mailbox delegate).
            var folderOwner = req.OwnerId ?? p.Id;
            // parentId may be cleared below, and folderOwner may be switched to the parent's
            // owner. Together these two values decide which mailbox the new folder lands in and
            // where it sits in that mailbox.
            var parentId = req.ParentId;
            if (req.ParentId.HasValue)
            {
                var parent = await store.GetMailboxByIdAsync(req.ParentId.Value, ct);
                // Adoption needs three things: the parent exists, it belongs to someone other than
                // the caller, and the request either named no owner or named exactly that parent's
                // owner. Example: caller A sends the ParentId of a folder in B's mailbox with no
                // OwnerId. After the write check passes, folderOwner becomes B.
                if (parent is not null && parent.PrincipalId != p.Id
                    && (req.OwnerId is null || req.OwnerId == parent.PrincipalId))
                {
                    // Nested under a folder of ANOTHER mailbox: adopt that mailbox as the owner
                    // target IMMEDIATELY, so the management check below authorizes against the real
                    // target.
                    var owner = await store.GetPrincipalByIdAsync(parent.PrincipalId, ct);
                    // A missing owner, a deleted owner and an owner in another tenant all get the
                    // same 404. The client therefore cannot tell these cases apart from each
                    // other.
                    if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != p.TenantId)
                        return Results.NotFound();
                    // Distribution-list principals carry public folders. Creating folders in them
                    // is refused with 403, and the message names the dedicated routes instead.
                    if (owner.Type == PrincipalType.DistributionList)
                        return Results.Json(new { Error = "FORBIDDEN", Message = "Public folders are managed via /api/mail/public-folders or /api/admin/public-folders." }, statusCode: StatusCodes.Status403Forbidden);
                    // Write permission is checked on the parent folder itself, not on the mailbox
                    // root. A grant on one shared folder is therefore enough to create subfolders
                    // under it.
                    var deniedParent = await MailboxAccessGuard.DenyAsync(sharing, store, p, parent.PrincipalId, parent.Id,
                        SharePermissions.Write, ct);
                    if (deniedParent is not null) return deniedParent;
                    folderOwner = parent.PrincipalId;
                }
                else if (parent is null || parent.PrincipalId != folderOwner)
                {
                    // If the parent is unknown or lives in a different mailbox from the target
                    // owner, the folder is created at the root of folderOwner's mailbox instead of
                    // failing. Example: OwnerId=B with a ParentId from C's mailbox skips the
                    // adoption branch, because C differs from B, and creates a root folder in B.
                    parentId = null;
                }
            }

            // Shared target: management needs write access on that mailbox.
            if (folderOwner != p.Id)
            {
                // This block runs for every foreign target, including one adopted through the
                // parent above. Owner existence, deletion state and tenant are checked again
                // against the final folderOwner.
                var owner = await store.GetPrincipalByIdAsync(folderOwner, ct);
                if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != p.TenantId)
                    return Results.NotFound();
                if (owner.Type == PrincipalType.DistributionList)
                    return Results.Json(new { Error = "FORBIDDEN", Message = "Public folders are managed via /api/mail/public-folders or /api/admin/public-folders." }, statusCode: StatusCodes.Status403Forbidden);
                // Root-level create in someone else's mailbox needs write access on the MAILBOX
                // resource. (Nested creates already passed the same check above via the parent.)
                var deniedRoot = !parentId.HasValue
                    ? await MailboxAccessGuard.DenyAsync(sharing, store, p, folderOwner, null, SharePermissions.Write, ct)
                    : null;
                if (deniedRoot is not null) return deniedRoot;
            }
            // Folders created through this route are always Custom. Special-use roles cannot be
            // assigned here.
            var mb = new Mailbox
            {
                PrincipalId = folderOwner,
                ParentId = parentId,
                Name = req.Name.Trim(),
                SpecialUse = SpecialUseFolder.Custom
            };
            // The response echoes the Mailbox object built above, not a copy re-read from the
            // store.
            await store.UpsertMailboxAsync(mb, ct);
            return Results.Ok(mb);
        });

        // PATCH /folders/{mailboxId}
        group.MapPatch("/folders/{mailboxId:guid}",
            async (Guid mailboxId, UpdateFolderRequestDto req, HttpContext http, IMailStore store, IMapiStore mapi, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest(new { Error = "Folder name required." });

            // Rename/move in another mailbox (shared-mailbox delegate) needs write and delete permission.
            Task<IResult?> DenyFolderOwner(Mailbox box, SharePermissions required) =>
                MailboxAccessGuard.DenyAsync(sharing, store, p, box.PrincipalId, box.Id, required, ct);

            var existing = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (existing is null) return Results.NotFound();
            // These owner checks match folder creation. A missing, deleted or cross-tenant owner
            // gives 404, and a public-folder owner gives 403 with a rename-specific message.
            if (existing.PrincipalId != p.Id)
            {
                var owner = await store.GetPrincipalByIdAsync(existing.PrincipalId, ct);
                if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != p.TenantId)
                    return Results.NotFound();
                if (owner.Type == PrincipalType.DistributionList)
                    return Results.Json(new { Error = "FORBIDDEN", Message = "Public folders cannot be renamed or moved here." }, statusCode: StatusCodes.Status403Forbidden);
            }
            // The permission check also runs for folders in the caller's own mailbox. Any non-null
            // result is returned as it is.
            if (await DenyFolderOwner(existing, SharePermissions.Write | SharePermissions.Delete) is { } denied) return denied;
            // System/mirror roots (Inbox, Notes, Tasks, Notes/*, Tasks/*) must NOT be renamed:
            // their names identify the special-use role and the mirror routing.
            if (SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(existing))
                return Results.BadRequest(new { Error = "SYSTEM_FOLDER", Message = "Systemordner koennen nicht umbenannt werden." });

            // Optimistic conflict: the folder tree is shared between devices (webmail here, Outlook via
            // MAPI). If the folder was renamed or moved since this client loaded it, refuse to clobber
            // that - the client re-fetches and reports the conflict instead of silently overwriting.
            if (req.CheckState
                && (!string.Equals(existing.Name, req.IfName ?? string.Empty, StringComparison.Ordinal)
                 || existing.ParentId != req.IfParentId))
            {
                return Results.Json(new { Error = "FOLDER_CONFLICT", Message = "The folder was renamed or moved elsewhere in the meantime.", Current = new { existing.Name, existing.ParentId } }, statusCode: StatusCodes.Status409Conflict);
            }

            var parentId = req.ParentId;
            // A parent id equal to the folder's own id is read as "do not move", so only the
            // rename is applied.
            if (parentId == mailboxId) parentId = existing.ParentId; // own parent = leave unchanged

            // Reparent (DnD): Outlook-owned folders never move.
            if (parentId != existing.ParentId)
            {
                // The Outlook-ownership check runs only when the parent actually changes. Renaming
                // an Outlook-synced folder in place is therefore not blocked by this check.
                var outlookRoots = await OutlookSyncFolders.MailboxIdsAsync(mapi, store, existing.PrincipalId, ct);
                if (outlookRoots.Contains(existing.Id))
                    return Results.BadRequest(new { Error = "OUTLOOK_FOLDER", Message = "Outlook-Systemordner koennen nicht verschoben werden." });
            }
            // For a folder in a foreign mailbox, moving it under a new parent also needs Write on
            // that target parent folder. A move to the root, where parentId is null, skips this
            // extra check.
            if (parentId.HasValue && parentId != existing.ParentId && existing.PrincipalId != p.Id)
            {
                var deniedParent = await MailboxAccessGuard.DenyAsync(sharing, store, p, existing.PrincipalId,
                    parentId, SharePermissions.Write, ct);
                if (deniedParent is not null) return deniedParent;
            }
            // The parent must stay inside the same mailbox and never be Trash, Junk or a notes mirror.
            if (parentId.HasValue)
            {
                // The parent is looked up in the owner's own folder list. A parent id from another
                // mailbox is therefore missing from byId and is rejected as INVALID_PARENT.
                var all = await store.ListMailboxesAsync(existing.PrincipalId, ct);
                var byId = all.ToDictionary(b => b.Id);
                if (!byId.TryGetValue(parentId.Value, out var target)
                    || target.SpecialUse is SpecialUseFolder.Trash or SpecialUseFolder.Junk
                    || AppleImapNotesBridge.IsInternalNotesMirrorMailbox(target))
                {
                    return Results.BadRequest(new { Error = "INVALID_PARENT", Message = "Zielordner ist ungültig." });
                }
                // Cycle guard: the target parent must not be the folder itself or one of its
                // descendants, which would orphan the whole subtree.
                var cursor = parentId;
                // The loop walks up from the proposed parent through ParentId links. It stops at a
                // root, at an id not in byId, or after 64 steps. Example: moving A under C, where
                // C's parent is B and B's parent is A, visits C, then B, then A. A equals
                // mailboxId, so the response is FOLDER_CYCLE. Chains longer than 64 levels are not
                // followed past that point.
                for (var guard = 0; cursor is { } && guard++ < 64; cursor = byId.TryGetValue(cursor.Value, out var node) ? node.ParentId : null)
                {
                    if (cursor == mailboxId)
                        return Results.BadRequest(new { Error = "FOLDER_CYCLE", Message = "Ein Ordner kann nicht in einen eigenen Unterordner verschoben werden." });
                }
            }
            // The record copy replaces only the trimmed name and the resolved parent. SpecialUse,
            // owner and counters carry over unchanged.
            var updated = existing with { Name = req.Name.Trim(), ParentId = parentId };
            await store.UpsertMailboxAsync(updated, ct);
            return Results.Ok(updated);
        });

        // DELETE /folders/{mailboxId} - normal folders are retired together with their subtree;
        // system roots and Outlook-owned folders are protected.
        group.MapDelete("/folders/{mailboxId:guid}",
            async (Guid mailboxId, HttpContext http, IMailStore store, IMapiStore mapi, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var existing = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (existing is null) return Results.NotFound();
            if (existing.PrincipalId != p.Id)
            {
                var owner = await store.GetPrincipalByIdAsync(existing.PrincipalId, ct);
                if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != p.TenantId)
                    return Results.NotFound();
                if (owner.Type == PrincipalType.DistributionList)
                    return Results.Json(new { Error = "FORBIDDEN", Message = "Public folders cannot be deleted here." }, statusCode: StatusCodes.Status403Forbidden);
            }
            // The folder-level check for Write plus Delete runs for the caller's own folders as
            // well as shared ones.
            if (await MailboxAccessGuard.DenyAsync(sharing, store, p, existing.PrincipalId, existing.Id,
                    SharePermissions.Write | SharePermissions.Delete, ct) is { } denied) return denied;
            if (SharedMailboxOperations.IsProtectedSystemOrMirrorMailbox(existing))
                return Results.BadRequest(new { Error = "SYSTEM_FOLDER", Message = "Systemordner koennen nicht geloescht werden." });
            // The owner's full folder list is loaded once. It is reused for the Outlook check, the
            // subtree permission check and the retirement call.
            var allFolders = await store.ListMailboxesAsync(existing.PrincipalId, ct);
            var outlookSync = await OutlookSyncFolders.MailboxIdsAsync(mapi, existing.PrincipalId, allFolders, ct);
            if (outlookSync.Contains(existing.Id))
                return Results.BadRequest(new { Error = "OUTLOOK_FOLDER", Message = "Outlook-Systemordner koennen nicht geloescht werden." });

            // Every subfolder must be accessible too: no silent per-folder mix inside one action.
            if (!await SharedMailboxOperations.CanRetireSubtreeAsync(existing, p, allFolders, sharing, outlookSync, ct))
                return Results.Json(new
                {
                    Error = "FORBIDDEN",
                    Message = "Kein Zugriff auf mindestens einen Unterordner (fehlende Schreib-/Loeschberechtigung).",
                    Required = SharePermissionEvaluator.ToNames(SharePermissions.Write | SharePermissions.Delete)
                }, statusCode: StatusCodes.Status403Forbidden);

            // The folder is retired together with its subtree. The response only reports Deleted =
            // true and does not say how many folders were affected.
            await SharedMailboxOperations.RetireFolderAsync(existing, store, ct, outlookSync);
            return Results.Ok(new { Deleted = true });
        });

        // GET /folders/{mailboxId}/messages
        group.MapGet("/folders/{mailboxId:guid}/messages",
            async Task<IResult>(
                Guid mailboxId, string? filter, string? sort, string? minSize, int? limit, int? offset, string? pane,
                HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, MailboxManagementService mgmt, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return TypedResults.Unauthorized();

                var box = await store.GetMailboxByIdAsync(mailboxId, ct);
                if (box is null) return TypedResults.NotFound();
                // Only foreign mailboxes need a Read grant. The caller's own folders skip the
                // sharing lookup entirely.
                if (box.PrincipalId != p.Id)
                {
                    var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, box.PrincipalId, mailboxId,
                        SharePermissions.Read, ct);
                    if (denied is not null) return denied;
                }

                // Default to 200,000 so every folder a realistic mailbox holds is complete in one
                // round trip; clients can still opt into a smaller page explicitly via ?limit.
                var hardLimit = limit ?? 200_000;
                var hardOffset = offset ?? 0;
                // Validation runs after the defaults are applied. An omitted limit becomes 200,000
                // and passes, while an explicit zero or negative limit is rejected. An omitted
                // offset becomes 0.
                if (hardLimit <= 0) return TypedResults.BadRequest(new { Error = "limit must be > 0" });
                if (hardOffset < 0) return TypedResults.BadRequest(new { Error = "offset must be >= 0" });

                // The folder's messages are loaded into one in-memory array. The pane, filter,
                // size, sort and paging steps below all work on this array.
                var messages = (await store.ListMessagesInMailboxAsync(mailboxId, false, ct)).ToArray();
                // small focused indexes: a <=256-message IN-list seek instead of the folder scan.
                const int SmallPaneMax = 256;
                // In the tasks pane, candidates are messages not already flagged as tasks,
                // calendar-managed or JMAP tasks, and not notes, whose Subject contains the
                // literal fragment "@type":"Task". The management service then decides which of
                // these ids remain.
                if (string.Equals(pane, "tasks", StringComparison.OrdinalIgnoreCase))
                {
                    var source = messages
                        .Where(m => !m.IsTask && !m.AppleCalendarManaged && !m.JmapTask && !IsNoteMessage(m))
                        .Where(m => m.Subject.Contains("\"@type\":\"Task\"", StringComparison.OrdinalIgnoreCase))
                        .Select(m => m.Id)
                        .ToArray();
                    // The service is consulted only for 1 to 256 candidates. Zero candidates, or
                    // more than 256, produce an empty set, so the pane shows nothing. Example: 300
                    // matching messages give an empty task list.
                    var ids = (source.Length > 0 && source.Length <= SmallPaneMax
                            ? await mgmt.FilterTaskMessagesAsync(p.Id, source, ct)
                            : Array.Empty<Guid>())
                        .ToHashSet();
                    messages = messages.Where(m => ids.Contains(m.Id)).ToArray();
                }
                else if (string.Equals(pane, "notes", StringComparison.OrdinalIgnoreCase))
                {
                    // The notes pane follows the same 1-to-256 rule, with IsNoteMessage as the
                    // candidate test. Any other pane value, or none, leaves the list untouched.
                    var source = messages.Where(IsNoteMessage).Select(m => m.Id).ToArray();
                    var ids = (source.Length > 0 && source.Length <= SmallPaneMax
                            ? await mgmt.FilterNoteMessagesAsync(p.Id, source, ct)
                            : Array.Empty<Guid>())
                        .ToHashSet();
                    messages = messages.Where(m => ids.Contains(m.Id)).ToArray();
                }
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Filter names are compared lower-cased. An unrecognized value such as
                    // "starred" returns the list unchanged rather than an error.
                    messages = filter.ToLowerInvariant() switch
                    {
                        "unread" => messages.Where(m => (m.Flags & MessageFlags.Seen) == 0).ToArray(),
                        "flagged" => messages.Where(m => (m.Flags & MessageFlags.Flagged) != 0).ToArray(),
                        "attachments" => messages.Where(m => m.HasAttachments).ToArray(),
                        _ => messages
                    };
                }
                // minSize must parse as a positive Int32. Values such as "abc", "0", or numbers
                // beyond the Int32 range are ignored rather than rejected.
                if (int.TryParse(minSize, out var minBytes) && minBytes > 0)
                    messages = messages.Where(m => m.SizeBytes >= minBytes).ToArray();

                // A null or unknown sort falls back to newest first. Sorting by sender or subject
                // uses the default string comparer, with newer messages first among equal keys.
                messages = sort?.ToLowerInvariant() switch
                {
                    "oldest" => messages.OrderBy(m => m.InternalDateUtc).ToArray(),
                    "sender" => messages.OrderBy(m => m.FromAddress).ThenByDescending(m => m.InternalDateUtc).ToArray(),
                    "subject" => messages.OrderBy(m => m.Subject).ThenByDescending(m => m.InternalDateUtc).ToArray(),
                    "size-desc" => messages.OrderByDescending(m => m.SizeBytes).ToArray(),
                    "size-asc" => messages.OrderBy(m => m.SizeBytes).ToArray(),
                    _ => messages.OrderByDescending(m => m.InternalDateUtc).ToArray()  // "newest"
                };

                // Paging happens after sorting. With 10 matching messages, offset 8 and limit 5
                // return the last 2 messages in sorted order.
                if (hardOffset > 0) messages = messages.Skip(hardOffset).ToArray();
                if (messages.Length > hardLimit) messages = messages.Take(hardLimit).ToArray();
                return TypedResults.Ok(messages.Select(MapMessageListItem));
            });

        // GET/POST/DELETE /settings/trusted-image-senders
        group.MapGet("/settings/trusted-image-senders", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TrustedImageSendersService trusted, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            // The list comes from the service synchronously and covers only the caller's own
            // entries.
            return p is null ? Results.Unauthorized() : Results.Ok(new { trusted = trusted.List(p.Id) });
        });
        group.MapPost("/settings/trusted-image-senders", async (TrustedImageSenderDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TrustedImageSendersService trusted, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A missing Entry is sent to the service as an empty string. Whenever AddAsync returns
            // false, the client gets 400 INVALID_ENTRY.
            var added = await trusted.AddAsync(p.Id, req.Entry ?? string.Empty, ct);
            return added
                ? Results.Ok(new { trusted = trusted.List(p.Id) })
                : Results.BadRequest(new { Error = "INVALID_ENTRY", Message = "Bitte eine gültige Absender-Adresse oder Domain angeben." });
        });
        group.MapDelete("/settings/trusted-image-senders", async (string entry, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, TrustedImageSendersService trusted, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The removal result is not inspected. The current list is returned either way, so
            // removing an unknown entry still answers 200.
            await trusted.RemoveAsync(p.Id, entry, ct);
            return Results.Ok(new { trusted = trusted.List(p.Id) });
        });

        // GET /messages/{messageId} (metadata + headers + clean body + headers-only raw content)
        group.MapGet("/messages/{messageId:guid}", async (
            Guid messageId,
            bool? full,                       // ?full=1|true => bypass the headers-only sanitizer (explicit user opt-in)
            bool? trustSender,                // per-message one-click trust -> full sanitizer for THIS message only (not persisted)
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            IMailEventBus eventBus,
            TrustedImageSendersService trusted,
            CalendarService calendar,
            SharingService sharing,
            WebmailReadingPreferencesService readingPreferences,
            ActiveSpamDefenseRuntimeService activeDefense,
            ServerSecretKeyring secretKeyring,
            HotPathCache? hotCache,
            IOptions<SmtpOptions>? smtpOptions,
            CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            // A foreign message needs Read on the mailbox that holds it. The caller's own messages
            // skip the sharing lookup.
            if (meta.PrincipalId != p.Id)
            {
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Read, ct);
                if (denied is not null) return denied;
            }

            // The content is addressed by the SHA-256 hex stored in the metadata. A null stream,
            // meaning the metadata exists but the content does not, is answered with 404.
            await using var blobStream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blobStream is null) return Results.NotFound();

            // The whole message is buffered so MimeKit can parse it from a seekable stream. The
            // position is reset because CopyToAsync leaves it at the end.
            using var buffer = new MemoryStream();
            await blobStream.CopyToAsync(buffer, ct);
            buffer.Position = 0;

            // The language is resolved from the request and the principal, and is used only for
            // the localized strings in the response.
            var language = http.RequestServices.GetRequiredService<Server.Localization.UserLanguageService>()
                .ForRequest(http, p.Id);
            var mime = await MimeMessage.LoadAsync(buffer, ct);
            // This uses the stored SMTP receive time when there is one. Otherwise it uses
            // DateTimeOffset.MinValue when an SMTP session id exists, and null when there is none.
            // A null value later falls back to the current time in the server time summary.
            DateTimeOffset? serverReceived = meta.SmtpReceivedUtc
                ?? (!string.IsNullOrWhiteSpace(meta.SmtpSessionId) ? (DateTimeOffset?)DateTimeOffset.MinValue : null);

            // PGP/MIME decryption (RFC 3156): if the envelope is multipart/encrypted and our master key exists,
            // decrypt it live and serve the inner clear-text representation transparently.
            if (mime.Body is MimeKit.Cryptography.MultipartEncrypted encrypted &&
                encrypted.ContentType.Parameters["protocol"] == "application/pgp-encrypted" &&
                hotCache is not null && hotCache.IsMasterUnlocked &&
                smtpOptions is not null && smtpOptions.Value.EnableEncryption)
            {
                // Decryption errors are logged and swallowed. In that case mime keeps the
                // encrypted form, and the rest of the handler works on it.
                try
                {
                    var decrypter = new OpenPgpLiveDecrypter(secretKeyring.PrimaryPath, hotCache.UserMasterHex);
                    mime = decrypter.Decrypt(mime);
                }
                catch (Exception ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("PgpDecrypt")
                        .LogError(ex, "Failed to decrypt PGP/MIME for message {MessageId}", meta.Id);
                }
            }

            // As on every read path, S/MIME, OpenPGP and at-rest content is opened for the reader with
            // the mailbox's own keys.
            var cryptoState = await Evribex.Server.Services.Crypto.MailCryptoReadHook.UnwrapAsync(http, p, meta, mime, ct);

            // These raw bodies are read after decryption and the read hook. They are returned
            // unchanged as BodyHtml and BodyText, next to the sanitized EffectiveBodyHtml.
            var bodyHtml = mime.HtmlBody;
            var bodyText = mime.TextBody;

            // Per-message display sandbox: no sender allow-list. Inline images arrive only after an
            // explicit click or Return-Path AEAD approval; external/tracking URLs stay inert.
            var effectiveBody = SenderTrustView.ToHtmlSnippet(
                Evribex.Security.Webmail.HtmlMailSanitizer.Sanitize(string.Join("\n<!-- part -->\n\n", mime.BodyParts.Select(p => (p as TextPart)?.Text ?? string.Empty))).SafeHtml,
                meta.FromAddress);
            // The caller's trusted-sender list affects only the link-shield decision and the
            // SenderTrusted field in the response.
            bool senderTrusted = trusted.IsTrusted(p.Id, meta.FromAddress);
            // Time-of-click link shield: the links of a mail that no trust signal vouches for (known
            // sender, trusted sender, gatekeeper pass) point at the link analysis, archived views aside.
            var trust = Evribex.Security.EmailAuth.MessageTrustSignals.Read(mime, smtpOptions?.Value.ServerHostName);
            var fromAddr = MailboxManagementService.BareAddress(meta.FromAddress) ?? string.Empty;
            var fromDomainOnly = fromAddr.Contains('@') ? fromAddr[(fromAddr.LastIndexOf('@') + 1)..] : string.Empty;
            // A domain in the hot cache counts only with an authenticated From, and a failed
            // SPF/DKIM/DMARC result skips the correspondent lookup.
            var knownSender = fromDomainOnly.Length > 0 && hotCache?.GetDomain(fromDomainOnly) != null && trust.FromAuthenticated;
            if (!knownSender && !trust.AuthFailed && fromAddr.Length > 0
                && await activeDefense.IsKnownCorrespondentAsync([p.Name], fromAddr, fromDomainOnly, ct))
                knownSender = true;
            // The gatekeeper header must read "pass", compared case-insensitively. An absent
            // header counts as not verified.
            var gatekeeperVerified = string.Equals(mime.Headers["X-Evribex-Gatekeeper-Verified"], "pass", StringComparison.OrdinalIgnoreCase);
            var linkShieldBouncerApplied = false;
            // Links are rewritten only when all of these hold: the account has the link shield
            // enabled, the message is not archived, the sender is not known, the sender is not
            // trusted with clean authentication, and the gatekeeper did not verify it. Example: a
            // trusted sender whose SPF, DKIM or DMARC failed still gets shielded links.
            if (activeDefense.ResolveForAccount(p).TimeOfClickLinkShield && (meta.Flags & MessageFlags.Archived) == 0
                && !knownSender && !(senderTrusted && !trust.AuthFailed) && !gatekeeperVerified)
            {
                // The rewrite is keyed by the message id and the server keyring. Only the
                // effective body is rewritten, while BodyHtml stays as parsed.
                effectiveBody = await GatekeeperAndLinkShieldEndpoints.RewriteLinksForShieldAsync(effectiveBody, meta.Id, secretKeyring, ct);
                linkShieldBouncerApplied = true;
            }
            // One-click trust arrives only after meta has been loaded for the authenticated principal and campaign scope.
            DateTime technicalEvidenceTime = mime.Date.UtcDateTime;
            string senderDomain = SenderTrustView.Domain(meta.FromAddress);
            string authenticationSummary = SenderTrustView.AuthenticationSummary(
                meta.AuthenticationResultsSummary,
                meta.DkimPass,
                meta.SpfPass,
                meta.DmarcPass);
            string serverTimeSummary = SenderTrustView.SupportSummary(
                serverReceived?.UtcDateTime ?? DateTime.UtcNow, technicalEvidenceTime);
            string primaryLinkHost = SenderTrustView.FirstExternalHost(bodyHtml);
            bool trustSenderRequested = trustSender == true;
            // This returns a stored remote-image decision for this message and time. Only true
            // counts as approval; false and null both leave images blocked.
            bool? approvedRuleState = activeDefense.TryGetRecentRemoteImageDecision(
                meta.PrincipalId, meta.Id, technicalEvidenceTime);
            bool trackingRulesActive = await activeDefense.IsOperationalAsync(ServerSpamDefenseRules.TrackingPixelsAndOversizedRemoteImages, ct);
            // Images are approved either by the one-click ?trustSender=true or by a stored
            // decision. When neither applies, summaryOnly is true and RemoteImagesNeedApproval is
            // set in the response.
            bool approvedImages = trustSenderRequested || approvedRuleState == true;
            bool summaryOnly = !approvedImages;

            // Reading marks the message Seen while keeping its keywords. The metadata is then
            // re-read so the response and the event carry the post-update ModSeq. If the re-read
            // returns null, the old metadata is used.
            await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags | MessageFlags.Seen, meta.Keywords, ct);
            var updatedMeta = await store.GetMessageByIdAsync(messageId, ct) ?? meta;

            // Publish the sequence number AFTER commit.
            eventBus.Publish(new MessageFlagsChangedEvent(
                updatedMeta.PrincipalId,
                updatedMeta.MailboxId,
                updatedMeta.Id,
                updatedMeta.Uid,
                updatedMeta.ModSeq,
                updatedMeta.Flags));

            var sieveManagementPlacement = mime.Headers[Evribex.Sieve.SieveManagement.PlacementHeader];
            var categoryClassification = mime.Headers[Evribex.Sieve.SieveManagement.ClassificationHeader];
            // A placement or classification header that does not parse falls back to the stored
            // SeverityBand or CategoryBand. These effective values fill both the priority and band
            // fields of the response.
            if (!Evribex.Sieve.SieveManagement.TryReadPlacement(sieveManagementPlacement, out string? effectivePlacement))
                effectivePlacement = updatedMeta.SeverityBand;
            if (!Evribex.Sieve.SieveManagement.TryReadClassification(categoryClassification, out string? effectiveCategory))
                effectiveCategory = updatedMeta.CategoryBand;
            var labelNames = Evribex.Sieve.SieveManagement.ReadLabelNames(mime.Headers);

            var clientIpAddress = http.Connection.RemoteIpAddress;

            // Each successful read writes a ReadHeader delivery-log entry with the client IP. When
            // the message has no SMTP session id, the reader's principal id in string form is
            // recorded in its place.
            await store.InsertDeliveryLogAsync(new MessageDeliveryLogEntry
            {
                PrincipalId = updatedMeta.PrincipalId,
                MailboxId = updatedMeta.MailboxId,
                MessageMetadataId = updatedMeta.Id,
                SmtpTransactionId = null,
                SmtpSessionId = updatedMeta.SmtpSessionId ?? p.Id.ToString(),
                EventType = MessageDeliveryEventType.ReadHeader,
                ClientIpAddress = clientIpAddress,
                MailboxFolderName = "Inbox",
                EventMetadataJson = "{}"
            }, ct);

            // Headers-only mode is used only when ?full is not true and the hot cache reports the
            // inbox read mode. Without a hot cache it is off.
            bool readHeaders = full != true && (hotCache?.UserInboxReadModeHeaders ?? false);

            // Active S/MIME signature verification via X509SignatureValidator (instead of passive .p7m
            // heuristic detection). Branches through SMIMEDetectorEngine + X509SignatureValidator for
            // clear-signed (RFC 5751 multipart/signed) and opaque (RFC 5751 multipart/signed or
            // application/pkcs7-mime) signatures.
            bool isSigned = false;
            string? signerEmail = null;
            string? signerThumb = null;
            bool signerIsValid = false;
            string appliedDecryptPolicy = smtpOptions?.Value.DecryptionPolicy ?? "DecryptAndDelete";
            bool canVerifyLocalCertificates = hotCache is not null && hotCache.IsMasterUnlocked;
            bool certificateDirectoryAvailable = false;
            // Certificate-directory verification runs only when SMTP options exist, signature
            // verification is enabled and the master key is unlocked. Otherwise the else branch
            // only sets the policy label.
            if (smtpOptions is not null && smtpOptions.Value.EnableSignatureVerification && canVerifyLocalCertificates)
            {
                certificateDirectoryAvailable = true;
                try
                {
                    // Build SignatureVerifierKeyStore from X.509 certificates in the .evribex_data directory.
                    var keyStore = new Evribex.Storage.SignatureVerifierKeyStore(secretKeyring.PrimaryPath);
                    var verifier = new Evribex.Protocols.Security.X509SignatureValidator(keyStore);

                    var detector = new Evribex.Protocols.Security.SMIMEDetectorEngine();
                    // Only the two classifications handled below change the signature state. Any
                    // other classification leaves the unsigned defaults in place.
                    var classification = detector.Classify(mime);

                    switch (classification)
                    {
                        case Evribex.Protocols.Security.SMIMESignatureClassification.ClearSignedMultipart signed:
                            var clearResult = verifier.VerifyClear(signed);
                            // A status of Valid or Invalid both mean a signature was found, so
                            // isSigned is true either way. Whether it actually checks out is
                            // carried separately in signerIsValid.
                            isSigned = clearResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.Valid or
                                Evribex.Security.MessageAuthenticationStatus.Invalid;
                            signerEmail = clearResult.SignerEmailAddress;
                            signerThumb = clearResult.SignerCertificateThumbprint;
                            signerIsValid = clearResult.IsCryptographicallyValid;
                            break;
                        case Evribex.Protocols.Security.SMIMESignatureClassification.OpaqueSignedCms opaque:
                            var opaqueResult = verifier.VerifyOpaque(opaque);
                            isSigned = opaqueResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.Valid or
                                Evribex.Security.MessageAuthenticationStatus.Invalid;
                            signerEmail = opaqueResult.SignerEmailAddress;
                            signerThumb = opaqueResult.SignerCertificateThumbprint;
                            signerIsValid = opaqueResult.IsCryptographicallyValid;

                            // Opaque signed messages with a missing/unknown signer certificate stay visible
                            // but are marked untrusted. A weak algorithm or hash in the CMS certificates means
                            // the signature cannot be trusted at all, so the mail is held.
                            if (opaqueResult.Status is
                                Evribex.Security.MessageAuthenticationStatus.MissingSignerCertificate or
                                Evribex.Security.MessageAuthenticationStatus.Unknown)
                            {
                                // Check for algorithm-weak certs among the CMS certificates.
                                bool hasWeakAlgo = Evribex.Storage.SignatureVerifierKeyStore.CertificateHasWeakPublicKeyAlgorithm(opaque.CmsSignedDataBytes)
                                                 || Evribex.Storage.SignatureVerifierKeyStore.CertificateUsesWeakHash(opaque.CmsSignedDataBytes);
                                // A weak certificate stops the handler early. The client gets a
                                // JSON body with code NTL_MIME_CERT_WEAK and the default 200
                                // status, and none of the message content.
                                if (hasWeakAlgo)
                                {
                                    isSigned = false; // NOT genuinely signed
                                    appliedDecryptPolicy = "BlockedByWeakCert";
                                    await store.UpdateMessageFlagsAsync(meta.Id, meta.Flags | Evribex.Core.Domain.MessageFlags.Seen, updatedMeta.Keywords, ct);
                                    return Results.Json(new
                                    {
                                        Code = "NTL_MIME_CERT_WEAK",
                                        Error = "An encrypted/signed message contains a cryptographically weak certificate (deprecated algorithm or key size below minimum suite). The signature is not trusted; the message was handled according to the mail policy."
                                    });
                                }
                                // No signer cert at all - carry a distinct policy marker.
                                appliedDecryptPolicy = isSigned
                                    ? (opaqueResult.Status == Evribex.Security.MessageAuthenticationStatus.Unknown ? "NotSigned" : "MissingSignerCertificate")
                                    : "NotSigned";
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Verification exceptions are logged. Whatever signature values were set
                    // before the failure are kept for the response.
                    http.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("SignatureVerify")
                        .LogError(ex, "Signature verification failed for message {MessageId}", meta.Id);
                }
            }
            else
            {
                appliedDecryptPolicy = canVerifyLocalCertificates && certificateDirectoryAvailable
                    ? "DecryptAndDelete"
                    : "MasterPasswordNotRequiredForCertificates";
            }
            // A signature the read hook checked (OpenPGP, or S/MIME with the mailbox's keys) counts
            // when the certificate directory found none.
            if (!isSigned && cryptoState?.Signatures.FirstOrDefault() is { } signature)
            {
                isSigned = true;
                signerEmail = signature.SignerEmail;
                signerIsValid = signature.Status == "valid";
            }

            Dictionary<string, string>? headers = null;
            if (readHeaders)
            {
                // The header map is case-insensitive. The Date value uses the round-trip "O"
                // format, and missing Subject or Message-Id values become empty strings.
                headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Subject"] = mime.Subject ?? string.Empty,
                    ["Message-Id"] = mime.MessageId ?? string.Empty,
                    ["Date"] = mime.Date.ToString("O"),
                    ["From"] = GetAddressString(mime.From),
                    ["To"] = GetAddressString(mime.To),
                    ["Cc"] = GetAddressString(mime.Cc),
                    ["Reply-To"] = GetAddressString(mime.ReplyTo)
                };
                // The Evribex marker headers are added only when a signature was found. The email
                // and valid markers appear only when their values are present or true.
                if (isSigned)
                {
                    headers["X-Evribex-Signed"] = "true";
                    if (!string.IsNullOrEmpty(signerEmail))
                    {
                        headers["X-Evribex-Signer-Email"] = signerEmail;
                    }
                    if (signerIsValid)
                    {
                        headers["X-Evribex-Signature-Valid"] = "true";
                    }
                }
            }

            // The evidence builder gets the master password hash, which is empty without a hot
            // cache, and the store's salt. A null result means nothing is persisted and the
            // response's evidence reference stays null.
            var technicalEvidence = MailTechnicalEvidenceFactory.FromMessage(
                mime,
                hotCache?.MasterPasswordHashHex ?? string.Empty,
                store.GetEncryptionSalt(),
                updatedMeta.PrincipalId,
                updatedMeta.Id,
                isSigned && signerIsValid,
                isSigned,
                string.IsNullOrWhiteSpace(signerEmail));
            // The evidence time is the Date header, or the internal date when the Date header
            // holds the default value.
            DateTimeOffset evidenceTime = mime.Date == default ? updatedMeta.InternalDateUtc : mime.Date;
            var technicalEvidencePersisted = false;
            if (technicalEvidence is not null)
            {
                // The persisted flag reflects whether the store accepted the evidence. The
                // authentication state below is written whenever evidence was built, regardless of
                // that flag.
                technicalEvidencePersisted = await store.TrySetMailTechnicalEvidenceAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta.Id,
                    technicalEvidence.Value.ProtectedEvidenceJson,
                    calculatedTechnicalRisk: technicalEvidence.Value.CalculatedTechnicalRisk,
                    ct: ct);

                await store.SetMessageAuthenticationStateAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta.Id,
                    isSigned && signerIsValid,
                    isSigned,
                    isSigned && string.IsNullOrWhiteSpace(signerEmail),
                    ct: ct);
            }
            // The response combines stored metadata, the parsed MIME and the computed trust state.
            // HasAttachments is true when either the stored flag or the parsed message shows
            // attachments. Subject prefers the MIME header. EffectiveMailboxId prefers the
            // delegate copy. LinkProtection sanitizes the raw HTML a second time, only to collect
            // phishing warnings.
            return Results.Ok(new
            {
                MessageId = updatedMeta.Id,
                updatedMeta.Uid,
                updatedMeta.ModSeq,
                updatedMeta.SizeBytes,
                Flags = updatedMeta.Flags,
                HasAttachments = updatedMeta.HasAttachments || mime.Attachments.Any(),
                Subject = mime.Subject ?? updatedMeta.Subject,
                updatedMeta.FromAddress,
                ToAddresses = mime.To.Mailboxes.Select(x => x.Address).ToArray(),
                InternalDate = updatedMeta.InternalDateUtc,
                updatedMeta.SmtpSessionId,
                updatedMeta.SmtpReceivedUtc,
                updatedMeta.SmtpProtocol,
                updatedMeta.SmtpTransactionStartedUtc,
                updatedMeta.SmtpTransactionCompletedUtc,
                updatedMeta.SmtpMessageAuthenticationId,
                updatedMeta.SmtpMessageContextSnapshot,
                updatedMeta.TransportLossState,
                updatedMeta.SharedMailboxIds,
                EffectiveMailboxId = updatedMeta.DelegateCopyMailboxId ?? updatedMeta.MailboxId,
                DelegateCopyMailboxId = updatedMeta.DelegateCopyMailboxId,
                PreTransferMailboxId = updatedMeta.PreTransferMailboxId,
                DelegateCopyCreatedByPrincipalId = updatedMeta.DelegateCopyCreatedByPrincipalId,
                updatedMeta.TransferredAtUtc,
                updatedMeta.DmarcAuthDate,
                updatedMeta.AuthenticationResultsSummary,

                TrustClassification = await MailTrustClassificationResponse.FromMessageAsync(
                    updatedMeta.PrincipalId,
                    updatedMeta,
                    store,
                    hotCache,
                    secretKeyring,
                    ct),
                BodyHtml = bodyHtml,
                BodyText = bodyText,
                EffectiveBodyHtml = effectiveBody,
                LinkShieldBouncerApplied = linkShieldBouncerApplied,
                SenderTrusted = senderTrusted,
                PrimaryLinkHost = primaryLinkHost,
                SenderDomain = senderDomain,
                AuthenticationSummary = authenticationSummary,
                ServerTimeSummary = serverTimeSummary,
                ApprovedRemoteImages = approvedImages,
                RemoteImagesNeedApproval = !approvedImages,
                ApprovedImageSource = trustSenderRequested ? "sender-trust" : (approvedRuleState == true ? "return-path" : null),
                trackingBlockingEnabled = trackingRulesActive,
                Headers = headers,
                IsSigned = isSigned,
                IsSignerTrusted = signerIsValid,
                importedCategory = updatedMeta.ImportedCategory,
                SignerEmail = signerEmail,
                SignerThumbprint = signerThumb,
                InlineImagesAreContent = false,
                summaryOnly,
                ReadingReceiptRequested = updatedMeta.ReadingReceiptRequested,
                DeliveryReceiptRequested = updatedMeta.DeliveryReceiptRequested,
                PrioritySeverity = effectivePlacement,
                SeverityBand = effectivePlacement,
                PriorityCategory = effectiveCategory,
                CategoryBand = effectiveCategory,
                CalendarAccess = updatedMeta.CalendarAccess,
                CommunicationGraphSupportedDomains = updatedMeta.CommunicationGraphSupportedDomains,
                CommunicationGraphScore = updatedMeta.CommunicationGraphScore,
                CommunicationGraphReasonKeys = updatedMeta.CommunicationGraphReasonKeys,
                CommunicationGraphConsensusFlags = updatedMeta.CommunicationGraphConsensusFlags,
                SievePlacement = sieveManagementPlacement,
                SieveClassification = categoryClassification,
                SieveLabels = labelNames,
                AppliedDecryptionPolicy = appliedDecryptPolicy,
                IsCalendarInvitation = updatedMeta.IsCalendarInvitation,
                updatedMeta.CalendarMethod,
                updatedMeta.CalendarUid,
                CalendarSequence = updatedMeta.CalendarSequence,
                CalendarSummary = updatedMeta.CalendarSummary,
                CalendarStart = updatedMeta.CalendarStart,
                CalendarEnd = updatedMeta.CalendarEnd,
                CalendarLocation = updatedMeta.CalendarLocation,
                CalendarOrganizer = updatedMeta.CalendarOrganizer,
                CalendarAttendees = updatedMeta.CalendarAttendees,
                IsTask = updatedMeta.IsTask,
                DueDate = updatedMeta.DueDate,
                TaskStatus = updatedMeta.TaskStatus,
                TaskPriority = updatedMeta.TaskPriority,
                IsContact = updatedMeta.IsContact,
                ContactName = updatedMeta.ContactName,
                ContactEmail = updatedMeta.ContactEmail,
                ContactPhone = updatedMeta.ContactPhone,
                ContactCompany = updatedMeta.ContactCompany,
                updatedMeta.ContactGroup,
                updatedMeta.AppleContactHex,
                IsNote = updatedMeta.IsNote,
                NoteFolder = updatedMeta.NoteFolder,
                NoteColor = updatedMeta.NoteColor,
                NoteTitle = updatedMeta.NoteTitle,
                NotePinned = updatedMeta.NotePinned,
                updatedMeta.NoteTags,
                updatedMeta.NoteChecklistHex,
                updatedMeta.NoteCreatedUtc,
                updatedMeta.NoteModifiedUtc,
                Rfc822MessageId = updatedMeta.MessageIdHeader,
                updatedMeta.SmtpHeloOrEhloName,
                updatedMeta.SmtpEnvelopeSender,
                updatedMeta.SmtpPeerAddress,
                updatedMeta.DecodedBodySha256Hex,
                updatedMeta.AuthenticationBodySha256Hex,
                RawSourceSha256 = updatedMeta.BlobSha256Hex,
                updatedMeta.DkimDomain,
                updatedMeta.DkimSelector,
                updatedMeta.SpfDomain,
                updatedMeta.DmarcFrom,
                updatedMeta.ArcChainState,
                updatedMeta.AttachmentMetadata,
                updatedMeta.EmbeddedReferences,
                updatedMeta.SmimeOpaqueClassification,
                updatedMeta.PgpModeClassification,
                updatedMeta.PasswordEnvelopeClassification,
                technicalEvidenceReference = technicalEvidencePersisted
                    ? Evribex.Security.MailTechnicalEvidence.Reference(
                        updatedMeta.PrincipalId,
                        updatedMeta.Id)
                    : null,
                technicalEvidenceTime = evidenceTime,
                localized = new
                {
                    serverTimeSummary = serverTimeSummary,
                    readingReceiptRequestNotice = updatedMeta.ReadingReceiptRequested
                        ? UiLanguages.ValueOrFallback(language, I18n.T(language, "ui.mail.readingReceiptRequested"), "Sender requested a read receipt; sending one is always optional.")
                        : null,
                    deliveryReceiptRequestNotice = updatedMeta.DeliveryReceiptRequested
                        ? UiLanguages.ValueOrFallback(language, I18n.T(language, "ui.mail.deliveryReceiptRequested"), "Sender requested a delivery receipt (MDN); sending one confirms the local mailbox accepted the message.")
                        : null,
                    calendarAccess = updatedMeta.CalendarAccess switch
                    {
                        MailCalendarAccess.NoCalendarAccess => I18n.T(language, "ui.mail.noCalendarAccess"),
                        MailCalendarAccess.ReadOnlyFreeBusy => I18n.T(language, "ui.mail.readOnlyFreeBusy"),
                        MailCalendarAccess.ReadCalendarDetails => I18n.T(language, "ui.mail.readCalendarDetails"),
                        MailCalendarAccess.WriteCalendarEntries => I18n.T(language, "ui.mail.writeCalendarEntries"),
                        _ => string.Empty
                    },
                    severity = effectivePlacement,
                    category = effectiveCategory,
                    summaryOnly = I18n.T(language, "ui.preview.summaryOnly")
                },
                LinkProtection = Evribex.Security.Webmail.HtmlMailSanitizer.Sanitize(bodyHtml).PhishingWarnings
            });
        });

        // GET /messages/{messageId}/court-pdf - evidence PDF built from the stored raw message,
        // including the raw header block and a SHA-256 digest of every attachment.
        group.MapGet("/messages/{messageId:guid}/court-pdf", async (
            Guid messageId,
            HttpContext http,
            IMailStore store,
            IBlobStore blobStore,
            WebAuthnAndStepUpService auth,
            SharingService sharing,
            UserLanguageService languages,
            CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            // The Read check here runs even for the caller's own messages. The raw, flags, move
            // and delete routes work the same way.
            var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                SharePermissions.Read, ct);
            if (denied is not null) return denied;

            await using var blobStream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (blobStream is null) return Results.NotFound();

            // A single buffer serves both the MIME parse and the raw header extraction, so both
            // see the same bytes. Length is passed because GetBuffer can return an array longer
            // than the data.
            using var rawBuf = new MemoryStream();
            await blobStream.CopyToAsync(rawBuf, ct);
            rawBuf.Position = 0;

            var language = languages.ForRequest(http, p.Id);
            var mime = await MimeMessage.LoadAsync(rawBuf, ct);
            string rawHeadersText = ExtractRawHeaderBlock(rawBuf.GetBuffer(), (int)rawBuf.Length);

            var attDigests = new List<(string FileName, string? ContentType, long SizeBytes, string Sha256Hex)>();
            int idx = 0;
            foreach (var part in mime.Attachments)
            {
                // The file name comes from Content-Disposition, then the Content-Type name, then a
                // 1-based placeholder. Example: the third attachment with neither name becomes
                // "attachment-3".
                string fileName = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? $"attachment-{idx + 1}";
                long size = 0;
                string shaHex = "-";
                // The digest is taken over the decoded content, with transfer encoding removed, in
                // lowercase hex. Attachments that are not a MimePart keep size 0 and "-" as their
                // digest.
                if (part is MimePart mp && mp.Content is not null)
                {
                    using var ms = new MemoryStream();
                    await mp.Content.DecodeToAsync(ms, ct);
                    var bytes = ms.ToArray();
                    size = bytes.Length;
                    shaHex = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
                }
                attDigests.Add((fileName, part.ContentType.MimeType, size, shaHex));
                idx++;
            }

            // The PDF is built fully in memory. Its download name depends on the language, the
            // internal date and the message id.
            var pdfBytes = CourtEvidencePdfGenerator.GenerateEvidencePdf(meta, mime, rawHeadersText, attDigests, language);
            var downloadName = CourtEvidencePdfGenerator.FileName(language, meta.InternalDateUtc, meta.Id);
            return Results.File(pdfBytes, "application/pdf", downloadName);
        });

        // GET /messages/{messageId}/attachments/{index}
        group.MapGet("/messages/{messageId:guid}/attachments/{index:int}", async (Guid messageId, int index, string? inline, HttpContext http, IMailStore store, IBlobStore blobStore, WebAuthnAndStepUpService auth, SharingService sharing, ActiveSpamDefenseRuntimeService activeDefense, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            if (meta.PrincipalId != p.Id)
            {
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Read, ct);
                if (denied is not null) return denied;
            }

            // The second-look authorization is checked for this principal, message and index. A
            // refusal returns 404, which looks the same as a missing message.
            if (!await activeDefense.AuthorizeAttachmentSecondLookAsync(p.Id, meta.Id, index, ct))
                return Results.NotFound();

            // On the download path the stream is handed to the file result, which writes it out.
            var stream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (stream is null) return Results.NotFound();

            // Inline mode is triggered only by "1" or "true", compared case-insensitively. Any
            // other value, or none, gives a download.
            var isInline = string.Equals(inline, "1", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(inline, "true", StringComparison.OrdinalIgnoreCase);

            if (isInline)
            {
                await using (stream)
                {
                    using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms, ct);
                    // Decoding uses only the valid part of the buffer (its Length), and the text
                    // is sent as UTF-8 plain text.
                    var text = DecodeBestEffortUtf8OrLatin1(ms.GetBuffer(), (int)ms.Length);
                    return Results.Text(text, "text/plain; charset=utf-8");
                }
            }

            // The download name is the message id in "N" format (32 hex digits without hyphens)
            // plus ".eml".
            return Results.File(stream, "message/rfc822", $"{meta.Id:N}.eml");
        });

        // GET /messages/{messageId}/attachments/{index}/sandbox - second-look only.
        // Never returns raw attachment bytes; callers must submit them to a configured contained detonation backend.
        group.MapGet("/messages/{messageId:guid}/attachments/{index:int}/sandbox", async (Guid messageId, int index, HttpContext http, IMailStore store, IBlobStore blobStore, WebAuthnAndStepUpService auth, SharingService sharing, ActiveSpamDefenseRuntimeService activeDefense, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            if (meta.PrincipalId != p.Id)
            {
                var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Read, ct);
                if (denied is not null) return denied;
            }

            // Single throws unless the catalog holds exactly one rule with the
            // attachment-detonation key.
            var rule = EvribexLinuxXdpSpamDefenseRules.ServerRuleCatalog
                .Single(candidate => candidate.Key == ServerSpamDefenseRules.AttachmentDetonation);
            // This uses the same second-look check as the attachment route, but a refusal here
            // returns a coded 404 body explaining why access was denied.
            if (!await activeDefense.AuthorizeAttachmentSecondLookAsync(p.Id, meta.Id, index, ct))
                return Results.NotFound(new
                {
                    Code = "SECOND_LOOK_NOT_AUTHORIZED",
                    Error = "The content-free authorization is missing, expired, already consumed, or the attachment reference is invalid."
                });

            // The response carries the rule's bit, key, sources and targets, plus fixed backend
            // limits (30 seconds, 512 MiB, no network). No attachment bytes or URLs are included.
            return Results.Ok(new
            {
                Authorized = true,
                UntrustedContentReturned = false,
                Rule = new { rule.BitNumber, rule.Key, rule.Sources, rule.Targets },
                RequiredBackendContract = new { Isolation = "inert-strict", MaximumWallClockSeconds = 30, MaximumMemoryMiB = 512, NetworkPolicy = "none", RawUrlsIncluded = false }
            });
        });

        // GET /messages/{messageId}/raw
        group.MapGet("/messages/{messageId:guid}/raw", async (Guid messageId, string? inline, HttpContext http, IMailStore store, IBlobStore blobStore, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                SharePermissions.Read, ct);
            if (denied is not null) return denied;

            var stream = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
            if (stream is null) return Results.NotFound();

            // The inline switch has the same meaning as on the attachment route: "1" or "true",
            // case-insensitive.
            var isInline = string.Equals(inline, "1", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(inline, "true", StringComparison.OrdinalIgnoreCase);

            if (isInline)
            {
                await using (stream)
                {
                    using var ms = new MemoryStream();
                    await stream.CopyToAsync(ms, ct);
                    var text = DecodeBestEffortUtf8OrLatin1(ms.GetBuffer(), (int)ms.Length);
                    return Results.Text(text, "text/plain; charset=utf-8");
                }
            }

            // Range requests are turned off, so the raw message is always sent whole.
            return Results.File(stream, "message/rfc822", $"{meta.Id:N}.eml", enableRangeProcessing: false);
        });

        // POST /messages/{messageId}/flags
        group.MapPost("/messages/{messageId:guid}/flags", async (Guid messageId, UpdateFlagsRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, IMailEventBus eventBus, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                SharePermissions.Write, ct);
            if (denied is not null) return denied;

            // The new flags start from the stored ones. For each of Seen, Flagged and Answered,
            // null leaves the bit alone, true sets it and false clears it. Example: Seen|Flagged
            // with Seen=false and Flagged unset becomes Flagged.
            var flags = meta.Flags;
            if (req.Seen.HasValue)
            {
                flags = req.Seen.Value ? flags | MessageFlags.Seen : flags & ~MessageFlags.Seen;
            }
            if (req.Flagged.HasValue)
            {
                flags = req.Flagged.Value ? flags | MessageFlags.Flagged : flags & ~MessageFlags.Flagged;
            }
            if (req.Answered.HasValue)
            {
                flags = req.Answered.Value ? flags | MessageFlags.Answered : flags & ~MessageFlags.Answered;
            }

            // If Keywords is null, the stored keywords are kept. An empty list replaces them.
            await store.UpdateMessageFlagsAsync(meta.Id, flags, req.Keywords ?? meta.Keywords, ct);

            // Event after commit.
            eventBus.Publish(new MessageFlagsChangedEvent(
                meta.PrincipalId,
                meta.MailboxId,
                meta.Id,
                meta.Uid,
                meta.ModSeq + 1L,
                flags
            ));

            // The response reports only the resulting read and flagged state, taken from the
            // computed flags.
            return Results.Ok(new { Success = true, IsRead = (flags & MessageFlags.Seen) != 0, IsFlagged = (flags & MessageFlags.Flagged) != 0 });
        });

        // POST /messages/{messageId}/move
        group.MapPost("/messages/{messageId:guid}/move",
            async (Guid messageId, MoveMessageRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            var target = await store.GetMailboxByIdAsync(req.TargetMailboxId, ct);
            // Soft-deleted messages are treated like missing ones, as is an unknown target folder.
            if (meta is null || target is null || meta.DeletedAtUtc.HasValue) return Results.NotFound();
            // The source needs Write plus Delete and the target needs Write. Both checks also run
            // when the caller owns both folders.
            if (await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Write | SharePermissions.Delete, ct) is { } deniedSource) return deniedSource;
            if (await MailboxAccessGuard.DenyAsync(sharing, store, p, target.PrincipalId, target.Id,
                    SharePermissions.Write, ct) is { } deniedTarget) return deniedTarget;

            // Moves between owners try the online archive transfer first. If that does not handle
            // the move, the cross-owner move runs with optional services resolved from the
            // container, and a null result becomes 404. Spam training is never reached on this
            // path.
            if (target.PrincipalId != meta.PrincipalId)
            {
                var services = http.RequestServices;
                if (services.GetService(typeof(OnlineArchiveService)) is OnlineArchiveService archive
                    && await archive.TryTransferWithinOwnerAsync(meta, target, ct) is { } archiveTransferred)
                    return Results.Ok(archiveTransferred);
                var moved = await SharedMailboxOperations.MoveAcrossOwnersAsync(meta, target, store,
                    (Evribex.Core.Abstractions.IBlobStore?)services.GetService(typeof(Evribex.Core.Abstractions.IBlobStore)),
                    (Evribex.Core.Abstractions.ISearchEngine?)services.GetService(typeof(Evribex.Core.Abstractions.ISearchEngine)),
                    (Evribex.Protocols.Delivery.MailDeliveryPipeline?)services.GetService(typeof(Evribex.Protocols.Delivery.MailDeliveryPipeline)),
                    (Evribex.Core.Events.IMailEventBus?)services.GetService(typeof(Evribex.Core.Events.IMailEventBus)),
                    ct);
                return moved is null ? Results.NotFound() : Results.Ok(moved);
            }

            // Remember the source BEFORE moving so a Junk/Inbox transition can be detected AFTER
            // the move has committed.
            var sourceMailbox = await store.GetMailboxByIdAsync(meta.MailboxId, ct);

            var updatedMeta = await store.MoveMessageAsync(messageId, req.TargetMailboxId, ct);

            // Spam feedback: a move INTO Junk is SPAM feedback, a move OUT of Junk into the Inbox is HAM feedback -
            // otherwise the classifier only ever learns from new arrivals, never from the user correcting its mistakes.
            if (sourceMailbox is not null && sourceMailbox.SpecialUse != target.SpecialUse)
            {
                if (target.SpecialUse == SpecialUseFolder.Junk
                    || (sourceMailbox.SpecialUse == SpecialUseFolder.Junk && target.SpecialUse == SpecialUseFolder.Inbox))
                {
                    // Both services are optional. If either is missing from the container,
                    // training is skipped.
                    var classifier = http.RequestServices.GetService<OnlineFtrlSpamClassifier>();
                    var blobStore = http.RequestServices.GetService<IBlobStore>();
                    if (classifier is not null && blobStore is not null)
                    {
                        try
                        {
                            await using var body = await blobStore.OpenReadAsync(meta.BlobSha256Hex, ct);
                            if (body is not null)
                            {
                                var mime = await MimeKit.MimeMessage.LoadAsync(body, ct);
                                bool spam = target.SpecialUse == SpecialUseFolder.Junk;
                                // Subject and sender come from the metadata read before the move,
                                // and the plain text is extracted from the freshly loaded message
                                // body.
                                classifier.TrainFromUser(p.Id, meta.Subject, meta.FromAddress,
                                    OnlineFtrlSpamClassifier.ExtractPlainText(mime), spam);
                            }
                        }
                        catch { /* training is best-effort; the move itself already succeeded */ }
                    }
                }
            }

            return Results.Ok(updatedMeta);
        });

        // DELETE /messages/{messageId}
        group.MapDelete("/messages/{messageId:guid}", async (Guid messageId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(messageId, ct);
            if (meta is null) return Results.NotFound();
            if (await MailboxAccessGuard.DenyAsync(sharing, store, p, meta.PrincipalId, meta.MailboxId,
                    SharePermissions.Delete, ct) is { } denied) return denied;

            var all = await store.ListMailboxesAsync(meta.PrincipalId, ct);
            // The first folder with the Trash role in the owner's mailbox is used. The owner's
            // list is used even when a delegate deletes.
            var trash = all.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash);

            // A message outside Trash is moved there. A message already in Trash, or in a mailbox
            // with no Trash, is soft-deleted. Deleting a message twice therefore moves it first
            // and soft-deletes it the second time.
            if (trash != null && meta.MailboxId != trash.Id)
            {
                await store.MoveMessageAsync(messageId, trash.Id, ct);
                return Results.Ok(new { Status = "moved_to_trash" });
            }

            await store.SoftDeleteOrExpungeAsync(messageId, false, ct);
            return Results.Ok(new { Status = "soft_deleted" });
        });

        // POST /folders/{mailboxId}/empty - empties a Trash or Junk folder.
        // Junk messages move to Trash when one exists; everything else is soft-deleted.
        group.MapPost("/folders/{mailboxId:guid}/empty",
            async (Guid mailboxId, HttpContext http, IMailStore store, IMapiStore mapi, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var mb = await store.GetMailboxByIdAsync(mailboxId, ct);
            if (mb is null) return Results.NotFound();
            // Emptying needs Delete on the folder itself, and this applies to the caller's own
            // folders too.
            if (await MailboxAccessGuard.DenyAsync(sharing, store, p, mb.PrincipalId, mb.Id,
                    SharePermissions.Delete, ct) is { } deniedEmpty) return deniedEmpty;
            var specialUse = mb.SpecialUse;
            // Because && binds tighter than ||, the request is refused when the folder is neither
            // Trash nor Junk, or when it is a notes mirror, whatever its role.
            if (specialUse != SpecialUseFolder.Trash && specialUse != SpecialUseFolder.Junk
                || AppleImapNotesBridge.IsInternalNotesMirrorMailbox(mb))
                return Results.BadRequest(new { Error = "NOT_EMPTYABLE", Message = "Nur Papierkorb und Spam koennen geleert werden." });

            var msgs = await store.ListMessagesInMailboxAsync(mailboxId, false, ct);
            var boxes = await store.ListMailboxesAsync(mb.PrincipalId, ct);
            // Only emptying Junk looks for a Trash folder. Emptying Trash itself leaves trash
            // null, so its messages are soft-deleted.
            var trash = specialUse == SpecialUseFolder.Junk
                ? boxes.FirstOrDefault(b => b.SpecialUse == SpecialUseFolder.Trash)
                : null;

            int count = 0;
            // Messages are handled one call at a time. If one call throws, the messages before it
            // stay moved or deleted, and the rest are left untouched.
            foreach (var m in msgs)
            {
                if (trash is not null)
                    await store.MoveMessageAsync(m.Id, trash.Id, ct);
                else
                    await store.SoftDeleteOrExpungeAsync(m.Id, false, ct);
                count++;
            }

            // Direct custom subfolders are retired too; Outlook roots and notes mirrors
            // are moved up to the top level instead.
            var folderCount = 0;
            // The folder list read before the messages were moved is reused here to find
            // Outlook-owned folders.
            var outlookSync = await OutlookSyncFolders.MailboxIdsAsync(mapi, mb.PrincipalId, boxes, ct);
            // Only direct children with the Custom role are handled, and folders already named
            // with the "__deleted_" prefix are left out. Deeper levels are covered by the subtree
            // retirement.
            foreach (var sub in boxes
                .Where(b => b.ParentId == mb.Id && b.SpecialUse == SpecialUseFolder.Custom
                         && !b.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                // Outlook-owned and notes-mirror subfolders are not retired. Instead they become
                // top-level folders, so they survive the emptied parent.
                if (outlookSync.Contains(sub.Id) || AppleImapNotesBridge.IsInternalNotesMirrorMailbox(sub))
                {
                    // system mirror: move up to the top level
                    await store.UpsertMailboxAsync(sub with { ParentId = null }, ct);
                }
                else
                {
                    // Every folder of the subtree must be accessible before it is retired.
                    if (await SharedMailboxOperations.CanRetireSubtreeAsync(sub, p, boxes, sharing, outlookSync, ct))
                    {
                        await SharedMailboxOperations.RetireFolderAsync(sub, store, ct, outlookSync);
                        folderCount++;
                    }
                }
            }

            // Status describes only how messages were handled. Folder results appear only in
            // FolderCount.
            return Results.Ok(new
            {
                Status = trash is not null ? "moved_to_trash" : "soft_deleted",
                MessageCount = count,
                FolderCount = folderCount
            });
        });

        // This adds further message-list routes to the same /api/mail group.
        group.MapWebmailMessageListEndpoints();

        // GET /deleted-items  (bin view, honours SelfRestorePolicy window)
        group.MapGet("/deleted-items", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            Server.Services.Protect.RestorePolicyService restorePolicy, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // The policy is looked up by the principal's name. When it is disabled, both the bin
            // listing and restore answer 403 SELF_RESTORE_DISABLED.
            var policy = restorePolicy.GetEffective(p.Name);
            if (!policy.Enabled)
            {
                return Results.Json(new { Error = "SELF_RESTORE_DISABLED" }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Days of zero or less means no window. Days = 30 lists only messages deleted within
            // the last 30 days, and a message with no deletion time is then excluded.
            DateTimeOffset? since = policy.Days <= 0
                ? null
                : DateTimeOffset.UtcNow.AddDays(-policy.Days);

            // Only the caller's own soft-deleted messages are listed. Messages in shared mailboxes
            // are not included.
            var msgs = await store.ListSoftDeletedMessagesAsync(p.Id, ct);
            var filtered = msgs
                .Where(m => !since.HasValue || (m.DeletedAtUtc.HasValue && m.DeletedAtUtc.Value >= since.Value))
                .Select(MapMessageListItem)
                .ToList();

            return Results.Ok(filtered);
        });

        // POST /deleted-items/{messageId}/restore
        group.MapPost("/deleted-items/{messageId:guid}/restore", async (
            Guid messageId,
            Guid? targetMailboxId,
            HttpContext http,
            IMailStore store,
            WebAuthnAndStepUpService auth,
            Server.Services.Protect.RestorePolicyService restorePolicy,
            Server.Services.SecurityAuditLogService audit,
            CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var policy = restorePolicy.GetEffective(p.Name);
            if (!policy.Enabled)
            {
                return Results.Json(new { Error = "SELF_RESTORE_DISABLED" }, statusCode: StatusCodes.Status403Forbidden);
            }

            var msg = await store.GetMessageByIdAsync(messageId, ct);
            // Only the caller's own messages can be restored. A foreign or unknown id gives 404.
            if (msg is null || msg.PrincipalId != p.Id) return Results.NotFound();
            // The message must be soft-deleted and still inside the window. Example: with Days =
            // 7, a message deleted eight days ago returns 404, just like one that was never
            // deleted.
            if (msg.DeletedAtUtc is not { } deletedAt
                || (policy.Days > 0 && deletedAt < DateTimeOffset.UtcNow.AddDays(-policy.Days)))
            {
                return Results.NotFound();
            }

            // Audit hook:
            audit.Record(p.Name, "Protect.SelfRestore", p.Id.ToString("D"), http.Connection.RemoteIpAddress,
                $"Requested=1; Message={messageId}; Days={policy.Days}", p.TenantId);

            Guid target;
            // An explicit target must be a mailbox the caller owns, or the request gets a 400 with
            // no body. Its special-use role is not checked.
            if (targetMailboxId is { } explicitTarget)
            {
                // Only own mailboxes are valid restore targets.
                var box = await store.GetMailboxByIdAsync(explicitTarget, ct);
                if (box is null || box.PrincipalId != p.Id) return Results.BadRequest();
                target = box.Id;
            }
            else
            {
                // Without an explicit target, restore into the owner's Inbox.
                var all = await store.ListMailboxesAsync(p.Id, ct);
                // First throws InvalidOperationException when the caller has no Inbox-role folder.
                target = all.First(b => b.SpecialUse == SpecialUseFolder.Inbox).Id;
            }

            // The response is whatever the store returns for the restored message.
            var restored = await store.RestoreSoftDeletedMessageAsync(messageId, target, ct);
            return Results.Ok(restored);
        });

        // GET /search
        group.MapGet("/search", async (string q, Guid? mailboxId, string? from, string? attachment, Guid? ownerId, string? to, string? subject, DateTimeOffset? since, DateTimeOffset? before, bool? hasAttachment, bool? unread, bool? flagged, HttpContext http, IMailStore store, IMapiStore mapi, ISearchEngine search, WebAuthnAndStepUpService auth, SharingService sharing, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // By default the search covers the caller's own mailbox. A mailbox scope or an owner
            // id may change this below.
            var searchOwner = p.Id;
            if (mailboxId is { } mbId)
            {
                var scopeBox = await store.GetMailboxByIdAsync(mbId, ct);
                // An unknown mailboxId leaves the caller as the owner, and the query is still
                // scoped to that id. A mailboxId takes precedence, and ownerId is then ignored.
                if (scopeBox is not null && scopeBox.PrincipalId != p.Id)
                {
                    var denied = await MailboxAccessGuard.DenyAsync(sharing, store, p, scopeBox.PrincipalId, scopeBox.Id,
                        SharePermissions.Read, ct);
                    if (denied is not null) return denied;
                    searchOwner = scopeBox.PrincipalId;   // the indexer scopes on the mailbox OWNER
                }
            }
            else if (ownerId is { } oid && oid != p.Id)
            {
                // An owner search without a mailboxId covers the owner's whole mailbox.
                // The queried owner must be in the caller's tenant.
                var owner = await store.GetPrincipalByIdAsync(oid, ct);
                if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != p.TenantId)
                    return Results.NotFound();
                searchOwner = oid;
            }

            // Over-fetch when post-filtering by attachment/flags; MailboxId scopes the query at the
            // index level (match AND folder), otherwise a match in another folder would pre-empt the
            // limit cut-off and the scoped result would silently come out empty.
            var hits = await search.SearchAsync(new SearchQuery(
                searchOwner,
                mailboxId,
                q,
                From: from,
                To: string.IsNullOrWhiteSpace(to) ? null : to,
                Subject: string.IsNullOrWhiteSpace(subject) ? null : subject,
                AttachmentText: attachment,
                SinceUtc: since?.ToUniversalTime(),
                BeforeUtc: before?.ToUniversalTime(),
                Limit: hasAttachment.HasValue || unread.HasValue || flagged.HasValue ? 500 : 100), ct);

            // Outlook-owned folders are hidden from unscoped results; the folder list is
            // loaded only when there are results.
            var outlookSync = hits.Count > 0 && mailboxId is null
                ? await OutlookSyncFolders.MailboxIdsAsync(
                    mapi, searchOwner, (await store.ListMailboxesAsync(searchOwner, ct)), ct)
                : (IReadOnlySet<Guid>)new HashSet<Guid>();

            // A grant may cover only part of the mailbox hierarchy. Cache the read decision per
            // containing mailbox for this search: subfolder results are thereby reachable without
            // crossing into unshared folders, instead of being collapsed into a mailbox-root denial.
            Dictionary<Guid, bool>? readable = searchOwner != p.Id ? new Dictionary<Guid, bool>() : null;

            var enriched = new List<object>(hits.Count);
            foreach (var hit in hits)
            {
                // Each hit costs one metadata read. Hits whose metadata is missing, belongs to
                // another owner or is soft-deleted are dropped.
                var meta = await store.GetMessageByIdAsync(hit.MessageId, ct);
                if (meta is not null
                    && meta.PrincipalId == searchOwner && meta.DeletedAtUtc is null)
                {
                    // In an unscoped search, Outlook-owned folders are skipped. In a scoped
                    // search, any hit outside the requested mailbox is skipped.
                    if (mailboxId is null ? outlookSync.Contains(meta.MailboxId) : meta.MailboxId != mailboxId)
                        continue;

                    if (readable is not null)
                    {
                        if (!readable.TryGetValue(meta.MailboxId, out var canRead))
                        {
                            // Read permission is evaluated once per containing mailbox id and then
                            // reused for every further hit in the same folder.
                            canRead = await sharing.HasPermissionAsync(p, searchOwner, ShareResourceKind.Mailbox,
                                meta.MailboxId.ToString("D"), SharePermissions.Read, ct);
                            readable[meta.MailboxId] = canRead;
                        }
                        if (!canRead) continue;
                    }

                    // These post-filters apply only when the parameter is present.
                    // hasAttachment=false keeps only messages without attachments.
                    if (hasAttachment.HasValue && meta.HasAttachments != hasAttachment.Value) continue;
                    if (unread.HasValue && ((meta.Flags & MessageFlags.Seen) == 0) != unread.Value) continue;
                    if (flagged.HasValue && ((meta.Flags & MessageFlags.Flagged) != 0) != flagged.Value) continue;
                    // Collection stops at 200 entries. Example: if 500 hits come back and 230 of
                    // them pass every filter, the response holds the first 200 in hit order.
                    if (enriched.Count >= 200) break; // refined-result safety cap
                    enriched.Add(new
                    {
                        MessageId = hit.MessageId,
                        MailboxId = meta.MailboxId,
                        Score = hit.Score,
                        Snippet = hit.Snippet,
                        FromAddress = meta.FromAddress,
                        ToAddresses = meta.ToAddresses,
                        Subject = meta.Subject,
                        InternalDateUtc = meta.InternalDateUtc,
                        HasAttachments = meta.HasAttachments,
                        IsRead = (meta.Flags & MessageFlags.Seen) != 0,
                        IsFlagged = (meta.Flags & MessageFlags.Flagged) != 0
                    });
                }
            }

            return Results.Ok(enriched);
        });

        // POST /send
        group.MapPost("/send", async (ComposeMailRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, MailVotingService voting, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // A non-empty voting option list sends the message through the voting service instead,
            // with the public base URL resolved for it.
            if (req.VotingOptions is { Count: > 0 })
            {
                // Voting mail: the voting service composes and sends it against the public base URL.
                var (votingResult, _) = await voting.SendAsync(p, req, await PublicBaseUrlGuard.ResolveAsync(http, store, ct), delivery, ct);
                return votingResult.Succeeded ? Results.Ok(votingResult) : Results.BadRequest(votingResult);
            }
            var result = await delivery.ComposeAndSendAsync(p, req, true, null, ct);
            // A failure returns 400 with the full result object, not just an error code.
            return result.Succeeded ? Results.Ok(result) : Results.BadRequest(result);
        });

        // POST /drafts         -> save as draft into Drafts folder without SMTP post enqueue
        group.MapPost("/drafts", async (ComposeMailRequestDto req, bool? force, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // A non-null result from DraftGoneAsync stops the save and is returned as it is. The
            // force flag is passed through to it.
            if (await DraftGoneAsync(store, p, req.DraftMessageIdToReplace, force, ct) is { } gone) return gone;

            var result = await delivery.SaveDraftAsync(p, req, req.DraftMessageIdToReplace, ct);
            return result.Succeeded ? Results.Ok(result) : Results.BadRequest(result);
        });

        // PUT /drafts/{draftId}
        group.MapPut("/drafts/{draftId:guid}", async (Guid draftId, bool? markAsUnread, bool? force, ComposeMailRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // This uses the same draft-gone check as saving a new draft, with the route's draft
            // id.
            if (await DraftGoneAsync(store, p, draftId, force, ct) is { } gone) return gone;

            var resultDto = await delivery.SaveDraftAsync(p, req, draftId, ct);
            if (!resultDto.Succeeded) return Results.BadRequest(resultDto);

            // Leaving a draft must NOT flip an unread draft to read: restore the stored flags
            // when the client asks for it.
            if (markAsUnread == false && resultDto.DraftMessageId.HasValue)
            {
                var original = await store.GetMessageByIdAsync(resultDto.DraftMessageId.Value, ct);
                if (original is not null)
                    await store.UpdateMessageFlagsAsync(original.Id, original.Flags, original.Keywords, ct);
            }

            return Results.Ok(resultDto);
        });

        // DELETE /drafts/{draftId}[?markAsUnread=false]
        group.MapDelete("/drafts/{draftId:guid}", async (Guid draftId, bool? markAsUnread, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var meta = await store.GetMessageByIdAsync(draftId, ct);
            // Only the caller's own drafts can be deleted. Foreign or unknown ids give 404.
            if (meta is null || meta.PrincipalId != p.Id) return Results.NotFound();

            await store.SoftDeleteOrExpungeAsync(draftId, hardDelete: false, ct);

            // A cancelled reply to a protected message leaves the original's read state as it was.
            if (markAsUnread == false
                && meta.Subject?.StartsWith("[NXG: protected]", StringComparison.OrdinalIgnoreCase) == true
                && meta.Subject.Split(" ref:") is [_, var refText, ..] && Guid.TryParse(refText, out var originalId))
            {
                // The original message id is read from the text after " ref:" in a subject of the
                // form "[NXG: protected] ... ref:<message id>". A subject without a valid id there
                // leaves nothing to restore.
                var original = await store.GetMessageByIdAsync(originalId, ct);
                // The original's stored flags and keywords are written back unchanged. A missing
                // original is skipped silently.
                if (original is not null)
                    await store.UpdateMessageFlagsAsync(original.Id, original.Flags, original.Keywords, ct);
            }

            return Results.Ok(new { Status = "deleted" });
        });

        group.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CalendarService calendar, WebmailUserSettingsService userSettings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var addrs = await store.ListAddressesAsync(p.Id, ct);
            var activeSieve = await store.GetActiveSieveScriptAsync(p.Id, ct);
            var (mfaEnrolled, hasPasskey, recoveryLeft) = await auth.GetMfaStatusAsync(p, ct);

            // Visual rules come from the active script's JSON. A missing script, blank JSON or a
            // JSON null produces an empty array, while malformed JSON throws.
            VisualRule[] rules = activeSieve is not null && !string.IsNullOrWhiteSpace(activeSieve.VisualRulesJson)
                ? JsonSerializer.Deserialize<VisualRule[]>(activeSieve.VisualRulesJson) ?? Array.Empty<VisualRule>()
                : Array.Empty<VisualRule>();

            // Persisted absence/reply settings.
            var ar = userSettings.GetAutoReply(p.Id);

            // The identity service is optional. Without it, IdentityManagement is null and
            // ManagedFields is empty.
            var identityDescriptor = http.RequestServices.GetService<Server.Services.Identity.IdentitySourceService>()
                ?.Describe(p);

            // The response also carries three version stamps, for signature, rules and vacation.
            // Clients send these back as If-Match on the matching PUT routes.
            return Results.Ok(new
            {
                p.DisplayName,
                p.Name,
                p.SignatureHtml,
                p.SignatureText,
                VacationResponder = new
                {
                    Enabled = p.VacationEnabled,
                    p.VacationSubject,
                    p.VacationBody,
                    p.VacationStartsAtUtc,
                    p.VacationExpiresAtUtc,
                    CalendarBlock = await calendar.HasVacationEntryAsync(p, ct),
                    ar.InternalHtml,
                    ar.ExternalMode,
                    ar.ExternalAudience,
                    ar.ExternalSubject,
                    ar.ExternalBody,
                    ar.ExternalHtml,
                    ar.DeclineNewInvitations,
                    ar.DeclineExistingMeetings,
                    ar.DeclineComment
                },
                ExternalForward = new { p.ForwardAddress, ForwardKeepOriginal = p.ForwardKeepOriginal },
                AliasAddresses = addrs.Select(a => new { a.Address, a.IsPrimary, a.IsMasked, a.Description, a.IsEnabled, a.CreatedAtUtc }),
                SieveRules = rules,
                SieveScript = activeSieve?.SieveSource ?? string.Empty,

                // Conflict-stamp versions for the cross-device settings contract: each settings
                // section's PUT may carry If-Match with the GET-side version; the server answers
                // 409 when the stored state changed in between instead of silently overwriting
                // configuration edited on another device.
                SignatureVersion = SettingsVersions.Signature(p),
                RulesVersion = SettingsVersions.Rules(activeSieve?.VisualRulesJson, activeSieve?.SieveSource),
                VacationVersion = SettingsVersions.Vacation(p, ar),

                Mfa = new
                {
                    MfaEnrolled = mfaEnrolled,
                    HasPasskey = hasPasskey,
                    RecoveryCodesRemaining = recoveryLeft
                },

                IdentityManagement = identityDescriptor is null
                    ? null
                    : new
                    {
                        identityDescriptor.Source,
                        identityDescriptor.SourceName,
                        identityDescriptor.ManagedFields,
                        identityDescriptor.PasswordManagedExternally,
                        identityDescriptor.AppPasswordRecommended
                    },
                ManagedFields = http.RequestServices.GetService<Server.Services.Identity.IdentitySourceService>()
                    ?.Describe(p).ManagedFields ?? Array.Empty<string>()
            });
        });

        // PUT /settings/profile
        group.MapPut("/settings/profile", async (UpdateProfileSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, WebmailUserSettingsService userSettings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // If-Match signature version: a signature edited on another device since this
            // client loaded it must not be silently overwritten.
            if (!string.IsNullOrWhiteSpace(req.IfMatch) && SettingsVersions.Signature(p) != req.IfMatch)
                return Results.Json(new { Error = "SIGNATURE_CONFLICT", Message = "The signature was changed elsewhere in the meantime." }, statusCode: StatusCodes.Status409Conflict);

            // Conflict guard: a managed display name is rewritten by its identity source on the
            // next sync, so only writable (manual) identities may change it.
            bool namesEditable = UserSettingsEndpoints.NamesEditable(p, directory, userSettings, http.RequestServices);

            // Sanitize the signature with the same strict HTML allow-list as message bodies.
            var signatureHtml = req.SignatureHtml == null ? p.SignatureHtml : UserSettingsEndpoints.CleanSignatureHtml(req.SignatureHtml);

            // DisplayName changes only when names are editable and the trimmed value is non-empty.
            // Explicit SignatureText wins. If only HTML was sent, the text is derived from the
            // cleaned HTML; if neither was sent, the stored text stays.
            var updated = p with {
                DisplayName = namesEditable && req.DisplayName is not null && req.DisplayName.Trim().Length > 0
                    ? req.DisplayName.Trim()
                    : p.DisplayName,
                SignatureHtml = signatureHtml,
                SignatureText = req.SignatureText ?? (req.SignatureHtml != null
                    ? AutoReplyService.HtmlToText(signatureHtml)
                    : p.SignatureText)
            };

            await store.UpsertPrincipalAsync(updated, ct);
            // The new signature version is returned so the client can use it as the next If-Match.
            return Results.Ok(new { Success = true, SignatureVersion = SettingsVersions.Signature(updated) });
        });

        // PUT /settings/vacation
        group.MapPut("/settings/vacation", async (UpdateVacationSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CalendarService calendar, WebmailUserSettingsService userSettings, AutoReplyService autoReplies, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // If-Match version: auto-replies touched on another device since this client
            // loaded them conflict-stamp instead of being silently clobbered.
            if (!string.IsNullOrWhiteSpace(req.IfMatch) && SettingsVersions.Vacation(p, userSettings.GetAutoReply(p.Id)) != req.IfMatch)
                return Results.Json(new { Error = "VACATION_CONFLICT", Message = "The automatic reply was changed elsewhere in the meantime." }, statusCode: StatusCodes.Status409Conflict);

            // When both dates are sent, the end must be strictly after the start, so equal times
            // are rejected. A single date on its own passes this check.
            if (req.StartsAtUtc.HasValue && req.ExpiresAtUtc.HasValue && req.ExpiresAtUtc.Value <= req.StartsAtUtc.Value)
                return Results.BadRequest(new { Error = "INVALID_PERIOD", Message = "Das Ende muss nach dem Beginn liegen." });
            // When the responder is enabled with any calendar option set to true, both dates are
            // required.
            if (req.Enabled && (req.DeclineNewInvitations == true || req.DeclineExistingMeetings == true || req.CalendarBlock == true)
                && (req.StartsAtUtc is null || req.ExpiresAtUtc is null))
                return Results.BadRequest(new { Error = "PERIOD_REQUIRED", Message = "Für Kalenderoptionen bitte Beginn und Ende angeben." });

            // Keep the HTML body as authored after sanitizing; the plain-text body is derived
            // from the HTML when the client sent no text alongside it.
            string bodyHtml = req.BodyHtml == null ? userSettings.GetAutoReply(p.Id).InternalHtml : UserSettingsEndpoints.CleanSignatureHtml(req.BodyHtml);
            // A non-blank Body is used as sent. Otherwise the text is derived from the resolved
            // HTML, which is either the stored HTML or the cleaned new HTML.
            string body = !string.IsNullOrWhiteSpace(req.Body)
                ? req.Body!
                : AutoReplyService.HtmlToText(bodyHtml);

            // Extended reply and calendar options are stored beside the principal.
            var existingAr = userSettings.GetAutoReply(p.Id);
            // Each extra option that is null in the request keeps its stored value. A new
            // ExternalBodyHtml without ExternalBody also derives the external text from that HTML.
            await userSettings.SaveAutoReplyAsync(p.Id, new AutoReplyExtras
            {
                InternalHtml = bodyHtml,
                ExternalMode = req.ExternalMode ?? existingAr.ExternalMode,
                ExternalAudience = req.ExternalAudience ?? existingAr.ExternalAudience,
                ExternalSubject = req.ExternalSubject ?? existingAr.ExternalSubject,
                ExternalBody = req.ExternalBody ?? (req.ExternalBodyHtml != null ? AutoReplyService.HtmlToText(req.ExternalBodyHtml) : existingAr.ExternalBody),
                ExternalHtml = req.ExternalBodyHtml == null ? existingAr.ExternalHtml : UserSettingsEndpoints.CleanSignatureHtml(req.ExternalBodyHtml),
                DeclineNewInvitations = req.DeclineNewInvitations ?? existingAr.DeclineNewInvitations,
                DeclineExistingMeetings = req.DeclineExistingMeetings ?? existingAr.DeclineExistingMeetings,
                DeclineComment = req.DeclineComment ?? existingAr.DeclineComment
            }, ct);

            // A fresh period resets the once-per-sender memory so a recurring or
            // re-enabled absence notice answers everyone again on schedule.
            bool restarted = req.Enabled && (!p.VacationEnabled
                || p.VacationStartsAtUtc != req.StartsAtUtc);

            // A null Subject is stored as empty. The dates are overwritten exactly as sent, so an
            // omitted date clears the stored one.
            var updated = p with {
                VacationEnabled = req.Enabled,
                VacationSubject = req.Subject ?? string.Empty,
                VacationBody = body,
                VacationStartsAtUtc = req.StartsAtUtc,
                VacationExpiresAtUtc = req.ExpiresAtUtc
            };

            await store.UpsertPrincipalAsync(updated, ct);

            // Recompile the active Sieve script.
            await delivery.RecompilePrincipalSieveAsync(updated, null, ct);

            // Sender memory is reset on a restart and also whenever the responder is turned off.
            if (restarted || !req.Enabled)
                await autoReplies.ResetRepliesAsync(p.Id, ct);

            // An unrecognized or missing language falls back to "de". This language is used for
            // the calendar entry title and the meeting mails.
            string adminLanguage = UiLanguages.Normalize(req.Language) ?? "de";

            // The calendar entry is only touched when the client sent the calendar switch.
            if (req.CalendarBlock is { } calendarBlock)
                await calendar.SyncVacationAsync(updated, calendarBlock && req.Enabled,
                    req.StartsAtUtc, req.ExpiresAtUtc, I18n.T(adminLanguage, "server.calendar.outOfOffice"), adminLanguage, ct);

            // While the absence notice is active, existing meetings in the period can be declined and cancelled.
            int parentsDecoupled = 0;
            if (req.Enabled && req.DeclineExistingMeetings == true && req.StartsAtUtc is not null
                && req.ExpiresAtUtc is not null)
            {
                var publicBase = await PublicBaseUrlGuard.ResolveAsync(http, store, ct);
                // The time zone comes from the request, then the user's stored setting, and
                // finally "Europe/Berlin".
                var tz = string.IsNullOrWhiteSpace(req.TimeZone)
                    ? (userSettings.Get(p.Id).TimeZone is { Length: > 0 } storedTz ? storedTz : "Europe/Berlin")
                    : req.TimeZone!;
                var context = new CalendarMailContext(publicBase, adminLanguage, tz);
                parentsDecoupled = await autoReplies.DeclineAndCancelMeetingsAsync(updated, req.StartsAtUtc.Value, req.ExpiresAtUtc.Value, context, ct);
            }

            // The version is recomputed from the updated principal and the freshly stored extras,
            // ready for the next If-Match.
            return Results.Ok(new
            {
                Success = true,
                ParentsDecoupled = parentsDecoupled,
                VacationVersion = SettingsVersions.Vacation(updated, userSettings.GetAutoReply(p.Id))
            });
        });

        // PUT /settings/forwarding
        group.MapPut("/settings/forwarding", async (UpdateForwardingSettingsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            // A blank address clears forwarding. Any other address is trimmed and lower-cased
            // before it is checked and stored.
            string? targetAddr = string.IsNullOrWhiteSpace(req.ForwardAddress) ? null : req.ForwardAddress.Trim().ToLowerInvariant();

            // External forwarding targets need a fresh step-up confirmation:
            if (targetAddr != null)
            {
                // The only syntax check is that an '@' is present. The domain part is whatever
                // follows the last '@'.
                if (!targetAddr.Contains('@'))
                {
                    return Results.BadRequest(new { Error = "INVALID_ADDRESS", Message = "Forwarding address must be a valid email." });
                }
                var atIdx = targetAddr.LastIndexOf('@');
                var domainName = targetAddr[(atIdx + 1)..];
                
                var domain = await store.GetDomainByNameAsync(domainName, ct);
                // A target counts as external when its domain is unknown to the store or belongs
                // to another tenant.
                var isExternal = domain is null || domain.TenantId != p.TenantId;

                // Skip the step-up when the target is unchanged (already confirmed).
                if (isExternal && !string.Equals(targetAddr, p.ForwardAddress, StringComparison.OrdinalIgnoreCase))
                {
                    // The step-up token is validated and consumed in one call, so a token works
                    // only once. A failure returns 403 with the service's own error code.
                    var (authenticated, errorCode, message) = await auth.ValidateAndConsumeStepUpAsync(p, "external-forwarding", req.StepUpToken, ct);
                    if (!authenticated)
                    {
                        return Results.Json(new { Error = errorCode, Message = message }, statusCode: StatusCodes.Status403Forbidden);
                    }
                }
            }

            // Forwarding is written to the principal before the Sieve script is recompiled, so the
            // new script includes it.
            var updated = p with {
                ForwardAddress = targetAddr,
                ForwardKeepOriginal = req.KeepLocalCopy
            };

            await store.UpsertPrincipalAsync(updated, ct);

            // Recompile Sieve scripts with user-owned extensions preserved (see RecompilePrincipalSieveAsync).
            await delivery.RecompilePrincipalSieveAsync(updated, null, ct);

            return Results.Ok(new { Success = true });
        });

        // PUT /rules
        group.MapPut("/rules", async (SaveVisualRulesDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, LocalMailDeliveryAndComposeService delivery, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The rules conflict check uses the stored visual-rules JSON and the Sieve source, so
            // a change to either one on another device causes a 409.
            if (!string.IsNullOrWhiteSpace(req.IfMatch))
            {
                var current = await store.GetActiveSieveScriptAsync(p.Id, ct);
                if (SettingsVersions.Rules(current?.VisualRulesJson, current?.SieveSource) != req.IfMatch)
                    return Results.Json(new { Error = "RULES_CONFLICT", Message = "The rules were changed elsewhere in the meantime." }, statusCode: StatusCodes.Status409Conflict);
            }

            // A non-null reason means the submitted rules use an AI feature that is not available.
            // The save is then rejected before any step-up is asked for.
            var aiDenyReason = await AiRuleEndpoints.RulesDenyReasonAsync(http, p, req.Rules, ct);
            if (aiDenyReason is not null)
                return Results.BadRequest(new { Error = "AI_RULES_UNAVAILABLE", Message = aiDenyReason });

            // Redirect targets outside the tenant need a fresh step-up confirmation.
            var redirectTargets = (req.Rules ?? Array.Empty<VisualRule>())
                .SelectMany(r => r.Actions ?? Array.Empty<VisualRuleAction>())
                .Where(a => (a.Type is VisualActionType.ForwardTo or VisualActionType.ForwardCopyTo)
                    && !string.IsNullOrWhiteSpace(a.Value))
                .Select(a => a.Value);
            // A single step-up covers every unapproved target in the request. On refusal, the 403
            // lists those targets.
            var unapproved = await ExternalForwardingGuard.FindUnapprovedExternalTargetsAsync(store, p, redirectTargets, ct);
            if (unapproved.Count > 0)
            {
                var (authenticated, errorCode, message) = await auth.ValidateAndConsumeStepUpAsync(p, "external-forwarding", req.StepUpToken, ct);
                if (!authenticated)
                    return Results.Json(new { Error = errorCode, Message = message, Targets = unapproved }, statusCode: StatusCodes.Status403Forbidden);
            }

            // The rules, which may be null, are compiled into the principal's active script. The
            // script is then re-read so the response shows what was stored.
            await delivery.RecompilePrincipalSieveAsync(p, req.Rules, ct);

            var activeSieve = await store.GetActiveSieveScriptAsync(p.Id, ct);
            return Results.Ok(new
            {
                Success = true,
                // Echo the compiled script so the UI can show it.
                SieveSource = activeSieve?.SieveSource ?? string.Empty,
                RulesVersion = SettingsVersions.Rules(activeSieve?.VisualRulesJson, activeSieve?.SieveSource)
            });
        });

        // POST /rules/test
        group.MapPost("/rules/test", async (TestRulesRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var activeSieve = await store.GetActiveSieveScriptAsync(p.Id, ct);
            // With no active script, or an empty one, the result is an empty evaluation with
            // status 200, not an error.
            if (activeSieve is null || string.IsNullOrWhiteSpace(activeSieve.SieveSource))
            {
                return Results.Ok(new SieveEvaluationResult());
            }

            var engine = new SieveEngine();
            // The test runs against a synthetic message built only from the request: envelope,
            // size, attachment flag and three headers. Nothing is read from stored mail.
            var context = new SieveMessageContext
            {
                EnvelopeFrom = req.From,
                EnvelopeTo = req.To,
                SizeBytes = req.SizeBytes,
                HasAttachments = req.HasAttachments,
                Headers = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
                {
                    ["From"] = new[] { req.From },
                    ["To"] = new[] { req.To },
                    ["Subject"] = new[] { req.Subject }
                }
            };

            try
            {
                var result = engine.Evaluate(activeSieve.SieveSource, context);
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is SieveSyntaxException or SieveRuntimeLimitException)
            {
                return Results.BadRequest(new { Error = ex.Message });
            }
        });

        // POST /masked-emails
        group.MapPost("/masked-emails", async (CreateMaskedEmailDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var atIdx = p.Name.LastIndexOf('@');
            var domainSuffix = atIdx > 0 ? p.Name[(atIdx + 1)..] : "localhost";
            // Four random bytes give eight lowercase hex digits, so the address has the form
            // "mask-" plus eight hex digits at the domain.
            var prefix = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
            var newMaskedAddress = $"mask-{prefix}@{domainSuffix}";

            // The alias is created enabled, masked and non-primary. A blank description becomes
            // "Masked Privacy Alias", and any other description is trimmed.
            var pa = new Evribex.Core.Domain.PrincipalAddress
            {
                Address = newMaskedAddress,
                PrincipalId = p.Id,
                TenantId = p.TenantId,
                IsPrimary = false,
                IsMasked = true,
                Description = string.IsNullOrWhiteSpace(req.Description) ? "Masked Privacy Alias" : req.Description.Trim(),
                IsEnabled = true
            };

            await store.UpsertAddressAsync(pa, ct);
            return Results.Ok(pa);
        });

        // DELETE /addresses/{address}
        group.MapDelete("/addresses/{address}", async (string address, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();

            var addrs = await store.ListAddressesAsync(p.Id, ct);
            // The address is matched case-insensitively against the caller's own aliases. An
            // unknown address returns success, so repeated deletes are harmless.
            var match = addrs.FirstOrDefault(a => a.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                // Idempotent delete: the requested alias is already gone.
                return Results.Ok(new { Success = true });
            }

            // Users may delete only masked, non-primary aliases. Primary addresses and
            // administrator-assigned aliases get 403.
            if (match.IsPrimary || !match.IsMasked)
            {
                return Results.Json(new { Error = "ALIAS_ADMIN_MANAGED", Message = "Hauptadressen und vom Administrator zugewiesene Aliase können nur im Admin-Cockpit entfernt werden." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // The delete uses the alias's stored spelling, not the form in the URL.
            await store.DeleteAddressAsync(match.Address, ct);
            return Results.Ok(new { Success = true });
        });

        // Draft routes are registered on the root builder rather than on the /api/mail group, so
        // their paths are whatever that method defines.
        app.MapWebmailDraftEndpoints();
    }
}
