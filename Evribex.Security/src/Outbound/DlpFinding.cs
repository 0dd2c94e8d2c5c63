using System.Collections.Generic;

namespace Evribex.Security.Outbound;

/// <summary>
/// One pattern / keyword / exact-data match. Masked previews only -- never raw.
/// </summary>
public sealed record DlpFinding(string RuleId, string RuleName, DlpDetectorType DetectorType, DlpAction RuleAction, string Location, string? MaskedMatch, int Count, DlpSeverity Severity);

/// <summary>
/// One outbound draft attachment input -- filename, declared content type, plus
/// an optional base64 body and pre-extracted plain text.
/// </summary>
public sealed record DlpDraftAttachmentInput(string FileName, string? ContentType = null, string? ContentBase64 = null, string? ExtractedText = null);

/// <summary>
/// An outbound draft to be inspected before send.
/// </summary>
public sealed record DlpDraftInput(string FromAddress, IReadOnlyList<string> Recipients, string Subject, string TextBody, string HtmlBody, IReadOnlyList<DlpDraftAttachmentInput>? Attachments = null);

/// <summary>
/// Result of an outbound DLP scan. Findings masked.
/// </summary>
public sealed record DlpScanResult(DlpAction Action, IReadOnlyList<DlpFinding> Findings, IReadOnlyList<string> TriggeredRuleIds, bool HasSensitiveAttachments, bool HasSensitiveBodyOrSubject, bool Truncated, long ScanDurationMs);
