namespace Evribex.Core.Abstractions;

/// <summary>Kind of a native MAPI store object (<see cref="MapiObjectRecord"/>). Persisted as its integer value.</summary>
public enum MapiObjectKind
{
    Folder = 0,
    Message = 1,
    /// <summary>A folder-associated information (FAI) message.</summary>
    Associated = 2,
    Attachment = 3,
    PersistedConfiguration = 4,

    // Other names the callers use for the same kinds.
    MailFolder = Folder,
    AssociatedMessage = Associated,
    FaiMessage = Associated,
    Node = Associated,
}
