using System.Text.Json.Serialization;

namespace Evribex.Security.Spam;

/// <summary>One OpenAI-compatible provider tier (Ollama, MLX-LM — both expose
/// <c>/v1/chat/completions</c>; custom header for api.anthropic.com).</summary>
public sealed class AiProviderTierOptions
{
    /// <summary>openai = any OpenAI-compatible endpoint (Ollama/MLX-LM); anthropic =
    /// api.anthropic.com native API; gemini = generativelanguage.googleapis.com.</summary>
    public string Provider { get; set; } = "openai";
    public string Endpoint { get; set; } = "http://127.0.0.1:11434/v1";
    public string Model { get; set; } = "llama3.2:3b";
    public int MaxOutputTokens { get; set; } = 200;
    [JsonIgnore]
    public string? ApiKeyProtected { get; set; }
    /// <summary>USD per 1M input / output tokens (local tiers: leave 0).</summary>
    public double InputCostPerMillion { get; set; }
    public double OutputCostPerMillion { get; set; }

    [JsonIgnore]
    public string ProviderKind => Provider?.Trim().ToLowerInvariant() switch
    {
        "anthropic" or "claude" => "anthropic",
        "gemini" or "google" => "gemini",
        _ => "openai"
    };

    public AiProviderTierOptions Normalized()
    {
        var copy = (AiProviderTierOptions)MemberwiseClone();
        // The provider is canonicalised first, because the endpoint default below depends on the
        // canonical kind.
        copy.Provider = ProviderKind;
        // Trailing slashes are removed so that appended paths never produce "//". A blank endpoint
        // takes the default for the provider.
        copy.Endpoint = string.IsNullOrWhiteSpace(Endpoint) ? DefaultEndpoint(copy.Provider) : Endpoint.Trim().TrimEnd('/');
        copy.Model = (Model ?? string.Empty).Trim();
        copy.MaxOutputTokens = Math.Clamp(MaxOutputTokens, 32, 4096);
        copy.InputCostPerMillion = Math.Clamp(InputCostPerMillion, 0, 10000);
        copy.OutputCostPerMillion = Math.Clamp(OutputCostPerMillion, 0, 10000);
        return copy;
    }

    /// <summary>Default native endpoint per provider kind.</summary>
    public static string DefaultEndpoint(string provider) => provider switch
    {
        "anthropic" => "https://api.anthropic.com",
        "gemini" => "https://generativelanguage.googleapis.com",
        _ => "http://127.0.0.1:11434/v1"
    };
}

/// <summary>Grey-zone AI classifier. Disabled by default; every cloud
/// send needs <see cref="CloudConsent"/>, and the daily ceilings keep local spend near zero.</summary>
public sealed class AiClassifierOptions
{
    public bool Enabled { get; set; }
    public bool EscalationEnabled { get; set; }
    public double GreyZoneMin { get; set; } = 3.0;
    public double GreyZoneMax { get; set; } = 8.0;
    public AiProviderTierOptions Primary { get; set; } = new();
    public AiProviderTierOptions Escalation { get; set; } = new() { Model = "llama3.1:8b" };
    public double EscalateBelowConfidence { get; set; } = 0.7;
    public int TimeoutMs { get; set; } = 10_000;
    public int MaxBodyChars { get; set; } = 4096;
    public int MaxRequestsPerDay { get; set; } = 1000;
    public long MaxTokensPerDay { get; set; } = 1_000_000;
    /// <summary>Cloud tiers only, after explicit admin confirmation (keys get the same
    /// protection as SMTP relay credentials).</summary>
    public bool CloudConsent { get; set; }
    public string? CloudConsentAtUtc { get; set; }
    public double MinConfidence { get; set; } = 0.6;
    public double SpamScore { get; set; } = 5.0;
    public double PhishingScore { get; set; } = 7.0;
    public double HamScore { get; set; } = 3.0;
    /// <summary>Daily USD ceiling summed over both tiers (0 = no cost cap, only requests/tokens).</summary>
    public double MaxCostPerDay { get; set; }
    /// <summary>Opt-in: only verdicts at or above <see cref="TrainMinConfidence"/> train FTRL.</summary>
    public bool TrainFtrl { get; set; }
    public double TrainMinConfidence { get; set; } = 0.9;

    public AiClassifierOptions Normalized()
    {
        var copy = (AiClassifierOptions)MemberwiseClone();
        copy.GreyZoneMin = Math.Clamp(GreyZoneMin, -50, 100);
        // The lower bound follows the already clamped minimum, so Max always ends up at least 0.1
        // above Min. For example, Min=9 and Max=5 becomes 9 and 9.1. This keeps the grey zone from
        // ever being empty.
        copy.GreyZoneMax = Math.Clamp(GreyZoneMax, copy.GreyZoneMin + 0.1, 100);
        // A null tier is replaced with a defaulted one, then normalised, so both tiers are always
        // non-null after this call.
        copy.Primary = (Primary ?? new AiProviderTierOptions()).Normalized();
        copy.Escalation = (Escalation ?? new AiProviderTierOptions()).Normalized();
        copy.EscalateBelowConfidence = Math.Clamp(EscalateBelowConfidence, 0, 1);
        copy.TimeoutMs = Math.Clamp(TimeoutMs, 200, 120000);
        copy.MaxBodyChars = Math.Clamp(MaxBodyChars, 256, 32768);
        // Zero is allowed for both daily ceilings, unlike the cost ceiling, where 0 means
        // uncapped.
        copy.MaxRequestsPerDay = Math.Clamp(MaxRequestsPerDay, 0, 1_000_000);
        copy.MaxTokensPerDay = Math.Clamp(MaxTokensPerDay, 0, 1_000_000_000);
        copy.MaxCostPerDay = Math.Clamp(MaxCostPerDay, 0, 1_000_000d);
        copy.MinConfidence = Math.Clamp(MinConfidence, 0, 1);
        copy.SpamScore = Math.Clamp(SpamScore, 0, 25);
        copy.PhishingScore = Math.Clamp(PhishingScore, 0, 25);
        copy.HamScore = Math.Clamp(HamScore, 0, 25);
        // The floor of 0.5 keeps training to verdicts the model leans toward, even if an admin
        // lowers the threshold.
        copy.TrainMinConfidence = Math.Clamp(TrainMinConfidence, 0.5, 1);
        return copy;
    }
}
