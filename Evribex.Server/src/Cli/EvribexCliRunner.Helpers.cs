/*
 * Helpers for the Evribex command-line client: they turn argv and environment values into a
 * CliParsedOptions, build JSON request bodies from files, stdin, inline JSON and key=value pairs,
 * and send authenticated HTTP requests and report their failures. ParseOptions comes first, and
 * its Subcommand, credentials and flags drive the later steps. BuildRequest reads ApiKey, User and
 * Password to pick the Authorization header, and SendAsync and WriteHttpErrorAsync use Debug and
 * the response. The rest formats replies for the terminal: key/value cards, aligned tables and
 * optional ANSI color, plus a per-server schema cache directory.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// Returns the options parsed so far even on failure, with error holding the first problem.
    /// Callers must check error before trusting opts. Tokens are read left to right, so later flags
    /// overwrite earlier ones, except --set/--field, which accumulate.
    /// </summary>
    private static CliParsedOptions ParseOptions(string[] args, Func<string, string> readEnv, out string? error)
    {
        error = null;
        // Environment values seed the defaults and flags override them later. EVRIBEX_API_KEY
        // wins over EVRIBEX_TOKEN. Any non-empty NO_COLOR, or redirected output, turns color off.
        var opts = new CliParsedOptions
        {
            Url = NullIfBlank(readEnv("EVRIBEX_URL")) ?? "http://localhost",
            ApiKey = NullIfBlank(readEnv("EVRIBEX_API_KEY")) ?? NullIfBlank(readEnv("EVRIBEX_TOKEN")),
            User = NullIfBlank(readEnv("EVRIBEX_USER")),
            Password = NullIfBlank(readEnv("EVRIBEX_PASSWORD")),
            UseColor = string.IsNullOrEmpty(readEnv("NO_COLOR")) && !Console.IsOutputRedirected,
            Debug = IsTruthyEnv(readEnv("EVRIBEX_DEBUG"))
        };

        // The index i is shared with the Value helper and the short-option cases, which advance it
        // to consume a flag's value.
        for (var i = 0; i < args.Length; i++)
        {
            var t = args[i];
            // A bare "--" ends option parsing, so every later token, even "--json", becomes a
            // positional.
            if (t == "--")
            {
                for (var j = i + 1; j < args.Length; j++) opts.Positionals.Add(args[j]);
                break;
            }

            if (t.StartsWith("--", StringComparison.Ordinal))
            {
                var flag = t;
                string? inline = null;
                var eq = t.IndexOf('=');
                // Requiring eq > 2 means "--url=x" splits into flag "--url" and value "x", while
                // "--=x" stays whole and ends up as an unknown option.
                if (eq > 2)
                {
                    flag = t[..eq];
                    inline = t[(eq + 1)..];
                }

                // An inline "=value" is preferred; otherwise the next argument is consumed as the
                // value whatever it looks like, so "--user --json" sets User to "--json".
                string? Value(string name, ref string? err)
                {
                    if (inline is not null) return inline;
                    if (i + 1 >= args.Length)
                    {
                        err = $"Missing value for {name}.";
                        return null;
                    }
                    return args[++i];
                }

                // Long flags match case-insensitively, so "--URL" works; the alias cases pass the
                // flag as typed so error messages echo the user's spelling.
                var lower = flag.ToLowerInvariant();
                switch (lower)
                {
                    case "--url":
                        // On a missing value Value returns null and the previous Url is kept, but
                        // error is set, so parsing still stops.
                        opts.Url = Value("--url", ref error) ?? opts.Url;
                        break;
                    case "--api-key":
                    case "--token":
                        opts.ApiKey = Value(flag, ref error);
                        break;
                    case "--user":
                        opts.User = Value("--user", ref error);
                        break;
                    case "--password":
                        opts.Password = Value("--password", ref error);
                        break;
                    // Switch flags ignore any inline value, so "--json=false" still turns JSON
                    // output on.
                    case "--json":
                        opts.JsonOutput = true;
                        break;
                    case "--insecure":
                        opts.InsecureTls = true;
                        break;
                    case "--no-color":
                        opts.UseColor = false;
                        break;
                    case "--debug":
                        opts.Debug = true;
                        break;
                    case "--help":
                        opts.ShowHelp = true;
                        break;
                    case "--version":
                        opts.ShowVersion = true;
                        break;
                    case "--dry-run":
                        opts.DryRun = true;
                        break;
                    case "--include-secrets":
                        opts.IncludeSecrets = true;
                        break;
                    case "--bind":
                        opts.BindFormat = true;
                        break;
                    case "--live":
                        opts.LiveDns = true;
                        break;
                    case "--filter":
                        opts.Filter = Value("--filter", ref error);
                        break;
                    case "--fields":
                        opts.Fields = Value("--fields", ref error);
                        break;
                    case "--types":
                        opts.Types = Value("--types", ref error);
                        break;
                    case "--output":
                        opts.OutputPath = Value("--output", ref error);
                        break;
                    case "--file":
                        opts.FilePath = Value("--file", ref error);
                        break;
                    case "--data":
                        opts.InlineJsonData = Value("--data", ref error);
                        break;
                    case "--config":
                        opts.ConfigPackage = Value("--config", ref error);
                        break;
                    case "--no-restart":
                        opts.NoRestart = true;
                        break;
                    case "--allow-unsigned":
                        opts.AllowUnsigned = true;
                        break;
                    case "--body-file":
                        opts.BodyFile = Value("--body-file", ref error);
                        break;
                    case "--account":
                        opts.Account = Value("--account", ref error);
                        break;
                    case "--target":
                        opts.Target = Value("--target", ref error);
                        break;
                    case "--merge":
                        opts.Merge = true;
                        break;
                    case "--server-path":
                        opts.ServerPath = true;
                        break;
                    case "--no-wait":
                        opts.NoWait = true;
                        break;
                    case "--prune":
                        opts.Prune = true;
                        break;
                    case "--yes":
                        opts.Yes = true;
                        break;
                    case "--force":
                        opts.Force = true;
                        break;
                    case "--areas":
                    case "--area":
                        opts.Areas = Value(flag, ref error);
                        break;
                    case "--split":
                        opts.SplitDir = Value("--split", ref error);
                        break;
                    case "--public-key":
                        opts.PublicKey = Value("--public-key", ref error);
                        break;
                    case "--label":
                        opts.Label = Value("--label", ref error);
                        break;
                    case "--passphrase-env":
                        opts.PassphraseEnv = Value("--passphrase-env", ref error);
                        break;
                    case "--section":
                    case "--sections":
                        opts.Sections = Value(flag, ref error);
                        break;
                    case "--domain":
                        opts.Domain = Value("--domain", ref error);
                        break;
                    case "--source":
                        opts.Source = Value("--source", ref error);
                        break;
                    case "--folder":
                        opts.Folder = Value("--folder", ref error);
                        break;
                    case "--as-of":
                        opts.AsOf = Value("--as-of", ref error);
                        break;
                    case "--point":
                        opts.Point = Value("--point", ref error);
                        break;
                    case "--target-account":
                        opts.TargetAccount = Value("--target-account", ref error);
                        break;
                    case "--items":
                        opts.Items = Value("--items", ref error);
                        break;
                    case "--full":
                        opts.Full = true;
                        break;
                    case "--restore":
                        opts.RestoreSource = Value("--restore", ref error);
                        break;
                    case "--scope":
                        opts.Scope = Value("--scope", ref error);
                        break;
                    case "--map":
                    case "--mapping":
                        opts.MapFile = Value(flag, ref error);
                        break;
                    case "--test-mail":
                        opts.TestMail = Value("--test-mail", ref error);
                        break;
                    case "--hash-sample":
                        {
                            var v = Value("--hash-sample", ref error);
                            if (v is null) break;
                            // Accepts whole numbers from 0 through 1000 inclusive; "-1", "1001" or
                            // "abc" each set an error and leave HashSample unchanged.
                            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hs) || hs < 0 || hs > 1000)
                            {
                                error = $"Invalid --hash-sample value '{v}' (0-1000).";
                                break;
                            }
                            opts.HashSample = hs;
                            break;
                        }
                    case "--dns-instructions":
                        opts.DnsInstructions = true;
                        break;
                    case "--restart":
                        opts.Restart = true;
                        break;
                    case "--with-credentials":
                        opts.WithCredentials = true;
                        break;
                    case "--data-version":
                        opts.DataVersion = Value("--data-version", ref error);
                        break;
                    case "--live-sync":
                        opts.LiveSync = true;
                        break;
                    case "--interval":
                        {
                            var v = Value("--interval", ref error);
                            if (v is null) break;
                            // ParseInterval signals rejection with null, which becomes a parse
                            // error here.
                            if (ParseInterval(v) is { } span)
                                opts.Interval = span;
                            else
                            {
                                error = $"Invalid --interval value '{v}' (e.g. 30s, 5m, 1h; at most 24h).";
                                break;
                            }
                            break;
                        }
                    case "--until-cutover":
                        opts.UntilCutover = true;
                        break;
                    case "--cutover":
                        opts.Cutover = true;
                        break;
                    case "--source-frozen":
                        opts.SourceFrozen = true;
                        break;
                    case "--full-diff":
                        opts.FullDiff = true;
                        break;
                    case "--since":
                        opts.Since = Value("--since", ref error);
                        break;
                    case "--limit":
                        {
                            var v = Value("--limit", ref error);
                            if (v is null) break;
                            // Zero and negative limits are rejected, so Limit is at least 1
                            // whenever it is set.
                            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 1)
                            {
                                error = $"Invalid --limit value '{v}'.";
                                break;
                            }
                            opts.Limit = n;
                            break;
                        }
                    case "--set":
                    case "--field":
                        {
                            var v = Value(flag, ref error);
                            if (v is null) break;
                            // Each --set/--field adds an entry instead of replacing one;
                            // BuildMutationPayloadAsync later turns them into payload keys.
                            opts.FieldAssignments.Add(v);
                            break;
                        }
                    default:
                        error = $"Unknown option '{flag}'.";
                        break;
                }

                // Stops at the first bad long option so error describes that token and no later
                // ones.
                if (error is not null) return opts;
                continue;
            }

            // Short options are matched exactly and case-sensitively, one per token: "-hk" or
            // "-uname" are unknown, and a bare "-" falls through to become a positional.
            if (t.Length >= 2 && t[0] == '-' && t != "-")
            {
                switch (t)
                {
                    case "-h":
                        opts.ShowHelp = true;
                        break;
                    case "-V":
                        opts.ShowVersion = true;
                        break;
                    case "-k":
                        opts.InsecureTls = true;
                        break;
                    case "-y":
                        opts.Yes = true;
                        break;
                    // -u, -p and -o always take the next token as their value, even if it starts
                    // with a dash.
                    case "-u":
                        if (i + 1 >= args.Length)
                        {
                            error = "Missing value for -u.";
                            return opts;
                        }
                        opts.User = args[++i];
                        break;
                    case "-p":
                        if (i + 1 >= args.Length)
                        {
                            error = "Missing value for -p.";
                            return opts;
                        }
                        opts.Password = args[++i];
                        break;
                    case "-o":
                        if (i + 1 >= args.Length)
                        {
                            error = "Missing value for -o.";
                            return opts;
                        }
                        opts.OutputPath = args[++i];
                        break;
                    case "-f":
                        if (i + 1 >= args.Length)
                        {
                            error = "Missing value for -f.";
                            return opts;
                        }
                        var fv = args[++i];
                        // -f means a file only once the subcommand "apply" or "config" has been
                        // seen; before the subcommand, or for any other one, it is a field
                        // assignment, so "-f x apply" stores x as an assignment.
                        if (string.Equals(opts.Subcommand, "apply", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(opts.Subcommand, "config", StringComparison.OrdinalIgnoreCase))
                            opts.FilePath = fv;
                        else
                            opts.FieldAssignments.Add(fv);
                        break;
                    default:
                        error = $"Unknown short option '{t}'.";
                        return opts;
                }
                continue;
            }

            // The first token that is not an option becomes the subcommand; the rest are kept in
            // order as positionals.
            if (opts.Subcommand is null) opts.Subcommand = t;
            else opts.Positionals.Add(t);
        }

        return opts;
    }

    /// <summary>
    /// Builds the body in three stages: --body-file, then --data, then the key=value assignments
    /// from --set/--field and extraPositionalKv. An assignment overwrites any earlier value for its
    /// key. Returns null after writing a message when a file is missing or an assignment is
    /// malformed, and also when TryMergeJsonObject reports failure. With no inputs at all the
    /// result is an empty object.
    /// </summary>
    private static async Task<JsonObject?> BuildMutationPayloadAsync(
        CliParsedOptions opts,
        List<string> extraPositionalKv,
        TextReader stdin,
        TextWriter stderr,
        CancellationToken ct)
    {
        var payload = new JsonObject();
        if (!string.IsNullOrWhiteSpace(opts.BodyFile))
        {
            string raw;
            // "-" reads the whole of stdin; "--data -" reads the same reader, so using both shares
            // one stream.
            if (opts.BodyFile == "-")
            {
                raw = await stdin.ReadToEndAsync(ct);
            }
            else
            {
                if (!File.Exists(opts.BodyFile))
                {
                    await stderr.WriteLineAsync($"Body file not found: {opts.BodyFile}");
                    return null;
                }
                raw = await File.ReadAllTextAsync(opts.BodyFile, Encoding.UTF8, ct);
            }

            if (!await TryMergeJsonObject(payload, raw, stderr, "--body-file")) return null;
        }

        if (!string.IsNullOrWhiteSpace(opts.InlineJsonData))
        {
            var src = opts.InlineJsonData.Trim();
            if (src == "-")
            {
                var raw = await stdin.ReadToEndAsync(ct);
                if (!await TryMergeJsonObject(payload, raw, stderr, "--data -")) return null;
            }
            else if (src.StartsWith('@') && src.Length > 1)
            {
                var atFile = src[1..];
                if (!File.Exists(atFile))
                {
                    await stderr.WriteLineAsync($"Body file not found: {atFile}");
                    return null;
                }
                var raw = await File.ReadAllTextAsync(atFile, Encoding.UTF8, ct);
                if (!await TryMergeJsonObject(payload, raw, stderr, $"--data @{atFile}")) return null;
            }
            else
            {
                if (!await TryMergeJsonObject(payload, src, stderr, "--data")) return null;
            }
        }

        foreach (var kv in opts.FieldAssignments.Concat(extraPositionalKv))
        {
            // Only the first '=' splits, so "note=a=b" gives key "note" and value "a=b". An index
            // of 0 or -1 (for "=x" or "flag") is rejected.
            var idx = kv.IndexOf('=');
            if (idx <= 0)
            {
                await stderr.WriteLineAsync($"Invalid field assignment '{kv}'. Expected key=value.");
                return null;
            }
            // The key is trimmed but the value is passed on untouched, so CoerceFieldValue can
            // keep its spaces.
            var key = kv[..idx].Trim();
            var raw = kv[(idx + 1)..];
            payload[key] = CoerceFieldValue(key, raw);
        }

        return payload;
    }

    /// <summary>
    /// Guesses a JSON type for a command-line value, in fixed order: forced-string keys, "null",
    /// bracketed JSON, list keys, booleans, integers, doubles, and finally the original string. A
    /// null return becomes a JSON null in the payload.
    /// </summary>
    private static JsonNode? CoerceFieldValue(string key, string rawVal)
    {
        // Keys in AlwaysStringFields keep the value exactly as typed, without trimming or type
        // guessing.
        if (AlwaysStringFields.Contains(key))
            return JsonValue.Create(rawVal);

        var t = rawVal.Trim();
        if (string.Equals(t, "null", StringComparison.OrdinalIgnoreCase)) return null;
        if ((t.StartsWith('[') && t.EndsWith(']')) || (t.StartsWith('{') && t.EndsWith('}')))
        {
            // Text that only looks like JSON but fails to parse falls through to the later rules.
            try { return JsonNode.Parse(t); } catch { /* ignore */ }
        }
        if (KnownArrayFields.Contains(key))
        {
            var arr = new JsonArray();
            // Splits the raw value on commas, trimming and dropping empty parts: "a, b,,c" becomes
            // ["a","b","c"].
            foreach (var part in rawVal.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                arr.Add(part);
            return arr;
        }

        // bool.TryParse ignores case, so "True" and "false" become JSON booleans.
        if (bool.TryParse(t, out var b)) return JsonValue.Create(b);
        // A leading zero followed by a digit keeps the text as a string, so "007" is sent as "007"
        // rather than 7. "0" and "0.5" still parse as numbers.
        if (!(t.Length > 1 && t[0] == '0' && char.IsDigit(t[1])))
        {
            // Integers are tried before doubles, so "42" becomes a long, while "1.5" and "1e3"
            // (not valid under NumberStyles.Integer) become doubles.
            if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                return JsonValue.Create(l);
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var dbl))
                return JsonValue.Create(dbl);
        }

        return JsonValue.Create(rawVal);
    }

    /// <summary>
    /// The caller owns and disposes the returned client. With --insecure (or -k), any server
    /// certificate is accepted. Requests time out after 60 seconds.
    /// </summary>
    private static HttpClient CreateDefaultHttpClient(CliParsedOptions opts)
    {
        var handler = new HttpClientHandler();
        if (opts.InsecureTls)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Uses bearer auth when an API key is present, otherwise Basic auth when a user is set, and
    /// sends no Authorization header if neither is set.
    /// </summary>
    private static HttpRequestMessage BuildRequest(HttpMethod method, string url, CliParsedOptions opts)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.UserAgent.ParseAdd($"evribex-cli/{Services.SystemUpdateService.CurrentVersion}");
        if (!string.IsNullOrWhiteSpace(opts.ApiKey))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", opts.ApiKey.Trim());
        }
        else if (!string.IsNullOrWhiteSpace(opts.User))
        {
            // A missing password becomes empty; for example "admin:pw" is sent as "Basic
            // YWRtaW46cHc=".
            var combined = $"{opts.User}:{opts.Password ?? string.Empty}";
            var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(combined));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", b64);
        }
        return req;
    }

    /// <summary>
    /// Returns the response whatever its status code, since HttpClient does not throw on error
    /// statuses; callers decide whether to call WriteHttpErrorAsync.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage req, CliParsedOptions opts, TextWriter stderr, CancellationToken ct)
    {
        if (opts.Debug) await stderr.WriteLineAsync($"[debug] -> {req.Method} {req.RequestUri}");
        var resp = await client.SendAsync(req, ct);
        if (opts.Debug) await stderr.WriteLineAsync($"[debug] <- HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
        return resp;
    }

    private static async Task WriteHttpErrorAsync(HttpResponseMessage resp, TextWriter stderr, CancellationToken ct)
    {
        var raw = await resp.Content.ReadAsStringAsync(ct);
        var code = (int)resp.StatusCode;
        // A JSON object body takes priority over the 401/403 hints below, so any server-supplied
        // message is shown first.
        try
        {
            if (JsonNode.Parse(raw) is JsonObject o)
            {
                // Prefers "message", then "error", then the raw body. A non-string property makes
                // GetValue throw, which drops through to the status-based messages.
                var msg = o["message"]?.GetValue<string>() ?? o["error"]?.GetValue<string>() ?? raw;
                await stderr.WriteLineAsync($"Error (HTTP {code}): {msg}");
                return;
            }
        }
        catch { /* fall through */ }
        if (code == 401)
        {
            await stderr.WriteLineAsync(
                "Error (HTTP 401): Unauthorized. Provide --api-key ($EVRIBEX_TOKEN) or --user/--password. " +
                "Note: accounts with 2FA enabled require a scoped API key.");
            return;
        }
        if (code == 403)
        {
            await stderr.WriteLineAsync("Error (HTTP 403): Forbidden. Your API key or account role lacks privileges for this operation.");
            return;
        }
        // An empty body falls back to the HTTP reason phrase.
        await stderr.WriteLineAsync($"Error (HTTP {code}): {(string.IsNullOrWhiteSpace(raw) ? resp.ReasonPhrase : raw)}");
    }

    private static string NormalizeBaseUrl(string url)
    {
        var u = (url ?? "http://localhost").Trim().TrimEnd('/');
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            u = "https://" + u;
        return u;
    }

    /// <summary>
    /// Picks a per-user cache root for the platform and appends a subdirectory derived from the
    /// server URL, so each server gets its own cache. The directory is not created here. readEnv is
    /// consulted only on the Linux-style branch and defaults to the process environment.
    /// </summary>
    public static string ResolveSchemaCacheDirectory(string normalizedBaseUrl, string? cacheRootOverride = null, Func<string, string?>? readEnv = null)
    {
        string root;
        if (!string.IsNullOrWhiteSpace(cacheRootOverride))
        {
            root = cacheRootOverride!;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to the temp directory when LocalApplicationData resolves to blank.
            if (string.IsNullOrWhiteSpace(local)) local = Path.GetTempPath();
            root = Path.Combine(local, "evribex-cli");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            root = Path.Combine(home, "Library", "Caches", "evribex-cli");
        }
        else
        {
            var env = readEnv ?? Environment.GetEnvironmentVariable;
            var xdg = env("XDG_CACHE_HOME");
            if (!string.IsNullOrWhiteSpace(xdg))
            {
                root = Path.Combine(xdg!, "evribex-cli");
            }
            else
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                root = Path.Combine(home, ".cache", "evribex-cli");
            }
        }

        // Lowercasing before hashing sends URLs that differ only in case to the same directory.
        // Callers should pass the output of NormalizeBaseUrl so that trailing slashes or a missing
        // scheme do not produce separate caches.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedBaseUrl.ToLowerInvariant()));
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest, as
        // the directory name.
        var shard = Convert.ToHexStringLower(digest)[..16];
        return Path.Combine(root, shard);
    }

    /// <summary>
    /// Known types use fixed column lists; any other type falls back to the first six keys of the
    /// sample object in its own order, or none for an empty sample.
    /// </summary>
    private static string[] SelectDefaultColumns(string type, JsonObject sample)
    {
        var t = Endpoints.CliManagementEndpoints.CanonicalType(type, out _);
        return t switch
        {
            "Tenant" => ["slug", "name", "isActive", "quotaGb", "defaultLockMode"],
            "Domain" => ["name", "isActive", "dkimSigningMode", "dkimRsaSelector", "dkimEd25519Selector", "retentionLockMode"],
            "Account" => ["@type", "email", "displayName", "role", "isActive", "quotaMb", "twoFactorEnabled"],
            "Alias" => ["address", "target", "isMasked", "isEnabled", "description"],
            "ApiKey" => ["id", "label", "role", "allowedCidrs", "expiresAtUtc", "isActive"],
            "Route" => ["domain", "targetHost", "targetPort", "tlsMode", "enabled", "description"],
            _ => [.. sample.Take(6).Select(kv => kv.Key)]
        };
    }

    /// <summary>
    /// Returns source itself, not a copy, when no fields are given. Otherwise the result follows
    /// the order of fields, matches names case-insensitively and keeps the source's key casing.
    /// Unknown names are skipped.
    /// </summary>
    private static JsonObject ProjectFields(JsonObject source, string[] fields)
    {
        if (fields is null || fields.Length == 0) return source;
        var o = new JsonObject();
        foreach (var f in fields)
        {
            var kv = source.FirstOrDefault(k => k.Key.Equals(f, StringComparison.OrdinalIgnoreCase));
            // Values are deep-cloned because a System.Text.Json node can belong to only one parent
            // object.
            if (kv.Key is not null) o[kv.Key] = kv.Value?.DeepClone();
        }
        return o;
    }

    /// <summary>
    /// Returns the first match in enumeration order. It returns null both when the key is absent
    /// and when its value is JSON null.
    /// </summary>
    private static JsonNode? FindPropertyInsensitive(JsonObject obj, string key)
    {
        foreach (var kv in obj)
        {
            if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        }
        return null;
    }

    /// <summary>
    /// Renders a node as one table cell: null, JSON null and empty arrays show "-". Arrays are
    /// joined recursively, so [1,"x",null] shows "1, x, -". Nested objects become compact JSON and
    /// strings appear without quotes.
    /// </summary>
    private static string FormatCellValue(JsonNode? node)
    {
        if (node is null) return "-";
        if (node is JsonArray arr)
        {
            if (arr.Count == 0) return "-";
            return string.Join(", ", arr.Select(x => FormatCellValue(x)));
        }
        if (node is JsonObject o) return o.ToJsonString(CompactJson);
        if (node is JsonValue v)
        {
            return v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>()!,
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "-",
                _ => v.ToJsonString(CompactJson)
            };
        }
        return node.ToString();
    }

    private static async Task WriteJsonObjectCardAsync(TextWriter stdout, string title, JsonObject obj, bool useColor)
    {
        await stdout.WriteLineAsync(Colorize(title, "1;36", useColor));
        // Keys are padded to the longest key so the colons line up. The default of 8 only applies
        // to an empty object, which prints no rows anyway.
        var maxKey = obj.Select(kv => kv.Key.Length).DefaultIfEmpty(8).Max();
        foreach (var kv in obj)
        {
            var key = kv.Key.PadRight(maxKey);
            var val = FormatCellValue(kv.Value);
            // The apiKey value is drawn in bold yellow.
            if (string.Equals(kv.Key, "apiKey", StringComparison.OrdinalIgnoreCase))
                val = Colorize(val, "1;33", useColor); // Bold yellow
            
            await stdout.WriteLineAsync($"  {Colorize(key, "1", useColor)} : {val}");
        }
    }

    /// <summary>
    /// Column widths are the longest of the header and every cell. Headers ["id","name"] with one
    /// row ["7","inbox"] give widths [2,5], printed as "id  name", "--  -----" and "7   inbox".
    /// Cells beyond the header count are ignored and short rows are filled with blanks.
    /// </summary>
    private static void WriteAlignedTable(TextWriter writer, string[] headers, List<string[]> rows, bool useColor)
    {
        var cols = headers.Length;
        var widths = new int[cols];
        for (var c = 0; c < cols; c++) widths[c] = headers[c].Length;
        foreach (var r in rows)
        {
            for (var c = 0; c < cols && c < r.Length; c++)
                if (r[c].Length > widths[c]) widths[c] = r[c].Length;
        }

        var sb = new StringBuilder();
        var underline = new StringBuilder();
        for (var c = 0; c < cols; c++)
        {
            if (c > 0)
            {
                sb.Append("  ");
                underline.Append("  ");
            }
            sb.Append(headers[c].PadRight(widths[c]));
            underline.Append(new string('-', widths[c]));
        }
        // Trimming happens before coloring so the escape codes do not keep trailing padding.
        writer.WriteLine(Colorize(sb.ToString().TrimEnd(), "1", useColor)); // Bold headers

        writer.WriteLine(underline.ToString().TrimEnd());

        foreach (var r in rows)
        {
            var line = new StringBuilder();
            for (var c = 0; c < cols; c++)
            {
                if (c > 0) line.Append("  ");
                var cell = c < r.Length ? r[c] : string.Empty;
                // The last column is not padded, so rows carry no trailing spaces.
                line.Append(c == cols - 1 ? cell : cell.PadRight(widths[c]));
            }
            writer.WriteLine(line.ToString());
        }
    }

    /// <summary>
    /// Wraps text in an ANSI SGR sequence such as "1;36" and resets all attributes with code 0
    /// afterwards.
    /// </summary>
    private static string Colorize(string text, string ansiCode, bool enabled)
    {
        if (!enabled) return text;
        return $"\x1b[{ansiCode}m{text}\x1b[0m";
    }

    /// <summary>
    /// For longer strings the result is exactly maxLen characters, ending in "...": "abcdefgh" with
    /// maxLen 6 gives "abc...". maxLen must be at least 3.
    /// </summary>
    private static string TruncateValue(string s, int maxLen)
        => s.Length > maxLen ? s[..(maxLen - 3)] + "..." : s;

    /// <summary>
    /// Turns empty or whitespace-only environment values into null, so they do not override the
    /// defaults chained with ??, and trims the rest.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
