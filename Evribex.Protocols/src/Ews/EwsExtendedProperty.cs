/*
 * Turns EWS ExtendedProperty XML into typed values and turns typed values back into XML, using the
 * MAPI property-type codes from the wire layer. An incoming element first goes through
 * TryParseFieldUri, which builds the key and checks its type. ParseExtendedProperty then reads one
 * Value or a Values list into a CLR value, applying the size limits below. EncodeMapiBytes and
 * DecodeMapiBytes convert between those values and raw MAPI bytes through PropertyValueCodec.
 * ToXml and ToRestrictionValue turn decoded values back into EWS text or comparable values.
 */
using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Protocols.Ews;

/// <summary>Parses and renders EWS extended properties and maps EWS property types to MAPI property types.</summary>
public static class EwsExtendedProperty
{
    /// <summary>
    /// Limits enforced during parsing: MaxMultiValues caps how many items a list may hold, and
    /// MaxValueBytes caps the UTF-8 size of text values and the decoded size of binary values.
    /// MaxPropertyNameLength is checked both by TryParseFieldUri and, earlier, by
    /// ParseExtendedProperty. MaxPropertiesPerItem is not referenced in this class.
    /// </summary>
    public const int MaxPropertiesPerItem = 32;
    public const int MaxValueBytes = 4096;
    public const int MaxPropertyNameLength = 256;
    public const int MaxMultiValues = 64;

    /// <summary>
    /// Lookup is case-insensitive, so "common" and "Common" resolve to the same set GUID.
    /// TryParseFieldUri also uses the Keys collection to recover the canonical spelling.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Guid> DistinguishedPropertySets =
        new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase)
        {
            ["PublicStrings"] = new Guid("00020329-0000-0000-C000-000000000046"),
            ["Common"] = new Guid("00062008-0000-0000-C000-000000000046"),
            ["Address"] = new Guid("00062004-0000-0000-C000-000000000046"),
            ["Appointment"] = new Guid("00062002-0000-0000-C000-000000000046"),
            ["Meeting"] = new Guid("6ED8DA90-450B-101B-98DA-00AA003F1305"),
            ["Task"] = new Guid("00062003-0000-0000-C000-000000000046"),
            ["InternetHeaders"] = new Guid("00020386-0000-0000-C000-000000000046"),
            ["UnifiedMessaging"] = new Guid("4442858E-A9E3-4E80-B900-317A210CC15B"),
            ["Sharing"] = new Guid("00062040-0000-0000-C000-000000000046"),
        };

    /// <summary>
    /// The input is trimmed, but matching is case-sensitive, so "string" is rejected. Each array
    /// type ORs MultiFlag into its element type, and ParseExtendedProperty tests that bit to choose
    /// the Values path.
    /// </summary>
    public static bool TryGetMapiType(string ewsType, out ushort mapiType)
    {
        switch (ewsType.Trim())
        {
            case "String":
                mapiType = PropType.Unicode;
                return true;
            case "Integer":
                mapiType = PropType.Int32;
                return true;
            case "Short":
                mapiType = PropType.Int16;
                return true;
            case "Long":
                mapiType = PropType.Int64;
                return true;
            case "Boolean":
                mapiType = PropType.Boolean;
                return true;
            case "SystemTime":
                mapiType = PropType.Time;
                return true;
            case "Double":
                mapiType = PropType.Float64;
                return true;
            case "Float":
                mapiType = PropType.Float32;
                return true;
            case "Binary":
                mapiType = PropType.Binary;
                return true;
            case "CLSID":
                mapiType = PropType.Guid;
                return true;
            case "StringArray":
                mapiType = (ushort)(PropType.MultiFlag | PropType.Unicode);
                return true;
            case "IntegerArray":
                mapiType = (ushort)(PropType.MultiFlag | PropType.Int32);
                return true;
            case "LongArray":
                mapiType = (ushort)(PropType.MultiFlag | PropType.Int64);
                return true;
            default:
                mapiType = 0;
                return false;
        }
    }

    /// <summary>
    /// The attributes are resolved in priority order. A non-empty PropertyTag wins and ignores
    /// every set or name attribute. Next comes DistinguishedPropertySetId, and otherwise
    /// PropertySetId must parse as a GUID. After that, a non-empty PropertyName takes priority over
    /// PropertyId. The method returns null for any failure, including a PropertyId that does not
    /// parse or a key with neither a name nor an id.
    /// </summary>
    public static EwsExtendedFieldKey? TryParseFieldUri(XElement? el)
    {
        if (el is null || el.Name.LocalName != "ExtendedFieldURI")
            return null;

        var ewsType = EwsXml.Attr(el, "PropertyType").Trim();
        if (ewsType.Length == 0 || !TryGetMapiType(ewsType, out var mapiType))
            return null;

        var tagText = EwsXml.Attr(el, "PropertyTag").Trim();
        if (tagText.Length > 0)
        {
            // Accepts decimal or "0x"-prefixed hex, so "0x1A" and "26" give the same tag.
            if (!TryParseUShort(tagText, out var tag))
                return null;
            return new EwsExtendedFieldKey(null, null, null, null, tag, ewsType);
        }

        var dist = EwsXml.Attr(el, "DistinguishedPropertySetId").Trim();
        Guid setId;
        string? distName = null;
        if (dist.Length > 0)
        {
            if (!DistinguishedPropertySets.TryGetValue(dist, out setId))
                return null;
            // Stores the dictionary's own spelling rather than the caller's, so "publicstrings" is
            // recorded as "PublicStrings".
            distName = DistinguishedPropertySets.Keys.First(k => k.Equals(dist, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            var psid = EwsXml.Attr(el, "PropertySetId").Trim();
            if (!Guid.TryParse(psid, out setId))
                return null;
        }

        var propName = EwsXml.Attr(el, "PropertyName").Trim();
        var propId = EwsXml.Attr(el, "PropertyId").Trim();
        if (propName.Length > 0)
        {
            if (propName.Length > MaxPropertyNameLength)
                return null;
            return new EwsExtendedFieldKey(setId, distName, propName, PropertyId: null, PropertyTag: null, ewsType);
        }

        if (propId.Length > 0 && TryParseUInt(propId, out var numericId))
            return new EwsExtendedFieldKey(setId, distName, PropertyName: null, numericId, PropertyTag: null, ewsType);

        return null;
    }

    public static (EwsExtendedPropertyValue? Value, string? Error) ParseExtendedProperty(XElement extProp)
    {
        var keyEl = EwsXml.Child(extProp, "ExtendedFieldURI");
        if (keyEl is null)
            return (null, "ExtendedFieldURI is missing.");

        // This runs before TryParseFieldUri, which returns only null for an overlong name, so the
        // caller gets a specific message instead of the generic invalid-key error.
        if (EwsXml.Attr(keyEl, "PropertyName").Trim().Length > MaxPropertyNameLength)
            return (null, $"Extended property name exceeds {MaxPropertyNameLength} characters.");

        var key = TryParseFieldUri(keyEl);
        if (key is null)
            return (null, "ExtendedFieldURI is invalid or has an unsupported PropertyType.");

        // Recovers the numeric MAPI type from the key's stored type string. The branches below
        // work on that number.
        if (!TryGetMapiType(key.PropertyType, out var mapiType))
            return (null, $"Unsupported PropertyType '{key.PropertyType}'.");

        if ((mapiType & PropType.MultiFlag) != 0)
        {
            var valuesEl = EwsXml.Child(extProp, "Values");
            // A missing Values element yields an empty list, so a multi-valued property with no
            // Values parses as a zero-length array rather than an error.
            var strings = (valuesEl is null
                ? null
                : EwsXml.Children(valuesEl, "Value").Select(v => v.Value).ToList())
                ?? [];
            if (strings.Count > MaxMultiValues)
                return (null, $"Multi-valued extended property exceeds {MaxMultiValues} items.");

            // The byte limit applies to the combined size of all strings, not to each one. For
            // example, items of 1500, 1500 and 1500 UTF-8 bytes reach 3000 and then 4500, so the
            // third item fails. Integer lists are limited only by item count.
            var totalBytes = 0;
            if (mapiType == (PropType.MultiFlag | PropType.Unicode))
            {
                var list = new List<string>(strings.Count);
                foreach (var s in strings)
                {
                    totalBytes += System.Text.Encoding.UTF8.GetByteCount(s);
                    if (totalBytes > MaxValueBytes)
                        return (null, $"Extended property value exceeds {MaxValueBytes} bytes.");
                    list.Add(s);
                }
                return (new EwsExtendedPropertyValue(key, list.ToArray()), null);
            }
            if (mapiType == (PropType.MultiFlag | PropType.Int32))
            {
                var list = new List<int>(strings.Count);
                foreach (var s in strings)
                {
                    if (!int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                        return (null, $"Invalid integer value '{s}'.");
                    list.Add(i);
                }
                return (new EwsExtendedPropertyValue(key, list.ToArray()), null);
            }
            if (mapiType == (PropType.MultiFlag | PropType.Int64))
            {
                var list = new List<long>(strings.Count);
                foreach (var s in strings)
                {
                    if (!long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                        return (null, $"Invalid long value '{s}'.");
                    list.Add(i);
                }
                return (new EwsExtendedPropertyValue(key, list.ToArray()), null);
            }
            return (null, $"Unsupported multi-valued PropertyType '{key.PropertyType}'.");
        }

        var valueEl = EwsXml.Child(extProp, "Value");
        if (valueEl is null)
            return (null, "ExtendedProperty Value is missing.");

        var raw = valueEl.Value;
        // Binary values skip this text-size check because Base64 text is about a third longer than
        // its bytes. A 4096-byte value needs 5464 characters, so the decoded length is checked in
        // the Binary case instead.
        if (System.Text.Encoding.UTF8.GetByteCount(raw) > MaxValueBytes && mapiType != PropType.Binary)
            return (null, $"Extended property value exceeds {MaxValueBytes} bytes.");

        switch (mapiType)
        {
            case PropType.Unicode:
                return (new EwsExtendedPropertyValue(key, raw), null);
            case PropType.Int32:
                if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var lv))
                    return (null, $"Invalid Integer value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, lv), null);
            case PropType.Int16:
                if (!short.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sv))
                    return (null, $"Invalid Short value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, sv), null);
            case PropType.Int64:
                if (!long.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l8))
                    return (null, $"Invalid Long value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, l8), null);
            case PropType.Boolean:
                // Accepts "true"/"false" in any letter case, or "1"/"0". Anything else, including
                // "yes", is an error.
                var bt = raw.Trim();
                if (bt.Equals("true", StringComparison.OrdinalIgnoreCase) || bt == "1")
                    return (new EwsExtendedPropertyValue(key, true), null);
                if (bt.Equals("false", StringComparison.OrdinalIgnoreCase) || bt == "0")
                    return (new EwsExtendedPropertyValue(key, false), null);
                return (null, $"Invalid Boolean value '{raw}'.");
            case PropType.Float64:
                if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dv))
                    return (null, $"Invalid Double value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, dv), null);
            case PropType.Float32:
                if (!float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var fv))
                    return (null, $"Invalid Float value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, fv), null);
            case PropType.Time:
                var st = raw.Trim();
                var dt = EwsXml.ParseDateTime(st);
                if (dt is null)
                    return (null, $"Invalid SystemTime value '{raw}'.");
                // The parsed value is converted to UTC and stored as a DateTime, which ToXml later
                // relabels as UTC.
                return (new EwsExtendedPropertyValue(key, dt.Value.UtcDateTime), null);
            case PropType.Guid:
                if (!Guid.TryParse(raw.Trim(), out var g))
                    return (null, $"Invalid CLSID value '{raw}'.");
                return (new EwsExtendedPropertyValue(key, g), null);
            case PropType.Binary:
                try
                {
                    var bytes = Convert.FromBase64String(raw.Trim());
                    if (bytes.Length > MaxValueBytes)
                        return (null, $"Binary extended property exceeds {MaxValueBytes} bytes.");
                    return (new EwsExtendedPropertyValue(key, bytes), null);
                }
                catch (FormatException)
                {
                    return (null, "Binary extended property value is not valid Base64.");
                }
            default:
                return (null, $"Unsupported PropertyType '{key.PropertyType}'.");
        }
    }

    /// <summary>Encode a typed CLR value into raw MAPI value bytes for the given MAPI type.</summary>
    public static byte[] EncodeMapiBytes(ushort mapiType, object? value)
    {
        // The writer's constructor receives MaxPropertyNameLength. The value is serialized by
        // PropertyValueCodec, and the writer's accumulated bytes are returned.
        var w = new MapiWriter(MaxPropertyNameLength);
        PropertyValueCodec.WriteValue(w, mapiType, value, false);
        return w.ToArray();
    }

    /// <summary>Decode raw MAPI value bytes back into a typed CLR value.
    /// Returns null on a malformed value.</summary>
    public static object? DecodeMapiBytes(ushort mapiType, byte[] bytes)
    {
        // Every exception from the reader or codec is mapped to null, so callers cannot tell a
        // truncated buffer from an unsupported type.
        try
        {
            var r = new MapiReader(bytes);
            return PropertyValueCodec.ReadValue(ref r, mapiType, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Convert a decoded MAPI value into a value usable in restrictions.
    /// DateTime becomes a UTC DateTimeOffset, byte[] becomes Base64, arrays are
    /// joined with spaces; everything else passes through unchanged.</summary>
    public static object? ToRestrictionValue(object? mapiValue)
    {
        // SpecifyKind relabels a DateTime without shifting its clock time, so a Local-kind value
        // is treated as if it were already UTC. For arrays, int[] {1, 23} becomes "1 23".
        return mapiValue switch
        {
            DateTime dt            => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
            byte[] bytes           => Convert.ToBase64String(bytes),
            string[] stringArray   => string.Join(' ', stringArray),
            int[] intArray         => string.Join(' ', intArray.Select(x => x.ToString(CultureInfo.InvariantCulture))),
            long[] longArray       => string.Join(' ', longArray.Select(x => x.ToString(CultureInfo.InvariantCulture))),
            var other              => other,
        };
    }

    /// <summary>Build an ExtendedProperty element from a key and a decoded MAPI
    /// value. Arrays are written as <c>&lt;Values&gt;</c>, all other values as a
    /// single <c>&lt;Value&gt;</c>.</summary>
    public static XElement ToXml(EwsExtendedFieldKey key, object? mapiValue)
    {
        // The key renders its own ExtendedFieldURI child, so the output carries the same
        // addressing form (tag, set-plus-name or set-plus-id) that the key was parsed from.
        var ex = new XElement(T + "ExtendedProperty", key.ToFieldUriElement());
        switch (mapiValue)
        {
            // Only string, int and long arrays are written as Values. Any other array type falls
            // to the default branch and is written as a single Value.
            case string[] aStr:
                ex.Add(new XElement(T + "Values",
                    aStr.Select(s => new XElement(T + "Value", EwsXml.Sanitize(s)))));
                break;
            case int[] aInt:
                ex.Add(new XElement(T + "Values",
                    aInt.Select(i => new XElement(T + "Value",
                    i.ToString(CultureInfo.InvariantCulture)))));
                break;
            case long[] aLong:
                ex.Add(new XElement(T + "Values",
                    aLong.Select(i => new XElement(T + "Value",
                    i.ToString(CultureInfo.InvariantCulture)))));
                break;
            default:
                // The arm order matters. Guid is IFormattable, so its "D" arm must come before the
                // IFormattable arm. Int, short, long, double and float go through IFormattable
                // with the invariant culture, so 1.5 stays "1.5" under any locale. A null value
                // produces an empty Value element.
                var text = mapiValue switch
                {
                    bool b          => EwsXml.FormatBool(b),
                    DateTime dt     => EwsXml.FormatDateTime(new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc))),
                    DateTimeOffset dto => EwsXml.FormatDateTime(dto),
                    byte[] bytes    => Convert.ToBase64String(bytes),
                    Guid g          => g.ToString("D"),
                    IFormattable f  => f.ToString(null, CultureInfo.InvariantCulture),
                    _               => mapiValue?.ToString() ?? string.Empty,
                };
                ex.Add(new XElement(T + "Value", EwsXml.Sanitize(text)));
                break;
        }
        return ex;
    }

    private static bool TryParseUShort(string s, out ushort value)
    {
        // A bare "0x" leaves an empty string, which fails to parse. Without the prefix, only plain
        // decimal is accepted, and a minus sign fails because the type is unsigned.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ushort.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseUInt(string s, out uint value)
    {
        // Uses the same rules as TryParseUShort but with a 32-bit range, so "0x8000" and "32768"
        // give the same id.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return uint.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        return uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The EWS types namespace is cached once and prefixes every element name that ToXml creates.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;
}
