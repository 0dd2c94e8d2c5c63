/*
 * Keeps a short, bounded history of mail snapshots per account, keyed by opaque state strings, and
 * turns two snapshots into lists of created, updated and destroyed ids. Add stores a snapshot
 * under a lock on the account's own entry, keeps at most eight states, then evicts the accounts
 * with the lowest use-stamps once the number of accounts exceeds the limit. Get and Add draw
 * stamps from one shared counter, so a higher stamp means a more recent use. The static diff
 * methods only read the two snapshots they are given.
 */
using System.Collections.Concurrent;

namespace Evribex.Protocols.Jmap;

// Bounded per-account snapshot store for /changes. Each account keeps its most recent states;
// accounts beyond the limit are evicted least-recently-used by a monotonic use-stamp.
internal readonly record struct FolderSnapshot(int Properties, int Counts);

internal sealed class MailSnapshot
{
    public MailSnapshot(Dictionary<Guid, MailboxContentSnapshot> contents,
                        Dictionary<Guid, FolderSnapshot> folders,
                        Dictionary<string, int>? threads = null)
    {
        Contents = contents;
        Folders = folders;
        // A null threads argument becomes an empty case-insensitive dictionary, so thread ids that
        // differ only in letter case count as the same thread.
        Threads = threads ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }
    public Dictionary<Guid, MailboxContentSnapshot> Contents { get; }
    public Dictionary<Guid, FolderSnapshot> Folders { get; }
    public Dictionary<string, int> Threads { get; }
}

public sealed class JmapMailSnapshots
{
    public const int StatesPerAccount = 8;
    public const int MaxAccounts = 5_000;

    /// <summary>
    /// States holds the oldest state first and the newest last. LastUse is the account's latest
    /// stamp and decides which account is evicted first.
    /// </summary>
    private sealed class AccountEntry
    {
        public long LastUse;
        public readonly List<(string State, MailSnapshot Snapshot)> States = new();
    }

    private readonly ConcurrentDictionary<Guid, AccountEntry> _accounts = new();
    private long _clock;

    internal bool Contains(Guid account, string state) => Get(account, state) is not null;

    internal MailSnapshot? Get(Guid account, string state)
    {
        if (!_accounts.TryGetValue(account, out var acct)) return null;
        lock (acct)
        {
            // The stamp is bumped even when the state is not found, so any lookup keeps the
            // account alive. The scan is linear but covers at most eight entries.
            acct.LastUse = Interlocked.Increment(ref _clock);
            foreach (var (s, snap) in acct.States)
                if (s == state) return snap;
        }
        return null;
    }

    /// <summary>
    /// Unlike Get, this returns the newest snapshot without touching LastUse.
    /// </summary>
    internal MailSnapshot? Latest(Guid account)
    {
        if (!_accounts.TryGetValue(account, out var acct)) return null;
        lock (acct)
            return acct.States.Count == 0 ? null : acct.States[^1].Snapshot;
    }

    internal void Add(Guid account, string state, MailSnapshot snapshot)
    {
        var acct = _accounts.GetOrAdd(account, _ => new AccountEntry());
        lock (acct)
        {
            acct.LastUse = Interlocked.Increment(ref _clock);
            // When the state is already stored, the existing snapshot is kept and the new one is
            // ignored, though the stamp has already been bumped.
            if (acct.States.Any(x => x.State == state))
                return; // idempotent
            acct.States.Add((state, snapshot));
            // For example, the ninth distinct state pushes the count to nine, so index 0, the
            // oldest, is dropped.
            if (acct.States.Count > StatesPerAccount) acct.States.RemoveAt(0);
        }
        // If there are 5,002 accounts, the two with the smallest LastUse values are removed.
        if (_accounts.Count > MaxAccounts)
            foreach (var kv in _accounts.OrderBy(kv => kv.Value.LastUse).Take(_accounts.Count - MaxAccounts).ToList())
                _accounts.TryRemove(kv.Key, out _);
    }

    internal static (List<string> Created, List<string> Updated, List<string> Destroyed) DiffEmails(MailSnapshot from, MailSnapshot to)
    {
        var fromIds = new Dictionary<Guid, int>();
        var toIds = new Dictionary<Guid, int>();

        // Only compare mailboxes whose content snapshot differs (by reference).
        foreach (var mb in from.Contents.Keys.Union(to.Contents.Keys))
        {
            from.Contents.TryGetValue(mb, out var f);
            to.Contents.TryGetValue(mb, out var t);
            // A mailbox whose content is unchanged shares the same object in both snapshots and is
            // skipped. An id listed in several changed mailboxes keeps the fingerprint written
            // last.
            if (ReferenceEquals(f, t)) continue;
            if (f is not null)
                for (int i = 0; i < f.Ids.Length; i++) fromIds[f.Ids[i]] = f.Fingerprints[i];
            if (t is not null)
                for (int i = 0; i < t.Ids.Length; i++) toIds[t.Ids[i]] = t.Fingerprints[i];
        }

        var created = new List<string>();
        var updated = new List<string>();
        var destroyed = new List<string>();
        // An id only in the new map is created. An id in both maps counts as updated only if its
        // fingerprint changed.
        foreach (var (id, fp) in toIds)
        {
            if (!fromIds.TryGetValue(id, out var oldFp))
                created.Add(id.ToString("D"));
            else if (oldFp != fp)
                updated.Add(id.ToString("D"));
        }
        foreach (var id in fromIds.Keys)
            if (!toIds.ContainsKey(id))
                destroyed.Add(id.ToString("D"));
        return (created, updated, destroyed);
    }

    internal static (List<string> Created, List<string> Updated, List<string> Destroyed, bool CountOnly) DiffFolders(MailSnapshot from, MailSnapshot to)
    {
        var created = new List<string>();
        var updated = new List<string>();
        var destroyed = new List<string>();
        // Creations and destructions never clear this flag.
        var countOnly = true; // every update is counts-only (or there are no updates at all)
        foreach (var (id, fp) in to.Folders)
        {
            if (!from.Folders.TryGetValue(id, out var old))
                created.Add(id.ToString("D"));
            else if (old != fp)
            {
                updated.Add(id.ToString("D"));
                if (old.Properties != fp.Properties) countOnly = false;
            }
        }
        foreach (var id in from.Folders.Keys)
            if (!to.Folders.ContainsKey(id))
                destroyed.Add(id.ToString("D"));
        // For example, a single folder whose Counts go from 3 to 4 with the same Properties yields
        // CountOnly true. With no updates at all, the result is false.
        return (created, updated, destroyed, countOnly && updated.Count > 0);
    }

    internal static (List<string> Created, List<string> Updated, List<string> Destroyed) DiffThreads(MailSnapshot from, MailSnapshot to)
    {
        var created = new List<string>();
        var updated = new List<string>();
        var destroyed = new List<string>();
        // A thread counts as updated when its stored number differs between the two snapshots.
        foreach (var (id, count) in to.Threads)
        {
            if (!from.Threads.TryGetValue(id, out var old))
                created.Add(id);
            else if (old != count)
                updated.Add(id);
        }
        foreach (var id in from.Threads.Keys)
            if (!to.Threads.ContainsKey(id))
                destroyed.Add(id);
        return (created, updated, destroyed);
    }
}
