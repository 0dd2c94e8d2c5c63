/*
 * Keeps user-reported phishing messages in memory and saves them to a JSON file in the data
 * directory. The constructor loads the file once and drops entries older than the retention
 * window. AddAsync holds a one-slot semaphore while it prunes, appends, caps the list and rewrites
 * the whole file. List returns a copy sorted newest first.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>User-reported phishing / suspicious messages.</summary>
public sealed record PhishingReportDto(
    string Id,
    DateTimeOffset ReportedAtUtc,
    string ReportedBy,
    string Kind,
    string? ImpersonatedBrand,
    string? FromAddress,
    string? FromDomain,
    string? Subject);

public sealed class PhishingReportService
{
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly ILogger<PhishingReportService> _logger;
    /// <summary>
    /// Lets only one AddAsync run at a time, so pruning, appending, capping and writing the file
    /// happen as one step.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private List<PhishingReportDto> _items = new();
    /// <summary>
    /// With 5000 reports stored, adding one gives 5001, so the oldest report by ReportedAtUtc is
    /// dropped.
    /// </summary>
    private const int MaxReports = 5000;
    private const int RetentionDays = 90;

    public PhishingReportService(IOptions<StorageOptions> storageOptions, ILogger<PhishingReportService> logger)
    {
        _logger = logger;
        _path = Path.Combine(storageOptions.Value.DataDirectory, "phishing-reports.json");
        try
        {
            if (File.Exists(_path))
            {
                var cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);
                _items = JsonSerializer
                    .Deserialize<List<PhishingReportDto>>(File.ReadAllText(_path), JsonOpts)?
                    .Where(x => x.ReportedAtUtc >= cutoff)
                    .ToList()
                    ?? new List<PhishingReportDto>();
            }
        }
        catch (Exception ex)
        {
            // A missing or malformed file leaves the list empty, and the service still starts.
            _logger.LogWarning(ex, "Could not load phishing-reports.json.");
        }
    }

    public IReadOnlyList<PhishingReportDto> List() =>
        _items.OrderByDescending(x => x.ReportedAtUtc).ToArray();

    public async Task AddAsync(PhishingReportDto report, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);
            // Retention is applied again on each add, because the constructor filters only once.
            _items.RemoveAll(x => x.ReportedAtUtc < cutoff);
            _items.Add(report);
            if (_items.Count > MaxReports)
            {
                _items = _items
                    .OrderByDescending(x => x.ReportedAtUtc)
                    .Take(MaxReports)
                    .ToList();
            }

            // The list is written to a temp file and then moved over the target, so an interrupted
            // write leaves the previous file in place.
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(_items, JsonOpts), ct).ConfigureAwait(false);
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            _mutex.Release();
        }
    }
}
