namespace Evribex.Protocols.Imap;

/// <summary>
/// Parsed FETCH command arguments including optional CHANGEDSINCE and VANISHED modifiers.
/// </summary>
internal sealed record ImapFetchCommandArgs(
    string ItemsSpec,
    long? ChangedSince,
    bool Vanished,
    string SyntaxError);
