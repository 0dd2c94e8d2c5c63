/*
 * Evaluates operations alert rules against live metric values on a fixed timer and records each
 * state change. It also sends notifications for those changes to configured targets and keeps a
 * bounded history of them on disk. Rule settings live in a cluster-wide JSON store, and every
 * update is normalized before it is saved. Per-rule runtime state is kept in memory and handed to
 * OpsAlertEngine, which decides whether a rule fires, repeats or recovers. Each transition, and
 * each manual test, goes through NotifyAsync, which dispatches, appends to the history, saves the
 * history file and publishes an "Alert" event on the mail event bus.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Operations;

/// <summary>
/// Cluster-weiter Alarmierender. Wertet die Metriken zyklisch aus, schaltet die Zustände
/// über <see cref="OpsAlertEngine"/> und sendet die Übergänge über die Benachrichtigungsziele.
/// </summary>
public sealed class OpsAlertService : BackgroundService
{
    /// <summary>Größe des internen Verlaufs (Übergänge).</summary>
    public const int MaxHistory = 500;

    /// <summary>
    /// Indented output, passed to the settings store for the settings JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Sentinel compared by reference: while ValueSource still holds this exact delegate,
    /// evaluation reads values from the metrics collector instead.
    /// </summary>
    private static readonly Func<string, double?> DefaultSource = _ => null;

    private readonly OpsMetricsCollector _metrics;
    private readonly IOpsAlertDispatcher _dispatcher;
    private readonly IClusterCoordinator _cluster;
    private readonly IMailEventBus _bus;
    private readonly ILogger<OpsAlertService> _logger;
    private readonly TimeProvider _time;
    private readonly ClusterJsonStateStore<OpsAlertSettings> _settings;
    private readonly string _historyPath;
    /// <summary>
    /// Runtime state per rule id, created on first evaluation and dropped by Normalize when the
    /// rule disappears.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, OpsAlertRuleState> _states = new();
    /// <summary>
    /// Guards _history, which evaluation, test sends, History and SaveHistory all read or change.
    /// </summary>
    private readonly Lock _historyLock = new();
    private readonly List<OpsAlertHistoryEntry> _history = [];
    /// <summary>
    /// Allows one evaluation pass at a time, so timer ticks and direct calls to EvaluateOnceAsync
    /// do not interleave on the same rule states.
    /// </summary>
    private readonly SemaphoreSlim _evalLock = new(1, 1);

    /// <summary>Wertquelle für die Metriken; standardmäßig der Metrik-Sammler.</summary>
    public Func<string, double?> ValueSource { get; set; } = DefaultSource;

    public OpsAlertService(OpsMetricsCollector metrics, IOpsAlertDispatcher dispatcher, IClusterCoordinator cluster,
        IMailEventBus bus, IOptions<StorageOptions> storage, ILogger<OpsAlertService> logger, TimeProvider? time = null)
    {
        _metrics = metrics;
        _dispatcher = dispatcher;
        _cluster = cluster;
        _bus = bus;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _settings = new ClusterJsonStateStore<OpsAlertSettings>(
            Path.Combine(storage.Value.DataDirectory, "ops-alerts.json"),
            "ops_alerts_v1", "ops-alerts", cluster, logger, Json);
        _historyPath = Path.Combine(storage.Value.DataDirectory, "ops-alert-history.json");
        LoadHistory();
        // Lets the metrics collector report how many enabled rules are currently firing.
        metrics.AlertsFiringProvider = () => FiringCount;
    }

    /// <summary>Aktuelle (normalisierte) Einstellungen.</summary>
    public OpsAlertSettings Settings => _settings.Current;

    /// <summary>Laufzeitzustände pro Regel (für die Bedien-UI).</summary>
    public IReadOnlyDictionary<Guid, OpsAlertRuleState> States => _states;

    /// <summary>Anzahl ausgelöster aktiver Regeln.</summary>
    public int FiringCount => _states.Count(kv => kv.Value.Status == "firing"
        && Settings.Rules.Any(r => r.Id == kv.Key && r.Enabled));

    /// <summary>Letzte Übergänge (neueste zuerst).</summary>
    public IReadOnlyList<OpsAlertHistoryEntry> History(int limit)
    {
        using var _ = _historyLock.EnterScope();
        // Limit is clamped to 1..500, so 0 still returns one entry and 1000 returns at most 500,
        // newest first.
        return _history.TakeLast(Math.Clamp(limit, 1, MaxHistory)).Reverse().ToList();
    }

    public Task<OpsAlertSettings> UpdateSettingsAsync(Action<OpsAlertSettings> change, CancellationToken ct)
        => _settings.UpdateAsync(s =>
        {
            // Runs inside the store's update, so normalization always applies after the caller's
            // change and before the settings are stored.
            change(s);
            Normalize(s);
            return s;
        }, ct);

    private void Normalize(OpsAlertSettings s)
    {
        foreach (var rule in s.Rules)
        {
            // A null name becomes empty, and names are cut to 120 characters after trimming.
            rule.Name = (rule.Name ?? string.Empty).Trim();

            if (rule.Name.Length > 120)
                rule.Name = rule.Name[..120];

            // Unknown operators fall back to ">".
            if (!OpsAlertEngine.Operators.Contains(rule.Operator, StringComparer.Ordinal))
                rule.Operator = ">";

            // For-duration is capped at 1440 minutes; cooldown and repeat at 10080 minutes.
            rule.ForMinutes = Math.Clamp(rule.ForMinutes, 0, 1440);
            rule.CooldownMinutes = Math.Clamp(rule.CooldownMinutes, 0, 10080);
            rule.RepeatMinutes = Math.Clamp(rule.RepeatMinutes, 0, 10080);
            rule.Severity = rule.Severity is "info" or "warning" or "critical"
                ? rule.Severity
                : "warning";
            // Keeps only ids of existing targets, without duplicates: [A, A, X] with no target X
            // becomes [A].
            rule.TargetIds = rule.TargetIds.Where(id => s.Targets.Any(t => t.Id == id)).Distinct().ToList();
        }

        // Zustände verwaister Regeln entfernen.
        var ids = s.Rules.Select(r => r.Id).ToHashSet();
        // Keys are copied to a list first so entries can be removed while iterating.
        foreach (var key in _states.Keys.Where(k => !ids.Contains(k)).ToList())
            _states.TryRemove(key, out _);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Setup failures are only logged, so evaluation still starts with whatever settings
            // are current.
            await _settings.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            if (!_settings.Current.Seeded)
                await UpdateSettingsAsync(s =>
                {
                    // Default rules are added only to an empty rule list; both flags are set
                    // either way, so this block runs once per cluster.
                    if (s.Rules.Count == 0) s.Rules.AddRange(OpsAlertEngine.DefaultRules());
                    s.Seeded = true;
                    s.SeededHaRules = true;
                }, stoppingToken).ConfigureAwait(false);
            if (!_settings.Current.SeededHaRules)
                await UpdateSettingsAsync(s =>
                {
                    // HA rules are added only for metrics that no existing rule already watches,
                    // so rules that users kept or edited are not duplicated.
                    s.Rules.AddRange(OpsAlertEngine.HaRules()
                        .Where(r => s.Rules.All(x => x.Metric != r.Metric)));
                    s.SeededHaRules = true;
                }, stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Alert settings could not be initialized.");
        }

        // Settings change listening starts now but is awaited only after the loop ends, so it runs
        // alongside evaluation.
        var listen = _settings.ListenAsync(_bus, stoppingToken);
        try
        {
            // Waits 45 seconds before the first pass, then evaluates every 30 seconds; the
            // do-while runs one pass right after the delay.
            await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            do
            {
                // A failed pass is logged and the loop continues with the next tick.
                try { await EvaluateOnceAsync(stoppingToken).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Alert evaluation failed."); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }

        try { await listen.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Wertet alle Regeln einmal aus.</summary>
    public async Task<IReadOnlyList<OpsAlertHistoryEntry>> EvaluateOnceAsync(CancellationToken ct)
    {
        var created = new List<OpsAlertHistoryEntry>();
        var s = _settings.Current;
        // When alerting is disabled, no states change and an empty list is returned.
        if (!s.Enabled)
            return created;

        await _evalLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Func<string, double?> source = ReferenceEquals(ValueSource, DefaultSource) ? _metrics.GetValue : ValueSource;
            foreach (var rule in s.Rules.Where(r => r.Enabled))
            {
                var state = _states.GetOrAdd(rule.Id, _ => new OpsAlertRuleState());
                var now = _time.GetUtcNow();
                // The engine returns null when the rule's state has no reportable change.
                var transition = OpsAlertEngine.Evaluate(rule, state, source(rule.Metric), now);
                if (transition is null)
                    continue;

                // Any kind other than repeat or recovered is reported as "fired".
                var kind = transition.Kind switch
                {
                    OpsAlertTransitionKind.Repeat => "repeat",
                    OpsAlertTransitionKind.Recovered => "recovered",
                    _ => "fired",
                };
                var n = OpsAlertEngine.BuildNotification(rule, kind, transition.Value, _cluster.NodeId, now);
                // transition.Notify false still records a history entry, marked as suppressed by
                // cooldown.
                created.Add(await NotifyAsync(s, rule, n, transition.Notify, ct).ConfigureAwait(false));
            }
        }
        finally
        {
            _evalLock.Release();
        }

        return created;
    }

    /// <summary>Schickt eine Test-Benachrichtigung — über eine bestehende Regel oder eine Ad-hoc-Testregel.</summary>
    public async Task<OpsAlertHistoryEntry?> SendTestAsync(Guid? ruleId, Guid? targetId, CancellationToken ct)
    {
        var s = _settings.Current;
        var rule = ruleId is null ? null : s.Rules.FirstOrDefault(r => r.Id == ruleId);
        // An unknown rule id yields null instead of a fallback test rule.
        if (ruleId is not null && rule is null)
            return null;
        // Without a rule id, an ad hoc rule on queue_size > 0 is used, aimed at the given target
        // if there is one.
        rule ??= new OpsAlertRule { Name = "Test", Metric = "queue_size", Operator = ">", Threshold = 0, TargetIds = targetId is null ? [] : [targetId.Value] };
        if (targetId is not null && s.Targets.All(x => x.Id != targetId.Value))
            return null;
        // A copy limited to the chosen target, so the stored rule's target list is not changed.
        if (targetId is not null)
            rule = new OpsAlertRule { Id = rule.Id, Name = rule.Name, Metric = rule.Metric, Operator = rule.Operator, Threshold = rule.Threshold, ForMinutes = rule.ForMinutes, Severity = rule.Severity, TargetIds = [targetId.Value] };

        Func<string, double?> source = ReferenceEquals(ValueSource, DefaultSource) ? _metrics.GetValue : ValueSource;
        var n = OpsAlertEngine.BuildNotification(rule, "test", source(rule.Metric), _cluster.NodeId, _time.GetUtcNow());
        // Test sends always dispatch, bypassing any cooldown.
        return await NotifyAsync(s, rule, n, notify: true, ct).ConfigureAwait(false);
    }

    private async Task<OpsAlertHistoryEntry> NotifyAsync(OpsAlertSettings s, OpsAlertRule rule, OpsAlertNotification n,
        bool notify, CancellationToken ct)
    {
        var entry = new OpsAlertHistoryEntry
        {
            AtUtc = n.AtUtc, Kind = n.Kind, RuleId = rule.Id,
            RuleName = string.IsNullOrWhiteSpace(rule.Name) ? n.MetricLabel : rule.Name,
            Metric = rule.Metric,
            Value = n.Value, Threshold = rule.Threshold,
            Operator = rule.Operator, Severity = rule.Severity, NodeId = n.NodeId,
            Notified = notify,
        };

        if (notify)
        {
            // Only enabled targets listed on the rule receive the alert, one awaited send after
            // another.
            foreach (var target in s.Targets.Where(t => t.Enabled && rule.TargetIds.Contains(t.Id)))
            {
                var (ok, error) = await _dispatcher.SendAsync(target, n, s.MailSenderPrincipalId, ct).ConfigureAwait(false);
                // Each delivery reads like "type:name ok (error)"; unnamed targets show a masked
                // address.
                entry.Deliveries.Add($"{target.Type}:{(string.IsNullOrWhiteSpace(target.Name) ? Mask(target) : target.Name)} {(ok ? "ok" : "failed")} ({error})");
            }
        }
        else
        {
            entry.Deliveries.Add("suppressed (cooldown)");
        }

        using (_historyLock.EnterScope())
        {
            _history.Add(entry);
            // Trims the oldest entries so at most 500 remain.
            if (_history.Count > MaxHistory)
                _history.RemoveRange(0, _history.Count - MaxHistory);
        }

        // Saved after the lock is released; SaveHistory takes the lock itself only to serialize.
        SaveHistory();

        // Publish errors are ignored so the entry is still returned after delivery.
        try { _bus.Publish(new MailServerEvent(n.AtUtc, "Alert", n.Title + ": " + n.Text, null)); } catch { }

        return entry;
    }

    private static string Mask(OpsAlertTarget t)
    {
        var a = t.Address.Trim();
        // Webhooks show only their host.
        if (t.Type == "webhook" && Uri.TryCreate(a, UriKind.Absolute, out var u))
            return u.Host;

        // Short addresses are fully hidden; longer ones keep two characters at each end, e.g.
        // "abcdefgh" becomes "ab***gh".
        return a.Length <= 4 ? "***" : a[..2] + "***" + a[^2..];
    }

    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(_historyPath))
                return;

            var loaded = JsonSerializer.Deserialize<List<OpsAlertHistoryEntry>>(File.ReadAllText(_historyPath));
            if (loaded is null)
                return;

            using var _ = _historyLock.EnterScope();
            // Only the newest 500 entries of the file are kept.
            _history.AddRange(loaded.TakeLast(MaxHistory));
        }
        catch (Exception ex)
        {
            // On a read or parse error, the service starts with an empty history.
            _logger.LogWarning(ex, "Could not load the alert history.");
        }
    }

    private void SaveHistory()
    {
        try
        {
            string json;
            using (_historyLock.EnterScope())
            {
                json = JsonSerializer.Serialize(_history);
            }

            // Writes to a .tmp file and then moves it over the history file, so it is replaced in
            // one move and not rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(_historyPath)!);
            var tmp = _historyPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _historyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Save failures are logged only at debug level and do not affect the alert that was
            // just recorded.
            _logger.LogDebug(ex, "Could not save the alert history.");
        }
    }
}
