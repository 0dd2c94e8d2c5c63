namespace Evribex.Protocols.Calendar;

/// <summary>
/// A file attached to a calendar event.
/// </summary>
/// <param name="FileName">The original file name.</param>
/// <param name="ContentType">MIME media type.</param>
/// <param name="Data">Decoded bytes, or <see langword="null"/> when there are none.</param>
/// <param name="Url">URI of a remote resource, when the attachment is a link.</param>
public sealed record CalendarAttachment(string FileName, string ContentType, byte[]? Data, string? Url = null)
{
    /// <summary>Decoded byte count of <see cref="Data"/>; <c>0</c> when there is no data.</summary>
    public long Size => Data?.Length ?? 0;
}
