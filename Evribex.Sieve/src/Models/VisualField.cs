using System.Text.Json.Serialization;

namespace Evribex.Sieve.Models;

/// <summary>
/// A matchable field in the visual editor. SIEVE_SPEC §8.8.1.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisualField
{
    /// <summary>
    /// From, To and Cc each name one fixed header; Header takes its header name from the condition
    /// instead.
    /// </summary>
    From,
    To,
    Cc,
    /// <summary>Generic recipient match, distinct from <see cref="To"/>'s fixed header name.</summary>
    Recipient,
    Subject,
    /// <summary>An arbitrary header, named by the condition.</summary>
    Header,
    /// <summary>
    /// Both size fields compare a byte count, not text.
    /// </summary>
    SizeOverBytes,
    SizeUnderBytes,
    /// <summary>Whether the message carries an attachment.</summary>
    HasAttachment,
    /// <summary>The message body.</summary>
    Body,
    /// <summary>An AI automation's yes/no requirement (SIEVE_SPEC §8.9.2).</summary>
    Ai,
}
