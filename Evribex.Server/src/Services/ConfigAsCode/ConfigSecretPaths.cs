using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// Schema-level knowledge about where secrets live inside resource <c>spec</c> objects:
/// paths are dot-separated, list entries are addressed by their <c>id</c>, otherwise their
/// <c>name</c>, otherwise <c>#index</c>, and the pattern uses <c>[]</c> for "every entry".
/// With these paths the server finds and strips secret values in a spec.
/// </summary>
public static partial class ConfigSecretPaths
{
    /// <summary>
    /// Matches any bracketed segment, empty ones too, so an existing pattern maps to itself.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]*\]", RegexOptions.CultureInvariant)]
    private static partial Regex ItemSelector();

    /// <summary>The pattern of a concrete path: <c>accounts[jdoe].password</c> → <c>accounts[].password</c>.</summary>
    public static string Pattern(string path) => ItemSelector().Replace(path, "[]");

    public static bool IsListPattern(string pattern) => pattern.Contains("[]");

    /// <summary>True if one of the declared secret fields covers a given concrete path (exact or as pattern).</summary>
    public static bool Declared(System.Collections.Generic.IEnumerable<string> secretFields, string path)
    {
        var pattern = Pattern(path);
        // A field declared for one concrete item covers only that item; one declared as a pattern
        // covers every item of the list.
        return secretFields.Any(s => s == path || s == pattern);
    }

    public static string ItemKey(JsonObject item, int index)
    {
        foreach (var field in new[] { "id", "name" })
        {
            var value = item.FirstOrDefault(kv => kv.Key.Equals(field, System.StringComparison.OrdinalIgnoreCase)).Value;
            // Blank keys and keys containing brackets are skipped because Split could not parse
            // them back. With no usable id or name the key is the position, e.g. "#2".
            if (value is JsonValue jv && jv.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(['[', ']']) < 0)
                return s.Trim();
        }
        return "#" + index;
    }

    /// <summary>Splits a concrete path into list name, item key and remaining path: <c>accounts[jdoe].password</c> → (<c>accounts</c>, <c>jdoe</c>, <c>password</c>).</summary>
    public static (string List, string Key, string Remainder)? Split(string path)
    {
        var open = path.IndexOf('[');
        var close = open < 0 ? -1 : path.IndexOf(']', open);
        // Needs a list name before '[' and a '.' right after ']'; "a[b]." passes with an empty
        // remainder. Only the first bracket pair is split, so deeper lists stay in the remainder.
        if (open <= 0 || close < 0 || close + 2 > path.Length || path[close + 1] != '.')
            return null;

        return (path[..open], path[(open + 1)..close], path[(close + 2)..]);
    }

    /// <summary>The item within a list that a path points at: the entry whose identification matches, or otherwise the entry equal by its name.</summary>
    public static JsonObject? FindItem(JsonObject obj, string list, string key)
    {
        if (obj.FirstOrDefault(kv => kv.Key.Equals(list, System.StringComparison.OrdinalIgnoreCase)).Value is not JsonArray arr)
            return null;

        // Matches the key ItemKey would produce now, which prefers the id over the name.
        for (var i = 0; i < arr.Count; i++)
            if (arr[i] is JsonObject o && string.Equals(ItemKey(o, i), key, System.StringComparison.OrdinalIgnoreCase))
                return o;

        // Fallback for a path written with the name of an item that also has an id.
        return arr.OfType<JsonObject>().FirstOrDefault(item => item.FirstOrDefault(kv => kv.Key.Equals("name", System.StringComparison.OrdinalIgnoreCase)).Value is JsonValue n
            && n.TryGetValue(out string? name) && string.Equals(name?.Trim(), key, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>For a list pattern, the concrete paths of all non-empty plain string values matching the remaining pattern (<c>accounts[].password</c>).</summary>
    public static System.Collections.Generic.IEnumerable<string> PlainValues(JsonObject spec, string pattern)
    {
        // A dummy key lets Split parse the pattern; the key itself is discarded.
        if (!IsListPattern(pattern) || Split(pattern.Replace("[]", "[x]")) is not var (list, _, rest))
            yield break;

        if (spec.FirstOrDefault(kv => kv.Key.Equals(list, System.StringComparison.OrdinalIgnoreCase)).Value is not JsonArray arr)
            yield break;

        for (var i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonObject item)
                continue;

            // Only non-empty strings count, so a secretRef object or a missing field yields no
            // path.
            if (JsonSettingsHandlerPaths.Get(item, rest) is JsonValue jv && jv.TryGetValue(out string? s) && !string.IsNullOrEmpty(s))
                yield return $"{list}[{ItemKey(item, i)}].{rest}";
        }
    }

    /// <summary>Removes the value at a concrete path (no-op if the path does not exist).</summary>
    public static void Remove(JsonObject spec, string path)
    {
        if (Split(path) is not var (list, key, rest) || FindItem(spec, list, key) is not { } item)
            return;

        var parts = rest.Split('.');
        var node = item;
        // Intermediate segments use the exact key and stop at the first non-object, leaving node
        // null.
        for (var i = 0; i < parts.Length - 1 && node is not null; i++)
            node = node[parts[i]] as JsonObject;

        node?.Remove(parts[^1]);
    }
}
