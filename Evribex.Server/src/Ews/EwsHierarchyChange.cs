/*
 * Names the two hierarchy change kinds, Create and Modify; there is no value for deletion.
 */
namespace Evribex.Server.Ews;

public enum EwsHierarchyChange
{
    Create,
    Modify,
}
