using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Auth;

/// <summary>
/// Is an outbound-lock scope inside the caller's tenant at all? Used so a tenant account only sees
/// the outbound streams of its own tenant.
///
/// The tenant's domains are resolved once per request and held, so checking many scopes does not
/// turn into one domain lookup per row.
/// </summary>
public sealed class OutboundScopeFilter
{
    private readonly IMailStore _store;
    private readonly Guid _tenantId;
    private readonly HashSet<string> _domains;

    private OutboundScopeFilter(IMailStore store, Guid tenantId, HashSet<string> domains)
    {
        _store = store; _tenantId = tenantId; _domains = domains;
    }

    public static async Task<OutboundScopeFilter> CreateAsync(IMailStore store, Guid tenantId, CancellationToken ct)
    {
        var domains = await store.ListDomainsAsync(tenantId, ct);
        // Rows whose TenantId differs are dropped even though the list was requested for this
        // tenant. Names are stored in lowercase, and the set ignores case as well.
        return new OutboundScopeFilter(store, tenantId,
            domains.Where(d => d.TenantId == tenantId).Select(d => d.Name.ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>True when the scope is inside the caller's tenant — may be listed, counted, or named.</summary>
    public async Task<bool> ContainsAsync(string scopeKey, CancellationToken ct)
    {
        // A null key is treated as empty, so it falls through to false.
        var k = (scopeKey ?? string.Empty).Trim();
        if (k.StartsWith("tenant:", StringComparison.OrdinalIgnoreCase))
            return Guid.TryParse(k["tenant:".Length..], out var id) && id == _tenantId;
        if (k.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
            return _domains.Contains(k["domain:".Length..].TrimStart('@'));
        if (k.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
        {
            var body = k["user:".Length..];
            // The canonical form is user:<account-guid>; resolve the account to find its tenant.
            if (Guid.TryParse(body, out var accountId))
            {
                // Resolving a guid costs one store lookup per scope; the cached domains do not
                // help here.
                var p = await _store.GetPrincipalByIdAsync(accountId, ct);
                return p is not null && p.TenantId == _tenantId;
            }
            // Otherwise judge the address's domain.
            return _domains.Contains(AdminRoles.DomainOf(body));
        }
        // A scope this filter cannot attribute is not shown to a tenant account at all.
        return false;
    }
}
