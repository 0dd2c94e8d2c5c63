/*
 * Answers address-book (NSPI) requests from the session's in-memory directory by reading each
 * request body with a MapiReader and building the reply with a MapiWriter. Handle picks the
 * request type; most branches read the request fields in wire order, skip the trailing auxiliary
 * block, then write Head, a branch-specific body and Tail. Property values come from GetProperty,
 * so row writing, filter evaluation and property lists all see the same values. Table position
 * lives in the caller's NspiStat: Position reads it and SetPosition writes it back, which is how
 * QueryRows paging moves forward between calls. GetMatches filters go through ReadMatchesTail,
 * which tries several restriction encodings until one consumes the whole tail.
 */
using System;
using System.Linq;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using static Evribex.Protocols.Mapi.Wire.PropType;
using Restriction = Evribex.Protocols.Mapi.Wire.Restriction;
using Guid = System.Guid;

namespace Evribex.Server.Mapi.Nspi
{
    // Address-book requests answered from the session's in-memory directory.

    // Resolution: Resolved, Ambiguous or Not found, per name. 
    // Paging: CurrentRec + NumPos + Delta. 


    public static class NspiProcessor
    {
        /// <summary>
        /// Columns used when RESOLVENAMES, QUERYROWS or a GetMatches tail omits its column list;
        /// the string columns are retyped with type 30 through WithType rather than kept as
        /// declared.
        /// </summary>
        static readonly uint[] DefaultColumns = {
            PrEmsAbContainerId, 0x0FFE_0003, 0x3900_0003,
            WithType(0x3001_001F, 30), WithType(PrOfficeTelephone, 30),
            WithType(PrCompany, 30), WithType(PrOfficeLocation, 30),
        };

        // Every property on a person, sent by default.
        static readonly uint[] AllTags =
        {
            0x3001_001F, 0x3003_001F, 0x3002_001F, 0x39FE_001F, 0x3A00_001F,
            0x0FFE_0003, 0x3900_0003, 0x3905_0003, 0x0FFF_0102,
            0x0FF9_0102, 0x300B_0102, 0x0FF6_0102, 0x800F_101F,
            0x8006_001E, 0x3A17_001F, 0x3A18_001F, 0x3A08_001F,
            0x3A16_001F, 0x3A20_001F, 0x8C6D_0102, 0x3902_0102, 0x39FF_001F,
            PrEmsAbContainerId,
        };

        // Restriction encodings tried in order when reading a GetMatches filter.
        static readonly (string Name, bool Wide, RestrictionValueForm Form)[] FilterEncodings =
        {
            ("cdata32", true, RestrictionValueForm.Plain),
            ("ab32", true, RestrictionValueForm.AddressBook),
            ("cdata32b16", true, RestrictionValueForm.ShortBinary),
            ("cdata16", false, RestrictionValueForm.Plain),
            ("ab16", false, RestrictionValueForm.AddressBook),
        };

        /// <summary>
        /// Result code written by GETPROPS when an explicitly requested column had no value and was
        /// sent back as an error entry.
        /// </summary>
        public const uint ErrorsReturned = 0x0004_0380;

        /// <summary>
        /// Only the property ID of PrAnr is compared in Evaluate, so this tag and PrAnrA are
        /// treated the same there.
        /// </summary>
        public const uint PrAnr = 0x360C_001F;
        public const uint PrAnrA = 0x360C_001E;
        public const uint PrContainerFlags = 0x3600_0003;
        public const uint PrEmsAbContainerId = 0xFFFD_0003;
        public const uint PrDisplayTypeEx = 0x3905_0003;
        public const uint PrOfficeTelephone = 0x3A08_001F;
        public const uint PrOfficeLocation = 0x3A19_001F;
        public const uint PrCompany = 0x3A16_001F;

        /// <summary>
        /// Sent by GETMATCHES when no entry in FilterEncodings yields a complete, readable tail.
        /// </summary>
        const uint TooComplex = 0x8004_0117;

        /// <summary>
        /// Maps the entry's Type string to the number used in entry IDs and display-type
        /// properties; any type not listed, including an unrecognised one, maps to 0.
        /// </summary>
        static uint DisplayTypeOf(NspiEntry e) => e.Type switch
        {
            "list" => 1u, "room" => 7, "equipment" => 8, _ => 0u,
        };

        /// <summary>
        /// Builds one property for an entry, or null when the property ID has no case below, so
        /// callers can tell an absent property from an empty one.
        /// </summary>
        public static PropValue? GetProperty(NspiSession s, NspiEntry e, uint tag, bool ephemeral)
        {
            // Only the ID half of the tag selects the value; the type the caller asked for is
            // ignored here.
            var id = PropType.IdOf(tag);
            // Several IDs share a source: both display-name IDs return DisplayName, and three
            // entry-ID IDs return the same address-book entry ID unless the ephemeral form is
            // asked for.
            object? v = id switch
            {
                0x3001 => e.DisplayName,
                0x3A20 => e.DisplayName,
                0x39FF => e.Email[..e.Email.IndexOf('@')],
                0x3003 => e.Dn,
                0x3002 => "EX",
                0x39FE => e.Email,
                0x3A00 => e.Email[..e.Email.IndexOf('@')],
                0x0FFE => e.Type == "list" ? 8 : 6,
                0x3900 => (int)DisplayTypeOf(e),
                0x3905 => (int)DisplayTypeOf(e),
                0x0FFF => ephemeral ? EphemeralEntryId(s, e)
                                    : MapiIds.AddressBookEntryId(e.Dn, DisplayTypeOf(e)),
                0x0FF9 => MapiIds.AddressBookEntryId(e.Dn, DisplayTypeOf(e)),
                0x3902 => MapiIds.AddressBookEntryId(e.Dn, DisplayTypeOf(e)),
                0x300B => MapiIds.SearchKey("EX", e.Dn),
                0x0FF6 => BitConverter.GetBytes(e.Mid),
                0x800F => e.ProxyAddresses.ToArray(),
                0x8006 => e.HomeMdb,
                0x3A17 => e.Title, 0x3A18 => e.Department,
                0x3A08 => e.Phone, 0x3A16 => e.Company,
                0x8C6D => e.PrincipalId.ToByteArray(),
                0xFFFD => 0,
                _ => null,
            };

            // The returned tag is rebuilt from the ID and the value's own CLR type: string becomes
            // Unicode, string[] MvUnicode, byte[] Binary and anything else Int32. For example a
            // request for 0x3001_001E comes back tagged 0x3001_001F with the display name.
            return v is null ? null : new PropValue(PropType.Tag(id, v is string ? PropType.Unicode
                       : v is string[] ? PropType.MvUnicode : v is byte[] ? PropType.Binary : PropType.Int32), v);
        }

        /// <summary>
        /// Builds the short-lived entry ID that identifies an entry by MID within this server
        /// rather than by DN.
        /// </summary>
        public static byte[] EphemeralEntryId(NspiSession s, NspiEntry e)
        {
            var w = new MapiWriter(32);
            // Four header bytes: 0x87 followed by three zero bytes.
            w.WriteByte(0x87); w.WriteByte(0); w.WriteByte(0); w.WriteByte(0);
            // After the header come the 16-byte server GUID, a fixed 1, the display type and the
            // MID, which makes 32 bytes in all and matches the writer's starting capacity.
            w.WriteGuid(s.ServerGuid); w.WriteUInt32(1); w.WriteUInt32(DisplayTypeOf(e)); w.WriteUInt32(e.Mid);
            return w.ToArray();
        }

        /// <summary>
        /// Produces one value per column in column order, keeping nulls so each row stays aligned
        /// with the tag array written before it.
        /// </summary>
        static PropValue?[] Values(NspiSession s, NspiEntry e, System.Collections.Generic.IReadOnlyList<uint> cols, bool ephemeral) =>
            cols.Select(c => GetProperty(s, e, c, ephemeral)).ToArray();

        static uint[] WithStringType(System.Collections.Generic.IReadOnlyList<uint> cols, bool unicode) =>
            cols.Select(c => PropType.Of(c) == 0 ? c : c).ToArray();

        /// <summary>
        /// Every request body ends in an auxiliary block; skipping it leaves the reader at the end
        /// of the body.
        /// </summary>
        static void SkipAux(ref MapiReader r) => EmsmdbMessages.SkipAux(ref r);

        /// <summary>
        /// An optional stat is preceded by a one-byte presence flag; zero means absent, and callers
        /// then substitute a fresh NspiStat.
        /// </summary>
        static NspiStat? ReadOptionalStat(ref MapiReader r) =>
            r.ReadByte() == 0 ? null : NspiStat.Read(ref r);

        /// <summary>
        /// Every reply starts with a zero word followed by the result code; Handle writes this
        /// before any branch-specific fields.
        /// </summary>
        static void Head(MapiWriter w, uint error)
        {
            w.WriteUInt32(0);
            w.WriteUInt32(error);
        }

        /// <summary>
        /// Closes every reply that reaches the end of Handle with a trailing zero word.
        /// </summary>
        static void Tail(MapiWriter w) => w.WriteUInt32(0);

        /// <summary>
        /// Turns a stat into a table index: the start or end marker, the index of the entry named
        /// by CurrentRec, or NumPos when the MID is unknown, then applies Delta.
        /// </summary>
        static int Position(NspiSession s, NspiStat stat)
        {
            // NumPos is capped at the entry count so an out-of-range position falls back to the
            // end rather than past it.
            var at = stat.CurrentRec switch
            {
                0 => 0, // beginning of table
                2 => s.Entries.Count, // end of table
                _ => s.ByMid.TryGetValue(stat.CurrentRec, out var e) ? IndexOf(s, e) : (int)Math.Min(stat.NumPos, (uint)s.Entries.Count),
            };
            // Example with 10 entries: CurrentRec naming the entry at index 3 and Delta 4 gives 7;
            // Delta -5 gives -2, clamped to 0; Delta 20 gives 13, clamped to 10, which is the end.
            return Math.Clamp(at + stat.Delta, 0, s.Entries.Count);
        }

        /// <summary>
        /// Finds an entry's index by MID with a linear scan; when no entry has that MID the result
        /// is 0, the same as the first row.
        /// </summary>
        static int IndexOf(NspiSession s, NspiEntry e)
        {
            for (var i = 0; i < s.Entries.Count; i++)
                if (s.Entries[i].Mid == e.Mid) return i;
            return 0;
        }

        /// <summary>
        /// Writes a table index back into the stat so the next request continues from there and the
        /// reply carries the new position.
        /// </summary>
        static void SetPosition(NspiSession s, NspiStat stat, int pos)
        {
            pos = Math.Clamp(pos, 0, s.Entries.Count);
            // An index at or past the end is stored as the end marker 2 instead of a MID; with 10
            // entries, SetPosition(10) gives CurrentRec 2 and NumPos 10.
            stat.CurrentRec = pos >= s.Entries.Count ? 2u : s.Entries[pos].Mid;
            stat.NumPos = (uint)pos;
            stat.TotalRecs = (uint)s.Entries.Count;
            // Delta is cleared because the move it described has now been applied to CurrentRec
            // and NumPos.
            stat.Delta = 0;
        }

        // Name resolution.
        static bool MatchesAnr(NspiEntry e, string text)
        {
            // Whitespace-only or empty text never matches, so a blank name cannot select the whole
            // directory.
            text = text.Trim();
            if (text.Length is 0) return false;
            // The alias is the part of the email before the '@'.
            var alias = e.Email[..e.Email.IndexOf('@')];
            // A match is any one of: a display-name prefix, an email prefix, the exact alias, a
            // prefix of any space-separated word of the display name, or a proxy address equal to
            // the text once its first five characters are skipped. For example "Ann" matches "Mary
            // Annet" through the second word.
            return e.DisplayName.StartsWith(text, System.StringComparison.CurrentCultureIgnoreCase)
                || e.Email.StartsWith(text, System.StringComparison.OrdinalIgnoreCase)
                || alias.Equals(text, System.StringComparison.OrdinalIgnoreCase)
                || e.DisplayName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Any(p => p.StartsWith(text, System.StringComparison.CurrentCultureIgnoreCase))
                || e.ProxyAddresses.Any(p => p.Length > 5 && p[5..].Equals(text, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns every entry the name could refer to; callers treat one hit as resolved, none as
        /// not found and several as ambiguous.
        /// </summary>
        static System.Collections.Generic.List<NspiEntry> Resolve(NspiSession s, string name)
        {
            var n = name.Trim();
            // A leading "SMTP:" is removed so an address with that prefix compares against plain
            // email and proxy values.
            if (n.StartsWith("SMTP:", System.StringComparison.OrdinalIgnoreCase)) n = n[5..];
            // Exact matching compares the name with the email, display name, DN, and each proxy
            // address after its first five characters.
            var exact = s.Entries
                .Where(e => e.Email.Equals(n, System.StringComparison.OrdinalIgnoreCase)
                         || e.DisplayName.Equals(n, System.StringComparison.CurrentCultureIgnoreCase)
                         || e.Dn.Equals(n, System.StringComparison.OrdinalIgnoreCase)
                         || e.ProxyAddresses.Any(p => p.Length > 5 && p[5..].Equals(n, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Prefix matching runs only when nothing matched exactly, so an exact hit is never
            // reported as ambiguous because of looser prefix hits on other entries.
            return exact.Count > 0 ? exact : s.Entries.Where(e => MatchesAnr(e, n)).ToList();
        }

        // Ambiguous-name restrictions match like name resolution; the rest is evaluated on the entry's properties.
        static bool Evaluate(NspiSession s, NspiEntry e, Restriction r) => r switch
        {
            Restriction.Property rp when PropType.IdOf(rp.Tag) == PropType.IdOf(PrAnr) =>
                rp.Value.Value is string a && MatchesAnr(e, a),
            Restriction.Content rm when PropType.IdOf(rm.Tag) == PropType.IdOf(PrAnr) =>
                rm.Value.Value is string a && MatchesAnr(e, a),
            Restriction.And x => x.Items.All(i => Evaluate(s, e, i)),
            Restriction.Or x => x.Items.Any(i => Evaluate(s, e, i)),
            Restriction.Not x => !Evaluate(s, e, x.Inner),
            _ => r.Evaluate(tag => GetProperty(s, e, tag, false)),
        };

        /// <summary>
        /// Writes the row count and then one row per entry; the column list itself is written
        /// separately by each caller just before this.
        /// </summary>
        static void WriteRows(MapiWriter w, NspiSession s,
            System.Collections.Generic.IReadOnlyList<NspiEntry> rows,
            System.Collections.Generic.IReadOnlyList<uint> cols, bool unicode, bool ephemeral)
        {
            w.WriteUInt32((uint)rows.Count);
            foreach (var e in rows)
                AddressBookCodec.WriteRow(w, cols, Values(s, e, cols, ephemeral), unicode);
        }

        // Exchange answers Bind with the server GUID and nothing else that matters.
        public static byte[] Bind(NspiSession s)
        {
            // The Bind reply body holds only the session's server GUID between Head and Tail.
            var w = new MapiWriter(32);
            Head(w, 0);
            w.WriteGuid(s.ServerGuid);
            Tail(w);
            return w.ToArray();
        }

        /// <summary>
        /// The Unbind reply carries 1 in the result slot and no other fields.
        /// </summary>
        public static byte[] Unbind()
        {
            var w = new MapiWriter(16);
            Head(w, 1u);
            Tail(w);
            return w.ToArray();
        }
        /// <summary>GetMatches tail without its leading property tag array.
        /// Returns null when no encoding reaches a complete body once the
        /// restriction parses — callers refuse rather than invent a directory.</summary>
        internal static (Restriction? Filter, bool PropName, uint PropTag, uint RowCount, uint[] Columns, string Encoding)? ReadMatchesTail(ReadOnlySpan<byte> tail)
        {
            // Each encoding re-reads the tail from its start with a fresh reader, so a failed
            // attempt leaves nothing behind for the next one.
            foreach (var (name, wide, form) in FilterEncodings)
            {
                var r = new MapiReader(tail);
                try
                {
                    // A zero presence byte means no filter, in which case the encoding plays no
                    // part in the rest of the read.
                    Restriction? filter = r.ReadByte() != 0 ? Restriction.Parse(ref r, wide, form) : null;
                    var propName = r.ReadByte() != 0;
                    uint refType = 0;
                    // When a property-name reference is present its GUID is read and discarded and
                    // only the following word is kept.
                    if (propName) { r.ReadGuid(); refType = r.ReadUInt32(); }
                    var rows = r.ReadUInt32();
                    // An omitted column list falls back to DefaultColumns.
                    var cols = r.ReadByte() != 0 ? AddressBookCodec.ReadLargeTagArray(ref r) : DefaultColumns;
                    SkipAux(ref r);
                    // A parse that succeeds but leaves bytes unread is treated as the wrong
                    // encoding, and the next entry in FilterEncodings is tried.
                    if (!r.AtEnd) continue;
                    // The encoding name is returned only so the caller can note which one was
                    // used.
                    return (filter, propName, refType, rows, cols, name);
                }
                catch (MapiFormatException)
                {
                    // A leading zero means no filter, so the other encodings would read the same.
                    if (tail.Length > 0 && tail[0] == 0) break;
                }
            }
            // Reached when every encoding either threw or stopped short of the end of the tail.
            return null;
        }

        /// <summary>
        /// Dispatches on the request type, compared case-insensitively, and returns the finished
        /// reply bytes; notes, when supplied, collects one-line summaries of what was read and
        /// returned.
        /// </summary>
        public static byte[] Handle(string requestType, NspiSession s, ReadOnlySpan<byte> body,
            System.Collections.Generic.List<string>? notes = null)
        {
            var r = new MapiReader(body);
            var w = new MapiWriter(1024);

            // Each branch either reaches the single Tail below through break, or throws.
            switch (requestType.ToUpperInvariant())
            {
                case "GETPROPS":
                {
                    var flags = r.ReadUInt32();
                    // A missing stat becomes a new NspiStat, whose CurrentRec then selects the
                    // entry to read.
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    // A null column list means "all properties" and changes how unavailable ones
                    // are reported below.
                    uint[]? cols = r.ReadByte() != 0 ? AddressBookCodec.ReadLargeTagArray(ref r) : null;
                    SkipAux(ref r);
                    notes?.Add($"mid 0x{stat.CurrentRec:X8} tags {cols?.Length.ToString() ?? "all"} flags 0x{flags:X}");
                    // An unknown MID gets a result code, the code page and a zero presence byte
                    // instead of a value list.
                    if (!s.ByMid.TryGetValue(stat.CurrentRec, out var e))
                    {
                        notes?.Add("not found");
                        Head(w, 0x8004_010F);
                        w.WriteUInt32(stat.CodePage);
                        w.WriteByte(0);
                        break;
                    }
                    // Flag bit 0x2 asks for ephemeral entry IDs in place of DN-based ones.
                    var ephemeral = (flags & 0x2) != 0;
                    var values = new System.Collections.Generic.List<PropValue>();
                    var missing = false;
                    foreach (var tag in cols ?? AllTags)
                    {
                        // Values are normalised for the requested string form, Unicode when the
                        // stat asks for it or the tag itself is Unicode.
                        var v = PropertyRowWriter.Normalize(tag, GetProperty(s, e, tag, ephemeral),
                             stat.Unicode || PropType.Of(tag) == PropType.Unicode);
                        // With an explicit column list an unavailable property becomes an error
                        // entry so positions still line up with the request; with the default
                        // AllTags list it is dropped instead.
                        if (v.HasValue && v.Value.Type != PropType.Error)
                            values.Add(v.Value);
                        else if (cols is not null)
                        {
                            missing = true;
                            values.Add(PropValue.Error(tag, 0x8004_010F));
                        }
                    }
                    if (missing)
                        notes?.Add($"missing {string.Join(",", values.Where(v => v.Type == PropType.Error).Take(16).Select(v => v.Tag.ToString("X8")))}");
                    // Any error entry in the list turns the result into ErrorsReturned while the
                    // values are still sent.
                    Head(w, missing ? ErrorsReturned : 0);
                    w.WriteUInt32(stat.CodePage);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteValueList(w, values);
                    break;
                }
                case "GETSPECIALTABLE":
                {
                    var flags = r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    // The optional word after the presence byte is read and ignored.
                    if (r.ReadByte() != 0) r.ReadUInt32();
                    SkipAux(ref r);
                    Head(w, 0);
                    w.WriteUInt32(stat.CodePage);
                    w.WriteByte(0xFF);
                    // The reply carries one hierarchy header before the rows.
                    w.WriteUInt32(1); w.WriteByte(0xFF);
                    // With flag bit 0x2 the reply carries zero rows and nothing more.
                    if ((flags & 0x2) != 0) { w.WriteUInt32(0); break; }
                    // Flag bit 0x4 chooses a Unicode display-name type over String8 for the single
                    // container row.
                    var unicode = (flags & 0x4) != 0;
                    w.WriteUInt32(1);
                    // One row describing the root container, built from fixed values with an empty
                    // display name.
                    var rows = new System.Collections.Generic.List<PropValue>
                    {
                        new(0x0FFF_0102, MapiIds.AddressBookEntryId("/", 0x100)),
                        new(PrContainerFlags, 0x9), new(0x3005_0003, 0),
                        new(PrEmsAbContainerId, 0),
                        new(PropType.WithType(0x3001_001F, unicode ? PropType.Unicode : PropType.String8), string.Empty),
                        new(0xFFFB_000B, false),
                    };
                    AddressBookCodec.WriteValueList(w, rows);
                    break;
                }
                case "GETTEMPLATEINFO":
                    // Template requests always fail with this fixed code, followed by code page
                    // 1252 and a zero presence byte.
                    Head(w, 0x8004_0102);
                    w.WriteUInt32(1252);
                    w.WriteByte(0);
                    break;
                case "RESOLVENAMES":
                {
                    /* uint flags = */ r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    var cols = r.ReadByte() != 0 ? AddressBookCodec.ReadLargeTagArray(ref r) : DefaultColumns;
                    var names = new System.Collections.Generic.List<string>();
                    if (r.ReadByte() != 0)
                    {
                        // The names arrive as a counted list of Unicode strings.
                        var n = r.ReadCount32(2);
                        for (var i = 0; i < n; i++) names.Add(r.ReadUnicodeString());
                    }
                    SkipAux(ref r);
                    var mids = new System.Collections.Generic.List<uint>();
                    var resolved = new System.Collections.Generic.List<NspiEntry>();
                    foreach (var nm in names)
                    {
                        var hits = Resolve(s, nm);
                        // Each name yields one slot in the MID list: the entry's MID when exactly
                        // one entry matched, 0 when none did and 1 when several did. Rows are
                        // written only for resolved names, so with names "ann", "zz" and "bob"
                        // where "bob" matches twice, the MIDs are [ann's MID, 0, 1] and only one
                        // row follows.
                        if (hits.Count is 1) { mids.Add(hits[0].Mid); resolved.Add(hits[0]); }
                        else mids.Add(hits.Count is 0 ? 0u : 1u);
                    }
                    notes?.Add($"names {names.Count} resolved {resolved.Count} ambiguous {mids.Count(m => m is 1)}");
                    Head(w, 0);
                    w.WriteUInt32(stat.CodePage);
                    w.WriteByte(0xFF);
                    w.WriteUInt32((uint)mids.Count);
                    foreach (var m in mids) w.WriteUInt32(m);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteLargeTagArray(w, cols);
                    // Rows in this reply are always written as Unicode regardless of the stat.
                    WriteRows(w, s, resolved, cols, unicode: true, ephemeral: false);
                    break;
                }
                case "QUERYCOLUMNS":
                    // Both leading words of the request are read and ignored; the reply always
                    // lists AllTags.
                    r.ReadUInt32(); r.ReadUInt32();
                    SkipAux(ref r);
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteLargeTagArray(w, AllTags);
                    break;
                case "QUERYROWS":
                {
                    // Explicit MIDs are returned as given; otherwise rows are paged from the current position.
                    var flags = r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    var count = r.ReadCount32(4);
                    // Requests claiming more than 100000 explicit MIDs are rejected before the
                    // array is read.
                    if (count > 100000) throw new MapiFormatException("ExplicitTableCount too large");
                    var explicitMids = r.ReadUInt32Array(count);
                    var maxRows = r.ReadUInt32();
                    var cols = r.ReadByte() != 0 ? AddressBookCodec.ReadLargeTagArray(ref r) : DefaultColumns;
                    SkipAux(ref r);
                    var ephemeral = (flags & 0x2) != 0;
                    System.Collections.Generic.List<NspiEntry> rows;
                    // A non-empty MID list returns those entries in the given order, skipping
                    // unknown MIDs, and leaves the stat's position untouched.
                    if (count > 0)
                        rows = explicitMids.Select(m => s.ByMid.GetValueOrDefault(m)).Where(e => e is not null).Select(e => e!).ToList();
                    else
                    {
                        var at = Position(s, stat);
                        // Each page holds at most maxRows and never more than 1000 rows.
                        rows = s.Entries.Skip(at).Take((int)Math.Min(maxRows, 1000u)).ToList();
                        // The stat is advanced past the returned page and written into the reply.
                        // For example, from position 0 with maxRows 50 over 120 entries, rows 0 to
                        // 49 are returned and CurrentRec becomes the MID at index 50.
                        SetPosition(s, stat, at + rows.Count);
                    }
                    notes?.Add($"rows {rows.Count} explicit {count} cols {cols.Length}");
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    stat.Write(w);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteLargeTagArray(w, cols);
                    WriteRows(w, s, rows, cols, stat.Unicode, ephemeral);
                    break;
                }
                case "GETMATCHES":
                {
                    // Explicit MIDs, when given, replace the whole directory as the
                    // candidate set: MIDs first, then the usual table reply.
                    /* uint flags = */ r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    uint[]? explicitMids = null;
                    if (r.ReadByte() != 0)
                    {
                        var n = r.ReadCount32(4);
                        explicitMids = r.ReadUInt32Array(n);
                    }
                    // This word is read and ignored; the remaining bytes are handed to
                    // ReadMatchesTail.
                    r.ReadUInt32();
                    var tail = body[r.Position..];
                    var parsed = ReadMatchesTail(tail);
                    // An unreadable tail gets TooComplex and three zero presence bytes rather than
                    // a guessed result.
                    if (parsed is null)
                    {
                        notes?.Add($"filter unreadable, starts {Convert.ToHexString(tail[..Math.Min(tail.Length, 12)])}, {tail.Length} B");
                        Head(w, TooComplex);
                        w.WriteByte(0); w.WriteByte(0); w.WriteByte(0);
                        break;
                    }
                    var (filter, propName, refType, maxRows, cols, enc) = parsed.Value;
                    notes?.Add($"filter {(filter is null ? "none" : Restriction.Describe(filter))} enc {enc} propname {(propName ? $"0x{refType:X8}" : "-")} rows<= {maxRows} cols {cols.Length}");
                    // A property-name request always returns no matches. Otherwise the candidates
                    // are the explicit MIDs, with unknown ones dropped, or the whole directory;
                    // each is tested against the filter, and at most maxRows and never more than
                    // 1000 are kept.
                    var rows = propName
                        ? new System.Collections.Generic.List<NspiEntry>()
                        : (explicitMids is null
                            ? s.Entries
                            : explicitMids.Select(m => s.ByMid.GetValueOrDefault(m)).Where(e => e is not null).Select(e => e!))
                            .Where(e => filter is null || Evaluate(s, e, filter))
                            .Take((int)Math.Min(maxRows, 1000u)).ToList();
                    notes?.Add($"matches {rows.Count}");
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    // TotalRecs reports the full directory size, not the number of matches.
                    stat.TotalRecs = (uint)s.Entries.Count;
                    stat.Write(w);
                    w.WriteByte(0xFF);
                    w.WriteUInt32((uint)rows.Count);
                    foreach (var e in rows) w.WriteUInt32(e.Mid);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteLargeTagArray(w, cols);
                    WriteRows(w, s, rows, cols, stat.Unicode, false);
                    break;
                }
                case "COMPAREMIDS":
                {
                    r.ReadUInt32();
                    ReadOptionalStat(ref r);
                    var m1 = r.ReadUInt32();
                    var m2 = r.ReadUInt32();
                    SkipAux(ref r);
                    // Unknown MIDs get index -1, so the comparison still produces a value while
                    // the result code reports the failure.
                    var i1 = s.ByMid.TryGetValue(m1, out var e1) ? IndexOf(s, e1) : -1;
                    var i2 = s.ByMid.TryGetValue(m2, out var e2) ? IndexOf(s, e2) : -1;
                    Head(w, i1 < 0 || i2 < 0 ? 0x8004_010F : 0);
                    // The result is the sign of the index comparison: negative when the first MID
                    // comes earlier in Entries, zero when both are at the same index.
                    w.WriteInt32(i1.CompareTo(i2));
                    break;
                }
                case "DNTOMID":
                {
                    r.ReadUInt32();
                    var names = new System.Collections.Generic.List<uint>();
                    if (r.ReadByte() != 0)
                    {
                        // The DNs arrive as a counted list of 8-bit strings.
                        var n = r.ReadCount32(1);
                        for (var i = 0; i < n; i++)
                        {
                            var dn = r.ReadString8();
                            // The first entry whose DN matches ignoring case is used, and a DN
                            // with no match yields MID 0 in the same slot.
                            var hit = s.Entries.FirstOrDefault(e => e.Dn.Equals(dn, System.StringComparison.OrdinalIgnoreCase));
                            names.Add(hit?.Mid ?? 0);
                        }
                    }
                    SkipAux(ref r);
                    notes?.Add($"dns {names.Count} found {names.Count(m => m != 0)}");
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    w.WriteUInt32((uint)names.Count);
                    foreach (var m in names) w.WriteUInt32(m);
                    break;
                }
                case "GETPROPLIST":
                {
                    // Only the middle word, the MID, is used; the words on either side are read
                    // and ignored.
                    r.ReadUInt32(); var mid = r.ReadUInt32(); r.ReadUInt32();
                    SkipAux(ref r);
                    if (!s.ByMid.TryGetValue(mid, out var e))
                    {
                        Head(w, 0x8004_010F);
                        w.WriteByte(0);
                        break;
                    }
                    // Lists the AllTags properties that have a value for this entry, each tagged
                    // with the type GetProperty gives it rather than the type in AllTags.
                    var tags = AllTags.Select(t => GetProperty(s, e, t, false)).Where(v => v is not null)
                        .Select(v => v!.Value.Tag).ToList();
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    AddressBookCodec.WriteLargeTagArray(w, tags);
                    break;
                }
                case "UPDATESTAT":
                    // With the delta flag set, the reply also says how far the position moved.
                {
                    r.ReadUInt32();
                    var set = ReadOptionalStat(ref r) ?? new NspiStat();
                    // This byte decides whether the reply also carries the distance moved.
                    var forward = r.ReadByte() != 0;
                    SkipAux(ref r);
                    // The same start, end, MID or NumPos rule as Position.
                    var before = set.CurrentRec switch
                    {
                        0 => 0,
                        2 => s.Entries.Count,
                        _ => s.ByMid.TryGetValue(set.CurrentRec, out var e) ? IndexOf(s, e) : (int)Math.Min(set.NumPos, (uint)s.Entries.Count),
                    };
                    // Example with 8 entries: a stat at index 5 with Delta 10 moves to 8, the end,
                    // and the reported distance is 3, not 10.
                    var after = Math.Clamp(before + set.Delta, 0, s.Entries.Count);
                    SetPosition(s, set, after);
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    set.Write(w);
                    w.WriteByte(forward ? (byte)0xFF : (byte)0);
                    if (forward) w.WriteInt32(after - before);
                    break;
                }
                case "SEEKENTRIES":
                {
                    r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    PropValue? target = r.ReadByte() == 0 ? null : AddressBookCodec.ReadTaggedValue(ref r);
                    uint[]? filter = null;
                    if (r.ReadByte() != 0)
                    {
                        var n = r.ReadCount32(4);
                        filter = r.ReadUInt32Array(n);
                    }
                    var want = r.ReadByte() != 0 ? AddressBookCodec.ReadLargeTagArray(ref r) : null;
                    SkipAux(ref r);
                    // A missing or non-string target becomes the empty string, which leaves the
                    // position at the first entry.
                    var name = (target?.Value as string) ?? string.Empty;
                    var i = 0;
                    while (i < s.Entries.Count && string.Compare(s.Entries[i].DisplayName, name, System.StringComparison.CurrentCultureIgnoreCase) < 0) i++;
                    SetPosition(s, stat, i);
                    // Running past the last entry reports the not-found code, while the stat still
                    // records the end position.
                    Head(w, i >= s.Entries.Count ? 0x8004_010F : 0);
                    w.WriteByte(0xFF);
                    stat.Write(w);
                    // Rows are written only when both a column list and a MID list were sent, and
                    // they come from that MID list, not from the sought position.
                    if (want is not null && filter is not null)
                    {
                        var rows = filter.Select(m => s.ByMid.GetValueOrDefault(m)).Where(e => e is not null).Select(e => e!).ToList();
                        w.WriteByte(0xFF);
                        AddressBookCodec.WriteLargeTagArray(w, want);
                        WriteRows(w, s, rows, want, stat.Unicode, false);
                    }
                    else w.WriteByte(0);
                    break;
                }
                case "RESORTRESTRICTION":
                {
                    r.ReadUInt32();
                    var stat = ReadOptionalStat(ref r) ?? new NspiStat();
                    var filter = new uint[] { };
                    if (r.ReadByte() != 0)
                    {
                        var n = r.ReadCount32(4);
                        filter = r.ReadUInt32Array(n);
                    }
                    SkipAux(ref r);
                    // Unknown MIDs are dropped and the rest are ordered by display name, so the
                    // returned count can be smaller than the list sent.
                    var sorted = filter.Select(m => s.ByMid.GetValueOrDefault(m)).Where(e => e is not null).Select(e => e!)
                        .OrderBy(e => e.DisplayName, System.StringComparer.CurrentCultureIgnoreCase).Select(e => e.Mid).ToList();
                    // TotalRecs reports the size of the sorted list.
                    stat.TotalRecs = (uint)sorted.Count;
                    Head(w, 0);
                    w.WriteByte(0xFF);
                    stat.Write(w);
                    w.WriteByte(0xFF);
                    w.WriteUInt32((uint)sorted.Count);
                    foreach (var m in sorted) w.WriteUInt32(m);
                    break;
                }
                case "MODPROPS":
                case "MODLINKATT":
                    // The directory is read-only to clients.
                    Head(w, 0x8007_0005);
                    break;
                case "GETADDRESSBOOKURL":
                    // The requested name is read and ignored; the reply is always the session's
                    // own address-book URL.
                    r.ReadUInt32(); r.ReadUnicodeString(); SkipAux(ref r);
                    Head(w, 0);
                    w.WriteUnicodeString(s.NspiUrl);
                    break;
                case "GETMAILBOXURL":
                {
                    // The requested DN decides the reply through MailboxUrlFor.
                    r.ReadUInt32(); var dn = r.ReadUnicodeString(); SkipAux(ref r);
                    Head(w, 0);
                    w.WriteUnicodeString(MailboxUrlFor(s.EmsmdbUrl, dn));
                    break;
                }
                default:
                    // Unrecognised request types throw instead of producing a reply.
                    throw new MapiFormatException($"Unknown NSPI request type {requestType}");
            }
            Tail(w);
            return w.ToArray();
        }

        // Points the mailbox URL at the mailbox named in the server DN when it has the
        // form guid@domain; anything else gets this server's own URL back unchanged.
        internal static string MailboxUrlFor(string ownUrl, string serverDn)
        {
            // The DN has to contain this fixed configuration path; the segment after it, up to the
            // next '/', is taken as the mailbox identifier.
            var marker = "/o=Evribex/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)/cn=Configuration/cn=Servers/cn=";
            var start = serverDn.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase);
            var tag = ownUrl.IndexOf("?MailboxId=", System.StringComparison.OrdinalIgnoreCase);
            // Without the marker in the DN, or without a MailboxId query parameter in the URL,
            // nothing is replaced.
            if (start < 0 || tag < 0) return ownUrl;
            var tail = serverDn[(start + marker.Length)..];
            var slash = tail.IndexOf('/');
            var mdb = slash < 0 ? tail : tail[..slash];
            var at = mdb.IndexOf('@');
            // The segment is used only when the text before a non-leading '@' parses as a GUID and
            // the segment holds no whitespace, '#', '&' or '?', which could otherwise change the
            // URL's structure.
            if (at > 0 && Guid.TryParse(mdb[..at], out _) && !mdb.Any(c => char.IsWhiteSpace(c) || c is '#' or '&' or '?'))
                return ownUrl[..(tag + "?MailboxId=".Length)] + mdb;
            return ownUrl;
        }
    }
}
