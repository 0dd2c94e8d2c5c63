/*
 * Turns a fixed set of server event types into compact JSON envelopes and back, for exchange
 * between cluster nodes over the channel named below. TrySerialize picks a per-type anonymous
 * payload with long strings truncated, tags it with a short type string and the sending node id,
 * and rejects results over a byte cap. TryDeserialize reads the type string to choose which event
 * to rebuild from the payload properties. Both directions must agree on type strings, property
 * names and the numeric enum values.
 */
using System.Text;
using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Core.Events;

namespace Evribex.Storage.Cluster;

/// <summary>
/// Envelope written and read by System.Text.Json under its default property names, so OriginNode,
/// Type and Data are the JSON keys on both sides.
/// </summary>
public sealed record ClusterWireMessage(
    string OriginNode,
    string Type,
    JsonElement Data);

public static class PostgresClusterWireSerializer
{
    public const string NotifyChannel = "evribex_cluster_events";

    public static string? TrySerialize(string originNodeId, ServerEvent ev)
    {
        // Events not listed here get a null payload and are never sent. Enums go out as their int
        // values, so both nodes need the same numbering.
        object? payload = ev switch
        {
            MessageArrivedEvent e => new { e.PrincipalId, e.MailboxId, e.MessageId, e.Uid, Subject = Truncate(e.Subject, 180), FromAddress = Truncate(e.FromAddress, 120), e.SizeBytes, e.Delivered },
            MessageFlagsChangedEvent e => new { e.PrincipalId, e.MailboxId, e.MessageId, e.Uid, e.ModSeq, Flags = (int)e.Flags },
            MessageExpungedEvent e => new { e.PrincipalId, e.MailboxId, e.Uid, e.ModSeq },
            QueueChangedEvent e => new { e.QueueItemId, Status = (int)e.Status, Detail = Truncate(e.Detail, 160) },
            OutboundGuardAlertEvent e => new { e.ScopeKey, e.IsLocked, e.CurrentCount, e.LimitCount, Reason = Truncate(e.Reason, 180) },
            ClusterInvalidationEvent e => new { e.Scope },
            DeliveryEventsAppendedEvent e => new { e.TenantId, e.Count },
            MailboxHierarchyChangedEvent e => new { e.PrincipalId },
            GroupwareChangedEvent e => new { e.PrincipalId, Kind = (int)e.Kind, Slug = Truncate(e.Slug, 120) },
            SecureShareChangedEvent e => new { e.OwnerPrincipalId, e.TenantId, TransferId = Truncate(e.TransferId, 120), Kind = Truncate(e.Kind, 40) },
            _ => null
        };

        if (payload is null)
            return null;

        // Each case here must pair with a payload case above and a reading case in TryDeserialize,
        // or the event cannot round-trip.
        var type = ev switch
        {
            MessageArrivedEvent => "msg_arrived",
            MessageFlagsChangedEvent => "msg_flags",
            MessageExpungedEvent => "msg_expunged",
            QueueChangedEvent => "queue_changed",
            OutboundGuardAlertEvent => "outbound_alert",
            ClusterInvalidationEvent => "invalidate",
            DeliveryEventsAppendedEvent => "delivery_events",
            MailboxHierarchyChangedEvent => "mbx_hierarchy",
            GroupwareChangedEvent => "groupware_changed",
            SecureShareChangedEvent => "secureshare_changed",
            _ => "unknown"
        };

        // The anonymous object's property names, such as PrincipalId, become the JSON keys that
        // TryDeserialize looks up with GetProperty, so renaming one side alone breaks decoding.
        var body = JsonSerializer.SerializeToElement(payload);
        var wrapper = new ClusterWireMessage(originNodeId, type, body);
        var json = JsonSerializer.Serialize(wrapper);

        // Measured in UTF-8 bytes rather than characters. A 180-character subject of three-byte
        // characters adds 540 bytes, so truncation alone does not keep every message under the
        // cap.
        if (Encoding.UTF8.GetByteCount(json) > 7800)
            return null;

        return json;
    }

    /// <summary>
    /// Never throws. Malformed input gives an empty origin and a null event. An unknown type string
    /// keeps the origin and gives a null event.
    /// </summary>
    public static (string OriginNode, ServerEvent? Ev) TryDeserialize(string rawJson)
    {
        try
        {
            var wrapper = JsonSerializer.Deserialize<ClusterWireMessage>(rawJson);
            if (wrapper is null)
                return (string.Empty, null);

            var data = wrapper.Data;

            // Delivered is optional and defaults to false when missing. Detail is null when
            // missing. The other properties are required, and a missing one throws into the catch
            // below. Invalidation and secure share events also take the sender's node id.
            ServerEvent? ev = wrapper.Type switch
            {
                "msg_arrived" => new MessageArrivedEvent(
                    data.GetProperty("PrincipalId").GetGuid(),
                    data.GetProperty("MailboxId").GetGuid(),
                    data.GetProperty("MessageId").GetGuid(),
                    data.GetProperty("Uid").GetInt64(),
                    data.GetProperty("Subject").GetString() ?? string.Empty,
                    data.GetProperty("FromAddress").GetString() ?? string.Empty,
                    data.GetProperty("SizeBytes").GetInt64(),
                    data.TryGetProperty("Delivered", out var d) && d.ValueKind == JsonValueKind.True),

                "msg_flags" => new MessageFlagsChangedEvent(
                    data.GetProperty("PrincipalId").GetGuid(),
                    data.GetProperty("MailboxId").GetGuid(),
                    data.GetProperty("MessageId").GetGuid(),
                    data.GetProperty("Uid").GetInt64(),
                    data.GetProperty("ModSeq").GetInt64(),
                    (MessageFlags)data.GetProperty("Flags").GetInt32()),

                "msg_expunged" => new MessageExpungedEvent(
                    data.GetProperty("PrincipalId").GetGuid(),
                    data.GetProperty("MailboxId").GetGuid(),
                    data.GetProperty("Uid").GetInt64(),
                    data.GetProperty("ModSeq").GetInt64()),

                "queue_changed" => new QueueChangedEvent(
                    data.GetProperty("QueueItemId").GetGuid(),
                    (QueueItemStatus)data.GetProperty("Status").GetInt32(),
                    data.TryGetProperty("Detail", out var det) ? det.GetString() : null),

                "outbound_alert" => new OutboundGuardAlertEvent(
                    data.GetProperty("ScopeKey").GetString() ?? string.Empty,
                    data.GetProperty("IsLocked").GetBoolean(),
                    data.GetProperty("CurrentCount").GetInt64(),
                    data.GetProperty("LimitCount").GetInt64(),
                    data.GetProperty("Reason").GetString() ?? string.Empty),

                "invalidate" => new ClusterInvalidationEvent(data.GetProperty("Scope").GetString() ?? string.Empty, wrapper.OriginNode),

                "delivery_events" => new DeliveryEventsAppendedEvent(
                    data.GetProperty("TenantId").GetGuid(),
                    data.GetProperty("Count").GetInt32()),

                "mbx_hierarchy" => new MailboxHierarchyChangedEvent(data.GetProperty("PrincipalId").GetGuid()),

                "groupware_changed" => new GroupwareChangedEvent(
                    data.GetProperty("PrincipalId").GetGuid(),
                    (DavCollectionKind)data.GetProperty("Kind").GetInt32(),
                    data.GetProperty("Slug").GetString() ?? string.Empty),

                "secureshare_changed" => new SecureShareChangedEvent(
                    data.GetProperty("OwnerPrincipalId").GetGuid(),
                    data.GetProperty("TenantId").GetGuid(),
                    data.GetProperty("TransferId").GetString() ?? string.Empty,
                    data.GetProperty("Kind").GetString() ?? string.Empty,
                    wrapper.OriginNode),

                _ => null
            };

            return (wrapper.OriginNode, ev);
        }
        catch
        {
            // Any failure ends here, whether from bad JSON, a missing property or a value of the
            // wrong kind, such as an unparsable Guid.
            return (string.Empty, null);
        }
    }

    /// <summary>
    /// Null or empty input gives an empty string. Otherwise the value keeps its first maxChars
    /// UTF-16 characters, so "abcdef" with a limit of 4 becomes "abcd".
    /// </summary>
    private static string Truncate(string? value, int maxChars) =>
        string.IsNullOrEmpty(value) ? string.Empty : value.Length <= maxChars ? value : value[..maxChars];
}
