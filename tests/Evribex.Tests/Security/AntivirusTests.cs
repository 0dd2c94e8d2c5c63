/*
 * Checks the clamd virus scan against a fake clamd that the test runs on a free loopback port. The
 * fake server answers the INSTREAM exchange, and the inspector's settings point at its port. One
 * message carries the EICAR test string as an attachment and must be rejected with a 554. The
 * scanner is then called directly: clean mail must pass, and a scan that cannot reach clamd must
 * be reported as incomplete rather than infected.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using Evribex.Security.Inbound;
using Evribex.Security.Spam;
using Xunit;

namespace Evribex.Tests.Security;

public sealed class AntivirusTests
{
    /// <summary>
    /// Answers the clamd INSTREAM protocol on 127.0.0.1: "stream: Eicar-Signature FOUND" when the
    /// streamed data holds the EICAR test string, "stream: OK" otherwise.
    /// </summary>
    private static async Task ServeClamdAsync(TcpListener listener, CancellationToken ct)
    {
        // Serves one client at a time until the token is cancelled, and closes each connection
        // after it has sent the reply.
        while (!ct.IsCancellationRequested)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            var stream = client.GetStream();
            var command = new List<byte>();
            // Reads the command byte by byte up to its NUL terminator or the end of the stream;
            // the command itself is not checked.
            while (true)
            {
                var b = stream.ReadByte();
                if (b <= 0) break;
                command.Add((byte)b);
            }
            var data = new MemoryStream();
            var prefix = new byte[4];
            // The data arrives in chunks, each with a 4-byte big-endian length in front; a length
            // of zero ends the stream, so "hello" arrives as 00 00 00 05, the five bytes, then 00
            // 00 00 00.
            while (true)
            {
                await stream.ReadExactlyAsync(prefix, ct);
                var length = BinaryPrimitives.ReadInt32BigEndian(prefix);
                if (length == 0) break;
                var chunk = new byte[length];
                await stream.ReadExactlyAsync(chunk, ct);
                data.Write(chunk);
            }
            // Matches only on the text in the middle of the EICAR string, so any message holding
            // that text counts as infected.
            var infected = Encoding.ASCII.GetString(data.ToArray()).Contains("EICAR-STANDARD-ANTIVIRUS-TEST-FILE");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(infected ? "stream: Eicar-Signature FOUND\0" : "stream: OK\0"), ct);
        }
    }

    [Fact]
    public async Task Message_carrying_a_virus_is_rejected_when_clamav_reports_it()
    {
        // Port 0 lets the system pick a free port; LocalEndpoint reports the port it picked.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var cts = new CancellationTokenSource();
        var server = Task.Run(() => ServeClamdAsync(listener, cts.Token));
        try
        {
            using var host = new SecurityHost(new Dictionary<string, string?>
            {
                ["AntiSpam:ClamAvEnabled"] = "true",
                ["AntiSpam:ClamAvHost"] = "127.0.0.1",
                ["AntiSpam:ClamAvPort"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString()
            });
            var inspector = host.Get<CompositeInboundMailInspector>();

            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse("sender@remote.example"));
            message.To.Add(MailboxAddress.Parse("erin@local.example"));
            message.Subject = "Invoice";
            var body = new BodyBuilder { TextBody = "See attachment." };
            body.Attachments.Add("invoice.com", Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"));
            message.Body = body.ToMessageBody();
            // Encoded as 7bit text so the signature travels in the stream as written.
            foreach (var part in message.BodyParts.OfType<MimePart>()) part.ContentTransferEncoding = ContentEncoding.SevenBit;
            using var ms = new MemoryStream();
            message.WriteTo(ms);
            var raw = ms.ToArray();

            // dryRun is set to true, and the test reads only the verdict that comes back.
            var breakdown = await inspector.AnalyzeDetailedAsync(new InboundInspectionContext(
                IPAddress.Loopback, "remote.example", "sender@remote.example", ["erin@local.example"],
                false, "mx.local.example", message, raw), dryRun: true);

            Assert.Equal(InboundDisposition.Reject, breakdown.Result.Disposition);
            Assert.Equal(554, breakdown.Result.SmtpStatusCode);
            Assert.Contains("Eicar-Signature", breakdown.Result.SmtpMessage);

            // The same clamd says OK for clean mail, and an unreachable clamd leaves the scan
            // incomplete instead of rejecting.
            var scanner = host.Get<MultiEngineAntivirusScanner>();
            // Uses the host's own bound options, which point at the fake clamd.
            var clean = await scanner.ScanAsync(Encoding.ASCII.GetBytes("Subject: hi\r\n\r\nhello\r\n"), host.Get<Microsoft.Extensions.Options.IOptions<AntiSpamAndAvOptions>>().Value);
            Assert.False(clean.Infected);
            Assert.False(clean.ScanIncomplete);
            // Passes its own options aimed at port 1, where no clamd is expected to answer.
            var unreachable = await scanner.ScanAsync(raw, new AntiSpamAndAvOptions { ClamAvEnabled = true, ClamAvHost = "127.0.0.1", ClamAvPort = 1 });
            Assert.False(unreachable.Infected);
            Assert.True(unreachable.ScanIncomplete);
        }
        finally
        {
            // Cancelling and stopping the listener ends the accept loop; any exception this raises
            // in the server task is swallowed so cleanup always finishes.
            cts.Cancel();
            listener.Stop();
            try { await server; } catch (Exception) { }
        }
    }
}
