using System.Net;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Storage.Caching;

/// <summary>
/// In-memory snapshot of what the protocol hot paths read on every connection: the active mail
/// domains (by name) and the network security rules (for IP evaluation). It is rebuilt from the
/// mail store by <see cref="RefreshAsync"/>; the invalidation calls rebuild it and tell the other
/// cluster nodes to do the same.
/// </summary>
public sealed class HotPathCache
{
    /// <summary>Invalidation scope that peers answer with a refresh of this cache.</summary>
    public const string InvalidationScope = "hotcache";

    private readonly IMailStore _store;
    private readonly IClusterCoordinator? _cluster;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private volatile Snapshot _snapshot = Snapshot.Empty;

    public HotPathCache(IMailStore store, IClusterCoordinator? cluster = null)
    {
        _store = store;
        _cluster = cluster;
    }

    /// <summary>Reloads domains and security rules from the store and swaps the snapshot in one step.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var domains = await _store.ListDomainsAsync(null, cancellationToken).ConfigureAwait(false);
            var rules = await _store.ListSecurityRulesAsync(cancellationToken).ConfigureAwait(false);
            var byName = new Dictionary<string, MailDomain>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in domains)
            {
                if (d.IsActive) byName[NormalizeDomain(d.Name)] = d;
            }
            var compiled = rules
                .OrderBy(r => r.Priority)
                .Select(r => (Rule: r, Match: CompileCidr(r.CidrNetwork)))
                .Where(x => x.Match is not null)
                .Select(x => new CompiledRule(x.Rule, x.Match!))
                .ToArray();
            _snapshot = new Snapshot(byName, compiled);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>The active domain of that name, or null; case and a trailing dot are ignored.</summary>
    public MailDomain? GetDomain(string domainName)
    {
        if (string.IsNullOrWhiteSpace(domainName)) return null;
        return _snapshot.Domains.TryGetValue(NormalizeDomain(domainName), out var d) ? d : null;
    }

    public IReadOnlyList<MailDomain> GetAllActiveDomains() => _snapshot.Domains.Values.ToList();

    /// <summary>Hex of the unlocked user master key; null while the master is locked.</summary>
    public string? UserMasterHex { get; set; }

    /// <summary>Hex of the master password hash; null while no master password is set.</summary>
    public string? MasterPasswordHashHex { get; set; }

    /// <summary>True once the user master key is unlocked (held in <see cref="UserMasterHex"/>).</summary>
    public bool IsMasterUnlocked => !string.IsNullOrEmpty(UserMasterHex);

    /// <summary>Whether the webmail opens messages in the headers-only read mode.</summary>
    public bool UserInboxReadModeHeaders { get; set; }

    /// <summary>
    /// The first rule by ascending priority whose network contains the address and that has not
    /// expired, or null when none matches.
    /// </summary>
    public SecurityRule? EvaluateIp(IPAddress? address)
    {
        if (address is null) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        var now = DateTimeOffset.UtcNow;
        foreach (var rule in _snapshot.Rules)
        {
            if (rule.Rule.ExpiresAtUtc is { } expires && expires <= now) continue;
            if (rule.Contains(address)) return rule.Rule;
        }
        return null;
    }

    /// <summary>Account changes: rebuild and let the peers rebuild.</summary>
    public Task InvalidatePrincipalAsync(Guid principalId, IReadOnlyCollection<string> names, CancellationToken cancellationToken = default)
        => RefreshAndBroadcastAsync(cancellationToken);

    /// <summary>Settings changes (pattern such as "domain.*"): rebuild and let the peers rebuild.</summary>
    public Task InvalidateSettingsAsync(string pattern, CancellationToken cancellationToken = default)
        => RefreshAndBroadcastAsync(cancellationToken);

    /// <summary>API key changes: rebuild and let the peers rebuild.</summary>
    public Task InvalidateApiKeyPrincipalAsync(CancellationToken cancellationToken = default)
        => RefreshAndBroadcastAsync(cancellationToken);

    private async Task RefreshAndBroadcastAsync(CancellationToken cancellationToken)
    {
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        if (_cluster is { IsClusterActive: true })
            await _cluster.BroadcastInvalidationAsync(InvalidationScope, cancellationToken).ConfigureAwait(false);
    }

    private static string NormalizeDomain(string name) => name.Trim().TrimEnd('.').ToLowerInvariant();

    /// <summary>"10.0.0.0/8", "2001:db8::/32" or a single address; anything else never matches.</summary>
    private static Func<IPAddress, bool>? CompileCidr(string? cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr)) return null;
        var text = cidr.Trim();
        if (!text.Contains('/'))
        {
            if (!IPAddress.TryParse(text, out var single)) return null;
            if (single.IsIPv4MappedToIPv6) single = single.MapToIPv4();
            return ip => ip.Equals(single);
        }
        if (!IPNetwork.TryParse(text, out var network)) return null;
        return network.Contains;
    }

    private sealed record CompiledRule(SecurityRule Rule, Func<IPAddress, bool> Contains);

    private sealed record Snapshot(IReadOnlyDictionary<string, MailDomain> Domains, IReadOnlyList<CompiledRule> Rules)
    {
        public static readonly Snapshot Empty = new(new Dictionary<string, MailDomain>(), Array.Empty<CompiledRule>());
    }
}
