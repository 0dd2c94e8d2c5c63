namespace Evribex.Core.Abstractions;

/// <summary>
/// Sender-reputation protection as seen by the delivery pipeline: inbound feedback reports
/// (complaints) addressed to a local mailbox are inspected to update suppressions.
/// </summary>
public interface IReputationShield
{
    /// <summary>Inspects a delivered message that may be a feedback report, when the feature is enabled.</summary>
    Task InspectInboundFeedbackReportIfEnabledAsync(string recipientMailboxAddress, ReadOnlyMemory<byte> rawMimeBytes,
        CancellationToken cancellationToken = default);
}
