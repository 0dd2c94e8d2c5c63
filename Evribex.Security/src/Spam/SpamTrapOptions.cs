using System.Text.Json.Serialization;

namespace Evribex.Security.Spam;

/// <summary>Spam-trap addresses. Emails to these addresses never
/// leave the spool: false = silent-discard, true = hard-reject (550). Every arrival also
/// trains the Bayes classifier and increases the source IP/sender penalty.</summary>
public sealed class SpamTrapOptions
{
    public bool Enabled { get; set; }
    public string[] Addresses { get; set; } = Array.Empty<string>();
    /// <summary>accept = silent discard (250, never delivered), reject = 550.</summary>
    public string Action { get; set; } = "accept";
    [JsonIgnore]
    public bool RejectMode => string.Equals(Action, "reject", StringComparison.OrdinalIgnoreCase);
    public bool TrainClassifier { get; set; } = true;
    public double TrapHitScore { get; set; } = 10.0;
    public double IpPenaltyPerHit { get; set; } = 3.0;
    public double SenderPenaltyPerHit { get; set; } = 2.0;
    public double MaxPenalty { get; set; } = 12.0;
    public int ReputationDays { get; set; } = 30;

    public SpamTrapOptions Normalized()
    {
        var copy = (SpamTrapOptions)MemberwiseClone();
        // Lower-cases and trims each entry, then drops empties and anything over 255 chars.
        // Duplicates are removed after lower-casing, and at most the first 1000 distinct addresses
        // are kept.
        copy.Addresses = (Addresses ?? Array.Empty<string>())
            .Select(a => (a ?? string.Empty).Trim().ToLowerInvariant())
            .Where(a => a.Length is > 0 and <= 255)
            .Distinct(StringComparer.Ordinal)
            .Take(1000)
            .ToArray();
        // Any spelling other than a case-insensitive "reject", including null, becomes "accept",
        // so only the two canonical values are stored.
        copy.Action = RejectMode ? "reject" : "accept";
        copy.TrapHitScore = Math.Clamp(TrapHitScore, 0, 50);
        copy.IpPenaltyPerHit = Math.Clamp(IpPenaltyPerHit, 0, 25);
        copy.SenderPenaltyPerHit = Math.Clamp(SenderPenaltyPerHit, 0, 25);
        copy.MaxPenalty = Math.Clamp(MaxPenalty, 0, 50);
        // A floor of 1 day means a trap hit always leaves a penalty for at least one day.
        copy.ReputationDays = Math.Clamp(ReputationDays, 1, 365);
        return copy;
    }
}
