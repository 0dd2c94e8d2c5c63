/*
 * AdminApi signs the fixture administrator in with a password login and keeps the session token as
 * the client's bearer header. WithStepUpAsync then trades the password for a step-up token and
 * returns an unsent request that carries it in the X-Evribex-Step-Up header. The test shows an API
 * key create refused without that header, accepted with it, and refused again when a second
 * request reuses the same token value.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The fixture's administrator signed in (session token of POST /api/auth/login), and the one-time step-up token of POST /api/auth/step-up/password.</summary>
internal static class AdminApi
{
    public static async Task<HttpClient> ClientAsync(CliServerFixture server)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var login = await http.PostAsJsonAsync(server.BaseUrl + "/api/auth/login", new { email = CliServerFixture.AdminName, password = CliServerFixture.AdminPassword });
        // GetProperty throws if the login failed and no sessionToken came back.
        var session = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("sessionToken").GetString();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session);
        return http;
    }

    /// <summary>
    /// Each call fetches a new step-up token, so each returned request carries its own; a null body
    /// gives a request without content.
    /// </summary>
    public static async Task<HttpRequestMessage> WithStepUpAsync(HttpClient http, CliServerFixture server, HttpMethod method, string path, object? body = null)
    {
        using var stepUp = await http.PostAsJsonAsync(server.BaseUrl + "/api/auth/step-up/password", new { password = CliServerFixture.AdminPassword });
        var token = JsonDocument.Parse(await stepUp.Content.ReadAsStringAsync()).RootElement.GetProperty("stepUpToken").GetString();
        // An absolute URL, because this client has no BaseAddress.
        var request = new HttpRequestMessage(method, server.BaseUrl + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Evribex-Step-Up", token);
        return request;
    }
}

/// <summary>Security-sensitive admin writes need the one-time step-up token.</summary>
public sealed class StepUpAdminRouteTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public StepUpAdminRouteTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task ApiKeyCreate_RefusedWithoutStepUp_CreatedWithIt_TokenUsedOnce()
    {
        using var http = await AdminApi.ClientAsync(_server);
        var body = new { label = "ci", role = "TenantAdmin" };

        using var refused = await http.PostAsJsonAsync(_server.BaseUrl + "/api/admin/api-keys", body);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("STEP_UP_REQUIRED", await refused.Content.ReadAsStringAsync());

        using var request = await AdminApi.WithStepUpAsync(http, _server, HttpMethod.Post, "/api/admin/api-keys", body);
        // A copy is built before the first send because a sent HttpRequestMessage cannot be sent
        // again; it carries the same header value.
        using var again = new HttpRequestMessage(HttpMethod.Post, request.RequestUri) { Content = JsonContent.Create(body) };
        again.Headers.Add("X-Evribex-Step-Up", request.Headers.GetValues("X-Evribex-Step-Up"));
        using var created = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // A created key's token starts with "smk_".
        Assert.StartsWith("smk_", JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString());

        // Sent after the first request succeeded, so the token has already been spent.
        using var reused = await http.SendAsync(again);
        Assert.Equal(HttpStatusCode.Forbidden, reused.StatusCode);
        Assert.Contains("INVALID_STEP_UP_TOKEN", await reused.Content.ReadAsStringAsync());
    }
}
