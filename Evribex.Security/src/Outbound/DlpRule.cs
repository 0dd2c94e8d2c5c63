namespace Evribex.Security.Outbound;

/// <summary>
/// One outbound DLP rule: what it detects, what it does on a hit, where it applies and which
/// parts of a message it scans. Built-in rules carry fixed ids ("builtin-…").
/// </summary>
public sealed class DlpRule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool BuiltIn { get; set; }
    public DlpDetectorType DetectorType { get; set; }
    public DlpAction Action { get; set; }
    public DlpSeverity Severity { get; set; }
    /// <summary>When true the rule only applies to recipients outside the organisation.</summary>
    public bool ExternalOnly { get; set; } = true;
    /// <summary>Sender domain the rule is limited to; null for every domain.</summary>
    public string? DomainScope { get; set; }
    public List<string> ExemptSenders { get; set; } = new();
    public List<string> ExemptRecipientDomains { get; set; } = new();
    public int MinMatchCount { get; set; } = 1;
    public string? CustomRegexPattern { get; set; }
    public List<string> CustomKeywords { get; set; } = new();
    public bool ScanSubject { get; set; } = true;
    public bool ScanBody { get; set; } = true;
    public bool ScanAttachments { get; set; } = true;
    public DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
