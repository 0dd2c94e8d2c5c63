/*
 * Runs the ESMTP server in-process on loopback and drives it with a raw socket client to check
 * delivery into a stored inbox and the protocol's refusal replies. SmtpServerFixture builds the
 * service graph from in-memory configuration, creates the schema, a tenant, a domain and one
 * principal with default mailboxes, then starts the server and waits until it is bound. Every test
 * in SmtpServerLoopbackTests shares that one fixture instance, so they share its store, its
 * options object and its listener. SmtpTestClient sends command lines and reads each reply up to
 * its final line. Tests then assert only on that reply's code prefix.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Smtp;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// Starts the ESMTP server service the way the program wires it (storage, security and protocol
/// registrations, SQLite in a temporary data directory) on a loopback port with an ephemeral MX
/// listener, and speaks SMTP to it.
/// </summary>
public sealed class SmtpServerFixture : IAsyncLifetime
{
    public const string LocalDomain = "test.example";
    public const string Recipient = "alice@" + LocalDomain;

    /// <summary>
    /// Each fixture gets its own directory under the temp path, so runs never share SQLite files or
    /// blobs, and DisposeAsync can delete the whole tree.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-smtp-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; private set; } = null!;
    public EsmtpServerService Smtp { get; private set; } = null!;
    public IMailStore Store { get; private set; } = null!;
    public Principal Alice { get; private set; } = null!;
    /// <summary>
    /// Only meaningful after InitializeAsync has returned, because MxPort is configured as 0 and
    /// the real port is known only once the listener is bound.
    /// </summary>
    public int Port => Smtp.BoundMxPort;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDirectory);
        // These keys bind to the storage and SMTP options sections; MxPort 0 asks the OS for a
        // free port, so parallel runs on one machine do not collide.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = _dataDirectory,
            ["Storage:Provider"] = "Sqlite",
            ["Smtp:Enabled"] = "true",
            ["Smtp:ServerHostName"] = "mx." + LocalDomain,
            ["Smtp:BindAddress"] = "127.0.0.1",
            ["Smtp:MxPort"] = "0",
            ["Smtp:SmtpsPort"] = "-1",
            ["Smtp:SubmissionPort"] = "-1",
            ["Smtp:TarpitDelayMs"] = "0",
            ["Smtp:OutboundWorkerEnabled"] = "false",
            // sender.example has no DNS here, so the sender-domain callout is off.
            ["AntiSpam:ActiveDefense:Global:SenderReachabilityCallout"] = "false",
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddEvribexStorage(configuration);
        services.AddEvribexSecurity(configuration);
        services.AddEvribexProtocols(configuration);
        Services = services.BuildServiceProvider();

        // The schema must exist before the tenant, domain and principal upserts below, and the
        // search engine needs its own schema as well.
        Store = Services.GetRequiredService<IMailStore>();
        await Store.InitializeSchemaAsync();
        await Services.GetRequiredService<ISearchEngine>().InitializeSchemaAsync();

        var tenant = new Tenant { Id = Guid.CreateVersion7(), Slug = "test", Name = "Test" };
        await Store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = LocalDomain };
        await Store.UpsertDomainAsync(domain);
        // Alice is named with the full address, which is what RCPT TO is matched against in the
        // tests.
        Alice = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = Recipient, DisplayName = "Alice" };
        await Store.UpsertPrincipalAsync(Alice);
        await Store.EnsureDefaultMailboxesAsync(Alice.Id);

        Smtp = Services.GetRequiredService<EsmtpServerService>();
        await Smtp.StartAsync(CancellationToken.None);
        // The 10-second token bounds the wait, so a listener that never binds fails the fixture
        // instead of hanging it.
        await Smtp.WaitUntilBoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
    }

    public async Task DisposeAsync()
    {
        // Stops the server before disposing the provider, so no session is still using services
        // that are being torn down.
        await Smtp.StopAsync(CancellationToken.None);
        await Services.DisposeAsync();
        // A failed delete (for example, a file still open) is ignored, so cleanup never fails the
        // run; the directory is then left behind.
        try { Directory.Delete(_dataDirectory, recursive: true); } catch { }
    }
}

/// <summary>A minimal SMTP client: one line per command, multi-line replies read to their last line.</summary>
internal sealed class SmtpTestClient : IAsyncDisposable
{
    private readonly TcpClient _tcp = new();
    private Stream _stream = null!;
    private StreamReader _reader = null!;

    public static async Task<SmtpTestClient> ConnectAsync(int port)
    {
        var client = new SmtpTestClient();
        await client._tcp.ConnectAsync(IPAddress.Loopback, port);
        client._stream = client._tcp.GetStream();
        client._reader = new StreamReader(client._stream, Encoding.ASCII);
        return client;
    }

    /// <summary>
    /// A multi-line reply marks each line but the last with '-' after the three-digit code (for
    /// example "250-SIZE" then "250 HELP"), so the loop stops at the first line without it and
    /// returns that line. A line of three characters or fewer also ends the reply. A closed
    /// connection throws instead of returning null, and the 30-second token stops a silent server
    /// from hanging the test.
    /// </summary>
    public async Task<string> ReadReplyAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string? line;
        var last = string.Empty;
        do
        {
            line = await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Connection closed.");
            last = line;
        } while (line.Length > 3 && line[3] == '-');
        return last;
    }

    /// <summary>
    /// Writes the text exactly as given, with no terminator added; DATA content and its closing dot
    /// line are sent through here.
    /// </summary>
    public async Task SendRawAsync(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        await _stream.WriteAsync(bytes);
        await _stream.FlushAsync();
    }

    public async Task<string> CommandAsync(string line)
    {
        // SMTP commands end in CRLF, so the terminator is added here rather than by callers.
        await SendRawAsync(line + "\r\n");
        return await ReadReplyAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _reader.Dispose();
        await _stream.DisposeAsync();
        _tcp.Dispose();
    }
}

public sealed class SmtpServerLoopbackTests(SmtpServerFixture fixture) : IClassFixture<SmtpServerFixture>
{
    /// <summary>
    /// The body ends in CRLF so that the ".\r\n" appended by the caller forms the end-of-data
    /// sequence. The line starting with ".." is dot-stuffed as SMTP transparency requires, so the
    /// server must strip one dot and must not end the data there.
    /// </summary>
    private static string Message(string subject) =>
        "From: Bob <bob@sender.example>\r\n" +
        $"To: <{SmtpServerFixture.Recipient}>\r\n" +
        $"Subject: {subject}\r\n" +
        $"Message-ID: <{Guid.NewGuid():N}@sender.example>\r\n" +
        $"Date: {DateTimeOffset.UtcNow:R}\r\n" +
        "\r\n" +
        "Hello Alice.\r\n" +
        "..a line that starts with a dot\r\n";

    [Fact]
    public async Task MessageReceivedOverSmtpIsDeliveredIntoTheRecipientsInbox()
    {
        // The random subject picks out this message among everything else the shared fixture's
        // inbox may already hold.
        var subject = "loopback " + Guid.NewGuid().ToString("N");
        await using (var smtp = await SmtpTestClient.ConnectAsync(fixture.Port))
        {
            Assert.StartsWith("220 ", await smtp.ReadReplyAsync());
            Assert.StartsWith("250 ", await smtp.CommandAsync("EHLO client.sender.example"));
            Assert.StartsWith("250 ", await smtp.CommandAsync("MAIL FROM:<bob@sender.example>"));
            Assert.StartsWith("250 ", await smtp.CommandAsync($"RCPT TO:<{SmtpServerFixture.Recipient}>"));
            Assert.StartsWith("354 ", await smtp.CommandAsync("DATA"));
            await smtp.SendRawAsync(Message(subject) + ".\r\n");
            Assert.StartsWith("250 ", await smtp.ReadReplyAsync());
            Assert.StartsWith("221 ", await smtp.CommandAsync("QUIT"));
        }

        // The store is read right after QUIT with no wait, so the test expects the message to be
        // in the inbox by the time the session has ended.
        var inbox = (await fixture.Store.ListMailboxesAsync(fixture.Alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);
        var stored = await fixture.Store.ListMessagesInMailboxAsync(inbox.Id);
        Assert.Contains(stored, m => m.Subject == subject);
    }

    /// <summary>The MX port refuses what an unauthenticated client may not do, each with its own reply.</summary>
    [Fact]
    public async Task UnauthenticatedMxSessionRefusesRelayUnknownUsersAndOutOfOrderCommands()
    {
        await using var smtp = await SmtpTestClient.ConnectAsync(fixture.Port);
        await smtp.ReadReplyAsync();
        // MAIL before EHLO is out of sequence (503).
        Assert.StartsWith("503 ", await smtp.CommandAsync("MAIL FROM:<bob@sender.example>"));
        await smtp.CommandAsync("EHLO client.sender.example");
        // After EHLO, RCPT without a MAIL transaction is still out of sequence.
        Assert.StartsWith("503 ", await smtp.CommandAsync($"RCPT TO:<{SmtpServerFixture.Recipient}>"));
        Assert.StartsWith("250 ", await smtp.CommandAsync("MAIL FROM:<bob@sender.example>"));
        // A recipient outside the local domain is refused as relaying (554 5.7.1). A local-domain
        // address with no principal is refused as an unknown user (550 5.1.1).
        Assert.StartsWith("554 5.7.1", await smtp.CommandAsync("RCPT TO:<carol@elsewhere.example>"));
        Assert.StartsWith("550 5.1.1", await smtp.CommandAsync($"RCPT TO:<nobody@{SmtpServerFixture.LocalDomain}>"));
        // No recipient was accepted, so DATA is refused. RSET then clears the transaction, and the
        // sender with a space in its local part fails address syntax (553).
        Assert.StartsWith("554 ", await smtp.CommandAsync("DATA"));
        Assert.StartsWith("250 ", await smtp.CommandAsync("RSET"));
        Assert.StartsWith("553 ", await smtp.CommandAsync("MAIL FROM:<bad address@sender.example>"));
    }

    /// <summary>A bare LF inside DATA is refused and the connection closed (SMTP smuggling defence).</summary>
    [Fact]
    public async Task BareLineFeedInMessageDataIsRefused()
    {
        await using var smtp = await SmtpTestClient.ConnectAsync(fixture.Port);
        await smtp.ReadReplyAsync();
        await smtp.CommandAsync("EHLO client.sender.example");
        await smtp.CommandAsync("MAIL FROM:<bob@sender.example>");
        Assert.StartsWith("250 ", await smtp.CommandAsync($"RCPT TO:<{SmtpServerFixture.Recipient}>"));
        Assert.StartsWith("354 ", await smtp.CommandAsync("DATA"));
        // The bare "\n" between "line one" and "line two" is the only non-CRLF line break; the
        // rest of the data is well formed, so the 550 5.5.2 is due to that LF alone.
        await smtp.SendRawAsync("Subject: x\r\n\r\nline one\nline two\r\n.\r\n");
        Assert.StartsWith("550 5.5.2", await smtp.ReadReplyAsync());
    }

    /// <summary>The idle timeout ends a silent session only: a client that keeps talking stays connected past it.</summary>
    [Fact]
    public async Task ActiveSessionOutlastsTheIdleTimeout()
    {
        // IOptions returns one shared instance, so this change reaches the running server. It also
        // reaches every other test in the class, which is why the finally block sets it back.
        var options = fixture.Services.GetRequiredService<IOptions<SmtpOptions>>().Value;
        options.SessionIdleTimeoutSeconds = 15;
        try
        {
            await using var smtp = await SmtpTestClient.ConnectAsync(fixture.Port);
            await smtp.ReadReplyAsync();
            await smtp.CommandAsync("EHLO client.sender.example");
            // Four rounds of 5 seconds run for 20 seconds in all, longer than the 15-second
            // timeout, but no gap between commands reaches 15 seconds.
            for (var i = 0; i < 4; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                Assert.StartsWith("250 ", await smtp.CommandAsync("NOOP"));
            }
        }
        finally
        {
            options.SessionIdleTimeoutSeconds = 120;
        }
    }
}
