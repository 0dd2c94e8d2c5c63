namespace Evribex.Protocols.Imap;

/// <summary>
/// Parsed QRESYNC parameters from a client SELECT/EXAMINE command.
/// </summary>
internal sealed record ImapQresyncSelectParams(
    long UidValidity,
    long LastKnownModSeq,
    string KnownUidSet,
    string SeqMatchSeqs,           // message sequence numbers for SEQMATCH
    string SeqMatchUids);          // UIDs parallel to SeqMatchSeqs
