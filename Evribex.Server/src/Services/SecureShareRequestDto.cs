using System;
using System.Collections.Generic;

namespace Evribex.Server.Services;

/// <summary>
/// API-Request für die Anlage eines neuen Secure-Share-Vorgangs.
/// </summary>
public sealed record CreateSecureShareRequestDto(
    string Mode,
    string Subject,
    string MessageText,
    IReadOnlyList<string> Recipients,
    string? Password,
    int? ExpiryDays,
    int? MaxDownloadsPerRecipient,
    bool NotifyOnOpen,
    bool NotifyOnDownload,
    bool NotifyOnUpload,
    bool SendSeparatePasswordMail,
    IReadOnlyList<SecureShareFileInputDto> Files,
    bool IncludePasswordInMail = false,
    bool LinkOnly = false);

/// <summary>
/// Datei-Metadaten einer bereits auf Disk materialisierten Secure-Share-
/// Upload-Datei.
/// </summary>
public sealed record SecureShareStoredFileMeta(
    string FileId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string Sha256Hex,
    string UploadedBy,
    string UploadedFromIp,
    DateTimeOffset UploadedAtUtc);

/// <summary>
/// Eine einzelne Nachverfolgungs-/Audit-Zeile zu einem Secure-Share-Vorgang.
/// </summary>
public sealed record SecureShareAuditEntry(
    string EventId,
    DateTimeOffset TimestampUtc,
    string EventType,
    string? RecipientEmail,
    string? RemoteIp,
    string? UserAgent,
    string? FileName,
    long? SizeBytes,
    string? Sha256Hex,
    string? Detail);
