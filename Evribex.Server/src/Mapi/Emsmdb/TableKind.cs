namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// A MAPI table can model any of several things: a folder hierarchy, a folder's
/// contents, an attachment list, delivery rules, or permissions.
/// </summary>
public enum TableKind
{
    /// <summary>
    /// Hierarchy is member zero, so an unset TableKind reads as Hierarchy.
    /// </summary>
    Hierarchy,
    Contents,
    Attachments,
    Rules,
    Permissions
}
