/*
 * Two records whose parameters are all nullable with null defaults, so callers set only the values
 * they have.
 */
using System.Net.Mail;
using Evribex.Security.Outbound;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Equality on this record compares all four values by content, since none of them is a collection.
/// </summary>
public sealed record CentralSignaturePolicyUpdateDto(
    bool? Enabled = null,
    SignaturePlacementMode? DefaultPlacement = null,
    string? DefaultCompany = null,
    string? DefaultWebsite = null);

/// <summary>
/// Record equality compares CampaignIds by list reference, not by its contents.
/// </summary>
public sealed record SignatureRuleUpsertDto(
    string? Name = null,
    bool? Enabled = null,
    int? Priority = null,
    SignatureScopeType? ScopeType = null,
    string? ScopeValue = null,
    bool? ApplyToInternal = null,
    bool? ApplyToExternal = null,
    bool? ApplyToReplies = null,
    SignaturePlacementMode? Placement = null,
    string? HtmlTemplate = null,
    string? TextTemplate = null,
    string? ReplyHtmlTemplate = null,
    string? ReplyTextTemplate = null,
    List<string>? CampaignIds = null);
