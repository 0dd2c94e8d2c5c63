using Evribex.Core.Abstractions;

namespace Evribex.Server.Services;

public sealed class ClusterNodeHeloService
{
    /// <summary>
    /// Entries built without Round3Addenda carry an empty string.
    /// </summary>
    private sealed record NodeEntry(
        ClusterNodeStatus Node,
        bool IsMe,
        string HeloPayload,
        string Round3Addenda = "");
}
