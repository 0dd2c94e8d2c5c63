using System.Text.RegularExpressions;

namespace Evribex.Server.Services;

/// <summary>
/// Per-recipient delivery lifecycle state. The string values are the wire and
/// database vocabulary, so they stay lower_snake and never change meaning.
/// </summary>
public static class DeliveryStates
{
    /// <summary>Accepted and waiting to be queued.</summary>
    public const string Scheduled = "scheduled";
    /// <summary>Queued for sending, connection not yet attempted.</summary>
    public const string Queued = "queued";
    /// <summary>Soft failure recorded; waiting for the next retry slot.</summary>
    public const string Deferred = "deferred";
    /// <summary>The remote MTA accepted the message.</summary>
    public const string Delivered = "delivered";
    /// <summary>Hard failure: a permanent 5xx or a bounce report.</summary>
    public const string Bounced = "bounced";
    /// <summary>Never attempted because the recipient is on the suppression list.</summary>
    public const string Suppressed = "suppressed";
    /// <summary>Ran past the retry budget without an authoritative verdict.</summary>
    public const string Expired = "expired";
    /// <summary>Withdrawn before any authoritative verdict.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Emitted when delivery is redirected; it is an event name only, not a stored state, so it
    /// stays out of All.
    /// </summary>
    public const string RedirectedEvent = "delivery.redirected";
    /// <summary>Webhook event fired for a feedback-loop abuse report.</summary>
    public const string ComplainedEvent = "delivery.complained";
    /// <summary>Webhook event fired for a List-Unsubscribe request.</summary>
    public const string UnsubscribedEvent = "delivery.unsubscribed";
    /// <summary>Webhook event fired by the recipient's tracking pixel.</summary>
    public const string OpenedEvent = "delivery.opened";
    /// <summary>Webhook event fired by the recipient following a tracked link.</summary>
    public const string ClickedEvent = "delivery.clicked";

    /// <summary>
    /// Deferred, Queued and Scheduled are not terminal; a deferred row can still move on to another
    /// state.
    /// </summary>
    public static bool IsTerminal(string state)
        => state is Delivered or Bounced or Suppressed or Expired or Cancelled;

    /// <summary>Rows the scheduler is still entitled to put on a wire.</summary>
    public static bool IsInFlight(string state) => state == Scheduled || state == Queued;

    /// <summary>Webhook event type for a terminal or transitional state.</summary>
    public static string EventType(string state) => state == Scheduled ? "delivery.queued" : $"delivery.{state}";

    /// <summary>Every valid stored value, for CHECK constraints and filters.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Scheduled, Queued, Deferred, Delivered, Bounced, Suppressed, Expired, Cancelled,
    ];
}

/// <summary>
/// Reasons the delivery engine held a row back from attempting a connection.
/// </summary>
public static partial class DeliveryThrottle
{
    /// <summary>Remote answered with a 4xx greylist / defer-and-retry.</summary>
    public const string Greylisting = "greylisting";
    /// <summary>Remote rate-limited this server or the addressed mailbox.</summary>
    public const string RateLimit = "rate_limit";
    /// <summary>Our own cooldown window before re-engaging a domain.</summary>
    public const string ProviderCooldown = "provider_cooldown";
    /// <summary>Our send allowance for a domain is spent.</summary>
    public const string ProviderQuota = "provider_quota";
    /// <summary>TCP/TLS/SMTP session could not be established.</summary>
    public const string Connection = "connection";
    /// <summary>Remote demanded STARTTLS and our stack could not deliver it.</summary>
    public const string TlsRequired = "tls_required";
    /// <summary>Any other transient 4xx.</summary>
    public const string Temporary = "temporary";

    /// <summary>
    /// A 4.7.1 counts as greylisting only when "later" or "retry" follows it on the text, since
    /// 4.7.1 on its own is also used for policy refusals.
    /// </summary>
    [GeneratedRegex("grey[ -]?list|gray[ -]?list|greylisted|try again later|please retry later|4\\.7\\.1.*(later|retry)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GreylistPattern();

    /// <summary>
    /// These text patterns are checked after greylisting, so "try again later" lands on greylisting
    /// even though "try again in" is a rate-limit phrase.
    /// </summary>
    [GeneratedRegex("too many|rate[ -]?limit|throttl|exceeded|slow down|too fast|4\\.7\\.28|unusual rate|try again in", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RateLimitPattern();

    /// <summary>
    /// Map a transient failure to a throttle reason by its source, reply text
    /// and reply code.
    /// </summary>
    public static string Classify(int? code, string? text, string source)
    {
        // Our own cooldown/connect policy classes are exact and checked first.
        if (source == "cooldown") return ProviderCooldown;
        // Source values map straight to a reason before any text check, so the reply text cannot
        // override them.
        if (source == "connection") return Connection;

        string t = text ?? string.Empty;
        if (GreylistPattern().IsMatch(t)) return Greylisting;
        // A 421 reply mentioning 4.7.0 counts as a rate limit even without rate-limit wording.
        if (RateLimitPattern().IsMatch(t) || (code == 421 && t.Contains("4.7.0", StringComparison.Ordinal))) return RateLimit;
        // Any mention of TLS or certificate wins over the connection and temporary fallbacks
        // below.
        if (t.Contains("TLS", StringComparison.OrdinalIgnoreCase) || t.Contains("STARTTLS", StringComparison.OrdinalIgnoreCase)
            || t.Contains("certificate", StringComparison.OrdinalIgnoreCase)) return TlsRequired;
        // An arrow in the text is treated as a connection-failure trace and classed as Connection.
        if (t.Contains("->", StringComparison.Ordinal) || t.Contains("Connection failed", StringComparison.OrdinalIgnoreCase))
            return Connection;
        return Temporary;
    }
}

/// <summary>
/// Validation bounds for the insight API and headers.
/// </summary>
public static partial class DeliveryInsightValidation
{
    /// <summary>
    /// The metadata limit is in bytes, not characters.
    /// </summary>
    public const int MaxMetadataBytes = 2048;
    public const int MaxTags = 10;
    public const int MaxTagLength = 64;
    public const int MaxBatchIdLength = 100;
    public const int MaxMetadataKeyLength = 64;

    /// <summary>Tag / batch id wire grammar: letters, digits and `._:-`.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:\\-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();
}

/// <summary>
/// Tenant context resolved from an inbound report's recipients.
/// </summary>
public sealed record InboundReportContext(
    IReadOnlyCollection<Guid> RecipientTenants,
    string? ArfReporterDomain = null);
