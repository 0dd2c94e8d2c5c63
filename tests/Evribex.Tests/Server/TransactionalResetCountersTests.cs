using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The transactional-send policy read and counter reset need the step-up; the reset asks for
/// clearRollingWindows and/or clearApprovalAudits. The routes are Business ones: the program's
/// own demo switch (Admin > License &amp; cluster) opens them.
/// </summary>
public sealed class TransactionalResetCountersTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public TransactionalResetCountersTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task PolicyReadNeedsStepUp_ResetNeedsAChoice()
    {
        using var http = await AdminApi.ClientAsync(_server);
        (await http.PostAsJsonAsync(_server.BaseUrl + "/api/admin/license/business-demo", new { enabled = true })).EnsureSuccessStatusCode();

        using var refused = await http.GetAsync(_server.BaseUrl + "/api/admin/transactional-send/policy");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("STEP_UP_REQUIRED", await refused.Content.ReadAsStringAsync());

        using var noChoice = await http.SendAsync(await AdminApi.WithStepUpAsync(http, _server, HttpMethod.Post, "/api/admin/transactional-send/reset-counters", new { }));
        Assert.Equal(HttpStatusCode.BadRequest, noChoice.StatusCode);
        Assert.Contains("Choose clearRollingWindows and/or clearApprovalAudits", await noChoice.Content.ReadAsStringAsync());

        using var reset = await http.SendAsync(await AdminApi.WithStepUpAsync(http, _server, HttpMethod.Post, "/api/admin/transactional-send/reset-counters", new { clearRollingWindows = true }));
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
    }
}
