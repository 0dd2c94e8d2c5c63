using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// Starts the built program (004_EvribexServer) as its own process on loopback ports, with a temp
/// data folder and every listener on an ephemeral port, the way an operator starts it.
/// </summary>
public sealed class ServerHostTests
{
    private const string AdminEmail = "admin@example.test";
    private const string AdminPassword = "Adm1n-Passw0rd!x";
    private const string BackupPassphrase = "Correct-Horse-Battery-Staple-42";

    [Fact]
    public async Task FreshServer_IsReady_AndFirstRunSetupRestoresTheFirstAdministrator_WhoSignsIn()
    {
        // Server A: a fresh installation whose initial account (as the install leaves it) makes a
        // configuration backup that carries the account and its password hash.
        byte[] package;
        await using (var a = await ServerProcess.StartAsync())
        {
            var ready = await a.Http.GetAsync("/health/ready");
            Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
            Assert.Equal("ready", (await ready.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("status").GetString());

            await a.SeedInitialAccountAsync(AdminEmail, AdminPassword);
            var (session, tenantId) = await a.LoginAsync(AdminEmail, AdminPassword);
            var domain = await a.PostJsonAsync("/api/admin/domains", session,
                new { tenantId, name = "example.test", postmasterAddress = "postmaster@example.test" });
            Assert.Equal(HttpStatusCode.OK, domain.StatusCode);
            var created = await a.PostJsonAsync("/api/v1/config/backups", session,
                new { label = "first", passphrase = BackupPassphrase });
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetProperty("id").GetString();
            using var download = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/config/backups/{id}/download");
            download.Headers.Add("Cookie", "evribex_session=" + session);
            var zip = await a.Http.SendAsync(download);
            Assert.Equal(HttpStatusCode.OK, zip.StatusCode);
            package = await zip.Content.ReadAsByteArrayAsync();
        }

        // Server B: a new installation; its first-run setup restores that backup, and the restored
        // administrator signs in and creates a domain and a mailbox.
        await using var b = await ServerProcess.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await b.Http.GetAsync("/health/ready")).StatusCode);
        var status = await b.Http.GetFromJsonAsync<JsonElement>("/api/setup/status");
        Assert.True(status.GetProperty("available").GetBoolean());
        var token = (await File.ReadAllTextAsync(Path.Combine(b.DataDirectory, "first-run", "setup-token.txt"))).Trim();

        using (var upload = new HttpRequestMessage(HttpMethod.Post, "/api/setup/restore/upload") { Content = new ByteArrayContent(package) })
        {
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            upload.Headers.Add("X-Evribex-Setup-Token", token);
            Assert.Equal(HttpStatusCode.OK, (await b.Http.SendAsync(upload)).StatusCode);
        }
        using (var apply = new HttpRequestMessage(HttpMethod.Post, "/api/setup/restore/apply") { Content = JsonContent.Create(new { passphrase = BackupPassphrase }) })
        {
            apply.Headers.Add("X-Evribex-Setup-Token", token);
            var applied = await b.Http.SendAsync(apply);
            Assert.True(applied.StatusCode == HttpStatusCode.OK, await applied.Content.ReadAsStringAsync());
        }

        var (adminSession, adminTenant) = await b.LoginAsync(AdminEmail, AdminPassword);
        var newDomain = await b.PostJsonAsync("/api/admin/domains", adminSession,
            new { tenantId = adminTenant, name = "second.test", postmasterAddress = "postmaster@second.test" });
        Assert.Equal(HttpStatusCode.OK, newDomain.StatusCode);
        var mailbox = await b.PostJsonAsync("/api/admin/principals", adminSession, new
        {
            email = "alice@second.test", displayName = "Alice", role = "User", tenantId = adminTenant,
            domainId = (await newDomain.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString(),
            initialPassword = "Alice-Passw0rd!x9",
        });
        Assert.Equal(HttpStatusCode.OK, mailbox.StatusCode);
        // The administrator's sign-in closed the setup wizard.
        status = await b.Http.GetFromJsonAsync<JsonElement>("/api/setup/status");
        Assert.False(status.GetProperty("available").GetBoolean());
    }

    [Fact]
    public async Task HashPasswordStdin_PrintsAVerifiableHash_AndExits2OnAnEmptyLine()
    {
        var (code, output) = await ServerProcess.RunToEndAsync(["--hash-password-stdin"], AdminPassword + "\n");
        Assert.Equal(0, code);
        Assert.True(PasswordHasher.Verify(AdminPassword, output.Trim()));

        (code, _) = await ServerProcess.RunToEndAsync(["--hash-password-stdin"], "\n");
        Assert.Equal(2, code);
    }

    /// <summary>The program run as a child process, stopped (with its own process tree) on dispose.</summary>
    private sealed class ServerProcess : IAsyncDisposable
    {
        private static readonly Regex Listening = new(@"Now listening on: (http://127\.0\.0\.1:\d+)");
        private readonly Process _process;
        public HttpClient Http { get; }
        public string DataDirectory { get; }

        private ServerProcess(Process process, string dataDirectory, string baseUrl)
        {
            _process = process;
            DataDirectory = dataDirectory;
            Http = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>The program's build output: its own bin folder, else the copy beside the tests.</summary>
        private static string ServerDll()
        {
            var configuration = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "004_EvribexServer", "bin", configuration, "net10.0", "Evribex.Server.dll");
                if (File.Exists(candidate)) return candidate;
            }
            return Path.Combine(AppContext.BaseDirectory, "Evribex.Server.dll");
        }

        private static ProcessStartInfo StartInfo(IEnumerable<string> args)
        {
            var dll = ServerDll();
            var info = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.GetDirectoryName(dll)!,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(dll);
            foreach (var arg in args) info.ArgumentList.Add(arg);
            return info;
        }

        public static async Task<(int Code, string Output)> RunToEndAsync(string[] args, string stdin)
        {
            using var process = Process.Start(StartInfo(args))!;
            await process.StandardInput.WriteAsync(stdin);
            process.StandardInput.Close();
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, output);
        }

        public static async Task<ServerProcess> StartAsync()
        {
            var data = Directory.CreateTempSubdirectory("evribex-host-").FullName;
            var info = StartInfo([]);
            var settings = new Dictionary<string, string>
            {
                ["Urls"] = "http://127.0.0.1:0",
                ["Storage__Provider"] = "Sqlite",
                ["Storage__DataDirectory"] = data,
                ["Smtp__Enabled"] = "true", ["Smtp__BindAddress"] = "127.0.0.1",
                ["Smtp__MxPort"] = "0", ["Smtp__SubmissionPort"] = "0", ["Smtp__SmtpsPort"] = "-1",
                ["Imap__Enabled"] = "true", ["Imap__BindAddress"] = "127.0.0.1", ["Imap__ImapPort"] = "0", ["Imap__ImapsPort"] = "-1",
                ["Pop3__Enabled"] = "true", ["Pop3__BindAddress"] = "127.0.0.1", ["Pop3__Pop3Port"] = "0", ["Pop3__Pop3sPort"] = "-1",
                ["ManageSieve__Enabled"] = "true", ["ManageSieve__BindAddress"] = "127.0.0.1", ["ManageSieve__Port"] = "0",
                // The update check goes to this machine, where nothing answers.
                ["Updates__PortalUrl"] = "http://127.0.0.1:9",
                ["Logging__LogLevel__Default"] = "Warning",
                ["Logging__LogLevel__Microsoft.Hosting.Lifetime"] = "Information",
            };
            foreach (var (key, value) in settings) info.Environment[key] = value;

            var process = Process.Start(info)!;
            var url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var log = new StringBuilder();
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null) { url.TrySetException(new InvalidOperationException("The server exited:\n" + log)); return; }
                lock (log) log.AppendLine(e.Data);
                if (Listening.Match(e.Data) is { Success: true } m) url.TrySetResult(m.Groups[1].Value);
            };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (log) log.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                return new ServerProcess(process, data, await url.Task.WaitAsync(TimeSpan.FromSeconds(120)));
            }
            catch
            {
                process.Kill(entireProcessTree: true);
                throw;
            }
        }

        public async Task<HttpResponseMessage> PostJsonAsync(string path, string session, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("Cookie", "evribex_session=" + session);
            return await Http.SendAsync(request);
        }

        public async Task<(string Session, string TenantId)> LoginAsync(string email, string password)
        {
            var response = await Http.PostAsJsonAsync("/api/auth/login", new { email, password });
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), c => c.StartsWith("evribex_session=", StringComparison.Ordinal));
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            return (json.GetProperty("sessionToken").GetString()!, json.GetProperty("user").GetProperty("tenantId").GetString()!);
        }

        /// <summary>
        /// The install's initial account, a server administrator with a password, written through
        /// the program's own storage services into the server's data folder.
        /// </summary>
        public async Task SeedInitialAccountAsync(string name, string password)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Storage:Provider"] = "Sqlite",
                ["Storage:DataDirectory"] = DataDirectory,
            }).Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddEvribexStorage(configuration);
            await using var provider = services.BuildServiceProvider();
            var store = provider.GetRequiredService<IMailStore>();
            var tenant = new Tenant { Slug = "default", Name = "Default" };
            await store.UpsertTenantAsync(tenant);
            await store.UpsertPrincipalAsync(new Principal
            {
                TenantId = tenant.Id,
                Name = name,
                DisplayName = "Administrator",
                Role = AdminRole.ServerAdmin,
                PasswordPhc = PasswordHasher.Hash(password),
            });
        }

        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
            _process.Dispose();
            try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
