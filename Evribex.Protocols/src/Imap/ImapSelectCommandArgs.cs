namespace Evribex.Protocols.Imap;

/// <summary>
/// Parsed SELECT/EXAMINE command arguments including optional CONDSTORE and QRESYNC parameters.
/// </summary>
internal sealed record ImapSelectCommandArgs(
    string MailboxName,
    bool HasCondstore,
    ImapQresyncSelectParams? Qresync,
    string SyntaxError);
