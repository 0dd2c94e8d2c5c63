/*
 * Three end-to-end checks on the shared running server, driven through MailJobTests and
 * WebJobTests helpers built on the same fixture. One creates a journal archive source and sends
 * one MX message to its journal address and a local mailbox together, then checks archive counts,
 * inbox arrival and RCPT refusals once the source is paused. One stores six messages through MX
 * and webmail and compares IMAP bytes, POP3 bytes and POP3 list sizes. One sends a signed and
 * encrypted OpenPGP message between two local mailboxes and reads it decrypted in webmail.
 */
using System.Net.Http;
using System.Text;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// Mail taken in by the running program: the MX port hands a journal address to the journal
/// archive, a received message and a webmail-sent, draft and OpenPGP mail are stored with CRLF
/// line ends, and an OpenPGP sign+encrypt message between two local mailboxes is read decrypted.
/// </summary>
public sealed class MailIntakeTests : IClassFixture<CliServerFixture>
{
    private readonly MailJobTests _mail;
    private readonly WebJobTests _web;

    public MailIntakeTests(CliServerFixture server)
    {
        // The helper test classes are built by hand on the injected fixture, so their helpers use
        // the same server.
        _mail = new MailJobTests(server);
        _web = new WebJobTests(server);
    }

    [Fact]
    public async Task SmtpMx_JournalAddress_IsArchived_BesideALocalMailboxInTheSameTransaction()
    {
        var user = await _mail.CreateMailboxAsync("journaled");
        // The source's domain list names the domain of the outside sender that SendToMxAsync uses
        // by default.
        var source = (await _web.AdminAsync(HttpMethod.Post, "/api/admin/archive-sources", new
        {
            kind = "Journal", name = "Compliance", enabled = true, journalDomain = CliServerFixture.Domain,
            settings = new { domains = new[] { "sender.example" } },
        })).GetProperty("source");
        var journal = source.GetProperty("journalAddress").GetString()!;

        // One message whose recipients are both the journal address and the local mailbox.
        await _mail.SendToMxAsync(journal + ", " + user, "Journaled");

        var detail = await _web.AdminAsync(HttpMethod.Get, "/api/admin/archive-sources/" + source.GetProperty("id").GetString());
        // The source stored the message once, and its per-sender mailbox entry for the default
        // outside sender also counts one.
        Assert.Equal(1, detail.GetProperty("source").GetProperty("storedCount").GetInt32());
        Assert.Contains(detail.GetProperty("mailboxes").EnumerateArray(), m =>
            m.GetProperty("address").GetString() == "carol@sender.example" && m.GetProperty("storedCount").GetInt32() == 1);
        using var imap = await _mail.ConnectImapAsync(user);
        // Polled because delivery may complete after SendToMxAsync has returned.
        await MailJobTests.WaitForAsync(async () => { await imap.Inbox.StatusAsync(StatusItems.Count); return imap.Inbox.Count == 1; });

        // A paused source refuses its address at RCPT with the gateway's own reply; an unknown
        // local address is still refused by the mailbox lookup.
        await _web.AdminAsync(HttpMethod.Put, "/api/admin/archive-sources/" + source.GetProperty("id").GetString(), new { enabled = false });
        // The journal address is the only recipient, so the refused RCPT makes the whole send
        // throw; 450 is SMTP's temporary refusal.
        var paused = await Assert.ThrowsAsync<SmtpCommandException>(() => _mail.SendToMxAsync(journal, "Paused"));
        Assert.Equal(450, (int)paused.StatusCode);
        var unknown = await Assert.ThrowsAsync<SmtpCommandException>(() => _mail.SendToMxAsync("nobody@" + CliServerFixture.Domain, "Unknown"));
        // The unknown mailbox gets the permanent refusal 550 instead.
        Assert.Equal(550, (int)unknown.StatusCode);
    }

    [Fact]
    public async Task ReceivedWebmailSentDraftAndPgpMail_ImapBodyAndPop3Retr_HaveCrlfLineEnds_AndListSizeMatches()
    {
        var user = await _mail.CreateMailboxAsync("crlf");
        await _mail.SendToMxAsync(user, "Line ends");
        var session = await _web.LoginAsync(user, MailJobTests.Password);
        // Generates an OpenPGP key for the user ahead of the sign and encrypt send below.
        await _web.SendAsync(HttpMethod.Post, "/api/mail/crypto/pgp/generate", session, new { });
        // Three posts with LF-only text bodies: a plain send, a signed and encrypted send, and a
        // draft, all addressed to the user.
        foreach (var (path, crypto) in new (string, object?)[] { ("send", null), ("send", new { sign = true, encrypt = true, method = "pgp" }), ("drafts", null) })
            await _web.SendAsync(HttpMethod.Post, "/api/mail/" + path, session, new
            {
                fromAddress = user, to = new[] { user }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(),
                subject = path, textBody = "Line one\nLine two", crypto,
            });

        using var imap = await _mail.ConnectImapAsync(user);
        // Three inbox messages: the MX one plus the two sends the user addressed to itself.
        await MailJobTests.WaitForAsync(async () => { await imap.Inbox.StatusAsync(StatusItems.Count); return imap.Inbox.Count == 3; });
        var stored = new List<(string Folder, string Bytes)>();
        foreach (var name in new[] { "INBOX", "Sent", "Drafts" })
        {
            var folder = await imap.GetFolderAsync(name);
            await folder.OpenAsync(FolderAccess.ReadOnly);
            for (var i = 0; i < folder.Count; i++)
            {
                var bytes = await ReadAllAsync(await folder.GetStreamAsync(i, string.Empty));
                // Deleting every CRLF pair and then finding no LF shows that no bare LF is left.
                Assert.DoesNotContain("\n", bytes.Replace("\r\n", string.Empty));
                stored.Add((name, bytes));
            }
        }
        // Six stored messages: three in INBOX, two in Sent and one in Drafts.
        Assert.Equal(6, stored.Count);

        using var pop = new Pop3Client { ServerCertificateValidationCallback = (_, _, _, _) => true, CheckCertificateRevocation = false };
        await pop.ConnectAsync("127.0.0.1", _mail.Port(@"POP3:(\d+)"), SecureSocketOptions.StartTls);
        await pop.AuthenticateAsync(user, MailJobTests.Password);
        var sizes = await pop.GetMessageSizesAsync();
        // POP3 message i is compared with stored entry i, which is INBOX in IMAP order, and each
        // listed size must equal the UTF-8 byte count of the retrieved text.
        for (var i = 0; i < pop.Count; i++)
        {
            var popBytes = await ReadAllAsync(await pop.GetStreamAsync(i));
            Assert.Equal(stored[i].Bytes, popBytes);
            Assert.Equal(Encoding.UTF8.GetByteCount(popBytes), sizes[i]);
        }
        await pop.DisconnectAsync(true);
    }

    [Fact]
    public async Task WebmailRead_PgpSignAndEncryptBetweenLocalMailboxes_ShowsClearTextAndValidSignature()
    {
        const string password = "Pgp-User-Passw0rd!9";
        var addresses = await _web.CreateMailboxesAsync("pgp", ("alice", password), ("bob", password));
        var alice = await _web.LoginAsync(addresses[0], password);
        var bob = await _web.LoginAsync(addresses[1], password);
        await _web.SendAsync(HttpMethod.Post, "/api/mail/crypto/pgp/generate", alice, new { });
        await _web.SendAsync(HttpMethod.Post, "/api/mail/crypto/pgp/generate", bob, new { });

        var sent = await _web.SendAsync(HttpMethod.Post, "/api/mail/send", alice, new
        {
            fromAddress = addresses[0], to = new[] { addresses[1] }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(),
            subject = "Secret plan", textBody = "Under the oak.", crypto = new { sign = true, encrypt = true, method = "pgp" },
        });
        Assert.True(sent.GetProperty("succeeded").GetBoolean());

        var inbox = await _web.FolderAsync(bob, "Inbox");
        var list = await _web.SendAsync(HttpMethod.Get, $"/api/mail/folders/{inbox}/messages", bob);
        // The recipient's inbox must hold only this one message.
        var id = Assert.Single(list.EnumerateArray()).GetProperty("id").GetString();
        var message = await _web.SendAsync(HttpMethod.Get, $"/api/mail/messages/{id}", bob);
        // Trimmed because the decrypted body may end with line breaks the sent text lacked.
        Assert.Equal("Under the oak.", message.GetProperty("bodyText").GetString()?.Trim());
        Assert.True(message.GetProperty("isSigned").GetBoolean());
        Assert.True(message.GetProperty("isSignerTrusted").GetBoolean());
        Assert.Equal(addresses[0], message.GetProperty("signerEmail").GetString());
    }

    /// <summary>
    /// Takes ownership of the stream, copies it whole and decodes it as UTF-8 before disposing it.
    /// </summary>
    private static async Task<string> ReadAllAsync(Stream stream)
    {
        using (stream)
        using (var buffer = new MemoryStream())
        {
            await stream.CopyToAsync(buffer);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
    }
}
