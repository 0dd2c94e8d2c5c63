using System.Xml.Linq;
using Evribex.Protocols.Ews;
using Evribex.Storage;

namespace Evribex.Server.Ews;

/// <summary>Honoring ItemShape: the response carries exactly the default
/// properties plus whatever AdditionalProperties asked for.
/// null = "include everything".</summary>
public static class EwsShape
{
    /// <summary>null = all properties; otherwise the element-name set wanted.</summary>
    public static HashSet<string>? Wanted(XElement? shape, IEnumerable<string> defaults, params IEnumerable<string> idOnly)
    {
        var baseShape = EwsXml.Val(shape, "BaseShape");
        // AllProperties means no filtering at all, and AdditionalProperties is ignored.
        if (baseShape == "AllProperties") return null;
        // Only "IdOnly" selects the id set; any other or missing BaseShape gets the defaults.
        // Matching is case-sensitive.
        var wanted = new HashSet<string>(baseShape == "IdOnly" ? idOnly : defaults, StringComparer.Ordinal);
        foreach (var field in EwsXml.Child(shape, "AdditionalProperties")?.Elements() ?? [])
        {
            // An ExtendedFieldURI that does not parse adds nothing.
            if (field.Name.LocalName == "ExtendedFieldURI")
            {
                // Either named or id-form extended property; both resolve to
                // the generic <ExtendedProperty>.
                if (EwsExtendedProperty.TryParseFieldUri(field) != null) wanted.Add("ExtendedProperty");
            }
            else if (ElementNameOf(field) is { } n) wanted.Add(n);
        }
        return wanted;
    }

    /// <summary>Distinct ExtendedFieldURI additional properties requested in
    /// an item/folder shape, in first-seen order.</summary>
    public static List<EwsExtendedFieldKey> ExtendedFields(XElement? shape)
    {
        var result = new List<EwsExtendedFieldKey>();
        // Keys that differ only in case count as one, and the first occurrence is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in EwsXml.Child(shape, "AdditionalProperties")?.Elements() ?? [])
        {
            if (field.Name.LocalName != "ExtendedFieldURI") continue;
            if (EwsExtendedProperty.TryParseFieldUri(field) is { } key && seen.Add(key.CanonicalKey)) result.Add(key);
        }
        return result;
    }

    /// <summary>item:* FieldURI leaf → EWS element name.</summary>
    public static string? ElementNameOf(XElement field)
    {
        var uri = EwsXml.Attr(field, "FieldURI");
        // An empty FieldURI cannot be mapped to an element.
        if (uri.Length == 0) return null;
        // Only the first colon is cut, e.g. "item:Subject" → "Subject" and
        // "contacts:PhysicalAddress:Street" → "PhysicalAddress:Street". Without a colon the whole
        // string is kept.
        var leaf = uri[(uri.IndexOf(':') + 1)..];
        if (field.Name.LocalName == "IndexedFieldURI")
        {
            // EmailAddress:1 etc → the plural container the item carries.
            if (leaf.StartsWith("PhysicalAddress", StringComparison.Ordinal)) return "PhysicalAddresses";
            return leaf switch { "EmailAddress" => "EmailAddresses", "PhoneNumber" => "PhoneNumbers", "ImAddress" => "ImAddresses",
                "InternetMessageHeader" => "InternetMessageHeaders", _ => leaf };
        }
        // UniqueBody and NormalizedBody both select the ordinary Body element. Unknown leaves pass
        // through unchanged.
        return leaf switch { "MimeContent" => "MimeContent", "UniqueBody" => "Body", "NormalizedBody" => "Body", _ => leaf };
    }

    /// <summary>Whether MIME is wanted: IncludeMimeContent is set, or
    /// MimeContent was requested explicitly.</summary>
    public static bool IncludeMime(XElement? shape, HashSet<string>? wanted) =>
        EwsXml.Bool(shape, "IncludeMimeContent") == true || (wanted?.Contains("MimeContent") ?? false);

    /// <summary>Requested BodyType for preview bodies: "Text" or "HTML"
    /// ("Best" = the body's own type).</summary>
    public static string BodyType(XElement? shape) => EwsXml.Val(shape, "BodyType") is { Length: > 0 } t ? t : "Best";

    /// <summary>Shape filter over built elements: keep only wanted children.</summary>
    public static IEnumerable<XElement> Filter(IEnumerable<XElement> elements, HashSet<string>? wanted, bool includeMime)
        => elements.Where(e => e.Name.LocalName == "MimeContent" ? includeMime : wanted == null || wanted.Contains(e.Name.LocalName));
}
