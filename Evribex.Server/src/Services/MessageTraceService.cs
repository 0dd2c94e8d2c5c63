/*
 * Keeps a rolling trace of delivery events and answers searches, CSV exports and traffic
 * statistics from it. The constructor first loads the persisted day files into _events.
 * ExecuteAsync then subscribes to the event bus, puts each trace event at the head of _events and
 * appends it as a JSON line to the file of its UTC day. _events is shared by that background loop
 * and the query methods, so every read and write goes through _gate. Readers copy a snapshot under
 * the lock and filter it outside the lock. The list runs newest first, and Matching relies on that
 * order to stop scanning early.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// The message trace: every delivery event published on the event bus is kept (one JSON line per
/// event in a file per UTC day under the data directory, and the last 30 days in memory) and can
/// be searched, exported as CSV and summed up as traffic statistics.
/// </summary>
public sealed class MessageTraceService : BackgroundService
{
    /// <summary>
    /// Events older than this many days are trimmed from memory and their day files are deleted on
    /// load. It also caps the hours a query may cover and the days a statistics call may cover.
    /// </summary>
    private const int RetentionDays = 30;
    /// <summary>
    /// Hard cap on entries in _events; once it is exceeded the oldest entries go first, even when
    /// they are still inside the retention window.
    /// </summary>
    private const int MaxInMemory = 500_000;

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and the same options write
    /// each line and read it back in LoadRecent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IMailEventBus _eventBus;
    private readonly ILogger<MessageTraceService> _logger;
    private readonly string _directory;
    /// <summary>
    /// Guards _events; it is held only for list changes and snapshot copies.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Newest event at the head and oldest at the tail, so trimming removes from the end and
    /// TakeWhile can stop at the first entry older than a cutoff.
    /// </summary>
    private readonly LinkedList<MessageTraceRecordedEvent> _events = new();

    public MessageTraceService(IMailEventBus eventBus, IOptions<StorageOptions> storageOptions, ILogger<MessageTraceService> logger)
    {
        _eventBus = eventBus;
        _logger = logger;
        _directory = Path.Combine(storageOptions.Value.DataDirectory, "message-trace");
        // Runs in the constructor, so the first query already sees the persisted history; a
        // missing directory leaves the list empty.
        LoadRecent();
    }

    /// <summary>Matching events, newest first, with counts per outcome over all matches.</summary>
    public MessageTraceSummaryResponseDto Query(MessageTraceQueryDto query)
    {
        // Built into a list once so that the five counts and the returned page all come from the
        // same snapshot.
        var matched = Matching(query).ToList();
        // Matches case-insensitively against any of the given names, so Count("Deferred",
        // "Greylisted") adds both outcomes together.
        int Count(params string[] statuses) => matched.Count(e => statuses.Contains(e.Status, StringComparer.OrdinalIgnoreCase));
        // The counts cover every match, while the returned rows are capped: a Limit of 0 still
        // returns one row, and 9000 returns 5000.
        return new MessageTraceSummaryResponseDto(
            matched.Count,
            Count("Delivered"),
            Count("Quarantined", "SpamTrap", "HeldGatekeeper"),
            Count("Deferred", "Greylisted"),
            Count("Bounced"),
            Count("Rejected"),
            matched.Take(Math.Clamp(query.Limit, 1, 5000)).ToArray());
    }

    /// <summary>The matching events (up to the query's limit) as CSV with a header line.</summary>
    public string ExportCsv(MessageTraceQueryDto query)
    {
        var sb = new StringBuilder();
        // The column order here must stay in step with the argument order of the AppendJoin below.
        sb.AppendLine("timestamp_utc,direction,status,sender,recipient,subject,message_id,size_bytes,remote,tls,smtp_code,smtp_response,spam_score,latency_ms");
        // The export allows up to 50,000 rows, a separate cap from the 5,000 rows Query returns.
        foreach (var e in Matching(query).Take(Math.Clamp(query.Limit, 1, 50_000)))
        {
            // Text fields go through Csv for quoting, and numbers use the invariant culture so a
            // decimal comma cannot split a column. Absent nullable values become empty fields, and
            // a spam score of 4.567 is written as 4.57.
            sb.AppendJoin(',',
                Csv(e.TimestampUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                Csv(e.Direction), Csv(e.Status), Csv(e.Sender), Csv(e.Recipient), Csv(e.Subject), Csv(e.MessageIdHeader),
                e.SizeBytes.ToString(CultureInfo.InvariantCulture), Csv(e.RemoteHostOrIp), Csv(e.TlsSummary),
                e.SmtpStatusCode?.ToString(CultureInfo.InvariantCulture) ?? string.Empty, Csv(e.SmtpResponse),
                e.SpamScore?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty,
                e.LatencyMs?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sent and received counts over 24 hours, 7 days and <paramref name="days"/> days, for the given
    /// addresses, or a domain, or everything. With <paramref name="activeOnly"/> the daily list
    /// leaves out days without traffic.
    /// </summary>
    public MailTrafficStatsDto GetTrafficStats(IEnumerable<string>? addresses, string? domain, int days, bool activeOnly)
    {
        var now = DateTimeOffset.UtcNow;
        // Days outside 1 to 30 are pulled back into range, so 90 gives 30 days and 0 gives 1.
        var window = Math.Clamp(days, 1, RetentionDays);
        // Addresses are compared trimmed and lower-case, and blank entries are dropped. An empty
        // but non-null list still filters by address and so matches nothing.
        var addressSet = addresses?.Select(a => a.Trim().ToLowerInvariant()).Where(a => a.Length > 0).ToHashSet();
        // "Example.org" and "@example.org" both become "@example.org", so a match needs the whole
        // domain after the at sign.
        var domainSuffix = string.IsNullOrWhiteSpace(domain) ? null : "@" + domain.Trim().TrimStart('@').ToLowerInvariant();

        bool Mine(string address)
        {
            var a = (address ?? string.Empty).Trim().Trim('<', '>').ToLowerInvariant();
            if (addressSet is not null) return addressSet.Contains(a);
            if (domainSuffix is not null) return a.EndsWith(domainSuffix, StringComparison.Ordinal);
            return true;
        }

        List<MessageTraceRecordedEvent> events;
        // Copies the window under the lock; all the counting below runs on this copy.
        lock (_gate) events = _events.Where(e => e.TimestampUtc >= now.AddDays(-window)).ToList();
        // Outbound events are attributed by sender; every other direction counts as received and
        // is attributed by recipient.
        var sent = events.Where(e => e.Direction.Equals("Outbound", StringComparison.OrdinalIgnoreCase) && Mine(e.Sender)).ToList();
        var received = events.Where(e => !e.Direction.Equals("Outbound", StringComparison.OrdinalIgnoreCase) && Mine(e.Recipient)).ToList();
        static bool IsSpam(MessageTraceRecordedEvent e) => e.Status is "Quarantined" or "SpamTrap";

        // One entry per UTC calendar day, built from today backwards and then reversed so the
        // array runs oldest first. With days = 7 it covers today and the six days before.
        // activeOnly drops days with no sent or received mail.
        var daily = Enumerable.Range(0, window)
            .Select(i => DateOnly.FromDateTime(now.UtcDateTime).AddDays(-i))
            .Select(day => new MailTrafficDayDto(
                day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                sent.Count(e => DateOnly.FromDateTime(e.TimestampUtc.UtcDateTime) == day),
                received.Count(e => DateOnly.FromDateTime(e.TimestampUtc.UtcDateTime) == day),
                received.Count(e => IsSpam(e) && DateOnly.FromDateTime(e.TimestampUtc.UtcDateTime) == day)))
            .Where(d => !activeOnly || d.Sent + d.Received > 0)
            .Reverse()
            .ToArray();
        // Averages only received mail that carries a score; the result is null rather than 0 when
        // there is none.
        var scores = received.Where(e => e.SpamScore.HasValue).Select(e => e.SpamScore!.Value).ToList();
        // Sender services from both directions, grouped case-insensitively and ordered busiest
        // first; the result carries null when no event names one.
        var services = sent.Concat(received)
            .Where(e => !string.IsNullOrWhiteSpace(e.SenderService))
            .GroupBy(e => e.SenderService!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
            .ToArray();

        // The 24-hour and 7-day counts are subsets of the window totals. When the window is
        // shorter than 7 days, the 7-day count equals the total.
        return new MailTrafficStatsDto(
            sent.Count(e => e.TimestampUtc >= now.AddHours(-24)),
            sent.Count(e => e.TimestampUtc >= now.AddDays(-7)),
            sent.Count,
            received.Count(e => e.TimestampUtc >= now.AddHours(-24)),
            received.Count(e => e.TimestampUtc >= now.AddDays(-7)),
            received.Count,
            received.Count(IsSpam),
            sent.Concat(received).Count(e => e.Status.Equals("Bounced", StringComparison.OrdinalIgnoreCase)),
            sent.Sum(e => e.SizeBytes),
            received.Sum(e => e.SizeBytes),
            scores.Count > 0 ? Math.Round(scores.Average(), 2) : null,
            daily,
            services.Length > 0 ? services : null);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Subscribing with a filter keeps other event types off this loop. The type check
            // below also provides the typed variable.
            await foreach (var e in _eventBus.SubscribeAsync(e => e is MessageTraceRecordedEvent, stoppingToken).ConfigureAwait(false))
            {
                if (e is not MessageTraceRecordedEvent trace) continue;
                lock (_gate)
                {
                    // A new event goes to the head. The tail is then trimmed while the list is
                    // over MaxInMemory or its oldest entry is past retention, so old entries only
                    // leave when something new arrives.
                    _events.AddFirst(trace);
                    while (_events.Count > MaxInMemory
                           || (_events.Last is { } last && last.Value.TimestampUtc < DateTimeOffset.UtcNow.AddDays(-RetentionDays)))
                        _events.RemoveLast();
                }
                try
                {
                    // Created on each write because the directory may not exist yet on first
                    // start. An IOException is logged and skipped, so the event stays in memory
                    // but is missing after a restart.
                    Directory.CreateDirectory(_directory);
                    // The file is chosen by the event's own timestamp, not the time it arrived.
                    // The trailing newline keeps one event per line for LoadRecent.
                    await File.AppendAllTextAsync(FileFor(trace.TimestampUtc), JsonSerializer.Serialize(trace, Json) + "\n", stoppingToken).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    _logger.LogWarning(ex, "Message trace entry could not be written.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns the events within the query's hours that pass its tenant, direction, status and text
    /// filters, newest first.
    /// </summary>
    private IEnumerable<MessageTraceRecordedEvent> Matching(MessageTraceQueryDto query)
    {
        // Hours are clamped to 1 to 720, so Hours = 0 searches the last hour.
        var since = DateTimeOffset.UtcNow.AddHours(-Math.Clamp(query.Hours, 1, RetentionDays * 24));
        var text = query.Query?.Trim();
        List<MessageTraceRecordedEvent> snapshot;
        // TakeWhile stops at the first older event, which works because _events runs newest first.
        lock (_gate) snapshot = _events.TakeWhile(e => e.TimestampUtc >= since).ToList();
        // The tenant must match exactly when one is given, and direction and status compare
        // case-insensitively. The text is a case-insensitive substring search over sender,
        // recipient, subject, message id and remote host; null optional fields never match.
        return snapshot.Where(e =>
            (query.TenantId is null || e.TenantId == query.TenantId)
            && (string.IsNullOrWhiteSpace(query.Direction) || e.Direction.Equals(query.Direction.Trim(), StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(query.Status) || e.Status.Equals(query.Status.Trim(), StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(text)
                || e.Sender.Contains(text, StringComparison.OrdinalIgnoreCase)
                || e.Recipient.Contains(text, StringComparison.OrdinalIgnoreCase)
                || (e.Subject?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.MessageIdHeader?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                || (e.RemoteHostOrIp?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)));
    }

    private void LoadRecent()
    {
        // Nothing has been persisted yet, so there is nothing to load.
        if (!Directory.Exists(_directory)) return;
        var cutoff = DateTimeOffset.UtcNow.AddDays(-RetentionDays);
        var loaded = new List<MessageTraceRecordedEvent>();
        foreach (var file in Directory.EnumerateFiles(_directory, "*.jsonl"))
        {
            // Files not named as a yyyy-MM-dd date are skipped and left in place.
            if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                continue;
            // A file is deleted only once its whole day ended before the cutoff. A partly expired
            // day is kept, and its old lines are filtered by timestamp below. A failed delete is
            // ignored, and the file is tried again on the next start.
            if (day.ToDateTime(TimeOnly.MaxValue) < cutoff.UtcDateTime)
            {
                try { File.Delete(file); } catch (IOException) { }
                continue;
            }
            try
            {
                foreach (var line in File.ReadLines(file))
                {
                    // Blank lines and lines that do not deserialize are skipped one by one, so a
                    // single bad line does not lose the rest of the file.
                    if (line.Length == 0) continue;
                    try
                    {
                        if (JsonSerializer.Deserialize<MessageTraceRecordedEvent>(line, Json) is { } e && e.TimestampUtc >= cutoff) loaded.Add(e);
                    }
                    catch (JsonException) { }
                }
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Message trace file {File} unreadable.", file);
            }
        }
        // Files are enumerated in no set order, so everything is sorted newest first here. Adding
        // at the tail keeps that order, and only the newest MaxInMemory events are kept.
        foreach (var e in loaded.OrderByDescending(e => e.TimestampUtc).Take(MaxInMemory)) _events.AddLast(e);
    }

    /// <summary>
    /// One file per UTC date, so all events of a UTC day land in the same file whatever the
    /// server's time zone.
    /// </summary>
    private string FileFor(DateTimeOffset at) => Path.Combine(_directory, at.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");

    private static string Csv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var v = value;
        // Values containing a comma, quote or line break are wrapped in quotes with inner quotes
        // doubled, so a"b,c becomes "a""b,c"; other values pass through unchanged.
        return v.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
