/*
 * Immutable record pairing old and new states with created, updated and destroyed Guid lists.
 */
namespace Evribex.Core.Abstractions;

public sealed record FileChanges(
    long OldState,
    long NewState,
    bool HasMoreChanges,
    IReadOnlyList<Guid> Created,
    IReadOnlyList<Guid> Updated,
    IReadOnlyList<Guid> Destroyed);
