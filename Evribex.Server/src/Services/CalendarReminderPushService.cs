/*
 * A hosted background worker that finds calendar alarms falling due and delivers them as reminders
 * over up to three channels: web push, mobile app push and notifications. ExecuteAsync waits
 * briefly and then calls RunOnceAsync once per timer tick. Each round collects the principals
 * reachable on any channel, loads their calendar items in the time window, parses the items that
 * carry alarms and asks CalendarAlarms.Due which alarms are due. It drops alarms for occurrences
 * the principal declined and deduplicates the rest before sending. The _sent map persists across
 * rounds and is pruned at the start of each one; BuildPayload and ReminderText are static helpers
 * that produce the localized text and link.
 */
using System.Collections.Concurrent;
using System.Globalization;

using Evribex.Core.Abstractions;
using Evribex.Protocols.Calendar;
using Evribex.Server.Localization;
using Evribex.Server.Services.Notifications;

namespace Evribex.Server.Services;

/// <summary>
/// The calendar reminder push worker. Every <see cref="Interval"/> it walks the calendar items with
/// alarms inside [now − MaxLate, now + Lookahead] under the leader lock, for principals that have a
/// push subscription, a mobile device or reminder notifications. Occurrences the principal declined
/// are skipped; each reminder is deduplicated locally and, in a cluster, through ephemeral entries.
/// </summary>
public sealed class CalendarReminderPushService : BackgroundService
{
    private readonly IMailStore _store;
    private readonly WebPushService _push;
    private readonly Evribex.Server.Services.Notifications.NotificationService? _notify;
    private readonly UserLanguageService? _languages;
    private readonly MobileAppPushService? _mobilePush;
    private readonly IClusterCoordinator _cluster;
    private readonly ILogger<CalendarReminderPushService> _logger;
    /// <summary>
    /// Set to the server's local zone in the constructor; used for display whenever an event has no
    /// TZID, and always for the mobile link's date.
    /// </summary>
    private readonly TimeZoneInfo _fallbackZone;

    /// <summary>The leader lock every reminder worker contends for.</summary>
    public const long ReminderLeaderLockId = 8555202632L;

    /// <summary>
    /// Cluster-wide dedup entries live under this namespace, keyed by the same "item id|alarm key"
    /// strings as _sent.
    /// </summary>
    private const string EphemeralNamespace = "calrem-sent";

    public bool Enabled { get; }
    public TimeSpan Interval { get; }
    public TimeSpan MaxLate { get; }
    public TimeSpan Lookahead { get; }

    /// <summary>Sent reminders (item id · alarm key) → the trigger time in UTC.</summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _sent =
        new(StringComparer.Ordinal);

    /// <summary>The process start (UTC); on a lone node the sweep never looks back before it.</summary>
    private readonly DateTimeOffset _startedAtUtc = DateTimeOffset.UtcNow;

    public CalendarReminderPushService(
        IMailStore store,
        WebPushService push,
        IClusterCoordinator cluster,
        IConfiguration config,
        ILogger<CalendarReminderPushService> logger,
        Evribex.Server.Services.Notifications.NotificationService? notify = null,
        UserLanguageService? languages = null,
        MobileAppPushService? mobilePush = null)
    {
        _store = store;
        _push = push;
        _notify = notify;
        _languages = languages;
        _mobilePush = mobilePush;
        _cluster = cluster;
        _logger = logger;
        var section = config.GetSection("WebPush:CalendarReminders");
        Enabled = section.GetValue("Enabled", defaultValue: true);
        // Configured values outside the ranges are clamped, not rejected: IntervalSeconds 5
        // becomes 10 seconds and 3600 becomes 900; MaxLate stays within 1–1440 minutes and
        // Lookahead within 1–60 days.
        Interval = TimeSpan.FromSeconds(Math.Clamp(section.GetValue("IntervalSeconds", 60), 10, 900));
        MaxLate = TimeSpan.FromMinutes(Math.Clamp(section.GetValue("MaxLateMinutes", 15), 1, 1440));
        Lookahead = TimeSpan.FromDays(Math.Clamp(section.GetValue("LookaheadDays", 8), 1, 60));
        _fallbackZone = TimeZoneInfo.Local;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!Enabled)
        {
            _logger.LogInformation("Calendar reminder push is switched off (WebPush:CalendarReminders:Enabled).");
            return;
        }

        try
        {
            // The do/while runs a round about five seconds after start and then once per tick;
            // PeriodicTimer folds missed ticks together, so a round that runs longer than Interval
            // is followed by at most one immediate extra round.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(Interval);
            do
            {
                try
                {
                    // Any exception other than cancellation is logged and the loop continues, so
                    // one failed round does not stop the worker.
                    await RunOnceAsync(DateTimeOffset.UtcNow, stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Calendar reminder round failed.");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normal shutdown
        }
    }

    /// <summary>One sweep: find due reminders for subscribed principals and push them. Returns the push count.</summary>
    public async Task<int> RunOnceAsync(DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        if (!Enabled) return 0;
        // The lease is disposed only when the method returns, so the lock is held for the whole
        // round, sends included.
        await using var lease = await _cluster.TryAcquireLeaderLockAsync(ReminderLeaderLockId, ct).ConfigureAwait(false);
        if (lease is null) return 0; // another node leads this round
        // Lower bound: the sweep window. On a lone node the process-start instant is the floor too.
        var after = nowUtc - MaxLate;
        // Example: a lone node started at 10:00, now 10:05 and MaxLate 15 minutes gives 09:50,
        // which is raised to 10:00. After a restart _sent is empty, and without an active cluster
        // no ephemeral entries are consulted, so alarms from before the start are not swept again.
        if (!_cluster.IsClusterActive && after < _startedAtUtc) after = _startedAtUtc;

        // An entry is dropped once its trigger lies more than MaxLate plus one hour before now.
        // With MaxLate 15 minutes at 12:00, anything that triggered before 10:45 goes, an hour
        // before the window's lower bound.
        foreach (var (k, v) in _sent) // expire old dedup memory
        {
            var key = k;
            var floor = v;
            if (floor < nowUtc - MaxLate - TimeSpan.FromHours(1)) _sent.TryRemove(key, out _);
        }

        // This is the union of the three sources, with duplicates removed by ToHashSet; an
        // optional service that is not registered contributes no ids.
        var subjects = _push.SubscribedPrincipalIds()
            .Concat(_mobilePush?.BoundPrincipalIds() ?? [])
            .Concat(_notify?.CalendarReminderPrincipalIds() ?? [])
            .ToHashSet();
        if (subjects.Count == 0) return 0;
        var items = await _store.ListCalendarItemsInWindowAsync(
            after, nowUtc + Lookahead, subjects, 20000, ct).ConfigureAwait(false);

        // This is a per-round cache from principal id to own lowercase addresses, with null for a
        // missing, inactive or deleted principal, so each principal is looked up at most once per
        // round.
        var addresses = new Dictionary<Guid, HashSet<string>?>();
        var sent = 0;
        foreach (var item in items)
        {
            var target = item.PrincipalId;
            var viaPush = _push.HasSubscriptions(target);
            // Channel flags are checked per item, and the item is skipped only when no channel
            // applies.
            var viaNotify = _notify?.WantsCalendarReminders(target) == true; var viaMobile = _mobilePush?.HasDevices(target) == true;
            if (!viaPush && !viaMobile && !viaNotify) continue;
            // cheap precheck before parsing — only VALARM-carrying items matter
            if (!item.RawData.Contains("BEGIN:VALARM", StringComparison.OrdinalIgnoreCase)) continue;
            CalendarObject? cal;
            List<CalendarAlarmInstance> due;
            try
            {
                cal = CalendarObject.Parse(item.RawData);
                if (cal?.Master is null) continue;
                // A parse or alarm error skips only this item and is logged at debug level.
                due = CalendarAlarms.Due(cal, item.HrefName, after, nowUtc, Lookahead);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "Calendar reminder: item {ItemId} skipped (unreadable alarm data).", item.Id);
                continue;
            }
            if (due.Count == 0) continue;

            // The lookup is deferred until an item actually has due alarms, so principals with
            // nothing due cost no store calls.
            if (!addresses.TryGetValue(target, out var mine)) { mine = await OwnAddressesAsync(target, ct).ConfigureAwait(false); addresses[target] = mine; }
            if (mine is null) continue; // inactive or deleted principal

            foreach (var alarm in due)
            {
                // The check uses the occurrence's own component, so declining one instance of a
                // recurring event suppresses only that instance.
                if (HasDeclined(alarm.Occurrence.Component, mine)) continue; // already declined ⇒ nothing to remind
                var dedupe = $"{item.Id:N}|{alarm.Key}";
                // The key is the item id in N format, "|", then the alarm key. It is recorded
                // before any send, so an alarm whose sends all throw is still treated as sent on
                // this node in later rounds.
                if (!_sent.TryAdd(dedupe, alarm.TriggerUtc)) continue; // already sent by this node
                // Multi-node: another node may already have sent it
                if (_cluster.IsClusterActive
                    && await _cluster.GetEphemeralAsync(EphemeralNamespace, dedupe, consumeOnRead: false, ct).ConfigureAwait(false) is not null)
                    continue;
                if (_cluster.IsClusterActive)
                {
                    // TTL is MaxLate + Lookahead + one day; with the defaults that is 15 minutes +
                    // 8 days + 1 day, longer than an alarm can stay inside the sweep window.
                    await _cluster.SetEphemeralAsync(EphemeralNamespace, dedupe, "1",
                        MaxLate + Lookahead + TimeSpan.FromDays(1), ct).ConfigureAwait(false);
                }
                // Each channel has its own try, so a failing channel does not stop the others. A
                // web push adds one to the count; the mobile and notification channels add only
                // when web push is off for this principal.
                if (viaPush) { try
                {
                    await _push.SendToPrincipalAsync(target,
                        BuildPayload(cal, item.HrefName, alarm, nowUtc, _fallbackZone, LangOf(target)),
                        "", ct).ConfigureAwait(false);
                    sent++;
                } catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Calendar reminder push skipped."); }
                }

                if (viaMobile) {
                    try {
                    var (title, text) = ReminderText(cal, alarm, nowUtc, _fallbackZone, LangOf(target));
                    // Unlike BuildPayload, the day for the mobile link is taken from _fallbackZone
                    // alone, ignoring the event's TZID and the all-day case.
                    var local = alarm.Occurrence.StartUtc.ToOffset(_fallbackZone.GetUtcOffset(alarm.Occurrence.StartUtc));
                    var day = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // The account parameter is the principal's Guid in its default hyphenated
                    // form.
                    var mobileUri = $"/mail/?app=calendar&event={Uri.EscapeDataString(item.HrefName)}&date={day}&account={target}";
                    await _mobilePush!.PublishEventAsync(target, "calendar", title, text, mobileUri, null, null, ct).ConfigureAwait(false);
                    if (!viaPush) sent++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Mobile calendar reminder push skipped."); }
                }

                if (viaNotify) { try
                {
                    var (title, text) = ReminderText(cal, alarm, nowUtc, _fallbackZone, LangOf(target));
                    var material = await _notify!.NotifyCalendarReminderAsync(target, title, text, ct).ConfigureAwait(false);
                    // The count rises only when the notification service reports a positive
                    // result.
                    if (material > 0 && !viaPush) sent++;
                    } catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogDebug(ex, "Calendar reminder notification skipped."); } // best-effort
                }
            }
        }

        return sent;
    }

    /// <summary>The recipient's stored language preference; <c>de</c> when none is available.</summary>
    private string LangOf(Guid principalId) => _languages?.ForUser(principalId, "de") ?? "de";

    /// <summary>
    /// Returns null for a missing, inactive or deleted principal. Otherwise it returns the
    /// lowercased addresses plus the lowercased principal name, so the ordinal set matches the
    /// lowercased attendee emails in HasDeclined.
    /// </summary>
    private async Task<HashSet<string>?> OwnAddressesAsync(Guid principalId, CancellationToken ct)
    {
        var addressPrincipal = await _store.GetPrincipalByIdAsync(principalId, ct).ConfigureAwait(false);
        if (addressPrincipal is null || !addressPrincipal.IsActive || addressPrincipal.DeletedAtUtc is not null)
            return null;
        var addresses = await _store.ListAddressesAsync(addressPrincipal.Id, ct).ConfigureAwait(false);
        var own = addresses.Select(a => a.Address.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        own.Add(addressPrincipal.Name.ToLowerInvariant());
        return own;
    }

    /// <summary>The occurrence has one of the principal's own attendee entries answered DECLINED.</summary>
    public static bool HasDeclined(ICalComponent ev, IReadOnlySet<string> ownAddresses)
        => CalendarEventFields.GetAttendees(ev).Any(a =>
            ownAddresses.Contains(a.Email.ToLowerInvariant()) && a.PartStat.Equals("DECLINED", StringComparison.OrdinalIgnoreCase));

    /// <summary>The web push payload: title, body and the calendar link of the occurrence's day.</summary>
    public static object BuildPayload(CalendarObject cal, string hrefName, CalendarAlarmInstance alarm,
        DateTimeOffset nowUtc, TimeZoneInfo fallbackZone, string lang = "de")
    {
        var (title, body) = ReminderText(cal, alarm, nowUtc, fallbackZone, lang);
        var occ = alarm.Occurrence;
        // The TZID comes from the occurrence component, then from the master, and the fallback
        // zone is used when neither has one.
        var tzid = cal.GetTzId(occ.Component) ?? cal.GetTzId(cal.Master) ?? string.Empty;
        var tzBase = tzid.Length > 0 ? cal.Zones(tzid) : fallbackZone;
        DateTime dateOnly;
        // A timed start is converted into the event zone before its date is taken. For example,
        // 23:30 UTC in Europe/Berlin in summer (UTC+2) becomes 01:30, so the link shows the next
        // day. An all-day start uses the UTC date of StartUtc without conversion.
        if (!occ.AllDay)
        {
            var start = TimeZoneInfo.ConvertTime(occ.StartUtc, tzBase);
            dateOnly = start.Date;
        }
        else
        {
            var start = occ.StartUtc;
            dateOnly = start.UtcDateTime.Date;
        }
        var day = dateOnly.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var url = "/mail/?app=calendar&event=" + Uri.EscapeDataString(hrefName) + "&date=" + day;
        return new
        {
            title,
            body,
            url,
            tag = $"{alarm.OccurrenceKey}|{alarm.TriggerUtc.ToUnixTimeMilliseconds()}",
            kind = "calendar-reminder",
            hrefName,
            date = day,
        };
    }

    /// <summary>
    /// The reminder's title (summary or "untitled") and body (day label with time range or all-day
    /// text, plus the location), localized for <paramref name="lang"/>.
    /// </summary>
    public static (string Title, string Body) ReminderText(CalendarObject cal, CalendarAlarmInstance alarm,
        DateTimeOffset nowUtc, TimeZoneInfo fallbackZone, string lang = "de")
    {
        // An unrecognized language normalizes to null and falls back to "de".
        lang = UiLanguages.Normalize(lang) ?? "de";
        var occ = alarm.Occurrence;
        var ev = occ.Component;
        var tzid = cal.GetTzId(ev) ?? cal.GetTzId(cal.Master) ?? string.Empty;
        var tzBase = tzid.Length > 0 ? cal.Zones(tzid) : fallbackZone;
        var culture = UiLanguages.Culture(lang);
        // German and English force "HH:mm"; other languages use the culture's short time pattern.
        var twentyFourHour = lang == "de" || lang == "en";

        var local = TimeZoneInfo.ConvertTime(occ.StartUtc, tzBase);
        var localEnd = TimeZoneInfo.ConvertTime(occ.EndUtc, tzBase);
        var today = TimeZoneInfo.ConvertTime(nowUtc, tzBase).Date;
        // The label is "today" or "tomorrow" relative to now in the event zone. For example, now
        // at 22:00 Monday and a start at 09:00 Tuesday gives the tomorrow text. Other days use
        // "ddd dd.MM." for de, "ddd MM/dd" for en, and "ddd" plus the culture's month-day pattern
        // otherwise.
        var day = occ.AllDay ? occ.StartUtc.UtcDateTime.Date : local.Date;
        var label = day == today ? I18n.T(lang, "server.reminder.today", null)
            : day == today.AddDays(1) ? I18n.T(lang, "server.reminder.tomorrow", null)
            : day.ToString(lang == "de" ? "ddd dd.MM."
                : lang == "en" ? "ddd MM/dd"
                : "ddd " + culture.DateTimeFormat.MonthDayPattern, culture);
        var timeFormat = twentyFourHour ? "HH:mm" : culture.DateTimeFormat.ShortTimePattern;
        var when = occ.AllDay
            ? I18n.T(lang, "server.reminder.allDay", new { date = label })
            : I18n.T(lang, "server.reminder.timeRange", new
            {
                date = label,
                start = local.ToString(timeFormat, culture),
                end = localEnd.ToString(timeFormat, culture),
            });

        var location = ev.GetText("LOCATION").Trim();
        var summary2 = ev.GetText("SUMMARY").Trim();
        // The title is capped at 120 characters and the body at 200. The body joins the time text
        // and the location with " · ", or is the time text alone when there is no location.
        return (Clip(summary2.Length > 0 ? summary2 : I18n.T(lang, "server.reminder.untitled", null), 120),
            Clip(location.Length > 0 ? when + " · " + location : when, 200));
    }

    /// <summary>
    /// For example, a 250-character body with max 200 keeps the first 197 characters and appends
    /// "...", giving exactly 200. A string at or under max is returned unchanged.
    /// </summary>
    private static string Clip(string s, int max) => s.Length > max ? s[..(max - 3)] + "..." : s;
}
