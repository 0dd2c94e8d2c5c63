using System.Text;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Writes a dirty property stream back to its owning message, attachment or folder.
    /// Folder properties are only written when the caller holds the required right.
    /// </summary>
    private static async Task FlushStreamAsync(StreamObject s, CancellationToken ct)
    {
        if (!s.Dirty)
            return;

        var bytes = s.Data.ToArray();
        // Type 30 is decoded as Latin-1 and 31 as UTF-16; every other type is stored as the raw
        // bytes.
        object value = PropType.Of(s.Tag) switch
        {
            30 => Encoding.Latin1.GetString(bytes),
            31 => Encoding.Unicode.GetString(bytes),
            _ => bytes,
        };

        switch (s.Owner)
        {
            case MessageObject message:
                message.Props.Set(s.Tag, value);
                // Records the property id alone, without the type.
                message.ChangedIds.Add(PropType.IdOf(s.Tag));
                break;
            case AttachmentObject attachment:
                // PR_ATTACH_DATA_BIN replaces any deferred content.
                if (PropType.IdOf(s.Tag) == PropType.IdOf(0x37010102u))
                    attachment.DeferredContent = null;
                attachment.Props.Set(s.Tag, value);
                // PR_ATTACH_SIZE follows the binary length.
                if (value is byte[] raw)
                    attachment.Props.Set(0x0E200003u, raw.Length);
                attachment.Dirty = true;
                break;
            case FolderObject folder
                when folder.Logon.Mailbox.Access.RightsOf(folder.Folder).HasFlag(SharePermissions.Administer):
                await folder.Logon.Mailbox.SetFolderPropertiesAsync(
                    folder.Folder, [new PropValue(s.Tag, value)], ct, true).ConfigureAwait(false);
                break;
        }

        // Cleared even when no case matched, such as a folder whose caller lacks Administer, so
        // that buffered data is discarded rather than retried.
        s.Dirty = false;
    }
}
