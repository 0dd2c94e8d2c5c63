/*
 * Carries one deploy-pipeline restore run from request to result: the request's scope, source,
 * location and mapping are checked, the shared RunGate is taken without waiting, the source is
 * resolved, and then configuration, data and blob checks run in that order. Every step writes into
 * one PipelineRestoreResult; Fail marks it failed and the step methods return false so RunAsync
 * stops and finishes. FinishAsync stores a summary of the run as JSON in the runs directory, which
 * ListRuns reads back. Configuration goes through ConfigBackupService, data through an
 * IDataRestoreRunner and the blob store, and only a run that reaches the end is marked Ok.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Storage;

namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// The deploy pipeline's restore: one call takes a source (package, stored configuration version
/// or data backup), restores the configuration through the configuration backup with the
/// mapping for the new environment, then the data through the data restore runner, checks a
/// sample of the restored blobs and reports what is left to do. One run at a time per server;
/// a dry run changes nothing.
/// </summary>
public sealed class PipelineRestoreService
{
    /// <summary>
    /// Web defaults give camelCase property names; the run records are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IServiceProvider _services;
    private readonly ILogger<PipelineRestoreService> _logger;
    /// <summary>
    /// Holds one JSON record per run, named after its RunId.
    /// </summary>
    private readonly string _runsDir;

    public PipelineRestoreService(IServiceProvider services, IOptions<StorageOptions> storage, ILogger<PipelineRestoreService> logger,
        IHttpClientFactory? http = null)
    {
        _services = services;
        _logger = logger;
        var dataDirectory = Path.GetFullPath(storage.Value.DataDirectory);
        _runsDir = Path.Combine(dataDirectory, "pipeline-restore", "runs");
        // Environment variables are looked up through this delegate; the resolver also gets the
        // data directory and the HTTP client factory.
        Sources = new RestoreSourceResolver(dataDirectory, name => Environment.GetEnvironmentVariable(name)!, http!);
    }

    /// <summary>Shared by restore and live-sync runs: one writing run per server at a time.</summary>
    public SemaphoreSlim RunGate { get; } = new(1, 1);

    public RestoreSourceResolver Sources { get; }

    /// <summary>
    /// "all", "config", "domain:&lt;name&gt;" or "mailbox:&lt;address&gt;"; a blank scope is "all".
    /// </summary>
    public static (string Kind, string? Value, string? Error) ParseScope(string? scope)
    {
        // Examples: " Domain:Example.COM " gives (domain, example.com, null); "mailbox:@x" fails
        // because the @ comes first; "backup" gives kind backup with the scope error. Values are
        // lower-cased, and the first colon splits kind from value.
        var s = (scope ?? string.Empty).Trim();
        if (s.Length == 0 || s.Equals("all", StringComparison.OrdinalIgnoreCase)) return ("all", null, null);
        if (s.Equals("config", StringComparison.OrdinalIgnoreCase)) return ("config", null, null);
        var colon = s.IndexOf(':');
        var kind = colon < 0 ? s.ToLowerInvariant() : s[..colon].Trim().ToLowerInvariant();
        var value = colon < 0 ? string.Empty : s[(colon + 1)..].Trim().ToLowerInvariant();
        // A domain value must contain a dot and no @; a mailbox value needs an @ that is neither
        // its first nor its last character.
        if (kind == "domain")
            return value.Length > 0 && value.Contains('.') && !value.Contains('@')
                ? ("domain", value, null) : ("domain", null, "domain: needs a domain name, e.g. domain:example.com.");
        if (kind == "mailbox")
            return value.IndexOf('@') is > 0 && value.IndexOf('@') < value.Length - 1
                ? ("mailbox", value, null) : ("mailbox", null, "mailbox: needs an address, e.g. mailbox:anna@example.com.");
        return (kind, null, "Scope must be all, config, domain:<name> or mailbox:<address>.");
    }

    /// <summary>The runs of this server, newest first (kept in the data directory).</summary>
    public IReadOnlyList<object> ListRuns()
    {
        // Each entry keeps the file's last write time for ordering; files that cannot be read or
        // parsed are skipped, so one broken record does not hide the rest.
        var list = new List<(DateTime When, object Run)>();
        if (Directory.Exists(_runsDir))
        {
            foreach (var path in Directory.EnumerateFiles(_runsDir, "*.json"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
                    // Clone copies the element out of the document, which is disposed at the end
                    // of this iteration.
                    list.Add((File.GetLastWriteTimeUtc(path), doc.RootElement.Clone()));
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
                {
                }
            }
        }
        return list.OrderByDescending(r => r.When).Select(r => r.Run).ToList();
    }

    public async Task<PipelineRestoreResult> RunAsync(Principal caller, PipelineRestoreRequest req, CancellationToken ct)
    {
        // RunId is the UTC time to the second plus six lowercase hex digits from three random
        // bytes, so two runs started in the same second still get different record files unless
        // the random bytes collide.
        var r = new PipelineRestoreResult
        {
            RunId = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(3)),
            DryRun = req.DryRun,
            Source = PipelineRestoreDisplay.Source(req.Source ?? string.Empty),
        };
        var (kind, value, scopeError) = ParseScope(req.Scope);
        // These early failures return before the gate is taken and without FinishAsync, so they
        // leave no run record.
        if (scopeError is not null) return Fail(r, "INVALID_SCOPE", scopeError);
        // The scope is stored normalised, for example domain:example.com.
        r.Scope = kind is "domain" or "mailbox" ? kind + ":" + value : kind;
        var raw = (req.Source ?? string.Empty).Trim();
        if (raw.Length == 0) return Fail(r, "INVALID_SOURCE", "No source given.");
        // The location policy is checked on the raw source before it is resolved, so a location it
        // rejects is never opened.
        if (RestoreLocationPolicy.CheckUntrusted(raw, RestoreLocationPolicy.ConfiguredSharePaths(_services)) is { } locationError)
            return Fail(r, "LOCATION_NOT_ALLOWED", locationError);

        var (mapping, mappingErrors) = RestoreMapping.Parse(req.Mapping);
        if (mappingErrors.Count > 0)
        {
            r.Issues.AddRange(mappingErrors);
            return Fail(r, "INVALID_MAPPING", "The mapping is not valid: " + string.Join("; ", mappingErrors));
        }

        // A timeout of 0 only tries the gate: a second run fails at once with RUN_IN_PROGRESS
        // instead of queueing, and the finally below releases the gate on every path after this
        // point, exceptions included.
        if (!await RunGate.WaitAsync(0, ct))
            return Fail(r, "RUN_IN_PROGRESS", "Another pipeline restore or live-sync run is in progress on this server.");
        try
        {
            ResolvedRestoreSource resolved;
            try
            {
                // Only the listed exception types become INVALID_SOURCE; any other exception
                // leaves RunAsync once the gate is released.
                resolved = await Sources.ResolveAsync(raw, ct);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException or HttpRequestException or IOException or UnauthorizedAccessException)
            {
                return Fail(r, "INVALID_SOURCE", ex.Message);
            }
            r.SourceKind = resolved.Kind;
            r.Steps.Add(new PipelineRestoreStep("source", "done", $"{resolved.Kind}: {resolved.Display}"));

            // A source counts as holding configuration when it names a stored version or a package
            // file.
            var hasConfig = resolved.ConfigVersionId is not null || resolved.ConfigPackagePath is not null;
            var data = resolved.Data ?? DataRestoreSource.None;
            // A scope that asks for something the source lacks fails here instead of producing a
            // run that does nothing.
            if (kind == "config" && !hasConfig)
                return Fail(r, "NO_CONFIG_PACKAGE", "The source holds no configuration package.");
            if (kind is "domain" or "mailbox" && data.Kind == "none")
                return Fail(r, "NO_DATA_BACKUP", "A domain or mailbox restore needs a data backup as its source.");

            // 1. configuration
            if (hasConfig && kind is "all" or "config")
            {
                // The condition reads kind is (all or config); a configuration failure ends the
                // run before any data is written.
                if (!await RestoreConfigurationAsync(caller, req, resolved, mapping, r, ct)) return await FinishAsync(r);
            }
            else
            {
                r.Steps.Add(new PipelineRestoreStep("config", "skipped", hasConfig ? "Not in this scope." : "The source holds no configuration package."));
            }

            // 2. data
            var restoredBlobs = new List<string>();
            // Data runs for every scope except config; with no data backup the step is recorded as
            // skipped and the run can still succeed.
            if (data.Kind != "none" && kind != "config")
            {
                // A data failure skips the blob checks and the later notes; the result already
                // carries the error from Fail.
                if (!await RestoreDataAsync(req, data, kind, value, r, restoredBlobs, ct)) return await FinishAsync(r);
            }
            else
            {
                r.Data.Status = "skipped";
                r.Data.Detail = data.Kind == "none" ? "The source holds no data backup." : "Not in this scope.";
                r.Steps.Add(new PipelineRestoreStep("data", "skipped", r.Data.Detail));
            }

            // 3. checks and what is left to do
            await CheckBlobsAsync(req, r, restoredBlobs, ct);
            // The DNS and test-mail notes are only advice added to the result; nothing here
            // changes DNS or sends mail.
            if (req.DnsInstructions)
                r.Dns.Add("Point MX (and A/AAAA of the mail host, autodiscover) of every restored domain to this server; 'evribex-cli dns <domain> --bind' prints the records.");
            if (!string.IsNullOrWhiteSpace(req.TestMail))
                r.Warnings.Add($"Send a test mail to {req.TestMail.Trim()} once DNS points to this server.");
            // Ok is set only after the configuration and data steps have passed; the blob check
            // outcome does not change it.
            r.Ok = true;
            // A restart needs a real run, the caller's consent and a result that reports one is
            // required; StopApplication asks the host to shut down, and FinishAsync below still
            // writes the run record.
            if (!req.DryRun && req.Restart && r.RestartRequired)
            {
                r.Restart = true;
                r.Steps.Add(new PipelineRestoreStep("restart", "done", "The server restarts to take the restored state."));
                _services.GetService<IHostApplicationLifetime>()?.StopApplication();
            }
            return await FinishAsync(r);
        }
        finally
        {
            RunGate.Release();
        }
    }

    /// <summary>
    /// Returns false once Fail has recorded the error; true means the configuration was applied or,
    /// on a dry run, planned.
    /// </summary>
    private async Task<bool> RestoreConfigurationAsync(Principal caller, PipelineRestoreRequest req, ResolvedRestoreSource resolved,
        RestoreMapping? mapping, PipelineRestoreResult r, CancellationToken ct)
    {
        var configBackup = _services.GetRequiredService<ConfigBackupService>();
        // An absent or empty mapping means no transform, so the configuration is restored
        // unchanged; WithCredentials is handed to the transform.
        var transform = mapping is null || mapping.IsEmpty ? null : new RestoreMappingTransform(mapping, req.WithCredentials);
        var restoreRequest = new ConfigBackupRestoreRequest(Prune: req.Prune, Passphrase: req.Passphrase, DryRun: req.DryRun, Force: req.Force);
        ConfigBackupRestoreResult result;
        try
        {
            var versionId = resolved.ConfigVersionId;
            if (resolved.ConfigPackagePath is { } packagePath)
            {
                // A dry run reads the package into memory and hands it to RestoreAsync directly,
                // so nothing is imported and no version is stored.
                if (req.DryRun)
                {
                    ConfigBackupService.Package package;
                    await using (var fs = File.OpenRead(packagePath))
                        package = ConfigBackupService.ReadPackage(fs);
                    result = await configBackup.RestoreAsync(caller, null, null!, restoreRequest, "pipeline-restore", package, transform, ct);
                    return AfterConfig(result, transform, r);
                }
                await using var zip = File.OpenRead(packagePath);
                // A real run imports the package first and restores the stored version, so the
                // restore always works from a version id, recorded next in ConfigVersionId.
                versionId = (await configBackup.ImportAsync(caller, null, zip, ct)).Id;
            }
            r.ConfigVersionId = versionId;
            result = await configBackup.RestoreAsync(caller, null, versionId!, restoreRequest, "pipeline-restore", null, transform, ct);
        }
        catch (InvalidDataException ex)
        {
            // Only this exception and FileNotFoundException become failures here; other exceptions
            // pass out of RunAsync.
            Fail(r, "INVALID_PACKAGE", ex.Message);
            return false;
        }
        catch (FileNotFoundException ex)
        {
            Fail(r, "CONFIG_NOT_FOUND", ex.Message);
            return false;
        }
        return AfterConfig(result, transform, r);
    }

    private static bool AfterConfig(ConfigBackupRestoreResult result, RestoreMappingTransform? transform, PipelineRestoreResult r)
    {
        // Changes, issues, warnings, pending files and mapping changes are copied even when the
        // restore failed, so a failed result still shows what the restore reported.
        r.ConfigChanges.AddRange(result.Changes);
        r.Issues.AddRange(result.Issues);
        r.Warnings.AddRange(result.Warnings);
        r.PendingFiles.AddRange(result.PendingFiles);
        r.SafetySnapshotId = result.SafetySnapshotId;
        if (transform is not null) r.Mapping.AddRange(transform.Changes);
        if (!result.Ok)
        {
            r.Steps.Add(new PipelineRestoreStep("config", "failed", result.Error));
            // Codes from the configuration backup are mapped: NOT_FOUND becomes CONFIG_NOT_FOUND,
            // a missing code becomes CONFIG_APPLY_FAILED, and other codes pass through unchanged.
            Fail(r, result.ErrorCode switch
            {
                "NOT_FOUND" => "CONFIG_NOT_FOUND",
                "INVALID_PACKAGE" => "INVALID_PACKAGE",
                null => "CONFIG_APPLY_FAILED",
                var other => other,
            }, result.Error ?? "The configuration could not be restored.");
            return false;
        }
        // A dry run reports the step as planned rather than done.
        r.Steps.Add(new PipelineRestoreStep("config", r.DryRun ? "planned" : "done",
            $"{result.Changes.Count} change(s) in {result.SectionsRestored.Count} section(s)."));
        return true;
    }

    /// <summary>
    /// Runs the data step in three phases: checks, a plan from the runner, then blob copy and unit
    /// restore. Returns false after Fail and true when data was restored, planned or is
    /// unavailable.
    /// </summary>
    private async Task<bool> RestoreDataAsync(PipelineRestoreRequest req, DataRestoreSource data, string kind, string? value,
        PipelineRestoreResult r, List<string> restoredBlobs, CancellationToken ct)
    {
        // Without a registered runner an UnavailableDataRestoreRunner is used in its place.
        var runner = _services.GetService<IDataRestoreRunner>() ?? new UnavailableDataRestoreRunner();
        // An unavailable runner is not a failure: the data step is marked unavailable with a
        // warning and the run goes on, so the configuration restore can still succeed.
        if (runner.UnavailableReason is { } unavailable)
        {
            r.Data.Status = "unavailable";
            r.Data.Detail = unavailable;
            r.Warnings.Add(unavailable);
            r.Steps.Add(new PipelineRestoreStep("data", "skipped", unavailable));
            return true;
        }
        if (runner.UnsupportedScopeReason(kind) is { } unsupported)
        {
            Fail(r, "DATA_BACKUP_UNUSABLE", unsupported);
            return false;
        }
        // Data restore copies mail and files: a Business licence is required, as for live sync.
        if (_services.GetService<LicenseFeatureGate>() is { } gate && !(await gate.GetStateAsync(ct)).BusinessFeaturesAvailable)
        {
            // The licence is checked only when a LicenseFeatureGate is registered.
            Fail(r, "LICENSE_REQUIRED", "Restoring data from a data backup needs a Business licence.");
            return false;
        }

        // The domain and mailbox fields are filled only for their own scope; replacing existing
        // data is allowed when Force or FirstStart is set.
        var request = new DataRestoreRequest(data, kind,
            kind == "domain" ? value ?? string.Empty : string.Empty,
            kind == "mailbox" ? value ?? string.Empty : string.Empty,
            req.DataVersion ?? string.Empty, req.Passphrase ?? string.Empty,
            ReplaceAllowed: req.Force || req.FirstStart, Force: req.Force, AllowUnsigned: req.AllowUnsigned);
        DataRestorePlan plan;
        try
        {
            // Only the exception types listed below count as an unusable backup; other exceptions
            // propagate.
            plan = await runner.PlanAsync(request, ct);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or NotSupportedException
                                       or UnauthorizedAccessException or CryptographicException
                                       or DataBackup.DataBackupRestoreException)
        {
            Fail(r, "DATA_BACKUP_UNUSABLE", ex.Message);
            return false;
        }
        r.Data.VersionId = plan.VersionId;
        r.Data.BlobsTotal = plan.Blobs.Count;
        r.Data.UnitsTotal = plan.Units.Count;
        r.Warnings.AddRange(plan.Warnings);
        // Plan issues stop the run before any blob or unit is written.
        if (plan.Issues.Count > 0)
        {
            r.Issues.AddRange(plan.Issues);
            Fail(r, "DATA_BACKUP_UNUSABLE", string.Join("; ", plan.Issues));
            return false;
        }
        // A dry run ends after the plan, so only totals are reported and no restored counts.
        if (req.DryRun)
        {
            r.Data.Status = "planned";
            r.Steps.Add(new PipelineRestoreStep("data", "planned", $"{plan.Blobs.Count} blob(s), {plan.Units.Count} unit(s) from {plan.VersionId}."));
            return true;
        }

        try
        {
            var blobs = _services.GetRequiredService<IBlobStore>();
            foreach (var blob in plan.Blobs)
            {
                // Blobs are addressed by SHA-256, so one already in the store is counted as
                // present and not copied again; only copied blobs go into restoredBlobs for the
                // hash check.
                if (await blobs.ExistsAsync(blob.Sha256, ct))
                {
                    r.Data.BlobsPresent++;
                    continue;
                }
                await using var content = await runner.OpenBlobAsync(request, blob, ct);
                await blobs.PutAsync(content, null, ct);
                r.Data.BlobsRestored++;
                restoredBlobs.Add(blob.Sha256);
            }
            foreach (var unit in plan.Units)
            {
                // A null result means the unit was restored; any other value is the reason it was
                // skipped and is reported as a warning.
                var skipped = await runner.RestoreUnitAsync(request, unit, ct);
                if (skipped is null) r.Data.UnitsDone++;
                else
                {
                    r.Data.UnitsSkipped++;
                    r.Warnings.Add($"{unit.Description}: {skipped}");
                }
                // A database unit sets the data restart flag whether it was restored or skipped.
                if (unit.Kind == "database") r.DataRestartRequired = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and propagates; any other error fails the
            // data step, keeping the DATABASE_IN_USE code when the restore exception carries it.
            // Nothing here undoes blobs or units restored before the error.
            _logger.LogError(ex, "Pipeline restore {RunId}: data restore failed", r.RunId);
            r.Data.Status = "failed";
            r.Data.Detail = ex.Message;
            Fail(r, ex is DataBackup.DataBackupRestoreException dre && dre.Code == "DATABASE_IN_USE" ? "DATABASE_IN_USE" : "RESTORE_FAILED", ex.Message);
            return false;
        }
        r.Data.Status = "done";
        r.Steps.Add(new PipelineRestoreStep("data", "done",
            $"{r.Data.BlobsRestored} blob(s) restored, {r.Data.BlobsPresent} present; {r.Data.UnitsDone} unit(s) done, {r.Data.UnitsSkipped} skipped."));
        return true;
    }

    /// <summary>Reads back a sample of the restored blobs and compares their hashes.</summary>
    private async Task CheckBlobsAsync(PipelineRestoreRequest req, PipelineRestoreResult r, IReadOnlyList<string> restoredBlobs,
        CancellationToken ct)
    {
        // Runs only after a real data step that finished, and only with a positive HashSample.
        if (req.DryRun || req.HashSample <= 0 || r.Data.Status != "done") return;
        var blobs = _services.GetService<IBlobStore>();
        if (blobs is null || restoredBlobs.Count == 0) return;
        // An even spread over the restored blobs, at most HashSample of them.
        var step = Math.Max(1, restoredBlobs.Count / req.HashSample);
        // Example: 10 restored blobs and HashSample 3 give step 3 and indexes 0, 3, 6 and 9, of
        // which the first three are read; with 2 blobs and HashSample 5 the step is 1 and both are
        // read.
        var sample = restoredBlobs.Where((_, i) => i % step == 0).Take(req.HashSample).ToList();
        int ok = 0, bad = 0;
        foreach (var sha in sample)
        {
            await using var s = await blobs.OpenReadAsync(sha, ct);
            // Each sampled blob is hashed from the store and compared, ignoring case, with the
            // hash it is stored under; a mismatch marks the check failed but leaves Ok unchanged.
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct));
            if (string.Equals(hash, sha, StringComparison.OrdinalIgnoreCase)) ok++;
            else bad++;
        }
        r.Checks.Add(new PipelineRestoreCheck("blob-hashes", bad == 0 ? "ok" : "failed", $"{ok} of {sample.Count} sampled blob(s) match their hash."));
    }

    /// <summary>
    /// Writes a summary of the result, without the step list, to RunId.json and returns the result
    /// unchanged; a write failure is only logged, so the caller still gets the result.
    /// </summary>
    private async Task<PipelineRestoreResult> FinishAsync(PipelineRestoreResult r)
    {
        try
        {
            Directory.CreateDirectory(_runsDir);
            await File.WriteAllTextAsync(Path.Combine(_runsDir, r.RunId + ".json"), JsonSerializer.Serialize(new
            {
                r.RunId, r.Ok, r.DryRun, r.Source, r.Scope, r.SourceKind, r.ConfigVersionId, r.ErrorCode, r.Error,
                data = r.Data, r.RestartRequired, finishedUtc = DateTimeOffset.UtcNow,
            }, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Pipeline restore {RunId}: run record not written: {Error}", r.RunId, ex.Message);
        }
        return r;
    }

    /// <summary>
    /// Returns the same result so callers can return it directly; a later Fail overwrites the code
    /// and message of an earlier one.
    /// </summary>
    private static PipelineRestoreResult Fail(PipelineRestoreResult r, string code, string message)
    {
        r.Ok = false;
        r.ErrorCode = code;
        r.Error = message;
        return r;
    }
}
