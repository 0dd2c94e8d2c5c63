/*
 * Stages, checks, confirms and decides unblock requests from blocked hosts, and keeps them all in
 * one JSON file. RunChecksAsync builds a list of blocked, PTR, MX and SPF results. CreateAsync
 * stores that list together with a hashed token and returns the plain token to the caller.
 * VerifyAsync moves a matching record to Pending within 24 hours and raises an event. DecideAsync
 * then approves it, which swaps exact-host blocking rules for an Allow rule and refreshes the hot
 * cache, or rejects it. Persisted changes pass through MutateAsync, which holds a semaphore and
 * rewrites the whole file, while TryConsumeRate keeps its counters only in memory.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Security.EmailAuth;
using Evribex.Storage;
using Evribex.Storage.Caching;
using System.Security.Cryptography;

namespace Evribex.Server.Services;

/// <summary>
/// Self-service unblock: a blocked host asks to be whitelisted.
/// The request is only staged until it passes verification — a double opt-in
/// token plus DNS checks — before it reaches an admin's decision queue.
/// </summary>
public sealed class UnblockRequestService
{
    /// <summary>
    /// A record still in PendingVerification older than this window can no longer be verified, and
    /// ExpireStale marks it Expired.
    /// </summary>
    private static readonly TimeSpan VerifyWindow = TimeSpan.FromHours(24);
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _filePath;
    private readonly IMailStore _store;
    private readonly HotPathCache _hotCache;
    private readonly SpfDkimDmarcArcService _spf;
    /// <summary>
    /// Each access returns the shared lookup client, so this class holds no DNS client of its own.
    /// </summary>
    private static DnsClient.LookupClient _dns => Evribex.Security.EmailAuth.SharedDnsLookup.Default;
    private readonly GeoIpService _geo;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<UnblockRequestService> _logger;
    /// <summary>
    /// Allows one MutateAsync at a time, so list changes and file writes do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Maps each key to a hit count and the start of its window. The window begins at the first hit
    /// and does not slide.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTimeOffset Window)> _rate = new();
    private const int MaxRateEntries = 16_384;
    private static readonly TimeSpan RateWindow = TimeSpan.FromHours(1);
    private List<UnblockRequestRecord> _items = [];

    public UnblockRequestService(
        IOptions<StorageOptions> storageOptions,
        IMailStore store,
        HotPathCache hotCache,
        SpfDkimDmarcArcService spf,
        GeoIpService geo,
        IMailEventBus eventBus,
        ILogger<UnblockRequestService> logger)
    {
        _store = store;
        _hotCache = hotCache;
        _spf = spf;
        _geo = geo;
        _eventBus = eventBus;
        _logger = logger;
        _filePath = Path.Combine(storageOptions.Value.DataDirectory, "unblock-requests.json");
        // If loading fails, the service starts with an empty list, and the next MutateAsync
        // overwrites the file with that list plus the new change.
        try
        {
            if (File.Exists(_filePath))
                _items = JsonSerializer.Deserialize<List<UnblockRequestRecord>>(File.ReadAllText(_filePath), JsonOpts) ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load unblock-requests.json.");
        }
    }

    public IReadOnlyList<UnblockRequestRecord> List()
    {
        // Stale statuses show here as Expired, but they stay in memory only until the next
        // MutateAsync saves them.
        ExpireStale();
        return _items.OrderByDescending(x => x.CreatedAtUtc).ToArray();
    }

    /// <summary>
    /// Counts verified requests that await an admin decision. Pending records never expire, so no
    /// ExpireStale call is needed first.
    /// </summary>
    public int PendingCount => _items.Count(x => x.Status == "Pending");

    /// <summary>True when the address currently sits behind a rule that rejects it
    /// or withholds the allow permission.</summary>
    public bool IsBlocked(IPAddress ip)
    {
        // A null verdict means no rule matched, so the host counts as not blocked. Otherwise it is
        // blocked if the action is Reject or the Connect flag is missing.
        var verdict = _hotCache.EvaluateIp(ip);
        return verdict is not null && (verdict.Action == SecurityAction.Reject ||
            !verdict.Permissions.HasFlag(SecurityPermissionFlags.Connect));
    }

    /// <summary>Anti-abuse throttle per key (remote address and target e-mail).</summary>
    public bool TryConsumeRate(string key)
    {
        var now = DateTimeOffset.UtcNow;
        // When the map has grown past a safe bound, evict expired buckets and, if that is
        // not enough, the oldest quartile. Only runs above the high-water mark, so the
        // happy path stays a single dictionary write.
        if (_rate.Count >= MaxRateEntries && !_rate.ContainsKey(key))
        {
            foreach (var kv in _rate)
                if (now - kv.Value.Window > RateWindow)
                    _rate.TryRemove(kv.Key, out _);
            if (_rate.Count >= MaxRateEntries)
            {
                // For example, 16,384 live entries with none expired evicts the 4,096 with the
                // earliest window start.
                var evict = Math.Max(1, _rate.Count / 4);
                foreach (var kv in _rate.OrderBy(kv => kv.Value.Window).Take(evict).ToList())
                    _rate.TryRemove(kv.Key, out _);
            }
        }
        // A new key starts at 1. An existing key inside its hour increments and keeps its window
        // start, and one past the hour restarts at 1. Refused calls still count, so the sixth call
        // within an hour returns false, as do all later ones in that hour.
        var entry = _rate.AddOrUpdate(key, _ => (1, now), (_, e) =>
            now - e.Window > RateWindow ? (1, now) : (e.Count + 1, e.Window));
        return entry.Count <= 5;
    }

    /// <summary>Runs the verification checks against the connecting host and the
    /// provided mailbox. Every check is reported with its outcome.</summary>
    public async Task<(IReadOnlyList<UnblockCheckDto> Checks, string? Ptr)> RunChecksAsync(
        IPAddress ip, string email, CancellationToken ct, string lang = "de")
    {
        var checks = new List<UnblockCheckDto>();

        // Takes the text after the last '@'. With no '@', LastIndexOf gives -1 and the whole
        // string becomes the domain.
        var domain = email[(email.LastIndexOf('@') + 1)..];

        var blocked = IsBlocked(ip);
        checks.Add(new UnblockCheckDto("blocked", blocked,
            blocked ? Localization.I18n.T(lang, "server.unblock.checkBlocked") : Localization.I18n.T(lang, "server.unblock.checkNotBlocked")));

        string? ptr = null;
        var fcrdns = false;
        try
        {
            // Forward-confirmed reverse DNS: the first PTR name, lowercased and without its
            // trailing dot, is resolved forward. The check passes only if one of the returned
            // addresses equals ip.
            var reverse = await _dns.QueryReverseAsync(ip, ct).ConfigureAwait(false);
            ptr = reverse.Answers.PtrRecords().Select(p => p.PtrDomainName.Value.TrimEnd('.').ToLowerInvariant()).FirstOrDefault();
            if (ptr is not null)
            {
                var entry = await _dns.GetHostEntryAsync(ptr).ConfigureAwait(false);
                fcrdns = entry.AddressList.Any(a => a.Equals(ip));
            }
        }
        catch (Exception ex) when (ex is DnsResponseException or SocketException or ArgumentException)
        {
            // No PTR or no reverse zone — both simply fail the check below.
        }
        // Gives three distinct messages: no PTR, PTR confirmed, and PTR present but not pointing
        // back to ip.
        checks.Add(new UnblockCheckDto("ptr", fcrdns,
            ptr is null ? Localization.I18n.T(lang, "server.unblock.checkNoPtr") : fcrdns ? Localization.I18n.T(lang, "server.unblock.checkPtrOk", ptr) : Localization.I18n.T(lang, "server.unblock.checkPtrMismatch", ptr)));

        IReadOnlyList<string> mx = Array.Empty<string>();
        try
        {
            var answer = await _dns.QueryAsync(domain, QueryType.MX, QueryClass.IN, ct).ConfigureAwait(false);
            // Empty exchange names are dropped, and the message below lists at most the first
            // three hosts.
            mx = answer.Answers.MxRecords().Select(m => m.Exchange.Value.TrimEnd('.')).Where(x => x.Length > 0).ToArray();
        }
        catch (DnsResponseException)
        {
            // No MX record — odd for a sender domain, but not disqualifying by itself; the
            // SPF check below carries the authorization weight.
        }
        checks.Add(new UnblockCheckDto("mx", mx.Count > 0,
            mx.Count > 0 ? Localization.I18n.T(lang, "server.unblock.checkMxOk", domain, string.Join(", ", mx.Take(3))) : Localization.I18n.T(lang, "server.unblock.checkMxMissing", domain)));

        var spf = "none";
        // Any exception leaves the result at "none". Only "pass", ignoring case, counts as passed.
        try { spf = await _spf.EvaluateSpfAsync(ip, domain, ct).ConfigureAwait(false); }
        catch { /* reported as none */ }
        var spfPass = spf.Equals("pass", StringComparison.OrdinalIgnoreCase);
        checks.Add(new UnblockCheckDto("spf", spfPass,
            spfPass ? Localization.I18n.T(lang, "server.unblock.checkSpfOk", domain) : Localization.I18n.T(lang, "server.unblock.checkSpfFail", domain, spf)));
        // The checks always come in the order blocked, ptr, mx, spf. The PTR name is returned
        // separately so the caller can store it.
        return (checks, ptr);
    }

    public async Task<(UnblockRequestRecord Record, string Token)> CreateAsync(
        IPAddress ip, string email, string reason, IReadOnlyList<UnblockCheckDto> checks,
        string? ptr, string? requesterIp, CancellationToken ct)
    {
        // 24 random bytes give a 48-character hex token. Only its SHA-256 hex is stored, so the
        // plain token exists only in this return value.
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        var rec = new UnblockRequestRecord
        {
            Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            Ip = ip.ToString(),
            Email = email,
            Domain = email[(email.LastIndexOf('@') + 1)..],
            Reason = reason.Length > 1000 ? reason[..1000] : reason,
            PtrHost = ptr,
            Country = _geo.Lookup(ip.ToString())?.Code,
            Checks = checks,
            VerifyTokenHash = Hash(token),
            RequesterIp = requesterIp
        };
        await MutateAsync(list =>
        {
            // One live request per host is plenty — a fresh submission for the same IP
            // replaces an earlier, still-unverified one instead of piling up duplicates.
            list.RemoveAll(x => x.Ip == rec.Ip && x.Status == "PendingVerification");
            list.Add(rec);
        }, ct).ConfigureAwait(false);
        return (rec, token);
    }

    /// <summary>Confirms the requester's mailbox (double opt-in click). Returns the
    /// record when the token matched.</summary>
    public async Task<UnblockRequestRecord?> VerifyAsync(string id, string token, CancellationToken ct)
    {
        UnblockRequestRecord? hit = null;
        await MutateAsync(list =>
        {
            var rec = list.FirstOrDefault(x => x.Id == id);
            // Verification does nothing, and returns null, for an unknown id, a record already
            // past PendingVerification, or one older than VerifyWindow.
            if (rec is null || rec.Status != "PendingVerification" || DateTimeOffset.UtcNow - rec.CreatedAtUtc > VerifyWindow)
                return;
            // Both sides are 64-character hex hashes compared in fixed time, so the comparison
            // time does not depend on where they differ.
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(rec.VerifyTokenHash),
                    System.Text.Encoding.ASCII.GetBytes(Hash(token))))
                return;
            rec.Status = "Pending";
            rec.VerifiedAtUtc = DateTimeOffset.UtcNow;
            // Clearing the hash and leaving PendingVerification makes the token single-use.
            rec.VerifyTokenHash = string.Empty;
            hit = rec;
        }, ct).ConfigureAwait(false);
        // The event is published after the lock is released, and only on a successful match.
        if (hit is not null)
            _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "UnblockRequest",
                $"Unblock request for {hit.Ip} ({hit.Email}) is waiting for approval.", null));
        return hit;
    }

    public async Task<UnblockRequestRecord?> DecideAsync(string id, bool approve, string admin, string? note, CancellationToken ct)
    {
        // Only Pending records can be decided. Anything else, or an unknown id, returns null
        // before any rule is touched.
        var rec = _items.FirstOrDefault(x => x.Id == id);
        if (rec is null || rec.Status != "Pending")
            return null;

        if (approve)
        {
            // Drop any non-Allow rule on the exact host (/32 or /128) first, then add an
            // explicit Allow at priority 10.
            var host = IPAddress.Parse(rec.Ip).AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32";
            // Matching is an exact, case-insensitive string compare of the CIDR text. Rules on
            // wider ranges that contain the host are neither listed nor removed here.
            var blocking = (await _store.ListSecurityRulesAsync(ct).ConfigureAwait(false))
                .Where(r => r.Action != SecurityAction.Allow && r.CidrNetwork.Equals(rec.Ip + host, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            foreach (var r in blocking)
                await _store.DeleteSecurityRuleAsync(r.Id, ct).ConfigureAwait(false);
            await _store.UpsertSecurityRuleAsync(new SecurityRule
            {
                Name = $"Unblock {rec.Ip}",
                CidrNetwork = rec.Ip + host,
                Priority = 10,
                Action = SecurityAction.Allow,
                Permissions = SecurityPermissionFlags.AllowAll,
                Comment = $"Freigeschaltet auf Antrag von {rec.Email} ({rec.PtrHost ?? "ohne PTR"}), genehmigt von {admin}."
            }, ct).ConfigureAwait(false);
            // Reloads rules so that IsBlocked and later evaluations see the new Allow rule.
            await _hotCache.RefreshAsync(ct).ConfigureAwait(false);
        }

        // The lambda ignores the list and changes the captured record. MutateAsync is used for its
        // lock and its file write.
        await MutateAsync(_ =>
        {
            rec.Status = approve ? "Approved" : "Rejected";
            rec.DecidedAtUtc = DateTimeOffset.UtcNow;
            rec.DecidedBy = admin;
            rec.DecisionNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        }, ct).ConfigureAwait(false);
        return rec;
    }

    private void ExpireStale()
    {
        // Only PendingVerification records expire. Expired ones stay in the list until the
        // 1,000-record cap pushes them out.
        foreach (var x in _items.Where(x => x.Status == "PendingVerification" && DateTimeOffset.UtcNow - x.CreatedAtUtc > VerifyWindow))
            x.Status = "Expired";
    }

    private async Task MutateAsync(Action<List<UnblockRequestRecord>> change, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            change(_items);
            ExpireStale();
            // Above 1,000 records, only the 1,000 newest by CreatedAtUtc are kept, whatever their
            // status.
            if (_items.Count > 1_000) _items = _items.OrderByDescending(x => x.CreatedAtUtc).Take(1_000).ToList();
            // Writing a temp file and then moving it over the target replaces the file as a whole,
            // rather than leaving a half-written one in place.
            var tmp = _filePath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(_items, JsonOpts), ct).ConfigureAwait(false);
            File.Move(tmp, _filePath, overwrite: true);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Gives lowercase SHA-256 hex of the UTF-8 token, the same form VerifyTokenHash stores.
    /// </summary>
    private static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
}

/// <summary>One request. Persisted as <c>unblock-requests.json</c> in the data directory.</summary>
public sealed class UnblockRequestRecord
{
    public required string Id { get; init; }
    public required string Ip { get; init; }
    public required string Email { get; init; }
    public required string Domain { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string? PtrHost { get; init; }
    public string? Country { get; init; }
    public IReadOnlyList<UnblockCheckDto> Checks { get; init; } = Array.Empty<UnblockCheckDto>();
    /// <summary>
    /// Moves from PendingVerification to Pending and then to Approved or Rejected. Records that are
    /// never verified become Expired instead.
    /// </summary>
    public string Status { get; set; } = "PendingVerification";
    /// <summary>
    /// Holds the token hash until verification succeeds, after which it is emptied.
    /// </summary>
    public string VerifyTokenHash { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the creation time, and a value read from the JSON file replaces that default on
    /// load.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? VerifiedAtUtc { get; set; }
    public DateTimeOffset? DecidedAtUtc { get; set; }
    public string? DecidedBy { get; set; }
    public string? DecisionNote { get; set; }
    public string? RequesterIp { get; init; }
}
