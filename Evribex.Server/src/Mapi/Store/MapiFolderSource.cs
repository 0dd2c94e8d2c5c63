/*
 * Four possible origins of a MAPI store folder, valued 0 through 3.
 */
namespace Evribex.Server.Mapi.Store;

public enum MapiFolderSource
{
    Special,
    ImapMailbox,
    DavCollection,
    MapiNative
}
