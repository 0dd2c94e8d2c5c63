/*
 * Parses RFC 4515 filter text into a tree of nested records (And, Or, Not, Present, Compare,
 * Substring, Extensible), builds filter strings from escaped parts, and evaluates a tree against
 * an LdapEntry. TryParse normalizes the text and hands it to a private recursive-descent Parser
 * whose methods all advance one shared position, Pos, then rejects any trailing text. Parse wraps
 * TryParse and throws on error. Matches walks the tree recursively, comparing values
 * case-insensitively, and leaves extensible matches to a resolver supplied by the caller.
 */
using System.Globalization;
using System.Text;

namespace Evribex.Server.Services.Identity;

// RFC 4515 LDAP filters: parsing the string form, escaping assertion values and
// evaluating a filter against an entry.
public abstract partial record LdapFilter
{
    // OID of the matching rule that evaluates membership transitively (in chain).
    public const string MatchingRuleInChain = "1.2.840.113556.1.4.1941";

    // Escapes an assertion value per RFC 4515 (NUL -> \00, ( ) * \ -> \28 \29 \2a \5c).
    public static string Escape(string value)
    {
        // The extra capacity is a guess, since each escaped character grows from one character to
        // three.
        var sb = new StringBuilder(value.Length + 8);
        foreach (char ch in value)
        {
            switch (ch)
            {
                // For example "a*(b)" becomes "a\2a\28b\29".
                case '*': sb.Append("\\2a"); break;
                case '(': sb.Append("\\28"); break;
                case ')': sb.Append("\\29"); break;
                case '\0': sb.Append("\\00"); break;
                case '\\': sb.Append("\\5c"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    // Escapes raw bytes (objectSid, objectGUID, ...) as \HH per RFC 4515.
    public static string EscapeBinary(ReadOnlySpan<byte> bytes)
    {
        // Each byte becomes exactly three characters; "x2" gives lowercase hex, so 0x0A is written
        // as "\0a".
        var sb = new StringBuilder(bytes.Length * 3);
        foreach (byte b in bytes)
            sb.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // Wraps the given filter parts in an And (objectClass=* when there are none).
    public static string AndAll(params string[] parts)
    {
        // Blank parts are dropped and the rest are normalized so that each concatenates as one
        // component; AndAll("cn=x", "", "(sn=y)") yields "(&(cn=x)(sn=y))".
        var nonEmpty = parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Normalize).ToArray();
        return nonEmpty.Length switch
        {
            0 => "(objectClass=*)",
            1 => nonEmpty[0],
            _ => "(&" + string.Concat(nonEmpty) + ")"
        };
    }

    // A bare filter is wrapped in parentheses; an already-parenthesized one is
    // returned as-is, so filters can be safely concatenated.
    public static string Normalize(string filter)
    {
        // Only the first character after trimming is checked, so any text starting with '(' is
        // returned unchanged and its balance is not examined.
        string f = filter.Trim();
        return f.StartsWith('(') ? f : "(" + f + ")";
    }

    public static bool TryParse(string text, out LdapFilter? filter, out string? error)
    {
        filter = null;
        error = null;
        // Null or whitespace input is reported as an error here, before the parser is created.
        if (string.IsNullOrWhiteSpace(text)) { error = "Empty filter."; return false; }
        try
        {
            // Normalizing first lets a bare "cn=x" parse as "(cn=x)".
            var parser = new Parser(Normalize(text));
            filter = parser.ParseFilter();
            parser.SkipSpaces();
            // Text after the first complete filter, as in "(a=1)(b=2)", fails instead of being
            // ignored.
            if (!parser.End) throw new FormatException($"Unexpected text at position {parser.Pos}.");
            return true;
        }
        catch (FormatException ex)
        {
            // The parser and Unescape report every syntax problem as a FormatException, so all of
            // them end up here.
            error = ex.Message; return false;
        }
    }

    public static LdapFilter Parse(string text)
    {
        if (!TryParse(text, out var filter, out string? error)) throw new FormatException(error);
        // When TryParse returns true, filter has been assigned a parsed value.
        return filter!;
    }

    // Evaluates the filter against an entry. Extensible matches are answered by the
    // given resolver and fail when there is none.
    public bool Matches(LdapEntry entry, Func<LdapEntry, Extensible, bool>? extensible = null) => this switch
    {
        And and => and.Items.All(i => i.Matches(entry, extensible)),
        Or or => or.Items.Any(i => i.Matches(entry, extensible)),
        Not not => !not.Item.Matches(entry, extensible),
        // (attr=*) - objectClass=* matches every entry, even one carrying no
        // objectClass values.
        Present present => present.Attribute.Equals("objectClass", StringComparison.OrdinalIgnoreCase)
            ? true : entry.GetAll(present.Attribute).Count > 0,
        Compare { Op: ">=" } ge => entry.GetAll(ge.Attribute).Any(v => CompareValues(v, ge.Value) >= 0),
        Compare { Op: "<=" } le => entry.GetAll(le.Attribute).Any(v => CompareValues(v, le.Value) <= 0),
        Compare cmp when cmp.Attribute.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)
            => string.Equals(entry.DistinguishedName, cmp.Value, StringComparison.OrdinalIgnoreCase),
        Compare cmp => entry.GetAll(cmp.Attribute).Any(v => string.Equals(v, cmp.Value, StringComparison.OrdinalIgnoreCase)),
        Substring sub => entry.GetAll(sub.Attribute).Any(v => SubstringMatch(v, sub)),
        Extensible ext => extensible?.Invoke(entry, ext) ?? false,
        _ => false
    };

    // Numeric comparison when both sides parse as integers, case-insensitive string otherwise.
    private static int CompareValues(string a, string b)
    {
        // Both sides must parse as long: "9" against "10" compares as 9 < 10, whereas an ordinal
        // string comparison would rank "9" above "10".
        if (long.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out long x) &&
            long.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out long y))
            return x.CompareTo(y);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SubstringMatch(string value, Substring s)
    {
        // pos marks where the next piece is searched, so pieces must appear in order and must not
        // overlap.
        int pos = 0;
        if (s.Initial is { } init)
        {
            if (!value.StartsWith(init, StringComparison.OrdinalIgnoreCase)) return false;
            pos = init.Length;
        }
        foreach (string any in s.Any)
        {
            // With value "abcabc" and Any ["b","c"], "b" is found at 1 (pos becomes 2), then "c"
            // at 2 (pos becomes 3).
            int index = value.IndexOf(any, pos, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return false;
            pos = index + any.Length;
        }
        // The length check keeps Final from reusing consumed text: "ab" with Initial "ab" and
        // Final "b" fails because no characters remain.
        if (s.Final is { } fin)
            return value.Length - pos >= fin.Length
                && value.EndsWith(fin, StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// And and Or built by the parser always hold at least one item, because ParseList rejects
    /// empty lists.
    /// </summary>
    public sealed record And(IReadOnlyList<LdapFilter> Items) : LdapFilter;
    public sealed record Or(IReadOnlyList<LdapFilter> Items) : LdapFilter;
    public sealed record Not(LdapFilter Item) : LdapFilter;
    public sealed record Present(string Attribute) : LdapFilter;
    /// <summary>
    /// The parser only produces "=", "&gt;=" or "&lt;=" for Op; approximate "~=" is stored as "=".
    /// </summary>
    public sealed record Compare(string Attribute, string Op, string Value) : LdapFilter;
    /// <summary>
    /// Initial and Final are null when the pattern starts or ends with '*'; Any holds only the
    /// non-empty middle pieces.
    /// </summary>
    public sealed record Substring(string Attribute, string? Initial,
        IReadOnlyList<string> Any, string? Final) : LdapFilter;
    /// <summary>
    /// The parser never produces an Extensible with both Attribute and MatchingRule null.
    /// </summary>
    public sealed record Extensible(string? Attribute, string? MatchingRule,
        bool DnAttributes, string Value) : LdapFilter;

    private sealed partial class Parser
    {
        private string text;
        /// <summary>
        /// Shared by every parse method and read by TryParse afterwards to detect trailing text.
        /// </summary>
        public int Pos;

        public Parser(string text) { this.text = text; }

        public bool End => Pos >= text.Length;

        /// <summary>
        /// Only the space character is skipped, not tabs or newlines.
        /// </summary>
        public void SkipSpaces() { while (!End && text[Pos] == ' ') Pos++; }

        /// <summary>
        /// Returning '\0' at the end lets callers see a mismatch instead of indexing past the text.
        /// </summary>
        private char Peek() => End ? '\0' : text[Pos];

        private void Expect(char c)
        {
            SkipSpaces();
            if (Peek() != c) throw new FormatException($"Expected '{c}' at position {Pos}.");
            Pos++;
        }

        public LdapFilter ParseFilter()
        {
            Expect('(');
            SkipSpaces();
            LdapFilter result;
            switch (Peek())
            {
                case '&': Pos++; result = new And(ParseList()); break;
                case '|': Pos++; result = new Or(ParseList()); break;
                // Not takes exactly one nested filter, so "(!(a=1))" becomes Not(Compare).
                case '!': Pos++; result = new Not(ParseFilter()); break;
                default: result = ParseItem(); break;
            }
            Expect(')');
            return result;
        }

        /// <summary>
        /// One item up to its closing parenthesis: presence (attr=*), equality, approximate (~=),
        /// ordering (&gt;=, &lt;=), substrings (a*b*c) or an extensible match (attr:dn:rule:=value).
        /// </summary>
        private LdapFilter ParseItem()
        {
            // The item runs to the next parenthesis, so parentheses inside a value must be written
            // as \28 and \29.
            int start = Pos;
            while (!End && text[Pos] != ')' && text[Pos] != '(') Pos++;
            string item = text[start..Pos];
            // The first '=' splits attribute from value; in "cn>=5" it is at index 3.
            int eq = item.IndexOf('=');
            if (eq <= 0) throw new FormatException($"Invalid filter item at position {start}.");
            string op = "=";
            string attr = item[..eq];
            // The character before '=' selects the operator: "cn>=5" gives attr "cn>", hence op
            // ">=" and attr "cn".
            if (attr.EndsWith('~') || attr.EndsWith('>') || attr.EndsWith('<') || attr.EndsWith(':'))
            {
                op = attr[^1] + "=";
                attr = attr[..^1];
            }
            string raw = item[(eq + 1)..];
            attr = attr.Trim();
            // For "member:1.2.840.113556.1.4.1941:=x" the attr is
            // "member:1.2.840.113556.1.4.1941", which splits into attribute "member", rule the
            // OID, and dn false.
            if (op == ":=")
            {
                // attr[:dn][:rule] or :[dn:]rule
                var parts = attr.Split(':');
                string? attribute = parts[0].Length > 0 ? parts[0] : null;
                bool dn = parts.Skip(1).Any(x => x.Equals("dn", StringComparison.OrdinalIgnoreCase));
                // The last non-empty part that is not "dn" is taken as the rule.
                string? rule = parts.Skip(1).LastOrDefault(x => !x.Equals("dn", StringComparison.OrdinalIgnoreCase) && x.Length > 0);
                if (attribute is null && rule is null) throw new FormatException($"Invalid extensible match at position {start}.");
                return new Extensible(attribute, rule, dn, Unescape(raw));
            }
            if (attr.Length == 0) throw new FormatException($"Missing attribute at position {start}.");
            // Splitting happens before unescaping, so only a literal "*" means presence; "\2a" is
            // an equality test on an asterisk.
            if (op == "=" && raw == "*") return new Present(attr);
            if (op == "=" && raw.Contains('*'))
            {
                // "a*b*c" splits into ["a","b","c"], giving Initial a, Any [b] and Final c; "*x*"
                // gives ["","x",""], so both ends are null and Any is [x].
                var pieces = raw.Split('*');
                string? initial = pieces[0].Length > 0 ? Unescape(pieces[0]) : null;
                string? final = pieces[^1].Length > 0 ? Unescape(pieces[^1]) : null;
                // Consecutive stars produce empty pieces, which are dropped.
                var any = pieces[1..^1].Where(x => x.Length > 0).Select(Unescape).ToList();
                return new Substring(attr, initial, any, final);
            }
            return new Compare(attr, op == "~=" ? "=" : op, Unescape(raw));
        }

        private List<LdapFilter> ParseList()
        {
            var items = new List<LdapFilter>();
            SkipSpaces();
            // Sibling filters are read until a character other than '(' appears; ParseFilter then
            // expects the closing ')'.
            while (Peek() == '(') { items.Add(ParseFilter()); SkipSpaces(); }
            // An empty list such as "(&)" is rejected.
            if (items.Count == 0) throw new FormatException($"Empty filter list at position {Pos}.");
            return items;
        }

        private static string Unescape(string v)
        {
            if (!v.Contains('\\')) return v;
            // Escaped bytes accumulate before decoding, so a multi-byte UTF-8 sequence like
            // "\c3\a9" decodes as a single character.
            var bytes = new List<byte>();
            var sb = new StringBuilder();
            void Flush()
            {
                if (bytes.Count == 0) return;
                sb.Append(Encoding.UTF8.GetString(bytes.ToArray()));
                bytes.Clear();
            }
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '\\')
                {
                    // Two hex characters must follow the backslash.
                    if (i + 2 >= v.Length) throw new FormatException("Invalid escape sequence.");
                    string hex = v.Substring(i + 1, 2);
                    // HexNumber accepts both upper- and lowercase digits.
                    if (!byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                        throw new FormatException("Invalid escape sequence.");
                    bytes.Add(b);
                    i += 2;
                }
                else
                {
                    // Pending bytes are flushed before a literal character so the output keeps the
                    // input order.
                    Flush();
                    sb.Append(v[i]);
                }
            }
            // This flush emits escapes that end the value.
            Flush();
            return sb.ToString();
        }
    }
}
