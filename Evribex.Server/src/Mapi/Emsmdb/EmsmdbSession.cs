using System.Collections.Concurrent;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>Per-connection RPC state. Handles are local to the session.
/// Every access is serialized through <see cref="Gate"/>.</summary>
public sealed class EmsmdbSession
{
    public EmsmdbSession(Evribex.Core.Domain.Principal principal, string userDn,
        uint codePage, uint localeId)
    {
        Principal = principal; UserDn = userDn; CodePage = codePage; LocaleId = localeId;
    }

    public Evribex.Core.Domain.Principal Principal { get; }
    public string UserDn { get; }
    public uint CodePage { get; }
    public uint LocaleId { get; }

    /// <summary>True when the primary language of the session's locale is German.</summary>
    public bool German => (LocaleId & 0x3ff) == 0x007;
    /// <summary>Mailbox pinned for this session, if any.</summary>
    public Guid? UrlMailboxId { get; set; }

    /// <summary>Serializes every access to this session's state; handles, lazy caches and table
    /// cursors are not thread safe.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>Stores opened by this connection.</summary>
    public ConcurrentDictionary<Guid, byte> OpenStores { get; } = new();
    /// <summary>
    /// The value is unique per session: the prefix plus 32 hex digits.
    /// </summary>
    public string OriginId { get; } = "emsmdb:" + Guid.NewGuid().ToString("N");

    /// <summary>Logon object handles by their logon id.</summary>
    public Dictionary<byte, uint> Logons { get; } = new();
    /// <summary>Search-folder contents counts, by key.</summary>
    public Dictionary<string, SearchFolderCounts> SearchCounts { get; } = new(StringComparer.Ordinal);
    /// <summary>Live notification subscriptions by object handle.</summary>
    public ConcurrentDictionary<uint, NotificationRegistration> Notifications { get; } = new();
    /// <summary>Hierarchy tables watched for new-folder notifications, by object handle.</summary>
    public ConcurrentDictionary<uint, HierarchyTableWatch> HierarchyTables { get; } = new();
    /// <summary>Search-criteria-state tables watched for RestartSearch completion, by object handle.</summary>
    public ConcurrentDictionary<uint, HierarchyTableWatch> SearchTables { get; } = new();
    private readonly Dictionary<(Guid Owner, string Folder), bool> _tableChanges = new();
    private readonly Dictionary<Guid, bool> _tableReloads = new();
    private readonly object _notifyLock = new();
    private readonly List<(uint Handle, string Key, bool Folder, byte[] Data)> _pendingNotifications = new();

    /// <summary>Monotonic change sequence — bumps whenever EventPending is set and on every
    /// queued table change.</summary>
    private long _changeSequence;
    private volatile bool _eventPending;
    public long FolderListSequence { get; set; }
    public long ChangeSequence => Interlocked.Read(ref _changeSequence);
    public bool EventPending
    {
        get => _eventPending;
        set
        {
            // Bump before publishing the flag, so a reader that sees the flag set also sees the
            // new sequence. Clearing the flag does not bump.
            if (value) Interlocked.Increment(ref _changeSequence);
            _eventPending = value;
        }
    }

    /// <summary>Generation of the current search criteria.</summary>
    private long _searchCriteriaGeneration;
    public long SearchCriteriaGeneration
    {
        get => Interlocked.Read(ref _searchCriteriaGeneration);
        set => Interlocked.Exchange(ref _searchCriteriaGeneration, value);
    }
    public long BumpSearchCriteriaGeneration() => Interlocked.Increment(ref _searchCriteriaGeneration);

    public bool Watches(Guid owner) =>
        Notifications.Values.Any(r => r.StoreOwner == owner)
        || HierarchyTables.Values.Any(t => t.StoreOwner == owner)
        || SearchTables.Values.Any(t => t.StoreOwner == owner);

    /// <summary>Bound for the per-session table-change digest; above it the session downgrades to
    /// one full reload per owner.</summary>
    public const int MaxPendingTableChanges = 256;

    public void QueueTableChange(Guid owner, string folderKey, bool own = false)
    {
        // The sequence bumps even when the event is folded into an existing reload, so pollers
        // still see that something changed.
        Interlocked.Increment(ref _changeSequence);
        lock (_notifyLock)
        {
            // Once an owner's digest downgrades to a full reload, further granular events for
            // that owner are folded into the reload instead of growing the dictionary.
            if (folderKey == null || _tableChanges.Count >= MaxPendingTableChanges)
            {
                // The owner's reload keeps Own only while every event folded into it was own. Any
                // non-own earlier reload or non-own granular change for that owner clears it.
                var reload = own && (!_tableReloads.TryGetValue(owner, out var prev) || prev);
                // Only this owner's granular entries fold into the reload. Once the cap is hit,
                // each other owner downgrades only when its own next event arrives.
                foreach (var removed in _tableChanges.Keys.Where(c => c.Owner == owner).ToList())
                { reload &= _tableChanges[removed]; _tableChanges.Remove(removed); }
                _tableReloads[owner] = reload;
                return;
            }
            // An owner already in reload mode takes no new granular entries. A non-own event only
            // clears the reload's Own flag.
            if (_tableReloads.ContainsKey(owner))
            {
                if (!own) _tableReloads[owner] = false;
                return;
            }
            // Own stays true for a folder only while every event queued for it was own. A single
            // non-own event makes it false until the next take.
            _tableChanges[(owner, folderKey)] = own && (!_tableChanges.TryGetValue((owner, folderKey), out var p) || p);
        }
    }

    public (List<(Guid Owner, string Folder, bool Own)> Changes, List<(Guid Owner, bool Own)> Reloads) TakeTableChanges()
    {
        lock (_notifyLock)
        {
            var changes = _tableChanges.Select(c => (c.Key.Owner, c.Key.Folder, c.Value)).ToList();
            var reloads = _tableReloads.Select(r => (r.Key, r.Value)).ToList();
            _tableChanges.Clear(); _tableReloads.Clear();
            return (changes, reloads);
        }
    }

    private bool IsLive(uint handle) =>
        Notifications.ContainsKey(handle) || HierarchyTables.ContainsKey(handle) || SearchTables.ContainsKey(handle);

    /// <summary>Per-session notification queue bound. A digest with the same key replaces its
    /// queued predecessor in place.</summary>
    public const int MaxPendingNotifications = 256;

    public bool QueueNotification(uint handle, string key, bool folder, byte[] ropNotify)
    {
        lock (_notifyLock)
        {
            if (key != null)
            {
                var inplace = _pendingNotifications.FindIndex(p => p.Key == key);
                // The replacement keeps the predecessor's queue position and succeeds even when
                // the queue is full. A null key never replaces anything.
                if (inplace >= 0) { _pendingNotifications[inplace] = (handle, key, folder, ropNotify); return true; }
            }
            if (_pendingNotifications.Count >= MaxPendingNotifications)
            {
                // overflow: first drop entries whose subscription is already gone
                _pendingNotifications.RemoveAll(p => !IsLive(p.Handle));
                if (_pendingNotifications.Count >= MaxPendingNotifications)
                {
                    // Still full: a folder digest evicts the oldest non-folder entry;
                    // anything else is rejected.
                    var folderIdx = folder ? _pendingNotifications.FindIndex(p => !p.Folder) : -1;
                    // Folder digests are never evicted. When the full queue holds only folder
                    // digests, a new folder digest is rejected too.
                    if (folderIdx < 0) return false;
                    _pendingNotifications.RemoveAt(folderIdx);
                }
            }
            _pendingNotifications.Add((handle, key, folder, ropNotify));
            return true;
        }
    }

    /// <summary>Drains the queued notify responses that fit in <paramref name="maxBytes"/>, dropping
    /// those of released subscriptions. With <paramref name="dropOversized"/> a leading digest larger
    /// than the limit is dropped whole; digests are never split.</summary>
    public List<byte[]> TakeNotifications(int maxBytes, bool dropOversized = false)
    {
        var result = new List<byte[]>();
        lock (_notifyLock)
        {
            int size = 0, i = 0;
            for (; i < _pendingNotifications.Count; i++)
            {
                var (handle, _, _, data) = _pendingNotifications[i];
                if (!IsLive(handle)) continue; // released subscription — drop the orphaned digest
                // Only a leading entry can be dropped this way. Without dropOversized, an
                // oversized head stays queued and nothing is returned.
                if (data.Length > maxBytes && size == 0 && dropOversized) continue; // drop whole
                // Example: with maxBytes 100 and live entries of 60 and 50 bytes, only the 60 is
                // returned. The 50 stays at the head.
                if (size + data.Length > maxBytes) break;
                size += data.Length;
                result.Add(data);
            }
            // This removes everything before the stop point: taken entries, skipped dead ones and
            // dropped oversized ones.
            _pendingNotifications.RemoveRange(0, i);
        }
        return result;
    }
    /// <summary>
    /// Reading this property also prunes digests of released subscriptions.
    /// </summary>
    public bool HasNotifications { get { lock (_notifyLock) { _pendingNotifications.RemoveAll(p => !IsLive(p.Handle)); return _pendingNotifications.Count > 0; } } }

    /// <summary>Pending deliveries or queued table changes and reloads.</summary>
    public bool HasPendingWork
    {
        get { lock (_notifyLock) { _pendingNotifications.RemoveAll(p => !IsLive(p.Handle)); return _pendingNotifications.Count > 0 || _tableChanges.Count > 0 || _tableReloads.Count > 0; } }
    }

    private uint _nextHandle = 1;
    private readonly Dictionary<uint, ServerObject> _objects = new();
    public const int MaxObjects = 8192;
    public int ObjectCount => _objects.Count;

    public uint Add(ServerObject obj, ServerObject? parent)
    {
        if (_objects.Count >= MaxObjects)
            throw new InvalidOperationException("Too many open objects");
        // Allocate only an unused handle: collide-safe under sustained table churn.
        uint h;
        do
        {
            h = _nextHandle++;
            // Handles stay within 1..int.MaxValue-1, so 0 is never handed out. The loop ends
            // because fewer than MaxObjects handles are in use.
            if (_nextHandle >= int.MaxValue) _nextHandle = 1; // 0xffffffff is reserved by MS-OXCRPC
        } while (_objects.ContainsKey(h));
        _objects[h] = obj;
        parent?.Children.Add(h);
        return h;
    }

    public ServerObject? Get(uint handle) => _objects.GetValueOrDefault(handle);
    public T? Get<T>(uint handle) where T : ServerObject => _objects.GetValueOrDefault(handle) as T;
    public IEnumerable<ServerObject> All => _objects.Values;
    public IEnumerable<(uint Handle, ServerObject Object)> Entries
        => _objects.Select(kv => (kv.Key, kv.Value));

    public void Release(uint handle)
    {
        // Unknown or already released handles are a no-op.
        if (!_objects.Remove(handle, out var obj)) return;
        // dispose transfer streams on any close path
        if (obj is SyncDownloadObject s) s.Stream?.Dispose();
        else if (obj is FastTransferObject f) f.Stream.Dispose();
        if (obj is NotificationObject) Notifications.TryRemove(handle, out _);
        if (obj is TableObject) { HierarchyTables.TryRemove(handle, out _); SearchTables.TryRemove(handle, out _); }
        // Children are released recursively. Handles already gone are ignored by the early return.
        foreach (var child in obj.Children.ToArray()) Release(child);
        // Only clear the mapping if it still points at this handle, since a later logon may have
        // taken the same logon id.
        if (obj is LogonObject log && Logons.TryGetValue(log.LogonId, out var owner) && owner == handle)
            Logons.Remove(log.LogonId);
    }
}
