/*
 * Defines every operations-dashboard metric with a stable short key, an exported metric name,
 * German and English labels, a description, a unit and a comparison sign. Find looks definitions
 * up by key. RateCounters separately maps the seven per-minute keys to the counter names whose
 * sliding 60-second sums give their values, so those names must match the counter entries in All.
 * Each key constant has exactly one entry in All, and the other fifteen entries are gauges read as
 * snapshots.
 */
namespace Evribex.Server.Services.Operations;

/// <summary>Metric keys and definitions for the operations dashboard.</summary>
public static class OpsMetricCatalog
{
    /// <summary>
    /// The seven keys ending in _per_min are the counter-backed rates in RateCounters; a value of
    /// 12 means twelve events counted in the last 60 seconds, not an average over a longer span.
    /// </summary>
    public const string MailInPerMin = "mail_in_per_min";
    public const string MailOutPerMin = "mail_out_per_min";
    public const string DeferredPerMin = "deferred_per_min";
    public const string BouncedPerMin = "bounced_per_min";
    public const string RejectedPerMin = "rejected_per_min";
    public const string SpamPerMin = "spam_per_min";
    public const string AuthFailuresPerMin = "auth_failures_per_min";
    /// <summary>
    /// Although it sits beside the per-minute keys, this is a 60-minute gauge and is absent from
    /// RateCounters, so no sliding sum produces it.
    /// </summary>
    public const string SpamRatePercent = "spam_rate_percent";
    /// <summary>
    /// QueueDeferred counts messages currently waiting, while DeferredPerMin counts deferral
    /// events. A message deferred three times adds to the rate on each deferral but counts at most
    /// once here.
    /// </summary>
    public const string QueueSize = "queue_size";
    public const string QueueDeferred = "queue_deferred";
    public const string QueueOldestAgeMinutes = "queue_oldest_age_minutes";
    /// <summary>
    /// The key says total, but its definition exports evribex_connections_active, which is broken
    /// down by protocol.
    /// </summary>
    public const string ConnectionsTotal = "connections_total";
    /// <summary>
    /// CPU and memory are measured for the server process, not for the whole host.
    /// </summary>
    public const string CpuPercent = "cpu_percent";
    public const string MemoryBytes = "memory_bytes";
    /// <summary>
    /// DiskFreePercent, DiskFreeBytes, CertMinDays and ClusterNodes are the only definitions whose
    /// last argument is '&lt;', since for them a falling value is the concern; every other entry
    /// uses '&gt;'.
    /// </summary>
    public const string DiskFreePercent = "disk_free_percent";
    public const string DiskFreeBytes = "disk_free_bytes";
    /// <summary>
    /// The key says db while the exported name says database, so no rule converts keys to exported
    /// names; map them through the catalog.
    /// </summary>
    public const string DatabaseSizeBytes = "db_size_bytes";
    /// <summary>
    /// Holds the smallest remaining day count across all certificates; per-domain values use a
    /// separate exported name that has no key here.
    /// </summary>
    public const string CertMinDays = "cert_min_days";
    public const string ClusterNodes = "cluster_nodes";
    /// <summary>
    /// AlertsFiring is the only definition whose boolean argument is false.
    /// </summary>
    public const string AlertsFiring = "alerts_firing";
    public const string S3ObjectLockMissing = "s3_object_lock_missing";
    public const string DnsFailoverUnhealthyNodes = "dns_failover_unhealthy_nodes";

    /// <summary>
    /// Does a linear, case-sensitive ordinal scan of All and returns null for an unknown or
    /// differently cased key such as "CPU_PERCENT". All is fully built before any call, because
    /// static initializers complete before a static method runs.
    /// </summary>
    public static OpsMetricDefinition? Find(string key) =>
        All.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.Ordinal));

    /// <summary>Which metrics are per-transfer counters (rate = sliding 60-second sum) vs snapshots.</summary>
    public static readonly IReadOnlyDictionary<string, string> RateCounters = new Dictionary<string, string>
    {
        [MailInPerMin] = "evribex_mail_inbound_total",
        [MailOutPerMin] = "evribex_mail_outbound_total",
        [DeferredPerMin] = "evribex_mail_deferred_total",
        [BouncedPerMin] = "evribex_mail_bounced_total",
        [RejectedPerMin] = "evribex_mail_rejected_total",
        [SpamPerMin] = "evribex_mail_spam_total",
        [AuthFailuresPerMin] = "evribex_auth_failures_total"
    };

    /// <summary>
    /// Positional arguments are key, exported name, 'counter' or 'gauge', unit, German label,
    /// English label, description, a boolean and a comparison sign. Find returns the first match in
    /// this array order. RateCounters is initialized before this field and does not read it, so its
    /// counter names are duplicated and must be edited in both places.
    /// </summary>
    public static readonly IReadOnlyList<OpsMetricDefinition> All = new[]
    {
        new OpsMetricDefinition(MailInPerMin, "evribex_mail_inbound_total", "counter", "per_min",
            "Mails eingehend pro Minute", "Mails in per minute",
            "Messages delivered to local mailboxes (inbound and internal, per recipient).", true, ">"),
        new OpsMetricDefinition(MailOutPerMin, "evribex_mail_outbound_total", "counter", "per_min",
            "Mails ausgehend pro Minute", "Mails out per minute",
            "Messages delivered to remote servers (per recipient).", true, ">"),
        new OpsMetricDefinition(DeferredPerMin, "evribex_mail_deferred_total", "counter", "per_min",
            "Zurückgestellt pro Minute", "Deferred per minute",
            "Outbound delivery attempts deferred with a temporary error.", true, ">"),
        new OpsMetricDefinition(BouncedPerMin, "evribex_mail_bounced_total", "counter", "per_min",
            "Unzustellbar pro Minute", "Bounced per minute",
            "Outbound deliveries failed permanently (bounces).", true, ">"),
        new OpsMetricDefinition(RejectedPerMin, "evribex_mail_rejected_total", "counter", "per_min",
            "Abgewiesen pro Minute", "Rejected per minute",
            "Inbound messages rejected during the SMTP dialogue.", true, ">"),
        new OpsMetricDefinition(SpamPerMin, "evribex_mail_spam_total", "counter", "per_min",
            "Spam pro Minute", "Spam per minute",
            "Inbound messages delivered to Junk or quarantined.", true, ">"),
        new OpsMetricDefinition(AuthFailuresPerMin, "evribex_auth_failures_total", "counter", "per_min",
            "Anmeldefehler pro Minute", "Auth failures per minute",
            "Failed sign-ins on all protocols.", true, ">"),
        new OpsMetricDefinition(SpamRatePercent, "evribex_mail_spam_rate_percent", "gauge", "percent",
            "Spam-Quote (60 min)", "Spam rate (60 min)",
            "Share of inbound messages that were rejected or sent to Junk in the last 60 minutes.", true, ">"),
        new OpsMetricDefinition(QueueSize, "evribex_queue_messages", "gauge", "count",
            "Warteschlange", "Queue size",
            "Messages in the outbound queue (queued, processing or deferred).", true, ">"),
        new OpsMetricDefinition(QueueDeferred, "evribex_queue_deferred_messages", "gauge", "count",
            "Zurückgestellt in Warteschlange", "Deferred in queue",
            "Messages in the outbound queue waiting for a retry.", true, ">"),
        new OpsMetricDefinition(QueueOldestAgeMinutes, "evribex_queue_oldest_age_minutes", "gauge", "minutes",
            "Älteste Mail in Warteschlange", "Oldest queued message",
            "Age of the oldest message in the outbound queue in minutes.", true, ">"),
        new OpsMetricDefinition(ConnectionsTotal, "evribex_connections_active", "gauge", "count",
            "Aktive Verbindungen", "Active connections",
            "Open client connections (label protocol: smtp, imap, pop3, managesieve).", true, ">"),
        new OpsMetricDefinition(CpuPercent, "evribex_process_cpu_percent", "gauge", "percent",
            "CPU (Prozess)", "CPU (process)",
            "CPU usage of the server process across all cores.", true, ">"),
        new OpsMetricDefinition(MemoryBytes, "evribex_process_working_set_bytes", "gauge", "bytes",
            "Arbeitsspeicher (Prozess)", "Memory (process)",
            "Process working set memory in bytes.", true, ">"),
        new OpsMetricDefinition(DiskFreePercent, "evribex_disk_free_percent", "gauge", "percent",
            "Freier Speicherplatz", "Disk free",
            "Free space on the volume of the data directory in percent.", true, "<"),
        new OpsMetricDefinition(DiskFreeBytes, "evribex_disk_free_bytes", "gauge", "bytes",
            "Freier Speicherplatz (Bytes)", "Disk free (bytes)",
            "Free space on the volume of the data directory in bytes.", true, "<"),
        new OpsMetricDefinition(DatabaseSizeBytes, "evribex_database_size_bytes", "gauge", "bytes",
            "Datenbankgröße", "Database size",
            "Size of the SQL database in bytes.", true, ">"),
        new OpsMetricDefinition(CertMinDays, "evribex_tls_certificate_min_expiry_days", "gauge", "days",
            "Zertifikat läuft ab in", "Certificate expires in",
            "Days until the first TLS certificate expires (per domain: evribex_tls_certificate_expiry_days).", true, "<"),
        new OpsMetricDefinition(ClusterNodes, "evribex_cluster_nodes_active", "gauge", "count",
            "Cluster-Knoten", "Cluster nodes",
            "Cluster nodes with a recent heartbeat.", true, "<"),
        new OpsMetricDefinition(AlertsFiring, "evribex_alerts_firing", "gauge", "count",
            "Aktive Alarme", "Alerts firing",
            "Alert rules currently firing on this node.", false, ">"),
        new OpsMetricDefinition(S3ObjectLockMissing, "evribex_s3_object_lock_missing", "gauge", "count",
            "S3-Bucket ohne Object Lock", "S3 bucket without Object Lock",
            "1 when a WORM mode is configured but the S3 bucket was created without Object Lock.", true, ">"),
        new OpsMetricDefinition(DnsFailoverUnhealthyNodes, "evribex_dns_failover_unhealthy_nodes", "gauge", "count",
            "DNS-Failover: Knoten ausgefallen", "DNS failover: nodes down",
            "Nodes the built-in DNS failover agent has taken out of DNS (leader only).", true, ">")
    };
}
