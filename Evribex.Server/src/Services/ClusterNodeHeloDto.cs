namespace Evribex.Server.Services;

/// <summary>
/// One cluster node's HELO name as shown to the admin: where it comes from ("node", "global", ...),
/// its A/AAAA addresses, their PTR names, and whether forward-confirmed reverse DNS holds.
/// </summary>
public sealed record ClusterNodeHeloDto(
    string NodeId,
    string Hostname,
    bool IsSelf,
    string HeloHostName,
    string Source,
    DateTimeOffset LastHeartbeatAtUtc,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> PtrNames,
    bool? PtrMatches);
