/*
 * Applies one parsed fast-transfer element to a destination whose Stack holds the object being
 * built, with the innermost object on top. Start markers push a new message, recipient,
 * attachment, embedded message or pending folder. End markers check the top's type, pop it and
 * persist it where needed, so markers must arrive properly nested or RopException 0x80070057 is
 * thrown. Property elements are converted to values and written into the top object by per-type
 * rules, and Completed counts finished messages and folders.
 */
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;

namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    private async Task SaveSettingAsync(FxDestinationObject dest, FxElement e, CancellationToken ct)
    {
        // Read once before the switch; on an empty stack it is null, so end markers throw and
        // property elements match no case and are dropped.
        object cur = dest.Stack.Count > 0 ? dest.Stack[^1] : null;
        var logon = dest.Logon;
        if (e.IsMarker) switch (e.Tag)
            {
                case 0x400C0003: // StartMessage
                case 0x40100003: // StartFAIMsg
                    {
                        var folder = await FxCurrentFolderAsync(dest, ct).ConfigureAwait(false) ?? throw new RopException(0x80070057, null);
                        // Associated is true only for StartFAIMsg.
                        var m = new MessageObject { Logon = logon, Folder = folder, IsNew = true, ReadWrite = true, Associated = e.Tag == 0x40100003 };
                        dest.Stack.Add(m);
                        break;
                    }
                case 0x400D0003: // EndMessage
                    {
                        if (cur is not MessageObject msg) throw new RopException(0x80070057, null);
                        // The message is popped before saving; one global counter is allocated
                        // from the mailbox owner's range and passed to SaveMessageAsync.
                        dest.Stack.RemoveAt(dest.Stack.Count - 1);
                        long cn = await _mapi.AllocateGlobCntAsync(logon.Mailbox.Owner.Id, 1, ct).ConfigureAwait(false);
                        await SaveMessageAsync(msg, cn, ct).ConfigureAwait(false);
                        dest.Completed++;
                        _session.EventPending = true;
                        break;
                    }
                case 0x40030003: // StartRecip
                    {
                        if (cur is not MessageObject mm) throw new RopException(0x80070057, null);
                        // RowId defaults to the recipient's index (the third recipient gets 2) and
                        // the type to 1; EndToRecip may override both from streamed properties.
                        var r = new MapiRecipient { RowId = (uint)mm.Recipients.Count, RecipientType = 1 }; mm.Recipients.Add(r); mm.RecipientsChanged = true; dest.Stack.Add(r);
                        break;
                    }
                case 0x40040003: // EndToRecip
                    {
                        if (cur is not MapiRecipient r2) throw new RopException(0x80070057, null);
                        // Types 1 to 255 are kept; anything else, such as 0 or 300, falls back to
                        // 1.
                        int rt = r2.Props.GetValue<int>(PropTags.RecipientType); r2.RecipientType = rt > 0 && rt < 256 ? (byte)rt : (byte)1;
                        if (r2.Props.Contains(PropTags.RowId)) r2.RowId = (uint)r2.Props.GetValue<int>(PropTags.RowId);
                        dest.Stack.RemoveAt(dest.Stack.Count - 1);
                        break;
                    }
                case 0x40000003: // NewAttach
                    {
                        if (cur is not MessageObject mg) throw new RopException(0x80070057, null);
                        // Post-increment: if NextAttachNumber is 0, this attachment gets 0 and the
                        // next gets 1.
                        uint number = mg.NextAttachNumber++;
                        var att = new AttachmentObject { Logon = logon, Message = mg, AttachNumber = number, IsNew = true, Dirty = true }; att.Props.Set(PropTags.AttachNumber, (int)number); mg.Attachments.Add(att); mg.ChangedIds.Add(PropType.IdOf(PropTags.HasAttachments)); dest.Stack.Add(att);
                        break;
                    }
                case 0x400E0003: // EndAttach
                    // Pops the attachment without saving it here.
                    if (cur is not AttachmentObject) throw new RopException(0x80070057, null); dest.Stack.RemoveAt(dest.Stack.Count - 1); break;
                case 0x40010003: // StartEmbed
                    {
                        if (cur is not AttachmentObject att) throw new RopException(0x80070057, null);
                        // The embedded message uses the outer message's folder and links back
                        // through EmbeddedIn, which EndEmbed requires.
                        var embedded = new MessageObject { Logon = logon, Folder = att.Message.Folder, EmbeddedIn = att, IsNew = true, ReadWrite = true }; dest.Stack.Add(embedded);
                        break;
                    }
                case 0x40020003: // EndEmbed
                    if (!(cur is MessageObject m2 && m2.EmbeddedIn is { } em)) throw new RopException(0x80070057, null);
                    dest.Stack.RemoveAt(dest.Stack.Count - 1); SaveEmbedded(m2, em); break;
                case 0x40090003: // StartTopFld
                case 0x400A0003: // StartSubFld
                    // Both folder start markers wrap the current folder in an FxPendingFolder that
                    // collects properties until EndFolder.
                    var sub = await FxCurrentFolderAsync(dest, ct).ConfigureAwait(false) ?? throw new RopException(0x80070057, null);
                    dest.Stack.Add(new FxPendingFolder(sub));
                    break;
                case 0x400B0003: // EndFolder
                    {
                        if (cur is not FxPendingFolder pending) throw new RopException(0x80070057, null);
                        // The folder is created while still on top, then popped.
                        await CreateFolderFromPendingAsync(dest, pending, ct).ConfigureAwait(false);
                        dest.Stack.RemoveAt(dest.Stack.Count - 1); dest.Completed++;
                        break;
                    }
                // Other markers are ignored.
                default: break;
            }
        else
        {
            uint tag = e.Tag;
            // transfer meta-tags carry no property data
            if (tag is 0x400F0003 or 0x40110102 or 0x40160003) return;
            // error values are not stored
            if (e.Value.Type == 0x000A) return;
            // Elements that FxValueForAsync cannot convert are dropped.
            if (await FxValueForAsync(logon.Mailbox, e, ct).ConfigureAwait(false) is not { } v) return;
            if (NotCopiedMessageIds.Contains(v.Id) || IsInternalTag(v.Tag)) return;
            switch (cur)
            {
                // The id is also recorded in ChangedIds.
                case MessageObject m3: m3.Props.Set(v.Tag, v.Value); m3.ChangedIds.Add(v.Id); break;
                case MapiRecipient r3: r3.Props.Set(v.Tag, v.Value); break;
                // A streamed AttachNumber is ignored so the number given at NewAttach stays, but
                // Dirty is set either way.
                case AttachmentObject a1: if (v.Id != PropType.IdOf(PropTags.AttachNumber)) a1.Props.Set(v.Tag, v.Value); a1.Dirty = true; break;
                case FolderObject f3:
                    // Display name and container class are skipped, as is every value when the
                    // logon lacks Owner rights on the folder.
                    if (v.Id == PropType.IdOf(PropTags.DisplayName) || v.Id == PropType.IdOf(PropTags.ContainerClass) || (f3.Logon.Mailbox.Access.RightsOf(f3.Folder) & SharePermissions.Owner) == 0) break;
                    // Each value is written to the store at once; the folder is recorded only on a
                    // non-null result, and TryAdd keeps the first entry per key.
                    if (await f3.Logon.Mailbox.SetFolderPropertiesAsync(f3.Folder, [v], ct, false).ConfigureAwait(false) is not null) dest.ChangedFolders.TryAdd(f3.Folder.Key, f3);
                    break;
                case FxPendingFolder fp: fp.Props.Add(v); break;
            }
        }
    }
}
