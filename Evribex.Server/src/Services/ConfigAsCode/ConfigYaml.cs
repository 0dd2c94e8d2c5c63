using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>
/// The configuration documents (apiVersion evribex/v1) in YAML. YAML is
/// converted to a <see cref="JsonNode"/> tree and parsed into the same <see
/// cref="ConfigDocumentSet"/> the JSON form uses, so the document shape and
/// its checks are written once.
/// </summary>
public static partial class ConfigYaml
{
    /// <summary>
    /// Parse one YAML text into <paramref name="set"/>. <paramref
    /// name="sourceName"/> is the name errors cite, with #n added for each
    /// document the text holds.
    /// </summary>
    public static void ParseInto(ConfigDocumentSet set, string text, string sourceName)
    {
        var yaml = new YamlStream();
        // A null text loads as an empty stream, so it adds no documents and no errors.
        try { yaml.Load(new StringReader(text ?? string.Empty)); }
        catch (YamlException ex)
        {
            // A syntax error anywhere rejects the whole text: one error is recorded and no
            // document from it is added, even those before the fault.
            set.Errors.Add(ConfigIssue.Error(
                $"YAML syntax error at line {ex.Start.Line}, column {ex.Start.Column}: " +
                $"{ex.InnerException?.Message ?? ex.Message}", source: sourceName));
            return;
        }
        // d also counts the empty documents that are skipped, so "#n" stays the document's
        // position in the text. The third document of "a.yaml" is "a.yaml#3" even when the second
        // was empty.
        int d = 0;
        foreach (var doc in yaml.Documents)
        {
            d++;
            var src = $"{sourceName}#{d}";
            // A document that is empty or null (a stray "---" separator, or
            // trailing comments) declares nothing; skip it rather than
            // mistaking it for an empty resource document.
            if (doc.RootNode is YamlScalarNode s && (s.Value is null or ""))
                continue;
            var root = ToJson(doc.RootNode);
            // A document may be a bare resource or a list of resources;
            // flatten the list at the door so a file of one and a file of
            // many parse the same way.
            if (root is JsonArray list)
            {
                // List items are numbered from 1, so the second item of the third document is
                // cited as "a.yaml#3[2]". A null item reaches AddDocument as null and is reported
                // as not a mapping.
                int i = 0;
                foreach (var item in list)
                    AddDocument(set, item!, $"{src}[{++i}]");
            }
            else AddDocument(set, root, src);
        }
    }

    /// <summary>
    /// Parse one YAML text into a new document set.
    /// </summary>
    public static ConfigDocumentSet Parse(string text, string sourceName = "config.yaml")
    {
        var set = new ConfigDocumentSet();
        ParseInto(set, text, sourceName);
        return set;
    }

    /// <summary>
    /// Parse several named YAML texts into one document set, concatenated in
    /// ordinal name order so multi-file runs see one ordered document stream.
    /// No files produce an empty set.
    /// </summary>
    public static ConfigDocumentSet Parse(IEnumerable<(string Name, string Text)> files)
    {
        var set = new ConfigDocumentSet();
        // Ordinal (not invariant-culture) so the file order — and therefore
        // which copy of a duplicated key is considered the first — is stable
        // across host cultures.
        foreach (var f in files.OrderBy(f => f.Name, StringComparer.Ordinal))
            ParseInto(set, f.Text, f.Name);
        return set;
    }

    private static void AddDocument(ConfigDocumentSet set, JsonNode node, string src)
    {
        if (node is not JsonObject o)
        {
            set.Errors.Add(ConfigIssue.Error(
                "Every document must be a mapping with apiVersion, kind, metadata and spec.", source: src));
            return;
        }
        // Str turns a non-string scalar into its JSON text, so "apiVersion: 1" is reported as
        // found '1'.
        var api = Str(o["apiVersion"]);
        var kind = Str(o["kind"]);
        // The version is compared ordinally, so case matters. kind is read first only so this
        // error can cite it, even when it is missing.
        if (!string.Equals(api, "evribex/v1", StringComparison.Ordinal))
        {
            set.Errors.Add(ConfigIssue.Error(
                $"apiVersion must be '{"evribex/v1"}' (found '{api ?? "nothing"}').",
                kind, source: src));
            return;
        }
        if (string.IsNullOrWhiteSpace(kind))
        {
            set.Errors.Add(ConfigIssue.Error("kind is missing.", source: src));
            return;
        }
        // Unknown top-level fields are reported but do not stop the document; it is still added if
        // the rest checks out.
        foreach (var k in o.Select(kv => kv.Key))
        {
            if (k is not ("apiVersion" or "kind" or "metadata" or "spec"))
                set.Errors.Add(ConfigIssue.Error(
                    $"Unknown top-level field '{k}' (allowed: apiVersion, kind, metadata, spec).", kind, source: src));
        }
        // A missing or null spec counts as an empty mapping. The clone gives the resource its own
        // spec, detached from the parsed document, since a JsonNode can have only one parent.
        var spec = o["spec"] switch
        {
            null => new JsonObject(),
            JsonObject so => (JsonObject)so.DeepClone(),
            _ => null,
        };
        if (spec is null)
        {
            set.Errors.Add(ConfigIssue.Error("spec must be a mapping.", kind, source: src));
            return;
        }
        // The kind match is exact and case-sensitive. A Manifest needs no metadata.name and never
        // becomes a resource.
        if (kind == "Manifest")
        {
            // Built-ins are enabled in bulk; each area is recorded once.
            if (spec["areas"] is JsonArray areas)
                foreach (var a in areas)
                {
                    var n = Str(a);
                    // Areas are kept trimmed and lower-case. An entry that is null, a mapping or a
                    // list has no text and is skipped.
                    if (n is { Length: > 0 } && !set.ManifestAreas.Contains(n, StringComparer.OrdinalIgnoreCase))
                        set.ManifestAreas.Add(n.Trim().ToLowerInvariant());
                }
            return;
        }
        // A name that is not a string, such as "name: 42", is taken as its JSON text "42".
        var name = (o["metadata"] as JsonObject)?["name"] is { } nm ? Str(nm) : null;
        if (string.IsNullOrWhiteSpace(name))
        {
            set.Errors.Add(ConfigIssue.Error("metadata.name is missing.", kind, source: src));
            return;
        }
        set.Resources.Add(new ConfigResource
        {
            Kind = kind.Trim(),
            Name = name.Trim(),
            Spec = spec,
            Source = src,
        });
    }

    /// <summary>
    /// Strings come back as written, and numbers and booleans as their JSON text, so true becomes
    /// "true". Mappings, lists and null give null.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;

    // ------------------------------------------------------------------
    // YAML → JsonNode
    // ------------------------------------------------------------------

    internal static JsonNode? ToJson(YamlNode node) => node switch
    {
        YamlMappingNode m => MappingToJson(m),
        YamlSequenceNode q => SequenceToJson(q),
        YamlScalarNode s => Scalar(s),
        _ => null,
    };

    private static JsonNode MappingToJson(YamlMappingNode m)
    {
        var o = new JsonObject();
        foreach (var (kn, vn) in m.Children)
        {
            var key = kn is YamlScalarNode ks ? (ks.Value ?? string.Empty) : kn.ToString();
            o[key] = ToJson(vn);
        }
        return o;
    }

    private static JsonNode SequenceToJson(YamlSequenceNode q)
    {
        var arr = new JsonArray();
        foreach (var child in q.Children)
            arr.Add(ToJson(child));
        return arr;
    }

    private static JsonNode? Scalar(YamlScalarNode s)
    {
        var v = s.Value ?? string.Empty;
        // Only unquoted text is typed; a quoted scalar, and one tagged as a
        // string, stays the text the author wrote.
        if (s.Style is not ScalarStyle.Plain || (!s.Tag.IsEmpty && !s.Tag.IsNonSpecific && s.Tag.Value is "tag:yaml.org,2002:str" or "!!str"))
            return JsonValue.Create(v);
        // An empty plain scalar, as in "key:" with no value, is null.
        if (v is "" or "~" or "null" or "Null" or "NULL")
            return null;
        // Only these spellings are booleans here; yes, on, y and the like stay strings.
        if (v is "true" or "True" or "TRUE") return JsonValue.Create(true);
        if (v is "false" or "False" or "FALSE") return JsonValue.Create(false);
        // Leading zeros are dropped, so "007" becomes 7. Too many digits for a long, such as
        // twenty 9s, fail here and fall through to the decimal branch, which FloatRegex also
        // matches.
        if (IntRegex().IsMatch(v) && long.TryParse(v, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out var l))
            return JsonValue.Create(l);
        // Fractions and exponents parse as decimal, so digits never become a
        // lossy double.
        if (FloatRegex().IsMatch(v) && decimal.TryParse(v, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var dec))
            return JsonValue.Create(dec);
        return JsonValue.Create(v);
    }

    [GeneratedRegex(@"^[-+]?[0-9]+$")]
    private static partial Regex IntRegex();

    /// <summary>
    /// A lone "." or "e5" does not match, and neither does "1_000" or "0x1F"; those stay strings.
    /// </summary>
    [GeneratedRegex(@"^[-+]?(\.[0-9]+|[0-9]+(\.[0-9]*)?)([eE][-+]?[0-9]+)?$")]
    private static partial Regex FloatRegex();

    // ------------------------------------------------------------------
    // write YAML
    // ------------------------------------------------------------------

    /// <summary>
    /// Serialize resources to YAML text. Every document gets the four
    /// top-level keys, in order; empty specs are written explicitly. When
    /// <paramref name="areas"/> is supplied a Manifest that switches those
    /// built-ins on comes first.
    /// <paramref name="headerComment"/> (optional, '\n'-separated) is
    /// emitted as '#' lines at the very top of the output, before any
    /// document. Empty or null means no comment block at all.
    /// </summary>
    public static string Write(
        IEnumerable<ConfigResource> resources,
        IReadOnlyList<string>? areas = null,
        string? headerComment = null)
    {
        var sb = new StringBuilder();
        // Each header line becomes "# " plus the line with trailing whitespace trimmed, so a
        // "\r\n" break loses its "\r" and an empty line gives "# ".
        if (!string.IsNullOrEmpty(headerComment))
            foreach (var line in headerComment.Split('\n'))
                sb.Append("# ").Append(line.TrimEnd()).Append('\n');
        // YAML document markers go between documents, and after a header
        // comment; the first document otherwise starts without one.
        bool first = true;
        void Separator()
        {
            if (!first || !string.IsNullOrEmpty(headerComment)) sb.Append("---\n");
            first = false;
        }
        // The Manifest is always named "evribex" and lists the areas exactly as given; the reader
        // ignores its metadata.
        if (areas is { Count: > 0 })
        {
            Separator();
            var switches = new JsonArray();
            foreach (var a in areas)
                switches.Add(a);
            WriteDocument(sb, "Manifest", "evribex", new JsonObject { ["areas"] = switches });
        }
        foreach (var r in resources)
        {
            Separator();
            WriteDocument(sb, r.Kind, r.Name, r.Spec);
        }
        return sb.ToString();
    }

    private static void WriteDocument(StringBuilder sb, string kind, string name, JsonObject spec)
    {
        sb.Append("apiVersion: ").Append("evribex/v1").Append('\n');
        sb.Append("kind: ").Append(kind).Append('\n');
        // The name is quoted when it would read back as another type. "007" is written in double
        // quotes because a bare 007 would parse as the number 7 and read back as "7".
        sb.Append("metadata:\n  name: ").Append(ScalarText(name)).Append('\n');
        if (spec.Count == 0)
        {
            sb.Append("spec: {}\n");
            return;
        }
        sb.Append("spec:\n");
        WriteMapping(sb, spec, 2);
    }

    private static void WriteMapping(StringBuilder sb, JsonObject obj, int indent)
    {
        foreach (var (k, v) in obj)
        {
            sb.Append(' ', indent).Append(KeyText(k)).Append(':');
            WriteValueAfterKey(sb, v, indent);
        }
    }

    private static void WriteValueAfterKey(StringBuilder sb, JsonNode? value, int indent)
    {
        switch (value)
        {
            case JsonObject o when o.Count == 0:
                sb.Append(" {}\n");
                return;
            case JsonObject o:
                sb.Append('\n');
                WriteMapping(sb, o, indent + 2);
                return;
            case JsonArray { Count: 0 }:
                sb.Append(" []\n");
                return;
            case JsonArray arr:
                sb.Append('\n');
                // A list under a key starts its dashes at the key's own column, which YAML block
                // mappings allow: "items:" at column 4 is followed by "- a" at column 4.
                WriteSequence(sb, arr, indent);
                return;
            default:
                WriteScalarValue(sb, value, indent);
                return;
        }
    }

    private static void WriteSequence(StringBuilder sb, JsonArray arr, int indent)
    {
        foreach (var item in arr)
        {
            sb.Append(' ', indent).Append('-');
            switch (item)
            {
                // The first key of a mapping item shares the dash line, and later keys are
                // indented two more. So "- a: 1" is followed by "  b: 2", aligned under "a".
                case JsonObject { Count: > 0 } o:
                    bool first = true;
                    foreach (var (k, v) in o)
                    {
                        if (first) sb.Append(' ');
                        else sb.Append(' ', indent + 2);
                        first = false;
                        sb.Append(KeyText(k)).Append(':');
                        WriteValueAfterKey(sb, v, indent + 2);
                    }
                    break;
                case JsonObject:
                    sb.Append(" {}\n");
                    break;
                case JsonArray { Count: 0 }:
                    sb.Append(" []\n");
                    break;
                case JsonArray a:
                    // Nested lists are written as flow sequences on one line.
                    sb.Append(' ').Append(a.ToJsonString()).Append('\n');
                    break;
                default:
                    WriteScalarValue(sb, item, indent);
                    break;
            }
        }
    }

    private static void WriteScalarValue(StringBuilder sb, JsonNode? value, int indent)
    {
        if (value is JsonValue v && v.TryGetValue<string>(out var s) && CanUseBlock(s))
        {
            // "|" keeps exactly one final newline and "|-" keeps none; CanUseBlock has already
            // refused two or more. "a\nb\n" is written as " |" followed by "a" and "b", each at
            // the key's indent plus two.
            sb.Append(s.EndsWith('\n') ? " |\n" : " |-\n");
            var body = s.EndsWith('\n') ? s[..^1] : s;
            foreach (var line in body.Split('\n'))
            {
                // An empty line is written with no indentation, which a block scalar reads back as
                // an empty line.
                if (line.Length == 0) sb.Append('\n');
                else sb.Append(' ', indent + 2).Append(line).Append('\n');
            }
            return;
        }
        sb.Append(' ').Append(ScalarText(value)).Append('\n');
    }

    /// <summary>
    /// Block scalar is safe only when it round-trips byte-for-byte through
    /// this file's own reader: no carriage returns or tabs, a bounded number
    /// of trailing newlines, and a first line whose leading whitespace is
    /// just the indentation we add. Everything else (including any hostile
    /// control character) stays a double-quoted one-liner.
    /// </summary>
    private static bool CanUseBlock(string s)
    {
        // Text without a newline is always written as a one-liner.
        if (!s.Contains('\n') || s.Contains('\r') || s.Contains('\t')) return false;
        // A "|" block keeps at most one trailing newline, so "a\n\n" cannot be written that way.
        if (s.EndsWith("\n\n", StringComparison.Ordinal)) return false;
        var body = s.EndsWith('\n') ? s[..^1] : s;
        string[] lines = body.Split('\n');

        // A body whose first line starts with a space (or is empty) reads
        // back with a different indentation, or with that leading whitespace
        // dropped as indentation, so it is never a safe block.
        if (lines[0].StartsWith(' ') || lines[0].Length == 0)
            return false;

        // Trailing whitespace on any line, and any control character, rule
        // a block out.
        foreach (var line in lines)
        {
            if (line.Length > 0 && char.IsWhiteSpace(line[^1]))
                return false;
            foreach (var ch in line)
                if (char.IsControl(ch)) return false;
        }
        return true;
    }

    private static string KeyText(string key) =>
        SafePlainRegex().IsMatch(key) && !LooksTyped(key) ? key : Quote(key);

    /// <summary>
    /// Numbers are formatted as decimal with "G29", which drops trailing zeros, so 2.50 is written
    /// 2.5.
    /// </summary>
    private static string ScalarText(JsonNode? value) => value switch
    {
        null => "null",
        // Only a genuine boolean is written bare as true/false; a string
        // that looks like one is quoted by ScalarText(string).
        JsonValue v when v.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue v when v.TryGetValue<string>(out var s) => ScalarText(s),
        JsonValue v when ConfigJson.TryNumber(v, out var dec) => dec.ToString("G29", CultureInfo.InvariantCulture),
        _ => value.ToJsonString(),
    };

    private static string ScalarText(string s) =>
        s.Length > 0 && SafePlainRegex().IsMatch(s) && !LooksTyped(s) ? s : Quote(s);

    /// <summary>
    /// Words YAML 1.1 reads as booleans (yes, on, y and so on) and the 0x and 0o prefixes are
    /// quoted, although Scalar reads them as text, so other YAML readers also see strings. Text
    /// matching IntRegex or FloatRegex, like "42" or "1e3", is quoted so it does not read back as a
    /// number.
    /// </summary>
    private static bool LooksTyped(string s) =>
        s is "null" or "Null" or "NULL" or "true" or "True" or "TRUE"
            or "false" or "False" or "FALSE" or "yes" or "Yes" or "YES"
            or "off" or "Off" or "OFF" or "no" or "No" or "NO" or "on" or "On" or "ON"
            or "N" or "Y" or "n" or "y" or "~"
        || IntRegex().IsMatch(s) || FloatRegex().IsMatch(s)
        || s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || s.StartsWith("0o", StringComparison.OrdinalIgnoreCase)
        || s.StartsWith('-') || s.StartsWith('.')
        || s.EndsWith(':') || s.Contains(": ") || s.Contains(" #");

    // Double-quoted escaping for a one-liner: CR/LF/TAB are escaped, and any
    // other control character, the Unicode line separators and a BOM become
    // a \u escape, so no input string can carry a raw line break.
    private static string Quote(string s)
    {
        var sb = new StringBuilder(s.Length + 2).Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (char.IsControl(c) || c is '\u2028' or '\u2029' or '\uFEFF')
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    [GeneratedRegex(@"^[\p{L}\p{N}_/][\p{L}\p{N}_ ./@+=()-]*(?<! )$")]
    private static partial Regex SafePlainRegex();
}
