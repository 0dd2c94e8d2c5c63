/*
 * Runs one retention pass and returns a report of what it did. Rules are matched to each candidate
 * principal, then resolved per folder and again per message. Each message is filtered by age,
 * drafts, archive-mailbox protection and hold guards. A kept message is then only counted on a dry
 * run, staged into a disposition batch when the rule needs approval, or executed directly. A
 * single counter of evaluated messages caps the work across all principals. Outside a dry run, new
 * batches and the run record are saved in one state update, followed by per-group hard-purge proof
 * audits and one run audit.
 */
using System.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Evribex.Core;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

/// <summary>
/// Mailbox retention & lifecycle engine.
/// </summary>
public sealed partial class RetentionPolicyEngine : BackgroundService
{
    /// <summary>
    /// Builds the report in memory in both modes; only a run with dryRun false changes messages,
    /// writes state or records audits.
    /// </summary>
    public async Task<RetentionEvaluationReport> RunAsync(
        RetentionRunRequest request,
        bool dryRun,
        string? remoteIp,
        CancellationToken ct)
    {
        // `now` stamps the report's start, while `asOf` drives the age cutoff and batch creation
        // time, so a request can evaluate as of another moment.
        var now = _time.GetUtcNow();
        var asOf = request.AsOfUtc ?? now;
        // Sample count is bounded to 0..200; AddSample receives this cap on every call.
        var sampleCap = Math.Clamp(request.MaxSampleItems, 0, 200);
        // A non-positive limit falls back to 50,000 messages, and the clamp then bounds it to
        // 1..500,000, so a request of 1,000,000 runs at most 500,000.
        var maxBatch = request.MaxMessagesPerRun > 0 ? request.MaxMessagesPerRun : 50_000;
        maxBatch = Math.Clamp(maxBatch, 1, 500_000);

        // State is read once here; writes go through _state.UpdateAsync at the end of a non-dry
        // run.
        var state = _state.Current;
        var report = new RetentionEvaluationReport
        {
            RunId = Guid.CreateVersion7(),
            IsDryRun = dryRun,
            TenantId = request.TenantId,
            StartedAtUtc = now,
            EvaluatedAsOfUtc = asOf,
            TriggeredBy = Sanitize(request.TriggeredBy ?? (dryRun ? "dry-run" : "admin"), 128),
        };

        var effectiveRules = BuildPolicyListForRun(state, request);

        // Holds IDs of messages already in pending batches, so a message is not staged a second
        // time. Items staged during this run are added to it as well.
        var pendingMessageIds = new HashSet<Guid>(
            (state.Dispositions ?? new List<RetentionDispositionBatch>())
                .Where(d => d.Status == RetentionDispositionStatus.Pending)
                .SelectMany(d => d.Items.Select(i => i.MessageId)));

        var principals = await LoadCandidatePrincipalsAsync(request, ct).ConfigureAwait(false);
        // Open disposition batch per tenant and policy, filled while staging.
        var disposition = new Dictionary<(Guid Tenant, Guid Policy), RetentionDispositionBatch>();
        // Hard-purge proof entries grouped per tenant, policy and principal, each producing its
        // own audit record later.
        var proof = new Dictionary<(Guid Tenant, Guid Policy, Guid Principal), ProofAccumulator>();
        var gdprEntries = new List<string>();
        // Counts every message evaluated, across all principals and folders, and is checked
        // against maxBatch at all three loop levels.
        var processed = 0;

        foreach (var principal in principals)
        {
            ct.ThrowIfCancellationRequested();
            // Once the cap is reached no further principals are loaded.
            if (processed >= maxBatch)
                break;

            // A rule applies when its tenant matches, its principal is unset or equals this
            // principal, and its principal-type scope is blank, "*", or the principal's type,
            // compared without case.
            var policies = effectiveRules
                .Where(r => r.TenantId == principal.TenantId
                         && (r.PrincipalId is null || r.PrincipalId == principal.Id)
                         && (string.IsNullOrWhiteSpace(r.ScopePrincipalType)
                             || string.Equals(r.ScopePrincipalType, "*", StringComparison.OrdinalIgnoreCase)
                             || string.Equals(r.ScopePrincipalType, principal.Type.ToString(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Folder tag assignments can give a principal rules even when no policy matched above.
            var hasFolderRules = (state.FolderTags ?? new List<RetentionFolderTagAssignment>())
                .Any(t => t.TenantId == principal.TenantId && t.PrincipalId == principal.Id);
            // A principal is skipped only when it has no matching policy, no folder tags and is
            // not an archive mailbox principal.
            if (policies.Count == 0 && !hasFolderRules && !IsArchiveMailboxPrincipal(principal))
                continue;

            var ctx = await BuildPrincipalContextAsync(principal, state, ct).ConfigureAwait(false);
            var mailboxes = await _store.ListMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            // Hidden folders are excluded before anything is counted.
            var candidateMailboxes = mailboxes.Where(b => !IsHiddenFolder(b)).ToList();
            if (candidateMailboxes.Count == 0)
                continue;

            // Counted before the MAPI tags load, so a principal skipped for missing tags still
            // counts as evaluated.
            report.MailboxesEvaluated++;
            // Folder lookup by ID, used to build folder paths and resolve folder rules.
            var byId = candidateMailboxes.ToDictionary(b => b.Id);
            var mapiTags = await LoadMapiFolderTagsAsync(principal.Id, candidateMailboxes, ct).ConfigureAwait(false);
            // Without folder tags the principal's folders are not evaluated.
            if (mapiTags is null)
                continue;

            foreach (var mailbox in candidateMailboxes)
            {
                if (processed >= maxBatch)
                    break;

                var folderPath = BuildFolderPath(mailbox, byId);
                // Combines principal context, folder tag assignments, MAPI folder tags and the
                // matched policies into one rule for the folder; null means the folder is left
                // alone.
                var folderRule = ResolveEffectiveRuleForFolder(ctx, mailbox, folderPath, byId,
                    state.FolderTags ?? new(), mapiTags, policies);
                var isDraftOrOutbox = IsDraftOrOutbox(mailbox, byId);
                if (folderRule is null)
                    continue;
                // User-deleted messages are listed only when the folder rule hard-purges and
                // explicitly includes soft-deleted items.
                var includeUserDeleted = folderRule is { Action: RetentionAction.HardPurge, IncludeSoftDeleted: true };
                var messages = await _store.ListMessagesInMailboxAsync(mailbox.Id, includeUserDeleted, ct).ConfigureAwait(false);
                if (messages.Count == 0)
                    continue;

                // A null result skips this folder only; the loop goes on with the next one.
                var mapiMessageTags = await LoadMapiItemTagsAsync(principal.Id, messages, ct).ConfigureAwait(false);
                if (mapiMessageTags is null)
                    continue;

                foreach (var meta in messages)
                {
                    if (processed >= maxBatch)
                        break;

                    ct.ThrowIfCancellationRequested();
                    // Counted before any filter, so MessagesEvaluated includes messages that are
                    // skipped later.
                    report.MessagesEvaluated++;
                    processed++;

                    // A message-level MAPI tag can replace the folder rule or remove it, giving
                    // null.
                    var rule = ResolveEffectiveRuleForMessage(folderRule, mapiMessageTags.GetValueOrDefault(meta.Id));
                    if (rule is null)
                        continue;
                    if (rule.Action == RetentionAction.NeverDelete || rule.Action == RetentionAction.NeverArchive)
                        continue;
                    // Drafts and Outbox items, whether by folder or by the Draft flag, are touched
                    // only when the resolved rule explicitly targets drafts.
                    if ((isDraftOrOutbox || meta.Flags.HasFlag(MessageFlags.Draft)) && rule.ExplicitlyTargetsDrafts != true)
                        continue;
                    // Messages that already carry a deletion time are not archived or soft-deleted
                    // again; only a hard purge may still affect them.
                    if (meta.DeletedAtUtc is not null && rule.Action is RetentionAction.MoveToOnlineArchive or RetentionAction.SoftDelete)
                        continue;

                    // Days default to 365 and are clamped to 1..36500. With 30 days, a message
                    // dated 29 days before asOf is kept, and one dated 31 days before is
                    // processed.
                    var days = Math.Clamp(rule.RetentionDays ?? 365, 1, 36500);
                    if (meta.InternalDateUtc > asOf.AddDays(-days))
                        continue;

                    // Counts are reported under the policy name, or under the rule's source scope
                    // when no name is set.
                    var effectivePolicyName = string.IsNullOrWhiteSpace(rule.PolicyName) ? rule.SourceScope : rule.PolicyName;

                    // Archive mailboxes reject archiving, soft deletion and hard purge. The skip
                    // is counted and sampled but not added to AffectedCount.
                    if (ctx.IsArchiveMailbox
                        && rule.Action is RetentionAction.MoveToOnlineArchive or RetentionAction.SoftDelete or RetentionAction.HardPurge)
                    {
                        report.SkippedArchiveMailbox++;
                        AddSample(report, sampleCap, meta, principal, folderPath, rule, "SkippedArchiveMailbox", "ArchiveMailbox store is protected from auto-purge.");
                        continue;
                    }

                    // Legal hold and WORM guards are checked here only for deletions; archive
                    // moves go on without this check.
                    if (rule.Action is RetentionAction.SoftDelete or RetentionAction.HardPurge)
                    {
                        var protection = await CheckProtectionGuardsAsync(ctx, meta, rule.ToSyntheticRule(principal.TenantId), asOf, ct).ConfigureAwait(false);
                        if (protection.Block == GuardBlockKind.LegalHold)
                        {
                            report.BlockedByLegalHold++;
                            AddSample(report, sampleCap, meta, principal, folderPath, rule, "BlockedByLegalHold", protection.Reason);
                            continue;
                        }
                        if (protection.Block == GuardBlockKind.WormRetention)
                        {
                            report.BlockedByWormRetention++;
                            AddSample(report, sampleCap, meta, principal, folderPath, rule, "BlockedByWormRetention", protection.Reason);
                            continue;
                        }
                    }

                    // AffectedCount covers dry-run, staged and executed items alike.
                    // ReclaimableBytes is an estimate for deletions, unlike ReclaimedBytes, which
                    // grows only after execution.
                    report.AffectedCount++;
                    report.CountsByPolicy[effectivePolicyName] = report.CountsByPolicy.GetValueOrDefault(effectivePolicyName) + 1;
                    if (rule.Action is RetentionAction.SoftDelete or RetentionAction.HardPurge)
                        report.ReclaimableBytes += meta.SizeBytes;

                    // A dry run classifies and counts the message without staging or executing
                    // anything.
                    if (dryRun)
                    {
                        // Approval takes precedence: a rule needing approval reports
                        // PendingDisposition whatever its action.
                        var outcome = rule.RequireDispositionApproval
                            ? "PendingDisposition"
                            : rule.Action switch
                            {
                                RetentionAction.MoveToOnlineArchive => "WouldArchive",
                                RetentionAction.SoftDelete => "WouldSoftDelete",
                                RetentionAction.HardPurge => "WouldHardPurge",
                                _ => "NoOp",
                            };
                        if (rule.RequireDispositionApproval)
                            report.PendingDispositionCount++;
                        else if (rule.Action == RetentionAction.MoveToOnlineArchive)
                            report.MoveToArchiveCount++;
                        else if (rule.Action == RetentionAction.SoftDelete)
                            report.SoftDeleteCount++;
                        else if (rule.Action == RetentionAction.HardPurge)
                            report.HardPurgeCount++;

                        AddSample(report, sampleCap, meta, principal, folderPath, rule, outcome, null);
                        continue;
                    }

                    // Approval-gated rules stage the message in a batch instead of acting on it.
                    if (rule.RequireDispositionApproval)
                    {
                        if (pendingMessageIds.Contains(meta.Id))
                        {
                            AddSample(report, sampleCap, meta, principal, folderPath, rule, "PendingDisposition",
                                "Already staged in pending disposition batch.");
                            continue;
                        }

                        // Rules without a policy ID share the Guid.Empty batch key of their
                        // tenant.
                        var batchKey = (principal.TenantId, rule.PolicyId ?? Guid.Empty);
                        // A new batch is created when none exists for the key or the current one
                        // holds MaxDispositionItemsPerBatch items. The dictionary then points to
                        // the new batch.
                        if (!disposition.TryGetValue(batchKey, out var batch)
                            || batch.Items.Count >= MaxDispositionItemsPerBatch)
                        {
                            batch = new RetentionDispositionBatch
                            {
                                Id = Guid.CreateVersion7(),
                                TenantId = principal.TenantId,
                                PolicyId = rule.PolicyId ?? Guid.Empty,
                                PolicyName = rule.PolicyName ?? rule.SourceScope,
                                Action = rule.Action,
                                RetentionDays = days,
                                ExcludeFromGoBdArchive = rule.ExcludeFromGoBdArchive,
                                PurgeOnlyFunctionalMailbox = rule.PurgeOnlyFunctionalMailbox,
                                Status = RetentionDispositionStatus.Pending,
                                CreatedAtUtc = asOf,
                                CreatedBy = report.TriggeredBy,
                            };
                            disposition[batchKey] = batch;
                        }

                        // Subject and sender are cut to 160 characters for the stored item.
                        batch.Items.Add(new RetentionDispositionItem
                        {
                            MessageId = meta.Id,
                            PrincipalId = principal.Id,
                            PrincipalName = principal.Name,
                            MailboxId = meta.MailboxId,
                            FolderPath = folderPath,
                            Subject = Truncate(meta.Subject, 160),
                            FromAddress = Truncate(meta.FromAddress, 160),
                            InternalDateUtc = meta.InternalDateUtc,
                            SizeBytes = meta.SizeBytes,
                            BlobSha256Hex = meta.BlobSha256Hex,
                            Action = rule.Action,
                        });
                        // ItemCount and TotalBytes are kept in step with each added item.
                        batch.ItemCount = batch.Items.Count;
                        batch.TotalBytes += meta.SizeBytes;
                        // Marking the ID stops a later folder in this run from staging the same
                        // message again.
                        pendingMessageIds.Add(meta.Id);
                        report.PendingDispositionCount++;
                        AddSample(report, sampleCap, meta, principal, folderPath, rule, "PendingDisposition", "Awaiting admin disposition approval.");
                        continue;
                    }

                    // Outcome strings from ExecuteSingleItemAsync select the report counters
                    // below; any string not listed falls to the default case.
                    var outcomeResult = await ExecuteSingleItemAsync(ctx, meta, rule.ToSyntheticRule(principal.TenantId), asOf, ct).ConfigureAwait(false);
                    switch (outcomeResult.Outcome)
                    {
                        case "Archived":
                            report.MoveToArchiveCount++;
                            break;
                        case "SoftDeleted":
                            report.SoftDeleteCount++;
                            // Soft and hard deletion both add to ReclaimedBytes; archiving does
                            // not.
                            report.ReclaimedBytes += meta.SizeBytes;
                            break;
                        case "HardPurged":
                            report.HardPurgeCount++;
                            report.ReclaimedBytes += meta.SizeBytes;
                            if (outcomeResult.BlobDeleted)
                                report.BlobsPhysicallyDeleted++;
                            else if (outcomeResult.BlobKeptByRef)
                                report.BlobsKeptByReference++;
                            // One proof line per purged message: the message ID as 32 hex digits,
                            // a colon, then the blob hash.
                            var entry = $"{meta.Id:N}:{meta.BlobSha256Hex}";
                            gdprEntries.Add(entry);
                            // The run-wide list and this per-principal group both receive the same
                            // entry.
                            var proofKey = (principal.TenantId, rule.PolicyId ?? Guid.Empty, principal.Id);
                            if (!proof.TryGetValue(proofKey, out var acc))
                            {
                                acc = new ProofAccumulator();
                                proof[proofKey] = acc;
                            }
                            acc.Entries.Add(entry);
                            // Keeps the first purged message of the group; later purges leave it
                            // unchanged.
                            acc.FirstMessageId ??= meta.Id;
                            acc.Bytes += meta.SizeBytes;
                            if (outcomeResult.BlobDeleted)
                                acc.BlobsDeleted++;
                            break;
                        case "BlockedByLegalHold":
                            report.BlockedByLegalHold++;
                            break;
                        case "BlockedByWormRetention":
                            report.BlockedByWormRetention++;
                            break;
                        case "SkippedArchiveMailbox":
                            report.SkippedArchiveMailbox++;
                            break;
                        // Any outcome other than those above counts as skipped, protected or
                        // error.
                        default:
                            report.SkippedProtectedOrError++;
                            break;
                    }

                    // Every executed message is sampled, including blocked and skipped outcomes.
                    AddSample(report, sampleCap, meta, principal, folderPath, rule, outcomeResult.Outcome, outcomeResult.Reason);
                }
            }
        }

        // Persist run record, disposition batches, and GoBD proof
        report.CompletedAtUtc = _time.GetUtcNow();
        // The run-wide proof hash is computed only when at least one message was hard-purged, over
        // entries in processing order.
        if (gdprEntries.Count > 0)
            report.GdprProofHashSha256 = ComputeGdprProofHash(gdprEntries);

        if (!dryRun)
        {
            // Batches that received no items are not saved.
            var newBatches = disposition.Values.Where(b => b.Items.Count > 0).ToList();
            report.CreatedDispositionBatchIds = newBatches.Select(b => b.Id).ToList();
            var runRec = new RetentionRunRecord
            {
                RunId = report.RunId,
                TenantId = request.TenantId,
                PolicyId = request.PolicyId,
                TriggeredBy = report.TriggeredBy,
                StartedAtUtc = report.StartedAtUtc,
                CompletedAtUtc = report.CompletedAtUtc,
                EvaluatedAsOfUtc = report.EvaluatedAsOfUtc,
                MailboxesEvaluated = report.MailboxesEvaluated,
                MessagesEvaluated = report.MessagesEvaluated,
                MoveToArchiveCount = report.MoveToArchiveCount,
                SoftDeleteCount = report.SoftDeleteCount,
                HardPurgeCount = report.HardPurgeCount,
                PendingDispositionCount = report.PendingDispositionCount,
                BlockedByLegalHold = report.BlockedByLegalHold,
                BlockedByWormRetention = report.BlockedByWormRetention,
                SkippedArchiveMailbox = report.SkippedArchiveMailbox,
                SkippedProtectedOrError = report.SkippedProtectedOrError,
                BlobsPhysicallyDeleted = report.BlobsPhysicallyDeleted,
                BlobsKeptByReference = report.BlobsKeptByReference,
                ReclaimedBytes = report.ReclaimedBytes,
                CreatedDispositionBatchIds = report.CreatedDispositionBatchIds.ToList(),
                GdprProofHashSha256 = report.GdprProofHashSha256,
            };

            // Adding batches, trimming dispositions and appending run history happen in one state
            // update.
            await _state.UpdateAsync(s =>
            {
                s.Dispositions ??= new List<RetentionDispositionBatch>();
                s.Dispositions.AddRange(newBatches);
                TrimDispositions(s);
                AppendRunHistory(s, runRec);
                return s;
            }, ct).ConfigureAwait(false);

            // One proof audit per tenant, policy and principal group, each with its own hash over
            // that group's entries.
            foreach (var kv in proof)
            {
                var (tenant, policy, pid) = kv.Key;
                var acc = kv.Value;
                var proofHash = ComputeGdprProofHash(acc.Entries);
                RecordAudit(report.TriggeredBy, "Retention.GdprHardPurgeProof",
                    target: $"policy:{policy:N}/principal:{pid:N}",
                    remoteIp: remoteIp,
                    detail: $"runId={report.RunId:N}; count={acc.Entries.Count}; bytes={acc.Bytes}; blobsDeleted={acc.BlobsDeleted}; proofSha256={proofHash}; firstMsg={acc.FirstMessageId:N}",
                    tenantId: tenant);
            }

            // A summary audit closes every non-dry run, even when nothing was affected.
            RecordAudit(report.TriggeredBy, "Retention.PolicyRunExecuted",
                target: report.RunId.ToString("D"),
                remoteIp: remoteIp,
                detail: $"evaluated={report.MessagesEvaluated}; archived={report.MoveToArchiveCount}; softDeleted={report.SoftDeleteCount}; hardPurged={report.HardPurgeCount}; pendingDisp={report.PendingDispositionCount}; blockedHold={report.BlockedByLegalHold}; blockedWorm={report.BlockedByWormRetention}; blobsDeleted={report.BlobsPhysicallyDeleted}; bytes={report.ReclaimedBytes}",
                tenantId: request.TenantId);
        }

        // A dry run returns the report with counts and samples only, and nothing saved.
        return report;
    }
}
