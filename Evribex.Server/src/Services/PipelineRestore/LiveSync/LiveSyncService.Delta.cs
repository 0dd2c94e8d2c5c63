/*
 * Carries out one delta run of a live sync. It diffs two signed versions the source offers, the
 * applied one and a newer one, and brings this server's blobs, tables and state files up to the
 * newer version. The sync state holds a Pending record (target, base and per-step done flags) that
 * is saved between steps; a later call picks it up and skips finished steps. The applied version
 * moves only after every step succeeds. Failures come back through Fail and the result object
 * rather than as exceptions, except cancellation.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

public sealed partial class LiveSyncService
{
    /// <summary>
    /// One delta run: from the applied (or baseline) version to the newest one the source offers,
    /// or on to the version a broken run left pending. Blobs first, then the tables in foreign-key
    /// order, then the state files; progress is saved after every step so a broken run resumes.
    /// A dry run reports what would change and writes nothing, not even the sync state.
    /// </summary>
    private async Task<LiveSyncResult> DeltaRunAsync(Principal caller, Context ctx, bool dryRun, string? since, bool fullDiff,
        LiveSyncResult r, CancellationToken ct, bool reconcile = false)
    {
        // The dry-run flag is set on the result first so that every early return reports it.
        r.DryRun = dryRun;
        // An empty version list fails before any state is created or touched.
        var versions = await ctx.Source.ListVersionsAsync(ctx.Request, ct);
        if (versions.Count == 0)
            return Fail(r, "NO_DATA_BACKUP", "The source offers no data backup version yet.");

        // The first run needs the version this server was restored from, as its baseline.
        var state = ctx.State;
        // Without stored state the caller must name the restore's version through since; it
        // becomes both baseline and applied version, so the first run diffs from it.
        if (state is null)
        {
            var baseline = NullIfBlank(since);
            if (baseline is null)
                return Fail(r, "NO_BASELINE", "No live sync from this source yet: restore this server from the source first, then start the live sync with the version the restore came from (--since <version>).");
            // The baseline id must be one the source still offers; its snapshot time is copied
            // into the new state.
            var baseVersion = versions.FirstOrDefault(v => v.Id == baseline);
            if (baseVersion is null)
                return Fail(r, "BASELINE_GONE", $"The source no longer offers version {baseline}; restore this server again from a current version.");
            state = new State
            {
                SyncId = r.SyncId, Source = ctx.RawSource, Scope = r.Scope, Phase = "syncing",
                StartedUtc = DateTimeOffset.UtcNow, StartedBy = caller.Name,
                BaselineVersionId = baseline, AppliedVersionId = baseline, AppliedSnapshotUtc = baseVersion.SnapshotUtc,
            };
        }
        r.Phase = state.Phase;

        // A full diff drops the progress of a broken run and computes everything again.
        if (fullDiff && state.Pending is not null)
        {
            // The work directory is removed along with the pending record, so no partial step
            // output from the broken run is reused.
            state.Pending = null;
            TryDeleteDirectory(WorkDirectory(state.SyncId));
        }
        var pending = state.Pending;
        if (pending is not null && versions.All(v => v.Id != pending.VersionId))
        {
            // The pending version was pruned at the source: start over towards the newest one.
            r.Warnings.Add($"Version {pending.VersionId} of the interrupted run is gone at the source; the run starts over.");
            pending = state.Pending = null;
            TryDeleteDirectory(WorkDirectory(state.SyncId));
        }
        // A resumed run keeps the base it started from rather than the applied version, so it
        // diffs the same pair of versions as before.
        var baseId = pending?.BaseVersionId ?? state.AppliedVersionId;
        // If the base has been pruned at the source, no diff is possible and only a fresh restore
        // helps.
        if (versions.All(v => v.Id != baseId))
        {
            FillRemaining(r, state, versions);
            return Fail(r, "BASELINE_GONE", $"The source no longer offers version {baseId}, the last one applied here; restore this server again from a current version.");
        }
        // A resumed run keeps its target even if newer versions appeared; otherwise the last entry
        // of the version list is the target.
        var target = pending is not null ? versions.First(v => v.Id == pending.VersionId) : versions[^1];
        r.BaseVersionId = baseId;
        r.VersionId = target.Id;
        // Being level with the newest version ends the run as up to date unless reconcile is set,
        // which forces a full comparison at the same version.
        if (pending is null && target.Id == baseId && !reconcile)
        {
            r.Ok = true;
            r.UpToDate = true;
            FillRemaining(r, state, versions);
            r.Steps.Add(new PipelineRestoreStep("delta", "done", $"Up to date with {target.Id}."));
            return r;
        }

        DeltaVersionContent baseContent, newContent;
        try
        {
            // Both versions are opened before anything is written, so a signature failure on
            // either one ends the run with its own code and no changes.
            baseContent = await ctx.Source.OpenVersionAsync(ctx.Request, baseId, ct);
            newContent = await ctx.Source.OpenVersionAsync(ctx.Request, target.Id, ct);
        }
        catch (DeltaSignatureException ex)
        {
            return Fail(r, ex.Code, ex.Message);
        }
        r.SigningKeyId = newContent.SigningKeyId;
        r.Unsigned = newContent.Unsigned;
        if (newContent.Unsigned)
            r.Warnings.Add($"Version {target.Id} is applied without a valid signature (allowed by the caller).");

        // A new pending record carries ReconcileAll only when reconciling; a resumed one keeps its
        // flags and counts as Resumed.
        if (pending is null)
        {
            pending = new Pending { StartedUtc = DateTimeOffset.UtcNow, VersionId = target.Id, BaseVersionId = baseId };
            if (reconcile) pending.ReconcileAll = true;
        }
        else
        {
            r.Resumed = true;
        }
        // The pending record is saved before the first step, so an interruption from here on
        // leaves a resumable run; a dry run saves nothing.
        if (!dryRun)
        {
            state.Pending = pending;
            await SaveAsync(state);
        }

        try
        {
            // 1. blobs the new version refers to and this server lacks
            if (!pending.BlobsDone)
            {
                var blobs = _services.GetRequiredService<IBlobStore>();
                await foreach (var blob in ctx.Source.ReadBlobsAsync(ctx.Request, target.Id, ct))
                {
                    // Blobs are looked up by their SHA-256, so one already present is counted and
                    // never copied again.
                    if (await blobs.ExistsAsync(blob.Sha256, ct))
                    {
                        r.BlobsPresent++;
                        continue;
                    }
                    r.BlobsNew++;
                    if (dryRun) continue;
                    await using var content = await ctx.Source.OpenBlobAsync(ctx.Request, blob, ct);
                    await blobs.PutAsync(content, null, ct);
                    r.BlobsCopied++;
                }
                // After a resume with BlobsDone set, this step is skipped and the blob counters
                // stay zero for this run.
                pending.BlobsDone = true;
                if (!dryRun) await SaveAsync(state);
            }
            r.Steps.Add(new PipelineRestoreStep("blobs", dryRun ? "planned" : "done",
                $"{r.BlobsNew} new, {r.BlobsCopied} copied, {r.BlobsPresent} already here."));

            // 2. tables
            var writer = _services.GetRequiredService<IDeltaTableWriter>();
            var applier = new LiveSyncTableApplier(ctx.Source, writer);
            var options = new LiveSyncTableOptions
            {
                ScopeKind = ctx.Request.ScopeKind, DryRun = dryRun, FullDiff = fullDiff || reconcile,
                WorkDirectory = WorkDirectory(state.SyncId), SortMemoryBytes = SortMemoryBytes,
            };
            // The applier calls back at its progress points, and each callback saves the state
            // outside a dry run, so finished tables survive an interruption.
            await applier.ApplyAsync(ctx.Request, baseId, target.Id, baseContent, newContent, pending, options, r,
                async _ => { if (!dryRun) await SaveAsync(state); }, ct);
            // The applier reports failure through r; returning here keeps Pending in the state so
            // the next run resumes.
            if (!r.Ok && r.ErrorCode is not null) return r;
            r.Steps.Add(new PipelineRestoreStep("tables", dryRun ? "planned" : "done",
                $"{r.Tables.Count} table(s), {r.RowsUpserted} row(s) written, {r.RowsDeleted} deleted, {r.TablesUnchanged} unchanged."));

            // 3. state files (whole-server scope only)
            if (!pending.FilesDone && ctx.Request.ScopeKind == "all")
            {
                // Files are compared by path, ignoring case, and by content hash; unchanged files
                // are skipped.
                var before = baseContent.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
                foreach (var file in newContent.Files)
                {
                    if (before.TryGetValue(file.Path, out var old) && old.ContentHash == file.ContentHash) continue;
                    var path = SafeDataPath(file.Path);
                    // Paths for which SafeDataPath yields null are skipped and not counted.
                    if (path is null) continue;
                    r.FilesChanged++;
                    if (dryRun) continue;
                    // The copy goes to a temporary file next to the target and then replaces it in
                    // one move, so an interrupted copy never leaves a half-written state file.
                    var temp = path + ".live-sync.tmp";
                    await using (var source = await ctx.Source.OpenFileAsync(ctx.Request, target.Id, file.Path, ct))
                    await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                        await source.CopyToAsync(output, ct);
                    File.Move(temp, path, overwrite: true);
                }
                pending.FilesDone = true;
                // Changed state files set RestartRecommended on the result.
                if (r.FilesChanged > 0) r.RestartRecommended = true;
            }

            // A dry run returns before the state is touched, so the applied version and totals
            // stay as they were.
            if (dryRun)
            {
                r.Ok = true;
                FillRemaining(r, state, versions);
                return r;
            }

            // The run is committed only here: the applied version advances, Pending is cleared and
            // the totals grow by this run's counts.
            state.AppliedVersionId = target.Id;
            state.AppliedSnapshotUtc = target.SnapshotUtc;
            state.Pending = null;
            state.Runs++;
            state.LastRunUtc = DateTimeOffset.UtcNow;
            state.LastError = null;
            state.BlobsCopied += r.BlobsCopied;
            state.RowsUpserted += r.RowsUpserted;
            state.RowsDeleted += r.RowsDeleted;
            state.LastRunSummary = $"{baseId} -> {target.Id}: {r.BlobsCopied} blobs, {r.RowsUpserted} rows written, {r.RowsDeleted} deleted, {r.FilesChanged} files";
            await SaveAsync(state);
            // The work directory is deleted only after the committed state has been saved.
            TryDeleteDirectory(WorkDirectory(state.SyncId));
            r.Ok = true;
            r.ErrorCode = null;
            r.Error = null;
            FillRemaining(r, state, versions);
            Audit(caller, "Deploy.LiveSync.Run", r);
            return r;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Live sync {SyncId} failed on {Version}", state.SyncId, target.Id);
            if (!dryRun)
            {
                state.LastError = ex.Message;
                state.LastRunUtc = DateTimeOffset.UtcNow;
                await SaveAsync(state);
            }
            FillRemaining(r, state, versions);
            return Fail(r, ex is DeltaSignatureException sig ? sig.Code : "LIVE_SYNC_FAILED", ex.Message);
        }
    }
}
