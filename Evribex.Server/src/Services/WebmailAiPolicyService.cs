/*
 * Defines the shapes for webmail AI settings: domain and account overrides with nullable fields, a
 * stored state document that groups a base policy with those overrides, and two flat records for a
 * resolved policy and a user's quota status. Overrides provide an emptiness test and a normalized
 * copy.
 */
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evribex.Server.Services;

public sealed class WebmailAiOverrideDto
{
    public bool? Enabled { get; set; }
    public int? DailyQuotaPerUser { get; set; }
    public bool? AllowSummarize { get; set; }
    public bool? AllowDraft { get; set; }
    public bool? AllowSearch { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of JSON. A whitespace-only note counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        Enabled == null &&
        DailyQuotaPerUser == null &&
        AllowSummarize == null &&
        AllowDraft == null &&
        AllowSearch == null &&
        string.IsNullOrWhiteSpace(Note);

    /// <summary>
    /// Returns a new instance and leaves this one unchanged. For example, a quota of 20000 becomes
    /// 10000 and -5 becomes 0. A note is trimmed and then cut to its first 200 characters, and a
    /// blank note becomes null.
    /// </summary>
    public WebmailAiOverrideDto Normalized() => new()
    {
        Enabled = Enabled,
        DailyQuotaPerUser = DailyQuotaPerUser.HasValue ? Math.Clamp(DailyQuotaPerUser.Value, 0, 10_000) : null,
        AllowSummarize = AllowSummarize,
        AllowDraft = AllowDraft,
        AllowSearch = AllowSearch,
        Note = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim()[..Math.Min(Note.Trim().Length, 200)]
    };
}

public sealed class WebmailAiAssistantStateDocument
{
    public string? DedicatedApiKeyProtected { get; set; }
    public WebmailAiPolicyDto Policy { get; set; } = new();
    /// <summary>
    /// Keys compare ignoring case, so "Example.com" and "example.com" refer to the same entry.
    /// </summary>
    public Dictionary<string, WebmailAiOverrideDto> Domains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, WebmailAiOverrideDto> Accounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record WebmailAiEffectivePolicy(
    bool Enabled,
    int DailyQuotaPerUser,
    int MaxInputChars,
    bool AllowSummarize,
    bool AllowDraft,
    bool AllowSearch,
    bool ZeroRetentionBanner,
    string PrivacyNoticeText,
    bool RedactPii,
    string ProviderMode,
    string ProviderLabel,
    bool IsLocal,
    bool LocalOnlyStrict,
    string? BlockedReason);

public sealed record WebmailAiUserStatusDto(
    bool Enabled,
    bool IsLocal,
    string ProviderLabel,
    string ProviderMode,
    int RemainingQuotaToday,
    int DailyQuota,
    int UsedToday,
    bool ZeroRetentionBanner,
    string PrivacyNoticeText,
    bool AllowSummarize,
    bool AllowDraft,
    bool AllowSearch,
    string? BlockedReason);
