/*
 * Enumerates kinds of EWS folder ids and item ids, including archive and public-folder roots.
 */
using System.Security.Cryptography;

namespace Evribex.Protocols.Ews
{
    public enum EwsFolderIdKind { Root, MsgFolderRoot, Mailbox, Dav, ArchiveRoot, ArchiveMsgFolderRoot, PublicFoldersRoot, Outbox }

    public enum EwsItemIdKind { Message, Dav, Occurrence }
}
