namespace Evribex.Protocols.Mapi.Rops;

/// <summary>Base record for all ROP requests: the common header plus positioning.</summary>
public record RopRequest
{
    /// <summary>
    /// Holds one of the RopId constants; RopId.Name turns it into a readable label for any byte.
    /// </summary>
    public required byte RopId { get; init; }
    public required byte LogonId { get; init; }
    /// <summary>
    /// Index into the request's handle table naming the object this ROP acts on.
    /// </summary>
    public required byte InputHandleIndex { get; init; }

    /// <summary>The response object handle index, or 0xFF where the ROP doesn't create an object.</summary>
    public byte OutputHandleIndex { get; init; } = 0xFF;

    /// <summary>The byte offset of this ROP within the decompressed buffer.</summary>
    public int Offset { get; set; }

    /// <summary>The byte length of this ROP within the decompressed buffer.</summary>
    public int Length { get; set; }

    /// <summary>The expected response handle index for this ROP.</summary>
    public virtual byte ResponseIndex => InputHandleIndex;
}
