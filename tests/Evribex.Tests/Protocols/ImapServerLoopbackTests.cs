using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Imap;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// Starts the IMAP server service the way the program wires it (SQLite in a temporary data
/// directory) on a loopback port, with one user whose inbox holds one message.
/// </summary>
public sealed class ImapServerFixture : IAsyncLifetime
{
    public const string User = "alice@test.example";
    public const string Password = "correct horse battery staple";
    public const string Subject = "IMAP loopback subject";

    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-imap-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; private set; } = null!;
    public ImapServerService Imap { get; private set; } = null!;
    public IMailStore Store { get; private set; } = null!;
    public Mailbox Inbox { get; private set; } = null!;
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
        await Services.GetRequiredService<ISearchEngine>().InitializeSchemaAsync();

        var tenant = new Tenant { Id = Guid.CreateVersion7(), Slug = "test", Name = "Test" };
        await Store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = "test.example" };
        await Store.UpsertDomainAsync(domain);
        var alice = new Principal
        {
            TenantId = tenant.Id, DomainId = domain.Id, Name = User, DisplayName = "Alice",
            PasswordPhc = PasswordHasher.Hash(Password),
        };
        await Store.UpsertPrincipalAsync(alice);
        await Store.EnsureDefaultMailboxesAsync(alice.Id);
        Inbox = (await Store.ListMailboxesAsync(alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);

        var raw = Encoding.ASCII.GetBytes(
            "From: Bob <bob@sender.example>\r\nTo: <" + User + ">\r\nSubject: " + Subject + "\r\n" +
            "Message-ID: <imap-loopback@sender.example>\r\n\r\nHello Alice.\r\n");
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

        Imap = Services.GetRequiredService<ImapServerService>();
        await Imap.StartAsync(CancellationToken.None);
        await Imap.WaitUntilBoundAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
    }

    public async Task DisposeAsync()
    {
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
        return await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Connection closed.");
    }

    /// <summary>The untagged lines and, last, the tagged completion line.</summary>
    public async Task<List<string>> CommandAsync(string command)
    {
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

public sealed class ImapServerLoopbackTests(ImapServerFixture fixture) : IClassFixture<ImapServerFixture>
{
    [Fact]
    public async Task UserLogsInSelectsInboxSearchesFetchesAndSetsFlags()
    {
        await using var imap = await ImapTestClient.ConnectAsync(fixture.Port);
        Assert.StartsWith("* OK", await imap.ReadLineAsync());

        Assert.StartsWith("a1 OK", (await imap.CommandAsync($"LOGIN \"{ImapServerFixture.User}\" \"{ImapServerFixture.Password}\""))[^1]);

        var list = await imap.CommandAsync("LIST \"\" \"*\"");
        Assert.Contains(list, l => l.StartsWith("* LIST", StringComparison.Ordinal) && l.Contains("\"INBOX\""));

        var select = await imap.CommandAsync("SELECT INBOX");
        Assert.Contains("* 1 EXISTS", select);
        Assert.StartsWith("a3 OK [READ-WRITE]", select[^1]);

        var search = await imap.CommandAsync("UID SEARCH SUBJECT \"loopback subject\"");
        var uid = (await fixture.Store.ListMessagesInMailboxAsync(fixture.Inbox.Id)).Single().Uid;
        Assert.Contains($"* SEARCH {uid}", search);

        var fetch = await imap.CommandAsync("FETCH 1 (FLAGS BODY.PEEK[HEADER.FIELDS (SUBJECT)])");
        Assert.StartsWith("a5 OK", fetch[^1]);
        Assert.Contains(fetch, l => l.Contains("Subject: " + ImapServerFixture.Subject));

        var store = await imap.CommandAsync("STORE 1 +FLAGS (\\Seen \\Flagged)");
        Assert.StartsWith("a6 OK", store[^1]);
        var flags = (await fixture.Store.ListMessagesInMailboxAsync(fixture.Inbox.Id)).Single().Flags;
        Assert.True(flags.HasFlag(MessageFlags.Seen) && flags.HasFlag(MessageFlags.Flagged));

        Assert.StartsWith("a7 OK", (await imap.CommandAsync("LOGOUT"))[^1]);
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndMailboxCommandsNeedLogin()
    {
        await using var imap = await ImapTestClient.ConnectAsync(fixture.Port);
        await imap.ReadLineAsync();
        Assert.StartsWith("a1 BAD", (await imap.CommandAsync("SELECT INBOX"))[^1]);
        Assert.StartsWith("a2 NO", (await imap.CommandAsync($"LOGIN \"{ImapServerFixture.User}\" \"wrong\""))[^1]);
    }
}
