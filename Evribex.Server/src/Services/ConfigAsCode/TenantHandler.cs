/*
 * Moves tenants between the store and JSON specs for config-as-code. Export writes one resource
 * per tenant, using the slug as its name and converting the stored byte quota to MiB. Validation
 * checks the slug pattern and the retention lock mode, and adds any errors to the issue list.
 * Apply finds an existing tenant by slug, fills each field from the merged spec, then the existing
 * record, then a default, and upserts the result. It then sets the GAL switch through
 * DirectoryService.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evribex.Core.Domain;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.Options;


namespace Evribex.Server.Services.ConfigAsCode
{
    /// <summary>
    /// Tenants (organisations) are not deletable from this surface. The GAL switch reuses
    /// DirectoryService.SetTenantGalEnabledAsync.
    /// </summary>
    internal sealed class TenantHandler : IConfigKindHandler
    {
        /// <summary>
        /// Quotas are stored in bytes and exposed as MiB. Export uses integer division, so
        /// 1,572,864 bytes (1.5 MiB) exports as 1.
        /// </summary>
        private const long Mb = 1024L * 1024;
        public string Kind => "Tenant";
        public string Area => "tenants";
        public int Order => 10;
        public bool Singleton => false;
        public bool Deletable => false;
        public IReadOnlyCollection<string> SecretFields => [];
        public string Description => "Tenant (organization) with limits, retention defaults, branding and the GAL switch; metadata.name is the slug.";

        /// <summary>
        /// Declares each top-level spec key and its JSON type. retention and branding are nested
        /// objects.
        /// </summary>
        public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
        {
            ["displayName"] = "string", ["active"] = "boolean",
            ["maxDomains"] = "integer", ["maxAccounts"] = "integer",
            ["quotaMb"] = "integer", ["outboundDailyLimit"] = "integer",
            ["retention"] = "object", ["branding"] = "object",
            ["gal"] = "boolean"
        };

        public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
        {
            var dir = ctx.Find<DirectoryService>();
            var list = new List<ConfigResource>();
            // If no DirectoryService is found, gal is exported as true.
            foreach (var t in await ctx.TenantsAsync())
                list.Add(new ConfigResource
                {
                    Kind = Kind, Name = t.Slug,
                    Spec = new JsonObject
                    {
                        ["displayName"] = t.Name, ["active"] = t.IsActive,
                        ["maxDomains"] = t.MaxDomains, ["maxAccounts"] = t.MaxPrincipals,
                        ["quotaMb"] = t.QuotaBytes / Mb, ["outboundDailyLimit"] = t.OutboundDailyLimit,
                        ["retention"] = new JsonObject { ["lockMode"] = t.DefaultLockMode.ToString(), ["days"] = t.DefaultRetentionDays },
                        ["branding"] = new JsonObject { ["logoUrl"] = t.BrandingLogoUrl, ["primaryColor"] = t.BrandingPrimaryColor },
                        ["gal"] = dir?.IsTenantGalEnabled(t.Id) ?? true
                    }
                });
            return list;
        }
        public void Normalize(string name, JsonObject spec) { }

        public Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject merged, List<ConfigIssue> issues)
        {
            // The slug must start with a lower-case letter or digit and be 1 to 63 characters
            // long. For example, "acme-eu" passes, while "-acme" and "Acme" fail.
            if (!Regex.IsMatch(change.Name, "^[a-z0-9][a-z0-9-]{0,62}$"))
                issues.Add(ConfigIssue.Error("Tenant slug must be lower-case letters, digits and dashes.", Kind, change.Name, null));
            // The lock mode is checked only when a retention object is present. Problems are added
            // to issues rather than thrown, so several can be reported at once.
            if (merged["retention"] is JsonObject r && !Spec.IsEnum<BlobLockMode>(Spec.Str(r, "lockMode")))
                issues.Add(ConfigIssue.Error($"retention.lockMode must be one of {string.Join(", ", Enum.GetNames<BlobLockMode>())}.", Kind, change.Name, "retention.lockMode"));
            return Task.CompletedTask;
        }

        public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
        {
            // The slug match ignores case, so an existing tenant keeps its stored slug and Id.
            var existing = (await ctx.TenantsAsync()).FirstOrDefault(t => t.Slug.Equals(change.Name, StringComparison.OrdinalIgnoreCase));
            // A missing retention or branding object becomes empty, so the nested reads below fall
            // back to defaults.
            var r = m["retention"] as JsonObject ?? [];
            var br = m["branding"] as JsonObject ?? [];
            // Most fields use the spec value, then the existing value, then a default. Active and
            // branding do not fall back to the existing record: active defaults to true and
            // branding is taken from the spec alone. For example, quotaMb 2048 gives 2048 ×
            // 1,048,576 = 2,147,483,648 bytes.
            var t2 = new Tenant
            {
                Id = existing?.Id ?? Guid.CreateVersion7(),
                Slug = existing?.Slug ?? change.Name.ToLowerInvariant(),
                Name = Spec.Str(m, "displayName") ?? existing?.Name ?? change.Name,
                IsActive = Spec.Bool(m, "active") ?? true,
                MaxDomains = Spec.Int(m, "maxDomains") ?? existing?.MaxDomains ?? 100,
                MaxPrincipals = Spec.Int(m, "maxAccounts") ?? existing?.MaxPrincipals ?? 10_000,
                QuotaBytes = Spec.Long(m, "quotaMb") is { } q ? q * Mb : existing?.QuotaBytes ?? 100L * 1024 * Mb, // default 100 GiB
                OutboundDailyLimit = Spec.Int(m, "outboundDailyLimit") ?? existing?.OutboundDailyLimit ?? 25_000,
                DefaultLockMode = Spec.Enum(Spec.Str(r, "lockMode"), existing?.DefaultLockMode ?? BlobLockMode.None),
                DefaultRetentionDays = Spec.Int(r, "days") ?? existing?.DefaultRetentionDays ?? 0,
                BrandingLogoUrl = Spec.Str(br, "logoUrl"),
                BrandingPrimaryColor = Spec.Str(br, "primaryColor"),
                CreatedAtUtc = existing?.CreatedAtUtc ?? DateTimeOffset.UtcNow
            };
            await ctx.Store.UpsertTenantAsync(t2, ctx.Ct);
            // Runs after the upsert and uses t2.Id, which is a new version-7 Guid for a new
            // tenant. The step is skipped when gal is absent or no DirectoryService is available.
            if (Spec.Bool(m, "gal") is { } gal && ctx.Find<DirectoryService>() is { } dir)
                await dir.SetTenantGalEnabledAsync(t2.Id, gal, ctx.Ct);
        }
    }
}
