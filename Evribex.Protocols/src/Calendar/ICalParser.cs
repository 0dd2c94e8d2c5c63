using System.Text;

namespace Evribex.Protocols.Calendar;

/// <summary>
/// One content line of an iCalendar/vCard object: `NAME;PARAM=VALUE;PARAM="Q:value"`.
/// Stored raw; parameters and the value can be edited in place when invitations need to modify DTSTART etc.
/// </summary>
public sealed class ICalProperty(string name, string value)
{
    public string Name { get; set; } = name.ToUpperInvariant();
    public List<KeyValuePair<string, string>> Parameters { get; } = [];
    public string Value { get; set; } = value;

    /// <summary>Value with escape sequences removed — for TEXT-typed properties.</summary>
    public string Text => ICalText.Unescape(Value);

    public string? GetParam(string key)
    {
        foreach (var p in Parameters)
            if (p.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                return p.Value.Trim('"');
        return null;
    }

    public ICalProperty SetParam(string key, string value)
    {
        // All earlier occurrences are removed first, so at most one parameter with this key
        // remains, and an empty value only deletes.
        Parameters.RemoveAll(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(value))
        {
            // Raw parameter text — neither quotes (RFC 6868 encoding is out of scope)
            // nor line breaks may be emitted; either would inject protocol framing.
            var v = value.Replace("\"", "'", StringComparison.Ordinal)
                         .Replace("\r", "", StringComparison.Ordinal)
                         .Replace("\n", " ", StringComparison.Ordinal);
            Parameters.Add(new KeyValuePair<string, string>(key.ToUpperInvariant(),
                v.IndexOfAny([':', ';', ',']) >= 0 ? "\"" + v + "\"" : v));
        }
        return this;
    }

    public ICalProperty Clone()
    {
        var p = new ICalProperty(Name, Value);
        // Parameter pairs are immutable structs, so copying the list is enough to keep the clone
        // independent.
        p.Parameters.AddRange(Parameters);
        return p;
    }

    public override string ToString()
    {
        var sb = new StringBuilder(Name);
        foreach (var p in Parameters)
            sb.Append(';').Append(StripLineBreaks(p.Key)).Append('=').Append(StripLineBreaks(p.Value));
        return sb.Append(':').Append(StripLineBreaks(Value)).ToString();
    }

    /// <summary>
    /// Stored objects can be poisoned at rest (imports, editors); serialising them unchanged
    /// would re-inject CR/LF into calendar-data / address-data responses. Dropped entirely —
    /// escaped TEXT can never contain a raw line break, so only a poisoned value is affected.
    /// </summary>
    private static string StripLineBreaks(string s)
        => s.IndexOfAny(['\r', '\n']) >= 0
            ? s.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal)
            : s;
}

/// <summary>
/// A BEGIN/END block: VCALENDAR, VEVENT, VTODO, VALARM, VTIMEZONE, vCard VCARD, ...
/// </summary>
public sealed class ICalComponent(string name)
{
    /// <summary>Maximum <c>BEGIN</c> nesting accepted from stored or inbound objects.</summary>
    public const int MaxNestingDepth = 32;

    public string Name { get; set; } = name.ToUpperInvariant();
    public List<ICalProperty> Properties { get; } = [];
    public List<ICalComponent> Children { get; } = [];

    public ICalProperty? Get(string name)
    {
        foreach (var p in Properties)
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }

    public IEnumerable<ICalProperty> GetAll(string name)
    {
        foreach (var p in Properties)
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                yield return p;
    }

    public string GetText(string name) => Get(name)?.Text ?? string.Empty;

    public void Remove(string name) => Properties.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Sets the single occurrence of a property, replacing any existing ones.</summary>
    public ICalProperty Set(string name, string rawValue)
    {
        var existing = Get(name);
        if (existing is null)
        {
            existing = new ICalProperty(name, rawValue);
            Properties.Add(existing);
        }
        else
        {
            existing.Value = rawValue;
            existing.Parameters.Clear();
            // Duplicates are removed only after the first match has been updated, so the surviving
            // property keeps its original position.
            Properties.RemoveAll(p => !ReferenceEquals(p, existing) && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        return existing;
    }

    public void SetText(string name, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            Remove(name);
            return;
        }
        // Blank text removes the property instead of writing an empty value.
        Set(name, ICalText.Escape(text.Trim()));
    }

    public ICalComponent Clone() => Clone(0);

    private ICalComponent Clone(int depth)
    {
        // Guarding depth turns a runaway tree into a clear exception rather than a stack overflow.
        if (depth >= MaxNestingDepth)
            throw new InvalidDataException($"iCalendar nesting exceeds {MaxNestingDepth} levels.");
        var c = new ICalComponent(Name);
        foreach (var p in Properties)
            c.Properties.Add(p.Clone());
        foreach (var ch in Children)
            c.Children.Add(ch.Clone(depth + 1));
        return c;
    }

    /// <summary>
    /// Parses an iCalendar or vCard object into a component tree.
    /// Hostile input (huge nesting, truncated blocks) cannot break callers: <c>END</c> lines
    /// are balanced against <c>BEGIN</c>, the stack never pops past the root, and a limit of
    /// <see cref="MaxNestingDepth"/> levels is enforced.
    /// </summary>
    public static ICalComponent? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var stack = new Stack<ICalComponent>();
        ICalComponent? root = null;
        foreach (var line in Unfold(raw))
        {
            var prop = ParseLine(line);
            if (prop is null)
                continue;
            if (prop.Name == "BEGIN")
            {
                var c = new ICalComponent(prop.Value.Trim());
                // Too deep a nesting rejects the whole object, returning null rather than a
                // partial tree.
                if (stack.Count >= MaxNestingDepth)
                    return null;
                if (stack.Count > 0) stack.Peek().Children.Add(c);
                else if (root is not null) continue; // ignore stray top-level objects
                else root = c;
                stack.Push(c);
            }
            else if (prop.Name == "END")
            {
                if (stack.Count > 0) stack.Pop();
                if (stack.Count == 0 && root is not null) break; // a peer object; unused here
            }
            else if (stack.Count > 0)
            {
                // Properties outside any BEGIN block are dropped.
                stack.Peek().Properties.Add(prop);
            }
        }
        return root;
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        if (depth >= MaxNestingDepth)
            throw new InvalidDataException($"iCalendar nesting exceeds {MaxNestingDepth} levels.");
        AppendFolded(sb, "BEGIN:" + Name);
        foreach (var p in Properties)
            AppendFolded(sb, p.ToString());
        foreach (var c in Children)
            c.Write(sb, depth + 1);
        AppendFolded(sb, "END:" + Name);
    }

    private static void AppendFolded(StringBuilder sb, string line)
    {
        // RFC 5545 folding by UTF-8 octets, never splitting a code point (RFC 6868 values
        // and non-Latin text contain multi-byte sequences).
        var octetsOnLine = 0;
        for (var i = 0; i < line.Length;)
        {
            // A surrogate pair is measured and copied as one unit; a lone high surrogate at the
            // end of the line is taken as one char.
            var len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            var bytes = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
            // The 75-octet limit excludes the CRLF; for example 74 octets plus a three-byte
            // character wraps before that character.
            if (octetsOnLine + bytes > 75)
            {
                sb.Append("\r\n ");
                // The leading space on a continuation line counts as one octet toward the next 75.
                octetsOnLine = 1; // continuation space
            }
            sb.Append(line, i, len);
            octetsOnLine += bytes;
            i += len;
        }
        sb.Append("\r\n");
    }

    /// <summary>Splits raw text into unfolded logical lines (RFC 5545: a leading space continues the previous line).</summary>
    private static IEnumerable<string> Unfold(string raw)
    {
        // Bare CR, CRLF and LF are all treated as line breaks.
        var norm = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var current = new StringBuilder();
        foreach (var l in norm.Split('\n'))
        {
            // Only the first whitespace character is dropped, so a folded line joins back together
            // exactly.
            if (l.Length > 0 && (l[0] == ' ' || l[0] == '\t'))
            {
                current.Append(l, 1, l.Length - 1);
                continue;
            }
            if (current.Length > 0)
                yield return current.ToString();
            current.Clear().Append(l);
        }
        if (current.Length > 0)
            yield return current.ToString();
    }

    private static ICalProperty? ParseLine(string line)
    {
        // Property names, parameter names and values never contain raw CR/LF:
        // Unfold splits on newlines before this runs.
        // Find the unquoted colon separating NAME;params from the value.
        var inQuote = false;
        var colon = -1;
        var segments = new List<string>();
        var segStart = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Quotes toggle state without escaping, so a colon inside a quoted parameter value
            // does not split the line.
            if (c == '"') inQuote = !inQuote;
            else if (!inQuote && c == ';') { segments.Add(line[segStart..i]); segStart = i + 1; }
            else if (!inQuote && c == ':') { colon = i; segments.Add(line[segStart..i]); break; }
        }
        // A missing colon, a colon in first position or an empty name makes the line unparseable
        // and it is skipped.
        if (colon <= 0 || segments.Count == 0 || segments[0].Trim().Length == 0)
            return null;
        var p = new ICalProperty(segments[0].Trim(), line[(colon + 1)..]);
        foreach (var seg in segments.Skip(1))
        {
            var eq = seg.IndexOf('=');
            // Parameters without an equals sign or with an empty name are dropped; the value keeps
            // its quotes, which GetParam trims.
            if (eq <= 0)
                continue;
            p.Parameters.Add(new KeyValuePair<string, string>(seg[..eq].Trim().ToUpperInvariant(), seg[(eq + 1)..]));
        }
        return p;
    }
}
