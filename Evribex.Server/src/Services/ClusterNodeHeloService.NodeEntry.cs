using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

public sealed class ClusterNodeHeloService
{
    /// <summary>
    /// Entries built without Addenda carry an empty string.
    /// </summary>
    private sealed record NodeEntry(
        ClusterNodeStatus Node,
        bool IsMe,
        string HeloPayload,
        string Addenda = "");
}
