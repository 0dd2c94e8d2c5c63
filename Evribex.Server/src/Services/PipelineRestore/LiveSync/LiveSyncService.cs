/*
 * Keeps a copy of data from a backup source up to date, one sync per source-and-scope pair, with
 * each sync's progress held as a State in a cluster-wide JSON state store under an id hashed from
 * source and scope. RunAsync and CutoverAsync both start with PrepareAsync, which checks and
 * resolves the request. Each then takes the server's shared restore run gate and the cluster
 * leader lock, reloads the state and hands the work to DeltaRunAsync. The cut-over keeps a fixed
 * order: record the request, require a frozen source, require a backup taken at or after the
 * freeze, then run up to two reconcile runs before closing the sync. The remaining helpers order
 * change-column values, filter state-file paths under the data directory, and fill progress and
 * audit details.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage;

namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>
/// Continuous delta sync for the pipeline restore: a backup source is polled for new versions and only
/// the not-yet-applied part is taken over. The last run is the planned cut-over: freeze the old server,
/// take a final backup and let a delta run take it over.
/// </summary>
public sealed partial class LiveSyncService
{
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reads), indented, nulls left out; the store
    /// and the copy round trips in LoadAsync and SaveAsync both use these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public static readonly IReadOnlyList<string> ChangeColumns =
        ["updated_at_utc", "modified_at_utc", "updated_utc", "modified_utc", "last_modified_utc", "updated_at"];

    public const int BatchRows = 500;
    /// <summary>
    /// 48L &lt;&lt; 20 = 48 × 1,048,576 = 50,331,648 bytes; settable per instance.
    /// </summary>
    public long SortMemoryBytes { get; set; } = 48L << 20;
    /// <summary>
    /// RunAsync and CutoverAsync both pass this fixed id, so a delta run and a cut-over on
    /// different nodes compete for the same cluster lock.
    /// </summary>
    public const long LeaderLockId = 8_555_202_686L;

    private readonly IServiceProvider _services;
    private readonly ILogger<LiveSyncService> _logger;
    private readonly string _dataDirectory;
    private readonly string _dir;
    private readonly IClusterCoordinator _cluster;
    private readonly ClusterJsonStateStore<Book> _store;
    /// <summary>
    /// Resolved on each access, so live sync shares the semaphore PipelineRestoreService exposes as
    /// RunGate, and a live-sync run and a pipeline restore exclude each other.
    /// </summary>
    private SemaphoreSlim _gate => _services.GetRequiredService<PipelineRestoreService>().RunGate;

    public LiveSyncService(IServiceProvider services, IOptions<StorageOptions> storage, ILogger<LiveSyncService> logger)
    {
        _services = services; _logger = logger;
        // Made absolute so the prefix check in SafeDataPath compares full paths.
        _dataDirectory = Path.GetFullPath(storage.Value.DataDirectory);
        _dir = Path.Combine(_dataDirectory, "pipeline-restore", "live-sync");
        // With no coordinator registered, a single-node coordinator is used.
        _cluster = services.GetService<IClusterCoordinator>() ?? new SingleNodeClusterCoordinator();
        _store = new ClusterJsonStateStore<Book>(Path.Combine(_dataDirectory, "pipeline-restore", "live-sync.json"), "pipeline-restore:live-sync:v1", "live-sync", _cluster, logger, Json);
    }

    public static string SyncIdFor(string source, string scope)
    {
        // The source is trimmed and keeps its case; the scope is trimmed and lower-cased. The
        // newline separators keep source "ab" with scope "c" apart from source "a" with scope
        // "bc".
        var key = "live-sync\n" + source.Trim() + "\n" + scope.Trim().ToLowerInvariant();
        // Only the first 8 bytes of the SHA-256 hash are kept, giving a 16-character lowercase hex
        // id.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))[..8]);
    }

    private string WorkDirectory(string id) => Path.Combine(_dir, id + ".work");

    /// <summary>
    /// The JSON round trip returns a detached copy, so the caller can change it without touching
    /// the store's Current until SaveAsync writes it back. Returns null when the id is unknown.
    /// </summary>
    private async Task<State?> LoadAsync(string id, CancellationToken ct)
    {
        await _store.RefreshAsync(ct);
        return _store.Current.Syncs.TryGetValue(id, out var s)
            ? JsonSerializer.Deserialize<State>(JsonSerializer.Serialize(s, Json), Json)
            : null;
    }

    private async Task SaveAsync(State s)
    {
        // ListAsync sorts by this stamp.
        s.UpdatedUtc = DateTimeOffset.UtcNow;
        var json = JsonSerializer.Serialize(s, Json);
        // The state is serialized once here and deserialized inside the delegate, so every call of
        // the update delegate stores a fresh copy. CancellationToken.None means a cancelled
        // request does not cancel the save.
        await _store.UpdateAsync(b => { b.Syncs[s.SyncId] = JsonSerializer.Deserialize<State>(json, Json)!; return b; }, CancellationToken.None);
    }

    /// <summary>All known sync ids on this server, newest update first.</summary>
    public async Task<IReadOnlyList<object>> ListAsync(CancellationToken ct)
    {
        await _store.RefreshAsync(ct);
        // Flat projection for listing; the Pending progress is reduced to its VersionId.
        return _store.Current.Syncs.Values.OrderByDescending(s => s.UpdatedUtc)
            .Select(s => (object)new { s.SyncId, s.Source, s.Scope, s.Phase, s.StartedUtc, s.UpdatedUtc, s.StartedBy, s.BaselineVersionId, s.AppliedVersionId, s.AppliedSnapshotUtc, s.Runs, s.LastRunUtc, s.LastRunSummary, s.LastError, s.BlobsCopied, s.RowsUpserted, s.RowsDeleted, PendingVersionId = s.Pending?.VersionId, s.CutoverRequestedUtc, s.SourceFrozenUtc, s.CutoverCompletedUtc }).ToList();
    }

    /// <summary>
    /// Checks run in a fixed order and fill r as they go (Source, Scope, SyncId, Phase), so a
    /// failure still reports as much as was known. Every failure calls Fail and returns null, and
    /// the caller then returns r as it stands.
    /// </summary>
    private async Task<Context?> PrepareAsync(string sourceText, string? scopeText, string? passphrase, bool allowUnsigned, LiveSyncResult r, CancellationToken ct)
    {
        var raw = sourceText?.Trim() ?? string.Empty;
        r.Source = PipelineRestoreDisplay.Source(raw);
        var parsed = PipelineRestoreService.ParseScope(scopeText);
        var (kind, value, err) = parsed;
        // A config-only scope is refused because live sync copies data.
        if (err is not null || kind == "config")
        {
            Fail(r, "INVALID_SCOPE", err ?? "Live sync copies data: scope must be all, domain:<name> or mailbox:<address>.");
            return null;
        }
        // Example: kind "mailbox" with value "a@b" gives "mailbox:a@b"; kind "all" stays "all".
        r.Scope = kind is "domain" or "mailbox" ? kind + ":" + value : kind;
        if (raw.Length == 0)
        {
            Fail(r, "INVALID_SOURCE", "No source given.");
            return null;
        }
        // The id is taken from the trimmed raw source, not the display form, so the same source
        // and scope always map to the same stored state.
        r.SyncId = SyncIdFor(raw, r.Scope);

        // trusted network locations only
        var locationError = RestoreLocationPolicy.CheckUntrusted(raw, RestoreLocationPolicy.ConfiguredSharePaths(_services));
        if (locationError is not null)
        {
            Fail(r, "LOCATION_NOT_ALLOWED", locationError);
            return null;
        }

        // With no IDeltaSource registered, an UnavailableDeltaSource is used; any non-null
        // UnavailableReason ends the call.
        var source = _services.GetService<IDeltaSource>() ?? new UnavailableDeltaSource();
        if (source.UnavailableReason is { } unavailable)
        {
            Fail(r, "LIVE_SYNC_UNAVAILABLE", unavailable);
            return null;
        }

        // every live-sync call needs the Business licence
        var licenseGate = _services.GetService<LicenseFeatureGate>();
        // With no licence gate registered, the licence check is skipped.
        if (licenseGate is not null)
        {
            var gate = await licenseGate.GetStateAsync(ct);
            if (!gate.BusinessFeaturesAvailable)
            {
                Fail(r, "LICENSE_REQUIRED", "Live sync copies data from a data backup and needs a Business licence.");
                return null;
            }
        }

        ResolvedRestoreSource resolved;
        try
        {
            resolved = await _services.GetRequiredService<PipelineRestoreService>().Sources.ResolveAsync(raw, ct);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Fail(r, "INVALID_SOURCE", ex.Message);
            return null;
        }
        if (resolved.Data.Kind == "none")
        {
            Fail(r, "NO_DATA_BACKUP", "The source holds no data backup (directory with evribex-backup.json or s3://bucket/prefix/).");
            return null;
        }
        // The domain or mailbox value is passed only in the slot that matches the scope kind; the
        // other slot stays null.
        var req = new DeltaRequest(resolved.Data, kind,
            kind == "domain" ? value : null,
            kind == "mailbox" ? value : null,
            passphrase, allowUnsigned);
        // State is null on the first run of a sync; r.Phase then keeps its default.
        var state = await LoadAsync(r.SyncId, ct);
        if (state is not null) r.Phase = state.Phase;
        return new Context(raw, req, source, state);
    }

    /// <summary>
    /// Runs one delta run under the gate and lock. WaitAsync(0) fails at once when the gate is
    /// taken, instead of queueing.
    /// </summary>
    public async Task<LiveSyncResult> RunAsync(Principal caller, LiveSyncRequest req, CancellationToken ct)
    {
        var r = new LiveSyncResult { DryRun = req.DryRun };
        var ctx = await PrepareAsync(req.Source, req.Scope, req.Passphrase, req.AllowUnsigned, r, ct);
        if (ctx is null) return r;
        // one run at a time on this server: the shared restore run gate
        if (!await _gate.WaitAsync(0, ct))
            return Fail(r, "RUN_IN_PROGRESS", "Another live-sync run or pipeline restore is in progress on this server.");
        try
        {
            // one live-sync run at a time across the cluster
            await using var lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct);
            if (lease is null)
                return Fail(r, "RUN_IN_PROGRESS", "Another live-sync run is in progress on another node of the cluster.");

            // The state is reloaded under the lock, because another node may have changed it since
            // PrepareAsync read it.
            var current = await LoadAsync(r.SyncId, ct);
            // A closed sync answers as up to date and starts no delta run.
            if (current?.Phase == "completed")
            {
                r.Ok = true;
                r.UpToDate = true;
                r.Phase = "completed";
                r.VersionId = current.AppliedVersionId;
                r.Steps.Add(new PipelineRestoreStep("cutover", "done", $"The cut-over finished on {current.CutoverCompletedUtc:yyyy-MM-dd HH:mm} UTC; this live sync is closed."));
                return r;
            }
            // The with expression replaces the state PrepareAsync loaded with the fresh copy.
            return await DeltaRunAsync(caller, ctx with { State = current }, req.DryRun, req.Since, req.FullDiff, r, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The planned cut-over: take the final delta run.</summary>
    public async Task<LiveSyncResult> CutoverAsync(Principal caller, LiveSyncCutoverRequest req, CancellationToken ct)
    {
        // A cut-over always writes, so DryRun is always false here.
        var r = new LiveSyncResult { DryRun = false };
        var ctx = await PrepareAsync(req.Source, req.Scope, req.Passphrase, req.AllowUnsigned, r, ct);
        if (ctx is null) return r;
        // a cut-over is a writing call: one at a time per server like every other run
        if (!await _gate.WaitAsync(TimeSpan.FromSeconds(40), ct))
            return Fail(r, "RUN_IN_PROGRESS", "A live-sync run or pipeline restore is in progress on this server; try again when it has finished.");
        try
        {
            // one live-sync run at a time across the cluster
            await using var lease = await _cluster.TryAcquireLeaderLockAsync(LeaderLockId, ct);
            if (lease is null)
                return Fail(r, "RUN_IN_PROGRESS", "Another live-sync run is in progress on another node of the cluster; try again when it has finished.");

            var state = await LoadAsync(r.SyncId, ct);
            if (state is null)
                return Fail(r, "NO_LIVE_SYNC", "No live sync from this source and scope yet: run evribex-cli deploy --restore <source> --live-sync first.");
            r.Phase = state.Phase;
            if (state.Phase == "completed")
            {
                r.Ok = true;
                r.UpToDate = true;
                r.VersionId = state.AppliedVersionId;
                r.Steps.Add(new PipelineRestoreStep("cutover", "done", $"The cut-over finished on {state.CutoverCompletedUtc:yyyy-MM-dd HH:mm} UTC; nothing to do."));
                return r;
            }

            // 1. explicit confirmation that the old server is frozen
            state.CutoverRequestedUtc ??= DateTimeOffset.UtcNow;
            state.Phase = r.Phase = "cutover-requested";
            // Without the frozen flag, the phase is saved as cutover-requested and the call fails
            // with the freeze steps as instructions.
            if (!req.SourceFrozen)
            {
                await SaveAsync(state);
                r.Steps.Add(new PipelineRestoreStep("freeze", "manual", "Freeze the old server, then call the cut-over again with the source frozen."));
                r.Instructions.AddRange(FreezeInstructions(ctx.RawSource, r.Scope));
                return Fail(r, "SOURCE_NOT_FROZEN", "The old server must be frozen before the cut-over (see instructions).");
            }
            // The freeze time is stored once; later calls keep the first value even if they pass a
            // different FrozenAtUtc. Example: 10:00 at +02:00 is stored as 08:00 UTC.
            var frozenAt = state.SourceFrozenUtc ??= (req.FrozenAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
            await SaveAsync(state);
            r.Steps.Add(new PipelineRestoreStep("freeze", "done", $"Old server frozen since {state.SourceFrozenUtc:yyyy-MM-dd HH:mm:ss} UTC (confirmed by {caller.Name})."));

            // 2. a final backup of the old server taken after the freeze
            var versions = await ctx.Source.ListVersionsAsync(ctx.Request, ct);
            // The last listed version is taken as the newest.
            var newest = versions.Count > 0 ? versions[^1] : null;
            // A snapshot taken exactly at the freeze time counts as after it. Example: frozen at
            // 08:00:00 with the newest snapshot at 07:59 means the call waits.
            if (newest is null || newest.SnapshotUtc < frozenAt)
            {
                FillRemaining(r, state, versions);
                r.Steps.Add(new PipelineRestoreStep("final-backup", "waiting", newest is null ? "No backup version yet." : $"Newest backup {newest.Id} was taken before the freeze."));
                r.Instructions.Add("Run a final data backup on the old server now: evribex-cli backup run --full (or Admin > Protect > Data backup > Run now).");
                r.Instructions.Add("Then repeat the cut-over call; evribex-cli deploy --cutover --source-frozen waits for the backup by itself.");
                return Fail(r, "WAITING_FOR_FINAL_BACKUP", "Waiting for a data backup of the old server taken after the freeze.");
            }
            r.Steps.Add(new PipelineRestoreStep("final-backup", "done", $"{newest.Id} (snapshot {newest.SnapshotUtc:yyyy-MM-dd HH:mm:ss} UTC) is newer than the freeze."));

            // 3. take it over: up to two delta runs until the final backup is applied
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await DeltaRunAsync(caller, ctx with { State = state }, false, null, true, r, ct, reconcile: true);
                if (!r.Ok) return r;
                // The state is reloaded from the store after each run, not read from the local
                // copy; the ! assumes the sync's state still exists.
                state = (await LoadAsync(r.SyncId, ct))!;
                if (state.AppliedVersionId == newest.Id) break;
            }
            // Even after a match, leftover Pending progress blocks completion.
            if (state.Pending is not null || state.AppliedVersionId != newest.Id)
                return Fail(r, "CUTOVER_INCOMPLETE", "The final delta run did not reach the final backup; run the cut-over again.");
            state.Phase = r.Phase = "completed";
            state.CutoverCompletedUtc = DateTimeOffset.UtcNow;
            await SaveAsync(state);
            FillRemaining(r, state, versions);
            r.RestartRecommended = true;
            r.Steps.Add(new PipelineRestoreStep("cutover", "done", $"This server now holds the final state of the old server ({newest.Id}); the live sync is closed."));
            r.Instructions.Add("Restart this server once so every cache and service reads the synchronised data.");
            r.Instructions.Add("Switch DNS: point MX (and A/AAAA of the mail host, autodiscover) to this server; 'evribex-cli dns <domain> --bind' prints the records.");
            r.Instructions.Add("Keep the old server frozen until DNS has propagated (TTL), then decommission it; mail that still arrives there is not synchronised any more.");
            Audit(caller, "Deploy.LiveSync.Cutover", r);
            return r;
        }
        finally { _gate.Release(); }
    }

    /// <summary>What to do on the old server before the cut-over call (evribex has no maintenance switch yet).</summary>
    public static IEnumerable<string> FreezeInstructions(string source, string scope)
    {
        yield return "evribex has no read-only or maintenance switch yet, so the old server is frozen by hand:";
        yield return "1. Block inbound mail and client access on the old server at its firewall or load balancer (SMTP 25/465/587, IMAP 143/993, POP3 110/995, HTTPS 443 for webmail, ActiveSync, EWS, CalDAV/CardDAV). Keep the service itself running: it writes the final backup.";
        yield return "2. Senders queue mail for days and retry; lower the MX TTL beforehand so they reach this server soon after the switch.";
        yield return "3. Run a final data backup on the old server: evribex-cli backup run --full (or Admin > Protect > Data backup > Run now).";
        yield return $"4. Confirm the freeze: evribex-cli deploy --restore {source} --scope {scope} --cutover --source-frozen (REST: POST /api/v1/deploy/live-sync/cutover with sourceFrozen true).";
    }

    /// <summary>
    /// Deletes the directory and everything under it. IO and access errors are ignored; any other
    /// exception propagates.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Orders two change values: missing/null first, numbers numerically, timestamps by time, everything else ordinally.</summary>
    public static int CompareChange(JsonElement a, JsonElement b)
    {
        // Undefined covers a value that is missing altogether, which therefore sorts like null.
        var aNull = a.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        var bNull = b.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
        if (aNull || bNull)
        {
            if (aNull != bNull) return aNull ? -1 : 1;
            return 0;
        }
        // Two numbers compare by value: 9 comes before 10, whereas as strings "10" would come
        // before "9".
        if (a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)
            return a.GetDecimal().CompareTo(b.GetDecimal());
        // Strings are compared by their content, and any other kind by its raw JSON text.
        var left = a.ValueKind == JsonValueKind.String ? a.GetString() : a.GetRawText();
        var right = b.ValueKind == JsonValueKind.String ? b.GetString() : b.GetRawText();
        // Both values must parse as times; a value with no offset is read as UTC. If either fails
        // to parse, the ordinal comparison below decides.
        if (DateTimeOffset.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var leftTime)
            && DateTimeOffset.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var rightTime))
            return leftTime.CompareTo(rightTime);
        return string.CompareOrdinal(left, right);
    }

    /// <summary>True for a state file name directly in the data directory or below <c>secureshare/</c>.</summary>
    public static bool IsAllowedStateFile(string relative)
    {
        // Examples: "x.json" and "secureshare/x.json" pass; "a/x.json", "a/b/x.json", ".x.json"
        // and "secureshare/" fail.
        if (string.IsNullOrWhiteSpace(relative)) return false;
        var parts = relative.Replace('\\', '/').Split('/');
        if (parts.Length > 2 || parts.Length == 2 && !parts[0].Equals("secureshare", StringComparison.OrdinalIgnoreCase)) return false;
        var name = parts[^1];
        // Six characters at minimum means at least one character before ".json".
        if (name.Length < 6 || name.Length > 128 || name[0] == '.' || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
        if (!name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') || name.Contains("..", StringComparison.Ordinal)) return false;
        // Any name containing "keyring", in any case, is refused.
        return !name.Contains("keyring", StringComparison.OrdinalIgnoreCase);
    }

    private string? SafeDataPath(string relative)
    {
        if (!IsAllowedStateFile(relative)) return null;
        // The resolved path must still lie under the data directory. The added separator stops a
        // sibling such as "data2" from matching "data", and the comparison ignores case.
        var full = Path.GetFullPath(Path.Combine(_dataDirectory, relative.Replace('\\', '/')));
        if (!full.StartsWith(_dataDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>
    /// Fills r.Remaining with how far the applied version trails the newest listed one.
    /// </summary>
    private static void FillRemaining(LiveSyncResult r, State state, IReadOnlyList<DeltaVersion> versions)
    {
        var newest = versions.Count > 0 ? versions[^1] : null;
        var applied = versions.FirstOrDefault(v => v.Id == state.AppliedVersionId);
        r.Remaining = new LiveSyncRemaining
        {
            AppliedVersionId = state.AppliedVersionId,
            AppliedSnapshotUtc = state.AppliedSnapshotUtc ?? applied?.SnapshotUtc,
            NewestVersionId = newest?.Id,
            NewestSnapshotUtc = newest?.SnapshotUtc,
            VersionsBehind = versions.Count(v => string.CompareOrdinal(v.Id, state.AppliedVersionId) > 0),
            LagSeconds = state.AppliedSnapshotUtc is { } appliedAt ? (long)Math.Max(0d, (DateTimeOffset.UtcNow - appliedAt).TotalSeconds) : null
        };
    }

    private void Audit(Principal caller, string action, LiveSyncResult r)
    {
        // With no audit log service registered, nothing is recorded.
        var audit = _services.GetService<SecurityAuditLogService>();
        if (audit is null) return;
        // A missing base or target version id appears as "-" in the summary.
        audit.Record(caller.Name, action, r.Source, (System.Net.IPAddress?)null,
            $"sync {r.SyncId}, scope {r.Scope}, {(r.Ok ? "ok" : "failed: " + r.ErrorCode)}, {r.BaseVersionId ?? "-"} -> {r.VersionId ?? "-"}, {r.BlobsCopied} blobs, {r.RowsUpserted} rows written, {r.RowsDeleted} deleted");
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Returns r so callers can write return Fail(...) in one step.
    /// </summary>
    private static LiveSyncResult Fail(LiveSyncResult r, string code, string message)
    {
        r.Ok = false;
        r.ErrorCode = code;
        r.Error = message;
        return r;
    }

    /// <summary>
    /// Progress of a delta run that has not finished yet; the cut-over refuses to complete while it
    /// is set, and ListAsync shows its VersionId.
    /// </summary>
    internal sealed class Pending : LiveSyncTableProgress
    {
        public DateTimeOffset StartedUtc { get; set; }
        public bool BlobsDone { get; set; }
        public bool FilesDone { get; set; }
        public string VersionId { get; set; } = string.Empty;
        public string BaseVersionId { get; set; } = string.Empty;
    }

    internal sealed class Book
    {
        /// <summary>
        /// Keyed by sync id, compared ordinally; SyncIdFor produces lowercase hex.
        /// </summary>
        public Dictionary<string, State> Syncs { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Stored per sync. The phases set in this file are "syncing" (default), "cutover-requested"
    /// and "completed".
    /// </summary>
    internal sealed class State
    {
        public string SyncId { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Scope { get; set; } = "all";
        public string Phase { get; set; } = "syncing";
        public DateTimeOffset StartedUtc { get; set; }
        public DateTimeOffset UpdatedUtc { get; set; }
        public string? StartedBy { get; set; }
        public string BaselineVersionId { get; set; } = string.Empty;
        public string AppliedVersionId { get; set; } = string.Empty;
        public DateTimeOffset? AppliedSnapshotUtc { get; set; }
        public int Runs { get; set; }
        public DateTimeOffset? LastRunUtc { get; set; }
        public string? LastRunSummary { get; set; }
        public string? LastError { get; set; }
        public long BlobsCopied { get; set; }
        public long RowsUpserted { get; set; }
        public long RowsDeleted { get; set; }
        public Pending? Pending { get; set; }
        public DateTimeOffset? CutoverRequestedUtc { get; set; }
        public DateTimeOffset? SourceFrozenUtc { get; set; }
        public DateTimeOffset? CutoverCompletedUtc { get; set; }
    }

    /// <summary>
    /// State is null before a sync's first run; callers swap in a fresh copy with a with
    /// expression.
    /// </summary>
    private sealed record Context(string RawSource, DeltaRequest Request, IDeltaSource Source, State? State);
}
