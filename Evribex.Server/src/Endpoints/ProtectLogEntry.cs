/*
 * Immutable record of one timestamped event with actor, target, success flag and origin, compared
 * by value.
 */
namespace Evribex.Server.Endpoints;

public sealed record ProtectLogEntry(
    DateTimeOffset AtUtc,
    string Category,
    string Action,
    string Actor,
    string Target,
    string Detail,
    bool Ok,
    string Source,
    string RemoteIp);
