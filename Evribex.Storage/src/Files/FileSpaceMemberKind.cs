/*
 * Four kinds of file-space member, numbered one to four.
 */
namespace Evribex.Storage.Files;

public enum FileSpaceMemberKind
{
    /// <summary>
    /// The default value zero matches no named kind.
    /// </summary>
    Principal = 1,
    Domain = 2,
    Tenant = 3,
    Group = 4
}
