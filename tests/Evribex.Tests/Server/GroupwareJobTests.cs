/*
 * Drives the groupware, files, chat, Exchange, JMAP, retention and compliance endpoints of the
 * running program from CliServerFixture. Most tests first create a fresh domain and mailbox
 * through the admin API, signed in with HTTP Basic. The resulting MailboxUser then sends protocol
 * requests (DAV, ActiveSync, EWS, Autodiscover) with Basic credentials and web API requests with
 * the session cookie returned by login. Because every call to CreateMailboxUserAsync uses a new
 * random domain, the tests can share one server without their calendars, files or policies
 * colliding. One test edits the audit log file on disk and restores it in a finally block, so the
 * shared server's chain stays valid for the others.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The groupware, files, Exchange, JMAP and backup/archive jobs, run against the started program
/// the way their users run them: a mailbox user the administrator creates through the admin API,
/// its DAV clients signing in with Basic, its web client with the session cookie.
/// </summary>
public sealed class GroupwareJobTests : IClassFixture<CliServerFixture>
{
    /// <summary>
    /// Every mailbox from CreateMailboxUserAsync gets this password, and MailboxUser.SendAsync
    /// reuses it for Basic auth, so those requests only sign in as such users.
    /// </summary>
    private const string UserPassword = "Groupware-Passw0rd!x9";
    private readonly CliServerFixture _server;

    public GroupwareJobTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task Groupware_CalDavPutAndReport_CardDavContact_CalendarApi_Rooms_Notifications()
    {
        var user = await CreateMailboxUserAsync();
        var calendar = $"/dav/calendars/{user.Email}/default/";

        // PROPFIND at the DAV root with Depth 0 must answer 207 and name the user's calendar home
        // in its body.
        var discovery = await user.SendAsync(new HttpMethod("PROPFIND"), "/dav/", depth: "0");
        Assert.Equal(HttpStatusCode.MultiStatus, discovery.StatusCode);
        Assert.Contains($"/dav/calendars/{user.Email}/", await discovery.Content.ReadAsStringAsync());

        // The event starts on 2026-12-15, inside the 2026 window that the calendar API is queried
        // with below.
        var put = await user.SendAsync(HttpMethod.Put, calendar + "standup.ics", Event("standup@gw.test", "Standup"), "text/calendar");
        Assert.True(put.IsSuccessStatusCode, ((int)put.StatusCode).ToString());
        // A CalDAV calendar-query asking for every VEVENT with its etag and data; Depth 1 covers
        // the calendar's members, so the stored UID must show up in the 207 response.
        var report = await user.SendAsync(new HttpMethod("REPORT"), calendar, """
            <?xml version="1.0"?><c:calendar-query xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav">
            <d:prop><d:getetag/><c:calendar-data/></d:prop>
            <c:filter><c:comp-filter name="VCALENDAR"><c:comp-filter name="VEVENT"/></c:comp-filter></c:filter></c:calendar-query>
            """, "application/xml", depth: "1");
        Assert.Equal(HttpStatusCode.MultiStatus, report.StatusCode);
        Assert.Contains("UID:standup@gw.test", await report.Content.ReadAsStringAsync());

        var card = $"/dav/addressbooks/{user.Email}/default/bob.vcf";
        var putCard = await user.SendAsync(HttpMethod.Put, card, "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:bob@gw.test\r\nFN:Bob Builder\r\nEMAIL:bob@example.test\r\nEND:VCARD\r\n", "text/vcard");
        Assert.True(putCard.IsSuccessStatusCode, ((int)putCard.StatusCode).ToString());
        Assert.Contains("FN:Bob Builder", await (await user.SendAsync(HttpMethod.Get, card)).Content.ReadAsStringAsync());

        // The same event written over CalDAV must also appear in the web calendar API for the
        // 2026-01-01 to 2027-01-01 range.
        var events = await user.GetJsonAsync("/api/mail/calendar/events?from=2026-01-01T00:00:00Z&to=2027-01-01T00:00:00Z");
        Assert.Contains(events.GetProperty("events").EnumerateArray(), e => e.ToString().Contains("Standup"));
        // Rooms and notifications are only checked for the shape of their answer: items and
        // channels must each be JSON arrays.
        Assert.Equal(JsonValueKind.Array, (await user.GetJsonAsync("/api/mail/rooms")).GetProperty("items").ValueKind);
        Assert.Equal(JsonValueKind.Array, (await user.GetJsonAsync("/api/mail/notifications")).GetProperty("channels").ValueKind);
    }

    [Fact]
    public async Task Notifications_AfterRegisteringADevice_ShowTheDeviceLimit()
    {
        using var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl) };
        var login = await http.PostAsJsonAsync("/api/auth/login", new { email = CliServerFixture.AdminName, password = CliServerFixture.AdminPassword });
        // The administrator signs in through the web login, and its session token goes into a
        // MailboxUser with an empty Id, so only the cookie-based helpers are used for it.
        var admin = new MailboxUser(http, CliServerFixture.AdminName, (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString()!, string.Empty);
        await admin.PostJsonAsync("/api/mail/notifications/devices", new { platform = "ios", token = "0123456789abcdef0123456789abcdef", name = "phone" });

        // After one device is registered, the notifications answer must report a maxDevices of 10.
        Assert.Equal(10, (await admin.GetJsonAsync("/api/mail/notifications")).GetProperty("devices").GetProperty("maxDevices").GetInt32());
    }

    [Fact]
    public async Task CalDavPut_IfNoneMatchStar_OnAnExistingEvent_IsRefusedAndKeepsIt()
    {
        var user = await CreateMailboxUserAsync();
        var href = $"/dav/calendars/{user.Email}/default/review.ics";
        Assert.True((await user.SendAsync(HttpMethod.Put, href, Event("review@gw.test", "Review"), "text/calendar")).IsSuccessStatusCode);

        // A second PUT to the same href with a different SUMMARY. If-None-Match: * asks the server
        // to create only when nothing exists there yet.
        using var again = new HttpRequestMessage(HttpMethod.Put, href) { Content = new StringContent(Event("review@gw.test", "Other"), Encoding.UTF8, "text/calendar") };
        again.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);
        // The event already exists, so the server must answer 412, and the GET below must still
        // return the first SUMMARY.
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await user.Http.SendAsync(again)).StatusCode);
        Assert.Contains("SUMMARY:Review", await (await user.SendAsync(HttpMethod.Get, href)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CalendarAndContacts_CancelledSeriesShowsNoMeeting_ContactNoteKeepsBackslashN()
    {
        var user = await CreateMailboxUserAsync();

        // Inserts an RRULE of three daily occurrences and STATUS:CANCELLED before SUMMARY. The
        // series covers 15 to 17 December 2026, inside the queried window, so only the cancelled
        // status can keep it out of the list.
        var series = Event("retro@gw.test", "Retro").Replace("SUMMARY:", "RRULE:FREQ=DAILY;COUNT=3\r\nSTATUS:CANCELLED\r\nSUMMARY:");
        Assert.True((await user.SendAsync(HttpMethod.Put, $"/dav/calendars/{user.Email}/default/retro.ics", series, "text/calendar")).IsSuccessStatusCode);
        var events = await user.GetJsonAsync("/api/mail/calendar/events?from=2026-01-01T00:00:00Z&to=2027-01-01T00:00:00Z");
        Assert.DoesNotContain(events.GetProperty("events").EnumerateArray(), e => e.ToString().Contains("Retro"));

        // In this C# literal the NOTE line holds two backslashes before "new". vCard escaping
        // reads these as one literal backslash, so the note must come back as "share C:\new". A
        // reading that turned "\n" into a newline would fail the check below.
        var card = "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:carol@gw.test\r\nFN:Carol\r\nNOTE:share C:\\\\new\r\nEND:VCARD\r\n";
        Assert.True((await user.SendAsync(HttpMethod.Put, $"/dav/addressbooks/{user.Email}/default/carol.vcf", card, "text/vcard")).IsSuccessStatusCode);
        var contacts = await user.GetJsonAsync("/api/mail/contacts");
        Assert.Contains(contacts.GetProperty("items").EnumerateArray(), c => c.GetProperty("note").GetString() == "share C:\\new");
    }

    [Fact]
    public async Task Files_WebDavPutGetPropfind_FileApiSpaces_TeamChat()
    {
        var user = await CreateMailboxUserAsync();

        // The user's WebDAV file home; PUT, GET and a Depth 1 PROPFIND must agree on the stored
        // file.
        var home = $"/dav/files/{user.Email}/";
        var put = await user.SendAsync(HttpMethod.Put, home + "notes.txt", "hello files", "text/plain");
        Assert.True(put.IsSuccessStatusCode, ((int)put.StatusCode).ToString());
        Assert.Equal("hello files", await (await user.SendAsync(HttpMethod.Get, home + "notes.txt")).Content.ReadAsStringAsync());
        var listing = await user.SendAsync(new HttpMethod("PROPFIND"), home, depth: "1");
        Assert.Equal(HttpStatusCode.MultiStatus, listing.StatusCode);
        Assert.Contains("notes.txt", await listing.Content.ReadAsStringAsync());

        // The first file space is taken as the one backing the DAV home, and its root listing must
        // show the file written over WebDAV.
        var space = (await user.GetJsonAsync("/api/files/spaces")).GetProperty("spaces")[0].GetProperty("id").GetString();
        Assert.Contains("notes.txt", (await user.GetJsonAsync($"/api/files/list?space={space}&path=/")).ToString());

        // A random six-character suffix keeps the channel name distinct across runs on the shared
        // server.
        var channel = await user.PostJsonAsync("/api/mail/chat/channels", new { name = "general-" + Guid.NewGuid().ToString("N")[..6] });
        var channelId = channel.GetProperty("channel").GetProperty("id").GetString();
        await user.PostJsonAsync($"/api/mail/chat/channels/{channelId}/messages", new { body = "hello team" });
        Assert.Contains("hello team", (await user.GetJsonAsync($"/api/mail/chat/channels/{channelId}/messages")).ToString());
    }

    [Fact]
    public async Task ExchangeProtocols_WithoutEnterpriseLicence_AnswerTheLicenceLock()
    {
        var user = await CreateMailboxUserAsync();

        var activeSync = await user.SendAsync(HttpMethod.Options, "/Microsoft-Server-ActiveSync");
        var ews = await user.SendAsync(HttpMethod.Post, "/EWS/Exchange.asmx", """
            <?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"
             xmlns:m="http://schemas.microsoft.com/exchange/services/2006/messages" xmlns:t="http://schemas.microsoft.com/exchange/services/2006/types">
            <soap:Body><m:GetFolder><m:FolderShape><t:BaseShape>Default</t:BaseShape></m:FolderShape>
            <m:FolderIds><t:DistinguishedFolderId Id="inbox"/></m:FolderIds></m:GetFolder></soap:Body></soap:Envelope>
            """, "text/xml");
        var autodiscover = await user.SendAsync(HttpMethod.Post, "/autodiscover/autodiscover.xml", $"""
            <?xml version="1.0" encoding="utf-8"?><Autodiscover xmlns="http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006">
            <Request><EMailAddress>{user.Email}</EMailAddress></Request></Autodiscover>
            """, "text/xml");

        // The same lock applies to all three Exchange-style endpoints. Each must answer 403 with
        // exactly one X-Evribex-License header; GetValues throws when it is missing, and Single
        // fails when it repeats.
        foreach (var response in new[] { activeSync, ews, autodiscover })
        {
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("ms-protocols-locked", response.Headers.GetValues("X-Evribex-License").Single());
        }
    }

    [Fact]
    public async Task Jmap_SessionResource_AndAMethodCall()
    {
        var user = await CreateMailboxUserAsync();

        // The JMAP session resource: username must be the mailbox address, and the account listed
        // as primary for the core capability must exist under accounts.
        var session = await user.GetJsonAsync("/.well-known/jmap");
        Assert.Equal(user.Email, session.GetProperty("username").GetString());
        var accountId = session.GetProperty("primaryAccounts").GetProperty("urn:ietf:params:jmap:core").GetString()!;
        Assert.True(session.GetProperty("accounts").TryGetProperty(accountId, out _));

        // A JMAP request whose methodCalls entries are [name, arguments, call id] triples. @using
        // only escapes the C# keyword, so the JSON property is "using".
        var response = await user.PostJsonAsync("/jmap", new
        {
            @using = new[] { "urn:ietf:params:jmap:core", "urn:ietf:params:jmap:calendars" },
            methodCalls = new object[] { new object[] { "Calendar/get", new { accountId }, "c0" } },
        });
        // Each method response mirrors the call triple, so index 0 is the method name and index 1
        // holds the result arguments. The first calendar listed must be the default one.
        var call = response.GetProperty("methodResponses")[0];
        Assert.Equal("Calendar/get", call[0].GetString());
        Assert.True(call[1].GetProperty("list")[0].GetProperty("isDefault").GetBoolean());
    }

    /// <summary>An event created from utcStart in its own zone starts at that instant; a card text search
    /// reads the cards' texts, not their JSON.</summary>
    [Fact]
    public async Task Jmap_EventFromUtcStartInItsZone_KeepsTheInstant_CardTextSearch_MatchesOnlyTheCardsTexts()
    {
        var user = await CreateMailboxUserAsync();
        var accountId = (await user.GetJsonAsync("/.well-known/jmap")).GetProperty("primaryAccounts").GetProperty("urn:ietf:params:jmap:core").GetString()!;
        // Sends one JMAP method call with call id "0" and returns just its arguments object, the
        // second element of the first response.
        async Task<JsonElement> CallAsync(string method, object args) => (await user.PostJsonAsync("/jmap", new
        {
            @using = new[] { "urn:ietf:params:jmap:core", "urn:ietf:params:jmap:calendars", "urn:ietf:params:jmap:contacts" },
            methodCalls = new object[] { new object[] { method, args, "0" } },
        })).GetProperty("methodResponses")[0][1];

        var calendarId = (await CallAsync("Calendar/get", new { accountId })).GetProperty("list")[0].GetProperty("id").GetString()!;
        // Creates an event from UTC start and end only, with a time zone of Europe/Berlin; "e" is
        // the creation id under which the new id comes back.
        var set = await CallAsync("CalendarEvent/set", new { accountId, create = new Dictionary<string, object>
        {
            ["e"] = new Dictionary<string, object>
            {
                ["calendarIds"] = new Dictionary<string, bool> { [calendarId] = true }, ["title"] = "Call",
                ["timeZone"] = "Europe/Berlin", ["utcStart"] = "2026-07-01T08:00:00Z", ["utcEnd"] = "2026-07-01T09:00:00Z",
            },
        } });
        var eventId = set.GetProperty("created").GetProperty("e").GetProperty("id").GetString();
        var stored = (await CallAsync("CalendarEvent/get", new { accountId, ids = new[] { eventId }, properties = new[] { "start", "utcStart" } })).GetProperty("list")[0];
        // Berlin is UTC+2 in July, so the 08:00Z start must be stored as local start 10:00 while
        // utcStart still reads 08:00Z.
        Assert.Equal("2026-07-01T10:00:00", stored.GetProperty("start").GetString());
        Assert.Equal("2026-07-01T08:00:00Z", stored.GetProperty("utcStart").GetString());

        // Only Bob's card carries an emails property. A search over serialized JSON would match
        // "mail" in that property name, while a search over the cards' texts matches only the
        // "Mail Order" name.
        var cards = await CallAsync("ContactCard/set", new { accountId, create = new Dictionary<string, object>
        {
            ["bob"] = new { name = new { full = "Bob Builder" }, emails = new Dictionary<string, object> { ["e1"] = new { address = "bob@example.test" } } },
            ["shop"] = new { name = new { full = "Mail Order" } },
        } });
        var shopId = cards.GetProperty("created").GetProperty("shop").GetProperty("id").GetString();
        // Exactly one id may come back, and it must be the "Mail Order" card.
        var found = (await CallAsync("ContactCard/query", new { accountId, filter = new { text = "mail" } })).GetProperty("ids");
        Assert.Equal(shopId, Assert.Single(found.EnumerateArray()).GetString());
    }

    [Fact]
    public async Task BackupAndArchive_ConfigBackup_RetentionPolicies_ComplianceArchive_EvidenceExports()
    {
        using var admin = AdminClient();

        // Creates a passphrase-protected configuration backup, then checks that the listing
        // contains the returned version id.
        var created = await admin.PostAsJsonAsync("/api/v1/config/backups", new { label = "groupware-jobs", passphrase = "Correct-Horse-Battery-Staple-42" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetProperty("id").GetString();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/v1/config/backups");
        Assert.Contains(list.GetProperty("backups").EnumerateArray(), b => b.GetProperty("id").GetString() == id);

        // Retention policies, compliance search and compliance exports are only checked for the
        // JSON shape of their answers.
        Assert.Equal(JsonValueKind.Array, (await admin.GetFromJsonAsync<JsonElement>("/api/admin/retention/policies")).GetProperty("policies").ValueKind);
        Assert.Equal(JsonValueKind.Array, (await admin.GetFromJsonAsync<JsonElement>("/api/compliance/search?q=invoice")).GetProperty("results").ValueKind);
        Assert.Equal(JsonValueKind.Array, (await admin.GetFromJsonAsync<JsonElement>("/api/compliance/exports")).ValueKind);
        // Evidence exports must publish their public key with the algorithm Ed25519.
        Assert.Equal("Ed25519", (await admin.GetFromJsonAsync<JsonElement>("/api/compliance/exports/public-key")).GetProperty("algorithm").GetString());
    }

    [Fact]
    public async Task ComplianceVerifyChain_AfterTheTenantOfAnAuditEntryIsEdited_ReportsTheChainBroken()
    {
        using var admin = AdminClient();
        var tenantId = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/tenants"))[0].GetProperty("id").GetString();
        // Adds a domain under the first tenant before the chain is checked and the log file is
        // read.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/admin/domains", new { tenantId, name = "audit.test", postmasterAddress = "postmaster@audit.test" })).StatusCode);
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/compliance/verify-chain")).GetProperty("audit").GetProperty("valid").GetBoolean());
        // Reads the audit log straight from the server's data directory; the original text is kept
        // so it can be restored afterwards.
        var log = Path.Combine(_server.DataDirectory, "logs", "security-audit.jsonl");
        var original = await File.ReadAllTextAsync(log);
        // Takes the first tenantId holding 36 hex digits and dashes; NotEqual then requires that
        // such an entry was found.
        var tenant = System.Text.RegularExpressions.Regex.Match(original, "\"tenantId\":\"([0-9a-f-]{36})\"").Groups[1].Value;
        Assert.NotEqual(string.Empty, tenant);
        // Replaces every occurrence of that tenant id with one new GUID, whose default format is
        // also 36 characters, so only the values change and not the layout.
        await File.WriteAllTextAsync(log, original.Replace("\"tenantId\":\"" + tenant + "\"", "\"tenantId\":\"" + Guid.NewGuid() + "\""));
        try
        {
            Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/compliance/verify-chain")).GetProperty("audit").GetProperty("valid").GetBoolean());
        }
        finally
        {
            // The original log is written back even when the assertion fails, because later tests
            // on the same server rely on a valid chain.
            await File.WriteAllTextAsync(log, original);
        }
    }

    [Fact]
    public async Task RetentionPolicies_OfEqualScopeAndAction_TheLongerRetentionWins()
    {
        var user = await CreateMailboxUserAsync();
        using var admin = AdminClient();
        var tenantId = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/tenants"))[0].GetProperty("id").GetString();
        // Two policies with the same Mailbox scope and SoftDelete action, differing only in
        // retentionDays, 30 and 365.
        foreach (var days in new[] { 30, 365 })
        {
            var created = await admin.PostAsJsonAsync("/api/admin/retention/policies", new
            {
                tenantId, name = $"Delete after {days} days", enabled = true, scope = "Mailbox", scopeId = user.Id,
                action = "SoftDelete", retentionDays = days,
            });
            Assert.True(created.IsSuccessStatusCode, (int)created.StatusCode + " " + await created.Content.ReadAsStringAsync());
        }

        // The effective view must hold exactly one INBOX entry, matched case-insensitively, and
        // its effectiveDays must be 365, the longer of the two.
        var effective = await admin.GetFromJsonAsync<JsonElement>("/api/admin/retention/effective/" + user.Id);
        var inbox = effective.GetProperty("policies").EnumerateArray()
            .Single(p => p.GetProperty("folderName").GetString()!.Equals("INBOX", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(365, inbox.GetProperty("effectiveDays").GetInt32());
    }

    /// <summary>
    /// A minimal iCalendar event on 2026-12-15 from 10:00 to 11:00 UTC, with CRLF line endings.
    /// Callers splice extra properties in before SUMMARY.
    /// </summary>
    private static string Event(string uid, string summary) =>
        "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//gw//EN\r\nBEGIN:VEVENT\r\nUID:" + uid +
        "\r\nDTSTAMP:20261201T100000Z\r\nDTSTART:20261215T100000Z\r\nDTEND:20261215T110000Z\r\nSUMMARY:" + summary +
        "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

    /// <summary>The administrator's client, signed in with HTTP Basic as the CLI signs in.</summary>
    private HttpClient AdminClient()
    {
        // A new client on each call with a 60-second timeout; callers dispose it through using.
        var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        return http;
    }

    /// <summary>A domain and a mailbox in it, created through the admin API; the user then signs in.</summary>
    private async Task<MailboxUser> CreateMailboxUserAsync()
    {
        using var admin = AdminClient();
        // Every user is placed in the first tenant the admin API lists.
        var tenantId = (await admin.GetFromJsonAsync<JsonElement>("/api/admin/tenants"))[0].GetProperty("id").GetString();
        // "gw" plus eight hex characters of a new GUID gives each call its own domain, so mailbox
        // addresses never repeat between tests.
        var domainName = "gw" + Guid.NewGuid().ToString("N")[..8] + ".test";
        var domain = await admin.PostAsJsonAsync("/api/admin/domains", new { tenantId, name = domainName, postmasterAddress = "postmaster@" + domainName });
        Assert.Equal(HttpStatusCode.OK, domain.StatusCode);
        var email = "alice@" + domainName;
        var mailbox = await admin.PostAsJsonAsync("/api/admin/principals", new
        {
            email, displayName = "Alice", role = "User", tenantId,
            domainId = (await domain.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString(),
            initialPassword = UserPassword,
        });
        Assert.Equal(HttpStatusCode.OK, mailbox.StatusCode);

        // This client is handed to the MailboxUser and stays open for the rest of the test.
        var http = new HttpClient { BaseAddress = new Uri(_server.BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        var login = await http.PostAsJsonAsync("/api/auth/login", new { email, password = UserPassword });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        var session = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("sessionToken").GetString()!;
        // The mailbox id comes from the principal creation response, read after login; retention
        // tests use it as the policy scope id.
        var id = (await mailbox.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        return new MailboxUser(http, email, session, id);
    }

    /// <summary>
    /// A signed-in mailbox user. SendAsync authenticates with Basic credentials, while GetJsonAsync
    /// and PostJsonAsync send the session cookie.
    /// </summary>
    private sealed record MailboxUser(HttpClient Http, string Email, string Session, string Id)
    {
        /// <summary>A protocol request (DAV, ActiveSync, EWS, JMAP) with the user's Basic credentials.</summary>
        public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? body = null, string? contentType = null, string? depth = null)
        {
            var request = new HttpRequestMessage(method, path);
            // A body is sent only when one is given, as UTF-8 with text/plain unless the caller
            // names a content type.
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, contentType ?? "text/plain");
            // Depth is set only for PROPFIND and REPORT callers that pass it.
            if (depth is not null) request.Headers.Add("Depth", depth);
            // Credentials are rebuilt on every request from Email and the class-wide UserPassword.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Email + ":" + UserPassword)));
            return Http.SendAsync(request);
        }

        /// <summary>A web client request with the session cookie.</summary>
        public async Task<JsonElement> GetJsonAsync(string path)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Add("Cookie", "evribex_session=" + Session);
            var response = await Http.SendAsync(request);
            // Anything but 200 fails the test, with the path and status code in the message.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + ": " + (int)response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        public async Task<JsonElement> PostJsonAsync(string path, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("Cookie", "evribex_session=" + Session);
            var response = await Http.SendAsync(request);
            // Like GetJsonAsync, but the failure message also carries the response body to show
            // why the server refused.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + ": " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
    }
}
