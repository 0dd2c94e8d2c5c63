/*
 * Converts GAL-visibility references between a stored type and id and "type:value" text, both
 * ways. ToTextAsync resolves the id through the store or context and returns null for a deleted
 * principal, a domain the context does not return, or an unknown type. FromTextAsync parses text
 * back into a reference or a problem message. IsPlanned checks the same text against the keys this
 * snapshot will create.
 */
namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// GAL-visibility references as text ("account:eng@corp.example", "group:eng",
/// "domain:corp.example", "tenant:corp") and back to ids.
/// </summary>
internal static class ConfigRefs
{
    /// <summary>
    /// Principal names are lowercased in the output. The tenant case always produces text, whatever
    /// the slug lookup returns.
    /// </summary>
    public static async Task<string?> ToTextAsync(ConfigContext ctx, GalVisibilityRef r) => r.Type switch
    {
        "account" or "group" => (await ctx.Store.GetPrincipalByIdAsync(r.Id, ctx.Ct)) is { DeletedAtUtc: null } p
            ? $"{r.Type}:{p.Name.ToLowerInvariant()}" : null,
        "domain" => await ctx.DomainNameAsync(r.Id) is { } d ? $"domain:{d}" : null,
        "tenant" => $"tenant:{await ctx.TenantSlugAsync(r.Id)}",
        _ => null,
    };

    public static async Task<(GalVisibilityRef? Ref, string? Problem)> FromTextAsync(
        ConfigContext ctx, string text, bool allowGroup)
    {
        var sep = text.IndexOf(':');
        // A result of 0 or less covers both a missing colon (-1) and an empty type, as in ":eng"
        // (0).
        if (sep <= 0)
            return (null, $"'{text}' must look like account:addr, domain:name or tenant:slug{(allowGroup ? " or group:addr" : string.Empty)}.");
        var type = text[..sep].Trim().ToLowerInvariant();
        var value = text[(sep + 1)..].Trim().ToLowerInvariant();
        switch (type)
        {
            // When allowGroup is false, "group" skips this case and falls to default, so it is
            // reported as an unknown type.
            case "account" or "group" when allowGroup || type == "account":
                var p = await ctx.Store.GetPrincipalByAddressAsync(value, ctx.Ct);
                // A soft-deleted principal is reported as missing, the same as an unknown address.
                return p is null or { DeletedAtUtc: not null }
                    ? (null, $"'{value}' does not exist.")
                    : (new GalVisibilityRef { Type = type, Id = p.Id }, null);
            case "domain":
                return (await ctx.DomainByNameAsync(value)) is { } dm
                    ? (new GalVisibilityRef { Type = type, Id = dm.Id }, null)
                    : (null, $"Domain '{value}' does not exist.");
            case "tenant":
                // An empty value is rejected even when the slug lookup finds a tenant.
                return (await ctx.TenantBySlugAsync(value)) is { } t && value.Length > 0
                    ? (new GalVisibilityRef { Type = type, Id = t.Id }, null)
                    : (null, $"Tenant '{value}' does not exist.");
            default:
                return (null, $"Unknown reference type '{type}'.");
        }
    }

    /// <summary>
    /// True when the text names an object this same snapshot creates, so the
    /// reference may point forward within the documents.
    /// </summary>
    public static bool IsPlanned(ConfigContext ctx, string text)
    {
        var sep = text.IndexOf(':');
        if (sep <= 0) return false;
        var type = text[..sep].Trim().ToLowerInvariant();
        var value = text[(sep + 1)..].Trim().ToLowerInvariant();
        return type switch
        {
            "account" => ctx.Planned.Contains(ConfigFormat.KeyOf("Account", value))
                      || ctx.Planned.Contains(ConfigFormat.KeyOf("DistributionList", value)),
            "group" => ctx.Planned.Contains(ConfigFormat.KeyOf("DistributionList", value)),
            "domain" => ctx.Planned.Contains(ConfigFormat.KeyOf("Domain", value)),
            "tenant" => ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", value)),
            _ => false,
        };
    }
}
