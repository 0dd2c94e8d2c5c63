using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// One configured archive source (mirrors the persisted row; never logged with its ciphertext).
/// </summary>
public sealed record ArchiveSourceInfo(
    Guid Id,
    Guid TenantId,
    ArchiveSourceKind Kind,
    string Name,
    bool Enabled,
    string SettingsJson, // the source's OWN (non-secret) settings only; secrets live encrypted in archive_source_secret
    int? RetentionDays); // NULL = keep forever

/// <summary>
/// What every adapter receives to do its job: the source row, a just-in-time secret resolver, and a
/// source-labelled logger. Adapter code stays innocent of DI, config shape, and log redaction.
/// </summary>
public sealed record ArchiveSourceContext(
    ArchiveSourceInfo Source,
    IArchiveSecretStore Secrets,
    ILogger Log,
    TimeProvider Clock);

/// <summary>
/// A mailbox as reported by the source itself, before it has an archive-side Id.
/// </summary>
public sealed record DiscoveredMailbox(
    string ExternalId, // EWS PrimarySmtpAddress / IMAP account key — stable, cross-reinstall
    string Address,
    string DisplayName);

/// <summary>
/// A mailbox already known to the archive: Id is the archive's own key, SourceId ties it back to
/// ArchiveSourceInfo.Id.
/// </summary>
public sealed record ArchivedMailboxRef(
    Guid Id,
    Guid SourceId,
    string ExternalId,
    string Address);

/// <summary>
/// A message as handed from an adapter to the archive; its content is opened through OpenMime, and
/// only when the archive decides to store it.
/// </summary>
public sealed record ArchivedMessage(
    ArchivedMailboxRef Mailbox,
    string FolderPath,
    string ExternalMessageId,
    DateTimeOffset? ReceivedUtc,
    IReadOnlyList<string> Flags,
    // Raw MIME, streamed — NEVER JSON (footgun). A factory, evaluated ONLY if the message is new:
    // EWS buys a full Message per id, so dedup-before-fetch keeps steady-state sync off the wire.
    Func<CancellationToken, Task<Stream>> OpenMime,
    long? SizeHint = null);
