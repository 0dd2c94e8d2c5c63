/*
 * Actions outbound DLP can take, serialized to JSON by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Evribex.Security.Outbound;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DlpAction
{
    Allow,
    Warn,
    AutoSecureShare,
    RequireEncryption,
    QuarantineApproval,
    Block
}
