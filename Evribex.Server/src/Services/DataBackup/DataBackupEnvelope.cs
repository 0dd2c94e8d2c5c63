using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Server.Services.DataBackup;

public static partial class DataBackupEnvelope
{
    /// <summary>
    /// Raw holds the exact header bytes; decryption uses them as associated data, so they must
    /// match what the encryptor wrote byte for byte.
    /// </summary>
    public sealed record Header(byte Flags, byte Cipher, string DataKeyId,
        byte[] NoncePrefix, int ChunkSize, byte[] Raw)
    {
        /// <summary>Flag bit 0: the plaintext is gzip-compressed.</summary>
        public bool Gzip => (Flags & FlagGzip) != 0;
    }

    /// <summary>
    /// Chunked AES-GCM writer: output is the header, then one ciphertext-plus-tag block per chunk.
    /// </summary>
    public sealed partial class EncryptingStream : Stream
    {
        private readonly Stream _out;
        private readonly AesGcm _aes;
        private readonly byte[] _header;
        private readonly byte[] _objectKey;
        private readonly byte[] _prefix;
        private readonly byte[] _buffer;
        private readonly bool _leaveOpen;
        private int _filled;
        private long _index;
        private bool _finished;

        internal EncryptingStream(Stream output, byte[] key, string dataKeyId,
            string objectKey, byte flags, int chunkSize, bool leaveOpen)
        {
            if (key.Length != 32) throw new ArgumentException("AES-256 needs a 32-byte key.", nameof(key));
            // Bounds the chunk buffer; the reader allocates ChunkSize + TagSize + 1 bytes from the
            // header's value.
            if (chunkSize is < 1024 or > MaxChunkSize)
                throw new ArgumentOutOfRangeException(nameof(chunkSize));
            _out = output;
            _aes = new AesGcm(key, TagSize);
            // A fresh random prefix per stream, combined with the chunk index, forms each chunk's
            // nonce.
            _prefix = RandomNumberGenerator.GetBytes(8);
            _header = BuildHeader(flags, dataKeyId, _prefix, chunkSize);
            // The object key goes into every chunk's associated data, so a chunk decrypts only
            // under the same object key.
            _objectKey = Encoding.UTF8.GetBytes(objectKey);
            _buffer = new byte[chunkSize];
            _leaveOpen = leaveOpen;
            _out.Write(_header);                         // header is the first AAD piece
        }

        // Encrypt and emit the buffered chunk. The final chunk's AAD commits to finality, so a
        // stream that lost its tail no longer authenticates.
        private void EmitChunk(bool final)
        {
            // GCM ciphertext has the plaintext's length; an empty final chunk still writes a tag
            // that marks the end.
            var ct = new byte[_filled];
            var tag = new byte[TagSize];
            _aes.Encrypt(Nonce(_prefix, _index),
                plaintext: _buffer.AsSpan(0, _filled),
                ciphertext: ct, tag: tag,
                associatedData: Aad(_header, _objectKey, _index, final));
            _out.Write(ct);
            _out.Write(tag);
            // The index is in both the nonce and the associated data; reordered or dropped chunks
            // fail to authenticate.
            _index++;
            _filled = 0;
        }
    }

    /// <summary>
    /// Reverses EncryptingStream; it releases a chunk's plaintext only after its tag verifies.
    /// </summary>
    public sealed partial class DecryptingStream : Stream
    {
        private readonly Stream _in;
        private readonly AesGcm _aes;
        private readonly Header _header;
        private readonly byte[] _objectKey;
        private readonly byte[] _cipher;
        private readonly byte[] _plain;
        private readonly bool _leaveOpen;
        private int _plainLen;                    // valid bytes in _plain
        private int _plainPos;                    // next byte to hand to the caller
        private long _index;                      // next chunk index
        private bool _done;                       // final chunk authenticated
        private int _carry = -1;  // look-ahead byte read past a full chunk; it starts the next chunk

        internal DecryptingStream(Stream input, byte[] key, Header header,
            string objectKey, bool leaveOpen)
        {
            // Thrown as a CryptographicException so callers handle a wrong-size key like any other
            // decryption failure.
            if (key.Length != 32)
                throw new CryptographicException("Invalid data key.");
            _in = input;
            _aes = new AesGcm(key, TagSize);
            _header = header;
            _objectKey = Encoding.UTF8.GetBytes(objectKey);
            _cipher = new byte[header.ChunkSize + TagSize + 1];          // +1: end-of-message test byte
            _plain = new byte[header.ChunkSize];
            _leaveOpen = leaveOpen;
        }

        private void NextChunk()
        {
            // Reads one byte past a full block, for example ChunkSize 1024 gives 1024 + TagSize +
            // 1. Getting that extra byte proves another chunk follows.
            int want = _header.ChunkSize + TagSize + 1, have = 0;
            if (_carry >= 0) { _cipher[0] = (byte)_carry; have = 1; _carry = -1; }
            while (have < want)
            {
                var n = _in.Read(_cipher, have, want - have);
                // Read may return fewer bytes than asked; only 0 means the input has ended.
                if (n == 0) break;
                have += n;
            }
            // A block holding exactly ChunkSize data bytes with nothing after it also counts as
            // final.
            bool final = have < want;                                     // this is the last chunk
            int ctLen = final ? have : want - 1;                          // leave out the look-ahead byte
            if (!final) _carry = _cipher[want - 1];                       // keep it for the next chunk
            if (ctLen < TagSize)
                throw new CryptographicException("NXB1 object truncated.");  // chunk cut below tag size
            int dataLen = ctLen - TagSize;
            // Decrypt throws on a tag mismatch before _index or _plainLen change, so no
            // unauthenticated bytes are returned.
            _aes.Decrypt(Nonce(_header.NoncePrefix, _index),
                ciphertext: _cipher.AsSpan(0, dataLen),
                tag: _cipher.AsSpan(dataLen, TagSize),
                plaintext: _plain.AsSpan(0, dataLen),
                associatedData: Aad(_header.Raw, _objectKey, _index, final));
            _index++;
            _plainLen = dataLen;
            _plainPos = 0;
            _done = final;                                                // truncation ⇒ this never becomes true
        }
    }
}
