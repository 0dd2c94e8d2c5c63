namespace Evribex.Storage.BackupMx;

/// <summary>Circuit-breaker states for forwarding to a domain's upstream MX.</summary>
public static class BackupMxCircuitStates
{
    /// <summary>
    /// These strings are compared and stored as they stand, so changing a value strands rows
    /// already written with the old text.
    /// </summary>
    public const string Healthy = "healthy";
    public const string Degraded = "degraded";
    public const string Draining = "draining";
}

/// <summary>Lifecycle of a continuity-outbox row awaiting writeback.</summary>
public static class BackupMxContinuityOutboxStates
{
    /// <summary>
    /// A row moves from pending to processing when a worker leases it, then ends as synced or
    /// failed; only the claim call moves it out of pending.
    /// </summary>
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Synced = "synced";
    public const string Failed = "failed";
}

/// <summary>Operating modes of a backup-MX domain.</summary>
public static class BackupMxModes
{
    /// <summary>
    /// Mode names are persisted per domain; renaming one breaks matching against stored rows.
    /// </summary>
    public const string BackupMx = "backup_mx";
    public const string GatewayFirstMx = "gateway_first_mx";
    public const string Continuity = "continuity";
}

/// <summary>Lifecycle of a queued inbound message awaiting forwarding to the tenant's MX.</summary>
public static class BackupMxQueueStates
{
    /// <summary>Accepted at the backup-MX listener and waiting for the forwarder to claim it.</summary>
    public const string Queued = "queued";

    /// <summary>Actively being forwarded to the upstream MX.</summary>
    public const string Processing = "processing";

    /// <summary>Forward attempt failed temporarily; <c>next_attempt_at_utc</c> decides when to retry.</summary>
    public const string Deferred = "deferred";

    /// <summary>Upstream MX accepted the email.</summary>
    public const string Delivered = "delivered";

    /// <summary>Retention window or attempt budget elapsed without successful forward.</summary>
    public const string Expired = "expired";

    /// <summary>Upstream rejected the message.</summary>
    public const string RejectedEop = "rejected_eop";

    /// <summary>Queue item was cancelled before delivery.</summary>
    public const string Cancelled = "cancelled";
}

/// <summary>Origins of a recipient row.</summary>
public static class BackupMxRecipientSources
{
    /// <summary>
    /// Graph-sourced values are written by the directory sync, while the manual values come from
    /// admin edits and are kept apart from the Graph merge.
    /// </summary>
    public const string GraphUser = "graph_user";
    public const string GraphShared = "graph_shared";
    public const string GraphGroup = "graph_group";
    public const string GraphContact = "graph_contact";
    public const string ManualAllow = "manual_allow";
    public const string ManualBlock = "manual_block";
}
