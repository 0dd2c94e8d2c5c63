/*
 * Runs the evribex-cli command line and the helpers behind its config, backup and restore
 * commands. RunAsync strips an optional leading "cli", parses options and handles version and
 * help. Otherwise it may prompt for a password, then creates an HttpClient or uses the one passed
 * in, and picks the handler by subcommand. It turns connection failures and HTTP timeouts into
 * exit code 1, and disposes the client only if it created it. For config, LoadConfigFilesAsync
 * reads and parses the files, and ConfigPlanOrApplyAsync resolves secrets locally and posts a
 * plan. After confirmation it posts an apply that carries the plan's hash.
 */
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Server.Services;
using Evribex.Server.Services.ConfigAsCode;
using Npgsql;

namespace Evribex.Server.Cli;

/// <summary>
/// Слой интерфейса командной строки: бинарник <c>evribex-cli</c>.
///
/// Работает с сервером через HTTP API с доступом по логину/паролю или API key:
/// обобщённые команды <c>list/get/create/patch/delete</c> и специализированные
/// (<c>export</c>, <c>snapshot</c>, <c>config</c>, <c>backup</c>, <c>restore</c> и др.).
/// </summary>
public static partial class EvribexCliRunner
{
    /// <summary>
    /// Загружает конфигурационные файлы из <c>-f</c> (файл, каталог или <c>-</c> для stdin)
    /// и разбирает их. Код 2 — путь не задан, 1 — файлы не найдены.
    /// </summary>
    private static async Task<(ConfigDocumentSet? Set, List<(string Name, string Content)> Files, int ExitCode)> LoadConfigFilesAsync(
        CliParsedOptions opts,
        TextReader stdin,
        TextWriter stderr,
        CancellationToken ct)
    {
        // When -f is absent, the second positional argument is used as the path and the first is
        // skipped. A path given this way leaves opts.FilePath null, which later affects how the
        // secrets base directory is chosen.
        string? path = opts.FilePath ?? opts.Positionals.Skip(1).FirstOrDefault();
        var files = new List<(string Name, string Content)>();
        if (string.IsNullOrWhiteSpace(path))
        {
            await stderr.WriteLineAsync("Missing -f <file|directory|->.");
            return (null, files, 2);
        }
        // "-" reads all of stdin as a single document named "stdin".
        if (path == "-")
        {
            files.Add(("stdin", await stdin.ReadToEndAsync(ct)));
        }
        else if (Directory.Exists(path))
        {
            // The search is recursive, the extension match ignores case, and full paths are sorted
            // ordinally. The parser therefore sees files in the same order whatever order the file
            // system returns them in.
            IEnumerable<string> found = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)
                    || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal);
            foreach (string file in found)
            {
                // Names are relative to the given directory with forward slashes, so
                // "sub\app.yaml" on Windows becomes "sub/app.yaml".
                string name = Path.GetRelativePath(path, file).Replace('\\', '/');
                files.Add((name, await File.ReadAllTextAsync(file, Encoding.UTF8, ct)));
            }
            // A directory with no matching files is an error (1), not an empty set.
            if (files.Count == 0)
            {
                await stderr.WriteLineAsync("No *.yaml, *.yml or *.json files in " + path + ".");
                return (null, files, 1);
            }
        }
        else if (File.Exists(path))
        {
            // A single file is named by its file name only, without its directory.
            string name = Path.GetFileName(path);
            files.Add((name, await File.ReadAllTextAsync(path, Encoding.UTF8, ct)));
        }
        else
        {
            await stderr.WriteLineAsync("Not found: " + path);
            return (null, files, 1);
        }
        // Parsing runs only on success; callers detect failure by the null set and read the reason
        // from the exit code.
        return (ConfigYaml.Parse(files), files, 0);
    }

    /// <summary>
    /// Строит план изменений конфигурации на сервере и, если <paramref name="apply"/>,
    /// применяет его после подтверждения (или с <c>--yes</c>).
    /// Коды: 0 — без изменений/успех, 2 — план содержит изменения, 1 — ошибка.
    /// </summary>
    private static async Task<int> ConfigPlanOrApplyAsync(
        HttpClient client,
        string api,
        CliParsedOptions opts,
        TextReader stdin,
        TextWriter stdout,
        TextWriter stderr,
        Func<string, string?> readEnv,
        bool stdinIsScripted,
        bool apply,
        CancellationToken ct)
    {
        var (set, files, exitCode) = await LoadConfigFilesAsync(opts, stdin, stderr, ct);
        if (set is null)
        {
            // The loader's 2 (missing path) is mapped to 1, because this method uses 2 to mean
            // "plan has changes".
            return exitCode == 2 ? 1 : exitCode;
        }
        // Parse errors stop the command before any request is sent.
        if (set.Errors.Count > 0)
        {
            foreach (ConfigIssue issue in set.Errors)
            {
                await stderr.WriteLineAsync(Colorize("error: ", "1;31", opts.UseColor) + issue?.ToString());
            }
            return 1;
        }

        var secretErrors = new List<string>();
        string? filePath = opts.FilePath;
        // Secret references resolve against a base directory. It is the current directory for
        // stdin or when the path came from a positional argument, the parent folder for a file,
        // and the folder itself for a directory. Example: -f conf/app.yaml gives the full path of
        // conf.
        string baseDir;
        if (filePath is null || filePath == "-")
        {
            baseDir = Directory.GetCurrentDirectory();
        }
        else if (!Directory.Exists(filePath))
        {
            baseDir = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ".";
        }
        else
        {
            baseDir = Path.GetFullPath(filePath);
        }
        // Secrets are resolved on the client side through readEnv, so envOverrides apply. Every
        // resolution error is printed before the method returns 1.
        var secrets = ConfigSecrets.ResolveLocally(ConfigSecrets.CollectRefKeys(set), readEnv, baseDir, secretErrors);
        foreach (string error in secretErrors)
        {
            await stderr.WriteLineAsync(Colorize("error: ", "1;31", opts.UseColor) + error);
        }
        if (secretErrors.Count > 0)
        {
            return 1;
        }

        // The plan request carries no plan hash; only the later apply request sends one.
        var (_, plan, planRaw) = await PostConfigAsync(
            client, api, "plan", BuildConfigRequest(files, secrets, opts, null), opts, stderr, ct);
        if (plan is null)
        {
            return 1;
        }
        // In JSON plan mode the raw response is printed and the exit code follows it. ok not true
        // gives 1, ok with hasChanges gives 2, and otherwise 0.
        if (opts.JsonOutput && !apply)
        {
            await stdout.WriteLineAsync(planRaw);
            return plan["ok"]?.GetValue<bool>() != true
                ? 1
                : (plan["hasChanges"]?.GetValue<bool>() ?? false) ? 2 : 0;
        }
        // The readable plan is printed in apply mode too, so the user sees it before being asked
        // to confirm.
        if (!opts.JsonOutput)
        {
            await WritePlanAsync(stdout, stderr, plan, opts.UseColor);
        }
        // ok is checked after printing, so any errors the plan reports have already been shown.
        if (plan["ok"]?.GetValue<bool>() != true)
        {
            return 1;
        }
        bool hasChanges = plan["hasChanges"]?.GetValue<bool>() ?? false;
        if (!apply)
        {
            return hasChanges ? 2 : 0;
        }
        // Applying with nothing to change skips both the confirmation and the apply request and
        // exits 0; JSON mode still echoes the plan.
        if (!hasChanges)
        {
            if (opts.JsonOutput)
            {
                await stdout.WriteLineAsync(planRaw);
            }
            return 0;
        }

        if (!opts.Yes)
        {
            // Both conditions are required: the caller must not have supplied a scripted stdin,
            // and the real console input must not be redirected. In any other case the command
            // refuses unless --yes is given.
            bool interactive = !stdinIsScripted && !Console.IsInputRedirected;
            if (!interactive)
            {
                await stderr.WriteLineAsync("Refusing to apply without confirmation: pass --yes (non-interactive run).");
                return 1;
            }
            await stdout.WriteAsync("Apply these changes? Type 'yes' to continue: ");
            string? answer = await stdin.ReadLineAsync(ct);
            // Only "yes" after trimming, in any case, proceeds. "y", an empty line or end of input
            // cancel with exit code 1.
            if (!string.Equals(answer?.Trim(), "yes", StringComparison.OrdinalIgnoreCase))
            {
                await stdout.WriteLineAsync("Cancelled, nothing changed.");
                return 1;
            }
        }

        // The apply request repeats the same files and secrets and adds the planHash from the plan
        // response. A 409 from the server is then reported as a change since planning.
        var (status, result, resultRaw) = await PostConfigAsync(
            client, api, "apply", BuildConfigRequest(files, secrets, opts, plan["planHash"]?.GetValue<string>()), opts, stderr, ct);
        if (result is null)
        {
            return 1;
        }
        // JSON mode returns before the 409 check. A conflict then shows only in the raw output and
        // in exit code 1 when ok is false or missing.
        if (opts.JsonOutput)
        {
            await stdout.WriteLineAsync(resultRaw);
            return (result["ok"]?.GetValue<bool>() ?? false) ? 0 : 1;
        }
        if (status == 409)
        {
            await stderr.WriteLineAsync(Colorize(
                "The server changed since the plan was computed; nothing was applied. Run the command again.",
                "1;31", opts.UseColor));
            return 1;
        }
        if (result["ok"]?.GetValue<bool>() ?? false)
        {
            // A missing or non-array "applied" counts as zero changes.
            JsonArray applied = result["applied"] as JsonArray ?? new JsonArray();
            await stdout.WriteLineAsync(Colorize($"Apply complete: {applied.Count} change(s) applied.", "1;32", opts.UseColor));
            return 0;
        }
        await stderr.WriteLineAsync(Colorize(
            "Apply failed: " + (result["error"]?.GetValue<string>() ?? "unknown error"), "1;31", opts.UseColor));
        // After a failed apply, the rollback outcome and each rollback error are listed under the
        // main error.
        if (result["rolledBack"]?.GetValue<bool>() ?? false)
        {
            await stderr.WriteLineAsync("Changes made before the failure were rolled back.");
        }
        JsonArray rollbackErrors = result["rollbackErrors"] as JsonArray ?? new JsonArray();
        foreach (JsonValue rollbackError in rollbackErrors.OfType<JsonValue>())
        {
            await stderr.WriteLineAsync("  rollback: " + rollbackError.GetValue<string>());
        }
        return 1;
    }

    /// <summary>
    /// True when any change has an action other than "unchanged" or "skipped". A change with no
    /// action counts as real, and an empty or missing list gives false.
    /// </summary>
    private static bool HasRealChanges(JsonObject result)
    {
        JsonArray changes = result["changes"] as JsonArray ?? new JsonArray();
        return changes.OfType<JsonObject>().Any(c =>
        {
            string? action = c["action"]?.GetValue<string>();
            return action != "unchanged" && action != "skipped";
        });
    }

    /// <summary>
    /// Gets api/{id}/download with the id URL-escaped. On a non-success status the HTTP error is
    /// written and the method returns 1.
    /// </summary>
    private static async Task<int> DownloadBackupAsync(
        HttpClient client,
        string api,
        string id,
        string output,
        CliParsedOptions opts,
        TextWriter stderr,
        CancellationToken ct)
    {
        using HttpRequestMessage req = BuildRequest(HttpMethod.Get, api + "/" + Uri.EscapeDataString(id) + "/download", opts);
        using HttpResponseMessage resp = await SendAsync(client, req, opts, stderr, ct);
        if (!resp.IsSuccessStatusCode)
        {
            await WriteHttpErrorAsync(resp, stderr, ct);
            return 1;
        }
        string full = Path.GetFullPath(output);
        // The parent folder of the output path is created if needed. The whole body is buffered in
        // memory and then written, replacing any existing file.
        string? dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        await File.WriteAllBytesAsync(full, await resp.Content.ReadAsByteArrayAsync(ct), ct);
        // The confirmation goes to stderr, leaving stdout untouched.
        await stderr.WriteLineAsync("Backup written to " + full + ".");
        return 0;
    }

    /// <summary>
    /// Writes warnings and issues to stderr, then an error if the result is not ok. After that it
    /// lists the changes whose action is not "unchanged" and ends with a summary line. Unlike
    /// HasRealChanges, "skipped" entries count here.
    /// </summary>
    private static async Task WriteRestoreResultAsync(TextWriter stdout, TextWriter stderr, JsonObject r, bool color)
    {
        JsonArray warnings = r["warnings"] as JsonArray ?? new JsonArray();
        foreach (JsonValue warning in warnings.OfType<JsonValue>())
        {
            await stderr.WriteLineAsync(Colorize("warning: ", "1;33", color) + warning.GetValue<string>());
        }
        JsonArray issues = r["issues"] as JsonArray ?? new JsonArray();
        foreach (JsonValue issue in issues.OfType<JsonValue>())
        {
            await stderr.WriteLineAsync(Colorize("error: ", "1;31", color) + issue.GetValue<string>());
        }
        if (r["ok"]?.GetValue<bool>() != true)
        {
            // "error" wins over "message" when both exist; if neither exists nothing extra is
            // printed.
            string? message = (r["error"] ?? r["message"])?.GetValue<string>();
            if (message is not null)
            {
                await stderr.WriteLineAsync(Colorize("error: ", "1;31", color) + message);
            }
        }
        JsonArray allChanges = r["changes"] as JsonArray ?? new JsonArray();
        List<JsonObject> changes = allChanges.OfType<JsonObject>()
            .Where(c => c["action"]?.GetValue<string>() != "unchanged")
            .ToList();
        await WriteBackupChangesAsync(stdout, changes, color);
        await stdout.WriteLineAsync();
        // The blank line above separates the change list from the summary; an empty filtered list
        // prints the "already matches" message.
        await stdout.WriteLineAsync(changes.Count == 0
            ? Colorize("No changes: the server already matches this backup.", "1;32", color)
            : Colorize($"Restore preview: {changes.Count} change(s).", "1", color));
    }

    /// <summary>
    /// Режим CLI: первый аргумент <c>cli</c> либо имя процесса начинается
    /// с <c>evribex-cli</c>. <paramref name="processNameOverride"/> подменяет имя процесса.
    /// </summary>
    public static bool IsCliInvocation(string[] args, string? processNameOverride = null)
    {
        // A leading "cli" argument, in any case, is enough on its own to select CLI mode.
        if (args.Length > 0 && string.Equals(args[0], "cli", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The extension is dropped, so "evribex-cli.exe" matches. A null ProcessPath yields an
        // empty name, which never matches. StartsWith also accepts suffixed names.
        string name = processNameOverride
            ?? (Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? string.Empty);
        return name.StartsWith("evribex-cli", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Основной вход CLI. <paramref name="customHttpClient"/> заменяет HTTP-клиент по умолчанию,
    /// <paramref name="envOverrides"/> — переменные окружения,
    /// <paramref name="cacheRootOverride"/> — базовый каталог кеша схем.
    /// </summary>
    public static async Task<int> RunAsync(
        string[] rawArgs,
        TextWriter stdout,
        TextWriter stderr,
        HttpClient? customHttpClient = null,
        IReadOnlyDictionary<string, string>? envOverrides = null,
        string? cacheRootOverride = null,
        TextReader? stdinOverride = null,
        CancellationToken ct = default)
    {
        // An override dictionary entry wins per key; keys not in it fall back to the real process
        // environment.
        Func<string, string?> readEnv = key =>
            envOverrides is not null && envOverrides.TryGetValue(key, out string? value)
                ? value
                : Environment.GetEnvironmentVariable(key);
        // Необязательный префикс "cli" на первом месте снимается.
        string[] args = rawArgs.Length > 0 && string.Equals(rawArgs[0], "cli", StringComparison.OrdinalIgnoreCase)
            ? rawArgs[1..]
            : rawArgs;
        string? optErr;
        // readEnv is passed so option defaults can come from overrides or the environment.
        CliParsedOptions opts = ParseOptions(args, readEnv, out optErr);
        if (optErr is not null)
        {
            await stderr.WriteLineAsync("Error: " + optErr);
            await stderr.WriteLineAsync("Run 'evribex-cli --help' for usage.");
            // Option errors exit with 2, the same code used for an unknown subcommand.
            return 2;
        }
        if (opts.ShowVersion)
        {
            await stdout.WriteLineAsync("evribex-cli " + SystemUpdateService.CurrentVersion);
            return 0;
        }
        // Help is shown for --help, for a missing subcommand, or for "help". The topic is the
        // first positional after "help", otherwise the subcommand itself, so "get --help" shows
        // help for get.
        if (opts.ShowHelp || string.IsNullOrWhiteSpace(opts.Subcommand)
            || string.Equals(opts.Subcommand, "help", StringComparison.OrdinalIgnoreCase))
        {
            string? helpTopic = string.Equals(opts.Subcommand, "help", StringComparison.OrdinalIgnoreCase)
                ? opts.Positionals.FirstOrDefault()
                : opts.Subcommand;
            WriteHelp(stdout, helpTopic, opts.UseColor);
            return 0;
        }
        if (string.Equals(opts.Subcommand, "version", StringComparison.OrdinalIgnoreCase))
        {
            await stdout.WriteLineAsync("evribex-cli " + SystemUpdateService.CurrentVersion);
            return 0;
        }

        // Интерактивный запрос пароля (как psql -W): если API key не задан,
        // указан логин, пароля нет и ввод не перенаправлен — спросить без
        // эха. Преимущество: пароль не светится в argv (виден всем в `ps`).
        if (string.IsNullOrWhiteSpace(opts.ApiKey)
            && !string.IsNullOrWhiteSpace(opts.User)
            && string.IsNullOrEmpty(opts.Password)
            && stdinOverride is null && !Console.IsInputRedirected)
        {
            // The prompt goes to stderr and is flushed before the hidden read, so it shows even
            // when stdout is piped. Supplying stdinOverride disables the prompt.
            await stderr.WriteAsync("Password for " + opts.User + ": ");
            await stderr.FlushAsync(ct);
            opts.Password = ReadHiddenConsolePassword();
            await stderr.WriteLineAsync();
        }

        // Only a client created here is disposed in finally; a caller's client stays usable after
        // the call.
        bool ownsClient = customHttpClient is null;
        HttpClient client = customHttpClient ?? CreateDefaultHttpClient(opts);
        try
        {
            // The normalised base URL picks the schema cache folder, so each server gets its own
            // folder.
            string api = NormalizeBaseUrl(opts.Url);
            // Кеш схем доменной модели: у каждого сервера свой каталог.
            string schemaCacheDir = ResolveSchemaCacheDirectory(api, cacheRootOverride, readEnv);
            TextReader stdin = stdinOverride ?? Console.In;
            // Arms are tested in order, so "export verify" must stay before "snapshot or export",
            // which would otherwise catch it. A non-null stdinOverride is passed to config, setup
            // and deploy as the scripted-input flag.
            int maybe = opts.Subcommand.ToLowerInvariant() switch
            {
                "describe"                             => await ExecuteDescribeAsync(client, api, schemaCacheDir, opts, stdout, stderr, ct),
                "get"                                  => await ExecuteGetAsync(client, api, opts, stdout, stderr, ct),
                "query" or "list"                      => await ExecuteQueryAsync(client, api, opts, stdout, stderr, ct),
                "create"                               => await ExecuteCreateAsync(client, api, opts, stdin, stdout, stderr, ct),
                "patch" or "update"                    => await ExecuteUpdateAsync(client, api, opts, stdin, stdout, stderr, ct),
                "delete" or "rm"                       => await ExecuteDeleteAsync(client, api, opts, stdout, stderr, ct),
                "export" when string.Equals(
                    opts.Positionals.FirstOrDefault(), "verify", StringComparison.OrdinalIgnoreCase)
                                                       => await ExecuteExportVerifyAsync(opts, stdout, stderr, ct),
                "snapshot" or "export"                 => await ExecuteSnapshotAsync(client, api, opts, stdout, stderr, ct),
                "apply"                                => await ExecuteApplyAsync(client, api, opts, stdin, stdout, stderr, ct),
                "dns"                                  => await ExecuteDnsAsync(client, api, opts, stdout, stderr, ct),
                "import"                               => await ExecuteImportAsync(client, api, opts, stdout, stderr, ct),
                "config"                               => await ExecuteConfigAsync(client, api, opts, stdin, stdout, stderr, readEnv, stdinOverride is not null, ct),
                "restore"                              => await ExecuteRestoreAsync(client, api, opts, stdout, stderr, readEnv, ct),
                "backup"                               => await ExecuteBackupAsync(client, api, opts, stdout, stderr, readEnv, ct),
                "setup"                                => await RunSetupAsync(client, opts, api, readEnv, stdout, stderr, stdin, stdinOverride is not null, ct),
                "deploy"                               => await ExecuteDeployAsync(client, api, opts, stdin, stdout, stderr, readEnv, stdinOverride is not null, ct),
                _                                      => await UnknownSubcommandAsync(opts.Subcommand, stderr)
            };
            return maybe;
        }
        catch (HttpRequestException ex)
        {
            // Connection failures from any handler become a single message and exit code 1.
            await stderr.WriteLineAsync("Connection error (" + opts.Url + "): " + ex.Message);
            return 1;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter catches only cancellations not requested through ct, such as an
            // HttpClient timeout. A caller-requested cancellation propagates.
            await stderr.WriteLineAsync("Request timed out while contacting " + opts.Url + ".");
            return 1;
        }
        finally
        {
            if (ownsClient)
            {
                client.Dispose();
            }
        }
    }

    private static async Task<int> UnknownSubcommandAsync(string sub, TextWriter stderr)
    {
        // Exit code 2 marks a usage error, matching option parse failures.
        await stderr.WriteLineAsync("Unknown subcommand '" + sub + "'. Run 'evribex-cli --help' to list subcommands.");
        return 2;
    }
}
