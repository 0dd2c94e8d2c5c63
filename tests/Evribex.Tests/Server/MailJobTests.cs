/*
 * Uses the fixture server's mail listeners as real clients do, and offers helpers reused by other
 * test classes: mailbox creation through the CLI, listener ports read from the server log, MX
 * sending, IMAP connection and polling. Each test creates its own mailbox name, so tests sharing
 * the fixture do not see one another's mail. SendToMxAsync first sets the server's DNS servers
 * through the admin API, either to a loopback UDP port where nothing listens or to a given server,
 * and then sends over plain, unauthenticated SMTP. TestMx is a minimal SMTP listener that captures
 * the first message reaching it, used to receive outbound mail from the submission test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The mail listeners of the running program, used as mail clients use them: mail for a local
/// mailbox arrives on the MX port and is read over IMAP and POP3, a Sieve script uploaded over
/// ManageSieve files it at delivery, and mail submitted on the submission port leaves through the
/// outbound queue to a test MX on this machine.
/// </summary>
public sealed class MailJobTests : IClassFixture<CliServerFixture>
{
    /// <summary>
    /// Every mailbox made by CreateMailboxAsync gets this password, and other classes log in with
    /// it.
    /// </summary>
    internal const string Password = "Mail-Jobs-Passw0rd-1";
    private readonly CliServerFixture _server;

    public MailJobTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task SmtpMx_DeliversToLocalMailbox_ImapFetchSearchFlagsAndIdle()
    {
        var user = await CreateMailboxAsync("imap");
        await SendToMxAsync(user, "Hello over MX");

        using var imap = await ConnectImapAsync(user);
        // The first personal namespace must already contain a Sent folder for a new mailbox.
        var folders = await imap.GetFoldersAsync(imap.PersonalNamespaces[0]);
        Assert.Contains(folders, f => f.Name == "Sent");
        var inbox = imap.Inbox;
        // StatusAsync refreshes the count without opening the folder; polled until delivery lands.
        await WaitForAsync(async () => { await inbox.StatusAsync(StatusItems.Count); return inbox.Count == 1; });
        // Opened read-write so the flag below can be stored.
        await inbox.OpenAsync(FolderAccess.ReadWrite);
        var uids = await inbox.SearchAsync(SearchQuery.SubjectContains("Hello over MX"));
        Assert.Single(uids);
        var message = await inbox.GetMessageAsync(uids[0]);
        Assert.Contains("Body of Hello over MX", message.TextBody);
        // silent suppresses the server's FETCH echo; the flag search then confirms the flag was
        // stored.
        await inbox.AddFlagsAsync(uids[0], MessageFlags.Flagged, silent: true);
        Assert.Single(await inbox.SearchAsync(SearchQuery.Flagged));

        // IDLE: a second delivery is announced while the client idles.
        using var done = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Cancelling the token ends IDLE, so the wait ends when the new message is announced or
        // after 30 seconds; the handler is attached before IDLE starts.
        inbox.CountChanged += (_, _) => done.Cancel();
        var idle = imap.IdleAsync(done.Token);
        await SendToMxAsync(user, "Second while idling");
        await idle;
        // Two messages: the first one plus the one announced during IDLE.
        Assert.Equal(2, inbox.Count);
    }

    [Fact]
    public async Task Pop3_ListsAndRetrievesDeliveredMessage()
    {
        var user = await CreateMailboxAsync("pop");
        await SendToMxAsync(user, "For the POP3 box");

        // Accepts any server certificate and skips revocation checks.
        using var pop = new Pop3Client { ServerCertificateValidationCallback = AcceptAnyCertificate, CheckCertificateRevocation = false };
        await pop.ConnectAsync("127.0.0.1", Port(@"POP3:(\d+)"), SecureSocketOptions.StartTls);
        await pop.AuthenticateAsync(user, Password);
        // A new mailbox holds only the message just delivered.
        Assert.Equal(1, pop.Count);
        Assert.Single(await pop.GetMessageUidsAsync());
        var message = await pop.GetMessageAsync(0);
        Assert.Equal("For the POP3 box", message.Subject);
        await pop.DisconnectAsync(true);
    }

    [Fact]
    public async Task ManageSieve_ActiveScriptFilesDeliveredMessage()
    {
        var user = await CreateMailboxAsync("sieve");
        // Files any message whose subject contains Invoice into Archive.
        var script = "require \"fileinto\";\r\nif header :contains \"subject\" \"Invoice\" { fileinto \"Archive\"; }\r\n";
        // PUTSCRIPT sends the script as a literal of the form {N+}, where N is the script's UTF-8
        // byte count and the plus means the server does not wait to accept it.
        var replies = await ManageSieveAsync(user, $"PUTSCRIPT \"filing\" {{{Encoding.UTF8.GetByteCount(script)}+}}\r\n{script}", "SETACTIVE \"filing\"", "LISTSCRIPTS");
        // The last line of each reply is its status line.
        Assert.All(replies, r => Assert.StartsWith("OK", r.Split('\n')[^1]));
        // The last reply, from LISTSCRIPTS, must mark the script as active.
        Assert.Contains("\"filing\" ACTIVE", replies[^1]);

        await SendToMxAsync(user, "Invoice 42");

        using var imap = await ConnectImapAsync(user);
        var archive = await imap.GetFolderAsync("Archive");
        await WaitForAsync(async () => { await archive.StatusAsync(StatusItems.Count); return archive.Count == 1; });
        await archive.OpenAsync(FolderAccess.ReadOnly);
        Assert.Equal("Invoice 42", (await archive.GetMessageAsync(0)).Subject);
        await imap.Inbox.StatusAsync(StatusItems.Count);
        // An empty inbox shows the message was filed into Archive rather than also kept in the
        // inbox.
        Assert.Equal(0, imap.Inbox.Count);
    }

    [Fact]
    public async Task Submission_AuthenticatedSend_OutboundQueueDeliversToTestMx()
    {
        var user = await CreateMailboxAsync("submit");
        // Built without a certificate, so it offers no STARTTLS.
        using var testMx = new TestMx();
        // Outbound delivery goes to the test MX on this machine through the relay setting.
        using (var http = AdminHttp())
        {
            // Sends all outbound mail to the test MX's port with TLS off.
            using var put = await http.PutAsJsonAsync(_server.BaseUrl + "/api/admin/smtp-settings",
                new { outboundSmartHost = "127.0.0.1", outboundSmartPort = testMx.Port, outboundSmartHostTlsMode = "None" });
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        }

        using (var smtp = new SmtpClient { ServerCertificateValidationCallback = AcceptAnyCertificate, CheckCertificateRevocation = false })
        {
            await smtp.ConnectAsync("127.0.0.1", Port(@"Submission:(\d+)"), SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync(user, Password);
            // A remote recipient sends the message through the outbound queue.
            await smtp.SendAsync(Message(user, "dave@remote.example", "Outbound test"));
            await smtp.DisconnectAsync(true);
        }

        // Waits up to 60 seconds for the envelope and data the test MX captured.
        var (from, recipients, data) = await testMx.Received.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(user, from);
        Assert.Equal(new[] { "dave@remote.example" }, recipients);
        Assert.Contains("Subject: Outbound test", data);
        // Outbound mail must arrive signed with DKIM.
        Assert.Contains("DKIM-Signature:", data);
    }

    /// <summary>
    /// Shared callback that accepts any server certificate, used for IMAP, POP3, submission and
    /// ManageSieve.
    /// </summary>
    private static bool AcceptAnyCertificate(object? sender, System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors errors) => true;

    /// <summary>
    /// A client with the fixture's admin Basic credentials; the caller disposes it.
    /// </summary>
    private HttpClient AdminHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        return http;
    }

    /// <summary>A mailbox in the fixture's domain, created through the CLI.</summary>
    internal async Task<string> CreateMailboxAsync(string name)
    {
        // The local part doubles as the display name; a nonzero CLI exit fails with stderr as the
        // message.
        var address = name + "@" + CliServerFixture.Domain;
        var (code, _, stderr) = await _server.RunCliAsync("create", "Account", "email=" + address, "password=" + Password, "displayName=" + name);
        Assert.True(code == 0, stderr);
        return address;
    }

    /// <summary>The listener port the program logged at start.</summary>
    internal int Port(string pattern)
    {
        // Retries 100 times at 100 ms, about 10 seconds, while waiting for the listener to log;
        // group 1 is the port, so MX:(\d+) against a log containing MX:2525 gives 2525.
        for (var i = 0; i < 100; i++)
        {
            if (Regex.Match(_server.ServerLog, pattern) is { Success: true } m) return int.Parse(m.Groups[1].Value);
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("No listener " + pattern + " in the log:\n" + _server.ServerLog);
    }

    private static MimeMessage Message(string from, string to, string subject, string? html = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.AddRange(InternetAddressList.Parse(to));
        message.Subject = subject;
        // Without html the body is plain text reading Body of, the subject, and a period, which
        // the IMAP test looks for.
        message.Body = html is null ? new TextPart("plain") { Text = "Body of " + subject + "." } : new TextPart("html") { Text = html };
        return message;
    }

    /// <summary>
    /// Sends a message from an outside sender to the MX port, to one address or a comma-separated
    /// list. The sender's domain check asks the DNS servers set by the administrator; they point at
    /// a port on this machine where nothing answers, which the check treats as a resolver failure
    /// and lets pass, unless a DNS server ("host:port") is given.
    /// </summary>
    internal async Task SendToMxAsync(string to, string subject, string? html = null, string from = "carol@sender.example", string? dnsServer = null)
    {
        using (var http = AdminHttp())
        {
            // Binds an ephemeral loopback UDP port and closes it, leaving a port number with no
            // listener behind it.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var silentPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            probe.Close();
            // Set before every send, replacing the previous value; a given dnsServer takes the
            // place of the silent port.
            using var set = await http.PostAsJsonAsync(_server.BaseUrl + "/admin/network/dns-servers",
                new { dnsServers = new[] { dnsServer ?? "127.0.0.1:" + silentPort } });
            Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        }
        // LocalDomain sets the name given in EHLO to the outside sender's domain.
        using var smtp = new SmtpClient { LocalDomain = "sender.example" };
        // The MX port is used without TLS or authentication.
        await smtp.ConnectAsync("127.0.0.1", Port(@"MX:(\d+)"), SecureSocketOptions.None);
        await smtp.SendAsync(Message(from, to, subject, html));
        await smtp.DisconnectAsync(true);
    }

    internal async Task<ImapClient> ConnectImapAsync(string user)
    {
        // The caller owns and disposes the connected, authenticated client.
        var imap = new ImapClient { ServerCertificateValidationCallback = AcceptAnyCertificate, CheckCertificateRevocation = false };
        await imap.ConnectAsync("127.0.0.1", Port(@"IMAP:(\d+)"), SecureSocketOptions.StartTls);
        await imap.AuthenticateAsync(user, Password);
        return imap;
    }

    internal static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Up to 50 checks 200 ms apart, about 10 seconds, then one final check that must pass.
        for (var i = 0; i < 50 && !await condition(); i++) await Task.Delay(200);
        Assert.True(await condition());
    }

    /// <summary>
    /// A ManageSieve session: STARTTLS, AUTHENTICATE PLAIN, then each command; returns each
    /// command's reply (all lines up to its OK/NO).
    /// </summary>
    private async Task<List<string>> ManageSieveAsync(string user, params string[] commands)
    {
        using var tcp = new TcpClient();
        // The port comes from the ManageSieve log line on the loopback address.
        await tcp.ConnectAsync(IPAddress.Loopback, Port(@"ManageSieve listening on 127\.0\.0\.1 port (\d+)"));
        Stream stream = tcp.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        // Reads lines until a status line starting with OK, NO or BYE and joins them with LF; a
        // closed connection throws.
        async Task<string> Reply()
        {
            var lines = new List<string>();
            string? line;
            do { line = await reader.ReadLineAsync() ?? throw new IOException("connection closed"); lines.Add(line); }
            while (!line.StartsWith("OK") && !line.StartsWith("NO") && !line.StartsWith("BYE"));
            return string.Join("\n", lines);
        }
        async Task<string> Send(string command)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\r\n"));
            return await Reply();
        }
        // Reads the server greeting, which is discarded.
        await Reply();
        Assert.StartsWith("OK", await Send("STARTTLS"));
        // After STARTTLS the raw stream is wrapped in TLS, and the reader is replaced so reads go
        // through the encrypted stream.
        var tls = new SslStream(stream, false, AcceptAnyCertificate);
        await tls.AuthenticateAsClientAsync("localhost");
        stream = tls;
        reader = new StreamReader(stream, Encoding.UTF8);
        // The greeting the server sends again after TLS is read and discarded.
        await Reply();
        // SASL PLAIN: an empty authorization id, NUL, the user, NUL, the password, then base64.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + Password));
        Assert.StartsWith("OK", await Send("AUTHENTICATE \"PLAIN\" \"" + credentials + "\""));
        var replies = new List<string>();
        foreach (var command in commands) replies.Add(await Send(command));
        // The LOGOUT reply is read but not returned.
        await Send("LOGOUT");
        return replies;
    }

    /// <summary>
    /// The recipient's MX for outbound delivery: an SMTP listener on a loopback port that keeps the
    /// first message; with a certificate it offers STARTTLS.
    /// </summary>
    internal sealed class TestMx : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;

        /// <summary>
        /// Continuations run asynchronously so awaiting test code does not run inline on the
        /// serving task.
        /// </summary>
        public TaskCompletionSource<(string From, string[] Recipients, string Data)> Received { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TestMx(System.Security.Cryptography.X509Certificates.X509Certificate2? certificate = null)
        {
            _certificate = certificate;
            _listener.Start();
            // The accept loop runs unawaited and ends when stopping the listener makes the accept
            // call throw.
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
                // Each connection is served on its own task.
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            Stream stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 testmx ready");
            string from = string.Empty;
            var recipients = new List<string>();
            while (await reader.ReadLineAsync() is { } line)
            {
                var verb = line.ToUpperInvariant();
                // Takes the first space-separated token after the colon, angle brackets removed:
                // MAIL FROM:<a@b> SIZE=10 gives a@b.
                if (verb.StartsWith("MAIL FROM:")) from = line[10..].Trim().Split(' ')[0].Trim('<', '>');
                // Recipients accumulate for the whole connection.
                if (verb.StartsWith("RCPT TO:")) recipients.Add(line[8..].Trim().Split(' ')[0].Trim('<', '>'));
                if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
                // STARTTLS is advertised only with a certificate and only before TLS is in place.
                if (verb.StartsWith("EHLO") && _certificate is not null && stream is not SslStream)
                {
                    await writer.WriteLineAsync("250-testmx");
                    await writer.WriteLineAsync("250 STARTTLS");
                    continue;
                }
                if (verb == "STARTTLS")
                {
                    await writer.WriteLineAsync("220 go ahead");
                    // The stream, reader and writer are all switched to TLS, and the loop goes on
                    // reading from the new reader.
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(_certificate!);
                    stream = tls;
                    reader = new StreamReader(tls, Encoding.ASCII);
                    writer = new StreamWriter(tls, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    continue;
                }
                // Any other command gets a bare 250 reply.
                if (verb != "DATA") { await writer.WriteLineAsync(verb.StartsWith("EHLO") || verb.StartsWith("HELO") ? "250 testmx" : "250 ok"); continue; }
                await writer.WriteLineAsync("354 go on");
                var data = new StringBuilder();
                while (await reader.ReadLineAsync() is { } body && body != ".") data.Append(body).Append("\r\n");
                await writer.WriteLineAsync("250 2.0.0 stored");
                // TrySetResult keeps only the first message; later ones are accepted and ignored.
                Received.TrySetResult((from, recipients.ToArray(), data.ToString()));
            }
        }

        /// <summary>
        /// Stopping the listener ends the accept loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
