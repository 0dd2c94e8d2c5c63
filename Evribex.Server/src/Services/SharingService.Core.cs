/*
 * Keeps a cluster-wide list of share grants and answers who may use which part of another
 * account's mailbox, calendars or address books. The list lives in a ClusterJsonStateStore, which
 * the hosted-service loop first loads and then keeps listening. Reads go through the Grants
 * property, and every change here runs as a delegate passed to its UpdateAsync. A permission query
 * first lets an auxiliary store that manages the owner decide. Otherwise it matches catalogue
 * grants against a ShareActor built from the caller and combines them with
 * SharePermissionEvaluator. Changes are checked against the mail store before they are written,
 * then logged and published on the event bus.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;

namespace Evribex.Server.Services;

/// <summary>
/// Cluster-weiter Freigabe-Katalog (<see cref="ShareGrant"/>): wer darf was von wessen Postfach
/// mitbenutzen — ganze Postfächer ("senden als", "senden im Auftrag", Verwalten), einzelne
/// Ordner, Kalender und Adressbücher.
///
/// Der Katalog liegt in einer Cluster-KV-Zeile mit Datei-Fallback.
///
/// Zugriffsauflösung: für ein Postfach, das von einem Hilfs-Speicher (<see cref="IAuxiliaryStoreAccess"/>)
/// verwaltet wird, entscheidet dessen Policy; für alle anderen entscheidet der Katalog. Ohne eine
/// Freigabe bleibt ein fremdes Postfach unsichtbar.
/// </summary>
public sealed partial class SharingService : BackgroundService, IShareAccessResolver
{
    /// <summary>KV-Schlüssel im Cluster (sharing:grants:v1).</summary>
    public const string ClusterKvKey = "sharing:grants:v1";

    /// <summary>Cluster-Invalidierungs-Bereich des Katalogs.</summary>
    public const string ClusterInvalidateScope = "sharing";

    /// <summary>Obergrenze gleichzeitiger Freigaben je Eigentümer.</summary>
    public const int MaxGrantsPerOwner = 500;

    /// <summary>
    /// Serializer settings for both the file and the cluster copy. KindConverter is listed before
    /// JsonStringEnumConverter, so System.Text.Json picks it first for ShareResourceKind, while
    /// other enums still go through the generic string converter.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new KindConverter(), new JsonStringEnumConverter() }
    };

    /// <summary>Catalogues written while ShareResourceKind had alias members hold a calendar as "Groupware".</summary>
    private sealed class KindConverter : JsonConverter<ShareResourceKind>
    {
        /// <summary>
        /// Accepts three forms: a numeric token, cast directly; the legacy string "Groupware",
        /// mapped to Calendar; or any member name, parsed case-insensitively. An unknown name makes
        /// Enum.Parse throw, so the whole catalogue read fails.
        /// </summary>
        public override ShareResourceKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Number ? (ShareResourceKind)reader.GetInt32()
                : reader.GetString() is "Groupware" ? ShareResourceKind.Calendar : Enum.Parse<ShareResourceKind>(reader.GetString()!, true);

        /// <summary>
        /// Always writes the member name, so catalogues saved from now on never contain the numeric
        /// form.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ShareResourceKind value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }

    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<SharingService> _logger;
    private readonly ClusterJsonStateStore<SharingState> _state;
    private readonly IAuxiliaryStoreAccess[] _auxiliary;

    public SharingService(
        IMailStore store,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        Microsoft.Extensions.Options.IOptions<StorageOptions> storageOptions,
        ILogger<SharingService> logger,
        IEnumerable<IAuxiliaryStoreAccess>? auxiliaryStores = null)
    {
        // A missing list of auxiliary stores becomes an empty array, so every loop over _auxiliary
        // simply does nothing and the catalogue alone decides.
        _auxiliary = auxiliaryStores?.ToArray() ?? Array.Empty<IAuxiliaryStoreAccess>();
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        // The state store gets the local JSON file under the data directory as fallback, plus the
        // KV key and invalidation scope above, so all nodes share one catalogue row.
        _state = new ClusterJsonStateStore<SharingState>(
            Path.Combine(storageOptions.Value.DataDirectory, "sharing-grants.json"),
            ClusterKvKey,
            ClusterInvalidateScope,
            cluster,
            logger,
            Json);
    }

    /// <summary>
    /// Re-reads the current state on each access, so a method that needs one consistent list across
    /// awaits must copy this reference into a local first.
    /// </summary>
    private IReadOnlyList<ShareGrant> Grants => _state.Current.Grants;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loads the catalogue before starting to listen for changes. Cancellation on shutdown
            // is swallowed only when it comes from the stopping token; any other exception ends
            // the background task.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    // ============================================================
    // Katalog
    // ============================================================

    /// <summary>Was das Konto selbst freigegeben hat (optional nach Ressourcenart gefiltert).</summary>
    public IReadOnlyList<ShareGrant> ListGrantsByOwner(Guid ownerPrincipalId, ShareResourceKind? kind = null) =>
        Grants
            .Where(g => g.OwnerPrincipalId == ownerPrincipalId && (kind is null || g.Kind == kind))
            .OrderByDescending(g => g.UpdatedAtUtc)
            .ToArray();

    /// <summary>Alle Freigaben, in denen das Konto (bzw. seine Domain/Organisation) als
    /// Empfänger eingetragen ist.</summary>
    public IReadOnlyList<ShareGrant> ListGrantsForGrantee(Principal grantee, ShareResourceKind? kind = null)
    {
        // Grants the grantee owns itself are excluded, so this lists only what others share with
        // it. A grant addressed to the grantee's domain or organization also matches through
        // MatchesActor.
        ShareActor actor = ShareActor.From(grantee);
        return Grants
            .Where(g => (kind is null || g.Kind == kind)
                        && g.OwnerPrincipalId != grantee.Id
                        && SharePermissionEvaluator.MatchesActor(g, actor))
            .OrderByDescending(g => g.UpdatedAtUtc)
            .ToArray();
    }

    /// <summary>Alle Freigaben der Organisation (Admin-Übersicht).</summary>
    public IReadOnlyList<ShareGrant> ListGrantsForTenant(Guid tenantId) =>
        Grants.Where(g => g.TenantId == tenantId).OrderByDescending(g => g.UpdatedAtUtc).ToArray();

    /// <summary>
    /// Returns the first grant with that id, or null when none exists.
    /// </summary>
    public ShareGrant? GetGrant(Guid grantId) => Grants.FirstOrDefault(g => g.Id == grantId);

    // ============================================================
    // Rechteauflösung (IShareAccessResolver)
    // ============================================================

    /// <summary>
    /// Effektive Rechte des Akteurs am Postfach des Eigentümers. Der Eigentümer hat alle Rechte;
    /// Postfächer eines hilfs-verwalteten Kontos werden von dessen eigener Policy aufgelöst, alle
    /// anderen über den Katalog (nur innerhalb derselben Organisation).
    /// </summary>
    public async Task<SharePermissions> GetEffectivePermissionsAsync(
        Principal actor,
        Guid ownerPrincipalId,
        ShareResourceKind kind,
        string resourceId = "*",
        CancellationToken cancellationToken = default)
    {
        // The owner always gets the full set, trimmed by Normalize to what the resource kind
        // allows. Neither the catalogue nor the store is consulted in that case.
        if (actor.Id == ownerPrincipalId)
            return SharePermissionEvaluator.Normalize(kind, SharePermissions.AllMailboxRights);

        // The first auxiliary store whose Manages returns true decides alone. The order in which
        // the stores were injected therefore matters when more than one claims the owner.
        foreach (IAuxiliaryStoreAccess access in _auxiliary)
        {
            if (access.Manages(ownerPrincipalId))
                return await access.GetPermissionsAsync(actor, ownerPrincipalId, kind, resourceId, cancellationToken).ConfigureAwait(false);
        }

        ShareActor actorKey = ShareActor.From(actor);
        // A cheap in-memory check before the store lookup. With no matching grant of this kind,
        // the result is None without any I/O.
        if (!Grants.Any(g => g.OwnerPrincipalId == ownerPrincipalId && g.Kind == kind &&
                             SharePermissionEvaluator.MatchesActor(g, actorKey)))
        {
            return SharePermissions.None;
        }

        Principal? owner = await _store.GetPrincipalByIdAsync(ownerPrincipalId, cancellationToken).ConfigureAwait(false);
        // Grants pointing across organizations are ignored. For example, an actor in tenant A with
        // a matching grant from an owner in tenant B still gets None, as does an actor using a
        // deleted owner's grant.
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId)
            return SharePermissions.None;
        return SharePermissionEvaluator.Evaluate(Grants, actorKey, owner.Id, owner.TenantId, kind, resourceId);
    }

    public async Task<bool> HasPermissionAsync(
        Principal actor,
        Guid ownerPrincipalId,
        ShareResourceKind kind,
        string resourceId,
        SharePermissions required,
        CancellationToken cancellationToken = default)
    {
        SharePermissions granted = await GetEffectivePermissionsAsync(actor, ownerPrincipalId, kind, resourceId, cancellationToken).ConfigureAwait(false);
        // All required bits must be present. With SendAs granted and SendAs|Manage required, the
        // AND yields SendAs, which differs from required, so the result is false. A required value
        // of None is always satisfied.
        return (granted & required) == required;
    }

    /// <summary>
    /// Alle Ressourcen anderer Konten, die dem Akteur freigegeben sind — je Ressource mit den
    /// effektiven Rechten des Akteurs. Gelöschte Konten und Konten fremder Organisationen werden
    /// herausgefiltert.
    /// </summary>
    public async Task<IReadOnlyList<SharedResource>> ListSharedWithAsync(
        Principal actor,
        ShareResourceKind kind,
        CancellationToken cancellationToken = default)
    {
        ShareActor actorKey = ShareActor.From(actor);
        // Taken once so that every Evaluate call below, across the awaits, works on the same list
        // reference.
        IReadOnlyList<ShareGrant> snapshot = Grants;
        List<ShareGrant> relevant = snapshot
            .Where(g => g.Kind == kind && g.OwnerPrincipalId != actor.Id
                        && SharePermissionEvaluator.MatchesActor(g, actorKey))
            .ToList();
        if (relevant.Count == 0)
            return Array.Empty<SharedResource>();

        var result = new List<SharedResource>();
        // Grouping by owner means each owner is looked up in the store only once, however many
        // grants point at it.
        foreach (var byOwner in relevant.GroupBy(g => g.OwnerPrincipalId))
        {
            Principal? owner = await _store.GetPrincipalByIdAsync(byOwner.Key, cancellationToken).ConfigureAwait(false);
            if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId)
                continue;
            // Resource ids are deduplicated case-insensitively, matching how UpsertGrantAsync
            // treats them as one key.
            foreach (string resourceId in byOwner.Select(g => g.ResourceId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Evaluate runs over the whole snapshot, not just this owner's group. A user grant
                // and an organization grant on the same resource are therefore combined into one
                // result, and resources whose combined rights are None are dropped.
                SharePermissions permissions = SharePermissionEvaluator.Evaluate(
                    snapshot, actorKey, owner.Id, owner.TenantId, kind, resourceId);
                if (permissions != SharePermissions.None)
                    result.Add(new SharedResource(owner.Id, owner.Name.ToLowerInvariant(), DisplayNameOf(owner),
                        kind, resourceId, permissions));
            }
        }

        // Sorts by owner display name, then puts the whole-mailbox entry "*" before single
        // resources, then orders the rest by id.
        return result
            .OrderBy(r => r.OwnerDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.ResourceId == "*" ? 0 : 1) // Gesamtpostfach vor einzelnen Ressourcen
            .ThenBy(r => r.ResourceId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    // ============================================================
    // Sonderebene: Mail zwischen Speicherebenen übergeben
    // ============================================================

    /// <summary>
    /// Bietet die Mail nacheinander allen Hilfs-Speichern zur Übergabe in den Zielordner an.
    /// Liefert das Ergebnis des ersten Hilfs-Speichers, der die Übergabe übernimmt, sonst null.
    /// </summary>
    public async Task<MailMessageMeta?> TryTransferBetweenStoresAsync(
        MailMessageMeta message, Mailbox target, CancellationToken cancellationToken = default)
    {
        // Stores are asked in order, and the first non-null result ends the loop. With no
        // auxiliary stores the method returns null straight away.
        foreach (IAuxiliaryStoreAccess access in _auxiliary)
        {
            MailMessageMeta? moved = await access.TryTransferAsync(message, target, cancellationToken).ConfigureAwait(false);
            if (moved is not null)
                return moved;
        }

        return null;
    }

    /// <summary>
    /// Hilfs-Speicher, auf die das Konto Zugriff hat, gesammelt über alle Hilfs-Speicher-Anbindungen.
    /// </summary>
    public async Task<IReadOnlyList<AuxiliaryStore>> ListAuxiliaryStoresAsync(
        Principal actor, CancellationToken cancellationToken = default)
    {
        if (_auxiliary.Length == 0)
            return Array.Empty<AuxiliaryStore>();
        var all = new List<AuxiliaryStore>();
        // Results are queried one store after another and concatenated as returned, with no
        // deduplication across stores.
        foreach (IAuxiliaryStoreAccess access in _auxiliary)
            all.AddRange(await access.ListForAsync(actor, cancellationToken).ConfigureAwait(false));
        return all;
    }

    /// <summary>
    /// Freigaben einer Ressource darf neben dem Eigentümer verwalten: ein Server-Administrator,
    /// ein globaler Administrator innerhalb der Organisation des Eigentümers oder jemand mit dem
    /// Recht "Verwalten" genau für diese Ressource.
    /// </summary>
    public async Task<bool> CanManageGrantsAsync(
        Principal actor, Guid ownerPrincipalId, ShareResourceKind kind, string resourceId,
        CancellationToken cancellationToken = default)
    {
        // The owner may always manage their own grants.
        if (actor.Id == ownerPrincipalId) return true;

        // A server administrator may manage any owner's grants, without a store lookup.
        if (actor.Role == AdminRole.ServerAdmin)
            return true;

        if (actor.Role == AdminRole.ServerAdmin)
        {
            Principal? owner = await _store.GetPrincipalByIdAsync(ownerPrincipalId, cancellationToken).ConfigureAwait(false);
            if (owner is not null && owner.TenantId == actor.TenantId)
                return true;
        }

        // Otherwise the actor needs Manage on exactly this kind and resource, resolved through the
        // same path as GetEffectivePermissionsAsync, auxiliary stores included.
        return await HasPermissionAsync(
            actor, ownerPrincipalId, kind, resourceId, SharePermissions.Manage, cancellationToken).ConfigureAwait(false);
    }

    // ============================================================
    // Verwaltung (Freigabe-Dialog / API)
    // ============================================================

    /// <summary>
    /// Legt die Freigabe an, ändert sie oder entfernt sie (leere Permissions). Prüft, dass
    /// Ressourcenart, Rechte und Empfänger passen, und protokolliert Änderung wie Entzug im
    /// Protokoll.
    /// </summary>
    public async Task<ShareGrantResult> UpsertGrantAsync(
        ShareGrantRequest request, Principal? actingPrincipal, CancellationToken cancellationToken = default)
    {
        // The owner must exist and not be deleted. Nothing else is checked or written before this.
        Principal? owner = await _store.GetPrincipalByIdAsync(request.OwnerPrincipalId, cancellationToken).ConfigureAwait(false);
        if (owner is null || owner.DeletedAtUtc is not null)
            return Fail("OWNER_NOT_FOUND", "Das Konto des Eigentümers wurde nicht gefunden.");

        // Rights are trimmed to what the kind allows and the resource id is normalized before any
        // check. All later validation and the stored grant use these normalized values.
        SharePermissions permissions = SharePermissionEvaluator.Normalize(request.Kind, request.Permissions);
        string resourceId = SharePermissionEvaluator.NormalizeResourceId(request.ResourceId);

        // Distribution lists may be shared only as mailboxes and only for sending. The flag feeds
        // both the eligibility switch and the send-only check.
        bool sendDelegation = owner.Type is PrincipalType.DistributionList;
        // Allowed owner types per kind: for Mailbox, users, shared mailboxes, rooms and
        // distribution lists; for Calendar, also equipment but not lists; for any other kind, only
        // users. A distribution list with kind Calendar therefore fails with OWNER_TYPE.
        bool eligibleOwner = request.Kind switch
        {
            ShareResourceKind.Mailbox => owner.Type is PrincipalType.User or PrincipalType.SharedMailbox or PrincipalType.Room || sendDelegation,
            ShareResourceKind.Calendar => owner.Type is PrincipalType.User or PrincipalType.SharedMailbox or PrincipalType.Room or PrincipalType.Equipment,
            _ => owner.Type == PrincipalType.User
        };
        // For a distribution list, any bit besides SendAs and SendOnBehalf is rejected.
        // SendAs|Manage leaves Manage after the mask, so it fails with LIST_SEND_ONLY.
        if (!eligibleOwner)
            return Fail("OWNER_TYPE", "Dieses Konto kann so nicht freigegeben werden (Verteilerlisten nur mit Senderechten).");
        // Verteilerlisten kennen nur Senderechte: kein persönliches Lesen/Schreiben/Verwalten.
        if (sendDelegation
            && (permissions & ~(SharePermissions.SendAs | SharePermissions.SendOnBehalf)) != SharePermissions.None)
            return Fail("LIST_SEND_ONLY", "Für Verteilerlisten gibt es nur \"Senden als\" und \"Senden im Auftrag von\".");

        // Resource validation runs before grantee validation, so a request wrong in both reports
        // only the resource error.
        ShareGrantResult? resourceProblem = await ValidateResourceAsync(owner, request.Kind, resourceId, permissions, cancellationToken).ConfigureAwait(false);
        if (resourceProblem is not null)
            return resourceProblem;
        ShareGrantResult? granteeProblem = await ValidateGranteeAsync(owner, request.GranteeKind, request.GranteeId, permissions, cancellationToken).ConfigureAwait(false);
        if (granteeProblem is not null)
            return granteeProblem;

        // Für die Rückmeldung merken wir uns die letztlich abgelegte Freigabe; beim Entfernen
        // bleibt es bei null.
        ShareGrant? saved = null;
        string? limitError = null;
        await _state.UpdateAsync(state =>
        {
            // The existing grant is captured before removal so its Id, creator and creation time
            // carry over. The key is owner, kind, grantee kind, grantee id and a case-insensitive
            // resource id.
            ShareGrant? existing = state.Grants.FirstOrDefault(g =>
                g.OwnerPrincipalId == owner.Id && g.Kind == request.Kind && g.GranteeKind == request.GranteeKind &&
                g.GranteeId == request.GranteeId && string.Equals(g.ResourceId, resourceId, StringComparison.OrdinalIgnoreCase));

            // Removing first turns the later Add into a replace, so at most one grant exists per
            // key.
            state.Grants.RemoveAll(g =>
                g.OwnerPrincipalId == owner.Id && g.Kind == request.Kind && g.GranteeKind == request.GranteeKind &&
                g.GranteeId == request.GranteeId && string.Equals(g.ResourceId, resourceId, StringComparison.OrdinalIgnoreCase));

            // Empty rights mean revoking. The method still succeeds, logs "removed" and publishes
            // an event, even when no grant existed.
            if (permissions == SharePermissions.None)
                return state; // Entzug

            // Only new grants count against the limit. An update of an existing grant passes even
            // when the owner already holds MaxGrantsPerOwner. The error is carried out of the
            // delegate through the captured variable.
            if (existing is null && state.Grants.Count(g => g.OwnerPrincipalId == owner.Id) >= MaxGrantsPerOwner)
            {
                limitError = $"Maximal {MaxGrantsPerOwner} Freigaben pro Konto.";
                return state;
            }

            // Version 7 ids are time-ordered. UpdatedAtUtc is refreshed on every write, which is
            // what the list methods sort by.
            saved = new ShareGrant
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                TenantId = owner.TenantId,
                OwnerPrincipalId = owner.Id,
                Kind = request.Kind,
                ResourceId = resourceId,
                GranteeKind = request.GranteeKind,
                GranteeId = request.GranteeId,
                Permissions = permissions,
                SaveSentCopyToOwner = request.SaveSentCopyToOwner,
                IncludeSubtree = request.IncludeSubtree,
                CreatedByPrincipalId = existing?.CreatedByPrincipalId ?? actingPrincipal?.Id,
                CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            state.Grants.Add(saved);
            return state;
        }, cancellationToken).ConfigureAwait(false);
        // The limit error is checked only after UpdateAsync has returned, because the delegate
        // cannot return a result of its own.
        if (limitError is not null)
            return Fail("GRANT_LIMIT", limitError);

        // The log and the event share one rights text: "removed" for a revocation, otherwise the
        // flag names joined with commas.
        string rightsText = permissions == SharePermissions.None
            ? "removed"
            : string.Join(",", SharePermissionEvaluator.ToNames(permissions));
        string actor = actingPrincipal?.Name ?? "system";
        _logger.LogInformation("Share grant {Kind}:{Resource} of {Owner} to {GranteeKind}:{GranteeId} set to [{Rights}] by {Actor}",
            request.Kind, resourceId, owner.Name, request.GranteeKind, request.GranteeId, rightsText, actor);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Sharing",
            $"{request.Kind} '{resourceId}' of {owner.Name} shared with {request.GranteeKind} {request.GranteeId}: [{rightsText}] (by {actor})", owner.TenantId));

        // Success carries the stored grant, or null after a revocation.
        return new ShareGrantResult(true, saved);
    }

    /// <summary>Entfernt eine Freigabe nach Id (Freigabe-Dialog / Admin-API).</summary>
    public async Task<bool> RemoveGrantAsync(Guid grantId, Principal? actingPrincipal = null, CancellationToken cancellationToken = default)
    {
        ShareGrant? removed = null;
        await _state.UpdateAsync(state =>
        {
            // The removed grant is captured so that its kind, owner and tenant can appear in the
            // log and the event afterwards.
            removed = state.Grants.FirstOrDefault(g => g.Id == grantId);
            if (removed is not null)
                state.Grants.Remove(removed);
            return state;
        }, cancellationToken).ConfigureAwait(false);
        // An unknown id returns false and publishes nothing.
        if (removed is null)
            return false;

        string actor = actingPrincipal?.Name ?? "system";
        _logger.LogInformation("Share grant {GrantId} ({Kind}) of owner {Owner} removed by {Actor}",
            grantId, removed.Kind, removed.OwnerPrincipalId, actor);
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Sharing",
            $"{removed.Kind} grant {grantId} of owner {removed.OwnerPrincipalId} removed (by {actor})", removed.TenantId));
        return true;
    }

    /// <summary>
    /// Konto gelöscht: alle Freigaben des Kontos und alle Empfänger-Freigaben, die auf dieses
    /// Konto zeigten, entfernen.
    /// </summary>
    public async Task<int> RemoveGrantsOfPrincipalAsync(Guid principalId, CancellationToken cancellationToken = default)
    {
        int count = 0;
        await _state.UpdateAsync(state =>
        {
            // Removes grants the account owns and grants addressed to it as a user. Domain and
            // organization grants it merely matched are left untouched.
            count = state.Grants.RemoveAll(g => g.OwnerPrincipalId == principalId
                                                || (g.GranteeKind == ShareGranteeKind.User && g.GranteeId == principalId));
            return state;
        }, cancellationToken).ConfigureAwait(false);
        return count;
    }

    /// <summary>Domain gelöscht: alle Freigaben entfernen, die auf diese Domain als Empfänger zeigen.</summary>
    public async Task<int> RemoveGrantsOfDomainAsync(Guid domainId, CancellationToken cancellationToken = default)
    {
        // Returns 0 without calling UpdateAsync when no grant names the domain, so nothing is
        // written in that case.
        if (!Grants.Any(g => g.GranteeKind == ShareGranteeKind.Domain && g.GranteeId == domainId))
            return 0;
        int count = 0;
        await _state.UpdateAsync(state =>
        {
            count = state.Grants.RemoveAll(g => g.GranteeKind == ShareGranteeKind.Domain && g.GranteeId == domainId);
            return state;
        }, cancellationToken).ConfigureAwait(false);
        return count;
    }

    /// <summary>Organisation gelöscht: alle firmeninternen Freigaben von oder an diese Organisation entfernen.</summary>
    public async Task<int> RemoveGrantsOfTenantAsync(Guid tenantId, CancellationToken cancellationToken = default)
    {
        // The grant's TenantId is the owner's tenant, so this catches grants owned inside the
        // organization as well as grants addressed to it as a whole.
        if (!Grants.Any(g => g.TenantId == tenantId
                             || (g.GranteeKind == ShareGranteeKind.Organization && g.GranteeId == tenantId)))
            return 0;
        int count = 0;
        await _state.UpdateAsync(state =>
        {
            count = state.Grants.RemoveAll(g => g.TenantId == tenantId
                                                || (g.GranteeKind == ShareGranteeKind.Organization && g.GranteeId == tenantId));
            return state;
        }, cancellationToken).ConfigureAwait(false);
        return count;
    }

    // ============================================================
    // Zustellpfade
    // ============================================================

    /// <summary>
    /// Ist die eingereichte Absenderadresse die Hauptadresse eines Postfachs derselben
    /// Organisation, für das der Akteur Senderechte hat? "Senden als" hat Vorrang vor "Senden im
    /// Auftrag". Die Kopie an den Eigentümer wird angefordert, wenn eine passende
    /// Gesamtpostfach-Freigabe mit Senderechten sie verlangt.
    /// </summary>
    public async Task<SendDelegation?> ResolveSendDelegationAsync(
        Principal actor, string fromAddress, CancellationToken cancellationToken = default)
    {
        // An empty address, or the actor's own primary name, needs no delegation.
        string address = BareAddress(fromAddress);
        if (address.Length == 0 || address.Equals(actor.Name, StringComparison.OrdinalIgnoreCase))
            return null;
        Principal? owner = await _store.GetPrincipalByAddressAsync(address, cancellationToken).ConfigureAwait(false);
        // The owner must be another, non-deleted account in the actor's organization, found by any
        // of its addresses.
        if (owner is null || owner.Id == actor.Id || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId)
            return null;
        // An owner found through an alias is rejected here, because only a match on owner.Name
        // passes.
        if (!address.Equals(owner.Name, StringComparison.OrdinalIgnoreCase))
            return null; // nur die Hauptadresse; Aliasse werden bewusst nicht als Delegationsziel genutzt
        ShareActor key = ShareActor.From(actor);
        SharePermissions permissions = SharePermissionEvaluator.Evaluate(
            Grants, key, owner.Id, owner.TenantId, ShareResourceKind.Mailbox, "*");
        // When both send bits apply, SendAs wins. With neither set, the method returns null.
        SendDelegationMode? mode = permissions.HasFlag(SharePermissions.SendAs)
            ? SendDelegationMode.SendAs
            : permissions.HasFlag(SharePermissions.SendOnBehalf) ? SendDelegationMode.SendOnBehalf : null;
        if (mode is null)
            return null;
        // The copy flag comes from any single matching whole-mailbox grant with a send right that
        // asks for it. It is not combined across grants the way the rights are.
        bool saveCopyToOwner = Grants.Any(g =>
            g.OwnerPrincipalId == owner.Id && g.Kind == ShareResourceKind.Mailbox && g.ResourceId == "*"
            && (g.Permissions & (SharePermissions.SendAs | SharePermissions.SendOnBehalf)) != SharePermissions.None
            && SharePermissionEvaluator.MatchesActor(g, key) && g.SaveSentCopyToOwner);
        return new SendDelegation(owner, address, mode.Value, saveCopyToOwner);
    }

    /// <summary>Protokolliert eine ausgeführte Delegationszustellung ("wer hat im Namen von wem gesendet").</summary>
    public void RecordDelegatedSend(Principal actor, SendDelegation delegation, string channel, string? messageId)
    {
        // The log line and the event text share this wording for the mode.
        string how = delegation.Mode == SendDelegationMode.SendAs ? "send as" : "send on behalf of";
        _logger.LogInformation("Delegated send: {Delegate} used '{Mode}' for {Owner} <{From}> via {Channel}, message {MessageId}",
            actor.Name, how, delegation.Owner.Name, delegation.FromAddress, channel, messageId ?? "-");
        // The message id is stripped of surrounding angle brackets and wrapped again, and it is
        // left out entirely when null or empty. The log uses "-" instead.
        _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "SendDelegation",
            $"{actor.Name} used '{how}' for <{delegation.FromAddress}> via {channel}{(string.IsNullOrEmpty(messageId) ? string.Empty : " (message <" + messageId.Trim('<', '>') + ">)")}", actor.TenantId));
    }

    /// <summary>
    /// A blank or whitespace-only display name falls back to the lower-cased account name;
    /// otherwise the display name is trimmed.
    /// </summary>
    public static string DisplayNameOf(Principal p) =>
        string.IsNullOrWhiteSpace(p.DisplayName) ? p.Name.ToLowerInvariant() : p.DisplayName!.Trim();

    /// <summary>Reine Adresse (ohne Anzeigename, lowercase).</summary>
    public static string BareAddress(string raw)
    {
        // Null input is treated as empty, so the result is then an empty string.
        string value = (raw ?? string.Empty).Trim();
        // The last bracket pair wins. For "Team <Box@Host>", open is 5 and close is 14, which
        // yields "Box@Host" and then "box@host". Input without a valid pair is just trimmed and
        // lower-cased.
        int open = value.LastIndexOf('<');
        int close = value.LastIndexOf('>');
        if (open >= 0 && close > open)
            value = value[(open + 1)..close];
        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The name is 1 to 64 characters. It starts with a letter or digit, followed by letters,
    /// digits, dots, underscores or hyphens, compared case-insensitively.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CollectionSlugRegex();

    private async Task<ShareGrantResult?> ValidateResourceAsync(
        Principal owner, ShareResourceKind kind, string resourceId, SharePermissions permissions, CancellationToken ct)
    {
        // The whole-resource id "*" is valid for every kind.
        if (resourceId == "*")
            return null;

        if (kind == ShareResourceKind.Mailbox)
        {
            // Send rights exist only for the whole mailbox, so a single folder cannot carry them.
            if ((permissions & (SharePermissions.SendAs | SharePermissions.SendOnBehalf)) != SharePermissions.None)
                return Fail("SEND_RIGHTS_WHOLE_MAILBOX", "Senderechte gelten immer für das ganze Postfach (ResourceId \"*\").");
            // A folder grant needs a folder Guid. The folder must also belong to the owner, so
            // another account's folder id is rejected.
            if (!Guid.TryParse(resourceId, out Guid mailboxId))
                return Fail("INVALID_RESOURCE", "Ordner-Freigaben brauchen die Ordner-ID.");
            Mailbox? mailbox = await _store.GetMailboxByIdAsync(mailboxId, ct).ConfigureAwait(false);
            if (mailbox is null || mailbox.PrincipalId != owner.Id)
                return Fail("RESOURCE_NOT_FOUND", "Der Ordner wurde nicht gefunden.");
            return null;
        }

        // Calendars and address books are addressed by a name that must fit the pattern.
        return CollectionSlugRegex().IsMatch(resourceId) ? null : Fail("INVALID_RESOURCE", "Ungültiger Kalender- oder Adressbuchname.");
    }

    private async Task<ShareGrantResult?> ValidateGranteeAsync(
        Principal owner, ShareGranteeKind granteeKind, Guid granteeId, SharePermissions permissions, CancellationToken ct)
    {
        // Senderechte und Verwalten gehen nur an einzelne Benutzer, nicht an Domains oder die
        // ganze Organisation.
        bool wholeMailboxRights = (permissions & (SharePermissions.SendAs | SharePermissions.SendOnBehalf
                                                   | SharePermissions.Manage)) != SharePermissions.None;
        switch (granteeKind)
        {
            // A user grantee must not be the owner, must exist, must not be deleted, must be in
            // the owner's organization and must be of type User.
            case ShareGranteeKind.User:
                if (granteeId == owner.Id)
                    return Fail("SELF_GRANT", "Eine Freigabe an sich selbst ist nicht möglich.");
                Principal? user = await _store.GetPrincipalByIdAsync(granteeId, ct).ConfigureAwait(false);
                if (user is null || user.DeletedAtUtc is not null || user.TenantId != owner.TenantId)
                    return Fail("GRANTEE_NOT_FOUND", "Dieser Benutzer wurde in der Organisation nicht gefunden.");
                if (user.Type != PrincipalType.User)
                    return Fail("GRANTEE_TYPE", "Freigaben gehen nur an Benutzerkonten.");
                break;
            // A domain may receive only rights without SendAs, SendOnBehalf or Manage, and the
            // domain must belong to the owner's organization.
            case ShareGranteeKind.Domain:
                if (wholeMailboxRights)
                    return Fail("PERSONAL_RIGHTS", "Senderechte und Verwalten gehen nur an einzelne Benutzer.");
                MailDomain? domain = await _store.GetDomainByIdAsync(granteeId, ct).ConfigureAwait(false);
                if (domain is null || domain.TenantId != owner.TenantId)
                    return Fail("GRANTEE_NOT_FOUND", "Diese Domain gehört nicht zur Organisation.");
                break;
            // An organization grant must name the owner's own tenant.
            case ShareGranteeKind.Organization:
                if (wholeMailboxRights)
                    return Fail("PERSONAL_RIGHTS", "Senderechte und Verwalten gehen nur an einzelne Benutzer.");
                if (granteeId != owner.TenantId)
                    return Fail("GRANTEE_NOT_FOUND", "Freigaben gelten nur innerhalb der eigenen Organisation.");
                break;
            // An undefined grantee kind value, for example one read from a raw number, is
            // rejected.
            default:
                return Fail("INVALID_GRANTEE", "Unbekannter Empfängertyp.");
        }
        return null;
    }

    /// <summary>
    /// A failure carries no grant, only a code and a message.
    /// </summary>
    private static ShareGrantResult Fail(string code, string message) => new(false, null, code, message);

    // ============================================================
    // Zustand
    // ============================================================

    public sealed class SharingState
    {
        /// <summary>
        /// Defaults to 1 when the stored document has no version.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// The initializer keeps the list non-null when the stored document lacks the property,
        /// because System.Text.Json leaves absent properties at their initial value.
        /// </summary>
        public List<ShareGrant> Grants { get; set; } = new();
    }
}
