using System.Text.Json.Serialization;

namespace Evribex.Sieve.Models;

/// <summary>
/// An action the visual editor can attach to a rule. SIEVE_SPEC §8.8.1.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisualActionType
{
    /// <summary>
    /// Stored in JSON by member name, so renaming a member breaks reading previously saved rules.
    /// </summary>
    MoveToFolder,
    CopyToFolder,
    MarkAsRead,
    MarkFlagged,
    AddTag,
    ForwardTo,
    ForwardCopyTo,
    AutoReply,
    RejectWithMessage,
    DiscardSilently,
}
