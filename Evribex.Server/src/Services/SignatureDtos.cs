using Evribex.Security.Outbound;

// Request body and preview result for the Network Signature Policy admin
// surface — records with nullable fields, required-value checks in the service.
namespace Evribex.Server.Services;

/// <summary>Create/update body for a timed banner campaign.</summary>
public sealed record SignatureCampaignUpsertDto(
    string? Name = null,
    bool? Enabled = null,
    DateTimeOffset? StartUtc = null,
    DateTimeOffset? EndUtc = null,
    string? BannerHtml = null,
    string? BannerText = null,
    string? LinkUrl = null,
    string? ImageUrl = null,
    string? AltText = null,
    string? Headline = null,
    string? CtaText = null,
    string? UtmSource = null,
    string? UtmMedium = null,
    string? UtmCampaign = null,
    string? UtmContent = null,
    SignatureScopeType? TargetScopeType = null,
    string? TargetScopeValue = null);

/// <summary>
/// The preview endpoint's result: the resolved signature, the matched rule,
/// the active campaigns and the resolved fields, so an admin sees what a send
/// or reply would carry.
/// </summary>
public sealed record SignaturePreviewResult(
    string Html,
    string Text,
    SignatureRule? MatchedRule,
    IReadOnlyList<SignatureCampaign> ActiveCampaigns,
    IReadOnlyDictionary<string, string> ResolvedFields,
    SignaturePlacementMode Placement,
    bool IsReplyTemplateUsed,
    bool PolicyEnabled);
