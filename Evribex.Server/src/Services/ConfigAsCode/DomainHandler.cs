/*
 * Maps mail domains between the store and a declarative JSON spec. ExportAsync reads each domain
 * along with its GAL flag and login policy, and converts byte sizes to megabytes. Normalize
 * lowercases the reference fields and puts DKIM and MTA-STS modes into canonical form.
 * ValidateAsync checks that the tenant and alias targets exist. ApplyAsync merges the spec over
 * the stored record, ensures DKIM keys, upserts it, writes the GAL and login settings, and queues
 * catch-all resolution on ctx.After. DeleteAsync removes sharing grants and then either deletes
 * the domain or deactivates it.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Security.EmailAuth;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>Domain resources: limits, DKIM, BIMI, MTA-STS, retention, catch-all, login policy, GAL.</summary>
internal sealed partial class DomainHandler : IConfigKindHandler
{
    /// <summary>
    /// Converts between megabytes and bytes. Export uses integer division, so 52,428,800 bytes
    /// becomes 50 and a 1.5 MB limit is exported as 1.
    /// </summary>
    private const long Mb = 1024 * 1024;

    /// <summary>
    /// Lists MTA-STS mode values, including the empty string, which is how ApplyAsync stores
    /// enforce.
    /// </summary>
    private static readonly string[] MtaStsModes = ["", "enforce", "testing", "none"];

    public string Kind => "Domain";
    public string Area => "domains";
    public int Order => 20;
    public bool Singleton => false;
    public bool Deletable => true;

    /// <summary>
    /// Maps each spec key to its JSON type name; the keys are the same ones ExportAsync writes into
    /// Spec.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["tenant"] = "string", ["active"] = "boolean", ["aliasOf"] = "string", ["postmaster"] = "string",
        ["catchAll"] = "string", ["plusAddressing"] = "boolean",
        ["maxMessageSizeMb"] = "integer", ["quotaMb"] = "integer", ["maxAccounts"] = "integer",
        ["outboundDailyLimit"] = "integer", ["outboundHourlyLimit"] = "integer",
        ["dkim"] = "object", ["bimi"] = "object", ["mtaSts"] = "object", ["retention"] = "object",
        ["gal"] = "boolean", ["login"] = "object"
    };

    /// <summary>
    /// Nothing is masked because DKIM private keys are never written into the spec, only selectors
    /// and the mode.
    /// </summary>
    public IReadOnlyCollection<string> SecretFields => Array.Empty<string>();

    public string Description =>
        "Mail domain with routing (alias of, catch-all), limits, DKIM selectors (private keys never leave the server), " +
        "BIMI, MTA-STS, retention, GAL and login policy.";

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        var domains = await ctx.DomainsAsync();
        var dir = ctx.Find<DirectoryService>();
        var sso = ctx.Find<IdentitySourceService>();
        var list = new List<ConfigResource>();
        foreach (var d in domains)
        {
            string? catchAll = null;
            // The catch-all is exported as the principal's name only when the principal still
            // exists and is not soft-deleted; otherwise it is null.
            if (d.CatchAllPrincipalId is { } cap)
            {
                var p = await ctx.Store.GetPrincipalByIdAsync(cap, ctx.Ct);
                if (p is not null && p.DeletedAtUtc is null) catchAll = p.Name;
            }
            // sso is null when no identity source service is found, and then both login flags
            // export as true.
            var pol = sso?.GetDomainPolicy(d.Id);
            // aliasOf is resolved against the domain list already loaded, so it is null if the
            // primary has gone. A blank MTA-STS mode exports as enforce, hosts are exported split
            // and sorted, and GAL exports as true when no directory service is present.
            list.Add(new ConfigResource
            {
                Kind = Kind,
                Name = d.Name,
                Spec = new JsonObject
                {
                    ["tenant"] = await ctx.TenantSlugAsync(d.TenantId),
                    ["active"] = d.IsActive,
                    ["aliasOf"] = d.PrimaryDomainId is { } pid ? domains.FirstOrDefault(x => x.Id == pid)?.Name : null,
                    ["postmaster"] = d.PostmasterAddress,
                    ["catchAll"] = catchAll,
                    ["plusAddressing"] = d.UsePlusAddressing,
                    ["maxMessageSizeMb"] = d.MaxMessageSizeBytes / Mb,
                    ["quotaMb"] = d.QuotaBytes / Mb,
                    ["maxAccounts"] = d.MaxAccounts,
                    ["outboundDailyLimit"] = d.OutboundDailyLimit,
                    ["outboundHourlyLimit"] = d.OutboundHourlyLimit,
                    ["dkim"] = new JsonObject
                    {
                        ["mode"] = DkimSignerService.NormalizeSigningMode(d.DkimSigningMode, d.DkimAlgorithm),
                        ["rsaSelector"] = d.DkimRsaSelector,
                        ["ed25519Selector"] = d.DkimEd25519Selector
                    },
                    ["bimi"] = new JsonObject
                    {
                        ["enabled"] = d.BimiEnabled,
                        ["selector"] = d.BimiSelector,
                        ["logoUrl"] = d.BimiLogoUrl,
                        ["authorityUrl"] = d.BimiAuthorityUrl
                    },
                    ["mtaSts"] = new JsonObject
                    {
                        ["mode"] = string.IsNullOrWhiteSpace(d.MtaStsMode) ? "enforce" : d.MtaStsMode,
                        ["maxAgeSeconds"] = d.MtaStsMaxAgeSeconds,
                        ["mxHosts"] = Spec.SortedArray(SplitHosts(d.MtaStsMxHosts))
                    },
                    ["retention"] = new JsonObject
                    {
                        ["lockMode"] = d.RetentionLockMode.ToString(),
                        ["days"] = d.RetentionDays
                    },
                    ["gal"] = dir?.IsDomainGalEnabled(d.Id) ?? true,
                    ["login"] = new JsonObject
                    {
                        ["localPasswordWeb"] = pol?.AllowLocalPasswordWeb ?? true,
                        ["localPasswordProtocols"] = pol?.AllowLocalPasswordProtocols ?? true
                    }
                }
            });
        }
        return list;
    }

    /// <summary>
    /// Splits on commas, line breaks, spaces and semicolons, trims, drops empties and lowercases.
    /// For example, "MX1.a.com; mx2.a.com" yields mx1.a.com and mx2.a.com, and null yields nothing.
    /// </summary>
    private static IEnumerable<string> SplitHosts(string raw) => (raw ?? string.Empty)
        .Split([',', '\n', '\r', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(h => h.ToLowerInvariant());

    /// <summary>
    /// Rewrites the spec in place. References to tenants, domains and addresses are lowercased so
    /// they match the lowercase forms that lookups and exports use.
    /// </summary>
    public void Normalize(string name, JsonObject spec)
    {
        Spec.Lower(spec, "aliasOf");
        Spec.Lower(spec, "postmaster");
        Spec.Lower(spec, "catchAll");
        Spec.Lower(spec, "tenant");
        if (spec["dkim"] is JsonObject d)
        {
            var m = Spec.Str(d, "mode");
            // Only a present mode is touched. The literal "rsa2048" is mapped to "rsa" before
            // NormalizeSigningMode is applied.
            if (m is not null) d["mode"] = DkimSignerService.NormalizeSigningMode(m == "rsa2048" ? "rsa" : m);
        }
        if (spec["mtaSts"] is JsonObject s)
        {
            Spec.NormalizeList(s, "mxHosts", true);
            // An explicitly empty mode becomes enforce, which matches how export shows a blank
            // stored mode.
            if (Spec.Str(s, "mode") == "") s["mode"] = "enforce";
        }
    }

    /// <summary>The tenant and the domain named by aliasOf must exist or be created by the same plan.</summary>
    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // The tenant passes if it exists in the store or a Tenant with that slug is part of the
        // same plan. A missing tenant slug is checked as an empty key.
        var tenant = Spec.Str(m, "tenant");
        if (await ctx.TenantBySlugAsync(tenant) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", tenant ?? string.Empty)))
            issues.Add(ConfigIssue.Error($"Tenant '{tenant}' does not exist.", Kind, change.Name, "tenant"));
        // aliasOf is checked only when it is non-empty, so an absent or empty value means the
        // domain is primary.
        if (Spec.Str(m, "aliasOf") is { Length: > 0 } alias
            && await ctx.DomainByNameAsync(alias) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", alias)))
            issues.Add(ConfigIssue.Error($"aliasOf '{alias}' does not exist.", Kind, change.Name, "aliasOf"));
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        // The domain name is lowercased, so the stored Name is always lowercase whatever case the
        // change used.
        var name = change.Name.ToLowerInvariant();
        var current = await ctx.DomainByNameAsync(name);
        // Apply throws if the tenant cannot be found at this point, even if validation passed.
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant"))
                     ?? throw new InvalidOperationException($"Tenant '{Spec.Str(m, "tenant")}' not found.");
        var dkim = m["dkim"] as JsonObject ?? new JsonObject();
        var bimi = m["bimi"] as JsonObject ?? new JsonObject();
        var sts = m["mtaSts"] as JsonObject ?? new JsonObject();
        var ret = m["retention"] as JsonObject ?? new JsonObject();

        var alias = Spec.Str(m, "aliasOf");
        // If the alias target is not found at apply time, PrimaryDomainId silently becomes null.
        // An empty aliasOf also clears it.
        var aliasOf = alias is { Length: > 0 } ? (await ctx.DomainByNameAsync(alias))?.Id : null;

        var mode = Spec.Str(dkim, "mode");
        var stsMode = Spec.Str(sts, "mode") ?? "enforce";

        // Most fields take the spec value, then the current value, then a default. Examples are a
        // 50 MB message size, a 50 GB quota, 1000 accounts and selectors s plus the year.
        // IsActive, PrimaryDomainId, the BIMI URLs, the MTA-STS max age and the MX hosts do not
        // fall back to the current record. TenantId keeps the existing domain's tenant. A quotaMb
        // of 2048 gives 2,147,483,648 bytes.
        var wanted = (current ?? new MailDomain { TenantId = tenant.Id, Name = name }) with
        {
            TenantId = current?.TenantId ?? tenant.Id,
            Name = name,
            PrimaryDomainId = aliasOf,
            IsActive = Spec.Bool(m, "active") ?? true,
            PostmasterAddress = Spec.Str(m, "postmaster") ?? current?.PostmasterAddress ?? $"postmaster@{name}",
            UsePlusAddressing = Spec.Bool(m, "plusAddressing") ?? current?.UsePlusAddressing ?? true,
            MaxMessageSizeBytes = (Spec.Long(m, "maxMessageSizeMb") is { } mm ? mm * Mb : current?.MaxMessageSizeBytes ?? 50L * Mb),
            QuotaBytes = (Spec.Long(m, "quotaMb") is { } qq ? qq * Mb : current?.QuotaBytes ?? 50L * 1024 * Mb),
            MaxAccounts = Spec.Int(m, "maxAccounts") ?? current?.MaxAccounts ?? 1000,
            OutboundDailyLimit = Spec.Int(m, "outboundDailyLimit") ?? current?.OutboundDailyLimit ?? 5000,
            OutboundHourlyLimit = Spec.Int(m, "outboundHourlyLimit") ?? current?.OutboundHourlyLimit ?? 1000,
            DkimSigningMode = mode ?? current?.DkimSigningMode ?? "Rsa2048",
            DkimRsaSelector = Spec.Str(dkim, "rsaSelector") ?? current?.DkimRsaSelector ?? $"s{DateTime.UtcNow.Year}",
            DkimEd25519Selector = Spec.Str(dkim, "ed25519Selector") ?? current?.DkimEd25519Selector ?? $"ed{DateTime.UtcNow.Year}",
            BimiEnabled = Spec.Bool(bimi, "enabled") ?? current?.BimiEnabled ?? false,
            BimiSelector = Spec.Str(bimi, "selector") ?? current?.BimiSelector ?? "default",
            BimiLogoUrl = Spec.Str(bimi, "logoUrl"),
            BimiAuthorityUrl = Spec.Str(bimi, "authorityUrl"),
            MtaStsMode = stsMode.Equals("enforce", StringComparison.OrdinalIgnoreCase) ? string.Empty : stsMode.ToLowerInvariant(),
            MtaStsMaxAgeSeconds = Spec.Int(sts, "maxAgeSeconds") ?? 0,
            MtaStsMxHosts = string.Join(',', Spec.Strings(sts, "mxHosts")),
            RetentionLockMode = Spec.Enum<BlobLockMode>(Spec.Str(ret, "lockMode"), current?.RetentionLockMode ?? BlobLockMode.None),
            RetentionDays = Spec.Int(ret, "days") ?? current?.RetentionDays ?? 0
        };
        var keysGenerated = false;
        // The requested mode is passed in, and the returned record replaces wanted, so any keys it
        // adds are stored by the upsert that follows.
        wanted = DkimSignerService.EnsureDualDkimKeys(wanted, out keysGenerated, mode);
        await ctx.Store.UpsertDomainAsync(wanted, ctx.Ct);

        var dir = ctx.Find<DirectoryService>();
        // GAL is changed only when the spec sets it and a directory service is present; otherwise
        // the existing setting is left alone.
        if (Spec.Bool(m, "gal") is { } gal && dir is not null)
            await dir.SetDomainGalEnabledAsync(wanted.Id, gal, ctx.Ct);

        // The policy is written only when a login object is given. Flags missing from it are
        // written as true, replacing any stored false.
        if (m["login"] is JsonObject login && ctx.Find<IdentitySourceService>() is { } sso)
            await sso.SetDomainPolicyAsync(new DomainLoginPolicy
            {
                DomainId = wanted.Id,
                AllowLocalPasswordWeb = Spec.Bool(login, "localPasswordWeb") ?? true,
                AllowLocalPasswordProtocols = Spec.Bool(login, "localPasswordProtocols") ?? true
            }, ctx.Ct);

        var catchAll = Spec.Str(m, "catchAll");
        var domainId = wanted.Id;
        // Catch-all is resolved later as an after-action, using the captured address and domain
        // id. It rereads the domain and upserts only when the target changes. An empty or
        // unresolvable address clears the catch-all.
        ctx.After.Add(async () =>
        {
            var current = await ctx.Store.GetDomainByIdAsync(domainId, ctx.Ct);
            if (current is null) return;
            var target = catchAll is { Length: > 0 } ? (await ctx.Store.GetPrincipalByAddressAsync(catchAll, ctx.Ct))?.Id : null;
            if (current.CatchAllPrincipalId != target)
                await ctx.Store.UpsertDomainAsync(current with { CatchAllPrincipalId = target }, ctx.Ct);
        });
    }

    /// <summary>
    /// Sharing grants are removed first in every case. A domain with no live principals is
    /// hard-deleted, and any failure of that delete falls back to deactivation. A domain with
    /// principals is only deactivated.
    /// </summary>
    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var d = await ctx.DomainByNameAsync(change.Name)
                ?? throw new InvalidOperationException("Domain not found.");
        var principals = await ctx.Store.ListPrincipalsAsync(domainId: d.Id, includeDeleted: false, cancellationToken: ctx.Ct);
        var sharing = ctx.Find<SharingService>();
        if (sharing is not null) await sharing.RemoveGrantsOfDomainAsync(d.Id, ctx.Ct);
        if (principals.Count == 0)
        {
            try { await ctx.Store.DeleteDomainAsync(d.Id, ctx.Ct); return; }
            catch { /* fall back to deactivation */ }
        }
        await ctx.Store.UpsertDomainAsync(d with { IsActive = false }, ctx.Ct);
    }
}
