namespace Evribex.Security.Spam;

public sealed record AiUsageSnapshot(
    string DayUtc,
    int Requests,
    long Tokens,
    double Cost,
    int Failures,
    int Timeouts,
    int RuleRequests = 0,
    double RuleCost = 0,
    IReadOnlyDictionary<string, AiTenantUsage>? Tenants = null)
{
    /// <summary>
    /// Returns 0 when there is no tenant map or the tenant has no entry.
    /// </summary>
    public int TenantRequests(string tenantKey)
        => Tenants is not null && Tenants.TryGetValue(tenantKey, out var u) ? u.Requests : 0;
}

public sealed record AiTenantUsage(int Requests, double Cost);
