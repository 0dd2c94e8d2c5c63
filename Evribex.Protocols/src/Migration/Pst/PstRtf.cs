/*
 * Turns the compressed RTF property into raw RTF bytes and back, and pulls readable content out of
 * the result. Decompress and Compress use the same 4096-byte ring dictionary, seeded with the
 * fixed prebuffer text and written from the end of that text, so encoder and decoder start in the
 * same state. A reference is a 12-bit ring offset plus a 4-bit length. Extract classifies the RTF
 * from its first 512 bytes and passes it to Parse, a single-pass state machine. Parse keeps a
 * stack of per-group states and buffers non-ASCII bytes, which it decodes with the current code
 * page.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Dekompression des <c>PR_RTF_COMPRESSED</c> (<c>LZFu</c> bzw. unkomprimiertes <c>MELA</c>) und
/// textuelle Extraktion: RTF, im RTF eingekapseltes HTML (<c>\fromhtml1</c>) oder reiner Text.
/// </summary>
public static class PstRtf
{
    // Puffer-Vorgabe nach MS-OXRTFCP
    private const string Prebuffer =
        "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss " +
        "\\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
        "{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u" +
        "\\tab\\tx";

    /// <summary>
    /// Length of the seed text; both codecs begin writing into the ring at this index.
    /// </summary>
    public static int PrebufferLength => Prebuffer.Length;

    /// <summary>Dekompression (LZFu) bzw. Entpacken des unkomprimierten Formats (MELA).</summary>
    public static byte[] Decompress(byte[] data, int maxOutput = 64 << 20)
    {
        // The header is four little-endian uint32 fields: compressed size, raw size, magic and
        // CRC; the CRC is not read here.
        if (data.Length < 16)
            throw new PstFormatException("Komprimiertes RTF ist zu kurz.");
        uint compSize = BinaryPrimitives.ReadUInt32LittleEndian(data);
        uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        // The declared raw size is checked before anything is allocated; the real output length is
        // checked again inside the loop, since nothing ties it to this field.
        if (rawSize > maxOutput)
            throw new PstFormatException("Entpacktes RTF ist zu groß.");
        // The compressed size counts from offset 4, so the data ends at compSize + 4, clamped to
        // the buffer; the long addition keeps a huge uint from wrapping.
        int logicalEnd = (int)Math.Min(data.Length, compSize + 4L);
        if (magic == 0x414C454Du) // "MELA"
            return data.AsSpan(16, (int)Math.Min(rawSize, (uint)Math.Max(0, data.Length - 16))).ToArray();
        if (magic != 0x75465A4Cu) // "LZFu"
            throw new PstFormatException("Unbekanntes RTF-Kompressionsformat.");

        byte[] dict = new byte[4096];
        // Seeding the ring with the prebuffer lets early references point into this fixed text.
        Encoding.ASCII.GetBytes(Prebuffer.AsSpan(), dict);
        int wp = Prebuffer.Length;
        // The initial capacity is capped at 4 MiB, so a large declared size does not reserve that
        // much memory up front.
        var result = new List<byte>((int)Math.Min(rawSize, 4 << 20));
        int ip = 16;
        while (ip < logicalEnd)
        {
            // Each flag byte governs up to eight items, lowest bit first: 0 is a literal byte, 1
            // is a two-byte reference.
            int flags = data[ip++];
            for (int i = 0; i < 8 && ip < logicalEnd; i++, flags >>= 1)
            {
                if ((flags & 1) == 0)
                {
                    byte b = data[ip++];
                    result.Add(b);
                    dict[wp] = b;
                    wp = (wp + 1) & 4095;
                }
                else
                {
                    // A reference needs two bytes; if one is cut off, decoding ends with the
                    // output produced so far.
                    if (ip + 1 >= logicalEnd)
                        return result.ToArray();
                    // Big-endian token: the upper 12 bits are the offset, the lower 4 bits are the
                    // length minus 2. Example: bytes 0x12 0x34 give token 0x1234, which is offset
                    // 0x123 = 291 and length 4 + 2 = 6.
                    int token = (data[ip] << 8) | data[ip + 1];
                    ip += 2;
                    int offset = token >> 4;
                    int length = (token & 0xF) + 2;
                    // A reference whose offset equals the current write position is the end marker
                    // that Compress emits.
                    if (offset == wp)
                        return result.ToArray(); // Abschluss-Token
                    // Copying one byte at a time, and writing each byte into the ring as it goes,
                    // lets a reference overlap the bytes it is producing.
                    for (int k = 0; k < length; k++)
                    {
                        byte b = dict[(offset + k) & 4095];
                        result.Add(b);
                        dict[wp] = b;
                        wp = (wp + 1) & 4095;
                    }
                }
                // This check runs after every item, so the output can pass maxOutput by at most
                // one reference (17 bytes) before it throws.
                if (result.Count > maxOutput)
                    throw new PstFormatException("Entpacktes RTF ist zu groß.");
            }
        }
        return result.ToArray();
    }

    /// <summary>Kompression (LZFu).</summary>
    public static byte[] Compress(byte[] raw)
    {
        byte[] dict = new byte[4096];
        Encoding.ASCII.GetBytes(Prebuffer.AsSpan(), dict);
        int wp = Prebuffer.Length;
        var body = new List<byte>();
        int i = 0;
        bool finished = false;
        while (!finished)
        {
            // Reserves a placeholder flag byte, which is overwritten once the items after it are
            // decided.
            int flagPos = body.Count;
            body.Add(0);
            byte flags = 0;
            for (int bit = 0; bit < 8; bit++)
            {
                if (i >= raw.Length)
                {
                    // Once the input is used up, a reference to the current write position is
                    // emitted with length nibble 0; Decompress stops when it reads it.
                    flags |= (byte)(1 << bit);
                    body.Add((byte)(wp >> 4));
                    body.Add((byte)((wp & 0xF) << 4));
                    finished = true;
                    break;
                }
                // längste Übereinstimmung im Puffer suchen
                int best = 0, bestOff = 0;
                // Brute-force search over every ring position for each input position. Offset wp
                // is skipped because the decoder would read it as the end marker. A match stops at
                // 17 bytes (length nibble 15 plus 2) and never runs onto the write position.
                for (int offset = 0; offset < 4096; offset++)
                {
                    if (offset == wp) continue;
                    int len = 0;
                    while (len < 17 && i + len < raw.Length && ((offset + len) & 4095) != wp
                        && dict[(offset + len) & 4095] == raw[i + len]) len++;
                    if (len > best) { best = len; bestOff = offset; }
                }
                // A reference costs two bytes, so only matches of 2 or more bytes replace
                // literals.
                if (best >= 2)
                {
                    flags |= (byte)(1 << bit);
                    body.Add((byte)(bestOff >> 4));
                    // Example: offset 291 and length 6 become 0x12 and 0x34, the inverse of the
                    // decoder's split.
                    body.Add((byte)(((bestOff & 0xF) << 4) | (best - 2)));
                    for (int k = 0; k < best; k++)
                    {
                        // Matched bytes are written into the ring exactly as the decoder will
                        // write them, which keeps both dictionaries in step.
                        dict[wp] = raw[i + k];
                        wp = (wp + 1) & 4095;
                    }
                    i += best;
                }
                else
                {
                    body.Add(raw[i]);
                    dict[wp] = raw[i];
                    wp = (wp + 1) & 4095;
                    i++;
                }
            }
            // Back-fills the flag byte reserved at flagPos, now that this group's items are known.
            body[flagPos] = flags;
        }
        var result = new byte[16 + body.Count];
        // The compressed-size field excludes its own four bytes: it counts the 12 remaining header
        // bytes plus the body.
        BinaryPrimitives.WriteUInt32LittleEndian(result, (uint)(body.Count + 12));
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), (uint)raw.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(8), 0x75465A4Cu);
        body.CopyTo(result, 16);
        // The CRC covers only the body, so it is computed after the body has been copied in.
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(12), Crc32(result.AsSpan(16)));
        return result;
    }

    /// <summary>CRC-32 over the compressed data (reflected polynomial, start value 0, no final XOR).</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return crc;
    }

    /// <summary>
    /// Extrahiert den Nutzinhalt aus dem RTF-Inhalt des <c>PR_RTF_COMPRESSED</c>.
    /// </summary>
    public static RtfContent Extract(byte[] rtf, int maxChars = 32 << 20)
    {
        // Only the first 512 bytes are scanned, as ASCII. If both \fromhtml and \fromtext appear,
        // the result is Html.
        string head = Encoding.ASCII.GetString(rtf, 0, Math.Min(rtf.Length, 512));
        var kind = head.Contains("\\fromhtml", StringComparison.Ordinal) ? RtfKind.Html
            : head.Contains("\\fromtext", StringComparison.Ordinal) ? RtfKind.Text : RtfKind.Rtf;
        bool html = kind == RtfKind.Html;
        // Only the Html kind changes parsing; Text and Rtf are parsed the same way.
        return new RtfContent(kind, Parse(rtf, html, maxChars));
    }

    public enum RtfKind { Rtf, Html, Text }

    public sealed record RtfContent(RtfKind Kind, string Content);

    // ----- RTF-Parser (Zustandsmaschine) -------------------

    private sealed class GroupState
    {
        public bool Skip;        // Gruppe ist ein Ziel ohne Text (Stilbögen, Fonts, …)
        public bool HtmlTag;     // innerhalb von \htmltag (Literal-HTML)
        public bool HtmlRtf;     // innerhalb \htmlrtf (RTF-Ersatzdarstellung)
        public int UnicodeSkip = 1;

        /// <summary>
        /// A child group starts from a copy, so any change made inside it is discarded when the
        /// closing brace restores the parent.
        /// </summary>
        public GroupState Clone() =>
            new() { Skip = Skip, HtmlTag = HtmlTag, HtmlRtf = HtmlRtf, UnicodeSkip = UnicodeSkip };
    }

    /// <summary>
    /// Destinations whose contents are not body text; meeting one of these words hides the rest of
    /// the current group.
    /// </summary>
    private static readonly HashSet<string> SkipDestinations = new([
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer",
        "headerl", "headerr", "footerl", "footerr", "listtable", "listoverridetable",
        "rsidtbl", "generator", "xmlnstbl", "themedata", "colorschememapping", "latentstyles",
        "datastore", "filetbl", "revtbl", "pgdsctbl", "fldinst", "mhtmltag"
    ], StringComparer.Ordinal);

    private static string Parse(byte[] rtf, bool html, int maxChars)
    {
        var sb = new StringBuilder();
        // Pending bytes of 128 and up, decoded together so that multi-byte characters split across
        // several \'hh escapes come out whole.
        var bytes = new List<byte>();
        var enc = PstEncodings.Default; // aktueller \ansicpgN der Gruppe
        var stack = new Stack<GroupState>();
        var st = new GroupState();

        // Called before output, a brace, a code-page change or a change to the htmlrtf flag, so
        // buffered bytes are decoded under the state they were collected in.
        void FlushBytes()
        {
            if (bytes.Count == 0) return;
            sb.Append(enc.GetString(bytes.ToArray()));
            bytes.Clear();
        }
        bool Visible() => !st.Skip && (html
            ? (st.HtmlTag || !st.HtmlRtf)   // \htmlrtf-Blöcke nur innerhalb \htmltag sichtbar
            : !st.HtmlRtf);                 // reines RTF: \htmlrtf-Blöcke ausblenden
        void Emit(char c)
        {
            if (!Visible()) return;
            FlushBytes();
            sb.Append(c);
        }
        void EmitStr(string s)
        {
            if (!Visible()) return;
            FlushBytes();
            sb.Append(s);
        }

        int i = 0;
        // This counter is not part of GroupState, so a pending count carries across group
        // boundaries.
        int skip = 0; // \bin-/\uN-Ersatzglyphen (\ucN) im Anschluss überspringen
        while (i < rtf.Length)
        {
            // Checked once per step, so the output can pass maxChars by one step's worth before it
            // throws.
            if (sb.Length > maxChars)
                throw new PstFormatException("RTF-Inhalt ist zu groß.");
            byte c = rtf[i];
            switch (c)
            {
                case (byte)'{':
                    FlushBytes();
                    // Nesting is limited to about 512 groups, which bounds the stack for deeply
                    // nested input.
                    if (stack.Count > 512) throw new PstFormatException("RTF ist zu tief verschachtelt.");
                    stack.Push(st);
                    st = st.Clone();
                    i++;
                    // \*-Gruppen: nur \htmltag bleibt im HTML-Modus sichtbar
                    if (i + 1 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '*')
                    {
                        // Skips spaces and line breaks after \* and peeks at the next control word
                        // without consuming it; the main loop reads that word again later.
                        int j = i + 2;
                        while (j < rtf.Length && (rtf[j] == ' ' || rtf[j] == '\r' || rtf[j] == '\n')) j++;
                        string w = j + 1 < rtf.Length && rtf[j] == '\\' ? ReadWord(rtf, j + 1, out _, out _) : string.Empty;
                        // Any other \* destination, including an unknown one, hides the whole
                        // group.
                        if (w == "htmltag" && html) { st.HtmlTag = true; st.Skip = false; }
                        else st.Skip = true;
                    }
                    break;
                case (byte)'}':
                    FlushBytes();
                    // An unmatched closing brace resets the state to a fresh default instead of
                    // failing.
                    st = stack.Count > 0 ? stack.Pop() : new GroupState();
                    i++;
                    break;
                case (byte)'\\':
                    {
                        // A lone backslash at the very end finishes parsing.
                        if (i + 1 >= rtf.Length) { i = rtf.Length; break; }
                        byte n = rtf[i + 1];
                        switch (n)
                        {
                            case (byte)'{': case (byte)'}': case (byte)'\\':
                                // An escaped brace or backslash counts as one fallback character
                                // while skip is pending.
                                if (skip > 0) skip--; else Emit((char)n);
                                i += 2;
                                break;
                            case (byte)'\'':
                                // \'hh gives one code-page byte, which is buffered rather than
                                // emitted; for example, \'e4 adds byte 0xE4, decoded later with
                                // the active code page. Invalid hex adds nothing, but four bytes
                                // are still consumed.
                                if (i + 3 < rtf.Length && byte.TryParse(
                                        Encoding.ASCII.GetString(rtf, i + 2, 2),
                                        NumberStyles.HexNumber, null, out byte code))
                                {
                                    if (skip > 0) skip--;
                                    else if (Visible()) bytes.Add(code);
                                }
                                i += 4;
                                break;
                            case (byte)'*':
                                i += 2; // \* kennzeichnet ein optionales Ziel
                                break;
                            case (byte)'~':
                                Emit('\u00A0');
                                i += 2;
                                break;
                            case (byte)'_':
                                Emit('-'); // geschützter Bindestrich
                                i += 2;
                                break;
                            // An escaped raw line break is output as a line break, the same way
                            // \par is.
                            case (byte)'\r' : case (byte)'\n':
                                EmitStr("\r\n");
                                i += 2;
                                break;
                            default:
                                // Any other non-letter control symbol is dropped together with its
                                // character.
                                if (!IsAsciiLetter(n)) { i += 2; break; }
                                string word = ReadWord(rtf, i + 1, out int? param, out int next);
                                i = next;
                                if (word is not null) switch (word)
                                {
                                    case "htmlrtf":
                                        FlushBytes();
                                        // \htmlrtf and \htmlrtf1 turn the flag on (a missing
                                        // parameter is null, which is not 0); \htmlrtf0 turns it
                                        // off.
                                        st.HtmlRtf = param != 0;
                                        break;
                                    case "ansicpg":
                                        // Flushing first keeps bytes collected earlier under the
                                        // previous encoding.
                                        if (param is > 0) { FlushBytes(); enc = PstEncodings.Get(param.Value); }
                                        break;
                                    case "par": case "line":
                                        if (html && st.HtmlTag) break; // \htmltag enthält literal HTML
                                        EmitStr("\r\n");
                                        break;
                                    case "tab": Emit('\t'); break;
                                    case "bin":
                                        // \binN jumps over N raw bytes, clamped to the end of the
                                        // input; the long addition avoids int overflow.
                                        if (param is > 0) i = (int)Math.Min(rtf.Length, (long)i + param.Value);
                                        break;
                                    case "uc":
                                        st.UnicodeSkip = Math.Clamp(param ?? 1, 0, 10);
                                        break;
                                    case "u":
                                        if (param is { } code16)
                                        {
                                            Emit((char)(code16 < 0 ? code16 + 65536 : code16));
                                            // The next UnicodeSkip characters, escapes or hex
                                            // bytes are the fallback rendering and are dropped.
                                            skip = st.UnicodeSkip;
                                        }
                                        break;
                                    case "lquote": Emit('‘'); break;
                                    case "rquote": Emit('’'); break;
                                    case "ldblquote": Emit('“'); break;
                                    case "rdblquote": Emit('”'); break;
                                    case "bullet": Emit('•'); break;
                                    case "endash": Emit('–'); break;
                                    case "emdash": Emit('-'); break;
                                    default:
                                        // Any other control word is ignored unless it names a
                                        // skipped destination.
                                        if (SkipDestinations.Contains(word)) st.Skip = true;
                                        break;
                                }
                                break;
                        }
                        break;
                    }
                case (byte)'\r':
                case (byte)'\n':
                    i++; // rohe Zeilenumbrüche sind in RTF bedeutungslos
                    break;
                default:
                    // Control characters below 32, except tab, are dropped.
                    if (c < 32 && c != 9) { i++; break; }
                    if (skip > 0) { skip--; i++; break; }
                    if (Visible())
                    {
                        // An ASCII character is written directly after pending bytes are flushed;
                        // bytes of 128 and up wait to be decoded with the code page.
                        if (c < 128) { FlushBytes(); sb.Append((char)c); }
                        else bytes.Add(c);
                    }
                    i++;
                    break;
            }
        }
        // Decodes any bytes still pending at the end of the input.
        FlushBytes();
        return sb.ToString();
    }

    private static bool IsAsciiLetter(byte b) => b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';

    /// <summary>RTF-Schlüsselwort (bis zu 32 Buchstaben) mit optionalem numerischem Parameter.</summary>
    private static string ReadWord(byte[] rtf, int start, out int? param, out int next)
    {
        // At most 32 letters are read; any further letters are left to the caller, which treats
        // them as text.
        int i = start;
        while (i < rtf.Length && IsAsciiLetter(rtf[i]) && i - start < 32) i++;
        string word = Encoding.ASCII.GetString(rtf, start, Math.Max(0, i - start));
        param = null;
        int p = i;
        // The parameter is an optional minus followed by digits, at most 11 characters in all. A
        // lone minus, or a value outside the int range, fails TryParse and leaves param null.
        // Example: \fs20 gives the word fs and the parameter 20.
        if (i < rtf.Length && (rtf[i] == '-' || (rtf[i] >= '0' && rtf[i] <= '9')))
        {
            i++;
            while (i < rtf.Length && rtf[i] is >= (byte)'0' and <= (byte)'9' && i - p < 11) i++;
            if (int.TryParse(Encoding.ASCII.GetString(rtf, p, i - p), NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture, out int v)) param = v;
        }
        if (i < rtf.Length && rtf[i] == ' ') i++; // ein Trennzeichen wird verbraucht
        next = i;
        return word;
    }
}
