/*
 * Creates an account through the CLI and points the outbound smart host at a loopback port that
 * has just been released. It submits one message over authenticated STARTTLS submission and waits
 * for the delivery queue to show one attempt. The admin then retries the item with a step-up
 * token, the test waits for a second attempt, and it reads the item's raw text to find the subject
 * and body. WaitForItemAsync polls the queue list and returns the first item whose attempt count
 * has reached the given number.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>A message queued for a host that refuses connections is retried by the admin and its raw text read.</summary>
public sealed class QueueRetryTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public QueueRetryTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task Retry_DeferredItem_IsAttemptedAgain_AndRawTextReads()
    {
        var user = "retry@" + CliServerFixture.Domain;
        var (code, _, stderr) = await _server.RunCliAsync("create", "Account", "email=" + user, "password=Retry-Passw0rd-1", "displayName=Retry");
        Assert.True(code == 0, stderr);
        // The relay is a loopback port where nothing listens, so each attempt is deferred.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        // Listening on port 0 reserves an OS-chosen port just long enough to learn its number;
        // after Stop nothing listens there, so connections to it are refused.
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var http = await AdminApi.ClientAsync(_server);
        // With TLS mode None, each delivery attempt is a plain connect to the closed port.
        using (var put = await http.PutAsJsonAsync(_server.BaseUrl + "/api/admin/smtp-settings",
                   new { outboundSmartHost = "127.0.0.1", outboundSmartPort = closedPort, outboundSmartHostTlsMode = "None" }))
            Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        // Certificate validation and revocation checks are turned off for the loopback connection.
        using (var smtp = new SmtpClient { ServerCertificateValidationCallback = (_, _, _, _) => true, CheckCertificateRevocation = false })
        {
            // The submission port comes from the first "Submission:<digits>" match in the server
            // log; int.Parse throws if the log has no such line.
            var port = int.Parse(Regex.Match(_server.ServerLog, @"Submission:(\d+)").Groups[1].Value);
            await smtp.ConnectAsync("127.0.0.1", port, SecureSocketOptions.StartTls);
            await smtp.AuthenticateAsync(user, "Retry-Passw0rd-1");
            var message = new MimeMessage { Subject = "Retry me", Body = new TextPart("plain") { Text = "Queued body" } };
            message.From.Add(MailboxAddress.Parse(user));
            message.To.Add(MailboxAddress.Parse("erin@unreachable.example"));
            await smtp.SendAsync(message);
            await smtp.DisconnectAsync(true);
        }

        // Waiting for one attempt means the first deferral is recorded, so the retry below
        // produces a second attempt rather than the first.
        var item = await WaitForItemAsync(http, attempts: 1);
        var id = item.GetProperty("id").GetString();
        // The retry request carries a step-up header from WithStepUpAsync.
        using (var retry = await http.SendAsync(await AdminApi.WithStepUpAsync(http, _server, HttpMethod.Post, $"/api/admin/queue/{id}/retry")))
            Assert.Equal(HttpStatusCode.OK, retry.StatusCode);
        // Reaching two attempts shows the retry led to another delivery try; the returned item is
        // not used.
        await WaitForItemAsync(http, attempts: 2);

        var raw = await http.GetStringAsync(_server.BaseUrl + $"/api/admin/queue/{id}/raw");
        Assert.Contains("Subject: Retry me", raw);
        Assert.Contains("Queued body", raw);
    }

    /// <summary>The queued item once it has been attempted the given number of times.</summary>
    private async Task<JsonElement> WaitForItemAsync(HttpClient http, int attempts)
    {
        // Up to 100 polls 200 ms apart, about 20 seconds, before giving up.
        for (var i = 0; i < 100; i++)
        {
            var items = JsonDocument.Parse(await http.GetStringAsync(_server.BaseUrl + "/api/admin/delivery-queue")).RootElement;
            // FirstOrDefault over JSON elements yields a default element whose ValueKind is
            // Undefined, so the pattern only matches a real object; items above the target count
            // also match.
            if (items.EnumerateArray().FirstOrDefault(q => q.GetProperty("attempts").GetInt32() >= attempts) is { ValueKind: JsonValueKind.Object } found)
                return found;
            await Task.Delay(200);
        }
        // The server log is appended so a timeout shows what delivery did.
        throw new TimeoutException($"No queue item reached {attempts} attempt(s):\n" + _server.ServerLog);
    }
}
