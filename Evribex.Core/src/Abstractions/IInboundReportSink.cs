namespace Evribex.Core.Abstractions;

/// <summary>
/// Optional callback the inbound SMTP receive pipeline fires
/// once per successfully-parsed message with enough context for a
/// host to classify it as a transactional report (DSN / ARF / TLS
/// RPT) delivered to the return-path. The hosting application
/// supplies the parser aligned with its queue model; Evribex.Core
/// only decides when to call the sink and on what data.
/// </summary>
public interface IInboundReportSink
{
    /// <summary>
    /// Inspects an inbound message and, when the embedded
    /// recipient set matches one of the registered return-paths,
    /// records the parsed report. The consumer must never throw
    /// — it owns
    /// logging / persistence and is expected to swallow + log
    /// internal failures.
    /// </summary>
    Task InspectAsync(
        string? envelopeFrom,
        IReadOnlyList<string> envelopeRecipients,
        ReadOnlyMemory<byte> rawMessage,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns <see langword="true"/> when the supplied address
    /// matches one of the currently configured report return path
    /// mailboxes. The default implementation always returns
    /// <see langword="false"/>.
    /// </summary>
    bool IsReturnPath(string address) => false;
}
