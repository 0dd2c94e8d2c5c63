/*
 * Defines the webmail AI policy as a settable DTO, plus a partial-update DTO. Normalized returns a
 * copy with each field coerced into its allowed form: provider mode and kind are mapped to a fixed
 * set, the endpoint is trimmed or defaulted, numeric limits are clamped, the notice text is
 * capped, and the key-presence flag is recomputed from the stored protected key.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Evribex.Security.Spam;

namespace Evribex.Server.Services;

public sealed class WebmailAiPolicyDto
{
    public bool Enabled { get; set; }
    public string ProviderMode { get; set; } = "ReuseServerAi";
    public string DedicatedProvider { get; set; } = "openai";
    public string DedicatedEndpoint { get; set; } = "http://127.0.0.1:11434/v1";
    public string DedicatedModel { get; set; } = "llama3.2:3b";
    public int DedicatedMaxOutputTokens { get; set; } = 1024;
    public int DedicatedTimeoutMs { get; set; } = 25000;
    /// <summary>
    /// Excluded from System.Text.Json serialization, so the protected key does not travel through
    /// JSON; HasDedicatedApiKey carries only whether a key is set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? DedicatedApiKeyProtected { get; set; }
    public bool HasDedicatedApiKey { get; set; }
    public bool LocalOnlyStrict { get; set; } = true;
    public bool CloudConsent { get; set; }
    public string? CloudConsentAtUtc { get; set; }
    public int DailyQuotaPerUser { get; set; } = 50;
    public int MaxInputChars { get; set; } = 12000;
    public bool ZeroRetentionBanner { get; set; } = true;
    public bool RedactPii { get; set; }
    public string PrivacyNoticeText { get; set; } = string.Empty;
    public bool AllowSummarize { get; set; } = true;
    public bool AllowDraft { get; set; } = true;
    public bool AllowSearch { get; set; } = true;

    public WebmailAiPolicyDto Normalized()
    {
        // MemberwiseClone makes a shallow copy, so fields not touched below, such as Enabled, the
        // Allow flags and the protected key, carry over and this instance stays unchanged.
        WebmailAiPolicyDto d = (WebmailAiPolicyDto)MemberwiseClone();
        // Any other value, compared case-insensitively and including null, falls back to
        // ReuseServerAi.
        d.ProviderMode = string.Equals(ProviderMode, "DedicatedEndpoint", StringComparison.OrdinalIgnoreCase)
            ? "DedicatedEndpoint"
            : "ReuseServerAi";
        d.DedicatedProvider = NormalizeProviderKind(DedicatedProvider);
        d.DedicatedEndpoint = string.IsNullOrWhiteSpace(DedicatedEndpoint)
            ? AiProviderTierOptions.DefaultEndpoint(d.DedicatedProvider)
            : DedicatedEndpoint.Trim().TrimEnd('/');
        d.DedicatedModel = (DedicatedModel ?? "").Trim();
        // Out-of-range limits are pinned rather than rejected: 50 tokens become 128, a 500000 ms
        // timeout becomes 120000, and a quota of 0 stays 0.
        d.DedicatedMaxOutputTokens = Math.Clamp(DedicatedMaxOutputTokens, 128, 4096);
        d.DedicatedTimeoutMs = Math.Clamp(DedicatedTimeoutMs, 2000, 120_000);
        d.DailyQuotaPerUser = Math.Clamp(DailyQuotaPerUser, 0, 10_000);
        d.MaxInputChars = Math.Clamp(MaxInputChars, 1000, 64_000);
        d.PrivacyNoticeText = (PrivacyNoticeText ?? "").Trim();
        if (d.PrivacyNoticeText.Length > 400)
            d.PrivacyNoticeText = d.PrivacyNoticeText[..400];
        // Recomputed from the protected key so that a flag set by the caller cannot disagree with
        // it.
        d.HasDedicatedApiKey = !string.IsNullOrEmpty(d.DedicatedApiKeyProtected);
        return d;
    }

    /// <summary>
    /// Unknown, empty or null names all map to openai; for example " Claude " becomes anthropic.
    /// </summary>
    public static string NormalizeProviderKind(string? provider) =>
        (provider ?? "").Trim().ToLowerInvariant() switch
        {
            "anthropic" or "claude" => "anthropic",
            "gemini" or "google" => "gemini",
            _ => "openai",
        };
}

/// <summary>
/// Every property is nullable, so an omitted value can be told apart from false, zero or empty.
/// </summary>
public sealed class WebmailAiPolicyUpdateDto
{
    public bool? Enabled { get; set; }
    public string? ProviderMode { get; set; }
    public string? DedicatedProvider { get; set; }
    public string? DedicatedEndpoint { get; set; }
    public string? DedicatedModel { get; set; }
    public int? DedicatedMaxOutputTokens { get; set; }
    public int? DedicatedTimeoutMs { get; set; }
    public string? DedicatedApiKey { get; set; }
    public bool? ClearDedicatedApiKey { get; set; }
    public bool? LocalOnlyStrict { get; set; }
    public bool? CloudConsent { get; set; }
    public int? DailyQuotaPerUser { get; set; }
    public int? MaxInputChars { get; set; }
    public bool? ZeroRetentionBanner { get; set; }
    public bool? RedactPii { get; set; }
    public string? PrivacyNoticeText { get; set; }
    public bool? AllowSummarize { get; set; }
    public bool? AllowDraft { get; set; }
    public bool? AllowSearch { get; set; }
}
