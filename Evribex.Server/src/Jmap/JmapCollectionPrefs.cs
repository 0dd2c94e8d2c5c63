using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Jmap;

// Per-user *display* state of a JMAP collection — the presentation
// properties RFC 8621 §2/§3/§4 say are per-user rather than shared:
//
//   isSubscribed — Mailbox.isSubscribed, defaults true.
//   isVisible — Calendar.isVisible (there is no Mailbox equivalent);
//     renders the calendar or not, defaults true.
//   sortOrder — Mailbox/Calendar/CalendarEvent.sortOrder;
//     "how I have arranged my mailboxes in the UI".
//   timeZone — Calendar.timeZone, the zone the client is rendering into.
//   defaultAlertsWithTime / defaultAlertsWithoutTime — Calendar.
//     defaultAlertsWithTime / defaultAlertsWithoutTime.
//
// Cluster-durable; a user may only write their own entries, so there is no
// "swap everything" step.
public sealed class JmapCollectionPrefs : BackgroundService
{
    // Memory bounds per user: number of entries and the summed size of
    // their string properties.
    public const int MaxEntriesPerUser = 1000;
    /// <summary>
    /// 65536 characters, as summed by Entry.Size.
    /// </summary>
    public const long MaxBytesPerUser = 1L << 16;

    private readonly ClusterJsonStateStore<PrefsState> _state;
    private readonly IMailEventBus _bus;

    public JmapCollectionPrefs(IClusterCoordinator cluster, IMailEventBus bus,
        IOptions<StorageOptions> storage, ILogger<JmapCollectionPrefs> logger)
    {
        _bus = bus;
        _state = new ClusterJsonStateStore<PrefsState>(
            Path.Combine(storage.Value.DataDirectory, "jmap-collection-prefs.json"),
            "jmap:collection-prefs:v1", "jmap-prefs", cluster, logger,
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the only colon is the separator that
    /// Suffix relies on.
    /// </summary>
    private static string Key(Guid user, Guid collection) => $"{user:N}:{collection:N}";

    // One user↔collection entry; an entry with every field back at its
    // default is reclaimed rather than kept, so the table only ever holds
    // what deviates from the defaults.
    public sealed class Entry
    {
        public bool IsSubscribed { get; set; } = true;

        public bool IsVisible { get; set; } = true;

        // Calendar.includeInAvailability; defaults to "all".
        public string? IncludeInAvailability { get; set; } = "all";

        public long SortOrder { get; set; }

        public string? TimeZone { get; set; }

        // Alert lists kept as JSON text.
        public string? DefaultAlertsWithTime { get; set; }

        public string? DefaultAlertsWithoutTime { get; set; }

        /// <summary>
        /// A shallow copy is enough because every field is a value type or an immutable string.
        /// </summary>
        public Entry Clone() => (Entry)MemberwiseClone();

        // Every field compared.
        public bool SameAs(Entry o) => SortOrder == o.SortOrder &&
            IsSubscribed == o.IsSubscribed && IsVisible == o.IsVisible &&
            IncludeInAvailability == o.IncludeInAvailability && TimeZone == o.TimeZone &&
            DefaultAlertsWithTime == o.DefaultAlertsWithTime &&
            DefaultAlertsWithoutTime == o.DefaultAlertsWithoutTime;

        // Every field back at its declared default.
        public bool IsDefault => SameAs(new Entry());

        /// <summary>
        /// Counts characters of the string fields. A default entry already has size 3 from
        /// IncludeInAvailability "all".
        /// </summary>
        public long Size => (TimeZone?.Length ?? 0) +
            (DefaultAlertsWithTime?.Length ?? 0) + (DefaultAlertsWithoutTime?.Length ?? 0) +
            (IncludeInAvailability?.Length ?? 0);
    }

    public sealed class PrefsState
    {
        public int Version { get; set; } = 1;

        public Dictionary<string, Entry> Entries { get; set; } = new();
    }

    public Entry Get(Guid user, Guid collection) =>
        _state.Current.Entries.TryGetValue(Key(user, collection), out var e) ? e : new Entry();

    // Apply a change to the (user, collection) entry and persist it.
    // `change` may set any subset of the properties; an entry left at its
    // defaults is dropped. Returns false only when storing the entry would
    // exceed the user's entry-count or byte bound. The read-modify-write
    // runs inside UpdateAsync so two callers cannot drop one another's change.
    public async Task<bool> UpdateAsync(Guid user, Guid collection,
        Action<Entry> change, CancellationToken ct)
    {
        var key = Key(user, collection);

        // The pre-change copy is the effective value for the early return test.
        var before = _state.Current.Entries.TryGetValue(key, out var b) ? b : new Entry();

        // Compute the post-image on a clone and return before any cluster
        // write when nothing would change.
        var prev = before.Clone();
        // `change` runs twice, here on a snapshot copy and again inside UpdateAsync on the current
        // state, so it must give the same result on each run and have no other side effects.
        change(prev);
        // Also true when a missing entry would stay at its defaults; no write happens.
        if (prev.SameAs(before))
            return true;

        var ok = true;
        await _state.UpdateAsync(s =>
        {
            // Mutate a clone so the stored Entry object stays as it was when the bounds check
            // below rejects the change.
            var cur = s.Entries.TryGetValue(key, out var c) ? c.Clone() : new Entry();
            change(cur);

            // Returning to the defaults skips the bounds check, so shrinking is never refused.
            if (cur.IsDefault)
            {
                s.Entries.Remove(key);
                return s;
            }

            // Bounds on what one user can occupy: count the user's other
            // entries and sum their bytes.
            var prefix = $"{user:N}:";
            var others = 0;
            long otherBytes = 0;
            foreach (var (k, other) in s.Entries)
                if (k != key && k.StartsWith(prefix, StringComparison.Ordinal))
                {
                    others++;
                    otherBytes += other.Size;
                }
            // `k != key` keeps the entry being replaced out of the count, so an existing entry can
            // always be rewritten within bounds. A user with 999 other entries may add a 1000th,
            // but not a 1001st.
            if (others + 1 > MaxEntriesPerUser || otherBytes + cur.Size > MaxBytesPerUser)
            {
                ok = false;
                return s;
            }

            s.Entries[key] = cur;
            return s;
        }, ct).ConfigureAwait(false);
        return ok;
    }

    // Drop every user's row for a collection: a reused id must not find a
    // stale visibility or alerts object.
    public Task RemoveCollectionAsync(Guid collection, CancellationToken ct) =>
        RemoveCollectionsAsync(new[] { collection }, ct);

    // Batched variant of the same cascade for callers removing many
    // collections in one pass. Absent ids short-circuit, so a call whose
    // ids are untracked does no cluster write.
    public async Task RemoveCollectionsAsync(IReadOnlyCollection<Guid> collections, CancellationToken ct)
    {
        if (collections.Count == 0)
            return;
        var suffixes = collections.Select(c => $":{c:N}").ToHashSet(StringComparer.Ordinal);
        // This check reads the local snapshot, so untracked ids cost no cluster round-trip.
        if (!_state.Current.Entries.Keys.Any(k => suffixes.Contains(Suffix(k))))
            return;

        await _state.UpdateAsync(s =>
        {
            // Keys are copied with ToList first, because removing entries while enumerating the
            // dictionary throws.
            foreach (var key in s.Entries.Keys.Where(k => suffixes.Contains(Suffix(k))).ToList())
                s.Entries.Remove(key);
            return s;
        }, ct).ConfigureAwait(false);
    }

    // Suffix of a "<user n-form>:<collection n-form>" key from the colon —
    // the n-form ids are hex and so can never contain one.
    internal static string Suffix(string k)
    {
        // The first colon is the separator. The result keeps it, so it matches the
        // ":{collection:N}" strings built in RemoveCollectionsAsync.
        var colon = k.IndexOf(':');
        return colon < 0 ? k : k[colon..];
    }

    // Load the replicated state from the cluster, then follow its updates.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The initial load finishes before listening starts.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _state.ListenAsync(_bus, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
