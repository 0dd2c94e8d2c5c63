/*
 * Keeps the active spam defense state in memory: held messages, each principal's known
 * correspondents, alias-to-domain locks and remote-image decisions. Held messages, correspondents,
 * alias locks and the Message-ID HMAC key are mirrored to a JSON file in the data directory. The
 * constructor reads that file once, and every change that adds a correspondent calls SaveAsync,
 * which snapshots all of it under one semaphore and replaces the file. Policy questions read the
 * admin's live spam guard settings on each call and fall back to the configured options. Outbound
 * Message-IDs carry an HMAC of their nonce and domain, so a reply that references one can be
 * checked without storing the IDs.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.Inbound;
using Evribex.Security.Spam;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>Names of server spam-defense rules the webmail asks about before applying them.</summary>
public static class ServerSpamDefenseRules
{
    public const string TrackingPixelsAndOversizedRemoteImages = "TrackingPixelsAndOversizedRemoteImages";
    /// <summary>
    /// IsOperationalAsync has no case for this name, so it reports false for it.
    /// </summary>
    public const string AttachmentDetonation = "AttachmentDetonation";
}

/// <summary>Result of a campaign sweep through one mailbox.</summary>
public sealed record CampaignSweepResult(int ScannedCount, int SweptCount);

/// <summary>
/// Active Spam Defense runtime: the delivery pipeline's gatekeeper (held messages, release and
/// expiry), the known-correspondent and signed Message-ID recorder for outbound mail, the alias
/// domain lock, the campaign sweep and the attachment second look. State is kept in
/// active-spam-defense.json in the data directory; held MIME goes to the blob store.
/// </summary>
public sealed partial class ActiveSpamDefenseRuntimeService : BackgroundService,
    IActiveSpamDefenseRuntime, IGatekeeperHoldHandler, IOutboundCorrespondentRecorder
{
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading; indentation
    /// keeps the state file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly TimeSpan ExpirySweepInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Once a principal's set holds this many addresses, new ones are dropped; existing entries are
    /// never evicted.
    /// </summary>
    private const int MaxCorrespondentsPerPrincipal = 5000;
    private const int MaxSweepScan = 2000;

    private readonly IMailStore _store;
    private readonly IBlobStore _blobStore;
    private readonly IServiceProvider _services;
    private readonly IOptions<AntiSpamAndAvOptions> _options;
    private readonly ILogger<ActiveSpamDefenseRuntimeService> _logger;
    private readonly string _path;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Keyed by the held entry's Id, which is the same key used when the file is loaded.
    /// </summary>
    private readonly ConcurrentDictionary<string, HeldRecord> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// HashSet is not thread-safe, so every read or change of a set happens inside lock(set); the
    /// concurrent dictionary only guards which set belongs to which principal.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, HashSet<string>> _correspondents = new();
    /// <summary>
    /// Maps a recipient alias address to the sender domain it is locked to; alias lookups ignore
    /// case.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _aliasLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Never written to the state file, so these decisions are empty after a restart.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PrincipalId, Guid MessageId), (bool Approved, DateTimeOffset AtUtc)> _remoteImageDecisions = new();
    /// <summary>
    /// Written to the state file as hex so that Message-IDs signed before a restart still verify
    /// afterwards.
    /// </summary>
    private readonly byte[] _messageIdKey;

    public ActiveSpamDefenseRuntimeService(
        IMailStore store,
        IBlobStore blobStore,
        IServiceProvider services,
        IOptions<AntiSpamAndAvOptions> options,
        IOptions<StorageOptions> storageOptions,
        ILogger<ActiveSpamDefenseRuntimeService> logger)
    {
        _store = store;
        _blobStore = blobStore;
        _services = services;
        _options = options;
        _logger = logger;
        _path = Path.Combine(storageOptions.Value.DataDirectory, "active-spam-defense.json");
        Classifier = new GatekeeperRequestClassifier();

        byte[]? key = null;
        try
        {
            if (File.Exists(_path))
            {
                var state = JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_path), JsonOpts);
                if (state is not null)
                {
                    // If the file lists two records with the same entry Id, the later one wins.
                    foreach (var h in state.Held ?? []) _held[h.Entry.Id] = h;
                    foreach (var (pid, list) in state.Correspondents ?? [])
                        _correspondents[pid] = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
                    foreach (var (alias, domain) in state.AliasLocks ?? []) _aliasLocks[alias] = domain;
                    // Malformed hex throws here; the catch below then keeps whatever was already
                    // loaded and a fresh key is generated.
                    if (!string.IsNullOrWhiteSpace(state.MessageIdKeyHex)) key = Convert.FromHexString(state.MessageIdKeyHex);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load active-spam-defense.json.");
        }
        // A newly generated key makes every earlier signed Message-ID fail verification; it is
        // persisted only on the next SaveAsync.
        _messageIdKey = key ?? RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>Classifies callers of the gatekeeper verify route by their failed attempts.</summary>
    public GatekeeperRequestClassifier Classifier { get; }

    // ---- Policy ----

    /// <summary>The current policy: the admin's live settings, else the configured options.</summary>
    private ActiveSpamDefenseOptions CurrentOptions()
    {
        // GetService returns null when the settings service is not registered, which selects the
        // configured options.
        var live = _services.GetService<SpamGuardSettingsService>()?.GetSnapshot().ActiveDefense;
        // The live snapshot is used as it is; only the configured options go through Normalized().
        return live ?? (_options.Value.ActiveDefense ?? new ActiveSpamDefenseOptions()).Normalized();
    }

    public EffectiveActiveDefensePolicy ResolveForAccount(Principal principal)
    {
        var name = (principal.Name ?? string.Empty).Trim().ToLowerInvariant();
        return CurrentOptions().Resolve(DomainOf(name), principal.Id, name);
    }

    public EffectiveActiveDefensePolicy ResolveForRecipients(IReadOnlyList<string> envelopeRecipients)
    {
        var addresses = envelopeRecipients
            .Select(BareAddress)
            .Where(a => a.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var options = CurrentOptions();
        // One recipient takes its account override, recipients of one domain take the domain's;
        // a message to several domains is judged by the global policy alone.
        if (addresses.Count == 1) return options.Resolve(DomainOf(addresses[0]), null, addresses[0]);
        var domains = addresses.Select(DomainOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return options.Resolve(domains.Count == 1 ? domains[0] : string.Empty);
    }

    /// <summary>Whether a server spam-defense rule is in force under the current spam guard settings.</summary>
    public Task<bool> IsOperationalAsync(string rule, CancellationToken ct = default)
    {
        var snapshot = _services.GetService<SpamGuardSettingsService>()?.GetSnapshot();
        // Only the tracking-pixel rule is recognised; with no settings service registered it
        // counts as in force.
        var operational = rule switch
        {
            ServerSpamDefenseRules.TrackingPixelsAndOversizedRemoteImages => snapshot?.EnableStructuralHeuristics ?? true,
            _ => false
        };
        return Task.FromResult(operational);
    }

    /// <summary>
    /// The remote-image decision recorded for this message, if it was made after the message's
    /// evidence time; null when none is known.
    /// </summary>
    public bool? TryGetRecentRemoteImageDecision(Guid principalId, Guid messageId, DateTime evidenceTimeUtc)
    {
        // A decision older than the evidence is ignored: a decision at 10:00 against evidence at
        // 10:05 yields null.
        if (_remoteImageDecisions.TryGetValue((principalId, messageId), out var d) && d.AtUtc.UtcDateTime >= evidenceTimeUtc)
            return d.Approved;
        return null;
    }

    // ---- Known correspondents ----

    public async Task AddKnownCorrespondentAsync(Guid principalId, string address, CancellationToken ct = default)
    {
        var bare = BareAddress(address);
        // An empty principal id or an address without "@" is ignored without saving.
        if (principalId == Guid.Empty || !bare.Contains('@')) return;
        var set = _correspondents.GetOrAdd(principalId, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        bool added;
        lock (set)
        {
            // The && short-circuits, so a full set is never touched; Add returns false for a
            // duplicate, so nothing is saved then.
            added = set.Count < MaxCorrespondentsPerPrincipal && set.Add(bare);
        }
        // SaveAsync takes each set's lock while copying it, so it runs only after this lock is
        // released.
        if (added) await SaveAsync(ct).ConfigureAwait(false);
    }

    public async Task<bool> IsKnownCorrespondentAsync(
        IReadOnlyList<string> envelopeRecipients, string fromAddress, string fromDomain, CancellationToken ct = default)
    {
        var from = BareAddress(fromAddress);
        if (!from.Contains('@')) return false;
        // Each distinct recipient is resolved to its owning principal; recipients with no owner or
        // no recorded set are skipped, and the first set containing the sender answers true.
        foreach (var rcpt in envelopeRecipients.Select(BareAddress).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var owner = await _store.GetPrincipalByAddressAsync(rcpt, ct).ConfigureAwait(false);
            if (owner is null || !_correspondents.TryGetValue(owner.Id, out var set)) continue;
            lock (set)
            {
                if (set.Contains(from)) return true;
            }
        }
        return false;
    }

    public async Task RecordOutboundRecipientsAsync(Guid? senderPrincipalId, string senderAddress,
        IEnumerable<string> recipientAddresses, string? messageId, CancellationToken ct = default)
    {
        var principalId = senderPrincipalId;
        // Without a principal id, the bare sender address is looked up to find the principal.
        if (principalId is null && BareAddress(senderAddress) is { } bareSender && bareSender.Contains('@'))
            principalId = (await _store.GetPrincipalByAddressAsync(bareSender, ct).ConfigureAwait(false))?.Id;
        // Nothing is recorded when no principal is found or the id is empty.
        if (principalId is not { } id || id == Guid.Empty) return;

        var set = _correspondents.GetOrAdd(id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var changed = false;
        lock (set)
        {
            foreach (var r in recipientAddresses.Select(BareAddress).Where(a => a.Contains('@')))
            {
                // Recipients beyond the per-principal cap are left out.
                if (set.Count >= MaxCorrespondentsPerPrincipal) break;
                // |= keeps changed true once any address was new, so one save covers the whole
                // batch.
                changed |= set.Add(r);
            }
        }
        if (changed) await SaveAsync(ct).ConfigureAwait(false);
    }

    // ---- Signed Message-IDs ----

    public string GenerateSignedMessageId(string domainName)
    {
        // The domain is trimmed, stripped of leading and trailing dots and lowercased, the same
        // form the verifier hashes; a blank domain becomes "localhost".
        var domain = string.IsNullOrWhiteSpace(domainName) ? "localhost" : domainName.Trim().Trim('.').ToLowerInvariant();
        // Twelve random bytes give a 24-character lowercase hex nonce.
        var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        // The result has the form nonce.tag@domain: 24 hex characters, a dot, a 20-character hex
        // tag, "@" and the domain.
        return $"{nonce}.{SignMessageIdNonce(nonce, domain)}@{domain}";
    }

    public Task<bool> HasValidReplyReferenceAsync(
        IReadOnlyList<string> envelopeRecipients, IReadOnlyList<string> referencedMessageIds, CancellationToken ct = default)
    {
        foreach (var raw in referencedMessageIds)
        {
            // Angle brackets and surrounding whitespace are removed, so "<id@host>" and "id@host"
            // are treated alike.
            var id = (raw ?? string.Empty).Trim().Trim('<', '>');
            var at = id.LastIndexOf('@');
            // Skips IDs with no "@" or with nothing before it.
            if (at <= 0) continue;
            var local = id[..at];
            // Lowercased because signing used the lowercased domain.
            var domain = id[(at + 1)..].ToLowerInvariant();
            var dot = local.LastIndexOf('.');
            // Skips IDs whose local part has no dot or starts with one, since there is then no
            // nonce.tag split.
            if (dot <= 0) continue;
            var expected = SignMessageIdNonce(local[..dot], domain);
            // The tag is compared in constant time; arrays of different lengths compare unequal.
            // The first reference that verifies answers true.
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(local[(dot + 1)..].ToLowerInvariant())))
                return Task.FromResult(true);
        }
        return Task.FromResult(false);
    }

    private string SignMessageIdNonce(string nonce, string domain)
    {
        // The MAC covers "nonce@domain", so a valid tag cannot be moved to another domain.
        var mac = HMACSHA256.HashData(_messageIdKey, Encoding.UTF8.GetBytes(nonce + "@" + domain));
        // Only the first 10 bytes of the HMAC are kept, as 20 lowercase hex characters.
        return Convert.ToHexStringLower(mac, 0, 10);
    }

    // ---- Alias domain lock ----

    /// <summary>
    /// A recipient alias locked to an expected sender domain leaks when mail arrives from another
    /// domain (subdomains of the expected one count as matching). Authenticated or trusted senders
    /// are not judged. Returns null when no lock is broken.
    /// </summary>
    public Task<AliasLeakVerdict> CheckAliasDomainLockAsync(
        IReadOnlyList<string> envelopeRecipients, string fromAddress, string fromDomain,
        bool isAuthenticatedOrTrusted, CancellationToken ct = default)
    {
        // Authenticated or trusted mail, or the absence of any lock, skips the check entirely.
        if (isAuthenticatedOrTrusted || _aliasLocks.IsEmpty) return Task.FromResult<AliasLeakVerdict>(null!);
        // The given From domain is preferred; otherwise it is taken from the From address, then
        // trimmed of dots and lowercased.
        var actual = (string.IsNullOrWhiteSpace(fromDomain) ? DomainOf(BareAddress(fromAddress)) : fromDomain).Trim().Trim('.').ToLowerInvariant();
        foreach (var rcpt in envelopeRecipients.Select(BareAddress))
        {
            if (!_aliasLocks.TryGetValue(rcpt, out var expected)) continue;
            // With "shop.com" locked, "shop.com" and "mail.shop.com" pass, while "evilshop.com"
            // fails because the suffix must begin with a dot.
            if (actual.Equals(expected, StringComparison.OrdinalIgnoreCase)
                || actual.EndsWith("." + expected, StringComparison.OrdinalIgnoreCase)) continue;
            // The first recipient whose lock is broken is reported; further recipients are not
            // checked.
            return Task.FromResult(new AliasLeakVerdict(rcpt, expected, actual));
        }
        return Task.FromResult<AliasLeakVerdict>(null!);
    }

    // ---- Helpers ----

    internal static string BareAddress(string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        int lt = trimmed.LastIndexOf('<');
        int gt = trimmed.LastIndexOf('>');
        var bare = (lt >= 0 && gt > lt) ? trimmed.Substring(lt + 1, gt - lt - 1) : trimmed;
        return bare.Trim().ToLowerInvariant();
    }

    private static string DomainOf(string address)
    {
        var at = address.LastIndexOf('@');
        // Returns the part after the last "@", or an empty string when there is none.
        return at >= 0 ? address[(at + 1)..] : string.Empty;
    }

    [GeneratedRegex(@"from\s+\S+\s+\(\[?([0-9a-fA-F:.]+)\]?\)", RegexOptions.IgnoreCase)]
    private static partial Regex ReceivedIpRegex();

    private async Task SaveAsync(CancellationToken ct)
    {
        // Only one save runs at a time; a cancelled wait throws before the try, so the semaphore
        // is not released without being taken.
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = new PersistedState
            {
                Held = _held.Values.ToList(),
                Correspondents = _correspondents.ToDictionary(kv => kv.Key, kv => { lock (kv.Value) return kv.Value.ToList(); }),
                AliasLocks = new Dictionary<string, string>(_aliasLocks, StringComparer.OrdinalIgnoreCase),
                MessageIdKeyHex = Convert.ToHexString(_messageIdKey)
            };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The state is written to a temporary file and then moved over the real one, so the
            // file is never left half written.
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(state, JsonOpts), ct).ConfigureAwait(false);
            File.Move(tmp, _path, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not write active-spam-defense.json.");
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>A held message: the listed entry plus the blob that holds its MIME.</summary>
    private sealed record HeldRecord(GatekeeperHeldEntry Entry, string BlobSha256Hex);

    /// <summary>
    /// The shape of the JSON file; every member is nullable so a file lacking a section still
    /// loads.
    /// </summary>
    private sealed class PersistedState
    {
        public List<HeldRecord>? Held { get; set; }
        public Dictionary<Guid, List<string>>? Correspondents { get; set; }
        public Dictionary<string, string>? AliasLocks { get; set; }
        public string? MessageIdKeyHex { get; set; }
    }
}
