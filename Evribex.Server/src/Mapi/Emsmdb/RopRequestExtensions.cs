using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Emsmdb;

internal static class RopRequestExtensions
{
    /// <summary>
    /// Whether a fast-transfer copy carries the property with this id: for CopyProperties the
    /// listed tags are the ones to copy, for CopyTo the ones to leave out.
    /// </summary>
    public static bool Matches(this RopFastTransferSourceCopyRequest r, ushort id)
    {
        var listed = r.Tags.Any(t => PropType.IdOf(t) == id);
        return r.TagsAreIncluded ? listed : !listed;
    }
}
