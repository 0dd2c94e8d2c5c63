/*
 * Settings for the AI rules feature: Normalized returns a clamped, deduplicated copy, and LimitFor
 * then picks a tenant's daily request cap from the copy's TenantLimits, which Normalized rebuilds
 * with a case-insensitive key comparer.
 */
namespace Evribex.Security.Spam;

/// <summary>AI Sieve rules: natural-language rules compiled to Sieve.</summary>
public sealed class AiRulesOptions
{
    public bool Enabled { get; set; }
    public bool AllowCloud { get; set; }
    public int MaxBodyChars { get; set; } = 2000;
    public int TimeoutMs { get; set; } = 8000;
    /// <summary>
    /// Percent scale, clamped to 0..100 by Normalized.
    /// </summary>
    public int DefaultMinConfidence { get; set; } = 60;
    public bool RedactPii { get; set; } = true;
    public bool IncludeAttachmentNames { get; set; } = true;
    public bool AllowSystemSieve { get; set; } = true;
    public List<string> AllowedDomains { get; set; } = new();
    public List<string> AllowedTenants { get; set; } = new();
    /// <summary>
    /// Zero means no default cap: LimitFor turns it into int.MaxValue when a tenant has no own
    /// entry.
    /// </summary>
    public int MaxRequestsPerTenantPerDay { get; set; } = 500;
    public Dictionary<string, int> TenantLimits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int MaxQuestionsPerMessage { get; set; } = 10;
    public int CacheMinutes { get; set; } = 60;

    public AiRulesOptions Normalized()
    {
        // The clone is shallow, so the lists and dictionary stay shared with this instance until
        // replaced below.
        var copy = (AiRulesOptions)MemberwiseClone();
        copy.MaxBodyChars = Math.Clamp(MaxBodyChars, 200, 16_384);
        copy.TimeoutMs = Math.Clamp(TimeoutMs, 500, 60_000);
        copy.DefaultMinConfidence = Math.Clamp(DefaultMinConfidence, 0, 100);
        // For example " @Example.COM " becomes "example.com"; blank entries are dropped and
        // repeats collapse.
        copy.AllowedDomains = (AllowedDomains ?? new List<string>())
            .Select(d => d.Trim().TrimStart('@').ToLowerInvariant()).Where(d => d.Length > 0).Distinct().ToList();
        copy.AllowedTenants = (AllowedTenants ?? new List<string>())
            .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        copy.MaxRequestsPerTenantPerDay = Math.Clamp(MaxRequestsPerTenantPerDay, 0, 1_000_000);
        // Keys that differ only in case or surrounding spaces merge into one; the last value
        // enumerated wins, e.g. {"Acme":5,"acme ":9} gives Acme=9.
        copy.TenantLimits = (TenantLimits ?? new Dictionary<string, int>())
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
            .GroupBy(kv => kv.Key.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => KeyValuePair.Create(g.Key, Math.Clamp(g.Last().Value, 0, 1_000_000)))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // At least one question per message.
        copy.MaxQuestionsPerMessage = Math.Clamp(MaxQuestionsPerMessage, 1, 50);
        copy.CacheMinutes = Math.Clamp(CacheMinutes, 1, 1440);
        return copy;
    }

    /// <summary>Daily request cap for one tenant (tenant key = name@domain or the principal).</summary>
    public int LimitFor(string tenantKey)
        => TenantLimits.TryGetValue(tenantKey, out var v) ? v
           : MaxRequestsPerTenantPerDay > 0 ? MaxRequestsPerTenantPerDay : int.MaxValue;
}
