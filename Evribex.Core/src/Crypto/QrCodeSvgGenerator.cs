/*
 * Turns a text payload into an SVG QR code image. GenerateSvg runs a fixed pipeline: the UTF-8
 * bytes pick the smallest version that fits, are packed into byte-mode data codewords, split into
 * blocks with Reed-Solomon parity, interleaved, and laid into a module grid after the fixed
 * patterns are drawn. The drawing steps share two parallel grids: modules holds dark or light
 * values, and isFunction marks cells that codeword placement and masking skip, so
 * DrawFunctionPatterns must run before PlaceCodewordsZigZag. Each of the eight masks is tried on a
 * copy with its format bits written, and the lowest-penalty copy becomes the SVG path.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VersionSpec = (int TotalDataCodewords, int EccPerBlock, int Group1Blocks, int Group1DataCodewords,
    int Group2Blocks, int Group2DataCodewords);

namespace Evribex.Core.Crypto;

/// <summary>
/// Compact ISO/IEC 18004 QR code renderer (Byte mode, ECC=L, versions 1-10) with inline SVG output,
/// without external dependencies.
/// </summary>
public static class QrCodeSvgGenerator
{
    /// <summary>
    /// quietZoneModules only widens the light border drawn around the grid in RenderSvg; it does
    /// not change the module count or the chosen version.
    /// </summary>
    public static string GenerateSvg(string payload, int quietZoneModules = 3)
    {
        // A null payload throws ArgumentNullException and an empty one throws ArgumentException;
        // an over-long payload throws later from SelectVersion.
        ArgumentException.ThrowIfNullOrEmpty(payload);

        byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
        // Capacity is counted in UTF-8 bytes, not characters, so each non-ASCII character uses two
        // to four of the 271 bytes version 10 allows.
        int version = SelectVersion(payloadBytes.Length);
        // Row 0 of VersionTableL is a placeholder, so the version indexes it directly. In every
        // row the data total equals Group1Blocks × Group1DataCodewords plus Group2Blocks ×
        // Group2DataCodewords, for example 2×68 + 2×69 = 274 for version 10, and
        // BuildErrorCorrectedStream relies on this to consume the data exactly.
        VersionSpec spec = VersionTableL[version];

        byte[] dataStream = EncodeByteModeData(payloadBytes, version, spec.TotalDataCodewords);
        byte[] codewords = BuildErrorCorrectedStream(dataStream, spec);

        // The side grows by 4 modules per version, so version 1 is 21×21 and version 10 is 57×57.
        int size = version * 4 + 17;
        bool[,] modules = new bool[size, size];
        bool[,] isFunction = new bool[size, size];

        // Reserved format cells are only flagged here; they get their bits per mask in
        // DrawFormatBits.
        DrawFunctionPatterns(version, size, modules, isFunction);
        PlaceCodewordsZigZag(codewords, size, modules, isFunction);

        // Evaluate every mask and keep the penalty-minimal pattern (ISO/IEC 18004 §7.8).
        int bestPenalty = int.MaxValue;
        bool[,]? bestGrid = null;
        for (int mask = 0; mask < 8; mask++)
        {
            // Cloning the unmasked grid gives each mask a fresh start; masking in place would
            // stack one mask on top of another.
            bool[,] masked = (bool[,])modules.Clone();
            ApplyMask(mask, size, masked, isFunction);
            // The format bits encode the mask number, so they differ for each candidate and must
            // be written before scoring.
            DrawFormatBits(mask, size, masked);
            int penalty = ComputePenalty(size, masked);
            // Strict less-than keeps the lowest mask number on ties. Mask 0 always beats
            // int.MaxValue, so bestGrid is set before RenderSvg uses it.
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestGrid = masked;
            }
        }

        return RenderSvg(bestGrid!, size, quietZoneModules);
    }

    // ----------------------------------------------------------------------
    // Version selection + data encoding
    // ----------------------------------------------------------------------

    private static int SelectVersion(int byteLen)
    {
        // Versions are tried in ascending order, and the first whose capacity fits wins. Capacity
        // removes the 4-bit mode indicator and the count field from the data bits, rounded down to
        // whole bytes: version 1 gives (19×8 − 12) / 8 = 17 bytes, and version 10 with its 16-bit
        // count gives (274×8 − 20) / 8 = 271.
        for (int version = 1; version <= 10; version++)
        {
            // The count field is 8 bits through version 9 and 16 bits at version 10, which must
            // match the width EncodeByteModeData writes.
            int ccLength = version <= 9 ? 8 : 16;
            int capacity = (VersionTableL[version].TotalDataCodewords * 8 - (4 + ccLength)) / 8;
            if (byteLen <= capacity)
            {
                return version;
            }
        }
        throw new ArgumentOutOfRangeException(nameof(byteLen), $"Payload ({byteLen} bytes) exceeds QR Version 10 capacity (271 bytes).");
    }

    /// <summary>
    /// Bits are built MSB first in a list: the mode, the byte count, the payload, the terminator
    /// and zero fill to a byte boundary; alternating pad bytes then fill the rest. For example, a
    /// 1-byte payload at version 1 needs 4 + 8 + 8 + 4 = 24 bits, which is 3 codewords, followed by
    /// 16 pad bytes 0xEC, 0x11, 0xEC, and so on.
    /// </summary>
    private static byte[] EncodeByteModeData(byte[] utf8, int version, int totalDataCw)
    {
        List<bool> bits = new(totalDataCw * 8);
        AppendBits(bits, 0b0100, 4); // mode indicator: Byte
        AppendBits(bits, utf8.Length, version <= 9 ? 8 : 16);
        foreach (byte b in utf8)
        {
            AppendBits(bits, b, 8);
        }

        // Terminator (up to 4 bits) + byte alignment padding.
        int capacityBits = totalDataCw * 8;
        // The terminator shrinks when fewer than 4 bits remain, and a length of 0 appends nothing.
        // A 17-byte payload at version 1 uses 148 bits, so the 4-bit terminator fills exactly 152
        // bits and no pad bytes follow.
        int terminatorBits = Math.Min(4, capacityBits - bits.Count);
        AppendBits(bits, 0, terminatorBits);
        while (bits.Count % 8 != 0)
        {
            bits.Add(false);
        }

        byte[] data = new byte[totalDataCw];
        for (int i = 0; i < bits.Count / 8; i++)
        {
            int value = 0;
            for (int j = 0; j < 8; j++)
            {
                value = (value << 1) | (bits[i * 8 + j] ? 1 : 0);
            }
            data[i] = (byte)value;
        }

        byte[] padBytes = [0xEC, 0x11];
        int padIndex = 0;
        // padIndex toggles between 0 and 1, so the two pad values alternate, starting with 0xEC.
        for (int i = bits.Count / 8; i < totalDataCw; i++)
        {
            data[i] = padBytes[padIndex];
            padIndex ^= 1;
        }

        return data;
    }

    /// <summary>
    /// The data is cut into Group1 blocks and then Group2 blocks in order, and each block gets
    /// EccPerBlock parity bytes. The output takes byte 0 of every block, then byte 1 of every
    /// block, and so on, and then the parity bytes the same way. For version 10, positions 0–67
    /// take four bytes each, position 68 takes two from the longer blocks, and 72 parity bytes
    /// follow, 346 codewords in all.
    /// </summary>
    private static byte[] BuildErrorCorrectedStream(byte[] data, VersionSpec spec)
    {
        byte[] rsGen = BuildReedSolomonGenerator(spec.EccPerBlock);
        List<byte[]> blocks = new();
        List<byte[]> parityBlocks = new();

        int index = 0;
        for (int b = 0; b < spec.Group1Blocks; b++)
        {
            // The range start is read before index += advances it, so each slice begins where the
            // previous one ended.
            byte[] block = data[index..(index += spec.Group1DataCodewords)];
            blocks.Add(block);
            parityBlocks.Add(ComputeReedSolomonRemainder(block, rsGen));
        }
        for (int b = 0; b < spec.Group2Blocks; b++)
        {
            byte[] block = data[index..(index += spec.Group2DataCodewords)];
            blocks.Add(block);
            parityBlocks.Add(ComputeReedSolomonRemainder(block, rsGen));
        }

        List<byte> interleaved = new(spec.TotalDataCodewords + blocks.Count * spec.EccPerBlock);
        // Positions past the end of a shorter block are skipped for that block only.
        int maxDataLen = blocks.Max(b => b.Length);
        for (int pos = 0; pos < maxDataLen; pos++)
        {
            foreach (byte[] block in blocks)
            {
                if (pos < block.Length)
                {
                    interleaved.Add(block[pos]);
                }
            }
        }
        for (int i = 0; i < spec.EccPerBlock; i++)
        {
            foreach (byte[] parity in parityBlocks)
            {
                interleaved.Add(parity[i]);
            }
        }

        return [.. interleaved];
    }

    // ----------------------------------------------------------------------
    // Grid construction
    // ----------------------------------------------------------------------

    private static void DrawFunctionPatterns(int version, int size, bool[,] modules, bool[,] isFunc)
    {
        // Timing strips
        for (int i = 0; i < size; i++)
        {
            // Timing strips run along row 6 and column 6, dark on even indices. The finders and
            // alignment patterns drawn afterwards overwrite any cells they share.
            SetFunctionModule(6, i, i % 2 == 0, modules, isFunc);
            SetFunctionModule(i, 6, i % 2 == 0, modules, isFunc);
        }

        // These centers put finders in the top-left, top-right and bottom-left corners; the
        // bottom-right corner stays free.
        DrawFinderPattern(3, 3, size, modules, isFunc);
        DrawFinderPattern(3, size - 4, size, modules, isFunc);
        DrawFinderPattern(size - 4, 3, size, modules, isFunc);

        // Alignment patterns (skip the three finder-overlap corners)
        int[] centers = AlignmentCenters[version];
        foreach (int r in centers)
        {
            foreach (int c in centers)
            {
                // Only the three centers that would collide with finders are skipped. Version 7's
                // centers {6, 22, 38} give 9 − 3 = 6 alignment patterns.
                if ((r == 6 && c == 6) || (r == 6 && c == size - 7) || (r == size - 7 && c == 6))
                {
                    continue;
                }
                for (int dy = -2; dy <= 2; dy++)
                {
                    for (int dx = -2; dx <= 2; dx++)
                    {
                        // Chebyshev distances 0 and 2 are dark and distance 1 is light, giving a
                        // 5×5 ring around a center dot.
                        bool dark = Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1;
                        SetFunctionModule(r + dy, c + dx, dark, modules, isFunc);
                    }
                }
            }
        }

        // Reserve format-information areas (filled per-mask later).
        for (int i = 0; i <= 8; i++)
        {
            // Row and column 6 belong to the timing strips, so they are not reserved.
            if (i != 6)
            {
                isFunc[8, i] = true;
                isFunc[i, 8] = true;
            }
        }
        // These 8 cells plus the 7 below give 15 cells for the second format copy; the top-left
        // run has 8 + 8 − 1 shared cell = 15 for the first copy.
        for (int i = 0; i < 8; i++)
        {
            isFunc[8, size - 1 - i] = true;
        }
        for (int i = 0; i < 7; i++)
        {
            isFunc[size - 1 - i, 8] = true;
        }
        // Cell (size − 8, 8) is fixed dark and flagged, so placement and masking never touch it.
        // It sits directly above the reserved column run.
        SetFunctionModule(size - 8, 8, true, modules, isFunc);

        // Version information (v7+)
        if (version >= 7)
        {
            // Shift-and-xor against 0x1F25 clears bit 12 whenever it appears, leaving a 12-bit
            // remainder. bits is then an 18-bit word with the version in its top 6 bits.
            int remainder = version;
            for (int i = 0; i < 12; i++)
            {
                remainder = (remainder << 1) ^ ((remainder >> 11) * 0x1F25);
            }
            int bits = (version << 12) | remainder;
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((bits >> i) & 1) != 0;
                // Bit i lands at row i/3, column size − 11 + i%3 in the top-right 6×3 block, and
                // transposed in the bottom-left block. For example, bit 0 goes to (0, size − 11)
                // and to (size − 11, 0).
                int a = size - 11 + i % 3;
                int b = i / 3;
                SetFunctionModule(b, a, bit, modules, isFunc);
                SetFunctionModule(a, b, bit, modules, isFunc);
            }
        }
    }

    /// <summary>
    /// A 9×9 square is painted around the center: distances 0, 1 and 3 are dark, while distance 2
    /// and the distance-4 separator ring are light. Clipping is needed because corner centers sit
    /// only 3 cells from the edge, so part of the separator falls outside the grid.
    /// </summary>
    private static void DrawFinderPattern(int centerR, int centerC, int size, bool[,] modules, bool[,] isFunc)
    {
        for (int dy = -4; dy <= 4; dy++)
        {
            for (int dx = -4; dx <= 4; dx++)
            {
                int r = centerR + dy, c = centerC + dx;
                if (r < 0 || r >= size || c < 0 || c >= size)
                {
                    continue;
                }
                int dist = Math.Max(Math.Abs(dx), Math.Abs(dy));
                bool dark = dist != 2 && dist != 4;
                SetFunctionModule(r, c, dark, modules, isFunc);
            }
        }
    }

    /// <summary>
    /// The walk covers two-column strips from the right edge leftward, alternately upward and
    /// downward, and fills the right column before the left. Codeword bits go in MSB first.
    /// Function cells are skipped without consuming a bit.
    /// </summary>
    private static void PlaceCodewordsZigZag(byte[] codewords, int size, bool[,] modules, bool[,] isFunc)
    {
        int bitIndex = 0;
        int totalBits = codewords.Length * 8;
        // Columns are visited right-to-left in pairs, skipping the vertical timing strip.
        for (int right = size - 1; right >= 1; right -= 2)
        {
            // Jumping from 6 to 5 makes the strip columns 5 and 4, so the timing column is never
            // used. The loop's −2 then continues at 3.
            if (right == 6)
            {
                right = 5;
            }
            for (int vert = 0; vert < size; vert++)
            {
                // The direction alternates strip by strip. For version 1 (size 21), column 20 runs
                // upward from the bottom, 18 downward, 16 upward, and after the jump column 5 runs
                // downward.
                int actualRow = ((right + 1) & 2) == 0 ? size - 1 - vert : vert;
                for (int j = 0; j < 2; j++)
                {
                    int x = right - j;
                    if (isFunc[actualRow, x])
                    {
                        continue;
                    }
                    // bitIndex >> 3 picks the codeword and 7 − (bitIndex & 7) picks the bit from
                    // its MSB. Cells left after the last bit stay light.
                    bool dark = bitIndex < totalBits && ((codewords[bitIndex >> 3] >> (7 - (bitIndex & 7))) & 1) != 0;
                    modules[actualRow, x] = dark;
                    bitIndex++;
                }
            }
        }
    }

    /// <summary>
    /// x is the column and y is the row. Each non-function cell whose condition holds is inverted,
    /// so patterns and reserved format cells keep their values. A mask outside 0–7 changes nothing.
    /// </summary>
    private static void ApplyMask(int mask, int size, bool[,] modules, bool[,] isFunc)
    {
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (isFunc[y, x])
                {
                    continue;
                }
                bool invert = mask switch
                {
                    0 => (x + y) % 2 == 0,
                    1 => y % 2 == 0,
                    2 => x % 3 == 0,
                    3 => (x + y) % 3 == 0,
                    4 => (y / 2 + x / 3) % 2 == 0,
                    5 => (x * y % 2) + (x * y % 3) == 0,
                    6 => ((x * y % 2) + (x * y % 3)) % 2 == 0,
                    7 => (((x + y) % 2) + (x * y % 3)) % 2 == 0,
                    _ => false,
                };
                if (invert)
                {
                    modules[y, x] = !modules[y, x];
                }
            }
        }
    }

    /// <summary>
    /// The 15-bit word is built from 5 data bits plus a 10-bit remainder from shift-and-xor against
    /// 0x537, then XORed with 0x5412; mask 0 gives data 8. It is written twice, bit 14 first, into
    /// the cells DrawFunctionPatterns reserved.
    /// </summary>
    private static void DrawFormatBits(int mask, int size, bool[,] modules)
    {
        int data = (0b01 << 3) | mask; // ECC level L (01) + mask pattern id
        int rem = data;
        for (int i = 0; i < 10; i++)
        {
            rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        }
        int bits = ((data << 10) | rem) ^ 0x5412;

        // First copy: vertical (col 8) + horizontal (row 8) near TL finder.
        for (int i = 0; i <= 5; i++)
        {
            // Row 8, columns 0–5 get bits 14–9. Column 6 is timing, so bit 8 moves to column 7.
            modules[8, i] = GetBit(bits, 14 - i);
        }
        modules[8, 7] = GetBit(bits, 8);
        modules[8, 8] = GetBit(bits, 7);
        modules[7, 8] = GetBit(bits, 6);
        // Rows 5 down to 0 of column 8 get bits 5 down to 0, again skipping timing row 6.
        for (int i = 9; i < 15; i++)
        {
            modules[14 - i, 8] = GetBit(bits, 14 - i);
        }

        // Second copy: horizontal row near BL/top-right + vertical column near BL.
        for (int i = 0; i < 7; i++)
        {
            // Column 8 from the bottom row upward gets bits 14–8. Row 8's last 8 columns then get
            // bits 7–0, left to right.
            modules[size - 1 - i, 8] = GetBit(bits, 14 - i);
        }
        for (int i = 7; i < 15; i++)
        {
            modules[8, size - 15 + i] = GetBit(bits, 14 - i);
        }
    }

    // ----------------------------------------------------------------------
    // Mask penalty evaluation (ISO/IEC 18004 §7.8.3)
    // ----------------------------------------------------------------------

    private static int ComputePenalty(int size, bool[,] m)
    {
        // Only runs of same-colored modules along rows and columns are scored. A run adds 3 when
        // it reaches 5 and 1 more for each further module, so a run of 7 costs 3 + 1 + 1 = 5. The
        // count restarts at every row and column.
        int penalty = 0;

        // Adjacent same-color runs (≥5)
        for (int y = 0; y < size; y++)
        {
            int runLen = 1;
            for (int x = 1; x < size; x++)
            {
                if (m[y, x] == m[y, x - 1])
                {
                    runLen++;
                    if (runLen == 5) penalty += 3;
                    else if (runLen > 5) penalty++;
                }
                else
                {
                    runLen = 1;
                }
            }
        }
        for (int x = 0; x < size; x++)
        {
            int runLen = 1;
            for (int y = 1; y < size; y++)
            {
                if (m[y, x] == m[y - 1, x])
                {
                    runLen++;
                    if (runLen == 5) penalty += 3;
                    else if (runLen > 5) penalty++;
                }
                else
                {
                    runLen = 1;
                }
            }
        }

        return penalty;
    }

    // ----------------------------------------------------------------------
    // SVG emission
    // ----------------------------------------------------------------------

    private static string RenderSvg(bool[,] grid, int size, int border)
    {
        // The viewBox is in module units, so one module is one user unit, and the fixed 200×200
        // size scales it. For example, version 1 with border 3 gives a 27-unit view.
        int dim = size + border * 2;
        StringBuilder sb = new(size * size * 6);
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {dim} {dim}\" shape-rendering=\"crispEdges\" width=\"200\" height=\"200\">");
        // The white rectangle also covers the quiet zone, so light modules need no shapes of their
        // own.
        sb.Append($"<rect width=\"{dim}\" height=\"{dim}\" fill=\"#ffffff\" rx=\"1.5\"/>");
        sb.Append("<path fill=\"#0b1120\" d=\"");
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                if (grid[y, x])
                {
                    // Each dark module becomes a closed 1×1 square subpath in a single path
                    // element, shifted by the border.
                    sb.Append($"M{x + border},{y + border}h1v1h-1z");
                }
            }
        }
        sb.Append("\"/></svg>");
        return sb.ToString();
    }

    // ----------------------------------------------------------------------
    // Reed-Solomon over GF(2^8), primitive polynomial 0x11D
    // ----------------------------------------------------------------------

    private static byte[] BuildReedSolomonGenerator(int degree)
    {
        // The result holds the coefficients of the product of (x − 2^i) for i = 0 to degree − 1,
        // highest power first, with the leading 1 left implicit. Each outer pass multiplies in
        // place by (x − root): each coefficient is multiplied by root and the next coefficient is
        // added in. Then root doubles in the field.
        byte[] coeffs = new byte[degree];
        coeffs[degree - 1] = 1;
        byte root = 1;
        for (int i = 0; i < degree; i++)
        {
            for (int j = 0; j < degree; j++)
            {
                coeffs[j] = GfMultiply(coeffs[j], root);
                if (j + 1 < degree)
                {
                    coeffs[j] ^= coeffs[j + 1];
                }
            }
            root = GfMultiply(root, 0x02);
        }
        return coeffs;
    }

    /// <summary>
    /// Polynomial long division of the block (times x^degree) by the generator. Per byte, the
    /// factor is the byte XOR the leading remainder term; the remainder then shifts left and the
    /// generator scaled by that factor is XORed in. What remains is the block's EccPerBlock parity
    /// bytes.
    /// </summary>
    private static byte[] ComputeReedSolomonRemainder(byte[] data, byte[] gen)
    {
        byte[] remainder = new byte[gen.Length];
        foreach (byte b in data)
        {
            byte factor = (byte)(b ^ remainder[0]);
            Array.Copy(remainder, 1, remainder, 0, remainder.Length - 1);
            remainder[^1] = 0;
            for (int i = 0; i < gen.Length; i++)
            {
                remainder[i] ^= GfMultiply(gen[i], factor);
            }
        }
        return remainder;
    }

    /// <summary>
    /// The bits of y are taken from the MSB down: the running result doubles, reduced when bit 7
    /// was set before the shift, and x is added when the bit is 1. For example, 0x80 × 0x02 reaches
    /// 0x80 at bit 1, and the final doubling gives 0x100 ^ 0x11D = 0x1D.
    /// </summary>
    private static byte GfMultiply(byte x, byte y)
    {
        int result = 0;
        for (int i = 7; i >= 0; i--)
        {
            result = (result << 1) ^ ((result >> 7) * 0x11D);
            result ^= ((y >> i) & 1) * x;
        }
        return (byte)result;
    }

    // ----------------------------------------------------------------------
    // Low-level helpers
    // ----------------------------------------------------------------------

    private static void SetFunctionModule(int r, int c, bool dark, bool[,] m, bool[,] f)
    {
        // Flagging the cell keeps zigzag placement and masking from overwriting it.
        m[r, c] = dark;
        f[r, c] = true;
    }

    private static void AppendBits(List<bool> bits, int val, int len)
    {
        // len bits of val are appended MSB first. Higher bits of val are dropped, and len 0
        // appends nothing.
        for (int i = len - 1; i >= 0; i--)
        {
            bits.Add(((val >> i) & 1) != 0);
        }
    }

    private static bool GetBit(int val, int idx) => ((val >> idx) & 1) != 0;

    // ----------------------------------------------------------------------
    // QR version parameter table (ECC=L) — data codewords + RS block layout.
    // ----------------------------------------------------------------------

    private static readonly (int TotalDataCodewords, int EccPerBlock, int Group1Blocks, int Group1DataCodewords,
        int Group2Blocks, int Group2DataCodewords)[] VersionTableL =
    [
        (0, 0, 0, 0, 0, 0),
        (19, 7, 1, 19, 0, 0),
        (34, 10, 1, 34, 0, 0),
        (55, 15, 1, 55, 0, 0),
        (80, 20, 1, 80, 0, 0),
        (108, 26, 1, 108, 0, 0),
        (136, 18, 2, 68, 0, 0),
        (156, 20, 2, 78, 0, 0),
        (194, 24, 2, 97, 0, 0),
        (232, 30, 2, 116, 0, 0),
        (274, 18, 2, 68, 2, 69),
    ];

    /// <summary>
    /// The table is indexed by version; entries 0 and 1 are empty, so version 1 draws no alignment
    /// patterns. Each list starts at 6 and ends at size − 7 (25 − 7 = 18 for version 2), and every
    /// pairing of two values is a candidate center.
    /// </summary>
    private static readonly int[][] AlignmentCenters =
    [
        [],
        [],
        [6, 18],
        [6, 22],
        [6, 26],
        [6, 30],
        [6, 34],
        [6, 22, 38],
        [6, 24, 42],
        [6, 26, 46],
        [6, 28, 50],
    ];
}
