namespace Evribex.Security.Spam;

/// <summary>Pyzor collaborative signature checking. Disabled by default;
/// when enabled, the server makes a single UDP query per inbound message.</summary>
public sealed class PyzorOptions
{
    public bool Enabled { get; set; }
    public string Server { get; set; } = "public.pyzor.org:24441";
    public int TimeoutMs { get; set; } = 1500;
    /// <summary>Cache verdicts in the per-tenant reputation DB for this many minutes.</summary>
    public int CacheMinutes { get; set; } = 60;
    public int MinCount { get; set; } = 5;
    public int WhitelistMin { get; set; } = 10;
    public double WhitelistFactor { get; set; } = 0.2;
    public double HitScore { get; set; } = 2.5;
    public int HighCount { get; set; } = 100;
    public double HighCountScore { get; set; } = 4.0;
    public double WhitelistScore { get; set; } = -1.0;

    public PyzorOptions Normalized()
    {
        // Works on a shallow copy, so the caller's instance is left untouched; each field that
        // needs cleaning is reassigned below.
        var copy = (PyzorOptions)MemberwiseClone();
        // A blank or whitespace server falls back to the default address; otherwise surrounding
        // spaces are trimmed off.
        copy.Server = string.IsNullOrWhiteSpace(Server) ? "public.pyzor.org:24441" : Server.Trim();
        copy.TimeoutMs = Math.Clamp(TimeoutMs, 200, 10_000);
        // Zero is allowed here, unlike the other counts, which have a floor of 1.
        copy.CacheMinutes = Math.Clamp(CacheMinutes, 0, 1440);
        copy.MinCount = Math.Clamp(MinCount, 1, 1_000_000);
        copy.WhitelistMin = Math.Clamp(WhitelistMin, 1, 1_000_000);
        copy.WhitelistFactor = Math.Clamp(WhitelistFactor, 0, 10);
        copy.HitScore = Math.Clamp(HitScore, 0, 20);
        copy.HighCount = Math.Clamp(HighCount, 1, 10_000_000);
        copy.HighCountScore = Math.Clamp(HighCountScore, 0, 25);
        // Clamped to -10..0 so a whitelist result can only lower the score, never raise it.
        copy.WhitelistScore = Math.Clamp(WhitelistScore, -10, 0);
        return copy;
    }
}
