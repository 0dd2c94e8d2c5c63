using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Services;

/// <summary>
/// Payload carried by a WOPI access token: the file it addresses, the acting user, the
/// write decision and the expiry.
/// </summary>
public sealed record WopiAccessTokenPayload
{
    /// <summary>The opaque file id the token addresses.</summary>
    public required string FileId { get; init; }

    /// <summary>The file kind.</summary>
    public required string FileKind { get; init; }

    /// <summary>The space the file belongs to, when there is one.</summary>
    public Guid? SpaceId { get; init; }

    /// <summary>The file's path, when there is one.</summary>
    public string? Path { get; init; }

    /// <summary>The message id, for mail-backed files.</summary>
    public Guid? MessageId { get; init; }

    /// <summary>The attachment part index, for mail-backed files.</summary>
    public int? AttachmentPartIndex { get; init; }

    /// <summary>The acting user id.</summary>
    public required Guid UserId { get; init; }

    /// <summary>The acting user's e-mail address.</summary>
    public required string UserEmail { get; init; }

    /// <summary>The acting user's display name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Whether the token allows writing the file.</summary>
    public bool CanWrite { get; init; }

    /// <summary>Token expiry.</summary>
    public DateTimeOffset ExpUtc { get; init; }
}

/// <summary>
/// The result of one WOPI lock transition: the status code to answer and the
/// <c>X-WOPI-Lock</c> value to send with it.
/// </summary>
public sealed record WopiLockResult(int StatusCode, string? CurrentLock, string? FailureReason = null)
{
    /// <summary>True when the transition succeeded (HTTP 200).</summary>
    public bool Succeeded => StatusCode == StatusCodes.Status200OK;
}

/// <summary>
/// In-memory, per-file, single-slot WOPI lock state. One <see cref="LockSlot"/> per file,
/// each with its own gate, so distinct files proceed independently.
/// </summary>
/// <remarks>
/// The lock ID is an opaque string up to <see cref="MaxLockIdLength"/> characters, compared
/// ordinally; a missing, empty, over-long, or non-printable-ASCII value is a 400.
/// Expiry is evaluated against an injected <see cref="TimeProvider"/> when a slot is read.
/// Expired slots are swept once the number of slots reaches a threshold, so the map
/// cannot grow without bound. Locks are not persisted.
/// </remarks>
public sealed class WopiLockManager
{
    /// <summary>Maximum accepted <c>X-WOPI-Lock</c> length; longer is a 400.</summary>
    public const int MaxLockIdLength = 1024;

    /// <summary>
    /// Default lock lifetime, refreshed by every Lock/UnlockAndRelock/RefreshLock.
    /// </summary>
    public static readonly TimeSpan DefaultLockTtl = TimeSpan.FromMinutes(30);

    private const int SweepThreshold = 4096;

    private readonly TimeProvider _time;
    private readonly TimeSpan _ttl;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, LockSlot> _slots =
        new(StringComparer.Ordinal);

    public WopiLockManager(TimeProvider? timeProvider = null, TimeSpan? lockTtl = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        // A zero or negative TTL falls back to 30 minutes, because such a lock would expire the
        // moment it was set.
        _ttl = lockTtl is { } ttl && ttl > TimeSpan.Zero ? ttl : DefaultLockTtl;
    }

    /// <summary>LOCK: claim on an empty/expired slot, accept the same ID (expiry refresh), 409 with the current lock on mismatch, 400 on a malformed request ID.</summary>
    public WopiLockResult Lock(string fileId, string lockId)
    {
        if (!IsValidLockId(lockId))
            return new(StatusCodes.Status400BadRequest, CurrentLock: null,
                "Missing or invalid X-WOPI-Lock header.");

    retry:
        SweepExpiredIfNeeded();
        // The factory is static and allocates only a bare slot. If two racing adds each build one,
        // GetOrAdd still returns a single shared instance, so both callers lock the same gate.
        var slot = _slots.GetOrAdd(fileId, static _ => new LockSlot());
        lock (slot.Gate)
        {
            // Removal happens under the gate, so a slot evicted before the gate was taken is
            // replaced by a fresh lookup.
            if (!_slots.TryGetValue(fileId, out var current) || !ReferenceEquals(current, slot))
                goto retry;
            var now = _time.GetUtcNow();
            // A slot that exists but is empty or expired is treated like an absent one, so a stale
            // holder never blocks a new claim.
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                slot.LockId = lockId;
                slot.ExpiresAtUtc = now + _ttl;
                return new(StatusCodes.Status200OK, lockId);
            }

            // Relocking with the same ID only extends the expiry. For example, with a 30 minute
            // TTL, a relock at 10:20 moves the expiry to 10:50.
            if (string.Equals(slot.LockId, lockId, StringComparison.Ordinal))
            {
                slot.ExpiresAtUtc = now + _ttl;
                return new(StatusCodes.Status200OK, slot.LockId);
            }

            // The 409 carries the held ID so the client can report who holds the file.
            return new(StatusCodes.Status409Conflict, slot.LockId, "Lock mismatch.");
        }
    }

    /// <summary>GetLock: 200 with the current ID; an unlocked or expired file answers 200 with an empty lock.</summary>
    public WopiLockResult GetLock(string fileId)
    {
        // An absent slot reads as unlocked and answers 200 with an empty lock, not 404.
        if (!_slots.TryGetValue(fileId, out var slot))
            return new(StatusCodes.Status200OK, string.Empty);

        lock (slot.Gate)
        {
            var now = _time.GetUtcNow();
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                // Clearing an expired ID here means later reads see null without comparing times
                // again.
                slot.LockId = null;
                return new(StatusCodes.Status200OK, string.Empty);
            }

            return new(StatusCodes.Status200OK, slot.LockId);
        }
    }

    /// <summary>RefreshLock: 200 + expiry refresh on an exact match; 409 with the current lock on mismatch or on an unlocked/expired slot; 400 on a malformed request ID.</summary>
    public WopiLockResult RefreshLock(string fileId, string lockId)
    {
        if (!IsValidLockId(lockId))
            return new(StatusCodes.Status400BadRequest, CurrentLock: null,
                "Missing or invalid X-WOPI-Lock header.");

        // An absent slot can only be refreshed into a conflict; RefreshLock never creates a lock.
        if (!_slots.TryGetValue(fileId, out var slot))
            return new(StatusCodes.Status409Conflict, string.Empty, "File is not locked.");

        lock (slot.Gate)
        {
            var now = _time.GetUtcNow();
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                slot.LockId = null;
                return new(StatusCodes.Status409Conflict, string.Empty,
                    "Lock expired or file is not locked.");
            }

            if (!string.Equals(slot.LockId, lockId, StringComparison.Ordinal))
                return new(StatusCodes.Status409Conflict, slot.LockId, "Lock mismatch.");

            slot.ExpiresAtUtc = now + _ttl;
            return new(StatusCodes.Status200OK, slot.LockId);
        }
    }

    /// <summary>Unlock: success clears the lock and returns no current lock, then removes the slot if it is still idle. 409 on an unlocked/expired slot or a mismatch; 400 on a malformed request ID.</summary>
    public WopiLockResult Unlock(string fileId, string lockId)
    {
        if (!IsValidLockId(lockId))
            return new(StatusCodes.Status400BadRequest, CurrentLock: null,
                "Missing or invalid X-WOPI-Lock header.");

        if (!_slots.TryGetValue(fileId, out var slot))
            return new(StatusCodes.Status409Conflict, string.Empty, "File is not locked.");

        bool unlocked = false;
        WopiLockResult result;
        lock (slot.Gate)
        {
            var now = _time.GetUtcNow();
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                slot.LockId = null;
                // An expired or empty slot is evicted even though the caller gets a 409, so failed
                // unlocks do not leave idle entries behind.
                unlocked = true;
                result = new(StatusCodes.Status409Conflict, string.Empty,
                    "Lock expired or file is not locked.");
            }
            else if (!string.Equals(slot.LockId, lockId, StringComparison.Ordinal))
            {
                result = new(StatusCodes.Status409Conflict, slot.LockId, "Lock mismatch.");
            }
            else
            {
                // Leave the slot expired; TryRemoveIfIdle evicts it unless a new lock
                // claims it first.
                slot.LockId = null;
                // MinValue makes the slot read as expired under every later check, so a concurrent
                // Lock can claim it and the idle check can evict it.
                slot.ExpiresAtUtc = DateTimeOffset.MinValue;
                unlocked = true;
                result = new(StatusCodes.Status200OK, CurrentLock: null);
            }
        }

        // Eviction runs after the gate is released; TryRemoveIfIdle takes the gate again and
        // re-checks, so a lock claimed in between keeps its slot.
        if (unlocked)
            TryRemoveIfIdle(fileId, slot);
        return result;
    }

    /// <summary>UnlockAndRelock: swap <paramref name="oldLockId"/> for <paramref name="newLockId"/> with an expiry refresh. 400 on a malformed ID, 409 on an unlocked/expired slot or a wrong old ID.</summary>
    public WopiLockResult UnlockAndRelock(string fileId, string oldLockId, string newLockId)
    {
        if (!IsValidLockId(oldLockId) || !IsValidLockId(newLockId))
            return new(StatusCodes.Status400BadRequest, CurrentLock: null,
                "Missing or invalid X-WOPI-OldLock or X-WOPI-Lock header.");

        if (!_slots.TryGetValue(fileId, out var slot))
            return new(StatusCodes.Status409Conflict, string.Empty, "File is not locked.");

        lock (slot.Gate)
        {
            var now = _time.GetUtcNow();
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                slot.LockId = null;
                return new(StatusCodes.Status409Conflict, string.Empty,
                    "Lock expired or file is not locked.");
            }

            // Only the old ID is compared; the new ID may equal it, which then only refreshes the
            // expiry.
            if (!string.Equals(slot.LockId, oldLockId, StringComparison.Ordinal))
                return new(StatusCodes.Status409Conflict, slot.LockId, "Old lock mismatch.");

            slot.LockId = newLockId;
            slot.ExpiresAtUtc = now + _ttl;
            return new(StatusCodes.Status200OK, slot.LockId);
        }
    }

    /// <summary>
    /// The PutFile gate: on an empty/absent/expired slot, 200 only when the request carried
    /// no lock, else 409 with an empty current lock; on a live slot, 200 on an exact request
    /// match (no expiry refresh), else 409 with the held ID.
    /// </summary>
    public WopiLockResult ValidateForPut(string fileId, string? requestLockId)
    {
        if (!_slots.TryGetValue(fileId, out var slot))
        {
            // With no slot, a save without a lock ID is accepted as an unlocked save, while a save
            // naming a lock is refused with an empty current lock.
            return string.IsNullOrEmpty(requestLockId)
                ? new(StatusCodes.Status200OK, null)
                : new(StatusCodes.Status409Conflict, string.Empty, "File is not locked.");
        }

        lock (slot.Gate)
        {
            var now = _time.GetUtcNow();
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
            {
                slot.LockId = null;
                return string.IsNullOrEmpty(requestLockId)
                    ? new(StatusCodes.Status200OK, null)
                    : new(StatusCodes.Status409Conflict, string.Empty, "Lock expired or file is not locked.");
            }

            // A null or empty request ID never matches, so a live lock always blocks an unlocked
            // save. The expiry is not refreshed here.
            if (!string.IsNullOrEmpty(requestLockId)
                && string.Equals(slot.LockId, requestLockId, StringComparison.Ordinal))
                return new(StatusCodes.Status200OK, slot.LockId);

            return new(StatusCodes.Status409Conflict, slot.LockId, "Lock mismatch.");
        }
    }

    private static bool IsValidLockId(string? lockId)
    {
        // A null or empty ID is malformed for Lock, RefreshLock, Unlock and UnlockAndRelock.
        // ValidateForPut does not use this check, because there an empty ID means an unlocked
        // save.
        if (string.IsNullOrEmpty(lockId) || lockId.Length > MaxLockIdLength)
            return false;

        foreach (char c in lockId)
        {
            // Only printable ASCII from space (0x20) to tilde (0x7E) is accepted. Tabs, other
            // control characters and any non-ASCII character make the ID a 400.
            if (c < 0x20 || c > 0x7E)
                return false;
        }

        return true;
    }

    /// <summary>Removes the slot only if, under its gate, it is still unlocked or expired, so a lock claimed in the meantime survives.</summary>
    private void TryRemoveIfIdle(string fileId, LockSlot slot)
    {
        var now = _time.GetUtcNow();
        lock (slot.Gate)
        {
            if (slot.LockId is null || slot.ExpiresAtUtc <= now)
                _slots.TryRemove(new(fileId, slot));
        }
    }

    private void SweepExpiredIfNeeded()
    {
        // Below 4096 slots no sweep runs, so Lock stays cheap; at or above it, every Lock call
        // walks the whole map until enough expired slots are gone.
        if (_slots.Count < SweepThreshold)
            return;

        var now = _time.GetUtcNow();
        foreach (var kvp in _slots)
        {
            lock (kvp.Value.Gate)
            {
                if (kvp.Value.LockId is null || kvp.Value.ExpiresAtUtc <= now)
                    _slots.TryRemove(kvp);
            }
        }
    }

    private sealed class LockSlot
    {
        /// <summary>
        /// Every read and write of LockId and ExpiresAtUtc happens under this gate; the fields
        /// themselves are not synchronized.
        /// </summary>
        public readonly object Gate = new();
        public string? LockId;
        public DateTimeOffset ExpiresAtUtc;
    }
}
