/*
 * Exports active API-key principals as config resources and applies file-driven changes back to
 * them, limited to label and scope edits plus revocation. Export builds each spec from the
 * principal, its scope entry, its oldest app password and the linked user. ValidateAsync rejects
 * creation, self-revocation, read-only edits and bad scope lists. ApplyAsync then updates the
 * display name and scope entry, and DeleteAsync removes the key's passwords and scope entry,
 * soft-deletes the principal and forgets its name.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Evribex.Core.Domain;

namespace Evribex.Server.Services.ConfigAsCode;

internal sealed class ApiKeyHandler : IConfigKindHandler
{
    public string Kind => "ApiKey";
    public string Area => "integrations";
    public int Order => 120;
    public bool Singleton => false;
    public bool Deletable => true;
    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["label"] = "string", ["tenant"] = "string", ["role"] = "string", ["mode"] = "string",
        ["user"] = "string", ["scopes"] = "array", ["allowedCidrs"] = "array", ["expiresAt"] = "string"
    };
    public IReadOnlyCollection<string> SecretFields => [];

    public string Description =>
        "API key metadata (never the secret): label and scopes can be changed, removing the document revokes the " +
        "key with --prune. New keys are created in the admin UI.";

    /// <summary>
    /// Top-level spec keys whose changes ValidateAsync rejects, leaving only label and scopes
    /// editable.
    /// </summary>
    private static readonly string[] ReadOnly = ["tenant", "role", "mode", "user", "allowedCidrs", "expiresAt"];

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        var principals = await ctx.Store.ListPrincipalsAsync(cancellationToken: ctx.Ct);
        var scopes = ctx.Find<ApiKeyScopeService>();
        var list = new List<ConfigResource>();
        // Only active ApiKey principals are exported, so a soft-deleted key drops out of later
        // exports.
        foreach (var p in principals.Where(p => p.Type == PrincipalType.ApiKey && p.IsActive))
        {
            // With no scope service or entry, mode falls back to "legacy" and scopes to
            // ApiScopes.LegacyScopes.
            var scopeEntry = scopes?.Get(p.Id);
            var passwords = await ctx.Store.ListAppPasswordsAsync(p.Id, ctx.Ct);
            // The oldest app password supplies allowedCidrs and expiresAt. With none, the spec
            // gets an empty array and a null expiry.
            var password = passwords.OrderBy(x => x.CreatedAtUtc).FirstOrDefault();
            // The user is only looked up when the scope entry carries a UserId. Otherwise "user"
            // is null.
            var user = scopeEntry?.UserId is { } uid ? await ctx.Store.GetPrincipalByIdAsync(uid, ctx.Ct) : null;
            list.Add(new ConfigResource
            {
                Kind = Kind,
                Name = ctx.NameOf(Kind, p.Id),
                Spec = new JsonObject
                {
                    ["label"] = p.DisplayName,
                    ["tenant"] = await ctx.TenantSlugAsync(p.TenantId),
                    ["role"] = p.Role.ToString(),
                    ["mode"] = scopeEntry?.Mode ?? "legacy",
                    ["user"] = user?.Name.ToLowerInvariant(),
                    ["scopes"] = Spec.SortedArray(scopeEntry?.Scopes ?? ApiScopes.LegacyScopes),
                    ["allowedCidrs"] = Spec.SortedArray(password?.AllowedCidrs ?? []),
                    ["expiresAt"] = password?.ExpiresAtUtc?.ToString("O")
                }
            });
        }
        return list;
    }

    public void Normalize(string name, JsonObject spec)
    {
        Spec.NormalizeList(spec, "scopes", lower: true);
        Spec.NormalizeList(spec, "allowedCidrs", lower: true);
    }

    public Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        switch (change.Action)
        {
            case ConfigAction.Create:
                issues.Add(ConfigIssue.Error(
                    "API keys cannot be created from a file (their secret is shown only once). Create the key in " +
                    "Admin > API & Integrations, then export.", Kind, change.Name));
                break;
            case ConfigAction.Delete:
                // Only a name that resolves to an id is checked, against both the caller's key id
                // and its principal id. DeleteAsync repeats this check as a hard failure.
                if (ctx.IdOf(Kind, change.Name) is { } id &&
                    (id == ctx.CallerKeyId || id == ctx.Caller.Id))
                    issues.Add(ConfigIssue.Error("The API key running this apply cannot revoke itself.",
                        Kind, change.Name));
                break;
            default:
                // Only the first path segment is compared, so "allowedCidrs.0" counts as a change
                // to allowedCidrs.
                foreach (var f in change.Fields.Where(f =>
                             ReadOnly.Contains(f.Path.Split('.')[0])))
                    issues.Add(ConfigIssue.Error("Read-only for API keys (create a new key instead).",
                        Kind, change.Name, f.Path));
                if (change.Fields.Any(f => f.Path.Split('.')[0] == "scopes"))
                {
                    // A legacy key is still checked below, so it can collect several scope errors
                    // at once.
                    if (Spec.Str(m, "mode") == "legacy")
                        issues.Add(ConfigIssue.Error(
                            "This older key has no scopes; create an integration key instead.",
                            Kind, change.Name, "scopes"));
                    // The normalized list is discarded here; only the unknown names are used for
                    // the error.
                    ApiScopes.Normalize(Spec.Strings(m, "scopes"), out var unknown);
                    if (unknown.Count > 0)
                        issues.Add(ConfigIssue.Error($"Unknown scopes: {string.Join(", ", unknown)}.",
                            Kind, change.Name, "scopes"));
                    // This check is separate from the unknown-scope check, so an empty list and
                    // unknown names can both be reported.
                    if (Spec.Strings(m, "scopes").Count == 0)
                        issues.Add(ConfigIssue.Error("A key needs at least one scope.", Kind, change.Name, "scopes"));
                }
                break;
        }
        return Task.CompletedTask;
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        if (ctx.IdOf(Kind, change.Name) is not { } id)
            throw new InvalidOperationException("Unknown key.");
        var principal = await ctx.Store.GetPrincipalByIdAsync(id, ctx.Ct)
                        ?? throw new InvalidOperationException("Key not found.");
        // The label is written only when non-empty and different, and it is trimmed on save. The
        // comparison uses the untrimmed value, so " Ops" differs from "Ops" and gets rewritten.
        if (Spec.Str(m, "label") is { Length: > 0 } label && label != principal.DisplayName)
            await ctx.Store.UpsertPrincipalAsync(principal with { DisplayName = label.Trim() }, ctx.Ct);

        var scopes = ctx.Get<ApiKeyScopeService>();
        var entry = scopes.Get(id);
        // Keys without a scope entry, such as legacy keys, or a spec without a scopes array keep
        // their scopes untouched.
        if (entry != null && m["scopes"] is JsonArray)
        {
            var wanted = ApiScopes.Normalize(Spec.Strings(m, "scopes"), out _);
            // The comparison is order-sensitive, so only a differing list stamps UpdatedAtUtc and
            // saves the entry.
            if (!wanted.SequenceEqual(entry.Scopes))
            {
                entry.Scopes = wanted;
                entry.UpdatedAtUtc = DateTimeOffset.UtcNow;
                await scopes.SetAsync(entry, ctx.Ct);
            }
        }
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        var id = ctx.IdOf(Kind, change.Name) ?? throw new InvalidOperationException("Unknown key.");
        if (id == ctx.CallerKeyId || id == ctx.Caller.Id)
            throw new InvalidOperationException("The API key running this apply cannot revoke itself.");
        // A principal that is already gone returns quietly, before ForgetName runs.
        var key = await ctx.Store.GetPrincipalByIdAsync(id, ctx.Ct);
        if (key == null) return;
        // Passwords go first, then the scope entry if the service exists, then the principal is
        // soft-deleted. ForgetName runs last, so the name stops resolving to this id.
        foreach (var p in await ctx.Store.ListAppPasswordsAsync(id, ctx.Ct))
            await ctx.Store.DeleteAppPasswordAsync(p.Id, ctx.Ct);
        var scopes = ctx.Find<ApiKeyScopeService>();
        if (scopes != null) await scopes.RemoveAsync(id, ctx.Ct);
        await AccountHandler.SoftDeleteAsync(ctx, key);
        ctx.ForgetName(Kind, id);
    }
}
