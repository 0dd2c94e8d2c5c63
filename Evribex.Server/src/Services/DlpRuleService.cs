/*
 * Defines the data for outbound DLP rules and held messages: a record carrying every field needed
 * to create or update a rule, with scoping and scan switches defaulted, and a mutable class
 * describing one message awaiting review.
 */
using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// Create/update payload for a DLP rule.
/// </summary>
public sealed record DlpRuleUpsertDto(
    string Name,
    string? Description,
    bool Enabled,
    DlpDetectorType DetectorType,
    DlpAction Action,
    DlpSeverity Severity,
    bool ExternalOnly = true,
    string? DomainScope = null,
    IReadOnlyList<string>? ExemptSenders = null,
    IReadOnlyList<string>? ExemptRecipientDomains = null,
    int MinMatchCount = 1,
    string? CustomRegexPattern = null,
    IReadOnlyList<string>? CustomKeywords = null,
    bool ScanSubject = true,
    bool ScanBody = true,
    bool ScanAttachments = true);

/// <summary>
/// A message held after a DLP hit, waiting for a reviewer to approve or
/// reject it.
/// </summary>
public sealed class DlpPendingApproval
{
    /// <summary>
    /// Both identifiers are nullable, so an entry can exist without a tenant or sender principal.
    /// </summary>
    public Guid? TenantId { get; set; }
    public Guid? SenderPrincipalId { get; set; }

    public string PendingId { get; set; } = string.Empty;
    public string SenderEmail { get; set; } = string.Empty;
    public List<string> ExternalRecipients { get; set; } = new();
    public string Subject { get; set; } = string.Empty;
    public string Channel { get; set; } = "Outbound";
    public List<DlpFinding> Findings { get; set; } = new();
    public List<string> TriggeredRuleIds { get; set; } = new();
    /// <summary>
    /// Creation and expiry defaults each read the clock at construction; expiry is a fixed 72 hours
    /// later unless a caller assigns it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAtUtc { get; set; } = DateTimeOffset.UtcNow.AddHours(72);

    public string? ProtectedMimeSnapshot { get; set; }
    public long OriginalSizeBytes { get; set; }
    /// <summary>
    /// Status starts at the enum's default value, and the review fields below stay null until
    /// assigned.
    /// </summary>
    public DlpApprovalStatus Status { get; set; }
    public string? ReviewedBy { get; set; }
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    public string? ReviewNote { get; set; }
}
