/*
 * Holds the server-side objects that an Emsmdb session works with: a logon, folders, tables,
 * attachments, recipients, and the exception used to refuse a ROP with a status code. Every
 * ServerObject reaches a LogonObject through Logon and keeps a list of uint child ids. A table
 * holds its view state: columns, restriction, sort, cursor position, bookmarks and category
 * collapse. It also caches search results along with counters. An attachment can keep undecoded
 * MIME content until EnsureContentLoaded decodes it into its property bag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using MimeKit;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// The message shows the code as eight lowercase hex digits, so code 0x1F becomes "ROP failed with
/// 0x0000001f".
/// </summary>
public sealed class RopException(uint code) : Exception("ROP failed with 0x" + code.ToString("x8"))
{
    /// <summary>A refusal with a reason for the log (outbound limits, DLP, send rights).</summary>
    public RopException(uint code, string? detail) : this(code) => Detail = detail;

    public uint Code => code;

    public string? Detail { get; }
}

public abstract class ServerObject
{
    private readonly LogonObject _logon;

    public LogonObject Logon
    {
        // A LogonObject built without Logon resolves to itself; any other object without one
        // throws when Logon is read.
        get => _logon ?? (this as LogonObject) ?? throw new InvalidOperationException("Object without logon");
        init => _logon = value;
    }
    public List<uint> Children { get; } = new();
}

public sealed class LogonObject : ServerObject
{
    public required MapiMailbox Mailbox { get; init; }
    public required byte LogonId { get; init; }
    public byte LogonFlags { get; init; }
}

public sealed class FolderObject : ServerObject
{
    public required MapiFolder Folder { get; set; }
}

public sealed record TableRow(ulong FolderId, ulong RowId, PropertyBag Props, uint Instance = 0);

public sealed class TableObject : ServerObject
{
    public required TableKind Kind { get; init; }
    public MapiFolder? Folder { get; init; }
    public MessageObject? Message { get; init; }
    public byte Flags { get; init; }
    public bool FreeBusyOnly { get; init; }

    public bool Search { get; set; }
    public long SearchSequence { get; set; }
    public long SearchGeneration { get; set; }
    public List<TableRow>? SearchRows { get; set; }
    public long SearchComputedAtMs { get; set; }
    public int SearchScanned { get; set; }
    public bool SearchBudgetLogged { get; set; }

    /// <summary>
    /// Bit 0x02 counts only for contents tables and bit 0x04 only for hierarchy tables, while 0x40
    /// applies to every kind. For example, Flags 0x06 on a contents table gives Associated true and
    /// Depth false.
    /// </summary>
    public bool Associated => (Flags & 0x02) != 0 && Kind == TableKind.Contents;
    public bool Depth => (Flags & 0x04) != 0 && Kind == TableKind.Hierarchy;
    public bool Unicode => (Flags & 0x40) != 0;
    public uint[]? Columns { get; set; }
    public Restriction? Restriction { get; set; }
    public IReadOnlyList<SortOrder> Sort { get; set; } = Array.Empty<SortOrder>();
    public int Position { get; set; }
    public List<TableRow>? Rows { get; set; }
    public Dictionary<uint, int> Bookmarks { get; } = new();
    /// <summary>
    /// Bookmark numbers start at 1, so a fresh table's first bookmark is 1, not 0.
    /// </summary>
    public uint NextBookmark { get; set; } = 1;

    // Category collapse state, keyed by the 8-byte header value.
    public Dictionary<ulong, bool> CategoryState { get; } = new();
    public int CategorizedCount { get; set; }
    public int ExpandedCount { get; set; }
}

public sealed class MapiRecipient
{
    public uint RowId { get; set; }
    public byte RecipientType { get; set; }
    public PropertyBag Props { get; } = new();
}

public sealed class AttachmentObject : ServerObject
{
    private const uint PrAttachMethod = 0x37050003;
    private const uint PrAttachDataBin = 0x37010102;
    private const uint PrAttachSize = 0x0E200003;
    private const int AttachEmbeddedMessage = 5;

    public required MessageObject Message { get; init; }
    public uint AttachNumber { get; init; }
    public bool Dirty { get; set; }
    public bool IsNew { get; init; }
    public IMimeContent? DeferredContent { get; set; }
    public byte[]? EmbeddedEml { get; set; }
    public MessageObject? Embedded { get; set; }

    /// <summary>True when this attachment holds an embedded message — by its
    /// attach method, or because an embedded message or its bytes are held.</summary>
    public bool IsEmbeddedMessage { get => Props.GetValue<int>(PrAttachMethod) == AttachEmbeddedMessage
        || Embedded is not null || EmbeddedEml is not null; }

    /// <summary>
    /// DeferredContent is cleared before decoding, so the content is consumed at most once and
    /// later calls return at once.
    /// </summary>
    public void EnsureContentLoaded()
    {
        IMimeContent? content = DeferredContent;
        if (content is null) return;
        DeferredContent = null;
        // An in-memory edit wins — don't clobber it with the stored bytes.
        if (Props.Contains(PrAttachDataBin)) return;
        // A negative or missing size is clamped to 0, and the stream then grows as needed. If the
        // size is 1024 and decoding yields exactly 1024 bytes, the backing array is used as is; if
        // it yields 1000, ToArray makes a trimmed copy.
        int capacity = Math.Max(0, Props.GetValue<int>(PrAttachSize));
        using MemoryStream ms = capacity > 0 ? new MemoryStream(capacity) : new MemoryStream();
        content.DecodeTo(ms);
        // Right-sized and fully consumed: hand the buffer over directly rather
        // than letting ToArray copy the attachment a second time.
        byte[] data = ms.Length == capacity
            && ms.TryGetBuffer(out ArraySegment<byte> buffer)
            && buffer.Offset == 0
            && buffer.Count == buffer.Array!.Length
                ? buffer.Array
                : ms.ToArray();
        // Storing the bytes also makes later calls skip decoding through the Contains check above.
        Props.Set(PrAttachDataBin, data);
    }

    public PropertyBag Props { get; init; } = new();
}
