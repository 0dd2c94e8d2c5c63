/*
 * Records server events into daily tab-separated log files, one file per category, and lets
 * callers list, resolve, search and analyse those files. OnEvent runs on the publisher's thread:
 * it checks the current settings, maps each event to a category and four text fields, and queues a
 * tuple on a bounded channel. ExecuteAsync is the only reader of that channel; it appends lines
 * through cached per-file writers, flushes once per batch, and from time to time prunes the AUTH
 * tracking map and deletes files past retention. Settings sit in a volatile field that
 * SaveSettingsAsync replaces as a whole and every event reads. Search and Analyze open the files
 * directly with shared access while the writer keeps appending.
 */
namespace Evribex.Server.Services;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Evribex.Core.Events;
using Evribex.Storage;

/// <summary>
/// Full protocol/event log. Subscribes to the in-process event bus and writes one tab-separated
/// line per event into daily files per category. A single background writer keeps the hot path
/// (SMTP dialog) off blocking I/O. Retention cleanup runs periodically.
/// </summary>
public sealed class ProtocolLogService : Microsoft.Extensions.Hosting.BackgroundService
{
    // (key, label-de, label-en, default-on)
    public static readonly IReadOnlyDictionary<string, (string Label, string LabelEn, bool On)> CategoryInfo = new Dictionary<string, (string, string, bool)>
    {
        // The keys double as file-name prefixes and are the only categories ever stored in
        // settings. The boolean is the default used when no saved value exists for a key.
        ["application"] = ("Anwendung (Server-Ereignisse)", "Application (server events)", true),
        ["smtp"] = ("SMTP eingehend (kompletter Dialog)", "SMTP inbound (full dialogue)", true),
        ["smtp-out"] = ("SMTP ausgehend (Dialog mit Ziel-Mailservern)", "SMTP outbound (dialogue with remote mail servers)", true),
        ["delivery"] = ("Zustellung & Warteschlange (eingehend/ausgehend)", "Delivery & queue (inbound/outbound)", true),
        ["auth"] = ("Anmeldungen (alle Protokolle)", "Logins (all protocols)", true),
        ["imap"] = ("IMAP (kompletter Dialog)", "IMAP (full dialogue)", false),
        ["pop3"] = ("POP3 (kompletter Dialog)", "POP3 (full dialogue)", false),
        ["activesync"] = ("ActiveSync", "ActiveSync", false),
        ["ews"] = ("Exchange Web Services (EWS)", "Exchange Web Services (EWS)", false),
        ["mapi"] = ("MAPI over HTTP (Outlook, inkl. Adressbuch)", "MAPI over HTTP (Outlook, incl. address book)", false),
        ["jmap"] = ("JMAP (Methoden, ohne Inhalte)", "JMAP (methods, no content)", false),
        ["webdav"] = ("WebDAV (Dateien)", "WebDAV (files)", false),
    };

    /// <summary>
    /// Every log file lives flat in this folder, named category-yyyy-MM-dd.log.
    /// </summary>
    private readonly string _dir;
    private readonly string _settingsPath;
    private readonly ILogger<ProtocolLogService> _logger;
    /// <summary>
    /// Capacity is 50,000 entries. When the queue is full, the oldest queued line is discarded, so
    /// publishers never wait on disk I/O. SingleReader matches the one loop in ExecuteAsync.
    /// </summary>
    private readonly Channel<(string Category, DateTimeOffset Time, string Session, string Ip, string Direction, string Text)> _channel =
        Channel.CreateBounded<(string, DateTimeOffset, string, string, string, string)>(new BoundedChannelOptions(50_000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    /// <summary>
    /// The reference is swapped as a whole and read without locks, so each reader sees one complete
    /// settings object.
    /// </summary>
    private volatile ProtocolLogSettingsDto _settings;

    public ProtocolLogService(
        Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions> storageOptions,
        IMailEventBus eventBus,
        ILogger<ProtocolLogService> logger)
    {
        _logger = logger;
        _dir = Path.Combine(storageOptions.Value.DataDirectory, "logs", "protocol");
        _settingsPath = Path.Combine(storageOptions.Value.DataDirectory, "logging-settings.json");
        // Creating the folder here lets ListFiles, Search and Analyze run before the first line is
        // written.
        Directory.CreateDirectory(_dir);
        _settings = LoadSettings();
        // The handler is attached only when the bus is the concrete MailEventBus. With any other
        // IMailEventBus implementation, nothing is logged.
        if (eventBus is MailEventBus mailBus)
            mailBus.LocalEventPublished += OnEvent;
    }

    public ProtocolLogSettingsDto GetSettings() => _settings;

    /// <summary>
    /// A category missing from the request keeps its current value. Keys outside CategoryInfo are
    /// dropped because only CategoryInfo keys are iterated. Retention is clamped to 1..3650, so 0
    /// becomes 1 and 5000 becomes 3650.
    /// </summary>
    public async Task<ProtocolLogSettingsDto> SaveSettingsAsync(ProtocolLogSettingsDto req, CancellationToken ct)
    {
        var cats = CategoryInfo.Keys.ToDictionary(k => k,
            k => req.Categories is not null && req.Categories.TryGetValue(k, out var on) ? on : _settings.Categories.GetValueOrDefault(k));
        var dto = new ProtocolLogSettingsDto(req.Enabled, cats, Math.Clamp(req.RetentionDays, 1, 3650));
        // The file is written before the field is swapped, so if writing throws, the in-memory
        // settings stay unchanged.
        await File.WriteAllTextAsync(_settingsPath, System.Text.Json.JsonSerializer.Serialize(dto, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct).ConfigureAwait(false);
        _settings = dto;
        return dto;
    }

    private ProtocolLogSettingsDto LoadSettings()
    {
        // Defaults: logging enabled, each category at its CategoryInfo flag, 30 days retention.
        var def = new ProtocolLogSettingsDto(true, CategoryInfo.ToDictionary(k => k.Key, k => k.Value.On), 30);
        try
        {
            if (!File.Exists(_settingsPath)) return def;
            var loaded = System.Text.Json.JsonSerializer.Deserialize<ProtocolLogSettingsDto>(File.ReadAllText(_settingsPath));
            if (loaded is null) return def;
            var cats = CategoryInfo.ToDictionary(k => k.Key,
                k => loaded.Categories is not null && loaded.Categories.TryGetValue(k.Key, out var on) ? on : k.Value.On);
            // Zero or negative retention falls back to 30 days. Other values are clamped, so 10000
            // becomes 3650.
            return new ProtocolLogSettingsDto(loaded.Enabled, cats, Math.Clamp(loaded.RetentionDays <= 0 ? 30 : loaded.RetentionDays, 1, 3650));
        }
        catch (Exception ex)
        {
            // Malformed JSON or a read error does not stop startup; the defaults are used instead.
            _logger.LogWarning(ex, "Could not load logging-settings.json; using defaults.");
            return def;
        }
    }

    /// <summary>
    /// A category not present in the dictionary counts as off.
    /// </summary>
    private bool On(string cat) => _settings.Enabled && _settings.Categories.GetValueOrDefault(cat);

    /// <summary>
    /// Runs synchronously on the publishing thread. Each branch checks On before any string is
    /// built, so disabled categories cost almost nothing.
    /// </summary>
    private void OnEvent(ServerEvent evt)
    {
        string cat;
        string session, ip, dir, text;
        switch (evt)
        {
            case LiveProtocolTraceEvent t:
                // Unmapped protocols are lowercased, so "EWS" becomes "ews" and "JMAP" becomes
                // "jmap". A protocol that yields a name outside CategoryInfo has no settings
                // entry, so On returns false and the line is dropped.
                cat = t.Protocol switch { "ESMTP" => "smtp", "SMTP-OUT" => "smtp-out", "IMAP" => "imap", "POP3" => "pop3", "EAS" => "activesync", "MAPI-NSPI" => "mapi", _ => t.Protocol.ToLowerInvariant() };
                if (!On(cat)) return;
                session = t.SessionId; ip = t.RemoteIp; dir = t.Direction; text = t.Line;
                if (cat == "smtp")
                {
                    // Never record SMTP AUTH continuation lines (base64 credentials sent between the
                    // 334 prompt and the next client line). Track them per session; tiny in-memory set.
                    if (t.Direction.StartsWith('S') && t.Line.StartsWith("334", StringComparison.Ordinal))
                    {
                        // Stores the time of the server's 334 prompt under the session id; a
                        // repeated prompt just overwrites it. The next client line of that session
                        // removes the entry and is written as [REDACTED].
                        _authContinuation[t.SessionId] = DateTimeOffset.UtcNow;
                        if (_authContinuation.Count > MaxAuthContinuationEntries)
                            PruneAuthContinuation();
                    }
                    else if (t.Direction.StartsWith('C') && _authContinuation.TryRemove(t.SessionId, out _))
                        text = "[REDACTED]";
                }
                break;
            case MessageTraceRecordedEvent m:
                if (!On("delivery")) return;
                // Session falls back to the first 12 hex digits of the id in "N" format when there
                // is no Message-ID header.
                cat = "delivery"; session = m.MessageIdHeader ?? m.Id.ToString("N")[..12]; ip = m.RemoteHostOrIp ?? ""; dir = m.Direction;
                // Optional parts collapse to empty strings. Trim only removes spaces at the ends,
                // so interior blanks can remain. The status word is placed first because StatusRx
                // in Analyze matches it at the start.
                text = $"{m.Status} from=<{m.Sender}> to=<{m.Recipient}> size={m.SizeBytes} {(m.SmtpStatusCode is null ? "" : m.SmtpStatusCode.Value + " ")}{m.SmtpResponse} {(m.TlsSummary is null ? "" : "tls=" + m.TlsSummary)} {(m.SpamScore is null ? "" : $"spam={m.SpamScore:F1}")} subject=\"{m.Subject}\"".Trim();
                break;
            case QueueChangedEvent q:
                if (!On("delivery")) return;
                // Queue events have no peer, so the IP column is empty and the direction is the
                // fixed word QUEUE.
                cat = "delivery"; session = q.QueueItemId.ToString("N")[..12]; ip = ""; dir = "QUEUE";
                text = $"{q.Status} {q.Detail}";
                break;
            case LoginActivityEvent l:
                if (!On("auth")) return;
                // The session column holds the protocol, and the direction records the outcome. A
                // reason is appended only on failure, and client info only when present.
                cat = "auth"; session = l.Protocol; ip = l.RemoteIp ?? ""; dir = l.Success ? "OK" : "FAIL";
                text = $"{l.Account} via {l.Protocol}{(l.Method is null ? "" : "/" + l.Method)}" +
                       (l.Success ? "" : $" reason=\"{l.FailureReason}\"") +
                       (string.IsNullOrEmpty(l.ClientInfo) ? "" : $" client=\"{l.ClientInfo}\"");
                break;
            case MailServerEvent s:
                if (!On("application")) return;
                // The server event's own category goes into the session column.
                cat = "application"; session = s.Category; ip = ""; dir = ""; text = s.Message;
                break;
            default:
                // Event types not listed above are not logged.
                return;
        }
        // The event's own timestamp is used, not the enqueue time, so the file's UTC date follows
        // when the event happened.
        Write(cat, evt.TimestampUtc, session, ip, dir, text);
    }

    /// <summary>
    /// Nulls become empty strings so Clean and the column layout never see null. TryWrite returns
    /// immediately.
    /// </summary>
    private void Write(string cat, DateTimeOffset ts, string session, string ip, string dir, string text)
        => _channel.Writer.TryWrite((cat, ts, session ?? "", ip ?? "", dir ?? "", text ?? ""));

    /// <summary>
    /// Tabs turn into spaces so readers can split on tabs. CR and LF become literal \r and \n so
    /// one event stays on one line; for example "a\tb\r\n" becomes "a b\r\n" as visible text.
    /// </summary>
    private static string Clean(string s) => s.Replace('\t', ' ').Replace("\r", "\\r").Replace("\n", "\\n");

    // ---- AUTH continuation tracking (pruned to prevent memory exhaustion) ----
    private readonly ConcurrentDictionary<string, DateTimeOffset> _authContinuation = new();
    /// <summary>
    /// Above this many tracked sessions, OnEvent triggers a prune.
    /// </summary>
    private const int MaxAuthContinuationEntries = 16_384;
    private int _authContinuationPruning;  // Interlocked flag — 1 while a prune pass is running

    /// <summary>
    /// Can be called from several publisher threads and from the writer loop. The exchange lets one
    /// caller prune while the others return at once. Entries older than five minutes go first. If
    /// the map is still over the cap, the oldest go until it is 4096 below the cap: 20,000 entries
    /// lose 20,000 − 16,384 + 4,096 = 7,712, leaving 12,288.
    /// </summary>
    private void PruneAuthContinuation()
    {
        if (Interlocked.Exchange(ref _authContinuationPruning, 1) != 0) return;
        try
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var kv in _authContinuation)
                if (now - kv.Value > TimeSpan.FromMinutes(5))
                    _authContinuation.TryRemove(kv.Key, out _);
            if (_authContinuation.Count > MaxAuthContinuationEntries)
            {
                var toRemove = _authContinuation.Count - MaxAuthContinuationEntries + 4096;
                foreach (var kv in _authContinuation.OrderBy(x => x.Value).Take(toRemove))
                    _authContinuation.TryRemove(kv.Key, out _);
            }
        }
        finally { Volatile.Write(ref _authContinuationPruning, 0); }
    }

    /// <summary>
    /// Dispose errors are swallowed so one failing writer cannot keep the others open. Clearing the
    /// map makes the next batch reopen files.
    /// </summary>
    private static void DisposeWritersSafe(Dictionary<string, StreamWriter> writers)
    {
        foreach (var w in writers.Values)
            try { w.Dispose(); } catch { }
        writers.Clear();
    }

    /// <summary>
    /// Waits until data is available, drains everything queued, then flushes each open writer once.
    /// Housekeeping runs only after a successful batch, so with no incoming events neither pruning
    /// nor cleanup happens.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Writers are cached by full path and stay open across batches.
        var writers = new Dictionary<string, StreamWriter>();  // path → writer
        // MinValue makes retention cleanup run after the first successful batch.
        var lastCleanup = DateTime.MinValue;
        var lastAuthPrune = DateTime.UtcNow;
        // Delay after an I/O failure; it doubles on each failure and resets after a good batch.
        var backoff = TimeSpan.FromSeconds(1);
        try
        {
            while (await _channel.Reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    while (_channel.Reader.TryRead(out var e))
                    {
                        // Events go into the file for their own UTC date, so a late event can
                        // reopen an earlier day's file.
                        var path = Path.Combine(_dir, $"{e.Category}-{e.Time.UtcDateTime:yyyy-MM-dd}.log");
                        if (!writers.TryGetValue(path, out var w))
                        {
                            // Dispose the previous day's writer to the same category.
                            foreach (var old in writers.Where(x => x.Key.StartsWith(Path.Combine(_dir, e.Category + "-"), StringComparison.Ordinal)).ToList())
                            {
                                try { old.Value.Dispose(); } catch { }
                                writers.Remove(old.Key);
                            }
                            // Recreated in case the folder was removed while running.
                            Directory.CreateDirectory(_dir);
                            // Append mode adds to any existing file for that day. ReadWrite
                            // sharing lets Search and Analyze read while the file is open. No BOM
                            // is emitted, so reopening never puts one mid-file. AutoFlush is off
                            // because flushing happens per batch.
                            w = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = false };
                            writers[path] = w;
                        }
                        // Line layout is UTC time with milliseconds, then session, IP, direction
                        // and text, separated by tabs. This is the five-field layout that Search
                        // and Analyze split.
                        w.Write(e.Time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                        w.Write('\t'); w.Write(Clean(e.Session));
                        w.Write('\t'); w.Write(Clean(e.Ip));
                        w.Write('\t'); w.Write(Clean(e.Direction));
                        w.Write('\t'); w.WriteLine(Clean(e.Text));
                    }
                    // One flush per drained batch rather than per line.
                    foreach (var w in writers.Values)
                        await w.FlushAsync(stoppingToken).ConfigureAwait(false);
                    backoff = TimeSpan.FromSeconds(1); // reset on success
                    var now = DateTime.UtcNow;
                    // Prunes age-expired AUTH entries that were never followed by a client line,
                    // even when the size cap is never reached.
                    if (now - lastAuthPrune > TimeSpan.FromMinutes(5))
                    {
                        lastAuthPrune = now;
                        PruneAuthContinuation();
                    }
                    if (now - lastCleanup > TimeSpan.FromHours(6))
                    {
                        lastCleanup = now;
                        try { Cleanup(); } catch (Exception ex) { _logger.LogWarning(ex, "Protocol log retention cleanup failed."); }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // After a failure, all writers are dropped and the loop waits 1, 2, 4, 8, 16
                    // and then 30 seconds between attempts before reading again.
                    _logger.LogWarning(ex, "Protocol log writer encountered I/O error; retrying in {BackoffSec}s.", (int)backoff.TotalSeconds);
                    DisposeWritersSafe(writers);
                    await Task.Delay(backoff, stoppingToken).ConfigureAwait(false);
                    backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
                    continue;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            // Disposal on shutdown flushes anything still buffered.
            DisposeWritersSafe(writers);
        }
    }

    /// <summary>
    /// The cutoff is today's UTC midnight minus the retention days. With 30 days, a file dated 31
    /// days back is deleted and one dated 30 days back is kept. Files whose date does not parse, or
    /// that cannot be deleted, are skipped.
    /// </summary>
    private void Cleanup()
    {
        var cutoff = DateTime.UtcNow.Date.AddDays(-_settings.RetentionDays);
        foreach (var f in ListFiles())
        {
            if (DateTime.TryParse(f.Date, out var d) && d < cutoff)
            {
                try { File.Delete(Path.Combine(_dir, f.Name)); } catch { }
            }
        }
    }

    /// <summary>
    /// The last eleven characters of the base name must be a dash plus a ten-character date;
    /// everything before that dash is the category. So "smtp-out-YYYY-MM-DD" splits into "smtp-out"
    /// and the date. Names that do not fit are skipped. The result is sorted by date string
    /// descending, which is newest first for this format, then by category.
    /// </summary>
    public IReadOnlyList<ProtocolLogFileDto> ListFiles()
        => Directory.EnumerateFiles(_dir, "*.log").Select(p => new FileInfo(p))
            .Select(fi =>
            {
                var name = Path.GetFileNameWithoutExtension(fi.Name); // cat-YYYY-MM-DD
                if (name.Length <= 11 || name[^11] != '-') return null;
                return new ProtocolLogFileDto(fi.Name, name[..^11], name[^10..], fi.Length);
            })
            .Where(x => x is not null)
            .OrderByDescending(x => x!.Date).ThenBy(x => x!.Category)
            .ToList()!;

    public string? ResolveFile(string name)
    {
        // GetFileName strips any directory part, so only files directly in the log folder can
        // resolve. Null is returned unless the name ends in .log and the file exists.
        var safe = Path.GetFileName(name ?? string.Empty);
        var path = Path.Combine(_dir, safe);
        return safe.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Matching is on lowercase substrings, and the first needle in list order wins. Otherwise the
    /// last two labels are kept, so "mx1.mail.example.org" gives "example.org". A single-label host
    /// is returned as is, and an empty host gives "-".
    /// </summary>
    public static string ProviderOf(string host)
    {
        var h = (host ?? string.Empty).ToLowerInvariant();
        if (h.Length == 0) return "-";
        (string Needle, string Provider)[] map =
        {
            ("google.com","Google"), ("googlemail.com","Google"), ("outlook.com","Microsoft"),
            ("protection.outlook","Microsoft"), ("hotmail","Microsoft"), ("gmx.net","GMX / WEB.DE"),
            ("web.de","GMX / WEB.DE"), ("emig.","GMX / WEB.DE"), ("t-online","Telekom"),
            ("yahoodns","Yahoo"), ("yahoo","Yahoo"), ("icloud","Apple"), ("apple.com","Apple"),
            ("kundenserver","IONOS"), ("ionos","IONOS"), ("strato","STRATO"), ("mailbox.org","mailbox.org"),
            ("posteo","Posteo"), ("hetzner","Hetzner"), ("mimecast","Mimecast"), ("pphosted","Proofpoint"),
            ("messagelabs","Broadcom"), ("zoho","Zoho"),
        };
        foreach (var (needle, provider) in map)
            if (h.Contains(needle, StringComparison.Ordinal)) return provider;
        // Fallback: last two labels of the hostname (eTLD+1-ish).
        var parts = h.Split('.');
        return parts.Length >= 2 ? parts[^2] + "." + parts[^1] : h;
    }

    /// <summary>
    /// Finds address-like tokens anywhere in a line's text column.
    /// </summary>
    private static readonly Regex EmailRx = new(@"[A-Za-z0-9._%+\-]+@([A-Za-z0-9\-]+\.)+[A-Za-z]{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Matches only a status word at the very start of the text.
    /// </summary>
    private static readonly Regex StatusRx = new(@"^(Delivered|Deferred|Bounced|Rejected|Quarantined|Greylisted)\b", RegexOptions.Compiled);

    public sealed record LogAnalysisDto(
        int TotalLines,
        IReadOnlyList<(string Day, Dictionary<string, int> ByCategory)> Days,
        IReadOnlyList<KeyValuePair<string, int>> TopIps,
        IReadOnlyList<KeyValuePair<string, int>> TopAddresses,
        IReadOnlyList<KeyValuePair<string, int>> TopDomains,
        IReadOnlyList<KeyValuePair<string, int>> TopProviders,
        IReadOnlyDictionary<string, int> DeliveryStatus,
        IReadOnlyDictionary<string, int> SmtpReplyCodes);

    /// <summary>
    /// A reversed range is swapped. Spans longer than 31 days are cut to the 32 days ending at the
    /// later date. An empty category list means every category. The optional text filter is applied
    /// case-insensitively to the whole line before anything is counted.
    /// </summary>
    public LogAnalysisDto Analyze(IReadOnlyCollection<string> categories, DateOnly from, DateOnly to, string? text)
    {
        static void Inc(Dictionary<string, int> d, string key)
        {
            // Empty keys are never counted.
            if (key.Length > 0) d[key] = d.GetValueOrDefault(key) + 1;
        }
        if (to < from) (from, to) = (to, from);
        if (to.DayNumber - from.DayNumber > 31) from = to.AddDays(-31);   // cap the work done
        var cats = categories.Count > 0 ? categories : CategoryInfo.Keys.ToList();
        var ip = new Dictionary<string, int>(); var addr = new Dictionary<string, int>(); var dom = new Dictionary<string, int>();
        var prov = new Dictionary<string, int>(); var status = new Dictionary<string, int>(); var codes = new Dictionary<string, int>();
        var days = new List<(string Day, Dictionary<string, int> ByCategory)>();
        int total = 0;
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var perCat = new Dictionary<string, int>();
            foreach (var cat in cats)
            {
                var path = Path.Combine(_dir, $"{cat}-{day:yyyy-MM-dd}.log");
                if (!File.Exists(path)) continue;
                // Holds outbound session ids already seen in this file, so each session adds to a
                // provider count once per category-day.
                var domSeen = new HashSet<string>();
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                string? ln;
                while ((ln = sr.ReadLine()) is not null)
                {
                    if (!string.IsNullOrEmpty(text) && !ln.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
                    // Splits into at most five parts so the text column stays whole. Lines with
                    // fewer fields are ignored and not counted in the total.
                    var f = ln.Split('\t', 5);   // time, session, ip, dir, text
                    if (f.Length < 5) continue;
                    total++;
                    perCat[cat] = perCat.GetValueOrDefault(cat) + 1;
                    if (cat == "smtp-out")
                    {
                        // Sending-side (outbound) analysis: one entry per message (session), split per provider; categorize responses.
                        if (domSeen.Add(f[1])) Inc(prov, ProviderOf(f[2]));   // f[2] = remote host of the outbound connection
                        // Outbound files contribute every server reply code, including 2xx, to the
                        // same code table used for inbound.
                        if (f[3] == "S:" && f[4].Length >= 3 && char.IsDigit(f[4][0]))
                            Inc(codes, f[4].Substring(0, 3));
                    }
                    else if (f[2].Length > 0 && cat != "application") Inc(ip, f[2]);
                    if (cat == "smtp" && f[3] == "S:" && f[4].Length >= 3 && char.IsDigit(f[4][0]))
                    {
                        var c = f[4][0];
                        // Inbound SMTP contributes only 4xx and 5xx replies.
                        if (c == '4' || c == '5') Inc(codes, f[4].Substring(0, 3));
                    }
                    if (cat == "delivery")
                    {
                        var sm = StatusRx.Match(f[4]);
                        if (sm.Success) Inc(status, sm.Value);
                    }
                    // Addresses in any category's text are counted lowercased, together with their
                    // domain part.
                    foreach (Match m in EmailRx.Matches(f[4]))
                    {
                        var a = m.Value.ToLowerInvariant();
                        Inc(addr, a);
                        Inc(dom, a[(a.IndexOf('@') + 1)..]);
                    }
                }
            }
            // A day is listed even when no file exists for it, with an empty dictionary.
            days.Add((day.ToString("yyyy-MM-dd"), perCat));
        }
        // Keeps the 15 highest counts.
        static List<KeyValuePair<string, int>> Top(Dictionary<string, int> d) => d.OrderByDescending(x => x.Value).Take(15).ToList();
        return new LogAnalysisDto(total, days, Top(ip), Top(addr), Top(dom), Top(prov), status, codes);
    }

    /// <summary>
    /// The limit is clamped to 1..5000, and the date range gets the same 32-day cap as Analyze.
    /// Days are walked newest first, and the walk stops as soon as the limit is filled.
    /// </summary>
    public IReadOnlyList<ProtocolLogLineDto> Search(IReadOnlyCollection<string> categories, DateOnly from, DateOnly to, string? text, string? ip, string? session, int limit)
    {
        limit = Math.Clamp(limit, 1, 5_000);
        if (to < from) (from, to) = (to, from);
        if (to.DayNumber - from.DayNumber > 31) from = to.AddDays(-31);   // no open-ended scans
        var cats = categories.Count > 0 ? categories : CategoryInfo.Keys.ToList();
        var hits = new List<ProtocolLogLineDto>();
        for (var day = to; day >= from && hits.Count < limit; day = day.AddDays(-1))
        {
            var daySorted = new List<ProtocolLogLineDto>();
            foreach (var cat in cats)
            {
                var path = Path.Combine(_dir, $"{cat}-{day:yyyy-MM-dd}.log");
                if (!File.Exists(path)) continue;
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                var buffer = new Queue<ProtocolLogLineDto>();
                string? ln;
                while ((ln = sr.ReadLine()) is not null)
                {
                    var f = ln.Split('\t', 5);
                    if (f.Length < 5) continue;
                    // IP is a case-insensitive substring match, session an exact case-insensitive
                    // match, and text a substring match on the whole line.
                    if (!string.IsNullOrEmpty(ip) && !f[2].Contains(ip, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(session) && !f[1].Equals(session, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.IsNullOrEmpty(text) && !ln.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
                    buffer.Enqueue(new ProtocolLogLineDto(f[0], cat, f[1], f[2], f[3], f[4]));
                    // Files only grow at the end, so this queue keeps the newest matching lines in
                    // the file, at most limit of them.
                    if (buffer.Count > limit) buffer.Dequeue();
                }
                daySorted.AddRange(buffer);
            }
            // The timestamps are fixed-width ISO strings, so ordinal descending order is newest
            // first across all categories of the day. Only the slots still free are taken.
            hits.AddRange(daySorted.OrderByDescending(x => x.Time, StringComparer.Ordinal).Take(limit - hits.Count));
        }
        return hits;
    }
}
