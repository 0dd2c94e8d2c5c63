using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// A singleton settings page expressed as ONE document. All the typed values on the
/// page form a single JSON object, so the file is the page, not a file per key. The
/// page's copy uses camelCase names and writes enums by name.
///
/// Export emits every field, defaults included. On import, keys the file omits keep
/// their current values.
///
/// How the file associates with the underlying type is a per-field policy:
///
/// <code>
/// toFile / fromFile   hooks that reshape the exported document and the imported one
/// hidden              excluded from the export and the field list; import keeps the
///                     current value
/// strip               excluded from the export and the field list; import restores
///                     the current value when the file omits it. Keys ending
///                     <c>Protected</c> are always stripped.
/// secrets             paths whose values are protected with the keyring before they
///                     are stored in the document
/// </code>
/// </summary>
public sealed class JsonSettingsHandler<T>(
    string kind,
    string area,
    int order,
    string description,
    Func<ConfigContext, T> get,
    Func<ConfigContext, T, Task> save,
    IEnumerable<string>? hidden = null,
    IEnumerable<string>? strip = null,
    IReadOnlyDictionary<string, SecretTarget>? secrets = null,
    Func<ConfigContext, JsonObject, Task>? toFile = null,
    Func<ConfigContext, JsonObject, List<ConfigIssue>, Task>? fromFile = null,
    Func<ConfigContext, T, List<ConfigIssue>, Task>? validate = null,
    IReadOnlyDictionary<string, string>? fieldOverrides = null) : IConfigKindHandler
    where T : class
{
    /// <summary>The settings JSON dialect: camelCase names, case-insensitive reading,
    /// numbers also accepted as strings, and enums written and read by name.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Func<ConfigContext, T> _get = get;
    private readonly Func<ConfigContext, T, Task> _save = save;
    private readonly HashSet<string> _hidden = new(hidden ?? [], StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _strip = new(strip ?? [], StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<string, SecretTarget> _secrets = secrets ?? new Dictionary<string, SecretTarget>();
    private readonly Func<ConfigContext, JsonObject, Task>? _toFile = toFile;
    private readonly Func<ConfigContext, JsonObject, List<ConfigIssue>, Task>? _fromFile = fromFile;
    private readonly Func<ConfigContext, T, List<ConfigIssue>, Task>? _validate = validate;

    public string Kind { get; } = kind;
    public string Area { get; } = area;
    public int Order { get; } = order;
    public bool Singleton => true;
    public bool Deletable => false;

    /// <summary>The declared secret paths.</summary>
    public IReadOnlyCollection<string> SecretFields => _secrets.Keys.ToList();

    /// <summary>One line describing this kind.</summary>
    public string Description { get; } = description;

    /// <summary>The document's own fields (hidden and stripped ones excluded, since the
    /// file can't have them): path → declared scalar type.</summary>
    public IReadOnlyDictionary<string, string> Fields { get; } = Reflect(typeof(T), hidden, strip, fieldOverrides);

    private static Dictionary<string, string> Reflect(
        Type type,
        IEnumerable<string>? hidden,
        IEnumerable<string>? strip,
        IReadOnlyDictionary<string, string>? overrides)
    {
        var hiddenSet = new HashSet<string>(hidden ?? [], StringComparer.OrdinalIgnoreCase);
        var stripSet = new HashSet<string>(strip ?? [], StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Reflect is static and runs from a property initializer, so it rebuilds the hidden and
        // strip sets from the raw arguments instead of using the instance fields. Keys are matched
        // ignoring case.
        bool IsStripped(string key) => key.EndsWith("Protected", StringComparison.OrdinalIgnoreCase) || stripSet.Contains(key);
        foreach (var p in type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            var key = JsonNamingPolicy.CamelCase.ConvertName(p.Name);
            if (hiddenSet.Contains(key) || IsStripped(key)) continue;
            fields[key] = SchemaType(p.PropertyType);
        }
        // Overrides are applied after filtering, so an override can replace a reflected type or
        // list a key that hiding or stripping removed.
        foreach (var (key, scalar) in overrides ?? new Dictionary<string, string>())
            fields[key] = scalar;
        return fields;
    }

    private bool IsStripped(string key) =>
        key.EndsWith("Protected", StringComparison.OrdinalIgnoreCase) || _strip.Contains(key);

    internal static string SchemaType(Type t)
    {
        // Nullable value types report their underlying type, so int? gives "integer".
        t = Nullable.GetUnderlyingType(t) ?? t;
        if (t == typeof(bool)) return "boolean";
        if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)) return "integer";
        if (t == typeof(double) || t == typeof(decimal) || t == typeof(float)) return "number";
        // String implements IEnumerable, so it must be classified before the IEnumerable check
        // below or it would come out as "array".
        if (t == typeof(string) || t.IsEnum || t == typeof(Guid) || t == typeof(DateTimeOffset) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(char)) return "string";
        if (t.IsArray) return "array";
        // Generic dictionaries also implement IEnumerable, so they are tested first to report
        // "object" rather than "array".
        if (t.IsGenericType && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))) return "object";
        if (typeof(IEnumerable).IsAssignableFrom(t)) return "array";
        return "object";
    }

    /// <summary>The current entity as JSON — serialized rather than walking the
    /// object, so every property the type gains later is carried along automatically.</summary>
    private JsonObject Full(ConfigContext ctx) =>
        (JsonSerializer.SerializeToNode(_get(ctx), Json) as JsonObject) ?? new JsonObject();

    public async Task<IReadOnlyList<ConfigResource>> ExportAsync(ConfigContext ctx)
    {
        var spec = new JsonObject();
        // Ordinal key order makes every export list the fields in the same order.
        foreach (var (key, value) in Full(ctx).OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // Hidden keys are filtered only at the top level. Stripped keys are removed at every
            // depth by Clean.
            if (_hidden.Contains(key) || IsStripped(key)) continue;
            // The node still belongs to the Full document, and a JsonNode can have only one
            // parent, so it is cloned before it is attached to spec.
            spec[key] = Clean(value?.DeepClone());
        }
        // export hook
        if (_toFile is not null) await _toFile(ctx, spec);
        // The page is a singleton, so the export is always exactly one resource with the name
        // "server".
        return [new ConfigResource { Kind = Kind, Name = "server", Spec = spec }];
    }

    /// <summary>Copies a node with object keys in ordinal order and stripped keys left
    /// out, recursing into nested objects and arrays.</summary>
    private JsonNode? Clean(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var result = new JsonObject();
            foreach (var (key, val) in obj.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList())
            {
                if (IsStripped(key)) continue;
                result[key] = Clean(val?.DeepClone());
            }
            return result;
        }
        if (node is JsonArray arr)
        {
            var clean = new JsonArray();
            foreach (var e in arr)
                clean.Add(Clean(e?.DeepClone()));
            return clean;
        }
        return node;
    }

    public async Task ValidateAsync(ConfigContext ctx, ConfigChange change, JsonObject merged, List<ConfigIssue> issues)
    {
        try
        {
            var (entity, _) = await BuildAsync(ctx, merged, issues, change.Name);
            if (entity is not null && _validate is not null)
                await _validate(ctx, entity, issues);
        }
        catch (JsonException ex)
        {
            // The serializer's path is made relative, e.g. "$.smtp.port" becomes "smtp.port".
            issues.Add(ConfigIssue.Error("Invalid value: " + ex.Message, Kind, change.Name, ex.Path?.TrimStart('$', '.'), null));
        }
    }

    /// <summary>Merge the file's keys over the ENTIRE current document and deserialize the
    /// whole page — unmentioned fields carry their current values, so a partial document
    /// is accepted without resetting anything by omission.</summary>
    private async Task<(T? Entity, JsonObject Json)> BuildAsync(ConfigContext ctx, JsonObject merged, List<ConfigIssue> issues, string name)
    {
        var defaults = Full(ctx);
        // The base is the current stored document, not the type's defaults, so omitted keys keep
        // their current values.
        var json = ConfigDiff.Merge(defaults, merged);
        // A hidden key stays as the current document has it.
        foreach (var key in _hidden)
        {
            // The key is looked up ignoring case and written back under the current document's
            // spelling, so the file's value under that exact key is overwritten. A hidden key the
            // current document lacks is left as the file has it.
            var existing = defaults.FirstOrDefault(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (existing.Key is not null) json[existing.Key] = existing.Value?.DeepClone();
        }
        // This runs before the import hook, so the hook sees the restored stripped values.
        RestoreStripped(json, defaults);
        // import hook — reshapes the document before it's deserialized, reporting any issues.
        if (_fromFile is not null)
        {
            var local = new List<ConfigIssue>();
            await _fromFile(ctx, json, local);
            // Hook issues are re-stamped with this kind and the change name.
            issues.AddRange(local.Select(i => i with { Kind = Kind, Name = name }));
        }
        var entity = json.Deserialize<T>(Json);
        return (entity, json);
    }
    private void RestoreStripped(JsonNode? target, JsonNode? original)
    {
        // The file can't carry stripped keys, so a save must not pull them back to the
        // type's default — restore every stripped key the file omitted.
        if (target is JsonObject t && original is JsonObject o)
        {
            foreach (var (key, value) in o)
            {
                // A stripped key the file does supply is kept as given. Every other key recurses,
                // so stripped keys nested in objects and lists are restored too.
                if (IsStripped(key) && !t.ContainsKey(key)) t[key] = value?.DeepClone();
                else if (t[key] is { } child) RestoreStripped(child, value);
            }
            return;
        }
        if (target is JsonArray ta && original is JsonArray oa)
        {
            // List items are matched to the original by their id.
            var byId = oa.OfType<JsonObject>().Where(o => o["id"] is JsonValue).GroupBy(o => o["id"]!.ToJsonString()).ToDictionary(g => g.Key, g => g.First());
            foreach (var item in ta.OfType<JsonObject>())
                if (item["id"] is JsonValue v && byId.TryGetValue(v.ToJsonString(), out var old)) RestoreStripped(item, old);
        }
    }

    private (SecretTarget Target, string? ItemKey)? TargetOf(string path)
    {
        if (_secrets.TryGetValue(path, out var single)) return (single, null);
        // A path into a list item is looked up by its pattern form, and the item key is taken from
        // the path.
        if (_secrets.TryGetValue(ConfigSecretPaths.Pattern(path), out var listed) && ConfigSecretPaths.Split(path) is (_, var key, _)) return (listed, key);
        return null;
    }

    /// <summary>The protected node a merged path maps to — top-level, or inside the one
    /// list item it names.</summary>
    private static JsonNode? StoredNode(JsonObject json, SecretTarget target, string? key)
    {
        if (key is null) return GetPath(json, target.StoredPath);
        // The stored path contains "[]", which is swapped for a placeholder item so Split can
        // parse it. Only the list name and the stored field are used.
        if (ConfigSecretPaths.Split(target.StoredPath.Replace("[]", "[x]", StringComparison.Ordinal)) is not (var list, _, var storedFlag)) return null;
        return ConfigSecretPaths.FindItem(json, list, key) is { } item ? GetPath(item, storedFlag) : null;
    }

    public async Task<bool?> SecretMatchesAsync(ConfigContext ctx, string name, string path, string value)
    {
        // Null means no answer can be given: the path is undeclared, or the target has no purpose
        // and stores its value as written.
        if (TargetOf(path) is not { } hit || hit.Target.Purpose.Length == 0) return null;
        var (target, key) = hit;
        var json = Full(ctx);
        var stored = StoredNode(json, target, key) is JsonValue node && node.TryGetValue<string>(out var text) ? text : null;
        if (string.IsNullOrEmpty(stored)) return false;
        // ApplyAsync stores Prefix + protected text, so the prefix is removed before unprotecting.
        if (target.Prefix.Length > 0 && stored.StartsWith(target.Prefix, StringComparison.Ordinal)) stored = stored[target.Prefix.Length..];
        try
        {
            var plain = await ctx.Get<ServerSecretKeyring>().UnprotectAsync(target.Purpose, stored, ctx.Ct);
            // Comparison is ordinal and case-sensitive. Any failure to unprotect yields null
            // rather than false.
            return plain != null && plain == value;
        }
        catch { return null; }
    }

    public async Task ApplyAsync(ConfigContext ctx, ConfigChange change, JsonObject merged)
    {
        var issues = new List<ConfigIssue>();
        var (_, json) = await BuildAsync(ctx, merged, issues, change.Name);
        // Any error-severity issue stops the apply before secrets are written or anything is
        // saved. Only the first error's message is raised.
        if (issues.Any(i => i.Severity == "error")) throw new InvalidOperationException(issues.First(i => i.Severity == "error").Message);
        foreach (var (path, secret) in change.Secrets)
        {
            // Secrets for paths that are not declared are skipped without an issue.
            if (TargetOf(path) is not { } hit) continue;
            var (target, key) = hit;
            // A target without a purpose keeps the value as written.
            var text = target.Purpose.Length == 0 ? secret : target.Prefix + await ctx.Get<ServerSecretKeyring>().ProtectAsync(target.Purpose, secret, ctx.Ct);
            if (key is null) { SetPath(json, target.StoredPath, text); continue; }
            if (ConfigSecretPaths.Split(target.StoredPath.Replace("[]", "[x]", StringComparison.Ordinal)) is not (var list, _, var storedFlag)) throw new InvalidOperationException($"{Kind}: invalid secret target {target.StoredPath}.");
            // A missing list item fails the whole apply, so nothing is saved.
            var location = ConfigSecretPaths.FindItem(json, list, key) ?? throw new InvalidOperationException($"{Kind}: no list item '{key}' in '{list}' for {path}.");
            SetPath(location, storedFlag, text);
        }
        // The document is deserialized again because the secret writes change it after BuildAsync.
        var entity = json.Deserialize<T>(Json) ?? throw new InvalidOperationException($"{Kind}: empty settings.");
        await _save(ctx, entity);
    }

    internal static JsonNode? GetPath(JsonObject obj, string path)
    {
        JsonNode? cur = obj;
        foreach (var part in path.Split('.'))
        {
            if (cur is not JsonObject o) return null;
            // Parts match ignoring case, taking the first match. A missing part or a non-object on
            // the way yields null.
            cur = o.FirstOrDefault(kv => kv.Key.Equals(part, StringComparison.OrdinalIgnoreCase)).Value;
        }
        return cur;
    }

    internal static void SetPath(JsonObject obj, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        var cur = obj;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // The existing spelling is reused so that no second key differing only in case is
            // added.
            var key = cur.FirstOrDefault(kv => kv.Key.Equals(parts[i], StringComparison.OrdinalIgnoreCase)).Key ?? parts[i];
            // A missing or non-object intermediate value is replaced by an empty object, which
            // overwrites any scalar stored there.
            if (cur[key] is not JsonObject child) cur[key] = child = new JsonObject();
            cur = child;
        }
        var last = cur.FirstOrDefault(kv => kv.Key.Equals(parts[^1], StringComparison.OrdinalIgnoreCase)).Key ?? parts[^1];
        cur[last] = value;
    }

    /// <summary>Property-wise copy — callers keep their reference.</summary>
    public static void CopyInto(T source, T target)
    {
        // This is a shallow copy: reference-typed values end up shared between source and target.
        // Read-only properties are left untouched.
        foreach (var p in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            p.SetValue(target, p.GetValue(source));
    }
}
