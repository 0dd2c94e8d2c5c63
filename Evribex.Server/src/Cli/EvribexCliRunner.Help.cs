/*
 * Holds the help output and two small console helpers for the CLI runner, as one part of a static
 * partial class. IsTruthyEnv turns an environment value into an on/off flag, and
 * ReadHiddenConsolePassword reads a password from the keyboard without showing it. WriteHelp
 * always prints a title line first. It then either prints the usage block for one named subcommand
 * and returns, or falls through to the general usage listing. The deploy and setup blocks are
 * handed to separate writers. All text goes to the TextWriter the caller passes in, so output can
 * be sent to a console or captured in tests.
 */
using System.Text;
using Evribex.Server.Services;


namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// Treats an environment value as true only when the whole string is "1", "true" or "yes",
    /// compared case-insensitively. Null, empty or whitespace values are false, and so are "0",
    /// "on" or "no". The value is not trimmed, so "TRUE" gives true but " yes" with a leading space
    /// gives false.
    /// </summary>
    private static bool IsTruthyEnv(string? s)
    {
        // The whitespace check runs first and short-circuits, so the Equals calls never see a null
        // string. After that, each of the three comparisons must match the entire value exactly,
        // apart from letter case.
        return !string.IsNullOrWhiteSpace(s) && (s.Equals("1", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds a password from single key presses until Enter is pressed, and returns it without
    /// echoing anything. It writes no newline after Enter, so the caller must end the prompt line.
    /// If Enter is pressed at once, the result is an empty string. Console.ReadKey throws
    /// InvalidOperationException when standard input is redirected, so this only works at an
    /// interactive console.
    /// </summary>
    private static string ReadHiddenConsolePassword()
    {
        // The StringBuilder works as an editable buffer, so Backspace can shorten it in place by
        // lowering Length.
        var sb = new StringBuilder();
        // The loop has no other way out than the Enter branch below. Every other key either edits
        // the buffer or is dropped.
        while (true)
        {
            // With intercept set to true, the pressed key is not displayed, so the typed
            // characters never appear on screen.
            var key = Console.ReadKey(intercept: true);
            // The Enter key ends input and is not itself stored in the password.
            if (key.Key == ConsoleKey.Enter) break;
            // Backspace removes the last character in the buffer. For example, typing a, b,
            // Backspace, c gives "ac".
            if (key.Key == ConsoleKey.Backspace)
            {
                // The length check keeps Backspace on an empty buffer from doing anything. Without
                // it, Length would become -1, and StringBuilder rejects that with
                // ArgumentOutOfRangeException.
                if (sb.Length > 0) sb.Length--;
            }
            else if (!char.IsControl(key.KeyChar))
            {
                // Only non-control characters are kept. Tab, Escape and keys with no character,
                // such as the arrow keys, report a control KeyChar like '\0' and are dropped.
                sb.Append(key.KeyChar);
            }
        }
        // The buffer holds exactly the characters that survived Backspace edits, in the order they
        // were typed.
        return sb.ToString();
    }

    /// <summary>
    /// Prints help for one subcommand, or the general overview. The subcommand name is trimmed and
    /// lowercased before matching, so " Config " selects the config block. A name that matches no
    /// case is not treated as an error: control leaves the switch and the general listing is
    /// printed instead. The useColor flag only affects the title line.
    /// </summary>
    private static void WriteHelp(TextWriter stdout, string? subcommand, bool useColor)
    {
        // The title is the only line passed through Colorize with useColor. Every other line in
        // this method and in WriteDeployHelp is written as plain text. The version comes from
        // SystemUpdateService.CurrentVersion, so help and update checks report the same number.
        stdout.WriteLine(Colorize("evribex-cli " + Services.SystemUpdateService.CurrentVersion + " - Schema-Driven Management & Infrastructure-as-Code CLI", "1;36", useColor));
        stdout.WriteLine();
        // A null, empty or whitespace-only subcommand skips the switch entirely and goes straight
        // to the general listing.
        if (!string.IsNullOrWhiteSpace(subcommand))
        {
            // ToLowerInvariant makes matching independent of the current culture's casing rules.
            // Without it, a culture-specific lowercase mapping could keep an uppercase name from
            // matching its case label.
            switch (subcommand.Trim().ToLowerInvariant())
            {
                // Each matched case prints its block and returns, so the general listing is never
                // printed after a subcommand's own help.
                case "describe":
                    stdout.WriteLine("USAGE: evribex-cli describe [Type] [--json]");
                    stdout.WriteLine("Inspect all server schema types or the fields/variants of a specific type.");
                    stdout.WriteLine("Schema responses are cached locally via X-Evribex-Schema-Version for instant/offline inspection.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli describe");
                    stdout.WriteLine("  evribex-cli describe Domain");
                    stdout.WriteLine("  evribex-cli describe TransactionalSend");
                    stdout.WriteLine("  evribex-cli describe ReputationShield --json");
                    return;
                // The get block notes that singleton types need no id, and the third and fourth
                // examples show such calls.
                case "get":
                    stdout.WriteLine("USAGE: evribex-cli get <Type> [IdOrName] [--json]");
                    stdout.WriteLine("Retrieve a single object (by name, email, slug, or GUID) or singleton policy ('singleton' default).");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli get Domain firma.de");
                    stdout.WriteLine("  evribex-cli get Account info@firma.de --json");
                    stdout.WriteLine("  evribex-cli get TransactionalSend");
                    stdout.WriteLine("  evribex-cli get ReputationShield");
                    return;
                // Two labels share one block, so "help list" and "help query" print the same text.
                // That text names "list" as the alias.
                case "query":
                case "list":
                    stdout.WriteLine("USAGE: evribex-cli query <Type> [--filter k=v,...] [--fields a,b,c] [--limit N] [--json]");
                    stdout.WriteLine("Search collections with aligned human tables or newline-delimited JSON (NDJSON) for jq.");
                    stdout.WriteLine("Aliases: list");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli query Account --filter role=ServerAdmin,isActive=true");
                    stdout.WriteLine("  evribex-cli query Account --fields email,quotaMb,usedBytes --limit 50");
                    stdout.WriteLine("  evribex-cli query Account --json | jq -r 'select(.twoFactorEnabled==false) | .email'");
                    stdout.WriteLine("  evribex-cli query Route");
                    return;
                // The create usage accepts a Type/Variant form, shown with Account/User and
                // Account/List. It lists three ways to supply the fields: --set pairs, inline or
                // file JSON with --data, or --body-file.
                case "create":
                    stdout.WriteLine("USAGE: evribex-cli create <Type[/Variant]> [--set k=v ...] [--data '{...}'|@file.json|-] [--body-file path|-]");
                    stdout.WriteLine("Create a new collection item (Tenant, Domain, Account/User, Account/List, Alias, ApiKey, Route).");
                    stdout.WriteLine("Options: --set / --field / -f key=value, --data JSON|@file.json|-, --body-file file.json|-");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli create Domain --set name=firma.de --set dkimSigningMode=Dual --set retentionDays=3650");
                    stdout.WriteLine("  evribex-cli create Account/User --set email=info@firma.de --set password='...' --set quotaMb=10240");
                    stdout.WriteLine("  evribex-cli create Account/List --set email=team@firma.de --set members=a@firma.de,b@firma.de");
                    stdout.WriteLine("  evribex-cli create ApiKey --set label='Shop Mailer' --set role=User --set senderAddress=noreply@firma.de --set defaultCategory=transactional --set allowedCidrs=10.0.0.0/8");
                    stdout.WriteLine("  evribex-cli create Route --set domain=shared-mx.example --set tlsMode=StartTlsIgnoreCert --set description='Shared-MX TLS override'");
                    return;
                // "patch" and "update" print the same block, whose usage line uses the name
                // update.
                case "patch":
                case "update":
                    stdout.WriteLine("USAGE: evribex-cli update <Type> [IdOrName] [--set k=v ...] [--data '{...}'|@file.json|-] [--body-file path|-]");
                    stdout.WriteLine("Patch fields on a collection object or singleton policy with 0 ms cluster hot-reload.");
                    stdout.WriteLine("Aliases: patch");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli update Account info@firma.de --set quotaMb=20480");
                    stdout.WriteLine("  evribex-cli update TransactionalSend --set preset=warming_28d");
                    stdout.WriteLine("  evribex-cli update ReputationShield --set preset=recommended");
                    stdout.WriteLine("  evribex-cli update SmtpQueue --set outboundTlsCertValidation=Opportunistic");
                    stdout.WriteLine("  evribex-cli update Route shared-mx.example --set tlsMode=StartTlsIgnoreCert");
                    return;
                // "delete" and "rm" share one block. The delete usage, unlike get and update,
                // shows IdOrName as required.
                case "delete":
                case "rm":
                    stdout.WriteLine("USAGE: evribex-cli delete <Type> <IdOrName> [--json]");
                    stdout.WriteLine("Deactivate a Domain/Account, remove an Alias/Route, or immediately revoke a scoped ApiKey.");
                    stdout.WriteLine("Aliases: rm");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli delete Alias alt@firma.de");
                    stdout.WriteLine("  evribex-cli delete Route shared-mx.example");
                    stdout.WriteLine("  evribex-cli delete ApiKey 0195f2a0-...");
                    return;
                // "snapshot" and "export" share this case, so the block prints two usages. It
                // shows the snapshot export of NDJSON state, then the separate "export verify"
                // check for evidence archives.
                case "snapshot":
                case "export":
                    stdout.WriteLine("USAGE: evribex-cli snapshot [Types...] [--types A,B] [--output plan.ndjson] [--include-secrets]");
                    stdout.WriteLine("Export idempotent NDJSON Infrastructure-as-Code state for GitOps versioning and disaster recovery.");
                    stdout.WriteLine("Aliases: export. Note: --include-secrets requires ServerAdmin privileges.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli snapshot --output prod-state.ndjson");
                    stdout.WriteLine("  evribex-cli snapshot Domain Account Alias Route --output mail-routing.ndjson");
                    stdout.WriteLine();
                    // The exit codes listed here for export verify mean: 0 for a valid archive, 1
                    // for an invalid or tampered one, and 2 for a usage error. This separates a
                    // failed check from bad arguments.
                    stdout.WriteLine("USAGE: evribex-cli export verify <evidence.zip> [--public-key <base64|file>] [--json]");
                    stdout.WriteLine("Offline check of an evidence export (admin: Sicherung & Wiederherstellung > Export): Ed25519 signature over");
                    stdout.WriteLine("manifest.json, SHA-256 and size of every message, SHA256SUMS.txt, no file missing or added. No server needed.");
                    stdout.WriteLine("--public-key pins the exporting server's key (shown in the admin and at /api/compliance/exports/public-key).");
                    stdout.WriteLine("Exit codes: 0 valid, 1 invalid or tampered, 2 usage error.");
                    stdout.WriteLine();
                    stdout.WriteLine("  evribex-cli export verify evribex-evidence-20261110.zip --public-key <public key from the admin page>");
                    return;
                // The apply block shows that the plan file may be "-" for standard input, and that
                // --file has the short form -f.
                case "apply":
                    stdout.WriteLine("USAGE: evribex-cli apply --file <plan.ndjson|-> [--dry-run] [--json]");
                    stdout.WriteLine("Validate (--dry-run) or idempotently apply an NDJSON Infrastructure-as-Code plan.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli apply --file prod-state.ndjson --dry-run");
                    stdout.WriteLine("  evribex-cli apply -f prod-state.ndjson");
                    stdout.WriteLine("  cat prod-state.ndjson | evribex-cli apply -f - --dry-run");
                    return;
                // Only the "pst" form of import is described. The text also covers how chunked
                // upload works, the default target folder, and how duplicates are skipped on a
                // re-import.
                case "import":
                    stdout.WriteLine("USAGE: evribex-cli import pst --account <user@domain> --file <path.pst> [--target \"Import/...\"] [--merge] [--server-path] [--no-wait] [--json]");
                    stdout.WriteLine("Import an Outlook PST (ANSI or Unicode) into a mailbox: mail with folders and flags, calendar, contacts, tasks and notes.");
                    stdout.WriteLine("The file is uploaded in resumable chunks; with --server-path the path names a file already on the server (server admins).");
                    stdout.WriteLine("Default target is the folder \"Import/<file name>\"; --merge maps into the existing folders (Inbox, Sent, ...).");
                    stdout.WriteLine("Mail already imported (Message-ID + date + size) is skipped on a re-import.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli import pst --account anna@firma.de --file ./anna.pst");
                    stdout.WriteLine("  evribex-cli import pst --account anna@firma.de --file D:\\Export\\anna.pst --server-path --merge");
                    return;
                // Unlike most blocks, the backup block has no EXAMPLES section. Instead, each
                // action is followed by its own options and a short description.
                case "backup":
                    stdout.WriteLine("USAGE: evribex-cli backup <run|list|verify> [options]   (data backup, Business; server administrators)");
                    stdout.WriteLine("  run [--target NAME|ID] [--full] [--scope server|domains:a.de,b.de|mailboxes:x@a.de] [--no-wait]");
                    stdout.WriteLine("                     Starts a backup (incremental unless --full) and waits for its result (exit 0 ok, 1 failed)");
                    stdout.WriteLine("  list [--target NAME|ID]   Versions on the target (newest first)");
                    stdout.WriteLine("  verify [VERSION] [--target NAME|ID] [--passphrase-env NAME] [--limit SAMPLE]");
                    stdout.WriteLine("                     Re-reads a sample of blobs and all table files; with the passphrase also decrypts them");
                    stdout.WriteLine("Without --target the only (or first) configured target is used. Format: docs/protect/backup-format.md.");
                    return;
                // This is the longest block. It covers the GitOps file commands, then the
                // configuration backup commands, the area names and the needed authentication. In
                // config plan, exit code 2 means "changes found", not a usage error as in the
                // general exit code list.
                case "config":
                    stdout.WriteLine("USAGE: evribex-cli config <export|validate|plan|apply|history|schema> [options]");
                    stdout.WriteLine("Configuration as a file (GitOps): YAML documents with apiVersion evribex/v1, kind, metadata.name and spec.");
                    stdout.WriteLine("Secrets are never exported; reference them as secretRef: {env: NAME} or secretRef: {file: path} (resolved by the CLI).");
                    stdout.WriteLine();
                    stdout.WriteLine("  export [--area a,b] [--split DIR] [-o FILE]   Deterministic export (one file, or one file per area with --split)");
                    stdout.WriteLine("  validate -f FILE|DIR|-                         Offline check of kinds and fields (no server needed)");
                    stdout.WriteLine("  plan -f FILE|DIR|- [--prune] [--area a,b]      Show create/update/delete; exit 0 = no changes, 2 = changes, 1 = error");
                    stdout.WriteLine("  apply -f FILE|DIR|- [--prune] [--yes] [--force] [--dry-run]");
                    stdout.WriteLine("                                                 Validate everything, then apply in order with rollback on failure.");
                    stdout.WriteLine("                                                 Deletes only with --prune; --force allows deleting a domain with mailboxes");
                    stdout.WriteLine("                                                 or the last admin; --dry-run equals plan; non-interactive runs need --yes.");
                    stdout.WriteLine("  history [--limit N]                            Last applies from the configuration audit log");
                    stdout.WriteLine("  schema                                         Print the JSON Schema for editor validation");
                    stdout.WriteLine();
                    stdout.WriteLine("Configuration backup (one .zip: YAML, state files, encrypted secrets):");
                    stdout.WriteLine("  backup [--label L] [--passphrase-env NAME] [-o FILE.zip]");
                    stdout.WriteLine("                                                 Create a backup (optionally with its own passphrase) and download it");
                    stdout.WriteLine("  list                                           Stored versions (manual, before updates, after changes)");
                    stdout.WriteLine("  diff FROM [TO|current]                         What changed between two versions, per section");
                    stdout.WriteLine("  restore ID [--sections a,b] [--domain D] [--prune] [--dry-run] [--yes]");
                    stdout.WriteLine("                                                 Preview, then restore whole or partly (dkim, passwords, sieve,");
                    stdout.WriteLine("                                                 config:<area>, tls-certificates, api-keys, server-files, licence)");
                    stdout.WriteLine("  import -f FILE.zip                             Upload a backup made elsewhere");
                    // The same environment-variable rule for the passphrase is repeated in the
                    // restore and deploy texts. If the variable's name changes, all three texts
                    // need updating.
                    stdout.WriteLine("  The passphrase or recovery key is read from EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME).");
                    stdout.WriteLine();
                    stdout.WriteLine("Areas: tenants, domains, accounts, directory, sharing, transport, security, tls, identity, integrations, operations, services.");
                    stdout.WriteLine("Authentication: an integration key with config.read / config.write (tenant mode; a tenant admin's key covers that tenant only) or an administrator.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli config export > evribex.yaml");
                    stdout.WriteLine("  evribex-cli config export --split config/");
                    stdout.WriteLine("  evribex-cli config plan -f evribex.yaml");
                    stdout.WriteLine("  evribex-cli config apply -f config/ --prune --yes");
                    stdout.WriteLine("  evribex-cli config restore 20261110T120000Z-a1b2c3 --sections dkim --dry-run");
                    return;
                // The restore block lists six actions. preview and start share one option line,
                // because they take the same options and differ only in whether the job runs.
                case "restore":
                    stdout.WriteLine("USAGE: evribex-cli restore <points|browse|preview|start|jobs|status> --account <user@domain> [options]");
                    stdout.WriteLine("Restore into the mailbox (admin: Sicherung & Wiederherstellung > Wiederherstellen): single items, folders or the");
                    stdout.WriteLine("whole mailbox from the GoBD archive, the recoverable items or a data backup, as of a point in time. Items already");
                    stdout.WriteLine("in the target (SHA-256, Message-ID, UID) are skipped; the archive is never changed (a restore is a copy).");
                    stdout.WriteLine();
                    stdout.WriteLine("  points --account A [--source S]                Points in time of a source (archive, recoverable, backup)");
                    stdout.WriteLine("  browse --account A [--source S] [--folder F] [--as-of T|--point P] [--filter TEXT] [--limit N]");
                    stdout.WriteLine("  preview / start --account A [--source S] [--folder F] [--as-of T|--point P] [--items id,id]");
                    stdout.WriteLine("        [--target original|restored|account] [--target-account B] [--label \"Folder name\"] [--no-wait]");
                    stdout.WriteLine("                                                 preview shows what would be restored; start runs the job");
                    stdout.WriteLine("  jobs                                           Restore jobs with status");
                    stdout.WriteLine("  status ID                                      One job");
                    stdout.WriteLine("Default source is archive, default target \"restored\" (folder \"Wiederhergestellt <Datum>\"). Business licence.");
                    stdout.WriteLine("Source backup: the passphrase or recovery key is read from EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME).");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli restore browse --account anna@firma.de --as-of 2026-11-01");
                    stdout.WriteLine("  evribex-cli restore start --account anna@firma.de --folder INBOX --as-of 2026-11-01");
                    stdout.WriteLine("  evribex-cli restore start --account alt@firma.de --target account --target-account nachfolger@firma.de");
                    return;
                // The setup case delegates to WriteSetupHelp and returns, so the general listing
                // is not printed after it.
                case "setup":
                    WriteSetupHelp(stdout);
                    return;
                // The deploy case delegates to WriteDeployHelp below, which prints its usage under
                // the title already written above.
                case "deploy":
                    WriteDeployHelp(stdout);
                    return;
                // The dns block shows two modes: --live checks the records, and --bind with
                // --output writes a zone file.
                case "dns":
                    stdout.WriteLine("USAGE: evribex-cli dns <Domain> [--live] [--bind] [--output zone.db] [--json]");
                    stdout.WriteLine("Inspect MX, SPF, Dual-DKIM, DMARC, MTA-STS, DANE & BIMI records or export an RFC 1035 BIND zone.");
                    stdout.WriteLine();
                    stdout.WriteLine("EXAMPLES:");
                    stdout.WriteLine("  evribex-cli dns firma.de --live");
                    stdout.WriteLine("  evribex-cli dns firma.de --bind --output firma.de.zone");
                    return;
            }
        }

        // This point is reached when no subcommand was given or the name matched no case. In both
        // cases the full overview is printed below the title.
        stdout.WriteLine("USAGE:");
        stdout.WriteLine("  evribex-cli [GLOBAL OPTIONS] <SUBCOMMAND> [ARGS]");
        stdout.WriteLine("  Evribex.Server cli [GLOBAL OPTIONS] <SUBCOMMAND> [ARGS]");
        stdout.WriteLine();
        // The names listed here are the ones the switch above recognizes. A subcommand added to
        // the switch should also get a line in this list, or users will not find it.
        stdout.WriteLine("SUBCOMMANDS (run 'evribex-cli help <subcommand>' for details):");
        // Aliases such as list, patch, rm and export appear only in parentheses here. Each also
        // has its own case label above, so "help rm" still prints the delete block.
        stdout.WriteLine("  describe [Type]                  Inspect server schema types & fields (cached locally)");
        stdout.WriteLine("  get <Type> [IdOrName]            Retrieve a single object or singleton configuration");
        stdout.WriteLine("  query <Type> [--filter k=v]      Search & project collections (alias: list; NDJSON with --json)");
        stdout.WriteLine("  create <Type[/Variant]>          Create Tenant, Domain, Account/User, Account/List, Alias, ApiKey, Route");
        stdout.WriteLine("  update <Type> [IdOrName]         Patch fields on an object or singleton (alias: patch; 0 ms hot-reload)");
        stdout.WriteLine("  delete <Type> <IdOrName>         Deactivate Domain/Account, remove Alias/Route, or revoke ApiKey (alias: rm)");
        stdout.WriteLine("  snapshot [Types...]              Export idempotent NDJSON Infrastructure-as-Code state (alias: export)");
        stdout.WriteLine("  export verify <zip>              Verify a signed evidence export offline (signature, hashes, SHA256SUMS)");
        stdout.WriteLine("  apply --file <plan.ndjson>       Apply an NDJSON plan idempotently (supports --dry-run & stdin '-')");
        stdout.WriteLine("  dns <Domain> [--bind] [--live]   Live-check DNS records or export an RFC 1035 BIND zone file");
        stdout.WriteLine("  import pst --account --file      Import an Outlook PST into a mailbox (resumable upload, background job)");
        stdout.WriteLine("  config <export|plan|apply|...>   Configuration as a YAML file (GitOps): export, plan with diff, apply with --prune");
        stdout.WriteLine("  restore <browse|start|...>       Restore mail and groupware items into a mailbox from archive or backup");
        stdout.WriteLine("  setup restore --config <zip>     Fresh installation: restore a configuration backup (bare-metal recovery)");
        stdout.WriteLine("  deploy --restore <source>        Rebuild the server from a backup (pipeline restore with mapping and checks)");
        stdout.WriteLine();
        // The types are split into collections, which are addressed by id or name, and singletons,
        // which get and update address without one.
        stdout.WriteLine("SCHEMA TYPES:");
        stdout.WriteLine("  Collections: Tenant, Domain, Account (User | List), Alias, ApiKey, Route");
        stdout.WriteLine("  Singletons:  TransactionalSend, ReputationShield, SpamGuard, SmtpQueue, TransportRules, Server");
        stdout.WriteLine();
        // Each option is listed with its environment-variable fallback where one exists. The
        // password line says a hidden prompt is used when the password is omitted, which is the
        // job of ReadHiddenConsolePassword.
        stdout.WriteLine("GLOBAL OPTIONS & ENVIRONMENT VARIABLES:");
        stdout.WriteLine("  --url <URL>                      Server base URL (env: EVRIBEX_URL, default: http://localhost)");
        stdout.WriteLine("  --api-key, --token <TOKEN>       Scoped Bearer API key smk_... (env: EVRIBEX_API_KEY or EVRIBEX_TOKEN)");
        stdout.WriteLine("  --user, -u <EMAIL>               HTTP Basic username (env: EVRIBEX_USER)");
        stdout.WriteLine("  --password, -p <PASSWORD>        HTTP Basic password (env: EVRIBEX_PASSWORD; prompts hidden if omitted)");
        stdout.WriteLine("  --json                           Machine output (single-line JSON on get, NDJSON stream on query/apply)");
        stdout.WriteLine("  --insecure, -k                   Allow self-signed TLS certificates in lab/staging setups");
        stdout.WriteLine("  --no-color                       Disable ANSI colors (env: NO_COLOR)");
        // The --debug line names EVRIBEX_DEBUG=1 as the environment form. A flag value like this
        // can be tested with IsTruthyEnv, which also accepts "true" and "yes".
        stdout.WriteLine("  --debug                          Print HTTP trace & schema cache diagnostics (env: EVRIBEX_DEBUG=1)");
        stdout.WriteLine("  --version, -V                    Print CLI version");
        stdout.WriteLine("  --help, -h                       Print general or subcommand help");
        stdout.WriteLine();
        // These are the general exit codes. Some subcommands document their own, such as export
        // verify, config plan and deploy --dry-run.
        stdout.WriteLine("EXIT CODES:  0 = Success · 1 = HTTP / Auth / Server Error · 2 = Invalid CLI Arguments / Validation");
        stdout.WriteLine();
        // The examples start by setting the URL and API key through the environment, so the
        // commands after them need no --url or --api-key options.
        stdout.WriteLine("EXAMPLES:");
        stdout.WriteLine("  export EVRIBEX_URL=https://mail.firma.de");
        stdout.WriteLine("  export EVRIBEX_API_KEY=smk_0195f2a0..._secret");
        stdout.WriteLine("  evribex-cli describe TransactionalSend");
        stdout.WriteLine("  evribex-cli create Domain --set name=firma.de --set dkimSigningMode=Dual");
        stdout.WriteLine("  evribex-cli create Account/User --set email=info@firma.de --set password='...' --set quotaMb=10240");
        stdout.WriteLine("  evribex-cli create Route --set domain=shared-mx.example --set tlsMode=StartTlsIgnoreCert");
        stdout.WriteLine("  evribex-cli query Account --filter domain=firma.de --json | jq -r '.email'");
        stdout.WriteLine("  evribex-cli dns firma.de --live");
        stdout.WriteLine("  evribex-cli snapshot Domain Account Alias Route --output prod-plan.ndjson");
        stdout.WriteLine("  evribex-cli apply --file prod-plan.ndjson --dry-run");
    }

    /// <summary>
    /// Prints the deploy usage without its own title, relying on WriteHelp having printed one
    /// first. It covers the restore sources, the options for a one-time restore, and a separate
    /// live-sync section with its own options. It ends with examples that combine the two.
    /// </summary>
    private static void WriteDeployHelp(TextWriter stdout)
    {
        // The --scope forms here are config, domain:, mailbox: and all. These differ from the
        // server|domains:|mailboxes: forms in the backup run usage.
        stdout.WriteLine("USAGE: evribex-cli deploy --restore <source> [--scope config|domain:<d>|mailbox:<m>|all] [--map mapping.yaml] [--dry-run] [--yes]");
        stdout.WriteLine("Rebuild a server from a backup in one step (disaster recovery, move to another provider): configuration (C2 package),");
        stdout.WriteLine("environment mapping (host names, IPs, paths, certificates), data, then checks. Idempotent and resumable: run the same");
        stdout.WriteLine("command again after an interruption and it continues; blobs already present (same SHA-256) are skipped.");
        stdout.WriteLine();
        // Each source type has its own rule. A server path needs --server-path. An https source
        // gets its bearer secret from server-side environment variables, and that secret is sent
        // only to the named host. SMB/UNC paths are allowed only when they are a configured backup
        // target.
        stdout.WriteLine("Sources: ./backup.zip (uploaded), /path/on/server (--server-path; a .zip or a directory with config/*.zip and/or a data");
        stdout.WriteLine("         backup), config:<id>, s3://bucket/key.zip or s3://bucket/prefix/, https://host/package.zip (server reads");
        stdout.WriteLine("         the bearer secret from EVRIBEX_RESTORE_BEARER and sends it only to EVRIBEX_RESTORE_BEARER_HOST); SMB/UNC");
        stdout.WriteLine("         paths only when they are a configured backup target");
        stdout.WriteLine();
        // The options listed here apply to a one-time restore. The live-sync options follow in
        // their own section.
        stdout.WriteLine("  --scope S             config, domain:<name>, mailbox:<address> or all (default)");
        stdout.WriteLine("  --map FILE            Mapping file (kind RestoreMapping; schema: GET /api/v1/deploy/mapping-schema)");
        // For deploy --dry-run, exit code 1 means the plan has issues, not a server or
        // authentication error.
        stdout.WriteLine("  --dry-run             Show the plan only; exit 0 = plan without issues, 1 = issues");
        stdout.WriteLine("  --yes                 Restore without asking (needed in pipelines)");
        stdout.WriteLine("  --test-mail T         mailpit (127.0.0.1:52025), mailpit:host:port or a local mailbox; never an external address");
        stdout.WriteLine("  --hash-sample N       Stored blobs re-hashed after the restore (default 20)");
        stdout.WriteLine("  --dns-instructions    Print the DNS/MX records to switch (DNS is never changed automatically)");
        stdout.WriteLine("  --with-credentials    Also restore passwords and 2FA secrets, API keys and the licence (full disaster recovery)");
        stdout.WriteLine("  --data LOCATION       Data backup location on the server when the source holds none (directory, s3://bucket/prefix)");
        stdout.WriteLine("  --restart             Forget the progress of an earlier run and start over");
        // The --force description spans two lines. It covers both skipping the environment issues
        // found by the plan and replacing the database of a server in use, with a safety snapshot
        // taken first.
        stdout.WriteLine("  --force               Restore despite environment issues reported by the plan, and replace the database of a server");
        stdout.WriteLine("                        in use (a safety snapshot goes to data-backup/pre-restore first)");
        stdout.WriteLine("  --allow-unsigned      Accept a data backup version without catalog signature (the plan shows the signing key id)");
        stdout.WriteLine("  The passphrase or recovery key is read from EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME).");
        stdout.WriteLine("  Authentication: an integration key with the scope deploy.restore (tenant mode, created by a server administrator).");
        stdout.WriteLine();
        // Live sync runs after a full restore and applies only the changes since the last backup
        // version it applied. --since sets the starting version if the default is not wanted.
        stdout.WriteLine("LIVE SYNC (provider change, Business): after the full restore the new server follows the old one's data backup");
        stdout.WriteLine("until the cut-over; each run applies only what changed since the last applied backup version.");
        stdout.WriteLine("  --live-sync           One delta run (with --dry-run: show the delta only)");
        stdout.WriteLine("  --interval T          Repeat every T (30s, 5m, 1h; default 5m with --until-cutover)");
        stdout.WriteLine("  --until-cutover       Repeat until the cut-over has finished");
        stdout.WriteLine("  --full-diff           Compare every row by hash, also where a change timestamp column exists");
        stdout.WriteLine("  --since V             Version the first run starts from (default: the version of the full restore)");
        stdout.WriteLine("  --cutover             Request the cut-over: prints how to freeze the old server");
        stdout.WriteLine("  --source-frozen       With --cutover: the old server is frozen; wait for its final backup and apply it");
        // --allow-unsigned appears again here because it also applies to --live-sync and --cutover
        // runs, not only to the full restore listed above.
        stdout.WriteLine("  --allow-unsigned      Also with --live-sync/--cutover: accept backup versions without catalog signature (refused by");
        stdout.WriteLine("                        default; the result shows the signing key id of a signed version)");
        stdout.WriteLine();
        // The examples go in the order of a provider move: a dry run of the config, a full
        // restore, a domain-scoped restore from a server path, repeated live sync, and finally the
        // cut-over with a frozen source.
        stdout.WriteLine("EXAMPLES:");
        stdout.WriteLine("  evribex-cli deploy --restore ./evribex-config.zip --scope config --map mapping.yaml --dry-run");
        stdout.WriteLine("  evribex-cli deploy --restore s3://dr-bucket/evribex/ --map mapping.yaml --test-mail mailpit --yes");
        stdout.WriteLine("  evribex-cli deploy --restore /mnt/backup/evribex --server-path --scope domain:firma.de --yes");
        stdout.WriteLine("  evribex-cli deploy --restore s3://dr-bucket/evribex/ --live-sync --interval 5m --until-cutover");
        stdout.WriteLine("  evribex-cli deploy --restore s3://dr-bucket/evribex/ --cutover --source-frozen");
    }
}
