using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    /// <summary>One batch of delivery events queued for the configured webhook sinks.</summary>
    private sealed record WebhookWork(
        IReadOnlyList<DeliveryEventRecord> Events,
        IReadOnlyList<string> Tags,
        string Metadata,
        string MessageId);

    /// <summary>This node's currently-tracked set, as published for cluster-wide aggregation.</summary>
    private sealed record ClusterTrackedSnapshot(
        HashSet<Guid> Ids,
        DateTimeOffset StartedAtUtc,
        bool Overflow);
}
