using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// GSSAPI / SPNEGO token handling for Kerberos SSO (RFC 4559): unwraps a
/// client's negotiate token down to its raw AP-REQ, wraps the AP-REP back up,
/// and provides RFC 4121 message wrapping.
/// </summary>
public static class GssToken
{
    public enum TokenKind { Unknown, Krb5, Spnego, Ntlm }

    /// <summary>SPNEGO mech OID 1.3.6.1.5.5.2 (content octets).</summary>
    public static readonly byte[] SpnegoOid = [0x2b, 0x06, 0x01, 0x05, 0x05, 0x02];

    /// <summary>Kerberos V5 mech OID 1.2.840.113554.1.2.2.</summary>
    public static readonly byte[] Krb5Oid = [0x2a, 0x86, 0x48, 0x86, 0xf7, 0x12, 0x01, 0x02, 0x02];

    /// <summary>Microsoft Kerberos OID 1.2.840.48018.1.2.2 (legacy acceptor form).</summary>
    public static readonly byte[] MsKrb5Oid = [0x2a, 0x86, 0x48, 0x82, 0xf7, 0x12, 0x01, 0x02, 0x02];

    // RFC 4121 key-usage values for acceptor and initiator sealing and signing.
    private const int KeyUsageAcceptorSeal = 22;
    private const int KeyUsageAcceptorSign = 23;
    private const int KeyUsageInitiatorSeal = 24;
    private const int KeyUsageInitiatorSign = 25;
    private const byte FlagSentByAcceptor = 0x01, FlagSealed = 0x02, FlagAcceptorSubkey = 0x04;

    /// <summary>NTLMSSP 1.3.6.1.4.1.311.2.2.10.</summary>
    public static readonly byte[] NtlmOid =
        [0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a];

    public static TokenKind Classify(ReadOnlySpan<byte> token)
    {
        // NTLM tokens are raw rather than DER-wrapped, so they are recognised before any DER
        // parsing.
        if (token.Length >= 7 && token[..7].SequenceEqual("NTLMSSP"u8))
            return TokenKind.Ntlm;
        if (!TryReadMechOid(token, out var oid, out _)) return TokenKind.Unknown;
        if (oid.AsSpan().SequenceEqual(SpnegoOid)) return TokenKind.Spnego;
        if (oid.AsSpan().SequenceEqual(Krb5Oid) || oid.AsSpan().SequenceEqual(MsKrb5Oid))
            return TokenKind.Krb5;
        return TokenKind.Unknown;
    }

    /// <summary>
    /// Extracts the inner mechanism token from an initial SPNEGO NegTokenInit,
    /// along with the first mechanism listed in mechTypes. RFC 4178 classes:
    /// NegTokenInit is [0] constructed; its mechToken field is [2].
    /// </summary>
    public static bool TryUnwrapSpnego(ReadOnlySpan<byte> token, out byte[] mechToken, out byte[] mech)
    {
        mechToken = [];
        mech = [];
        if (!TryReadMechOid(token, out var oid, out var rest) ||
            !oid.AsSpan().SequenceEqual(SpnegoOid))
            return false;
        var tr = new DerReader(token[rest..].ToArray());
        if (!tr.TryRead(out var c, out var negToken) || c != 0xa0) return false;
        var seq = new DerReader(negToken);
        if (!seq.TryRead(out var seqTag, out var body) || seqTag != 0x30) return false;
        var f = new DerReader(body);
        // Unknown fields are skipped, and a repeated [2] field replaces the earlier value. Only
        // the first OID of mechTypes is kept.
        while (f.TryRead(out var tag, out var content))
        {
            if (tag == 0xa0) // mechTypes [0]
            {
                var inner = new DerReader(content);
                if (inner.TryRead(out var listTag, out var oids) && listTag == 0x30 &&
                    new DerReader(oids).TryRead(out var oidTag, out var firstOid) && oidTag == 0x06)
                    mech = firstOid;
            }
            else if (tag == 0xa2 && new DerReader(content).TryRead(out var os, out var bytes)
                                 && os == 0x04)
            {
                mechToken = bytes;
            }
        }
        // Success needs a mechToken. The mech output may still be empty.
        return mechToken.Length > 0;
    }

    /// <summary>Returns the bare AP-REQ from a Kerberos GSS token (RFC 1964 4.1.1).</summary>
    public static bool TryGetApReq(ReadOnlySpan<byte> krb5Token, out byte[] apReq)
    {
        apReq = [];
        if (!TryReadMechOid(krb5Token, out var oid, out var rest) ||
            (!oid.AsSpan().SequenceEqual(Krb5Oid) && !oid.AsSpan().SequenceEqual(MsKrb5Oid)))
            return false;
        // The two-byte TOK_ID must follow the OID directly, and 01 00 marks an AP-REQ.
        if (rest + 2 > krb5Token.Length || krb5Token[rest] != 0x01 || krb5Token[rest + 1] != 0x00)
            return false; // TOK_ID must be AP-REQ 01 00
        apReq = krb5Token[(rest + 2)..].ToArray();
        return apReq.Length > 0;
    }

    /// <summary>Wraps a raw AP-REP as an RFC 1964 token for the response leg.</summary>
    public static byte[] WrapApRep(ReadOnlySpan<byte> apRep, byte[]? mechOid = null)
    {
        mechOid ??= Krb5Oid;
        var inner = new List<byte>();
        inner.AddRange(Der(0x06, mechOid));
        inner.Add(0x02); inner.Add(0x00); // TOK_ID = AP-REP
        foreach (var b in apRep) inner.Add(b);
        var content = inner.ToArray();
        return Der(0x60, content);
    }

    /// <summary>
    /// Builds a SPNEGO NegTokenResp for the acceptor's response leg (RFC 4178):
    /// accept-completed with the selected mechanism OID (Kerberos by default)
    /// and an optional responseToken (e.g. the AP-REP).
    /// </summary>
    public static byte[] SpnegoAccept(byte[]? responseToken, byte[]? mechOid = null)
    {
        var fields = new List<byte>();
        fields.AddRange(Der(0xa0, Der(0x0a, [0x00]))); // negState accept-completed
        fields.AddRange(Der(0xa1, Der(0x06, mechOid ?? Krb5Oid))); // supportedMech
        // A null or empty response token omits the responseToken field entirely.
        if (responseToken is { Length: > 0 })
            fields.AddRange(Der(0xa2, Der(0x04, responseToken)));
        // The outer [1] tag marks this as a NegTokenResp, not a NegTokenInit.
        return Der(0xa1, Der(0x30, fields.ToArray()));
    }

    /// <summary>Wraps a Kerberos GSS token as a single-mechanism NegTokenInit.</summary>
    public static byte[] SpnegoInit(ReadOnlySpan<byte> krb5Token, byte[]? mechOid = null)
    {
        var mechTypes = Der(0xa0, Der(0x30, Der(0x06, mechOid ?? Krb5Oid)));
        var mechToken = Der(0xa2, Der(0x04, krb5Token.ToArray()));
        var negTokenInit = Der(0xa0, Der(0x30, [.. mechTypes, .. mechToken]));
        return Der(0x60, [.. Der(0x06, SpnegoOid), .. negTokenInit]);
    }

    public static byte[] Der(byte tag, byte[] content)
    {
        // Example: 200 bytes encode as 81 C8 and 300 bytes as 82 01 2C.
        var lengthBytes = content.Length switch
        {
            < 128 => [(byte)content.Length],
            <= 0xff => new[] { (byte)0x81, (byte)content.Length },
            <= 0xffff => new[] { (byte)0x82, (byte)(content.Length >> 8), (byte)content.Length },
            _ => new[] { (byte)0x83, (byte)(content.Length >> 16), (byte)(content.Length >> 8), (byte)content.Length }
        };
        return [tag, .. lengthBytes, .. content];
    }

    private static bool TryReadMechOid(ReadOnlySpan<byte> token, out byte[] oid, out int restOffset)
    {
        oid = [];
        restOffset = 0;
        var outer = new DerReader(token.ToArray());
        // Every GSS initial-context token starts with the 0x60 application tag. The declared
        // length must stay inside the token.
        if (!outer.TryReadHeader(out var tag, out var length, out var innerOffset) || tag != 0x60 ||
            innerOffset + length > token.Length)
            return false;
        var inner = new DerReader(token.Slice(innerOffset, length).ToArray());
        if (!inner.TryRead(out var oidTag, out var oidContent) || oidTag != 0x06) return false;
        oid = oidContent;
        // This offset is relative to the start of the token and points just past the OID. The
        // mechanism-specific bytes start here: TOK_ID for Kerberos, NegTokenInit for SPNEGO.
        restOffset = innerOffset + inner.Position;
        return true;
    }

    // ---- RFC 4121 Wrap (initiator/acceptor message protection) ----

    /// <summary>
    /// Wraps application data as an RFC 4121 integrity-only token with an
    /// explicit sequence number.
    /// </summary>
    public static byte[] Wrap(ReadOnlySpan<byte> data, Kerberos.NET.Crypto.KerberosKey key,
                              ulong sequence, bool acceptorSubkey, bool fromAcceptor = true)
    {
        var transform = Kerberos.NET.Crypto.CryptoService.CreateTransform(key.EncryptionType)
                        ?? throw new CryptographicException(
                            $"Encryption type {key.EncryptionType} is not supported.");
        var ck = transform.ChecksumSize;

        // The sealed flag is never set, so Wrap only produces integrity tokens.
        byte flags = (byte)((fromAcceptor ? FlagSentByAcceptor : 0) |
                            (acceptorSubkey ? FlagAcceptorSubkey : 0));
        var header = Header(flags, 0, 0, sequence); // signature field zeroed for checksum
        // The checksum input is the data followed by the header, not the order in which the token
        // is sent.
        byte[] plain = [.. data, .. header];
        var sum = transform.MakeChecksum(plain.AsMemory(), key,
            (Kerberos.NET.Crypto.KeyUsage)(fromAcceptor ? KeyUsageAcceptorSign : KeyUsageInitiatorSign),
            Kerberos.NET.Crypto.KeyDerivationMode.Kc, ck);

        // The checksum was computed over a header whose EC and RRC fields were zero. Only now is
        // EC set to the checksum length, so Unwrap must zero these fields again before it checks.
        // RRC stays 0, so the receiver does no rotation. Example: 5 data bytes and a 12-byte
        // checksum give 16 + 5 + 12 = 33 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)ck);
        return [.. header, .. data, .. sum.Span];
    }

    /// <summary>
    /// Validates and unwraps an RFC 4121 token, returning the message bytes or
    /// null when the header or checksum is invalid (or SEAL decryption fails).
    /// </summary>
    public static byte[]? Unwrap(ReadOnlySpan<byte> token, Kerberos.NET.Crypto.KerberosKey key,
                                 bool fromAcceptor = false)
    {
        if (token.Length < 16 || token[0] != 0x05 || token[1] != 0x04 || token[3] != 0xff)
            return null;

        var flags = token[2];
        // The acceptor flag must agree with the expected sender. This keeps a token from being
        // reflected back in the other direction.
        if (((flags & FlagSentByAcceptor) != 0) != fromAcceptor) return null; // wrong direction
        var ec = BinaryPrimitives.ReadUInt16BigEndian(token[4..]);
        var rrc = BinaryPrimitives.ReadUInt16BigEndian(token[6..]);

        // Unlike Wrap, an unsupported encryption type yields null here instead of an exception.
        var transform = Kerberos.NET.Crypto.CryptoService.CreateTransform(key.EncryptionType);
        if (transform is null) return null;

        var body = token[16..].ToArray();
        // RRC: undo the sender's right rotation.
        if (body.Length != 0 && rrc % body.Length != 0)
        {
            // This rotates left by RRC modulo the body length. Example: a 10-byte body with RRC 13
            // moves bytes 3..9 ahead of bytes 0..2.
            int left = rrc % body.Length;
            body = [.. body.AsSpan(left), .. body.AsSpan(0, left)];
        }

        var header = token[..16].ToArray();

        try
        {
            if ((flags & FlagSealed) != 0)
            {
                var decrypted = transform.Decrypt(body,
                    key, (Kerberos.NET.Crypto.KeyUsage)(fromAcceptor ? KeyUsageAcceptorSeal : KeyUsageInitiatorSeal)).ToArray();
                // The plaintext must hold at least the EC filler plus the 16-byte header copy, or
                // the slices below would be negative.
                if (decrypted.Length < 16 + ec) return null;

                var trailer = decrypted.AsSpan(decrypted.Length - 16).ToArray();
                var expected = (byte[])header.Clone();
                // The header copy inside the sealed plaintext carries RRC as zero, so only RRC is
                // cleared before comparing. EC must match as sent.
                expected[6] = expected[7] = 0;
                if (!CryptographicOperations.FixedTimeEquals(trailer, expected)) return null;

                // This strips the EC filler bytes and the trailing 16-byte header copy. Example:
                // 40 decrypted bytes with EC 4 leave a 20-byte message.
                return decrypted.AsSpan(0, decrypted.Length - 16 - ec).ToArray();
            }

            // EC must match the transform's own checksum size.
            int expectedCk = transform.ChecksumSize;
            // EC must equal the checksum size, since the checksum is taken as the body's last EC
            // bytes.
            if (ec != expectedCk || body.Length < expectedCk) return null;

            var message = body.AsSpan(0, body.Length - expectedCk).ToArray();
            var receivedSum = body.AsSpan(body.Length - expectedCk).ToArray();
            // This mirrors Wrap: EC and RRC are zeroed before the checksum is recomputed.
            // Otherwise the sender's checksum could never match.
            header[4] = header[5] = header[6] = header[7] = 0;

            byte[] input = [.. message, .. header];
            var computed = transform.MakeChecksum(input.AsMemory(), key,
                (Kerberos.NET.Crypto.KeyUsage)(fromAcceptor ? KeyUsageAcceptorSign : KeyUsageInitiatorSign),
                Kerberos.NET.Crypto.KeyDerivationMode.Kc, expectedCk);

            return CryptographicOperations.FixedTimeEquals(computed.Span, receivedSum)
                ? message : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Decryption and checksum failures from the transform become null, like every other
            // rejection.
            return null;
        }
    }

    private static byte[] Header(byte flags, ushort ec, ushort rrc, ulong seq)
    {
        var h = new byte[16];
        h[0] = 0x05; h[1] = 0x04; h[2] = flags; h[3] = 0xff;
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(4), ec);
        BinaryPrimitives.WriteUInt16BigEndian(h.AsSpan(6), rrc);
        BinaryPrimitives.WriteUInt64BigEndian(h.AsSpan(8), seq);
        return h;
    }

    /// <summary>
    /// Initiator-side Wrap (RFC 4121 integrity token with explicit sequence number).
    /// </summary>
    public static byte[] WrapAsInitiator(ReadOnlySpan<byte> data,
                                    Kerberos.NET.Crypto.KerberosKey key, ulong sequence)
        => Wrap(data, key, sequence, acceptorSubkey: false, fromAcceptor: false);

    /// <summary>
    /// Returns the subkey when one is present, otherwise the session key.
    /// </summary>
    public static Kerberos.NET.Crypto.KerberosKey MessageKey(
        Kerberos.NET.Crypto.KerberosKey sessionKey, Kerberos.NET.Entities.KrbEncryptionKey? subkey)
        => subkey?.AsKey() ?? sessionKey;

    /// <summary>
    /// Each TryRead advances Position past one whole TLV. Reads work on the array passed in.
    /// </summary>
    private sealed class DerReader(byte[] data)
    {
        public int Position { get; private set; }

        public bool TryReadHeader(out byte tag, out int length, out int headerLength)
        {
            tag = 0; length = 0; headerLength = 0;
            var pos = Position;
            if (pos + 2 > data.Length) return false;
            tag = data[pos++];
            var lb = data[pos++];
            if (lb < 128)
            {
                length = lb;
            }
            else
            {
                int octets = lb & 0x7f;
                // Indefinite length (0x80) is rejected. Lengths are capped at three octets, so the
                // value stays within a non-negative int.
                if (octets == 0 || octets > 3 || pos + octets > data.Length) return false;
                for (int i = 0; i < octets; i++) length = (length << 8) | data[pos++];
            }
            headerLength = pos - Position;
            // The header counts as valid only when the whole content fits in the remaining buffer.
            return length >= 0 && pos + length <= data.Length;
        }

        public bool TryRead(out byte tag, out byte[] content)
        {
            content = [];
            if (!TryReadHeader(out tag, out var length, out var headerLength)) return false;
            content = data.AsSpan(Position + headerLength, length).ToArray();
            Position += headerLength + length;
            return true;
        }
    }
}
