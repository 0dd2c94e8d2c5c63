using System.Collections.Generic;

namespace Evribex.Security.Outbound;

/// <summary>
/// Final rendered signature output.
/// Carries both HTML and plain text so the email body pipeline can attach
/// one or both as part of the outbound message.
/// </summary>
public sealed record RenderedSignature(
    string RuleId,
    string RuleName,
    string Html,
    string Text,
    string PlainTextFingerprint,
    SignaturePlacementMode Placement,
    IReadOnlyList<string> ActiveCampaignIds,
    bool IsReplyTemplateUsed);
