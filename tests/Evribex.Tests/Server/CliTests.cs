/*
 * Runs the built server as a separate dotnet process and drives it with its CLI. ServerProgram
 * builds the start info, running the dotnet host with the server assembly as its first argument.
 * CliServer starts one instance on loopback with a throwaway data folder and waits for its
 * listening line and a ready health check. It can also write an administrator straight into that
 * server's SQLite store and call the CLI's entry in-process against it. CliServerFixture does
 * these in order: start, seed the administrator, then create the fixture's domain through the CLI.
 * All tests of a class share that one server, so they make their own objects and read back what
 * they change.
 */
using System.Diagnostics;
using System.Net;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Server.Cli;
using Evribex.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>
/// The built server program run the way its operator runs it, in its own process from its build
/// output. Settings are given on the command line, which outranks appsettings.json.
/// </summary>
internal static class ServerProgram
{
    /// <summary>
    /// The assembly holding EvribexCliRunner is the server program. Its location serves both as the
    /// argument passed to dotnet and as the working directory.
    /// </summary>
    public static string AssemblyPath => typeof(EvribexCliRunner).Assembly.Location;

    /// <summary>
    /// All three standard streams are redirected, which Process allows only with UseShellExecute
    /// false. Entries in environment overwrite the inherited variables of the same name.
    /// </summary>
    public static ProcessStartInfo StartInfo(IEnumerable<string> args, IReadOnlyDictionary<string, string>? environment = null)
    {
        // When DOTNET_HOST_PATH is set it names the host to run. Otherwise "dotnet" is looked up
        // on the PATH.
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        var info = new ProcessStartInfo(string.IsNullOrEmpty(dotnet) ? "dotnet" : dotnet)
        {
            WorkingDirectory = Path.GetDirectoryName(AssemblyPath)!,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each entry as one argument, so a path containing spaces stays whole.
        info.ArgumentList.Add(AssemblyPath);
        foreach (var a in args) info.ArgumentList.Add(a);
        // A null environment becomes an empty dictionary, which leaves the inherited environment
        // as it is.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        return info;
    }

    /// <summary>Runs the program to its end with the given stdin.</summary>
    public static async Task<(int ExitCode, string Stdout, string Stderr)> RunAsync(string stdin, params string[] args)
    {
        // The program starts with no settings but those in args; StartInfo adds no data folder or
        // ports of its own.
        using var process = Process.Start(StartInfo(args))!;
        await process.StandardInput.WriteAsync(stdin);
        // Closing stdin signals end of input, so a program that reads all of its input does not
        // wait forever.
        process.StandardInput.Close();
        // Both reads start before the wait for exit, so a child that fills an output pipe is never
        // blocked waiting for it to drain.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // After 60 seconds the token cancels the wait, and the exception ends the test.
        await process.WaitForExitAsync(timeout.Token);
        // ExitCode is read only once the process has exited.
        return (process.ExitCode, await stdout, await stderr);
    }
}

/// <summary>
/// The server program started by a test: HTTP and the mail listeners on loopback ports the
/// system picks, a data folder of its own, the update check pointed at this machine.
/// </summary>
public sealed class CliServer : IAsyncDisposable
{
    private static readonly System.Text.RegularExpressions.Regex Listening = new(@"Now listening on: (http://127\.0\.0\.1:\d+)");
    private readonly Process _process;
    /// <summary>
    /// The output handlers append to this buffer on other threads, so every read and write of it
    /// takes a lock on the buffer.
    /// </summary>
    private readonly System.Text.StringBuilder _log;

    public string DataDirectory { get; }
    public string BaseUrl { get; }

    private CliServer(Process process, System.Text.StringBuilder log, string dataDirectory, string baseUrl)
    {
        _process = process;
        _log = log;
        DataDirectory = dataDirectory;
        BaseUrl = baseUrl;
    }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    /// <summary>Starts the server; <paramref name="extraArgs"/> come last and so outrank the settings above.</summary>
    public static Task<CliServer> StartAsync(params string[] extraArgs) => StartAsync(null, extraArgs);

    /// <param name="seed">Writes into the data folder before the program starts.</param>
    /// <param name="extraArgs">Settings that come last and so outrank the ones above.</param>
    public static Task<CliServer> StartAsync(Func<string, Task>? seed, params string[] extraArgs) => StartAsync(seed, null, extraArgs);

    /// <param name="environment">Environment variables of the server process.</param>
    public static async Task<CliServer> StartAsync(Func<string, Task>? seed, IReadOnlyDictionary<string, string>? environment, params string[] extraArgs)
    {
        // A fresh GUID folder under the temp directory gives each server its own SQLite data,
        // deleted again in DisposeAsync.
        var data = Path.Combine(Path.GetTempPath(), "evribex-cli-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        // The seed runs before the process starts, so the program finds the seeded files on its
        // first start.
        if (seed is not null) await seed(data);
        // Port 0 on each listener lets the system pick a free port, so servers running side by
        // side never clash. extraArgs are concatenated last so that they override these defaults.
        var process = Process.Start(ServerProgram.StartInfo(new[]
        {
            "--urls=http://127.0.0.1:0",
            "--Storage:Provider=Sqlite",
            "--Storage:DataDirectory=" + data,
            "--Smtp:BindAddress=127.0.0.1",
            "--Smtp:MxPort=0",
            "--Smtp:SubmissionPort=0",
            "--Smtp:SmtpsPort=-1",
            "--Imap:BindAddress=127.0.0.1",
            "--Imap:ImapPort=0",
            "--Imap:ImapsPort=-1",
            "--Pop3:BindAddress=127.0.0.1",
            "--Pop3:Pop3Port=0",
            "--Pop3:Pop3sPort=-1",
            "--ManageSieve:BindAddress=127.0.0.1",
            "--ManageSieve:Port=0",
            // The update check goes to this machine, where nothing answers.
            "--Updates:PortalUrl=http://127.0.0.1:9",
        }.Concat(extraArgs), environment))!;
        var log = new System.Text.StringBuilder();
        // RunContinuationsAsynchronously keeps the awaiting StartAsync from resuming on the
        // output-reading thread inside the handler.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) =>
        {
            // Null Data means stdout has closed, so the process has ended. Without this the wait
            // below would run its full 120 seconds. TrySetException does nothing once the URL has
            // been found.
            if (e.Data is null) { lock (log) listening.TrySetException(new InvalidOperationException("The server exited:\n" + log)); return; }
            lock (log) log.AppendLine(e.Data);
            // The first matching line sets the result, and later matches are ignored by
            // TrySetResult.
            if (Listening.Match(e.Data) is { Success: true } m) listening.TrySetResult(m.Groups[1].Value);
        };
        // Lines from stderr only go into the log, which appears in failure messages.
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        CliServer server;
        try
        {
            // If no listening line arrives within 120 seconds, WaitAsync throws, and the catch
            // kills the whole process tree before rethrowing.
            server = new CliServer(process, log, data, await listening.Task.WaitAsync(TimeSpan.FromSeconds(120)));
        }
        catch
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The readiness check runs only once the URL is known, since the port exists only after
        // the listening line.
        using var ready = await http.GetAsync(server.BaseUrl + "/health/ready");
        if (ready.StatusCode != HttpStatusCode.OK)
        {
            // Disposing kills the process and deletes the data folder before the error, with the
            // server log, is thrown.
            await server.DisposeAsync();
            throw new InvalidOperationException("/health/ready answered " + (int)ready.StatusCode + ":\n" + server.Log);
        }
        return server;
    }

    /// <summary>
    /// An administrator (the install's initial account), written through the program's own storage
    /// services into the server's data folder.
    /// </summary>
    public async Task SeedAdministratorAsync(string name, string password)
    {
        // A separate service container set to the same provider and data folder as the running
        // server, so the tenant and administrator land in the database the server reads.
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
        // The tenant's slug is "default", the name the config-apply test's YAML refers to.
        var tenant = new Tenant { Slug = "default", Name = "Default" };
        await store.UpsertTenantAsync(tenant);
        // The password is stored only as PasswordHasher's hash. The plain password is what later
        // requests send over Basic.
        await store.UpsertPrincipalAsync(new Principal
        {
            TenantId = tenant.Id,
            Name = name,
            DisplayName = "Administrator",
            Role = AdminRole.ServerAdmin,
            PasswordPhc = PasswordHasher.Hash(password),
        });
    }

    /// <summary>
    /// The CLI's own entry, as Program.Main calls it, against this server; signed in as the given
    /// account (HTTP Basic through EVRIBEX_USER / EVRIBEX_PASSWORD) when one is given.
    /// </summary>
    public async Task<(int ExitCode, string Stdout, string Stderr)> RunCliAsync(
        string? user, string? password, IReadOnlyDictionary<string, string>? extraEnvironment, params string[] args)
    {
        // The CLI runs in this test process, and its output is captured in string writers rather
        // than a console.
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        // NO_COLOR=1 keeps colour codes out of the output, so tests can match plain text.
        var env = new Dictionary<string, string> { ["EVRIBEX_URL"] = BaseUrl, ["NO_COLOR"] = "1" };
        // A null user or password leaves that variable unset, so the CLI runs without signing in,
        // as the setup-restore test needs.
        if (user is not null) env["EVRIBEX_USER"] = user;
        if (password is not null) env["EVRIBEX_PASSWORD"] = password;
        // Extra variables are applied last and override the URL or credentials set above.
        foreach (var (key, value) in extraEnvironment ?? new Dictionary<string, string>()) env[key] = value;
        // The CLI cache sits inside the server's data folder, so it is deleted with it. Empty
        // stdin makes any prompt read end of input immediately.
        var code = await EvribexCliRunner.RunAsync(args, stdout, stderr, envOverrides: env,
            cacheRootOverride: Path.Combine(DataDirectory, "cli-cache"), stdinOverride: new StringReader(string.Empty));
        return (code, stdout.ToString(), stderr.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        // The process may already have exited, for instance after a failed start, so it is killed
        // only while it still runs.
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        // Clearing the SQLite pools releases connections this test process opened, such as those
        // from SeedAdministratorAsync, so the data folder's files can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// One running server for the CLI tests, with an administrator account (the install's initial
/// account) and the domain cli.test created through the CLI.
/// </summary>
public class CliServerFixture : IAsyncLifetime
{
    public const string Domain = "cli.test";
    /// <summary>
    /// The administrator's name is an address in the fixture's own domain, which the CLI tests
    /// reuse as a mailbox account.
    /// </summary>
    public const string AdminName = "admin@" + Domain;
    public const string AdminPassword = "Cli-Test-Passw0rd!";

    /// <summary>
    /// Null until InitializeAsync has run, which xUnit does before any test of the class.
    /// </summary>
    public CliServer Server { get; private set; } = null!;
    public string DataDirectory => Server.DataDirectory;
    public string BaseUrl => Server.BaseUrl;
    public string ServerLog => Server.Log;

    /// <summary>
    /// The administrator is seeded after the server has started, and the domain creation that
    /// follows signs in with that administrator's credentials.
    /// </summary>
    public async Task InitializeAsync()
    {
        Server = await StartServerAsync();
        await Server.SeedAdministratorAsync(AdminName, AdminPassword);
        var (code, _, err) = await RunCliAsync("create", "Domain", "name=" + Domain);
        // A failed creation throws with the CLI's stderr and the server log, so every test in the
        // class fails with the cause shown.
        if (code != 0) throw new InvalidOperationException("create Domain failed: " + err + "\n" + Server.Log);
    }

    /// <summary>
    /// Virtual so that a derived fixture can start its server with other settings or a seed.
    /// </summary>
    protected virtual Task<CliServer> StartServerAsync() => CliServer.StartAsync();

    /// <summary>The CLI signed in as the administrator.</summary>
    public Task<(int ExitCode, string Stdout, string Stderr)> RunCliAsync(params string[] args)
        => Server.RunCliAsync(AdminName, AdminPassword, null, args);

    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class CliTests : IClassFixture<CliServerFixture>
{
    private readonly CliServerFixture _server;

    public CliTests(CliServerFixture server) => _server = server;

    [Fact]
    public async Task Cli_WrongUsage_PrintsUsageLine_Exits2()
    {
        // Runs the built program as its own process with "cli get" and no type. That wrong usage
        // must end with exit code 2 and the usage line on stderr.
        var (code, _, stderr) = await ServerProgram.RunAsync(string.Empty, "cli", "get");

        Assert.Equal(2, code);
        Assert.Contains("Usage: evribex-cli get <Type> [IdOrName]", stderr);
    }

    [Fact]
    public async Task Cli_Create_CreatesMailboxAccount_AndPrintsIt()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync(
            "create", "Account", "email=anna@" + CliServerFixture.Domain, "password=Anna-Passw0rd-1", "displayName=Anna");

        // The assertion message is the CLI's stderr, so a failure shows the CLI's own error.
        Assert.True(code == 0, stderr);
        Assert.Contains("Created Account", stdout);
        Assert.Contains("anna@" + CliServerFixture.Domain, stdout);
        // --json prints rows as compact JSON, so the check matches the email property with no
        // spaces around the colon.
        var (listed, rows, _) = await _server.RunCliAsync("query", "Account", "--json");
        Assert.Equal(0, listed);
        Assert.Contains("\"email\":\"anna@" + CliServerFixture.Domain + "\"", rows);
    }

    [Fact]
    public async Task Cli_Get_PrintsDomainCard()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync("get", "Domain", CliServerFixture.Domain);

        Assert.True(code == 0, stderr);
        Assert.Contains("Domain · " + CliServerFixture.Domain, stdout);
        Assert.Contains("postmasterAddress", stdout);
    }

    [Fact]
    public async Task Cli_Get_UnknownObject_Exits1WithServerMessage()
    {
        var (code, _, stderr) = await _server.RunCliAsync("get", "Domain", "missing.test");

        // Exit code 1 carries the server's HTTP 404, which the CLI reports on stderr.
        Assert.Equal(1, code);
        Assert.Contains("HTTP 404", stderr);
    }

    [Fact]
    public async Task Cli_Dns_PrintsRecordTable_AndBindZone()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync("dns", CliServerFixture.Domain);

        Assert.True(code == 0, stderr);
        Assert.Contains("RECOMMENDED VALUE", stdout);
        Assert.Contains("_dmarc." + CliServerFixture.Domain, stdout);

        // --bind prints a zone file. Its $ORIGIN ends with a dot, marking the domain as fully
        // qualified.
        var (bindCode, zone, _) = await _server.RunCliAsync("dns", CliServerFixture.Domain, "--bind");
        Assert.Equal(0, bindCode);
        Assert.Contains("$ORIGIN " + CliServerFixture.Domain + ".", zone);
    }

    [Fact]
    public async Task Cli_ConfigExport_PrintsYamlWithTheDomain()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync("config", "export");

        Assert.True(code == 0, stderr);
        Assert.Contains("apiVersion: evribex/v1", stdout);
        Assert.Contains("kind: Domain", stdout);
        Assert.Contains("name: " + CliServerFixture.Domain, stdout);
    }

    [Fact]
    public async Task Cli_ConfigBackupThenList_ListsTheNewBackup()
    {
        var (code, created, stderr) = await _server.RunCliAsync("config", "backup", "--label", "cli-test");
        Assert.True(code == 0, stderr);
        // The backup confirmation's second space-separated word is the new backup's id.
        var id = created.Trim().Split(' ')[1];

        var (listed, table, _) = await _server.RunCliAsync("config", "list");
        Assert.Equal(0, listed);
        Assert.Contains(id, table);
        Assert.Contains("cli-test", table);
    }

    [Fact]
    public async Task Cli_ConfigApply_ShowsInHistory()
    {
        // The YAML names the "default" tenant, the one seeded with the administrator.
        var file = Path.Combine(_server.DataDirectory, "history-domain.yaml");
        await File.WriteAllTextAsync(file,
            "apiVersion: evribex/v1\nkind: Domain\nmetadata:\n  name: history.test\nspec:\n  tenant: default\n  active: true\n");

        // --yes skips the confirmation, which could not be answered because the CLI's stdin is
        // empty.
        var (applied, _, stderr) = await _server.RunCliAsync("config", "apply", "-f", file, "--yes");
        Assert.True(applied == 0, stderr);

        var (code, table, _) = await _server.RunCliAsync("config", "history");
        Assert.Equal(0, code);
        Assert.Contains(CliServerFixture.AdminName, table);
        Assert.Contains("ok", table);
    }

    [Fact]
    public async Task Cli_ConfigRestore_WithYes_AppliesTheBackup()
    {
        var (code, created, stderr) = await _server.RunCliAsync("config", "backup", "--label", "before-change");
        Assert.True(code == 0, stderr);
        var id = created.Trim().Split(' ')[1];
        // maxDeliveryAttempts is changed to 11 after the backup, so the restore must take it back.
        var (updated, _, _) = await _server.RunCliAsync("update", "SmtpQueue", "maxDeliveryAttempts=11");
        Assert.Equal(0, updated);

        // Only the config:transport section is restored. The check below shows that section covers
        // SmtpQueue.
        var (restored, stdout, restoreErr) = await _server.RunCliAsync("config", "restore", id, "--sections", "config:transport", "--yes");

        Assert.True(restored == 0, restoreErr);
        Assert.Contains("Restore complete.", stdout);
        var (_, card, _) = await _server.RunCliAsync("get", "SmtpQueue", "--json");
        Assert.DoesNotContain("\"maxDeliveryAttempts\":11", card);
    }

    [Fact]
    public async Task Cli_DeployDryRun_FromStoredConfigVersion_PlansTheConfiguration()
    {
        var (code, created, stderr) = await _server.RunCliAsync("config", "backup", "--label", "deploy-source");
        Assert.True(code == 0, stderr);
        var id = created.Trim().Split(' ')[1];

        // The source is a stored configuration version, given as config: followed by the backup's
        // id. --dry-run only plans it.
        var (planned, stdout, planErr) = await _server.RunCliAsync("deploy", "--restore", "config:" + id, "--scope", "config", "--dry-run");

        Assert.True(planned == 0, planErr + stdout);
        Assert.Contains("planned", stdout);
    }

    [Fact]
    public async Task Cli_SetupRestore_RestoresABackupOntoAFreshServer()
    {
        // The passphrase is handed over in an environment variable named by --passphrase-env, so
        // it never appears on the command line.
        var passphrase = new Dictionary<string, string> { ["CLI_TEST_PASSPHRASE"] = "Correct-Horse-Battery-Staple-42" };
        var package = Path.Combine(_server.DataDirectory, "setup-source.zip");
        // The server's RunCliAsync is called directly because the fixture's shortcut has no way to
        // pass extra environment variables.
        var (code, _, stderr) = await _server.Server.RunCliAsync(CliServerFixture.AdminName, CliServerFixture.AdminPassword, passphrase,
            "config", "backup", "--passphrase-env", "CLI_TEST_PASSPHRASE", "-o", package);
        Assert.True(code == 0, stderr);

        // A second, empty server with a folder of its own, disposed at the end of the test by
        // await using.
        await using var fresh = await CliServer.StartAsync();
        // The fresh server writes a setup token to first-run/setup-token.txt in its data folder,
        // and the CLI needs it to run setup without an account.
        var token = (await File.ReadAllTextAsync(Path.Combine(fresh.DataDirectory, "first-run", "setup-token.txt"))).Trim();
        // No user or password is given: the restore is authorised by the setup token alone.
        var (restored, stdout, restoreErr) = await fresh.RunCliAsync(null, null,
            new Dictionary<string, string>(passphrase) { ["EVRIBEX_SETUP_TOKEN"] = token },
            "setup", "restore", "--config", package, "--passphrase-env", "CLI_TEST_PASSPHRASE", "--yes");

        Assert.True(restored == 0, restoreErr + stdout + fresh.Log);
        // The backup id starts with eight digits, T, six digits and Z, a compact UTC timestamp,
        // followed by a hex suffix.
        Assert.Matches(@"Backup \d{8}T\d{6}Z-[0-9a-f]+ from ", stdout);
        Assert.Contains("Configuration restored.", stdout);
        // The source server's administrator can now sign in to the fresh server, which shows the
        // accounts came with the backup.
        var (signedIn, accounts, _) = await fresh.RunCliAsync(CliServerFixture.AdminName, CliServerFixture.AdminPassword, null, "query", "Account");
        Assert.Equal(0, signedIn);
        Assert.Contains(CliServerFixture.AdminName, accounts);
    }

    [Fact]
    public async Task Cli_Update_ChangesTheDomain()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync("update", "Domain", CliServerFixture.Domain, "retentionDays=30");

        Assert.True(code == 0, stderr);
        Assert.Contains("Updated Domain · " + CliServerFixture.Domain, stdout);
        var (_, card, _) = await _server.RunCliAsync("get", "Domain", CliServerFixture.Domain, "--json");
        Assert.Contains("\"retentionDays\":30", card);
    }

    [Fact]
    public async Task Cli_UpdateAlias_WithOnlyADescription_KeepsItsFlags()
    {
        var alias = "sales@" + CliServerFixture.Domain;
        // The alias is created disabled and masked, so the check below can tell whether an update
        // that omits those fields resets them.
        var (created, _, createErr) = await _server.RunCliAsync("create", "Alias", "address=" + alias, "target=" + CliServerFixture.AdminName, "isEnabled=false", "isMasked=true");
        Assert.True(created == 0, createErr);

        var (code, _, stderr) = await _server.RunCliAsync("update", "Alias", alias, "description=Orders");

        Assert.True(code == 0, stderr);
        var (_, rows, _) = await _server.RunCliAsync("query", "Alias", "--json");
        Assert.Contains("\"address\":\"" + alias + "\",\"target\":\"" + CliServerFixture.AdminName, rows);
        // After an update that sets only the description, isMasked is still true and isEnabled is
        // still false.
        Assert.Contains("\"description\":\"Orders\",\"isMasked\":true,\"isEnabled\":false", rows);
    }

    [Fact]
    public async Task Cli_Delete_DeactivatesTheDomain()
    {
        var (created, _, createErr) = await _server.RunCliAsync("create", "Domain", "name=gone.test");
        Assert.True(created == 0, createErr);

        var (code, stdout, stderr) = await _server.RunCliAsync("delete", "Domain", "gone.test");

        Assert.True(code == 0, stderr);
        Assert.Contains("Deleted Domain 'gone.test'.", stdout);
        var (_, card, _) = await _server.RunCliAsync("get", "Domain", "gone.test", "--json");
        // Passes as long as the domain's card no longer reports it active.
        Assert.DoesNotContain("\"isActive\":true", card);
    }

    [Fact]
    public async Task Cli_SnapshotThenApplyDryRun_ReplaysTheDomains()
    {
        var file = Path.Combine(_server.DataDirectory, "snapshot.ndjson");
        var (code, _, stderr) = await _server.RunCliAsync("snapshot", "Domain", "-o", file);
        Assert.True(code == 0, stderr);

        // Applying the snapshot as a dry run must list the fixture's domain as it would be
        // replayed, and change nothing.
        var (applied, stdout, applyErr) = await _server.RunCliAsync("apply", "--file", file, "--dry-run");

        Assert.True(applied == 0, applyErr + stdout);
        Assert.Contains("Domain '" + CliServerFixture.Domain + "'", stdout);
        Assert.Contains("Dry-run complete", stdout);
    }

    [Fact]
    public async Task Cli_Backup_ListsTheTarget_AndRunIsRefusedInCommunityMode()
    {
        // A backup directory may not lie inside the server's data folder.
        var target = Directory.CreateTempSubdirectory("evribex-cli-backup-").FullName;
        // The backup target is registered over HTTP with the administrator's Basic credentials.
        // The CLI has no call for this here.
        using (var http = new HttpClient())
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _server.Server.BaseUrl + "/api/admin/protect/backups/targets")
            {
                Content = System.Net.Http.Json.JsonContent.Create(new { name = "local", kind = "directory", path = target }),
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
            using var created = await http.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        }

        var (code, stdout, stderr) = await _server.RunCliAsync("backup", "list", "--target", "local");
        Assert.True(code == 0, stderr);
        Assert.Contains("Target local", stdout);

        // Listing the target is allowed, but running a backup is refused with 403, which the CLI
        // ends with exit code 1.
        var (run, _, runErr) = await _server.RunCliAsync("backup", "run", "--target", "local");
        Assert.Equal(1, run);
        Assert.Contains("HTTP 403", runErr);
        Directory.Delete(target, recursive: true);
    }

    [Fact]
    public async Task Cli_RestoreJobs_ListsTheJobTable()
    {
        var (code, stdout, stderr) = await _server.RunCliAsync("restore", "jobs");

        Assert.True(code == 0, stderr);
        Assert.Contains("STATUS", stdout);
    }

    [Fact]
    public async Task Cli_ImportPst_UploadsTheFile_AndReportsWhatTheServerRefuses()
    {
        var file = Path.Combine(_server.DataDirectory, "not-a.pst");
        // 4096 zero bytes are not a PST file, so the upload goes through and the server refuses
        // the content.
        await File.WriteAllBytesAsync(file, new byte[4096]);

        var (code, _, stderr) = await _server.RunCliAsync("import", "pst", "--account", CliServerFixture.AdminName, "--file", file);

        Assert.Equal(1, code);
        Assert.Contains("PST_NOT_A_PST", stderr);
    }

    [Fact]
    public async Task Cli_ExportVerify_ChecksTheServersSignedEvidencePackage()
    {
        using var http = new HttpClient { BaseAddress = new Uri(_server.Server.BaseUrl) };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(CliServerFixture.AdminName + ":" + CliServerFixture.AdminPassword)));
        // The export runs as a job. The server answers 202 with the job's id and finishes it in
        // the background.
        using var started = await http.PostAsync("/api/compliance/exports",
            System.Net.Http.Json.JsonContent.Create(new { scope = "mailbox", account = CliServerFixture.AdminName }));
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var id = (await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<System.Text.Json.JsonElement>(started.Content)).GetProperty("id").GetString();
        string? status = null;
        // Polls up to 120 times, 500 ms apart with no wait before the first poll, so about a
        // minute, until the status is completed or failed.
        for (var i = 0; i < 120 && status is not ("completed" or "failed"); i++)
        {
            if (i > 0) await Task.Delay(500);
            var job = await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<System.Text.Json.JsonElement>(http, "/api/compliance/exports/" + id);
            status = job.GetProperty("status").GetString();
        }
        Assert.Equal("completed", status);
        var package = Path.Combine(_server.DataDirectory, "evidence.zip");
        await File.WriteAllBytesAsync(package, await http.GetByteArrayAsync("/api/compliance/exports/" + id + "/download"));
        // The server's public key, in base64, is what the CLI checks the package's signature
        // against.
        var key = (await System.Net.Http.Json.HttpClientJsonExtensions.GetFromJsonAsync<System.Text.Json.JsonElement>(http, "/api/compliance/exports/public-key"))
            .GetProperty("publicKeyBase64").GetString()!;

        var (code, stdout, stderr) = await _server.RunCliAsync("export", "verify", package, "--public-key", key);

        Assert.True(code == 0, stderr + stdout);
        Assert.Contains("RESULT: VALID", stdout);
    }
}
