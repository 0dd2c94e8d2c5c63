/*
 * Two config-as-code handlers turn directory rules into JSON resources and back: global address
 * list visibility rules and room/equipment access rules. Each handler exports every tenant's
 * stored rules by rendering the viewer and target references as text. Incoming specs are
 * lowercased and list-normalized, then validated against existing or planned tenants and
 * references. Changes are applied or deleted through DirectoryService. Validation accepts
 * references that exist only as planned changes, but apply resolves every reference and throws if
 * one is still missing. The two handlers share one shape; resource rules also accept group
 * references and carry categories and an access level.
 */
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>Rules that decide which directory entries a viewer sees in the global address list.</summary>
internal sealed class GalRuleHandler : IConfigKindHandler
{
    public string Kind => "GalVisibilityRule";
    public string Area => "directory";
    public int Order => 45;
    public bool Singleton => false;
    public bool Deletable => true;
    public IReadOnlyCollection<string> SecretFields => [];
    public string Description => "Global address list visibility: the viewer (account:, domain: or tenant:) sees the targets. Without any rule a viewer sees nothing.";

    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["tenant"] = "string", ["viewer"] = "string", ["targets"] = "array", ["note"] = "string",
    };

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        // Find is used rather than Get, so export returns an empty list when the directory service
        // is absent instead of failing.
        var directory = ctx.Find<DirectoryService>();
        if (directory is null) return [];
        var result = new List<ConfigResource>();
        foreach (var tenant in await ctx.TenantsAsync())
            foreach (var rule in directory.ListRules(tenant.Id))
            {
                var targets = new List<string>();
                // Targets whose reference cannot be rendered as text are dropped silently, so the
                // exported array can be shorter than the stored list.
                foreach (var target in rule.Targets)
                    if (await ConfigRefs.ToTextAsync(ctx, target) is { } text) targets.Add(text);
                // Sorting targets gives the same order on every export of an unchanged rule; a
                // viewer that cannot be rendered becomes a null field.
                result.Add(new ConfigResource
                {
                    Kind = Kind, Name = ctx.NameOf(Kind, rule.Id), Spec = new JsonObject
                    {
                        ["tenant"] = tenant.Slug,
                        ["viewer"] = await ConfigRefs.ToTextAsync(ctx, rule.Viewer),
                        ["targets"] = Spec.SortedArray(targets),
                        ["note"] = rule.Note,
                    }
                });
            }
        return result;
    }

    public void Normalize(string name, JsonObject spec)
    {
        // Lowercasing viewer and tenant makes specs that differ only in case normalize to the same
        // form.
        Spec.Lower(spec, "viewer");
        Spec.Lower(spec, "tenant");
        Spec.NormalizeList(spec, "targets", true);
    }

    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        // A delete carries no spec worth checking, so it skips validation entirely.
        if (change.Action == ConfigAction.Delete) return;
        // A tenant passes if it is stored now or is planned as a Tenant resource in the same
        // change set; a missing slug is looked up under an empty key.
        if (await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", Spec.Str(m, "tenant") ?? string.Empty)))
            issues.Add(ConfigIssue.Error("tenant does not exist.", Kind, change.Name, "tenant"));
        // The viewer (empty when absent) and each target go through the same parser with groups
        // disallowed, which matches the viewer kinds listed in the description.
        foreach (var value in new[] { Spec.Str(m, "viewer") ?? string.Empty }.Concat(Spec.Strings(m, "targets")))
        {
            var (_, error) = await ConfigRefs.FromTextAsync(ctx, value, allowGroup: false);
            // A parse error is ignored when the reference is itself planned, because it can only
            // resolve once that change has been applied.
            if (error is not null && !ConfigRefs.IsPlanned(ctx, value))
                issues.Add(ConfigIssue.Error(error, Kind, change.Name));
        }
        // Visibility rules must have at least one target; resource rules have no such check.
        if (Spec.Strings(m, "targets").Count == 0)
            issues.Add(ConfigIssue.Error("A rule needs at least one target.", Kind, change.Name, "targets"));
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        // Get rather than Find, because apply cannot proceed without the directory service.
        var directory = ctx.Get<DirectoryService>();
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) ?? throw new InvalidOperationException("Tenant not found.");
        // Create always mints a new id, while an update reuses the id mapped to the name and mints
        // one only if the name is unknown.
        var id = change.Action == ConfigAction.Create ? ctx.NewId(Kind, change.Name) : ctx.IdOf(Kind, change.Name) ?? ctx.NewId(Kind, change.Name);
        var (viewer, viewerError) = await ConfigRefs.FromTextAsync(ctx, Spec.Str(m, "viewer") ?? string.Empty, allowGroup: false);
        // Apply has no planned-reference fallback, so a viewer that still cannot be resolved
        // throws with the parser's message.
        if (viewer is null) throw new InvalidOperationException(viewerError);
        var targets = new List<GalVisibilityRef>();
        foreach (var value in Spec.Strings(m, "targets"))
        {
            var (target, error) = await ConfigRefs.FromTextAsync(ctx, value, allowGroup: false);
            // Any unresolved target throws before SaveRuleAsync runs, so no partial rule is saved.
            targets.Add(target ?? throw new InvalidOperationException(error));
        }
        await directory.SaveRuleAsync(new GalVisibilityRule
        {
            Id = id, TenantId = tenant.Id, Viewer = viewer, Targets = targets, Note = Spec.Str(m, "note"),
        }, "config", ctx.Ct);
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        // Deleting a name with no known id does nothing; after a delete, the name mapping is
        // dropped so the name no longer points at the removed id.
        if (ctx.IdOf(Kind, change.Name) is not { } id) return;
        await ctx.Get<DirectoryService>().DeleteRuleAsync(id, "config", ctx.Ct);
        ctx.ForgetName(Kind, id);
    }
}

/// <summary>Rules for booking and viewing rooms and equipment.</summary>
internal sealed class ResourceRuleHandler : IConfigKindHandler
{
    public string Kind => "ResourceAccessRule";
    public string Area => "directory";
    public int Order => 46;
    public bool Singleton => false;
    public bool Deletable => true;
    public IReadOnlyCollection<string> SecretFields => [];
    public string Description => "Room and equipment access: the viewer (account:, group:, domain: or tenant:) may see or book the target resources (optionally only some categories).";

    public IReadOnlyDictionary<string, string> Fields { get; } = new Dictionary<string, string>
    {
        ["tenant"] = "string", ["viewer"] = "string", ["targets"] = "array",
        ["categories"] = "array", ["access"] = "string", ["note"] = "string",
    };

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        // Export mirrors the visibility handler, except that categories are also sorted and access
        // is copied as stored.
        var directory = ctx.Find<DirectoryService>();
        if (directory is null) return [];
        var result = new List<ConfigResource>();
        foreach (var tenant in await ctx.TenantsAsync())
            foreach (var rule in directory.ListResourceRules(tenant.Id))
            {
                var targets = new List<string>();
                foreach (var target in rule.Targets)
                    if (await ConfigRefs.ToTextAsync(ctx, target) is { } text) targets.Add(text);
                result.Add(new ConfigResource
                {
                    Kind = Kind, Name = ctx.NameOf(Kind, rule.Id), Spec = new JsonObject
                    {
                        ["tenant"] = tenant.Slug,
                        ["viewer"] = await ConfigRefs.ToTextAsync(ctx, rule.Viewer),
                        ["targets"] = Spec.SortedArray(targets),
                        ["categories"] = Spec.SortedArray(rule.Categories),
                        ["access"] = rule.Access,
                        ["note"] = rule.Note,
                    }
                });
            }
        return result;
    }

    public void Normalize(string name, JsonObject spec)
    {
        Spec.Lower(spec, "viewer");
        Spec.Lower(spec, "tenant");
        // Lowercasing access lets a value such as "Book" pass the AccessLevels check below.
        Spec.Lower(spec, "access");
        Spec.NormalizeList(spec, "targets", true);
        Spec.NormalizeList(spec, "categories", true);
    }

    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject m, List<ConfigIssue> issues)
    {
        if (change.Action == ConfigAction.Delete) return;
        if (await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) is null
            && !ctx.Planned.Contains(ConfigFormat.KeyOf("Tenant", Spec.Str(m, "tenant") ?? string.Empty)))
            issues.Add(ConfigIssue.Error("tenant does not exist.", Kind, change.Name, "tenant"));
        // A missing access value counts as "book" here and in apply, so omitting it always
        // validates.
        if (!ResourceAccessRule.AccessLevels.Contains(Spec.Str(m, "access") ?? "book"))
            issues.Add(ConfigIssue.Error("access must be 'see' or 'book'.", Kind, change.Name, "access"));
        // Group references are allowed here, and an empty targets list raises no error for this
        // kind.
        foreach (var value in new[] { Spec.Str(m, "viewer") ?? string.Empty }.Concat(Spec.Strings(m, "targets")))
        {
            var (_, error) = await ConfigRefs.FromTextAsync(ctx, value, allowGroup: true);
            if (error is not null && !ConfigRefs.IsPlanned(ctx, value))
                issues.Add(ConfigIssue.Error(error, Kind, change.Name));
        }
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject m)
    {
        var directory = ctx.Get<DirectoryService>();
        var tenant = await ctx.TenantBySlugAsync(Spec.Str(m, "tenant")) ?? throw new InvalidOperationException("Tenant not found.");
        // Id selection follows the same create-or-reuse rule as visibility rules.
        var id = change.Action == ConfigAction.Create ? ctx.NewId(Kind, change.Name) : ctx.IdOf(Kind, change.Name) ?? ctx.NewId(Kind, change.Name);
        var (viewer, viewerError) = await ConfigRefs.FromTextAsync(ctx, Spec.Str(m, "viewer") ?? string.Empty, allowGroup: true);
        if (viewer is null) throw new InvalidOperationException(viewerError);
        var targets = new List<GalVisibilityRef>();
        foreach (var value in Spec.Strings(m, "targets"))
        {
            var (target, error) = await ConfigRefs.FromTextAsync(ctx, value, allowGroup: true);
            // An unresolved target aborts the apply before anything is saved.
            targets.Add(target ?? throw new InvalidOperationException(error));
        }
        // Categories are stored as the normalized strings from the spec, and access falls back to
        // "book" when absent.
        await directory.SaveResourceRuleAsync(new ResourceAccessRule
        {
            Id = id, TenantId = tenant.Id, Viewer = viewer, Targets = targets,
            Categories = Spec.Strings(m, "categories"), Access = Spec.Str(m, "access") ?? "book",
            Note = Spec.Str(m, "note"),
        }, "config", ctx.Ct);
    }

    public async Task DeleteAsync(ConfigContext ctx, ConfigChange change)
    {
        // Same no-op-on-unknown-name behaviour as visibility rule deletion, followed by dropping
        // the name mapping.
        if (ctx.IdOf(Kind, change.Name) is not { } id) return;
        await ctx.Get<DirectoryService>().DeleteResourceRuleAsync(id, "config", ctx.Ct);
        ctx.ForgetName(Kind, id);
    }
}
