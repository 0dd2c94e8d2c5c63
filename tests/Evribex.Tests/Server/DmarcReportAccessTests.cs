/*
 * Creates a tenant administrator and a mailbox user through the CLI, then posts one fixed DMARC
 * aggregate report to the admin analyze endpoint as each of them. The administrator must get 200
 * with the report's domain and message total read back from the JSON result. The mailbox user must
 * get 403 for the same request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The DMARC aggregate report analyzer is open to tenant and server administrators and closed to
/// mailbox users.
/// </summary>
public sealed class DmarcReportAccessTests : IClassFixture<CliServerFixture>
{
    /// <summary>
    /// The report holds a single record with a row count of 3, and both its published policy domain
    /// and header-from use the fixture's domain; these are the two values read back as domain and
    /// totalMessages.
    /// </summary>
    private const string Report = "<?xml version=\"1.0\"?><feedback><report_metadata><org_name>reporter.example</org_name><report_id>r1</report_id>" +
        "<date_range><begin>1700000000</begin><end>1700086400</end></date_range></report_metadata><policy_published><domain>" +
        CliServerFixture.Domain + "</domain><p>none</p></policy_published><record><row><source_ip>192.0.2.1</source_ip><count>3</count>" +
        "<policy_evaluated><disposition>none</disposition><dkim>pass</dkim><spf>pass</spf></policy_evaluated></row>" +
        "<identifiers><header_from>" + CliServerFixture.Domain + "</header_from></identifiers></record></feedback>";

    private readonly CliServerFixture _server;

    public DmarcReportAccessTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task TenantAdmin_AnalyzesAReport_AndAMailboxUserIsRefused()
    {
        const string password = "Report-Passw0rd-1";
        // Both accounts share one password; a nonzero CLI exit fails the test with its stderr as
        // the message.
        foreach (var (name, role) in new[] { ("tenantadmin", "TenantAdmin"), ("reader", "User") })
        {
            var (code, _, err) = await _server.RunCliAsync("create", "Account", $"email={name}@{CliServerFixture.Domain}", "password=" + password, "role=" + role);
            Assert.True(code == 0, err);
        }

        using var asTenantAdmin = await AnalyzeAsync("tenantadmin", password);
        // The response body is the assertion message, so a refusal shows the server's stated
        // reason.
        Assert.True(asTenantAdmin.StatusCode == HttpStatusCode.OK, await asTenantAdmin.Content.ReadAsStringAsync());
        var result = JsonDocument.Parse(await asTenantAdmin.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(CliServerFixture.Domain, result.GetProperty("domain").GetString());
        Assert.Equal(3, result.GetProperty("totalMessages").GetInt32());

        using var asUser = await AnalyzeAsync("reader", password);
        Assert.Equal(HttpStatusCode.Forbidden, asUser.StatusCode);
    }

    /// <summary>
    /// Sends Basic credentials built as full address, colon and password, UTF-8 then base64, from a
    /// fresh client per call; the caller disposes the returned response.
    /// </summary>
    private async Task<HttpResponseMessage> AnalyzeAsync(string name, string password)
    {
        using var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{name}@{CliServerFixture.Domain}:{password}")));
        // The report is posted as application/xml in UTF-8.
        return await http.PostAsync("/api/admin/reports/dmarc/analyze", new StringContent(Report, Encoding.UTF8, "application/xml"));
    }
}
