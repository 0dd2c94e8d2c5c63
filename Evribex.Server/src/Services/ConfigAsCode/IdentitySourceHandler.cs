/*
 * Maps a tenant's identity sources between stored records and config-as-code resources. Export
 * reads the sources from IdentitySourceService and turns tenant and domain ids into names. It also
 * strips the secret and runtime fields from the ldap and oidc sections. Normalize canonicalises
 * the tenant and domains, and ValidateAsync then checks those references against existing or
 * planned resources. ApplyAsync turns the names back into ids, merges each supplied section over
 * the stored one, and passes the change's secrets to the service apart from the record. Find
 * matches sources by name, ignoring case, and is shared by the secret check, apply and delete.
 */
using System.Text.Json.Nodes;
using Evribex.Core.Domain;
using Evribex.Server.Services.Identity;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>An identity source — an LDAP / Active Directory directory, or OIDC (optionally with
/// SCIM) — of a tenant; the resource's <c>metadata.name</c> is the source's <c>name</c> and its
/// tenant and domains are referenced by name. Secrets are passed as secretRef
/// (<c>ldap.bindPassword</c> / <c>oidc.clientSecret</c>); never exported; the SCIM token is rotated
/// in the admin UI.</summary>
internal sealed class IdentitySourceHandler : IConfigKindHandler
{
    public string Kind => "IdentitySource";

    public string Area => "identity";

    public int Order => 110;

    public bool Singleton => false;

    /// <summary>Deleting a source is a real (non-singleton) delete.</summary>
    public bool Deletable => true;

    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["tenant"] = "string",
        ["kind"] = "string",
        ["enabled"] = "boolean",
        ["domains"] = "array",
        ["ldap"] = "object",
        ["oidc"] = "object"
    };

    /// <summary>
    /// These paths are the same keys that SecretMatchesAsync and ApplyAsync look up.
    /// </summary>
    public IReadOnlyCollection<string> SecretFields => ["ldap.bindPassword", "oidc.clientSecret"];

    public string Description =>
        "Identity source (LDAP / Active Directory or OIDC with optional SCIM) of a tenant; metadata.name "
        + "is its name. Secrets via secretRef, SCIM tokens are rotated in the admin UI.";

    /// <summary>A directory / provider section as document JSON: no secrets are held there (each has a
    /// write-only <c>…Protected</c> twin), and a source's persisted scim token hash is runtime state,
    /// not configuration.</summary>
    private static readonly string[] Never = { "bindPasswordProtected", "clientSecretProtected", "scimTokenSha256" };

    /// <summary>
    /// Serializes the settings with the shared options and copies their properties in ordinal key
    /// order, dropping names in Never whatever their case. Null settings give a null section in the
    /// spec.
    /// </summary>
    private static JsonObject? Section(object? settings)
    {
        if (settings is null) return null;
        var full = System.Text.Json.JsonSerializer.SerializeToNode(settings, JsonSettingsHandler<object>.Json) as JsonObject ?? new JsonObject();
        var output = new JsonObject();
        // Sorting the keys keeps exported output from depending on the serializer's property
        // order.
        foreach (var (key, value) in full.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList())
        {
            // A JsonNode can belong to only one parent, so each value is cloned before it is
            // attached to the new object.
            if (!Never.Contains(key, StringComparer.OrdinalIgnoreCase)) output[key] = value?.DeepClone();
        }
        return output;
    }

    /// <summary>The legacy SCIM source is excluded from the managed set here, so it's not
    /// exported.</summary>
    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        var service = ctx.Find<IdentitySourceService>();
        if (service is null) return Array.Empty<ConfigResource>();
        var resources = new List<ConfigResource>();
        // Each remaining source becomes one resource named after the source.
        foreach (var source in service.ListSources().Where(s => s.Id != IdentitySourceService.LegacyScimSourceId))
        {
            var domains = new List<string>();
            foreach (var domainId in source.DomainIds)
            {
                // A domain id with no resolvable name is left out of the list without any error.
                var domainName = await ctx.DomainNameAsync(domainId);
                if (domainName is not null) domains.Add(domainName);
            }
            var resource = new ConfigResource { Kind = Kind, Name = source.Name };
            var spec = new JsonObject();
            spec["tenant"] = await ctx.TenantSlugAsync(source.TenantId);
            spec["kind"] = source.Kind;
            spec["enabled"] = source.Enabled;
            spec["domains"] = Spec.SortedArray(domains);
            spec["ldap"] = Section(source.Ldap);
            spec["oidc"] = Section(source.Oidc);
            resource.Spec = spec;
            resources.Add(resource);
        }
        return resources;
    }

    /// <summary>
    /// Lowercasing the tenant lets "Acme" and "acme" compare equal to the stored slug.
    /// </summary>
    public void Normalize(string name, JsonObject spec)
    {
        Spec.NormalizeList(spec, "domains", true);
        Spec.Lower(spec, "tenant");
    }

    /// <summary>Already-normalised. A tenant move is rejected; domains and kind are checked up front,
    /// the secrets land with the Apply.</summary>
    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // A delete needs only the name, so its spec is not checked.
        if (change.Action == ConfigAction.Delete) return;
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant"));
        // A tenant that is created in the same plan counts as existing. A missing tenant field is
        // looked up under an empty name.
        if (tenant is null && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", Spec.Str(m, "tenant") ?? "")))
            issues.Add(ConfigIssue.Error("tenant does not exist.", Kind, change.Name, "tenant"));
        // This only fires when the desired spec names a tenant that differs from the current one.
        // ApplyAsync also keeps the existing TenantId.
        if (change.Action == ConfigAction.Update && change.Desired?["tenant"] is not null
            && !ConfigJson.Equal(change.Current?["tenant"], change.Desired["tenant"]))
            issues.Add(ConfigIssue.Error("An identity source cannot move to another tenant.", Kind, change.Name, "tenant"));
        var kind = Spec.Str(m, "kind") ?? "";
        // Besides "ldap" and "oidc", any value equal to a public field of IdentitySourceKinds is
        // accepted. A missing kind becomes "" and fails unless some field equals that.
        if (kind != "ldap" && kind != "oidc"
            && !typeof(IdentitySourceKinds).GetFields().Any(f => Equals(f.GetValue(null), kind)))
            issues.Add(ConfigIssue.Error("kind is not a known identity source kind.", Kind, change.Name, "kind"));
        foreach (var domain in Spec.Strings(m, "domains"))
            if ((await ctx.DomainByNameAsync(domain)) is null
                && !ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", domain)))
                issues.Add(ConfigIssue.Error($"Domain '{domain}' does not exist.", Kind, change.Name, "domains"));
        // The sections are deserialized only to catch bad shapes or types, and the result is
        // discarded. An error path such as "$.port" is reported as "port".
        try
        {
            if (m["ldap"] is { } l) System.Text.Json.JsonSerializer.Deserialize<LdapSourceSettings>(l, JsonSettingsHandler<object>.Json);
            if (m["oidc"] is { } o) System.Text.Json.JsonSerializer.Deserialize<OidcSourceSettings>(o, JsonSettingsHandler<object>.Json);
        }
        catch (System.Text.Json.JsonException ex) { issues.Add(ConfigIssue.Error("Invalid value: " + ex.Message, Kind, change.Name, ex.Path?.TrimStart('$', '.'))); }
    }

    /// <summary>
    /// Returns null when the source or the service cannot be found. Any path other than
    /// ldap.bindPassword is compared against the client secret.
    /// </summary>
    public async Task<bool?> SecretMatchesAsync(ConfigContext ctx, string name, string path, string value)
    {
        var source = Find(ctx, name);
        var service = ctx.Find<IdentitySourceService>();
        if (source is null || service is null) return null;
        var saved = path == "ldap.bindPassword" ? await service.GetBindPasswordAsync(source, ctx.Ct) : await service.GetClientSecretAsync(source, ctx.Ct);
        return saved == value;
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        var service = ctx.Get<IdentitySourceService>();
        var current = Find(ctx, change.Name);
        // The tenant must still resolve on an update, even though the record keeps its current
        // TenantId.
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant"))
            ?? throw new InvalidOperationException("Tenant not found.");
        var domainIds = new List<Guid>();
        foreach (var domain in Spec.Strings(m, "domains"))
            domainIds.Add((await ctx.DomainByNameAsync(domain))?.Id ?? throw new InvalidOperationException($"Domain '{domain}' not found."));
        // An existing record keeps its Id, TenantId and CreatedAtUtc, and a new one gets a
        // version-7 Guid. An omitted enabled means true. An omitted kind falls back to the current
        // kind, then to "ldap".
        var source = new IdentitySource
        {
            Id = current?.Id ?? Guid.CreateVersion7(),
            TenantId = current?.TenantId ?? tenant.Id,
            DomainIds = domainIds,
            Name = change.Name,
            Kind = Spec.Str(m, "kind") ?? current?.Kind ?? "ldap",
            Enabled = Spec.Bool(m, "enabled") ?? true,
            Ldap = Patched<LdapSourceSettings>("ldap", current?.Ldap),
            Oidc = Patched<OidcSourceSettings>("oidc", current?.Oidc),
            CreatedAtUtc = current?.CreatedAtUtc ?? DateTimeOffset.UtcNow
        };
        // A secret that is absent from the change is passed to the service as null.
        change.Secrets.TryGetValue("ldap.bindPassword", out var bind);
        change.Secrets.TryGetValue("oidc.clientSecret", out var clientSecret);
        await service.SaveSourceAsync(source, bind, clientSecret, ctx.Ct);

        // Handles a section three ways. An absent key keeps the stored settings, and a key that is
        // present but not an object, such as null, clears them. An object is merged over the full
        // serialized stored settings, including fields Section hides on export, and the result is
        // deserialized.
        T? Patched<T>(string key, T? current) where T : class
        {
            if (m[key] is not JsonObject patch)
            {
                return m.ContainsKey(key)
                    ? null
                    : current;
            }
            var baseObject = current is null
                ? new JsonObject()
                : System.Text.Json.JsonSerializer.SerializeToNode(current, JsonSettingsHandler<object>.Json) as JsonObject ?? new JsonObject();
            return System.Text.Json.JsonSerializer.Deserialize<T>(ConfigDiff.Merge(baseObject, patch), JsonSettingsHandler<object>.Json);
        }
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var current = Find(ctx, change.Name);
        // Deleting a name that matches no source does nothing.
        if (current is not null) await ctx.Get<IdentitySourceService>().DeleteSourceAsync(current.Id, ctx.Ct);
    }

    private static IdentitySource? Find(ConfigContext ctx, string name)
    {
        var service = ctx.Find<IdentitySourceService>();
        // Names are compared ignoring case, and the first match wins.
        return service?.ListSources().FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
