using System.Text;
using Evribex.Server.Services.Files;

namespace Evribex.Server.Endpoints;

public static partial class WopiHostEndpoints
{
    /// <summary>
    /// An attachment name made acceptable to the file store (FilePaths.ValidateName): NFC form,
    /// control and bidi characters and \ / : * ? " &lt; &gt; | replaced by "_", trailing spaces and
    /// dots dropped, cut to the name limit with the extension kept. A name with nothing left is
    /// "attachment-N", N being the 1-based part number.
    /// </summary>
    private static string SanitizeForFileStorage(string? fileName, int partIndex)
    {
        string name;
        try { name = (fileName ?? string.Empty).Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { name = string.Empty; }
        var sb = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            bool bad = ch < 32 || ch == 127 || (ch >= 128 && ch <= 159)
                || ch == '\u200E' || ch == '\u200F' || (ch >= '\u202A' && ch <= '\u202E') || (ch >= '\u2066' && ch <= '\u2069') || ch == '\uFEFF'
                || ch is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|';
            sb.Append(bad ? '_' : ch);
        }
        var cleaned = sb.ToString().Trim().TrimEnd('.', ' ');
        if (cleaned.Length > FilePaths.MaxNameLength)
        {
            var ext = Path.GetExtension(cleaned);
            if (ext.Length >= FilePaths.MaxNameLength) ext = string.Empty;
            cleaned = cleaned[..(FilePaths.MaxNameLength - ext.Length)].TrimEnd('.', ' ') + ext;
        }
        return cleaned.Length == 0 || cleaned is "." or ".."
            ? $"attachment-{partIndex + 1}"
            : cleaned;
    }
}
