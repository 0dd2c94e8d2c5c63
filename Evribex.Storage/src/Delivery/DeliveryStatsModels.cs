using System.Collections.Generic;

namespace Evribex.Storage.Delivery;

/// <summary>A single slice of outbound send stats.</summary>
public sealed record DeliveryStatsSendSlice(string Category, IReadOnlyList<string> Tags, long Sends, long Recipients);

/// <summary>A single recipient distribution slice for queue recipient shares.</summary>
public sealed record DeliveryStatsRecipientSlice(string Provider, string State, string Category, IReadOnlyList<string> Tags, long Count);

/// <summary>Engagement totals for webhook stats.</summary>
public sealed record DeliveryStatsEngagementTotals(
    long Opened,
    long UniqueOpened,
    long PreFetchOpened,
    long Clicked,
    long UniqueClicked,
    long Complained,
    long Unsubscribed);

/// <summary>Grouped engagement/webhook counts (by event type, category, tags).</summary>
public sealed record DeliveryStatsEventSlice(string EventType, string Category, IReadOnlyList<string> Tags, long Count);

/// <summary>Time-bucketed event counts for sparklines.</summary>
public sealed record DeliveryStatsBucketSlice(string BucketKey, string EventType, long Count);
