using System.Linq;

namespace Evribex.Server.Services.ArchiveSources.Imap;

/// <summary>Ein IMAP-Ordner aus der LIST-Antwort.</summary>
public sealed record ImapArchiveFolder(
    string RawName,
    string Path,
    char Delimiter,
    System.Collections.Generic.IReadOnlyList<string> Attributes)
{
    /// <summary>Der Ordner ist auswählbar (weder \Noselect noch \NonExistent).</summary>
    public bool Selectable => !Attributes.Any(a => a.Equals("\\Noselect", System.StringComparison.OrdinalIgnoreCase)
                                                || a.Equals("\\NonExistent", System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>Zustand eines Ordners nach <c>SELECT</c> (RFC 3501 §6.3.1).</summary>
public sealed record ImapFolderState(long UidValidity, long UidNext, int Exists, long HighestModSeq);

/// <summary>Metadaten einer Nachricht aus <c>UID FETCH (UID FLAGS INTERNALDATE RFC822.SIZE)</c>.</summary>
public sealed record ImapMessageMeta(long Uid, System.Collections.Generic.IReadOnlyList<string> Flags,
    System.DateTimeOffset? InternalDate, long? Size);
