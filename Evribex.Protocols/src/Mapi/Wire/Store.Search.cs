/*
 * Holds the criteria of a search folder handle and merges Set-search-criteria requests into them.
 * Apply takes a new restriction through ParseRestriction or keeps the previous one, removes
 * duplicate folder ids, and carries over the stop, recursive and static bits as adjusted by the
 * request flags. ReportedFlags turns the stored bits into the status a reply reports.
 * EncodeFolderIds and DecodeFolderIds convert ids to and from packed 8-byte little-endian blobs,
 * with decoding capped at MaxFolders.
 */
namespace Evribex.Protocols.Mapi.Wire;
using System.Buffers.Binary;

/// <summary>Per-handle search folder criteria.</summary>
public sealed record SearchCriteria(
    byte[] RestrictionData,
    Restriction Restriction,
    IReadOnlyList<ulong> FolderIds,
    uint Flags)
{
    // SearchFlags.
    public const uint StopSearch = 0x00000001;
    public const uint RestartSearch = 0x00000002;
    public const uint RecursiveSearch = 0x00000004;
    public const uint ShallowSearch = 0x00000008;
    public const uint ContentIndexedSearch = 0x00010000;
    public const uint NonContentIndexedSearch = 0x00020000;
    public const uint StaticSearch = 0x00040000;

    // SearchStatus.
    public const uint SearchRunning = 0x00000001;
    public const uint SearchRebuild = 0x00000002;
    public const uint SearchRecursive = 0x00000004;
    public const uint SearchComplete = 0x00001000;
    public const uint SearchStatic = 0x00010000;

    public const int MaxFolders = 1000;

    /// <summary>
    /// Flags holds request-flag bits, and Apply keeps only stop, recursive and static in it.
    /// </summary>
    public bool Recursive => (Flags & RecursiveSearch) != 0;
    public bool Stopped => (Flags & StopSearch) != 0;
    /// <summary>
    /// A stopped recursive search reports 0x1004: Complete plus Recursive, without Running.
    /// </summary>
    public bool Static => (Flags & StaticSearch) != 0;

    /// <summary>
    /// What a Get-search-criteria reply reports. SearchComplete is
    /// always set.
    /// </summary>
    public uint ReportedFlags =>
        (Stopped ? 0 : SearchRunning) | SearchComplete | (Recursive ? SearchRecursive : 0) | (Static ? SearchStatic : 0);

    /// <summary>
    /// Parse a restriction blob; trailing bytes are rejected.
    /// </summary>
    public static Restriction ParseRestriction(byte[] data)
    {
        var reader = new MapiReader(data);
        var restriction = Wire.Restriction.Parse(ref reader, false, false);
        if (!reader.AtEnd)
            throw new MapiFormatException("Trailing bytes after the restriction");
        return restriction;
    }

    /// <summary>
    /// Fold a Set-search-criteria request into the previous criteria:
    /// only what the client sent replaces what it had. Returns null when
    /// no restriction or no folders result.
    /// </summary>
    public static SearchCriteria? Apply(
        SearchCriteria? previous, byte[] restrictionData, IReadOnlyList<ulong> folderIds, uint requestFlags)
    {
        byte[]? data;
        Restriction restriction;
        // An empty restriction means the previous one stays; with no previous criteria there is
        // nothing to search.
        if (restrictionData.Length != 0)
        {
            data = restrictionData;
            restriction = ParseRestriction(restrictionData);
        }
        else if (previous is not null)
        {
            data = previous.RestrictionData;
            restriction = previous.Restriction;
        }
        else
        {
            return null;
        }

        // An empty id list keeps the previous folders; a new list drops duplicates in first-seen
        // order.
        IReadOnlyList<ulong> folders = folderIds.Count > 0
            ? folderIds.Distinct().ToArray()
            : previous?.FolderIds ?? Array.Empty<ulong>();
        if (folders.Count == 0) return null;

        // Restart, shallow and content-index bits are never stored, only applied below.
        uint flags = previous is not null ? previous.Flags & (StopSearch | RecursiveSearch | StaticSearch) : 0;
        // Recursive wins when shallow is also set, and stop likewise wins over restart.
        if ((requestFlags & RecursiveSearch) != 0) flags |= RecursiveSearch;
        else if ((requestFlags & ShallowSearch) != 0) flags &= ~RecursiveSearch;
        if ((requestFlags & StopSearch) != 0) flags |= StopSearch;
        else if ((requestFlags & RestartSearch) != 0) flags &= ~StopSearch;
        // Static survives only when the request changes neither the restriction nor the folders;
        // otherwise a request without the flag clears it.
        if ((requestFlags & StaticSearch) != 0) flags |= StaticSearch;
        else if (restrictionData.Length != 0 || folderIds.Count > 0) flags &= ~StaticSearch;

        return new SearchCriteria(data, restriction, folders, flags);
    }

    public static byte[] EncodeFolderIds(IReadOnlyList<ulong> ids)
    {
        var data = new byte[ids.Count * 8];
        for (int i = 0; i < ids.Count; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(i * 8), ids[i]);
        return data;
    }

    public static ulong[] DecodeFolderIds(byte[] data)
    {
        // Trailing bytes short of eight are ignored and ids past MaxFolders dropped; 20 bytes give
        // two ids.
        int count = Math.Min(data.Length / 8, MaxFolders);
        var ids = new ulong[count];
        for (int i = 0; i < count; i++)
            ids[i] = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i * 8));
        return ids;
    }
}
