using System.IO.Compression;
using System.Security.Cryptography;
using Evribex.Protocols.Calendar;
using System.Xml.Linq;

namespace Evribex.Protocols.Ews;

/// <summary>
/// EWS restriction filters: evaluates And/Or/Not trees, <c>Exists</c>, <c>Contains</c> and
/// comparison criteria against the properties of an item.
/// </summary>
public static class EwsRestriction {
    /// <summary>
    /// Nesting deeper than this makes the branch evaluate to false instead of throwing or recursing
    /// further.
    /// </summary>
    public const int MaxDepth = 32;

    /// <summary>
    /// Evaluates a restriction element against a property resolver returning the property's value
    /// (<c>null</c> when missing). A null restriction matches everything; depth is capped so a hostile
    /// client cannot recurse the server dry.
    /// </summary>
    public static bool Matches(XElement? restriction, Func<string, object?> property) {
        if (restriction == null) {
            return true;
        }
        // Only the first child of the Restriction element is evaluated; any further siblings are
        // ignored.
        XElement? filter = restriction.Elements().FirstOrDefault();
        return filter == null || Eval(filter, property, 0);
    }

    private static bool Eval(XElement e, Func<string, object?> property, int depth) {
        if (depth > MaxDepth) {
            return false;
        }
        switch (e.Name.LocalName) {
            case "And":
                return e.Elements().All(c => Eval(c, property, depth + 1));
            case "Or":
                return e.Elements().Any(c => Eval(c, property, depth + 1));
            case "Not":
                XElement? inner = e.Elements().FirstOrDefault();
                return inner != null && !Eval(inner, property, depth + 1);
            case "Exists":
                string? existsField = FieldOf(e);
                // A missing property and an empty string both count as absent; any other value,
                // including zero or false, exists.
                return existsField != null && property(existsField) is { } v && v is not string { Length: 0 };
            case "Contains": {
                // With no field URI the property is looked up under the empty key, so the test
                // runs against whatever the resolver returns for it.
                string field = FieldOf(e) ?? string.Empty;
                string constant = EwsXml.Attr(EwsXml.Child(e, "Constant"), "Value");
                string value = Format(property(field));
                // An absent ContainmentComparison attribute defaults to case-insensitive; only a
                // value without "IgnoreCase" gives ordinal matching.
                StringComparison comparison = EwsXml.Attr(e, "ContainmentComparison").Contains("IgnoreCase", StringComparison.Ordinal) ||
                                              EwsXml.Attr(e, "ContainmentComparison").Length == 0
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                return EwsXml.Attr(e, "ContainmentMode") switch {
                    "FullString" => value.Equals(constant, comparison),
                    "Prefixed" => value.StartsWith(constant, comparison),
                    "PrefixOnWords" => value.StartsWith(constant, comparison) ||
                                       value.Contains(" " + constant, comparison),
                    "ExactPhrase" => value.Contains(constant, comparison),
                    _ => value.Contains(constant, comparison), // Substring
                };
            }
            case "IsEqualTo": {
                int? c = Compare(e, property);
                return c == 0;
            }
            case "IsNotEqualTo": {
                int? c = Compare(e, property);
                // Null means the comparison could not be made, so a missing value is neither equal
                // nor unequal and this returns false.
                return c != null && c != 0;
            }
            case "IsGreaterThan": {
                int? c = Compare(e, property);
                // Lifted comparisons on a null int? are false, so every ordering test fails when
                // either side is missing.
                return c > 0;
            }
            case "IsGreaterThanOrEqualTo": {
                int? c = Compare(e, property);
                return c >= 0;
            }
            case "IsLessThan": {
                int? c = Compare(e, property);
                return c < 0;
            }
            case "IsLessThanOrEqualTo": {
                int? c = Compare(e, property);
                return c <= 0;
            }
            default:
                return false; // unknown criterion: match nothing rather than everything
        }
    }

    private static string? FieldOf(XElement e) {
        XElement? field = e.Elements().FirstOrDefault(c =>
            c.Name.LocalName is "FieldURI" or "IndexedFieldURI" or "ExtendedFieldURI");
        if (field == null) {
            return null;
        }
        if (field.Name.LocalName == "ExtendedFieldURI") {
            // Extended properties resolve to their canonical key, so the resolver must look them
            // up under that same key.
            return EwsExtendedProperty.TryParseFieldUri(field)?.CanonicalKey;
        }
        string uri = EwsXml.Attr(field, "FieldURI");
        return uri is { Length: > 0 } ? uri : null;
    }

    private static int? Compare(XElement e, Func<string, object?> property) {
        string? field = FieldOf(e);
        if (field == null) {
            return null;
        }
        object? left = property(field);
        if (left == null) {
            return null;
        }
        XElement? container = EwsXml.Child(e, "FieldURIOrConstant");
        // A literal Constant takes precedence over a second field URI; the constant stays a string
        // and CompareValues coerces it to the left side's type.
        object? right = EwsXml.Child(container, "Constant")?.Attribute("Value")?.Value
            ?? (container is { } c && FieldOf(c) is { } rf ? property(rf) : null);
        return right == null ? null : CompareValues(left, right);
    }

    /// <summary>
    /// Orders two property values: dates/numbers/booleans by their own types, everything else by
    /// ordinal-insensitive string comparison (with a date/number right-hand side coerced accordingly).
    /// </summary>
    public static int CompareValues(object left, object right) {
        if (left is DateTimeOffset l) {
            DateTimeOffset? r = right is DateTimeOffset ro ? ro : EwsXml.ParseDateTime(Format(right));
            // An unparseable right-hand date sorts below any real date, so the left side compares
            // as greater.
            return r == null ? 1 : l.CompareTo(r.Value);
        }
        if (left is bool bl) {
            // Booleans accept "true" in any case or "1"; any other text counts as false.
            bool br = right is bool rb ? rb : Format(right).Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                              Format(right) == "1";
            return bl.CompareTo(br);
        }
        if (left is long || left is int) {
            long li = Convert.ToInt64(left, System.Globalization.CultureInfo.InvariantCulture);
            // A non-integer right side makes the left compare as greater; for example 5 against
            // "abc" gives 1.
            return long.TryParse(Format(right), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long ri) ? li.CompareTo(ri) : 1;
        }
        return string.Compare(Format(left), Format(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string Format(object? v) => v switch {
        null => string.Empty,
        DateTimeOffset d => EwsXml.FormatDateTime(d),
        bool b => EwsXml.FormatBool(b),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Orders a collection by an EWS <c>SortOrder</c> (FieldOrder properties/extended properties,
    /// descending flag).
    /// </summary>
    public static IEnumerable<T> Sort<T>(IEnumerable<T> items, XElement sortOrder, Func<T, string, object?> property) {
        List<(string Field, bool Descending)> orders = EwsXml.Children(sortOrder, "FieldOrder")
            .Select(fo => (FieldOf: FieldOf(fo), Desc: EwsXml.Attr(fo, "Order") == "Descending"))
            .Where(o => o.FieldOf != null).ToList()!;
        if (orders.Count == 0) {
            return items;
        }
        List<T> list = items.ToList();
        list.Sort((a, b) => {
            foreach ((string field, bool desc) in orders) {
                object? left = property(a, field);
                object? right = property(b, field);
                // Missing values sort before present ones in ascending order and after them when
                // descending.
                int c = left == null ? (right == null ? 0 : -1) : (right == null ? 1 : CompareValues(left, right));
                if (c != 0) {
                    // Later FieldOrder entries only break ties left by earlier ones.
                    return desc ? -c : c;
                }
            }
            return 0;
        });
        return list;
    }
}

/// <summary>
/// A synchronisation state for an item folder: a random per-epoch <see cref="Chain"/>, a
/// <see cref="Sequence"/> that the client echoes back, and a <see cref="Cursor"/> pointing into the
/// folder's change journal, serialised as a printable ASCII token.
/// </summary>
public sealed record EwsItemSyncState(string Chain, long Sequence, long Cursor) {
    /// <summary>A fresh state: new random chain, sequence 0, cursor 0.</summary>
    public static EwsItemSyncState Start() =>
        new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)), 0, 0);

    /// <summary>
    /// Returns a new state with the same chain, so the token for an epoch changes only in sequence
    /// and cursor.
    /// </summary>
    public EwsItemSyncState Next(long cursor) => this with { Sequence = Sequence + 1, Cursor = cursor };

    /// <summary>The token handed to the client: base64 of the ASCII text <c>v1|chain|sequence|cursor</c>.</summary>
    public string Token =>
        Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(
            $"v1|{Chain}|{Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{Cursor.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));

    /// <summary>Parses a client token; null for anything that is not a well-formed token of ours.</summary>
    public static EwsItemSyncState? Parse(string token) {
        // The 256-character limit stops the base64 decode from running on oversized input.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 256) {
            return null;
        }
        try {
            string[] parts = System.Text.Encoding.ASCII.GetString(
                Convert.FromBase64String(token.Trim())).Split('|');
            // The chain must be exactly 16 lowercase hex digits, which is what Start produces from
            // 8 random bytes.
            return parts.Length == 4 && parts[0] == "v1" && parts[1].Length == 16 &&
                   parts[1].All(char.IsAsciiHexDigitLower) &&
                   long.TryParse(parts[2], System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out long sequence) &&
                   long.TryParse(parts[3], System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out long cursor)
                ? new EwsItemSyncState(parts[1], sequence, cursor)
                : null;
        } catch (FormatException) {
            return null;
        }
    }
}

/// <summary>
/// A synchronisation state for the folder hierarchy: a deflate-compressed, base64-wrapped,
/// ASCII-safe snapshot of every folder id and content tag.
/// </summary>
/// <remarks>
/// Wire format: <c>'h' '1'</c> followed by base64 of the raw deflate bytes; the plain text is
/// <c>id=tag</c> lines in id order. The 4 MiB decompressed cap bounds parsing work against a
/// pathological client token.
/// </remarks>
public static class EwsHierarchySyncState {
    public static string Encode(IReadOnlyDictionary<string, string> folders) {
        // Ordinal key ordering makes equal folder sets always encode to the same token.
        string plain = string.Join('\n', folders.OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => k.Key + "=" + k.Value));
        using var ms = new MemoryStream();
        // The deflate stream must be disposed before ToArray so its final block is flushed into
        // ms; leaveOpen keeps ms readable afterwards.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true)) {
            deflate.Write(System.Text.Encoding.UTF8.GetBytes(plain));
        }
        return "h1" + Convert.ToBase64String(ms.ToArray());
    }

    public static Dictionary<string, string>? Decode(string token) {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A blank token decodes to an empty snapshot, so every current folder shows up as new;
        // this is different from null, which means the token is rejected.
        if (string.IsNullOrWhiteSpace(token)) {
            return result;
        }
        // A 512 KiB limit on the encoded text comes before the 4 MiB limit on the decompressed
        // output.
        if (!token.StartsWith("h1", StringComparison.Ordinal) || token.Length > 512 * 1024) {
            return null;
        }
        try {
            using var deflate = new DeflateStream(
                new MemoryStream(Convert.FromBase64String(token[2..])), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = deflate.Read(buffer)) > 0) {
                output.Write(buffer, 0, read);
                // The limit is checked after each 8 KiB chunk, so output can pass 4 MiB by at most
                // one buffer before decoding gives up.
                if (output.Length > 4 * 1024 * 1024) {
                    return null; // decompression bomb guard
                }
            }
            foreach (string line in System.Text.Encoding.UTF8.GetString(output.ToArray())
                         .Split('\n', StringSplitOptions.RemoveEmptyEntries)) {
                int eq = line.IndexOf('=');
                // Lines with no '=' or an empty id are skipped; if an id repeats, the last value
                // wins.
                if (eq > 0) {
                    result[line[..eq]] = line[(eq + 1)..];
                }
            }
            return result;
        } catch (Exception ex) when (ex is FormatException or InvalidDataException) {
            return null;
        }
    }

    /// <summary>Short stable id: the first 12 hex digits of the SHA-256 of the parts joined by U+001F.</summary>
    public static string Hash(params string[] parts) =>
        Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(string.Join('\u001F', parts)))).Substring(0, 12);
}
