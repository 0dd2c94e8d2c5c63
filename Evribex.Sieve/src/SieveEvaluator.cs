/*
 * Carries what a Sieve evaluation reads about one message (envelope, size, body, headers,
 * attachments) and the record of delivery decisions it returns, plus two exception types for
 * script errors and exceeded limits.
 */
using Evribex.Core.Domain;

namespace Evribex.Sieve;

public sealed record SieveMessageContext
{
    public required string EnvelopeFrom { get; init; }

    public required string EnvelopeTo { get; init; }

    public long SizeBytes { get; init; }

    public bool HasAttachments { get; init; }

    public string BodyText { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the clock reading when the context is constructed, not when evaluation runs.
    /// </summary>
    public DateTimeOffset EvaluationTimeUtc { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<string> AttachmentNames { get; init; } = [];

    public string MessageKey { get; init; } = string.Empty;

    public SieveAiScope? AiScope { get; init; }

    /// <summary>
    /// The default dictionary ignores header-name case; a dictionary supplied in its place keeps
    /// its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> GetHeaderValues(string headerName)
    {
        // Both attachment header names are answered from HasAttachments and never from Headers:
        // true gives ["true"], false gives an empty list, so a test sees no such header.
        if (string.Equals(headerName, "X-Evribex-Has-Attachment", StringComparison.OrdinalIgnoreCase)
            || string.Equals(headerName, "X-SharpMail-Has-Attachment", StringComparison.OrdinalIgnoreCase))
        {
            return HasAttachments ? ["true"] : [];
        }

        return Headers.TryGetValue(headerName, out var values) ? values : [];
    }
}

public sealed record SieveVacationAction(string RecipientAddress, string Subject, string Body, int DaysBetweenReplies);

public sealed record SieveEvaluationResult
{
    /// <summary>
    /// With these defaults an untouched result keeps the message in the inbox, flagged only as
    /// Recent.
    /// </summary>
    public bool KeepInInbox { get; init; } = true;

    public bool Discard { get; init; }

    public string? RejectReason { get; init; }

    public IReadOnlyList<string> TargetFolders { get; init; } = [];

    public IReadOnlyList<string> RedirectAddresses { get; init; } = [];

    public MessageFlags Flags { get; init; } = MessageFlags.Recent;

    public IReadOnlyList<string> Keywords { get; init; } = [];

    public SieveVacationAction? VacationReply { get; init; }

    public bool ScriptHasVacation { get; init; }

    public IReadOnlyList<string> ExecutionTrace { get; init; } = [];

    public bool RedirectLimitExceeded { get; init; }
}

/// <summary>
/// Separates script parse failures from limits hit while a script runs.
/// </summary>
public sealed class SieveSyntaxException(string message) : Exception(message);

public sealed class SieveRuntimeLimitException(string message) : Exception(message);
