/*
 * Maps stored IP security rules to and from "FirewallRule" configuration resources, skipping
 * auto-ban entries. RulesAsync gives each rule a stable key (its trimmed name, or its CIDR when
 * unnamed). Export, apply and delete all resolve rules through that same key, so changing the key
 * scheme would make apply create duplicates and delete miss rules. Permissions are exported as
 * names of single-bit flags, and on import the legacy alias names are also accepted.
 */
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
namespace Evribex.Server.Services.ConfigAsCode;
/// IP firewall rules. Auto-ban rules are operational state, never part of the configuration.
internal sealed class FirewallRuleHandler : IConfigKindHandler {
    /// <summary>
    /// Keeps only nonzero values with exactly one bit set, so combined or alias members never
    /// appear in exports or in the list of known names; for example 6 is dropped because 6 &amp; 5
    /// = 4.
    /// </summary>
    private static readonly SecurityPermissionFlags[] Single = Enum.GetValues<SecurityPermissionFlags>()
        .Where(f => f != 0 && ((int)f & ((int)f - 1)) == 0).ToArray();
    /// Flags that grant relaying.
    private static readonly SecurityPermissionFlags Relay = SecurityPermissionFlags.Relay | SecurityPermissionFlags.Submission;
    /// Names that exports written while the enum had alias members hold for Connect, Relay and Submission.
    private static readonly Dictionary<string, SecurityPermissionFlags> Legacy = new(StringComparer.OrdinalIgnoreCase) {
        ["Default"] = SecurityPermissionFlags.Connect, ["TLS"] = SecurityPermissionFlags.Relay, ["APS"] = SecurityPermissionFlags.Submission,
    };

    public string Kind => "FirewallRule";
    public string Area => "security";
    public int Order => 90;
    public bool Singleton => false;
    public bool Deletable => true;
    public IReadOnlyCollection<string> SecretFields => [];
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string> {
        ["cidr"] = "string", ["action"] = "string", ["priority"] = "integer",
        ["permissions"] = "array", ["comment"] = "string", ["expiresAt"] = "string",
    };
    public string Description => "IP firewall rule: CIDR network, action (Allow, Deny, Tarpit), priority and protocol rights. Auto-ban entries are not part of the configuration.";

    /// <summary>
    /// Sorting by creation time and then Id fixes the order, so duplicate names get the same
    /// suffixed key on every call.
    /// </summary>
    private static async Task<List<(string Key, SecurityRule Rule)>> RulesAsync(ConfigContext ctx) {
        var rules = (await ctx.Store.ListSecurityRulesAsync(ctx.Ct))
            .Where(r => !r.IsAutoBan).OrderBy(r => r.CreatedAtUtc).ThenBy(r => r.Id).ToList();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keyed = new List<(string Key, SecurityRule Rule)>();
        foreach (var r in rules) {
            var key = string.IsNullOrWhiteSpace(r.Name) ? r.CidrNetwork : r.Name.Trim();
            // A clash gets " #" plus the first eight hex digits of the rule Id, so two rules both
            // named "office" export as "office" and "office #" plus those digits.
            if (!taken.Add(key)) key += " #" + r.Id.ToString("N")[..8];
            // Records the suffixed key too, so a later rule whose own name equals it is also
            // treated as a clash.
            taken.Add(key);
            keyed.Add((key, r));
        }
        return keyed;
    }

    /// <summary>
    /// An expiry is written in round-trip "O" format so ApplyAsync can parse it back, and a missing
    /// expiry becomes JSON null.
    /// </summary>
    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
        => (await RulesAsync(ctx)).Select(x => new ConfigResource {
            Kind = Kind, Name = x.Key,
            Spec = new JsonObject { ["cidr"] = x.Rule.CidrNetwork, ["action"] = x.Rule.Action.ToString(),
                ["priority"] = x.Rule.Priority,
                ["permissions"] = Spec.SortedArray(Single.Where(f => x.Rule.Permissions.HasFlag(f)).Select(f => f.ToString())),
                ["comment"] = x.Rule.Comment,
                ["expiresAt"] = x.Rule.ExpiresAtUtc?.ToString("O") },
        }).ToList();

    /// <summary>
    /// Passes lower: false, which leaves the case of permission names as written.
    /// </summary>
    public void Normalize(string name, JsonObject spec) => Spec.NormalizeList(spec, "permissions", lower: false);

    public Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues) {
        if (change.Action == ConfigAction.Delete) return Task.CompletedTask;
        var cidr = Spec.Str(m, "cidr") ?? string.Empty;
        var probe = cidr.Contains('/') ? cidr : cidr + (cidr.Contains(':') ? "/128" : "/32");
        // Returns early because the relay check below needs the parsed network.
        if (!IPNetwork.TryParse(probe, out var net)) {
            issues.Add(ConfigIssue.Error("cidr is not a valid IPv4 or IPv6 network.", Kind, change.Name, "cidr"));
            return Task.CompletedTask;
        }
        if (!Spec.IsEnum<SecurityAction>(Spec.Str(m, "action")))
            issues.Add(ConfigIssue.Error("action must be Allow, Deny or Tarpit.", Kind, change.Name, "action"));
        // A name is known if it matches a single-bit flag case-insensitively or is a legacy alias.
        foreach (var unknown in Spec.Strings(m, "permissions").Where(p => !Single.Any(f => f.ToString().Equals(p, StringComparison.OrdinalIgnoreCase)) && !Legacy.ContainsKey(p)))
            issues.Add(ConfigIssue.Error($"Unknown permission '{unknown}' (known: {string.Join(", ", Single)}).", Kind, change.Name, "permissions"));
        var flags = Flags(m);
        if ((flags & Relay) != 0) {
            bool broad = net.BaseAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? net.PrefixLength < 16 : net.PrefixLength < 48;
            // A missing action is read as Allow, matching the default that ApplyAsync uses.
            if (!(Spec.Enum(Spec.Str(m, "action"), SecurityAction.Allow) == SecurityAction.Allow) || broad)
                issues.Add(ConfigIssue.Error("Relay rights only on Allow rules for networks of /16 (IPv4) or /48 (IPv6) or narrower.", Kind, change.Name, "permissions"));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Legacy aliases are checked before Enum.TryParse, and names that neither one resolves add no
    /// bits.
    /// </summary>
    private static SecurityPermissionFlags Flags(JsonObject m)
        => Spec.Strings(m, "permissions").Aggregate(SecurityPermissionFlags.None,
            (acc, p) => Legacy.TryGetValue(p, out var f) || Enum.TryParse(p, true, out f) ? acc | f : acc);
    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m) {
        // Looking up by the export key keeps the existing Id and CreatedAtUtc, so applying an
        // exported rule updates it in place.
        var existing = (await RulesAsync(ctx)).FirstOrDefault(x => x.Key.Equals(change.Name, StringComparison.OrdinalIgnoreCase)).Rule;
        // Priority defaults to 100. When the permissions array is absent, the stored flags are
        // kept, and a new rule gets Connect. An empty or unparsable expiry clears it, and an
        // expiry without an offset is taken as UTC.
        var rule = new SecurityRule {
            Id = existing?.Id ?? Guid.CreateVersion7(),
            Name = change.Name, CidrNetwork = Spec.Str(m, "cidr")!.Trim(),
            Action = Spec.Enum(Spec.Str(m, "action"), SecurityAction.Allow),
            Priority = Spec.Int(m, "priority") ?? 100,
            Permissions = m["permissions"] is JsonArray ? Flags(m) : (existing?.Permissions ?? SecurityPermissionFlags.Connect),
            Comment = Spec.Str(m, "comment") ?? string.Empty,
            ExpiresAtUtc = Spec.Str(m, "expiresAt") is { Length: > 0 } e && DateTimeOffset.TryParse(e, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var exp)
                ? exp.ToUniversalTime() : null,
            CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow,
        };
        await ctx.Store.UpsertSecurityRuleAsync(rule, ctx.Ct);
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change) {
        var e = (await RulesAsync(ctx)).FirstOrDefault(x => x.Key.Equals(change.Name, StringComparison.OrdinalIgnoreCase)).Rule;
        // An unknown name deletes nothing and raises no error.
        if (e is not null) await ctx.Store.DeleteSecurityRuleAsync(e.Id, ctx.Ct);
    }
}
