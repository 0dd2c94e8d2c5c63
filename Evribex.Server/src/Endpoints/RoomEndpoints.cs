/*
 * Registers the HTTP endpoints for bookable resources: admin routes to list, create or update, and
 * soft-delete them, plus a user route that lists visible resources with optional availability. The
 * create/update route validates the request, resolves the address's domain and checks who owns the
 * address. It then writes the account, its address, default mailboxes and DAV collections, and the
 * resource settings, in that order. After that it refreshes the hot-path cache, notifies cluster
 * peers and invalidates the directory. IsFreeAsync checks availability against the resource's
 * default calendar, and Describe shapes the admin JSON.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Auth;
using Evribex.Storage.Caching;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Ressourcen-Verwaltung (Räume, Beamer, Fahrzeuge, …).
///
/// Eine Ressource IST technisch ein Konto — ohne Login, ohne Passwort
/// ([PrincipalType.Room]), braucht aber wie jedes
/// Konto eine E-Mail-Adresse: DAS ist das „Postfach" der Ressource, an das man
/// eine Einladung schickt, und darin landen die Reservierungs-Mails.
///
/// Die Metadaten (Kategorie, Kapazität, Lage, Ausstattung …) sitzen in
/// [RoomService].
/// </summary>
public static class RoomEndpoints
{
    /// <summary>
    /// The create route compares req.Category against these values with an exact, case-sensitive
    /// match, and its error message spells out the same four values literally.
    /// </summary>
    public static readonly string[] Categories = ["room", "projector", "vehicle", "equipment"];

    /// <summary>
    /// Registers four routes; each one authenticates the caller before it reads or writes anything.
    /// </summary>
    public static void MapRoomEndpoints(this IEndpointRouteBuilder app)
    {
        // ── Admin: Verwaltung ────────────────────────────────────────────────
        app.MapGet("/api/admin/rooms", async (
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            RoomService rooms, DirectoryService directory, CancellationToken ct) =>
        {
            // A non-null guard is a ready-made error result and is returned to the client
            // unchanged.
            var (admin, guard) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (guard is not null || admin is null) return guard;

            // A server admin passes a null tenant filter and sees every tenant's resources; a
            // tenant admin sees only their own tenant's.
            var list = await rooms.ListAsync(
                admin.Role == AdminRole.ServerAdmin ? null : admin.TenantId, ct);

            // Each item combines the account, its stored settings and its directory rule count,
            // which Describe turns into accessMode.
            return Results.Ok(new
            {
                items = list.Select(p => Describe(p, rooms.Get(p.Id),
                    directory.RulesForResource(p).Count)),
            });
        });

        app.MapPost("/api/admin/rooms", async (AdminRoomDto req,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            RoomService rooms, DirectoryService directory, HotPathCache hotCache,
            IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (admin, guard) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (guard is not null || admin is null) return guard;

            var email = (req.Email ?? string.Empty).Trim().ToLowerInvariant();
            // Both checks must pass; the '@' check also guarantees that IndexOf below finds a
            // position.
            if (!MimeKit.MailboxAddress.TryParse(email, out _) || !email.Contains('@'))
                return Results.BadRequest(new { errorCode = "INVALID_EMAIL",
                    message = "Bitte eine gültige E-Mail-Adresse angeben." });
            if (string.IsNullOrWhiteSpace(req.DisplayName))
                return Results.BadRequest(new { errorCode = "MISSING_NAME",
                    message = "Bitte einen Namen angeben." });
            // The match is case-sensitive, and a null or unknown category is rejected. Every category
            // becomes PrincipalType.Room; the category itself is kept in the settings.
            if (!Categories.Contains(req.Category))
                return Results.BadRequest(new { errorCode = "INVALID_CATEGORY",
                    message = "Kategorie: room, projector, vehicle oder equipment." });

            var domain = await store.GetDomainByNameAsync(
                email.Substring(email.IndexOf('@') + 1), ct);
            if (domain is null)
                return Results.BadRequest(new { errorCode = "UNKNOWN_DOMAIN",
                    message = "Die Domain der Adresse ist auf diesem Server nicht angelegt." });
            // A tenant admin may only place resources in domains that belong to their own tenant.
            if (admin.Role != AdminRole.ServerAdmin && domain.TenantId != admin.TenantId)
                return Results.Forbid();

            // Any non-null result from this check ends the request with that result.
            var aliasError = await AdminEndpoints.CheckAliasDomainAddressAsync(store, email, ct);
            if (aliasError is not null) return aliasError;

            // Gehört die Adresse schon einem anderen, nicht gelöschten Konto,
            // ist sie belegt.
            var byAddress = await store.GetAddressOwnerAsync(email, ct);

            // With an Id the request updates an existing account; without one it creates a new
            // account.
            Principal? current = null;
            if (req.Id is { } id)
            {
                current = await store.GetPrincipalByIdAsync(id, ct);
                if (current is null)
                    return Results.NotFound(new { errorCode = "NOT_FOUND",
                        message = "Ressource nicht gefunden." });
                if (!RoomService.IsResource(current))
                    return Results.Conflict(new { errorCode = "ADDRESS_IN_USE",
                        message = "Diese Adresse gehört einem Benutzer oder Verteiler." });
                // On update, an address held by the same account or by a soft-deleted account does
                // not count as taken.
                if (byAddress is not null && byAddress.DeletedAtUtc is null &&
                    byAddress.Id != current.Id)
                    return Results.Conflict(new { errorCode = "ADDRESS_IN_USE",
                        message = $"Diese Adresse ist bereits dem Konto '{byAddress.Name}' zugeordnet." });
            }
            else if (byAddress is not null && byAddress.DeletedAtUtc is null)
            {
                // Without an Id, any live owner blocks the address, including an existing
                // resource, so changing a resource requires sending its Id.
                return Results.Conflict(new { errorCode = "ADDRESS_IN_USE",
                    message = $"Diese Adresse ist bereits dem Konto '{byAddress.Name}' zugeordnet." });
            }
            // This tenant check runs only after the lookup, because the owning tenant is known
            // only from the stored account.
            if (current is not null && admin.Role != AdminRole.ServerAdmin &&
                current.TenantId != admin.TenantId) return Results.Forbid();

            // A new account takes the domain's tenant; an existing one keeps its TenantId, because
            // the with-expression below does not set it.
            var principal = current is null
                ? new Principal { TenantId = domain.TenantId, Name = email }
                : current;

            // Every save forces the account into resource form: Room type, no password hash, User
            // role, and Name equal to the address. Clearing DeletedAtUtc means that saving a
            // deleted resource by its Id revives it.
            var room = principal with
            {
                DomainId = domain.Id,
                Type = PrincipalType.Room,
                Name = email,
                DisplayName = req.DisplayName.Trim(),
                PasswordPhc = null,
                Role = AdminRole.User,
                IsActive = req.IsActive,
                DeletedAtUtc = null,
            };
            // The account is written first so the address row can point at room.Id.
            await store.UpsertPrincipalAsync(room, ct);
            await store.UpsertAddressAsync(new PrincipalAddress
            {
                Address = email, PrincipalId = room.Id, TenantId = room.TenantId,
                IsPrimary = true, IsEnabled = req.IsActive,
            }, ct);
            // Runs after the new address has been written as primary.
            await PrimaryAddressRepair.DemoteOtherPrimariesAsync(store, room, ct);
            // IsFreeAsync later looks up the calendar collection with slug "default"; if there is
            // none, it reports the resource as free.
            await store.EnsureDefaultMailboxesAsync(room.Id, ct);
            // The settings saved next are normalized. Text fields are trimmed. Capacity is clamped
            // to 0–100000, MaxDurationMinutes to 15–44640 (31 days) and BookingWindowDays to
            // 1–3650. Equipment drops empty entries, removes case-insensitive duplicates, keeps
            // the first spelling and caps the list at 30. Any AllowedBookers value other than
            // "domain" becomes "tenant".
            await store.EnsureDefaultDavCollectionsAsync(room.Id, ct);

            // Die Metadaten kommen dazu. Reihenfolge: das Konto steht fest,
            // BEVOR die Ressource im Verzeichnis erscheint.
            await rooms.SaveAsync(room.Id, new RoomSettings
            {
                Category = req.Category,
                Identifier = (req.Identifier ?? string.Empty).Trim(),
                Capacity = Math.Clamp(req.Capacity, 0, 100_000),
                Building = (req.Building ?? string.Empty).Trim(),
                Floor = (req.Floor ?? string.Empty).Trim(),
                Equipment = (req.Equipment ?? []).Select(e => e.Trim())
                    .Where(e => e.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(30).ToList(),
                Description = (req.Description ?? string.Empty).Trim(),
                AutoAccept = req.AutoAccept,
                AllowConflicts = req.AllowConflicts,
                MaxDurationMinutes = Math.Clamp(req.MaxDurationMinutes, 15, 60 * 24 * 31),
                BookingWindowDays = Math.Clamp(req.BookingWindowDays, 1, 3650),
                AllowedBookers = req.AllowedBookers == "domain" ? "domain" : "tenant",
            }, ct);

            // HotPath vor dem Cluster-Broadcast: die lokale Invalidierung WIRD
            // bewusst zuerst abgeschlossen (sonst könnte ein Peer frisch reloaden
            // und noch altes Snapshot-Material sehen).
            await hotCache.RefreshAsync(ct);
            // Peers are told only when a cluster is active, using the same "hotcache" key as the
            // delete route.
            if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
            // Der Verzeichnisdienst verwirft seinen zwischengespeicherten Stand.
            directory.Invalidate();

            // The response reads the settings back from RoomService and counts the rules after the
            // directory has been invalidated.
            return Results.Ok(Describe(room, rooms.Get(room.Id),
                directory.RulesForResource(room).Count));
        });

        // Deletion is soft: the account is flagged as deleted, its addresses are disabled and its
        // settings are dropped.
        app.MapDelete("/api/admin/rooms/{id:guid}", async (Guid id,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            RoomService rooms, HotPathCache hotCache, IClusterCoordinator cluster, CancellationToken ct) =>
        {
            var (admin, guard) = await AdminEndpoints.RequireAdminAsync(
                http, auth, store, minRole: AdminRole.TenantAdmin, ct);
            if (guard is not null || admin is null) return guard;

            var p = await store.GetPrincipalByIdAsync(id, ct);
            // An Id that belongs to a user or distribution list answers 404, so this route can
            // only delete resources.
            if (p is null || !RoomService.IsResource(p)) return Results.NotFound();
            if (admin.Role != AdminRole.ServerAdmin && p.TenantId != admin.TenantId)
                return Results.Forbid();

            // Once DeletedAtUtc is set, the address no longer blocks a new resource, and a POST
            // with this Id can revive the account.
            await store.UpsertPrincipalAsync(p with { IsActive = false, DeletedAtUtc = DateTimeOffset.UtcNow }, ct);
            foreach (var a in await store.ListAddressesAsync(p.Id, ct))
                await store.UpsertAddressAsync(a with { IsEnabled = false }, ct);
            // Saving null removes the resource's metadata from RoomService.
            await rooms.SaveAsync(p.Id, null, ct);

            // Freigaben auf diese Ressource sind verwaist und werden entfernt.
            // Defensiv geholt statt direkt injiziert: ohne den Dienst bleibt das
            // Löschen möglich.
            var sharing = http.RequestServices.GetService(typeof(SharingService)) as SharingService;
            // Without a registered SharingService, grants stay in place and the deletion still
            // succeeds.
            if (sharing is not null) await sharing.RemoveGrantsOfPrincipalAsync(p.Id, ct);
            // Die Ressource verschwindet aus dem Hot-Pfad; lokale Invalidierung
            // wird zuerst abgeschlossen (s. Create).
            await hotCache.RefreshAsync(ct);
            if (cluster.IsClusterActive)
                await cluster.BroadcastInvalidationAsync("hotcache", ct);
            // Unlike the create route, this route does not call the directory service's
            // Invalidate.
            return Results.Ok(new { ok = true });
        });

        // ── Nutzer-Sicht: welche Ressourcen darf ich sehen / buchen? ──────────
        app.MapGet("/api/mail/rooms", async (
            DateTimeOffset? startUtc, DateTimeOffset? endUtc,
            HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            RoomService rooms, DirectoryService directory, CancellationToken ct) =>
        {
            // Any signed-in account may call this route; the second tuple element is ignored.
            var (user, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (user is null) return Results.Unauthorized();

            // Users only ever see resources from their own tenant.
            var list = await rooms.ListAsync(user.TenantId, ct);

            // Sichtbarkeit und Buchbarkeit stammen NUR vom Verzeichnisdienst.
            var access = await directory.EvaluateResourcesAsync(user, list, ct);

            var result = new List<object>();
            foreach (var r in list)
            {
                var meta = rooms.Get(r.Id);
                // Hidden resources are skipped before any calendar work is done.
                if (!access[r.Id].CanSee) continue;

                // Frei/belegt nur, wenn ein Zeitraum mitkommt — alles andere wäre
                // ein Laden aller Termine jeder Ressource beim bloßen Öffnen des
                // Ressourcen-Verzeichnisses.
                bool? isFree = null;
                // Both bounds must be present and the end must be strictly later than the start;
                // for example, 10:00 to 10:00 gives isFree = null.
                if (startUtc is { } from && endUtc is { } to && to > from)
                    isFree = await IsFreeAsync(store, r, from, to, ct);

                // The user view exposes the resource's address and metadata but not its Id, and it
                // reports canBook as the directory service evaluated it.
                result.Add(new
                {
                    ressource = r.Name, displayName = r.DisplayName,
                    category = meta.Category, identifier = meta.Identifier,
                    capacity = meta.Capacity, building = meta.Building, floor = meta.Floor,
                    equipment = meta.Equipment, description = meta.Description,
                    autoAccept = meta.AutoAccept,
                    canBook = access[r.Id].CanBook, isFree,
                });
            }
            return Results.Ok(new { items = result });
        });
    }

    /// <summary>
    /// Frei, wenn im Zeitraum NICHTS auf dem Kalender der Ressource steht, das
    /// Zeit belegt. Ein Eintrag, bei dem „Als frei" (TRANSP) steht, blockiert
    /// bewusst nicht — das ist ein Hinweis, kein Termin (vgl. RFC 5545 §3.8.2.7).
    /// </summary>
    internal static async Task<bool> IsFreeAsync(IMailStore store, Principal room,
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // A resource without a default calendar has nothing that can block it, so it counts as
        // free.
        var cal = await store.GetDavCollectionBySlugAsync(room.Id, DavCollectionKind.Calendar, "default", ct);
        if (cal is null) return true;

        var items = await store.ListDavItemsAsync(cal.Id, false, ct);
        foreach (var it in items)
        {
            // This is a coarse prefilter on the stored bounds; items without stored bounds always
            // go on to full parsing. Because the comparisons are strict, an item from 09:00 to
            // 10:00 is still parsed for a query from 10:00 to 11:00, and Expand decides the
            // outcome.
            if (it.StartUtc is { } s && s > to) continue;
            if (it.EndUtc is { } e && e < from) continue;

            // Ohne Hauptkomponente blockiert der Eintrag nicht.
            var co = Protocols.Calendar.CalendarObject.Parse(it.RawData);
            // An entry that cannot be parsed, or has no master component, is skipped.
            if (co?.Master is null) continue;

            // One occurrence in the range blocks the resource if it is not shown as free and its
            // STATUS is not CANCELLED in any letter case.
            if (co.Expand(from, to, 50).Any(o =>
                    Protocols.Calendar.CalendarEventFields.GetShowAs(o.Component)
                        != Protocols.Calendar.EventShowAs.Free &&
                    o.Component.GetText("STATUS").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) is false))
                return false;
        }
        // Reached only when no item produced a blocking occurrence.
        return true;
    }

    /// <summary>
    /// Builds the admin view of a resource by merging account fields with its settings; accessRules
    /// is the number of directory rules that apply to the resource.
    /// </summary>
    private static object Describe(Principal p, RoomSettings s, int accessRules) => new
    {
        id = p.Id, name = p.Name, displayName = p.DisplayName,
        type = p.Type.ToString(), domainId = p.DomainId, isActive = p.IsActive,
        category = s.Category, identifier = s.Identifier, capacity = s.Capacity,
        building = s.Building, floor = s.Floor, equipment = s.Equipment,
        description = s.Description, autoAccept = s.AutoAccept,
        allowConflicts = s.AllowConflicts, maxDurationMinutes = s.MaxDurationMinutes,
        bookingWindowDays = s.BookingWindowDays, allowedBookers = s.AllowedBookers,
        // Eine Ressource ohne Regeln wird als „legacy" gekennzeichnet.
        accessMode = accessRules > 0 ? "rules" : "legacy", accessRules,
    };
}
