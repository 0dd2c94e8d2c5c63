/*
 * Takes one archived message from a source connector, buffers its MIME once and rejects it if it
 * is empty or cannot be parsed. Before anything is written it claims a deduplication slot keyed by
 * the content SHA-256 and the Message-ID hash. A claimed message then gets the archive mailbox's
 * service principal, which is created once under a per-mailbox semaphore, and a folder chain under
 * that principal. It is then stored as a retention-aware blob and a message row, indexed for
 * search and, if attachments still need OCR, queued for OCR. Per-mailbox counters record stored,
 * duplicate and rejected outcomes, and any exception after the claim releases the slot before it
 * is rethrown.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Storage.Archive;
using Evribex.Storage.Indexing;
namespace Evribex.Server.Services.ArchiveSources;

/// <summary>Speist archivierte Nachrichten in ARCHIVIERTE Postfächer und die Volltextsuche.</summary>
public sealed partial class ArchiveIngestSink : IArchiveIngestSink
{
    /// <summary>Präfix des Namens der Dienst-Principals, die je Archivpostfach angelegt werden.</summary>
    public const string PrincipalNamePrefix = "xarchive-";
    /// <summary>
    /// Used when a folder path yields no segments, and matched case-insensitively at the top level
    /// to reuse the principal's Inbox.
    /// </summary>
    public const string DefaultFolder = "INBOX";

    private readonly ArchiveSourceStore _archive;
    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    private readonly IDocumentExtractor _extractor;
    private readonly ISearchEngine _search;
    private readonly IOcrIndexingQueue _ocrQueue;
    private readonly IOptions<ArchiveSourcesOptions> _options;
    private readonly ILogger<ArchiveIngestSink> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Shared by principal creation, keyed by archive mailbox id, and folder creation, keyed by
    /// principal id; entries are never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _folderLocks = new();
    /// <summary>
    /// Caches the id of the last folder of a path, keyed by principal and the lowercased
    /// slash-joined path; only the leaf id is cached, not its parents.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Principal, string Folder), Guid> _folders = new();

    public ArchiveIngestSink(
        ArchiveSourceStore archive, IMailStore store, IBlobStore blobs,
        IDocumentExtractor extractor, ISearchEngine search, IOcrIndexingQueue ocrQueue,
        IOptions<ArchiveSourcesOptions> options, ILogger<ArchiveIngestSink> logger,
        TimeProvider? time = null)
    {
        _archive = archive; _store = store; _blobs = blobs; _extractor = extractor;
        _search = search; _ocrQueue = ocrQueue; _options = options; _logger = logger;
        // Falls back to the system clock when no TimeProvider is supplied; all timestamps and
        // retention dates in ingestion come from this clock.
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Convenience overload for connectors that have no journal envelope to keep.
    /// </summary>
    public Task<IngestOutcome> IngestAsync(ArchivedMessage message, CancellationToken ct)
        => IngestAsync(message, null, ct);

    /// <summary>
    /// Stores one archived message: the raw MIME is read once, hashed and deduplicated per
    /// archive mailbox (content hash or Message-ID), written as a blob under the source's lock
    /// and retention, appended to the archive principal's folder and indexed. The journal
    /// connector passes the envelope of the journal report along.
    /// </summary>
    public async Task<IngestOutcome> IngestAsync(ArchivedMessage message, string? envelopeJson, CancellationToken ct)
    {
        // An unknown mailbox is rejected directly rather than through RejectAsync, because there
        // is no record whose counters could be bumped.
        ArchivedMailboxRecord? mbx = await _archive.GetMailboxAsync(message.Mailbox.Id, ct).ConfigureAwait(false);
        if (mbx is null)
        {
            return new IngestOutcome(IngestStatus.Rejected, null, "Unknown archive mailbox.");
        }
        ArchiveSourceRecord? source = await _archive.GetSourceAsync(mbx.SourceId, ct).ConfigureAwait(false);
        if (source is null)
        {
            return await RejectAsync(mbx, "Unknown archive source.", ct).ConfigureAwait(false);
        }

        byte[] raw;
        await using (Stream mimeStream = await message.OpenMime(ct).ConfigureAwait(false))
        {
            // SizeHint only presizes the buffer when it is between 1 and int.MaxValue - 1,
            // otherwise 64 KiB is used; the copy grows past either size as needed.
            using var buffer = new MemoryStream(message.SizeHint is > 0 and < int.MaxValue ? (int)message.SizeHint.Value : 64 * 1024);
            await mimeStream.CopyToAsync(buffer, ct).ConfigureAwait(false);
            // These bytes are reused for hashing, parsing, the blob write and extraction, each
            // through its own read-only MemoryStream, so the connector's stream is read only once.
            raw = buffer.ToArray();
        }
        if (raw.Length == 0)
        {
            return await RejectAsync(mbx, "Empty message.", ct).ConfigureAwait(false);
        }

        MimeKit.MimeMessage mime;
        try
        {
            // Only FormatException counts as a rejection; any other failure propagates, and since
            // no slot has been claimed yet there is nothing to release.
            mime = await MimeKit.MimeMessage.LoadAsync(new MemoryStream(raw, writable: false), ct).ConfigureAwait(false);
        }
        catch (FormatException ex)
        {
            return await RejectAsync(mbx, "Not a MIME message: " + ex.Message, ct).ConfigureAwait(false);
        }

        // Lowercase hex of the exact raw bytes, so copies that differ in even one header byte
        // produce different hashes.
        string sha = Convert.ToHexStringLower(SHA256.HashData(raw));
        string? messageIdHash = MessageIdHash(mime.MessageId);
        DateTimeOffset now = _time.GetUtcNow();
        // The null-forgiving operator does not change the value, so a message without a Message-ID
        // is claimed with a null hash and is deduplicated only by content.
        ArchiveClaimResult claim = await _archive.TryClaimItemAsync(new ArchiveItemRecord
        {
            MailboxId = mbx.Id, Sha256 = sha, MessageIdHash = messageIdHash!, SourceId = source.Id, TenantId = mbx.TenantId,
            ExternalMessageId = message.ExternalMessageId, EnvelopeJson = envelopeJson, ArchivedAtUtc = now,
        }, ct).ConfigureAwait(false);
        // Every non-Claimed result is reported as Duplicate, with the result's enum name as the
        // reason; nothing has been written, so nothing is released.
        if (claim != ArchiveClaimResult.Claimed)
        {
            // CancellationToken.None lets the counter update finish even when the caller has
            // already cancelled.
            await _archive.AddMailboxCountsAsync(mbx.Id, 0, 1, 0, 0L, CancellationToken.None).ConfigureAwait(false);
            return new IngestOutcome(IngestStatus.Duplicate, sha, claim.ToString());
        }

        try
        {
            Principal owner = await EnsurePrincipalAsync(mbx, ct).ConfigureAwait(false);
            Guid folderId = await EnsureFolderAsync(owner.Id, message.FolderPath, ct).ConfigureAwait(false);
            // Example: RetentionDays 30 gives now + 30 days; null or 0 gives no retention date,
            // and then the lock mode is forced to None whatever the source configures, while
            // LegalHold is passed through unchanged.
            DateTimeOffset? retainUntil = source.RetentionDays is > 0 ? now.AddDays(source.RetentionDays.Value) : null;
            BlobDescriptor blob = await _blobs.PutAsync(new MemoryStream(raw, writable: false), new BlobWriteRequest
            {
                LockMode = retainUntil is null ? BlobLockMode.None : source.LockMode,
                RetainUntilUtc = retainUntil,
                LegalHold = source.LegalHold,
            }, ct).ConfigureAwait(false);
            await _store.UpsertBlobRefAsync(blob, ct).ConfigureAwait(false);

            // Stage-1 extraction supplies the body text, the attachment names and texts, and the
            // flag for pending OCR that drives the OCR status and job below.
            ExtractedMailContent extracted = await _extractor.ExtractStage1Async(new MemoryStream(raw, writable: false), ct).ConfigureAwait(false);
            var (flags, keywords) = MapFlags(message.Flags);
            MailMessageMeta meta = await _store.AppendMessageAsync(new MailMessageMeta
            {
                PrincipalId = owner.Id,
                MailboxId = folderId,
                BlobSha256Hex = blob.Sha256Hex,
                SizeBytes = raw.LongLength,
                InternalDateUtc = message.ReceivedUtc ?? (mime.Date != default ? mime.Date : now),
                Flags = flags,
                Keywords = keywords,
                FromAddress = mime.From.ToString(),
                ToAddresses = mime.To.ToString(),
                CcAddresses = mime.Cc.ToString(),
                Subject = mime.Subject ?? string.Empty,
                MessageIdHeader = string.IsNullOrEmpty(mime.MessageId) ? string.Empty : "<" + mime.MessageId.Trim('<', '>') + ">",
                HasAttachments = extracted.Attachments.Count > 0,
                OcrStatus = extracted.HasPendingOcrAttachments ? OcrIndexStatus.Pending : OcrIndexStatus.None,
                RetainUntilUtc = retainUntil,
            }, ct).ConfigureAwait(false);
            // Links the claimed item to the new message id; it runs uncancellable so the link is
            // not skipped once the message has been appended.
            await _archive.CompleteItemAsync(mbx.Id, sha, meta.Id, CancellationToken.None).ConfigureAwait(false);

            // Attachment names are joined with spaces, and attachment texts with newlines after
            // dropping blank ones; the same text is handed on to the OCR job.
            string names = string.Join(' ', extracted.Attachments.Select(a => a.FileName));
            string attachmentText = string.Join('\n', extracted.Attachments.Select(a => a.ExtractedText)
                .Where(t => !string.IsNullOrWhiteSpace(t)));
            await _search.IndexMessageAsync(new IndexedDocument(
                meta.Id, owner.Id, folderId, meta.Uid, meta.InternalDateUtc, meta.SizeBytes,
                meta.FromAddress, meta.ToAddresses, meta.CcAddresses, meta.Subject,
                extracted.BodyText, names, attachmentText), ct).ConfigureAwait(false);
            if (extracted.HasPendingOcrAttachments)
            {
                await _ocrQueue.EnqueueAsync(new OcrIndexingJob(meta.Id, blob.Sha256Hex, attachmentText), ct).ConfigureAwait(false);
            }

            // Records one stored message and its raw size in bytes, uncancellable like the other
            // counter updates.
            await _archive.AddMailboxCountsAsync(mbx.Id, 1, 0, 0, raw.LongLength, CancellationToken.None).ConfigureAwait(false);
            return new IngestOutcome(IngestStatus.Stored, sha, null);
        }
        catch
        {
            // The slot is freed so a later sync can store the message again.
            await _archive.ReleaseItemAsync(mbx.Id, sha, CancellationToken.None).ConfigureAwait(false);
            // A bare rethrow keeps the original exception and stack for the connector once the
            // slot is released.
            throw;
        }
    }

    /// <summary>
    /// SHA-256 (hex, klein) über die normalisierte Message-ID ohne spitze Klammern;
    /// null bei leerer Message-ID.
    /// </summary>
    public static string? MessageIdHash(string? messageId)
    {
        // Trims whitespace, then every leading or trailing angle bracket, then whitespace again: "
        // <a@b> " hashes as "a@b", and "<>" or null yields null.
        string normalized = (messageId ?? string.Empty).Trim().Trim('<', '>').Trim();
        return normalized.Length == 0
            ? null
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// Bumps the rejection counter only when a mailbox record exists; the outcome never carries a
    /// hash.
    /// </summary>
    private async Task<IngestOutcome> RejectAsync(ArchivedMailboxRecord? mbx, string reason, CancellationToken ct)
    {
        if (mbx is not null)
        {
            await _archive.AddMailboxCountsAsync(mbx.Id, 0, 0, 1, 0L, CancellationToken.None).ConfigureAwait(false);
        }
        return new IngestOutcome(IngestStatus.Rejected, null, reason);
    }

    /// <summary>Bildet IMAP-Flags auf <see cref="MessageFlags"/> ab und sammelt zulässige benutzerdefinierte Schlüsselwörter.</summary>
    public static (Evribex.Core.Domain.MessageFlags Map, string[] CustomKeywords) MapFlags(IReadOnlyList<string> flags)
    {
        var map = MessageFlags.None;
        var kw = new List<string>();
        // A null list is treated as empty, and null entries are treated as blank and skipped.
        foreach (var raw in flags ?? Array.Empty<string>())
        {
            var f = (raw ?? string.Empty).Trim();
            if (f.Length == 0)
            {
                continue;
            }
            // Matching is case-insensitive; \Deleted and \Recent are dropped on purpose, so they
            // are neither mapped nor kept as keywords.
            switch (f.ToLowerInvariant())
            {
                case "\\seen" or "seen" or "read": map |= MessageFlags.Seen; break;
                case "\\answered" or "answered": map |= MessageFlags.Answered; break;
                case "\\flagged" or "flagged": map |= MessageFlags.Flagged; break;
                case "\\draft" or "draft": map |= MessageFlags.Draft; break;
                case "\\deleted" or "\\recent": break;
                default:
                    // Keywords must not start with a backslash, must be at most 64 characters and
                    // may use only printable ASCII without spaces or the listed IMAP specials;
                    // duplicates are compared case-sensitively. Example:
                    // ["\\Seen","Important","Important","My Label"] gives Seen and ["Important"].
                    if (!f.StartsWith('\\') && f.Length <= 64 && f.All(c => c > 32 && c < 127 && (c is not ('(' or ')' or '{' or '%' or '*' or '"' or ']')))
                        && !kw.Contains(f))
                    {
                        kw.Add(f);
                    }
                    break;
            }
        }
        return (map, kw.ToArray());
    }

    /// <summary>Liefert den Dienst-Principal eines Archivpostfachs und legt ihn bei Bedarf einmalig an.</summary>
    public async Task<Principal> EnsurePrincipalAsync(ArchivedMailboxRecord mbx, CancellationToken ct)
    {
        // Optimierung: gespeicherter Claim spart die Mutex-Arbeit; der eigentliche Schutz
        // steht darunter (ohne ihn liefen zwei parallele Ausführungen
        // zweimal durch GetOrAdd und gaben verschiedene Principals zurück).
        if (mbx.PrincipalId is { } claim && await _store.GetPrincipalByIdAsync(claim, ct).ConfigureAwait(false) is { } known)
        {
            return known;
        }
        // Keyed by archive mailbox id, so concurrent ingests for the same mailbox serialise here.
        SemaphoreSlim gate = _folderLocks.GetOrAdd(mbx.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The record is read again under the lock to see a principal created by a caller that
            // held the lock first; it falls back to the passed record if the lookup returns null.
            ArchivedMailboxRecord fresh = await _archive.GetMailboxAsync(mbx.Id, ct).ConfigureAwait(false) ?? mbx;
            if (fresh.PrincipalId is { } existing && await _store.GetPrincipalByIdAsync(existing, ct).ConfigureAwait(false) is { } keep)
            {
                // Writing the id back into the caller's record lets later calls with the same
                // object take the fast path above.
                mbx.PrincipalId = existing;
                return keep;
            }
            // A service principal with no admin role, no password, zero quota and zero outbound
            // limit, named by the prefix plus the mailbox id as 32 hex digits.
            Principal principal = new()
            {
                Id = Guid.CreateVersion7(), TenantId = fresh.TenantId, Type = PrincipalType.Service,
                Role = AdminRole.None, Name = PrincipalNamePrefix + fresh.Id.ToString("N"),
                DisplayName = DisplayNameFor(fresh), PasswordPhc = null, IsActive = true,
                QuotaBytes = 0, OutboundDailyLimit = 0,
            };
            await _store.UpsertPrincipalAsync(principal, ct).ConfigureAwait(false);
            await _store.EnsureDefaultMailboxesAsync(principal.Id, ct).ConfigureAwait(false);
            fresh.PrincipalId = principal.Id;
            // The mailbox record is persisted with the new principal id while the lock is still
            // held, so later callers find the id under the lock.
            await _archive.UpsertMailboxAsync(fresh, ct).ConfigureAwait(false);
            mbx.PrincipalId = principal.Id;
            return principal;
        }
        finally
        {
            gate.Release();
        }
    }

    public static string DisplayNameFor(ArchivedMailboxRecord m)
        => "Archiv - " + (string.IsNullOrWhiteSpace(m.DisplayName) ? m.Address : $"{m.DisplayName} <{m.Address}>");

    /// <summary>Legt alle Ebenen eines IMAP-Ordnerpfades (z.B. "Archiv/Posteingang") an und liefert die Id des letzten Ordners.</summary>
    public async Task<Guid> EnsureFolderAsync(Guid principalId, string folderPath, CancellationToken ct)
    {
        // Backslashes count as separators, segments are trimmed and empty ones dropped, each is
        // cut to 200 characters, and only the first 16 levels are kept; " A\\B//C " becomes
        // ["A","B","C"].
        string[] parts = folderPath.Replace('\\', '/').Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Length > 200 ? p[..200] : p).Take(16).ToArray();
        if (parts.Length == 0)
        {
            parts = new[] { DefaultFolder };
        }
        // Lowercasing lets paths that differ only in case share one cache entry and resolve to the
        // same folders.
        string key = string.Join('/', parts).ToLowerInvariant();
        // Lock-free fast path; the second lookup under the lock catches a path that another caller
        // finished meanwhile.
        if (_folders.TryGetValue((principalId, key), out Guid hit))
        {
            return hit;
        }
        SemaphoreSlim gate = _folderLocks.GetOrAdd(principalId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_folders.TryGetValue((principalId, key), out hit))
            {
                return hit;
            }
            // Default mailboxes are ensured first so that the Inbox and other special-use folders
            // exist for the top-level match.
            await _store.EnsureDefaultMailboxesAsync(principalId, ct).ConfigureAwait(false);
            IReadOnlyList<Mailbox> mailboxes = await _store.ListMailboxesAsync(principalId, ct).ConfigureAwait(false);
            var boxes = mailboxes.ToList();
            Mailbox? current = null;
            // Walks the path level by level; current is the parent for the next level, and null
            // means the top level.
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i];
                Mailbox? match = null;
                if (i == 0)
                {
                    // Oberste Ebene: bekannte Sonderordner (z.B. INBOX) wiederverwenden,
                    // Archiv und Papierkorb jedoch nie als Ziel einer Übernahme nutzen.
                    SpecialUseFolder? target = name.Equals(DefaultFolder, StringComparison.OrdinalIgnoreCase)
                        ? SpecialUseFolder.Inbox : MailDeliveryPipeline.WellKnownFolderUse(name);
                    if (target is SpecialUseFolder.Archive or SpecialUseFolder.Trash)
                    {
                        target = null;
                    }
                    if (target is { } use)
                    {
                        match = boxes.FirstOrDefault(b => b.SpecialUse == use);
                    }
                }
                // A level whose name equals an existing Archive or Trash folder at the same
                // position is renamed to "name (Archiv)", so the message goes to a separate folder
                // and never into that special folder.
                if (match is null && boxes.Any(b => b.ParentId == current?.Id &&
                    b.SpecialUse is SpecialUseFolder.Archive or SpecialUseFolder.Trash &&
                    string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    name += " (Archiv)";
                }
                match ??= boxes.FirstOrDefault(b => b.ParentId == current?.Id &&
                    b.SpecialUse is not (SpecialUseFolder.Archive or SpecialUseFolder.Trash) &&
                    string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    match = new Mailbox { PrincipalId = principalId, ParentId = current?.Id, Name = name, SpecialUse = SpecialUseFolder.None };
                    await _store.UpsertMailboxAsync(match, ct).ConfigureAwait(false);
                    // Adding the new folder to the local list lets deeper levels of the same path
                    // find it as their parent.
                    boxes.Add(match);
                }
                current = match;
            }
            _folders[(principalId, key)] = current!.Id;
            return current.Id;
        }
        finally
        {
            gate.Release();
        }
    }
}
