using System.Text.Json.Serialization;

namespace Evribex.Sieve.Models;

/// <summary>
/// Match operator in the visual editor, mapping onto an RFC 5228 test modifier. SIEVE_SPEC §8.8.1.
/// </summary>
/// <remarks>
/// <see cref="NotContains"/>/<see cref="NotEquals"/> are the negated forms of
/// <see cref="Contains"/>/<see cref="Equals"/> (RFC 5228 <c>not</c>).
/// </remarks>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisualOperator
{
    Contains,
    /// <summary>
    /// This member shares its name with object.Equals; written as VisualOperator.Equals it names
    /// the enum value.
    /// </summary>
    Equals,
    StartsWith,
    EndsWith,
    /// <summary>The RFC 5228 <c>:matches</c> wildcard form.</summary>
    MatchesWildcard,
    NotContains,
    NotEquals,
}
