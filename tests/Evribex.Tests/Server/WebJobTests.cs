/*
 * Runs the web API as real clients do. Every request goes through one shared HttpClient that keeps
 * no cookies. Helpers must be called in order: CreateMailboxesAsync uses AdminAsync with the
 * administrator's Basic credentials to add a domain and its principals, LoginAsync turns an
 * address and password into a session token, and SendAsync and FolderAsync attach that token as
 * the evribex_session cookie. Both request helpers fail the test on any non-200 answer and return
 * a cloned JSON root. The helpers are internal so other test classes on the same fixture reuse
 * them, and TotpCode computes the second factor locally for the enrolment test.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The auth/security API and the webmail API of the running program, used as a mailbox user uses
/// them: the administrator creates the mailboxes through the admin API, the user signs in with
/// POST /api/auth/login and sends the session cookie.
/// </summary>
public sealed class WebJobTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;
    private readonly HttpClient _http;

    public WebJobTests(CliServerFixture server)
    {
        // The base address lets every helper pass relative paths; the 60 s timeout bounds each
        // call against a slow server.
        _server = server;
        // Each call names its session itself; the client keeps no cookies of its own.
        _http = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri(server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
    }

    [Fact]
    public async Task Login_TotpEnrolAndConfirm_ThenLoginAsksForTheCodeAndAcceptsIt()
    {
        const string password = "Totp-User-Passw0rd!9";
        // Each test uses its own prefix, so each one creates a separate domain, here
        // auth.webjobs.test.
        var email = (await CreateMailboxesAsync("auth", ("totp", password)))[0];
        var session = await LoginAsync(email, password);

        // Setup hands out the secret; the factor is not active until the confirm call proves a
        // code from it.
        var setup = await SendAsync(HttpMethod.Post, "/api/auth/totp/setup", session);
        var secret = setup.GetProperty("secretBase32").GetString()!;
        // Enrolling a factor needs a step-up; an account without 2FA confirms with its password.
        var stepUp = await SendAsync(HttpMethod.Post, "/api/auth/step-up/password", session, new { password, purpose = "manage-mfa" });
        var confirmed = await SendAsync(HttpMethod.Post, "/api/auth/totp/confirm", session,
            new { secretBase32 = secret, code = TotpCode(secret), stepUpToken = stepUp.GetProperty("stepUpToken").GetString() });
        Assert.True(confirmed.GetProperty("user").GetProperty("totpEnabled").GetBoolean());

        var withoutCode = await _http.PostAsJsonAsync("/api/auth/login", new { email, password });
        Assert.True((await withoutCode.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("totpRequired").GetBoolean());
        // Picks a code guaranteed to differ from the current one: "000000", or "111111" when the
        // current code happens to be "000000".
        var wrongCode = await _http.PostAsJsonAsync("/api/auth/login", new { email, password, totpCode = TotpCode(secret) == "000000" ? "111111" : "000000" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrongCode.StatusCode);
        var withCode = await _http.PostAsJsonAsync("/api/auth/login", new { email, password, totpCode = TotpCode(secret) });
        Assert.Equal(HttpStatusCode.OK, withCode.StatusCode);
        // The session from the two-factor login replaces the first one and must report TOTP as
        // enabled.
        var newSession = (await withCode.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString()!;
        Assert.True((await SendAsync(HttpMethod.Get, "/api/auth/me", newSession)).GetProperty("totpEnabled").GetBoolean());
    }

    [Fact]
    public async Task Send_ToAnotherLocalMailbox_ThenTheRecipientListsAndReadsIt()
    {
        const string password = "Mail-User-Passw0rd!9";
        var addresses = await CreateMailboxesAsync("mail", ("alice", password), ("bob", password));
        var alice = await LoginAsync(addresses[0], password);
        var bob = await LoginAsync(addresses[1], password);

        var sent = await SendAsync(HttpMethod.Post, "/api/mail/send", alice, new
        {
            fromAddress = addresses[0], to = new[] { addresses[1] }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(),
            subject = "Lunch", textBody = "Lunch at noon?",
        });
        Assert.True(sent.GetProperty("succeeded").GetBoolean());

        var inbox = await FolderAsync(bob, "Inbox");
        var list = await SendAsync(HttpMethod.Get, $"/api/mail/folders/{inbox}/messages", bob);
        var item = Assert.Single(list.EnumerateArray(), m => m.GetProperty("subject").GetString() == "Lunch");
        // The listing must still show the message as unread, because the GET of the message that
        // follows is what sets Seen.
        Assert.False(item.GetProperty("isRead").GetBoolean());

        var message = await SendAsync(HttpMethod.Get, $"/api/mail/messages/{item.GetProperty("id").GetString()}", bob);
        Assert.Equal("Lunch at noon?", message.GetProperty("bodyText").GetString());
        Assert.Contains("Seen", message.GetProperty("flags").GetString());
    }

    [Fact]
    public async Task ReadMessage_EffectiveBody_IsThePartsDecodedText_NotTheirMimeSource()
    {
        const string password = "Body-User-Passw0rd!9";
        var addresses = await CreateMailboxesAsync("body", ("carol", password), ("dave", password));
        var carol = await LoginAsync(addresses[0], password);
        var dave = await LoginAsync(addresses[1], password);
        await SendAsync(HttpMethod.Post, "/api/mail/send", carol, new
        {
            fromAddress = addresses[0], to = new[] { addresses[1] }, cc = Array.Empty<string>(), bcc = Array.Empty<string>(),
            subject = "Gruss", textBody = "Viele Grüße",
        });

        var list = await SendAsync(HttpMethod.Get, $"/api/mail/folders/{await FolderAsync(dave, "Inbox")}/messages", dave);
        var id = Assert.Single(list.EnumerateArray()).GetProperty("id").GetString();
        // "Grüße" is not ASCII, so the text has to be encoded on the wire. Finding it verbatim,
        // with no "Content-Transfer-Encoding" header text, shows that the view decodes the part
        // rather than echoing its MIME source.
        var body = (await SendAsync(HttpMethod.Get, $"/api/mail/messages/{id}", dave)).GetProperty("effectiveBodyHtml").GetString()!;
        Assert.Contains("Viele Grüße", body);
        Assert.DoesNotContain("Content-Transfer-Encoding", body);
    }

    // Removing a push device for all its accounts takes an account bound to it; another user's call leaves it bound.
    [Fact]
    public async Task PushDevice_AllAccountsRemoval_ByAnUnboundUser_LeavesItBound()
    {
        const string password = "Push-User-Passw0rd!9";
        var addresses = await CreateMailboxesAsync("push", ("pia", password), ("paul", password));
        var pia = await LoginAsync(addresses[0], password);
        var paul = await LoginAsync(addresses[1], password);
        // Only pia binds the device, so paul is the unbound user.
        await SendAsync(HttpMethod.Post, "/api/mail/push/devices", pia, new { deviceId = "pia-phone", platform = "android", provider = "poll" });

        // Paul's call comes first: if pia removed the device before him, his "removed": false
        // would prove nothing.
        Assert.False((await SendAsync(HttpMethod.Delete, "/api/mail/push/devices/pia-phone?allAccounts=true", paul)).GetProperty("removed").GetBoolean());
        Assert.True((await SendAsync(HttpMethod.Delete, "/api/mail/push/devices/pia-phone?allAccounts=true", pia)).GetProperty("removed").GetBoolean());
    }

    /// <summary>
    /// A domain named <paramref name="prefix"/>.webjobs.test and one mailbox per (local part,
    /// password), created by the administrator through the admin API; answers the addresses.
    /// </summary>
    internal async Task<string[]> CreateMailboxesAsync(string prefix, params (string Local, string Password)[] boxes)
    {
        var name = prefix + ".webjobs.test";
        var tenants = await AdminAsync(HttpMethod.Get, "/api/admin/tenants");
        // Everything goes under the first tenant the admin API lists; First throws if none exists.
        var tenantId = tenants.EnumerateArray().First().GetProperty("id").GetString()!;
        // The domain's id from this answer is reused for every principal created below.
        var domain = await AdminAsync(HttpMethod.Post, "/api/admin/domains", new { tenantId, name, postmasterAddress = "postmaster@" + name });
        var addresses = new List<string>();
        foreach (var (local, password) in boxes)
        {
            var email = local + "@" + name;
            await AdminAsync(HttpMethod.Post, "/api/admin/principals", new
            {
                email, displayName = local, role = "User", tenantId, domainId = domain.GetProperty("id").GetString(), initialPassword = password,
            });
            addresses.Add(email);
        }
        return addresses.ToArray();
    }

    internal async Task<JsonElement> AdminAsync(HttpMethod method, string path, object? body = null)
    {
        // A null body sends no content, as for GET or DELETE requests.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{method} {path}: {(int)response.StatusCode} {text}");
        // Cloned so that the returned element no longer depends on the parsed document's buffer.
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    internal async Task<string> LoginAsync(string email, string password)
    {
        var response = await _http.PostAsJsonAsync("/api/auth/login", new { email, password });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString()!;
    }

    internal async Task<JsonElement> SendAsync(HttpMethod method, string path, string session, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("Cookie", "evribex_session=" + session);
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    internal async Task<string> FolderAsync(string session, string specialUse)
    {
        var folders = await SendAsync(HttpMethod.Get, "/api/mail/folders", session);
        // Picks the folder by its special-use name, such as "Inbox", and returns its id; First
        // throws if the name is absent.
        return folders.EnumerateArray().First(f => f.GetProperty("specialUse").GetString() == specialUse).GetProperty("id").GetString()!;
    }

    /// <summary>The current RFC 6238 code (SHA-1, 6 digits, 30 s) for a base32 secret.</summary>
    private static string TotpCode(string base32)
    {
        // Base32 decoding: each character adds 5 bits to buffer. Once 8 or more are pending, the
        // oldest 8 are emitted as a byte. For example, two characters give 10 bits, which emit one
        // byte and carry 2 bits forward.
        var bits = new List<byte>();
        int buffer = 0, count = 0;
        foreach (var c in base32.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            count += 5;
            // count stays below 13, so the shift leaves exactly the oldest pending 8 bits at the
            // bottom, and the byte cast drops everything older.
            if (count >= 8) { bits.Add((byte)(buffer >> (count - 8))); count -= 8; }
        }
        // The time-step counter is Unix seconds divided by 30. RFC 6238 wants it as an 8-byte
        // big-endian value, so it is reversed on little-endian machines.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(bits.ToArray(), counter);
        // Dynamic truncation: the low nibble of the last hash byte (0 to 15) picks where the
        // 4-byte window starts, and the & 0x7F on its first byte clears the sign bit.
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // Keeps the last six decimal digits and zero-pads them, so a value ending in 42 gives
        // "000042".
        return (value % 1_000_000).ToString("D6");
    }
}
