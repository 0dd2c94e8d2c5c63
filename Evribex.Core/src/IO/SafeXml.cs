namespace Evribex.Core.IO;

using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// XXE-safe, depth- and element-limited XML loading for untrusted or remote peer sources.
/// DTD processing and external entity resolution are prohibited and character usage is capped at
/// the parser, while element count and nesting depth are enforced by a scanning pass over the
/// same settings before the final document is materialized. Never use a bare XmlReader /
/// XDocument.Load on remote data — use this.
/// </summary>
public static class SafeXml
{
    /// <summary>
    /// Default for every overload; the element count has no default cap (int.MaxValue).
    /// </summary>
    public const int DefaultMaxDepth = 64;

    /// <summary>
    /// Creates XML reader settings that deny external entity/DTD access. Callers that use this
    /// directly own the element-count and depth caps — prefer
    /// <see cref="Load(byte[],XmlReaderSettings,int,int,LoadOptions)"/> /
    /// <see cref="Load(string,XmlReaderSettings,int,int,LoadOptions)"/> /
    /// <see cref="Load(Stream,XmlReaderSettings,int,int,LoadOptions)"/> /
    /// <see cref="Parse(string,int,int,long)"/> which enforce them.
    /// </summary>
    public static XmlReaderSettings CreateSettings(long maxCharactersInDocument,
        long maxCharactersFromEntities = 256) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersFromEntities = maxCharactersFromEntities,
        MaxCharactersInDocument = maxCharactersInDocument
    };

    public static XDocument Load(byte[] data, XmlReaderSettings settings, int maxDepth = DefaultMaxDepth,
        int maxElements = int.MaxValue, LoadOptions options = LoadOptions.None)
    {
        using MemoryStream stream = new(data, writable: false);
        // The read-only MemoryStream is seekable, so the stream overload can scan it and rewind.
        // It is disposed only after the document is fully loaded.
        return Load(stream, settings, maxDepth, maxElements, options);
    }

    /// <summary>
    /// Loads from a seekable stream under the same caps. The stream is scanned first and rewound
    /// to its original position before the document is loaded.
    /// </summary>
    public static XDocument Load(Stream seekable, XmlReaderSettings settings,
        int maxDepth = DefaultMaxDepth, int maxElements = int.MaxValue, LoadOptions options = LoadOptions.None)
    {
        // Scan first so a document that is too deep or too large throws before any XDocument is
        // built. The scan uses the caller's settings, so the DTD ban and character caps apply to
        // it too.
        EnsureWithinLimits(seekable, settings, maxDepth, maxElements);
        // Clone so the caller's settings stay unchanged. Async must be false because
        // XDocument.Load reads synchronously, and a reader created with Async set throws on
        // synchronous calls.
        XmlReaderSettings loadSettings = settings.Clone();
        loadSettings.Async = false;
        using XmlReader reader = XmlReader.Create(seekable, loadSettings);
        return XDocument.Load(reader, options);
    }

    /// <summary>
    /// Loads a document already held as a string. Two-pass like
    /// <see cref="Load(Stream, XmlReaderSettings, int, int, LoadOptions)"/>: a scan that checks
    /// element count and nesting depth, then the real load.
    /// </summary>
    public static XDocument Load(string text, XmlReaderSettings settings,
        int maxDepth = DefaultMaxDepth, int maxElements = int.MaxValue, LoadOptions options = LoadOptions.None)
    {
        XmlReaderSettings loadSettings = settings.Clone();
        loadSettings.Async = false;
        // Verification pass (element count / nesting depth) — mirrors the Stream/byte overloads'
        // EnsureWithinLimits.
        EnsureWithinLimits(() => XmlReader.Create(new StringReader(text), loadSettings), maxDepth, maxElements);
        using XmlReader reader = XmlReader.Create(new StringReader(text), loadSettings);
        return XDocument.Load(reader, options);
    }

    /// <summary>Parses an already-decompressed in-memory document under the caps.</summary>
    public static XDocument Parse(string text, int maxDepth = DefaultMaxDepth,
        int maxElements = int.MaxValue, long maxCharactersInDocument = 0)
    {
        // A maxCharactersInDocument of 0 means XmlReaderSettings sets no character cap, so only
        // depth and element count then bound the input.
        XmlReaderSettings settings = CreateSettings(maxCharactersInDocument);
        settings.IgnoreWhitespace = true;
        return Load(text, settings, maxDepth, maxElements);
    }

    /// <summary>
    /// Scans the document once, throwing if it trips a depth or element cap, then restores the
    /// input to its original position.
    /// </summary>
    public static void EnsureWithinLimits(Stream seekable, XmlReaderSettings settings,
        int maxDepth = DefaultMaxDepth, int maxElements = int.MaxValue)
    {
        // Rewind to the entry position rather than 0, so content before the document stays where
        // the load pass expects it.
        long start = seekable.Position;
        var scanSettings = settings.Clone();
        scanSettings.Async = false;
        // Keep the stream open when the scan reader is disposed, because the load pass reads it
        // again.
        scanSettings.CloseInput = false;
        try
        {
            EnsureWithinLimits(() => XmlReader.Create(seekable, scanSettings), maxDepth, maxElements);
        }
        finally
        {
            // This is in finally so the stream is rewound even when the scan throws.
            seekable.Position = start;
        }
    }

    private static void EnsureWithinLimits(Func<XmlReader> createReader, int maxDepth, int maxElements)
    {
        using XmlReader reader = createReader();
        int elements = 0;
        // Read also throws XmlException on malformed XML or on a DTD, since the settings prohibit
        // DTDs.
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
                continue;
            // Depth numbers the root element 0, so for maxDepth 64 the deepest allowed element
            // sits at depth 63.
            if (reader.Depth >= maxDepth)
                throw new XmlException($"XML nesting exceeds the maximum depth of {maxDepth}.");
            // Pre-increment: with maxElements 3, the fourth element throws.
            if (++elements > maxElements)
                throw new XmlException($"XML element count exceeds the maximum of {maxElements}.");
        }
    }
}
