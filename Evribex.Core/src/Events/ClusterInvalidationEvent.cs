/*
 * Announces an invalidation within a scope, naming the originating node; stamped with UTC time on
 * construction.
 */
namespace Evribex.Core.Events;

public sealed record ClusterInvalidationEvent(string Scope, string OriginNodeId) : ServerEvent;
