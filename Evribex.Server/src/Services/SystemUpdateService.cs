/*
 * Checks a portal for a newer release and, where the program runs from its own folder, downloads,
 * verifies and installs it over itself, then stops the host. SystemUpdateService fetches a signed
 * manifest envelope, checks its Ed25519 signature, picks the file for the running runtime
 * identifier and caches the resulting status snapshot for one check interval. The saved
 * automatic-update preferences are merged into every snapshot it returns. TriggerSelfUpdateAsync
 * always forces a fresh check, then refuses unless the release is newer, the deployment updates in
 * place, the signature rules pass and a file exists for this runtime.
 * SystemAutoUpdateHostedService polls on the same interval and calls TriggerSelfUpdateAsync when
 * the preferences allow; a successful update stops the host, which cancels that loop.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Update settings (configuration section "Updates").</summary>
public sealed class SystemUpdateOptions
{
    /// <summary>The update portal; the release manifest is read from {PortalUrl}/updates/{Channel}/manifest.json.</summary>
    public string PortalUrl { get; set; } = EvribexLicense.OfficialPortalUrl;
    /// <summary>
    /// The channel is escaped into the manifest path, so a value containing a slash stays a single
    /// path segment.
    /// </summary>
    public string Channel { get; set; } = "stable";
    /// <summary>Base64 Ed25519 public key that release manifests are signed with; none means manifests read as unsigned.</summary>
    public string? ReleasePublicKeyBase64 { get; set; }
    /// <summary>
    /// Values below five are raised to five by CheckInterval; e.g. 2 gives a five-minute interval,
    /// and the default 360 gives six hours.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 360;
}

/// <summary>One downloadable build of a release, for one runtime.</summary>
public sealed record ReleaseAssetDto(string RuntimeRid, string FileName, string Url, string Sha256, long SizeBytes);

/// <summary>The release manifest the portal signs.</summary>
public sealed record SignedReleaseManifest(
    string Version,
    DateTimeOffset? PublishedAtUtc,
    string? ChangelogUrl,
    string? SummaryDe,
    string? SummaryEn,
    IReadOnlyList<string>? HighlightsDe,
    IReadOnlyList<string>? HighlightsEn,
    IReadOnlyList<SignedReleaseFile>? Files);

/// <summary>One file of a signed release.</summary>
public sealed record SignedReleaseFile(string RuntimeRid, string FileName, string Url, string Sha256, long SizeBytes);

/// <summary>Outcome of a self-update request.</summary>
public sealed record SelfUpdateStartResult(bool Started, string Message, SystemUpdateStatusSnapshot Status);

/// <summary>
/// Reads the signed release manifest from the update portal, compares it with the running version
/// and reports what the admin can do. A program that runs from its own folder replaces its files
/// with the release's and stops, so that its service manager starts the new version; a package,
/// container or installer deployment is updated with the manual command the status names.
/// </summary>
public sealed class SystemUpdateService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. The same options read the
    /// envelope, the manifest and the settings file, and write the settings file with null values
    /// left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly string _settingsPath;
    private readonly ILogger<SystemUpdateService> _logger;
    private readonly SystemUpdateOptions _options;
    private readonly IHostEnvironment? _environment;
    private readonly UpdatePortalTlsDiagnostics? _tlsDiagnostics;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IClusterCoordinator? _cluster;
    private readonly IMailEventBus? _bus;
    /// <summary>
    /// Serialises portal checks in GetStatusAsync; the cache read before it takes no lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 1 while TriggerSelfUpdateAsync is downloading or installing, 0 otherwise. It is set and
    /// cleared with Interlocked, so two concurrent triggers cannot both install.
    /// </summary>
    private int _applying;
    /// <summary>
    /// Last portal result without the auto-update fields; null until the first check. Its
    /// CheckedAtUtc decides staleness.
    /// </summary>
    private SystemUpdateStatusSnapshot? _cached;
    /// <summary>
    /// UpdateAutoUpdateSettingsAsync replaces the whole record, so readers see either the old or
    /// the new preferences, never a mix.
    /// </summary>
    private AutoUpdateSettings _auto;

    public SystemUpdateService(
        HttpClient http,
        IOptions<StorageOptions> storageOptions,
        IHostApplicationLifetime lifetime,
        ILogger<SystemUpdateService> logger,
        IOptions<SystemUpdateOptions>? updateOptions = null,
        IClusterCoordinator? cluster = null,
        IMailEventBus? bus = null,
        IHostEnvironment? environment = null,
        UpdatePortalTlsDiagnostics? tlsDiagnostics = null)
    {
        _lifetime = lifetime;
        _cluster = cluster;
        _bus = bus;
        _http = http;
        _logger = logger;
        // Without an options binding the defaults apply: the official portal, the stable channel,
        // no release key and a six-hour interval.
        _options = updateOptions?.Value ?? new SystemUpdateOptions();
        _environment = environment;
        _tlsDiagnostics = tlsDiagnostics;
        // The preferences file sits in the storage data directory, not in the program folder that
        // an update overwrites.
        _settingsPath = Path.Combine(storageOptions.Value.DataDirectory, "auto-update.json");
        // A missing or unparsable file gives the defaults; other read errors escape the
        // constructor.
        _auto = LoadAutoSettings(_settingsPath);
    }

    /// <summary>Runs before an update is applied (a configuration snapshot), given the target version.</summary>
    public Func<string, CancellationToken, Task<string?>>? BeforeApplyHook { get; init; }

    /// <summary>How often the portal is asked (Updates:CheckIntervalMinutes, at least five minutes).</summary>
    public TimeSpan CheckInterval => TimeSpan.FromMinutes(Math.Max(5, _options.CheckIntervalMinutes));

    /// <summary>The running version (the assembly's informational version without build metadata).</summary>
    public static string CurrentVersion { get; } = ReadCurrentVersion();

    /// <summary>The portal handler: certificate failures are recorded for the status page.</summary>
    public static HttpMessageHandler CreatePortalHandler(UpdatePortalTlsDiagnostics diagnostics) => new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, chain, errors) => diagnostics.Validate(cert, chain, errors) },
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    };

    /// <summary>The update status; the portal is asked again when forced or when the last answer is stale.</summary>
    public async Task<SystemUpdateStatusSnapshot> GetStatusAsync(bool force = false, CancellationToken ct = default)
    {
        // Fast path: a non-forced call within CheckInterval of the last check gets the cached
        // snapshot, with the current auto-update preferences merged in.
        if (!force && _cached is { CheckedAtUtc: { } at } cached
            && DateTimeOffset.UtcNow - at < CheckInterval)
            return WithAuto(cached);

        // Callers that waited here each run their own portal check once they get in, rather than
        // reusing the one that just finished.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _cached = await CheckPortalAsync(ct).ConfigureAwait(false);
            return WithAuto(_cached);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Downloads the release file for this runtime, checks its SHA-256 (and the manifest signature
    /// where a release key is set), runs <see cref="BeforeApplyHook"/>, puts the new files in place
    /// of the program's and stops the host. Other deployments get their manual command.
    /// </summary>
    public async Task<SelfUpdateStartResult> TriggerSelfUpdateAsync(CancellationToken ct)
    {
        // Forced, so the decision rests on the portal's current manifest rather than a snapshot up
        // to CheckInterval old.
        var status = await GetStatusAsync(force: true, ct).ConfigureAwait(false);
        if (!status.UpdateAvailable)
            return new SelfUpdateStartResult(false, "Es ist kein neueres Release verfügbar.", status);
        if (!status.CanSelfUpdateInPlace)
            return new SelfUpdateStartResult(false,
                "Diese Installation wird nicht an Ort und Stelle aktualisiert. Bitte ausführen: " + status.ManualUpdateCommand, status);
        // With no key configured, an unsigned manifest passes, while a signed one reads as Invalid
        // and is refused. With a key configured only Verified passes, so Unsigned is refused too.
        if (status.SignatureStatus == "Invalid" || (!string.IsNullOrWhiteSpace(_options.ReleasePublicKeyBase64) && status.SignatureStatus != "Verified"))
            return new SelfUpdateStartResult(false, "Die Signatur des Release-Manifests ist nicht gültig: " + status.SignatureError, status);
        // PlatformAsset is null when the manifest lists no file whose RuntimeRid matches this
        // process's runtime identifier.
        if (status.PlatformAsset is not { } asset)
            return new SelfUpdateStartResult(false, $"Das Release enthält keine Datei für {status.RuntimeRid}.", status);
        // Taken only after every refusal above, so a refused request never blocks a later one; the
        // finally block below releases it.
        if (Interlocked.Exchange(ref _applying, 1) != 0)
            return new SelfUpdateStartResult(false, "Ein Update wird bereits eingespielt.", status);

        var appDir = AppContext.BaseDirectory;
        // Each attempt gets a fresh random folder inside the program folder, so attempts never
        // share staged files. The finally block removes it whether the update succeeds, fails or
        // returns early.
        var staging = Path.Combine(appDir, ".update-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            // GetFileName strips any directories from the manifest's file name, so the download
            // always lands directly in the staging folder.
            var download = Path.Combine(staging, Path.GetFileName(asset.FileName));
            // The added trailing slash makes a relative asset URL resolve beneath the portal base;
            // e.g. base ".../portal" and Url "files/a.zip" give ".../portal/files/a.zip". An
            // absolute asset URL is used as given.
            var url = new Uri(new Uri(_options.PortalUrl.TrimEnd('/') + "/"), asset.Url);
            await using (var body = await _http.GetStreamAsync(url, ct).ConfigureAwait(false))
            await using (var file = File.Create(download))
                await body.CopyToAsync(file, ct).ConfigureAwait(false);
            string sha;
            // The hash is taken from the file on disk after the download stream has closed, as
            // lowercase hex.
            await using (var file = File.OpenRead(download))
                sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
            // The expected value is trimmed and compared without regard to case, so uppercase hex
            // in the manifest still matches. A mismatch returns before anything is extracted, and
            // the finally block still removes the download.
            if (!string.Equals(sha, asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return new SelfUpdateStartResult(false, $"Die SHA-256 der Datei {asset.FileName} stimmt nicht: erwartet {asset.Sha256}, erhalten {sha}.", status);

            var files = Path.Combine(staging, "files");
            // Only a ".zip" ending selects ZIP; every other file name is read as a gzip-compressed
            // tar archive.
            if (asset.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                ZipFile.ExtractToDirectory(download, files);
            else
            {
                Directory.CreateDirectory(files);
                await using var gz = new GZipStream(File.OpenRead(download), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gz, files, overwriteFiles: true, ct).ConfigureAwait(false);
            }

            // Runs only after the download is verified and extracted, and before any program file
            // is replaced. Its result appears only in the message, which shows "keine" when there
            // is no hook or it returns null.
            var snapshot = BeforeApplyHook is null ? null : await BeforeApplyHook(status.LatestVersion, ct).ConfigureAwait(false);
            // Each file is moved over the old one: the running process keeps the files it has open.
            foreach (var source in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the archive's folder layout, so "files/lib/x.dll" in staging
                // lands at "lib/x.dll" under the program folder.
                var target = Path.Combine(appDir, Path.GetRelativePath(files, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Existing files are overwritten and new ones created; program files that the
                // release lacks are left in place.
                File.Move(source, target, overwrite: true);
            }

            var message = $"Version {status.LatestVersion} ist eingespielt (Konfigurationssicherung: {snapshot ?? "keine"}); der Dienst startet neu.";
            _logger.LogWarning("Self-update to {Version} applied; stopping so the service manager starts the new version.", status.LatestVersion);
            // The node text is empty when no cluster coordinator is registered, because a null
            // interpolates as nothing.
            _bus?.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Update",
                $"Node {_cluster?.NodeId} updates from {CurrentVersion} to {status.LatestVersion} and restarts."));
            // Stopping is requested before returning, so the caller still gets the result; the
            // service manager is expected to start the program again.
            _lifetime.StopApplication();
            // The returned status is a copy of the forced check with Phase set to Restarting; the
            // cached snapshot is unchanged.
            return new SelfUpdateStartResult(true, message, status with { Phase = "Restarting", TargetVersion = status.LatestVersion, StatusMessage = message });
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException && !ct.IsCancellationRequested)
        {
            // Cancellation through ct is not caught here and propagates after the finally block
            // runs, as do exception types not listed.
            _logger.LogWarning(ex, "Self-update to {Version} failed.", status.LatestVersion);
            return new SelfUpdateStartResult(false, "Das Update ist fehlgeschlagen: " + ex.Message, status with { LastError = ex.Message });
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the result or the original
            // exception; the flag below is cleared in every case.
            try { Directory.Delete(staging, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Interlocked.Exchange(ref _applying, 0);
        }
    }

    /// <summary>Stores the automatic-update preferences (values left null stay as they are).</summary>
    public async Task<SystemUpdateStatusSnapshot> UpdateAutoUpdateSettingsAsync(bool? enabled, string? scheduleMode, int? maintenanceHourLocal, CancellationToken ct)
    {
        // Blank input keeps the stored mode, "immediate" in any case becomes Immediate, and any
        // other text becomes MaintenanceWindow; e.g. "nightly" gives MaintenanceWindow.
        var mode = scheduleMode?.Trim() switch
        {
            null or "" => _auto.ScheduleMode,
            var m when m.Equals("Immediate", StringComparison.OrdinalIgnoreCase) => "Immediate",
            _ => "MaintenanceWindow",
        };
        // The hour is clamped to 0..23, so 25 stores 23 and -2 stores 0.
        _auto = new AutoUpdateSettings(enabled ?? _auto.Enabled, mode, Math.Clamp(maintenanceHourLocal ?? _auto.MaintenanceHour, 0, 23));
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        // Written after the in-memory record changes, so a failed write leaves the new preferences
        // active in this process but unsaved.
        await File.WriteAllTextAsync(_settingsPath, JsonSerializer.Serialize(_auto, Json), ct).ConfigureAwait(false);
        // Not forced, so the snapshot may come from cache, with the new preferences merged in by
        // WithAuto.
        return await GetStatusAsync(force: false, ct).ConfigureAwait(false);
    }

    private async Task<SystemUpdateStatusSnapshot> CheckPortalAsync(CancellationToken ct)
    {
        // The runtime identifier of the running process, e.g. linux-x64; the release file is
        // matched against it without regard to case.
        var rid = RuntimeInformation.RuntimeIdentifier;
        // Computed before the request, so the failure snapshot carries the same deployment
        // details.
        var (kind, label, manual, inPlace) = DescribeDeployment();
        var manifestUrl = _options.PortalUrl.TrimEnd('/') + "/updates/" + Uri.EscapeDataString(_options.Channel) + "/manifest.json";
        // Cleared first so that LastFailure, read in the catch block, belongs to this request
        // only.
        _tlsDiagnostics?.Clear();
        try
        {
            // The envelope carries the manifest as a string along with its signature. A JSON null
            // body becomes an InvalidDataException and so a failure snapshot.
            var signed = await _http.GetFromJsonAsync<ReleaseSignedManifestDto>(manifestUrl, Json, ct).ConfigureAwait(false)
                         ?? throw new InvalidDataException("Empty manifest.");
            // The signature covers the exact manifest string, which is then deserialised, so the
            // fields used are those that were signed. A bad signature does not stop the snapshot;
            // TriggerSelfUpdateAsync enforces it.
            var (signatureStatus, signatureError) = VerifySignature(signed);
            var manifest = JsonSerializer.Deserialize<SignedReleaseManifest>(signed.Manifest, Json)
                           ?? throw new InvalidDataException("Unreadable manifest.");
            // Only the first matching entry is used when several files share the runtime
            // identifier.
            var file = manifest.Files?.FirstOrDefault(f => string.Equals(f.RuntimeRid, rid, StringComparison.OrdinalIgnoreCase));
            var available = IsNewer(manifest.Version, CurrentVersion);
            // The latest version is the manifest's even when it is older than the running one;
            // availability and phase come from IsNewer alone.
            return new SystemUpdateStatusSnapshot(
                CurrentVersion, manifest.Version, available, true, DateTimeOffset.UtcNow, manifest.PublishedAtUtc,
                rid, kind, label, inPlace, manual, manifest.ChangelogUrl ?? string.Empty,
                manifest.SummaryDe ?? string.Empty, manifest.HighlightsDe ?? [],
                file is null ? null : new ReleaseAssetDto(file.RuntimeRid, file.FileName, file.Url, file.Sha256, file.SizeBytes),
                available ? "UpdateAvailable" : "UpToDate", 0,
                available ? $"Version {manifest.Version} ist verfügbar." : "Die installierte Version ist aktuell.",
                available ? manifest.Version : null, null,
                SummaryEn: manifest.SummaryEn, HighlightsEn: manifest.HighlightsEn,
                SignatureStatus: signatureStatus, SignatureKeyId: null, SignatureError: signatureError);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException && !ct.IsCancellationRequested)
        {
            // A recorded certificate failure is appended in parentheses after the exception
            // message.
            var error = _tlsDiagnostics?.LastFailure is { } tls ? ex.Message + " (" + tls + ")" : ex.Message;
            _logger.LogInformation("Update portal check failed: {Error}", error);
            // The failure snapshot reports the running version as the latest, with no update
            // available and no asset, so a self-update started now stops at the first refusal.
            return new SystemUpdateStatusSnapshot(
                CurrentVersion, CurrentVersion, false, false, DateTimeOffset.UtcNow, null,
                rid, kind, label, inPlace, manual, string.Empty, string.Empty, [], null,
                "PortalUnreachable", 0, "Das Update-Portal ist nicht erreichbar.", null, error);
        }
    }

    private (string Status, string? Error) VerifySignature(ReleaseSignedManifestDto signed)
    {
        // A missing signature yields Unsigned rather than an error; TriggerSelfUpdateAsync decides
        // whether that is acceptable.
        if (string.IsNullOrWhiteSpace(signed.Signature)) return ("Unsigned", null);
        // A signed manifest with no key to check it against reads as Invalid.
        if (string.IsNullOrWhiteSpace(_options.ReleasePublicKeyBase64))
            return ("Invalid", "No release public key is configured (Updates:ReleasePublicKeyBase64).");
        try
        {
            // The key text is trimmed and base64-decoded. Decoding failures and argument errors
            // from the key or signer are reported below as Invalid instead of thrown.
            var key = new Ed25519PublicKeyParameters(Convert.FromBase64String(_options.ReleasePublicKeyBase64.Trim()), 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            // The signed message is the UTF-8 bytes of the manifest string exactly as received.
            var message = Encoding.UTF8.GetBytes(signed.Manifest);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(Convert.FromBase64String(signed.Signature.Trim()))
                ? ("Verified", null)
                : ("Invalid", "The manifest signature does not match.");
        }
        catch (FormatException ex)
        {
            return ("Invalid", ex.Message);
        }
        catch (ArgumentException ex)
        {
            return ("Invalid", ex.Message);
        }
    }

    /// <summary>The deployment kind, its manual command and whether the program runs from its own folder (InPlace).</summary>
    private (string Kind, string LabelDe, string ManualCommand, bool InPlace) DescribeDeployment()
    {
        // The .NET container images set this variable: the program lives in the image.
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            return ("Container", "Container", "docker compose pull && docker compose up -d", false);
        // Tested after the container check, so a Windows container still counts as Container.
        if (OperatingSystem.IsWindows())
            return ("WindowsService", "Windows-Dienst", "Installationsprogramm der neuen Version ausführen", false);
        // Under /usr the package manager owns the program's files; elsewhere they are the program's own.
        var ownFolder = !AppContext.BaseDirectory.StartsWith("/usr/", StringComparison.Ordinal);
        // systemd sets INVOCATION_ID for the processes of a unit, so its presence marks a systemd
        // service. Such a service updates in place only when it runs outside /usr/.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID")))
            return ("Systemd", "systemd-Dienst", "apt-get update && apt-get install --only-upgrade evribex", ownFolder);
        // Any other deployment is Manual, labelled with the host environment name when one is
        // registered; it too updates in place unless it runs under /usr/.
        return ("Manual", _environment?.EnvironmentName ?? "Manuell", "Neues Release herunterladen und den Dienst neu starten", ownFolder);
    }

    /// <summary>
    /// Applied on every return path, so the auto-update fields always show the stored preferences,
    /// even on a snapshot cached before they changed.
    /// </summary>
    private SystemUpdateStatusSnapshot WithAuto(SystemUpdateStatusSnapshot s)
        => s with { AutoUpdateEnabled = _auto.Enabled, AutoUpdateScheduleMode = _auto.ScheduleMode, AutoUpdateMaintenanceHour = _auto.MaintenanceHour };

    /// <summary>Compares dotted numeric versions; a pre-release suffix ranks below the same release.</summary>
    internal static bool IsNewer(string candidate, string current)
    {
        // A leading v is dropped and everything from the first '-' or '+' is cut off. Only '-'
        // marks a pre-release, so "1.2.0+build" is a plain release. Unparsable text counts as 0.0.
        static (Version Number, bool Pre) Parse(string v)
        {
            var core = v.Trim().TrimStart('v', 'V');
            var dash = core.IndexOfAny(['-', '+']);
            var pre = dash >= 0 && core[dash] == '-';
            if (dash >= 0) core = core[..dash];
            return (Version.TryParse(core, out var parsed) ? parsed : new Version(0, 0), pre);
        }
        var (a, aPre) = Parse(candidate);
        var (b, bPre) = Parse(current);
        var cmp = a.CompareTo(b);
        // "1.4.0" is newer than "1.4.0-rc.1" because the numbers match and only the current
        // version is a pre-release. "1.4.0-rc.2" is not newer than "1.4.0-rc.1", since labels are
        // not compared. "v1.10" beats "1.9.3" because components compare as numbers.
        return cmp > 0 || (cmp == 0 && bPre && !aPre);
    }

    private static string ReadCurrentVersion()
    {
        // Build metadata after '+' is dropped, e.g. "2.3.1+abc123" becomes "2.3.1", the form
        // IsNewer parses.
        var info = typeof(SystemUpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
        // Without an informational version, the first three parts of the assembly version are
        // used, or "0.0.0" when there is none.
        return typeof(SystemUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static AutoUpdateSettings LoadAutoSettings(string path)
    {
        try
        {
            // A missing file or a JSON null literal yields the defaults, as does malformed JSON
            // through the catch; IO errors are not caught.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AutoUpdateSettings>(File.ReadAllText(path), Json) ?? AutoUpdateSettings.Default;
        }
        catch (JsonException) { }
        return AutoUpdateSettings.Default;
    }

    /// <summary>
    /// Stored as camelCase JSON in auto-update.json; private, so only this service reads or writes
    /// it.
    /// </summary>
    private sealed record AutoUpdateSettings(bool Enabled, string ScheduleMode, int MaintenanceHour)
    {
        /// <summary>
        /// Defaults: automatic updates off, maintenance-window mode, hour 3 local time.
        /// </summary>
        public static AutoUpdateSettings Default { get; } = new(false, "MaintenanceWindow", 3);
    }
}

/// <summary>
/// Checks the update portal every Updates:CheckIntervalMinutes and, with automatic updates on,
/// applies a new release at once or in the saved maintenance hour (server local time).
/// </summary>
public sealed class SystemAutoUpdateHostedService(SystemUpdateService updates, ILogger<SystemAutoUpdateHostedService> logger) : BackgroundService
{
    /// <summary>
    /// The loop ends only when stoppingToken is cancelled, which includes the host stopping after a
    /// successful self-update.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The first check waits two minutes after start.
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);
            while (true)
            {
                // Reset each round to the full interval and possibly shortened below.
                var wait = updates.CheckInterval;
                try
                {
                    // Forced, so each round asks the portal regardless of cache;
                    // TriggerSelfUpdateAsync then forces a check of its own.
                    var status = await updates.GetStatusAsync(force: true, stoppingToken).ConfigureAwait(false);
                    if (status.UpdateAvailable)
                        logger.LogInformation("Update available: {Latest} (running {Current}).", status.LatestVersion, status.CurrentVersion);
                    // Signature and runtime-file checks are left to TriggerSelfUpdateAsync, whose
                    // refusal message is only logged.
                    if (status.UpdateAvailable && status.AutoUpdateEnabled && status.CanSelfUpdateInPlace)
                    {
                        // Local time, matching the maintenance hour saved by
                        // UpdateAutoUpdateSettingsAsync.
                        var now = DateTime.Now;
                        // Any check within the hour qualifies, e.g. 03:40 with hour 3.
                        if (status.AutoUpdateScheduleMode == "Immediate" || now.Hour == status.AutoUpdateMaintenanceHour)
                        {
                            var result = await updates.TriggerSelfUpdateAsync(stoppingToken).ConfigureAwait(false);
                            logger.LogInformation("Automatic update: {Message}", result.Message);
                        }
                        else
                        {
                            // The next check falls no later than the start of the maintenance hour.
                            var untilWindow = now.Date.AddHours(status.AutoUpdateMaintenanceHour) - now;
                            // Example with hour 3: at 14:30, today's 03:00 lies 11.5 hours back,
                            // so a day is added, giving 12.5 hours. At 01:10 the distance is 1 h
                            // 50 min.
                            if (untilWindow <= TimeSpan.Zero) untilWindow += TimeSpan.FromDays(1);
                            // With the default six-hour interval, the 01:10 case waits 1 h 50 min
                            // so the next check lands at 03:00, while the 14:30 case keeps six
                            // hours.
                            if (untilWindow < wait) wait = untilWindow;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Logged at Debug level only; the loop continues with the wait computed so
                    // far.
                    logger.LogDebug(ex, "Update check failed.");
                }
                await Task.Delay(wait, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
