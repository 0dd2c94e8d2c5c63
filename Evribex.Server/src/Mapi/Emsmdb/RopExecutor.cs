/*
 * Runs a batch of parsed ROP requests for one EMSMDB session. It writes each response into one
 * shared MapiWriter and resolves request handle indexes through the session's server-object table.
 * ExecuteAsync refreshes stale folder lists, tags the thread with the session origin, and passes
 * each request through the access guard and dispatch. A failure is turned into a per-ROP error
 * response by truncating the output back to that ROP's start mark. If a response would overflow
 * the client's limit, the remaining requests go back under BufferTooSmall; otherwise queued
 * notifications fill the leftover room. The Fast Transfer methods build download streams from
 * folders or messages and apply uploaded stream buffers to destination objects.
 */
using System.Collections.Concurrent;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Ics;
using Evribex.Protocols.Mapi.Rops;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Server.Mapi.Store;
using Microsoft.Extensions.Logging;
namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>
/// Executes a request ROP buffer against the session's server-object table and the
/// mail store, returning the response buffer.
/// </summary>
public sealed partial class RopExecutor
{
    public List<byte> Unsupported { get; } = new();
    /// <summary>
    /// Holds one entry per executed ROP plus summary entries for releases, notifications and
    /// BufferTooSmall; it is only appended to here, so it grows across calls on the same instance.
    /// </summary>
    public List<string> Trace { get; } = new();

    public RopExecutor(EmsmdbSession session, MapiServices services, ILogger log)
    {
        _session = session; _services = services; _mail = services.Mail; _mapi = services.Mapi;
        _blobs = services.Blobs; _log = log;
    }

    /// <summary>
    /// Collects annotations for the ROP being run; _notes is reset before each non-release ROP and
    /// joined into that ROP's trace entry by TraceEntry.
    /// </summary>
    private void Note(string text) => (_notes ??= []).Add(text);

    // Re-enumerate folder lists when the world has changed since the last
    // request (tree mutations, or age as a backstop).
    private void RefreshStaleFolderLists()
    {
        var sequence = _session.ChangeSequence;
        // Refreshing is forced when ChangeSequence has moved since the last request; otherwise
        // RefreshIfStale goes by MaxFolderListAge alone.
        var force = sequence != _session.FolderListSequence;
        // Recording the sequence here means the next request forces a refresh only after another
        // change.
        _session.FolderListSequence = sequence;
        foreach (var handle in _session.Logons.Values)
            if (_session.Get<LogonObject>(handle) is { } logon)
                logon.Mailbox.RefreshIfStale(force, MaxFolderListAge);
    }

    public async Task<(byte[] RopOut, uint[] Handles)> ExecuteAsync(
        byte[] ropBytes, uint[] handles, int maxOut, CancellationToken ct)
    {
        // The client's handle array is used in place: SetOutput overwrites its slots and the same
        // array is returned.
        _handles = handles;
        // ROPs sent over MAPI/HTTP carry no client-info context header, so service
        // code past this scope has no client in hand; tag the calling thread with
        // the session origin so no store mutation inside it echoes this client.
        var priorOrigin = EventOrigin.Current;
        // The previous origin is saved and restored in the finally block, so the thread does not
        // keep this session's tag after the call.
        EventOrigin.Set(_session.OriginId);
        try
        {
        RefreshStaleFolderLists();
        // A maxOut of 20 becomes 64; anything above MaxOutput is cut down to MaxOutput.
        var limit = Math.Clamp(maxOut, 64, MaxOutput);
        // The parser gets IsPrivateLogon so it can pick the private or public request layout for
        // each logon id.
        var requests = RopParser.Parse(ropBytes, IsPrivateLogon);
        var output = new MapiWriter(1024);
        int released = 0;
        bool tooSmall = false;
        for (int i = 0; i < requests.Count; i++)
        {
            var req = requests[i];
            // Start of this ROP's response, used to roll back on error or overflow and to locate
            // the return value in TraceEntry.
            int mark = output.Length;
            if (req is RopReleaseRequest)
            {
                // Release writes no response; an out-of-range index is skipped but still counted.
                if (req.InputHandleIndex < _handles.Length) _session.Release(_handles[req.InputHandleIndex]);
                released++;
                continue;
            }
            _notes = null;
            try
            {
                // The mailbox access gate: clients enforce nothing themselves,
                // so denials must come from here.
                await GuardPublicAsync(req, ct);
                await DispatchAsync(req, output, ct);
            }
            catch (RopException ex)
            {
                // Discards any partial response written before the throw, so only the 6-byte error
                // response remains for this ROP.
                output.Truncate(mark);
                WriteError(output, req, ex.Code);
            }
            catch (MapiFormatException ex)
            {
                _log.LogInformation("MAPI ROP {Rop} format error for {User}: {Message}",
                    RopId.Name(req.RopId), _session.Principal.Name, ex.Message);
                output.Truncate(mark);
                WriteError(output, req, MapiError.InvalidParam);
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("Too many open objects", StringComparison.Ordinal))
            {
                output.Truncate(mark);
                // The session's open-object limit gets its own error code instead of CallFailed.
                WriteError(output, req, 0x00000477u);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "MAPI ROP 0x{Rop:X2} failed for {User}", req.RopId, _session.Principal.Name);
                output.Truncate(mark);
                WriteError(output, req, MapiError.CallFailed);
            }
            // Two bytes plus four per handle are counted on top of the ROP output; with a limit of
            // 1000 and 10 handles, the output may reach 958 bytes.
            if (output.Length + 2 + (_handles.Length * 4) > limit)
            {
                // Response would exceed the client's buffer: drop this ROP's
                // response and hand back the unexecuted requests as BufferTooSmall.
                output.Truncate(mark);
                // The slice runs from this ROP's offset to the end of the input, so it covers this
                // request and every later one, releases included; earlier ROPs have already run.
                var raw = ropBytes.AsSpan(req.Offset);
                output.WriteByte(RopId.BufferTooSmall);
                output.WriteUInt16((ushort)Math.Min((int)ushort.MaxValue, MaxOutput));
                output.WriteBytes(raw);
                Trace.Add($"BufferTooSmall(at {RopId.Name(req.RopId)}, limit {limit})");
                tooSmall = true;
                break;
            }
            Trace.Add(TraceEntry(req, output, mark));
        }
        if (released > 0) Trace.Add($"Release x{released}");
        if (!tooSmall)
        {
            // Queued notifications ride on every response buffer that has room;
            // an empty buffer always takes some.
            await QueueTableNotificationsAsync(ct);
            // An empty response always takes notifications, even when the room computed below is
            // not positive.
            bool force = output.Length == 0;
            int room = limit - output.Length - 2 - (_handles.Length * 4);
            // Math.Max keeps a negative room from reaching TakeNotifications when force is the
            // only reason to take notifications.
            var notifications = room > 0 | force
                ? _session.TakeNotifications(Math.Max(0, room), force)
                : [];
            foreach (var data in notifications) output.WriteBytes(data);
            if (notifications.Count > 0) Trace.Add($"Notify x{notifications.Count}");
        }
        // If changes remain queued (data too big for this buffer, or a burst was
        // split), don't hang the client's notification wait until its long idle
        // poll - flag the session so the transport nudges it promptly.
        if (_session.HasPendingWork) _session.EventPending = true;
        return (output.ToArray(), _handles);
        }
        finally { EventOrigin.Set(priorOrigin); }
    }

    /// <summary>
    /// An unknown logon id, or a handle that no longer resolves to a logon, counts as private.
    /// </summary>
    private bool IsPrivateLogon(byte logonId)
    {
        if (_session.Logons.TryGetValue(logonId, out var handle)
            && _session.Get<LogonObject>(handle) is { } logon)
            return (logon.LogonFlags & LogonFlags.Private) != 0;
        return true;
    }

    private string TraceEntry(RopRequest req, MapiWriter output, int mark)
    {
        // Reads the little-endian 32-bit return value that follows the RopId and ResponseIndex
        // bytes written by WriteHeader and WriteError; a response shorter than 6 bytes counts as
        // success.
        uint error = output.Length >= mark + 6
            ? (uint)output.ByteAt(mark + 2) | (uint)(output.ByteAt(mark + 3) << 8) | (uint)(output.ByteAt(mark + 4) << 16) | (uint)(output.ByteAt(mark + 5) << 24)
            : 0;
        var rop = RopId.Name(req.RopId);
        if (error != 0) rop += $"=0x{error:X8}";
        return _notes is { Count: > 0 } ? $"{rop}({string.Join(" ", _notes)})" : rop;
    }

    /// <summary>
    /// Starts empty, so ObjectAt throws NullObject if it runs before ExecuteAsync has set the
    /// array.
    /// </summary>
    private uint[] _handles = [];

    /// <summary>
    /// Writes the same 6-byte layout as WriteHeader, with the error code in the return-value field
    /// that TraceEntry reads back.
    /// </summary>
    private static void WriteError(MapiWriter w, RopRequest req, uint code)
    {
        w.WriteByte(req.RopId);
        w.WriteByte(req.ResponseIndex);
        w.WriteUInt32(code);
    }

    private static void WriteHeader(MapiWriter w, RopRequest req)
    {
        w.WriteByte(req.RopId);
        w.WriteByte(req.ResponseIndex);
        w.WriteUInt32(0);
    }

    private ServerObject Input(RopRequest req) => ObjectAt(req.InputHandleIndex);

    /// <summary>
    /// Both an index past the array and a handle the session no longer knows give NullObject.
    /// </summary>
    private ServerObject ObjectAt(byte index)
    {
        if (index >= _handles.Length) throw new RopException(MapiError.NullObject);
        return _session.Get(_handles[index]) ?? throw new RopException(MapiError.NullObject);
    }

    /// <summary>
    /// An object of the wrong kind gives NotSupported rather than NullObject.
    /// </summary>
    private T Input<T>(RopRequest req) where T : ServerObject =>
        Input(req) as T ?? throw new RopException(MapiError.NotSupported);

    private void SetOutput(RopRequest req, ServerObject obj, ServerObject? parent = null)
    {
        if (req.OutputHandleIndex >= _handles.Length) throw new RopException(MapiError.InvalidParam);
        var old = _handles[req.OutputHandleIndex];
        // The object previously in the output slot is released unless the slot holds
        // uint.MaxValue, the object is already gone, or it is a logon.
        if (old != uint.MaxValue && _session.Get(old) is not null and not LogonObject) _session.Release(old);
        // The new object is registered with the given parent and its handle replaces the slot for
        // the client.
        _handles[req.OutputHandleIndex] = _session.Add(obj, parent);
    }

    // ---- Fast Transfer (bulk initial download) --------------------

    private async Task FastTransferSourceListAsync(RopFastTransferSourceListRequest r, MapiWriter w, CancellationToken ct)
    {
        var fo = Input<FolderObject>(r);
        var logon = fo.Logon;
        // Read rights on the source folder are needed for either kind of copy.
        Require(logon.Mailbox, fo.Folder, SharePermissions.Read);
        var namedMap = await NamedMapAsync(logon.Mailbox, ct);
        Func<ushort, FxNamedProperty?> namedOf = id => namedMap.GetValueOrDefault(id);

        var stream = new FxStream();
        if (r.RopId == RopId.FastTransferSourceCopyMessages)
        {
            // At most 10,000 messages are streamed; any message that fails to load with a
            // RopException is skipped without an error.
            foreach (var id in r.MessageIds.Take(10_000))
            {
                MessageObject msg;
                try
                {
                    msg = await LoadMessageAsync(logon, fo.Folder, id, false, ct);
                    await EnsureMessageContentAsync(msg, ct);
                }
                catch (RopException)
                {
                    continue;
                }
                WriteFxMessage(stream, msg, namedOf);
            }
            // The note reports the requested message count, not the number actually written.
            Note($"messages {r.MessageIds.Length} {stream.Length} B");
        }
        else
        {
            stream.Marker(0x40090003u);            // StartTopFld
            // CopyFlags bit 0x10 selects recursion into subfolders.
            await WriteFxFolderAsync(stream, logon, fo.Folder, namedOf,
                subfolders: (r.CopyFlags & 0x10) != 0, depth: 0, ct);
            stream.Marker(0x400B0003u);            // EndFolder
            Note($"folder {stream.Length} B");
        }

        // The finished stream is held by a FastTransferObject that is registered under the source
        // folder; the response itself is only the header.
        SetOutput(r, new FastTransferObject { Logon = logon, Stream = stream }, fo);
        WriteHeader(w, r);
    }

    // One message in a Fast Transfer stream, between its start and end markers
    // (StartFAIMsg for associated messages, StartMessage otherwise).
    private static void WriteFxMessage(FxStream s, MessageObject msg, Func<ushort, FxNamedProperty?> named)
    {
        s.Marker(msg.Associated ? 0x40100003u : 0x400C0003u);
        // The predicate keeps every property of the message.
        WriteMessageContent(s, msg, named, _ => true, false, true);
        s.Marker(0x400D0003u); // EndMessage
    }

    private async Task WriteFxFolderAsync(FxStream s, LogonObject logon, MapiFolder folder,
        Func<ushort, FxNamedProperty?> named, bool subfolders, int depth, CancellationToken ct)
    {
        var mailbox = logon.Mailbox;
        var props = await mailbox.GetFolderPropertiesAsync(folder, ct);
        var excluded = FxExcludedFolderIds;
        foreach (var prop in props.All)
        {
            // Tags in the excluded set are dropped, except the display name.
            if (excluded.Contains(prop.Id) && prop.Id != 0x3001) continue; // PidTagDisplayName always goes
            // Internal tags and error-typed values are never put in the stream.
            if (IsInternalTag(prop.Tag) || prop.Type == 0x000A) continue;   // PtypErrorCode
            s.Property(Unicodify(prop), named);
        }
        // MetaTagFXDelProp names the container each block of messages goes to:
        // PidTagContainerContents for normal messages, then
        // PidTagFolderAssociatedContents for associated ones.
        foreach (bool fai in new[] { false, true })
        {
            s.Property(new PropValue(0x40160003u, fai ? 0x3610000D : 0x360F000D), null);
            var keys = await ItemKeysAsync(mailbox, folder, ct);
            foreach (var key in keys)
            {
                // Each key is mapped to a global counter, which becomes the message id through
                // MakeId with 1.
                var ids = await _mapi.GetOrAssignGlobCntsAsync(mailbox.Owner.Id, [key], ct);
                var gc = ids[key];
                MessageObject msg;
                // An item that fails to load is left out of the stream without an error.
                try { msg = await LoadMessageAsync(logon, folder, MapiIds.MakeId(gc, 1), false, ct); await EnsureMessageContentAsync(msg, ct); }
                catch (RopException) { continue; }
                if (msg.Associated != fai) continue;
                WriteFxMessage(s, msg, named);
            }
        }
        // Recursion stops at depth 33: a folder at that depth is written with its messages, but
        // not its subfolders.
        if (!subfolders || depth > 32) return;
        var children = await mailbox.GetChildrenAsync(folder, ct);
        foreach (var child in children)
        {
            // Subfolders the user has no rights on are left out of the copy.
            if (mailbox.Access.RightsOf(child) == SharePermissions.None) continue;
            s.Property(new PropValue(0x40160003u, 0x360E000D), null); // PidTagContainerHierarchy
            s.Marker(0x400A0003u); // StartSubFld
            await WriteFxFolderAsync(s, logon, child, named, subfolders: true, depth + 1, ct);
            s.Marker(0x400B0003u); // EndFolder
        }
    }

    private void FastTransferDestinationConfigure(RopFastTransferDestinationConfigureRequest r, MapiWriter w)
    {
        var obj = Input(r);
        // Operations 1 and 2 accept a message, attachment or folder; operations 3 and 4 accept
        // only a folder; anything else gives InvalidParam.
        if (!((r.SourceOperation is 0x01 or 0x02 && obj is MessageObject or AttachmentObject or FolderObject)
            || (r.SourceOperation is 0x03 or 0x04 && obj is FolderObject)))
            throw new RopException(MapiError.InvalidParam);
        // An existing message opened without write access cannot be a destination.
        if (obj is MessageObject { IsNew: false, ReadWrite: false }) throw new RopException(MapiError.AccessDenied);
        // Operation 4 needs DeleteOwn on the target folder; every other operation needs
        // CreateItems.
        if (obj is FolderObject tf) Require(tf.Logon.Mailbox, tf.Folder, r.SourceOperation == 0x04 ? SharePermissions.DeleteOwn : SharePermissions.CreateItems);

        var dest = new FxDestinationObject { Logon = LogonOf(obj), Target = obj, Operation = r.SourceOperation };
        // For operations 1 and 2 the target starts on the stack, so stream content nests into it;
        // operations 3 and 4 start with an empty stack.
        if (r.SourceOperation is 0x01 or 0x02) dest.Stack.Add(obj);
        SetOutput(r, dest, obj);
        WriteHeader(w, r);
        Note($"op {r.SourceOperation} on {obj.GetType().Name.Replace("Object", "")}");
    }

    private async Task FastTransferDestinationPutBufferAsync(RopFastTransferDestinationPutBufferRequest r,
        MapiWriter w, CancellationToken ct)
    {
        var dest = Input<FxDestinationObject>(r);
        try
        {
            // Reader.Append returns the elements completed so far; bytes of an unfinished element
            // stay in the reader for the next PutBuffer.
            foreach (var e in dest.Reader.Append(r.Data)) await SaveSettingAsync(dest, e, ct);
        }
        finally
        {
            // Once per buffer, not per message.
            foreach (var (key, folder) in dest.ChangedFolders.ToList())
            {
                try
                {
                    // CancellationToken.None lets this bookkeeping finish even when the request is
                    // cancelled, and the finally block covers buffers whose saving threw.
                    await folder.Logon.Mailbox.MarkFolderChangedAsync(folder.Folder, CancellationToken.None);
                    dest.ChangedFolders.Remove(key);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "MAPI folder change number for {Folder} not assigned after a FastTransfer buffer", key);
                }
            }
        }

        WriteHeader(w, r);
        // The status is 3 only when the stack is empty and the reader holds no leftover bytes.
        w.WriteUInt16(dest.Stack.Count == 0 && dest.Reader.IsEmpty ? (ushort)3 : (ushort)1); // status: 3 = done, 1 = partial
        // Completed is capped at 65535 and written twice.
        w.WriteUInt16((ushort)Math.Min(dest.Completed, 0xFFFF));
        w.WriteUInt16((ushort)Math.Min(dest.Completed, 0xFFFF));
        w.WriteByte(0); // reserved
        // The extended form reports the consumed byte count as 32 bits, the plain form as 16 bits.
        if (r.RopId == RopId.FastTransferDestinationPutBufferExtended) w.WriteUInt32((uint)r.Data.Length);
        else w.WriteUInt16((ushort)r.Data.Length);
        Note($"{r.Data.Length} B depth {dest.Stack.Count} done {dest.Completed}");
    }

    // Named properties (0x8000+) are mapped from the stream's property name to
    // this mailbox's ID; everything else keeps its tag as-is.
    private async Task<PropValue?> FxValueForAsync(MapiMailbox mailbox, FxElement e, CancellationToken ct)
    {
        // An id of 0x3001 is returned unchanged; an id of 0x8005 is looked up by its stream name
        // and, if found, given the stream's type under this mailbox's id.
        if (e.Value.Id < 0x8000) return e.Value;
        // A named property without a name, or one whose name resolves to no id, yields null.
        if (e.Named is not { } name) return null;
        var id = await _mapi.GetNamedPropertyIdAsync(mailbox.Owner.Id, name.PropertySet, name.Lid, name.Name, true, ct);
        return id is { } local ? new PropValue(PropType.Tag(local, e.Value.Type), e.Value.Value) : null;
    }

    // Where incoming stream content goes: the innermost folder on the stack
    // (a pending folder is created first), else the target folder.
    private async Task<MapiFolder?> FxCurrentFolderAsync(FxDestinationObject dest, CancellationToken ct)
    {
        // Walks from the innermost entry, skipping messages and attachments; a pending folder is
        // created when it is reached.
        for (int i = dest.Stack.Count - 1; i >= 0; i--)
        {
            switch (dest.Stack[i])
            {
                case FxPendingFolder pf:
                    return await CreateFolderFromPendingAsync(dest, pf, ct);
                case FolderObject fo:
                    return fo.Folder;
            }
        }
        // With no folder on the stack, content goes to the target if it is a folder, and null is
        // returned otherwise.
        return dest.Target is FolderObject tf ? tf.Folder : null;
    }
}
