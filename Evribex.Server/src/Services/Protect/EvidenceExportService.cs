/*
 * Runs compliance evidence exports as a hosted background worker and hands out the finished zip
 * packages. CreateAsync checks and normalizes a request, registers the job as live in _running,
 * saves it to a cluster-shared job index and writes its id to an in-memory queue. ExecuteAsync
 * loads that index, then takes ids off the queue one at a time. For each job, RunAsync calls
 * CollectAsync and writes the messages, a signed manifest and a checksum list into the zip. Every
 * index change goes through PersistAsync, and Adopt merges the shared list with live jobs under
 * _lock, while a timed sweep expires, fails or drops old jobs and their files.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Compliance;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Services.ArchiveSources;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Runs evidence exports in the background and hands out the finished packages
/// through signed, time-limited download tokens.
/// </summary>
public sealed partial class EvidenceExportService : BackgroundService
{
    /// <summary>Default cap of messages per export.</summary>
    public const int DefaultMaxMessages = 100_000;

    /// <summary>
    /// Upper bound of the clamp in CreateAsync. A larger request is cut down, not rejected: 300_000
    /// becomes 250_000, and 0 or a negative value becomes 1.
    /// </summary>
    public const int HardMaxMessages = 250_000;

    /// <summary>
    /// CreateDownloadTokenAsync signs and ResolveDownloadAsync verifies under this same purpose
    /// string, so tokens only resolve while both use it.
    /// </summary>
    private const string TokenPurpose = "evidence-export-download";
    /// <summary>
    /// Passed to TryAcquireLeaderLockAsync. While a cluster is active, only the node that obtains
    /// this lease runs the shared index sweep.
    /// </summary>
    public const long CleanupLeaderLockId = 8555202653L;
    /// <summary>
    /// The key and scope used by the shared state store. ClusterScope also names the data
    /// subdirectory that holds jobs.json, the packages and the temporary files.
    /// </summary>
    private const string ClusterKey = "protect:evidence-exports:v1", ClusterScope = "evidence-exports";
    /// <summary>
    /// CleanupSharedAsync removes expired and failed jobs whose CreatedUtc is older than now minus
    /// this span. Age is counted from creation, not from completion.
    /// </summary>
    public static readonly TimeSpan HistoryRetention = TimeSpan.FromDays(90);

    /// <summary>
    /// RunAsync sets ExpiresUtc to the completion time plus this span. Download tokens carry that
    /// expiry.
    /// </summary>
    public static readonly TimeSpan DownloadValidity = TimeSpan.FromHours(24);

    /// <summary>
    /// Status is an HTTP-style code: 202 with a cloned job on success, or 400, 403 or 404 with an
    /// error code, a message and no job.
    /// </summary>
    public sealed record CreateResult(EvidenceExportJob? Job, int Status, string? Error, string? Message);

    /// <summary>
    /// Used to resolve services at call time: IBlobStore and ISearchEngine are required, while
    /// ArchiveSourceService, OnlineArchiveService and IBlobReferenceGuard may be absent.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IMailStore _store;
    private readonly ServerSecretKeyring _keyring;
    private readonly EvidenceSigningKeyService _signing;
    private readonly SecurityAuditLogService _audit;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _bus;
    private readonly ILogger<EvidenceExportService> _logger;
    /// <summary>
    /// Holds jobs.json, the {id}.zip packages, their .tmp files while being written, and the tmp
    /// folder the payload reader uses.
    /// </summary>
    private readonly string _dir;

    /// <summary>
    /// Guards _running and the _jobs reference, and every mutation or clone of a job object,
    /// because the worker changes job fields while requests read them.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Jobs created or run on this node, keyed by id. CreateAsync adds an entry and the worker
    /// removes it after RunAsync returns. Adopt prefers these live objects so progress counters are
    /// not replaced by older shared copies.
    /// </summary>
    private readonly Dictionary<Guid, EvidenceExportJob> _running = new();
    private readonly ClusterJsonStateStore<List<EvidenceExportJob>> _state;
    /// <summary>
    /// The merged view rebuilt by Adopt. The list is swapped, not edited, but the job objects in it
    /// may be the same instances held in _running.
    /// </summary>
    private List<EvidenceExportJob> _jobs = new();

    /// <summary>
    /// Unbounded queue of job ids. The worker runs an id only if it is still in _running with
    /// status "queued".
    /// </summary>
    private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>();

    public EvidenceExportService(
        IServiceProvider services,
        IMailStore store,
        ServerSecretKeyring keyring,
        EvidenceSigningKeyService signing,
        SecurityAuditLogService audit,
        IClusterCoordinator cluster,
        IMailEventBus bus,
        Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions> storage,
        ILogger<EvidenceExportService> logger)
    {
        _services = services;
        _store = store;
        _keyring = keyring;
        _signing = signing;
        _audit = audit;
        _cluster = cluster;
        _bus = bus;
        _logger = logger;
        // Packages and the job index live under the storage data directory, in a folder named
        // after ClusterScope.
        _dir = Path.Combine(storage.Value.DataDirectory, ClusterScope);
        _state = new ClusterJsonStateStore<List<EvidenceExportJob>>(
            Path.Combine(_dir, "jobs.json"), ClusterKey, ClusterScope, cluster, logger,
            EvidenceExportPackage.Json,
            null);
        // Seeds _jobs from the locally loaded snapshot, so List and Get answer before ExecuteAsync
        // has loaded the cluster state.
        Adopt(_state.Current);
    }

    /// <summary>
    /// The package is named after the job id in "N" format (32 hex digits, no hyphens).
    /// CleanupLocalFiles builds the same name to decide which files to keep.
    /// </summary>
    public string ZipPath(EvidenceExportJob job) => Path.Combine(_dir, $"{job.Id:N}.zip");

    /// <summary>
    /// Rebuilds _jobs from a shared list. Shared order comes first, with live objects swapped in by
    /// id, and live jobs missing from the shared list are appended, for example one whose first
    /// save failed. The seen set drops duplicate ids.
    /// </summary>
    private void Adopt(List<EvidenceExportJob> shared)
    {
        lock (_lock)
        {
            var next = new List<EvidenceExportJob>(shared.Count + _running.Count);
            var seen = new HashSet<Guid>();
            foreach (var job in shared) if (seen.Add(job.Id)) next.Add(_running.TryGetValue(job.Id, out var live) ? live : job);
            foreach (var job in _running.Values) if (seen.Add(job.Id)) next.Add(job);
            _jobs = next;
        }
    }

    /// <summary>
    /// Applies change to the shared list through UpdateAsync and adopts the result. It returns
    /// false when saving fails, and callers use that to skip deleting files. Cancellation is not
    /// caught and reaches the caller.
    /// </summary>
    private async Task<bool> PersistAsync(Action<List<EvidenceExportJob>> change, CancellationToken ct)
    {
        try { Adopt(await _state.UpdateAsync(list => { change(list); return list; }, ct)); return true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _logger.LogWarning(ex, "Could not save the evidence export index."); return false; }
    }

    private Task<bool> SaveJobAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // The clone is taken under _lock so the saved copy is consistent while the worker keeps
        // changing the live object. The delegate then replaces the entry with the same id, or
        // appends it.
        EvidenceExportJob snapshot;
        lock (_lock) snapshot = Clone(job);
        return PersistAsync(list =>
        {
            int index = list.FindIndex(j => j.Id == snapshot.Id);
            if (index >= 0) list[index] = snapshot; else list.Add(snapshot);
        }, ct);
    }

    /// <summary>
    /// Does nothing without an active cluster, because the local snapshot is already current;
    /// otherwise it reloads the shared state and merges it.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        if (!_cluster.IsClusterActive) return;
        Adopt(await _state.RefreshAsync(ct));
    }

    /// <summary>
    /// Called at startup to fail jobs left in a non-terminal state that are not live here. Outside
    /// a cluster this means every such job; in a cluster, only jobs whose NodeId equals this node,
    /// compared ordinally.
    /// </summary>
    private async Task MarkInterruptedAsync(CancellationToken ct)
    {
        List<EvidenceExportJob> hit;
        HashSet<Guid> live;
        lock (_lock)
        {
            // Live ids are copied under the lock because the persist delegate below runs outside
            // it. The same filter runs twice: on the local view to pick which zips to delete, and
            // on the current shared list to change the statuses.
            live = []; foreach (var id in _running.Keys) live.Add(id);
            hit = [.. _jobs.Where(j => j.Status is "queued" or "collecting" or "running"
                && !live.Contains(j.Id) && (!_cluster.IsClusterActive || string.Equals(j.NodeId, _cluster.NodeId, StringComparison.Ordinal)))];
        }
        if (hit.Count == 0) return;
        bool persisted = await PersistAsync(list =>
        {
            foreach (var job in list.Where(j => j.Status is "queued" or "collecting" or "running"
                && !live.Contains(j.Id) && (!_cluster.IsClusterActive || string.Equals(j.NodeId, _cluster.NodeId, StringComparison.Ordinal))))
            { job.Status = "failed"; job.Error = "Interrupted by a server restart."; }
        }, ct);
        // Partial zips are deleted only after the failure status was saved, so the index never
        // points at a completed job whose file was removed here.
        if (persisted) foreach (var job in hit) TryDelete(ZipPath(job));
    }

    // ---- package reading ----------------------------------------------------

    /// <summary>
    /// Returns the stored package, or null when it cannot be read.
    /// The caller owns the stream.
    /// </summary>
    public async Task<Stream?> OpenPackageAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // When a package hash is recorded, the package is read only from the blob store. A read
        // failure returns null and does not fall back to the local zip file.
        if (!string.IsNullOrEmpty(job.PackageSha256))
        {
            try { return await _services.GetRequiredService<IBlobStore>().OpenReadAsync(job.PackageSha256!, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Evidence export {Id}: package not readable from the blob store.", job.Id); return null; }
        }
        // Otherwise the local zip is used. FileShare.Read lets several downloads read it at once,
        // and IO or access errors also give null.
        string path = ZipPath(job);
        if (!File.Exists(path)) return null;
        try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private async Task DeletePackageAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // The local file is always removed first. The blob is kept if the mail store still has a
        // descriptor for the same hash, or if the optional reference guard reports another user.
        TryDelete(ZipPath(job));
        if (string.IsNullOrEmpty(job.PackageSha256)) return;
        try
        {
            if (await _store.GetBlobDescriptorAsync(job.PackageSha256!, ct).ConfigureAwait(false) is not null) return;
            var guard = _services.GetService<IBlobReferenceGuard>();
            if (guard is not null && await guard.IsReferencedOutsideMailAsync(job.PackageSha256!, ct).ConfigureAwait(false)) return;
            // Only reached when no descriptor exists and no guard reports a reference. Failures
            // are logged and swallowed, so deleting a job never fails because of its package.
            await _services.GetRequiredService<IBlobStore>().DeleteAsync(job.PackageSha256!, false, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _logger.LogWarning(ex, "Evidence export {Id}: could not delete the package from the blob store.", job.Id); }
    }

    // ---- visibility ---------------------------------------------------------

    /// <summary>
    /// Server administrators, tenant administrators and compliance auditors may start exports;
    /// only server administrators and compliance auditors may also decrypt
    /// (see <see cref="EvidenceExportRequest.Decrypt"/>).
    /// </summary>
    public static bool MayExport(Principal? p) => p is not null
        && (p.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin or AdminRole.ComplianceAuditor);

    /// <summary>
    /// Checked in CreateAsync before any lookup, so a request with Decrypt set from a tenant
    /// administrator gets 403 whatever its scope.
    /// </summary>
    public static bool MayDecrypt(Principal? p) => p is not null
        && (p.Role is AdminRole.ServerAdmin or AdminRole.ComplianceAuditor);

    /// <summary>
    /// Server administrators see every job. Anyone else needs export rights and a job ScopeTenantId
    /// equal to their own TenantId. Jobs started by server administrators have a null
    /// ScopeTenantId, so only server administrators see those.
    /// </summary>
    public static bool CanSee(EvidenceExportJob job, Principal viewer) => viewer.Role == AdminRole.ServerAdmin
        || (MayExport(viewer) && job.ScopeTenantId is { } tenant && tenant == viewer.TenantId);

    public IReadOnlyList<EvidenceExportJob> List(Principal viewer)
    {
        // Returns the newest 200 visible jobs by CreatedUtc. They are clones, so callers cannot
        // change the shared objects.
        lock (_lock) return [.. _jobs.Where(j => CanSee(j, viewer)).OrderByDescending(j => j.CreatedUtc).Take(200).Select(Clone)];
    }

    public EvidenceExportJob? Get(Guid id, Principal viewer)
    {
        lock (_lock)
        {
            // A missing job and a job the viewer may not see both give null, so callers cannot
            // tell the two apart.
            var job = _jobs.FirstOrDefault(j => j.Id == id && CanSee(j, viewer));
            return job is null ? null : Clone(job);
        }
    }

    /// <summary>Job without the tenant check, for the signed download endpoint.</summary>
    private EvidenceExportJob? Find(Guid id)
    {
        // Returns the live object, not a copy, so callers must clone it under _lock before handing
        // it out, as ResolveDownloadAsync does.
        lock (_lock) return _jobs.FirstOrDefault(j => j.Id == id);
    }

    /// <summary>
    /// Deep copy made by a JSON round trip with the package serializer options. Its cost grows with
    /// the job, including the embedded request.
    /// </summary>
    private static EvidenceExportJob Clone(EvidenceExportJob j) =>
        JsonSerializer.Deserialize<EvidenceExportJob>(JsonSerializer.Serialize(j, EvidenceExportPackage.Json),
                                                      EvidenceExportPackage.Json)!;

    // ---- creating -----------------------------------------------------------

    public async Task<CreateResult> CreateAsync(Principal actor, EvidenceExportRequest req,
        string? host, string? remoteIp, CancellationToken ct)
    {
        // Scope is matched after trimming and lower-casing. "legal-hold" is an alias, so "
        // Legal-Hold " becomes "legalHold", and anything unknown becomes empty and is rejected.
        string scope = (req.Scope ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "search" => "search",
            "mailbox" => "mailbox",
            "range" => "range",
            "legalhold" or "legal-hold" => "legalHold",
            _ => string.Empty,
        };
        if (scope.Length == 0)
            return new CreateResult(null, 400, "INVALID_SCOPE", "Scope must be search, mailbox, range or legalHold.");
        if (req.Decrypt && !MayDecrypt(actor))
            return new CreateResult(null, 403, "DECRYPT_NOT_ALLOWED",
                "Only server administrators and compliance auditors may export decrypted messages.");
        req.Scope = scope;
        // Clip trims each field and turns blank values into null. The later null checks therefore
        // treat blank fields as absent, and each value is cut to its length cap.
        req.Q = Clip(req.Q, 500);
        req.From = Clip(req.From, 320);
        req.To = Clip(req.To, 320);
        req.CaseReference = Clip(req.CaseReference, 200);
        req.Account = Clip(req.Account, 320);
        req.Folder = Clip(req.Folder, 255);

        var archiveSources = _services.GetService<ArchiveSourceService>();
        // An account written as "archived:" followed by a GUID is turned into an archived mailbox
        // id. This only happens when neither a principal nor an archived mailbox was given, and
        // the account field is cleared so it is not looked up as an address.
        if (req.PrincipalId is null && req.ArchivedMailboxId is null
            && ArchiveSourceService.IsArchivedAccountSyntax(req.Account)
            && Guid.TryParse(req.Account!.Trim()["archived:".Length..], out var sourceAccountId))
        {
            req.ArchivedMailboxId = sourceAccountId;
            req.Account = null;
        }
        if (req.ArchivedMailboxId is { } sourceMailbox)
        {
            // The archived mailbox resolves to the first principal the archive service returns
            // within the actor's scope. No service, or no result, gives 404.
            var source = archiveSources is null
                ? []
                : await archiveSources.PrincipalsInScopeAsync(actor, req.ArchiveSourceId, sourceMailbox, ct).ConfigureAwait(false);
            if (source.Count == 0)
                return new CreateResult(null, 404, "NOT_FOUND", "Archived mailbox not found.");
            req.PrincipalId = source[0].Id;
        }
        else if (req.ArchiveSourceId is { } sourceId)
        {
            // An archive source that is missing or not readable for the actor's tenant gets 404
            // rather than 403.
            var source = archiveSources is null ? null : await archiveSources.Store.GetSourceAsync(sourceId, ct).ConfigureAwait(false);
            if (source is null || !AdminRoles.CanReadTenant(actor, source.TenantId))
                return new CreateResult(null, 404, "NOT_FOUND", "Archive source not found.");
            // A mailbox scope on an archive source without a folder becomes a range scope. That
            // range is satisfied by the source alone in the RANGE_REQUIRED check below.
            if (scope == "mailbox" && req.MailboxId is null) scope = req.Scope = "range";
        }

        // An account address is resolved to its principal id, so later steps work on ids only.
        if (req.PrincipalId is null && req.Account is not null)
        {
            var owner = await _store.GetPrincipalByAddressAsync(req.Account, ct).ConfigureAwait(false);
            if (owner is null) return new CreateResult(null, 404, "NOT_FOUND", "Account not found.");
            req.PrincipalId = owner.Id;
        }
        // A folder name is resolved within the chosen account. The tenant check happens here
        // because the folder lookup needs the owner first.
        if (req.MailboxId is null && req.Folder is not null)
        {
            if (req.PrincipalId is not { } ownerId)
                return new CreateResult(null, 400, "ACCOUNT_REQUIRED", "A folder needs an account.");
            var owner = await _store.GetPrincipalByIdAsync(ownerId, ct).ConfigureAwait(false);
            if (owner is null) return new CreateResult(null, 404, "NOT_FOUND", "Account not found.");
            if (actor.Role != AdminRole.ServerAdmin && owner.TenantId != actor.TenantId)
                return new CreateResult(null, 403, "FORBIDDEN", "The account belongs to another tenant.");
            var box = await _store.GetMailboxByNameAsync(ownerId, req.Folder, ct).ConfigureAwait(false);
            if (box is null) return new CreateResult(null, 404, "NOT_FOUND", "Folder not found.");
            req.MailboxId = box.Id;
        }

        // The end must be strictly after the start, so equal times are rejected. InRange treats
        // the end as exclusive, which would leave such a range empty.
        if (req.SinceUtc is { } since && req.UntilUtc is { } until && until <= since)
            return new CreateResult(null, 400, "INVALID_RANGE", "The end of the time range must lie after its start.");

        // Each scope needs at least one narrowing input. A search needs text, sender or recipient;
        // a mailbox needs an account or folder; a range needs a bound or an archive source.
        if (scope == "search" && req.Q is null && req.From is null && req.To is null)
            return new CreateResult(null, 400, "SEARCH_TERM_REQUIRED", "A search needs a text, sender or recipient.");
        if (scope == "mailbox" && req.PrincipalId is null && req.MailboxId is null)
            return new CreateResult(null, 400, "MAILBOX_REQUIRED", "Choose an account or a folder.");
        if (scope == "range" && req.SinceUtc is null && req.UntilUtc is null && req.ArchiveSourceId is null)
            return new CreateResult(null, 400, "RANGE_REQUIRED", "Give a start or an end of the time range.");

        // A null tenant means the job covers every tenant. Only server administrators get that,
        // and CanSee and CollectAsync both rely on it.
        Guid? scopeTenant = actor.Role == AdminRole.ServerAdmin ? null : actor.TenantId;
        string? principalName = null;
        // The folder's owner decides the tenant check. A chosen account must match that owner, and
        // the label reads "owner / folder".
        if (req.MailboxId is { } boxId)
        {
            var box = await _store.GetMailboxByIdAsync(boxId, ct).ConfigureAwait(false);
            var owner = box is null ? null : await _store.GetPrincipalByIdAsync(box.PrincipalId, ct).ConfigureAwait(false);
            if (box is null || owner is null) return new CreateResult(null, 404, "NOT_FOUND", "Folder not found.");
            if (scopeTenant is { } t && owner.TenantId != t)
                return new CreateResult(null, 403, "FORBIDDEN", "The folder belongs to another tenant.");
            if (req.PrincipalId is { } wanted && wanted != owner.Id)
                return new CreateResult(null, 400, "MAILBOX_MISMATCH", "The folder does not belong to the chosen account.");
            principalName = owner.Name + " / " + box.Name;
        }
        else if (req.PrincipalId is { } accountId)
        {
            var p = await _store.GetPrincipalByIdAsync(accountId, ct).ConfigureAwait(false);
            if (p is null) return new CreateResult(null, 404, "NOT_FOUND", "Account not found.");
            if (scopeTenant is { } t && p.TenantId != t)
                return new CreateResult(null, 403, "FORBIDDEN", "The account belongs to another tenant.");
            // An account that is an archived mailbox is labelled "archived <address>" in the
            // description instead of by its name.
            var archived = archiveSources is null ? null : await archiveSources.MailboxOfPrincipalAsync(p, ct);
            principalName = archived is not null ? "archived " + archived.Address : p.Name;
        }
        else if (req.ArchiveSourceId is { } archiveSourceId2
            && archiveSources is not null
            && await archiveSources.Store.GetSourceAsync(archiveSourceId2, ct) is { } archiveSource)
        {
            // With neither folder nor account, an archive source is checked against the actor's
            // tenant and named in the description.
            if (scopeTenant is { } t && archiveSource.TenantId != t)
                return new CreateResult(null, 403, "FORBIDDEN", "The archive source belongs to another tenant.");
            principalName = "archive source " + archiveSource.Name;
        }

        // A missing cap becomes 100_000, 0 becomes 1, and 400_000 becomes 250_000. The value is
        // written back so CollectAsync uses the same cap.
        int max = Math.Clamp(req.MaxMessages ?? DefaultMaxMessages, 1, HardMaxMessages);
        req.MaxMessages = max;

        // CreateVersion7 gives time-ordered ids. NodeId ties the job to this node for
        // MarkInterruptedAsync and the orphan check in CleanupSharedAsync.
        var job = new EvidenceExportJob
        {
            Id = Guid.CreateVersion7(),
            CreatedUtc = DateTimeOffset.UtcNow,
            CreatedBy = actor.Name,
            CreatedByRole = actor.Role.ToString(),
            ActorTenantId = actor.TenantId,
            ScopeTenantId = scopeTenant,
            Request = req,
            ScopePrincipal = principalName,
            ScopeDescription = Describe(req, principalName),
            Host = Clip(host, 255) ?? string.Empty,
            NodeId = _cluster.NodeId,
        };
        // Registered as live before saving, so Adopt keeps this object and the worker finds it by
        // the id taken off the queue.
        lock (_lock) _running[job.Id] = job;

        // The result of the save is not checked, so the job is still queued and audited when the
        // index write fails.
        await SaveJobAsync(job, ct).ConfigureAwait(false);
        _audit.Record(actor.Name, "Compliance.EvidenceExport.Start", job.Id.ToString("D"), remoteIp, job.ScopeDescription, actor.TenantId);
        // Writing to an unbounded channel returns at once. The job runs later on the ExecuteAsync
        // loop, after the 202 result is returned.
        _queue.Writer.TryWrite(job.Id);
        return new CreateResult(Clone(job), 202, null, null);
    }

    /// <summary>
    /// Returns null for null or whitespace-only input. Otherwise it returns the trimmed text cut to
    /// max characters, so a 600-character query keeps its first 500.
    /// </summary>
    private static string? Clip(string? v, int max)
    {
        string s = (v ?? string.Empty).Trim();
        if (s.Length == 0) return null;
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// Builds the text stored as ScopeDescription and used in audit entries and the manifest. For
    /// example, scope "search" with Q "invoice" and From "a@x" gives: search, q="invoice",
    /// from=a@x. Dates show only the day part.
    /// </summary>
    internal static string Describe(EvidenceExportRequest r, string? principal)
    {
        var parts = new List<string> { r.Scope ?? "-" };
        if (r.Q is not null) parts.Add("q=\"" + r.Q + "\"");
        if (r.From is not null) parts.Add("from=" + r.From);
        if (r.To is not null) parts.Add("to=" + r.To);
        if (principal is not null) parts.Add("mailbox=" + principal);
        if (r.SinceUtc is { } s) parts.Add($"since={s:yyyy-MM-dd}");
        if (r.UntilUtc is { } u) parts.Add($"until={u:yyyy-MM-dd}");
        if (r.CaseReference is not null) parts.Add("case=" + r.CaseReference);
        if (r.Decrypt) parts.Add("at-rest encrypted messages decrypted");
        return string.Join(", ", parts);
    }

    public async Task<bool> DeleteAsync(Guid id, Principal actor, string? remoteIp, CancellationToken ct)
    {
        EvidenceExportJob job;
        lock (_lock)
        {
            // Only finished jobs (completed, failed or expired) that the actor can see may be
            // deleted. An unknown, hidden or still active job gives false.
            job = _jobs.FirstOrDefault(j => j.Id == id && CanSee(j, actor))!;
            if (job is null || job.Status is "queued" or "collecting" or "running") return false;
            job = Clone(job);
        }
        // The package is deleted only after the index entry was removed. A failed save returns
        // false and leaves both in place.
        bool removed = await PersistAsync(list => list.RemoveAll(j => j.Id == id), ct).ConfigureAwait(false);
        if (!removed) return false;
        await DeletePackageAsync(job, ct).ConfigureAwait(false);
        _audit.Record(actor.Name, "Compliance.EvidenceExport.Delete", id.ToString("D"), remoteIp,
            job.ScopeDescription, actor.TenantId);
        return true;
    }

    // ---- downloads: signed tokens -------------------------------------------

    /// <summary>
    /// <c>{jobId(16)}{epochSeconds(8)}</c> signed through <see cref="ServerSecretKeyring"/>:
    /// the token is only good until the export expires.
    /// </summary>
    public async Task<string> CreateDownloadTokenAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // The token's expiry is the job's ExpiresUtc. A job without one, one that has not
        // completed, gets the current time, so its token has already lapsed when checked.
        var until = job.ExpiresUtc ?? DateTimeOffset.UtcNow;
        // 24 bytes: 16 for the job id, then the expiry in Unix seconds as a big-endian Int64.
        // ResolveDownloadAsync reads the same layout back, using the same Guid byte order.
        var payload = new byte[24];
        job.Id.TryWriteBytes(payload.AsSpan(0, 16));
        BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(16), until.ToUnixTimeSeconds());
        return await _keyring.SignAsync(TokenPurpose, payload, ct).ConfigureAwait(false);
    }

    /// <summary>Resolves a signed token to its job; null when it does not check out or the export is gone.</summary>
    public async Task<EvidenceExportJob?> ResolveDownloadAsync(Guid id, string token, CancellationToken ct)
    {
        // The signed id must equal the requested id, so a token for one export cannot download
        // another. Any payload that is not exactly 24 bytes is refused.
        if (string.IsNullOrWhiteSpace(token)) return null;
        var payload = await _keyring.VerifyAsync(TokenPurpose, token, ct).ConfigureAwait(false);
        if (payload is null || payload.Length != 24 || new Guid(payload.AsSpan(0, 16)) != id) return null;
        var validUntil = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadInt64BigEndian(payload.AsSpan(16)));
        // The expiry inside the token is checked first. The job's own ExpiresUtc is checked again
        // below, so expiring a job ends its tokens as well.
        if (validUntil <= DateTimeOffset.UtcNow) return null;

        // If the local copy is not completed, another node may have finished the job, so in a
        // cluster the shared index is reloaded once before giving up.
        var job = Find(id);
        if (job is not { Status: "completed" })
        {
            if (_cluster.IsClusterActive)
            { await RefreshAsync(ct).ConfigureAwait(false); job = Find(id); }
        }
        if (job is not { Status: "completed" } || (job.ExpiresUtc is { } exp && exp <= DateTimeOffset.UtcNow)) return null;
        lock (_lock) return Clone(job);
    }

    /// <summary>
    /// The tenant defaults to the tenant of the actor who created the job. The audit text carries
    /// the manifest hash and the message total.
    /// </summary>
    public void RecordDownload(EvidenceExportJob job, string? actor, string? remoteIp, Guid? tenantId) =>
        _audit.Record(actor, "Compliance.EvidenceExport.Download", job.Id.ToString("D"),
            remoteIp, $"ManifestSha256={job.ManifestSha256}; Messages={job.Total}", tenantId ?? job.ActorTenantId);

    // ---- worker -------------------------------------------------------------

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup order matters. Loading the cluster state comes first so MarkInterruptedAsync
        // sees current data; then the listener starts, interrupted jobs are failed, the cleanup
        // loop starts, and the queue is drained until shutdown.
        try { await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false); Adopt(_state.Current); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        catch (Exception ex) { _logger.LogWarning(ex, "Evidence export cluster state initialization failed; continuing with local snapshot."); }
        // Keeps listening for index changes from other nodes and adopts each new snapshot. After a
        // failure it waits 1, 2, 4, 8, 16, then 30 seconds at most, and a normal return ends the
        // loop.
        var listen = Task.Run(async () =>
        {
            int backoff = 1;
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await _state.ListenAsync(_bus, stoppingToken, () => Adopt(_state.Current)).ConfigureAwait(false); break; }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex) { _logger.LogWarning(ex, "Evidence export cluster listener failed; retrying in {Backoff}s.", backoff); }
                try { await Task.Delay(TimeSpan.FromSeconds(backoff), stoppingToken).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                backoff = Math.Min(30, backoff * 2);
            }
        }, stoppingToken);
        try { await MarkInterruptedAsync(stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        catch (Exception ex) { _logger.LogWarning(ex, "Marking interrupted evidence export jobs failed; continuing."); }

        // The first sweep runs at once, then each sweep waits for the 10-minute tick. A failed
        // sweep backs off 1, 2, 4 and up to 30 seconds, and the wait resets to 1 after a success.
        var cleanup = new PeriodicTimer(TimeSpan.FromMinutes(10));
        try
        {
            var cleanupLoop = Task.Run(async () =>
            {
                int backoff = 1;
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        await CleanupAsync(stoppingToken).ConfigureAwait(false);
                        backoff = 1;
                        await cleanup.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Evidence export cleanup sweep failed; backing off {Backoff}s.", backoff);
                        try { await Task.Delay(TimeSpan.FromSeconds(backoff), stoppingToken).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                        backoff = Math.Min(30, backoff * 2);
                    }
                }
            }, stoppingToken);
        try
        {
            // Jobs run one after another, so this node builds at most one package at a time, in
            // queue order.
            await foreach (var id in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                EvidenceExportJob? job;
                lock (_lock) _running.TryGetValue(id, out job);
                // Skips ids that are no longer live or whose status has moved past "queued".
                if (job is not { Status: "queued" }) continue;
                try { await RunAsync(job, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled error while running evidence export job {Id}.", id);
                }
                finally
                {
                    // Removing the entry whatever the outcome means Adopt uses the shared copy of
                    // the job from then on.
                    lock (_lock) _running.Remove(id);
                }
            }
        }
        catch (OperationCanceledException) { }
        try
        {
            // Both background loops end through the stopping token. They are awaited so the timer
            // is disposed only after the cleanup loop has stopped using it.
            await cleanupLoop.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        try
        {
            await listen.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        }
        finally { cleanup?.Dispose(); }
    }

    /// <summary>
    /// Expires completed exports past their expiry, fails jobs whose cluster node is no longer
    /// active and drops finished jobs older than <see cref="HistoryRetention"/>. A package blob is
    /// only deleted when nothing else still references it.
    /// </summary>
    public async Task CleanupAsync(CancellationToken ct, DateTimeOffset? nowOverride = null)
    {
        // nowOverride lets callers run a sweep at a fixed time. Every expiry and retention check
        // below uses this one value.
        var now = nowOverride ?? DateTimeOffset.UtcNow;

        if (_cluster.IsClusterActive)
        {
            // Without the lease, another node runs the shared sweep. Each node still removes its
            // own stray local files below.
            var lease = await _cluster.TryAcquireLeaderLockAsync(CleanupLeaderLockId, ct).ConfigureAwait(false);
            try { if (lease is not null) await CleanupSharedAsync(now, ct).ConfigureAwait(false); }
            finally { if (lease is not null) await lease.DisposeAsync(); }
        }
        else
        {
            await CleanupSharedAsync(now, ct).ConfigureAwait(false);
        }
        // Package files whose job is gone are removed after an hour, which gives an in-flight export room.
        CleanupLocalFiles(now);
    }

    /// <summary>
    /// activeNodes stays null without a cluster, when the node list cannot be fetched, or when it
    /// is empty. In those cases no job is treated as orphaned.
    /// </summary>
    private async Task CleanupSharedAsync(DateTimeOffset now, CancellationToken ct)
    {
        HashSet<string>? activeNodes = null;
        if (_cluster.IsClusterActive)
        {
            await RefreshAsync(ct).ConfigureAwait(false);
            try
            {
                var nodes = await _cluster.ListActiveNodesAsync(ct).ConfigureAwait(false);
                if (nodes.Count > 0) activeNodes = nodes.Select(n => n.NodeId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Active cluster nodes unknown; orphaned export jobs are checked next time."); }
        }
        lock (_lock)
        {
            // A read-only check under the lock avoids writing the index when nothing would change.
            // Since && binds tighter than ||, this tests three separate conditions.
            bool any = _jobs.Any(j => j.Status == "completed" && j.ExpiresUtc is { } expires && expires <= now
                || j.Status is "expired" or "failed" && j.CreatedUtc < now - HistoryRetention
                || activeNodes is not null && j.Status is "queued" or "collecting" or "running"
                    && !string.IsNullOrEmpty(j.NodeId) && !activeNodes.Contains(j.NodeId!));
            if (!any) return;
        }
        var expired = new List<EvidenceExportJob>();
        bool persisted = await PersistAsync(list =>
        {
            // Cleared at the start of the delegate, so each time it is called it collects only
            // from the list it is given.
            expired.Clear();
            foreach (var job in list)
            {
                // Completed jobs past expiry become "expired", and a copy is kept so their
                // packages can be deleted once the change is saved.
                if (job.Status == "completed" && job.ExpiresUtc is { } expires && expires <= now)
                {
                    expired.Add(Clone(job));
                    job.Status = "expired";
                }
                else if (activeNodes is not null && job.Status is "queued" or "collecting" or "running"
                    && !string.IsNullOrEmpty(job.NodeId) && !activeNodes.Contains(job.NodeId!))
                {
                    // A running job whose node has left the cluster is failed, with the node id in
                    // the error text.
                    job.Status = "failed"; job.Error = "Interrupted: cluster node " + job.NodeId + " is no longer active."; job.CompletedUtc = now;
                }
            }
            // Runs after the status changes. A job created 91 days ago that expires in this pass
            // is marked expired and removed from the index in the same sweep.
            list.RemoveAll(j => j.Status is "expired" or "failed" && j.CreatedUtc < now - HistoryRetention);
        }, ct).ConfigureAwait(false);
        if (!persisted) return;
        // Packages are deleted only after the status change was saved, so a failed save never
        // leaves a completed job without its file.
        foreach (var job in expired) await DeletePackageAsync(job, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the zip of every job that is neither expired nor failed and not past its expiry;
    /// queued and running jobs have no expiry yet and are kept. Other .zip files older than an
    /// hour, and .part files older than a day, are deleted, and IO errors are ignored.
    /// </summary>
    private void CleanupLocalFiles(DateTimeOffset now)
    {
        try
        {
            if (!Directory.Exists(_dir)) return;
            HashSet<string> keep;
            lock (_lock)
                keep = new HashSet<string>(
                    _jobs.Where(j => j.Status is not ("expired" or "failed")
                                   && (j.ExpiresUtc is not { } exp || exp > now))
                         .Select(j => $"{j.Id:N}.zip"), StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(_dir, "*.zip"))
            {
                if (keep.Contains(Path.GetFileName(file))) continue;
                if (File.GetLastWriteTimeUtc(file) < now.UtcDateTime.AddHours(-1)) TryDelete(file);
            }
            foreach (var file in Directory.EnumerateFiles(_dir, "*.part"))
                if (File.GetLastWriteTimeUtc(file) < now.UtcDateTime.AddDays(-1)) TryDelete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Best effort: missing files, IO errors and access errors are all ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Builds the package of one job: every message in scope as a file, the manifest signed with
    /// the server's evidence key, and SHA256SUMS.txt over the files and the manifest.
    /// </summary>
    private async Task RunAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // Moves the job through collecting, running, then completed or failed, saving after each
        // step. NodeId is set to this node again so the orphan checks look at the node that
        // actually builds the package.
        var started = DateTimeOffset.UtcNow;
        lock (_lock) { job.Status = "collecting"; job.StartedUtc = started; job.NodeId = _cluster.NodeId; }
        await SaveJobAsync(job, ct).ConfigureAwait(false);
        // The zip is written to a .tmp file and moved into place at the end, so ZipPath only
        // appears once the package is complete.
        string zipPath = ZipPath(job), tmpPath = zipPath + ".tmp", tempDir = Path.Combine(_dir, "tmp");
        try
        {
            var items = await CollectAsync(job, ct).ConfigureAwait(false);
            lock (_lock) { job.Status = "running"; job.Total = items.Count; }
            await SaveJobAsync(job, ct).ConfigureAwait(false);
            Directory.CreateDirectory(tempDir);

            // The same seed gives the public key and key id stored in the manifest and signs the
            // manifest bytes below.
            var seed = await _signing.SeedAsync(ct).ConfigureAwait(false);
            var publicKey = EvidenceExportPackage.DerivePublicKey(seed);
            var manifest = new EvidenceManifest
            {
                ExportId = job.Id, CreatedUtc = job.CreatedUtc, CreatedBy = job.CreatedBy, Scope = job.ScopeDescription,
                CaseReference = job.Request.CaseReference, Host = job.Host,
                KeyId = EvidenceExportPackage.KeyIdOf(publicKey), PublicKey = Convert.ToBase64String(publicKey),
            };
            var sums = new System.Text.StringBuilder();
            // leaveOpen keeps the file stream alive until the archive has been disposed and has
            // written its central directory, before the file is closed.
            await using (var file = new FileStream(tmpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, useAsync: true))
            using (var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true))
            {
                int n = 0;
                foreach (var (owner, meta) in items)
                {
                    ct.ThrowIfCancellationRequested();
                    // A null payload means the message could not be loaded. It is counted as
                    // processed and as a mismatch, but gets no file or manifest entry.
                    await using var payload = await EvidencePayloadReader.LoadAsync(meta, _services, tempDir, ct, job.Request.Decrypt).ConfigureAwait(false);
                    if (payload is null)
                    {
                        // The blob is gone; the message cannot be exported and counts as a mismatch.
                        lock (_lock) { job.IntegrityMismatches++; job.Processed++; }
                        continue;
                    }
                    var box = await _store.GetMailboxByIdAsync(meta.MailboxId, ct).ConfigureAwait(false);
                    var item = BuildItem(owner, meta, await _store.GetBlobDescriptorAsync(meta.BlobSha256Hex, ct).ConfigureAwait(false), box?.Name, payload);
                    // n only counts written messages, so names have no gaps. If the third
                    // message's payload is missing, the fourth is saved as messages/000003.eml.
                    item.File = $"messages/{++n:D6}.eml";
                    // The hash and size describe the exported content, which may be decrypted. The
                    // stored blob's hash is kept separately in StoredSha256.
                    item.Sha256 = payload.Sha256Hex;
                    item.Size = payload.Length;
                    var entry = zip.CreateEntry(item.File, System.IO.Compression.CompressionLevel.Optimal);
                    await using (var target = entry.Open())
                        await payload.Content.CopyToAsync(target, ct).ConfigureAwait(false);
                    manifest.Items.Add(item);
                    // Each line is the hash, two spaces and the file name, in sha256sum format.
                    sums.Append(item.Sha256).Append("  ").Append(item.File).Append('\n');
                    lock (_lock)
                    {
                        job.Processed++;
                        job.Bytes += payload.Length;
                        if (!payload.IntegrityOk) job.IntegrityMismatches++;
                        if (payload.EncryptedAtRest && !payload.Decrypted) job.EncryptedNotDecrypted++;
                    }
                }

                // MessageCount counts written entries and can be lower than Total when payloads
                // were missing.
                manifest.MessageCount = manifest.Items.Count;
                // The manifest is hashed and listed in the sums before the signature is written.
                // The signature file itself is not in the sums.
                var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, EvidenceExportPackage.Json);
                var manifestSha = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
                sums.Append(manifestSha).Append("  ").Append(EvidenceExportVerifier.ManifestFile).Append('\n');
                await WriteEntryAsync(zip, EvidenceExportVerifier.ManifestFile, manifestBytes, ct).ConfigureAwait(false);
                // The signature covers the exact manifest bytes written above and is stored as
                // Base64 text.
                await WriteEntryAsync(zip, EvidenceExportVerifier.SignatureFile,
                    System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(EvidenceExportPackage.Sign(manifestBytes, seed))), ct).ConfigureAwait(false);
                await WriteEntryAsync(zip, EvidenceExportVerifier.SumsFile, System.Text.Encoding.UTF8.GetBytes(sums.ToString()), ct).ConfigureAwait(false);
                lock (_lock) { job.ManifestSha256 = manifestSha; job.KeyId = manifest.KeyId; }
            }

            // overwrite replaces a leftover zip with the same id.
            File.Move(tmpPath, zipPath, overwrite: true);
            var now = DateTimeOffset.UtcNow;
            lock (_lock)
            {
                job.SizeBytes = new FileInfo(zipPath).Length;
                job.Status = "completed";
                job.CompletedUtc = now;
                job.ExpiresUtc = now + DownloadValidity;
            }
            // CancellationToken.None so the completed state is saved even when shutdown has
            // already started.
            await SaveJobAsync(job, CancellationToken.None).ConfigureAwait(false);
            _audit.Record(job.CreatedBy, "Compliance.EvidenceExport.Completed", job.Id.ToString("D"), (string?)null,
                $"ManifestSha256={job.ManifestSha256}; Messages={job.Processed}; Mismatches={job.IntegrityMismatches}", job.ActorTenantId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // On cancellation during shutdown this block is skipped and the job stays collecting
            // or running in the index. MarkInterruptedAsync fails it at the next start.
            _logger.LogWarning(ex, "Evidence export {Id} failed.", job.Id);
            // Only the temporary file can exist at this point, because the move to ZipPath is the
            // last file step before completion.
            TryDelete(tmpPath);
            lock (_lock) { job.Status = "failed"; job.Error = ex.Message; job.CompletedUtc = DateTimeOffset.UtcNow; }
            // Saved with CancellationToken.None so the failure is recorded even when the token has
            // been cancelled.
            await SaveJobAsync(job, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes a whole byte array as one zip entry with optimal compression. It is used for the
    /// manifest, the signature and the sums file.
    /// </summary>
    private static async Task WriteEntryAsync(System.IO.Compression.ZipArchive zip, string name, byte[] content, CancellationToken ct)
    {
        await using var s = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open();
        await s.WriteAsync(content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the messages in scope, per owner in internal-date order, up to the job's message cap.
    /// </summary>
    private async Task<List<(Principal Owner, MailMessageMeta Meta)>> CollectAsync(EvidenceExportJob job, CancellationToken ct)
    {
        // The cap was already clamped in CreateAsync. The seen set drops a message that is reached
        // through more than one owner or folder.
        var req = job.Request;
        int max = req.MaxMessages ?? DefaultMaxMessages;
        var items = new List<(Principal Owner, MailMessageMeta Meta)>();
        var seen = new HashSet<Guid>();

        var principals = new List<Principal>();
        Guid? onlyBox = null;
        // A folder limits the export to that folder and its owner. An account also brings in its
        // online archive principal, when the OnlineArchiveService is registered and has one.
        if (req.MailboxId is { } mbId)
        {
            var box = await _store.GetMailboxByIdAsync(mbId, ct).ConfigureAwait(false);
            var owner = box is null ? null : await _store.GetPrincipalByIdAsync(box.PrincipalId, ct).ConfigureAwait(false);
            if (owner is not null) principals.Add(owner);
            onlyBox = mbId;
        }
        else if (req.PrincipalId is { } accountId)
        {
            var owner = await _store.GetPrincipalByIdAsync(accountId, ct).ConfigureAwait(false);
            if (owner is not null)
            {
                principals.Add(owner);
                var archived = _services.GetService<OnlineArchiveService>()?.RecordOf(owner.Id);
                if (archived is not null && archived.ArchivePrincipalId != Guid.Empty
                    && await _store.GetPrincipalByIdAsync(archived.ArchivePrincipalId, ct).ConfigureAwait(false) is { } archive)
                    principals.Add(archive);
            }
        }
        else if (req.ArchiveSourceId is { } sourceId && _services.GetService<ArchiveSourceService>() is { } source)
        {
            // For an archive source, each mailbox with a principal id that still exists adds that
            // principal. The same principal can appear more than once; seen keeps its messages
            // single.
            var boxes = await source.Store.ListMailboxesAsync(sourceId, ct: ct).ConfigureAwait(false);
            foreach (var box in boxes)
            {
                if (box.PrincipalId is not { } id || await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false) is not { } principal)
                    continue;
                principals.Add(principal);
            }
        }
        else
        {
            // With no narrowing input, every principal listed for the job's tenant is used; a null
            // tenant, set for server administrators, leaves it unrestricted.
            principals.AddRange(await _store.ListPrincipalsAsync(job.ScopeTenantId, null, true, ct).ConfigureAwait(false));
        }
        // Applied after every branch, so a tenant-scoped job never collects principals from
        // another tenant, whichever lookup found them.
        if (job.ScopeTenantId is { } tenant) principals.RemoveAll(p => p.TenantId != tenant);

        // The legal-hold state is looked up once per blob.
        var legalHoldCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        var search = _services.GetRequiredService<ISearchEngine>();
        foreach (var p in principals)
        {
            if (items.Count >= max) break;
            // Sorted per owner, so the order does not depend on how the rows happen to be scanned.
            var forOwner = new List<MailMessageMeta>();

            // The search is limited to the number of messages still allowed. Each hit is loaded
            // again and checked for owner, time range and soft deletion.
            if (req.Scope == "search")
            {
                var hits = await search.SearchAsync(new SearchQuery(
                        p.Id, onlyBox, req.Q, req.From, req.To, null, null,
                        req.SinceUtc, req.UntilUtc, null, null,
                        max - items.Count, 0), ct).ConfigureAwait(false);
                foreach (var hit in hits)
                {
                    var meta = await _store.GetMessageByIdAsync(hit.MessageId, ct).ConfigureAwait(false);
                    if (meta is null || meta.PrincipalId != p.Id || !InRange(req, meta)) continue;
                    if (!req.IncludeSoftDeleted && meta.DeletedAtUtc is not null) continue;
                    forOwner.Add(meta);
                }
            }
            else
            {
                // Outside search, every folder of the owner is listed, or only the chosen one, and
                // the messages are filtered by owner and time range.
                var boxIds = onlyBox is { } wanted
                    ? (IEnumerable<Guid>)[wanted]
                    : (await _store.ListMailboxesAsync(p.Id, ct).ConfigureAwait(false)).Select(b => b.Id);
                foreach (var folderId in boxIds)
                {
                    var metas = await _store.ListMessagesInMailboxAsync(folderId, req.IncludeSoftDeleted, ct).ConfigureAwait(false);
                    foreach (var m in metas)
                    {
                        if (m.PrincipalId != p.Id || !InRange(req, m)) continue;
                        if (req.Scope == "legalHold")
                        {
                            // Only for legal-hold scope; a message is kept when its blob
                            // descriptor has LegalHold set.
                            bool held = await LegalHoldOf(m.BlobSha256Hex).ConfigureAwait(false);
                            if (!held) continue;
                        }
                        forOwner.Add(m);
                    }
                }
            }

            // Sorting by internal date, then by id, makes the result repeatable. The cap is
            // checked per message, so the last owner may be cut part way.
            foreach (var meta in forOwner.OrderBy(m => m.InternalDateUtc).ThenBy(m => m.Id))
            {
                if (items.Count >= max) break;
                if (!seen.Add(meta.Id)) continue;
                items.Add((p, meta));
            }
            // Updates progress under the lock so List and Get show a growing total while
            // collecting runs.
            lock (_lock) job.Total = items.Count;
        }
        return items;

        // The start is inclusive and the end exclusive. With since 1 March and until 2 March, a
        // message at exactly 2 March 00:00 is left out.
        static bool InRange(EvidenceExportRequest r, MailMessageMeta m) =>
            (r.SinceUtc is not { } since || m.InternalDateUtc >= since)
            && (r.UntilUtc is not { } until || m.InternalDateUtc < until);

        // Looks up each blob hash at most once per export, ignoring case. A missing descriptor
        // counts as not held.
        async Task<bool> LegalHoldOf(string sha)
        {
            if (legalHoldCache.TryGetValue(sha, out var cached)) return cached;
            var blob = await _store.GetBlobDescriptorAsync(sha, ct).ConfigureAwait(false);
            return legalHoldCache[sha] = blob?.LegalHold == true;
        }
    }

    /// <summary>
    /// Splits on commas and semicolons, trims, and drops empty parts: "a@x; b@y,,c@z" gives three
    /// addresses, and null or blank gives an empty list.
    /// </summary>
    internal static List<string> Split(string? v) => string.IsNullOrWhiteSpace(v)
        ? []
        : [.. v.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>One manifest entry for a message.</summary>
    private static EvidenceManifestItem BuildItem(Principal owner, MailMessageMeta meta,
        BlobDescriptor? blob, string? boxName, EvidencePayload payload)
    {
        // Stored metadata wins; the message headers fill in what it lacks.
        var h = payload.Headers;
        // Cc comes only from stored metadata, with no header fallback. An empty list is stored as
        // null in the manifest.
        var cc = Split(meta.CcAddresses);
        return new EvidenceManifestItem
        {
            ArchiveId = meta.Id,
            StoredSha256 = meta.BlobSha256Hex,
            StoredSize = payload.StoredLength,
            Integrity = payload.IntegrityOk ? "ok" : "mismatch",
            EncryptedAtRest = payload.EncryptedAtRest,
            Decrypted = payload.Decrypted,
            MessageId = string.IsNullOrWhiteSpace(meta.MessageIdHeader) ? h?["Message-ID"]?.Trim() : meta.MessageIdHeader,
            Date = h?["Date"]?.Trim(),
            InternalDateUtc = meta.InternalDateUtc,
            From = string.IsNullOrWhiteSpace(meta.FromAddress) ? h?["From"]?.Trim() : meta.FromAddress,
            To = Split(string.IsNullOrWhiteSpace(meta.ToAddresses) ? h?["To"] : meta.ToAddresses),
            Cc = cc.Count > 0 ? cc : null,
            Subject = meta.Subject,
            Owner = owner.Name,
            Mailbox = boxName,
            Uid = meta.Uid,
            LockMode = (blob?.LockMode ?? BlobLockMode.None).ToString(),
            RetainUntilUtc = meta.RetainUntilUtc ?? blob?.RetainUntilUtc,
            LegalHold = blob?.LegalHold ?? false,
            SoftDeletedUtc = meta.DeletedAtUtc,
            IntegrityChainHash = meta.IntegrityChainHashHex,
        };
    }
}
