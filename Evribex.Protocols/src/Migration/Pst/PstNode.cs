/*
 * Wraps one node's data and subnode BIDs and reads both lazily through the owning PstNdb, caching
 * the block list and subnode map per instance after first use. ReadAll joins the blocks into one
 * array, and GetSubnode creates child nodes one level deeper, so nesting stops at
 * Limits.MaxSubnodeDepth.
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>Knoten der NDB-Schicht mit Datenblöcken und Subknoten.</summary>
public sealed class PstNode
{
    private readonly PstNdb _ndb;
    private List<byte[]>? _blocks;
    private Dictionary<uint, (ulong BidData, ulong BidSub)>? _subnodes;
    /// <summary>
    /// Nesting depth below a top-level node; GetSubnode throws once this reaches
    /// Limits.MaxSubnodeDepth.
    /// </summary>
    private readonly int _depth;

    internal PstNode(PstNdb ndb, uint nid, ulong bidData, ulong bidSub, int depth)
    {
        _ndb = ndb;
        Nid = nid;
        BidData = bidData;
        BidSub = bidSub;
        _depth = depth;
    }

    public uint Nid { get; }
    public ulong BidData { get; }
    public ulong BidSub { get; }
    public PstNdb Ndb => _ndb;

    /// <summary>Nutzdatenblöcke des Knotens, beim ersten Zugriff gelesen.</summary>
    public IReadOnlyList<byte[]> Blocks => _blocks ??= _ndb.ReadDataBlocks(BidData);

    /// <summary>Alle Nutzdaten des Knotens als zusammenhängendes Array.</summary>
    public byte[] ReadAll()
    {
        var blocks = Blocks;
        // A single block is returned without copying, so the caller shares the cached array.
        if (blocks.Count == 1) return blocks[0];
        long total = blocks.Sum(b => (long)b.Length);
        if (total > _ndb.Limits.MaxNodeBytes) throw new PstFormatException("Element ist zu groß.");
        // Blocks are copied in order, each starting at the sum of the lengths before it.
        var result = new byte[total];
        int pos = 0;
        foreach (var block in blocks)
        {
            block.CopyTo(result, pos);
            pos += block.Length;
        }
        return result;
    }

    /// <summary>Subknoten mit der Knoten-ID. <c>null</c>, wenn er nicht existiert.</summary>
    public PstNode? GetSubnode(uint nid)
    {
        if (_depth >= _ndb.Limits.MaxSubnodeDepth) throw new PstFormatException("Subknoten sind zu tief verschachtelt.");
        _subnodes ??= _ndb.ReadSubnodeMap(BidSub);
        if (!_subnodes.TryGetValue(nid, out var entry)) return null;
        return new PstNode(_ndb, nid, entry.BidData, entry.BidSub, _depth + 1);
    }
}
