/*
 * Plans, previews and carries out mailbox restores from one of three backup sources.
 * Administrators go through PlanAsync, which checks the source, the mailbox and the target,
 * applies the selection filters and marks mail already present in the target as duplicates.
 * PreviewAsync reports that plan without writing anything. CreateAsync turns it into a job, stores
 * the job in _jobs and queues it on _queue. ExecuteAsync drains the queue one job at a time, and
 * each item goes through RestoreItemAsync. Self-service restores call the same RestoreItemAsync
 * directly, without a job.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.Protect;

/// <summary>One restore run: what was asked, where it goes, and how far it got.</summary>
public sealed class MailboxRestoreJob
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; init; } = Guid.CreateVersion7();
    /// <summary>
    /// RunJobAsync moves this through running to completed, completed_with_errors, cancelled or
    /// failed.
    /// </summary>
    public string Status { get; set; } = "queued";
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public string CreatedBy { get; init; } = string.Empty;
    public Guid CreatedById { get; init; }
    public Guid TenantId { get; init; }
    public string Description { get; init; } = string.Empty;
    public required MailboxRestoreRequest Request { get; init; }
    public string SourceAccount { get; init; } = string.Empty;
    public string TargetAccount { get; init; } = string.Empty;
    public string TargetMode { get; init; } = "original";
    public string? TargetFolder { get; init; }
    /// <summary>
    /// Total counts every planned item including duplicates, while Items holds only non-duplicates.
    /// With 10 planned and 3 duplicates, Items has 7 and Processed stops at 7, with Restored +
    /// Failed = 7.
    /// </summary>
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Restored { get; set; }
    public int Duplicates { get; set; }
    public int Failed { get; set; }
    public Dictionary<string, int> RestoredByKind { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// RunJobAsync keeps only the first 50 per-item messages here; Error holds the message of a
    /// failure that ended the whole job.
    /// </summary>
    public List<string> Errors { get; } = [];
    public string? Error { get; set; }
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    /// <summary>
    /// These carry the plan to the background worker: Owner is the mailbox read from, Target the
    /// mailbox written to, and Items is the work list without duplicates.
    /// </summary>
    internal Principal? Owner { get; init; }
    internal Principal? Target { get; init; }
    internal IReadOnlyList<RestoreItem> Items { get; init; } = [];
    internal string? RemoteIp { get; init; }
}

/// <summary>
/// Mailbox restore for administrators (from the archive, the recoverable items or a data backup,
/// back into the original folders or into a restore folder of the same or another mailbox, as a
/// background job) and self-service restore of recently deleted items for users, within the
/// restore policy.
/// </summary>
public sealed class MailboxRestoreService : BackgroundService
{
    /// <summary>
    /// A Status of 200 with empty codes marks success; callers detect failure by the null first
    /// element of the returned tuple.
    /// </summary>
    public sealed record Failure(int Status, string Error, string Message);

    public sealed record PreviewItem(string Id, RestoreItemKind Kind, string Folder, string Subject, DateTimeOffset DateUtc, bool Duplicate);

    public sealed class RestorePreview
    {
        public string Source { get; init; } = string.Empty;
        public string SourceAccount { get; init; } = string.Empty;
        public string TargetAccount { get; init; } = string.Empty;
        public string TargetMode { get; init; } = "original";
        public string? TargetFolder { get; init; }
        public DateTimeOffset? AsOfUtc { get; init; }
        public int Total { get; init; }
        /// <summary>
        /// ToRestore is Total minus Duplicates, matching the work list CreateAsync would build.
        /// </summary>
        public int ToRestore { get; init; }
        public int Duplicates { get; init; }
        public Dictionary<string, int> ByKind { get; init; } = new(StringComparer.Ordinal);
        public List<PreviewItem> Items { get; init; } = [];
    }

    /// <summary>
    /// Total is the count before paging and Offset is the value after clamping to zero.
    /// </summary>
    public sealed record SelfServiceList(bool Enabled, int Days, int Total, int Offset, IReadOnlyList<RestoreItem> Items);

    /// <summary>
    /// This caps only the preview's item list; its counts still cover the whole selection.
    /// </summary>
    private const int MaxPreviewItems = 500;

    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly RestorePolicyService _policy;
    private readonly SecurityAuditLogService? _audit;
    private readonly ILogger<MailboxRestoreService> _logger;
    /// <summary>
    /// Every job created in this process, read by List and Get while the worker updates the same
    /// objects in place without locking.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, MailboxRestoreJob> _jobs = new();
    /// <summary>
    /// The unbounded channel never makes WriteAsync wait for space, and its single reader in
    /// ExecuteAsync runs jobs one at a time in queue order.
    /// </summary>
    private readonly Channel<MailboxRestoreJob> _queue = Channel.CreateUnbounded<MailboxRestoreJob>();

    public MailboxRestoreService(IMailStore store, IBlobStore blobs, RestorePolicyService policy, IServiceProvider services,
        ILogger<MailboxRestoreService> logger, SecurityAuditLogService? audit = null)
    {
        _store = store;
        _blobs = blobs;
        _policy = policy;
        _audit = audit;
        _logger = logger;
        // Each source is matched by its Id in SourceById; only the data backup source receives the
        // service provider.
        Sources =
        [
            new ArchiveRestoreSource(store, blobs),
            new RecoverableItemsRestoreSource(store, blobs, policy),
            new DataBackupRestoreSource(services),
        ];
    }

    public IReadOnlyList<IBackupSource> Sources { get; }

    /// <summary>
    /// The comparison ignores case and surrounding spaces, and the method returns null when no
    /// source matches.
    /// </summary>
    public IBackupSource? SourceById(string? id)
        => Sources.FirstOrDefault(s => string.Equals(s.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Administrators restore: server administrators, and tenant administrators within their tenant.</summary>
    public static bool MayRestore(Principal? p) => p is not null && p.IsActive && AdminRoles.IsTenantOrServerAdmin(p.Role);

    /// <summary>The folder a restore lands in unless another is named: "Restored yyyy-MM-dd".</summary>
    public static string DefaultFolderName(DateTimeOffset now) => "Restored " + now.UtcDateTime.ToString("yyyy-MM-dd");

    /// <summary>Search over subject, sender, folder and Message-ID, ignoring case.</summary>
    public static bool Matches(RestoreItem i, string q)
        => (i.Subject ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
           || (i.From ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
           || (i.Folder ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
           || (i.MessageId ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>The mailbox an administrator may restore: by address or id, inside the caller's tenant scope.</summary>
    public async Task<(Principal? Owner, Failure Fail)> ResolveOwnerAsync(Principal caller, string? account, Guid? principalId, CancellationToken ct)
    {
        // A principal id takes precedence over the address; an address is trimmed and lowercased
        // before lookup; with neither, owner stays null and the result is 404.
        Principal? owner = principalId is { } id
            ? await _store.GetPrincipalByIdAsync(id, ct).ConfigureAwait(false)
            : string.IsNullOrWhiteSpace(account) ? null
            : await _store.GetPrincipalByAddressAsync(account.Trim().ToLowerInvariant(), ct).ConfigureAwait(false);
        // A soft-deleted principal is reported as not found, just like a missing one.
        if (owner is null || owner.DeletedAtUtc is not null)
            return (null, new Failure(404, "ACCOUNT_NOT_FOUND", "The mailbox was not found."));
        // The tenant check comes after the existence check, so an unknown mailbox yields 404 and a
        // foreign one 403.
        if (!AdminRoles.CanActOnTenant(caller, owner.TenantId))
            return (null, new Failure(403, "FORBIDDEN", "This mailbox is outside your administration."));
        return (owner, new Failure(200, string.Empty, string.Empty));
    }

    /// <summary>The point in time a browse or restore reads: the given time, else the named point's time.</summary>
    public async Task<DateTimeOffset?> ResolveAsOfAsync(IBackupSource source, Principal owner, string? pointId, DateTimeOffset? asOfUtc,
        CancellationToken ct)
    {
        // An explicit time wins over a point id; with neither, null is returned and the source
        // reads its latest state. An unknown point id also yields null.
        if (asOfUtc is not null || string.IsNullOrWhiteSpace(pointId)) return asOfUtc;
        var points = await source.ListPointsInTimeAsync(owner, ct).ConfigureAwait(false);
        return points.FirstOrDefault(p => p.Id == pointId)?.AsOfUtc;
    }

    private sealed record Plan(IBackupSource Source, Principal Owner, Principal Target, string TargetMode, string? TargetFolder,
        DateTimeOffset? AsOf, IReadOnlyList<RestoreItem> Items, HashSet<string> Duplicates);

    /// <summary>
    /// Preview and create share this method, so both see the same selection and duplicate set. Each
    /// check returns its own failure in order: source, availability, owner, target mode, target
    /// account, then browse.
    /// </summary>
    private async Task<(Plan? Plan, Failure Fail)> PlanAsync(Principal caller, MailboxRestoreRequest req, CancellationToken ct)
    {
        var source = SourceById(req.Source);
        if (source is null) return (null, new Failure(400, "INVALID_SOURCE", "Source must be archive, recoverable or backup."));
        if (!source.IsAvailable) return (null, new Failure(409, "SOURCE_UNAVAILABLE", "This source is not available on this server (no data backup yet)."));
        var (owner, fail) = await ResolveOwnerAsync(caller, req.Account, req.PrincipalId, ct).ConfigureAwait(false);
        if (owner is null) return (null, fail);

        // An empty target means original, and the value is matched without regard to case.
        var mode = string.IsNullOrWhiteSpace(req.Target) ? "original" : req.Target.Trim().ToLowerInvariant();
        if (mode is not ("original" or "folder" or "account"))
            return (null, new Failure(400, "INVALID_TARGET", "Target must be original, folder or account."));
        // The target defaults to the owner; account mode resolves a second mailbox by address
        // under the same tenant check.
        var target = owner;
        if (mode == "account")
        {
            var (other, otherFail) = await ResolveOwnerAsync(caller, req.TargetAccount, null, ct).ConfigureAwait(false);
            if (other is null) return (null, otherFail);
            target = other;
        }
        // Original mode has no folder. Folder and account modes use the named folder, or "Restored
        // " followed by today's UTC date as yyyy-MM-dd.
        var folder = mode == "original" ? null
            : string.IsNullOrWhiteSpace(req.TargetFolder) ? DefaultFolderName(DateTimeOffset.UtcNow) : req.TargetFolder.Trim();

        var asOf = await ResolveAsOfAsync(source, owner, req.PointId, req.AsOfUtc, ct).ConfigureAwait(false);
        IReadOnlyList<RestoreItem> items;
        // A missing point id is passed as "latest"; a RestoreSecretException becomes a 400
        // carrying the exception's own code and message.
        try { items = await source.BrowseAsync(owner, req.PointId ?? "latest", asOf, req.Folder!, req.BackupPassphrase!, ct).ConfigureAwait(false); }
        catch (RestoreSecretException x) { return (null, new Failure(400, x.Code, x.Message)); }

        IEnumerable<RestoreItem> chosen = items;
        // The filters combine with AND: item ids, then kinds, then the search text. An empty list
        // or blank query applies no filter, and nothing is evaluated until ToList.
        if (req.ItemIds is { Count: > 0 } ids)
        {
            var set = new HashSet<string>(ids, StringComparer.Ordinal);
            chosen = chosen.Where(i => set.Contains(i.Id));
        }
        if (req.Kinds is { Count: > 0 } kinds) chosen = chosen.Where(i => kinds.Contains(i.Kind));
        if (!string.IsNullOrWhiteSpace(req.Q)) chosen = chosen.Where(i => Matches(i, req.Q.Trim()));
        var list = chosen.ToList();

        // A mail already in the target mailbox (same content) is a duplicate and is skipped.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every message of every mailbox of the target is scanned, so the cost grows with the
        // target's size; hashes are compared ignoring case.
        foreach (var box in await _store.ListMailboxesAsync(target.Id, ct).ConfigureAwait(false))
            foreach (var m in await _store.ListMessagesInMailboxAsync(box.Id, false, ct).ConfigureAwait(false))
                present.Add(m.BlobSha256Hex);
        // Only mail can be a duplicate, by content hash; calendar and contact items are never
        // flagged.
        var duplicates = list.Where(i => i.Kind == RestoreItemKind.Mail && present.Contains(i.Sha256)).Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        return (new Plan(source, owner, target, mode, folder, asOf, list, duplicates), new Failure(200, string.Empty, string.Empty));
    }

    /// <summary>
    /// This runs the full plan, including the duplicate scan, but queues and writes nothing.
    /// </summary>
    public async Task<(RestorePreview? Preview, Failure Fail)> PreviewAsync(Principal caller, MailboxRestoreRequest req, CancellationToken ct)
    {
        var (plan, fail) = await PlanAsync(caller, req, ct).ConfigureAwait(false);
        if (plan is null) return (null, fail);
        return (new RestorePreview
        {
            Source = plan.Source.Id,
            SourceAccount = plan.Owner.Name,
            TargetAccount = plan.Target.Name,
            TargetMode = plan.TargetMode,
            TargetFolder = plan.TargetFolder,
            AsOfUtc = plan.AsOf,
            Total = plan.Items.Count,
            ToRestore = plan.Items.Count - plan.Duplicates.Count,
            Duplicates = plan.Duplicates.Count,
            ByKind = plan.Items.GroupBy(i => i.Kind.ToString().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal),
            Items = plan.Items.OrderByDescending(i => i.DateUtc).Take(MaxPreviewItems)
                .Select(i => new PreviewItem(i.Id, i.Kind, i.Folder, i.Subject, i.DateUtc, plan.Duplicates.Contains(i.Id))).ToList(),
        }, fail);
    }

    public async Task<(MailboxRestoreJob? Job, Failure Fail)> CreateAsync(Principal caller, MailboxRestoreRequest req, string? remoteIp, CancellationToken ct)
    {
        var (plan, fail) = await PlanAsync(caller, req, ct).ConfigureAwait(false);
        if (plan is null) return (null, fail);
        // Only an empty selection is rejected; a selection made entirely of duplicates still
        // creates a job with an empty work list, which completes at once with no failures.
        if (plan.Items.Count == 0) return (null, new Failure(400, "NOTHING_TO_RESTORE", "No items match the selection."));
        var job = new MailboxRestoreJob
        {
            Request = req,
            CreatedBy = caller.Name,
            CreatedById = caller.Id,
            TenantId = plan.Owner.TenantId,
            Description = $"{plan.Items.Count} item(s) from {plan.Source.Id} of {plan.Owner.Name}",
            SourceAccount = plan.Owner.Name,
            TargetAccount = plan.Target.Name,
            TargetMode = plan.TargetMode,
            TargetFolder = plan.TargetFolder,
            Total = plan.Items.Count,
            Owner = plan.Owner,
            Target = plan.Target,
            Items = plan.Items.Where(i => !plan.Duplicates.Contains(i.Id)).ToList(),
            Duplicates = plan.Duplicates.Count,
            RemoteIp = remoteIp,
        };
        // The job is stored before it is queued, so Get and List can show it even before the
        // worker picks it up.
        _jobs[job.Id] = job;
        await _queue.Writer.WriteAsync(job, ct).ConfigureAwait(false);
        // The audit entry names the job id, the item count, the source, the target and the mode,
        // plus the folder when one is set.
        _audit?.Record(caller.Name, "Protect.Restore", plan.Owner.Name, remoteIp,
            $"Job {job.Id}: {job.Description} -> {plan.Target.Name} ({plan.TargetMode}{(plan.TargetFolder is null ? string.Empty : ", " + plan.TargetFolder)})",
            plan.Owner.TenantId);
        return (job, fail);
    }

    /// <summary>The jobs the caller may see: all for a server administrator, else those of the caller's tenant.</summary>
    public IReadOnlyList<MailboxRestoreJob> List(Principal viewer)
        => _jobs.Values.Where(j => AdminRoles.CanReadTenant(viewer, j.TenantId)).OrderByDescending(j => j.CreatedUtc).ToList();

    public MailboxRestoreJob? Get(Guid id, Principal viewer)
        => _jobs.TryGetValue(id, out var job) && AdminRoles.CanReadTenant(viewer, job.TenantId) ? job : null;

    // ---------------------------------------------------------------- Self service

    /// <summary>The caller's own deleted items inside the self-service window, newest first.</summary>
    public async Task<SelfServiceList> ListSelfServiceAsync(Principal user, CancellationToken ct, int offset = 0, int limit = 500)
    {
        // The policy is looked up by the user's name; when it is off, an empty disabled list is
        // returned that still carries the policy's day count.
        var eff = _policy.GetEffective(user.Name);
        if (!eff.Enabled) return new SelfServiceList(false, eff.Days, 0, 0, []);
        var items = await SelfServiceItemsAsync(user, eff, ct).ConfigureAwait(false);
        // A negative offset becomes 0 and the limit is clamped to 1..1000, so a limit of 0 returns
        // one item and 5000 returns 1000.
        offset = Math.Max(0, offset);
        return new SelfServiceList(true, eff.Days, items.Count, offset, items.Skip(offset).Take(Math.Clamp(limit, 1, 1000)).ToList());
    }

    private async Task<List<RestoreItem>> SelfServiceItemsAsync(Principal user, SelfRestorePolicy eff, CancellationToken ct)
    {
        var source = SourceById("recoverable")!;
        // Self service always reads the recoverable-items source at its latest state, with no
        // folder and no secret.
        var items = await source.BrowseAsync(user, "latest", null, null!, null!, ct).ConfigureAwait(false);
        // Days 0 means the whole recoverable window.
        var since = eff.Days > 0 ? DateTimeOffset.UtcNow.AddDays(-eff.Days) : (DateTimeOffset?)null;
        // Newest deletions come first, falling back to the item date when no deletion time is set.
        return items.Where(i => since is null || i.DeletedUtc >= since).OrderByDescending(i => i.DeletedUtc ?? i.DateUtc).ToList();
    }

    /// <summary>Restores chosen items of the caller's own into their original folders. Null when self service is off.</summary>
    public async Task<object?> SelfRestoreAsync(Principal user, IReadOnlyList<string> ids, string? remoteIp, CancellationToken ct)
    {
        var eff = _policy.GetEffective(user.Name);
        if (!eff.Enabled) return null;
        // Ids are matched only against the user's in-window items, so ids outside the window count
        // as not found. Repeated ids collapse in the set but not in ids.Count: [a, a] with a found
        // gives requested 2, notFound 1.
        var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
        var items = (await SelfServiceItemsAsync(user, eff, ct).ConfigureAwait(false)).Where(i => wanted.Contains(i.Id)).ToList();
        var source = SourceById("recoverable")!;
        int restored = 0, failed = 0;
        foreach (var item in items)
        {
            // Items go back to their original folders in the user's own mailbox without a
            // duplicate check; exceptions are not caught here and end the call.
            if (await RestoreItemAsync(source, user, user, item, null, null, ct).ConfigureAwait(false)) restored++;
            else failed++;
        }
        _audit?.Record(user.Name, "Protect.SelfRestore", user.Name, remoteIp, $"{restored} restored, {failed} failed", user.TenantId);
        return new { requested = ids.Count, restored, failed, notFound = ids.Count - items.Count };
    }

    // ---------------------------------------------------------------- Work

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop ends when the host stops; that cancellation is swallowed so shutdown is quiet.
        try
        {
            await foreach (var job in _queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
                await RunJobAsync(job, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunJobAsync(MailboxRestoreJob job, CancellationToken ct)
    {
        // These changes are visible at once through List and Get, since they share the same
        // object.
        job.Status = "running";
        job.StartedUtc = DateTimeOffset.UtcNow;
        // The source is looked up again from the request because the job does not keep the plan's
        // source.
        var source = SourceById(job.Request.Source)!;
        // The scope opened with the creator's id lasts for the whole run and is disposed when the
        // method returns.
        using var caller = RestoreCallerScope.Begin(job.CreatedById);
        try
        {
            foreach (var item in job.Items)
            {
                // Cancellation is checked only between items, so the current item always finishes
                // first.
                ct.ThrowIfCancellationRequested();
                bool ok;
                try
                {
                    ok = await RestoreItemAsync(source, job.Owner!, job.Target!, item, job.TargetFolder, job.Request.BackupPassphrase, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ok = false;
                    if (job.Errors.Count < 50) job.Errors.Add($"{item.Subject}: {ex.Message}");
                }
                job.Processed++;
                if (ok)
                {
                    job.Restored++;
                    var kind = item.Kind.ToString().ToLowerInvariant();
                    // The first restore of a kind starts from GetValueOrDefault's 0.
                    job.RestoredByKind[kind] = job.RestoredByKind.GetValueOrDefault(kind) + 1;
                }
                else job.Failed++;
            }
            // A job counts as completed only when no item failed.
            job.Status = job.Failed == 0 ? "completed" : "completed_with_errors";
        }
        catch (OperationCanceledException)
        {
            job.Status = "cancelled";
            // The status is set before rethrowing, so ExecuteAsync sees the cancellation and
            // stops.
            throw;
        }
        catch (Exception ex)
        {
            // A job-level failure is logged and not rethrown, so the worker continues with the
            // next queued job.
            job.Status = "failed";
            job.Error = ex.Message;
            _logger.LogError(ex, "Mailbox restore job {Job} failed", job.Id);
        }
        finally
        {
            // The completion time is set for every outcome, including cancelled and failed.
            job.CompletedUtc = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Puts one item back: a mail into its original folder (or the restore folder) of the target
    /// mailbox, a calendar or contact entry into its collection (or the target's default one).
    /// </summary>
    private async Task<bool> RestoreItemAsync(IBackupSource source, Principal owner, Principal target, RestoreItem item, string? targetFolder,
        string? secret, CancellationToken ct)
    {
        // No payload means the source could not supply the item, and it counts as a failure.
        var payload = await source.OpenItemAsync(owner, item, secret!, ct).ConfigureAwait(false);
        if (payload is null) return false;
        if (item.Kind == RestoreItemKind.Mail)
        {
            // An existing blob with the stored hash is reused; otherwise the mail bytes are
            // uploaded, and with neither the blob stays null.
            BlobDescriptor? blob = null;
            if (payload.StoredBlobSha256 is { } sha)
                blob = await _store.GetBlobDescriptorAsync(sha, ct).ConfigureAwait(false);
            if (blob is null && payload.MailBytes is { } bytes)
            {
                using var stream = new MemoryStream(bytes, writable: false);
                blob = await _blobs.PutAsync(stream, null, ct).ConfigureAwait(false);
            }
            // The destination folder is resolved first, since an undelete also moves the message
            // into it.
            var box = await TargetMailboxAsync(target, item, targetFolder, ct).ConfigureAwait(false);
            // A soft-deleted message of the same mailbox is undeleted in place rather than copied.
            if (item.Mail is { DeletedAtUtc: not null } deleted && deleted.PrincipalId == target.Id)
            {
                // The undelete needs no blob, so it succeeds even when blob is null.
                await _store.RestoreSoftDeletedMessageAsync(deleted.Id, box.Id, ct).ConfigureAwait(false);
                return true;
            }
            if (blob is null) return false;
            // The blob reference is recorded before the message that points to it is appended.
            await _store.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);
            // The restored copy is marked Seen and keeps the item's retention date.
            await _store.AppendMessageAsync(new MailMessageMeta
            {
                PrincipalId = target.Id,
                MailboxId = box.Id,
                BlobSha256Hex = blob.Sha256Hex,
                SizeBytes = item.Size,
                InternalDateUtc = item.DateUtc,
                Flags = MessageFlags.Seen,
                FromAddress = item.From ?? string.Empty,
                Subject = item.Subject ?? string.Empty,
                MessageIdHeader = item.MessageId ?? string.Empty,
                RetainUntilUtc = item.Mail?.RetainUntilUtc,
            }, ct).ConfigureAwait(false);
            return true;
        }

        // Calendar and contact items need their raw text; without it the item fails.
        if (payload.DavRaw is not { } raw) return false;
        // The original collection is used only when restoring into the same principal; otherwise
        // the target's first collection of that kind is used, and none means failure.
        var collection = target.Id == owner.Id && item.Collection is { } original
            ? original
            : (await _store.ListDavCollectionsAsync(target.Id, item.CollectionKind, ct).ConfigureAwait(false)).FirstOrDefault();
        if (collection is null) return false;
        // An item without a UID gets a new one, which also names the resource when no href is
        // known.
        var uid = string.IsNullOrWhiteSpace(item.Uid) ? Guid.NewGuid().ToString("D") : item.Uid;
        var (succeeded, _) = await _store.PutDavItemAsync(new DavResourceItem
        {
            CollectionId = collection.Id,
            PrincipalId = target.Id,
            HrefName = item.Dav?.HrefName ?? uid + (item.CollectionKind == DavCollectionKind.AddressBook ? ".vcf" : ".ics"),
            Uid = uid,
            ETag = "\"" + RestoreSourceHelpers.Sha256OfText(raw)[..16] + "\"",
            ContentType = item.Dav?.ContentType ?? (item.CollectionKind == DavCollectionKind.AddressBook ? "text/vcard" : "text/calendar"),
            RawData = raw,
        }, null, false, ct).ConfigureAwait(false);
        // The store's success flag is the item's outcome.
        return succeeded;
    }

    /// <summary>
    /// In original mode this picks the original folder when it still belongs to the target, else
    /// the inbox; a named folder is looked up by name or created.
    /// </summary>
    private async Task<Mailbox> TargetMailboxAsync(Principal target, RestoreItem item, string? targetFolder, CancellationToken ct)
    {
        // Ensuring the default mailboxes first lets the INBOX lookup below succeed for a fresh
        // target.
        await _store.EnsureDefaultMailboxesAsync(target.Id, ct).ConfigureAwait(false);
        if (targetFolder is null)
        {
            // Back into the original folder when it still exists, else the inbox.
            if (item.Mail is { } m && await _store.GetMailboxByIdAsync(m.MailboxId, ct).ConfigureAwait(false) is { } original
                && original.PrincipalId == target.Id)
                return original;
            return await _store.GetMailboxByNameAsync(target.Id, "INBOX", ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The target mailbox has no inbox.");
        }
        var folder = await _store.GetMailboxByNameAsync(target.Id, targetFolder, ct).ConfigureAwait(false);
        if (folder is not null) return folder;
        // A missing restore folder is created under the given name, and later items of the same
        // job then find it by name.
        folder = new Mailbox { PrincipalId = target.Id, Name = targetFolder };
        await _store.UpsertMailboxAsync(folder, ct).ConfigureAwait(false);
        return folder;
    }
}
