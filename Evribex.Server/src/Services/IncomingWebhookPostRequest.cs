namespace Evribex.Server.Services;

/// <summary>JSON body accepted on the public webhook ingest endpoint.</summary>
public sealed class IncomingWebhookPostRequest
{
    /// <summary>
    /// Every field is optional, so a post may set any mix of them.
    /// </summary>
    public string? Text { get; set; }

    public string? Body { get; set; }

    public string? Title { get; set; }

    public string? SenderName { get; set; }

    public string? Importance { get; set; }
}
