/*
 * Decides whether a connecting address belongs to the Microsoft cloud, first by a range list
 * loaded once at construction and then, if enabled, by a reverse-DNS name that a forward lookup
 * must confirm. CheckAsync is the entry point: it classifies the address, counts the attempt in an
 * in-memory pending map under a lock, and refuses a successful sign-in when the principal's domain
 * policy blocks it, auditing at most hourly. ExecuteAsync loads both cluster-shared JSON stores,
 * listens for changes to them, and then runs FlushAsync every 30 seconds to merge the pending
 * counts into the shared access log. StopAsync flushes once more. Snapshot lays the uncommitted
 * counts over the persisted ones.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Net;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Settings of the Microsoft-cloud filter. By default nothing is
/// refused.</summary>
public sealed class MicrosoftCloudGuardSettings
{
    /// <summary>
    /// This also applies when the principal has no domain id, because IsBlocked then skips the
    /// Domains lookup.
    /// </summary>
    public bool BlockByDefault { get; set; }

    /// <summary>Adds the reverse-DNS test, confirmed by a forward lookup. Off by
    /// default: its answers differ per DNS server and per network. Answers,
    /// misses and timeouts alike, are cached for six hours, and a lookup is
    /// abandoned after about one and a half seconds.</summary>
    public bool ReverseDnsEnabled { get; set; }

    /// <summary>Block decisions by domain. A domain missing here follows
    /// <see cref="BlockByDefault"/>.</summary>
    public Dictionary<Guid, bool> Domains { get; set; } = [];
}

/// <summary>One account/protocol pair reaching the server from the Microsoft
/// cloud. <see cref="Count"/> counts successful sign-ins, <see
/// cref="FailedCount"/> failed ones and <see cref="BlockedCount"/> refused
/// ones.</summary>
public sealed class MicrosoftCloudAccessRecord
{
    public string Account { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;

    /// <summary>The registered address, or null when no registered account
    /// answers to the name.</summary>
    public Guid? PrincipalId { get; set; }

    /// <summary>
    /// Copied from the principal when one is known. MergeInto only fills this while it is null, so
    /// the first known value is kept.
    /// </summary>
    public Guid? TenantId { get; set; }
    /// <summary>The registered address's domain; null when no registered
    /// address matched.</summary>
    public Guid? DomainId { get; set; }

    /// <summary>The protocol of the attempt.</summary>
    public string Protocol { get; set; } = string.Empty;
    public DateTimeOffset FirstSeenUtc { get; set; }
    public DateTimeOffset LastSeenUtc { get; set; }
    /// <summary>
    /// Each recorded attempt adds to exactly one of Count, FailedCount and BlockedCount.
    /// </summary>
    public long Count { get; set; }
    public long FailedCount { get; set; }
    public long BlockedCount { get; set; }

    /// <summary>
    /// IPv4-mapped IPv6 addresses are stored as plain IPv4 text. MergeInto takes this from
    /// whichever record was seen most recently.
    /// </summary>
    public string LastIp { get; set; } = string.Empty;

    /// <summary>What attributed the address to Microsoft: the published range,
    /// or reverse DNS confirmed by a forward lookup back to the same address
    /// ("rdns", which also settles an address the range does not yet list).</summary>
    public string Signal { get; set; } = "range";
}

/// <summary>The cluster-shared wrapper the access log is stored in.</summary>
public sealed class MicrosoftCloudAccessState
{
    /// <summary>
    /// Unique by Account plus "|" plus Protocol. After a flush the list holds at most 5000 records,
    /// each seen within the last 90 days, newest first.
    /// </summary>
    public List<MicrosoftCloudAccessRecord> Records { get; set; } = [];
}

/// <summary>
/// Attributes mail reaching the server to the Microsoft cloud (published datacenter
/// ranges, optionally confirmed by reverse DNS), refuses the ones a domain
/// forbids, and keeps an account/domain/protocol access log. Nothing is stored per
/// client: this is counts per account and per protocol, with the most recent
/// address.
///
/// The state is shared cluster-wide, so any node can read and any node can write
/// it; it is also kept as a file under the data directory.
/// Recording sits on the authentication path and must stay cheap: a number
/// increment, committed on a timer.
/// </summary>
public sealed class MicrosoftCloudAccessService : BackgroundService, IMicrosoftCloudAccessGuard
{
    /// <summary>
    /// Each store gets a cluster key and scope pair that is passed to its ClusterJsonStateStore.
    /// The settings store and the access store use separate pairs.
    /// </summary>
    public const string SettingsClusterKey = "auth:microsoft-cloud-guard:v1";
    public const string SettingsScope = "microsoft-cloud-guard";
    public const string AccessClusterKey = "auth:microsoft-cloud-access:v1";
    public const string AccessScope = "microsoft-cloud-access";
    /// <summary>
    /// Read from the data directory in the constructor. It replaces the embedded list only when the
    /// file parses to at least one entry.
    /// </summary>
    public const string LocalRangesFileName = "microsoft-cloud-ranges.txt";

    /// <summary>
    /// At flush time, records whose LastSeenUtc is older than this are dropped from the shared log.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(90);
    /// <summary>
    /// Counts can wait this long in _pending before another node sees them. Snapshot covers that
    /// gap on this node only.
    /// </summary>
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DnsCacheLifetime = TimeSpan.FromHours(6);
    private static readonly TimeSpan BlockAuditInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// One linked cancellation source carries this timeout, so it covers the reverse lookup and the
    /// forward lookup together, not each one separately.
    /// </summary>
    public static readonly TimeSpan ReverseDnsTimeout = TimeSpan.FromMilliseconds(1500);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// The same cap applies to new keys in _pending, to the persisted record list and to the
    /// _lastBlockAudit map.
    /// </summary>
    private const int MaxRecords = 5000;
    /// <summary>
    /// When the cache reaches this size it is cleared entirely instead of evicting single entries.
    /// </summary>
    private const int MaxDnsCache = 10000;

    private readonly ClusterJsonStateStore<MicrosoftCloudGuardSettings> _settings;
    private readonly ClusterJsonStateStore<MicrosoftCloudAccessState> _access;
    private readonly IMailEventBus _eventBus;
    private readonly SecurityAuditLogService _audit;
    private readonly Microsoft.Extensions.Logging.ILogger<MicrosoftCloudAccessService> _logger;
    /// <summary>
    /// Uses the same "Account|Protocol" key shape as the persisted records, so merges line up.
    /// Every change to it happens under _pendingLock.
    /// </summary>
    private readonly ConcurrentDictionary<string, MicrosoftCloudAccessRecord> _pending =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by normalized address text. It stores hits and misses alike with an expiry time.
    /// Expired entries stay in the map until they are overwritten or the map is cleared.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool Hit, DateTimeOffset ExpiresUtc)> _dnsCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by principal id (format "N") plus protocol. The value is the time of the last audit
    /// entry written for that pair.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastBlockAudit =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Makes Record's check-then-create and FlushAsync's copy-then-clear atomic. Without it, a
    /// count could land on a slot after it was copied into a batch and then be cleared, or the same
    /// key could be created twice.
    /// </summary>
    private readonly Lock _pendingLock = new();

    /// <summary>The reverse-DNS lookup, overridable for tests.</summary>
    public Func<IPAddress, CancellationToken, Task<string?>> ReverseLookup { get; set; } = DefaultReverseLookupAsync;

    /// <summary>The forward lookup that confirms a PTR name, overridable for tests.</summary>
    public Func<string, CancellationToken, Task<IPAddress[]>> ForwardLookup { get; set; } = DefaultForwardLookupAsync;

    /// <summary>
    /// Socket and argument errors become an empty array, so the caller finds no matching address
    /// and records a miss. Cancellation is not caught and still reaches the caller.
    /// </summary>
    private static async Task<IPAddress[]> DefaultForwardLookupAsync(string host, CancellationToken ct)
    {
        try
        {
            return await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ArgumentException)
        {
            return [];
        }
    }

    /// <summary>
    /// Ranges has no setter and is assigned only here. A change to the local ranges file therefore
    /// takes effect only when a new instance is constructed.
    /// </summary>
    public MicrosoftCloudAccessService(
        IClusterCoordinator cluster,
        IMailEventBus eventBus,
        SecurityAuditLogService audit,
        IOptions<StorageOptions> storage,
        Microsoft.Extensions.Logging.ILogger<MicrosoftCloudAccessService> logger)
    {
        _eventBus = eventBus;
        _audit = audit;
        _logger = logger;
        string root = storage.Value.DataDirectory;
        _settings = new ClusterJsonStateStore<MicrosoftCloudGuardSettings>(
            Path.Combine(root, "microsoft-cloud-guard.json"), SettingsClusterKey, SettingsScope, cluster, logger, Json);
        _access = new ClusterJsonStateStore<MicrosoftCloudAccessState>(
            Path.Combine(root, "microsoft-cloud-access.json"), AccessClusterKey, AccessScope, cluster, logger, Json);
        (Ranges, RangesSource) = LoadRanges(Path.Combine(root, LocalRangesFileName), logger);
    }

    public MicrosoftCloudRanges Ranges { get; }
    public string RangesSource { get; }
    public MicrosoftCloudGuardSettings Settings => _settings.Current;

    /// <summary>
    /// Only IO and permission errors are caught and logged before falling back to the embedded
    /// list. Any other exception escapes the constructor.
    /// </summary>
    private static (MicrosoftCloudRanges Ranges, string Source) LoadRanges(
        string localPath, Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            if (File.Exists(localPath))
            {
                MicrosoftCloudRanges ranges = MicrosoftCloudRanges.Parse(ClusterJsonStateStore<MicrosoftCloudGuardSettings>.ReadShared(localPath));
                if (ranges.EntryCount > 0)
                {
                    return (ranges, "local");
                }
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "{File} contains no valid range; using the list shipped with the server.", LocalRangesFileName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, ex, "Could not read {File}; using the list shipped with the server.", LocalRangesFileName);
        }
        return (MicrosoftCloudRanges.Embedded, "embedded");
    }

    /// <summary>
    /// Returns the host name from the lookup entry. Socket and argument errors become null, which
    /// the caller handles as a non-Microsoft name.
    /// </summary>
    private static async Task<string?> DefaultReverseLookupAsync(IPAddress ip, CancellationToken ct)
    {
        try
        {
            var entry = await Dns.GetHostEntryAsync(ip.ToString(), ct).ConfigureAwait(false);
            return entry.HostName;
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether a sign-in to the domain is refused as Microsoft's cloud:
    /// per domain, else the default.</summary>
    public bool IsBlocked(Guid? domainId)
    {
        // Reads Current once, so the Domains lookup and the default both come from the same
        // settings object. Example: with BlockByDefault true and Domains {A: false}, domain A
        // gives false, domain B gives true, and a null id gives true.
        MicrosoftCloudGuardSettings settings = _settings.Current;
        return domainId is { } id && settings.Domains.TryGetValue(id, out bool blocked)
            ? blocked
            : settings.BlockByDefault;
    }

    public async ValueTask<string?> ClassifyAsync(IPAddress ip, CancellationToken ct)
    {
        if (ip is null)
        {
            return null;
        }
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }
        // The range test runs even when reverse DNS is disabled, and it never waits on the
        // network.
        if (Ranges.Contains(ip))
        {
            return "range";
        }
        // Loopback addresses are never sent to DNS.
        if (!_settings.Current.ReverseDnsEnabled || IPAddress.IsLoopback(ip))
        {
            return null;
        }
        // The up to one and a half seconds a client waits is the price of this
        // test, and it differs per DNS server - so it is opt-in, and the
        // answer (and, separately, a miss) is cached for six hours.
        return await ReverseDnsHitAsync(ip, ct).ConfigureAwait(false) ? "rdns" : null;
    }

    /// <summary>A PTR name under a Microsoft mail/relay suffix that also resolves
    /// back to the address (forward confirmation guards against someone naming
    /// their own host under microsoft.com).</summary>
    private async ValueTask<bool> ReverseDnsHitAsync(IPAddress ip, CancellationToken ct)
    {
        // The caller has already normalized the address, so mapped and plain forms of one IPv4
        // address share a single cache entry.
        string key = ip.ToString();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // An expired entry falls through to a fresh lookup, whose result overwrites it below.
        if (_dnsCache.TryGetValue(key, out (bool Hit, DateTimeOffset ExpiresUtc) cached) && cached.ExpiresUtc > now)
        {
            return cached.Hit;
        }

        bool hit = false;
        // The linked source cancels both lookups when the caller cancels or when the timeout
        // fires, whichever happens first.
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(ReverseDnsTimeout);
            try
            {
                string? host = await ReverseLookup(ip, cts.Token).ConfigureAwait(false);
                // The forward lookup runs only when the PTR name passes IsMicrosoftMailHostName.
                // Otherwise hit stays false.
                if (MicrosoftCloudRanges.IsMicrosoftMailHostName(host))
                {
                    IPAddress[] forward = await ForwardLookup(host!, cts.Token).ConfigureAwait(false);
                    // At least one forward address must equal the queried address after
                    // normalization. A suffix-matching name that resolves only to other addresses
                    // counts as a miss.
                    hit = forward.Any(a => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).Equals(ip));
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timed out - not an answer, so the lifetime below applies.
            }
        }

        // Cancellation by the caller is not caught above, so it leaves the method before this
        // point. Only completed answers and timeouts are cached.
        if (_dnsCache.Count >= MaxDnsCache)
        {
            _dnsCache.Clear();
        }
        _dnsCache[key] = (hit, now + DnsCacheLifetime);
        return hit;
    }

    /// <summary>
    /// Returns null to let the sign-in proceed, or a refusal message. Only a successful sign-in by
    /// a registered principal can be refused. Failed attempts and unknown names are only counted.
    /// </summary>
    public async ValueTask<string?> CheckAsync(
        string account, Principal? principal, string protocol, IPAddress remoteIp, bool succeeded,
        CancellationToken ct)
    {
        string? signal = await ClassifyAsync(remoteIp, ct).ConfigureAwait(false);
        // Addresses that are not classified as Microsoft cloud are not recorded at all.
        if (signal is null)
        {
            return null;
        }

        bool blocked = succeeded && principal is not null && IsBlocked(principal.DomainId);
        // Recording happens before the audit decision, so every refusal adds to BlockedCount even
        // when no audit entry is written.
        Record(account, principal, protocol, remoteIp, succeeded, blocked, signal);
        if (!blocked)
        {
            return null;
        }

        // A client reconnecting every few minutes must not fill the audit log -
        // count every refusal, audit at most one per account and protocol an hour.
        string auditKey = principal!.Id.ToString("N") + "|" + protocol;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Example: after an audit at 10:00, a refusal at 10:40 is only counted, while one at 11:00
        // is audited again.
        if (!_lastBlockAudit.TryGetValue(auditKey, out DateTimeOffset last) || now - last >= BlockAuditInterval)
        {
            // Clearing the whole map at the cap means the next refusal for any pair is audited
            // again.
            if (_lastBlockAudit.Count >= MaxRecords)
            {
                _lastBlockAudit.Clear();
            }
            _lastBlockAudit[auditKey] = now;
            string detail = protocol.ToUpperInvariant() + " sign-in from the Microsoft cloud ("
                            + signal + ") refused by the domain policy (further refusals within an hour are counted, not logged).";
            _audit.Record("system", "MicrosoftCloudGuard.SignInBlocked", principal.Name, remoteIp, detail, principal.TenantId);
            _eventBus.Publish(new MailServerEvent(now, "MicrosoftCloudBlocked", principal.Name + ": " + detail, principal.TenantId));
        }
        return "Access through the Microsoft cloud is blocked for this domain: the new Outlook for Windows and "
               + "Outlook.com copy your mail to Microsoft servers. Use classic Outlook, Thunderbird or eM Client instead.";
    }

    /// <summary>The account name recorded for a failed attempt under a name no
    /// registered address answers to: only its domain part, as
    /// "*@{domain}".</summary>
    public static string UnknownAccountsOf(string domain)
    {
        return "*@" + domain;
    }

    private void Record(
        string account, Principal? principal, string protocol, IPAddress ip, bool succeeded, bool blocked, string signal)
    {
        // A failed attempt under a name no registered address answers to is
        // recorded under its domain only (see UnknownAccountsOf), unless that
        // exact name is already on record.
        string name = (principal?.Name ?? account).Trim().ToLowerInvariant();
        string key = name + "|" + protocol;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (_pendingLock)
        {
            if (principal is null && !succeeded && !_pending.ContainsKey(key)
                && !_access.Current.Records.Any(x => x.Protocol == protocol && x.Account == name))
            {
                int at = name.LastIndexOf('@');
                name = UnknownAccountsOf(at >= 0 ? name[(at + 1)..] : string.Empty);
                key = name + "|" + protocol;
            }
            if (!_pending.TryGetValue(key, out MicrosoftCloudAccessRecord? slot))
            {
                // Once the cap is reached, new keys are dropped silently, while existing keys keep
                // counting.
                if (_pending.Count >= MaxRecords)
                {
                    return;
                }
                int at = name.LastIndexOf('@');
                slot = new MicrosoftCloudAccessRecord
                {
                    Account = name,
                    Domain = at >= 0 ? name[(at + 1)..] : string.Empty,
                    Protocol = protocol,
                    FirstSeenUtc = now
                };
                _pending[key] = slot;
            }
            // Principal fields are set when a principal is known and are never cleared by a later
            // attempt without one.
            if (principal is not null)
            {
                slot.PrincipalId = principal.Id;
                slot.TenantId = principal.TenantId;
                slot.DomainId = principal.DomainId;
            }
            slot.LastSeenUtc = now;
            slot.LastIp = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
            slot.Signal = signal;
            // Blocked takes precedence, so a refused successful sign-in counts only as blocked,
            // not also as a success.
            if (blocked)
            {
                slot.BlockedCount++;
            }
            else if (succeeded)
            {
                slot.Count++;
            }
            else
            {
                slot.FailedCount++;
            }
        }
    }

    /// <summary>Persisted records overlaid with what this node has not committed
    /// yet, so the page is current between flushes.</summary>
    public IReadOnlyList<MicrosoftCloudAccessRecord> Snapshot()
    {
        // Persisted records are cloned so the overlay never changes the stored state. Pending
        // records are cloned below for the same reason.
        var merged = _access.Current.Records.ToDictionary(
            r => r.Account + "|" + r.Protocol, Clone, StringComparer.Ordinal);
        lock (_pendingLock)
        {
            foreach ((string key, MicrosoftCloudAccessRecord record) in _pending)
            {
                if (merged.TryGetValue(key, out MicrosoftCloudAccessRecord? existing))
                {
                    MergeInto(existing, record);
                }
                else
                {
                    merged[key] = Clone(record);
                }
            }
        }
        // Sorted newest first. Unlike a flush, the result is neither capped nor pruned by
        // retention.
        return merged.Values.OrderByDescending(r => r.LastSeenUtc).ToList();
    }

    private static MicrosoftCloudAccessRecord Clone(MicrosoftCloudAccessRecord r) => new()
    {
        Account = r.Account,
        Domain = r.Domain,
        PrincipalId = r.PrincipalId,
        TenantId = r.TenantId,
        DomainId = r.DomainId,
        Protocol = r.Protocol,
        FirstSeenUtc = r.FirstSeenUtc,
        LastSeenUtc = r.LastSeenUtc,
        Count = r.Count,
        FailedCount = r.FailedCount,
        BlockedCount = r.BlockedCount,
        LastIp = r.LastIp,
        Signal = r.Signal
    };

    /// <summary>
    /// Example: cur with Count 3 and last seen 10:00, merged with delta Count 2 and last seen
    /// 10:05, gives Count 5 and takes LastIp and Signal from delta. On a tie, delta wins.
    /// </summary>
    private static void MergeInto(MicrosoftCloudAccessRecord cur, MicrosoftCloudAccessRecord delta)
    {
        cur.Count += delta.Count;
        cur.FailedCount += delta.FailedCount;
        cur.BlockedCount += delta.BlockedCount;
        if (delta.FirstSeenUtc < cur.FirstSeenUtc)
        {
            cur.FirstSeenUtc = delta.FirstSeenUtc;
        }
        if (delta.LastSeenUtc >= cur.LastSeenUtc)
        {
            cur.LastSeenUtc = delta.LastSeenUtc;
            cur.LastIp = delta.LastIp;
            cur.Signal = delta.Signal;
        }
        cur.PrincipalId ??= delta.PrincipalId;
        cur.TenantId ??= delta.TenantId;
        cur.DomainId ??= delta.DomainId;
    }

    /// <summary>Commits this node's accumulated counts into the shared log.</summary>
    public async Task FlushAsync(CancellationToken ct)
    {
        List<MicrosoftCloudAccessRecord> batch;
        lock (_pendingLock)
        {
            if (_pending.IsEmpty)
            {
                return;
            }
            // The batch is taken and _pending is cleared under the lock, so attempts recorded
            // during the write start fresh slots.
            batch = [.. _pending.Values];
            _pending.Clear();
        }
        bool persisted = false;
        try
        {
            await _access.UpdateAsync(s =>
            {
                // Records from the batch with a new key are inserted as they are, without cloning.
                // After this, the log is pruned by retention and capped at the 5000 newest
                // records.
                var byKey = s.Records.ToDictionary(r => r.Account + "|" + r.Protocol, StringComparer.Ordinal);
                foreach (MicrosoftCloudAccessRecord record in batch)
                {
                    string key = record.Account + "|" + record.Protocol;
                    if (byKey.TryGetValue(key, out MicrosoftCloudAccessRecord? existing))
                    {
                        MergeInto(existing, record);
                    }
                    else
                    {
                        byKey[key] = record;
                    }
                }
                DateTimeOffset floor = DateTimeOffset.UtcNow - Retention;
                s.Records = byKey.Values.Where(r => r.LastSeenUtc > floor)
                    .OrderByDescending(r => r.LastSeenUtc).Take(MaxRecords).ToList();
                return s;
            }, ct, () => persisted = true).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && persisted)
        {
            // The local file already holds the counts.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Could not publish the Microsoft cloud access log to the cluster; the counts are in the local file only.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached only when nothing was persisted. The batch is merged back into _pending,
            // which may already hold newer counts under the same keys.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, ex, "Could not write the Microsoft cloud access log; the counts are kept for the next attempt.");
            lock (_pendingLock)
            {
                foreach (MicrosoftCloudAccessRecord record in batch)
                {
                    string key = record.Account + "|" + record.Protocol;
                    if (_pending.TryGetValue(key, out MicrosoftCloudAccessRecord? slot))
                    {
                        MergeInto(slot, record);
                    }
                    else
                    {
                        _pending[key] = record;
                    }
                }
            }
        }
    }

    public Task<MicrosoftCloudGuardSettings> UpdateSettingsAsync(
        Func<MicrosoftCloudGuardSettings, MicrosoftCloudGuardSettings> change, CancellationToken ct)
    {
        // The change function receives the current settings and returns the ones to store.
        return _settings.UpdateAsync(change, ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Both stores load the cluster state before listening and flushing start, so the first
            // flush merges into the shared log instead of a local default.
            await _settings.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            await _access.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            Task listenSettings = _settings.ListenAsync(_eventBus, stoppingToken);
            Task listenAccess = _access.ListenAsync(_eventBus, stoppingToken);
            using var timer = new PeriodicTimer(FlushInterval);
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                // Flushes run one after another on this loop. A failure other than cancellation is
                // caught inside FlushAsync and does not end the loop.
                await FlushAsync(stoppingToken).ConfigureAwait(false);
            }
            await Task.WhenAll(listenSettings, listenAccess).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>The counts not yet committed must not die with the process:
    /// nothing else flushes them before exit.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Ends the timer loop first, so the final flush below does not overlap a timer-driven one.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // Losing the tail of one interval's counts is preferable to failing
            // the host's shutdown over a file it could not write.
        }
    }
}
