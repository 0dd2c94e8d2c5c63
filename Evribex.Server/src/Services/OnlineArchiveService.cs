/*
 * Manages a per-user online archive: a second principal of type Archive with its own quota,
 * created on first use, plus a periodic policy that moves aged messages into mirrored archive
 * folders and soft-deletes messages whose MAPI delete tags have expired. All configuration
 * (per-owner records and tenant/domain defaults) lives in one ClusterJsonStateStore, and GetConfig
 * resolves it user → domain → tenant before any other operation acts. ExecuteAsync loads that
 * state, starts the invalidation listener, waits five minutes, then runs RunPolicyRoundAsync
 * hourly under a cluster leader lock; LastPolicyRunUtc limits each owner to one run per
 * PolicyInterval. Every move goes through TransferMessageAsync, then the search index is
 * reassigned (failures only logged) and expunge plus arrival events are published for the source
 * and target stores. The IAuxiliaryStoreAccess members expose the owner's archive to mailbox-view
 * protocols and handle same-owner moves across the store boundary.
 */
using System;
using System.Threading;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Notes;
using Evribex.Server.Mapi.Store;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Storage;
using Evribex.Storage.Archive;

namespace Evribex.Server.Services;

/// <summary>
/// Online Archives (Inline-Onlinearchiv / Personal Archives): per user mailbox an optional
/// archive mailbox with its own quota. 24h policy job: older mailbox messages move into
/// folder-based subfolders. Archive mailboxes appear to the owner via the auxiliary-store
/// merge as "Online-Archiv - <Name>" in IMAP/JMAP/Graph/Outlook; other users reach them
/// through plain user-to-user mailbox sharing.
/// </summary>
public sealed class OnlineArchiveService : BackgroundService, IAuxiliaryStoreAccess
{
    /// <summary>
    /// Key and invalidation scope are handed to the state store in the constructor; every node must
    /// use the same values to see the same archive configuration.
    /// </summary>
    public const string ClusterKvKey = "online-archive:v1";
    public const string ClusterInvalidateScope = "online-archive";
    /// <summary>
    /// Lock id for TryAcquireLeaderLockAsync in RunPolicyRoundAsync; only the node that obtains the
    /// lease runs a policy round.
    /// </summary>
    public const long PolicyLeaderLockId = 8555202671L;
    /// <summary>
    /// 50 × 1024³ = 53,687,091,200 bytes; used when neither the user record nor domain nor tenant
    /// defaults set a quota. The L suffix keeps the product in long arithmetic.
    /// </summary>
    public const long DefaultQuotaBytes = 50L * 1024 * 1024 * 1024;
    /// <summary>
    /// Two years expressed in days; GetConfig falls back to it when no scope sets AgeDays and then
    /// clamps it to 1..36,500.
    /// </summary>
    public const int DefaultAgeDays = 730;
    /// <summary>
    /// Prefix of every archive display name and the prefix passed with each AuxiliaryStore from
    /// ListForAsync.
    /// </summary>
    public const string ImapPrefix = "Online-Archiv";

    /// <summary>
    /// Minimum gap between two policy runs for one owner. The timer ticks hourly, so an owner is
    /// picked up by the first round at least 24h after LastPolicyRunUtc.
    /// </summary>
    public static readonly TimeSpan PolicyInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Serializer options for the persisted state; enums are written by name, so renaming an enum
    /// member used in saved state makes that value unreadable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
    // these folders stay browsable but never age off into the archive
    private static readonly SpecialUseFolder[] BuiltInExcluded = { SpecialUseFolder.Sent };

    private readonly IMailStore _store;
    private readonly ISearchEngine? _search;
    private readonly IMailEventBus _bus;
    private readonly IClusterCoordinator _cluster;
    private readonly IServiceProvider _services;
    private readonly ILogger<OnlineArchiveService> _logger;
    /// <summary>
    /// Holds OnlineArchiveState; reads use the _state.Current snapshot, writes go through
    /// UpdateAsync with a mutation lambda.
    /// </summary>
    private readonly ClusterJsonStateStore<OnlineArchiveState> _state;
    /// <summary>
    /// One-slot gate serializing archive creation within this process, so two concurrent first
    /// calls of GetArchiveAsync for one owner do not each create a principal.
    /// </summary>
    private readonly SemaphoreSlim _createGate = new(1, 1);

    /// <summary>
    /// Persisted root: Defaults holds tenant/domain entries keyed by Scope plus ScopeId, Users
    /// holds at most one record per owner because updates look up before adding.
    /// </summary>
    public sealed class OnlineArchiveState
    {
        public int Version { get; set; } = 1;
        public List<ArchiveDefaults> Defaults { get; set; } = new();
        public List<UserArchiveRecord> Users { get; set; } = new();
    }

    public OnlineArchiveService(
        IMailStore store,
        IMailEventBus bus,
        IClusterCoordinator cluster,
        IServiceProvider services,
        IOptions<StorageOptions> storageOptions,
        ILogger<OnlineArchiveService> logger,
        ISearchEngine? search = null)
    {
        _store = store;
        _bus = bus;
        _cluster = cluster;
        _services = services;
        _logger = logger;
        _search = search;
        // State is persisted as online-archive.json in the configured data directory, with the
        // cluster key, invalidation scope, coordinator and serializer options passed alongside.
        _state = new ClusterJsonStateStore<OnlineArchiveState>(
            Path.Combine(storageOptions.Value.DataDirectory, "online-archive.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, Json);
    }

    // ---------------------------------------------------------------- config
    public UserArchiveRecord? RecordOf(Guid ownerId) =>
        _state.Current.Users.FirstOrDefault(u => u.OwnerId == ownerId);

    /// <summary>
    /// Maps an archive principal back to its owner; Guid.Empty is excluded because records without
    /// an archive carry Guid.Empty, which GetConfig also treats as no archive.
    /// </summary>
    public Guid? OwnerIdOf(Guid archivePrincipalId) =>
        _state.Current.Users.FirstOrDefault(
            u => u.ArchivePrincipalId == archivePrincipalId && archivePrincipalId != Guid.Empty)?.OwnerId;

    /// <summary>
    /// True when any record names this principal as its archive; Guid.Empty is rejected up front
    /// for the same reason as in OwnerIdOf.
    /// </summary>
    public bool Manages(Guid principalId) =>
        principalId != Guid.Empty &&
        _state.Current.Users.Any(u => u.ArchivePrincipalId == principalId);

    /// <summary>
    /// Scope is "tenant" or "domain" as written by UpdateDefaultsAsync; the comparison is exact and
    /// case-sensitive.
    /// </summary>
    public ArchiveDefaults? DefaultsOf(string scope, Guid scopeId) =>
        _state.Current.Defaults.FirstOrDefault(d => d.Scope == scope && d.ScopeId == scopeId);

    /// <summary>
    /// Both return new arrays, so callers cannot add or remove entries, but the records inside are
    /// the state's own objects.
    /// </summary>
    public IReadOnlyList<ArchiveDefaults> ListDefaults() => _state.Current.Defaults.ToArray();
    public IReadOnlyList<UserArchiveRecord> ListUsers() => _state.Current.Users.ToArray();

    public ArchiveConfig GetConfig(Principal owner)
    {
        // Read Current once so the user, domain and tenant lookups all come from the same
        // snapshot.
        var snapshot = _state.Current;
        var user = snapshot.Users.FirstOrDefault(u => u.OwnerId == owner.Id);
        // Domain defaults apply only when the owner has a domain; otherwise only tenant defaults
        // and the constants remain.
        var dom = owner.DomainId is { } d
            ? snapshot.Defaults.FirstOrDefault(x => x.Scope == "domain" && x.ScopeId == d)
            : null;
        // Enabled needs a live User principal; an explicit user Enabled value wins even when
        // false, and only without one does AutoEnable on the domain or tenant switch the archive
        // on.
        var ten = snapshot.Defaults.FirstOrDefault(x => x.Scope == "tenant" && x.ScopeId == owner.TenantId);
        // scope cascade user → domain → tenant for flat fields
        var enabled = owner.Type == PrincipalType.User && owner.DeletedAtUtc is null &&
            (user?.Enabled ?? (dom?.AutoEnable == true || ten?.AutoEnable == true));
        // First non-null wins: user unset, domain 10 GiB, tenant 20 GiB gives 10 GiB; nothing set
        // gives DefaultQuotaBytes. A negative value becomes 0 below, and 0 means unlimited in the
        // quota checks.
        var quota = user?.QuotaBytes ?? dom?.QuotaBytes ?? ten?.QuotaBytes ?? DefaultQuotaBytes;
        // The policy stays off unless some scope sets it.
        var policy = user?.PolicyEnabled ?? dom?.PolicyEnabled ?? ten?.PolicyEnabled ?? false;
        // Clamped to 1..36,500 days: a stored 0 becomes 1, a stored 50,000 becomes 36,500.
        var age = Math.Clamp(user?.AgeDays ?? dom?.AgeDays ?? ten?.AgeDays ?? DefaultAgeDays, 1, 36_500);
        // a configured excluded list (domain before tenant) replaces the built-in one
        var excluded = (dom?.ExcludedSpecialUses ?? ten?.ExcludedSpecialUses) is { } ex
            ? ex.Select(n => Enum.TryParse<SpecialUseFolder>(n, true, out var f) ? f : (SpecialUseFolder?)null)
                .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToArray()
            : BuiltInExcluded;
        // Excluded folder names are parsed case-insensitively, unknown names dropped and
        // duplicates removed; an empty configured list therefore excludes nothing, and the
        // built-in Sent exclusion applies only when neither domain nor tenant sets a list. The
        // archive id is null when absent or Guid.Empty, and the folder lists are copied so callers
        // cannot mutate the state.
        return new ArchiveConfig(enabled, Math.Max(0, quota), policy, age, excluded,
            user?.NeverArchiveFolderIds.ToArray() ?? Array.Empty<Guid>(),
            user?.ArchivePrincipalId is { } storeId && storeId != Guid.Empty ? storeId : null,
            user?.LastPolicyRunUtc,
            user?.LastPolicyMoved ?? 0,
            user?.FolderArchiveDays is { Count: > 0 } fd ? new Dictionary<Guid, int>(fd) : null);
    }

    /// <summary>
    /// The owner's archive principal, auto-created (sibling store of the domain/tenant)
    /// on first use. Null when the archive is not enabled for the mailbox.
    /// </summary>
    public async Task<Principal?> GetArchiveAsync(Principal owner, bool create = true, CancellationToken ct = default)
    {
        var cfg = GetConfig(owner);
        // A disabled archive yields null without any store access, even if an archive principal
        // already exists.
        if (!cfg.Enabled) return null;
        if (cfg.ArchivePrincipalId is { } id)
        {
            // A stored id is reused only while the principal exists and is not deleted; otherwise
            // the code falls through to creation.
            var existing = await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false);
            if (existing is not null && existing.DeletedAtUtc is null)
            {
                // Quota changes in the config reach the principal here, on the next access; the
                // store is written only when the value differs.
                if (existing.QuotaBytes != cfg.QuotaBytes)
                {
                    existing = existing with { QuotaBytes = cfg.QuotaBytes };
                    await _store.UpsertPrincipalAsync(existing, ct).ConfigureAwait(false);
                }
                return existing;
            }
            // stale id (store gone): fall through and re-create
        }
        // With create false, callers get null both when no archive exists yet and when the stored
        // id is stale.
        if (!create) return null;

        // Two callers may pass the checks above at once; the second waits here and then finds the
        // record written by the first.
        await _createGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // re-check under the gate
            var again = RecordOf(owner.Id);
            // RecordOf reads the current state, whereas cfg was resolved before waiting and may be
            // outdated.
            if (again is not null && again.ArchivePrincipalId != Guid.Empty)
            {
                var chk = await _store.GetPrincipalByIdAsync(again.ArchivePrincipalId, ct).ConfigureAwait(false);
                if (chk is not null && chk.DeletedAtUtc is null) return chk;
            }
            // The name embeds the owner id in N format (32 hex digits, no hyphens), one per owner;
            // the display name comes from DisplayNameFor.
            var archive = new Principal
            {
                TenantId = owner.TenantId,
                DomainId = owner.DomainId,
                // sibling of the owner (Exchange "In-Place Archive – Name"), not owner-owned
                Type = PrincipalType.Archive,
                Name = $"archive-{owner.Id:N}",
                DisplayName = DisplayNameFor(owner),
                QuotaBytes = cfg.QuotaBytes,
                IsActive = true
            };
            // The record is written last, so the id is stored only after the principal and its
            // default mailboxes exist.
            await _store.UpsertPrincipalAsync(archive, ct).ConfigureAwait(false);
            await _store.EnsureDefaultMailboxesAsync(archive.Id, ct).ConfigureAwait(false);
            await UpdateUserAsync(owner.Id, u => u.ArchivePrincipalId = archive.Id, ct).ConfigureAwait(false);
            _logger.LogInformation("Online archive {Archive} created for {Owner}", archive.Id, owner.Name);
            return archive;
        }
        finally
        {
            // Released in finally so a failed creation does not block later callers.
            _createGate.Release();
        }
    }

    /// <summary>
    /// Example: an owner whose SharingService display name is Anna yields "Online-Archiv - Anna".
    /// </summary>
    public static string DisplayNameFor(Principal owner) =>
        ImapPrefix + " - " + SharingService.DisplayNameOf(owner);

    /// <summary>
    /// Finds or creates the owner's record inside the state update, applies change, then enforces
    /// the size caps, and returns the updated record.
    /// </summary>
    public async Task<UserArchiveRecord> UpdateUserAsync(
        Guid ownerId, Action<UserArchiveRecord> change, CancellationToken ct = default)
    {
        UserArchiveRecord? result = null;
        await _state.UpdateAsync(s =>
        {
            var u = s.Users.FirstOrDefault(x => x.OwnerId == ownerId);
            // A new record starts with only OwnerId set; every other field keeps its default until
            // change sets it.
            if (u is null) { u = new UserArchiveRecord { OwnerId = ownerId }; s.Users.Add(u); }
            change(u);
            // cap per-folder config: client-supplied ids are CAPPED (no unbounded growth)
            u.NeverArchiveFolderIds = u.NeverArchiveFolderIds.Distinct().Take(500).ToList();
            // A null map, from saved state or from change, is normalised to an empty dictionary so
            // later code can read it without null checks.
            u.FolderArchiveDays ??= new();
            if (u.FolderArchiveDays.Count > 500)
                u.FolderArchiveDays = u.FolderArchiveDays.Take(500).ToDictionary(kv => kv.Key, kv => kv.Value);
            result = u;
            return s;
        }, ct).ConfigureAwait(false);
        // result is assigned inside the lambda, hence the null-forgiving operator.
        return result!;
    }

    public async Task<ArchiveDefaults> UpdateDefaultsAsync(
        string scope, Guid scopeId, Action<ArchiveDefaults> change, CancellationToken ct = default)
    {
        // Only these two exact, case-sensitive strings are accepted; "Tenant" throws before the
        // state is touched.
        if (scope != "tenant" && scope != "domain")
            throw new ArgumentException("scope must be tenant or domain", nameof(scope));
        ArchiveDefaults? d = null;
        await _state.UpdateAsync(s =>
        {
            d = s.Defaults.FirstOrDefault(x => x.Scope == scope && x.ScopeId == scopeId);
            // Defaults entries are created on first write, like user records.
            if (d is null) { d = new ArchiveDefaults { Scope = scope, ScopeId = scopeId }; s.Defaults.Add(d); }
            change(d);
            return s;
        }, ct).ConfigureAwait(false);
        return d!;
    }

    // ---------------------------------------------------------------- archive ops

    /// <summary>
    /// Idempotently mirrors the user's folder path (by special-use anchor with literal
    /// fallback) inside the archive store and returns the target archive folder.
    /// </summary>
    public async Task<Mailbox> EnsureArchiveFolderAsync(Principal archive, Mailbox sourceFolder, CancellationToken ct = default)
    {
        // Loads the source owner's folders so the parent chain can be walked by id.
        var boxes = await _store.ListMailboxesAsync(sourceFolder.PrincipalId, ct).ConfigureAwait(false);
        var byId = boxes.ToDictionary(b => b.Id);
        // source path from role folder upwards
        var chain = new List<Mailbox>();
        Mailbox? f = sourceFolder;
        // Builds the path root first, e.g. Inbox/Projects/2024 becomes [Inbox, Projects, 2024];
        // the walk stops at an unknown parent or after 64 levels.
        while (f is not null && chain.Count < 64)
        {
            chain.Insert(0, f);
            f = f.ParentId is { } pid && byId.TryGetValue(pid, out var p) ? p : null;
        }
        // ensure the destination defaults exist (Archive-store mailbox names)
        await _store.EnsureDefaultMailboxesAsync(archive.Id, ct).ConfigureAwait(false);
        // Kept as a list and extended as folders are created, so later levels find their newly
        // made parents.
        var target = (await _store.ListMailboxesAsync(archive.Id, ct).ConfigureAwait(false)).ToList();
        Mailbox? current = null;
        // Each level descends one step under current; at the end current is the archive
        // counterpart of sourceFolder.
        foreach (var level in chain)
        {
            // role anchor only at the root level (Sent.2024 stays literal)
            var match = level.SpecialUse != SpecialUseFolder.None && current is null
                ? target.FirstOrDefault(t => t.SpecialUse == level.SpecialUse && !IsHidden(t))
                : null;
            // Plain name match, case-insensitive, among non-special visible children of current;
            // at root current is null, so only top-level folders match. Example: Inbox/Projects
            // maps to the archive's special-use Inbox, then to its child "projects" if one exists.
            match ??= target.FirstOrDefault(t => t.ParentId == current?.Id && !IsHidden(t) &&
                t.SpecialUse == SpecialUseFolder.None &&
                t.Name.Equals(level.Name, StringComparison.OrdinalIgnoreCase));
            // Missing levels are created as plain folders in the archive, so later calls find them
            // instead of duplicating.
            if (match is null)
            {
                match = new Mailbox
                {
                    PrincipalId = archive.Id,
                    ParentId = current?.Id,
                    Name = level.Name,
                    SpecialUse = SpecialUseFolder.None
                };
                await _store.UpsertMailboxAsync(match, ct).ConfigureAwait(false);
                target.Add(match);
            }
            current = match;
        }
        // The chain always holds at least sourceFolder, so current is set.
        return current!;
    }

    /// <summary>Moves one message into the user's online archive (idempotent REST API).</summary>
    public async Task<ArchiveResult> ArchiveMessageAsync(Principal owner, Guid messageId, CancellationToken ct = default)
    {
        // The archive is created here on demand when enabled.
        var archive = await GetArchiveAsync(owner, true, ct).ConfigureAwait(false);
        if (archive is null) return ArchiveResult.Fail("ARCHIVE_DISABLED", "Für dieses Postfach ist kein Online-Archiv aktiviert.");
        var meta = await _store.GetMessageByIdAsync(messageId, ct).ConfigureAwait(false);
        // Deleted messages and messages of other principals get the same NOT_FOUND as missing
        // ones.
        if (meta is null || meta.DeletedAtUtc is not null || meta.PrincipalId != owner.Id)
            return ArchiveResult.Fail("NOT_FOUND", "Nachricht nicht gefunden.");
        var src = await _store.GetMailboxByIdAsync(meta.MailboxId, ct).ConfigureAwait(false);
        if (src is null) return ArchiveResult.Fail("NOT_FOUND", "Ordner nicht gefunden.");
        // No known target, so the folder path is mirrored for this single message.
        return await MoveIntoArchiveAsync(archive, meta, src, knownTarget: null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Archives a whole folder subtree (Exchange: drag the folder onto the archive
    /// hierarchy). Stops at the first message that cannot be archived.
    /// </summary>
    public async Task<(int Moved, ArchiveResult? Error)> ArchiveFolderAsync(
        Principal owner, Guid folderId, bool includeSubfolders = true, CancellationToken ct = default)
    {
        var archive = await GetArchiveAsync(owner, true, ct).ConfigureAwait(false);
        if (archive is null) return (0, ArchiveResult.Fail("ARCHIVE_DISABLED", "Für dieses Postfach ist kein Online-Archiv aktiviert."));
        var boxes = await _store.ListMailboxesAsync(owner.Id, ct).ConfigureAwait(false);
        // The folder must belong to the owner; an id of another principal's folder gives
        // NOT_FOUND.
        var root = boxes.FirstOrDefault(b => b.Id == folderId);
        if (root is null) return (0, ArchiveResult.Fail("NOT_FOUND", "Ordner nicht gefunden."));
        var folders = new List<Mailbox> { root };
        // The list is both queue and result, giving breadth-first order; hidden children and their
        // subtrees are skipped. Growth stops once 5000 folders are collected, checked before each
        // parent, so the last batch can pass that count.
        if (includeSubfolders)
            for (var i = 0; i < folders.Count && folders.Count < 5000; i++)
                folders.AddRange(boxes.Where(b => b.ParentId == folders[i].Id && !IsHidden(b)));
        var moved = 0;
        foreach (var folder in folders)
        {
            Mailbox? target = null;
            var msgs = await _store.ListMessagesInMailboxAsync(folder.Id, false, ct).ConfigureAwait(false);
            foreach (var m in msgs)
            {
                // The first message of each folder resolves the archive folder; later ones reuse
                // it through target.
                var r = await MoveIntoArchiveAsync(archive, m, folder, target, ct).ConfigureAwait(false);
                // Stops at the first failure; messages already moved stay in the archive and their
                // count is returned.
                if (!r.Ok) return (moved, r);
                target ??= r.Moved is { } mm ? await _store.GetMailboxByIdAsync(mm.MailboxId, ct).ConfigureAwait(false) : null;
                // Local copy tracks usage so the quota check sees this batch: quota 100, used 90,
                // two 6-byte messages, the first passes at 96, the second fails at 102.
                archive = archive with { UsedBytes = archive.UsedBytes + m.SizeBytes };
                moved++;
            }
            // Reset because each source folder maps to its own archive folder.
            target = null;
        }
        // Success with no error and no single moved message.
        return (moved, new ArchiveResult(true, null, null, null));
    }

    /// <summary>
    /// Moves a message between two mailboxes of the SAME owner across the org-store
    /// boundary (user ↔ own Online-Archive) using the property-identical meta move.
    /// Null → not a store transition (caller keeps its plain move).
    /// </summary>
    public async Task<MailMessageMeta?> TryTransferWithinOwnerAsync(
        MailMessageMeta meta, Mailbox target, CancellationToken ct = default)
    {
        // Same store means an ordinary move, so null.
        if (meta.PrincipalId == target.PrincipalId) return null; // same store: normal move
        // toArchive: the target store is the source owner's archive; fromArchive: the source store
        // is the target owner's archive. Any other pair of stores is not handled here.
        var toArchive = RecordOf(meta.PrincipalId)?.ArchivePrincipalId == target.PrincipalId;
        var fromArchive = RecordOf(target.PrincipalId)?.ArchivePrincipalId == meta.PrincipalId;
        if (!toArchive && !fromArchive) return null;
        var targetStore = await _store.GetPrincipalByIdAsync(target.PrincipalId, ct).ConfigureAwait(false);
        // Unknown target store returns null, like a non-transition.
        if (targetStore is null) return null;
        // TARGET store quota applies only into the archive (from-archive frees space)
        if (toArchive && targetStore.QuotaBytes > 0 &&
            targetStore.UsedBytes + meta.SizeBytes > targetStore.QuotaBytes)
            return null;
        // A quota refusal above also returns null; nothing distinguishes it from a non-transition
        // for the caller.
        var moved = await _store.TransferMessageAsync(meta.Id, target.Id, ct).ConfigureAwait(false);
        if (moved is null) return null;
        // Search reassignment failures are logged and the move stands; cancellation still
        // propagates.
        if (_search is not null)
        {
            try { await _search.ReassignMessageAsync(moved.Id, target.PrincipalId, target.Id, moved.Uid, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Search index not updated for moved message {Id}", moved.Id);
            }
        }
        // expunge + arrival refresh BOTH store views
        _bus.Publish(new MessageExpungedEvent(meta.PrincipalId, meta.MailboxId, meta.Uid, meta.ModSeq));
        _bus.Publish(new MessageArrivedEvent(target.PrincipalId, target.Id, moved.Id, moved.Uid,
            moved.Subject, moved.FromAddress, moved.SizeBytes, false));
        return moved;
    }

    /// <summary>
    /// Shared by single-message, folder and policy archiving; the caller supplies archive with its
    /// UsedBytes, which is not re-read here.
    /// </summary>
    private async Task<ArchiveResult> MoveIntoArchiveAsync(
        Principal archive, MailMessageMeta meta, Mailbox sourceFolder, Mailbox? knownTarget, CancellationToken ct)
    {
        // Quota 0 means unlimited. Example: quota 1000, used 900, message 150 gives 1050 > 1000,
        // so ARCHIVE_QUOTA and nothing moves.
        if (archive.QuotaBytes > 0 && archive.UsedBytes + meta.SizeBytes > archive.QuotaBytes)
            return ArchiveResult.Fail("ARCHIVE_QUOTA", "Das Online-Archiv ist voll (Kontingent erreicht).");
        // A known target skips the folder-mirror lookup.
        var target = knownTarget ?? await EnsureArchiveFolderAsync(archive, sourceFolder, ct).ConfigureAwait(false);
        var moved = await _store.TransferMessageAsync(meta.Id, target.Id, ct).ConfigureAwait(false);
        // The store returned no moved copy, reported as NOT_FOUND.
        if (moved is null) return ArchiveResult.Fail("NOT_FOUND", "Nachricht nicht gefunden.");
        if (_search is not null)
        {
            try { await _search.ReassignMessageAsync(moved.Id, archive.Id, target.Id, moved.Uid, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Search index not updated for archived message {Id}", moved.Id);
            }
        }
        // cross-store transition: expunge the source user's view AND inform
        // the archive store's own clients about the arrival
        _bus.Publish(new MessageExpungedEvent(meta.PrincipalId, meta.MailboxId, meta.Uid, meta.ModSeq));
        _bus.Publish(new MessageArrivedEvent(archive.Id, target.Id, moved.Id, moved.Uid,
            moved.Subject, moved.FromAddress, moved.SizeBytes, false));
        // Moved carries the new meta; callers read its MailboxId to reuse the target folder.
        return new ArchiveResult(true, null, null, moved);
    }

    /// <summary>
    /// Runs the 24h policy for one user (folder-based subfolders) up to the quota.
    /// </summary>
    public async Task<int> RunPolicyAsync(Principal owner, DateTimeOffset nowUtc, bool force = false, CancellationToken ct = default)
    {
        var cfg = GetConfig(owner);
        // force runs the policy even when it is disabled in config.
        if (!cfg.PolicyEnabled && !force) return 0;
        // time-based deletion runs BEFORE the archive-only early returns below
        // so a deletion-only policy still deletes
        var deleted = await EnforceDeleteTagsAsync(owner, nowUtc, ct).ConfigureAwait(false);
        if (!cfg.Enabled) return deleted; // deletion-only policy
        var archive = await GetArchiveAsync(owner, true, ct).ConfigureAwait(false);
        if (archive is null) return deleted;
        var boxes = await _store.ListMailboxesAsync(owner.Id, ct).ConfigureAwait(false);
        // Hidden folders are dropped before building byId, so parent walks stop at a hidden
        // folder.
        boxes = boxes.Where(b => !IsHidden(b)).ToList(); // never archive the hidden search mirror
        var byId = boxes.ToDictionary(b => b.Id);
        var never = cfg.NeverArchiveFolderIds.ToHashSet();
        // Per-folder days come from the user record only.
        var folderDays = cfg.FolderArchiveDays ?? new Dictionary<Guid, int>();
        // prefilter on the minimum effective age so no candidate a per-folder
        // or per-item rule would archive is dropped; the rule below decides
        var minAge = folderDays.Values
            .Select(d => Math.Clamp(d, 1, 36_500))
            .Append(Math.Clamp(cfg.AgeDays, 1, 36_500))
            .Append(MapiRetentionTags.PersonalAgeDays.Min())
            .Min();
        // minAge is the smallest of all per-folder days, the config age and the shortest personal
        // archive tag. Example: folder days {90}, age 730, shortest tag 30 gives 30, so messages
        // older than 30 days are loaded and each is then tested against its own rule.
        var moved = 0;
        // Set after any failed move, which ends the whole run.
        var full = false;
        // Folders at or below an excluded special-use folder are skipped with their whole subtree.
        foreach (var box in boxes.Where(b => !HasExcludedAncestor(b, byId, cfg.ExcludedSpecialUses)))
        {
            if (full) break;
            Mailbox? target = null;
            // Null means the folder or an ancestor is marked never-archive.
            var folderAge = FolderArchiveAgeDays(
                box, byId, never, folderDays, cfg.AgeDays);
            var msgs = await _store.ListMessagesInMailboxAsync(box.Id, false, ct).ConfigureAwait(false);
            // Oldest first, so when the quota runs out the oldest messages have already been
            // moved.
            var candidates = msgs.Where(m => m.InternalDateUtc < nowUtc.AddDays(-minAge))
                .OrderBy(m => m.InternalDateUtc).ToList();
            // Item tags are fetched only for candidates, keeping the MAPI lookups small.
            var itemTags = await ItemArchiveTagsAsync(
                owner.Id, candidates, ct).ConfigureAwait(false);
            // a per-item tag beats the folder rule; null means never archive
            var due = candidates.Where(m =>
                (itemTags.TryGetValue(m.Id, out var t) ? t : folderAge) is { } days &&
                m.InternalDateUtc < nowUtc.AddDays(-days))
                .ToList();
            // due uses the item tag when present, else the folder age; null skips. Example: folder
            // age 730, item tag 30, message 40 days old, so it is due; an item never-archive tag
            // keeps it even if the folder says 1 day.
            foreach (var m in due)
            {
                var r = await MoveIntoArchiveAsync(archive, m, box, target, ct).ConfigureAwait(false);
                // Any failure stops the run, not only the quota; only the quota case is logged.
                if (!r.Ok)
                {
                    if (r.Error == "ARCHIVE_QUOTA") _logger.LogWarning("Online archive of {Owner} is full; policy stopped after {Moved} messages", owner.Name, moved);
                    full = true;
                    break;
                }
                target ??= r.Moved is { } mm ? await _store.GetMailboxByIdAsync(mm.MailboxId, ct).ConfigureAwait(false) : null;
                // Local usage update so MoveIntoArchiveAsync sees the growing archive within this
                // run.
                archive = archive with { UsedBytes = archive.UsedBytes + m.SizeBytes };
                moved++;
            }
            target = null;
        }
        // Run time and count are recorded even when nothing moved or the run was forced, so the
        // next round waits PolicyInterval again.
        await UpdateUserAsync(owner.Id, u =>
        {
            u.LastPolicyRunUtc = nowUtc;
            u.LastPolicyMoved = moved;
        }, ct).ConfigureAwait(false);
        if (moved > 0) _logger.LogInformation("Archive policy moved {Count} messages of {Owner} into the online archive", moved, owner.Name);
        // Returns moved plus deleted messages.
        return moved + deleted;
    }

    /// <summary>
    /// Time-based deletion: per-folder delete tags (inherited by subfolders) and
    /// per-item delete tags from MAPI decide the age; messages past it are
    /// soft-deleted into Recoverable Items. Never-delete tags, retention locks
    /// and legal holds always win.
    /// </summary>
    public async Task<int> EnforceDeleteTagsAsync(Principal owner, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        // Only live User principals have delete tags enforced.
        if (owner.Type != PrincipalType.User || owner.DeletedAtUtc is not null) return 0;
        // Without a registered MAPI store there are no folder or item tags, so nothing is deleted.
        if (_services.GetService(typeof(IMapiStore)) is not IMapiStore mapi) return 0;
        // a legal hold on the owner's archive source blocks all deletions
        var archSrc = _services.GetService(typeof(ArchiveSourceService)) as ArchiveSourceService;
        // A hold needs the ArchiveSourceService, the owner's mailbox there and its source with
        // LegalHold set; any missing link means no hold.
        var legalHold = archSrc is not null &&
            await archSrc.MailboxOfPrincipalAsync(owner, ct).ConfigureAwait(false) is { } gateMb &&
            await archSrc.Store.GetSourceAsync(gateMb.SourceId, ct).ConfigureAwait(false) is { } gateSrc &&
            gateSrc.LegalHold;
        if (legalHold) return 0;
        var boxes = await _store.ListMailboxesAsync(owner.Id, ct).ConfigureAwait(false);
        boxes = boxes.Where(b => !IsHidden(b)).ToList();
        if (boxes.Count == 0) return 0;
        var byId = boxes.ToDictionary(b => b.Id);
        // per-folder delete tags live in MAPI
        var stored = await mapi.GetPropertiesAsync(owner.Id,
            boxes.Select(b => MapiMailbox.MailboxKey(b.Id)).ToList(), ct).ConfigureAwait(false);
        // Folder id to delete age; an entry with null means never delete, while a folder without
        // an entry inherits from its parent.
        var explicitFolderDelete = new Dictionary<Guid, int?>(); // null = never delete
        // Folder tags must decode to a 16-byte array turned into a Guid; unknown tag guids add no
        // entry.
        foreach (var b in boxes)
        {
            if (!stored.TryGetValue(MapiMailbox.MailboxKey(b.Id), out var props)) continue;
            var tagProp = props.FirstOrDefault(p => p.Tag == 0x30190102u); // PR_POLICY_TAG
            if (tagProp is null) continue;
            if (PropertyBag.Decode(tagProp)?.Value is not byte[] raw || raw.Length != 16) continue;
            var tagGuid = new Guid(raw);
            if (tagGuid == MapiRetentionTags.NeverDeleteTag)
            {
                explicitFolderDelete[b.Id] = null; // never delete
                continue;
            }
            if (MapiRetentionTags.DeleteTagAgeOf(tagGuid) is { } days)
                explicitFolderDelete[b.Id] = Math.Clamp(days, 1, 36_500);
        }
        // Lowest floor candidate for the candidates prefilter
        var minAge = explicitFolderDelete.Values
            .Where(d => d.HasValue).Select(d => d!.Value)
            .Append(MapiRetentionTags.PersonalDeleteDays.Min())
            .Min();
        // minAge above is the smallest explicit folder age or the shortest personal delete tag,
        // used only to load fewer candidates.
        var deleted = 0;
        // Folders that are, or sit below, a Sent folder or one named Outbox (any case) are never
        // checked for deletion.
        foreach (var box in boxes.Where(b => !HasHiddenAncestor(b, byId)))
        {
            // Nearest tagged ancestor decides; unlike archiving there is no default age, so
            // untagged folders only lose items with their own tags.
            var folderAge = FolderDeleteAgeDays(box, byId, explicitFolderDelete);
            var msgs = await _store.ListMessagesInMailboxAsync(box.Id, false, ct).ConfigureAwait(false);
            // Already deleted or flagged \Deleted messages are left out; oldest first.
            var candidates = msgs.Where(m => m.DeletedAtUtc is null &&
                !m.Flags.HasFlag(MessageFlags.Deleted) &&
                m.InternalDateUtc < nowUtc.AddDays(-minAge))
                .OrderBy(m => m.InternalDateUtc).ToList();
            // Skips the MAPI item lookup for folders with no candidates.
            if (candidates.Count == 0) continue;
            var itemTags = await ItemDeleteTagsAsync(
                mapi, owner.Id, candidates, ct).ConfigureAwait(false);
            foreach (var m in candidates)
            {
                // An item tag wins, including a null never-delete.
                var days = itemTags.TryGetValue(m.Id, out var tag) ? tag : folderAge;
                if (days is not { } dd) continue;
                // Example: a 365-day rule and a message 400 days old passes; one 300 days old is
                // kept.
                if (m.InternalDateUtc >= nowUtc.AddDays(-dd)) continue;
                // A future RetainUntilUtc keeps the message.
                if (m.RetainUntilUtc is { } ru && ru > nowUtc) continue; // WORM never removed
                try
                {
                    // A legal hold or an active lock on the message's blob keeps it; a missing
                    // descriptor does not. A failed lookup skips the message instead of deleting
                    // it.
                    var bd = await _store.GetBlobDescriptorAsync(m.BlobSha256Hex, ct).ConfigureAwait(false);
                    if (bd is not null)
                    {
                        if (bd.LegalHold) continue;
                        if (bd.LockMode != BlobLockMode.None && bd.RetainUntilUtc is { } blobUntil && blobUntil > nowUtc) continue;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Retention delete check skipped message {Id}: blob descriptor unavailable", m.Id);
                    continue;
                }
                // Each deletion is followed by an expunge event so clients drop the message from
                // the folder view.
                await _store.SoftDeleteOrExpungeAsync(m.Id, false, ct).ConfigureAwait(false);
                _bus.Publish(new MessageExpungedEvent(m.PrincipalId, m.MailboxId, m.Uid, m.ModSeq));
                deleted++;
            }
        }
        if (deleted > 0) _logger.LogInformation("Retention policy soft-deleted {Count} messages of {Owner} into Recoverable Items", deleted, owner.Name);
        return deleted;
    }

    /// <summary>
    /// Per-ITEM delete tags from PR_POLICY_TAG (0x3019) set on messages through
    /// MAPI. A never-delete tag maps to null; unknown tags are left out.
    /// </summary>
    private static async Task<Dictionary<Guid, int?>> ItemDeleteTagsAsync(
        IMapiStore mapi, Guid ownerId, List<MailMessageMeta> messages, CancellationToken ct)
    {
        // Fetches properties in chunks of 500 keys: 1,200 messages make three calls of 500, 500
        // and 200.
        var result = new Dictionary<Guid, int?>();
        if (messages.Count == 0) return result;
        foreach (var chunk in messages.Chunk(500))
        {
            var keys = chunk.Select(m => MapiMailbox.MessageKey(m.Id)).ToList();
            var all = await mapi.GetPropertiesAsync(ownerId, keys, ct).ConfigureAwait(false);
            foreach (var m in chunk)
            {
                // Messages without properties, without the tag, or with an unknown tag guid get no
                // entry, so the caller uses the folder age.
                if (!all.TryGetValue(MapiMailbox.MessageKey(m.Id), out var props)) continue;
                var tagProp = props.FirstOrDefault(p => p.Tag == 0x30190102u); // PR_POLICY_TAG
                if (tagProp is null) continue;
                if (PropertyBag.Decode(tagProp)?.Value is not byte[] b || b.Length != 16) continue;
                var guid = new Guid(b);
                if (guid == MapiRetentionTags.NeverDeleteTag)
                    result[m.Id] = null; // never delete
                else if (MapiRetentionTags.DeleteTagAgeOf(guid) is { } days)
                    result[m.Id] = days;
            }
        }
        return result;
    }

    /// <summary>
    /// Per-ITEM archive tags from PR_ARCHIVE_TAG (0x3018) set via MAPI.
    /// A never-archive tag maps to null; unknown tags are left out.
    /// </summary>
    private async Task<Dictionary<Guid, int?>> ItemArchiveTagsAsync(
        Guid ownerId, List<MailMessageMeta> messages, CancellationToken ct)
    {
        var result = new Dictionary<Guid, int?>();
        if (messages.Count == 0) return result;
        // Without a MAPI store every message follows its folder rule.
        if (_services.GetService(typeof(IMapiStore)) is not IMapiStore mapi) return result;
        foreach (var chunk in messages.Chunk(500))
        {
            var keys = chunk.Select(m => MapiMailbox.MessageKey(m.Id)).ToList();
            var all = await mapi.GetPropertiesAsync(ownerId, keys, ct).ConfigureAwait(false);
            foreach (var m in chunk)
            {
                if (!all.TryGetValue(MapiMailbox.MessageKey(m.Id), out var props)) continue;
                // Same parsing as the delete reader, but a different property and the archive tag
                // tables.
                var tagProp = props.FirstOrDefault(p => p.Tag == 0x30180102u); // PR_ARCHIVE_TAG
                if (tagProp is null) continue;
                if (PropertyBag.Decode(tagProp)?.Value is not byte[] b || b.Length != 16) continue;
                var guid = new Guid(b);
                if (guid == MapiRetentionTags.NeverArchiveTag)
                    result[m.Id] = null; // per-item NEVER = never archive
                else if (MapiRetentionTags.ArchiveAgeOf(guid) is { } r)
                    result[m.Id] = r;
            }
        }
        return result;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // State is loaded before the first round reads it.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            // The invalidation listener runs alongside the loop and is awaited only after the loop
            // ends.
            var listen = _state.ListenAsync(_bus, stoppingToken);
            // Hourly ticks; PolicyInterval decides per owner whether a tick does work.
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            // Startup delay of five minutes; cancellation during it ends the service.
            try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            do
            {
                // A failed round is logged and the loop continues with the next tick.
                try { await RunPolicyRoundAsync(DateTimeOffset.UtcNow, stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Archive policy round failed.");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// One leader-locked policy round over every user with an enabled,
    /// policy-active archive that is due.
    /// </summary>
    public async Task<int> RunPolicyRoundAsync(DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        // The lease is released when the method exits; null means the lock was not obtained and
        // the round does nothing.
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(PolicyLeaderLockId, ct).ConfigureAwait(false);
        if (lease is null) return 0;
        var moved = 0;
        var s = _state.Current;
        // Targets are every owner with a record, plus all users of scopes whose defaults
        // auto-enable the archive with the policy on.
        var targets = new HashSet<Guid>(s.Users.Select(u => u.OwnerId));
        // PolicyEnabled is nullable here, so only an explicit true counts.
        foreach (var d in s.Defaults.Where(d => d.AutoEnable && d.PolicyEnabled == true))
        {
            // Domain defaults list principals by domain id, tenant defaults by tenant id; only
            // User principals are added.
            if (d.Scope == "domain")
                targets.UnionWith((await _store.ListPrincipalsAsync(null, d.ScopeId, false, ct).ConfigureAwait(false))
                    .Where(p => p.Type == PrincipalType.User).Select(p => p.Id));
            else
                targets.UnionWith((await _store.ListPrincipalsAsync(d.ScopeId, null, false, ct).ConfigureAwait(false))
                    .Where(p => p.Type == PrincipalType.User).Select(p => p.Id));
        }
        foreach (var ownerId in targets)
        {
            // Checked per owner so a long round stops promptly on shutdown.
            ct.ThrowIfCancellationRequested();
            var owner = await _store.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
            if (owner is null || owner.Type != PrincipalType.User || owner.DeletedAtUtc is not null) continue;
            // users without an enabled, policy-active archive are skipped
            var cfg = GetConfig(owner);
            // Config is re-resolved, so an owner whose record sets Enabled false is skipped
            // despite auto-enabling defaults.
            if (!cfg.Enabled || !cfg.PolicyEnabled) continue;
            // Example: last run 23h ago is skipped, 25h ago runs.
            if (cfg.LastPolicyRunUtc is { } last && nowUtc - last < PolicyInterval) continue;
            // One owner's failure is logged and the round moves on; the sum counts moved plus
            // deleted messages.
            try { moved += await RunPolicyAsync(owner, nowUtc, false, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Archive policy failed for {Owner}", owner.Name);
            }
        }
        return moved;
    }

    /// <summary>
    /// Hidden means the internal notes mirror mailbox or a name starting with "__deleted_" in any
    /// case.
    /// </summary>
    private static bool IsHidden(Mailbox b)
        => AppleImapNotesBridge.IsInternalNotesMirrorMailbox(b) ||
           b.Name.StartsWith("__deleted_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the box itself and each ancestor; a parent missing from byId ends the walk.
    /// </summary>
    private static bool HasExcludedAncestor(
        Mailbox box, Dictionary<Guid, Mailbox> byId, IReadOnlyList<SpecialUseFolder> excluded)
    {
        var curr = box;
        while (curr is not null)
        {
            if (curr.SpecialUse != SpecialUseFolder.None && excluded.Contains(curr.SpecialUse))
                return true;
            curr = curr.ParentId is { } pid ? byId.GetValueOrDefault(pid) : null;
        }
        return false;
    }

    /// <summary>
    /// True when the box or an ancestor has the Sent special use or is named Outbox in any case.
    /// </summary>
    private static bool HasHiddenAncestor(Mailbox box, Dictionary<Guid, Mailbox> byId)
    {
        var curr = box;
        while (curr is not null)
        {
            if (curr.SpecialUse == SpecialUseFolder.Sent ||
                curr.Name.Equals("Outbox", StringComparison.OrdinalIgnoreCase))
                return true;
            curr = curr.ParentId is { } pid ? byId.GetValueOrDefault(pid) : null;
        }
        return false;
    }

    /// <summary>
    /// At each level never-archive is checked before per-folder days, so the nearest rule wins:
    /// Inbox at 90 days with Inbox/Keep marked never gives Keep null and Inbox/Other 90. No rule up
    /// the chain falls back to ageDays.
    /// </summary>
    private static int? FolderArchiveAgeDays(
        Mailbox box,
        Dictionary<Guid, Mailbox> byId,
        HashSet<Guid> never,
        IReadOnlyDictionary<Guid, int> folderDays,
        int ageDays)
    {
        Mailbox? curr = box;
        while (curr is not null)
        {
            if (never.Contains(curr.Id)) return null;
            if (folderDays.TryGetValue(curr.Id, out var days))
                return Math.Clamp(days, 1, 36_500);
            curr = curr.ParentId is { } pid && byId.TryGetValue(pid, out var p) ? p : null;
        }
        return ageDays;
    }

    /// <summary>
    /// Walks up the parent chain and returns the delete age of the nearest
    /// folder with a delete tag (null there means never delete); null when
    /// no ancestor has one.
    /// </summary>
    private static int? FolderDeleteAgeDays(
        Mailbox box, Dictionary<Guid, Mailbox> byId, Dictionary<Guid, int?> explicitFolderDelete)
    {
        // The nearest entry wins even when it holds null, so a never-delete folder shields its
        // whole subtree unless a closer folder has its own tag.
        Mailbox? curr = box;
        while (curr is not null)
        {
            if (explicitFolderDelete.TryGetValue(curr.Id, out var d)) return d;
            curr = curr.ParentId is { } pid && byId.TryGetValue(pid, out var p) ? p : null;
        }
        return null;
    }

    // ---------------------------------------------------------------- sharing

    /// <summary>
    /// Permissions on an archive store: the owner gets full access, other users
    /// get what the owner's mailbox shares grant them.
    /// </summary>
    public async Task<SharePermissions> GetPermissionsAsync(
        Principal actor, Guid storePrincipalId, ShareResourceKind kind, string resourceId, CancellationToken ct = default)
    {
        // Only mailbox resources are covered, and resourceId is not consulted.
        if (kind != ShareResourceKind.Mailbox) return SharePermissions.None;
        // The store must be some owner's archive; any other principal gets no permissions.
        var user = _state.Current.Users.FirstOrDefault(u => u.ArchivePrincipalId == storePrincipalId);
        if (user is null) return SharePermissions.None;
        var owner = await _store.GetPrincipalByIdAsync(user.OwnerId, ct).ConfigureAwait(false);
        // Actors from another tenant and deleted owners yield no permissions.
        if (owner is null || owner.DeletedAtUtc is not null || owner.TenantId != actor.TenantId) return SharePermissions.None;
        // Disabling the archive revokes access for the owner and for shared users alike.
        if (!GetConfig(owner).Enabled) return SharePermissions.None; // archive-wide kill-switch
        // The owner gets full access to their own archive.
        if (actor.Id == owner.Id)
            return SharePermissions.Read | SharePermissions.Send | SharePermissions.Manage;
        // Without a SharingService, nobody but the owner has access.
        if (_services.GetService(typeof(SharingService)) is not SharingService shares) return SharePermissions.None;
        // The mailbox-wide share ("*") the owner granted the actor carries over to the archive,
        // masked to read, send and manage.
        var eff = await shares.GetEffectivePermissionsAsync(actor, owner.Id, ShareResourceKind.Mailbox, "*", ct)
            .ConfigureAwait(false);
        return eff & (SharePermissions.Read | SharePermissions.Send | SharePermissions.Manage);
    }

    // ---------------------------------------------------------------- IAuxiliaryStoreAccess

    /// <summary>
    /// Auxiliary stores merged into the MAILBOX VIEW protocols (IMAP SELECT,
    /// JMAP getMailboxes, Graph, EWS, Outlook): the actor's own archive root.
    /// </summary>
    public async Task<IReadOnlyList<AuxiliaryStore>> ListForAsync(
        Principal actor, CancellationToken ct = default)
    {
        // Only user principals receive an auxiliary store.
        if (actor.Type != PrincipalType.User) return Array.Empty<AuxiliaryStore>();
        // create is true, so listing mailboxes creates the archive on first view for enabled
        // owners.
        var own = await GetArchiveAsync(actor, create: true, ct).ConfigureAwait(false);
        IReadOnlyList<AuxiliaryStore> result = own is null
            ? Array.Empty<AuxiliaryStore>()
            : new[] { new AuxiliaryStore(AuxiliaryStoreKind.OnlineArchive, own, ImapPrefix, own.DisplayName) };
        return result;
    }

    /// <summary>
    /// Cross-store transition: user ↔ its OWN online archive only, quota-checked;
    /// everything else is not a transition and the caller applies its plain
    /// folder/permission rules.
    /// </summary>
    public Task<MailMessageMeta?> TryTransferAsync(
        MailMessageMeta message, Mailbox target, CancellationToken ct = default)
        => TryTransferWithinOwnerAsync(message, target, ct);
}
