using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>One field's before/after value.</summary>
public sealed record ConfigFieldChange(string Path, JsonNode? Old, JsonNode? New, bool Secret = false);

public sealed class ConfigChange
{
    public required ConfigAction Action { get; init; }
    public required string Kind { get; init; }
    public required string Name { get; init; }
    public int Order { get; init; }
    public JsonObject? Desired { get; init; }
    public JsonObject? Current { get; init; }
    public List<ConfigFieldChange> Fields { get; } = new();
    public Dictionary<string, string> Secrets { get; } = new(StringComparer.Ordinal);

    public string Key => ConfigFormat.KeyOf(Kind, Name);
}

public sealed class ConfigPlan
{
    public List<ConfigChange> Changes { get; } = new();
    public List<(string Kind, string Name)> PruneCandidates { get; } = new();
    public List<ConfigIssue> Issues { get; } = new();
    public int Unchanged { get; set; }

    public bool HasErrors => Issues.Any(i => i.Severity == "error");
    public bool HasChanges => Changes.Count > 0;
    public int Creates => Changes.Count(c => c.Action == ConfigAction.Create);
    public int Updates => Changes.Count(c => c.Action == ConfigAction.Update);
    public int Deletes => Changes.Count(c => c.Action == ConfigAction.Delete);
}

/// <summary>Per-kind everything the generic differ needs to know.</summary>
public sealed record ConfigKindInfo(string Kind, string Area, int Order, bool Singleton, bool Deletable = true);

public static class ConfigDiff
{
    /// <summary>
    ///   Pulls every {environment, secretRef} leaf out of a resource spec, returning
    ///   the removed dotted path → its secretRef node. The leaves are taken out so
    ///   the diff and the etag (computed over the redacted spec) never see them.
    ///   List rows are addressed by their natural key, not their position, so a row
    ///   edit or a reorder in either the desired or current file lines up with the
    ///   row it belongs to.
    /// </summary>
    public static Dictionary<string, JsonObject> ExtractSecretRefs(JsonObject spec)
    {
        var found = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        void Walk(JsonObject obj, string prefix)
        {
            // Keys are copied to a list first because secret leaves are removed from obj inside
            // the loop, and changing a JsonObject while enumerating it throws.
            foreach (var key in obj.Select(kv => kv.Key).ToList())
            {
                var value = obj[key];
                var path = prefix.Length == 0 ? key : prefix + "." + key;
                if (ConfigJson.IsSecretRef(value))
                {
                    // The secretRef is cloned so that the returned node stays usable after its
                    // leaf is removed from the spec.
                    found[path] = (JsonObject)((JsonObject)value!)["secretRef"]!.DeepClone();
                    obj.Remove(key);
                }
                else if (value is JsonObject child)
                {
                    Walk(child, path);
                }
                else if (value is JsonArray arr)
                {
                    for (var i = 0; i < arr.Count; i++)
                    {
                        if (arr[i] is JsonObject element)
                        {
                            // The row is addressed by its item key rather than i, so a reordered
                            // list still maps each secret to the same path.
                            Walk(element, path + "[" + ConfigSecretPaths.ItemKey(element, i) + "]");
                        }
                    }
                }
            }
        }
        Walk(spec, string.Empty);
        return found;
    }

    /// <summary>
    ///   The resolved spec a saved changeset would create: the file's spec merged
    ///   over the current object. Objects merge field by field; a scalar or list in
    ///   the file replaces what the server has. An absent server object merges over
    ///   nothing, which is just the file's spec.
    /// </summary>
    public static JsonObject Merge(JsonObject? current, JsonObject desired)
    {
        // The current object is cloned so that merging never mutates the caller's spec.
        var merged = current == null ? new JsonObject() : (JsonObject)current.DeepClone();
        foreach (var (key, value) in desired)
        {
            if (value is JsonObject childDesired)
            {
                var childCurrent = merged[key] as JsonObject;
                // Only object-over-object recurses. An object over a scalar, list or missing value
                // replaces it whole.
                if (childCurrent != null)
                {
                    merged[key] = Merge(childCurrent, childDesired);
                    continue;
                }
            }

            // The clone is needed because a node that already has a parent cannot be attached to a
            // second one. A null value sets JSON null; it does not remove the key.
            merged[key] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>The changeset's update form: every leaf value that differs.</summary>
    public static List<ConfigFieldChange> FieldChanges(JsonObject? current, JsonObject desired)
    {
        var list = new List<ConfigFieldChange>();
        Compare(current, desired, string.Empty, list);
        return list;
    }

    private static void Compare(JsonObject? current, JsonObject desired, string prefix, List<ConfigFieldChange> list)
    {
        foreach (var (key, value) in desired)
        {
            var path = prefix.Length == 0 ? key : prefix + "." + key;
            // A null current, as for a create, gives null for every old value, so every desired
            // leaf is reported.
            var oldValue = (current as JsonNode)?[key];

            if (value is JsonObject childDesired)
            {
                var childCurrent = oldValue as JsonObject;
                // An empty desired object, or an object where the server has a scalar or list, is
                // compared as one value at its own path instead of leaf by leaf.
                if ((oldValue is JsonObject || oldValue is null) && childDesired.Count > 0)
                {
                    Compare(childCurrent, childDesired, path, list);
                    continue;
                }
            }

            if (!ConfigJson.Equal(oldValue, value))
            {
                list.Add(new ConfigFieldChange(path, oldValue?.DeepClone(), value?.DeepClone()));
            }
        }
    }

    /// <summary>
    ///   Reconciles the file against the server's list. Pure comparison; no I/O.
    ///   Singleton kinds never produce a create or a delete.
    /// </summary>
    public static ConfigPlan Compute(
        IReadOnlyList<ConfigResource> desired,
        IReadOnlyList<ConfigResource> current,
        IReadOnlyDictionary<string, ConfigKindInfo> kinds,
        ISet<string> pruneKinds,
        bool prune,
        IReadOnlyDictionary<string, Dictionary<string, string>>? secrets = null,
        ISet<string>? unchangedSecrets = null)
    {
        var plan = new ConfigPlan();
        // If the server lists the same key twice, the last entry wins.
        var currentByKey = new Dictionary<string, ConfigResource>(StringComparer.Ordinal);
        foreach (var resource in current)
        {
            currentByKey[resource.Key] = resource;
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var resource in desired)
        {
            // Kinds with no ConfigKindInfo are skipped silently.
            if (!kinds.TryGetValue(resource.Kind, out var info))
            {
                continue;
            }
            // The first definition of a key is planned. Each later duplicate becomes an error and
            // is not diffed.
            if (!seen.Add(resource.Key))
            {
                plan.Issues.Add(ConfigIssue.Error(
                    "Defined twice in the file.", resource.Kind, resource.Name, source: resource.Source));
                continue;
            }

            var supplied = secrets != null && secrets.TryGetValue(resource.Key, out var s) ? s : null;

            if (!currentByKey.TryGetValue(resource.Key, out var existing))
            {
                if (info.Singleton)
                {
                    plan.Issues.Add(ConfigIssue.Error(
                        "This server has no such settings object.", resource.Kind, resource.Name, source: resource.Source));
                    continue;
                }
                var create = new ConfigChange
                {
                    Action = ConfigAction.Create,
                    Kind = resource.Kind,
                    Name = resource.Name,
                    Order = info.Order,
                    Desired = resource.Spec,
                };
                foreach (var field in FieldChanges(null, resource.Spec))
                {
                    create.Fields.Add(field);
                }

                AddSecrets(create, supplied, unchangedSecrets, onlyChanged: false);
                plan.Changes.Add(create);
                continue;
            }

            var update = new ConfigChange
            {
                Action = ConfigAction.Update,
                Kind = resource.Kind,
                Name = existing.Name,
                Order = info.Order,
                Desired = resource.Spec,
                Current = existing.Spec,
            };
            foreach (var field in FieldChanges(existing.Spec, resource.Spec))
            {
                update.Fields.Add(field);
            }

            // Only secrets the stop actually changed show up in a changeset; the
            // others are re-stamped server-side exactly as they already are.
            AddSecrets(update, supplied, unchangedSecrets, onlyChanged: true);

            // Secret rows count as fields, so a changed secret alone is enough to turn this into
            // an update.
            if (update.Fields.Count > 0)
            {
                plan.Changes.Add(update);
            }
            else
            {
                plan.Unchanged++;
            }
        }

        // The sort gives a deterministic order for prune candidates. Deletes are re-sorted
        // afterwards.
        foreach (var resource in current.OrderBy(c => c.Kind, StringComparer.Ordinal).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Only non-singleton, deletable kinds that were opted into pruning and are absent from
            // the file are considered.
            if (seen.Contains(resource.Key) || !kinds.TryGetValue(resource.Kind, out var info) || info.Singleton || !info.Deletable || !pruneKinds.Contains(resource.Kind))
            {
                continue;
            }

            if (prune)
            {
                plan.Changes.Add(new ConfigChange
                {
                    Action = ConfigAction.Delete,
                    Kind = resource.Kind,
                    Name = resource.Name,
                    Order = info.Order,
                    Current = resource.Spec,
                });
            }
            else
            {
                // Without prune the object is only reported. No delete is planned.
                plan.PruneCandidates.Add((resource.Kind, resource.Name));
            }
        }

        Sort(plan.Changes);
        return plan;
    }

    /// <summary>Folds a resource's resolved (scope-filtered) secrets onto its change: every secret has an intent, whether or not its field changed.</summary>
    private static void AddSecrets(ConfigChange change, Dictionary<string, string>? values, ISet<string>? unchanged, bool onlyChanged)
    {
        if (values == null)
        {
            return;
        }
        // Ordinal key order keeps the rows stable between runs.
        foreach (var (path, value) in values.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Every supplied secret value is kept on the change, even when it gets no visible row.
            change.Secrets[path] = value;

            // In a changeset only what the stop actually changes shows as a row.
            if (!onlyChanged || unchanged == null || !unchanged.Contains(change.Key + "#" + path))
            {
                // Old and New stay null, so secret values never appear in the field list.
                change.Fields.Add(new ConfigFieldChange(path, null, null, Secret: true));
            }
        }
    }

    /// <summary>Apply order: creates and updates from the base dependency order upward; deletes reversed, so children go before their parents.</summary>
    public static void Sort(List<ConfigChange> changes)
    {
        // Example: with Order 1 for domain and 2 for account, saves run domain then account, and
        // deletes run account then domain.
        var saves = changes
            .Where(c => c.Action != ConfigAction.Delete)
            .OrderBy(c => c.Order)
            .ThenBy(c => c.Kind, StringComparer.Ordinal)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var deletes = changes
            .Where(c => c.Action == ConfigAction.Delete)
            .OrderByDescending(c => c.Order)
            .ThenBy(c => c.Kind, StringComparer.Ordinal)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The list is refilled in place, so callers holding this list see the sorted order.
        changes.Clear();
        changes.AddRange(saves);
        changes.AddRange(deletes);
    }
}
