using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// An open message: its properties, recipients and attachments as the client sees them, and
/// what the client changed since it was opened.
/// </summary>
public sealed class MessageObject : ServerObject
{
    public required MapiFolder Folder { get; init; }

    /// <summary>Store key ("msg:", "davi:", "mm:"); null until a new message is saved.</summary>
    public string? Key { get; set; }

    public long GlobCnt { get; set; }
    public bool IsNew { get; set; }
    public bool ReadWrite { get; init; }
    public bool Associated { get; init; }
    public bool Submitted { get; set; }

    public PropertyBag Props { get; set; } = new();
    public List<MapiRecipient> Recipients { get; } = new();
    public bool RecipientsChanged { get; set; }
    public List<AttachmentObject> Attachments { get; } = new();
    public uint NextAttachNumber { get; set; }

    /// <summary>Property ids the client set or deleted since the message was opened.</summary>
    public HashSet<ushort> ChangedIds { get; } = new();
    public HashSet<ushort> DeletedIds { get; } = new();

    /// <summary>The IMAP message behind a "msg:" key.</summary>
    public MailMessageMeta? ImapMeta { get; set; }

    /// <summary>The calendar or contact resource behind a "davi:" key.</summary>
    public DavResourceItem? DavItem { get; set; }

    /// <summary>The MIME bytes of an embedded message or of a message built from MIME.</summary>
    public byte[]? Eml { get; set; }

    /// <summary>The attachment an embedded message belongs to.</summary>
    public AttachmentObject? EmbeddedIn { get; init; }

    /// <summary>The ICS collector a message import came through.</summary>
    public SyncCollectorObject? ImportCollector { get; set; }

    /// <summary>Identity the client proposed on import: source-key counter, change key and PCL.</summary>
    public long? ClientGlobCnt { get; set; }
    public byte[]? ClientChangeKey { get; set; }
    public byte[]? ClientPcl { get; set; }
}

/// <summary>An open property stream (RopOpenStream) over one property of its owner.</summary>
public sealed class StreamObject : ServerObject
{
    public required ServerObject Owner { get; init; }
    public required uint Tag { get; init; }
    public bool Writable { get; init; }
    public MemoryStream Data { get; set; } = new();
    public bool Dirty { get; set; }
}

/// <summary>An ICS context that holds uploaded state (RopUploadStateStream*).</summary>
public abstract class SyncStateObject : ServerObject
{
    public required MapiFolder Folder { get; init; }

    /// <summary>Uploaded state per meta tag (IdsetGiven, CnsetSeen, CnsetSeenFAI, CnsetRead).</summary>
    public Dictionary<uint, byte[]> UploadedState { get; } = new();

    public uint? UploadingTag { get; set; }
    public MemoryStream? Uploading { get; set; }
}

/// <summary>An ICS download context (RopSynchronizationConfigure).</summary>
public sealed class SyncDownloadObject : SyncStateObject
{
    /// <summary>1 = contents, 2 = hierarchy.</summary>
    public byte SyncType { get; init; }
    public byte SendOptions { get; init; }
    public ushort SyncFlags { get; init; }
    public uint ExtraFlags { get; init; }
    public uint[] Tags { get; init; } = [];
    public Restriction? Restriction { get; init; }

    /// <summary>The stream being produced; built on the first GetBuffer.</summary>
    public FxStream? Stream { get; set; }

    /// <summary>Message changes not yet rendered into the stream.</summary>
    public Queue<SyncItem> Pending { get; set; } = new();

    /// <summary>Writes the deletions and the final state once every change is rendered.</summary>
    public Action<FxStream>? Tail { get; set; }
    public bool TailWritten { get; set; }

    public bool Progress { get; set; }
    public int TotalSteps { get; set; }
    public int DoneSteps { get; set; }

    public Dictionary<ushort, FxNamedProperty> Named { get; set; } = new();
    public Dictionary<string, (DavResourceItem Item, long Cn)>? DavItemsByKey { get; set; }
}

/// <summary>An ICS upload context (RopSynchronizationOpenCollector).</summary>
public sealed class SyncCollectorObject : SyncStateObject
{
    public bool IsContents { get; init; }

    /// <summary>Ids and change numbers the client imported, folded into its state on download.</summary>
    public IdSet ImportedIds { get; } = new();
    public IdSet ImportedCns { get; } = new();
}

/// <summary>A fast-transfer source whose stream is produced up front (CopyTo, CopyProperties, state).</summary>
public sealed class FastTransferObject : ServerObject
{
    public required FxStream Stream { get; init; }
}

/// <summary>A notification subscription (RopRegisterNotification).</summary>
public sealed class NotificationObject : ServerObject
{
    public byte Types { get; init; }
    public bool WholeStore { get; init; }
    public ulong FolderId { get; init; }
    public ulong MessageId { get; init; }
}

/// <summary>One message change an ICS download will render.</summary>
public sealed record SyncItem(string Key, long GlobCnt, long Cn, bool Associated, long Size);
