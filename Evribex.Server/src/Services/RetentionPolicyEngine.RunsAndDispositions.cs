/*
 * Covers four jobs of the retention engine: setting or clearing a user's retention tag on one of
 * their own folders, running retention live or as a simulation (on demand or on a schedule), and
 * approving or rejecting disposition batches. The live run, scheduled round, approval and
 * rejection each wait on the in-process _runGate first, then try for the cluster leader lock under
 * PolicyLeaderLockId, and release the gate in a finally block. Persistent changes go through
 * _state.UpdateAsync, whose lambda mutates the state snapshot and returns it. Each completed
 * change is followed by RecordAudit. Approval rebuilds a rule from the batch, runs
 * ExecuteSingleItemAsync for each item, and writes a run record, plus a hard-purge proof when hard
 * purges ran; both lists are trimmed to their newest 200 entries.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Assigns or clears the retention tag of a mailbox folder that the caller owns. The tag is
    /// resolved through the first route that applies: an explicit PolicyId, then a tag key that
    /// TryParseTagKey accepts, then a raw action with days. After the change it returns the
    /// folder's entry from GetEffectiveFolderPoliciesAsync, so the caller sees the effective
    /// result, including any inherited policy.
    /// </summary>
    public async Task<RetentionOpResult<EffectiveFolderRetentionPolicy>> SetUserFolderTagAsync(
        Principal user,
        Guid mailboxId,
        SetFolderRetentionTagDto dto,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        var box = await _store.GetMailboxByIdAsync(mailboxId, ct).ConfigureAwait(false);
        // An unknown mailbox id gets a 404 before any ownership check is made.
        if (box == null)
        {
            return RetentionOpResult<EffectiveFolderRetentionPolicy>.Fail(
                404,
                "NOT_FOUND",
                "Folder not found.");
        }

        // Ownership is a direct comparison of the mailbox's PrincipalId with the caller's Id, so a
        // folder of another user returns 403, never a tag change.
        if (box.PrincipalId != user.Id)
        {
            return RetentionOpResult<EffectiveFolderRetentionPolicy>.Fail(
                403,
                "FORBIDDEN",
                "Folder does not belong to this user.");
        }

        // A null key is treated as empty, and surrounding whitespace is trimmed, so " Inherit "
        // still matches the clear keywords below.
        var requestedKey = (dto.TagKey ?? string.Empty).Trim();
        // An empty key or any of "inherit", "default" or "none", in any letter case, means the
        // folder should fall back to its inherited policy.
        var clear = requestedKey.Length == 0
            || requestedKey.Equals("inherit", StringComparison.OrdinalIgnoreCase)
            || requestedKey.Equals("default", StringComparison.OrdinalIgnoreCase)
            || requestedKey.Equals("none", StringComparison.OrdinalIgnoreCase);
        // Clearing happens only when neither Action nor PolicyId is supplied. A clear keyword sent
        // together with either of them falls through to the resolution branches below.
        if (clear && dto.Action == null && dto.PolicyId == null)
        {
            await _state.UpdateAsync(s =>
            {
                // The list may be null in stored state, so it is created before RemoveAll runs on
                // it.
                s.FolderTags ??= [];
                s.FolderTags.RemoveAll(t => t.MailboxId == mailboxId);
                return s;
            }, ct).ConfigureAwait(false);
            RecordAudit(user.Name, "Retention.FolderTagCleared", mailboxId.ToString("D"), remoteIp,
                "folder=" + Sanitize(box.Name, 80), user.TenantId);
            var inherited = await GetEffectiveFolderPoliciesAsync(user, ct).ConfigureAwait(false);
            // First throws InvalidOperationException if the effective view has no entry for this
            // mailbox.
            var inheritedFolder = inherited.First(f => f.MailboxId == mailboxId);
            return RetentionOpResult<EffectiveFolderRetentionPolicy>.Success(inheritedFolder);
        }

        // Each successful branch below assigns all of these. policyId stays null unless a policy
        // id comes from an explicit policy or a parsed tag.
        RetentionAction action;
        int? days;
        Guid? policyId = null;
        string normalizedKey;
        Guid mrmGuid;

        if (dto.PolicyId is Guid explicitPolicyId)
        {
            // An explicit ORG policy identifier is more precise than the display tag key. Only an
            // enabled retention-tag policy from the caller's tenant may be assigned to the folder.
            var selected = GetPolicy(explicitPolicyId);
            if (selected == null
                || !selected.Enabled
                || selected.TenantId != user.TenantId
                || selected.Scope != RetentionScopeKind.RetentionTag)
            {
                return RetentionOpResult<EffectiveFolderRetentionPolicy>.Fail(
                    404,
                    "TAG_NOT_FOUND",
                    "Retention tag policy not found.");
            }

            action = selected.Action;
            // Never-delete and never-archive carry no day count. Every other action copies the
            // policy's RetentionDays.
            days = action is RetentionAction.NeverDelete or RetentionAction.NeverArchive
                ? null
                : selected.RetentionDays;
            policyId = selected.Id;
            // Policies without a RetentionTagId get a synthetic key from the id in 32-hex-digit
            // "N" format, prefixed with "policy:".
            normalizedKey = string.IsNullOrWhiteSpace(selected.RetentionTagId)
                ? $"policy:{selected.Id:N}"
                : selected.RetentionTagId!;
            // For never-actions days is null, so 0 is passed here.
            mrmGuid = ResolveMrmTagGuid(action, days ?? 0, false, normalizedKey);
        }
        else if (TryParseTagKey(requestedKey, user.TenantId, out var resolved))
        {
            // A parsed tag brings its own MrmTagGuid and policy id, so ResolveMrmTagGuid is not
            // called on this route.
            action = resolved.Action;
            days = resolved.RetentionDays;
            policyId = resolved.PolicyId;
            normalizedKey = resolved.TagKey;
            mrmGuid = resolved.MrmTagGuid;
        }
        else if (dto.Action is { } rawAction && Enum.IsDefined(rawAction))
        {
            // Users may create ad-hoc folder-level rules, but hard purge is reserved for admin-managed ORG rules.
            if (rawAction == RetentionAction.HardPurge)
            {
                return RetentionOpResult<EffectiveFolderRetentionPolicy>.Fail(
                    403,
                    "HARD_PURGE_ADMIN_ONLY",
                    "Personal folder tags cannot create ad-hoc hard-purge rules.");
            }

            // Enum.IsDefined in the condition above rejects numeric values outside the enum, and
            // those requests end in the 400 below.
            action = rawAction;
            // Missing days default to 365 and are clamped to 1..36,500. For example, 0 becomes 1
            // and 50,000 becomes 36,500.
            days = action is RetentionAction.NeverDelete or RetentionAction.NeverArchive
                ? null
                : Math.Clamp(dto.RetentionDays ?? 365, 1, 36_500);
            // The key is built from action and days. For example, SoftDelete with 30 days gives
            // "soft-delete:30". Defined actions not listed here get the key "inherit".
            normalizedKey = action switch
            {
                RetentionAction.NeverDelete => "never-delete",
                RetentionAction.NeverArchive => "never-archive",
                RetentionAction.SoftDelete => $"soft-delete:{days}",
                RetentionAction.MoveToOnlineArchive => $"archive:{days}",
                _ => "inherit"
            };
            mrmGuid = ResolveMrmTagGuid(action, days ?? 0, false, normalizedKey);
        }
        else
        {
            // Reached when there is no PolicyId, the key does not parse and no valid action was
            // given.
            return RetentionOpResult<EffectiveFolderRetentionPolicy>.Fail(
                400,
                "INVALID_TAG",
                "Unknown retention tag.");
        }

        // One timestamp is taken before the update, so the stored UpdatedAtUtc does not depend on
        // how long UpdateAsync waits.
        var now = _time.GetUtcNow();
        await _state.UpdateAsync(s =>
        {
            s.FolderTags ??= [];
            // One current tag per folder.
            s.FolderTags.RemoveAll(t => t.MailboxId == mailboxId);
            // The assignment stores the caller's principal and tenant together with the resolved
            // values, so later evaluation needs no second lookup of the tag.
            s.FolderTags.Add(new RetentionFolderTagAssignment
            {
                MailboxId = mailboxId,
                PrincipalId = user.Id,
                TenantId = user.TenantId,
                TagKey = normalizedKey,
                Action = action,
                RetentionDays = days,
                PolicyId = policyId,
                MrmTagGuid = mrmGuid,
                AssignedBy = user.Name,
                UpdatedAtUtc = now
            });
            return s;
        }, ct).ConfigureAwait(false);

        // Null days are written as "-" in the audit detail. The folder name is sanitized and cut
        // to 80 characters.
        RecordAudit(
            user.Name,
            "Retention.FolderTagSet",
            mailboxId.ToString("D"),
            remoteIp,
            $"folder={Sanitize(box.Name, 80)}; tag={normalizedKey}; action={action}; days={days?.ToString() ?? "-"}",
            user.TenantId);
        // The effective view is read after the update so the returned entry reflects the new tag.
        // First throws if the folder is missing from it.
        var policies = await GetEffectiveFolderPoliciesAsync(user, ct).ConfigureAwait(false);
        var folder = policies.First(f => f.MailboxId == mailboxId);
        return RetentionOpResult<EffectiveFolderRetentionPolicy>.Success(folder);
    }

    /// <summary>
    /// Dry-run entry point. It takes neither _runGate nor the leader lock and passes no remote IP,
    /// so simulations can overlap with live runs.
    /// </summary>
    public Task<RetentionEvaluationReport> SimulateAsync(
        RetentionRunRequest request,
        CancellationToken ct = default)
        => RunAsync(request, dryRun: true, remoteIp: null, ct);

    /// <summary>
    /// Live run on demand. Unlike the scheduled round, losing the leader lock here throws instead
    /// of returning null, so the caller sees why nothing ran.
    /// </summary>
    public async Task<RetentionEvaluationReport> RunNowAsync(
        RetentionRunRequest request,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // The gate serializes runs inside this process, and the leader lock below serializes them
        // across cluster nodes. The gate is taken first, so one process never asks the cluster for
        // the lock twice at once.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // await using disposes the lease when the try block ends, which is before the finally
            // block releases the gate.
            await using var lease = await _cluster
                .TryAcquireLeaderLockAsync(PolicyLeaderLockId, ct)
                .ConfigureAwait(false);
            if (lease == null)
            {
                throw new InvalidOperationException("Another cluster node currently holds the retention policy leader lock.");
            }

            return await RunAsync(request, dryRun: false, remoteIp, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the run never leaves the
            // gate held.
            _runGate.Release();
        }
    }

    /// <summary>
    /// One leader-protected scheduler tick. Manual runs remain always available, but the automatic round
    /// waits until the configured run interval has elapsed and only runs inside the maintenance window.
    /// </summary>
    public async Task<RetentionEvaluationReport?> RunScheduledRoundAsync(
        DateTimeOffset nowUtc,
        CancellationToken ct = default)
    {
        var schedule = GetSchedule();
        // A disabled schedule ends the tick at once, without touching the gate or the lock.
        if (!schedule.Enabled)
        {
            return null;
        }

        // The interval is never shorter than 1 hour. For example, with RunIntervalHours 0 and a
        // last run at 10:00, a tick at 10:30 is skipped and one at 11:00 proceeds.
        if (schedule.LastScheduledRunUtc is { } lastRun &&
            nowUtc - lastRun < TimeSpan.FromHours(Math.Max(1, schedule.RunIntervalHours)))
        {
            return null;
        }

        // These checks come before the gate, so ticks that cannot run never block manual runs or
        // approvals.
        if (!IsWithinMaintenanceWindow(
                nowUtc,
                schedule.WindowStartHourUtc,
                schedule.WindowEndHourUtc))
        {
            return null;
        }

        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var lease = await _cluster
                .TryAcquireLeaderLockAsync(PolicyLeaderLockId, ct)
                .ConfigureAwait(false);
            // A missing lease means another node is leader, and this tick quietly does nothing.
            if (lease == null)
            {
                return null;
            }

            // The scheduler passes nowUtc as the evaluation time, 50, the schedule's
            // MaxMessagesPerRun and the string "scheduler". The remote IP is the loopback address.
            var report = await RunAsync(new RetentionRunRequest(
                null,
                null,
                null,
                null,
                null,
                nowUtc,
                50,
                schedule.MaxMessagesPerRun,
                "scheduler"), dryRun: false, remoteIp: "127.0.0.1", ct).ConfigureAwait(false);
            // LastScheduledRunUtc is written only after RunAsync returns. If the run throws, the
            // time is not recorded and the next tick tries again.
            await _state.UpdateAsync(s =>
            {
                // Stored state may have no schedule object yet, so one is created before the time
                // is set.
                s.Schedule ??= new RetentionScheduleSettings();
                s.Schedule.LastScheduledRunUtc = nowUtc;
                return s;
            }, ct).ConfigureAwait(false);
            return report;
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Execution of a previously collected disposition batch. Tenant and status are checked before cluster
    /// leadership is requested. On approval the cluster leader re-checks each item at execution time, runs the
    /// same action primitives as a live run, and finalizes the batch Executed/PartiallyExecuted with an auditable
    /// run record and a GDPR Art. 17 proof hash for hard purges.
    /// </summary>
    public async Task<RetentionOpResult<RetentionDispositionBatch>> ApproveDispositionAsync(
        Principal actor,
        Guid batchId,
        string? note = null,
        string? remoteIp = null,
        DateTimeOffset? asOfUtc = null,
        CancellationToken ct = default)
    {
        // These checks run on a read without the gate or the lock, so bad requests fail fast.
        // Status is checked again under the lock below, because another approval or rejection may
        // finish while this call waits.
        var pending = GetDisposition(batchId);
        if (pending == null)
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(404, "NOT_FOUND", "Disposition batch not found.");
        }

        // Tenant rights are checked against the batch's TenantId before any lock is taken.
        if (!AdminRoles.CanActOnTenant(actor, pending.TenantId))
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(403, "FORBIDDEN", "Disposition batch belongs to another tenant.");
        }

        if (pending.Status != RetentionDispositionStatus.Pending)
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "ALREADY_REVIEWED", $"Disposition batch is already {pending.Status}.");
        }

        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var lease = await _cluster
                .TryAcquireLeaderLockAsync(PolicyLeaderLockId, ct)
                .ConfigureAwait(false);
            if (lease == null)
            {
                return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "LEADER_LOCK_BUSY",
                    "Another cluster node currently executes retention policies.");
            }

            // An explicit asOfUtc replaces the current time as the moment each item is re-checked
            // against.
            var nowUtc = asOfUtc ?? _time.GetUtcNow();
            var state = _state.Current;
            // The batch is looked up again in the current state snapshot under the gate and the
            // lock, so the checks below see what this call will actually execute.
            var batch = (state.Dispositions ?? []).FirstOrDefault(b => b.Id == batchId);
            if (batch == null)
            {
                return RetentionOpResult<RetentionDispositionBatch>.Fail(404, "NOT_FOUND", "Disposition batch not found.");
            }

            if (batch.Status != RetentionDispositionStatus.Pending)
            {
                return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "ALREADY_REVIEWED", $"Disposition batch is already {batch.Status}.");
            }

            // Reconstruct an action-bearing policy projection from the self-contained batch so every executed
            // item proves it came from THIS approved policy/action (and can be audited/proved later).
            var syntheticRule = new RetentionPolicyRule
            {
                Id = batch.PolicyId,
                TenantId = batch.TenantId,
                Name = batch.PolicyName,
                Action = batch.Action,
                RetentionDays = batch.RetentionDays,
                ExcludeFromGoBdArchive = batch.ExcludeFromGoBdArchive,
                PurgeOnlyFunctionalMailbox = batch.PurgeOnlyFunctionalMailbox
            };

            // These counters feed the final status, the run record and the audit entries.
            var executed = 0;
            var blockedHold = 0;
            var blockedWorm = 0;
            var skippedArchive = 0;
            var skippedErr = 0;
            var blobsDeleted = 0;
            var blobsKept = 0;
            long reclaimedBytes = 0;
            // Outcomes are keyed by MessageId, so if an id appears twice in Items, the later
            // result overwrites the earlier one.
            var perItemOutcome = new Dictionary<Guid, string>();
            var proofEntries = new List<string>(); // "messageId:blobSha" for GDPR proof, hard purges only
            // A null context is cached too, so a missing principal is looked up only once per
            // approval.
            var principalCache = new Dictionary<Guid, PrincipalContext?>();

            foreach (var item in batch.Items)
            {
                // Cancelling here leaves earlier items executed, but the batch stays Pending
                // because the state update below is never reached.
                ct.ThrowIfCancellationRequested();
                var meta = await _store.GetMessageByIdAsync(item.MessageId, ct).ConfigureAwait(false);
                // A message that no longer exists is marked AlreadyRemoved and counts toward no
                // counter.
                if (meta == null)
                {
                    perItemOutcome[item.MessageId] = "AlreadyRemoved";
                    continue;
                }

                if (!principalCache.TryGetValue(meta.PrincipalId, out var context))
                {
                    var principal = await _store.GetPrincipalByIdAsync(meta.PrincipalId, ct).ConfigureAwait(false);
                    context = principal == null
                        ? null
                        : await BuildPrincipalContextAsync(principal, state, ct).ConfigureAwait(false);
                    principalCache[meta.PrincipalId] = context;
                }

                // Items whose owning principal cannot be found are counted with skippedErr and are
                // never executed.
                if (context == null)
                {
                    perItemOutcome[item.MessageId] = "SkippedMissingPrincipal";
                    skippedErr++;
                    continue;
                }

                var outcome = await ExecuteSingleItemAsync(context, meta, syntheticRule, nowUtc, ct).ConfigureAwait(false);
                perItemOutcome[item.MessageId] = outcome.Outcome;
                // Outcome strings are matched exactly. Any string not listed falls to default and
                // counts as skipped or error.
                switch (outcome.Outcome)
                {
                    case "HardPurged":
                        executed++;
                        // Reclaimed bytes count hard purges and soft deletes, but not archiving.
                        reclaimedBytes += meta.SizeBytes;
                        if (outcome.BlobDeleted)
                        {
                            blobsDeleted++;
                        }
                        else if (outcome.BlobKeptByRef)
                        {
                            blobsKept++;
                        }

                        // Each proof entry pairs the message id in "N" format with its blob
                        // SHA-256 hex.
                        proofEntries.Add($"{meta.Id:N}:{meta.BlobSha256Hex}");
                        break;
                    case "SoftDeleted":
                        executed++;
                        reclaimedBytes += meta.SizeBytes;
                        break;
                    case "Archived":
                        executed++;
                        break;
                    case "BlockedByLegalHold":
                        blockedHold++;
                        break;
                    case "BlockedByWormRetention":
                        blockedWorm++;
                        break;
                    case "SkippedArchiveMailbox":
                        skippedArchive++;
                        break;
                    default:
                        skippedErr++;
                        break;
                }
            }

            // The proof hash exists only when at least one hard purge ran.
            var proofHash = proofEntries.Count > 0 ? ComputeGdprProofHash(proofEntries) : null;
            // The batch is PartiallyExecuted only when something was blocked or skipped and fewer
            // items executed than the batch holds. For example, 10 items with 8 executed, 1 legal
            // hold and 1 AlreadyRemoved give PartiallyExecuted. 9 executed and 1 AlreadyRemoved
            // give Executed, because AlreadyRemoved is not counted as blocked or skipped.
            var finalStatus = blockedHold + blockedWorm + skippedArchive + skippedErr > 0 && executed < batch.Items.Count
                ? RetentionDispositionStatus.PartiallyExecuted
                : RetentionDispositionStatus.Executed;
            RetentionDispositionBatch? updatedBatch = null;
            // Review time is read after execution, while nowUtc stays the evaluation time, so the
            // run record spans the real execution.
            var reviewedAt = _time.GetUtcNow();
            var cleanNote = Sanitize(note, 300);
            // Only the counter matching the batch's action gets the executed total.
            // MailboxesEvaluated counts distinct principals looked up, including missing ones.
            // Version 7 GUIDs are time-ordered.
            var runRecord = new RetentionRunRecord
            {
                RunId = Guid.CreateVersion7(),
                TenantId = batch.TenantId,
                PolicyId = batch.PolicyId,
                TriggeredBy = "disposition-approve:" + actor.Name,
                StartedAtUtc = nowUtc,
                CompletedAtUtc = reviewedAt,
                EvaluatedAsOfUtc = nowUtc,
                MailboxesEvaluated = principalCache.Count,
                MessagesEvaluated = batch.Items.Count,
                MoveToArchiveCount = batch.Action == RetentionAction.MoveToOnlineArchive ? executed : 0,
                SoftDeleteCount = batch.Action == RetentionAction.SoftDelete ? executed : 0,
                HardPurgeCount = batch.Action == RetentionAction.HardPurge ? executed : 0,
                BlockedByLegalHold = blockedHold,
                BlockedByWormRetention = blockedWorm,
                SkippedArchiveMailbox = skippedArchive,
                SkippedProtectedOrError = skippedErr,
                BlobsPhysicallyDeleted = blobsDeleted,
                BlobsKeptByReference = blobsKept,
                ReclaimedBytes = reclaimedBytes,
                GdprProofHashSha256 = proofHash
            };

            // The batch fields change only if it is still Pending inside this update. Otherwise
            // updatedBatch stays null, while the run record and proof are still appended.
            await _state.UpdateAsync(s =>
            {
                s.Dispositions ??= [];
                var current = s.Dispositions.FirstOrDefault(b => b.Id == batchId);
                if (current != null && current.Status == RetentionDispositionStatus.Pending)
                {
                    current.Status = finalStatus;
                    current.ReviewedBy = actor.Name;
                    current.ReviewedAtUtc = reviewedAt;
                    current.ReviewNote = cleanNote;
                    foreach (var item in current.Items)
                    {
                        // Items with no recorded outcome are marked NotExecuted.
                        item.ExecutionOutcome = perItemOutcome.TryGetValue(item.MessageId, out var outcome)
                            ? outcome
                            : "NotExecuted";
                    }

                    updatedBatch = current;
                }

                s.RunHistory ??= [];
                s.RunHistory.Add(runRecord);
                // Keeps the newest 200 records. For example, at 203 entries the oldest 3 are
                // removed.
                s.RunHistory.RemoveRange(0, Math.Max(0, s.RunHistory.Count - 200));
                if (proofHash != null)
                {
                    s.HardPurgeProofs ??= [];
                    // The proof counts executed items as physical deletions. The extra audit below
                    // is written only for hard-purge batches.
                    s.HardPurgeProofs.Add(new GdprHardPurgeProof
                    {
                        Id = Guid.CreateVersion7(),
                        RunId = runRecord.RunId,
                        TenantId = batch.TenantId,
                        PolicyId = batch.PolicyId,
                        ProofHashSha256 = proofHash,
                        PhysicalDeletionCount = executed,
                        ReclaimedBytes = reclaimedBytes,
                        BlobsPhysicallyDeleted = blobsDeleted,
                        ExecutedAtUtc = nowUtc
                    });
                    s.HardPurgeProofs.RemoveRange(0, Math.Max(0, s.HardPurgeProofs.Count - 200));
                }

                return s;
            }, ct).ConfigureAwait(false);

            RecordAudit(actor.Name, "Retention.DispositionApproved", batchId.ToString("D"), remoteIp,
                $"policy={batch.PolicyId:N}; action={batch.Action}; executed={executed}; blockedHold={blockedHold}; blockedWorm={blockedWorm}; blobsDeleted={blobsDeleted}; bytes={reclaimedBytes}; note={Sanitize(cleanNote, 80)}",
                batch.TenantId);
            if (batch.Action == RetentionAction.HardPurge && executed > 0 && proofHash != null)
            {
                RecordAudit(actor.Name, "Retention.GdprHardPurgeProof", $"batch:{batchId:N}/policy:{batch.PolicyId:N}", remoteIp,
                    $"runId={runRecord.RunId:N}; count={executed}; bytes={reclaimedBytes}; blobsDeleted={blobsDeleted}; proofSha256={proofHash}",
                    batch.TenantId);
            }

            return RetentionOpResult<RetentionDispositionBatch>.Success(updatedBatch!);
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Rejects a pending batch under the run gate and cluster leadership, so no approval executes it meanwhile.
    /// Every item outcome becomes "Rejected" and a rejection audit event is recorded.
    /// </summary>
    public async Task<RetentionOpResult<RetentionDispositionBatch>> RejectDispositionAsync(
        Principal actor,
        Guid batchId,
        string? note = null,
        string? remoteIp = null,
        CancellationToken ct = default)
    {
        // Same fast pre-checks as approval, done on a read outside the gate.
        var pending = GetDisposition(batchId);
        if (pending == null)
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(404, "NOT_FOUND", "Disposition batch not found.");
        }

        if (!AdminRoles.CanActOnTenant(actor, pending.TenantId))
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(403, "FORBIDDEN", "Disposition batch belongs to another tenant.");
        }

        if (pending.Status != RetentionDispositionStatus.Pending)
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "ALREADY_REVIEWED", $"Disposition batch is already {pending.Status}.");
        }

        // Timestamp and sanitized note are prepared before waiting on the gate.
        var reviewedAt = _time.GetUtcNow();
        var cleanNote = Sanitize(note, 300);
        RetentionDispositionBatch? updated = null;
        // Rejection touches no message, but it takes the run gate and the leader lock like an
        // approval, so it waits for an approval that is executing this batch and then finds it
        // reviewed.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using var lease = await _cluster
                .TryAcquireLeaderLockAsync(PolicyLeaderLockId, ct)
                .ConfigureAwait(false);
            if (lease == null)
            {
                return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "LEADER_LOCK_BUSY",
                    "Another cluster node currently executes retention policies.");
            }

            await _state.UpdateAsync(s =>
            {
                s.Dispositions ??= [];
                var batch = s.Dispositions.FirstOrDefault(d => d.Id == batchId);
                // The status is re-checked inside the update, so a batch that an approval finished
                // while this call waited is left untouched.
                if (batch != null && batch.Status == RetentionDispositionStatus.Pending)
                {
                    batch.Status = RetentionDispositionStatus.Rejected;
                    batch.ReviewedBy = actor.Name;
                    batch.ReviewedAtUtc = reviewedAt;
                    batch.ReviewNote = cleanNote;
                    foreach (var item in batch.Items)
                    {
                        item.ExecutionOutcome = "Rejected";
                    }

                    updated = batch;
                }

                // TrimDispositions runs in the same update, whether or not this batch changed.
                TrimDispositions(s);
                return s;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _runGate.Release();
        }

        // A null result means the batch disappeared or stopped being Pending before the update,
        // and that is reported as a 409.
        if (updated == null)
        {
            return RetentionOpResult<RetentionDispositionBatch>.Fail(409, "ALREADY_REVIEWED", "Disposition batch could not be rejected.");
        }

        // The audit is written after the gate is released and uses the stored batch's policy, item
        // count and tenant.
        RecordAudit(actor.Name, "Retention.DispositionRejected", batchId.ToString("D"), remoteIp,
            $"policy={updated.PolicyId:N}; items={updated.ItemCount}; note={Sanitize(cleanNote, 120)}", updated.TenantId);
        return RetentionOpResult<RetentionDispositionBatch>.Success(updated);
    }

    /// <summary>
    /// Maps an action to the same outcome strings that approval counts as executed. Actions not
    /// listed map to "Simulated".
    /// </summary>
    private static string SimulatedOutcome(RetentionAction action) => action switch
    {
        RetentionAction.HardPurge => "HardPurged",
        RetentionAction.SoftDelete => "SoftDeleted",
        RetentionAction.MoveToOnlineArchive => "Archived",
        _ => "Simulated"
    };
}
