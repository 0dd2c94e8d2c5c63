/*
 * Talks to a clamd daemon over plain TCP. PingAsync sends a null-terminated PING and checks the
 * reply for PONG. ScanBytesAsync streams the message bytes with the INSTREAM command and reads the
 * result line. Each call opens and disposes its own connection, so the two methods share no state.
 * PingAsync never throws and reports failure inside its tuple. ScanBytesAsync lets connection and
 * I/O errors through, and throws when the reply is neither a FOUND nor an OK line.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace Evribex.Security.Spam;

/// <summary>
/// ClamAV-Anbindung über das clamd-INSTREAM-Protokoll per TCP
/// direkt auf den Rohbytes der Nachricht.
/// </summary>
public sealed class ClamAvInstreamScanner
{
    /// <summary>
    /// PING/PONG — Erreichbarkeit des clamd gegen den laufenden Dienst prüfen.
    /// </summary>
    public async Task<(bool Available, int DurationMs, string Detail)> PingAsync(
        string host, int port, CancellationToken ct = default)
    {
        // The linked source ends the probe after 2.5 s or when the caller cancels, whichever comes
        // first. That one budget covers connect, write and read together.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(TimeSpan.FromMilliseconds(2500));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, probeCts.Token).ConfigureAwait(false);
            await using var stream = tcp.GetStream();

            // The "z" prefix selects clamd's null-terminated command form, so the trailing \0 ends
            // the command.
            await stream.WriteAsync("zPING\0"u8.ToArray(), probeCts.Token).ConfigureAwait(false);
            await stream.FlushAsync(probeCts.Token).ConfigureAwait(false);

            var buf = new byte[128];
            // One read of up to 128 bytes; the reply is judged only on what arrived in that read.
            var read = await stream.ReadAsync(buf, probeCts.Token).ConfigureAwait(false);
            sw.Stop();
            var response = Encoding.ASCII.GetString(buf, 0, read).Trim('\0', '\n', '\r', ' ');
            // The probe counts as available when PONG appears anywhere in the trimmed reply, in
            // any case. The duration is floored at 1 ms, so a very fast probe never reports 0.
            return (response.Contains("PONG", StringComparison.OrdinalIgnoreCase),
                    Math.Max(1, (int)sw.ElapsedMilliseconds),
                    response.Contains("PONG", StringComparison.OrdinalIgnoreCase)
                        ? $"clamd {host}:{port} -> {response}"
                        : $"Unerwartete Antwort: {response}");
        }
        catch (Exception ex)
        {
            // Every exception, including the cancellation caused by the 2.5 s timeout, becomes an
            // unavailable result instead of propagating.
            sw.Stop();
            return (false, Math.Max(1, (int)sw.ElapsedMilliseconds), $"clamd {host}:{port} nicht erreichbar: {ex.Message}");
        }
    }

    /// <summary>
    /// INSTREAM-Scan: Daten in Chunks zu 32 KiB mit 4-Byte-Längenpräfix (Big Endian),
    /// abgeschlossen durch einen Null-Chunk.
    /// </summary>
    /// <returns>Infektionsstatus und Virenname, `null` falls sauber.</returns>
    public async Task<(bool IsInfected, string? Virus)> ScanBytesAsync(
        byte[] rawMessageBytes, string host, int port, CancellationToken ct = default)
    {
        // Only the caller's token limits this call, and unlike PingAsync its exceptions reach the
        // caller.
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        await using var stream = tcp.GetStream();

        await stream.WriteAsync("zINSTREAM\0"u8.ToArray(), ct).ConfigureAwait(false);

        var offset = 0;
        var lenPrefix = new byte[4];
        // For 70,000 bytes the chunks are 32,768, 32,768 and 4,464, each sent after its big-endian
        // length. An empty array skips the loop and sends only the terminator.
        while (offset < rawMessageBytes.Length)
        {
            var chunk = Math.Min(32 * 1024, rawMessageBytes.Length - offset);
            BinaryPrimitives.WriteInt32BigEndian(lenPrefix, chunk);
            await stream.WriteAsync(lenPrefix, ct).ConfigureAwait(false);
            await stream.WriteAsync(rawMessageBytes.AsMemory(offset, chunk), ct).ConfigureAwait(false);
            offset += chunk;
        }

        // The zero-length chunk tells clamd the stream is complete; without it the read below
        // would wait for a verdict that never comes.
        BinaryPrimitives.WriteInt32BigEndian(lenPrefix, 0);
        await stream.WriteAsync(lenPrefix, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        var respBuf = new byte[512];
        var respRead = await stream.ReadAsync(respBuf, ct).ConfigureAwait(false);
        var response = Encoding.ASCII.GetString(respBuf, 0, respRead).Trim('\0', '\n', '\r', ' ');

        // For example, "stream: Foo.Bar FOUND" loses its prefix and suffix and yields the virus
        // name "Foo.Bar".
        if (response.EndsWith("FOUND", StringComparison.OrdinalIgnoreCase))
        {
            // Format: "stream: <VirusName> FOUND"
            var virus = response.Replace("stream:", "", StringComparison.OrdinalIgnoreCase)
                                .Replace("FOUND", "", StringComparison.OrdinalIgnoreCase)
                                .Trim();
            return (true, virus);
        }

        // Any other reply, such as an error line, becomes an IOException, so a failed scan is
        // never reported as clean.
        if (!response.EndsWith("OK", StringComparison.OrdinalIgnoreCase))
            throw new IOException($"clamd {host}:{port} lieferte keine Scan-Antwort: {response}");

        return (false, null);
    }
}
