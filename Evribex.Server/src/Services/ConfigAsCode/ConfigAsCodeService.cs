/*
 * Reads the running configuration through per-kind handlers, diffs a desired document set against
 * it to build a plan, and applies that plan with newest-first rollback. Export, plan and apply
 * each start by building a ConfigContext, and plan and apply share PlanCoreAsync. ApplyAsync runs
 * one apply at a time under a lock: it re-plans, stops on errors or when nothing changed, applies
 * each change in plan order, runs deferred callbacks, refreshes caches, saves state only on
 * success, and writes audit entries. A JSON state file in the data directory holds a random key,
 * keyed fingerprints of resolved secrets and a name map. A tenant scope narrows handlers to
 * ConfigTenantScope.Kinds and filters or refuses resources.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage;
using Evribex.Storage.Caching;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// The configuration-as-code engine: sees the running configuration as
/// kind-tagged documents (<see cref="ConfigHandlers"/>), diffs a desired set
/// against it (<see cref="PlanAsync"/>), and applies a plan with snapshot rollback
/// (<see cref="ApplyAsync"/>).
/// </summary>
public sealed partial class ConfigAsCodeService
{
    /// <summary>
    /// Used as the target of the summary audit entry when the caller gives no client info.
    /// </summary>
    public const string AuditCategory = "config";
    private readonly IServiceProvider _services;
    private readonly ILogger<ConfigAsCodeService> _logger;
    private readonly string _dataDirectory;
    private readonly string _statePath;
    /// <summary>
    /// Environment reader handed to secret resolution, so env secretRefs are read through this
    /// delegate.
    /// </summary>
    private readonly Func<string, string?> _readEnv;
    /// <summary>
    /// Allows one apply at a time in this instance; PlanAsync and the export methods do not take
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    public ConfigAsCodeService(IServiceProvider services, IOptions<StorageOptions> storage, ILogger<ConfigAsCodeService> logger)
    {
        _services = services;
        _logger = logger;
        _dataDirectory = storage.Value.DataDirectory;
        _statePath = Path.Combine(_dataDirectory, "config-as-code-state.json");
        _readEnv = Environment.GetEnvironmentVariable;
        // Sorted by Order, then by Kind ordinally, so exports and plans visit kinds in a fixed
        // order. ToDictionary throws if two handlers share a kind.
        Handlers = ConfigHandlers.All().OrderBy(h => h.Order).ThenBy(h => h.Kind, StringComparer.Ordinal).ToList();
        ByKind = Handlers.ToDictionary(h => h.Kind, StringComparer.Ordinal);
    }

    public IReadOnlyList<IConfigKindHandler> Handlers { get; }
    public IReadOnlyDictionary<string, IConfigKindHandler> ByKind { get; }
    /// <summary>
    /// Recomputed on each access: the distinct areas in handler order.
    /// </summary>
    public IReadOnlyList<string> AllAreas => Handlers.Select(h => h.Area).Distinct().ToList();

    // Server-wide configuration belongs to the super administrator: it never
    // appears in a tenancy export and is never applied from a tenancy
    // document. ConfigTenantScope filters and refuses on top of this.
    private async Task<ConfigContext> ContextAsync(Principal caller, ConfigRunOptions? options, CancellationToken ct)
    {
        // With null options, Force is false and there is no caller key or tenant scope.
        var ctx = new ConfigContext
        {
            Services = _services,
            Store = _services.GetRequiredService<IMailStore>(),
            Caller = caller,
            Force = options?.Force ?? false,
            CallerKeyId = options?.CallerKeyId,
            TenantScope = options?.TenantScope
        };
        var state = await LoadStateAsync();
        // A fresh copy, so handlers can change ctx.Names freely; ApplyAsync writes it back to the
        // state only after a successful apply.
        ctx.Names = new Dictionary<string, string>(state.Names, StringComparer.Ordinal);
        ctx.Ct = ct;
        return ctx;
    }

    public IReadOnlyList<string> UnknownAreas(IEnumerable<string> areas)
        => (areas ?? Array.Empty<string>()).Where(a => !AllAreas.Contains(a.Trim().ToLowerInvariant())).ToList();

    private IEnumerable<IConfigKindHandler> HandlersFor(IReadOnlyCollection<string>? areas, Guid? tenantScope = null)
    {
        // A null or empty area list selects every handler, and area names match
        // case-insensitively. With a tenant scope, only kinds listed in ConfigTenantScope.Kinds
        // remain.
        var selected = areas is { Count: > 0 }
            ? Handlers.Where(h => areas.Contains(h.Area, StringComparer.OrdinalIgnoreCase))
            : Handlers;
        return selected.Where(h => tenantScope is null || ConfigTenantScope.Kinds.Contains(h.Kind));
    }

    // ---------- export ----------

    /// <summary>Read the running configuration as documents (secrets omitted).</summary>
    public async Task<(List<ConfigResource> Resources, List<string> Areas)> ExportAsync(Principal caller, IReadOnlyCollection<string>? areas, CancellationToken ct, Guid? tenantScope = null)
    {
        var ctx = await ContextAsync(caller, new(TenantScope: tenantScope), ct);
        var handlers = HandlersFor(areas, tenantScope).ToList();
        var resources = new List<ConfigResource>();
        foreach (var handler in handlers)
        {
            // Handlers run in their sorted order, and each handler's resources are sorted by name
            // case-insensitively before being appended.
            var exported = (IEnumerable<ConfigResource>)await handler.ExportAsync(ctx);
            if (tenantScope is not null)
                exported = await ConfigTenantScope.FilterAsync(ctx, exported);
            resources.AddRange(exported.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase));
        }
        // The area list comes from the selected handlers, so it includes areas whose handlers
        // exported nothing.
        return (resources, handlers.Select(h => h.Area).Distinct().ToList());
    }

    public async Task<string> ExportYamlAsync(Principal caller, IReadOnlyCollection<string>? areas, CancellationToken ct, Guid? tenantScope = null)
    {
        var (resources, used) = await ExportAsync(caller, areas, ct, tenantScope);
        return ConfigYaml.Write(resources, used,
            "evribex configuration (apiVersion evribex/v1). Secrets are never exported: set them with\n" +
            "secretRef: {env: NAME} or secretRef: {file: path}. Apply with: evribex-cli config apply -f <file>");
    }

    /// <summary>File name (area + ".yaml") to document text for each exported area.</summary>
    public async Task<SortedDictionary<string, string>> ExportSplitAsync(Principal caller, IReadOnlyCollection<string>? areas, CancellationToken ct, Guid? tenantScope = null)
    {
        var (resources, used) = await ExportAsync(caller, areas, ct, tenantScope);
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var area in used)
        {
            // Resources are grouped by the area of their kind's handler; an area with no resources
            // still gets a file.
            var sub = resources.Where(r => ByKind[r.Kind].Area == area).ToList();
            files[area + ".yaml"] = ConfigYaml.Write(sub, [area], $"evribex configuration, area '{area}' (apiVersion evribex/v1)");
        }
        return files;
    }

    // ---------- plan ----------

    public async Task<ConfigPlan> PlanAsync(Principal caller, ConfigDocumentSet set, ConfigRunOptions? options, CancellationToken ct)
    {
        // Plans without taking the apply lock.
        var ctx = await ContextAsync(caller, options, ct);
        return await PlanCoreAsync(ctx, set, options);
    }

    /// <summary>
    /// Checks the documents, reads the running configuration of the kinds involved, resolves the
    /// secret references and computes the changes; every change is then checked by its kind.
    /// </summary>
    private async Task<ConfigPlan> PlanCoreAsync(ConfigContext ctx, ConfigDocumentSet set, ConfigRunOptions? options)
    {
        // Structural issues are kept, and planning goes on, so one plan reports every problem at
        // once.
        var issues = ConfigSchema.ValidateStructure(set, ByKind);
        var tenantScope = options?.TenantScope;

        // Desired objects: known kinds only, refused ones left out, each in its canonical form.
        var desired = new List<ConfigResource>();
        foreach (var resource in set.Resources)
        {
            // Documents of unknown kinds are skipped here.
            if (!ByKind.TryGetValue(resource.Kind, out var handler))
                continue;
            if (tenantScope is not null && await ConfigTenantScope.CheckDesiredAsync(ctx, resource) is { } refused)
            {
                issues.Add(refused);
                continue;
            }
            // Normalize runs on the spec before diffing, so the diff compares canonical forms; the
            // key is also recorded in ctx.Planned.
            handler.Normalize(resource.Name, resource.Spec);
            ctx.Planned.Add(resource.Key);
            desired.Add(resource);
        }

        // The running configuration of the selected areas and of every kind the documents name.
        var desiredKinds = desired.Select(r => r.Kind).ToHashSet(StringComparer.Ordinal);
        var selected = HandlersFor(options?.Areas, tenantScope).ToList();
        // The current state is read for the selected areas plus every kind the documents name;
        // Distinct drops a handler that appears in both.
        var handlers = selected.Concat(Handlers.Where(h => desiredKinds.Contains(h.Kind))).Distinct().ToList();
        var current = new List<ConfigResource>();
        foreach (var handler in handlers)
        {
            var exported = (IEnumerable<ConfigResource>)await handler.ExportAsync(ctx);
            if (tenantScope is not null)
                exported = await ConfigTenantScope.FilterAsync(ctx, exported);
            current.AddRange(exported);
        }

        // Secret references: resolved values per object, and the ones whose stored fingerprint
        // shows them unchanged.
        var state = await LoadStateAsync();
        // Resolved secret values, keyed by resource key and then by secret field path.
        var secrets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var unchangedSecrets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var resource in desired)
        {
            var handler = ByKind[resource.Kind];
            foreach (var (path, secretRef) in ConfigDiff.ExtractSecretRefs(resource.Spec))
            {
                // A secretRef placed on a field the kind does not declare as secret is an error,
                // and the value is not resolved.
                if (!ConfigSecretPaths.Declared(handler.SecretFields, path))
                {
                    issues.Add(ConfigIssue.Error($"'{path}' is not a secret field of {resource.Kind}.", resource.Kind, resource.Name, path, resource.Source));
                    continue;
                }
                if (ConfigSecrets.RefKey(secretRef) is not { } refKey)
                {
                    issues.Add(ConfigIssue.Error("secretRef needs exactly one of 'env' or 'file'.", resource.Kind, resource.Name, path, resource.Source));
                    continue;
                }
                // Resolution may use secrets supplied with the options, files under the data
                // directory or environment variables; a null value means failure.
                var value = ConfigSecrets.Resolve(refKey, options?.SuppliedSecrets, _dataDirectory, _readEnv, out var error);
                if (value is null)
                {
                    issues.Add(ConfigIssue.Error(error ?? "Secret not found.", resource.Kind, resource.Name, path, resource.Source));
                    continue;
                }
                if (!secrets.TryGetValue(resource.Key, out var values))
                    secrets[resource.Key] = values = new Dictionary<string, string>(StringComparer.Ordinal);
                values[path] = value;
                // State key is the resource key, then "#", then the field path. A stored
                // fingerprint matching the one computed with the state's key marks that secret
                // unchanged.
                var stateKey = resource.Key + "#" + path;
                if (state.Secrets.TryGetValue(stateKey, out var stored)
                    && stored == ConfigSecrets.Fingerprint(state.KeyBytes, resource.Key, path, value))
                    unchangedSecrets.Add(stateKey);
            }
        }

        // Pruning covers the kinds of the selected areas, or of the areas the documents declare.
        var pruneAreas = new HashSet<string>((options?.Areas ?? []).Concat(set.ManifestAreas), StringComparer.OrdinalIgnoreCase);
        var pruneKinds = selected.Where(h => pruneAreas.Contains(h.Area)).Select(h => h.Kind).ToHashSet(StringComparer.Ordinal);
        var kinds = handlers.ToDictionary(h => h.Kind, h => new ConfigKindInfo(h.Kind, h.Area, h.Order, h.Singleton, h.Deletable), StringComparer.Ordinal);
        var plan = ConfigDiff.Compute(desired, current, kinds, pruneKinds, options?.Prune ?? false, secrets, unchangedSecrets);
        // Earlier issues go ahead of those found by the diff.
        plan.Issues.InsertRange(0, issues);

        // Every change that is not a delete is checked by its handler against the merged current
        // and desired spec.
        foreach (var change in plan.Changes.Where(c => c.Action != ConfigAction.Delete && c.Desired is not null))
            await ByKind[change.Kind].ValidateAsync(ctx, change, ConfigDiff.Merge(change.Current, change.Desired!), plan.Issues);
        if (tenantScope is not null)
            ConfigTenantScope.CheckPlan(plan);
        return plan;
    }

    // ---------- apply ----------

    /// <summary>Apply the plan, with snapshot rollback when any change fails.</summary>
    public async Task<ConfigApplyResult> ApplyAsync(Principal caller, ConfigDocumentSet set, ConfigRunOptions? options, string? clientInfo, CancellationToken ct)
    {
        // A cancelled wait throws before the try, so Release is not called for a lock that was
        // never taken.
        await _applyLock.WaitAsync(ct);
        try
        {
            var ctx = await ContextAsync(caller, options, ct);
            // Re-planning inside the lock makes the plan reflect the configuration as it is at
            // apply time.
            var plan = await PlanCoreAsync(ctx, set, options);
            var result = new ConfigApplyResult { Plan = plan };

            // This early return skips the state save, the cache refresh and the audit.
            if (plan.HasErrors)
            {
                result.Error = "Validation failed; nothing was applied.";
                return result;
            }
            if (!plan.HasChanges)
            {
                result.Ok = true;
                return result;
            }

            var done = new List<ConfigChange>();
            // A separate state copy whose fingerprints are updated change by change; it is saved
            // only if the whole apply succeeds.
            var state = await LoadStateAsync();
            try
            {
                foreach (var change in plan.Changes)
                {
                    var handler = ByKind[change.Kind];
                    if (change.Action == ConfigAction.Delete)
                        await handler.DeleteAsync(ctx, change);
                    else
                        await handler.ApplyAsync(ctx, change, ConfigDiff.Merge(change.Current, change.Desired));
                    // Handler caches in the context are invalidated after each change, so the next
                    // change sees fresh data.
                    ctx.Invalidate();
                    // done tracks completed changes, and its count is the index of the change that
                    // failed.
                    done.Add(change);
                    result.Applied.Add($"{change.Action.ToString().ToLowerInvariant()} {change.Kind} {change.Name}");

                    // Persisted metadata follows. A failure past this point
                    // is still covered by the rollback below.
                    foreach (var (field, value) in change.Secrets)
                        state.Secrets[change.Key + "#" + field] = ConfigSecrets.Fingerprint(state.KeyBytes, change.Key, field, value);
                    // A deleted object drops every fingerprint stored under its key prefix.
                    if (change.Action == ConfigAction.Delete)
                        foreach (var stale in state.Secrets.Keys.Where(k => k.StartsWith(change.Key + "#", StringComparison.Ordinal)).ToList())
                            state.Secrets.Remove(stale);
                }

                // Deferred callbacks run only after every change succeeded; one that throws
                // triggers the rollback of all done changes.
                foreach (var after in ctx.After)
                    await after();
                ctx.After.Clear();
                state.Names = ctx.Names;
                result.Ok = true;
            }
            catch (Exception ex)
            {
                // ElementAtOrDefault(done.Count) names the failing change. With three changes and
                // one done, index 1 is reported; if a deferred callback failed after all changes,
                // it is null and the message fields are blank.
                var failed = plan.Changes.ElementAtOrDefault(done.Count);
                result.Error = $"{failed?.Action} {failed?.Kind} {failed?.Name} failed: {ex.Message}";
                _logger.LogWarning(ex, "Configuration apply failed at {Kind} {Name}; rolling back {Count} change(s)", failed?.Kind, failed?.Name, done.Count);
                await RollbackAsync(ctx, done, result);
                result.RolledBack = true;
            }
            finally
            {
                // Reload caches and notify the rest of a cluster; runs on the
                // rollback path too, because earlier changes may have been
                // applied before the failure.
                await RefreshCachesAsync(ct);
            }

            // On rollback the updated fingerprints and names are thrown away.
            if (result.Ok)
                await SaveStateAsync(state);
            // Audit runs after both success and rollback.
            await AuditAsync(caller, plan, result, clientInfo, options?.TenantScope, ct);
            return result;
        }
        finally
        {
            _applyLock.Release();
        }
    }

    /// <summary>Undo completed changes newest-first from the captured snapshots.</summary>
    private async Task RollbackAsync(ConfigContext ctx, List<ConfigChange> done, ConfigApplyResult result)
    {
        // Newest first, so later changes that may depend on earlier ones are undone before them.
        for (int i = done.Count - 1; i >= 0; i--)
        {
            var change = done[i];
            var handler = ByKind[change.Kind];
            try
            {
                switch (change.Action)
                {
                    // A create is undone by deleting the created object, using its desired spec as
                    // the current snapshot; non-deletable kinds fall to the default case.
                    case ConfigAction.Create when handler.Deletable:
                        await handler.DeleteAsync(ctx, new ConfigChange { Action = ConfigAction.Delete, Kind = change.Kind, Name = change.Name, Order = change.Order, Current = change.Desired });
                        break;
                    case ConfigAction.Update:
                        // An update is undone by reapplying the captured current spec as the
                        // desired one.
                        await handler.ApplyAsync(ctx, new ConfigChange { Action = ConfigAction.Update, Kind = change.Kind, Name = change.Name, Order = change.Order, Desired = change.Current, Current = change.Current }, change.Current!);
                        break;
                    case ConfigAction.Delete:
                        // A delete is undone by recreating the object from its captured spec.
                        await handler.ApplyAsync(ctx, new ConfigChange { Action = ConfigAction.Create, Kind = change.Kind, Name = change.Name, Order = change.Order, Desired = change.Current! }, change.Current!);
                        break;
                    default:
                        // This includes creates on kinds that are not deletable.
                        result.RollbackErrors.Add($"{change.Kind} {change.Name}: cannot be undone automatically.");
                        break;
                }
                ctx.Invalidate();
            }
            catch (Exception ex)
            {
                // A failed undo is recorded, and rollback goes on with the older changes.
                result.RollbackErrors.Add($"{change.Kind} {change.Name}: {ex.Message}");
            }
        }
        // Cache reload and cluster broadcast are handled by the caller's
        // finally block, on every path.
    }

    /// <summary>Reload the server's own caches from the store and tell the rest of a cluster.</summary>
    private async Task RefreshCachesAsync(CancellationToken ct)
    {
        try
        {
            // Both services are optional; missing ones are skipped.
            var hot = _services.GetService<HotPathCache>();
            if (hot is not null)
                await hot.RefreshAsync(ct);
            var coordinator = _services.GetService<IClusterCoordinator>();
            if (coordinator is not null && coordinator.IsClusterActive)
                await coordinator.BroadcastInvalidationAsync("hotcache", ct);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so this call from ApplyAsync's finally block cannot
            // replace its result or exception.
            _logger.LogWarning(ex, "Cache refresh after configuration apply failed");
        }
    }

    private async Task AuditAsync(Principal caller, ConfigPlan plan, ConfigApplyResult result, string? clientInfo, Guid? tenantScope, CancellationToken ct)
    {
        try
        {
            var audit = _services.GetService<ConfigAuditWriter>();
            if (audit is null)
                return;
            // On success every change is audited; on failure only as many as were applied before
            // the failure, all marked unsuccessful.
            foreach (var c in plan.Changes.Take(result.Ok ? plan.Changes.Count : result.Applied.Count))
            {
                // At most 20 field paths, with secret fields marked but their values left out.
                var fields = string.Join(", ", c.Fields.Select(f => f.Secret ? f.Path + " (secret)" : f.Path).Take(20));
                await audit.WriteAsync(caller, $"config.{c.Action.ToString().ToLowerInvariant()}", $"{c.Kind}/{c.Name}",
                    c.Action == ConfigAction.Update ? "fields: " + fields : c.Action.ToString(), result.Ok, ct, tenantScope);
            }
            var summary = result.Ok
                ? $"{plan.Creates} created, {plan.Updates} updated, {plan.Deletes} deleted"
                : "failed" + (result.RolledBack ? ", rolled back" : "") + ": " + result.Error;
            // One summary entry follows the per-change entries.
            await audit.WriteAsync(caller, "config.apply", clientInfo ?? AuditCategory, summary, result.Ok, ct, tenantScope);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Writing the configuration audit entries failed");
        }
    }

    // ---------- state file (secret fingerprints + natural-key identities) ----------

    private sealed class StateFile
    {
        /// <summary>
        /// Base64 of 32 random bytes that keys the secret fingerprints.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public Dictionary<string, string> Secrets { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> Names { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Decoded on each access and not serialized.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[] KeyBytes => Convert.FromBase64String(Key);
    }

    private async Task<StateFile> LoadStateAsync()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var json = await File.ReadAllTextAsync(_statePath);
                var loaded = JsonSerializer.Deserialize<StateFile>(json);
                // A file with an empty key is ignored, and a new state with a fresh key and no
                // fingerprints is used, so every secret shows as changed once.
                if (loaded is { Key.Length: > 0 })
                {
                    // Rebuilt with an ordinal comparer; a missing map becomes empty.
                    loaded.Secrets = new Dictionary<string, string>(loaded.Secrets ?? [], StringComparer.Ordinal);
                    loaded.Names = new Dictionary<string, string>(loaded.Names ?? [], StringComparer.Ordinal);
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Configuration state file unreadable; secrets will show as changed once");
        }
        return new StateFile { Key = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) };
    }

    private async Task SaveStateAsync(StateFile state)
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            // Written to a temporary file and then moved over the old one, so the state file is
            // replaced in one step.
            var tmp = _statePath + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _statePath, true);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the apply result stays Ok.
            _logger.LogWarning(ex, "Saving the configuration state file failed");
        }
    }

    // ---------- shared helpers ----------

    private static bool TryGetPath(JsonObject obj, string path, out JsonNode? value)
    {
        // Walks a dotted path such as "a.b.c". It returns false when a segment is missing or a
        // parent is not an object; a present JSON null returns true with a null value.
        value = null;
        JsonNode? node = obj;
        foreach (var part in path.Split('.'))
        {
            if (node is not JsonObject o || !o.TryGetPropertyValue(part, out node))
                return false;
        }
        value = node;
        return true;
    }

    private static void RemovePath(JsonObject obj, string path)
    {
        // Walks to the parent of the last segment; a missing or non-object parent makes this a
        // no-op.
        var parts = path.Split('.');
        JsonObject? node = obj;
        for (int i = 0; i < parts.Length - 1 && node is not null; i++)
            node = node[parts[i]] as JsonObject;
        node?.Remove(parts[^1]);
    }

    /// <summary>
    /// A missing "active" counts as active, and a missing "type" counts as "user".
    /// </summary>
    internal static bool IsActiveServerAdmin(JsonObject? spec) =>
        spec is not null
        && Spec.Str(spec, "role") == "ServerAdmin"
        && Spec.Bool(spec, "active") != false
        && (Spec.Str(spec, "type") ?? "user") == "user";

    /// <summary>Refuse to leave the server with no active super administrator (unless forced).</summary>
    private static Task CheckGlobalSafetyAsync(ConfigContext ctx, ConfigPlan plan, List<ConfigResource> desired, List<ConfigResource> current)
    {
        // Starts from the current accounts, then overlays each planned account change to get the
        // resulting set.
        var admins = current.Where(c => c.Kind == "Account")
            .ToDictionary(c => c.Key, c => c.Spec, StringComparer.Ordinal);
        foreach (var ch in plan.Changes.Where(c => c.Kind == "Account"))
        {
            if (ch.Action == ConfigAction.Delete)
                admins.Remove(ch.Key);
            else
                admins[ch.Key] = ConfigDiff.Merge(ch.Current, ch.Desired);
        }
        // Checks only when the plan deletes an account or changes one that is an active admin now.
        // For example, changing the only admin's role makes touchesAdmins true and leaves no admin
        // in the merged set, so an issue is added.
        bool touchesAdmins = plan.Changes.Any(c => c.Kind == "Account" && (IsActiveServerAdmin(c.Current) || c.Action == ConfigAction.Delete));
        if (touchesAdmins && !admins.Values.Any(IsActiveServerAdmin))
        {
            var message = "The plan would leave no active server administrator.";
            // Force turns the error into a warning.
            plan.Issues.Add(ctx.Force ? ConfigIssue.Warning(message + " Applied anyway (--force).") : ConfigIssue.Error(message + " Use --force to override."));
        }
        return Task.CompletedTask;
    }
}
