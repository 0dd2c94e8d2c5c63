/*
 * Drives the running server over HTTP through the shared CliServerFixture. One client carries the
 * fixture administrator's Basic credentials and calls every admin route. Tests that act as a
 * mailbox user first create a domain and a mailbox with that client, then sign in on a client of
 * their own and pass the returned session token as the evribex_session cookie. Tests that mint API
 * keys go through AdminApi, which builds each step-up request before the key-creating write is
 * sent. Each test that needs a domain creates one under a name no other test here uses, so tests
 * sharing the one server process never meet the same mailbox.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The admin API (/api/admin and the admin groups beside it) and the sending APIs, called over HTTP
/// on the running program as the server administrator of <see cref="CliServerFixture"/> (HTTP Basic)
/// and as a mailbox user it creates (session cookie).
/// </summary>
public sealed class AdminJobTests : IClassFixture<CliServerFixture>
{
    /// <summary>
    /// Supplies BaseUrl to the extra clients that must authenticate with something other than the
    /// admin's Basic header.
    /// </summary>
    private readonly CliServerFixture _server;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so this client lives for a single
    /// test.
    /// </summary>
    private readonly HttpClient _admin;

    public AdminJobTests(CliServerFixture server)
    {
        _server = server;
        // The 60-second timeout bounds every admin call, including the ones the redirect and
        // disposition tests repeat or run side by side.
        _admin = new HttpClient { BaseAddress = new Uri(server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        // The Basic value is the base64 of the UTF-8 bytes of "name:password". Set once as a
        // default header, it goes with every request, so no sign-in call is needed for admin
        // routes.
        _admin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
    }

    // One read route of each admin group Program.cs maps.
    [Theory]
    [InlineData("/api/admin/overview")]                  // domains, principals, aliases (admin core)
    [InlineData("/api/admin/security-rules")]            // policy
    [InlineData("/api/admin/delivery-queue")]            // queue
    [InlineData("/api/admin/tls")]                       // TLS certificates
    [InlineData("/api/admin/modules")]                   // server modules
    [InlineData("/api/admin/protocol-log/settings")]     // protocol logs
    [InlineData("/api/admin/pop3/settings")]             // POP3 admin
    [InlineData("/api/admin/ops/snapshot")]              // operations
    [InlineData("/api/admin/reports/postmaster")]        // observability and reports
    [InlineData("/api/admin/cluster-dag/topology")]      // cluster / DAG
    [InlineData("/api/admin/dns-failover")]              // DNS failover
    [InlineData("/api/admin/backup-mx/domains")]         // backup MX
    [InlineData("/api/admin/phishing-reports")]          // transport hardening and spam training
    [InlineData("/api/admin/compliance/overview")]       // GDPR
    [InlineData("/api/i18n/config")]                     // i18n
    [InlineData("/api/admin/message-trace")]             // advanced diagnostics
    [InlineData("/api/v1/config/areas")]                 // config as code
    [InlineData("/api/admin/forms/overview")]            // forms (admin side)
    [InlineData("/api/admin/signatures/policy")]         // central signatures
    public async Task AdminGroup_ReadRoute_Answers200(string path)
    {
        // GetAsync does not throw on an error status, so a refused route reaches the assertion
        // below rather than ending the test with an exception.
        using var response = await _admin.GetAsync(path);

        // The failure message joins the path, the numeric status and the response body, so a
        // failing case names its route and the server's reason.
        Assert.True(response.StatusCode == HttpStatusCode.OK, path + " -> " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
    }

    // Routes gated on a read-only minimum role refused every caller, a server admin included.
    [Theory]
    [InlineData("/api/domains")]
    [InlineData("/admin/status")]
    [InlineData("/api/admin/crypto/policy")]
    public async Task ReadOnlyGatedRoute_AdmitsServerAdmin(string path)
    {
        using var response = await _admin.GetAsync(path);

        Assert.True(response.StatusCode == HttpStatusCode.OK, path + " -> " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Creates a domain, a mailbox and an alias, then checks two things: the mailbox detail lists
    /// the alias, and the alias signs in with the mailbox's own password.
    /// </summary>
    [Fact]
    public async Task Admin_CreatesDomainMailboxAndAlias_AliasSignsIn()
    {
        var (domainId, tenantId) = await CreateDomainAsync("alias.test");
        var principalId = await CreateMailboxAsync(tenantId, domainId, "dora@alias.test", "Dora-Passw0rd-5");

        // The alias is attached by posting to the principal's aliases route, using the id the
        // mailbox creation returned.
        using var alias = await _admin.PostAsJsonAsync($"/api/admin/principals/{principalId}/aliases", new { address = "dorothea@alias.test" });
        Assert.Equal(HttpStatusCode.OK, alias.StatusCode);

        var detail = await _admin.GetFromJsonAsync<JsonElement>($"/api/admin/principals/{principalId}");
        // Every entry of the detail's addresses array is an object with an address property, so
        // the alias is found by comparing that property.
        Assert.Contains(detail.GetProperty("addresses").EnumerateArray(), a => a.GetProperty("address").GetString() == "dorothea@alias.test");
        // This client has no Basic header, so the sign-in succeeds or fails on the alias and
        // password alone.
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        using var login = await client.PostAsJsonAsync("/api/auth/login", new { email = "dorothea@alias.test", password = "Dora-Passw0rd-5" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
    }

    [Fact]
    public async Task Admin_PolicySecurityRule_IsStoredAndListed()
    {
        // The CIDR is a documentation-reserved network, so the deny rule matches no real client of
        // the test server.
        using var saved = await _admin.PostAsJsonAsync("/api/admin/security-rules",
            new { name = "deny-doc-net", cidrNetwork = "198.51.100.0/24", action = "Deny", permissions = "None", priority = 5, comment = "test" });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        var rules = await _admin.GetFromJsonAsync<JsonElement>("/api/admin/security-rules");
        // Other tests may already have stored rules, so the check finds this rule by name and
        // action instead of expecting it at a fixed position.
        Assert.Contains(rules.EnumerateArray(), r => r.GetProperty("name").GetString() == "deny-doc-net" && r.GetProperty("action").GetString() == "Deny");
    }

    // The send route names the "transactional-send" rate-limit policy; without it registered the
    // request threw before reaching the handler.
    [Fact]
    public async Task TransactionalSend_SignedInMailbox_IsAccepted()
    {
        // A domain and mailbox of this test's own keep the send count below free of other tests'
        // sends.
        var (domainId, tenantId) = await CreateDomainAsync("send.test");
        await CreateMailboxAsync(tenantId, domainId, "sam@send.test", "Sam-Passw0rd-42");
        var session = await LoginAsync("sam@send.test", "Sam-Passw0rd-42");

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/send")
        {
            Content = JsonContent.Create(new { from = "sam@send.test", to = new[] { "rita@example.net" }, subject = "Hello", text = "Hello Rita" }),
        };
        // The session cookie is set on this request only, because the client is shared with the
        // follow-up request that sets its own.
        request.Headers.Add("Cookie", "evribex_session=" + session);
        // A client without the admin's Basic header, so the send is authorised by the mailbox
        // session alone.
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        using var response = await client.SendAsync(request);

        // Any 2xx status passes, whether the route answers 200, 201 or 202.
        Assert.True((int)response.StatusCode is >= 200 and < 300, (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());

        // The delivery view of the sending account lists the send.
        using var view = new HttpRequestMessage(HttpMethod.Get, "/api/mail/delivery/sends");
        // The follow-up request repeats the cookie because the client keeps no cookie of its own.
        view.Headers.Add("Cookie", "evribex_session=" + session);
        using var sends = await client.SendAsync(view);
        Assert.Equal(HttpStatusCode.OK, sends.StatusCode);
        // Exactly one send is expected because the mailbox was created by this test and has sent
        // nothing else.
        Assert.Equal(1, (await sends.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("total").GetInt32());
    }

    // Redirecting an undelivered recipient queues a new row and reports that one action applied.
    [Fact]
    public async Task Delivery_RedirectRecipient_ReportsTheActionApplied()
    {
        // Sends one message as a new mailbox, then redirects its only recipient as the admin.
        var (domainId, tenantId) = await CreateDomainAsync("redirect.test");
        await CreateMailboxAsync(tenantId, domainId, "rey@redirect.test", "Rey-Passw0rd-42");
        var session = await LoginAsync("rey@redirect.test", "Rey-Passw0rd-42");
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        using var send = new HttpRequestMessage(HttpMethod.Post, "/api/v1/send")
        {
            Content = JsonContent.Create(new { from = "rey@redirect.test", to = new[] { "rita@example.net" }, subject = "Hello", text = "Hello Rita" }),
        };
        send.Headers.Add("Cookie", "evribex_session=" + session);
        using var sent = await client.SendAsync(send);
        // The send response carries the sendId that the admin routes below take in their paths.
        var sendId = (await sent.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sendId").GetString();

        // The admin reads the send through the public v1 route with its Basic credentials, not the
        // sender's session.
        var detail = await _admin.GetFromJsonAsync<JsonElement>($"/api/v1/sends/{sendId}");
        // The send had one recipient, so the first entry of data.recipients is the one to
        // redirect.
        var recipientId = detail.GetProperty("data").GetProperty("recipients")[0].GetProperty("recipientId").GetString();
        // While a delivery attempt is under way the redirect is refused with IN_FLIGHT and tried again.
        HttpStatusCode status;
        string body;
        // At most 51 attempts, numbered 0 to 50 and 200 ms apart, so about ten seconds in all.
        // status and body keep the last response for the assertions after the loop.
        for (var attempt = 0; ; attempt++)
        {
            using var redirect = await _admin.PostAsJsonAsync($"/api/v1/sends/{sendId}/recipients/{recipientId}/redirect", new { to = "rita@example.org" });
            (status, body) = (redirect.StatusCode, await redirect.Content.ReadAsStringAsync());
            // The quoted code is searched for so that only the JSON string value "IN_FLIGHT"
            // triggers a retry. Any other answer, success or error, ends the loop at once.
            if (attempt == 50 || !body.Contains("\"IN_FLIGHT\"")) break;
            await Task.Delay(200);
        }
        Assert.True(status == HttpStatusCode.OK, body);
        // data.applied counts the actions the redirect performed, which is one for a single
        // recipient.
        Assert.Equal(1, JsonDocument.Parse(body).RootElement.GetProperty("data").GetProperty("applied").GetInt32());
    }

    // A tenant key acting for two users may send a batch for each under the same Idempotency-Key.
    [Fact]
    public async Task ResendBatch_TenantKeyActingForTwoUsers_SameIdempotencyKey_SendsBoth()
    {
        // Two mailboxes in one tenant give the tenant-mode key two users it may act for.
        var (domainId, tenantId) = await CreateDomainAsync("batch.test");
        await CreateMailboxAsync(tenantId, domainId, "ada@batch.test", "Ada-Passw0rd-42");
        await CreateMailboxAsync(tenantId, domainId, "ben@batch.test", "Ben-Passw0rd-42");
        // A signed-in admin session is needed because key creation requires a step-up token, which
        // the Basic client does not have.
        using var session = await AdminApi.ClientAsync(_server);
        // The key is minted in tenant mode with only the mail.send scope and a fixed sender
        // address. tenantId is passed under its own name through the anonymous-type shorthand.
        using var created = await session.SendAsync(await AdminApi.WithStepUpAsync(session, _server, HttpMethod.Post, "/api/admin/integrations/keys",
            new { label = "crm-batch", scopes = new[] { "mail.send" }, mode = "tenant", tenantId, senderAddress = "noreply@batch.test" }));
        Assert.True(created.StatusCode == HttpStatusCode.OK, await created.Content.ReadAsStringAsync());
        // The creation response returns the key's bearer token.
        var token = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;

        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        var ids = new List<string>();
        // Each pass sends a batch of one message with the same bearer token and the same
        // Idempotency-Key, changing only the user named in X-Evribex-Act-As.
        foreach (var user in new[] { "ada@batch.test", "ben@batch.test" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/compat/resend/emails/batch")
            {
                Content = JsonContent.Create(new[] { new { from = "noreply@batch.test", to = new[] { "rita@example.net" }, subject = "Hello", text = "Hello Rita" } }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Add("X-Evribex-Act-As", user);
            request.Headers.Add("Idempotency-Key", "order-17");
            using var response = await client.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // The batch answer lists one id per message in data, and this batch has one message.
            ids.Add(JsonDocument.Parse(body).RootElement.GetProperty("data")[0].GetProperty("id").GetString()!);
        }
        // Different ids show the second call was sent as a new batch rather than answered with the
        // first user's result under the shared key.
        Assert.NotEqual(ids[0], ids[1]);
    }

    [Fact]
    public async Task PublicApiV1_AdminMintedKey_AuthenticatesMe()
    {
        // The key is bound to the first tenant the server lists, which holds the fixture's domain
        // and its sender address.
        var tenants = await _admin.GetFromJsonAsync<JsonElement>("/api/admin/tenants");
        var tenantId = tenants[0].GetProperty("id").GetString()!;
        // Minting a key is a security-sensitive write: it takes the signed-in admin's step-up token.
        using var session = await AdminApi.ClientAsync(_server);
        using var created = await session.SendAsync(await AdminApi.WithStepUpAsync(session, _server, HttpMethod.Post, "/api/admin/api-keys",
            new { tenantId, senderAddress = "noreply@" + CliServerFixture.Domain, label = "integration", role = "User" }));
        Assert.True(created.StatusCode == HttpStatusCode.OK, await created.Content.ReadAsStringAsync());
        var token = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;

        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // /api/v1/me answers with the identity behind the bearer token. Its data.apiKeyName is the
        // label given at creation.
        var me = await client.GetFromJsonAsync<JsonElement>("/api/v1/me");
        Assert.Equal("integration", me.GetProperty("data").GetProperty("apiKeyName").GetString());
    }

    // A closing tag for another name inside an if or each block is a syntax error, not the start of the else part.
    [Fact]
    public async Task PublicApiV1_TemplateWithAStrayClosingTag_IsRefused()
    {
        using var session = await AdminApi.ClientAsync(_server);
        // The key asks only for templates.write and names no tenant.
        using var created = await session.SendAsync(await AdminApi.WithStepUpAsync(session, _server, HttpMethod.Post, "/api/admin/integrations/keys",
            new { label = "templates", mode = "tenant", scopes = new[] { "templates.write" } }));
        Assert.True(created.StatusCode == HttpStatusCode.OK, await created.Content.ReadAsStringAsync());
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        // In this template the {{/vip}} inside the if block must be reported as a syntax error,
        // not read as the end of the if.
        using var saved = await client.PostAsJsonAsync("/api/v1/templates",
            new { slug = "member-note", name = "Member note", subject = "Hi", text = "{{#if vip}}Gold{{/vip}} member{{/if}}" });
        Assert.Equal(HttpStatusCode.BadRequest, saved.StatusCode);
        // The body must carry the error code, so the 400 comes from the template check and not
        // from another validation.
        Assert.Contains("INVALID_TEMPLATE_SYNTAX", await saved.Content.ReadAsStringAsync());
        // The same rule for an each block: {{/line}} inside {{#each lines}} must also be refused.
        using var list = await client.PostAsJsonAsync("/api/v1/templates",
            new { slug = "order-lines", name = "Order lines", subject = "Hi", text = "{{#each lines}}{{name}}{{/line}} none{{/each}}" });
        Assert.Equal(HttpStatusCode.BadRequest, list.StatusCode);
    }

    // A constructed JSON node holding an int or decimal renders its number, and zero is false.
    [Fact]
    public void Template_ConstructedJsonNumbers_RenderAndTestLikeNumbers()
    {
        // The object is built in code rather than parsed, so items holds an int 0 and total holds
        // the decimal 12.5.
        var vars = new Dictionary<string, object?> { ["order"] = new System.Text.Json.Nodes.JsonObject { ["items"] = 0, ["total"] = 12.5m } };
        // Render is called directly, with no server. HTML escaping is off and strictVariables is
        // false, so an unknown name would not raise an error code.
        var (output, code, _) = Evribex.Server.Services.MustacheTemplateEngine.Render(
            "{{#if order.items}}some{{else}}none{{/if}} {{order.total}}", vars, htmlEscape: false, strictVariables: false);
        // A null code means rendering raised no error.
        Assert.Null(code);
        // order.items is 0, so the if takes the else branch and yields "none". order.total then
        // renders as 12.5, and the literal space between them gives "none 12.5".
        Assert.Equal("none 12.5", output);
    }

    // "Run now" without a body runs every mailbox of the source.
    [Fact]
    public async Task ArchiveSource_RunNowWithoutBody_IsQueued()
    {
        // The created source is returned under source.id, which the run route takes in its path.
        using var created = await _admin.PostAsJsonAsync("/api/admin/archive-sources", new { kind = "Imap", name = "Old server", enabled = true });
        Assert.True(created.StatusCode == HttpStatusCode.OK, await created.Content.ReadAsStringAsync());
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("source").GetProperty("id").GetString();

        // Null content sends the POST with no body, the case the test covers.
        using var run = await _admin.PostAsync($"/api/admin/archive-sources/{id}/run", null);
        // 202 Accepted means the run was queued, not finished.
        Assert.True(run.StatusCode == HttpStatusCode.Accepted, (int)run.StatusCode + " " + await run.Content.ReadAsStringAsync());
    }

    // A rejection sent while the approval of the same batch is deleting its items is not
    // accepted as well: one of the two reviews wins.
    [Fact]
    public async Task RetentionDisposition_RejectDuringApproval_OnlyOneReviewWins()
    {
        var (domainId, tenantId) = await CreateDomainAsync("dispose.test");
        var principalId = await CreateMailboxAsync(tenantId, domainId, "otto@dispose.test", "Otto-Passw0rd-42");
        using var user = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        user.DefaultRequestHeaders.Add("Cookie", "evribex_session=" + await LoginAsync("otto@dispose.test", "Otto-Passw0rd-42"));
        // Two hundred messages sent to the mailbox itself give the batch enough items that the
        // approval is still deleting them when the rejection arrives 100 ms later.
        for (int i = 0; i < 200; i++)
            (await user.PostAsJsonAsync("/api/mail/send", new { to = new[] { "otto@dispose.test" }, subject = "Note " + i, body = "hello" })).EnsureSuccessStatusCode();
        // SoftDelete after one day, scoped to this one mailbox, with disposition approval
        // required, so a run collects a batch for review instead of deleting.
        using var policy = await _admin.PostAsJsonAsync("/api/admin/retention/policies", new
        {
            tenantId, name = "Otto's old mail", enabled = true, scope = "Mailbox", scopeId = principalId,
            action = "SoftDelete", retentionDays = 1, requireDispositionApproval = true,
        });
        var policyId = (await policy.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        // asOfUtc a year ahead makes every message older than the one-day retention, so the run
        // places them all in a disposition batch.
        using var run = await _admin.PostAsJsonAsync("/api/admin/retention/run", new { tenantId, principalId, policyId, asOfUtc = DateTimeOffset.UtcNow.AddYears(1) });
        var batchId = (await run.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("createdDispositionBatchIds")[0].GetString();

        // The approval is started without being awaited, so the rejection below runs while it is
        // still in progress.
        var approve = _admin.PostAsync($"/api/admin/retention/dispositions/{batchId}/approve", null);
        await Task.Delay(100);
        using var reject = await _admin.PostAsync($"/api/admin/retention/dispositions/{batchId}/reject", null);
        // The approval's response is awaited only after the rejection has been answered.
        using var approved = await approve;

        // Fails only when both reviews report success. If either one is refused, or both are, the
        // test passes.
        Assert.False(approved.IsSuccessStatusCode && reject.IsSuccessStatusCode, await approved.Content.ReadAsStringAsync());
    }

    // A source server that drops the connection after LOGIN ends the migration with an error
    // instead of leaving it reading empty lines forever.
    [Fact]
    public async Task ImapMigration_SourceClosesAfterLogin_EndsWithAnError()
    {
        var (domainId, tenantId) = await CreateDomainAsync("migrate.test");
        var principalId = await CreateMailboxAsync(tenantId, domainId, "mia@migrate.test", "Mia-Passw0rd-7");
        // Port 0 lets the system pick a free loopback port, read back below from LocalEndpoint.
        var source = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        source.Start();
        try
        {
            var serve = Task.Run(async () =>
            {
                using var client = await source.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // The u8 literal gives the greeting's UTF-8 bytes directly, ending in CRLF as IMAP
                // requires.
                await stream.WriteAsync("* OK IMAP4rev1 ready\r\n"u8.ToArray());
                await new StreamReader(stream).ReadLineAsync();
            });
            // The migration points at the listener's port with plain, non-TLS IMAP, so the
            // greeting above is the first thing the server reads.
            using var response = await _admin.PostAsJsonAsync("/api/admin/migrate/imap", new
            {
                targetPrincipalId = principalId, remoteHost = "127.0.0.1", remotePort = ((IPEndPoint)source.LocalEndpoint).Port,
                useImplicitTls = false, remoteUsername = "mia", remotePassword = "Remote-Passw0rd-7",
            });
            await serve;
            // Any status except 200 passes. The migration must end with an error instead of
            // hanging until the client's 60-second timeout.
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            source.Stop();
        }
    }

    // A department name matches senders of every tenant, so a tenant administrator may not aim a signature rule at one.
    [Fact]
    public async Task Signatures_TenantAdminsDepartmentScopedRule_IsRefused()
    {
        var (domainId, tenantId) = await CreateDomainAsync("sigscope.test");
        // The mailbox gets the TenantAdmin role, so the refusal below comes from the department
        // scope and not from a missing admin role.
        await CreateMailboxAsync(tenantId, domainId, "tia@sigscope.test", "Tia-Passw0rd-7", "TenantAdmin");
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        // Set as a default header, the session cookie goes with the rule request on this tenant
        // administrator's client.
        client.DefaultRequestHeaders.Add("Cookie", "evribex_session=" + await LoginAsync("tia@sigscope.test", "Tia-Passw0rd-7"));

        using var rule = await client.PostAsJsonAsync("/api/admin/signatures/rules",
            new { name = "Sales", scopeType = "Department", scopeValue = "Sales", enabled = true, htmlTemplate = "<p>Sales</p>" });
        Assert.Equal(HttpStatusCode.Forbidden, rule.StatusCode);
    }

    // Disabling webmail leaves the admin roles their sign-in, a tenant administrator's included.
    [Fact]
    public async Task WebmailDisabled_TenantAdminStillSignsIn()
    {
        var (domainId, tenantId) = await CreateDomainAsync("nowebmail.test");
        await CreateMailboxAsync(tenantId, domainId, "tom@nowebmail.test", "Tom-Passw0rd-7", "TenantAdmin");
        // The current policy is read and turned into a mutable node through its raw JSON, so only
        // webmailEnabled changes and every other field goes back as it was read.
        var policy = System.Text.Json.Nodes.JsonNode.Parse((await _admin.GetFromJsonAsync<JsonElement>("/api/admin/sessions")).GetProperty("policy").GetRawText())!;
        policy["webmailEnabled"] = false;
        using (var off = await _admin.PutAsJsonAsync("/api/admin/session-policy", policy))
            Assert.True(off.StatusCode == HttpStatusCode.OK, await off.Content.ReadAsStringAsync());
        try
        {
            // LoginAsync asserts a 200 on its own, so this line passes only when a session token
            // is returned.
            Assert.NotEmpty(await LoginAsync("tom@nowebmail.test", "Tom-Passw0rd-7"));
        }
        finally
        {
            // The policy is restored in finally, because the server is shared with the other tests
            // in this class and they sign in through webmail sessions. The flag is set back to
            // true, not to the value read before.
            policy["webmailEnabled"] = true;
            (await _admin.PutAsJsonAsync("/api/admin/session-policy", policy)).Dispose();
        }
    }

    /// <summary>
    /// Registers a domain under the first tenant the server lists, with its postmaster at the same
    /// domain. Returns the domain's id with that tenant's id, since mailboxes need both.
    /// </summary>
    private async Task<(string DomainId, string TenantId)> CreateDomainAsync(string name)
    {
        var tenants = await _admin.GetFromJsonAsync<JsonElement>("/api/admin/tenants");
        var tenantId = tenants[0].GetProperty("id").GetString()!;
        using var response = await _admin.PostAsJsonAsync("/api/admin/domains", new { tenantId, name, postmasterAddress = "postmaster@" + name });
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        var domain = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (domain.GetProperty("id").GetString()!, tenantId);
    }

    /// <summary>
    /// Creates a mailbox whose display name is its address. role defaults to User, and tests that
    /// need an administrator pass TenantAdmin.
    /// </summary>
    private async Task<string> CreateMailboxAsync(string tenantId, string domainId, string email, string password, string role = "User")
    {
        using var response = await _admin.PostAsJsonAsync("/api/admin/principals",
            new { tenantId, domainId, email, displayName = email, initialPassword = password, role });
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>
    /// Signs in on a fresh client with no Basic header and returns the session token that callers
    /// send as the evribex_session cookie.
    /// </summary>
    private async Task<string> LoginAsync(string email, string password)
    {
        using var client = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        using var response = await client.PostAsJsonAsync("/api/auth/login", new { email, password });
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString()!;
    }
}
