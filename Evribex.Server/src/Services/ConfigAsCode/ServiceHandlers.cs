/*
 * Builds the configuration-as-code handlers for several server services: notifications, operations
 * alerts, DNS failover, POP3, file storage, booking pages and online archive defaults. Each
 * handler is a JsonSettingsHandler that reads the live settings from the owning service and writes
 * an applied model back through that service. Some handlers add toFile and fromFile hooks that
 * replace internal ids with readable names on export and turn those names back into ids on import.
 * On import, a name that does not exist is reported as an error, unless the same file creates it.
 * File storage and booking overrides are written through SyncOverrides, which only calls the
 * service for entries that are removed or differ.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Protocols.Pop3;
using Evribex.Server.Services.Files;
using Evribex.Server.Services.Notifications;
using Evribex.Server.Services.Operations;
using Evribex.Server.Services.DnsFailover;

namespace Evribex.Server.Services.ConfigAsCode;

internal static class ServiceHandlers
{
    /// <summary>
    /// Bytes per megabyte (1,048,576), used to convert archive quotas between megabytes and bytes.
    /// </summary>
    private const long Mb = 1024 * 1024;

    /// <summary>
    /// The applier does not replace the settings object; the secrets map pairs each plaintext field
    /// path with a SecretTarget made from a secret name and the matching protected field path.
    /// </summary>
    public static IConfigKindHandler Notifications() =>
        new JsonSettingsHandler<NotificationAdminSettings>(
            "Notifications", "operations", 130,
            "Notification channels (SMS, push, Telegram, Signal, WhatsApp) and limits; tokens and passwords via secretRef.",
            ctx => ctx.Get<NotificationService>().Settings,
            async (ctx, model) =>
            {
                // The update callback copies every field of the applied model into the settings
                // instance that the service supplies.
                await ctx.Get<NotificationService>().UpdateSettingsAsync(s => JsonSettingsHandler<NotificationAdminSettings>.CopyInto(model, s), ctx.Ct);
            },
            hidden: ["version"],
            ["verifyToken"],
            secrets: new Dictionary<string, SecretTarget>
            {
                ["sms.password"] = new("notify-aspsms-password", "sms.passwordProtected"),
                ["telegram.botToken"] = new("notify-telegram-token", "telegram.botTokenProtected"),
                ["signal.apiToken"] = new("notify-signal-token", "signal.apiTokenProtected"),
                ["whatsApp.accessToken"] = new("notify-whatsapp-token", "whatsApp.accessTokenProtected"),
                ["whatsApp.appSecret"] = new("notify-whatsapp-appsecret", "whatsApp.appSecretProtected"),
                ["whatsApp.wahaApiKey"] = new("notify-waha-apikey", "whatsApp.wahaApiKeyProtected"),
                ["whatsApp.wahaHmacKey"] = new("notify-waha-hmac", "whatsApp.wahaHmacKeyProtected"),
            });

    /// <summary>
    /// The stored sender principal id is hidden from files and replaced by a readable mailSender
    /// address, which the last argument declares as an extra string field.
    /// </summary>
    public static IConfigKindHandler OpsAlerts() =>
        new JsonSettingsHandler<OpsAlertSettings>(
            "OpsAlerts", "operations", 135,
            "Operations alerting: rules (metric, threshold, duration) and targets (e-mail, webhook, SMS ...). The HMAC secret of a webhook target via secretRef (targets[].secret).",
            ctx => ctx.Get<OpsAlertService>().Settings,
            async (ctx, model) =>
            {
                await ctx.Get<OpsAlertService>().UpdateSettingsAsync(s => JsonSettingsHandler<OpsAlertSettings>.CopyInto(model, s), ctx.Ct);
            },
            hidden: ["seeded", "seededHaRules", "mailSenderPrincipalId"],
            null,
            secrets: new Dictionary<string, SecretTarget>
            {
                ["targets[].secret"] = new("ops-alert-webhook-secret", "targets[].secretProtected"),
            },
            toFile: async (ctx, spec) =>
            {
                // On export, mailSender is the lowercased name of the sender principal; it is null
                // when no id is set or when the principal is missing or deleted.
                var id = ctx.Get<OpsAlertService>().Settings.MailSenderPrincipalId;
                spec["mailSender"] = (id.HasValue && await ctx.Store.GetPrincipalByIdAsync(id.Value, ctx.Ct) is { DeletedAtUtc: null } p)
                    ? p.Name.ToLowerInvariant() : null;
            },
            fromFile: async (ctx, json, issues) =>
            {
                // The key is matched case-insensitively, so "MailSender" in a file is also found.
                var prop = json.FirstOrDefault(kv => kv.Key.Equals("mailSender", StringComparison.OrdinalIgnoreCase));
                // If mailSender is absent, the JSON is left as it is and the stored sender is not
                // touched by this hook.
                if (prop.Key is null) return;
                // The readable key is removed so that only mailSenderPrincipalId carries the value
                // into the model.
                json.Remove(prop.Key);
                // A value that is not a JSON string, such as a number or an object, is treated as
                // blank.
                var mail = (prop.Value as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;
                // A blank or whitespace address clears the sender.
                if (string.IsNullOrWhiteSpace(mail)) { json["mailSenderPrincipalId"] = null; return; }
                var p = await ctx.Store.GetPrincipalByAddressAsync(mail.Trim().ToLowerInvariant(), ctx.Ct);
                // An unknown address is an error, unless the same file creates that Account; in
                // that case the id stays null for now.
                if (p is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Account", mail.Trim().ToLowerInvariant())))
                    issues.Add(ConfigIssue.Error($"mailSender '{mail}' does not exist.", field: "mailSender"));
                // The id is stored as a string, or null when the account is only planned.
                json["mailSenderPrincipalId"] = p?.Id.ToString();
            },
            null,
            new Dictionary<string, string> { ["mailSender"] = "string" });

    /// <summary>
    /// The applied model replaces the whole DNS failover settings object, not individual fields.
    /// </summary>
    public static IConfigKindHandler DnsFailover() =>
        new JsonSettingsHandler<DnsFailoverSettings>(
            "DnsFailover", "operations", 140,
            "DNS failover for HA clusters: provider, zone, records, nodes and health thresholds; the provider API token via secretRef.",
            ctx => ctx.Get<DnsFailoverService>().Settings,
            async (ctx, model) => { await ctx.Get<DnsFailoverService>().UpdateSettingsAsync(_ => model, ctx.Ct); },
            secrets: new Dictionary<string, SecretTarget>
            {
                ["apiToken"] = new("dns-failover-api-token", "apiTokenProtected"),
            });

    /// <summary>
    /// The applied model replaces the POP3 settings wholesale; the file hooks translate domain ids
    /// and account ids to names and back.
    /// </summary>
    public static IConfigKindHandler Pop3() =>
        new JsonSettingsHandler<Pop3RuntimeSettings>(
            "Pop3", "services", 150,
            "POP3 server: switch, ports, plaintext policy, default maildrop, domains with POP3 off and per-account overrides (by address; null removes one).",
            ctx => ctx.Get<Pop3SettingsService>().Current,
            async (ctx, model) => await ctx.Get<Pop3SettingsService>().UpdateAsync(_ => model, "POP3 settings changed by a configuration file", null, ctx.Ct),
            toFile: async (ctx, spec) =>
            {
                var pop = ctx.Get<Pop3SettingsService>().Current;
                var names = new List<string>();
                // Disabled domains whose id no longer resolves to a name are dropped from the
                // export; the rest are written as a sorted array.
                foreach (var id in pop.DisabledDomains)
                    if (await ctx.DomainNameAsync(id) is { } n) names.Add(n);
                spec["disabledDomains"] = Spec.SortedArray(names);
                var access = new JsonObject();
                foreach (var (id, enabled) in pop.UserAccess.OrderBy(kv => kv.Key))
                {
                    // Accounts that are missing or deleted are silently left out of the exported
                    // map.
                    if (await ctx.Store.GetPrincipalByIdAsync(id, ctx.Ct) is { DeletedAtUtc: null } p)
                        access[p.Name.ToLowerInvariant()] = enabled;
                }
                // The map is re-sorted by account name, because the loop above orders entries by
                // id.
                spec["userAccess"] = Sorted(access);
                var mode = new JsonObject();
                // Each maildrop mode is exported as its enum name.
                foreach (var (id, m) in pop.UserMaildrop)
                {
                    if (await ctx.Store.GetPrincipalByIdAsync(id, ctx.Ct) is { DeletedAtUtc: null } p)
                        mode[p.Name.ToLowerInvariant()] = m.ToString();
                }
                spec["userMaildrop"] = Sorted(mode);
            },
            fromFile: async (ctx, json, issues) =>
            {
                if (Get(json, "disabledDomains") is JsonArray domains)
                {
                    var ids = new JsonArray();
                    foreach (var node in domains)
                    {
                        // A null array entry becomes an empty string, which then fails the domain
                        // lookup below.
                        var v = node?.GetValue<string>() ?? string.Empty;
                        if (!Guid.TryParse(v, out _))
                        {
                            // The domain name is resolved to its id; when the domain is only
                            // planned by this file, nothing is added and no error is raised.
                            if (await ctx.DomainByNameAsync(v) is { } d) ids.Add(d.Id.ToString());
                            // A domain the same file creates is resolved when the file is applied.
                            else if (!ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", v))) issues.Add(ConfigIssue.Error($"Domain '{v}' does not exist.", field: "disabledDomains"));
                        }
                    }
                    // Set keeps the key casing the file used, so no second key differing only in
                    // case is created.
                    Set(json, "disabledDomains", ids);
                }
                foreach (var key in new[] { "userAccess", "userMaildrop" })
                {
                    if (Get(json, key) is not JsonObject obj) continue;
                    var byId = new JsonObject();
                    // Both per-account maps are rebuilt keyed by principal id.
                    foreach (var (k, value) in obj)
                    {
                        if (Guid.TryParse(k, out _) || value is null) continue;
                        // The value is deep-cloned because a JsonNode can belong to only one
                        // parent.
                        if (await ResolvePrincipalId(k) is { } id) byId[id.ToString()] = value.DeepClone();
                    }
                    Set(json, key, byId);
                }

                // Looks up the account by its lowercased address; it returns null and records an
                // error unless the account exists or is planned by the same file.
                async Task<Guid?> ResolvePrincipalId(string address)
                {
                    var p = await ctx.Store.GetPrincipalByAddressAsync(address.ToLowerInvariant(), ctx.Ct);
                    if (p is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Account", address.ToLowerInvariant()))) issues.Add(ConfigIssue.Error($"Account '{address}' does not exist.", field: "userAccess"));
                    return p?.Id;
                }
            });

    /// <summary>
    /// The getter copies the override maps into case-insensitive dictionaries, so a domain or
    /// account key matches regardless of case.
    /// </summary>
    public static IConfigKindHandler Files() =>
        new JsonSettingsHandler<FilesConfig>(
            "FileStorage", "services", 155,
            "File storage (WebDAV drive): global settings plus overrides by domain and account; set an override to null to remove it.",
            ctx =>
            {
                var svc = ctx.Get<FileStoragePolicyService>();
                return new FilesConfig
                {
                    Settings = svc.Settings,
                    Domains = svc.DomainOverrides.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
                    Accounts = svc.AccountOverrides.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
                };
            },
            async (ctx, model) =>
            {
                var svc = ctx.Get<FileStoragePolicyService>();
                var s = model.Settings;
                // A null BlockedExtensions list is sent to the service as an empty array.
                await svc.UpdateSettingsAsync(new UpdateFileStorageSettingsDto(s.Enabled, s.WebDavEnabled, s.DefaultQuotaMb,
                    s.MaxUploadMb, s.VersionsKept, s.TrashRetentionDays, s.FilterAppleDouble, s.ScanWithClamAv,
                    s.BlockedExtensions ?? []), ctx.Ct);
                // The global settings are written first; domain overrides are then written with
                // the flag false and account overrides with true.
                await SyncOverrides(svc.DomainOverrides, model.Domains,
                    (k, o) => svc.SetOverrideAsync(false, k, o, ctx.Ct));
                await SyncOverrides(svc.AccountOverrides, model.Accounts,
                    (k, o) => svc.SetOverrideAsync(true, k, o, ctx.Ct));
            });

    /// <summary>
    /// Only keys present in want are visited, so overrides that exist but are not named in the file
    /// stay untouched. For example, with have {a: X} and want {a: null, b: Y}, it calls set(a,
    /// null) and then set(b, Y).
    /// </summary>
    private static async Task SyncOverrides<TValue>(IReadOnlyDictionary<string, TValue> have,
        Dictionary<string, TValue> want, Func<string, TValue?, Task> set) where TValue : class
    {
        foreach (var (key, value) in want)
        {
            if (value is null)
            {
                // Null means remove, but set is called only if the override exists, so removing a
                // missing key does nothing.
                if (have.ContainsKey(key)) await set(key, default);
                continue;
            }
            // Values are compared by serializing both to JSON, so an unchanged override causes no
            // write.
            if (!have.TryGetValue(key, out var existing)
                || !ConfigJson.Equal(JsonSerializer.SerializeToNode(existing), JsonSerializer.SerializeToNode(value)))
                await set(key, value);
        }
    }

    public static IConfigKindHandler Booking() =>
        new JsonSettingsHandler<BookingSettings>(
            "Booking", "services", 160,
            "Booking pages: global policy plus overrides by domain and account (null removes an override). Stored per node, apply on every cluster node.",
            ctx => ctx.Get<BookingSettingsService>().Current,
            async (ctx, model) =>
            {
                var svc = ctx.Get<BookingSettingsService>();
                await svc.UpdateGlobalAsync(model.Global, ctx.Ct);
                // Overrides are compared against svc.Current as it stands after the global update.
                await SyncOverrides(svc.Current.Domains, model.Domains, (k, o) => svc.SetOverrideAsync("domain", k, o, ctx.Ct));
                await SyncOverrides(svc.Current.Accounts, model.Accounts, (k, o) => svc.SetOverrideAsync("account", k, o, ctx.Ct));
            });

    /// <summary>
    /// Archive defaults are keyed by tenant slug and domain name in files and by scope id in the
    /// service.
    /// </summary>
    public static IConfigKindHandler Archive() =>
        new JsonSettingsHandler<ArchiveConfig>(
            "ArchivePolicy", "services", 165,
            "Online archive defaults by tenant slug and domain name: auto-enable, quota, archiving policy (age in days) and excluded folders.",
            ctx => Build(ctx),
            async (ctx, model) =>
            {
                var svc = ctx.Get<OnlineArchiveService>();
                foreach (var (scope, specs) in new[] { ("tenant", model.Tenants), ("domain", model.Domains) })
                {
                    foreach (var (name, spec) in specs)
                    {
                        // A null spec is skipped, so here it neither writes nor removes defaults.
                        if (spec is null) continue;
                        var id = scope == "tenant"
                            ? (await ctx.TenantBySlugAsync(name))?.Id
                            : (await ctx.DomainByNameAsync(name))?.Id;
                        // A name that resolves to no tenant or domain at apply time aborts the
                        // apply with an exception.
                        if (id is null) throw new InvalidOperationException($"{scope} '{name}' not found.");
                        await svc.UpdateDefaultsAsync(scope, id.Value, d =>
                        {
                            d.AutoEnable = spec.AutoEnable;
                            // For example, QuotaMb 10 is stored as 10,485,760 bytes; a null quota
                            // stays null.
                            d.QuotaBytes = spec.QuotaMb is { } mb ? mb * Mb : null;
                            d.PolicyEnabled = spec.PolicyEnabled;
                            d.AgeDays = spec.AgeDays;
                            d.ExcludedSpecialUses = spec.ExcludedSpecialUses;
                        }, ctx.Ct);
                    }
                }
            },
            null, null, null, null, null,
            async (ctx, model, issues) =>
            {
                foreach (var slug in model.Tenants.Keys)
                    if (await ctx.TenantBySlugAsync(slug) is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", slug)))
                        issues.Add(ConfigIssue.Error($"Tenant '{slug}' does not exist.", "ArchivePolicy", "server", field: "tenants"));
                foreach (var name in model.Domains.Keys)
                    if (await ctx.DomainByNameAsync(name) is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", name)))
                        issues.Add(ConfigIssue.Error($"Domain '{name}' does not exist.", "ArchivePolicy", "server", field: "domains"));
            });

    /// <summary>
    /// Returns an empty config when the archive service is not registered, and blocks synchronously
    /// on the tenant and domain lists.
    /// </summary>
    private static ArchiveConfig Build(ConfigContext ctx)
    {
        var cfg = new ArchiveConfig();
        if (ctx.Find<OnlineArchiveService>() is not { } svc) return cfg;
        var tenants = ctx.TenantsAsync().GetAwaiter().GetResult();
        var domains = ctx.DomainsAsync().GetAwaiter().GetResult();
        foreach (var d in svc.ListDefaults())
        {
            var spec = new ArchiveDefaultsSpec
            {
                AutoEnable = d.AutoEnable,
                QuotaMb = d.QuotaBytes is { } q ? q / Mb : null,
                PolicyEnabled = d.PolicyEnabled,
                AgeDays = d.AgeDays,
                ExcludedSpecialUses = d.ExcludedSpecialUses,
            };
            // Defaults whose scope id matches no current tenant or domain, or whose scope is any
            // other value, are left out.
            if (d.Scope == "tenant" && tenants.FirstOrDefault(t => t.Id == d.ScopeId) is { } t2) cfg.Tenants[t2.Slug] = spec;
            else if (d.Scope == "domain" && domains.FirstOrDefault(x => x.Id == d.ScopeId) is { } dom) cfg.Domains[dom.Name] = spec;
        }
        return cfg;
    }

    /// <summary>
    /// Returns a copy of the object with keys sorted ordinally, which gives stable exported output;
    /// values are deep-cloned because they still belong to the source object.
    /// </summary>
    private static JsonObject Sorted(JsonObject o)
    {
        var sorted = new JsonObject();
        foreach (var kv in o.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList())
            sorted[kv.Key] = kv.Value?.DeepClone();
        return sorted;
    }

    /// <summary>
    /// Returns the value of the first key that matches case-insensitively; it returns null both
    /// when the key is absent and when its value is null.
    /// </summary>
    private static JsonNode? Get(JsonObject json, string key) =>
        json.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;

    private static void Set(JsonObject json, string key, JsonNode? value)
    {
        // Reuses the existing key's casing when there is one, so the value is overwritten instead
        // of a duplicate key being added.
        var existing = json.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Key;
        json[existing ?? key] = value;
    }
}
