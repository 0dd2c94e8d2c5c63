using System.Diagnostics.CodeAnalysis;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>RopSetStreamSize (0x2F) request: sets the size of a writable stream.</summary>
public sealed record RopSetStreamSizeRequest : RopRequest
{
    /// <summary>New stream size in bytes.</summary>
    public required ulong Size { get; init; }
}

/// <summary>RopSetSearchCriteria (0x30) request: configures a search folder's restriction and scope.</summary>
public sealed record RopSetSearchCriteriaRequest : RopRequest
{
    /// <summary>Restriction serialized as a Restriction structure.</summary>
    public required byte[] RestrictionData { get; init; } = [];

    /// <summary>Folder IDs to include in the search scope.</summary>
    public required ulong[] FolderIds { get; init; } = [];

    /// <summary>Raw SearchFlags bitfield.</summary>
    public required uint SearchFlags { get; init; }
}

/// <summary>RopGetSearchCriteria (0x31) request: returns the restriction and folders of a search folder.</summary>
public sealed record RopGetSearchCriteriaRequest : RopRequest
{
    /// <summary>True to request Unicode-encoded properties.</summary>
    public required bool UseUnicode { get; init; }

    /// <summary>True to include the restriction data in the response.</summary>
    public required bool IncludeRestriction { get; init; }

    /// <summary>True to include the folder IDs in the response.</summary>
    public required bool IncludeFolders { get; init; }
}

/// <summary>RopSubmitMessage (0x32) request: submits a prepared message for delivery.</summary>
public sealed record RopSubmitMessageRequest : RopRequest
{
    /// <summary>Submit flags bitfield.</summary>
    public required byte SubmitFlags { get; init; }
}

/// <summary>RopTransportSend (0x4A) request: retrieves the TransportSend buffer for a message send handle.</summary>
public sealed record RopTransportSendRequest : RopRequest;

/// <summary>RopMoveCopyMessages (0x33) request: moves or copies messages between folders.</summary>
public sealed record RopMoveCopyMessagesRequest : RopRequest
{
    /// <summary>Message IDs to move or copy.</summary>
    public required ulong[] MessageIds { get; init; } = [];

    /// <summary>True to execute asynchronously.</summary>
    public required bool WantAsynchronous { get; init; }

    /// <summary>True to copy instead of move.</summary>
    public required bool WantCopy { get; init; }
}

/// <summary>RopAbortSubmit (0x34) request: cancels a pending message submission.</summary>
public sealed record RopAbortSubmitRequest : RopRequest
{
    /// <summary>Folder ID containing the message.</summary>
    public required ulong FolderId { get; init; }

    /// <summary>Message ID to abort.</summary>
    public required ulong MessageId { get; init; }
}

/// <summary>RopMoveFolder (0x35) request: moves or copies a folder to another folder.</summary>
public sealed record RopMoveFolderRequest : RopRequest
{
    /// <summary>True to copy instead of move.</summary>
    public required bool Copy { get; init; }

    /// <summary>True to execute asynchronously.</summary>
    public required bool WantAsynchronous { get; init; }

    /// <summary>True to include the folder's subfolder hierarchy.</summary>
    public required bool WantRecursive { get; init; }

    /// <summary>Folder ID to move or copy.</summary>
    public required ulong FolderId { get; init; }

    /// <summary>New name at the destination.</summary>
    public required string NewName { get; init; } = string.Empty;
}

/// <summary>
/// Request carrying a single 64-bit folder identifier in the request payload.
/// </summary>
public sealed record RopFolderIdRequest : RopRequest
{
    /// <summary>Folder ID operand.</summary>
    public required ulong FolderId { get; init; }
}

/// <summary>Request carrying a single 64-bit object identifier (FID or MID) in the request payload.</summary>
public sealed record RopObjectIdRequest : RopRequest
{
    /// <summary>Object ID operand.</summary>
    public required ulong ObjectId { get; init; }
}

/// <summary>Request carrying a raw long-term identifier.</summary>
public sealed record RopLongTermIdRequest : RopRequest
{
    /// <summary>Long-term ID bytes.</summary>
    public required byte[] LongTermId { get; init; } = [];
}
