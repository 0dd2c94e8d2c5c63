using System.Collections.Generic;

namespace Evribex.Security.Outbound;

/// <summary>
/// Result of evaluating signature rules against an outbound message. MatchedRule and Rendered are
/// null when no rule applies.
/// </summary>
public sealed record SignatureEvaluationResult(
    SignatureRule? MatchedRule,
    IReadOnlyList<SignatureCampaign> ActiveCampaigns,
    RenderedSignature? Rendered = null);
