/*
 * Levels a signature rule can be scoped to, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Evribex.Security.Outbound;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SignatureScopeType
{
    Global,
    Domain,
    Department,
    Group,
    Account
}
