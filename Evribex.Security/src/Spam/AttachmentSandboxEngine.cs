/*
 * Declares three immutable positional records with no logic of their own; a report nests its
 * findings as a list, so whatever fills them sets every value rule.
 */
using System.Collections.Generic;

namespace Evribex.Security.Spam;

public sealed record AttachmentSecurityFinding(
    string Code,
    string Severity,
    double ScoreDelta,
    string Title,
    string Detail);

/// <summary>
/// Generated record equality compares the list members by reference, so reports holding equal items
/// in separate lists are unequal.
/// </summary>
public sealed record AttachmentSandboxReport(
    int Index,
    string FileName,
    string DeclaredContentType,
    string DetectedFileType,
    string DetectedMimeType,
    long SizeBytes,
    string Sha256Hex,
    double ShannonEntropy,
    string Verdict,
    double RiskScore,
    string SummaryBadge,
    bool MagicMismatch,
    bool IsEncryptedArchive,
    bool HasMacrosOrActiveContent,
    bool CanDisarmCdr,
    string CloudHashVerdict,
    string CloudMalwareFamily,
    IReadOnlyList<AttachmentSecurityFinding> Findings,
    IReadOnlyList<string> ArchiveEntries,
    IReadOnlyList<string> ExtractedUrls,
    IReadOnlyList<string> BehavioralIndicators,
    string SafeTextPreview);

/// <summary>
/// Equality compares DisarmedBytes by array reference, not by content.
/// </summary>
public sealed record CdrDisarmResult(
    bool WasModified,
    string DisarmedFileName,
    string DisarmedContentType,
    byte[] DisarmedBytes,
    IReadOnlyList<string> RemovedComponents);
