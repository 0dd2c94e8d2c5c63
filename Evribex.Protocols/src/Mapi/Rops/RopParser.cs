/*
 * Turns a buffer of concatenated MAPI remote operation (ROP) requests into typed request objects.
 * Parse walks the buffer and calls ParseOne once per ROP. ParseOne reads the op byte and the logon
 * id, then switches on the op byte and reads that op's fields in wire order through one shared
 * MapiReader. Object initializers are evaluated in textual order, so the order of the inline reads
 * defines the layout. A format error, an unrecognised op or the MaxRopsPerBuffer limit ends the
 * walk. Each returned request records its byte Offset and Length in the input.
 */
using System;
using System.Collections.Generic;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Mapi.Rops;

/// <summary>
/// Static and stateless: every call builds its own MapiReader over the caller's span, so no state
/// is kept between calls.
/// </summary>
public static class RopParser
{
    // Upper bound on the ROPs decoded from one buffer; decoding stops once it is reached.
    public const int MaxRopsPerBuffer = 1024;

    /// <summary>
    /// Decode every ROP in a request buffer.
    ///
    /// Decoding STOPS at the first ROP that fails to decode: its length is unknown,
    /// so everything after it could be mis-framed. That ROP is recorded as a
    /// RopUnknown spanning the rest of the buffer. Decoding also stops after any
    /// RopUnknown and once <see cref="MaxRopsPerBuffer"/> ROPs have been read.
    ///
    /// <paramref name="isPrivateLogon"/> tells whether a logon id belongs to a private
    /// mailbox logon, which decides the layout of RopWritePerUserInformation; when it
    /// is null the logon is taken as private.
    /// </summary>
    public static List<RopRequest> Parse(
        ReadOnlySpan<byte> rops, System.Func<byte, bool>? isPrivateLogon = null)
    {
        // Requests are added in the same order as they appear on the wire; the list is empty when
        // the input span is empty.
        var result = new List<RopRequest>();
        // One reader is shared by every ParseOne call, so each ROP starts exactly where the
        // previous one finished. Any byte a case fails to consume would shift every later ROP.
        var r = new MapiReader(rops);
        // When the limit is hit, any bytes left in the buffer are not decoded and no RopUnknown is
        // added for them. The caller sees only the first 1024 requests.
        while (!r.AtEnd && result.Count < MaxRopsPerBuffer)
        {
            // The start position is saved before ParseOne advances the reader, because both the
            // Offset recorded on success and the recovery path below need it.
            int startPos = r.Position;
            RopRequest req;
            // Only MapiFormatException is caught here; any other exception thrown while decoding
            // propagates out of Parse and discards the partial list.
            try { req = ParseOne(ref r, isPrivateLogon); }
            catch (MapiFormatException)
            {
                // Keep what can be identified (op, logon id, byte 2) and stop the buffer:
                // the layout of this op did not fit, so its end is unknown.
                byte op = rops[startPos];
                // These reads index the original span, not the reader, so they work whatever
                // position the failed decode reached. A field that is missing because the buffer
                // ends there becomes 0. For example, a one-byte tail gives a logon id of 0 and a
                // handle index of 0.
                byte logonId = rops.Length > startPos + 1 ? rops[startPos + 1] : (byte)0;
                // Byte 2 is kept as the input handle index because that is where most layouts in
                // ParseOne put it. For RopLogon, however, byte 2 is the output handle byte.
                byte inputIdx = rops.Length > startPos + 2 ? rops[startPos + 2] : (byte)0;
                // For example, in a 10-byte buffer where a 3-byte RopRelease is followed by a ROP
                // that fails to decode at position 3, the result is the release request (Offset 0,
                // Length 3) and a RopUnknown with Offset 3 and Length 7.
                result.Add(new RopUnknown
                {
                    RopId = op,
                    LogonId = logonId,
                    InputHandleIndex = inputIdx,
                    Offset = startPos,
                    Length = rops.Length - startPos,      // the rest of the buffer
                });
                break;
            }
            // On success, Offset and Length are set here instead of inside ParseOne, so every case
            // gets them the same way. Length is the number of bytes the reader advanced, e.g. 3
            // for RopRelease (op, logon id, handle).
            req.Offset = startPos;
            req.Length = r.Position - startPos;        // this ROP's own wire size,
            result.Add(req);                           // preserved for diagnostics
            // A RopUnknown produced by ParseOne's default branch has a Length of only the 2 or 3
            // bytes read, unlike the one built in the catch block, which spans the rest of the
            // buffer.
            if (req is RopUnknown) break;              // can't know where it ends
        }
        return result;
    }

    // --- helpers ----------------------------------------------------------

    private static string ReadString(ref MapiReader r, bool unicode)
        => unicode ? r.ReadUnicodeString() : r.ReadString8();

    /// <summary>
    /// Reads a u16 count followed by that many 32-bit property tags. The 4 passed to ReadCount16
    /// matches the wire size of one tag.
    /// </summary>
    private static uint[] ReadTags16(ref MapiReader r)
    {
        int n = r.ReadCount16(4);
        return r.ReadUInt32Array(n);
    }

    /// <summary>
    /// Reads a u16 count followed by that many 64-bit ids, one ReadUInt64 per element. The 8
    /// matches the size of one id. A count of 0 yields an empty array.
    /// </summary>
    private static ulong[] ReadIds16(ref MapiReader r)
    {
        int n = r.ReadCount16(8);
        var ids = new ulong[n];
        for (int i = 0; i < n; i++) ids[i] = r.ReadUInt64();
        return ids;
    }

    /// <summary>u16 size + that many bytes, parsed as a restriction (size 0 = none).</summary>
    private static Restriction? ReadRestrictionBlock(ref MapiReader r)
    {
        // The size check comes before any bytes are sliced, so an oversized RestrictionDataSize
        // raises MapiFormatException here and Parse turns the ROP into a RopUnknown.
        ushort size = r.ReadUInt16();
        if (size == 0) return null;
        if (size > r.Remaining) throw new MapiFormatException("RestrictionDataSize exceeds buffer");
        // The restriction is decoded from a reader bounded to exactly size bytes. The outer reader
        // therefore advances by the declared size, not by however many bytes Restriction.Parse
        // uses.
        var sub = new MapiReader(r.ReadBytes(size));
        return Restriction.Parse(ref sub, false, false);
    }

    /// <summary>One property name (0 numeric / 1 string). Used by
    /// RopGetPropertyIdsFromNames.</summary>
    public static PropertyName ReadPropertyName(ref MapiReader r)
    {
        // The kind byte and the GUID are always read, so even an unrecognised kind consumes 17
        // bytes. This is the minimum that the RopGetPropertyIdsFromNames caller passes to
        // ReadCount16.
        byte kind = r.ReadByte();
        var guid = r.ReadGuid();
        switch (kind)
        {
            // For a numeric name, the 32-bit id follows the GUID and the name string stays null.
            case 0x00: return new PropertyName(kind, guid, r.ReadUInt32(), null);
            case 0x01:
                // For a string name, a one-byte length gives the byte count of UTF-16LE text. For
                // example, a length of 10 holds five characters, and trailing NUL characters are
                // trimmed from the decoded string.
                int nameBytes = r.ReadByte();
                var raw = r.ReadBytes(nameBytes);
                string name = System.Text.Encoding.Unicode.GetString(raw).TrimEnd('\0');
                return new PropertyName(kind, guid, 0, name);
            // For a kind other than 0 or 1 nothing more is read, so any body such a name has on
            // the wire is left for the next field to read.
            default: return new PropertyName(kind, guid, 0, null);   // unknown kind: no body
        }
    }

    // --- the dispatcher ---------------------------------------------------

    private static RopRequest ParseOne(
        ref MapiReader r, System.Func<byte, bool>? isPrivateLogon)
    {
        // Every ROP begins with the op byte and the logon id. Each case below reads only what
        // follows them.
        byte rop = r.ReadByte();
        byte logonId = r.ReadByte();
        switch (rop)
        {
            // ---- Logon -----------------------------------------------------
            case 0xFE: // RopLogon
            {
                // On a logon request, the byte after the logon id is stored as both
                // InputHandleIndex and OutputHandleIndex, since the request carries only one
                // handle byte.
                byte output = r.ReadByte();
                byte logonFlags = r.ReadByte();
                uint openFlags = r.ReadUInt32();
                uint storeState = r.ReadUInt32();
                // A u16 size prefixes the ESSDN. With a size of 0 no bytes are read and Essdn
                // stays empty.
                ushort essdnSize = r.ReadUInt16();
                string essdn = "";
                if (essdnSize > 0)
                {
                    var raw = r.ReadBytes(essdnSize);
                    // The text is cut at the first NUL byte, and everything after it inside the
                    // declared size is consumed but dropped. For example, a size of 4 with bytes
                    // 'a','b','c',0 gives "abc".
                    int nul = raw.IndexOf((byte)0);
                    essdn = System.Text.Encoding.Latin1.GetString(nul >= 0 ? raw[..nul] : raw);
                }
                return new RopLogonRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = output, OutputHandleIndex = output,
                    LogonFlags = logonFlags, OpenFlags = openFlags,
                    StoreState = storeState, Essdn = essdn,
                };
            }

            // ---- Release (note: NO OutputHandleIndex on the wire) ----------
            case 0x01:
                // Only the handle byte is read, so a release ROP is 3 bytes long in total.
                return new RopReleaseRequest { RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte() };

            // ---- Open* ------------------------------------------------------
            case 0x02: // RopOpenFolder
                // Inline reads here and in the cases below run in initializer order. Reordering
                // the property assignments would change the layout being read.
                return new RopOpenFolderRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    FolderId = r.ReadUInt64(), OpenModeFlags = r.ReadByte(),
                };
            case 0x03: // RopOpenMessage
                return new RopOpenMessageRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    CodePageId = r.ReadUInt16(), FolderId = r.ReadUInt64(),
                    OpenModeFlags = r.ReadByte(), MessageId = r.ReadUInt64(),
                };
            // Five table-opening ops share one request type and one layout (input index, output
            // index, table flags). They differ only by the RopId kept on the request.
            case 0x05: // RopGetContentsTable
            case 0x04: // RopGetHierarchyTable
            case 0x21: // RopGetAttachmentTable
            case 0x3E: // RopGetPermissionsTable
            case 0x3F: // RopGetRulesTable
                // TableFlags is one byte here.
                return new RopGetTableRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    TableFlags = r.ReadByte(),
                };
            case 0x06: // RopCreateMessage
                // The last byte becomes a bool: any non-zero value means an associated message.
                return new RopCreateMessageRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    CodePageId = r.ReadUInt16(), FolderId = r.ReadUInt64(),
                    Associated = r.ReadByte() != 0,
                };

            // ---- Property reads --------------------------------------------
            case 0x07: // RopGetPropertiesSpecific
            {
                // Field order: handle, 16-bit property size limit, 16-bit Unicode flag, then the
                // tag list through ReadTags16.
                byte h = r.ReadByte();
                ushort size = r.ReadUInt16();
                // Any non-zero value of the 16-bit field counts as true, not just 1.
                bool unicode = r.ReadUInt16() != 0;   // want_unicode != 0 => Unicode
                return new RopGetPropertiesSpecificRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = h,
                    PropertySizeLimit = size, WantUnicode = unicode,
                    Tags = ReadTags16(ref r),
                };
            }
            case 0x08: // RopGetPropertiesAll
                // Same leading fields as RopGetPropertiesSpecific, but with no tag list after
                // them.
                return new RopGetPropertiesAllRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    PropertySizeLimit = r.ReadUInt16(), WantUnicode = r.ReadUInt16() != 0,
                };
            // Ops whose request is just the input handle index.
            case 0x09: // RopGetPropertiesList
            // For all of these ops nothing follows the handle byte, so each occupies exactly 3
            // bytes.
            case 0x16: // RopGetStatus
            case 0x17: // RopQueryPosition
            case 0x1B: // RopCreateBookmark
            case 0x37: // RopQueryColumnsAll
            case 0x38: // RopAbort
            case 0x49: // RopGetAddressTypes
            case 0x5D: // RopCommitStream
            case 0x5E: // RopGetStreamSize
            case 0x68: // RopGetReceiveFolderTable
            case 0x6D: // RopGetTransportFolder
            case 0x7B: // RopGetStoreState
            case 0x81: // RopResetTable
                return new RopSimpleRequest
                { RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte() };
            case 0x10: // RopReloadCachedInformation
            {
                // The two reserved bytes must still be consumed, or the next ROP would start two
                // bytes early.
                byte h = r.ReadByte();
                r.ReadUInt16();                // Reserved
                return new RopSimpleRequest { RopId = rop, LogonId = logonId, InputHandleIndex = h };
            }
            case 0x23: // RopCreateAttachment
                // A creating request carries only the input and output handle indexes;
                // RopCloneStream and RopSynchronizationGetTransferState reuse this type below.
                return new RopCreatingRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                };

            // ---- Property / tag writes --------------------------------------
            case 0x0A: // RopSetProperties
            // Both op codes share one layout; the RopId keeps them apart.
            case 0x79: // RopSetPropertiesNoReplicate
            {
                byte hSrv = r.ReadByte();
                // PropertyValueSize covers the count and all tagged values. Below 2 the buffer
                // cannot even hold the u16 count, and above Remaining it would run past the
                // buffer, so both are rejected as format errors.
                ushort propSize = r.ReadUInt16();
                if (propSize > r.Remaining || propSize < 2) throw new MapiFormatException("PropertyValueSize invalid");
                // Values are decoded from a reader bounded to propSize bytes, so a value cannot
                // read into the next ROP. The outer reader always advances exactly propSize bytes,
                // even if some of them are left unread.
                var sub = new MapiReader(r.ReadBytes(propSize));
                int count = sub.ReadCount16(4);
                var values = new List<PropValue>(count);
                for (int i = 0; i < count; i++)
                    values.Add(PropertyValueCodec.ReadTagged(ref sub, false));
                return new RopSetPropertiesRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = hSrv, Values = values };
            }
            case 0x0B: // RopDeleteProperties
            // Both op codes use the handle byte followed by a ReadTags16 tag list, stored as a
            // RopTagsRequest.
            case 0x7A: // RopDeletePropertiesNoReplicate
            {
                byte hSrv = r.ReadByte();
                return new RopTagsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = hSrv, Tags = ReadTags16(ref r) };
            }
            case 0x0C: // RopSaveChangesMessage
            {
                // On this op the response handle index comes before the input handle index, so the
                // two reads must stay in this order.
                byte outIdx = r.ReadByte();
                byte inIdx = r.ReadByte();
                byte flags = r.ReadByte();
                return new RopSaveChangesMessageRequest
                    { RopId = rop, LogonId = logonId,
                      ResponseHandleIndex = outIdx, InputHandleIndex = inIdx, SaveFlags = flags };
            }
            case 0x0D: // RopRemoveAllRecipients
            {
                byte h = r.ReadByte();
                // Four reserved bytes follow the handle. They are consumed and discarded, and the
                // result is a plain RopSimpleRequest.
                r.ReadUInt32();                // Reserved
                return new RopSimpleRequest { RopId = rop, LogonId = logonId, InputHandleIndex = h };
            }
            case 0x0E: // RopModifyRecipients
            {
                byte hSrv = r.ReadByte();
                // The column tags come first; each row then refers to those columns.
                var tags = ReadTags16(ref r);
                // Seven is passed as the per-row size: 4 for the row id, 1 for the recipient type
                // and 2 for the property size.
                int rowCount = r.ReadCount16(2 + 4 + 1);
                var rows = new List<(uint, byte, byte[])>(rowCount);
                for (int i = 0; i < rowCount; i++)
                {
                    // The row body is stored as raw bytes of the declared length and is not
                    // decoded here. A propSize of 0 gives an empty array.
                    uint rowId = r.ReadUInt32();
                    byte recipType = r.ReadByte();
                    ushort propSize = r.ReadUInt16();
                    rows.Add((rowId, recipType, r.ReadByteArray(propSize)));
                }
                return new RopModifyRecipientsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = hSrv, Columns = tags, Rows = rows };
            }
            case 0x0F: // RopReadRecipients
            {
                byte hSrv = r.ReadByte();
                // After the 32-bit row id come two reserved bytes, which are read and dropped so
                // the next ROP stays aligned.
                uint rowId = r.ReadUInt32();
                r.ReadUInt16();                // Reserved
                return new RopReadRecipientsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = hSrv, RowId = rowId };
            }

            // ---- SetMessageReadFlag ---------------------------------------
            case 0x11: // RopSetMessageReadFlag
            {
                // As with the save-changes ops, the response index precedes the input index. The
                // flags byte follows both.
                byte outIdx = r.ReadByte();
                byte inIdx = r.ReadByte();
                return new RopSetMessageReadFlagRequest
                    { RopId = rop, LogonId = logonId,
                      ResponseHandleIndex = outIdx, InputHandleIndex = inIdx,
                      ReadFlags = r.ReadByte() };
            }

            // ---- SetColumns / SortTable ------------------------------------
            case 0x12: // RopSetColumns
            {
                // The flags byte sits between the handle and the tag count, so the tag list is
                // read last.
                byte h = r.ReadByte();
                byte setColFlags = r.ReadByte();
                return new RopSetColumnsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Flags = setColFlags, Tags = ReadTags16(ref r) };
            }
            case 0x13: // RopSortTable
            {
                // The sort count is read before the categorized and expanded counts, but the sort
                // entries come only after all three counts.
                byte h = r.ReadByte();
                byte sortFlags = r.ReadByte();
                int order = r.ReadCount16(2 + 2 + 1);     // 5 = PropertyTag(4) + dir(1)
                ushort categorized = r.ReadUInt16();
                ushort expanded = r.ReadUInt16();
                var sorts = new List<SortOrder>(order);
                for (int i = 0; i < order; i++)
                {
                    // Each entry stores its property type before its id. PropType.Tag receives
                    // them in the order (id, type), and the one byte that follows gives the sort
                    // direction.
                    ushort pt = r.ReadUInt16();
                    ushort id = r.ReadUInt16();
                    sorts.Add(new SortOrder(PropType.Tag(id, pt), r.ReadByte()));
                }
                return new RopSortTableRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Flags = sortFlags, CategorizedCount = categorized,
                      ExpandedCount = expanded, Sorts = sorts };
            }
            case 0x14: // RopRestrict
            {
                byte h = r.ReadByte();
                byte restrictFlags = r.ReadByte();
                var restriction = ReadRestrictionBlock(ref r);
                return new RopRestrictRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Flags = restrictFlags, Restriction = restriction };
            }
            case 0x15: // RopQueryRows — RowCount is NOT capped
            {
                // The direction byte becomes a bool: any non-zero value means forward.
                byte h = r.ReadByte();
                byte queryFlags = r.ReadByte();
                bool forward = r.ReadByte() != 0;
                ushort rowCount = r.ReadUInt16();
                return new RopQueryRowsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Flags = queryFlags, Forward = forward, RowCount = rowCount };
            }
            case 0x18: // RopSeekRow
            {
                // The signed 32-bit offset is stored in RowCount, so negative values seek
                // backwards.
                byte h = r.ReadByte();
                byte origin = r.ReadByte();
                int offset = r.ReadInt32();
                bool moved = r.ReadByte() != 0;
                return new RopSeekRowRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Origin = origin, RowCount = offset, WantRowMovedCount = moved };
            }
            case 0x19: // RopSeekRowBookmark
            {
                // The bookmark has a u16 length prefix and is kept as raw bytes; the signed offset
                // and the moved flag follow it.
                byte inIdx = r.ReadByte();
                int bsize = r.ReadCount16(1);
                var bookmark = r.ReadByteArray(bsize);
                int offset = r.ReadInt32();
                bool moved = r.ReadByte() != 0;
                return new RopSeekRowBookmarkRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
                      Bookmark = bookmark, RowCount = offset, WantRowMovedCount = moved };
            }
            case 0x1A: // RopSeekRowFractional
                // Numerator and denominator are read as two unsigned 32-bit values, numerator
                // first; nothing here checks how they relate.
                return new RopSeekRowFractionalRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    Numerator = r.ReadUInt32(), Denominator = r.ReadUInt32(),
                };
            case 0x89: // RopFreeBookmark
            {
                // Only the handle and a length-prefixed bookmark are read, and the bookmark is
                // kept as opaque bytes.
                byte h = r.ReadByte();
                int bsize = r.ReadCount16(1);
                return new RopBookmarkRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Bookmark = r.ReadByteArray(bsize) };
            }
            case 0x4F: // RopFindRow
            {
                // Field order: handle, flags, size-prefixed restriction, origin byte, then a
                // length-prefixed bookmark. A restriction size of 0 leaves Restriction null.
                byte inIdx = r.ReadByte();
                byte findFlags = r.ReadByte();
                var r2 = ReadRestrictionBlock(ref r);
                byte origin = r.ReadByte();
                int bsize = r.ReadCount16(1);
                return new RopFindRowRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
                      Flags = findFlags, Restriction = r2,
                      Origin = origin, Bookmark = r.ReadByteArray(bsize) };
            }

            // ---- Folders ----------------------------------------------------
            case 0x1C: // RopCreateFolder
            {
                // The Unicode flag is read before both strings and decides how each string is
                // decoded. A reserved byte sits between the open-existing flag and the display
                // name.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                byte folderType = r.ReadByte();
                bool useUnicode = r.ReadByte() != 0;
                bool openExisting = r.ReadByte() != 0;
                r.ReadByte();                  // Reserved
                // The display name and the comment use the same encoding, chosen by the single
                // useUnicode byte.
                string folName = ReadString(ref r, useUnicode);
                string comment = ReadString(ref r, useUnicode);
                return new RopCreateFolderRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      FolderType = folderType, OpenExisting = openExisting,
                      DisplayName = folName, Comment = comment };
            }
            case 0x1D: // RopDeleteFolder
                // The flags byte comes before the 64-bit folder id.
                return new RopDeleteFolderRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    Flags = r.ReadByte(), FolderId = r.ReadUInt64(),
                };

            // ---- Message ids / receive folder ------------------------------
            case 0x1E: // RopDeleteMessages
            // The three ops share one layout: handle, async flag, one flag byte, then a counted
            // list of 64-bit message ids.
            case 0x66: // RopSetReadFlags
            case 0x91: // RopHardDeleteMessages
            {
                byte h = r.ReadByte();
                bool wantAsync = r.ReadByte() != 0;
                byte flag = r.ReadByte();
                return new RopMessageIdsRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = h,
                    WantAsynchronous = wantAsync, Flag = flag,
                    MessageIds = ReadIds16(ref r),
                };
            }
            case 0x22: // RopOpenAttachment
                // The flags byte sits between the two handle indexes and the 32-bit attachment id.
                return new RopOpenAttachmentRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    OutputHandleIndex = r.ReadByte(), Flags = r.ReadByte(),
                    AttachmentId = r.ReadUInt32(),
                };
            case 0x24: // RopDeleteAttachment
                // Only a handle and a 32-bit attachment id are read.
                return new RopAttachmentIdRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    AttachmentId = r.ReadUInt32(),
                };
            case 0x25: // RopSaveChangesAttachment
            {
                // Response index first, then input index, then the save flags, the same shape as
                // RopSaveChangesMessage.
                byte outIdx = r.ReadByte();
                byte inIdx = r.ReadByte();
                return new RopSaveChangesAttachmentRequest
                    { RopId = rop, LogonId = logonId,
                      ResponseHandleIndex = outIdx, InputHandleIndex = inIdx,
                      SaveFlags = r.ReadByte() };
            }
            case 0x27: // RopGetReceiveFolder
                // Only the handle and an 8-bit string are read, so FolderId stays at its default
                // on this request.
                return new RopReceiveFolderRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), MessageClass = r.ReadString8(),
                };
            case 0x26: // RopSetReceiveFolder
                // Shares RopReceiveFolderRequest with RopGetReceiveFolder, with the 64-bit folder
                // id read before the message class string.
                return new RopReceiveFolderRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), FolderId = r.ReadUInt64(),
                    MessageClass = r.ReadString8(),
                };

            // ---- Notifications ----------------------------------------------
            case 0x29: // RopRegisterNotification
            {
                // A reserved byte follows the notification mask and is read only so that the
                // whole-store flag is taken from the right position.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                byte notifMask = r.ReadByte();
                r.ReadByte();                  // Reserved
                bool wantWholeStore = r.ReadByte() != 0;
                ulong folderId = 0, messageId = 0;
                // The folder id and message id are present only when the whole-store flag is zero.
                // Otherwise both stay 0 and 16 fewer bytes are consumed.
                if (!wantWholeStore)
                {
                    folderId = r.ReadUInt64();
                    messageId = r.ReadUInt64();
                }
                return new RopRegisterNotificationRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      NotificationTypes = notifMask, WantWholeStore = wantWholeStore,
                      FolderId = folderId, MessageId = messageId };
            }

            // ---- Stream ops -------------------------------------------------
            case 0x2B: // RopOpenStream
                // Field order: input index, output index, 32-bit property tag, then the open mode
                // byte.
                return new RopOpenStreamRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    OutputHandleIndex = r.ReadByte(), Tag = r.ReadUInt32(),
                    OpenModeFlags = r.ReadByte(),
                };
            case 0x2C: // RopReadStream
            {
                byte h = r.ReadByte();
                ushort byteCount = r.ReadUInt16();
                // A byteCount other than 0xBABE is also the maximum. For example, 0x1000 gives a
                // maximum of 4096 and no extra bytes. When byteCount equals 0xBABE, a 32-bit
                // maximum follows and is read instead.
                uint maximum = byteCount == 0xBABE ? r.ReadUInt32() : byteCount;
                return new RopReadStreamRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      ByteCount = byteCount, MaximumByteCount = maximum };
            }
            case 0x2D:   // RopWriteStream
            // All three op codes are decoded the same way: handle, u16 length, data bytes.
            case 0x90:   // RopWriteAndCommitStream — same layout
            case 0xA3:   // RopWriteStreamExtended — same layout
            {
                byte h = r.ReadByte();
                int size = r.ReadCount16(1);
                return new RopWriteStreamRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Data = r.ReadByteArray(size) };
            }
            case 0x2E: // RopSeekStream
                // The origin byte precedes a signed 64-bit offset.
                return new RopSeekStreamRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    Origin = r.ReadByte(), Offset = r.ReadInt64(),
                };
            case 0x2F: // RopSetStreamSize
                // The new size is a single unsigned 64-bit value after the handle.
                return new RopSetStreamSizeRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    Size = r.ReadUInt64(),
                };
            case 0x3A: // RopCopyToStream
            {
                // The byte count is 64-bit here, wider than the u16 counts of the read and write
                // stream ops.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                ulong bytes = r.ReadUInt64();
                return new RopCopyToStreamRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
                      OutputHandleIndex = outIdx, ByteCount = bytes };
            }
            case 0x3B: // RopCloneStream
                // A clone carries only the two handle indexes, so it reuses the creating request
                // type.
                return new RopCreatingRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                };
            case 0x5B: // RopLockRegionStream
            case 0x5C: // RopUnlockRegionStream
                // Lock and unlock share one layout: 64-bit offset, 64-bit size, then 32-bit lock
                // flags.
                return new RopRegionStreamRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                      RegionOffset = r.ReadUInt64(), RegionSize = r.ReadUInt64(),
                      LockFlags = r.ReadUInt32() };

            // ---- Search folder criteria -------------------------------------
            case 0x30: // RopSetSearchCriteria
            {
                // Unlike RopRestrict, the restriction is kept here as the raw bytes of its
                // u16-length block and is not parsed. The folder id list and the 32-bit flags
                // follow it.
                byte h = r.ReadByte();
                int rsize = r.ReadCount16(1);
                var rdata = r.ReadByteArray(rsize);
                var folderIds = ReadIds16(ref r);
                uint searchFlags = r.ReadUInt32();
                return new RopSetSearchCriteriaRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      RestrictionData = rdata, FolderIds = folderIds,
                      SearchFlags = searchFlags };
            }
            case 0x31: // RopGetSearchCriteria
            {
                byte h = r.ReadByte();
                // Three one-byte flags follow the handle, each turned into a bool by testing for
                // non-zero.
                bool useUnicode = r.ReadByte() != 0;
                bool includeRestriction = r.ReadByte() != 0;
                bool includeFolders = r.ReadByte() != 0;
                return new RopGetSearchCriteriaRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      UseUnicode = useUnicode, IncludeRestriction = includeRestriction,
                      IncludeFolders = includeFolders };
            }

            // ---- Submit / move / copy / abort -------------------------------
            case 0x32: // RopSubmitMessage
            {
                // A single submit-flags byte follows the handle.
                byte h = r.ReadByte();
                byte submitFlags = r.ReadByte();
                return new RopSubmitMessageRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      SubmitFlags = submitFlags };
            }
            case 0x4A: // RopTransportSend
                // Nothing follows the handle byte, but the op still gets its own request type.
                return new RopTransportSendRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                };
            case 0x33: // RopMoveCopyMessages
            {
                // The counted id list sits between the handle indexes and the two trailing flag
                // bytes, so the async and copy flags must be read after ReadIds16.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                var ids = ReadIds16(ref r);
                bool wantAsync = r.ReadByte() != 0;
                bool wantCopy = r.ReadByte() != 0;
                return new RopMoveCopyMessagesRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      MessageIds = ids, WantAsynchronous = wantAsync, WantCopy = wantCopy };
            }
            case 0x34: // RopAbortSubmit
                return new RopAbortSubmitRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    FolderId = r.ReadUInt64(), MessageId = r.ReadUInt64(),
                };
            case 0x35: // RopMoveFolder
            case 0x36: // RopCopyFolder
            {
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                bool wantAsync = r.ReadByte() != 0;
                // The recursive byte is read only for 0x36. For 0x35 no byte is consumed and
                // WantRecursive is false, which makes a copy request one byte longer than a move
                // request.
                bool wantRecur = rop == 0x36 ? r.ReadByte() != 0 : false;   // MoveFolder has no flag
                bool useUnicode = r.ReadByte() != 0;
                ulong folderId = r.ReadUInt64();
                // The new name's encoding is chosen by the useUnicode byte, which comes before the
                // 64-bit folder id.
                string newName = ReadString(ref r, useUnicode);
                return new RopMoveFolderRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      Copy = rop == 0x36, WantAsynchronous = wantAsync,
                      WantRecursive = wantRecur, FolderId = folderId, NewName = newName };
            }
            case 0x39: // RopCopyTo
            {
                // The excluded tag list is read last, after the async, subobject and copy-flag
                // bytes.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                bool wantAsync = r.ReadByte() != 0;
                bool wantSub = r.ReadByte() != 0;
                byte copyFlags = r.ReadByte();
                var excl = ReadTags16(ref r);
                return new RopCopyToRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      WantAsynchronous = wantAsync, WantSubObjects = wantSub,
                      CopyFlags = copyFlags, ExcludedTags = excl };
            }
            case 0x67: // RopCopyProperties
            {
                // The tag list follows the copy-flags byte; these are the properties to copy.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                bool wantAsync = r.ReadByte() != 0;
                byte copyFlags = r.ReadByte();
                return new RopCopyPropertiesRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      WantAsynchronous = wantAsync, CopyFlags = copyFlags,
                      Tags = ReadTags16(ref r) };
            }

            // ---- Ids, long ids, names --------------------------------------
            case 0x42: // RopGetOwningServers
            // Both ops read a handle followed by one 64-bit folder id.
            case 0x45: // RopPublicFolderIsGhosted
                return new RopFolderIdRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    FolderId = r.ReadUInt64(),
                };
            case 0x43: // RopLongTermIdFromId
                // The 64-bit object id is the only field after the handle.
                return new RopObjectIdRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    ObjectId = r.ReadUInt64(),
                };
            case 0x44: // RopIdFromLongTermId
            // The long-term id is a fixed 24-byte block with no length prefix.
            case 0x61: // RopGetPerUserGuid — same {InputHandleIndex, LongTermId} layout
                return new RopLongTermIdRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    LongTermId = r.ReadByteArray(24),
                };
            case 0x60: // RopGetPerUserLongTermIds
                // The whole body after the handle is one 16-byte GUID.
                return new RopGuidRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    Guid = r.ReadGuid(),
                };
            case 0x56: // RopGetPropertyIdsFromNames
            {
                byte h = r.ReadByte();
                byte flags = r.ReadByte();
                // Each name is read by ReadPropertyName, so a string name consumes a length byte
                // plus its text on top of the 17-byte minimum.
                int count = r.ReadCount16(1 + 16);    // kind + guid at minimum
                var names = new List<PropertyName>(count);
                for (int i = 0; i < count; i++) names.Add(ReadPropertyName(ref r));
                return new RopGetPropertyIdsFromNamesRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Flags = flags, Names = names };
            }
            case 0x55: // RopGetNamesFromPropertyIds
            {
                byte h = r.ReadByte();
                // Each id is a 16-bit value, hence the per-element size of 2.
                int count = r.ReadCount16(2);
                var ids = new ushort[count];
                for (int i = 0; i < count; i++) ids[i] = r.ReadUInt16();
                return new RopGetNamesFromPropertyIdsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h, Ids = ids };
            }
            case 0x5F: // RopQueryNamedProperties
            {
                byte h = r.ReadByte();
                byte queryFlags = r.ReadByte();
                // The 16-byte GUID is read only when the flag byte is non-zero; otherwise Guid is
                // null and the ROP ends after the flag.
                bool hasGuid = r.ReadByte() != 0;
                return new RopQueryNamedPropertiesRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = h,
                    QueryFlags = queryFlags,
                    Guid = hasGuid ? r.ReadGuid() : null,
                };
            }

            // ---- Empty / options / misc -------------------------------------
            case 0x58:  // RopEmptyFolder
            // Both ops read the handle followed by two flag bytes: asynchronous first, then
            // delete-associated.
            case 0x92:  // RopHardDeleteMessagesAndSubfolders
                return new RopEmptyFolderRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    WantAsynchronous = r.ReadByte() != 0,
                    WantDeleteAssociated = r.ReadByte() != 0,
                };
            case 0x6F: // RopOptionsData
                // The address type is an 8-bit string, followed by one flag byte.
                return new RopOptionsDataRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    AddressType = r.ReadString8(), WantWin32 = r.ReadByte() != 0,
                };
            case 0x7F: // RopGetLocalReplicaIds
                // One 32-bit id count follows the handle.
                return new RopGetLocalReplicaIdsRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    IdCount = r.ReadUInt32(),
                };
            case 0x46: // RopOpenEmbeddedMessage
                // Unlike RopOpenMessage, no folder or message id is read: only the two handles,
                // the code page and the open mode.
                return new RopOpenEmbeddedMessageRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    OutputHandleIndex = r.ReadByte(), CodePageId = r.ReadUInt16(),
                    OpenModeFlags = r.ReadByte(),
                };
            case 0x1F: // RopGetMessageStatus
                // This op reuses RopSetMessageStatusRequest but reads only the message id, so
                // Status and Mask keep their defaults.
                return new RopSetMessageStatusRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    MessageId = r.ReadUInt64(),
                };
            case 0x20: // RopSetMessageStatus — status + mask follow
                return new RopSetMessageStatusRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    MessageId = r.ReadUInt64(),
                    Status = r.ReadUInt32(), Mask = r.ReadUInt32(),
                };
            case 0x59: // RopExpandRow
                // The 16-bit maximum row count comes before the 64-bit category id.
                return new RopExpandRowRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    MaxRowCount = r.ReadUInt16(), CategoryId = r.ReadUInt64(),
                };
            case 0x5A: // RopCollapseRow
                return new RopExpandRowRequest   // same request type, no MaxRowCount
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    CategoryId = r.ReadUInt64(),
                };
            case 0x6B: // RopGetCollapseState
                // A 64-bit row id and then a 32-bit instance number follow the handle.
                return new RopGetCollapseStateRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    RowId = r.ReadUInt64(), RowInstanceNumber = r.ReadUInt32(),
                };
            case 0x6C: // RopSetCollapseState
            {
                // The collapse state is stored in the Bookmark field of a RopBookmarkRequest, as a
                // u16-length-prefixed byte block.
                byte h = r.ReadByte();
                int size = r.ReadCount16(1);
                return new RopBookmarkRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Bookmark = r.ReadByteArray(size) };
            }
            case 0x40: // RopModifyPermissions
            case 0x41: // RopModifyRules
            {
                byte h = r.ReadByte();
                byte flag = r.ReadByte();
                // Each row's values are read straight from the main reader with no size prefix, so
                // the row length comes only from the values themselves.
                int count = r.ReadCount16(3);                 // each row: u8 flag + PropertyValue[]
                var rows = new List<RopRowData>(count);
                for (int i = 0; i < count; i++)
                {
                    byte f = r.ReadByte();
                    // The value count is per row; PropertyValueCodec decodes each tagged value in
                    // turn.
                    int valCount = r.ReadCount16(1);
                    var vals = new List<PropValue>(valCount);
                    for (int j = 0; j < valCount; j++) vals.Add(PropertyValueCodec.ReadTagged(ref r, false));
                    rows.Add(new RopRowData(f, vals));
                }
                return new RopModifyRowsRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      ModifyFlags = flag, Rows = rows };
            }
            case 0x47: // RopSetSpooler
            case 0x52: // RopGetValidAttachments
                // These two ops also carry only the handle byte and reuse RopSimpleRequest.
                return new RopSimpleRequest
                { RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte() };
            case 0x57: // RopUpdateDeferredActionMessages
            {
                // The two u16-length-prefixed entry ids are skipped, not kept. Only the handle
                // survives on the result.
                byte h = r.ReadByte();
                r.Skip(r.ReadCount16(1));      // ServerEntryId
                r.Skip(r.ReadCount16(1));      // ClientEntryId
                return new RopSimpleRequest { RopId = rop, LogonId = logonId, InputHandleIndex = h };
            }
            case 0x63: // RopReadPerUserInformation
            {
                // A reserved byte sits between the 24-byte long-term id and the 32-bit data
                // offset. The 16-bit maximum data size follows the offset.
                byte h = r.ReadByte();
                var folderLongTermId = r.ReadByteArray(24);
                r.ReadByte();                  // Reserved
                return new RopPerUserInformationRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      FolderLongTermId = folderLongTermId,
                      DataOffset = r.ReadUInt32(), MaxDataSize = r.ReadUInt16() };
            }
            case 0x64: // RopWritePerUserInformation
            {
                byte h = r.ReadByte();
                var folderLongTermId = r.ReadByteArray(24);
                // The finished flag precedes the data offset, and the u16-prefixed data block
                // comes after both.
                bool hasFinished = r.ReadByte() != 0;
                uint dataOffset = r.ReadUInt32();
                var data = r.ReadByteArray(r.ReadCount16(1));
                // The first chunk on a private logon carries a trailing 16-byte GUID.
                if (dataOffset == 0 && (isPrivateLogon?.Invoke(logonId) ?? true))
                    r.Skip(16);
                return new RopPerUserInformationRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      FolderLongTermId = folderLongTermId, HasFinished = hasFinished,
                      DataOffset = dataOffset, Data = data };
            }
            case 0x50: // RopProgress
                // One cancel byte follows the handle.
                return new RopProgressRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    WantCancel = r.ReadByte() != 0,
                };
            case 0x48: // RopSpoolerLockMessage
            {
                // The lock-state byte is consumed but not stored on the result.
                byte h = r.ReadByte();
                ulong mid = r.ReadUInt64();
                r.ReadByte();                  // LockState
                return new RopSpoolerMessageRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h, MessageId = mid };
            }
            case 0x51: // RopTransportNewMail
            {
                // The message class string and the 32-bit flags are read only to advance past
                // them. Just the message id and folder id are kept.
                byte h = r.ReadByte();
                ulong mid = r.ReadUInt64();
                ulong fid = r.ReadUInt64();
                r.ReadString8();               // MessageClass
                r.ReadUInt32();                // MessageFlags
                return new RopSpoolerMessageRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      MessageId = mid, FolderId = fid };
            }

            // ---- FastTransfer / synchronization -----------------------------
            case 0x70: // RopSynchronizationConfigure
            {
                // Field order: handles, sync type, send options, 16-bit flags, size-prefixed
                // restriction, 32-bit extra flags, and last the tag list.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                byte syncType = r.ReadByte();
                byte sendOptions = r.ReadByte();
                ushort syncFlags = r.ReadUInt16();
                var restriction = ReadRestrictionBlock(ref r);
                uint extraFlags = r.ReadUInt32();
                return new RopSynchronizationConfigureRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      SynchronizationType = syncType, SendOptions = sendOptions,
                      SynchronizationFlags = syncFlags, Restriction = restriction,
                      ExtraFlags = extraFlags, Tags = ReadTags16(ref r) };
            }
            case 0x4B: // RopFastTransferSourceCopyMessages
            {
                // The message id list is read first into a local. The copy-flags and send-options
                // bytes are read afterwards inside the initializer, so the wire order is kept.
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                var ids = ReadIds16(ref r);
                return new RopFastTransferSourceListRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      MessageIds = ids, CopyFlags = r.ReadByte(), SendOptions = r.ReadByte() };
            }
            case 0x4C: // RopFastTransferSourceCopyFolder
                // The folder variant has no id list, only the handles, copy flags and send
                // options.
                return new RopFastTransferSourceListRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    CopyFlags = r.ReadByte(), SendOptions = r.ReadByte(),
                };
            case 0x4D: // RopFastTransferSourceCopyTo
            case 0x69: // RopFastTransferSourceCopyProperties
            {
                byte inIdx = r.ReadByte();
                byte outIdx = r.ReadByte();
                byte level = r.ReadByte();
                // This one field has a different width for each op: 4 bytes for 0x4D and 1 byte
                // for 0x69. The later fields shift by three bytes between the two ops.
                uint copyFlags = rop == 0x4D ? r.ReadUInt32() : r.ReadByte();   // 32-bit for CopyTo, 8-bit here
                byte sendOptions = r.ReadByte();
                var tags = ReadTags16(ref r);
                return new RopFastTransferSourceCopyRequest
                    { RopId = rop, LogonId = logonId,
                      InputHandleIndex = inIdx, OutputHandleIndex = outIdx,
                      Level = level, CopyFlags = copyFlags,
                      SendOptions = sendOptions, Tags = tags };
            }
            case 0x4E: // RopFastTransferSourceGetBuffer
            {
                byte h = r.ReadByte();
                ushort bufSize = r.ReadUInt16();
                // This works like RopReadStream but the follow-up is 16-bit. For example, a buffer
                // size of 0x0800 is also the maximum, and 0xBABE causes the next u16 to be read as
                // the maximum.
                ushort maxBuf = bufSize == 0xBABE ? r.ReadUInt16() : bufSize;
                return new RopFastTransferSourceGetBufferRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      BufferSize = bufSize, MaximumBufferSize = maxBuf };
            }
            case 0x53: // RopFastTransferDestinationConfigure
                // Four single bytes follow the op header: input index, output index, source
                // operation, copy flags.
                return new RopFastTransferDestinationConfigureRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    SourceOperation = r.ReadByte(), CopyFlags = r.ReadByte(),
                };
            case 0x54: // RopFastTransferDestinationPutBuffer
            // Both op codes read a handle and a u16-length-prefixed data block.
            case 0x9D: // RopFastTransferDestinationPutBufferExtended — same layout
            {
                byte h = r.ReadByte();
                int size = r.ReadCount16(1);
                return new RopFastTransferDestinationPutBufferRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Data = r.ReadByteArray(size) };
            }
            case 0x75: // RopUploadStateStreamBegin
                // Two 32-bit values follow the handle: the state property tag, then the transfer
                // buffer size.
                return new RopUploadStateStreamBeginRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                    StateProperty = r.ReadUInt32(), TransferBufferSize = r.ReadUInt32(),
                };
            case 0x76: // RopUploadStateStreamContinue
            {
                byte h = r.ReadByte();
                // This length prefix is 32-bit, unlike the u16 prefixes of the other stream and
                // buffer ops.
                int size = r.ReadCount32(1);
                return new RopUploadStateStreamContinueRequest
                    { RopId = rop, LogonId = logonId, InputHandleIndex = h,
                      Data = r.ReadByteArray(size) };
            }
            case 0x77: // RopUploadStateStreamEnd
                // Ending the state stream carries only the handle byte.
                return new RopSimpleRequest
                {
                    RopId = rop, LogonId = logonId, InputHandleIndex = r.ReadByte(),
                };
            case 0x82: // RopSynchronizationGetTransferState
                // Only the two handle indexes are read, so the creating request type is reused.
                return new RopCreatingRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                };
            case 0x7E: // RopSynchronizationOpenCollector
                // A single contents-collector flag byte follows the two handles.
                return new RopOpenCollectorRequest
                {
                    RopId = rop, LogonId = logonId,
                    InputHandleIndex = r.ReadByte(), OutputHandleIndex = r.ReadByte(),
                    IsContentsCollector = r.ReadByte() != 0,
                };
            case 0x72: // RopImportMessageChange
    {
        // After the two handles and the import flag, a u16-counted list of tagged property values
        // follows, read directly from the main reader.
        byte inIdx = r.ReadByte();
        byte outIdx = r.ReadByte();
        byte importFlag = r.ReadByte();
        int count = r.ReadCount16(4);
        var values = new List<PropValue>(count);
        for (int i = 0; i < count; i++) values.Add(PropertyValueCodec.ReadTagged(ref r, false));
        return new RopImportMessageChangeRequest
        {
            RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
            OutputHandleIndex = outIdx, ImportFlag = importFlag, Values = values,
        };
    }
    case 0x73: // RopImportHierarchyChange
    {
        byte inIdx = r.ReadByte();
        // Two tagged-value lists come one after the other, each with its own u16 count. The first
        // goes to HierarchyValues and the second to Values.
        int c1 = r.ReadCount16(4);
        var v1 = new List<PropValue>(c1);
        for (int i = 0; i < c1; i++) v1.Add(PropertyValueCodec.ReadTagged(ref r, false));
        int c2 = r.ReadCount16(4);
        var v2 = new List<PropValue>(c2);
        for (int i = 0; i < c2; i++) v2.Add(PropertyValueCodec.ReadTagged(ref r, false));
        return new RopImportHierarchyChangeRequest
        {
            RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
            HierarchyValues = v1, Values = v2,
        };
    }
    case 0x74: // RopImportDeletes
    {
        byte inIdx = r.ReadByte();
        // A flags byte and then a u16-counted list of tagged values.
        byte flags = r.ReadByte();
        int count = r.ReadCount16(4);
        var values = new List<PropValue>(count);
        for (int i = 0; i < count; i++) values.Add(PropertyValueCodec.ReadTagged(ref r, false));
        return new RopImportDeletesRequest
        {
            RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
            Flags = flags, Values = values,
        };
    }
    case 0x80: // RopImportReadStateChanges
    {
        byte inIdx = r.ReadByte();
        // The state changes are parsed from a sub-reader bounded to the u16 size, so the loop
        // below stops exactly at the block's end. A size of 0 gives an empty list.
        int size = r.ReadCount16(1);
        var sub = new MapiReader(r.ReadBytes(size));
        var states = new List<(byte[], bool)>();
        while (!sub.AtEnd)
        {
            // Each entry is a u16-length message id followed by one read-state byte. An entry that
            // runs past the block raises an error from the sub-reader, and Parse then records the
            // ROP as unknown.
            int n = sub.ReadCount16(1);
            var mid = sub.ReadByteArray(n);
            states.Add((mid, sub.ReadByte() != 0));
        }
        return new RopImportReadStateChangesRequest
        {
            RopId = rop, LogonId = logonId, InputHandleIndex = inIdx, States = states,
        };
    }
    case 0x78: // RopImportMessageMove
    {
        // Five 32-bit-length-prefixed byte arrays follow, read in initializer order. Each count is
        // read just before the bytes it sizes.
        byte inIdx = r.ReadByte();
        return new RopImportMessageMoveRequest
        {
            RopId = rop, LogonId = logonId, InputHandleIndex = inIdx,
            SourceFolderId      = r.ReadByteArray(r.ReadCount32(1)),
            SourceMessageId     = r.ReadByteArray(r.ReadCount32(1)),
            PredecessorChangeList = r.ReadByteArray(r.ReadCount32(1)),
            DestinationMessageId = r.ReadByteArray(r.ReadCount32(1)),
            ChangeNumber        = r.ReadByteArray(r.ReadCount32(1)),
        };
        }
            case 0x93: // RopSetLocalReplicaMidsetDeleted
            {
                // The u16-length payload after the handle is skipped, not kept.
                byte h = r.ReadByte();
                int size = r.ReadCount16(1);
                r.Skip(size);
                return new RopSimpleRequest { RopId = rop, LogonId = logonId, InputHandleIndex = h };
            }

            // A RopUnknown from here makes Parse stop at once, so at most one such request ends
            // the list.
            default:
                {
                    // Unrecognised op: consume its input handle index if present.
                    // Parse stops after a RopUnknown, since its length is not known.
                    byte hSimple = r.AtEnd ? (byte)0 : r.ReadByte();
                    // The handle byte is read only if one remains. At the very end of the buffer
                    // it is 0 and the unknown ROP is just 2 bytes long.
                    return new RopUnknown { RopId = rop, LogonId = logonId, InputHandleIndex = hSimple };
                }
        }
    }
}
