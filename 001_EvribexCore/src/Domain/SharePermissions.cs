namespace Evribex.Core.Domain;

/// <summary>
/// Rights a <see cref="ShareGrant"/> gives on a shared resource (JMAP-style names: freeBusy,
/// read, write, delete, sendOnBehalf, sendAs, manage). Which rights exist on which resource kind,
/// and what they imply, is decided by <see cref="SharePermissionEvaluator"/>.
/// </summary>
[Flags]
public enum SharePermissions
{
    None = 0,
    FreeBusy = 1,
    Read = 2,
    Write = 4,
    Delete = 8,
    SendOnBehalf = 16,
    SendAs = 32,
    Manage = 64,
}
