// Stand-in for the outside Kerberos.NET library (not served by NuGet here): the keytab file.
// Reads the MIT keytab format (versions 0x0501 and 0x0502) into its entries so the diagnostics
// can list them; the keys are kept as stored and used for nothing else in this build.
using System.Buffers.Binary;
using System.Text;
using Kerberos.NET.Entities;

namespace Kerberos.NET.Crypto;

/// <summary>One keytab entry: principal, key version and key.</summary>
public class KeyEntry
{
    public KeyEntry(KerberosKey key)
    {
        Key = key;
        Principal = key.Principal;
        EncryptionType = key.EncryptionType;
        Version = key.Version ?? 0;
    }

    public PrincipalName? Principal { get; }
    public int Version { get; }
    public EncryptionType? EncryptionType { get; }
    public KerberosKey? Key { get; }
}

/// <summary>A keytab: the service keys a Kerberos acceptor holds.</summary>
public class KeyTable
{
    public KeyTable(params KerberosKey[] keys)
    {
        Entries = keys.Select(k => new KeyEntry(k)).ToList();
    }

    /// <summary>Reads a keytab file. Throws InvalidDataException on a malformed file.</summary>
    public KeyTable(byte[] keytab)
    {
        Entries = Read(keytab);
    }

    public ICollection<KeyEntry> Entries { get; }

    private static List<KeyEntry> Read(byte[] data)
    {
        if (data.Length < 2 || data[0] != 0x05 || data[1] is not (0x01 or 0x02))
            throw new InvalidDataException("Not a keytab file (unknown version).");
        var v1 = data[1] == 0x01;
        var entries = new List<KeyEntry>();
        var pos = 2;
        while (pos + 4 <= data.Length)
        {
            var size = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
            pos += 4;
            if (size == 0) break;
            // A negative size marks a deleted entry (a hole) of that many bytes.
            if (size < 0) { pos += -size; continue; }
            if (pos + size > data.Length) throw new InvalidDataException("Keytab entry runs past the end of the file.");
            var entry = data.AsSpan(pos, size);
            pos += size;

            var p = 0;
            int components = ReadUInt16(entry, ref p);
            // Version 1 counts the realm among the components.
            if (v1) components--;
            var realm = ReadString(entry, ref p);
            var names = new string[components];
            for (var i = 0; i < components; i++) names[i] = ReadString(entry, ref p);
            var nameType = v1 ? PrincipalNameType.NT_PRINCIPAL : (PrincipalNameType)ReadUInt32(entry, ref p);
            ReadUInt32(entry, ref p);                       // timestamp
            int version = ReadByte(entry, ref p);
            var etype = (EncryptionType)ReadUInt16(entry, ref p);
            int keyLength = ReadUInt16(entry, ref p);
            if (p + keyLength > entry.Length) throw new InvalidDataException("Keytab key runs past its entry.");
            var key = entry.Slice(p, keyLength).ToArray();
            p += keyLength;
            // A 32-bit key version may follow; when not zero it replaces the 8-bit one.
            if (p + 4 <= entry.Length)
            {
                var version32 = (int)ReadUInt32(entry, ref p);
                if (version32 != 0) version = version32;
            }
            var principal = new PrincipalName(nameType, realm, names);
            entries.Add(new KeyEntry(new KerberosKey(key, null, principal, null, null, null, etype, default, null, version)));
        }
        return entries;
    }

    private static byte ReadByte(ReadOnlySpan<byte> s, ref int p)
    {
        if (p + 1 > s.Length) throw new InvalidDataException("Keytab entry is truncated.");
        return s[p++];
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> s, ref int p)
    {
        if (p + 2 > s.Length) throw new InvalidDataException("Keytab entry is truncated.");
        var v = BinaryPrimitives.ReadUInt16BigEndian(s[p..]);
        p += 2;
        return v;
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> s, ref int p)
    {
        if (p + 4 > s.Length) throw new InvalidDataException("Keytab entry is truncated.");
        var v = BinaryPrimitives.ReadUInt32BigEndian(s[p..]);
        p += 4;
        return v;
    }

    private static string ReadString(ReadOnlySpan<byte> s, ref int p)
    {
        int length = ReadUInt16(s, ref p);
        if (p + length > s.Length) throw new InvalidDataException("Keytab entry is truncated.");
        var text = Encoding.UTF8.GetString(s.Slice(p, length));
        p += length;
        return text;
    }
}
