/*
 * Record bundling a reject decision, an optional reason and the matched rule hits.
 */
using System.Collections.Generic;

namespace Evribex.Security.Spam;
public sealed record SenderReachabilityResult(bool Reject, string? RejectReason, IReadOnlyList<SpamRuleHit> Hits);
