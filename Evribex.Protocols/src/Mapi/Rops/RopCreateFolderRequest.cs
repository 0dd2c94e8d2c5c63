namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// RopCreateFolder (0x1C) — creates or opens a child folder of the input hierarchy folder.
/// Per MS-OXCFOLD.
/// </summary>
public sealed record RopCreateFolderRequest : RopCreatingRequest
{
    /// <summary>The type of folder to create.</summary>
    public byte FolderType { get; init; }

    /// <summary>
    /// When <c>true</c>, an existing folder with the same <see cref="DisplayName"/> is opened
    /// instead of the request failing.
    /// </summary>
    public bool OpenExisting { get; init; }

    /// <summary>The new folder's <c>PidTagDisplayName</c> (<c>PT_UNICODE</c>).</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>The new folder's <c>PidTagComment</c> (<c>PT_UNICODE</c>).</summary>
    public string Comment { get; init; } = string.Empty;
}
