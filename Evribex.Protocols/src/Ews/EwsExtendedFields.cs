/*
 * Describes an EWS extended property by tag, by property set plus name, or by property set plus
 * numeric id. It builds both a comparison key and the ExtendedFieldURI element from that
 * description.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Evribex.Protocols.Ews;

public sealed record EwsExtendedFieldKey(
    Guid? PropertySetGuid,
    string? DistinguishedPropertySetId,
    string? PropertyName,
    uint? PropertyId,
    ushort? PropertyTag,
    string PropertyType)
{
    public bool IsNamed => PropertySetGuid.HasValue && (PropertyName is not null || PropertyId.HasValue);

    public string CanonicalKey
    {
        get
        {
            var type = PropertyType.ToLowerInvariant();
            // The tag takes priority over the named forms: tag 0x1000 with type String yields
            // "ext:t:1000:string".
            if (PropertyTag.HasValue) return $"ext:t:{PropertyTag.Value:x4}:{type}";
            // Names are lowercased, so names differing only by case give the same key.
            if (PropertySetGuid.HasValue && PropertyName is not null) return $"ext:n:{PropertySetGuid.Value:N}:{PropertyName.ToLowerInvariant()}:{type}";
            if (PropertySetGuid.HasValue && PropertyId.HasValue) return $"ext:i:{PropertySetGuid.Value:N}:{PropertyId.Value:x8}:{type}";
            return "ext:unknown:" + type;
        }
    }

    public XElement ToFieldUriElement()
    {
        var e = new XElement(EwsXml.T + "ExtendedFieldURI");

        // When both are set, the distinguished set id is written and the GUID is dropped.
        if (!string.IsNullOrEmpty(DistinguishedPropertySetId))
            e.Add(new XAttribute("DistinguishedPropertySetId", DistinguishedPropertySetId));
        else if (PropertySetGuid.HasValue)
            e.Add(new XAttribute("PropertySetId", PropertySetGuid.Value.ToString("D")));

        // Here name beats id beats tag, the reverse of CanonicalKey, which puts the tag first.
        if (PropertyName is not null) e.Add(new XAttribute("PropertyName", PropertyName));
        else if (PropertyId.HasValue) e.Add(new XAttribute("PropertyId", PropertyId.Value.ToString(CultureInfo.InvariantCulture)));
        else if (PropertyTag.HasValue) e.Add(new XAttribute("PropertyTag", $"0x{PropertyTag.Value:x4}"));

        e.Add(new XAttribute("PropertyType", PropertyType));
        return e;
    }
}

public sealed record EwsExtendedPropertyValue(EwsExtendedFieldKey Key, object? Value);
