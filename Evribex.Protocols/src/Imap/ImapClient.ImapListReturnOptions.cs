namespace Evribex.Protocols.Imap;

/// <summary>
/// RFC 5258 LIST RETURN options parsed from LIST selection options.
/// </summary>
internal sealed record ImapListReturnOptions(
    bool ReturnSubscribed,
    bool ReturnChildren,
    bool ReturnSpecialUse,
    IReadOnlyList<string> StatusItems);
