using System.Collections.Concurrent;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed record MapiPreparedSubmission(Guid ActorId, SendDelegation? Delegation, byte[] Mime, string[] Recipients, bool SaveSentCopy, Guid? SentMailboxId = null);

/// <summary>Deferred (immediate=1) submissions awaiting their undo window:
/// RopSubmitMessage enqueues rather than sending; the queue flushes due items (and deletes the
/// store's pending-marker copy of each as it goes), and an undoing RopAbortSubmit removes the
/// marker plus the queue entry. Entries deliberately survive their session — Send then Disconnect
/// within one profile session is the common shape and the send must still go out after the window.
/// Purely in-memory because the store marker already carries the durable state + cross-process
/// visibility; a cold start just leaves the marker in place pending the next successful send.</summary>
public sealed class MapiOutboundQueue
{
    /// <summary>0x7DF60102 — a PT_BINARY property tag under which the store's pending-marker copy
    /// carries the serialized deferred submission (see <see cref="Serialize"/>).</summary>
    public const uint PendingTag = 0x7DF60102u;

    /// <summary>
    /// Keyed by owner plus marker object key, so one marker has at most one queued entry.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid, string), Entry> _entries = new();

    public int Count => _entries.Count;

    /// <summary>
    /// Adding for a key already queued replaces the earlier entry and its deadline rather than
    /// queuing a second send.
    /// </summary>
    public void Add(Entry entry) => _entries[(entry.OwnerId, entry.ObjectKey)] = entry;

    public bool Contains(Guid ownerId, string objectKey) => _entries.ContainsKey((ownerId, objectKey));

    public bool TryRemove(Guid ownerId, string objectKey) => _entries.TryRemove((ownerId, objectKey), out _);

    /// <summary>Remove and return every entry whose deadline has passed.</summary>
    public List<Entry> TakeDue(DateTimeOffset now)
    {
        var due = new List<Entry>();
        // The removal has to succeed here before an entry counts as due, so an entry taken out by
        // TryRemove in the meantime is never returned or sent.
        foreach (var e in _entries.Values.Where(e => e.DueUtc <= now))
            if (_entries.TryRemove((e.OwnerId, e.ObjectKey), out var removed)) due.Add(removed);
        return due;
    }

    /// <summary>
    /// The delegation is stored by the owner's id rather than as the principal record. CopyToOwner
    /// is written as false when there is no delegation.
    /// </summary>
    public static byte[] Serialize(Entry e) => JsonSerializer.SerializeToUtf8Bytes(new Persisted(
        e.DueUtc, e.Submission.ActorId, e.Submission.Mime, e.Submission.Recipients, e.Submission.SaveSentCopy,
        e.Submission.Delegation?.Owner.Id, e.Submission.Delegation?.FromAddress,
        e.Submission.Delegation?.Mode, e.Submission.Delegation?.SaveSentCopyToOwner ?? false,
        e.Submission.SentMailboxId));

    /// <summary>Rehydrate a marker's blob; null when the blob doesn't deserialise (a pre-existing
    /// marker from an older build — cold start re-sends it only if its due time already passed).
    /// The delegating principal is re-resolved by id (its record can change between store
    /// restarts); if it's gone, the submission falls back to a plain send as the actor.</summary>
    public static async Task<Entry?> DeserializeAsync(Guid ownerId, string key, byte[] data, IMailStore store, CancellationToken ct)
    {
        Persisted? p;
        // A malformed blob yields null rather than an exception.
        try { p = JsonSerializer.Deserialize<Persisted>(data); }
        catch (JsonException) { return null; }
        // A JSON null literal deserialises without throwing, so it needs its own check.
        if (p is null) return null;
        SendDelegation? delegation = null;
        // A delegation is rebuilt only when both the owner id and the mode were saved.
        if (p.DelegationOwnerId is { } ownerIdOfDelegate && p.Mode is { } mode)
        {
            var delegate_ = await store.GetPrincipalByIdAsync(ownerIdOfDelegate, ct).ConfigureAwait(false);
            // A missing From address falls back to the principal's Name.
            if (delegate_ is not null) delegation = new SendDelegation(delegate_, p.DelegationFrom ?? delegate_.Name, mode, p.CopyToOwner);
        }
        // The owner and key come from the caller, not from the blob.
        return new Entry(ownerId, key, p.DueUtc, new MapiPreparedSubmission(p.ActorId, delegation, p.Mime, p.Recipients, p.SaveSentCopy, p.SentMailboxId));
    }

    private sealed record Persisted(DateTimeOffset DueUtc, Guid ActorId, byte[] Mime, string[] Recipients, bool SaveSentCopy, Guid? DelegationOwnerId, string? DelegationFrom, SendDelegationMode? Mode, bool CopyToOwner, Guid? SentMailboxId = null);
    public sealed record Entry(Guid OwnerId, string ObjectKey, DateTimeOffset DueUtc, MapiPreparedSubmission Submission);
}
