/*
 * Starts the program with peer blob replication pointed at a loopback HTTP responder whose
 * manifest lists two hashes. One is the SHA-256 of the served body; the other is a made-up value
 * served with that same body. Reconcile must pull the first blob and refuse the second, and both
 * the reconcile result and the status endpoint must count that outcome. The responder class
 * answers GET and HEAD from a path-to-bytes map filled before the server starts, accepts any PUT
 * with 200, and returns 404 for everything else; the self-update test uses it too.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evribex.Storage.Blobs;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// Peer blob replication on the running program: the peer node is a <see cref="LocalResponder"/>
/// named in Cluster:PeerBlobReplication, and the admin reconcile pulls what the peer holds.
/// </summary>
public sealed class PeerBlobReconcileTests
{
    [Fact]
    public async Task Reconcile_PullsBlobOnlyThePeerHolds_RefusesBodyWithWrongHash()
    {
        var blob = Encoding.UTF8.GetBytes("Subject: held by the peer\r\n\r\nHello.\r\n");
        // Lowercase hex, the form the later Contains check against the local blob hashes expects.
        var sha = Convert.ToHexStringLower(SHA256.HashData(blob));
        // A 64-character hex string that is not the body's hash; the peer serves the same body
        // under it, so the bytes pulled for it hash to a different value than the one requested.
        var forged = new string('b', 64);
        using var peer = new LocalResponder();
        peer.Files["/api/cluster/internal/blobs/manifest"] =
            JsonSerializer.SerializeToUtf8Bytes(new { nodeId = "peer-b", count = 2, hashes = new[] { sha, forged } });
        peer.Files["/api/cluster/internal/blobs/" + sha] = blob;
        peer.Files["/api/cluster/internal/blobs/" + forged] = blob;
        // Each run here starts its own server, since the peer URL and shared secret are passed as
        // command-line configuration at startup.
        await using var server = await CliServer.StartAsync(
            "--Cluster:PeerBlobReplication:Enabled=true",
            "--Cluster:PeerBlobReplication:PeerBaseUrls:0=" + peer.BaseUrl,
            "--Cluster:PeerBlobReplication:SharedSecret=peer-test-secret");
        // Seeds the administrator whose name and password AdminClient then sends as Basic
        // credentials.
        await server.SeedAdministratorAsync(CliServerFixture.AdminName, CliServerFixture.AdminPassword);
        using var admin = LocalResponder.AdminClient(server);

        using var response = await admin.PostAsync("/api/admin/cluster-dag/peer-blobs/reconcile", null);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();

        // The response JSON is the assertion message, so a non-200 shows the server's reason.
        Assert.True(response.StatusCode == HttpStatusCode.OK, result.ToString());
        // Of the two manifest entries, the matching one is pulled and the forged one is counted as
        // failed.
        Assert.Equal(1, result.GetProperty("pulledCount").GetInt32());
        Assert.Equal(1, result.GetProperty("failedCount").GetInt32());
        Assert.True(result.GetProperty("allPeersReachable").GetBoolean());
        // Checks the data directory itself, not an API, for which hashes were stored.
        Assert.Contains(sha, PeerBlobAuth.EnumerateLocalBlobHashes(server.DataDirectory));
        Assert.DoesNotContain(forged, PeerBlobAuth.EnumerateLocalBlobHashes(server.DataDirectory));
        var status = await admin.GetFromJsonAsync<JsonElement>("/api/admin/cluster-dag/peer-blobs/status");
        // Only the one accepted blob counts as received.
        Assert.Equal(1, status.GetProperty("totalReceivedIn").GetInt64());
        var peerStatus = Assert.Single(status.GetProperty("peers").EnumerateArray());
        // After reconcile, the forged hash is still the single peer entry missing locally.
        Assert.Equal(1, peerStatus.GetProperty("missingLocallyCount").GetInt32());
    }
}

/// <summary>
/// An outside host (a peer node, the update portal) played on a loopback port: GET and HEAD answer
/// the bytes stored under the path in <see cref="Files"/> or 404; PUT is accepted.
/// </summary>
internal sealed class LocalResponder : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }
    public ConcurrentDictionary<string, byte[]> Files { get; } = new(StringComparer.Ordinal);

    public LocalResponder()
    {
        // Binding port 0 lets the OS choose a free loopback port; the probe only learns the number
        // and is then stopped so HttpListener can register that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with a slash; this one matches every path under the base
        // URL.
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The serve loop is not awaited and ends once Dispose closes the listener.
        _ = ServeAsync();
    }

    /// <summary>A client of <paramref name="server"/> signed in as the seeded administrator (HTTP Basic).</summary>
    public static HttpClient AdminClient(CliServer server)
    {
        var client = new HttpClient { BaseAddress = new Uri(server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        // Basic credentials are the fixture administrator's name and password joined by a colon,
        // UTF-8 encoded, then Base64.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        return client;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // Any exception from GetContextAsync, including the one raised after Close, ends the
            // loop.
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var response = context.Response;
            // PUT bodies are neither read nor stored; the caller only gets the 200.
            if (context.Request.HttpMethod == "PUT") response.StatusCode = 200;
            else if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                response.StatusCode = 200;
                // Lookup uses the URL's absolute path only, so query strings are ignored; HEAD
                // gets the 200 without a body, and only GET writes the bytes.
                if (context.Request.HttpMethod == "GET") await response.OutputStream.WriteAsync(body);
            }
            else response.StatusCode = 404;
            // Close sends the response before the loop waits for the next request.
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
