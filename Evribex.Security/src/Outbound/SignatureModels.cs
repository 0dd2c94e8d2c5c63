/*
 * Data types for central email signatures: a sender profile that supplies template placeholder
 * values, rules and campaigns with scope and targeting settings, per-user profile overrides, and a
 * policy and state object that group them. CentralSignatureState holds the policy, the rule and
 * campaign lists, and the overrides dictionary. Apart from the nullable fields of
 * UserProfileOverride, strings and collections default to empty values rather than null, so a
 * fresh instance can be read without null checks.
 */
namespace Evribex.Security.Outbound;

/// <summary>
/// Immutable sender data; every init-only property defaults to empty.
/// </summary>
public sealed record SignatureSenderProfile
{
    public string DisplayName { get; init; } = string.Empty;
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Department { get; init; } = string.Empty;
    public string Company { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Mobile { get; init; } = string.Empty;
    public string Office { get; init; } = string.Empty;
    public string Website { get; init; } = string.Empty;
    public string Domain { get; init; } = string.Empty;
    public IReadOnlyList<string> Groups { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Lookups ignore case, so Email and email find the same value. Values are trimmed, and null
    /// becomes empty because init can still assign null. Groups has no entry.
    /// </summary>
    public Dictionary<string, string> ToPlaceholderMap()
        => new(StringComparer.OrdinalIgnoreCase)
        {
            ["DisplayName"] = (DisplayName ?? string.Empty).Trim(),
            ["FirstName"] = (FirstName ?? string.Empty).Trim(),
            ["LastName"] = (LastName ?? string.Empty).Trim(),
            ["Email"] = (Email ?? string.Empty).Trim(),
            ["Title"] = (Title ?? string.Empty).Trim(),
            ["Department"] = (Department ?? string.Empty).Trim(),
            ["Company"] = (Company ?? string.Empty).Trim(),
            ["Phone"] = (Phone ?? string.Empty).Trim(),
            ["Mobile"] = (Mobile ?? string.Empty).Trim(),
            ["Office"] = (Office ?? string.Empty).Trim(),
            ["Website"] = (Website ?? string.Empty).Trim(),
            ["Domain"] = (Domain ?? string.Empty).Trim(),
        };

    /// <summary>
    /// The last space-separated word becomes the last name and the rest the first name. For
    /// example, "Jean Paul  Martin" gives (Jean Paul, Martin), a single word gives (word, empty),
    /// and blank input gives two empty strings.
    /// </summary>
    public static (string FirstName, string LastName) SplitDisplayName(string? displayName)
    {
        var raw = (displayName ?? string.Empty).Trim();
        if (raw.Length == 0)
            return (string.Empty, string.Empty);
        var parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
            return (parts[0], string.Empty);
        var first = string.Join(' ', parts[..^1]);
        var last = parts[^1];
        return (first, last);
    }
}

public sealed class SignatureRule
{
    /// <summary>
    /// New ids are version-7 GUIDs written as 32 hex digits without hyphens, so they sort roughly
    /// by creation time.
    /// </summary>
    public string Id { get; set; } = Guid.CreateVersion7().ToString("N");
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The defaults make a new rule enabled and global, applied to internal, external and reply
    /// mail.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; } = 100;
    public SignatureScopeType ScopeType { get; set; } = SignatureScopeType.Global;
    public string ScopeValue { get; set; } = string.Empty;
    public SignaturePlacementMode Placement { get; set; } = SignaturePlacementMode.UnderLatestReply;
    public bool ApplyToInternal { get; set; } = true;
    public bool ApplyToExternal { get; set; } = true;
    public bool ApplyToReplies { get; set; } = true;
    public string HtmlTemplate { get; set; } = string.Empty;
    public string TextTemplate { get; set; } = string.Empty;
    public string ReplyHtmlTemplate { get; set; } = string.Empty;
    public string ReplyTextTemplate { get; set; } = string.Empty;
    public List<string> CampaignIds { get; set; } = new();
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class SignatureCampaign
{
    public string Id { get; set; } = Guid.CreateVersion7().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public DateTimeOffset? StartUtc { get; set; }
    public DateTimeOffset? EndUtc { get; set; }
    public string BannerHtml { get; set; } = string.Empty;
    public string BannerText { get; set; } = string.Empty;
    public string LinkUrl { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string AltText { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string CtaText { get; set; } = string.Empty;
    public string UtmSource { get; set; } = string.Empty;
    public string UtmMedium { get; set; } = string.Empty;
    public string UtmCampaign { get; set; } = string.Empty;
    public string UtmContent { get; set; } = string.Empty;
    /// <summary>
    /// The target scope defaults to global, like a rule's scope.
    /// </summary>
    public SignatureScopeType TargetScopeType { get; set; } = SignatureScopeType.Global;
    public string TargetScopeValue { get; set; } = string.Empty;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class UserProfileOverride
{
    public string? DisplayName { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Department { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Company { get; set; }
    public string? Office { get; set; }
    public string? Website { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// True only when every name and contact field is null or whitespace; UpdatedUtc is not
    /// considered.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(DisplayName)
        && string.IsNullOrWhiteSpace(FirstName)
        && string.IsNullOrWhiteSpace(LastName)
        && string.IsNullOrWhiteSpace(Title)
        && string.IsNullOrWhiteSpace(Department)
        && string.IsNullOrWhiteSpace(Phone)
        && string.IsNullOrWhiteSpace(Mobile)
        && string.IsNullOrWhiteSpace(Company)
        && string.IsNullOrWhiteSpace(Office)
        && string.IsNullOrWhiteSpace(Website);
}

public sealed class CentralSignaturePolicy
{
    /// <summary>Master switch for central signatures.</summary>
    public bool Enabled { get; set; }
    public SignaturePlacementMode DefaultPlacement { get; set; } = SignaturePlacementMode.UnderLatestReply;
    public string DefaultCompany { get; set; } = string.Empty;
    public string DefaultWebsite { get; set; } = string.Empty;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CentralSignatureState
{
    /// <summary>
    /// A new state starts at version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public CentralSignaturePolicy Policy { get; set; } = new();
    public List<SignatureRule> Rules { get; set; } = new();
    public List<SignatureCampaign> Campaigns { get; set; } = new();

    /// <summary>Central profile overrides, keyed case-insensitively.</summary>
    public Dictionary<string, UserProfileOverride> ProfileOverrides { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}
