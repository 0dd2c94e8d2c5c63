using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Server.Services.DataBackup;
using Evribex.Storage;

namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// Restore a backup automatically when the server starts fresh, instead of
/// behind the setup wizard's sign-in. For installing onto new hardware an
/// administrator sets EVRIBEX_RESTORE_FROM (the corporate backup target or any
/// restore source) before the first start. The server restores once, then
/// serves the restored configuration; the marker file keeps the restore from
/// repeating.
///
/// The run carries the configuration's own system actor instead of a signed-in
/// session. A failed attempt leaves the marker without an "ok", while the
/// installation is still fresh, so the next start tries again after the
/// problem is fixed.
/// </summary>
public sealed class PipelineRestoreStartupService(
    PipelineRestoreService restore,
    IConfiguration configuration,
    IOptions<StorageOptions> storage,
    IHostApplicationLifetime lifetime,
    ILogger<PipelineRestoreStartupService> logger,
    FirstRunSetupService? firstRun = null
) : BackgroundService
{
    /// <summary>
    /// Indented web-style output keeps the marker readable by an operator inspecting the data
    /// directory; camelCase matches the anonymous objects written to it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public const string FromVariable = "EVRIBEX_RESTORE_FROM";

    /// <summary>
    /// The marker lives under the configured data directory, so a restored installation that keeps
    /// its storage also keeps the record that the restore already ran.
    /// </summary>
    public static string MarkerPath(string dataDirectory) =>
        Path.Combine(dataDirectory, "pipeline-restore", "first-start.json");

    /// <summary>
    /// Names are tried in order and the first non-empty value wins, trimmed. Plain names also fall
    /// back to the process environment directly, so a variable set after configuration was built is
    /// still seen; names with ':' are configuration keys only.
    /// </summary>
    private string? Setting(params string[] names)
    {
        foreach (var name in names)
        {
            var value = configuration[name];
            if (!string.IsNullOrEmpty(value))
                return value.Trim();
            if (!name.Contains(':'))
            {
                var fromEnvironment = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(fromEnvironment))
                    return fromEnvironment.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Only "true" (any case) turns a flag on; any other non-empty value reads as false, and an
    /// absent value yields the fallback. Example: "yes" gives false, an unset name with fallback
    /// true gives true.
    /// </summary>
    private bool Flag(bool fallback, params string[] names)
    {
        var value = Setting(names);
        return value == null
            ? fallback
            : string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Resolve the source before anything else. Without one there is nothing
        // to do and no marker gets written, so the regular wizard start
        // afterwards stays exactly as the operator expects.
        var from = Setting(FromVariable, "Setup:RestoreFrom");
        if (from == null)
            return;

        var marker = MarkerPath(storage.Value.DataDirectory);
        var resume = false;
        DateTimeOffset? markerSetup = null;
        // Three outcomes: an "ok": true marker ends the run, any other readable marker marks a
        // resume candidate, and an unparsable one is treated as if no marker existed.
        if (File.Exists(marker))
        {
            try
            {
                var existing = await File.ReadAllTextAsync(marker, stoppingToken);
                var stored = JsonDocument.Parse(existing).RootElement;
                if (stored.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                    return; // restored once, this start belongs to the restored server
                // Only a failed restore of THIS installation is continued. A failure
                // record from a server that is later re-imaged over the same
                // storage (the installation is marked by its own setup stamp)
                // must not resume against another installation's state.
                resume = true;
                // The stamp is optional; without it, markerSetup stays null and the resume is
                // later refused, because it cannot be matched to this installation.
                if (
                    stored.TryGetProperty("setupCreatedUtc", out var stamp)
                    && stamp.ValueKind == JsonValueKind.String
                    && stamp.TryGetDateTimeOffset(out var stampValue)
                )
                    markerSetup = stampValue;
            }
            catch (JsonException)
            {
                // A corrupted marker counts as no answer, so restoring again
                // is the safe side.
                resume = false;
            }
        }

        // The first-start restore waits for the listeners to be up, so an
        // observer can already poll the runs. Cancelled when the host shuts
        // down before ASP.NET Core finished starting.
        var started = new TaskCompletionSource();
        // ApplicationStarted fires only once the host has started; shutdown first cancels the wait
        // instead, so the restore never runs on a host that never came up.
        using var onStarted = lifetime.ApplicationStarted.Register(() =>
            started.TrySetResult()
        );
        using var onStop = stoppingToken.Register(() =>
            started.TrySetCanceled()
        );
        try
        {
            // Waits for whichever of the two registrations completes the source first; TrySet
            // calls make the loser a no-op.
            await started.Task;
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // Taken after the listeners are up: by now the setup wizard's own start
        // step has decided whether the installation is fresh, and the restore
        // conflict check reads the same state.
        DateTimeOffset? setupCreated = null;
        if (firstRun != null)
        {
            // IsAvailableAsync is awaited before State is read, so the stamp and phase below
            // reflect the freshness decision just made.
            var fresh = await firstRun.IsAvailableAsync(stoppingToken);
            setupCreated = firstRun.State?.CreatedUtc;
            // A resume is kept only when both stamps exist and are equal; a missing stamp on
            // either side starts from scratch.
            if (
                resume
                && !(markerSetup != null && firstRun.State != null && markerSetup == firstRun.State.CreatedUtc)
            )
            {
                logger.LogWarning(
                    "The failed first-start restore in {Marker} belongs to another installation state; it is not continued.",
                    marker
                );
                resume = false; // a fresh server: restore from this source from scratch
            }

            // A fresh start requires the phase "fresh"; a resume of this installation's own
            // failure is allowed past a phase change, but never when IsAvailableAsync reports the
            // setup is no longer available.
            if (!fresh || (!resume && firstRun.State?.Phase != "fresh"))
            {
                logger.LogWarning(
                    resume
                        ? "{Variable} is set and the earlier first-start restore failed, but this installation is no longer fresh (signed in or configured since); it is not continued. Use evribex-cli deploy --restore for an existing server."
                        : "{Variable} is set, but this installation is not fresh (set up or signed in before); nothing is restored. Use evribex-cli deploy --restore for an existing server.",
                    FromVariable
                );
                return;
            }
        }

        string? mapping = null;
        // Mapping comes only from this name; there is no configuration-key alternative, so it
        // cannot be set through appsettings sections.
        var mappingPath = Setting("EVRIBEX_RESTORE_MAPPING");
        if (mappingPath != null)
        {
            // The file is the environment's and not part of the backup: no path
            // sandboxing here, and no content in the log.
            try
            {
                mapping = await File.ReadAllTextAsync(mappingPath, stoppingToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                logger.LogError(
                    "First-start restore: the mapping file {Path} cannot be read ({Message}); nothing restored",
                    mappingPath,
                    ex.Message
                );
                // The failure is recorded with the setup stamp so the next start can recognise it
                // as this installation's and resume once the file is readable.
                await WriteMarkerAsync(
                    marker,
                    new
                    {
                        ok = false,
                        source = PipelineRestoreDisplay.Source(from),
                        errorCode = "MAPPING_UNREADABLE",
                        setupCreatedUtc = setupCreated,
                        finished = DateTimeOffset.UtcNow,
                    },
                    stoppingToken
                );
                return;
            }
        }

        // DryRun is fixed to false and FirstStart to true; credentials are restored unless the
        // flag explicitly says otherwise, while prune and force are opt-in.
        var request = new PipelineRestoreRequest
        {
            Source = from,
            Scope = Setting("EVRIBEX_RESTORE_SCOPE") ?? "all",
            Mapping = mapping,
            DryRun = false,
            Passphrase = Setting(
                "EVRIBEX_RESTORE_PASSPHRASE",
                "EVRIBEX_BACKUP_PASSPHRASE",
                "Setup:RestorePassphrase"
            ),
            DataFrom = Setting("EVRIBEX_RESTORE_DATA_FROM", "Setup:RestoreDataFrom"),
            TestMail = Setting("EVRIBEX_RESTORE_TEST_MAIL"),
            Prune = Flag(false, "EVRIBEX_RESTORE_PRUNE", "Setup:RestorePrune"),
            Force = Flag(false, "EVRIBEX_RESTORE_FORCE"),
            WithCredentials = Flag(true, "EVRIBEX_RESTORE_WITH_CREDENTIALS"),
            FirstStart = true,
        };
        // The source is logged through the display form so a query string on a web location never
        // reaches the log.
        logger.LogWarning(
            "First-start restore from {Source} (scope {Scope}) begins",
            PipelineRestoreDisplay.Source(from),
            request.Scope
        );

        PipelineRestoreResult result;
        try
        {
            // The restore runs as the configuration's system actor, since no signed-in session
            // exists at this point.
            result = await restore.RunAsync(
                ConfigBackupService.SystemActor,
                request,
                stoppingToken
            );
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Interrupted by the shutdown: no "ok" written, the marker stays for the next start.
            return;
        }

        if (result.Ok)
        {
            logger.LogWarning(
                "First-start restore {RunId} finished: config {Config}, data {Data}{Restart}",
                result.RunId,
                result.ConfigVersionId ?? "-",
                result.Data.Status,
                result.RestartRequired
                    ? "; restart the server once so the staged files apply"
                    : string.Empty
            );
        }
        else
        {
            logger.LogError(
                "First-start restore {RunId} failed: {Code} {Error}",
                result.RunId,
                result.ErrorCode,
                result.Error
            );
        }

        var restart = "none";
        // Setup is completed only on success, so a failed run leaves the installation fresh and
        // the next start can retry.
        if (result.Ok && firstRun != null)
        {
            // A successful restore completes the setup; staged files need a
            // restart to apply.
            await firstRun.CompleteAsync(
                "headless restore (" + FromVariable + ")",
                "setup-wizard",
                stoppingToken,
                false
            );
            // restart stays "none" unless a restart was both required and requested through the
            // setup service; its returned text is recorded as given.
            if (result.RestartRequired)
                restart = firstRun.RequestRestart();
        }

        // The marker is written after CompleteAsync, so a crash between the two leaves no "ok" and
        // the next start will not silently skip the restore.
        await WriteMarkerAsync(
            marker,
            new
            {
                ok = result.Ok,
                source = PipelineRestoreDisplay.Source(from),
                scope = result.Scope,
                runId = result.RunId,
                errorCode = result.ErrorCode,
                error = result.Error,
                configVersionId = result.ConfigVersionId,
                restartRequired = result.RestartRequired,
                restart,
                data = result.Data,
                checks = result.Checks,
                setupCreatedUtc = setupCreated,
                finished = DateTimeOffset.UtcNow,
            },
            stoppingToken
        );
    }

    private static async Task WriteMarkerAsync(
        string path,
        object content,
        CancellationToken ct
    )
    {
        // Written to a temporary file and moved over the target, so a reader never sees a
        // half-written marker; an interrupted write leaves the old marker or only the ".tmp".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(content, Json), ct);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
