/*
 * Loopback tests for the IMAP, POP3 and ManageSieve listeners. One fixture builds the real service
 * container on SQLite, seeds a user whose inbox holds one stored message, and starts all three
 * servers on ports the OS picks. Two small TCP clients speak the protocols: ImapTestClient matches
 * tagged replies, and LineTestClient reads single lines or lists ended by a chosen line. Each test
 * class gets one fixture instance for all its tests, so created folders and set flags carry over
 * between tests of a class. Tests check protocol replies and then read the store directly to
 * confirm the effect.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Imap;
using Evribex.Protocols.ManageSieve;
using Evribex.Protocols.Pop3;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// Starts the IMAP, POP3 and ManageSieve server services the way the program wires them (SQLite
/// in a temporary data directory) on loopback ports, with one user whose inbox holds one message.
/// </summary>
public sealed class MailboxListenersFixture : IAsyncLifetime
{
    /// <summary>
    /// Credentials and subject shared by the fixture's seeded message and by the tests that log in
    /// and look for it.
    /// </summary>
    public const string User = "alice@test.example";
    public const string Password = "correct horse battery staple";
    public const string Subject = "IMAP loopback subject";

    /// <summary>
    /// A unique directory for each fixture, so no two fixtures share a database file.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-mailbox-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; private set; } = null!;
    public ImapServerService Imap { get; private set; } = null!;
    public Pop3ServerService Pop3 { get; private set; } = null!;
    public ManageSieveServerService ManageSieve { get; private set; } = null!;
    public IMailStore Store { get; private set; } = null!;
    public Principal Alice { get; private set; } = null!;
    public Mailbox Inbox { get; private set; } = null!;
    /// <summary>
    /// Read only after binding: the configured port 0 lets the OS pick a free port, and only the
    /// bound value tells clients where to connect.
    /// </summary>
    public int Port => Imap.BoundImapPort;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDirectory);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = _dataDirectory,
            ["Storage:Provider"] = "Sqlite",
            ["Imap:Enabled"] = "true",
            ["Imap:BindAddress"] = "127.0.0.1",
            ["Imap:ImapPort"] = "0",
            ["Imap:ImapsPort"] = "-1",
            ["Imap:RequireTlsForAuth"] = "false",
            ["Pop3:Enabled"] = "true",
            ["Pop3:BindAddress"] = "127.0.0.1",
            ["Pop3:Pop3Port"] = "0",
            ["Pop3:Pop3sPort"] = "-1",
            ["Pop3:RequireTlsForAuth"] = "false",
            ["ManageSieve:Enabled"] = "true",
            ["ManageSieve:BindAddress"] = "127.0.0.1",
            ["ManageSieve:Port"] = "0",
            ["ManageSieve:RequireTlsForAuth"] = "false",
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddEvribexStorage(configuration);
        services.AddEvribexSecurity(configuration);
        services.AddEvribexProtocols(configuration);
        Services = services.BuildServiceProvider();

        Store = Services.GetRequiredService<IMailStore>();
        await Store.InitializeSchemaAsync();
        // Both the mail store schema and the search engine schema are created before any data is
        // written or any server starts.
        await Services.GetRequiredService<ISearchEngine>().InitializeSchemaAsync();

        var tenant = new Tenant { Id = Guid.CreateVersion7(), Slug = "test", Name = "Test" };
        await Store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = "test.example" };
        await Store.UpsertDomainAsync(domain);
        // Only the hash from PasswordHasher is stored; the plain Password constant is what the
        // clients send.
        var alice = Alice = new Principal
        {
            TenantId = tenant.Id, DomainId = domain.Id, Name = User, DisplayName = "Alice",
            PasswordPhc = PasswordHasher.Hash(Password),
        };
        await Store.UpsertPrincipalAsync(alice);
        await Store.EnsureDefaultMailboxesAsync(alice.Id);
        // EnsureDefaultMailboxesAsync must run first, because Single throws unless exactly one
        // mailbox is marked as the inbox.
        Inbox = (await Store.ListMailboxesAsync(alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);

        // Raw bytes with CRLF line ends. The Subject and Message-ID headers repeat the metadata,
        // so IMAP FETCH and POP3 RETR return the same subject the store holds.
        var raw = Encoding.ASCII.GetBytes(
            "From: Bob <bob@sender.example>\r\nTo: <" + User + ">\r\nSubject: " + Subject + "\r\n" +
            "Message-ID: <imap-loopback@sender.example>\r\n\r\nHello Alice.\r\n");
        // The body goes into the blob store first. The message metadata then refers to it by the
        // blob's SHA-256 hex and records its byte length.
        var blob = await Services.GetRequiredService<IBlobStore>().PutAsync(new MemoryStream(raw));
        await Store.AppendMessageAsync(new MailMessageMeta
        {
            PrincipalId = alice.Id,
            MailboxId = Inbox.Id,
            BlobSha256Hex = blob.Sha256Hex,
            SizeBytes = raw.Length,
            Flags = MessageFlags.None,
            FromAddress = "Bob <bob@sender.example>",
            ToAddresses = User,
            Subject = Subject,
            MessageIdHeader = "<imap-loopback@sender.example>",
        });

        // Each server is started and then awaited until bound, with a 10 second limit for each, so
        // the bound ports are known before any test connects.
        Imap = Services.GetRequiredService<ImapServerService>();
        await Imap.StartAsync(CancellationToken.None);
        await Imap.WaitUntilBoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Pop3 = Services.GetRequiredService<Pop3ServerService>();
        await Pop3.StartAsync(CancellationToken.None);
        await Pop3.WaitUntilBoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        ManageSieve = Services.GetRequiredService<ManageSieveServerService>();
        await ManageSieve.StartAsync(CancellationToken.None);
        await ManageSieve.WaitUntilBoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
    }

    public async Task DisposeAsync()
    {
        // Servers stop in the reverse of their start order, before the provider that created them
        // is disposed; errors from deleting the directory are ignored.
        await ManageSieve.StopAsync(CancellationToken.None);
        await Pop3.StopAsync(CancellationToken.None);
        await Imap.StopAsync(CancellationToken.None);
        await Services.DisposeAsync();
        try { Directory.Delete(_dataDirectory, recursive: true); } catch { }
    }
}

/// <summary>A minimal IMAP client: sends one tagged command and collects the lines up to its tagged reply.</summary>
internal sealed class ImapTestClient : IAsyncDisposable
{
    private readonly TcpClient _tcp = new();
    private Stream _stream = null!;
    private StreamReader _reader = null!;
    /// <summary>
    /// Counts the commands on this connection, so tags run a1, a2 and so on, and tests can predict
    /// the tag of each reply.
    /// </summary>
    private int _tag;

    public static async Task<ImapTestClient> ConnectAsync(int port)
    {
        var client = new ImapTestClient();
        await client._tcp.ConnectAsync(IPAddress.Loopback, port);
        client._stream = client._tcp.GetStream();
        client._reader = new StreamReader(client._stream, Encoding.ASCII);
        return client;
    }

    public async Task<string> ReadLineAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Each read waits at most 30 seconds. A null line means the server closed the connection,
        // and it becomes an IOException.
        return await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Connection closed.");
    }

    /// <summary>The untagged lines and, last, the tagged completion line.</summary>
    public async Task<List<string>> CommandAsync(string command)
    {
        // The counter goes up before use, so the first command is tagged a1.
        var tag = "a" + (++_tag);
        await _stream.WriteAsync(Encoding.ASCII.GetBytes(tag + " " + command + "\r\n"));
        await _stream.FlushAsync();
        var lines = new List<string>();
        string line;
        do
        {
            line = await ReadLineAsync();
            lines.Add(line);
        } while (!line.StartsWith(tag + " ", StringComparison.Ordinal));
        return lines;
    }

    public async ValueTask DisposeAsync()
    {
        _reader.Dispose();
        await _stream.DisposeAsync();
        _tcp.Dispose();
    }
}

/// <summary>
/// xUnit creates one MailboxListenersFixture for this class and shares it across its tests, so the
/// folders and flags they change stay in place for later tests.
/// </summary>
public sealed class ImapServerLoopbackTests(MailboxListenersFixture fixture) : IClassFixture<MailboxListenersFixture>
{
    [Fact]
    public async Task UserLogsInSelectsInboxSearchesFetchesAndSetsFlags()
    {
        await using var imap = await ImapTestClient.ConnectAsync(fixture.Port);
        Assert.StartsWith("* OK", await imap.ReadLineAsync());

        // [^1] is the tagged completion line, the last entry CommandAsync returns.
        Assert.StartsWith("a1 OK", (await imap.CommandAsync($"LOGIN \"{MailboxListenersFixture.User}\" \"{MailboxListenersFixture.Password}\""))[^1]);

        var list = await imap.CommandAsync("LIST \"\" \"*\"");
        // LIST with an empty reference and "*" asks for every mailbox, and the seeded default
        // mailboxes include INBOX.
        Assert.Contains(list, l => l.StartsWith("* LIST", StringComparison.Ordinal) && l.Contains("\"INBOX\""));

        var select = await imap.CommandAsync("SELECT INBOX");
        Assert.Contains("* 1 EXISTS", select);
        // The tag is a3 because LOGIN and LIST used a1 and a2.
        Assert.StartsWith("a3 OK [READ-WRITE]", select[^1]);

        var search = await imap.CommandAsync("UID SEARCH SUBJECT \"loopback subject\"");
        // The expected UID is read from the store because the server assigns it. SUBJECT "loopback
        // subject" matches the seeded "IMAP loopback subject" as a substring.
        var uid = (await fixture.Store.ListMessagesInMailboxAsync(fixture.Inbox.Id)).Single().Uid;
        Assert.Contains($"* SEARCH {uid}", search);

        // Sequence number 1 is the only message. BODY.PEEK fetches the header without setting
        // \Seen, so the STORE below is what sets it.
        var fetch = await imap.CommandAsync("FETCH 1 (FLAGS BODY.PEEK[HEADER.FIELDS (SUBJECT)])");
        Assert.StartsWith("a5 OK", fetch[^1]);
        Assert.Contains(fetch, l => l.Contains("Subject: " + MailboxListenersFixture.Subject));

        var store = await imap.CommandAsync("STORE 1 +FLAGS (\\Seen \\Flagged)");
        Assert.StartsWith("a6 OK", store[^1]);
        var flags = (await fixture.Store.ListMessagesInMailboxAsync(fixture.Inbox.Id)).Single().Flags;
        // The flags are checked in the store rather than in the STORE reply, to confirm the change
        // was saved.
        Assert.True(flags.HasFlag(MessageFlags.Seen) && flags.HasFlag(MessageFlags.Flagged));

        Assert.StartsWith("a7 OK", (await imap.CommandAsync("LOGOUT"))[^1]);
    }

    [Fact]
    public async Task AppendedMessageIsMovedToAnotherFolder()
    {
        await using var imap = await ImapTestClient.ConnectAsync(fixture.Port);
        await imap.ReadLineAsync();
        Assert.StartsWith("a1 OK", (await imap.CommandAsync($"LOGIN \"{MailboxListenersFixture.User}\" \"{MailboxListenersFixture.Password}\""))[^1]);
        Assert.StartsWith("a2 OK", (await imap.CommandAsync("CREATE Projects"))[^1]);
        Assert.StartsWith("a3 OK", (await imap.CommandAsync("CREATE Done"))[^1]);

        const string message = "From: Alice <alice@test.example>\r\nSubject: appended\r\n\r\nDraft text.\r\n";
        // {n+} is a non-synchronizing literal: the client sends the message right after the
        // command line without waiting for a continuation. Length equals the byte count here
        // because the text is ASCII.
        var append = await imap.CommandAsync($"APPEND Projects (\\Seen) {{{message.Length}+}}\r\n{message}");
        // APPENDUID in the completion line shows that the server reported the new message's UID.
        Assert.StartsWith("a4 OK [APPENDUID ", append[^1]);

        Assert.Contains("* 1 EXISTS", await imap.CommandAsync("SELECT Projects"));
        // UID MOVE 1:* moves every message in Projects, and the move shows up in the selected
        // folder as an EXPUNGE.
        var move = await imap.CommandAsync("UID MOVE 1:* Done");
        Assert.Contains("* 1 EXPUNGE", move);
        Assert.StartsWith("a6 OK", move[^1]);

        var status = await imap.CommandAsync("STATUS Done (MESSAGES)");
        Assert.Contains(status, l => l.StartsWith("* STATUS", StringComparison.Ordinal) && l.Contains("MESSAGES 1"));
        // Selecting Projects again confirms the source folder is empty after the move.
        Assert.Contains("* 0 EXISTS", await imap.CommandAsync("SELECT Projects"));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndMailboxCommandsNeedLogin()
    {
        await using var imap = await ImapTestClient.ConnectAsync(fixture.Port);
        await imap.ReadLineAsync();
        // Before login, SELECT is answered with BAD; a wrong password is answered with NO.
        Assert.StartsWith("a1 BAD", (await imap.CommandAsync("SELECT INBOX"))[^1]);
        Assert.StartsWith("a2 NO", (await imap.CommandAsync($"LOGIN \"{MailboxListenersFixture.User}\" \"wrong\""))[^1]);
    }
}

/// <summary>A line client for the text protocols whose replies are single lines or dot-ended lists.</summary>
internal sealed class LineTestClient : IAsyncDisposable
{
    private readonly TcpClient _tcp = new();
    private Stream _stream = null!;
    private StreamReader _reader = null!;

    public static async Task<LineTestClient> ConnectAsync(int port)
    {
        var client = new LineTestClient();
        await client._tcp.ConnectAsync(IPAddress.Loopback, port);
        client._stream = client._tcp.GetStream();
        // Decodes UTF-8, matching SendAsync, which encodes UTF-8.
        client._reader = new StreamReader(client._stream, Encoding.UTF8);
        return client;
    }

    public async Task<string> ReadLineAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Connection closed.");
    }

    /// <summary>Lines up to and including the first one <paramref name="last"/> accepts.</summary>
    public async Task<List<string>> ReadUntilAsync(Func<string, bool> last)
    {
        // The matching line is kept as the last entry, for example the "." that ends a POP3 list.
        var lines = new List<string>();
        string line;
        do
        {
            line = await ReadLineAsync();
            lines.Add(line);
        } while (!last(line));
        return lines;
    }

    /// <summary>
    /// Sends the text as it is with no line end added, so a caller can send a command and its
    /// literal in one write.
    /// </summary>
    public async Task SendAsync(string text)
    {
        await _stream.WriteAsync(Encoding.UTF8.GetBytes(text));
        await _stream.FlushAsync();
    }

    /// <summary>
    /// Reads exactly one reply line; a multi-line reply must then be read with ReadUntilAsync.
    /// </summary>
    public async Task<string> CommandAsync(string line)
    {
        await SendAsync(line + "\r\n");
        return await ReadLineAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _reader.Dispose();
        await _stream.DisposeAsync();
        _tcp.Dispose();
    }
}

public sealed class Pop3ServerLoopbackTests(MailboxListenersFixture fixture) : IClassFixture<MailboxListenersFixture>
{
    [Fact]
    public async Task UserLogsInAndRetrievesTheInboxMessage()
    {
        await using var pop = await LineTestClient.ConnectAsync(fixture.Pop3.BoundPop3Port);
        Assert.StartsWith("+OK", await pop.ReadLineAsync());
        Assert.StartsWith("+OK", await pop.CommandAsync("USER " + MailboxListenersFixture.User));
        Assert.StartsWith("+OK", await pop.CommandAsync("PASS " + MailboxListenersFixture.Password));
        // STAT's first number is the message count, so "+OK 1 " checks that the inbox holds the
        // one seeded message.
        Assert.StartsWith("+OK 1 ", await pop.CommandAsync("STAT"));
        Assert.StartsWith("+OK", await pop.CommandAsync("RETR 1"));
        // RETR's +OK line is followed by the message and then a lone "." line that ends it.
        var message = await pop.ReadUntilAsync(l => l == ".");
        Assert.Contains("Subject: " + MailboxListenersFixture.Subject, message);
        Assert.StartsWith("+OK", await pop.CommandAsync("QUIT"));
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await using var pop = await LineTestClient.ConnectAsync(fixture.Pop3.BoundPop3Port);
        await pop.ReadLineAsync();
        await pop.CommandAsync("USER " + MailboxListenersFixture.User);
        Assert.StartsWith("-ERR", await pop.CommandAsync("PASS wrong"));
    }
}

public sealed class ManageSieveServerLoopbackTests(MailboxListenersFixture fixture) : IClassFixture<MailboxListenersFixture>
{
    [Fact]
    public async Task UserUploadsAndActivatesAScript()
    {
        await using var sieve = await LineTestClient.ConnectAsync(fixture.ManageSieve.BoundPort);
        // The greeting is a list of capability lines that ends with an OK line.
        await sieve.ReadUntilAsync(l => l.StartsWith("OK", StringComparison.Ordinal));
        // SASL PLAIN: an empty authorization id, NUL, the user name, NUL, the password, all
        // Base64-encoded.
        var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + MailboxListenersFixture.User + "\0" + MailboxListenersFixture.Password));
        Assert.StartsWith("OK", await sieve.CommandAsync($"AUTHENTICATE \"PLAIN\" \"{plain}\""));

        const string script = "require \"fileinto\";\r\nif header :contains \"subject\" \"report\" { fileinto \"Reports\"; }\r\n";
        // The literal's size is the script's UTF-8 byte count, and the "+" form lets the script
        // follow at once. The CRLF after the literal ends the command.
        await sieve.SendAsync($"PUTSCRIPT \"rules\" {{{Encoding.UTF8.GetByteCount(script)}+}}\r\n{script}\r\n");
        Assert.StartsWith("OK", await sieve.ReadLineAsync());
        Assert.StartsWith("OK", await sieve.CommandAsync("SETACTIVE \"rules\""));
        await sieve.SendAsync("LISTSCRIPTS\r\n");
        // LISTSCRIPTS replies with one line per script, marks the active one ACTIVE, and ends with
        // OK.
        Assert.Contains("\"rules\" ACTIVE", await sieve.ReadUntilAsync(l => l.StartsWith("OK", StringComparison.Ordinal)));

        // Confirms through the store that the uploaded script is the active one and kept its
        // source.
        var active = await fixture.Store.GetActiveSieveScriptAsync(fixture.Alice.Id);
        Assert.Equal("rules", active?.Name);
        Assert.Contains("fileinto \"Reports\"", active!.SieveSource);
    }

    [Fact]
    public async Task ScriptWithASyntaxErrorIsRefused()
    {
        await using var sieve = await LineTestClient.ConnectAsync(fixture.ManageSieve.BoundPort);
        await sieve.ReadUntilAsync(l => l.StartsWith("OK", StringComparison.Ordinal));
        var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + MailboxListenersFixture.User + "\0" + MailboxListenersFixture.Password));
        Assert.StartsWith("OK", await sieve.CommandAsync($"AUTHENTICATE \"PLAIN\" \"{plain}\""));
        // The block's brace is never closed, so PUTSCRIPT must answer NO instead of storing the
        // script.
        const string broken = "if header :contains \"subject\" { stop\r\n";
        await sieve.SendAsync($"PUTSCRIPT \"broken\" {{{Encoding.UTF8.GetByteCount(broken)}+}}\r\n{broken}\r\n");
        Assert.StartsWith("NO", await sieve.ReadLineAsync());
    }
}
