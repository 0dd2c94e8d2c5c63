/*
 * Handles a SetProperties request by resolving the target object, dropping internal tags and
 * values of type 0x000A, and rejecting the request if any value is too large. The remaining values
 * are then applied according to the kind of object. A mailbox owner's logon writes them to the
 * "store" property bag and out-of-office settings. A folder with Admin rights is updated through
 * the mailbox, reloaded, and given an archive tag. Messages and attachments only change their
 * in-memory property bags and change markers.
 */
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Server.Mapi.Store;
using MapiStore = Evribex.Server.Mapi.Store;
using MimeKit;

namespace Evribex.Server.Mapi.Emsmdb;
public sealed partial class RopExecutor
{
    private async Task SetPropertiesAsync(Evribex.Protocols.Mapi.Rops.RopSetPropertiesRequest r, MapiWriter w, CancellationToken ct)
    {
        ServerObject o = Input(r);
        // Per-property content limit for SetProperties.
        var values = r.Values.Where(v => !IsInternalTag(v.Tag) && v.Type != 0x000A).ToList();
        // The size check finishes before any branch writes anything, so one value over 0x400000
        // (4,194,304) rejects the whole request with nothing applied.
        foreach (var v in values)
            if (ValueSize(v.Value) > 0x400000)
                throw new RopException(0x80040305u);
        switch (o)
        {
            // When a logon or folder fails its guard, it reaches the empty cases further down and
            // succeeds without writing anything.
            case LogonObject logon when logon.Mailbox.Access.IsOwner:
                await _mapi.SetPropertiesAsync(logon.Mailbox.Owner.Id, "store",
                    values.Select(v => PropertyBag.Encode(v)).ToList(), ct).ConfigureAwait(false);
                await ApplyStoreOutOfOfficeAsync(logon.Mailbox, values, ct).ConfigureAwait(false);
                break;
            case FolderObject fo when fo.Logon.Mailbox.Access.RightsOf(fo.Folder).HasFlag(SharePermissions.Admin):
                {
                    var folder = fo.Folder;
                    var oldCn = folder.ChangeNumber;
                    var cn = await fo.Logon.Mailbox.SetFolderPropertiesAsync(fo.Folder, values, ct, true).ConfigureAwait(false);
                    // The cache is invalidated before the reload so the lookup does not return the
                    // pre-write folder; if the reload yields null, fo.Folder keeps the old
                    // instance.
                    fo.Logon.Mailbox.Invalidate();
                    var refreshed = await fo.Logon.Mailbox.GetFolderByKeyAsync(fo.Folder.Key, ct).ConfigureAwait(false);
                    if (refreshed != null)
                        fo.Folder = await MaybePromoteToImapAsync(fo.Logon, refreshed, ct).ConfigureAwait(false);
                    // A missing property is detected by the zero Tag of the default value, and
                    // 0x3018 takes precedence over 0x301E.
                    var tagP = values.FirstOrDefault(v => v.Id == 0x3018);
                    if (tagP.Tag != 0)
                        await ApplyFolderArchiveTagAsync(fo, ArchiveTagOf(tagP.Value), ct).ConfigureAwait(false);
                    else
                    {
                        var rp = values.FirstOrDefault(v => v.Id == 0x301E);
                        // A positive minute count maps to an archive tag; zero or a negative value
                        // passes null.
                        if (rp.Tag != 0 && rp.Value is int rpMin)
                            await ApplyFolderArchiveTagAsync(fo, rpMin > 0
                                ? MapiRetentionTags.ArchiveTagFor(rpMin, false)
                                : (Guid?)null, ct).ConfigureAwait(false);
                    }
                    Note($"{fo.Folder.Key} set {string.Join(",", values.Select(v => v.Tag.ToString("X8")))} cn {oldCn}->{cn?.ToString() ?? "-"}{await PointerTraceAsync(fo.Logon.Mailbox, values, ct).ConfigureAwait(false)}");
                    break;
                }
            case MessageObject mo when mo.ReadWrite || mo.IsNew:
                await EnsureMessageContentAsync(mo, ct).ConfigureAwait(false);
                foreach (var v in values)
                {
                    mo.Props.Set(v.Tag, v.Value);
                    // Removing the id from DeletedIds means a property deleted earlier in the
                    // session and then set again counts as changed.
                    mo.ChangedIds.Add(v.Id);
                    mo.DeletedIds.Remove(v.Id);
                }
                break;
            case AttachmentObject ao:
                if (values.Any(v => v.Id == PropType.IdOf(0x37010102u)))
                    ao.DeferredContent = null;
                foreach (var v in values) ao.Props.Set(v.Tag, v.Value);
                ao.Dirty = true;
                break;
            // This case catches only messages that are neither read-write nor new.
            case MessageObject:
                throw new RopException(0x80070005u);
            case LogonObject:
            case FolderObject:
                break;
            default:
                throw new RopException(0x80040102u);
        }
        WriteHeader(w, r);
        // Failures are thrown as RopException, so the problem count is always zero.
        w.WriteUInt16(0); // ProblemCount
    }
}
