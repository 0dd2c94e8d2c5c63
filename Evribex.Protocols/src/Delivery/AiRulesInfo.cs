/*
 * Positional record bundling AI rule settings; instances compare by value across all its members.
 */
using System.Collections.Generic;

namespace Evribex.Protocols.Delivery;

/// <summary>
/// Equality checks SentFields by list reference, not by the strings it contains.
/// </summary>
public sealed record AiRulesInfo(
    bool   Available,
    string Reason,
    string Provider,
    string Model,
    bool   IsCloud,
    int    MaxBodyChars,
    bool   RedactPii,
    bool   IncludeAttachmentNames,
    int    DefaultMinConfidence,
    int    TimeoutMs,
    IReadOnlyList<string> SentFields);
