using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

public static partial class GmailRawMessageReader
{
    /// <summary>Base64url alphabet: value of each ASCII byte, -1 where it is not part of it.</summary>
    private static readonly sbyte[] Map = BuildMap();

    private static sbyte[] BuildMap()
    {
        var map = new sbyte[128];
        Array.Fill(map, (sbyte)-1);
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        for (var i = 0; i < alphabet.Length; i++) map[alphabet[i]] = (sbyte)i;
        return map;
    }

    /// <summary>
    /// Reads a <c>messages.get?format=raw</c> response as it streams in: the base64url value of the
    /// top-level "raw" member is decoded straight into <paramref name="spill"/> (at most
    /// <paramref name="limit"/> bytes), the rest of the JSON comes back as a document with "raw" left
    /// empty. A response without a raw value fails.
    /// </summary>
    public static async Task<JsonDocument> ReadAsync(Stream body, MimeSpillBuffer spill, long limit, CancellationToken ct)
    {
        var skeleton = new MemoryStream();
        var decoder = new Base64UrlDecoder(spill, limit);
        var buffer = new byte[16 * 1024];
        var depth = 0;
        var inString = false;
        var escaped = false;
        var inRaw = false;
        var sawRaw = false;
        var expectRawValue = false;
        var key = new List<byte>(8);
        var lastString = string.Empty;
        int n;
        while ((n = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            for (var i = 0; i < n; i++)
            {
                var b = buffer[i];
                if (inRaw)
                {
                    if (b == (byte)'"')
                    {
                        inRaw = false;
                        skeleton.WriteByte(b);
                    }
                    else
                    {
                        decoder.Add(b);
                    }
                    continue;
                }
                if (inString)
                {
                    skeleton.WriteByte(b);
                    if (escaped) { escaped = false; if (key.Count <= 8) key.Add(b); continue; }
                    if (b == (byte)'\\') { escaped = true; continue; }
                    if (b == (byte)'"')
                    {
                        inString = false;
                        lastString = key.Count <= 8 ? System.Text.Encoding.UTF8.GetString(key.ToArray()) : string.Empty;
                    }
                    else if (key.Count <= 8) key.Add(b);
                    continue;
                }
                switch (b)
                {
                    case (byte)'"':
                        if (expectRawValue)
                        {
                            expectRawValue = false;
                            inRaw = true;
                            sawRaw = true;
                            skeleton.WriteByte(b);
                            continue;
                        }
                        inString = true;
                        key.Clear();
                        break;
                    case (byte)':':
                        // Only the top-level member named raw carries the message.
                        expectRawValue = depth == 1 && lastString == "raw";
                        break;
                    case (byte)'{' or (byte)'[':
                        depth++;
                        expectRawValue = false;
                        break;
                    case (byte)'}' or (byte)']':
                        depth--;
                        expectRawValue = false;
                        break;
                    case (byte)',':
                        lastString = string.Empty;
                        expectRawValue = false;
                        break;
                    default:
                        if (b is not ((byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')) expectRawValue = false;
                        break;
                }
                skeleton.WriteByte(b);
            }
        }
        if (!sawRaw || inRaw)
            throw new GoogleArchiveException("Gmail returned the message without its raw content.", GoogleErrorKind.Failed);
        decoder.Complete();
        skeleton.Position = 0;
        return JsonDocument.Parse(skeleton);
    }

    private sealed partial class Base64UrlDecoder
    {
        /// <summary>Writes what is still buffered; called once the raw value has ended.</summary>
        public void Complete() => Flush();
    }
}
