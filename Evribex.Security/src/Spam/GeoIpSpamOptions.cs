using System.Text.Json.Serialization;

namespace Evribex.Security.Spam;

/// <summary>GeoIP and ASN reputation. Disabled by default. The databases
/// (~5 MB) download on first start and refresh every <see cref="UpdateIntervalDays"/> days.</summary>
public sealed class GeoIpSpamOptions
{
    public bool Enabled { get; set; }
    /// <summary>dbip = DB-IP Lite (CC0, no account); maxmind = MaxMind GeoLite2 (free account).</summary>
    public string Source { get; set; } = "dbip";
    [JsonIgnore]
    public string? MaxMindLicenseKeyProtected { get; set; }
    public string MaxMindAccountId { get; set; } = string.Empty;
    public int UpdateIntervalDays { get; set; } = 7;

    [JsonIgnore]
    public bool UsesMaxMind => string.Equals(Source, "maxmind", StringComparison.OrdinalIgnoreCase);

    /// <summary>Admin score rules, e.g. "CC:RU=3.5", "ASN:12345=2".</summary>
    public string[] ScoreRules { get; set; } = Array.Empty<string>();

    /// <summary>Allowlist countries (CountryOnly): skip the country denylist below, and apply
    /// <see cref="AllowScore"/>. ASN lists are no-ops in country-only mode.</summary>
    public string[] AllowCountries { get; set; } = Array.Empty<string>();
    /// <summary>Allowlist ASNs (CountryAsn): skip the ASN denylist below, and apply
    /// <see cref="AllowScore"/>.</summary>
    public string[] AllowAsns { get; set; } = Array.Empty<string>();
    public string[] DenyCountries { get; set; } = Array.Empty<string>();
    public string[] DenyAsns { get; set; } = Array.Empty<string>();
    public string DenyAction { get; set; } = "score";
    public double DenyScore { get; set; } = 8.0;
    public double AllowScore { get; set; }

    public GeoIpSpamOptions Normalized()
    {
        var copy = (GeoIpSpamOptions)MemberwiseClone();
        // Any source other than a case-insensitive "maxmind", including null, falls back to
        // "dbip".
        copy.Source = UsesMaxMind ? "maxmind" : "dbip";
        copy.MaxMindAccountId = (MaxMindAccountId ?? string.Empty).Trim();
        copy.UpdateIntervalDays = Math.Clamp(UpdateIntervalDays, 1, 60);
        // Rules that GeoIpRuleSet.TryParseRule rejects are dropped silently rather than failing.
        // Duplicates are compared case-insensitively, so "cc:ru=3.5" and "CC:RU=3.5" count once,
        // and at most 500 rules are kept.
        copy.ScoreRules = (ScoreRules ?? Array.Empty<string>())
            .Select(r => (r ?? string.Empty).Trim())
            .Where(r => GeoIpRuleSet.TryParseRule(r, out _, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToArray();
        copy.AllowCountries = GeoIpRuleSet.NormalizeCountries(AllowCountries);
        copy.DenyCountries = GeoIpRuleSet.NormalizeCountries(DenyCountries);
        copy.AllowAsns = GeoIpRuleSet.NormalizeAsns(AllowAsns);
        copy.DenyAsns = GeoIpRuleSet.NormalizeAsns(DenyAsns);
        // Only a case-insensitive "reject" makes the deny lists reject; every other value scores
        // instead.
        copy.DenyAction = string.Equals(DenyAction, "reject", StringComparison.OrdinalIgnoreCase)
            ? "reject"
            : "score";
        copy.DenyScore = Math.Clamp(DenyScore, 0, 50);
        // Clamped to -25..0 so an allowlist match can only lower the score. The default of 0 means
        // allowlisting skips the deny lists but adds no bonus.
        copy.AllowScore = Math.Clamp(AllowScore, -25, 0);
        return copy;
    }
}

/// <summary>Per-GeoIP lookup result, combining both databases.</summary>
public sealed record GeoAsnInfo(string? Country, long? Asn, string? AsnOrganization);

/// <summary>What the GeoIP databases know of one address, as the link-shield analysis reports it.</summary>
public sealed record SpamGeoIpAnalysisResult(string? Country, long? Asn, string? AsnOrganization);
