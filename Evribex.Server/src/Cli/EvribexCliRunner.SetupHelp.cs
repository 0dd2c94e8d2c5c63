/*
 * Holds shared static pieces of the CLI runner: a compact camel-case JSON serializer setting, two
 * case-insensitive sets of field names, three fixed durations, the help text for the setup restore
 * command, and an options class whose properties hold a command's settings. The help writer prints
 * fixed text to whatever writer it gets, so it keeps no state and needs no call order. The options
 * class starts with defaults (a local URL, colour on) and empty lists, and values set later
 * overwrite or append to them.
 */
using System.Collections.Frozen;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Cli;

public static partial class EvribexCliRunner
{
    /// <summary>
    /// Camel-case naming and no indentation, so a property named AllowedCidrs is written as
    /// allowedCidrs and the JSON comes out on one line.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    /// <summary>
    /// Lookups ignore case, so "AllowedCIDRs" and "ALLOWEDCIDRS" both match the entry
    /// "allowedCidrs".
    /// </summary>
    private static readonly HashSet<string> KnownArrayFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "members", "allowedCidrs", "dnsblZones", "allowedSendersOrDomains", "blockedSendersOrDomains",
        "strictThrottleDomains",
    };

    /// <summary>
    /// Also compared case-insensitively; as written, no name appears both here and in
    /// KnownArrayFields, so a field name can match at most one of the two sets.
    /// </summary>
    private static readonly HashSet<string> AlwaysStringFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwordPhc", "name", "slug", "email", "displayName", "label", "address", "target",
        "description", "senderAddress", "postmasterAddress", "dkimRsaSelector", "dkimEd25519Selector",
        "serverHostName", "subjectTagPrefix", "domain", "targetHost", "username",
    };

    /// <summary>
    /// Fixed durations of five minutes, one minute and two hours, built once per process because
    /// they are static readonly.
    /// </summary>
    private static readonly TimeSpan DefaultLiveSyncInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DefaultCutoverPoll = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Two hours is 120 times the one-minute DefaultCutoverPoll value.
    /// </summary>
    private static readonly TimeSpan CutoverWaitLimit = TimeSpan.FromHours(2);

    /// <summary>
    /// Writes only fixed text, line by line, to the given writer, and reads no option or server
    /// state. The bare WriteLine calls put blank lines between the usage block, the headless
    /// first-start note and the examples. The text names the environment variables
    /// EVRIBEX_SETUP_TOKEN, EVRIBEX_BACKUP_PASSPHRASE and the EVRIBEX_RESTORE_* family, so changing
    /// those names elsewhere means changing this text too.
    /// </summary>
    private static void WriteSetupHelp(TextWriter stdout)
    {
        stdout.WriteLine("USAGE: evribex-cli setup restore --config <backup.zip> [--data <location>] [--allow-unsigned] [--prune] [--dry-run] [--yes] [--no-restart]");
        stdout.WriteLine("Bare-metal recovery: a fresh installation (MSI, Docker, Linux) plus a configuration backup gives back the old server.");
        stdout.WriteLine("Only while the new server is uninitialized (nobody signed in yet). Set EVRIBEX_SETUP_TOKEN to the one-time setup");
        stdout.WriteLine("token from first-run/setup-token.txt in the data directory (needed also on the server itself unless Setup:TrustLoopback=true).");
        stdout.WriteLine();
        stdout.WriteLine("  --config FILE.zip      Configuration backup package (Admin > Sicherung & Wiederherstellung > Konfiguration, or config backup -o)");
        stdout.WriteLine("  --data LOCATION        Afterwards restore the data from this data backup location (directory, SMB share, S3 URL);");
        stdout.WriteLine("                         waits for it (blobs, database, state files, archive check). Without --config after a");
        stdout.WriteLine("                         configuration restore only the data step runs (again: present blobs are skipped)");
        stdout.WriteLine("                         SMB/UNC shares only when they are a configured backup target");
        stdout.WriteLine("  --allow-unsigned       Accept a data backup version without catalog signature (refused by default)");
        stdout.WriteLine("  --prune                Remove objects of the fresh installation that are not in the backup (e.g. the bootstrap domain)");
        stdout.WriteLine("  --dry-run              Only show what would be restored");
        stdout.WriteLine("  --no-restart           Do not restart the server afterwards (restored state files then wait for the next start)");
        stdout.WriteLine("  The passphrase or recovery key is read from EVRIBEX_BACKUP_PASSPHRASE (or --passphrase-env NAME).");
        stdout.WriteLine();
        stdout.WriteLine("Headless first start (Docker, Kubernetes, unattended MSI): set EVRIBEX_RESTORE_FROM=/path/backup.zip and");
        stdout.WriteLine("EVRIBEX_RESTORE_PASSPHRASE (optionally EVRIBEX_RESTORE_DATA_FROM, EVRIBEX_RESTORE_PRUNE=true); it is used on the very");
        stdout.WriteLine("first start of an empty installation only and ignored afterwards.");
        stdout.WriteLine();
        stdout.WriteLine("EXAMPLES:");
        stdout.WriteLine("  evribex-cli setup restore --config evribex-config-20261110T120000Z-a1b2c3.zip --dry-run");
        stdout.WriteLine("  EVRIBEX_BACKUP_PASSPHRASE=... evribex-cli setup restore --config backup.zip --yes");
    }

    /// <summary>
    /// Plain mutable holder: every property except the two lists has a public setter, and the class
    /// itself validates nothing, including combinations such as --prune without --config.
    /// </summary>
    private sealed class CliParsedOptions
    {
        /// <summary>
        /// Default server address when no URL is set; string properties left null mean the option
        /// was not given.
        /// </summary>
        public string Url { get; set; } = "http://localhost";
        public string? ApiKey { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public bool JsonOutput { get; set; }
        public bool InsecureTls { get; set; }
        public bool Debug { get; set; }
        /// <summary>
        /// Colour is the only flag that defaults to true; every other bool here starts false.
        /// </summary>
        public bool UseColor { get; set; } = true;
        public bool ShowHelp { get; set; }
        public bool ShowVersion { get; set; }
        public bool DryRun { get; set; }
        public bool IncludeSecrets { get; set; }
        public bool BindFormat { get; set; }
        public string? Filter { get; set; }
        public string? Fields { get; set; }
        public string? Types { get; set; }
        public string? OutputPath { get; set; }
        public string? FilePath { get; set; }
        public string? InlineJsonData { get; set; }
        public string? ConfigPackage { get; set; }
        public bool NoRestart { get; set; }

        /// <summary>Data restore from an unsigned backup version (--allow-unsigned); rejected by default.</summary>
        public bool AllowUnsigned { get; set; }

        public string? BodyFile { get; set; }
        public string? Account { get; set; }
        public string? Target { get; set; }
        public string? TargetAccount { get; set; }
        public bool Merge { get; set; }
        public bool ServerPath { get; set; }
        public bool NoWait { get; set; }
        /// <summary>
        /// Nullable numbers and durations keep "not given" (null) apart from an explicit zero, so a
        /// limit of 0 stays distinguishable from no limit.
        /// </summary>
        public int? Limit { get; set; }
        public bool Prune { get; set; }
        public bool Yes { get; set; }
        public bool Force { get; set; }
        public bool LiveDns { get; set; }
        public string? Areas { get; set; }
        public string? SplitDir { get; set; }
        public string? PublicKey { get; set; }
        public string? Label { get; set; }
        public string? PassphraseEnv { get; set; }
        public string? Sections { get; set; }
        public string? Domain { get; set; }
        public string? Source { get; set; }
        public string? Folder { get; set; }
        public string? AsOf { get; set; }
        public string? Point { get; set; }
        public string? Items { get; set; }
        public bool Full { get; set; }
        public string? Scope { get; set; }
        public string? RestoreSource { get; set; }
        public string? MapFile { get; set; }
        public string? TestMail { get; set; }
        public int? HashSample { get; set; }
        public bool DnsInstructions { get; set; }
        public bool Restart { get; set; }
        public bool WithCredentials { get; set; }
        public string? DataVersion { get; set; }
        public bool LiveSync { get; set; }
        public TimeSpan? Interval { get; set; }
        public bool UntilCutover { get; set; }
        public bool Cutover { get; set; }
        public bool SourceFrozen { get; set; }
        public bool FullDiff { get; set; }
        public string? Since { get; set; }
        /// <summary>
        /// Get-only lists that start empty and are never null; callers add to them instead of
        /// replacing them, and insertion order is kept.
        /// </summary>
        public List<string> FieldAssignments { get; } = [];
        public string? Subcommand { get; set; }
        /// <summary>
        /// Filled the same way as FieldAssignments: entries stay in the order they were added, and
        /// the list is empty when none were added.
        /// </summary>
        public List<string> Positionals { get; } = [];
    }
}
