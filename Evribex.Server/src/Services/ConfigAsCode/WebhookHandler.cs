/*
 * Translates webhook subscriptions between the WebhookService and config resources. Export turns
 * each stored subscription into a spec with tenant slug, lowercase user address, URL, sorted
 * events, description and enabled flag. Validation checks the URL, event names, tenant and user,
 * and accepts a tenant or user that the same import plans to create. Apply resolves the id, tenant
 * and user and upserts through the service; delete removes the subscription and drops its name
 * mapping.
 */
using Evribex.Core.Domain;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Handler for kind <c>Webhook</c>: a webhook subscription — the tenant it
/// belongs to (slug), optionally a user (address) as event scope, URL and
/// event types. The signing secret is only handled via <c>secretRef</c>
/// (stored protected with the server key in the record); the
/// import generates a secret when none is given.
/// </summary>
internal sealed class WebhookHandler : IConfigKindHandler
{
    public string Kind => "Webhook";
    public string Area => "integrations";
    public int Order => 125;
    public bool Singleton => false;
    public bool Deletable => true;

    /// <summary>
    /// This key is what validation and apply look up in change.Secrets, so a secretRef must target
    /// "secret".
    /// </summary>
    public IReadOnlyCollection<string> SecretFields => ["secret"];

    public string Description =>
        "Webhook subscription of a tenant (optionally only one user's events): URL, event types, enabled; " +
        "the signing secret via secretRef.";

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        // Find yields null when no WebhookService is available, and export then returns no
        // resources; validate and apply use Get instead.
        var svc = ctx.Find<WebhookService>(); if (svc is null) return Array.Empty<ConfigResource>();
        var list = new List<ConfigResource>();
        foreach (var w in svc.All)
        {
            // A subscription without PrincipalId, or whose principal is not found, exports a null
            // user.
            Principal? user = w.PrincipalId is { } pid ? await ctx.Store.GetPrincipalByIdAsync(pid, ctx.Ct) : null;
            list.Add(new ConfigResource
            {
                Kind = Kind, Name = ctx.NameOf(Kind, w.Id),
                Spec = new JsonObject
                {
                    ["tenant"] = await ctx.TenantSlugAsync(w.TenantId),
                    ["user"] = user?.Name.ToLowerInvariant(),
                    ["url"] = w.Url, ["events"] = Spec.SortedArray(w.Events),
                    ["description"] = w.Description, ["enabled"] = w.Enabled
                }
            });
        }
        return list;
    }

    public void Normalize(string name, JsonObject spec)
    {
        Spec.NormalizeList(spec, "events", true);
        // Lowercasing both values lets specs match the lowercase user name written by export.
        Spec.Lower(spec, "user"); Spec.Lower(spec, "tenant");
    }

    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // A delete needs no spec checks.
        if (change.Action == ConfigAction.Delete) return;
        var svc = ctx.Get<WebhookService>();
        var urlIssue = svc.ValidateUrl(Spec.Str(m, "url"));
        if (urlIssue is not null) issues.Add(ConfigIssue.Error(urlIssue, Kind, change.Name, "url"));
        var events = Spec.Strings(m, "events");
        // An empty events list is rejected as well as any name IsKnownEvent refuses; the message
        // lists the catalog names.
        if (events.Count == 0 || events.Any(e => !WebhookService.IsKnownEvent(e)))
            issues.Add(ConfigIssue.Error($"events must name known event types ({string.Join(", ", WebhookService.EventCatalog.Select(e => e.Item1))} or *).", Kind, change.Name, "events"));

        // A tenant passes if it already exists or a Tenant resource with that slug is planned in
        // this import; a missing slug is looked up under an empty key.
        if (await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", Spec.Str(m, "tenant") ?? string.Empty)))
            issues.Add(ConfigIssue.Error("tenant does not exist.", Kind, change.Name, "tenant"));
        var user = Spec.Str(m, "user");
        // The user is optional: null or empty skips the check.
        if (user is { Length: > 0 } && await ctx.Store.GetPrincipalByAddressAsync(user, ctx.Ct) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Account", user)))
            issues.Add(ConfigIssue.Error($"User '{user}' does not exist.", Kind, change.Name, "user"));

        // Only creates warn; an update without a secret raises no issue here.
        if (change.Action == ConfigAction.Create && !change.Secrets.ContainsKey("secret"))
            issues.Add(ConfigIssue.Warning("No secret given (secretRef): a random signing secret is generated that nobody knows. Set one to verify signatures.", Kind, change.Name, "secret"));
    }

    public async Task<bool?> SecretMatchesAsync(ConfigContext ctx, string name, string path, string value)
    {
        // Null means the match cannot be decided: the name has no id or the service holds no such
        // subscription.
        if (ctx.IdOf(Kind, name) is not { } id || ctx.Find<WebhookService>()?.Get(id) is not { } w) return null;
        // Any failure while unprotecting also gives null instead of false.
        try { return await ctx.Get<ServerSecretKeyring>().UnprotectAsync("webhook-secret", w.SecretProtected, ctx.Ct) == value; }
        catch { return null; }
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        // An update whose name has no known id gets a new id, as a create would.
        var id = change.Action == ConfigAction.Create ? ctx.NewId(Kind, change.Name)
               : ctx.IdOf(Kind, change.Name) ?? ctx.NewId(Kind, change.Name);
        // Unlike validation, apply accepts no planned tenant: it must exist by now, or apply
        // throws.
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) ?? throw new InvalidOperationException("Tenant not found.");
        var userName = Spec.Str(m, "user");
        // An address that resolves to no principal leaves user null.
        Guid? user = userName is { Length: > 0 } ? (await ctx.Store.GetPrincipalByAddressAsync(userName, ctx.Ct))?.Id : null;
        change.Secrets.TryGetValue("secret", out var secret);
        var err = await ctx.Get<WebhookService>().UpsertConfiguredAsync(id, tenant.Id, user,
            Spec.Str(m, "url") ?? string.Empty, Spec.Strings(m, "events"),
            Spec.Str(m, "description"), Spec.Bool(m, "enabled") ?? true,
            secret, "config:" + ctx.Caller.Name, ctx.Ct);
        // The service reports failure as a message, which is raised as an exception.
        if (err is not null) throw new InvalidOperationException(err);
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        // An unknown name means nothing is stored, so delete does nothing.
        if (ctx.IdOf(Kind, change.Name) is not { } id) return;
        await ctx.Get<WebhookService>().DeleteAsync(id, ctx.Ct);
        ctx.ForgetName(Kind, id);
    }

    /// <summary>
    /// Declared JSON types of the spec fields this kind accepts.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["tenant"] = "string", ["user"] = "string", ["url"] = "string", ["events"] = "array",
        ["description"] = "string", ["enabled"] = "boolean"
    };
}
