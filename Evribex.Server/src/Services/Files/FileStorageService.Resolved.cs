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

        /// <summary>The last path segment as requested.</summary>
        public string Name => Segments.Count > 0 ? Segments[^1] : string.Empty;

        /// <summary>Lookup key of <see cref="Name"/>.</summary>
        public string Key => Evribex.Storage.Files.FileMetadataSqlStore.FileNameKey(Name);

        /// <summary>Path of the folder that holds the last segment.</summary>
        public string ParentPath => FilePaths.Join(Segments.Take(Math.Max(0, Segments.Count - 1)));

        /// <summary>The ancestors of the last segment, without the node itself.</summary>
        public List<FileNode> ParentChain => Node is null ? Chain : Chain.Take(Math.Max(0, Chain.Count - 1)).ToList();

        /// <summary>The folder that holds (or would hold) the last segment exists.</summary>
        public bool ParentExists => Final;

        /// <summary>Id of the folder that holds (or would hold) the last segment.</summary>
        public Guid ParentId => Node is null
            ? (Chain.Count > 0 ? Chain[^1].Id : Space.Id)
            : (Chain.Count > 1 ? Chain[^2].Id : Space.Id);
    }
}
