using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// One object in a configuration file: a kind, a name, and everything else as a specification.
/// The specification is a JSON object; a handler reads only the fields it owns.
/// </summary>
public sealed class ConfigResource
{
    public required string Kind { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Defaults to an empty object, so handlers can read fields without a null check.
    /// </summary>
    public JsonObject Spec { get; set; } = [];

    /// <summary>Where this came from, for error messages.</summary>
    public string? Source { get; init; }

    public string Key => ConfigFormat.KeyOf(Kind, Name);
}

public static class ConfigFormat
{
    public const string ApiVersion = "evribex/v1";
    public const string SingletonName = "server";
    public const string ManifestKind = "Manifest";

    /// <summary>
    /// Only the name is lower-cased, so names differing in case share a key: ("Kind",
    /// "Mail.Example") gives "Kind/mail.example". The kind part stays case-sensitive.
    /// </summary>
    public static string KeyOf(string kind, string name) => kind + '/' + name.ToLowerInvariant();
}

public sealed class ConfigDocumentSet
{
    public List<ConfigResource> Resources { get; } = [];

    public List<string> ManifestAreas { get; } = [];

    public List<ConfigIssue> Errors { get; } = [];
}

/// <summary>Small accessors over a spec object.</summary>
public static class Spec
{
    public static string? Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    /// <summary>
    /// A numeric field: a JSON number, or a decimal string.  Absent or unparseable reads as absent.
    /// </summary>
    public static long? Long(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v)
        {
            return null;
        }
        if (ConfigJson.TryNumber(v, out var n))
        {
            return (long)n;
        }
        // A string counts only as a whole decimal long: "42" reads as 42, while "4.2" and "abc"
        // read as absent.
        return v.TryGetValue<string>(out var s) && long.TryParse(s, out var parsed) ? parsed : null;
    }

    // Clamped into the int range.
    public static int? Int(JsonObject o, string key) =>
        Long(o, key) is { } n ? (int)Math.Clamp(n, int.MinValue, int.MaxValue) : null;

    public static List<string> Strings(JsonObject o, string key)
    {
        if (o[key] is not JsonArray arr)
        {
            return [];
        }
        // Non-string elements keep their JSON text (5 becomes "5", true becomes "true"). Nulls and
        // empty strings are dropped; whitespace-only strings are kept here.
        return arr
            .Select(x => x is JsonValue { } v && v.TryGetValue<string>(out var s) ? s : x?.ToJsonString() ?? string.Empty)
            .Where(s => s.Length > 0)
            .ToList();
    }

    public static JsonArray Array(IEnumerable<string> items)
    {
        var arr = new JsonArray();
        foreach (var item in items)
        {
            arr.Add(item);
        }
        return arr;
    }

    /// <summary>A case-preserving list compared case-insensitively, stored sorted (addresses, domains).</summary>
    public static JsonArray SortedArray(IEnumerable<string> items) =>
        Array(items.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.Ordinal));

    /// <summary>
    /// Null, blank, numeric and undeclared text all yield the fallback.
    /// </summary>
    public static TEnum Enum<TEnum>(string? raw, TEnum fallback) where TEnum : struct, Enum =>
        TryNamedEnum<TEnum>(raw, out var v) ? v : fallback;

    /// <summary>
    /// Whether a declared enum member is actually named: decimal ordinals and combined flags
    /// ("17", "3,4") are refused.
    /// </summary>
    public static bool IsEnum<TEnum>(string? raw) where TEnum : struct, Enum =>
        raw is null || TryNamedEnum<TEnum>(raw, out _);

    private static bool TryNamedEnum<TEnum>(string? raw, out TEnum value) where TEnum : struct, Enum
    {
        value = default;
        var trimmed = (raw ?? string.Empty).Trim();
        // Enum.TryParse would accept ordinals, signed numbers and comma-joined flags. These are
        // refused before parsing, and IsDefined refuses what remains undeclared.
        if (trimmed.Length == 0 || char.IsDigit(trimmed[0]) || trimmed[0] is '+' or '-'
            || trimmed.Contains(','))
        {
            return false;
        }
        return System.Enum.TryParse(trimmed, ignoreCase: true, out value) && System.Enum.IsDefined(value);
    }

    /// <summary>Trim, optionally lower-case, de-duplicate and sort a list of identifiers, in place.
    /// A field that is not a list is left alone.</summary>
    public static void NormalizeList(JsonObject spec, string key, bool lower = true)
    {
        if (spec[key] is not JsonArray)
        {
            return;
        }
        // Lower-casing happens before de-duplication. So [" B@x", "b@x", "a"] becomes ["a",
        // "b@x"]. Without lowering, the first spelling of a case-insensitive duplicate is kept.
        var items = Strings(spec, key).Select(s => lower ? s.Trim().ToLowerInvariant() : s.Trim());
        spec[key] = SortedArray(items);
    }

    public static void Lower(JsonObject spec, string key)
    {
        // Only string values are rewritten. Numbers, lists and absent fields are left as they are.
        if (Str(spec, key) is { } s)
        {
            spec[key] = s.Trim().ToLowerInvariant();
        }
    }
}
