/*
 * Holds the data shared between an SMTP session and its external content filters, and the defaults
 * and metrics used around them. A verdict pairs a filter action with optional reply parts and
 * renders a bounded reply line. The context carries connection and envelope state, and the edits
 * object gathers header, body, recipient and sender changes. Config classes describe milters and
 * hooks, FilterDefaults turns a configured fallback string into a verdict when a filter fails, and
 * SmtpFilterMetrics keeps process-wide counters updated with Interlocked operations.
 */
namespace Evribex.Protocols.Smtp.Filters;

public sealed record SmtpFilterVerdict(
    SmtpFilterAction Action,
    int? SmtpCode = null,
    string? EnhancedCode = null,
    string? Text = null,
    bool Disconnect = false,
    string? Source = null,
    string? QuarantineReason = null)
{
    public static readonly SmtpFilterVerdict Continue = new(SmtpFilterAction.Continue);

    /// <summary>
    /// Only Reject, TempFail and Discard count as terminal; Continue and every other action value
    /// give false.
    /// </summary>
    public bool IsTerminal => Action is SmtpFilterAction.Reject or SmtpFilterAction.TempFail or SmtpFilterAction.Discard;

    /// <summary>
    /// SMTP rejection reply line like "550 5.7.1 text", sanitized of control characters.
    /// Code defaults per action/stage when none was provided.
    /// </summary>
    public string ReplyLine(SmtpFilterStage stage)
    {
        bool tempFail = Action == SmtpFilterAction.TempFail;
        // An explicit SmtpCode is used only inside 400..599, so a Reject carrying 250 falls back.
        // The fallback depends on action and stage: TempFail gives 421 at Connect and 451
        // elsewhere, and any other action, Discard included, gives 554 at Connect and 550
        // elsewhere.
        int code = SmtpCode is >= 400 and <= 599
            ? SmtpCode.Value
            : tempFail ? (stage == SmtpFilterStage.Connect ? 421 : 451) : (stage == SmtpFilterStage.Connect ? 554 : 550);
        // The default enhanced code follows the class of the chosen reply code, not the action, so
        // a TempFail with SmtpCode 550 gets "5.7.1".
        string enhanced = !string.IsNullOrWhiteSpace(EnhancedCode)
            ? EnhancedCode!.Trim()
            : code >= 500 ? "5.7.1" : "4.7.1";
        // The default text also follows the code class, while a supplied text is run through
        // SanitizeText.
        string text = string.IsNullOrWhiteSpace(Text)
            ? (code >= 500 ? "Rejected by content policy" : "Temporary failure, try again later")
            : SanitizeText(Text);
        return $"{code} {enhanced} {text}";
    }

    /// <summary>
    /// Drops characters below 32 and DEL, keeps at most 400 of the rest, then trims, so "a\r\nb "
    /// becomes "ab". Because the trim runs after the cut, the result can be shorter than 400
    /// characters.
    /// </summary>
    internal static string SanitizeText(string text) =>
        new string(text.Where(ch => ch >= 32 && ch != 127).Take(400).ToArray()).Trim();
}

public sealed class SmtpFilterContext
{
    public string SessionId { get; init; } = string.Empty;
    public System.Net.IPAddress RemoteIp { get; set; } = System.Net.IPAddress.None;
    public int RemotePort { get; init; }
    public string? RemotePtr { get; set; }
    public string ServerHostName { get; init; } = string.Empty;
    public System.Net.IPAddress? ServerIp { get; init; }
    public int ServerPort { get; init; }
    public string Helo { get; set; } = string.Empty;
    public bool IsSubmission { get; set; }
    public bool IsTls { get; set; }
    public string? TlsVersion { get; set; }
    public string? TlsCipher { get; set; }
    public int? TlsCipherBits { get; set; }
    public string? AuthLogin { get; set; }
    public string? AuthMethod { get; set; }
    public int ActiveConnections { get; set; }

    // envelope state
    public string QueueId { get; set; } = string.Empty;
    public string MailFrom { get; set; } = string.Empty;
    public IReadOnlyDictionary<string, string> MailParameters { get; set; } = new Dictionary<string, string>();
    public List<string> Recipients { get; } = new();
}

/// <summary>
/// MIME modifications accumulated by filters.
/// </summary>
public sealed class SmtpMessageEdits
{
    public List<HeaderEdit> Headers { get; } = new();

    /// <summary>null = filter did not modify the body; non-null (possibly empty) = modified.</summary>
    public byte[]? ReplacementBody { get; set; }

    /// <summary>Assembled headers + body.</summary>
    public byte[]? ReplacementMessage { get; set; }

    public List<string> AddRecipients { get; } = new();
    public List<string> DeleteRecipients { get; } = new();
    public string? ChangeFrom { get; set; }

    /// <summary>
    /// A non-null ReplacementBody counts as a change even when it is empty, matching the
    /// null-versus-empty rule on that property.
    /// </summary>
    public bool HasChanges => Headers.Count > 0
        || ReplacementBody is not null
        || ReplacementMessage is not null
        || AddRecipients.Count > 0
        || DeleteRecipients.Count > 0
        || ChangeFrom is not null;
}

public sealed record HeaderEdit(HeaderEditKind Kind, string Name, string Value, int Index = 0);

/// <summary>
/// Outcome of a DATA-content filter: the (possibly modified) message to store and relay,
/// and any recipient changes accumulated so far.
/// </summary>
public sealed record SmtpDataFilterResult(
    SmtpFilterVerdict Verdict,
    byte[] Message,
    IReadOnlyList<string> Recipients,
    string MailFrom,
    bool Quarantine,
    string? QuarantineReason);

/// <summary>
/// Runtime config for an external milter.
/// </summary>
public sealed class MilterConfig
{
    /// <summary>
    /// Each instance gets a fresh Guid, whereas MtaHookConfig.Id defaults to Guid.Empty. Its
    /// Enabled, TimeoutSeconds and MaxMessageBytes also default to false and zero.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string Address { get; set; } = string.Empty;
    public bool ApplyInbound { get; set; } = true;
    public bool ApplySubmission { get; set; }
    public int ConnectTimeoutSeconds { get; set; } = 5;
    public int CommandTimeoutSeconds { get; set; } = 10;
    public int ContentTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Verdict when the milter cannot be contacted or times out: "accept" continues
    /// the SMTP transaction, "tempfail"/"reject" terminate it temporarily/permanently.
    /// </summary>
    public string DefaultAction { get; set; } = "accept";
    public int Order { get; set; } = 100;
}

/// <summary>
/// Runtime config for an external content-filter hook.
/// </summary>
public sealed class MtaHookConfig
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public bool Enabled { get; set; }
    public string Url { get; set; } = string.Empty;
    public List<string> Stages { get; set; } = new();
    public bool ApplyInbound { get; set; }
    public bool ApplySubmission { get; set; }
    public string? AuthHeaderName { get; set; }
    public string? AuthHeaderValue { get; set; }
    public string? HmacSecret { get; set; }
    public int TimeoutSeconds { get; set; }
    public string DefaultAction { get; set; } = "accept";
    public bool IncludeMessage { get; set; }
    public long MaxMessageBytes { get; set; }
    public int Order { get; set; }

    /// <summary>
    /// Compares each configured stage string case-insensitively with
    /// MtaHookClient.StageName(stage), so an empty Stages list never matches any stage.
    /// </summary>
    public bool HandlesStage(SmtpFilterStage stage) =>
        Stages.Any(s => string.Equals(s, MtaHookClient.StageName(stage), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Config provider backed by static lists.
/// </summary>
public sealed class StaticSmtpFilterConfigProvider : ISmtpFilterConfigProvider
{
    /// <summary>
    /// Both lists may be left null.
    /// </summary>
    public IReadOnlyList<MilterConfig>? Milters { get; set; }
    public IReadOnlyList<MtaHookConfig>? Hooks { get; set; }
}

/// <summary>Extracts ESMTP MAIL FROM parameters (everything after the closing angle bracket).</summary>
public static class SmtpFilterParams
{
    public static IReadOnlyDictionary<string, string> Parse(string mailFromArgument)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string arg = mailFromArgument.Trim();
        // For a bracketed address the split happens at the first '>', and otherwise at the first
        // space. So "<a@b> SIZE=100 BODY=8BITMIME" yields SIZE=100 and BODY=8BITMIME, while a bare
        // "a@b" with no space yields an empty dictionary.
        int close = arg.StartsWith('<') ? arg.IndexOf('>') : arg.IndexOf(' ');
        if (close < 0) return parameters;
        string rest = arg[(close + 1)..];
        foreach (string token in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = token.IndexOf('=');
            string name = eq < 0 ? token : token[..eq];
            // Tokens with an empty name, such as "=x", or with a name longer than 32 characters
            // are skipped. The value is everything after the first '=', and a flag without '='
            // maps to an empty string.
            if (name.Length == 0 || name.Length > 32) continue;
            // Keys are stored uppercased, and the comparer is case-insensitive as well, so a
            // repeated parameter overwrites the earlier value.
            parameters[name.ToUpperInvariant()] = eq < 0 ? string.Empty : token[(eq + 1)..];
            // Parsing stops once 16 distinct names are held, since overwriting a repeated name
            // does not raise Count.
            if (parameters.Count >= 16) break;
        }
        return parameters;
    }
}

/// <summary>
/// Verdict selection for a filter that could not be reached or timed out.
/// </summary>
internal static class FilterDefaults
{
    /// <summary>
    /// A null action is treated as "accept", and the value is trimmed and lowercased, so " TempFail
    /// " matches. Any unrecognised value falls to Continue, with the failure reason carried as
    /// Text.
    /// </summary>
    public static SmtpFilterVerdict OnFailure(string? defaultAction, string? source, string why) =>
        (defaultAction ?? "accept").Trim().ToLowerInvariant() switch
        {
            "tempfail" => new SmtpFilterVerdict(SmtpFilterAction.TempFail, 451, "4.7.1",
                "Content filter temporarily unavailable, try again later", Source: source),
            "reject" => new SmtpFilterVerdict(SmtpFilterAction.Reject, 550, "5.7.1",
                "Content filter unavailable", Source: source),
            _ => new SmtpFilterVerdict(SmtpFilterAction.Continue, Text: why, Source: source),
        };
}

/// <summary>Process-wide filter invocation metrics.</summary>
public static class SmtpFilterMetrics
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Type, string Action), long> Verdicts = new();
    private static long _calls;
    private static long _failures;
    private static long _totalMs;

    public static long Calls => Interlocked.Read(ref _calls);
    public static long Failures => Interlocked.Read(ref _failures);
    /// <summary>
    /// Gives 0 before the first call; otherwise it is the accumulated milliseconds divided by the
    /// call count.
    /// </summary>
    public static double AverageLatencyMs => Calls == 0 ? 0 : (double)Interlocked.Read(ref _totalMs) / Calls;

    /// <summary>
    /// Copies the counts into a new dictionary, so callers cannot change the live counters through
    /// it.
    /// </summary>
    public static IReadOnlyDictionary<(string Type, string Action), long> Snapshot() => new Dictionary<(string Type, string Action), long>(Verdicts);

    internal static void Record(string type, SmtpFilterAction action, long elapsedMs, bool failed)
    {
        Interlocked.Increment(ref _calls);
        // Negative elapsed times are clamped to zero, and a failed call raises both the call count
        // and the failure count.
        Interlocked.Add(ref _totalMs, Math.Max(0, elapsedMs));
        if (failed) Interlocked.Increment(ref _failures);
        // Keys pair the caller's type string with the lowercased enum name of the action, so a
        // TempFail is counted under "tempfail".
        Verdicts.AddOrUpdate((type, action.ToString().ToLowerInvariant()), 1, static (_, v) => v + 1);
    }
}
