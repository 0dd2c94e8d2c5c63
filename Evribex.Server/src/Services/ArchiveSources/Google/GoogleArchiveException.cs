namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>
/// A failed Google call or an unusable source configuration. <see cref="Kind"/> decides how a sync
/// reacts (pause, back off, skip); <see cref="Status"/> is the HTTP status where there was one,
/// <see cref="ProviderCode"/> the OAuth error code and <see cref="Reason"/> the API error reason
/// (for example "rateLimitExceeded", or "tooLarge" for a message over the size limit).
/// </summary>
public sealed class GoogleArchiveException : Exception
{
    public GoogleArchiveException(string message, GoogleErrorKind kind, int? status = null,
        TimeSpan? retryAfter = null, string? providerCode = null, string? errors = null)
        : base(message)
    {
        Kind = kind;
        Status = status;
        RetryAfter = retryAfter;
        ProviderCode = providerCode;
        Reason = errors;
    }

    public GoogleErrorKind Kind { get; }
    public int? Status { get; }
    public TimeSpan? RetryAfter { get; }
    public string? ProviderCode { get; }
    public string? Reason { get; }
}
