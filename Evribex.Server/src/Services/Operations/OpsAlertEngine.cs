/*
 * Evaluates alert rules against metric readings by moving each rule's caller-owned state between
 * "ok", "pending" and "firing", and turns the resulting transitions into notification titles and
 * texts. Evaluate changes the state object on every call, so readings for one rule must be passed
 * in time order with the same state. BuildNotification relies on FormatValue and the metric
 * catalog to show thresholds and values with units. DefaultRules supplies starter rules and
 * appends HaRules.
 */
namespace Evribex.Server.Services.Operations;

public sealed record OpsAlertNotification( string Kind, Guid RuleId, string RuleName, string Metric,
  string MetricLabel, string Operator, double Threshold, double? Value, string Severity, string NodeId,
  DateTimeOffset AtUtc, string Title, string Text );

public sealed class OpsAlertHistoryEntry
{
  /// <summary>
  /// Each new entry gets a fresh random Id unless one is assigned.
  /// </summary>
  public Guid Id { get; set; } = Guid.NewGuid();
  public DateTimeOffset AtUtc { get; set; }
  public string Kind { get; set; } = "";
  public Guid? RuleId { get; set; }
  public string RuleName { get; set; } = "";
  public string Metric { get; set; } = "";
  public string Operator { get; set; } = "";
  public double? Value { get; set; }
  public double Threshold { get; set; }
  public string Severity { get; set; } = "";
  public string NodeId { get; set; } = "";
  public bool Notified { get; set; }
  public List<string> Deliveries { get; set; } = new();
}

public static class OpsAlertEngine
{
  public static readonly string[] Operators = new[] { ">", ">=", "<", "<=" };

  /// <summary>
  /// An operator outside Operators yields false, so such a rule never breaches.
  /// </summary>
  public static bool Compare( double value, string op, double threshold ) => op switch
  {
    ">" => value > threshold,
    ">=" => value >= threshold,
    "<" => value < threshold,
    "<=" => value <= threshold,
    _ => false
  };

    // Advance the state for a rule given the current metric value. Returns a transition
    // when a notification should be sent. Hysteresis and cooldown are based on UTC timestamps.
  public static OpsAlertTransition? Evaluate( OpsAlertRule rule, OpsAlertRuleState state, double? value, DateTimeOffset now )
  {
    // This is set even when the reading is missing, so it records attempts rather than readings.
    state.LastEvaluatedUtc = now;
    if( value is not double v || double.IsNaN( v ) )
      return null;           // The source is unavailable, neither fire nor recover.
    state.LastValue = v;
    var breach = Compare( v, rule.Operator, rule.Threshold );
    // Negative minutes are clamped to zero, which means firing at once or having no cooldown.
    var for_ = TimeSpan.FromMinutes( Math.Max( 0, rule.ForMinutes ) );
    var cooldown = TimeSpan.FromMinutes( Math.Max( 0, rule.CooldownMinutes ) );

    if( breach )
    {
      // After switching to pending, the same call falls through to the pending check, so with
      // ForMinutes 0 the first breaching reading fires. With ForMinutes 10, a breach at 12:00
      // makes it pending and a breach at 12:10 fires.
      if( state.Status == "ok" )
      {
        state.Status = "pending";
        state.PendingSinceUtc = now;
      }
      if( state.Status == "pending" && now - state.PendingSinceUtc!.Value >= for_ )
      {
        state.Status = "firing";
        state.FiringSinceUtc = now;
        // Fired is still returned when the cooldown blocks, but with notify false. With a cooldown
        // of 1440 and the last notice 20 hours ago, the rule fires silently and its recovery stays
        // silent too.
        var notify = state.LastNotifiedUtc == null || now - state.LastNotifiedUtc.Value >= cooldown;
        if( notify ) state.LastNotifiedUtc = now;
        state.LastFireNotified = notify;   // Whether the recovery should also be reported.
        return new OpsAlertTransition( OpsAlertTransitionKind.Fired, notify, v );
      }
      // Repeats are measured from the last notice, not from the start of firing, and need
      // RepeatMinutes above zero.
      if( state.Status == "firing" && rule.RepeatMinutes > 0 && state.LastNotifiedUtc != null
        && now - state.LastNotifiedUtc.Value >= TimeSpan.FromMinutes( rule.RepeatMinutes ) )
      {
        state.LastNotifiedUtc = now;
        state.LastFireNotified = true;
        return new OpsAlertTransition( OpsAlertTransitionKind.Repeat, true, v );
      }
      // This covers a breach that is still pending before `for` has elapsed, or a firing rule with
      // no repeat due.
      return null;
    }

    // Recovery: back within limits.
    if( state.Status == "pending" )
    {
      state.Status = "ok";
      state.PendingSinceUtc = null;
      return null;                 // The breach did not last `for` minutes, so nothing was reported.
    }
    if( state.Status == "firing" )
    {
      state.Status = "ok";
      state.PendingSinceUtc = null;
      state.FiringSinceUtc = null;
      // LastFireNotified is not cleared here; the next Fired overwrites it.
      return new OpsAlertTransition( OpsAlertTransitionKind.Recovered, rule.NotifyRecovery && state.LastFireNotified, v );
    }
    // The rule was already ok, or had an unrecognised status, so nothing changes.
    return null;
  }

  // ---- Notifications ----

  public static string FormatValue( string metric, double? value )
  {
    // Byte values use 1024-based units, so 1610612736 gives "1.5 GB" and 52428800 gives "50.0 MB".
    // Invariant culture keeps "." as the decimal point, and an unknown metric or unit falls back
    // to at most two decimals.
    if( value is not double v ) return "-";
    var def = OpsMetricCatalog.Find( metric );
    return def?.Unit switch
    {
      "bytes" => ( v >= 1024.0 * 1024 * 1024
        ? ( v / ( 1024.0 * 1024 * 1024 ) ).ToString( "0.0", System.Globalization.CultureInfo.InvariantCulture ) + " GB"
        : ( v / ( 1024.0 * 1024 ) ).ToString( "0.0", System.Globalization.CultureInfo.InvariantCulture ) + " MB" ),
      "percent" => v.ToString( "0.#", System.Globalization.CultureInfo.InvariantCulture ) + " %",
      "minutes" => v.ToString( "0.#", System.Globalization.CultureInfo.InvariantCulture ) + " min",
      "days" => v.ToString( "0.#", System.Globalization.CultureInfo.InvariantCulture ) + " d",
      "per_min" => v.ToString( "0", System.Globalization.CultureInfo.InvariantCulture ) + "/min",
      _ => v.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ),
    };
  }

  public static OpsAlertNotification BuildNotification( OpsAlertRule rule, string kind, double? value, string nodeId, DateTimeOffset at )
  {
    var def = OpsMetricCatalog.Find( rule.Metric );
    var metricLabel = def?.LabelEn ?? rule.Metric;
    // The threshold is formatted like a value, so a percent rule with threshold 10 reads "<label>
    // < 10 %".
    var condition = $"{metricLabel} {rule.Operator} {FormatValue( rule.Metric, rule.Threshold )}";
    // Any kind other than recovered or test uses the rule's severity in upper case, e.g.
    // "critical" becomes "CRITICAL".
    var sev = kind switch { "recovered" => "RESOLVED", "test" => "TEST", _ => rule.Severity.ToUpperInvariant() };
    var title = $"[evribex {sev}] " + ( string.IsNullOrWhiteSpace( rule.Name ) ? condition : rule.Name );
    var text = kind switch
    {
      "recovered" => $"Resolved on {nodeId}: {metricLabel} is {FormatValue( rule.Metric, value )} (rule: {condition}).",
      "test" => $"Test alert from {nodeId}. Rule: {condition}. Current value: {FormatValue( rule.Metric, value )}.",
      _ => $"Alert on {nodeId}: {metricLabel} is {FormatValue( rule.Metric, value )} (rule: {condition} for {rule.ForMinutes} min)."
    };
    // The time is formatted in its own offset without conversion, so the "UTC" label holds only
    // when at has a zero offset.
    text += $" Time: {at:yyyy-MM-dd HH:mm} UTC.";
    return new OpsAlertNotification( kind, rule.Id, rule.Name, rule.Metric, metricLabel, rule.Operator,
      rule.Threshold, value, rule.Severity, nodeId, at, title, text );
  }

    // Default set of rules, followed by the high-availability rules.
  public static List<OpsAlertRule> DefaultRules() =>
    new List<OpsAlertRule>
    {
      new OpsAlertRule { Name = "Queue stuck", Metric = "queue_oldest_age_minutes", Operator = ">", Threshold = 60, ForMinutes = 10, Severity = "warning" },
      new OpsAlertRule { Name = "Disk almost full", Metric = "disk_free_percent", Operator = "<", Threshold = 10, ForMinutes = 5, Severity = "critical" },
      new OpsAlertRule { Name = "Certificate expires soon", Metric = "cert_min_days", Operator = "<", Threshold = 14, ForMinutes = 0, CooldownMinutes = 1440, Severity = "warning" },
      new OpsAlertRule { Name = "Many failed sign-ins", Metric = "auth_failures_per_min", Operator = ">", Threshold = 50, ForMinutes = 5, Severity = "warning" },
      new OpsAlertRule { Name = "Many bounces", Metric = "bounced_per_min", Operator = ">", Threshold = 20, ForMinutes = 10, Severity = "warning" }
    }.Concat( HaRules() ).ToList();

    // Ready-made rules for the S3 backup target and DNS failover.
  public static List<OpsAlertRule> HaRules() =>
    new()
    {
      new OpsAlertRule { Name = "S3 bucket without Object Lock", Metric = "s3_object_lock_missing", Operator = ">", Threshold = 0, ForMinutes = 0, CooldownMinutes = 1440, Severity = "critical" },
      new OpsAlertRule { Name = "DNS failover: node taken out", Metric = "dns_failover_unhealthy_nodes", Operator = ">", Threshold = 0, ForMinutes = 0, Severity = "critical" }
    };
}
