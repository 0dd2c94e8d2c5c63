/*
 * Runs two real server processes one after the other, to check that a configuration backup carries
 * the first administrator to a new installation. It also runs the program's password-hashing
 * switch on its own. Server A is seeded, given a domain and asked for an encrypted backup; the zip
 * bytes outlive A's disposal. Server B receives them through the first-run setup endpoints,
 * authorised by a token read from B's data folder. The private helpers build clients and send the
 * session as an explicit cookie.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Evribex.Core.Crypto;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// Starts the built program (Evribex.Server) as its own process on loopback ports, with a temp
/// data folder and every listener on an ephemeral port, the way an operator starts it.
/// </summary>
public sealed class ServerHostTests
{
    private const string AdminEmail = "admin@example.test";
    private const string AdminPassword = "Adm1n-Passw0rd!x";
    /// <summary>
    /// The same passphrase encrypts the backup on A and decrypts it when B applies it.
    /// </summary>
    private const string BackupPassphrase = "Correct-Horse-Battery-Staple-42";

    [Fact]
    public async Task FreshServer_IsReady_AndFirstRunSetupRestoresTheFirstAdministrator_WhoSignsIn()
    {
        // Server A: a fresh installation whose initial account (as the install leaves it) makes a
        // configuration backup that carries the account and its password hash.
        byte[] package;
        // A is disposed at the end of this block, so it is stopped before B starts; only the
        // downloaded package survives.
        await using (var a = await CliServer.StartAsync())
        {
            using var aHttp = Client(a);
            var ready = await aHttp.GetAsync("/health/ready");
            Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
            Assert.Equal("ready", (await ready.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

            await a.SeedAdministratorAsync(AdminEmail, AdminPassword);
            // Signing in returns the session token and the tenant id that the domain request
            // needs.
            var (session, tenantId) = await LoginAsync(aHttp, AdminEmail, AdminPassword);
            var domain = await PostJsonAsync(aHttp, "/api/admin/domains", session,
                new { tenantId, name = "example.test", postmasterAddress = "postmaster@example.test" });
            Assert.Equal(HttpStatusCode.OK, domain.StatusCode);
            var created = await PostJsonAsync(aHttp, "/api/v1/config/backups", session,
                new { label = "first", passphrase = BackupPassphrase });
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            // The backup id sits under version.id in the create response.
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetProperty("id").GetString();
            using var download = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/config/backups/{id}/download");
            download.Headers.Add("Cookie", "evribex_session=" + session);
            var zip = await aHttp.SendAsync(download);
            Assert.Equal(HttpStatusCode.OK, zip.StatusCode);
            package = await zip.Content.ReadAsByteArrayAsync();
        }

        // Server B: a new installation; its first-run setup restores that backup, and the restored
        // administrator signs in and creates a domain and a mailbox.
        await using var b = await CliServer.StartAsync();
        using var bHttp = Client(b);
        Assert.Equal(HttpStatusCode.OK, (await bHttp.GetAsync("/health/ready")).StatusCode);
        var status = await bHttp.GetFromJsonAsync<JsonElement>("/api/setup/status");
        Assert.True(status.GetProperty("available").GetBoolean());
        // B writes its setup token to first-run/setup-token.txt in its data folder; Trim drops a
        // trailing newline.
        var token = (await File.ReadAllTextAsync(Path.Combine(b.DataDirectory, "first-run", "setup-token.txt"))).Trim();

        // The upload must come before the apply, and both carry the setup token header instead of
        // a session.
        using (var upload = new HttpRequestMessage(HttpMethod.Post, "/api/setup/restore/upload") { Content = new ByteArrayContent(package) })
        {
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            upload.Headers.Add("X-Evribex-Setup-Token", token);
            Assert.Equal(HttpStatusCode.OK, (await bHttp.SendAsync(upload)).StatusCode);
        }
        using (var apply = new HttpRequestMessage(HttpMethod.Post, "/api/setup/restore/apply") { Content = JsonContent.Create(new { passphrase = BackupPassphrase }) })
        {
            apply.Headers.Add("X-Evribex-Setup-Token", token);
            var applied = await bHttp.SendAsync(apply);
            Assert.True(applied.StatusCode == HttpStatusCode.OK, await applied.Content.ReadAsStringAsync());
        }

        // These are the same credentials as on A, so sign-in succeeds only if the restore brought
        // over the account and its password hash.
        var (adminSession, adminTenant) = await LoginAsync(bHttp, AdminEmail, AdminPassword);
        var newDomain = await PostJsonAsync(bHttp, "/api/admin/domains", adminSession,
            new { tenantId = adminTenant, name = "second.test", postmasterAddress = "postmaster@second.test" });
        Assert.Equal(HttpStatusCode.OK, newDomain.StatusCode);
        var mailbox = await PostJsonAsync(bHttp, "/api/admin/principals", adminSession, new
        {
            email = "alice@second.test", displayName = "Alice", role = "User", tenantId = adminTenant,
            domainId = (await newDomain.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString(),
            initialPassword = "Alice-Passw0rd!x9",
        });
        Assert.Equal(HttpStatusCode.OK, mailbox.StatusCode);
        // The administrator's sign-in closed the setup wizard.
        status = await bHttp.GetFromJsonAsync<JsonElement>("/api/setup/status");
        Assert.False(status.GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task HashPasswordStdin_PrintsAVerifiableHash_AndExits2OnAnEmptyLine()
    {
        // RunAsync takes the standard-input text first, then the arguments, and returns the exit
        // code and output. The printed hash, trimmed of its newline, must verify against the
        // password.
        var (code, output, _) = await ServerProgram.RunAsync(AdminPassword + "\n", "--hash-password-stdin");
        Assert.Equal(0, code);
        Assert.True(PasswordHasher.Verify(AdminPassword, output.Trim()));

        (code, _, _) = await ServerProgram.RunAsync("\n", "--hash-password-stdin");
        Assert.Equal(2, code);
    }

    private static HttpClient Client(CliServer server) =>
        new() { BaseAddress = new Uri(server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Attaches the session as the evribex_session cookie on this single request rather than on the
    /// shared client.
    /// </summary>
    private static async Task<HttpResponseMessage> PostJsonAsync(HttpClient http, string path, string session, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        request.Headers.Add("Cookie", "evribex_session=" + session);
        return await http.SendAsync(request);
    }

    /// <summary>
    /// Fails unless the answer is 200 and sets an evribex_session cookie (compared ordinally); the
    /// token and the user's tenantId are then read from the JSON body.
    /// </summary>
    private static async Task<(string Session, string TenantId)> LoginAsync(HttpClient http, string email, string password)
    {
        var response = await http.PostAsJsonAsync("/api/auth/login", new { email, password });
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("evribex_session=", StringComparison.Ordinal));
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (json.GetProperty("sessionToken").GetString()!, json.GetProperty("user").GetProperty("tenantId").GetString()!);
    }
}
