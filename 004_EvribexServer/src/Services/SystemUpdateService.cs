using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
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
    public string Channel { get; set; } = "stable";
    /// <summary>Base64 Ed25519 public key that release manifests are signed with; none means manifests read as unsigned.</summary>
    public string? ReleasePublicKeyBase64 { get; set; }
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
/// and reports what the admin can do. This build does not replace its own binaries: every
/// deployment is updated with its manual command (package manager, container image or installer),
/// which the status names.
/// </summary>
public sealed class SystemUpdateService
{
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
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SystemUpdateStatusSnapshot? _cached;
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
        _ = lifetime; _ = cluster; _ = bus;
        _http = http;
        _logger = logger;
        _options = updateOptions?.Value ?? new SystemUpdateOptions();
        _environment = environment;
        _tlsDiagnostics = tlsDiagnostics;
        _settingsPath = Path.Combine(storageOptions.Value.DataDirectory, "auto-update.json");
        _auto = LoadAutoSettings(_settingsPath);
    }

    /// <summary>Runs before an update is applied (a configuration snapshot), given the target version.</summary>
    public Func<string, CancellationToken, Task<string?>>? BeforeApplyHook { get; init; }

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
        if (!force && _cached is { CheckedAtUtc: { } at } cached
            && DateTimeOffset.UtcNow - at < TimeSpan.FromMinutes(Math.Max(5, _options.CheckIntervalMinutes)))
            return WithAuto(cached);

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

    /// <summary>Refuses with the manual command: this build does not replace its own binaries.</summary>
    public async Task<SelfUpdateStartResult> TriggerSelfUpdateAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(force: true, ct).ConfigureAwait(false);
        if (!status.UpdateAvailable)
            return new SelfUpdateStartResult(false, "Es ist kein neueres Release verfügbar.", status);
        return new SelfUpdateStartResult(false,
            "Diese Installation wird nicht an Ort und Stelle aktualisiert. Bitte ausführen: " + status.ManualUpdateCommand, status);
    }

    /// <summary>Stores the automatic-update preferences (values left null stay as they are).</summary>
    public async Task<SystemUpdateStatusSnapshot> UpdateAutoUpdateSettingsAsync(bool? enabled, string? scheduleMode, int? maintenanceHourLocal, CancellationToken ct)
    {
        var mode = scheduleMode?.Trim() switch
        {
            null or "" => _auto.ScheduleMode,
            var m when m.Equals("Immediate", StringComparison.OrdinalIgnoreCase) => "Immediate",
            _ => "MaintenanceWindow",
        };
        _auto = new AutoUpdateSettings(enabled ?? _auto.Enabled, mode, Math.Clamp(maintenanceHourLocal ?? _auto.MaintenanceHour, 0, 23));
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        await File.WriteAllTextAsync(_settingsPath, JsonSerializer.Serialize(_auto, Json), ct).ConfigureAwait(false);
        return await GetStatusAsync(force: false, ct).ConfigureAwait(false);
    }

    private async Task<SystemUpdateStatusSnapshot> CheckPortalAsync(CancellationToken ct)
    {
        var rid = RuntimeInformation.RuntimeIdentifier;
        var (kind, label, manual) = DescribeDeployment();
        var manifestUrl = _options.PortalUrl.TrimEnd('/') + "/updates/" + Uri.EscapeDataString(_options.Channel) + "/manifest.json";
        _tlsDiagnostics?.Clear();
        try
        {
            var signed = await _http.GetFromJsonAsync<ReleaseSignedManifestDto>(manifestUrl, Json, ct).ConfigureAwait(false)
                         ?? throw new InvalidDataException("Empty manifest.");
            var (signatureStatus, signatureError) = VerifySignature(signed);
            var manifest = JsonSerializer.Deserialize<SignedReleaseManifest>(signed.Manifest, Json)
                           ?? throw new InvalidDataException("Unreadable manifest.");
            var file = manifest.Files?.FirstOrDefault(f => string.Equals(f.RuntimeRid, rid, StringComparison.OrdinalIgnoreCase));
            var available = IsNewer(manifest.Version, CurrentVersion);
            return new SystemUpdateStatusSnapshot(
                CurrentVersion, manifest.Version, available, true, DateTimeOffset.UtcNow, manifest.PublishedAtUtc,
                rid, kind, label, false, manual, manifest.ChangelogUrl ?? string.Empty,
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
            var error = _tlsDiagnostics?.LastFailure is { } tls ? ex.Message + " (" + tls + ")" : ex.Message;
            _logger.LogInformation("Update portal check failed: {Error}", error);
            return new SystemUpdateStatusSnapshot(
                CurrentVersion, CurrentVersion, false, false, DateTimeOffset.UtcNow, null,
                rid, kind, label, false, manual, string.Empty, string.Empty, [], null,
                "PortalUnreachable", 0, "Das Update-Portal ist nicht erreichbar.", null, error);
        }
    }

    private (string Status, string? Error) VerifySignature(ReleaseSignedManifestDto signed)
    {
        if (string.IsNullOrWhiteSpace(signed.Signature)) return ("Unsigned", null);
        if (string.IsNullOrWhiteSpace(_options.ReleasePublicKeyBase64))
            return ("Invalid", "No release public key is configured (Updates:ReleasePublicKeyBase64).");
        try
        {
            var key = new Ed25519PublicKeyParameters(Convert.FromBase64String(_options.ReleasePublicKeyBase64.Trim()), 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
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

    private (string Kind, string LabelDe, string ManualCommand) DescribeDeployment()
    {
        if (File.Exists("/.dockerenv") || Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            return ("Container", "Container", "docker compose pull && docker compose up -d");
        if (OperatingSystem.IsWindows())
            return ("WindowsService", "Windows-Dienst", "Installationsprogramm der neuen Version ausführen");
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("INVOCATION_ID")))
            return ("Systemd", "systemd-Dienst", "apt-get update && apt-get install --only-upgrade evribex");
        return ("Manual", _environment?.EnvironmentName ?? "Manuell", "Neues Release herunterladen und den Dienst neu starten");
    }

    private SystemUpdateStatusSnapshot WithAuto(SystemUpdateStatusSnapshot s)
        => s with { AutoUpdateEnabled = _auto.Enabled, AutoUpdateScheduleMode = _auto.ScheduleMode, AutoUpdateMaintenanceHour = _auto.MaintenanceHour };

    /// <summary>Compares dotted numeric versions; a pre-release suffix ranks below the same release.</summary>
    internal static bool IsNewer(string candidate, string current)
    {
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
        return cmp > 0 || (cmp == 0 && bPre && !aPre);
    }

    private static string ReadCurrentVersion()
    {
        var info = typeof(SystemUpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            return plus >= 0 ? info[..plus] : info;
        }
        return typeof(SystemUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private static AutoUpdateSettings LoadAutoSettings(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AutoUpdateSettings>(File.ReadAllText(path), Json) ?? AutoUpdateSettings.Default;
        }
        catch (JsonException) { }
        return AutoUpdateSettings.Default;
    }

    private sealed record AutoUpdateSettings(bool Enabled, string ScheduleMode, int MaintenanceHour)
    {
        public static AutoUpdateSettings Default { get; } = new(false, "MaintenanceWindow", 3);
    }
}

/// <summary>Checks the update portal on the configured interval, so the admin status stays current.</summary>
public sealed class SystemAutoUpdateHostedService(SystemUpdateService updates, ILogger<SystemAutoUpdateHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
            do
            {
                try
                {
                    var status = await updates.GetStatusAsync(force: true, stoppingToken).ConfigureAwait(false);
                    if (status.UpdateAvailable)
                        logger.LogInformation("Update available: {Latest} (running {Current}).", status.LatestVersion, status.CurrentVersion);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogDebug(ex, "Update check failed.");
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
