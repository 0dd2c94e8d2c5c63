namespace Evribex.Protocols.Migration;

/// <summary>
/// Distinguished is null when the folder has no well-known name.
/// </summary>
public sealed record EwsFolder(string Id, string ParentId, string DisplayName,
    string FolderClass, int TotalCount, EwsFolderKind Kind, string? Distinguished);

public sealed record EwsItemRef(string Id, string ItemClass);

/// <summary>
/// Emails and Phones pair each value with its key and are lists of tuples, not dictionaries, so one
/// key may repeat and the order of entries is kept.
/// </summary>
public sealed record EwsItem(string Id, string ItemClass, byte[] Mime, bool IsRead, bool IsFlagged,
    IReadOnlyDictionary<string, string> Props,
    IReadOnlyList<string> Categories, IReadOnlyList<(string EmailKey, string Value)> Emails,
    IReadOnlyList<(string PhoneKey, string Value)> Phones);

/// <summary>Surfaced when a SOAP envelope comes back with
/// ResponseCode other than NoError.</summary>
public sealed class EwsException : System.Exception
{
    /// <summary>The Exchange-specific response code (NoError /
    /// ErrorFolderNotFound / ErrorItemNotFound / etc.).</summary>
    public string Code { get; }

    public EwsException(string code = "", string? message = null) : base(message)
    {
        Code = code;
    }
}
