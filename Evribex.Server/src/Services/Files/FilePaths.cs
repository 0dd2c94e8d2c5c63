using Evribex.Core.Abstractions;

namespace Evribex.Server.Services.Files;

/// <summary>
/// Alle Pfad- und Namensprüfungen für die Datenablage. Traversal-, Unicode- und Reservierten-Namensprüfungen
/// sind hier gebündelt, damit sie an genau einer Stelle konsistent bleiben.
/// </summary>
public static class FilePaths
{
    /// <summary>Maximal zulässige Länge eines einzelnen Namens.</summary>
    public const int MaxNameLength = 255;

    /// <summary>Maximale Ordnertiefe eines Pfades (Stamm = 0).</summary>
    public const int MaxDepth = 64;

    /// <summary>Maximale Länge des Gesamtpfads.</summary>
    public const int MaxPathLength = 4096;

    // Zeichen, die kein Dateiname enthalten darf.
    private static readonly char[] ForbiddenChars = ['\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// Zerlegt einen "/"-getrennten Pfad in geprüfte Namenssegmente.
    /// <list type="bullet">
    /// <item><description>Zulässig: Pfade mit oder ohne führendes "/" (<c>Berichte/2024</c>), Leerstring oder "/" für den Stamm; leere Segmente werden übersprungen.</description></item>
    /// <item><description>Nicht zulässig: Backslashes, "."/".."-Segmente, zu lange Pfade, zu tiefe Pfade und Segmente, die <see cref="ValidateName"/> ablehnt.</description></item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<string> Split(string? path)
    {
        var p = path ?? string.Empty;
        // The limit applies to the raw input, before any segment is normalized.
        if (p.Length > MaxPathLength) throw Invalid("Der Pfad ist zu lang.");
        if (p.Contains('\\')) throw Invalid("Backslashes sind in Pfaden nicht erlaubt.");
        var segs = new List<string>();
        foreach (var seg in p.Split('/', StringSplitOptions.None))
        {
            // Empty segments are skipped, so "//a/" and "a" both split to ["a"].
            if (seg.Length == 0) continue;
            segs.Add(ValidateName(seg));
            // Depth is checked after adding, so 64 segments pass and the 65th throws.
            if (segs.Count > MaxDepth) throw Invalid("Die Ordnertiefe ist zu groß.");
        }
        return segs;
    }

    /// <summary>
    /// Prüft einen einzelnen Namen (ohne "/"-Anteil) und gibt ihn in NFC normalisiert zurück. Lehnt
    /// "." und "..", ungültige Unicode-Zeichen, leere und zu lange Namen, Steuerzeichen, unsichtbare
    /// Richtungszeichen, nicht erlaubte Zeichen sowie Trailing-Leerzeichen/-Punkte ab.
    /// </summary>
    public static string ValidateName(string? name)
    {
        var n0 = name ?? string.Empty;
        if (n0 == "." || n0 == "..") throw Invalid("Relative Pfadangaben (\".\" und \"..\") sind nicht erlaubt.");
        string n;
        // NFC throws ArgumentException for invalid code points such as lone surrogates, so that
        // failure is reported as an invalid path.
        try { n = n0.Normalize(System.Text.NormalizationForm.FormC); }
        catch (System.ArgumentException) { throw Invalid("Der Name enthält ungültige Unicode-Zeichen."); }
        // Names made only of whitespace count as empty.
        if (n.Length == 0 || n.Trim().Length == 0) throw Invalid("Der Name darf nicht leer sein.");
        // Length is checked after NFC, which can shorten a name: "e" plus a combining acute accent
        // (2 chars) becomes "é" (1 char).
        if (n.Length > MaxNameLength) throw Invalid($"Der Name ist länger als {MaxNameLength} Zeichen.");
        if (n == "." || n == "..") throw Invalid("Relative Pfadangaben (\".\" und \"..\") sind nicht erlaubt.");

        foreach (var ch in n)
        {
            if (ch < 32 || ch == 127 || (ch >= 128 && ch <= 159)) throw Invalid("Der Name enthält Steuerzeichen.");
            // Bidi marks, embeddings, overrides, isolates and the BOM are rejected so that a name
            // cannot be displayed differently from how it is stored.
            if (ch == '\u200E' || ch == '\u200F' || (ch >= '\u202A' && ch <= '\u202E') || (ch >= '\u2066' && ch <= '\u2069') || ch == '\uFEFF')
                throw Invalid("Der Name enthält unsichtbare Richtungszeichen.");
            // Split never passes a '/' inside a segment, so this check matters when a single name
            // is validated directly.
            if (ch == '/' || Array.IndexOf(ForbiddenChars, ch) >= 0) throw Invalid("Der Name enthält ein nicht erlaubtes Zeichen (\\ / : * ? \" < > |).");
        }
        if (n.EndsWith(' ') || n.EndsWith('.')) throw Invalid("Der Name darf nicht mit Leerzeichen oder Punkt enden.");
        return n;
    }

    /// <summary>Baut aus geprüften Namenssegmenten wieder einen kanonischen Pfad ("/" am Anfang, "/" für den Stamm).</summary>
    public static string Join(IEnumerable<string> segments)
    {
        var joined = string.Join('/', segments);
        // An empty segment list yields "/", the root.
        return joined.Length == 0 ? "/" : "/" + joined;
    }

    /// <summary>Kanonischer Pfad aus einem Eingabepfad (siehe <see cref="Split"/>).</summary>
    public static string Canonical(string? path) => Join(Split(path));

    /// <summary>Pfad des Kindes eines Ordners — der Ordnerpfad des Stamms ist "/" oder Leerstring.</summary>
    public static string Combine(string folderPath, string name)
        => folderPath is "" or "/" ? "/" + name : folderPath.TrimEnd('/') + "/" + name;

    /// <summary>Durchsuchungsschlüssel des kanonischen Pfads: invariante Kleinschrift.</summary>
    public static string Key(string canonicalPath) => canonicalPath.ToLowerInvariant();

    /// <summary>Ob ein Durchsuchungsschlüssel an oder unter dem Basisschlüssel liegt.</summary>
    public static bool IsSameOrBelow(string key, string ancestorKey)
        => ancestorKey == "/" || key == ancestorKey || key.StartsWith(ancestorKey + "/", StringComparison.Ordinal);

    /// <summary>Ob ein Durchsuchungsschlüssel NUR unter dem Grundschlüssel liegt (d. h. nicht der Grund selbst).</summary>
    public static bool IsStrictlyBelow(string key, string ancestorKey)
        => key != ancestorKey && IsSameOrBelow(key, ancestorKey);

    /// <summary>Ob ein Name eine macOS-Metadatendatei (AppleDouble "._*" oder ".DS_Store") ist, die ausgelassen werden sollte.</summary>
    public static bool IsAppleDouble(string name)
        => name.StartsWith("._", StringComparison.Ordinal)
           || name.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase);

    /// <summary>Erzeugt den <paramref name="n"/>-ten nummerierten Namen („Name (2).ext“), wobei die Endung erhalten bleibt.</summary>
    public static string NumberedName(string name, int n)
    {
        var ext = Path.GetExtension(name);
        // With n = 2, "archiv.tar.gz" gives "archiv.tar (2).gz", and "Notiz" with no dot gives
        // "Notiz (2)".
        var baseName = ext.Length > 0 && ext.Length < name.Length ? name[..^ext.Length] : name;
        // For ".env", GetExtension returns the whole name, so the result is ".env (3)" rather than
        // " (3).env".
        if (ext.Length == name.Length) ext = string.Empty; // reiner Endungsname wie ".env"
        return $"{baseName} ({n}){ext}";
    }

    private static FileStorageException Invalid(string message) => new(FileErrorCode.BadRequest, message);
}
