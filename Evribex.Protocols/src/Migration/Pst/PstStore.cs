using System.Buffers.Binary;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// A PST opened read-only: message-store root properties (folder roots, crypt method), the
/// named-property map, and the lazily built parent index.
/// </summary>
public sealed class PstStore : IDisposable
{
    // Fixed NIDs in the node B-tree.
    private const uint NidMessageStore = 0x21;
    private const uint NidRootFolder = 0x122;

    private const int NidTypeNormalFolder = 0x02;
    private const int NidTypeNormalMessage = 0x04;
    private const int NidTypeHierarchyTable = 0x0D;
    private const int NidTypeContentsTable = 0x0E;

    private readonly PstNdb _ndb;
    private Dictionary<uint, List<uint>>? _parentIndex;

    private PstStore(PstNdb ndb)
    {
        _ndb = ndb;
        // Loaded before any property context is built, because message and attachment contexts
        // take this map.
        NameMap = PstNamedPropertyMap.Load(ndb);

        var msProps = new PstPropertyContext(ndb.GetNode(NidMessageStore)
            ?? throw new PstFormatException("PST enthält keinen Nachrichtenspeicher."));
        DisplayName = msProps.GetString(0x3001) ?? string.Empty;
        IpmSubtreeNid = EntryIdNid(msProps.GetBinary(0x35E0));
        WastebasketNid = EntryIdNid(msProps.GetBinary(0x35E3));
        SentMailNid = EntryIdNid(msProps.GetBinary(0x35E4));
        OutboxNid = EntryIdNid(msProps.GetBinary(0x35E2));

        // Only a missing IPM subtree is fatal; every other default folder id may stay null.
        if (IpmSubtreeNid is null || ndb.GetNode(IpmSubtreeNid.Value) is null)
            throw new PstFormatException("PST enthält keinen Ordner \"Oberste Ebene\" (IPM-Unterbaum).");

        // Default folder entry ids live on the IPM subtree folder and also on the root
        // folder; the first value found wins.
        foreach (uint host in new[] { IpmSubtreeNid.Value, NidRootFolder })
        {
            var node = ndb.GetNode(host);
            if (node is null) continue;
            try
            {
                var hostProps = new PstPropertyContext(node);
                DraftsNid ??= EntryIdNid(hostProps.GetBinary(0x36D7));
                CalendarNid ??= EntryIdNid(hostProps.GetBinary(0x36D0));
                ContactsNid ??= EntryIdNid(hostProps.GetBinary(0x36D1));
                TasksNid ??= EntryIdNid(hostProps.GetBinary(0x36D4));
                NotesNid ??= EntryIdNid(hostProps.GetBinary(0x36D3));
                var multi = hostProps.GetMultiBinary(0x36D8);
                // The junk id is element 4 of the multi-value list; shorter lists leave JunkNid
                // unset.
                if (multi.Count > 4)
                    JunkNid ??= EntryIdNid(multi[4]);
            }
            catch (PstFormatException) { /* unlesbarer Wirt-Knoten – nächsten versuchen */ }
        }
    }

    public static PstStore Open(string path, PstReadLimits? limits = null)
        => Open(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess),
                limits, ownsStream: true);

    public static PstStore Open(Stream stream, PstReadLimits? limits = null, bool ownsStream = false)
    {
        var ndb = PstNdb.Open(stream, limits, ownsStream);
        try { return new PstStore(ndb); }
        catch { ndb.Dispose(); throw; }
    }

    public void Dispose() => _ndb.Dispose();

    public PstNdb Ndb => _ndb;
    public PstReadLimits Limits => _ndb.Limits;
    public bool IsUnicode => _ndb.IsUnicode;
    public PstCryptMethod CryptMethod => _ndb.Crypt;
    public PstNamedPropertyMap NameMap { get; }
    public string DisplayName { get; }

    /// <summary>NID of the "Oberste Ebene" folder (IPM subtree).</summary>
    public uint? IpmSubtreeNid { get; }
    /// <summary>Deleted Items folder, if the PST names one (PidTagIpmWastebasketEntryId).</summary>
    public uint? WastebasketNid { get; }
    /// <summary>Sent Items folder, if the PST names one (PidTagIpmSentMailEntryId).</summary>
    public uint? SentMailNid { get; }
    /// <summary>Outbox folder, if the PST names one (PidTagIpmOutboxEntryId).</summary>
    public uint? OutboxNid { get; }

    /// <summary>Drafts folder root, if the PST names one.</summary>
    public uint? DraftsNid { get; }
    /// <summary>Junk folder root (multi-value folder entry ids, index 4).</summary>
    public uint? JunkNid { get; }
    /// <summary>Calendar folder root, if the PST names one.</summary>
    public uint? CalendarNid { get; }
    /// <summary>Contacts folder root, if the PST names one.</summary>
    public uint? ContactsNid { get; }
    /// <summary>Tasks folder root, if the PST names one.</summary>
    public uint? TasksNid { get; }
    /// <summary>Notes folder root, if the PST names one.</summary>
    public uint? NotesNid { get; }

    /// <summary>The NID of a PST entry id: the four bytes at offset 20.</summary>
    public static uint? EntryIdNid(byte[]? entryId)
    {
        // Entry ids shorter than 24 bytes cannot hold the NID at offset 20 and yield null.
        if (entryId is null || entryId.Length < 24) return null;
        return BinaryPrimitives.ReadUInt32LittleEndian(entryId.AsSpan(20));
    }

    // -- Folder and message access ---------------------------------------------------

    /// <summary>Opens the folder node (ordinary folder or search folder) with its root properties.</summary>
    public PstFolder GetFolder(uint nid)
    {
        var node = _ndb.GetNode(nid) ?? throw new PstFormatException($"Ordner 0x{nid:X} fehlt.");
        var pc = new PstPropertyContext(node);
        return new PstFolder
        {
            Nid = nid,
            Name = pc.GetString(0x3001) ?? string.Empty,
            ContainerClass = pc.GetString(0x3613) ?? string.Empty,
            ContentCount = pc.GetInt32(0x3602) ?? 0,
        };
    }

    /// <summary>
    /// Cannot be null here: the constructor throws when the IPM subtree is missing.
    /// </summary>
    public PstFolder IpmSubtree => GetFolder(IpmSubtreeNid!.Value);

    /// <summary>Subfolder NIDs via the folder's hierarchy table, falling back to a node scan.</summary>
    public IReadOnlyList<uint> GetSubFolderNids(uint folderNid)
    {
        // The hierarchy table's NID is the folder's NID with its type bits replaced, so no lookup
        // table is needed.
        var hierarchy = _ndb.GetNode(PstNidType.With(folderNid, NidTypeHierarchyTable));
        if (hierarchy is not null)
        {
            try
            {
                var table = new PstTableContext(hierarchy);
                // The folder's own NID is excluded so a self-referencing row cannot produce a
                // cycle during traversal.
                return table.RowIds.Where(n => PstNidType.Of(n) == NidTypeNormalFolder && n != folderNid)
                    .Distinct().ToList();
            }
            catch (PstFormatException) { /* tote Tabelle – auf Knotensuche ausweichen */ }
        }

        // The scan is not deduplicated; it relies on each node being listed once by the
        // enumeration.
        return ParentIndex().TryGetValue(folderNid, out var children)
            ? children.Where(n => PstNidType.Of(n) == NidTypeNormalFolder && n != folderNid).ToList()
            : [];
    }

    /// <summary>Message NIDs via the folder's contents table, falling back to a node scan.</summary>
    public IReadOnlyList<uint> GetMessageNids(uint folderNid)
    {
        var contents = _ndb.GetNode(PstNidType.With(folderNid, NidTypeContentsTable));
        if (contents is not null)
        {
            try
            {
                var table = new PstTableContext(contents);
                return table.RowIds.Where(n => PstNidType.Of(n) == NidTypeNormalMessage).Distinct().ToList();
            }
            catch (PstFormatException) { /* tote Tabelle – auf Knotensuche ausweichen */ }
        }

        return ParentIndex().TryGetValue(folderNid, out var children)
            ? children.Where(n => PstNidType.Of(n) == NidTypeNormalMessage).ToList()
            : [];
    }

    private Dictionary<uint, List<uint>> ParentIndex()
    {
        // Built once per store from a full node enumeration, then reused by every fallback lookup.
        if (_parentIndex is not null) return _parentIndex;
        var index = new Dictionary<uint, List<uint>>();
        foreach (var entry in _ndb.EnumerateNodes())
        {
            // Nodes with parent 0 have no owning folder and are left out of the index.
            if (entry.ParentNid == 0) continue;
            if (!index.TryGetValue(entry.ParentNid, out var list))
                index[entry.ParentNid] = list = new List<uint>();
            list.Add(entry.Nid);
        }
        return _parentIndex = index;
    }

    /// <summary>Number of message nodes anywhere in the file.</summary>
    public int CountMessages() => _ndb.EnumerateNodes().Count(e => PstNidType.Of(e.Nid) == NidTypeNormalMessage);

    /// <summary>Opens a message node directly by NID (recovery path for unreachable messages).</summary>
    public PstMessage ReadMessage(uint nid)
    {
        var node = _ndb.GetNode(nid) ?? throw new PstFormatException($"Nachricht 0x{nid:X} fehlt.");
        // Messages opened directly by NID start at depth 0.
        return ReadMessage(node, 0);
    }

    internal PstMessage ReadMessage(PstNode node, int depth)
        => new(this, new PstPropertyContext(node) { NameMap = NameMap }, depth);
}
