/*
 * Parses SCIM filter text into a tree of records and evaluates that tree against JSON resources
 * held in memory. Parse runs a hand-written tokenizer, then recursive descent in which not binds
 * tightest, then and, then or, so `a pr or b pr and c pr` becomes Or(a, And(b, c)). Matches walks
 * the tree, and each comparison leaf resolves its path through Resolve into a flat list of nodes.
 * The leaf succeeds if any of those nodes satisfies its operator. Equalities and AsTemplate reuse
 * the same tree to pull the eq terms of an and-chain out as path/value pairs.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.Identity;

/// <summary>
/// Parser and evaluator for the SCIM 2.0 filter grammar (RFC 7644 sec. 3.4.2.2):
/// <c>expression = attrExp / (expression SP ("and" / "or") SP expression) / ("not" "(" expression ")")</c>.
/// Evaluated in memory against SCIM-shaped <see cref="JsonObject"/> resources rather than converted to SQL.
/// </summary>
public abstract record ScimFilter
{
    /// <summary>Parses a filter expression; throws <see cref="FormatException"/> on invalid or unsupported syntax.</summary>
    public static ScimFilter Parse(string text)
    {
        var tokens = Tokenize(text);
        int p = 0;
        var expression = ParseOr(tokens, ref p);
        // Every token must be consumed. A stray ')' or two expressions with no and/or between them
        // stop the descent early and land here.
        if (p != tokens.Count) throw new FormatException($"Unexpected '{tokens[p]}' in filter.");
        return expression;
    }

    public static bool TryParse(string text, out ScimFilter? filter)
    {
        filter = null;
        // Blank input is rejected before parsing, since an empty token list would otherwise make
        // Parse throw.
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { filter = Parse(text); return true; }
        catch (FormatException) { return false; }
    }

    // ---------------- Templates ----------------

    /// <summary>The <c>path eq "value"</c> terms of a filter, collected through <c>and</c>;
    /// terms under <c>or</c> or <c>not</c> are skipped.</summary>
    public IEnumerable<(string Path, string Value)> Equalities()
    {
        switch (this)
        {
            // Only eq leaves with a non-null value count, so `x eq null` and every other operator
            // contribute nothing.
            case Cmp { Op: "eq", Value: { } value } cmp: yield return (cmp.Path, value); break;
            case AndF and:
                foreach (var term in and.Left.Equalities()) yield return term;
                foreach (var term in and.Right.Equalities()) yield return term;
                break;
        }
    }

    public JsonObject AsTemplate()
    {
        var template = new JsonObject();
        // Paths become literal keys as written, so name.givenName stays one dotted key. A repeated
        // path keeps its last value: `a eq "1" and a eq "2"` gives a = "2".
        foreach (var (path, value) in Equalities()) template[path] = value;
        return template;
    }

    /// <summary>Evaluates the filter against a SCIM resource object (top-level attributes, dotted
    /// sub-attributes, multi-valued collections compared any-of).</summary>
    public bool Matches(JsonObject resource) => this switch
    {
        AndF and => and.Left.Matches(resource) && and.Right.Matches(resource),
        OrF or => or.Left.Matches(resource) || or.Right.Matches(resource),
        NotF not => !not.Inner.Matches(resource),
        Cmp c => Compare(resource, c),
        _ => false
    };

    private static bool Compare(JsonObject resource, Cmp c)
    {
        var values = Resolve(resource, c.Path);
        // Presence holds when some resolved node is neither null nor an empty array and its
        // Scim.Str text is not empty.
        if (c.Op == "pr") return values.Any(v => v is not (JsonArray { Count: 0 }) and not null && Scim.Str(v) != "");

        foreach (var v in values)
        {
            // Nodes for which Scim.Str yields null are skipped rather than compared.
            if (Scim.Str(v) is not { } actual) continue;
            var expected = c.Value ?? string.Empty;
            var cmp = string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            // Ordering operators compare the text ordinally, ignoring case, so `"10" lt "9"` is
            // true.
            var hit = c.Op switch
            {
                "eq" => cmp,
                "ne" => !cmp,
                "co" => actual.Contains(expected, StringComparison.OrdinalIgnoreCase),
                "sw" => actual.StartsWith(expected, StringComparison.OrdinalIgnoreCase),
                "ew" => actual.EndsWith(expected, StringComparison.OrdinalIgnoreCase),
                "gt" => string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase) > 0,
                "ge" => string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase) >= 0,
                "lt" => string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase) < 0,
                "le" => string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase) <= 0,
                _ => false
            };
            // Multi-valued attributes match any-of: the first node that hits decides the result.
            if (hit) return true;
        }
        // "ne" semantics: a missing attribute is "not equal" as well.
        return c.Op == "ne" && values.All(v => v is null);
    }

    /// <summary>Resolves an attribute path (with optional schema prefix, value filter, sub-attribute)
    /// against a resource; multi-valued attributes are flattened. Without a sub-attribute, objects
    /// report their <c>value</c> sub-attribute when it is present.</summary>
    public static List<JsonNode?> Resolve(JsonObject resource, string path)
    {
        var ap = Scim.ParsePath(path);
        // Core User and Group schema prefixes address the resource itself. Any other schema names
        // an extension object stored under that schema key, and a non-object there yields no
        // values.
        var containerNode = ap.Schema is null
            || ap.Schema.Equals("urn:ietf:params:scim:schemas:core:2.0:User", StringComparison.OrdinalIgnoreCase)
            || ap.Schema.Equals("urn:ietf:params:scim:schemas:core:2.0:Group", StringComparison.OrdinalIgnoreCase)
            ? (JsonNode?)resource
            : Scim.Get(resource, ap.Schema);
        if (containerNode is not JsonObject container) return [];

        var containerValue = Scim.Get(container, ap.Attr);
        // A single value is wrapped in a one-item list so scalars and arrays take the same path
        // below.
        List<JsonNode?> items = containerValue is JsonArray arr ? arr.ToList() : [containerValue];
        IEnumerable<JsonNode?> selected = items;
        // The bracket filter keeps only object items it matches, so scalar array entries drop out
        // here.
        if (ap.ValueFilter is { } vf) selected = selected.Where(i => i is JsonObject o && vf.Matches(o));

        // For emails [{value:"a@x",type:"work"}] and path `emails[type eq "work"]`, the selected
        // object is replaced by its value, giving ["a@x"]. With a sub-attribute, non-object items
        // become null entries.
        return ap.Sub is null
            ? selected.Select(i => i is JsonObject o && Scim.Get(o, "value") is { } v ? v : i).ToList()
            : selected.Select(i => i is JsonObject o ? Scim.Get(o, ap.Sub) : null).ToList();
    }

    // ---------------- Parser ----------------

    private static readonly string[] Ops = ["eq", "ne", "co", "sw", "ew", "gt", "ge", "lt", "le", "pr"];

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            if (char.IsWhiteSpace(ch)) { i++; continue; }
            if (ch is '(' or ')') { tokens.Add(ch.ToString()); i++; continue; }
            if (ch == '"')
            {
                // String tokens keep their opening quote as a marker so ParseUnary can tell quoted
                // text from bare words such as null. The closing quote is dropped.
                var sb = new StringBuilder("\"");
                i++;
                while (i < text.Length && text[i] != '"')
                {
                    // A backslash takes the next character literally, so `"a\"b"` yields the value
                    // a"b.
                    if (text[i] == '\\' && i + 1 < text.Length) { sb.Append(text[i + 1]); i += 2; }
                    else { sb.Append(text[i]); i++; }
                }
                if (i >= text.Length) throw new FormatException("Unclosed string in filter.");
                i++;
                tokens.Add(sb.ToString());
                continue;
            }

            // Word token; brackets hold a value-path filter that may contain spaces.
            int start = i, depth = 0;
            // Inside brackets, whitespace and parentheses do not end the word, so `emails[type eq
            // "work"]` stays one token.
            while (i < text.Length && (depth > 0 || !(char.IsWhiteSpace(text[i]) || text[i] is '(' or ')')))
            {
                if (text[i] == '[') depth++;
                else if (text[i] == ']') depth--;
                else if (text[i] == '"' && depth > 0) // skip quoted value inside a value filter
                {
                    // Jumps over a quoted value so a ']' inside it, as in `[display eq "a]"]`,
                    // does not close the bracket. The i++ after this block then steps past the
                    // closing quote.
                    i++;
                    while (i < text.Length && text[i] != '"') i++;
                }

                i++;
            }
            tokens.Add(text[start..i]);
        }
        return tokens;
    }

    private static ScimFilter ParseOr(List<string> t, ref int pos)
    {
        var left = ParseAnd(t, ref pos);
        // Repeated or terms fold to the left: `a pr or b pr or c pr` becomes Or(Or(a, b), c).
        while (pos < t.Count && t[pos].Equals("or", StringComparison.OrdinalIgnoreCase))
        {
            pos++;
            left = new OrF(left, ParseAnd(t, ref pos));
        }
        return left;
    }

    private static ScimFilter ParseAnd(List<string> t, ref int pos)
    {
        var left = ParseUnary(t, ref pos);
        while (pos < t.Count && t[pos].Equals("and", StringComparison.OrdinalIgnoreCase))
        {
            pos++;
            left = new AndF(left, ParseUnary(t, ref pos));
        }
        return left;
    }

    private static ScimFilter ParseUnary(List<string> t, ref int pos)
    {
        if (pos >= t.Count) throw new FormatException("Filter ends unexpectedly.");
        if (t[pos].Equals("not", StringComparison.OrdinalIgnoreCase))
        {
            pos++;
            // not applies to one unary term only, so `not a pr and b pr` parses as And(Not(a), b).
            return new NotF(ParseUnary(t, ref pos));
        }
        if (t[pos] == "(")
        {
            pos++;
            var inner = ParseOr(t, ref pos);
            if (pos >= t.Count || t[pos] != ")") throw new FormatException("Missing ')'.");
            pos++;
            return inner;
        }

        var path = t[pos++];
        // Presence alone is allowed with a value-path filter: title[type eq "work"] pr.
        if (path.EndsWith(']') && (pos >= t.Count || !Ops.Contains(t[pos].ToLowerInvariant())))
            return new Cmp(path, "pr", null);
        if (pos >= t.Count) throw new FormatException($"Missing operator after '{path}'.");
        var op = t[pos++].ToLowerInvariant();
        if (!Ops.Contains(op)) throw new FormatException($"Unknown operator '{op}'.");
        if (op == "pr") return new Cmp(path, op, null);

        if (pos >= t.Count) throw new FormatException("Missing comparison value.");
        var raw = t[pos++];
        // A quoted token loses its marker quote. A bare null becomes a null value, and other bare
        // words such as true or 42 are kept as text.
        var value = raw.StartsWith('"') ? raw[1..] : (raw.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : raw);
        return new Cmp(path, op, value);
    }

    // Types.
    public sealed record Cmp(string Path, string Op, string? Value) : ScimFilter;
    public sealed record AndF(ScimFilter Left, ScimFilter Right) : ScimFilter;
    public sealed record OrF(ScimFilter Left, ScimFilter Right) : ScimFilter;
    public sealed record NotF(ScimFilter Inner) : ScimFilter;
}
