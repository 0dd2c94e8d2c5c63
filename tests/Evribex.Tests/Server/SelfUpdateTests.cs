/*
 * Serves an update manifest that names a package for the current runtime identifier with a SHA-256
 * of 64 'a' characters, a value the served bytes do not hash to, and starts the program with that
 * portal URL. Self-update must answer 400 with started false and a message mentioning SHA-256. The
 * program's assembly must keep its last write time, and the ready check must still answer 200.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>Self-update on the running program, the update portal played by a <see cref="LocalResponder"/>.</summary>
public sealed class SelfUpdateTests
{
    [Fact]
    public async Task SelfUpdate_FileWhoseSha256DoesNotMatch_IsRefused_ProgramStays()
    {
        var package = Encoding.UTF8.GetBytes("not the release the manifest names");
        var manifest = JsonSerializer.Serialize(new
        {
            version = "999.0.0",
            files = new[] { new { runtimeRid = RuntimeInformation.RuntimeIdentifier, fileName = "evribex.tar.gz",
                url = "files/evribex.tar.gz", sha256 = new string('a', 64), sizeBytes = package.Length } },
        });
        using var portal = new LocalResponder();
        portal.Files["/updates/stable/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { manifest, signature = "" });
        portal.Files["/files/evribex.tar.gz"] = package;
        // Read before startup, so any rewrite of the assembly during the run would change it.
        var programWritten = File.GetLastWriteTimeUtc(ServerProgram.AssemblyPath);
        await using var server = await CliServer.StartAsync("--Updates:PortalUrl=" + portal.BaseUrl);
        await server.SeedAdministratorAsync(CliServerFixture.AdminName, CliServerFixture.AdminPassword);
        using var admin = LocalResponder.AdminClient(server);

        using var response = await admin.PostAsync("/admin/updates/self-update", null);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.False(result.GetProperty("started").GetBoolean());
        Assert.Contains("SHA-256", result.GetProperty("message").GetString());
        // An unchanged write time shows the refused package never replaced the program.
        Assert.Equal(programWritten, File.GetLastWriteTimeUtc(ServerProgram.AssemblyPath));
        using var ready = await admin.GetAsync("/health/ready");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
    }
}
