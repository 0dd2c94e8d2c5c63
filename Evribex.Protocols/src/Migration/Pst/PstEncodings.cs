using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Codepages und Datumsumrechnung des PST-Moduls.</summary>
public static class PstEncodings
{
    /// <summary>Codepage-Provider dauerhaft registrieren, damit eine veraltete
    /// Codepage nicht erst beim ersten Decode scheitert.</summary>
    static PstEncodings()
    {
        Default = Get(1252);
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>Rückfallcodepage (Windows-1252).</summary>
    public static Encoding Default { get; }

    /// <summary>Kodierung einer Windows-Codepage; unbekannte Codepages werden
    /// als Latin-1 behandelt, damit Bytes nie verloren gehen.</summary>
    public static Encoding Get(int codePage)
    {
        try
        {
            // Registering the provider on every call keeps legacy codepages available even if this
            // runs before the static constructor finishes.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Zero, negative and UTF-16 codepages fall back to 1252 because these bytes are
            // single-byte text. 65001 is returned without a BOM.
            return codePage switch
            {
                <= 0 or 1200 or 1201 => System.Text.Encoding.GetEncoding(1252),
                65001 => new UTF8Encoding(false),
                _ => System.Text.Encoding.GetEncoding(codePage)
            };
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // Latin-1 maps every byte to one character, so no input byte is lost.
            return System.Text.Encoding.Latin1;
        }
    }

    /// <summary>FILETIME in UTC; 0 oder ungültig → null.</summary>
    public static DateTimeOffset? FromFileTime(long ft)
    {
        // Zero, negative and out-of-range values mean "no date", not an error.
        if (ft is <= 0 or >= 915_151_392_000_000_000L)
            return null;
        // The value is converted to UTC so callers never see the local offset of the importing
        // machine.
        try { return DateTimeOffset.FromFileTime(ft).ToUniversalTime(); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
