/*
 * Declares immutable records for chat compliance output: a per-message snapshot, and an export
 * package that wraps those snapshots and reports with export metadata.
 */
using System.Text.Json;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>
/// Keeps both current and original body text alongside the original's SHA-256 hex, plus deletion,
/// edit, legal-hold, open-report and revision details.
/// </summary>
public sealed record ChatComplianceMessageDto(
    Guid MessageId,
    Guid ChannelId,
    string ChannelName,
    string ChannelKind,
    Guid TenantId,
    Guid AuthorPrincipalId,
    string AuthorEmail,
    string? AuthorName,
    string CurrentBody,
    string OriginalBody,
    string OriginalSha256Hex,
    bool IsDeleted,
    DateTimeOffset? DeletedAtUtc,
    Guid? DeletedByPrincipalId,
    DateTimeOffset? EditedAtUtc,
    DateTimeOffset CreatedAtUtc,
    bool ArchivedByLegalHold,
    bool LegalHoldProtected,
    int OpenReportCount,
    IReadOnlyList<ChatMessageRevision> Revisions);

/// <summary>
/// Counts and PackageSha256Hex are plain stored values; nothing here derives them from the lists.
/// </summary>
public sealed record ChatComplianceExportPackageDto(
    string Format,
    DateTimeOffset ExportedAtUtc,
    string ExportedBy,
    Guid? TenantScope,
    bool LegalHoldActive,
    int TotalMessages,
    int TotalReports,
    string PackageSha256Hex,
    IReadOnlyList<ChatComplianceMessageDto> Messages,
    IReadOnlyList<ChatMessageReport> Reports);
