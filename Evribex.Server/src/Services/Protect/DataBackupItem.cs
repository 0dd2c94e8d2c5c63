using Evribex.Core.Domain;
using System;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// Manifest meta-data for an item archived inside an opaque data-backup
/// container.
/// </summary>
public sealed record DataBackupItem(
    string Key,
    RestoreItemKind Kind,
    string Folder,
    string Subject,
    string From,
    DateTimeOffset DateUtc,
    string Sha256,
    string MessageId,
    string Uid,
    long Size,
    MessageFlags Flags = MessageFlags.Seen,
    DavCollectionKind? CollectionKind = null,
    string? CollectionSlug = null,
    string? HrefName = null,
    string? ContentType = null,
    string? InlineContent = null);
