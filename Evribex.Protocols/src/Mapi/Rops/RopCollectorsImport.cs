using System.Diagnostics.CodeAnalysis;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Request for RopOpenCollector: open an ICS upload context (collector) that later import
/// ROPs are sent to.
/// </summary>
public sealed record RopOpenCollectorRequest : RopCreatingRequest
{
    /// <summary>
    /// TRUE opens a contents collector; FALSE opens a hierarchy collector.
    /// </summary>
    public required bool IsContentsCollector { get; init; }

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopOpenCollectorRequest(RopOpenCollectorRequest original) : base(original)
    {
        // Only this property needs copying here; the base copy constructor copies whatever
        // RopCreatingRequest declares, so a member added to this record must also be assigned here
        // or a `with` copy drops it.
        IsContentsCollector = original.IsContentsCollector;
    }

    /// <summary>
    /// Allocate an empty RopOpenCollector request.
    /// </summary>
    public RopOpenCollectorRequest() { }
}

/// <summary>
/// Request for RopImportMessageChange: supply message properties to a contents collector.
/// </summary>
public sealed record RopImportMessageChangeRequest : RopCreatingRequest
{
    /// <summary>
    /// Import flags of the message change.
    /// </summary>
    public required byte ImportFlag { get; init; }

    /// <summary>
    /// PropertyValue array of the message.
    /// </summary>
    public IReadOnlyList<PropValue> Values { get; init; } = [];

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopImportMessageChangeRequest(RopImportMessageChangeRequest original) : base(original)
    {
        // A flag byte is copied as a value, so a `with` copy can change the import flags without
        // affecting the original request.
        ImportFlag = original.ImportFlag;
        // The list reference is shared, not cloned: the copy and the original see the same
        // PropValue sequence, which stays immutable only as long as the caller does not keep and
        // mutate the underlying list.
        Values = original.Values;
    }

    /// <summary>
    /// Allocate an empty RopImportMessageChange request.
    /// </summary>
    public RopImportMessageChangeRequest() { }
}

/// <summary>
/// Request for RopImportHierarchyChange: import a folder change into a hierarchy collector.
/// </summary>
public sealed record RopImportHierarchyChangeRequest : RopRequest
{
    /// <summary>
    /// PropertyValue array of the folder's hierarchy properties.
    /// </summary>
    public IReadOnlyList<PropValue> HierarchyValues { get; init; } = [];

    /// <summary>
    /// PropertyValue array of the folder itself.
    /// </summary>
    public IReadOnlyList<PropValue> Values { get; init; } = [];

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopImportHierarchyChangeRequest(RopImportHierarchyChangeRequest original) : base(original)
    {
        // Both arrays are assigned by reference, so a `with` copy that replaces one of them still
        // shares the other with the original.
        HierarchyValues = original.HierarchyValues;
        Values = original.Values;
    }

    /// <summary>
    /// Allocate an empty RopImportHierarchyChange request.
    /// </summary>
    public RopImportHierarchyChangeRequest() { }
}

/// <summary>
/// Request for RopImportDeletes: import deleted messages or folders.
/// </summary>
public sealed record RopImportDeletesRequest : RopRequest
{
    /// <summary>
    /// Import delete flags.
    /// </summary>
    public required byte Flags { get; init; }

    /// <summary>
    /// PropertyValue array identifying the deleted objects.
    /// </summary>
    public IReadOnlyList<PropValue> Values { get; init; } = [];

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopImportDeletesRequest(RopImportDeletesRequest original) : base(original)
    {
        // Flags and Values go together to describe a single deletion batch, so a copy keeps both
        // as a pair unless one is replaced in the `with` initializer.
        Flags = original.Flags;
        Values = original.Values;
    }

    /// <summary>
    /// Allocate an empty RopImportDeletes request.
    /// </summary>
    public RopImportDeletesRequest() { }
}

/// <summary>
/// Request for RopImportReadStateChanges: import read-state changes for messages.
/// </summary>
public sealed record RopImportReadStateChangesRequest : RopRequest
{
    /// <summary>
    /// One read-state entry per source key; the flag is false for unread and true for read.
    /// </summary>
    public IReadOnlyList<(byte[] SourceKey, bool MarkAsRead)> States { get; init; } = [];

    /// <summary>
    /// Copy constructor for `with` expressions.
    /// </summary>
    /// <param name="original">Original instance.</param>
    [SetsRequiredMembers]
    private RopImportReadStateChangesRequest(RopImportReadStateChangesRequest original) : base(original)
    {
        // The tuple list and each SourceKey byte array are shared with the original; writing into
        // a key's bytes through either record changes both, because value equality compares the
        // list reference and not the key contents.
        States = original.States;
    }

    /// <summary>
    /// Allocate an empty RopImportReadStateChanges request.
    /// </summary>
    public RopImportReadStateChangesRequest() { }
}
