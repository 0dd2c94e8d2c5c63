/*
 * Holds the server's webmail configuration. A hostname registry reads a JSON file in the data
 * directory when it is constructed, and on each successful save it writes the file first and then
 * swaps its in-memory list. Reading preferences live in a cluster-replicated JSON state store,
 * which a background service fills from the cluster and then keeps current from the event bus. The
 * settings and preferences types each have a Normalized method that rebuilds a value from allowed
 * options, with fallbacks. The remaining classes are plain data shapes for auto-replies, group
 * self-service and the combined per-user settings state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Webmail hostname registry: the set of hostnames the server serves /webmail/&lt;fqdn&gt;/ from,
/// persisted to webmail-hosts.json.
/// </summary>
public sealed partial class WebmailHostnameRegistry
{
    /// <summary>
    /// SetAsync checks this cap after blanks are skipped and duplicates are merged, so repeated
    /// spellings of one host count once.
    /// </summary>
    public const int MaxHostnames = 100;

    private readonly string _filePath;
    private readonly ILogger<WebmailHostnameRegistry> _logger;
    /// <summary>
    /// Only the write of _hosts in SetAsync takes this lock; readers read the field directly. Each
    /// save builds a fresh list instead of changing the current one, so a reader holding the old
    /// reference still sees a complete list.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Stays empty if the file is missing or cannot be loaded.
    /// </summary>
    private IReadOnlyList<string> _hosts = Array.Empty<string>();

    public WebmailHostnameRegistry(IOptions<StorageOptions> storageOptions, ILogger<WebmailHostnameRegistry> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(storageOptions.Value.DataDirectory, "webmail-hosts.json");
        // Reads the file synchronously, so the registry already has its hosts by the time the
        // constructor returns.
        Load();
    }

    public IReadOnlyList<string> GetAll() => _hosts;

    /// <summary>
    /// Hostnames that live under the given mail domain (e.g. webmail.example.com and
    /// acme.example.com for domain example.com).
    /// </summary>
    public IReadOnlyList<string> GetForDomain(string domain)
    {
        // Normalizes the domain the same way SetAsync does, so "Example.COM." becomes
        // "example.com". Because the match needs a leading dot, "webmail.example.com" is returned,
        // but "example.com" itself and "notexample.com" are not.
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        return _hosts.Where(h => h.EndsWith("." + d, StringComparison.Ordinal)).ToArray();
    }

    public async Task<IReadOnlyList<string>> SetAsync(IEnumerable<string> hostnames, CancellationToken ct)
    {
        var normalized = new List<string>();
        var invalid = new List<string>();
        foreach (var h in hostnames)
        {
            // A null entry is treated as empty, and blank entries are skipped without being
            // reported as invalid.
            var x = (h ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            if (x.Length == 0) continue;
            if (!IsValidHostname(x))
            {
                // Reports the caller's original text rather than the normalized form, so the
                // caller sees what it sent.
                invalid.Add(h);
                continue;
            }
            // Spellings that normalize alike are merged: "Mail.Example.com" and
            // "mail.example.com." both become "mail.example.com".
            if (!normalized.Contains(x)) normalized.Add(x);
        }
        // Over the cap, the error list gets a single marker entry such as "> 100" instead of
        // naming hosts.
        if (normalized.Count > MaxHostnames) invalid.Add($"> {MaxHostnames}");
        // A non-empty result means rejection: nothing is written and the in-memory list is
        // unchanged. An empty result means the save succeeded.
        if (invalid.Count > 0) return invalid;

        normalized.Sort(StringComparer.Ordinal);
        // Writes a temporary file and then moves it over the target, so a failed write leaves the
        // previous file in place.
        var tmp = _filePath + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(normalized), ct).ConfigureAwait(false);
        File.Move(tmp, _filePath, overwrite: true);
        // The in-memory list changes only after the move succeeds, so memory never runs ahead of
        // the file.
        lock (_gate)
            _hosts = normalized;
        return Array.Empty<string>();
    }

    /// <summary>
    /// Requires at least one dot, so single-label names are rejected. The regex accepts only
    /// lowercase letters, so callers lowercase the input first.
    /// </summary>
    public static bool IsValidHostname(string host)
        => host.Length <= 253 && host.Contains('.') && HostnameRegex().IsMatch(host);

    /// <summary>
    /// Each label is 1 to 63 characters of a-z, 0-9 or '-', and may not start or end with a hyphen;
    /// at least two labels are needed. "web-mail.example.com" passes, while "-a.example.com" and
    /// "a..com" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.(?!-)[a-z0-9-]{1,63}(?<!-))+$")]
    private static partial System.Text.RegularExpressions.Regex HostnameRegex();

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            // A JSON null document becomes an empty list.
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_filePath)) ?? new List<string>();
            // Unlike SetAsync, loading does not strip a trailing dot, so an entry such as
            // "host.example.com." fails the regex and is dropped without a warning.
            _hosts = list.Select(x => x.Trim().ToLowerInvariant()).Where(IsValidHostname).Distinct().ToArray();
        }
        catch (Exception ex)
        {
            // The assignment to _hosts is the last step of the try block, so after any failure the
            // registry keeps an empty list.
            _logger.LogWarning(ex, "Could not load webmail-hosts.json; starting with an empty list.");
        }
    }
}

/// <summary>
/// Per-user webmail reading preferences. Normalized so every field is always a valid value.
/// </summary>
public sealed record WebmailReadingPreferences
{
    // immediate = mark on open; delay = after MarkReadDelaySeconds; selection = when the message
    // is selected in the reading pane; never = manual only.
    public static readonly string[] MarkReadModes = { "immediate", "delay", "selection", "never" };
    /// <summary>
    /// Normalized falls back to the first entry of each array, which is also the property default.
    /// </summary>
    public static readonly string[] ReplyModes = { "reply", "replyAll" };
    public static readonly string[] ReceiptPolicies = { "ask", "always", "never" };

    /// <summary>
    /// The defaults match the fallbacks Normalized uses, so a new instance is already in normalized
    /// form.
    /// </summary>
    public string MarkReadMode { get; init; } = MarkReadModes[0];
    public int MarkReadDelaySeconds { get; init; } = 5;
    public string DefaultReply { get; init; } = ReplyModes[0];
    public string ReceiptPolicy { get; init; } = ReceiptPolicies[0];
    // Link previews fetch the target site (third-party request), so they are strictly opt-in.
    public bool LinkPreviews { get; init; }

    /// <summary>
    /// Builds a copy with a with-expression. Unknown strings are replaced by the first allowed
    /// value; the match is case-sensitive, so "Delay" becomes "immediate". The delay is clamped to
    /// 0–120, so 300 becomes 120 and -5 becomes 0. LinkPreviews is copied as is.
    /// </summary>
    public WebmailReadingPreferences Normalized() => this with
    {
        MarkReadMode = MarkReadModes.Contains(MarkReadMode) ? MarkReadMode : MarkReadModes[0],
        MarkReadDelaySeconds = Math.Clamp(MarkReadDelaySeconds, 0, 120),
        DefaultReply = ReplyModes.Contains(DefaultReply) ? DefaultReply : ReplyModes[0],
        ReceiptPolicy = ReceiptPolicies.Contains(ReceiptPolicy) ? ReceiptPolicy : ReceiptPolicies[0],
    };
}

/// <summary>Durable wire shape: per-user reading preferences keyed by principal id.</summary>
public sealed class WebmailReadingPreferencesState
{
    /// <summary>
    /// Keyed by principal id. The store may hold values that were not normalized; Get normalizes
    /// them again on read.
    /// </summary>
    public Dictionary<Guid, WebmailReadingPreferences> Users { get; set; } = new();
}

/// <summary>
/// The webmail user's reading preferences, cluster-replicated through the event bus
/// (a device change converges across nodes).
/// </summary>
public sealed class WebmailReadingPreferencesService : BackgroundService
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ClusterJsonStateStore<WebmailReadingPreferencesState> _state;
    private readonly IMailEventBus _eventBus;

    public WebmailReadingPreferencesService(
        IOptions<StorageOptions> storageOptions,
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        ILogger<WebmailReadingPreferencesService> logger)
    {
        _eventBus = eventBus;
        _state = new ClusterJsonStateStore<WebmailReadingPreferencesState>(
            Path.Combine(storageOptions.Value.DataDirectory, "webmail-reading-preferences.json"),
            "webmail_reading_preferences_v1", "webmail-reading-preferences", cluster, logger, Json);
    }

    /// <summary>
    /// Loads the cluster's state before listening for bus updates, and the listening runs until
    /// shutdown. A cancellation caused by stopping is swallowed; any other exception ends the
    /// service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_eventBus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// Normalizes on every read, so entries that arrived through replication in any form are still
    /// returned with valid values. A user with no entry gets defaults, and nothing is stored for
    /// them.
    /// </summary>
    public WebmailReadingPreferences Get(Guid principalId)
        => _state.Current.Users.TryGetValue(principalId, out var s)
            ? s.Normalized()
            : new WebmailReadingPreferences();

    /// <summary>
    /// Normalizes before storing, so the stored value and the returned value are the same. The
    /// update delegate replaces the user's whole entry.
    /// </summary>
    public async Task<WebmailReadingPreferences> SaveAsync(Guid principalId, WebmailReadingPreferences prefs, CancellationToken ct)
    {
        var clean = prefs.Normalized();
        await _state.UpdateAsync(s =>
        {
            s.Users[principalId] = clean;
            return s;
        }, ct).ConfigureAwait(false);
        return clean;
    }
}

/// <summary>
/// Mutable per-user webmail settings. Normalized returns a new instance with every field checked
/// against allowed values; the instance it is called on is left unchanged.
/// </summary>
public sealed class WebmailUserSettings
{
    public static readonly string[] ReadingPanes = { "right", "bottom", "off" };
    public static readonly string[] FolderPaneDensities = { "normal", "compact", "xcompact" };
    public static readonly string[] AfterMoveModes = { "next", "previous", "list" };
    public static readonly string[] QuickActionKinds = { "delete", "read", "flag", "pin", "archive", "move", "snooze", "junk", "none" };
    public static readonly string[] DateFormats = { "auto", "dd.MM.yyyy", "dd/MM/yyyy", "MM/dd/yyyy", "yyyy-MM-dd", "d. MMMM yyyy" };
    public static readonly string[] TimeFormats = { "auto", "HH:mm", "h:mm a" };
    // Bound on the per-folder override maps.
    public const int MaxFolderListViews = 500;

    public string ReadingPane { get; set; } = "right";
    public bool ReadingPaneAllFolders { get; set; } = true;
    public Dictionary<string, string> FolderReadingPane { get; set; } = new();
    public string AfterMoveOrDelete { get; set; } = "next";
    public string OnSignIn { get; set; } = "none";
    public string ListFirstLine { get; set; } = "sender";
    public bool ShowPreviewText { get; set; } = true;
    public bool ListHeaderBar { get; set; } = true;          // Outlook sort/filter bar above the list
    public string FolderPaneDensity { get; set; } = "normal";
    public string BackgroundTheme { get; set; } = string.Empty;   // "preset:<id>" / "custom" / ""
    // Per-folder list display overrides, keyed by folder id.
    public Dictionary<string, MailListView> FolderListView { get; set; } = new();
    public string ConversationOrder { get; set; } = "newestBottom";   // newestBottom | newestTop
    public bool ConversationShowDeleted { get; set; } = false;
    public string ComposeFormat { get; set; } = "html";          // html | plain
    public string ComposeFontFamily { get; set; } = string.Empty;
    public string ComposeFontSize { get; set; } = string.Empty;  // "" | "1".."7"
    public bool SignatureOnNew { get; set; }
    public bool SignatureOnReply { get; set; }
    public List<string> QuickActions { get; set; } = new();      // ordered subset of QuickActionKinds, max 4
    public string Language { get; set; } = string.Empty;          // "" = browser; supported UI locales otherwise
    public string DateFormat { get; set; } = "auto";              // see DateFormats
    public string TimeFormat { get; set; } = "auto";              // auto | HH:mm | h:mm a
    public string TimeZone { get; set; } = string.Empty;          // "" = browser-local; else a TimeZoneInfo id
    public bool PlaySound { get; set; }
    public bool DesktopNotifications { get; set; }
    public bool EmptyTrashOnSignOut { get; set; }
    public bool EasSuppressReadReceipts { get; set; }
    public int WeekStart { get; set; } = -1;                      // -1 locale-derived, else 0, 1 or 6 (0=Sun)
    public string WorkStart { get; set; } = "08:00";              // HH:mm, quick-schedule hour grid start
    public string WorkEnd { get; set; } = "17:00";                // HH:mm, quick-schedule hour grid end
    public List<int> WorkDays { get; set; } = new();              // week columns shown, 0-6 (0=Sun); empty = all seven
    public bool ShowWeekNumbers { get; set; } = false;
    public int DefaultReminderMinutes { get; set; } = 15;         // this client's own NEW timed events
    public int DefaultEventMinutes { get; set; } = 60;            // this client's own NEW event length
    public bool ShowReminders { get; set; } = false;              // surface due reminders as a toast

    /// <summary>
    /// Case-sensitive. A null or unknown value gives the fallback.
    /// </summary>
    private static string Pick(string? v, string[] allowed, string fallback) => v is not null && allowed.Contains(v) ? v : fallback;
    /// <summary>
    /// Blank input gives "". Otherwise the value is trimmed, then cut to max characters, so a
    /// 90-character font name keeps its first 80.
    /// </summary>
    private static string Clip(string? v, int max) => string.IsNullOrWhiteSpace(v) ? string.Empty : (v.Trim().Length <= max ? v.Trim() : v.Trim()[..max]);
    /// <summary>
    /// Accepts only the exact form with two-digit hours: "08:30" and "23:59" pass, while "8:30" and
    /// "24:00" give the fallback.
    /// </summary>
    private static string Clock(string? v, string fallback) => TimeOnly.TryParseExact(v ?? string.Empty, "HH:mm", out var t) ? t.ToString("HH:mm") : fallback;
    /// <summary>
    /// An empty id is accepted. Any other id must exist on the host system, so which ids pass
    /// depends on the server's time zone data.
    /// </summary>
    private static bool IsTimeZone(string tz) => tz.Length == 0 || TimeZoneInfo.TryFindSystemTimeZoneById(tz, out _);

    public WebmailUserSettings Normalized()
    {
        // Keeps only entries whose key parses as a Guid and whose value is a known pane, up to the
        // cap.
        var perFolder = (FolderReadingPane ?? new()).Where(kv => Guid.TryParse(kv.Key, out _) && ReadingPanes.Contains(kv.Value))
            .Take(MaxFolderListViews).ToDictionary(kv => kv.Key, kv => kv.Value);
        // Drops null views and normalizes each remaining view with its own Normalized method.
        var perFolderList = (FolderListView ?? new()).Where(kv => Guid.TryParse(kv.Key, out _) && kv.Value is not null)
            .Take(MaxFolderListViews).ToDictionary(kv => kv.Key, kv => kv.Value.Normalized());
        // Trims each entry and keeps known kinds in their original order, up to four; unknown
        // kinds are skipped before the four are counted.
        var quick = (QuickActions ?? new())
            .Select(a => (a ?? string.Empty).Trim())
            .Where(a => QuickActionKinds.Contains(a))
            .Take(4).ToList();
        // Cut to 64 characters before the time zone lookup.
        var tz = Clip(TimeZone, 64);
        // Rebuilds every field. When ReadingPaneAllFolders is true the per-folder pane map is
        // emptied, so folder overrides survive only while it is off. BackgroundTheme accepts "",
        // "custom" or "preset:" followed by 1–30 lowercase letters, digits or hyphens, so
        // "preset:ocean-2" passes and "preset:Ocean" becomes "". WorkDays keeps 0–6, removes
        // duplicates and sorts, so [5,1,1,9] becomes [1,5]. Reminder and event lengths outside
        // their fixed sets reset to 15 and 60.
        return new WebmailUserSettings
        {
            ReadingPane = Pick(ReadingPane, ReadingPanes, "right"),
            ReadingPaneAllFolders = ReadingPaneAllFolders,
            FolderReadingPane = ReadingPaneAllFolders ? new() : perFolder,
            AfterMoveOrDelete = Pick(AfterMoveOrDelete, AfterMoveModes, "next"),
            OnSignIn = Pick(OnSignIn, new[] { "first", "none" }, "none"),
            ListFirstLine = Pick(ListFirstLine, new[] { "sender", "subject" }, "sender"),
            ShowPreviewText = ShowPreviewText,
            ListHeaderBar = ListHeaderBar,
            FolderPaneDensity = Pick(FolderPaneDensity, FolderPaneDensities, "normal"),
            BackgroundTheme = System.Text.RegularExpressions.Regex.IsMatch(BackgroundTheme ?? string.Empty, @"^(|custom|preset:[a-z0-9-]{1,30})$") ? (BackgroundTheme ?? string.Empty) : string.Empty,
            FolderListView = perFolderList,
            ConversationOrder = Pick(ConversationOrder, new[] { "newestBottom", "newestTop" }, "newestBottom"),
            ConversationShowDeleted = ConversationShowDeleted,
            ComposeFormat = Pick(ComposeFormat, new[] { "html", "plain" }, "html"),
            ComposeFontFamily = Clip(ComposeFontFamily, 80),
            ComposeFontSize = Pick(ComposeFontSize, new[] { "", "1", "2", "3", "4", "5", "6", "7" }, string.Empty),
            SignatureOnNew = SignatureOnNew,
            SignatureOnReply = SignatureOnReply,
            QuickActions = quick,
            Language = Localization.UiLanguages.Normalize(Language) ?? string.Empty,
            DateFormat = Pick(DateFormat, DateFormats, "auto"),
            TimeFormat = Pick(TimeFormat, TimeFormats, "auto"),
            TimeZone = IsTimeZone(tz) ? tz : string.Empty,
            PlaySound = PlaySound,
            DesktopNotifications = DesktopNotifications,
            EmptyTrashOnSignOut = EmptyTrashOnSignOut,
            EasSuppressReadReceipts = EasSuppressReadReceipts,
            WeekStart = WeekStart is (-1) or 0 or 1 or 6 ? WeekStart : -1,
            WorkStart = Clock(WorkStart, "08:00"),
            WorkEnd = Clock(WorkEnd, "17:00"),
            WorkDays = (WorkDays ?? new()).Where(d => d is >= 0 and <= 6).Distinct().Order().ToList(),
            ShowWeekNumbers = ShowWeekNumbers,
            DefaultReminderMinutes = DefaultReminderMinutes is (-1) or 0 or 5 or 10 or 15 or 30 or 60 or 120 or 1440 ? DefaultReminderMinutes : 15,
            DefaultEventMinutes = DefaultEventMinutes is 15 or 30 or 45 or 60 or 90 or 120 ? DefaultEventMinutes : 60,
            ShowReminders = ShowReminders,
        };
    }
}

/// <summary>Persisted auto-reply options beyond the basic subject/body pair: meeting declines,
/// HTML bodies and the separate reply for external senders.</summary>
public sealed class AutoReplyExtras
{
    public bool DeclineNewInvitations { get; set; }
    public bool DeclineExistingMeetings { get; set; }
    public string InternalHtml { get; set; } = string.Empty;
    public string ExternalMode { get; set; } = "same";     // same (mirror inner) / off / custom
    public string ExternalAudience { get; set; } = "all";  // all / external

    public string ExternalSubject { get; set; } = string.Empty;
    public string ExternalBody { get; set; } = string.Empty;
    public string ExternalHtml { get; set; } = string.Empty;
    public string DeclineComment { get; set; } = string.Empty;
    /// <summary>
    /// Lists the allowed ExternalMode values; nothing in this class checks ExternalMode against it.
    /// </summary>
    public static readonly string[] ExternalModes = { "same", "off", "custom" };
}

/// <summary>Per-group self-service policy: whether anyone may join directly and who owns the group.</summary>
public sealed class GroupSelfService
{
    public bool AllowSelfJoin { get; set; }
    public List<string> Owners { get; set; } = new();
}

/// <summary>
/// Holds the per-user and per-group maps, keyed by Guid. Each map starts empty, so a document that
/// leaves out a property still deserializes to an empty map rather than null.
/// </summary>
public sealed class WebmailUserSettingsState
{
    public Dictionary<Guid, WebmailUserSettings> Users { get; set; } = new();
    public Dictionary<Guid, AutoReplyExtras> AutoReplies { get; set; } = new();
    public Dictionary<Guid, GroupSelfService> Groups { get; set; } = new();
    public Dictionary<Guid, string> TenantProfilePolicy { get; set; } = new();
    public Dictionary<Guid, List<MailLabelDef>> Labels { get; set; } = new();
}
