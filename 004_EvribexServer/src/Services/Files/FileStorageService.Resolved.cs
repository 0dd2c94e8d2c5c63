using Evribex.Core.Domain;

namespace Evribex.Server.Services.Files;

public sealed partial class FileStorageService
{
    /// <summary>
    /// Where a path lands in a space: the ancestors found (<see cref="Chain"/>), the node itself
    /// when it exists, and whether the parent of the last segment exists (<see cref="Final"/>).
    /// The root folder of a space has the space's id.
    /// </summary>
    private sealed record Resolved(FileSpace Space, IReadOnlyList<string> Segments, string Path,
        List<FileNode> Chain, FileNode? Node, bool Final)
    {
        public bool IsRoot => Segments.Count == 0;

        /// <summary>The folder that holds (or would hold) the last segment exists.</summary>
        public bool ParentExists => Final;

        /// <summary>Id of the folder that holds (or would hold) the last segment.</summary>
        public Guid ParentId => Node is null
            ? (Chain.Count > 0 ? Chain[^1].Id : Space.Id)
            : (Chain.Count > 1 ? Chain[^2].Id : Space.Id);
    }
}
