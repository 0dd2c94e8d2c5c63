/*
 * Maps the HTTP endpoints of the online mail archive. One route group under /api/mail/archive acts
 * on the caller's own account, and one under /api/admin/archive acts on a chosen user or on tenant
 * and domain defaults. Every handler first resolves the caller and returns early on refusal. Admin
 * handlers then pass the target id through ScopedUserAsync, so an admin whose role is not
 * ServerAdmin reaches only users of their own tenant. Archiving, config resolution and persistence
 * are left to OnlineArchiveService; the handlers validate input, turn its error codes into HTTP
 * statuses and build the JSON through FolderViewAsync and AdminViewAsync.
 */
using Evribex.Core;
using Evribex.Core.Domain;
using Evribex.Protocols.Notes;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Security.Auth;
using Evribex.Core.Abstractions;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Online-Archiv.
/// <para>
/// Nutzer-Endpunkte (eigenes Konto): Status &amp; Ordnerliste, Verschieben,
/// „Nie archivieren"-Flag. Admin-Endpunkte (Operator+):
/// Archivstatus je Konto, Einstellungen setzen, Richtlinie ausführen, Standardwerte.
/// </para>
/// </summary>
public static class OnlineArchiveEndpoints
{
    /// <summary>
    /// Extension method that registers all routes of both groups on the given builder.
    /// </summary>
    public static void MapOnlineArchiveEndpoints(this IEndpointRouteBuilder app)
    {
        // ------------------------------------------------------------------ Nutzer

        var user = app.MapGroup("/api/mail/archive");

        user.MapGet("", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (who, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (who is null) return Results.Unauthorized();

            // The archive store is loaded only when the effective config says enabled. A disabled
            // account therefore gets null for the store fields, usedBytes 0 and an empty folder
            // list.
            var cfg = archive.GetConfig(who);
            var store2 = cfg.Enabled ? await archive.GetArchiveAsync(who, true, ct) : null;

            // Ordnerliste des Archiv-Spiegels — die Übersicht zeigt, was dorthin
            // verschoben wird, ohne einen Ordner einzeln anstoßen zu müssen.
            var folders = store2 is null ? [] : await FolderViewAsync(store, store2.Id, ct);

            // The reported enabled flag depends on whether an archive store was returned, not on
            // cfg.Enabled alone.
            return Results.Ok(new
            {
                enabled = store2 is not null,
                storeId = store2?.Id,
                mailboxName = store2?.DisplayName,
                quotaBytes = cfg.QuotaBytes,
                usedBytes = store2?.UsedBytes ?? 0L,
                policyEnabled = cfg.PolicyEnabled,
                ageDays = cfg.AgeDays,
                excludedSpecialUses = cfg.ExcludedSpecialUses.Select(x => x.ToString()),
                neverArchiveFolderIds = cfg.NeverArchiveFolderIds,
                lastPolicyRunUtc = cfg.LastPolicyRunUtc,
                folders
            });
        });

        // Einzelne Nachrichten verschieben (Nutzer-Aktion „Archivieren").
        user.MapPost("/messages", async (ArchiveMessagesDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (who, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (who is null) return Results.Unauthorized();
            // A null list counts as empty. Duplicates are removed before the cap of 1000 applies,
            // so 1500 ids containing 600 repeats keep all 900 distinct ones.
            var ids = (req.MessageIds ?? []).Distinct().Take(1000).ToList();
            if (ids.Count == 0) return Results.BadRequest(new { error = "NO_MESSAGES", message = "Keine Nachrichten angegeben." });

            // moved and failed accumulate across the loop so that a partial result can still be
            // reported.
            var moved = 0;
            var failed = new List<object>();
            foreach (var id in ids)
            {
                var result = await archive.ArchiveMessageAsync(who, id, ct);
                if (result.Ok) { moved++; continue; }
                failed.Add(new { id, error = result.Error });
                // Only these two codes stop the loop. They answer 409 for a disabled archive and
                // 507 for a full quota, and they still report what was moved earlier. Any other
                // per-message error is recorded and the loop carries on.
                if (result.Error is "ARCHIVE_DISABLED" or "ARCHIVE_QUOTA")
                    return Results.Json(new { error = result.Error, message = result.Message, moved, failed },
                        statusCode: result.Error == "ARCHIVE_DISABLED" ? 409 : 507);
            }
            // Returns 200 even when some messages failed; callers must inspect failed.
            return Results.Ok(new { moved, failed });
        });

        // Ganzen Ordner archivieren (Rekursion inkl. Kinder) — der Hebel, mit
        // dem Abo-Sammelordner wie „Newsletter" in einem Zug ins Archiv wandern.
        user.MapPost("/folders/{folderId:guid}", async (Guid folderId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (who, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (who is null) return Results.Unauthorized();

            // ArchiveFolderAsync returns the count moved so far together with a result, so a
            // failure still reports partial progress.
            var (moved, result) = await archive.ArchiveFolderAsync(who, folderId, true, ct);
            // NOT_FOUND maps to 404 and ARCHIVE_DISABLED to 409. Every other error code, including
            // unexpected ones, falls through to 507.
            if (!result.Ok)
                return Results.Json(new { error = result.Error, message = result.Message, moved },
                    statusCode: result.Error switch { "NOT_FOUND" => 404, "ARCHIVE_DISABLED" => 409, _ => 507 });
            return Results.Ok(new { moved });
        });

        user.MapPut("/never-archive", async (ArchiveNeverDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (who, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (who is null) return Results.Unauthorized();

            // The folder must exist and belong to the caller; a folder of another account answers
            // 404 just like a missing one.
            var mb = await store.GetMailboxByIdAsync(req.FolderId, ct);
            if (mb is null || mb.PrincipalId != who.Id) return Results.NotFound();

            var record = await archive.UpdateUserAsync(who.Id, u =>
            {
                // Removing first and then adding keeps the id from appearing twice when Never is
                // true. With Never false, the remove alone clears the flag, and a repeated call
                // changes nothing.
                u.NeverArchiveFolderIds.Remove(req.FolderId);
                if (req.Never) u.NeverArchiveFolderIds.Add(req.FolderId);
            }, ct);
            return Results.Ok(new { neverArchiveFolderIds = record.NeverArchiveFolderIds });
        });

        // ------------------------------------------------------------------ Admin

        var admin = app.MapGroup("/api/admin/archive");

        admin.MapGet("/users/{id:guid}", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;

            // ScopedUserAsync returns null for missing, deleted, non-user or out-of-tenant
            // principals, and all of these become 404.
            var user = await ScopedUserAsync(store, adminUser!, id, ct);
            if (user is null) return Results.NotFound();
            return Results.Ok(await AdminViewAsync(store, archive, user, ct));
        });

        admin.MapPut("/users/{id:guid}", async (Guid id, AdminUserArchiveDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;

            var user = await ScopedUserAsync(store, adminUser!, id, ct);
            if (user is null) return Results.NotFound();

            // Null values pass, because the relational patterns do not match null. QuotaBytes 0 is
            // accepted; AgeDays must lie in 1..36500, so 0 or 40000 is rejected.
            if (req.QuotaBytes is < 0 || req.AgeDays is < 1 or > 36500)
                return Results.BadRequest(new { error = "INVALID_VALUE", message = "Kontingent oder Alter ist ungültig." });

            // Inherit names match regardless of case, so "AgeDays" and "agedays" both reset
            // ageDays.
            var inherit = (req.Inherit ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            await archive.UpdateUserAsync(user.Id, u =>
            {
                // Explicit values are applied first and the inherit resets after them. A request
                // with Enabled=true and inherit ["enabled"] therefore leaves Enabled null, which
                // means the default is inherited.
                if (req.Enabled is { } en) u.Enabled = en;
                if (req.QuotaBytes is { } q) u.QuotaBytes = q;
                if (req.PolicyEnabled is { } pe) u.PolicyEnabled = pe;
                if (req.AgeDays is { } a) u.AgeDays = a;
                if (inherit.Contains("enabled")) u.Enabled = null;
                if (inherit.Contains("quotaBytes")) u.QuotaBytes = null;
                if (inherit.Contains("policyEnabled")) u.PolicyEnabled = null;
                if (inherit.Contains("ageDays")) u.AgeDays = null;
            }, ct);

            // Kontingent im Bestandsarchiv mitziehen, falls es schon existiert.
            await archive.GetArchiveAsync(user, true, ct);
            // The response shows the state after the update, built with the same view as the GET.
            return Results.Ok(await AdminViewAsync(store, archive, user, ct));
        });

        // Richtlinie jetzt ausführen (z. B. nach Senken des Alters).
        admin.MapPost("/users/{id:guid}/run-policy", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;

            var user = await ScopedUserAsync(store, adminUser!, id, ct);
            if (user is null) return Results.NotFound();
            // Checks the effective config, which may come from a default rather than the user's
            // own record, before running the policy.
            if (!archive.GetConfig(user).Enabled)
                return Results.Json(new { error = "ARCHIVE_DISABLED", message = "Für dieses Konto ist kein Online-Archiv aktiviert." }, statusCode: 409);

            // Uses the current UTC time as the reference for the age check and returns the number
            // of messages moved.
            var moved = await archive.RunPolicyAsync(user, DateTimeOffset.UtcNow, true, ct);
            return Results.Ok(new { moved });
        });

        // Standardwerte je Mandant/Domain.
        admin.MapGet("/defaults", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;

            // A ServerAdmin passes null instead of a tenant id; any other admin is restricted to
            // their own tenant's domains.
            var domains = await store.ListDomainsAsync(adminUser!.Role == AdminRole.ServerAdmin ? null : adminUser.TenantId, ct);
            // ServerAdmins get every tenant. Other admins get only their own tenant, or an empty
            // list if it cannot be loaded.
            var tenants = adminUser.Role == AdminRole.ServerAdmin
                ? await store.ListTenantsAsync(ct)
                : await store.GetTenantByIdAsync(adminUser.TenantId, ct) is { } own ? [own] : (IReadOnlyList<Tenant>)[];

            // When no defaults are stored for a scope, autoEnable reads false and every other
            // field reads null.
            object? View(string scope, Guid id, string name)
            {
                var d = archive.DefaultsOf(scope, id);
                return new
                {
                    scope, id, name,
                    autoEnable = d?.AutoEnable ?? false,
                    quotaBytes = d?.QuotaBytes,
                    policyEnabled = d?.PolicyEnabled,
                    ageDays = d?.AgeDays,
                    excludedSpecialUses = d?.ExcludedSpecialUses
                };
            }

            // The system block is a fixed literal: 53687091200 bytes is 50 GiB, 730 days is the
            // age, and Drafts is excluded. Only domains without a PrimaryDomainId are listed.
            return Results.Ok(new
            {
                system = new { quotaBytes = 53687091200L, ageDays = 730,
                    excludedSpecialUses = new[] { nameof(SpecialUseFolder.Drafts) } },
                tenants = tenants.Select(t => View("tenant", t.Id, t.Name)),
                domains = domains.Where(d => d.PrimaryDomainId is null).Select(d => View("domain", d.Id, d.Name))
            });
        });

        admin.MapPut("/defaults", async (AdminArchiveDefaultsDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, OnlineArchiveService archive, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (deny is not null) return deny;

            // Scope is trimmed and lower-cased, so " Domain " is treated as "domain".
            var scope = (req.Scope ?? string.Empty).Trim().ToLowerInvariant();
            Guid ownerTenantId;
            // Tenant scope takes ScopeId as the owning tenant without looking it up. Domain scope
            // requires the domain to exist and takes its tenant.
            if (scope == "tenant") ownerTenantId = req.ScopeId;
            else if (scope == "domain" && await store.GetDomainByIdAsync(req.ScopeId, ct) is { } d) ownerTenantId = d.TenantId;
            else return Results.BadRequest(new { error = "INVALID_SCOPE", message = "Bereich muss tenant oder domain sein." });

            // Another tenant's scope answers 404 rather than 403.
            if (adminUser!.Role != AdminRole.ServerAdmin && ownerTenantId != adminUser.TenantId)
                return Results.NotFound();

            if (req.QuotaBytes is < 0 || req.AgeDays is < 1 or > 36500)
                return Results.BadRequest(new { error = "INVALID_VALUE", message = "Kontingent oder Alter ist ungültig." });

            // A null list stays null. Names parse case-insensitively; unknown names and None are
            // dropped, and the rest are normalized to the enum spelling and deduplicated. For
            // example, ["drafts","Drafts","bogus","none"] becomes ["Drafts"].
            var excluded = req.ExcludedSpecialUses?
                .Where(x => Enum.TryParse<SpecialUseFolder>(x, true, out var s) && s != SpecialUseFolder.None)
                .Select(x => Enum.Parse<SpecialUseFolder>(x, true).ToString())
                .Distinct().ToList();

            // Every field is overwritten from the request, so a field the request omits is stored
            // as null rather than kept.
            var saved = await archive.UpdateDefaultsAsync(scope, req.ScopeId, d =>
            {
                d.AutoEnable = req.AutoEnable;
                d.QuotaBytes = req.QuotaBytes;
                d.PolicyEnabled = req.PolicyEnabled;
                d.AgeDays = req.AgeDays;
                d.ExcludedSpecialUses = excluded!;
            }, ct);
            // Returns the record as saved by the service.
            return Results.Ok(saved);
        });
    }

    // ------------------------------------------------------------------ Helfer

    /// <summary>
    /// Geteilte Ordnerübersicht für Nutzer- <b>und</b> Admin-Sicht — ein Katalog,
    /// derselbe Sortierschlüssel, identisches JSON. Fällt die Sicht doch einmal
    /// auseinander, sieht der Administrator nicht, was der Nutzer wirklich hat.
    /// </summary>
    internal static async Task<List<object>> FolderViewAsync(IMailStore store, Guid ownerId, CancellationToken ct)
    {
        // Default mailboxes are created before listing so that the special folders appear even for
        // a new archive store.
        await store.EnsureDefaultMailboxesAsync(ownerId, ct);
        var all = await store.ListMailboxesAsync(ownerId, ct);
        // Hides the Apple notes mirror mailbox and any folder whose name starts with "__deleted_".
        // Sorting is Inbox, Sent, Drafts, Archive, Trash, Junk, then all others, each bucket
        // ordered by name ignoring case. A custom folder "b" therefore follows "A" but comes after
        // Junk.
        return all.Where(f => !AppleImapNotesBridge.IsInternalNotesMirrorMailbox(f)
                           && !f.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.SpecialUse switch
            {
                SpecialUseFolder.Inbox => 0, SpecialUseFolder.Sent => 1, SpecialUseFolder.Drafts => 2,
                SpecialUseFolder.Archive => 3, SpecialUseFolder.Trash => 4, SpecialUseFolder.Junk => 5, _ => 6
            })
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => (object)new
            {
                id = f.Id,
                parentId = f.ParentId,
                name = f.Name,
                specialUse = f.SpecialUse.ToString(),
                messageCount = f.MessageCount,
                unseenCount = f.UnseenCount,
                bytes = f.TotalBytes
            })
            .ToList();
    }

    /// <summary>
    /// Resolves an admin's target user; it returns null unless the id names a live principal of
    /// type User that the admin may see.
    /// </summary>
    private static async Task<Principal?> ScopedUserAsync(IMailStore store, Principal adminUser, Guid id, CancellationToken ct)
    {
        var user = await store.GetPrincipalByIdAsync(id, ct);
        if (user is null || user.DeletedAtUtc.HasValue || user.Type != PrincipalType.User) return null;
        // A ServerAdmin sees users of any tenant; other admins only see users of their own tenant.
        return adminUser.Role == AdminRole.ServerAdmin || user.TenantId == adminUser.TenantId ? user : null;
    }

    /// <summary>
    /// Combines the effective config from GetConfig with the user's own stored record from
    /// RecordOf, so the admin sees both the resolved values and what was set directly.
    /// </summary>
    private static async Task<object> AdminViewAsync(IMailStore store, OnlineArchiveService archive, Principal user, CancellationToken ct)
    {
        var cfg = archive.GetConfig(user);
        var rec = archive.RecordOf(user.Id);
        // The store row is loaded only when the config names an archive principal. Without one,
        // the size reads 0 and the mailbox name falls back to DisplayNameFor.
        var storeRow = cfg.ArchivePrincipalId is { } ap ? await store.GetPrincipalByIdAsync(ap, ct) : null;
        return new
        {
            userId = user.Id,
            userName = user.Name,
            enabled = cfg.Enabled,
            storeId = storeRow?.Id,
            mailboxName = storeRow?.DisplayName ?? OnlineArchiveService.DisplayNameFor(user),
            quotaBytes = cfg.QuotaBytes,
            usedBytes = storeRow?.UsedBytes ?? 0L,
            policyEnabled = cfg.PolicyEnabled,
            ageDays = cfg.AgeDays,
            lastPolicyRunUtc = cfg.LastPolicyRunUtc,
            lastPolicyMoved = cfg.LastPolicyMoved,
            // Die direkt gesetzten Werte (null = Vorgabe erben), getrennt von
            // dem wirksamen Ergebnis — die Oberfläche zeigt beides.
            own = new { enabled = rec?.Enabled, quotaBytes = rec?.QuotaBytes, policyEnabled = rec?.PolicyEnabled, ageDays = rec?.AgeDays }
        };
    }
}
