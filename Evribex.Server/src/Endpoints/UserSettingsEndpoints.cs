/*
 * Maps HTTP routes under /api/mail for the signed-in account and under /api/admin for tenant and
 * server administrators. Each /api/mail handler resolves the caller through HttpAuthHelper and
 * returns 401 when there is none. Each /api/admin handler goes through
 * AdminEndpoints.RequireAdminAsync and then answers 404 for a principal of another tenant unless
 * the caller is a server admin. Profile edits are gated by the tenant policy through NamesEditable
 * and ContactEditable. Group joins, leaves and member edits rewrite the whole stored roster and
 * then call RefreshMembershipAsync. The user and admin device routes share DeviceView and
 * WipeAsync.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.Auth;
using Evribex.Security.Webmail;
using Evribex.Server.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Identity;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Kontoeinstellungen: Anzeige-Optionen (Lesebereich, Konversationen,
/// Bildautomatik, Lesebestätigung, Rechtschreibung, Signaturen), das
/// Umbenennen der Standardordner, Gruppen, Mobilgeräte und das
/// Kontoprofil. Strikt account-bezogen — wenn die Verwaltung ein Profilfeld
/// unter Verwaltung &gt; Profilpolitik pflegt, ist es hier schreibgeschützt
/// (serverseitig erzwungen, nicht nur in der Oberfläche).
/// </summary>
public static class UserSettingsEndpoints
{
    /// <summary>
    /// Holds the German and English default name for each special-use folder. The
    /// rename-default-folders route only loops over these five entries, so folders with any other
    /// special use, such as the inbox, keep their names.
    /// </summary>
    private static readonly Dictionary<SpecialUseFolder, (string De, string En)> FolderNames = new()
    {
        [SpecialUseFolder.Sent] = ("Gesendete Elemente", "Sent Items"),
        [SpecialUseFolder.Drafts] = ("Entwürfe", "Drafts"),
        [SpecialUseFolder.Junk] = ("Junk-E-Mail", "Junk Email"),
        [SpecialUseFolder.Trash] = ("Gelöschte Elemente", "Deleted Items"),
        [SpecialUseFolder.Archive] = ("Archiv", "Archive"),
    };

    /// <summary>Signatur-HTML säubern.</summary>
    public static string CleanSignatureHtml(string html) => SignatureHtml.Clean(html);

    /// <summary>
    /// Reads only TenantId from the principal, so every account in a tenant gets the same policy
    /// string. The admin PUT route only stores values found in
    /// WebmailUserSettingsService.ProfilePolicies.
    /// </summary>
    public static string EffectivePolicy(Principal p, WebmailUserSettingsService settings)
        => settings.GetProfilePolicy(p.TenantId);

    /// <summary>
    /// Names are editable only when three checks pass: the policy is "all", the directory profile's
    /// ManagedBy is not "scim" (case-insensitive), and a registered IdentitySourceService does not
    /// report the principal as managed. When services is null or has no such service, the last
    /// check passes.
    /// </summary>
    public static bool NamesEditable(Principal p, DirectoryService directory, WebmailUserSettingsService settings, IServiceProvider? services = null)
        => EffectivePolicy(p, settings) == "all"
            && !string.Equals(directory.GetProfile(p.Id).ManagedBy, "scim", StringComparison.OrdinalIgnoreCase)
            && !(services?.GetService<IdentitySourceService>()?.IsManaged(p.Id) ?? false);

    /// <summary>
    /// Contact fields are open under "all" or "contact". Any other value, including "none", locks
    /// them. Unlike the name fields, no SCIM or identity-source check applies here.
    /// </summary>
    public static bool ContactEditable(Principal p, WebmailUserSettingsService settings)
    {
        var policy = EffectivePolicy(p, settings);
        return policy is "all" or "contact";
    }

    /// <summary>
    /// Collects the caller's enabled store addresses plus the principal name, all lowercased, in an
    /// ordinal set. A lookup only matches a value that is lowercased too, which is why the roster
    /// checks lowercase each entry first. Disabled aliases are left out, so they count neither for
    /// ownership nor for membership.
    /// </summary>
    private static async Task<HashSet<string>> MyAddressesAsync(Principal p, IMailStore store, CancellationToken ct)
    {
        var addresses = await store.ListAddressesAsync(p.Id, ct);
        return addresses.Where(a => a.IsEnabled).Select(a => a.Address.ToLowerInvariant())
            .Append(p.Name.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Distribution lists and shared mailboxes both count as groups for every /groups route and the
    /// admin group-settings routes. Any other principal type gets 404 there.
    /// </summary>
    private static bool IsList(Principal p) => p.Type is PrincipalType.DistributionList or PrincipalType.SharedMailbox;

    /// <summary>
    /// A null request value means the field was left out and never counts as a change. Otherwise
    /// both sides are trimmed, and a null current value is treated as "". Example: " Anna " against
    /// "Anna" is no change, "" against null is no change, and "" against "Anna" is a change.
    /// </summary>
    private static bool Changed(string? requested, string? current)
        => requested is not null && requested.Trim() != (current ?? "").Trim();

    /// <summary>
    /// Rebuilds the local hot-path cache first. Only when clustering is active does it then ask
    /// peers to drop their "hotcache". It finally invalidates the directory, so later lookups see
    /// the rewritten roster.
    /// </summary>
    private static async Task RefreshMembershipAsync(HotPathCache hotCache, IClusterCoordinator cluster, DirectoryService directory, CancellationToken ct)
    {
        await hotCache.RefreshAsync(ct);
        if (cluster.IsClusterActive) await cluster.BroadcastInvalidationAsync("hotcache", ct);
        directory.Invalidate();
    }

    /// <summary>
    /// Sends a 403 with the same { error, message } body shape that the 400 responses in this class
    /// use.
    /// </summary>
    private static IResult Forbidden(string error, string message) => Results.Json(new { error, message }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// Builds the device JSON that the user and admin device routes share. ProtocolVersion is
    /// stored in tenths. Example: 140 becomes "14.0" and 161 becomes "16.1". A value of 0 or less
    /// becomes "", and AccountOnlyWipeSupported is then false.
    /// </summary>
    private static object DeviceView(EasDeviceRecord d) => new
    {
        d.DeviceId,
        d.DeviceType,
        d.Model,
        d.FriendlyName,
        d.Os,
        d.UserAgent,
        d.PhoneNumber,
        d.MobileOperator,
        // ProtocolVersion an der Quelle normalisiert: Zehntel (161)
        ProtocolVersion = d.ProtocolVersion > 0 ? $"{d.ProtocolVersion / 10}.{d.ProtocolVersion % 10}" : "",
        d.FirstSyncUtc,
        d.LastSyncUtc,
        d.State,
        d.WipeRequestedUtc,
        d.WipeAcknowledgedUtc,
        // AccountOnly braucht AS-16.1 (161) — ältere Clients können nur das
        // Zurücksetzen des gesamten Geräts ausführen
        AccountOnlyWipeSupported = d.ProtocolVersion >= 161,
    };

    /// <summary>
    /// Order matters here. An unknown device for that user gives 404. An account-only wipe on a
    /// protocol version below 161 is refused with 400 before any state changes. Only then is the
    /// pending state stored with the actor and the EasRemoteWipe event published for the given
    /// tenant. The device is read again so the response shows the new state.
    /// </summary>
    private static async Task<IResult> WipeAsync(EasDeviceRegistry devices, Guid userId, string deviceId, bool accountOnly, string actor, IMailEventBus bus, Guid tenantId, CancellationToken ct)
    {
        var d = devices.Find(userId, deviceId);
        if (d is null) return Results.NotFound();
        if (accountOnly && d.ProtocolVersion < 161)
            return Results.BadRequest(new { error = "ACCOUNT_WIPE_UNSUPPORTED", message = "Dieses Gerät unterstützt nur das vollständige Zurücksetzen." });
        await devices.SetStateAsync(userId, deviceId, accountOnly ? "accountWipePending" : "wipePending", actor, ct);
        bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "EasRemoteWipe", $"Remote wipe ({(accountOnly ? "account only" : "device")}) requested for device {deviceId} by {actor}", tenantId));
        return Results.Ok(DeviceView(devices.Find(userId, deviceId)!));
    }

    public static void MapUserSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // The group adds no authentication of its own; every handler below authenticates the
        // caller itself.
        var g = app.MapGroup("/api/mail");

        g.MapGet("/settings/preferences", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            return Results.Ok(settings.Get(p.Id));
        });
        // The body binds as a raw JsonElement so PatchAsync can apply a partial object. Arrays,
        // strings and the JSON null literal are rejected before the service is called. An
        // ArgumentException from the service maps to the same INVALID_SETTINGS 400, and any other
        // exception propagates.
        g.MapPut("/settings/preferences", async (JsonElement req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            if (req.ValueKind != JsonValueKind.Object) return Results.BadRequest(new { error = "INVALID_SETTINGS", message = "Ungültige Einstellungen." });
            try
            {
                var saved = await settings.PatchAsync(p.Id, req, ct);
                return Results.Ok(saved);
            }
            catch (ArgumentException)
            {
                return Results.BadRequest(new { error = "INVALID_SETTINGS", message = "Ungültige Einstellungen." });
            }
        });

        // Folder ordnerspezifische Listenansicht (Anzeige/Sortierung je Ordner)
        g.MapPut("/settings/preferences/folder-list-view/{folderId:guid}", async (Guid folderId, MailListView req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            if (req is null) return Results.BadRequest(new { error = "INVALID_SETTINGS", message = "Ungültige Einstellungen." });
            var saved = await settings.SetFolderListViewAsync(p.Id, folderId, req, ct);
            return Results.Ok(new { folderId, listView = saved });
        });
        g.MapPost("/settings/preferences/reset-view", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Returns the service's result unchanged, so the client gets the state after the
            // reset.
            return Results.Ok(await settings.ResetViewAsync(p.Id, ct));
        });

        // Missing profile fields are returned as "" rather than null. profileVersion is the token
        // a client sends back as IfMatch on the PUT route.
        g.MapGet("/settings/account", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var profile = directory.GetProfile(p.Id);
            var boxes = await store.ListMailboxesAsync(p.Id, ct);
            // usedBytes takes the larger of the principal's stored counter and this sum of mailbox
            // sizes. Example: a counter of 5 MB with mailboxes totalling 7 MB reports 7 MB.
            var computedBytes = boxes.Sum(b => b.TotalBytes);
            return Results.Ok(new
            {
                name = p.Name,
                displayName = p.DisplayName,
                firstName = profile.FirstName ?? "",
                initials = profile.Initials ?? "",
                lastName = profile.LastName ?? "",
                phone = profile.Phone ?? "",
                fax = profile.Fax ?? "",
                homePhone = profile.HomePhone ?? "",
                mobile = profile.Mobile ?? "",
                street = profile.Street ?? "",
                city = profile.City ?? "",
                state = profile.State ?? "",
                postalCode = profile.PostalCode ?? "",
                country = profile.Country ?? "",
                office = profile.Office ?? "",
                department = profile.Department ?? "",
                title = profile.Title ?? "",
                profilePolicy = EffectivePolicy(p, settings),
                managedBy = profile.ManagedBy ?? "",
                namesEditable = NamesEditable(p, directory, settings, http.RequestServices),
                contactEditable = ContactEditable(p, settings),
                quotaBytes = p.QuotaBytes,
                usedBytes = Math.Max(p.UsedBytes, computedBytes),
                profileVersion = SettingsVersions.Profile(p, profile),
            });
        });
        // Steps run in this order: version check, detecting which field groups really change, a
        // permission check per group, the display-name check, and the write. Permissions only look
        // at real changes, so a client may resend locked fields unchanged without being refused.
        g.MapPut("/settings/account", async (AccountProfileDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, DirectoryService directory, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var current = directory.GetProfile(p.Id);
            // A blank IfMatch skips the concurrency check. Otherwise a token that differs from the
            // current version gives 409 and nothing is written.
            if (!string.IsNullOrWhiteSpace(req.IfMatch) && SettingsVersions.Profile(p, current) != req.IfMatch)
                return Results.Json(new { error = "PROFILE_CONFLICT", message = "The profile was changed elsewhere in the meantime." }, statusCode: 409);
            // nameChange covers DisplayName, FirstName, Initials and LastName; contactChange
            // covers the ten contact fields. Hidden, Department, Title, Kind and ManagedBy are
            // copied from the current profile below, so this route cannot change them.
            var nameChange = Changed(req.DisplayName, p.DisplayName) || Changed(req.FirstName, current.FirstName) || Changed(req.Initials, current.Initials) || Changed(req.LastName, current.LastName);
            var contactChange = Changed(req.Phone, current.Phone) || Changed(req.Fax, current.Fax) || Changed(req.HomePhone, current.HomePhone) || Changed(req.Mobile, current.Mobile)
                || Changed(req.Street, current.Street) || Changed(req.City, current.City) || Changed(req.State, current.State) || Changed(req.PostalCode, current.PostalCode) || Changed(req.Country, current.Country) || Changed(req.Office, current.Office);
            // Names are checked before contact data, so a request that touches both locked groups
            // gets PROFILE_NAMES_LOCKED.
            if (nameChange && !NamesEditable(p, directory, settings, http.RequestServices)) return Forbidden("PROFILE_NAMES_LOCKED", "Name und Anzeigename werden von der Verwaltung gepflegt.");
            if (contactChange && !ContactEditable(p, settings)) return Forbidden("PROFILE_LOCKED", "Die Profildaten werden von der Verwaltung gepflegt.");
            // Example: DisplayName "   " against "Anna" counts as a name change. It gets 403 when
            // names are locked and reaches this 400 otherwise.
            if (req.DisplayName is not null && req.DisplayName.Trim().Length == 0) return Results.BadRequest(new { error = "DISPLAY_NAME_REQUIRED", message = "Bitte einen Anzeigenamen angeben." });

            // When nothing differs after trimming, nothing is written, yet the route still answers
            // saved true with the current version.
            if (nameChange || contactChange)
            {
                // Fields left out (null) keep their current value. Sent values are stored as
                // given, because Changed only trims for the comparison. An empty string clears a
                // field, since it is not null.
                var merged = new DirectoryProfile
                {
                    Hidden = current.Hidden, Department = current.Department, Title = current.Title, Kind = current.Kind,
                    Phone = req.Phone ?? current.Phone,
                    FirstName = req.FirstName ?? current.FirstName, Initials = req.Initials ?? current.Initials, LastName = req.LastName ?? current.LastName,
                    Fax = req.Fax ?? current.Fax, HomePhone = req.HomePhone ?? current.HomePhone, Mobile = req.Mobile ?? current.Mobile,
                    Street = req.Street ?? current.Street, City = req.City ?? current.City, State = req.State ?? current.State,
                    PostalCode = req.PostalCode ?? current.PostalCode, Country = req.Country ?? current.Country, Office = req.Office ?? current.Office,
                    ManagedBy = current.ManagedBy,
                };
                // The directory profile is written before the display name on the principal.
                await directory.SetProfileAsync(p.Id, merged, ct);

                // Der Anzeigename gehört zur Adresse (die Adresse ist das
                // eine Ding aus Name und Postfach).
                if (Changed(req.DisplayName, p.DisplayName))
                {
                    // The display name lives on the principal, not in the directory profile. It is
                    // stored trimmed and cut to 200 characters: a 250-character name keeps its
                    // first 200. The directory is then invalidated so it picks up the new name.
                    await store.UpsertPrincipalAsync(p with { DisplayName = req.DisplayName!.Trim()[..Math.Min(req.DisplayName.Trim().Length, 200)] }, ct);
                    directory.Invalidate();
                }
            }

            // The principal is read again so the version token includes the new display name. If
            // that read yields null, the principal already in memory is used instead.
            var refreshed = await store.GetPrincipalByIdAsync(p.Id, ct);
            var updated = refreshed ?? p;
            return Results.Ok(new { saved = true, version = SettingsVersions.Profile(updated, directory.GetProfile(p.Id)) });
        });
        g.MapPost("/settings/rename-default-folders", async (RenameFoldersDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Any language not starting with "en" (case-insensitive) selects German, including
            // null and "". Example: "en-US" and "EN" select English, while "de" and null select
            // German.
            var german = (req.Language ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase) is false;
            var boxes = await store.ListMailboxesAsync(p.Id, ct);
            var renamed = new List<object>();
            foreach (var (use, names) in FolderNames)
            {
                // Only top-level folders with the matching special use are considered, and the
                // first match is taken.
                var box = boxes.FirstOrDefault(b => b.SpecialUse == use && b.ParentId is null);
                var target = german ? names.De : names.En;
                // The route skips a missing folder and one that already has the exact target name.
                if (box is null || box.Name == target) continue;
                // The route also skips when another top-level folder already has the target name,
                // ignoring case, so that two root folders do not end up with the same name.
                if (boxes.Any(b => b.Id != box.Id && b.ParentId is null && b.Name.Equals(target, StringComparison.OrdinalIgnoreCase))) continue;
                await store.UpsertMailboxAsync(box with { Name = target }, ct);
                // Each entry holds the old and new name of a renamed folder; skipped folders are
                // left out of the response.
                renamed.Add(new { id = box.Id, from = box.Name, to = target });
            }
            return Results.Ok(new { renamed });
        });

        g.MapGet("/groups", async (string? q, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, DirectoryService directory, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Candidates are active, not soft-deleted list principals of the caller's tenant, each
            // paired with its self-service settings.
            var lists = (await store.ListPrincipalsAsync(p.TenantId, cancellationToken: ct))
                .Where(x => IsList(x) && x.IsActive && x.DeletedAtUtc is null)
                .Select(x => new { Principal = x, Settings = settings.GetGroup(x.Id) })
                .ToList();
            var mine = await MyAddressesAsync(p, store, ct);
            // isMember and memberCount come from each list's stored member roster (addresses).
            var rosters = new Dictionary<Guid, IReadOnlyList<string>>();
            // Rosters are loaded one list after another, with one store call per list. Building
            // the rows below then needs no further I/O.
            foreach (var l in lists)
                rosters[l.Principal.Id] = await store.ListMembersAsync(l.Principal.Id, ct);
            var rows = lists.Select(l =>
            {
                var roster = rosters[l.Principal.Id];
                // Owner entries are compared exactly against the caller's lowercase addresses.
                // Roster entries are trimmed and lowercased first.
                var isOwner = l.Settings.Owners.Any(mine.Contains);
                var isMember = roster.Any(a => mine.Contains(a.Trim().ToLowerInvariant()));
                return new
                {
                    id = l.Principal.Id,
                    address = l.Principal.Name,
                    displayName = string.IsNullOrWhiteSpace(l.Principal.DisplayName) ? l.Principal.Name : l.Principal.DisplayName,
                    memberCount = roster.Count,
                    selfJoin = l.Settings.AllowSelfJoin,
                    isMember,
                    isOwner,
                };
            }).Where(r => (r.isMember && MatchesQuery(r.address, r.displayName, q ?? ""))
                || (r.isOwner && MatchesQuery(r.address, r.displayName, q ?? ""))
                || (r.selfJoin && MatchesQuery(r.address, r.displayName, q ?? "")))
                .OrderByDescending(r => r.isMember).ThenByDescending(r => r.isOwner)
                .ThenBy(r => r.displayName, StringComparer.OrdinalIgnoreCase).ToList();
            // An empty query matches every row; a missing q is passed in as "".
            static bool MatchesQuery(string address, string displayName, string query)
                => query.Length == 0 || address.Contains(query, StringComparison.OrdinalIgnoreCase) || displayName.Contains(query, StringComparison.OrdinalIgnoreCase);
            return Results.Ok(rows);
        });
        // Registers the join route (true) and the leave route (false) from one handler. Each
        // lambda captures its own iteration's join value.
        foreach (var join in new[] { true, false })
        {
            g.MapPost(join ? "/groups/{id:guid}/join" : "/groups/{id:guid}/leave", async (Guid id, HttpContext http, IMailStore store,
                WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, HotPathCache hotCache, IClusterCoordinator cluster, DirectoryService directory, IMailEventBus bus, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();
                var list = await store.GetPrincipalByIdAsync(id, ct);
                // A missing id, a principal that is not a list and a list of another tenant all
                // get the same 404.
                if (list is null || !IsList(list) || list.TenantId != p.TenantId) return Results.NotFound();
                var own = settings.GetGroup(list.Id);
                // AllowSelfJoin gates leaving as well as joining.
                if (!own.AllowSelfJoin) return Forbidden("SELF_JOIN_DISABLED", "Der Beitritt ist für diese Gruppe nicht freigegeben.");
                var mine = await MyAddressesAsync(p, store, ct);
                var current = await store.ListMembersAsync(list.Id, ct);
                // The roster is normalized to trimmed lowercase, and the store receives it in that
                // form even when join or leave changes nothing else.
                var after = current.Select(m => m.Trim().ToLowerInvariant()).ToList();
                if (join && !after.Contains(p.Name)) after.Add(p.Name);
                // Joining adds only the principal name; leaving removes every address of the
                // caller. Example: roster [a@x, alias@x, b@x] with caller addresses a@x and
                // alias@x leaves [b@x], so memberCount is 1.
                if (!join) after.RemoveAll(mine.Contains);
                // The whole roster is written, caches are refreshed and DirectoryGroupChanged is
                // published on every call, even when the membership did not change.
                await store.SetListMembersAsync(list.Id, after, ct);
                await RefreshMembershipAsync(hotCache, cluster, directory, ct);
                bus.Publish(new MailServerEvent(DateTimeOffset.UtcNow,
                    "DirectoryGroupChanged", $"Group membership changed: list {list.Name}", list.TenantId));
                return Results.Ok(new { id = list.Id, memberCount = after.Count });
            });
        }
        g.MapGet("/groups/{id:guid}/members", async (Guid id, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var list = await store.GetPrincipalByIdAsync(id, ct);
            if (list is null || !IsList(list) || list.TenantId != p.TenantId) return Results.NotFound();
            var mine = await MyAddressesAsync(p, store, ct);
            // Only group owners may read the roster; it comes back normalized and sorted ignoring
            // case.
            if (!settings.GetGroup(list.Id).Owners.Any(mine.Contains)) return Forbidden("NOT_GROUP_OWNER", "Nur Besitzer der Gruppe sehen die Mitglieder.");
            var members = (await store.ListMembersAsync(list.Id, ct)).Select(m => m.Trim().ToLowerInvariant()).OrderBy(m => m, StringComparer.OrdinalIgnoreCase);
            return Results.Ok(new { id = list.Id, members });
        });
        g.MapPost("/groups/{id:guid}/members", async (Guid id, GroupMemberDto req, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, HotPathCache hotCache, IClusterCoordinator cluster, DirectoryService directory, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var list = await store.GetPrincipalByIdAsync(id, ct);
            if (list is null || !IsList(list) || list.TenantId != p.TenantId) return Results.NotFound();
            var mine = await MyAddressesAsync(p, store, ct);
            if (!settings.GetGroup(list.Id).Owners.Any(mine.Contains)) return Forbidden("NOT_GROUP_OWNER", "Nur Besitzer der Gruppe können Mitglieder ändern.");
            var address = (req.Address ?? "").Trim().ToLowerInvariant();
            if (!address.Contains('@') || address.Length > 254) return Results.BadRequest(new { error = "INVALID_ADDRESS", message = "Bitte eine gültige E-Mail-Adresse angeben." });
            var current = (await store.ListMembersAsync(list.Id, ct)).Select(m => m.Trim().ToLowerInvariant()).ToList();
            // The store is written and caches refreshed only for a new address. memberCount comes
            // from the list before the write: Count when the address was already there, Count + 1
            // otherwise.
            if (!current.Contains(address))
            {
                await store.SetListMembersAsync(list.Id, [.. current, address], ct);
                await RefreshMembershipAsync(hotCache, cluster, directory, ct);
            }
            return Results.Ok(new { id = list.Id, memberCount = current.Contains(address) ? current.Count : current.Count + 1 });
        });
        g.MapDelete("/groups/{id:guid}/members", async (Guid id, string address, HttpContext http, IMailStore store,
            WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, HotPathCache hotCache, IClusterCoordinator cluster, DirectoryService directory, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            var list = await store.GetPrincipalByIdAsync(id, ct);
            if (list is null || !IsList(list) || list.TenantId != p.TenantId) return Results.NotFound();
            var mine = await MyAddressesAsync(p, store, ct);
            if (!settings.GetGroup(list.Id).Owners.Any(mine.Contains)) return Forbidden("NOT_GROUP_OWNER", "Nur Besitzer der Gruppe können Mitglieder ändern.");
            // The target is normalized the same way the roster is normalized.
            var target = (address ?? "").Trim().ToLowerInvariant();
            var current = (await store.ListMembersAsync(list.Id, ct)).Select(m => m.Trim().ToLowerInvariant()).ToList();
            // Remove drops only the first equal entry. The store and caches are touched only when
            // something was removed, and memberCount is taken after the removal.
            if (current.Remove(target))
            {
                await store.SetListMembersAsync(list.Id, current, ct);
                await RefreshMembershipAsync(hotCache, cluster, directory, ct);
            }
            return Results.Ok(new { id = list.Id, memberCount = current.Count });
        });

        g.MapGet("/devices", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // Lists only devices registered under the caller's own principal id.
            return Results.Ok(devices.List(p.Id).Select(DeviceView));
        });
        g.MapDelete("/devices/{deviceId}", async (string deviceId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // RemoveAsync returning false maps to 404.
            return await devices.RemoveAsync(p.Id, deviceId, ct) ? Results.Ok(new { removed = true }) : Results.NotFound();
        });
        g.MapPost("/devices/{deviceId}/wipe", async (string deviceId, DeviceWipeDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, IMailEventBus bus, CancellationToken ct) =>
        {
            var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
            if (p is null) return Results.Unauthorized();
            // The caller's name is recorded as the actor, and the event goes to the caller's
            // tenant.
            return await WipeAsync(devices, p.Id, deviceId, req.AccountOnly, p.Name, bus, p.TenantId, ct);
        });
        // Registers /block and /allow from one handler. Each route stores its paired state with
        // the caller as actor. A false result from SetStateAsync maps to 404; otherwise the fresh
        // device view is returned.
        foreach (var (verb, state) in new[] { ("block", "blocked"), ("allow", "allowed") })
            g.MapPost("/devices/{deviceId}/" + verb, async (string deviceId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, CancellationToken ct) =>
            {
                var (p, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                if (p is null) return Results.Unauthorized();
                var changed = await devices.SetStateAsync(p.Id, deviceId, state, p.Name, ct);
                return changed ? Results.Ok(DeviceView(devices.Find(p.Id, deviceId)!)) : Results.NotFound();
            });

        // Every admin route below requires at least TenantAdmin and returns RequireAdminAsync's
        // deny result unchanged.
        var admin = app.MapGroup("/api/admin");

        admin.MapGet("/directory/tenants/{tenantId:guid}/profile-policy", async (Guid tenantId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            // Tenant admins may only reach their own tenant and get 404 for any other; server
            // admins may reach every tenant.
            if (admin!.Role != AdminRole.ServerAdmin && tenantId != admin.TenantId) return Results.NotFound();
            return Results.Ok(new { tenantId, policy = settings.GetProfilePolicy(tenantId) });
        });
        admin.MapPut("/directory/tenants/{tenantId:guid}/profile-policy", async (Guid tenantId, ProfilePolicyDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (admin, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            if (admin!.Role != AdminRole.ServerAdmin && tenantId != admin.TenantId) return Results.NotFound();
            // The PUT route requires the tenant to exist before anything is stored.
            var tenant = await store.GetTenantByIdAsync(tenantId, ct);
            if (tenant is null) return Results.NotFound();
            // A null policy becomes "" and fails this check. After saving, the response reads the
            // policy back from the service.
            if (!WebmailUserSettingsService.ProfilePolicies.Contains(req.Policy ?? ""))
                return Results.BadRequest(new { error = "INVALID_POLICY", message = "Erlaubt sind \"all\", \"contact\" oder \"none\"." });
            await settings.SetProfilePolicyAsync(tenantId, req.Policy!, ct);
            return Results.Ok(new { tenantId, policy = settings.GetProfilePolicy(tenantId) });
        });

        admin.MapGet("/principals/{id:guid}/group-settings", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var list = await store.GetPrincipalByIdAsync(id, ct);
            // The same tenant scoping applies as for the profile policy. A principal that is not a
            // list gets 404 as well.
            if (list is null || !IsList(list) || (adminUser!.Role != AdminRole.ServerAdmin && list.TenantId != adminUser.TenantId)) return Results.NotFound();
            var own = settings.GetGroup(list.Id);
            return Results.Ok(new { id = list.Id, allowSelfJoin = own.AllowSelfJoin, owners = own.Owners });
        });
        admin.MapPut("/principals/{id:guid}/group-settings", async (Guid id, GroupSettingsAdminDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, WebmailUserSettingsService settings, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var list = await store.GetPrincipalByIdAsync(id, ct);
            if (list is null || !IsList(list) || (adminUser!.Role != AdminRole.ServerAdmin && list.TenantId != adminUser.TenantId)) return Results.NotFound();
            // Each owner, trimmed and lowercased for the lookup, must resolve to a User principal
            // in the list's tenant. The first failure returns 400 naming the owner as sent, and
            // nothing is saved.
            foreach (var owner in req.Owners ?? Array.Empty<string>())
            {
                var normalized = owner.Trim().ToLowerInvariant();
                var candidate = await store.GetPrincipalByAddressAsync(normalized, ct);
                if (candidate is null || candidate.TenantId != list.TenantId || candidate.Type != PrincipalType.User)
                    return Results.BadRequest(new { error = "OWNER_NOT_FOUND", message = $"Besitzer '{owner}' wurde in der Organisation nicht gefunden." });
            }
            // Null Owners become an empty list. The response reports what SaveGroupAsync returned.
            var saved = await settings.SaveGroupAsync(list.Id, new GroupSelfService { AllowSelfJoin = req.AllowSelfJoin, Owners = req.Owners?.ToList() ?? [] }, ct);
            return Results.Ok(new { id = list.Id, allowSelfJoin = saved.AllowSelfJoin, owners = saved.Owners });
        });

        admin.MapGet("/principals/{id:guid}/devices", async (Guid id, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var target = await store.GetPrincipalByIdAsync(id, ct);
            // Unlike the group routes, any principal type is accepted here, scoped by tenant as
            // before.
            if (target is null || (adminUser!.Role != AdminRole.ServerAdmin && target.TenantId != adminUser.TenantId)) return Results.NotFound();
            return Results.Ok(devices.List(target.Id).Select(DeviceView));
        });
        admin.MapPost("/principals/{id:guid}/devices/{deviceId}/wipe", async (Guid id, string deviceId, DeviceWipeDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, IMailEventBus bus, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var target = await store.GetPrincipalByIdAsync(id, ct);
            if (target is null || (adminUser!.Role != AdminRole.ServerAdmin && target.TenantId != adminUser.TenantId)) return Results.NotFound();
            // The admin's name is recorded as the actor, while the event goes to the target's
            // tenant.
            return await WipeAsync(devices, target.Id, deviceId, req.AccountOnly, adminUser.Name, bus, target.TenantId, ct);
        });
        admin.MapDelete("/principals/{id:guid}/devices/{deviceId}", async (Guid id, string deviceId, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, EasDeviceRegistry devices, CancellationToken ct) =>
        {
            var (adminUser, deny) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.TenantAdmin, ct);
            if (deny is not null) return deny;
            var target = await store.GetPrincipalByIdAsync(id, ct);
            if (target is null || (adminUser!.Role != AdminRole.ServerAdmin && target.TenantId != adminUser.TenantId)) return Results.NotFound();
            // The same removal as the user route, with the target's principal id as owner of the
            // device.
            return await devices.RemoveAsync(target.Id, deviceId, ct) ? Results.Ok(new { removed = true }) : Results.NotFound();
        });
    }
}
