namespace Evribex.Core.Domain;

/// <summary>
/// Per-message OCR index lifecycle (enqueue / complete / fail). Persisted as its integer value.
/// </summary>
public enum OcrIndexStatus
{
    /// <summary>Nothing to extract.</summary>
    None = 0,

    /// <summary>Attachments wait for background OCR.</summary>
    Pending = 1,

    /// <summary>Stage-1 text (headers, body, text attachments) is indexed.</summary>
    IndexedStage1 = 2,

    /// <summary>Background OCR finished.</summary>
    Completed = 3,

    /// <summary>Background OCR failed.</summary>
    Failed = 4,
}
