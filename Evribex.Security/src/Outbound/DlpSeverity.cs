/*
 * Outbound DLP severity levels, rising from Low to Critical, serialized as names.
 */
using System.Text.Json.Serialization;

namespace Evribex.Security.Outbound;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DlpSeverity
{
    Low,
    Medium,
    High,
    Critical
}
