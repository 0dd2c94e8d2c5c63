/*
 * Creates an account, then on the shared server disables POP3 for the first listed domain and
 * grants POP3 access to the account. It writes an encrypted configuration backup with the CLI,
 * passing the passphrase through an environment variable. It then starts a fresh server, reads
 * that server's first-run setup token from its data directory, and runs setup restore with both
 * the passphrase and the token in the environment. The fresh server's POP3 settings must list the
 * fixture domain as disabled and the account as having access.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// A configuration backup whose POP3 settings name a domain and an account restores onto a fresh
/// server with `cli setup restore`, the domain and account being created by the same backup.
/// </summary>
public sealed class SetupRestorePop3Tests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public SetupRestorePop3Tests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task SetupRestore_RestoresPop3DomainAndUserSettings_OntoAFreshServer()
    {
        var user = "pop@" + CliServerFixture.Domain;
        var (created, _, createErr) = await _server.RunCliAsync("create", "Account", "email=" + user, "password=Pop-Passw0rd-1");
        Assert.True(created == 0, createErr);
        using (var admin = AdminHttp(_server.BaseUrl))
        {
            // Disables the first domain listed; the check on the fresh server looks for the
            // fixture domain by name.
            var domainId = (await Pop3Async(admin)).GetProperty("domains")[0].GetProperty("id").GetString();
            (await admin.PutAsJsonAsync("/api/admin/pop3/domains/" + domainId, new { enabled = false })).EnsureSuccessStatusCode();
            (await admin.PutAsJsonAsync("/api/admin/pop3/users", new { account = user, access = true })).EnsureSuccessStatusCode();
        }
        // Only the variable name goes on the command line; the value travels in the process
        // environment.
        var passphrase = new Dictionary<string, string> { ["POP3_TEST_PASSPHRASE"] = "Correct-Horse-Battery-Staple-42" };
        var package = Path.Combine(_server.DataDirectory, "pop3-source.zip");
        // Runs through the underlying server with the administrator's credentials, since this
        // overload also takes the environment map.
        var (code, _, stderr) = await _server.Server.RunCliAsync(CliServerFixture.AdminName, CliServerFixture.AdminPassword, passphrase,
            "config", "backup", "--passphrase-env", "POP3_TEST_PASSPHRASE", "-o", package);
        Assert.True(code == 0, stderr);

        await using var fresh = await CliServer.StartAsync();
        // Trim drops any trailing newline from the token file.
        var token = (await File.ReadAllTextAsync(Path.Combine(fresh.DataDirectory, "first-run", "setup-token.txt"))).Trim();
        // No administrator credentials are passed; the copied map adds the setup token next to the
        // passphrase variable.
        var (restored, stdout, restoreErr) = await fresh.RunCliAsync(null, null,
            new Dictionary<string, string>(passphrase) { ["EVRIBEX_SETUP_TOKEN"] = token },
            "setup", "restore", "--config", package, "--passphrase-env", "POP3_TEST_PASSPHRASE", "--yes");
        // stdout is appended to the message in case restore reports its failure there.
        Assert.True(restored == 0, restoreErr + stdout);

        using var freshAdmin = AdminHttp(fresh.BaseUrl);
        var pop3 = await Pop3Async(freshAdmin);
        // Matching by name means any other domains on the fresh server do not affect the check.
        Assert.Contains(pop3.GetProperty("domains").EnumerateArray(), d =>
            d.GetProperty("name").GetString() == CliServerFixture.Domain && !d.GetProperty("enabled").GetBoolean());
        Assert.Contains(pop3.GetProperty("users").EnumerateArray(), u =>
            u.GetProperty("name").GetString() == user && u.GetProperty("access").GetBoolean());
    }

    /// <summary>
    /// Uses Basic credentials on every request instead of a session token.
    /// </summary>
    private static HttpClient AdminHttp(string baseUrl)
    {
        var http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        return http;
    }

    private static async Task<JsonElement> Pop3Async(HttpClient admin) =>
        await admin.GetFromJsonAsync<JsonElement>("/api/admin/pop3/settings");
}
