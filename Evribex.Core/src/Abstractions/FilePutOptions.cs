/*
 * Immutable options record whose every member is optional, defaulting to null or false.
 */
namespace Evribex.Core.Abstractions;

public sealed record FilePutOptions(
    string? ContentType = null,
    string? IfMatch = null,
    bool IfNoneMatchAny = false,
    long? DeclaredLength = null,
    DateTimeOffset? ModifiedAtUtc = null);
