using System.Xml.Linq;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// Projects a cached Sync response into a small template that carries the response's
/// structure and short scalar values but none of its object payloads.
/// </summary>
public static class EasSyncTemplate
{
    /// <summary>Above this many Collection elements the template is dropped.</summary>
    public const int MaxCollections = 1000;
    public const int MaxNodes = 20000;
    public const int MaxTextLength = 256;
    public const int MaxDepth = 8;

    /// <summary>
    /// Projects a cached Sync response into its template form:
    /// structure and scalar children (SyncKey, Class, status values)
    /// are kept; every <c>Commands</c> container under a <c>Collection</c>, every text node
    /// longer than <see cref="MaxTextLength"/> and every element nested deeper than
    /// <see cref="MaxDepth"/> is dropped. Returns null when the document has no root,
    /// holds more than <see cref="MaxNodes"/> elements or more than
    /// <see cref="MaxCollections"/> collections.
    /// </summary>
    public static XDocument? Build(XDocument request)
    {
        if (request.Root is null) return null;
        var nodes = 0;
        var projected = Copy(request.Root, 0, ref nodes);
        if (projected is null) return null;
        // Collections are counted after projection, so only those that survived the depth and node
        // limits count.
        if (projected.Descendants().Count(e => e.Name.LocalName == "Collection") > MaxCollections)
            return null;
        return new XDocument(projected);
    }

    private static XElement? Copy(XElement source, int depth, ref int nodes)
    {
        // The counter is shared across the whole walk, so the node limit applies to the document,
        // not each branch.
        if (++nodes > MaxNodes || depth > MaxDepth) return null;
        var copy = new XElement(source.Name);
        if (!source.HasElements)
        {
            var value = source.Value;
            // A long leaf is dropped along with its element rather than truncated.
            if (value.Length > MaxTextLength) return null;
            if (value.Length > 0) copy.Value = value;
            return copy;
        }
        foreach (var child in source.Elements())
        {
            if (child.Name.LocalName == "Commands" && source.Name.LocalName == "Collection")
                continue; // the payload the template exists to drop
            var childCopy = Copy(child, depth + 1, ref nodes);
            if (childCopy is not null) copy.Add(childCopy);
            else if (nodes > MaxNodes) return null;
        }
        return copy;
    }
}
