namespace Evribex.Storage.Indexing;

/// <summary>
/// The <c>Storage:Docling</c> section: the Docling document-conversion service used for OCR of
/// attachments. Off by default.
/// </summary>
public sealed class DoclingOcrOptions
{
    public bool Enabled { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    public int TimeoutSeconds { get; set; } = 120;
}
