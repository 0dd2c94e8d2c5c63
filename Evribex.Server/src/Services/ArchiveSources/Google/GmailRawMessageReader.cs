/*
 * Decodes base64url text one input byte at a time: each character adds six bits to an accumulator,
 * each whole byte goes into a 4096-byte array, and a full array is copied into the spill buffer,
 * subject to the size limit.
 */
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>Gmail message download in RFC 822 wire form.</summary>
public static partial class GmailRawMessageReader
{
    /// <summary>
    /// Forward-only base64url decoder writing decoded bytes into a spill buffer bounded by a size limit.
    /// </summary>
    private sealed partial class Base64UrlDecoder(MimeSpillBuffer spill, long limit)
    {
        private readonly byte[] _out = new byte[4096];
        private int _outLen;
        private int _acc;
        private int _bits;

        public void Add(byte c)
        {
            var v = c < 128 ? Map[c] : (sbyte)-1;
            if (v < 0)
            {
                // Line breaks, spaces and padding are skipped, so wrapped or padded input still
                // decodes; any other unmapped byte, including every byte of 128 or above, throws.
                if (c is (byte)'\n' or (byte)'\r' or (byte)' ' or (byte)'=') return;
                throw new GoogleArchiveException("Gmail raw value is not base64url.",
                    GoogleErrorKind.Failed);
            }
            _acc = (_acc << 6) | (byte)v;
            _bits += 6;
            if (_bits >= 8)
            {
                _bits -= 8;
                // Example: two characters give 12 bits. The top eight are emitted and 4 remain,
                // and the mask keeps only those 4 low bits.
                _out[_outLen++] = (byte)(_acc >> _bits);
                _acc &= (1 << _bits) - 1;
                if (_outLen == _out.Length) Flush();
            }
        }

        private void Flush()
        {
            if (_outLen == 0) return;
            // The limit counts decoded bytes already spilled plus this batch, and an oversized
            // batch is not written.
            if (spill.Length + _outLen > limit)
                throw new GoogleArchiveException($"Message exceeds the size limit of {limit} bytes.",
                    GoogleErrorKind.Failed, errors: "tooLarge");
            spill.Write(_out.AsSpan(0, _outLen));
            _outLen = 0;
        }
    }
}
