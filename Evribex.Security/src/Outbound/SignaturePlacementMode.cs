/*
 * Where an outbound signature is placed, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Evribex.Security.Outbound;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignaturePlacementMode
{
    UnderLatestReply,
    BottomOfMessage
}
