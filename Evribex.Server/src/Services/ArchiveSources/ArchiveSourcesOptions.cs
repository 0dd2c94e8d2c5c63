using System.ComponentModel.DataAnnotations;

namespace Evribex.Server.Services.ArchiveSources;

/// <summary>
/// "Synchroniser des archives externes" — the connector scheduler's tunables
/// and the journal's ingress policy.  Bound from configuration section
/// <c>ArchiveSources</c>.
/// </summary>
public sealed class ArchiveSourcesOptions
{
    public const string SectionName = "ArchiveSources";

    /// <summary>Master switch for the scheduler.  On by default.</summary>
    public bool SchedulerEnabled { get; set; } = true;

    /// <summary>Seconds the scheduler waits between rounds unless woken
    /// early.  Clamp 1..3600.</summary>
    public int TickSeconds { get; set; } = 30;

    /// <summary>Parallelism.  Clamp 1..64 at every read.</summary>
    public int MaxConcurrency { get; set; } = 4;

    /// <summary>Bound each scheduler tick's query — an overdue fleet drains
    /// over several ticks.  Clamp 1..1000.</summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>Maximum connector pages fetched per mailbox run (at least 1).</summary>
    public int MaxPagesPerRun { get; set; } = 25;

    /// <summary>Wall-clock budget per mailbox run, in seconds (at least 1);
    /// the next tick continues where the run stopped.</summary>
    public int RunBudgetSeconds { get; set; } = 300;

    /// <summary>After this many failed sweeps a platform alert fires; success
    /// resets it.  At least 1.</summary>
    public int AlertAfterFailures { get; set; } = 3;

    /// <summary>The run history kept, in days — runs older than this are purged.
    /// Clamp 1..3650.</summary>
    public int RunHistoryDays { get; set; } = 90;

    /// <summary>Size ceiling per journal message.</summary>
    public long MaxMessageBytes { get; set; } = 150L << 20;   // 150 MiB

    /// <summary>SSRF opt-out: an IMAP source may point at a private / loopback
    /// address only with this on.  Off by default.</summary>
    public bool AllowPrivateImapHosts { get; set; }
}

/// <summary>
/// The journal ("inbound journal") source's own settings, stored as JSON.
/// </summary>
public sealed class JournalSourceSettings
{
    /// <summary>The accepted domains (subdomains included).</summary>
    public List<string> Domains { get; set; } = [];

    /// <summary>Accepted sender networks in CIDR form (<c>10.0.0.0/24</c>,
    /// <c>2001:db8::/32</c>, or a bare address = a single host).</summary>
    public List<string> AllowedSenderNetworks { get; set; } = [];

    /// <summary>Envelope-sender restrictions — exact addresses, <c>*@domain</c>
    /// or a bare domain to allow a whole domain, or <c>&lt;&gt;</c> for the null
    /// sender.</summary>
    public List<string> AllowedEnvelopeSenders { get; set; } = [];

    /// <summary>The address Exchange's journal rule sends to.</summary>
    public string? JournalAddress { get; set; }

    /// <summary><c>"auto"</c> (default — sniff per stream) or a forced
    /// <c>"mime"</c> / <c>"xml"</c>.</summary>
    public string Format { get; set; } = "auto";

    /// <summary>Require TLS for journal mail.  Off by default.</summary>
    public bool RequireTls { get; set; }

    /// <summary>
    /// Web defaults make property names camelCase and matching case-insensitive; null members such
    /// as an unset JournalAddress are left out of the stored JSON.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Never throws on bad input: null, blank, the JSON literal null or malformed JSON all yield
    /// default settings, so a corrupt row reads as "no domains, no restrictions".
    /// </summary>
    public static JournalSourceSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JournalSourceSettings();
        try { return System.Text.Json.JsonSerializer.Deserialize<JournalSourceSettings>(json, Json) ?? new JournalSourceSettings(); }
        catch (System.Text.Json.JsonException) { return new JournalSourceSettings(); }
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>The configured sender networks, parsed — a malformed entry is
    /// skipped, never a crash on the ingress path.</summary>
    public List<System.Net.IPNetwork> ParsedNetworks()
    {
        var nets = new List<System.Net.IPNetwork>();
        foreach (var raw in AllowedSenderNetworks)
        {
            var candidate = raw.Trim();
            if (candidate.Length == 0) continue;
            if (!candidate.Contains('/')) candidate += candidate.Contains(':') ? "/128" : "/32";   // bare address = a host
            if (System.Net.IPNetwork.TryParse(candidate, out var net)) nets.Add(net);
        }
        return nets;
    }

    /// <summary>True when <paramref name="address"/>' domain part is one this
    /// source accepts.  Case-insensitive; a subdomain of an accepted domain
    /// matches too (<c>mail.example.com</c> is covered by <c>example.com</c>).</summary>
    public bool CoversAddress(string address)
    {
        // The last '@' is used so a quoted local part containing '@' still splits at the domain;
        // an address starting with '@' or without one is never covered.
        int at = address.LastIndexOf('@');
        if (at <= 0) return false;
        string domain = address[(at + 1)..].ToLowerInvariant();
        foreach (var d in Domains)
        {
            string want = d.Trim().TrimStart('@').ToLowerInvariant();
            if (want.Length == 0) continue;
            // The leading dot keeps "badexample.com" from matching "example.com" while
            // "mail.example.com" still does.
            if (domain == want || domain.EndsWith("." + want, System.StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Envelope-sender predicate.  Empty list = allow any; an entry is
    /// an exact address (case-insensitive), <c>*@domain</c> for a domain, a bare
    /// domain for it and its subdomains, or <c>&lt;&gt;</c> for the null sender.</summary>
    public bool SenderAllowed(string envelopeFrom)
    {
        if (AllowedEnvelopeSenders.Count == 0) return true;
        // Angle brackets are stripped, so "<>" reduces to an empty string and matches only the
        // "<>" entry.
        var from = envelopeFrom.Trim().Trim('<', '>').ToLowerInvariant();
        int at = from.LastIndexOf('@');
        string domain = at >= 0 ? from[(at + 1)..] : string.Empty;
        foreach (var raw in AllowedEnvelopeSenders)
        {
            var want = raw.Trim().ToLowerInvariant();
            if (want.Length == 0) continue;
            if (want == "<>" && from.Length == 0) return true;                  // the null envelope (bounces)
            // Unlike a bare-domain entry, "*@domain" matches that exact domain only, not its
            // subdomains.
            if (want.StartsWith("*@", System.StringComparison.Ordinal) && domain == want[2..]) return true;
            // A null sender has an empty domain, so it matches here only through an empty entry,
            // which was skipped earlier.
            if (!want.Contains('@') && (domain == want || domain.EndsWith("." + want, System.StringComparison.Ordinal))) return true;
            if (want == from) return true;
        }
        return false;
    }

    /// <summary>True when the network is tight enough to count as a real
    /// sender restriction (its prefix at least /8 for IPv4, /16 for IPv6).
    /// A <c>0.0.0.0/0</c> row must not pass for protection — it admits every
    /// host.</summary>
    public static bool IsRestrictiveNetwork(System.Net.IPNetwork net) =>
        net.BaseAddress.AddressFamily switch
        {
            System.Net.Sockets.AddressFamily.InterNetwork => net.PrefixLength >= 8,
            System.Net.Sockets.AddressFamily.InterNetworkV6 => net.PrefixLength >= 16,
            _ => false,
        };

    /// <summary>True when at least one protection is both present AND tight —
    /// a token-shaped <see cref="JournalAddress"/>, or sender networks that are
    /// all genuinely restrictive.  Envelope-sender restrictions are deliberately
    /// NOT counted here — they are forgeable.</summary>
    public bool HasInjectionProtection()
    {
        if (HasAddressToken(JournalAddress)) return true;
        var nets = ParsedNetworks();
        // Malformed entries are dropped by ParsedNetworks, so a list holding only unparseable rows
        // counts as no protection.
        return nets.Count > 0 && nets.All(IsRestrictiveNetwork);
    }

    /// <summary>Whether the address's local part is token-shaped: at least 16
    /// consecutive ASCII letters or digits — the shape
    /// <see cref="GenerateAddress"/> mints (20 chars).  The fixed Exchange
    /// local part <c>Microsoft-Exchange-Journaling-Report</c> does not
    /// qualify.</summary>
    public static bool HasAddressToken(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return false;
        int at = address.LastIndexOf('@');
        // Without an '@' the whole string is scanned; a leading '@' (at == 0) also scans the whole
        // string.
        ReadOnlySpan<char> local = at > 0 ? address.AsSpan(0, at) : address.AsSpan();
        int best = 0, run = 0;
        foreach (char c in local)
        {
            run = char.IsAsciiLetterOrDigit(c) ? run + 1 : 0;
            if (run > best) best = run;
        }
        // Only the longest unbroken run counts: "journal-" plus 20 generated characters gives a
        // run of 20, while hyphen-separated words of under 16 each do not pass.
        return best >= 16;
    }

    /// <summary>Mints a random journaling address on the source's domain:
    /// 20 CSPRNG-chosen characters from a lowercase alphabet without
    /// look-alikes (no <c>l</c>, <c>o</c>, <c>0</c>, <c>1</c>).</summary>
    public static string GenerateAddress(string domain)
    {
        // 32 symbols, so each character carries 5 bits and the 20-character body 100 bits.
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        Span<char> body = stackalloc char[20];
        for (int i = 0; i < body.Length; i++)
            body[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
        return "journal-" + new string(body) + "@" + domain.Trim().TrimStart('@').ToLowerInvariant();
    }
}
