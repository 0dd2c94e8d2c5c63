using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Evribex.Protocols.Ews;

/// <summary>
/// Shared XML plumbing for the EWS protocol: namespaces, lenient child access, and the
/// date formats.
/// </summary>
public static class EwsXml
{
    public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    public static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    // Request bodies are untrusted; cap size/elements before any DOM parse.
    public const int MaxRequestBytes = 50 * 1024 * 1024;
    public const int MaxRequestElements = 500_000;

    /// <summary>Parse an untrusted EWS/autodiscover body with the SafeXml preset: no
    /// DTDs/external entities, size + element-count ceilings.</summary>
    public static XDocument ParseSafe(byte[] body, int maxChars = MaxRequestBytes)
    {
        // The second argument and the 64 passed to Load are further parser ceilings beyond
        // maxChars; MaxRequestElements bounds the element count.
        var settings = Evribex.Core.IO.SafeXml.CreateSettings(maxChars, 1024);
        settings.IgnoreComments = true;
        settings.IgnoreProcessingInstructions = true;
        return Evribex.Core.IO.SafeXml.Load(body, settings, 64, MaxRequestElements);
    }

    /// <summary>
    /// Lookups match local names only, so children are found whatever namespace prefix the client
    /// used.
    /// </summary>
    public static XElement Child(this XElement parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>
    /// A null parent yields an empty sequence instead of throwing.
    /// </summary>
    public static IEnumerable<XElement> Children(this XElement parent, string localName) =>
        parent?.Elements().Where(e => e.Name.LocalName == localName) ?? [];

    /// <summary>Child element's text, "" if missing.</summary>
    public static string Val(this XElement parent, string localName) =>
        parent.Child(localName)?.Value.Trim() ?? string.Empty;

    public static string Attr(this XElement e, string name) =>
        e?.Attribute(name)?.Value.Trim() ?? string.Empty;

    /// <summary>
    /// Only true/false/1/0, case-insensitive, are recognised; anything else or a missing child
    /// gives null.
    /// </summary>
    public static bool? Bool(this XElement parent, string localName) =>
        parent.Child(localName)?.Value.Trim().ToLowerInvariant() switch
        {
            "true" or "1" => true,
            "false" or "0" => false,
            _ => null,
        };

    /// <summary>Exchange date/time value → UTC. Values with a trailing Z or an offset are
    /// converted; values without a zone are read in <paramref name="zoneForUnqualified"/>,
    /// or as UTC when none is given. The result is always UTC.</summary>
    public static DateTimeOffset? ParseDateTime(string raw, TimeZoneInfo zoneForUnqualified = null)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // The trailing offset test looks for the shape "+hh:mm" or "-hh:mm" in the last six
        // characters, as in "2024-05-01T10:00:00+02:00".
        if (s.EndsWith('Z') || s.EndsWith('z') || (s.Length > 6
            && (s[^6] is '+' or '-') && s[^3] == ':'))
        {
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var withZone))
                return null;
            return withZone.ToUniversalTime();
        }
        // No zone marker here, so the value is read as plain wall-clock time.
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;
        if (zoneForUnqualified is null)
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Utc)); // "Z"-less EWS values are UTC
        // Kind is forced to Unspecified because ConvertTimeToUtc rejects a Local or Utc time
        // paired with another zone; an invalid time in the gap at a DST change throws.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zoneForUnqualified), TimeSpan.Zero);
    }

    /// <summary>UTC → EWS wire form.</summary>
    public static string FormatDateTime(DateTimeOffset utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static string FormatDate(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string FormatBool(bool b) => b ? "true" : "false";

    /// <summary>String content is stripped of XML-illegal characters.</summary>
    public static XElement TEl(string name, object content = null) =>
        content is string text ? new XElement(T + name, Sanitize(text)) : new XElement(T + name, content);

    public static XElement MEl(string name, object content = null) =>
        content is string text ? new XElement(M + name, Sanitize(text)) : new XElement(M + name, content);

    // One XML-illegal-character filter, shared with the ActiveSync codec.
    public static string Sanitize(string s) => ActiveSync.EasWbxmlCodec.SanitizeXmlText(s);

    public static byte[] ToBytes(XDocument doc)
    {
        // UTF-8 without a byte-order mark, keeping the XML declaration.
        var settings = new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false), Indent = false, OmitXmlDeclaration = false,
        };
        using var ms = new MemoryStream();
        // The writer is disposed before ToArray so all buffered output reaches the stream.
        using (var w = XmlWriter.Create(ms, settings))
            doc.Save(w);
        return ms.ToArray();
    }
}
