namespace Evribex.Security.Security.TrafficImmune;

/// <summary>Access tiers of the traffic immune system, named by their level.</summary>
public static class TrafficImmuneAccessTier
{
    /// <summary>The strictest tier: direct IP targets, treated as DDoS or congestion sources.</summary>
    public const string L5_TitaniumDdosCongestion = "L5_TitaniumDdosCongestion";
}
