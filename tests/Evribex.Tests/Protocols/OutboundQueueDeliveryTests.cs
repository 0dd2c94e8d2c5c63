/*
 * Runs the outbound delivery service against TestMx, a small SMTP receiver on loopback that is set
 * as the smart host. Each test writes a raw message to the blob store, optionally with a DSN
 * request header, and enqueues it through MailDeliveryPipeline. It then polls the queue item,
 * triggering sweeps, until the item is delivered, failed or deferred. Results are checked on both
 * sides: what TestMx recorded, the item's status and last error, and any notice that lands in the
 * sender's inbox.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// A receiving MX on loopback for the outbound queue to deliver to: it answers each command with
/// a fixed reply and keeps what it was sent. Recipients named in <see cref="RefusedRecipients"/>
/// get a 550, those in <see cref="DeferredRecipients"/> a 451.
/// </summary>
internal sealed class TestMx : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, which is read through Port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _acceptLoop;

    public TestMx()
    {
        // Started in the constructor, so Port is valid before the configuration that refers to it
        // is built.
        _listener.Start();
        _acceptLoop = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>
    /// Addresses are compared ignoring case. A refused address gets 550 even if it is also in
    /// DeferredRecipients.
    /// </summary>
    public HashSet<string> RefusedRecipients { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> DeferredRecipients { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Connections are served concurrently, so additions are made under a lock on this list.
    /// </summary>
    public List<(string MailFrom, List<string> Recipients, string Data)> Received { get; } = [];
    /// <summary>
    /// Completed by the first accepted DATA. Continuations run asynchronously, so awaiting code
    /// does not run on the serving task.
    /// </summary>
    public TaskCompletionSource FirstMessage { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                // Each connection is served without being awaited, so the loop can accept the next
                // one at once.
                _ = ServeAsync(client);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // AutoFlush sends each reply as soon as it is written, and NewLine gives SMTP's CRLF.
        var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 mx.remote.example ESMTP test");
        string? mailFrom = null;
        var recipients = new List<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            // The verb is the first word, upper-cased, so "ehlo" and "EHLO" match alike.
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                case "HELO":
                    await writer.WriteLineAsync("250 mx.remote.example");
                    break;
                case "MAIL":
                    // Keeps everything after the first colon, so "MAIL FROM:<a@b> SIZE=9" gives
                    // "<a@b> SIZE=9". A new MAIL clears the recipients of the previous
                    // transaction.
                    mailFrom = line[(line.IndexOf(':') + 1)..].Trim();
                    recipients.Clear();
                    await writer.WriteLineAsync("250 2.1.0 OK");
                    break;
                case "RCPT":
                    var rcpt = line[(line.IndexOf(':') + 1)..].Trim().Trim('<', '>');
                    if (RefusedRecipients.Contains(rcpt))
                    {
                        await writer.WriteLineAsync("550 5.1.1 No such user here");
                    }
                    else if (DeferredRecipients.Contains(rcpt))
                    {
                        await writer.WriteLineAsync("451 4.2.1 Mailbox busy, try later");
                    }
                    else
                    {
                        // Only accepted recipients are kept, so Received lists just the addresses
                        // that got 250.
                        recipients.Add(rcpt);
                        await writer.WriteLineAsync("250 2.1.5 OK");
                    }
                    break;
                case "DATA":
                    await writer.WriteLineAsync("354 Go ahead");
                    var data = new StringBuilder();
                    // Reads body lines up to the lone "." terminator or the end of the stream and
                    // rejoins them with CRLF; the terminator is not kept.
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                        data.Append(dataLine).Append("\r\n");
                    // Stores a copy of the recipient list, because the list is reused by the next
                    // transaction.
                    lock (Received) Received.Add((mailFrom ?? string.Empty, [.. recipients], data.ToString()));
                    await writer.WriteLineAsync("250 2.0.0 Queued");
                    FirstMessage.TrySetResult();
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                default:
                    // Any other command, such as RSET or NOOP, gets a plain 250.
                    await writer.WriteLineAsync("250 OK");
                    break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and stopping the listener ends the accept loop, and the exceptions it exits
        // with are swallowed.
        _stop.Cancel();
        _listener.Stop();
        try { await _acceptLoop; } catch { }
    }
}

/// <summary>
/// The outbound queue as the program wires it, with the smart host set to a <see cref="TestMx"/>
/// on this machine: a queued message is delivered there, and a recipient the MX refuses for good
/// is bounced to the local sender.
/// </summary>
public sealed class OutboundQueueDeliveryTests : IAsyncLifetime
{
    private const string Sender = "alice@test.example";
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-queue-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Created with the instance so that its port can go into the smart host setting below.
    /// </summary>
    private readonly TestMx _mx = new();
    private ServiceProvider _services = null!;
    private OutboundMxDeliveryService _outbound = null!;
    private IMailStore _store = null!;
    private Principal _alice = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDirectory);
        // The smart host is TestMx without TLS, MTA-STS and DANE are off, and at most two delivery
        // attempts are allowed.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = _dataDirectory,
            ["Storage:Provider"] = "Sqlite",
            ["Smtp:ServerHostName"] = "mx.test.example",
            ["Smtp:OutboundWorkerEnabled"] = "true",
            ["Smtp:OutboundSmartHost"] = "127.0.0.1",
            ["Smtp:OutboundSmartPort"] = _mx.Port.ToString(),
            ["Smtp:OutboundSmartHostTlsMode"] = "None",
            ["Smtp:EnableOutboundMtaStsAndDane"] = "false",
            ["Smtp:MaxDeliveryAttempts"] = "2",
        }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddEvribexStorage(configuration);
        services.AddEvribexSecurity(configuration);
        services.AddEvribexProtocols(configuration);
        _services = services.BuildServiceProvider();

        _store = _services.GetRequiredService<IMailStore>();
        await _store.InitializeSchemaAsync();
        await _services.GetRequiredService<ISearchEngine>().InitializeSchemaAsync();
        var tenant = new Tenant { Id = Guid.CreateVersion7(), Slug = "test", Name = "Test" };
        await _store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = "test.example" };
        await _store.UpsertDomainAsync(domain);
        _alice = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = Sender, DisplayName = "Alice" };
        await _store.UpsertPrincipalAsync(_alice);
        await _store.EnsureDefaultMailboxesAsync(_alice.Id);

        _outbound = _services.GetRequiredService<OutboundMxDeliveryService>();
        // The outbound worker must be running before tests enqueue, since WaitForFinalAsync relies
        // on its sweeps.
        await _outbound.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        // The worker stops first, then the provider, then the MX and the directory.
        await _outbound.StopAsync(CancellationToken.None);
        await _services.DisposeAsync();
        await _mx.DisposeAsync();
        try { Directory.Delete(_dataDirectory, recursive: true); } catch { }
    }

    private Task<Guid> EnqueueAsync(string subject, params string[] recipients) => EnqueueAsync(subject, null, recipients);

    /// <summary>
    /// Builds a small message addressed to the recipients, stores it as a blob and enqueues it for
    /// external delivery; the returned Guid is the queue item id.
    /// </summary>
    private async Task<Guid> EnqueueAsync(string subject, OutboundDsnPolicy? dsnPolicy, params string[] recipients)
    {
        var raw = Encoding.ASCII.GetBytes(
            $"From: Alice <{Sender}>\r\nTo: {string.Join(", ", recipients)}\r\nSubject: {subject}\r\n" +
            $"Message-ID: <{Guid.NewGuid():N}@test.example>\r\n\r\nHello.\r\n");
        // The spool form the receive pipeline gives a message whose submitter asked for DSNs.
        if (dsnPolicy is not null) raw = OutboundDsnRequest.PrependHeader(raw, dsnPolicy);
        var blob = await _services.GetRequiredService<IBlobStore>().PutAsync(new MemoryStream(raw));
        return await _services.GetRequiredService<MailDeliveryPipeline>()
            .EnqueueExternalAsync(_alice.TenantId, Sender, recipients, blob);
    }

    private async Task<SmtpQueueItem> WaitForFinalAsync(Guid queueItemId)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            // A sweep is triggered on every poll, so the test need not wait for the worker's own
            // schedule.
            _outbound.TriggerImmediateSweep();
            var item = await _store.GetQueueItemAsync(queueItemId);
            // Deferred counts as an end state here, since a temporary refusal only schedules a
            // retry.
            if (item is { Status: QueueItemStatus.Delivered or QueueItemStatus.Failed or QueueItemStatus.Deferred })
                return item;
            // Polls every 200 ms; after 30 seconds the delay throws and fails the test.
            await Task.Delay(200, timeout.Token);
        }
    }

    [Fact]
    public async Task QueuedMessageIsDeliveredToTheSmartHost()
    {
        // A unique subject lets the received message be found among anything else the MX got.
        var subject = "outbound " + Guid.NewGuid().ToString("N");
        var id = await EnqueueAsync(subject, "bob@remote.example");

        var item = await WaitForFinalAsync(id);

        Assert.Equal(QueueItemStatus.Delivered, item.Status);
        var received = _mx.Received.Single(r => r.Data.Contains(subject));
        // MailFrom holds the reverse path and any parameters, so only its first word is compared.
        Assert.Equal("<" + Sender + ">", received.MailFrom.Split(' ')[0]);
        Assert.Equal(["bob@remote.example"], received.Recipients);
    }

    [Fact]
    public async Task RecipientRefusedForGoodFailsTheItemAndBouncesToTheSender()
    {
        _mx.RefusedRecipients.Add("nobody@remote.example");
        var id = await EnqueueAsync("refused", "nobody@remote.example");

        var item = await WaitForFinalAsync(id);

        Assert.Equal(QueueItemStatus.Failed, item.Status);
        // The MX's 550 reply text is kept as the item's last error.
        Assert.Contains("550", item.LastError);
        var inbox = (await _store.ListMailboxesAsync(_alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The bounce can arrive after the item's status changes, so the inbox is polled until it
        // shows up, for at most 30 seconds.
        while ((await _store.ListMessagesInMailboxAsync(inbox.Id)).Count == 0)
            await Task.Delay(200, timeout.Token);
        var bounce = (await _store.ListMessagesInMailboxAsync(inbox.Id)).Single();
        Assert.Contains("nobody@remote.example", await ReadBlobTextAsync(bounce.BlobSha256Hex));
    }

    [Fact]
    public async Task TemporaryRefusalDefersTheItemWithBackoffAndNoBounce()
    {
        _mx.DeferredRecipients.Add("later@remote.example");
        var before = DateTimeOffset.UtcNow;
        var id = await EnqueueAsync("deferred", "later@remote.example");

        var item = await WaitForFinalAsync(id);

        Assert.Equal(QueueItemStatus.Deferred, item.Status);
        Assert.Contains("451", item.LastError);
        // First retry after the first step of the default schedule (1 minute).
        Assert.True(item.NextAttemptAtUtc >= before.AddSeconds(55), item.NextAttemptAtUtc.ToString("O"));
        var inbox = (await _store.ListMailboxesAsync(_alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);
        // A temporary refusal sends no notice to the sender.
        Assert.Empty(await _store.ListMessagesInMailboxAsync(inbox.Id));
    }

    [Fact]
    public async Task DsnRequestDecidesTheNoticesAndStaysOffTheWire()
    {
        _mx.RefusedRecipients.Add("quiet@remote.example");
        var policy = new OutboundDsnPolicy { ReturnMode = DsnReturnMode.Hdrs, EnvId = "env-42" };
        // The MX refuses quiet, but quiet asked never to be notified; carol asked for both success
        // and failure notices.
        policy.Recipients["quiet@remote.example"] = new DsnRecipientSpec(DsnNotifyFlags.Never);
        policy.Recipients["carol@remote.example"] = new DsnRecipientSpec(DsnNotifyFlags.Success | DsnNotifyFlags.Failure);
        var id = await EnqueueAsync("dsn", policy, "quiet@remote.example", "carol@remote.example");

        var item = await WaitForFinalAsync(id);

        // Carol's acceptance makes the item Delivered even though quiet was refused.
        Assert.Equal(QueueItemStatus.Delivered, item.Status);
        var sent = _mx.Received.Single(r => r.Recipients.Contains("carol@remote.example"));
        // The DSN request header carried on the spool copy is removed before the message goes out.
        Assert.DoesNotContain(OutboundDsnRequest.HeaderName, sent.Data);
        // The MX here has no DSN extension, so carol's success notice is a "relayed" one; quiet
        // asked for no notices, so the refusal is not bounced.
        var inbox = (await _store.ListMailboxesAsync(_alice.Id)).Single(m => m.SpecialUse == SpecialUseFolder.Inbox);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while ((await _store.ListMessagesInMailboxAsync(inbox.Id)).Count == 0)
            await Task.Delay(200, timeout.Token);
        // A short extra wait gives any second notice time to arrive, so Single below fails if
        // quiet's refusal was reported too.
        await Task.Delay(500);
        var notice = await ReadBlobTextAsync((await _store.ListMessagesInMailboxAsync(inbox.Id)).Single().BlobSha256Hex);
        Assert.Contains("Final-Recipient: rfc822; carol@remote.example", notice);
        Assert.Contains("relayed", notice, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Final-Recipient: rfc822; quiet@remote.example", notice);
    }

    /// <summary>
    /// Reads a stored message's full text from the blob store by its SHA-256 hex.
    /// </summary>
    private async Task<string> ReadBlobTextAsync(string sha)
    {
        await using var stream = await _services.GetRequiredService<IBlobStore>().OpenReadAsync(sha);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
