using System.Text;
using System.Linq;

// Parse an Exchange mailbox listing (on-prem or Exchange Online) into entries sorted by
// domain and primary address.
namespace Evribex.Protocols.Migration;

// One mailbox line as Exchange reports it: the primary address, the display name, every
// related address, and the recipient type.
public sealed record ExchangeMailboxEntry(string PrimaryAddress, string DisplayName,
    IReadOnlyList<string> Addresses, string RecipientType)
{
    /// <summary>
    /// Everything after the first '@'. Addresses that pass NormalizeAddress contain exactly one
    /// '@'.
    /// </summary>
    public string Domain => PrimaryAddress[(PrimaryAddress.IndexOf('@') + 1)..];
    public IReadOnlyList<string> Domains =>
        Addresses.Prepend(PrimaryAddress)
            .Select(a => a[(a.IndexOf('@') + 1)..])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

public static class ExchangeMailboxListParser
{
    /// <summary>The query whose output the parser reads. Run remotely over an Exchange
    /// PowerShell session; multi-valued addresses are joined with ';' before the CSV
    /// conversion because ConvertTo-Csv would otherwise output a Microsoft type name only.</summary>
    public const string ExportCommand =
        "Get-Mailbox -ResultSize Unlimited | " +
        "Select-Object DisplayName,PrimarySmtpAddress,@{n='Addresses';e={($_.EmailAddresses | " +
        "Where-Object {$_ -like 'smtp:*'} | ForEach-Object {\"$_\".Substring(5)}) -join ';'}}," +
        "RecipientTypeDetails | ConvertTo-Csv -NoTypeInformation";

    /// <summary>
    /// Parse an export or listing. Understands the standard Exchange Get-Mailbox CSV
    /// (<c>PrimarySmtpAddress</c>, <c>DisplayName</c>, <c>EmailAddresses</c>, both column
    /// spellings accepted), and plain text: one address per line, a semicolon/comma joined
    /// primary;alias list, or tab/comma columns with the address first. Rows without a
    /// valid SMTP address are dropped.
    /// </summary>
    public static IReadOnlyList<ExchangeMailboxEntry> Parse(string text)
    {
        // CRLF is folded to LF, and blank and '#' lines are dropped before header detection, so a
        // comment above the CSV header does not hide it.
        var lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        if (lines.Count == 0) return Array.Empty<ExchangeMailboxEntry>();

        var byPrimary = new Dictionary<string, ExchangeMailboxEntry>(StringComparer.OrdinalIgnoreCase);

        // CSV mode is chosen only when the first kept line has a PrimarySmtpAddress column
        // (matched case-insensitively). Any other first line makes the whole input headerless.
        var headers = SplitCsv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList();
        int primaryCol = headers.IndexOf("primarysmtpaddress");
        if (primaryCol >= 0)
        {
            int nameCol = headers.IndexOf("displayname");
            // Either the exported "Addresses" column or Exchange's own "EmailAddresses" spelling
            // is accepted.
            int addrCol = headers.FindIndex(h => h is "addresses" or "emailaddresses");
            int typeCol = headers.IndexOf("recipienttypedetails");
            foreach (var line in lines.Skip(1))
            {
                var cols = SplitCsv(line);
                // A missing or out-of-range column reads as empty, so short rows and absent
                // optional columns do not throw.
                string Col(int i) => i >= 0 && i < cols.Count ? cols[i].Trim() : string.Empty;
                Add(byPrimary, Col(primaryCol), Col(nameCol), SplitAddresses(Col(addrCol)), Col(typeCol));
            }
        }
        else
        {
            // Headerless: first token is the primary address; the rest are aliases.
            foreach (var line in lines)
            {
                var addresses = SplitAddresses(line);
                if (addresses.Count > 0) Add(byPrimary, addresses[0], string.Empty, addresses.Skip(1).ToList(), string.Empty);
            }
        }

        // Ordering is by domain, then by primary address, ignoring case. Keys are already
        // lowercased, so ties only come from equal strings.
        return byPrimary.Values.OrderBy(e => e.Domain, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.PrimaryAddress, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static void Add(Dictionary<string, ExchangeMailboxEntry> into,
        string primary, string name, IReadOnlyList<string> addresses, string type)
    {
        // A row whose primary address is not a valid SMTP address is dropped entirely, aliases
        // included.
        if (NormalizeAddress(primary) is not { } p) return;
        primary = p;
        // Invalid aliases and the primary itself are removed from the alias list.
        var all = addresses.Select(NormalizeAddress).Where(a => a is not null && !a.Equals(primary, StringComparison.OrdinalIgnoreCase))
            .Select(a => a!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A repeated primary merges into the earlier entry. Earlier aliases keep their order and
        // new ones are appended. A non-empty name wins, and the recipient type always comes from
        // the latest row.
        if (into.TryGetValue(primary, out var existing))
        {
            all = existing.Addresses.Concat(all).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            name = name.Length > 0 ? name : existing.DisplayName;
        }
        into[primary] = new ExchangeMailboxEntry(primary, name, all, type);
    }

    private static string? NormalizeAddress(string raw)
    {
        var a = (raw ?? string.Empty).Trim().Trim('"', '<', '>', ' ');
        if (a.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)) a = a[5..];
        a = a.ToLowerInvariant();
        int at = a.IndexOf('@');
        return at <= 0 || at != a.LastIndexOf('@') || at == a.Length - 1 || a.Contains(' ') || !a[(at + 1)..].Contains('.')
            ? null : a;
    }

    private static List<string> SplitAddresses(string s) =>
        (s ?? string.Empty).Split(new[] { ';', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Minimal CSV splitter. Inside quotes, "" becomes a literal quote and commas stay in the
    /// field. A trailing comma yields a final empty field, so "a," gives ["a", ""].
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        fields.Add(cur.ToString());
        return fields;
    }
}
