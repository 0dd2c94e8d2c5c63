/*
 * Creates a mailbox, logs in, uploads a text file to the user's first file space, then asks for a
 * public link with an empty recipient list. The link's token is the last path segment of the
 * returned URL, and the returned password unlocks the share through the verify call, which lists
 * the shared file ids. A download posted with that password must return the uploaded text, and the
 * same download with a wrong password must get 400.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>A public file link without recipients: created, and downloadable with the password it hands back.</summary>
public sealed class FileLinkOnlyTests : IClassFixture<CliServerFixture>
{
    private const string Password = "Link-User-Passw0rd!9";
    private readonly CliServerFixture _server;
    private readonly WebJobTests _web;

    public FileLinkOnlyTests(CliServerFixture server) => (_server, _web) = (server, new WebJobTests(server));

    [Fact]
    public async Task Link_WithoutRecipients_DownloadsWithTheGeneratedPassword_AndRefusesAWrongOne()
    {
        var email = (await _web.CreateMailboxesAsync("link", ("carol", Password)))[0];
        var session = await _web.LoginAsync(email, Password);
        // The first listed space is used for both the upload and the link.
        var space = (await _web.SendAsync(HttpMethod.Get, "/api/files/spaces", session)).GetProperty("spaces")[0].GetProperty("id").GetString();
        using var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        // The upload is a PUT of plain text with the session passed by hand as the evribex_session
        // cookie.
        using var put = new HttpRequestMessage(HttpMethod.Put, $"/api/files/content?space={space}&path=/report.txt") { Content = new StringContent("public link body") };
        put.Headers.Add("Cookie", "evribex_session=" + session);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(put)).StatusCode);

        var link = await _web.SendAsync(HttpMethod.Post, "/api/files/link", session, new { space, paths = new[] { "/report.txt" }, recipients = Array.Empty<string>() });

        // For a URL ending in /abc the token is abc.
        var token = link.GetProperty("url").GetString()!.Split('/')[^1];
        var password = link.GetProperty("password").GetString();
        // With no recipients, the link response itself must carry a generated password.
        Assert.False(string.IsNullOrEmpty(password));
        var opened = await (await http.PostAsJsonAsync($"/api/secureshare/public/{token}/verify", new { password })).Content.ReadFromJsonAsync<JsonElement>();
        var download = $"/api/secureshare/public/{token}/download/{opened.GetProperty("files")[0].GetProperty("fileId").GetString()}";
        Assert.Equal("public link body", await (await http.PostAsJsonAsync(download, new { password })).Content.ReadAsStringAsync());
        // A wrong password on download is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync(download, new { password = "wrong" })).StatusCode);
    }
}
