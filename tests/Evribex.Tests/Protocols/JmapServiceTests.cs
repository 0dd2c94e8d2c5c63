/*
 * Builds the real service container with SQLite storage in a fresh temporary directory, seeds one
 * tenant, domain and principal, and then calls JmapService directly with no HTTP in between. One
 * test reads the session resource. The other sends a three-call request and checks each method
 * response in order. It also checks that the response's sessionState equals the state in a freshly
 * built session resource.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols;
using Evribex.Protocols.Jmap;
using Evribex.Security;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evribex.Tests.Protocols;

/// <summary>
/// The JMAP engine as the program registers it (with the blob, quota and Sieve extensions): the
/// session resource and a request whose second call reads the blob the first one uploaded.
/// </summary>
public sealed class JmapServiceTests : IAsyncLifetime
{
    /// <summary>
    /// A new directory for each instance, so no two instances share a SQLite file.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-jmap-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _services = null!;
    private JmapService _jmap = null!;
    private Principal _alice = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dataDirectory);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DataDirectory"] = _dataDirectory,
            ["Storage:Provider"] = "Sqlite",
        }).Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        services.AddEvribexStorage(configuration);
        services.AddEvribexSecurity(configuration);
        services.AddEvribexProtocols(configuration);
        _services = services.BuildServiceProvider();

        var store = _services.GetRequiredService<IMailStore>();
        // The schema must exist before the tenant, domain and principal upserts write to it.
        await store.InitializeSchemaAsync();
        var tenant = new Tenant { Id = Guid.CreateVersion7(), Slug = "test", Name = "Test" };
        await store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = "test.example" };
        await store.UpsertDomainAsync(domain);
        // The principal is tied to the tenant and domain by the ids of the objects just stored,
        // and its own Id later serves as the JMAP account id.
        _alice = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "alice@test.example", DisplayName = "Alice" };
        await store.UpsertPrincipalAsync(_alice);
        _jmap = _services.GetRequiredService<JmapService>();
    }

    public async Task DisposeAsync()
    {
        // The provider is disposed before the directory is deleted, and any error from the delete
        // is swallowed so that cleanup never fails a test.
        await _services.DisposeAsync();
        try { Directory.Delete(_dataDirectory, recursive: true); } catch { }
    }

    [Fact]
    public async Task SessionNamesTheUsersAccountAndTheInstalledCapabilities()
    {
        var session = await _jmap.BuildSessionResourceAsync(_alice, "https://mail.test.example", CancellationToken.None);

        // Account ids are the principal's Guid in the hyphenated "D" form, with groups of
        // 8-4-4-4-12 hex digits.
        var accountId = _alice.Id.ToString("D");
        Assert.NotNull(session["accounts"]![accountId]);
        Assert.NotNull(session["capabilities"]!["urn:ietf:params:jmap:core"]);
        Assert.NotNull(session["capabilities"]![JmapBlobExtension.CapBlob]);
        Assert.Equal(accountId, (string?)session["primaryAccounts"]![JmapBlobExtension.CapBlob]);
        // The API URL is the base URL that was passed in, with "/jmap" appended.
        Assert.Equal("https://mail.test.example/jmap", (string?)session["apiUrl"]);
    }

    [Fact]
    public async Task UploadedBlobIsReadBackThroughACreationReference()
    {
        var accountId = _alice.Id.ToString("D");
        // The $$ raw string keeps single braces as literal JSON and interpolates only {{...}}.
        // Blob/get names the blob as "#b1", a creation reference to the id the server gives b1 in
        // the upload call earlier in the same request.
        var request = JsonNode.Parse($$"""
            {
              "using": ["urn:ietf:params:jmap:core", "{{JmapBlobExtension.CapBlob}}"],
              "methodCalls": [
                ["Blob/upload", { "accountId": "{{accountId}}", "create": { "b1": { "data": [ { "data:asText": "hello jmap" } ], "type": "text/plain" } } }, "c1"],
                ["Blob/get", { "accountId": "{{accountId}}", "ids": ["#b1"], "properties": ["data:asText", "size"] }, "c2"],
                ["Mailbox/frobnicate", {}, "c3"]
              ]
            }
            """)!.AsObject();

        var response = await _jmap.ProcessRequestAsync(_alice, request, "mail.test.example", CancellationToken.None);

        var responses = response["methodResponses"]!.AsArray();
        Assert.Equal("Blob/upload", (string?)responses[0]![0]);
        Assert.NotNull(responses[0]![1]!["created"]!["b1"]);
        Assert.Equal("Blob/get", (string?)responses[1]![0]);
        var blob = responses[1]![1]!["list"]![0]!;
        Assert.Equal("hello jmap", (string?)blob["data:asText"]);
        // "hello jmap" is 10 ASCII bytes, so the reported size is the byte count of the uploaded
        // text.
        Assert.Equal(10L, (long?)blob["size"]);
        // The unknown method does not stop the request. It gets its own "error" entry of type
        // unknownMethod, carrying its call id c3, after the two answered calls.
        Assert.Equal("error", (string?)responses[2]![0]);
        Assert.Equal("unknownMethod", (string?)responses[2]![1]!["type"]);
        Assert.Equal("c3", (string?)responses[2]![2]);
        // The same state as the session resource, so a client does not refetch the session.
        var session = await _jmap.BuildSessionResourceAsync(_alice, "https://mail.test.example", CancellationToken.None);
        Assert.Equal((string?)session["state"], (string?)response["sessionState"]);
    }
}
