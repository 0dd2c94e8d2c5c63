namespace Evribex.Protocols.Imap;

/// <summary>
/// Metadata captured while reading an IMAP command header.
/// </summary>
internal readonly record struct ImapCommandReadResult(
    ImapLiteralReadStatus Status,
    string CommandLine,
    string Tag,
    string ErrorMessage);
