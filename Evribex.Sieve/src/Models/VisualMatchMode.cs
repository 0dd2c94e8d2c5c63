using System.Text.Json.Serialization;

namespace Evribex.Sieve.Models;

/// <summary>RFC 5228 test combinator used to join visual-editor conditions (allof/anyof). SIEVE_SPEC §8.8.1.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisualMatchMode
{
    /// <summary>Every condition must match (allof).</summary>
    All,
    /// <summary>Any condition may match (anyof).</summary>
    Any,
}
