/*
 * Bundles an inbound inspection result with the FTRL probability, the training counts and the rule
 * hits.
 */
using Evribex.Security.Inbound;

namespace Evribex.Security.Spam;

public sealed record SpamInspectionBreakdown(
    InboundInspectionResult Result,
    double FtrlProbability,
    int TrainedSpamCount,
    int TrainedHamCount,
    IReadOnlyList<SpamRuleHit> Hits);
