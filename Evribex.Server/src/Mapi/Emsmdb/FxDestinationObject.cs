using System;
using System.Collections.Generic;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb
{
    /// <summary>
    /// An ICS upload context live object.
    /// </summary>
    public sealed class FxDestinationObject : ServerObject
    {
        /// <summary>The folder the deltas are imported into.</summary>
        public required ServerObject Target { get; init; }
        public required byte Operation { get; init; }
        /// <summary>
        /// Each upload context gets its own reader, which cannot be replaced afterwards.
        /// </summary>
        public FxReader Reader { get; } = new FxReader();
        public int Completed { get; set; }
        /// <summary>
        /// The open-message stack the markers build in.
        /// </summary>
        public List<object> Stack { get; } = new();
        /// <summary>
        /// Keys match ordinally, so names differing only in case stay separate entries.
        /// </summary>
        public Dictionary<string, FolderObject> ChangedFolders { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// A folder-create marker accepted but not yet applied.
    /// </summary>
    internal sealed class FxPendingFolder
    {
        public FxPendingFolder(MapiFolder parent)
        {
            Parent = parent;
            Props = new List<PropValue>();
        }
        public MapiFolder Parent { get; }
        public List<PropValue> Props { get; }
        /// <summary>
        /// Null until the folder is actually made; Props can fill before then.
        /// </summary>
        public MapiFolder? Created { get; set; }
    }
}
