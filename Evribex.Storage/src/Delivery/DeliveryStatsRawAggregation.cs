namespace Evribex.Storage.Delivery;

/// <summary>
/// Raw aggregation inputs for one stats computation window. Single-server (local pool).
/// Group-by-in-service: this DTO emits per SendId/RecipientId/SmCurveGroupId/bucket grain
/// with engagement and event-type counts, never a finished "the curve" scalar. Handling,
/// bounce, and FBL booleans are echoed verbatim from the already-computed scores —
/// nothing is re-derived here. An empty window (each collection empty, Engagement all
/// zeros) marks a legitimately sparse corpus; the service serves it as an honest
/// insufficient_data chart state.
/// </summary>
public sealed record DeliveryStatsRawAggregation(
    IReadOnlyList<DeliveryStatsSendSlice> Sends,
    IReadOnlyList<DeliveryStatsRecipientSlice> Recipients,
    DeliveryStatsEngagementTotals Engagement,
    IReadOnlyList<DeliveryStatsEventSlice> EventsBySendGroup,
    IReadOnlyList<DeliveryStatsBucketSlice> Buckets);
