using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>Schema-free helpers for comparing and reading YAML-derived JSON values.</summary>
public static class ConfigJson
{
    /// <summary>Structural equality: object key order ignored, nulls normalized away, numbers compared by value.</summary>
    public static bool Equal(JsonNode? a, JsonNode? b) => Canonical(a) == Canonical(b);

    /// <summary>Canonical JSON text: objects sorted by key, null members dropped. Numbers go through
    /// their decimal value so 1 and 1.0 compare consistently.</summary>
    public static string Canonical(JsonNode? node)
    {
        var sb = new StringBuilder();
        Write(sb, node);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, JsonNode? node)
    {
        switch (node)
        {
            case null:
                sb.Append("null");
                break;

            case JsonObject obj:
                sb.Append('{');
                var first = true;
                // Null members are skipped, so {a:null} and {} compare equal. Ordinal key sort
                // keeps the text independent of culture.
                foreach (var kv in obj.Where(kv => kv.Value is not null).OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(kv.Key).Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                break;

            case JsonArray arr:
                sb.Append('[');
                // Array elements keep their order and positions; a null element still writes
                // "null".
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Write(sb, arr[i]);
                }
                sb.Append(']');
                break;

            case JsonValue val:
                if (val.TryGetValue<bool>(out var b))
                    sb.Append(b ? "true" : "false");
                else if (val.TryGetValue<string>(out var s))
                    sb.Append('"').Append(s).Append('"');
                else if (TryNumber(val, out var d))
                    sb.Append(d.ToString("G29", CultureInfo.InvariantCulture));
                else
                    sb.Append(val.ToJsonString()); // unknown kinds round-trip verbatim
                break;
        }
    }

    public static bool TryNumber(JsonValue v, out decimal value)
    {
        // Integer types are tried before double, so integer input is converted exactly rather than
        // passing through floating point.
        if (v.TryGetValue<long>(out var l)) { value = l; return true; }
        if (v.TryGetValue<int>(out var i)) { value = i; return true; }
        if (v.TryGetValue<decimal>(out var dec)) { value = dec; return true; }
        // This bound keeps the double-to-decimal cast within decimal's range, so it cannot throw
        // OverflowException. NaN and infinity are excluded for the same reason.
        if (v.TryGetValue<double>(out var dbl) && !double.IsNaN(dbl) && !double.IsInfinity(dbl) && Math.Abs(dbl) < 7.9e27)
        { value = (decimal)dbl; return true; }
        value = default;
        return false;
    }

    /// <summary>Short single-line rendering (strings quoted with newlines escaped, objects compact).</summary>
    public static string Display(JsonNode? node, int max = 120)
    {
        var s = node switch
        {
            null => "null",
            JsonValue v when v.TryGetValue<string>(out var str) => "\"" + str.Replace("\n", "\\n") + "\"",
            _ => node.ToJsonString(),
        };
        // With max 120, long text becomes its first 117 chars plus "...". A max below 3 gives a
        // negative range and throws.
        return s.Length <= max ? s : s[..(max - 3)] + "...";
    }

    /// <summary>True when this node is a single-member object whose secretRef member is an object,
    /// i.e. the {secretRef:{env:NAME}} shape.</summary>
    public static bool IsSecretRef(JsonNode? node) =>
        node is JsonObject obj && obj.Count == 1 && obj["secretRef"] is JsonObject;

    /// <summary>Build the {secretRef:{env:NAME}} node.</summary>
    public static JsonObject SecretRefEnv(string name) => new()
    {
        ["secretRef"] = new JsonObject { ["env"] = name }
    };
}
