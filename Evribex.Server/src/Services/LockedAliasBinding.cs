using System;

namespace Evribex.Server.Services;

/// <summary>
/// One entry in the local alias lock store. A binding remembers which registrable
/// domain an alias address was first seen under, so a foreign domain claiming the
/// same alias can be flagged instead of winning resolution.
/// </summary>
/// <param name="AliasAddress">The first resolved alias text, verbatim.</param>
/// <param name="PrincipalId">
/// Reserved for a future alias-to-key lookup; <see cref="Guid.Empty"/>
/// for bindings created from seen releases.
/// </param>
/// <param name="BoundRegistrableDomain">The registrable domain the alias is bound to.</param>
/// <param name="CreatedAtUtc">First observation time.</param>
/// <param name="LastSeenAtUtc">Last time the binding was seen.</param>
/// <param name="BlockedForeignAttempts">
/// Number of blocked attempts by a foreign domain to claim the alias.
/// </param>
/// <param name="ManualLock">A manual pin set for the binding.</param>
public sealed record LockedAliasBinding(
    string AliasAddress,
    Guid PrincipalId,
    string BoundRegistrableDomain,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset LastSeenAtUtc,
    int BlockedForeignAttempts = 0,
    bool ManualLock = false);
