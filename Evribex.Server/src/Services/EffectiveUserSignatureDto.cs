using Evribex.Security.Outbound;

namespace Evribex.Server.Services;

/// <summary>
/// Effective outbound signature for a user, as handed to the send dialog.
/// </summary>
public sealed record EffectiveUserSignatureDto(
    bool PolicyEnabled,
    bool HasMatch,
    SignatureRule? MatchedRule,
    string? Html,
    string? Text,
    string? ReplyHtml,
    string? ReplyText,
    SignaturePlacementMode Placement,
    IReadOnlyList<SignatureCampaign> ActiveCampaigns,
    IReadOnlyDictionary<string, string> ResolvedFields);
