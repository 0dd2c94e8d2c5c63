using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Evribex.Security.EmailAuth;

/// <summary>Result of checking a hosted BIMI logo against the SVG Tiny Portable/Secure profile.</summary>
public sealed record BimiSvgValidationResult(bool IsValid, string? ErrorMessage, string? NormalizedSvg);

/// <summary>
/// BIMI (Brand Indicators for Message Identification): the selector, the
/// <c>selector._bimi.domain</c> TXT record and the checks of the hosted logo (SVG Tiny PS) and the
/// VMC/CMC certificate.
/// </summary>
public static partial class BimiRecordHelper
{
    public const string DefaultSelector = "default";
    private const int MaxSvgBytes = 32 * 1024;
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>Lower-case DNS label (a-z, 0-9, '-'); blank or unusable input gives "default".</summary>
    public static string NormalizeSelector(string? selector)
    {
        if (string.IsNullOrWhiteSpace(selector))
            return DefaultSelector;
        var sb = new StringBuilder();
        foreach (var c in selector.Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
                sb.Append(c);
        }
        var label = sb.ToString().Trim('-');
        if (label.Length > 63) label = label[..63].Trim('-');
        return label.Length == 0 ? DefaultSelector : label;
    }

    /// <summary>
    /// The BIMI assertion record: name <c>selector._bimi.domain</c>, value
    /// <c>v=BIMI1; l=logo; a=authority;</c> (an empty a= when no certificate is published).
    /// </summary>
    public static (string Name, string Value) BuildDnsTxtRecord(string domain, string? selector, string? logoUrl, string? authorityUrl)
    {
        var name = $"{NormalizeSelector(selector)}._bimi.{domain.Trim().TrimEnd('.').ToLowerInvariant()}";
        var value = $"v=BIMI1; l={(logoUrl ?? string.Empty).Trim()}; a={(authorityUrl ?? string.Empty).Trim()};";
        return (name, value);
    }

    /// <summary>An absent URL is fine; a given one must be an absolute https URL usable inside the TXT record.</summary>
    public static (bool Ok, string? Error) ValidateHttpsAssetUrl(string? url, string label)
    {
        if (string.IsNullOrWhiteSpace(url))
            return (true, null);
        var trimmed = url.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host))
            return (false, $"{label} muss eine absolute https-URL sein.");
        // ';' and whitespace would break the tag list of the record.
        if (trimmed.Any(c => c == ';' || c == ',' || char.IsWhiteSpace(c) || char.IsControl(c)))
            return (false, $"{label} darf weder Leerzeichen noch ';' oder ',' enthalten.");
        if (trimmed.Length > 1024)
            return (false, $"{label} ist zu lang (max. 1024 Zeichen).");
        return (true, null);
    }

    /// <summary>
    /// Checks a logo against SVG Tiny PS: root svg with version 1.2 and baseProfile tiny-ps, a
    /// title, no scripts, animation, foreign objects, external references or x/y on the root,
    /// at most 32 KiB. Returns the logo re-serialized without comments and the XML declaration.
    /// </summary>
    public static BimiSvgValidationResult ValidateAndNormalizeSvgTinyPs(string svg, string domain)
    {
        if (string.IsNullOrWhiteSpace(svg))
            return new BimiSvgValidationResult(false, "SVG ist leer.", null);
        if (Encoding.UTF8.GetByteCount(svg) > MaxSvgBytes)
            return new BimiSvgValidationResult(false, "SVG ist größer als 32 KiB.", null);

        XDocument doc;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
            using var reader = XmlReader.Create(new StringReader(svg.Trim()), settings);
            doc = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            return new BimiSvgValidationResult(false, $"SVG ist kein gültiges XML: {ex.Message}", null);
        }

        var root = doc.Root;
        if (root is null || root.Name.LocalName != "svg" || root.Name.NamespaceName != SvgNamespace)
            return new BimiSvgValidationResult(false, "Wurzelelement muss <svg> im SVG-Namensraum sein.", null);
        if ((string?)root.Attribute("version") != "1.2")
            return new BimiSvgValidationResult(false, "SVG Tiny PS verlangt version=\"1.2\".", null);
        if (!string.Equals((string?)root.Attribute("baseProfile"), "tiny-ps", StringComparison.Ordinal))
            return new BimiSvgValidationResult(false, "SVG Tiny PS verlangt baseProfile=\"tiny-ps\".", null);
        if (root.Attribute("x") != null || root.Attribute("y") != null)
            return new BimiSvgValidationResult(false, "Das <svg>-Element darf keine x/y-Attribute tragen.", null);
        var title = root.Elements().FirstOrDefault(e => e.Name.LocalName == "title");
        if (title is null || string.IsNullOrWhiteSpace(title.Value))
            return new BimiSvgValidationResult(false, "SVG Tiny PS verlangt ein <title>-Element.", null);

        foreach (var element in root.DescendantsAndSelf())
        {
            var local = element.Name.LocalName;
            if (ForbiddenElements.Contains(local))
                return new BimiSvgValidationResult(false, $"Element <{local}> ist in SVG Tiny PS nicht erlaubt.", null);
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name.LocalName;
                if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                    return new BimiSvgValidationResult(false, $"Ereignis-Attribut '{name}' ist nicht erlaubt.", null);
                if (name == "href" && !attribute.Value.TrimStart().StartsWith('#'))
                    return new BimiSvgValidationResult(false, "Externe Verweise (href) sind nicht erlaubt.", null);
                if (attribute.Value.Contains("url(", StringComparison.OrdinalIgnoreCase) && ExternalUrlRegex().IsMatch(attribute.Value))
                    return new BimiSvgValidationResult(false, "Externe Verweise (url()) sind nicht erlaubt.", null);
            }
        }

        var normalized = root.ToString(SaveOptions.DisableFormatting);
        return new BimiSvgValidationResult(true, null, normalized);
    }

    /// <summary>
    /// Checks a VMC/CMC PEM (certificate chain, leaf first). Returns the chain re-encoded as PEM.
    /// </summary>
    public static (bool Ok, string? Error, string? NormalizedPem) ValidateOptionalVmcPem(string? pem)
    {
        if (string.IsNullOrWhiteSpace(pem))
            return (true, null, null);
        var certificates = new X509Certificate2Collection();
        try
        {
            certificates.ImportFromPem(pem);
        }
        catch (CryptographicException ex)
        {
            return (false, $"VMC-PEM nicht lesbar: {ex.Message}", null);
        }
        if (certificates.Count == 0)
            return (false, "VMC-PEM enthält kein Zertifikat.", null);
        var leaf = certificates[0];
        if (leaf.NotAfter < DateTime.UtcNow)
            return (false, $"VMC-Zertifikat ist am {leaf.NotAfter:yyyy-MM-dd} abgelaufen.", null);
        var sb = new StringBuilder();
        foreach (var certificate in certificates)
            sb.Append(certificate.ExportCertificatePem()).Append('\n');
        return (true, null, sb.ToString());
    }

    /// <summary>A square SVG Tiny PS logo: the first letter of the brand on the accent colour.</summary>
    public static string GenerateMonogramSvgTinyPs(string domain, string title, string accentHex)
    {
        var color = HexColorRegex().IsMatch(accentHex ?? string.Empty) ? accentHex!.ToUpperInvariant() : "#DC2626";
        var name = string.IsNullOrWhiteSpace(title) ? domain : title.Trim();
        var letter = name.FirstOrDefault(char.IsLetterOrDigit);
        var monogram = letter == default ? "?" : char.ToUpperInvariant(letter).ToString();
        return "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 512 512\">" +
               $"<title>{WebUtility.HtmlEncode(name)}</title>" +
               $"<rect width=\"512\" height=\"512\" fill=\"{color}\"/>" +
               "<text x=\"256\" y=\"340\" font-family=\"Arial, Helvetica, sans-serif\" font-size=\"260\" font-weight=\"bold\" " +
               $"fill=\"#FFFFFF\" text-anchor=\"middle\">{WebUtility.HtmlEncode(monogram)}</text>" +
               "</svg>";
    }

    private static readonly HashSet<string> ForbiddenElements = new(StringComparer.Ordinal)
    {
        "script", "foreignObject", "image", "animate", "animateMotion", "animateTransform", "animateColor", "set",
        "a", "iframe", "video", "audio", "style"
    };

    [GeneratedRegex(@"url\(\s*['""]?\s*(?!#)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExternalUrlRegex();

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant)]
    private static partial Regex HexColorRegex();
}
