using System.IO.Compression;
using System.Net;
using Evribex.Storage;
using MaxMind.Db;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Ländersuche aus der lokalen MMDB-Datei dbip-country-lite.mmdb. Die Datei liegt im Unterordner
/// "geoip" des Datenverzeichnisses; ein Hintergrunddienst kann sie von db-ip.com herunterladen
/// (monatlicher CC BY 4.0-Datensatz) und öffnet sie neu. Ist sie nicht geladen, liefert Lookup null.
/// </summary>
public sealed class GeoIpService : BackgroundService
{
    private const string DownloadUrlFormat = "https://download.db-ip.com/free/dbip-country-lite-{0:yyyy-MM}.mmdb.gz";
    private readonly string _dir;
    private readonly string _dbPath;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<GeoIpService> _logger;
    private readonly bool _autoDownloadEnabled;

    // Konkurrenzschutz: Lookup = weiterer Leser (viele parallele möglich), Swap/Open/Entladung = Schreiber.
    // Nach Dispose kein Leser mehr – Lookup liefert dann null statt auf freigegebenen
    // nativen Speicher zuzugreifen.
    private readonly ReaderWriterLockSlim _rwLock = new(LockRecursionPolicy.NoRecursion);
    private volatile Reader? _reader;
    private volatile bool _disposed;

    public GeoIpService(
        IOptions<StorageOptions> storageOptions,
        IHttpClientFactory httpFactory,
        ILogger<GeoIpService> logger,
        IConfiguration? configuration = null)
    {
        _httpFactory = httpFactory;
        _logger = logger;
        // Auto-Download ist opt-in (Standard aus). GeoIp:AutoDownloadEnabled
        // = true: Monatsdatei wird heruntergeholt und liegt offline bereit. Lokale
        // .mmdb-Datei wird trotzdem beim Start geladen, wenn sie schon da ist.
        _autoDownloadEnabled = string.Equals(
            configuration?["GeoIp:AutoDownloadEnabled"],
            "true",
            StringComparison.OrdinalIgnoreCase);
        _dir = Path.Combine(storageOptions.Value.DataDirectory, "geoip");
        _dbPath = Path.Combine(_dir, "dbip-country-lite.mmdb");
    }

    /// <summary>true sobald eine Datenbankdatei geöffnet ist.</summary>
    public bool IsAvailable => !_disposed && _reader != null;

    /// <summary>Ländersuche zu einer IPv4/IPv6-Adresse; null bei leerer Datenbank oder nicht zuordenbarer IP.</summary>
    public GeoIpCountryDto? Lookup(string ip)
    {
        if (_disposed || string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var addr))
            return null;
        try
        {
            _rwLock.EnterReadLock();
            try
            {
                // Checked again under the lock because Dispose may set the flag after the check
                // above.
                if (_disposed) return null;
                var r = _reader;
                if (r is null) return null;
                var rec = r.Find<Dictionary<string, object?>>(addr);
                if (rec is null
                    || !rec.TryGetValue("country", out var cRaw)
                    || cRaw is not Dictionary<string, object?> c)
                    return null;
                var code = c.TryGetValue("iso_code", out var cc) ? cc?.ToString() ?? "" : "";
                var en = code;
                var de = code;
                if (c.TryGetValue("names", out var nRaw) && nRaw is Dictionary<string, object?> names)
                {
                    if (names.TryGetValue("en", out var e) && e is not null) en = e.ToString() ?? en;
                    // The German name falls back to the English name, or to the code if there is
                    // no English name. With only names.en = "Germany", both names are "Germany".
                    de = en;
                    if (names.TryGetValue("de", out var d) && d is not null) de = d.ToString() ?? de;
                }
                // A record without iso_code gives no result.
                return code.Length == 0 ? null : new GeoIpCountryDto(code, de, en);
            }
            finally
            {
                _rwLock.ExitReadLock();
            }
        }
        catch
        {
            // This also covers EnterReadLock on a lock that Dispose has already freed, and errors
            // while reading the record.
            return null;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Run(TryOpen, stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "GeoIP background open failed.");
        }
        // Auto-Download ist Standard aus: dann nur bereits vorhandene .mmdb-Datei nutzen.
        if (!_autoDownloadEnabled) return;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Fehlt die Datei oder ist sie älter als 32 Tage, neu laden.
                bool needsDownload =
                    !File.Exists(_dbPath)
                    || File.GetLastWriteTimeUtc(_dbPath) < DateTime.UtcNow.AddDays(-32);
                if (needsDownload)
                    await DownloadAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "GeoIP database update failed; keeping the existing file.");
            }
            // On shutdown, Delay throws OperationCanceledException, which ends the loop.
            await Task.Delay(TimeSpan.FromHours(24), stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task DownloadAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_dir);
        var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromMinutes(2);
        // Tries the current month first, then the previous one, and stops at the first success. In
        // January, AddMonths(-1) gives December of the previous year.
        foreach (var month in new[] { DateTime.UtcNow, DateTime.UtcNow.AddMonths(-1) })
        {
            using var resp = await http.GetAsync(string.Format(DownloadUrlFormat, month), ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) continue;
            var tmp = _dbPath + ".tmp";
            await using (var gz = new GZipStream(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), CompressionMode.Decompress))
            await using (var fs = File.Create(tmp))
                await gz.CopyToAsync(fs, ct).ConfigureAwait(false);
            // Sanity-Check: lässt sich die frische Datei öffnen?
            using (new Reader(tmp))
            { }
            // Erst schließen, dann die Übernahme – die Datei ist auf Windows sonst gesperrt.
            SwapReader(null);
            // From the swap until TryOpen finishes, the reader is null and Lookup returns null.
            File.Move(tmp, _dbPath, overwrite: true);
            TryOpen();
            _logger.LogInformation("GeoIP database updated ({Month:yyyy-MM}).", month);
            return;
        }
        _logger.LogWarning("GeoIP database download failed for the current and previous month.");
    }

    private void SwapReader(Reader? next)
    {
        if (_disposed)
        {
            // Neues Objekt nach Dispose verwerfen, damit keine native Karte leakt.
            next?.Dispose();
            return;
        }
        try
        {
            _rwLock.EnterWriteLock();
            try
            {
                if (_disposed)
                {
                    next?.Dispose();
                    return;
                }
                var old = _reader;
                // The swap runs under the write lock, so no Lookup can still be using the old
                // reader when it is disposed.
                _reader = next;
                old?.Dispose();
            }
            finally
            {
                _rwLock.ExitWriteLock();
            }
        }
        catch (ObjectDisposedException)
        {
            next?.Dispose();
        }
    }

    private void TryOpen()
    {
        if (_disposed) return;
        try
        {
            if (!File.Exists(_dbPath)) return;
            var next = new Reader(_dbPath);
            SwapReader(next);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GeoIP database could not be opened.");
        }
    }

    public override void Dispose()
    {
        if (!_disposed)
        {
            // The flag is set before taking the write lock, so new Lookup calls return null before
            // locking, while the write lock waits for reads already in progress.
            _disposed = true;
            try
            {
                _rwLock.EnterWriteLock();
                try
                {
                    var r = _reader;
                    _reader = null;
                    r?.Dispose();
                }
                finally
                {
                    _rwLock.ExitWriteLock();
                }
            }
            catch (ObjectDisposedException) { }
            _rwLock.Dispose();
        }
        // The base class is disposed on every call, even when this object was already disposed.
        base.Dispose();
    }
}

public sealed record GeoIpCountryDto(string Code, string NameDe, string NameEn);
