/*
 * Creates an account through the CLI. As the administrator, with a step-up token, it then creates
 * a user-mode integration key scoped to contacts read and write for that account. Using only the
 * returned bearer token, it posts a contact and finds its email in the contacts list. It then
 * requests the sends list and expects a 403 with INSUFFICIENT_SCOPE in the body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>An integration key created with contact scopes reads and writes the user's contacts through /api/v1 and nothing else.</summary>
public sealed class ScopedApiKeyTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public ScopedApiKeyTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task IntegrationKey_WithContactScopes_WritesAndReadsContacts_NotSends()
    {
        var user = "crm@" + CliServerFixture.Domain;
        var (code, _, stderr) = await _server.RunCliAsync("create", "Account", "email=" + user, "password=Crm-Passw0rd-1", "displayName=Crm");
        Assert.True(code == 0, stderr);
        using var admin = await AdminApi.ClientAsync(_server);
        // Key creation is sent with the step-up header; mode user together with userEmail ties the
        // key to the new account.
        using var created = await admin.SendAsync(await AdminApi.WithStepUpAsync(admin, _server, HttpMethod.Post, "/api/admin/integrations/keys",
            new { label = "crm", scopes = new[] { "contacts.read", "contacts.write" }, mode = "user", userEmail = user }));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var token = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();

        // A separate client whose only credential is the integration key.
        using var key = new HttpClient();
        key.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // The response body is the failure message, so a refused write shows why.
        using (var write = await key.PostAsJsonAsync(_server.BaseUrl + "/api/v1/contacts", new { uid = "bob-1", fullName = "Bob Builder", email = "bob@example.org" }))
            Assert.True(write.IsSuccessStatusCode, await write.Content.ReadAsStringAsync());
        Assert.Contains("bob@example.org", await key.GetStringAsync(_server.BaseUrl + "/api/v1/contacts"));

        // Sends lie outside the key's two contact scopes, so the server must refuse them.
        using var sends = await key.GetAsync(_server.BaseUrl + "/api/v1/sends");
        Assert.Equal(HttpStatusCode.Forbidden, sends.StatusCode);
        Assert.Contains("INSUFFICIENT_SCOPE", await sends.Content.ReadAsStringAsync());
    }
}
