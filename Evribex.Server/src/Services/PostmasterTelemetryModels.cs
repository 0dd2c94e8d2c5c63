/*
 * Data shapes for postmaster telemetry: ingest settings, stored DMARC aggregate and TLS-RPT
 * reports with their per-source rows and per-policy results, and one state object holding the
 * settings, both report lists and a backfill flag. There are no methods, so every default comes
 * from the property initializers below.
 */
using System.Text.Json.Serialization;
using Evribex.Server.Endpoints;

namespace Evribex.Server.Services;

public sealed class PostmasterTelemetrySettings
{
    public bool AutoIngestEnabled { get; set; } = true;
    public bool RequireAuthenticatedReporter { get; set; } = true;
    public string TargetFolderName { get; set; } = "DMARC-Reports";
    public bool AutoMarkRead { get; set; }
    public bool AutoMoveToFolder { get; set; }
    public int RetentionDays { get; set; } = 90;
    public List<string> TrustedOwnIps { get; set; } = [];
}

public sealed class StoredDmarcReport
{
    /// <summary>
    /// CreateVersion7 makes time-ordered GUIDs, so ids created later generally sort after earlier
    /// ones.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string DedupKey { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC moment of construction, not to when the report was received or parsed.
    /// </summary>
    public DateTimeOffset IngestedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ReporterFrom { get; set; } = string.Empty;
    public string ReportingOrg { get; set; } = string.Empty;
    public string ReportId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string PublishedPolicy { get; set; } = "none";
    public DateTimeOffset BeginUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    /// <summary>
    /// Nothing here keeps the passed and failed counts adding up to this total; whoever fills the
    /// report must keep them consistent.
    /// </summary>
    public int TotalMessages { get; set; }
    public int PassedMessages { get; set; }
    public int FailedMessages { get; set; }
    /// <summary>
    /// Stored, not computed. For example, 45 passed of 60 should be written as 75, but nothing here
    /// ties this value to the counts.
    /// </summary>
    public double PassRatePercent { get; set; }
    public bool ReporterAuthenticated { get; set; }
    public List<StoredDmarcSourceRow> Rows { get; set; } = [];
}

public sealed class StoredDmarcSourceRow
{
    public string SourceIp { get; set; } = string.Empty;
    public int Count { get; set; }
    public string Disposition { get; set; } = "none";
    /// <summary>
    /// Both alignments default to "fail", so a row whose result was never assigned reads as
    /// failing.
    /// </summary>
    public string DkimAlignment { get; set; } = "fail";
    public string SpfAlignment { get; set; } = "fail";
    public string HeaderFrom { get; set; } = string.Empty;
    public string? DkimDomain { get; set; }
    public string? SpfDomain { get; set; }
}

public sealed class StoredTlsRptReport
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public string DedupKey { get; set; } = string.Empty;
    public DateTimeOffset IngestedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ReporterFrom { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    public string ReportId { get; set; } = string.Empty;
    public DateTimeOffset BeginUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public int TotalSuccessfulSessions { get; set; }
    public int TotalFailedSessions { get; set; }
    public bool ReporterAuthenticated { get; set; }
    public List<StoredTlsRptPolicy> Policies { get; set; } = [];
    public List<string> Domains { get; set; } = [];
}

public sealed class StoredTlsRptPolicy
{
    public string PolicyType { get; set; } = "sts";
    public string PolicyDomain { get; set; } = string.Empty;
    public int SuccessfulSessions { get; set; }
    public int FailedSessions { get; set; }
    public List<string> FailureDetails { get; set; } = [];
}

public sealed class PostmasterTelemetryState
{
    public PostmasterTelemetrySettings Settings { get; set; } = new();
    public List<StoredDmarcReport> DmarcReports { get; set; } = [];
    public List<StoredTlsRptReport> TlsRptReports { get; set; } = [];
    /// <summary>
    /// Starts false for a new state object and is only a stored flag; nothing in this file sets it.
    /// </summary>
    public bool InitialBackfillCompleted { get; set; }
}

/// <summary>
/// Dmarc and TlsRpt are both nullable, and nothing here ties Kind to which one is non-null.
/// </summary>
public sealed record PostmasterInlineReportDto(
    string Kind,
    DmarcAggregateAnalysisDto? Dmarc,
    TlsRptAnalysisDto? TlsRpt,
    IReadOnlyList<string> OwnServerIps);
