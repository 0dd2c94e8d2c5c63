using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Security.Spam;

/// <summary>
/// Background job that keeps the injected <see cref="SpamGeoIpDatabase"/> files current, from
/// one of two sources:
/// <list type="bullet">
/// <item>
/// <term>DB-IP Lite — no account, no licence key.</term>
/// <description>Country and ASN, current month or else the previous one.</description>
/// </item>
/// <item>
/// <term>MaxMind GeoLite2.</term>
/// <description>Account id + licence key, Country and ASN, checked against the published SHA-256.</description>
/// </item>
/// </list>
/// Downloads go to scratch files, are validated, and only then replace the installed pair,
/// so a failed update never replaces a working database.
/// </summary>
public sealed class SpamGeoIpUpdateService : BackgroundService
{
    public const string HttpClientName = "spam-geoip";

    /// <summary>Published monthly: dbip-(country|asn)-lite-YYYY-MM.mmdb.gz</summary>
    private const string DbIpUrl = "https://download.db-ip.com/free/dbip-{0}-lite-{1:yyyy-MM}.mmdb.gz";
    private const string MaxMindUrl = "https://download.maxmind.com/geoip/databases/{0}/download?suffix={1}";

    /// <summary>Upper bound for any single download or decompressed database.</summary>
    private const long MaxDownloadBytes = 256L * 1024 * 1024;

    private readonly AntiSpamAndAvOptions _opts;
    private readonly SpamGeoIpDatabase _db;
    private readonly IHttpClientFactory? _http;
    private readonly ISpamSecretProtector? _secrets;
    private readonly ILogger _logger;
    private readonly string _dir;
    // Only one update at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Set once and never reset, so the deferred initial load in ExecuteAsync runs at most once.
    private int _initialLoadAttempted;

    public SpamGeoIpUpdateService(
        IOptions<AntiSpamAndAvOptions> options,
        SpamGeoIpDatabase db,
        IOptions<StorageOptions> storage,
        IHttpClientFactory? httpFactory = null,
        ISpamSecretProtector? secrets = null,
        ILogger<SpamGeoIpUpdateService>? logger = null,
        bool deferInitialLoad = false)
    {
        _opts = options.Value;
        _db = db;
        _http = httpFactory;
        _secrets = secrets;
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        _dir = Path.Combine(storage.Value.DataDirectory, "geoip", "spam");
        // When deferred, the initial load runs at the start of ExecuteAsync instead.
        if (!deferInitialLoad)
            LoadExisting();
    }

    public string CountryPath => Path.Combine(_dir, "country.mmdb");
    public string AsnPath => Path.Combine(_dir, "asn.mmdb");
    private string ManifestPath => Path.Combine(_dir, "manifest.json");

    /// <summary>Source and hashes of the installed files, written after each successful update.</summary>
    private sealed record Manifest(string Source, string CountrySha256, string AsnSha256, DateTimeOffset UpdatedAtUtc);

    /// <summary>
    /// Load the databases already on disk, but only if both files match the SHA-256 hashes
    /// recorded in the manifest.
    /// </summary>
    public void LoadExisting()
    {
        // This is set first so a deferred ExecuteAsync sees that a load already ran, even when the
        // load returns early or fails.
        Volatile.Write(ref _initialLoadAttempted, 1);
        try
        {
            if (!File.Exists(ManifestPath))
                return;
            // A manifest that deserializes to null counts the same as a missing manifest: nothing
            // is loaded and no error is set.
            if (JsonSerializer.Deserialize<Manifest>(File.ReadAllText(ManifestPath, Encoding.UTF8)) is not { } manifest)
                return;

            bool countryOk = File.Exists(CountryPath) && SpamGeoIpDatabase.Sha256File(CountryPath) == manifest.CountrySha256;
            bool asnOk = File.Exists(AsnPath)
                && SpamGeoIpDatabase.Sha256File(AsnPath) == manifest.AsnSha256;
            // Both files must match, or neither is loaded. A half-updated pair is never served.
            if (countryOk && asnOk)
            {
                _db.Load(CountryPath, AsnPath, manifest.Source);
                _db.LastUpdateUtc = manifest.UpdatedAtUtc;
            }
            else
            {
                _db.LastError = "GeoIP files do not match manifest.json (SHA-256); download again.";
                _logger.LogWarning(
                    "Spam GeoIP databases fail the integrity check; they are not used until the next download.");
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _db.LastError = ex.Message;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the constructor deferred the initial load, run it here on a worker thread.
        if (Interlocked.Exchange(ref _initialLoadAttempted, 1) == 0)
        {
            try
            {
                await Task.Run(LoadExisting, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Deferred Spam GeoIP initial load failed.");
            }
        }

        // First check after a short delay so the host is up first.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var o = _opts.GeoIp;
                if (o is { Enabled: true } && IsStale(o))
                {
                    _ = await UpdateNowAsync(stoppingToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Spam GeoIP update failed; keeping the existing files.");
            }

            // Re-check a few times a day; the actual download happens only when it is due.
            await Task.Delay(TimeSpan.FromHours(6), stoppingToken).ConfigureAwait(false);
        }
    }

    private bool IsStale(GeoIpSpamOptions o)
    {
        // A change of source in the options counts as stale even if the files are fresh, so
        // switching between DB-IP and MaxMind triggers a download at the next check.
        if (!_db.IsAvailable || _db.LastUpdateUtc is null
            || !string.Equals(_db.Source, o.UsesMaxMind ? "maxmind" : "dbip", StringComparison.OrdinalIgnoreCase))
            return true;
        // The interval is at least one day. With 30 days, a database updated 31 days ago is stale,
        // while one updated 29 days ago is not.
        return _db.LastUpdateUtc < DateTimeOffset.UtcNow.AddDays(-Math.Max(1, o.UpdateIntervalDays));
    }

    /// <summary>
    /// Download, validate and install now. Usual download failures come back as an unsuccessful
    /// result; a call made while another update is running returns at once.
    /// </summary>
    public async Task<GeoIpUpdateResult> UpdateNowAsync(CancellationToken ct = default)
    {
        if (_http is null)
            return new GeoIpUpdateResult(false, "No HTTP client available.", _db.GetStatus());
        // A zero timeout makes this a non-blocking try, so an overlapping manual or scheduled call
        // returns at once instead of queueing a second download.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
            return new GeoIpUpdateResult(false, "Update already running.", _db.GetStatus());
        try
        {
            // Missing GeoIp options fall back to defaults here. The periodic loop instead skips
            // updating when the options are absent.
            var o = (_opts.GeoIp ?? new GeoIpSpamOptions()).Normalized();
            Directory.CreateDirectory(_dir);
            string tmpCountry = CountryPath + ".new";
            string tmpAsn = AsnPath + ".new";
            var http = _http.CreateClient(HttpClientName);
            // Sets the timeout on the client returned by the factory. A timeout shorter than the
            // whole download ends it through TaskCanceledException.
            http.Timeout = TimeSpan.FromMinutes(5);

            if (o.UsesMaxMind)
            {
                // Without a secret protector the key is null, which leads to the
                // missing-credentials failure below rather than an unauthenticated request.
                string? key = _secrets is null
                    ? null
                    : await _secrets.UnprotectAsync(o.MaxMindLicenseKeyProtected, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(o.MaxMindAccountId) || string.IsNullOrWhiteSpace(key))
                    return Fail("MaxMind GeoLite2 needs an account id and a licence key.");
                var auth = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes($"{o.MaxMindAccountId}:{key}")));
                // Both editions share one Basic header built from the account id and licence key.
                // Country is fetched first, so a failure on it means ASN is never requested.
                await DownloadMaxMindAsync(http, auth, "GeoLite2-Country", tmpCountry, ct).ConfigureAwait(false);
                await DownloadMaxMindAsync(http, auth, "GeoLite2-ASN", tmpAsn, ct).ConfigureAwait(false);
            }
            else
            {
                await DownloadDbIpAsync(http, "country", tmpCountry, ct).ConfigureAwait(false);
                await DownloadDbIpAsync(http, "asn", tmpAsn, ct).ConfigureAwait(false);
            }

            // Both files are checked before either one is installed, so a bad ASN file also keeps
            // the old country file in place.
            string? err = SpamGeoIpDatabase.Validate(tmpCountry, "country", "8.8.8.8", 400)
                ?? SpamGeoIpDatabase.Validate(tmpAsn, "asn", "8.8.8.8", 400);
            if (err is not null)
            {
                // The scratch files are removed only on a validation failure. After a download
                // exception they stay behind and are overwritten by the next File.Create.
                TryDelete(tmpCountry);
                TryDelete(tmpAsn);
                return Fail("Integrity check failed: " + err);
            }

            InstallFiles(tmpCountry, tmpAsn, o.Source);
            _logger.LogInformation("Spam GeoIP databases updated from {Source}.", o.Source);
            return new GeoIpUpdateResult(true, "Updated.", _db.GetStatus());
        }
        catch (Exception ex) when (ex is HttpRequestException
            or IOException or InvalidDataException
            or TaskCanceledException
            or InvalidOperationException)
        {
            // A timeout also surfaces as TaskCanceledException. Only a cancellation of the
            // caller's token is rethrown; a timeout becomes a failed result.
            if (ct.IsCancellationRequested) throw;
            return Fail(ex.Message);
        }
        finally
        {
            // Reached only after the wait above succeeded, because every early return before it
            // happens outside the try.
            _gate.Release();
        }
    }

    /// <summary>
    /// Put a verified pair of new database files in place and record their hashes. The reader
    /// is closed first so the files can be replaced, then reopened on the new files.
    /// </summary>
    public void InstallFiles(string newCountry, string newAsn, string source)
    {
        Directory.CreateDirectory(_dir);
        // Closes the reader before the moves so the open handles do not block overwriting the
        // installed files. Between these steps no database is loaded.
        _db.Load(null, null, source);
        File.Move(newCountry, CountryPath, overwrite: true);
        File.Move(newAsn, AsnPath, overwrite: true);
        // The manifest hashes are taken from the installed files after the move, so LoadExisting
        // at the next start compares against exactly what is on disk.
        var manifest = new Manifest(source, SpamGeoIpDatabase.Sha256File(CountryPath), SpamGeoIpDatabase.Sha256File(AsnPath), DateTimeOffset.UtcNow);
        // The manifest is written only after both files are in place. If the process stops before
        // this line, the old manifest no longer matches and startup refuses the files until the
        // next download.
        File.WriteAllText(ManifestPath, JsonSerializer.Serialize(manifest), Encoding.UTF8);
        _db.Load(CountryPath, AsnPath, source);
        _db.LastUpdateUtc = manifest.UpdatedAtUtc;
        _db.LastError = null;
    }

    private GeoIpUpdateResult Fail(string message)
    {
        _db.LastError = message;
        _logger.LogWarning("Spam GeoIP update: {Message}", message);
        return new GeoIpUpdateResult(false, message, _db.GetStatus());
    }

    /// <summary>
    /// Download a DB-IP Lite database and decompress the gzip straight into <paramref name="target"/>.
    /// </summary>
    private static async Task DownloadDbIpAsync(System.Net.Http.HttpClient http, string kind, string target, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Only two months are tried. In January the fallback is December of the previous year,
        // because AddMonths rolls the year.
        var candidates = new[] { now, now.AddMonths(-1) };
        foreach (var month in candidates)
        {
            string url = string.Format(CultureInfo.InvariantCulture, DbIpUrl, kind, month);
            // The current month's file may not be published yet; fall back to the previous month.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                continue;
            // The advertised length is checked up front as a fast reject. CopyLimitedAsync still
            // enforces the limit when the length header is absent or wrong.
            if (resp.Content.Headers.ContentLength is { } advertised && advertised > MaxDownloadBytes)
                throw new InvalidDataException("download too large");
            var rs = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var gz = new GZipStream(rs, CompressionMode.Decompress);
            await using var fs = File.Create(target);
            // The limit applies to the decompressed bytes, so a small gzip cannot expand past
            // MaxDownloadBytes on disk.
            await CopyLimitedAsync(gz, fs, ct).ConfigureAwait(false);
            return;
        }
        throw new HttpRequestException(
            $"DB-IP {kind} lite database not available for the current or previous month.");
    }

    private static async Task DownloadMaxMindAsync(
        System.Net.Http.HttpClient http, AuthenticationHeaderValue auth, string edition, string target, CancellationToken ct)
    {
        using var shaReq = new HttpRequestMessage(HttpMethod.Get,
            string.Format(CultureInfo.InvariantCulture, MaxMindUrl, edition, "tar.gz.sha256"));
        shaReq.Headers.Authorization = auth;
        using var shaResp = await http.SendAsync(shaReq, ct).ConfigureAwait(false);
        shaResp.EnsureSuccessStatusCode();
        string shaText = await shaResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The published file holds the hex digest followed by whitespace and the file name. Only
        // the first field is kept, and it is lowercased for an exact string comparison with
        // Sha256File.
        string expected = shaText.Trim().Split([' ', '\t'], 2)[0].ToLowerInvariant();
        if (expected.Length != 64)
            throw new InvalidDataException("MaxMind SHA-256 file is malformed.");

        using var req = new HttpRequestMessage(HttpMethod.Get,
            string.Format(CultureInfo.InvariantCulture, MaxMindUrl, edition, "tar.gz"));
        req.Headers.Authorization = auth;
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        var archive = target + ".tar.gz";
        await using (var fs = File.Create(archive))
            await CopyLimitedAsync(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), fs, ct)
                .ConfigureAwait(false);
        try
        {
            string actual = SpamGeoIpDatabase.Sha256File(archive);
            // The archive is hashed as downloaded, before decompression, because the published
            // SHA-256 covers the tar.gz itself.
            if (actual != expected)
                throw new InvalidDataException($"SHA-256 mismatch for {edition} ({actual} != {expected}).");
            // Stream-decompress the tar.gz and copy the first .mmdb entry straight into `target`.
            await using var fs = File.OpenRead(archive);
            await using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var tar = new System.Formats.Tar.TarReader(gz, leaveOpen: false);
            System.Formats.Tar.TarEntry? entry;
            while ((entry = await tar.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false)) is not null)
            {
                if (entry.EntryType is not System.Formats.Tar.TarEntryType.V7RegularFile
                    and not System.Formats.Tar.TarEntryType.RegularFile)
                    continue;
                // Only the first regular .mmdb entry is taken. Directory and link entries are
                // skipped, so a name ending in .mmdb that is not a regular file is never opened.
                if (entry.Name.EndsWith(".mmdb", StringComparison.OrdinalIgnoreCase) && entry.DataStream is not null)
                {
                    await using var outFs = File.Create(target);
                    await CopyLimitedAsync(entry.DataStream, outFs, ct).ConfigureAwait(false);
                    return;
                }
            }
            throw new InvalidDataException($"No .mmdb file in the {edition} archive.");
        }
        finally
        {
            // The downloaded archive is deleted whether extraction succeeds or fails. The
            // extracted target stays for validation by the caller.
            TryDelete(archive);
        }
    }

    /// <summary>Stream <paramref name="src"/> to <paramref name="dst"/>, failing once more than
    /// <see cref="MaxDownloadBytes"/> have been read.</summary>
    private static async Task CopyLimitedAsync(Stream src, Stream dst, CancellationToken ct)
    {
        var buf = new byte[81920];
        long total = 0;
        int read;
        while ((read = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The limit is checked before the chunk is written, so at most MaxDownloadBytes are
            // ever written to the destination.
            if (total > MaxDownloadBytes) throw new InvalidDataException("download too large");
            await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Deletion is best effort. Locked or forbidden files are left in place rather than
            // hiding the result the caller is returning.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
