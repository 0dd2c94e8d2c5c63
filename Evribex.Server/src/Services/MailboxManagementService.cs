/*
 * Resolves sender trust, routes inbound mail through rules and reviews outbound mail for holds,
 * with the rule and review work passed to the evaluator and reviewer held in its dependency
 * bundle. Trust resolution tries a connection-tag entry first and then a "from-domain:" entry, and
 * it counts only entries whose expiry is still in the future. ResolveTrustFromConnection adds
 * threat evidence when that resolution ends in a block. The outbound dry run builds a review
 * context for each liner, and the endpoints above call it together with CanonicalSenderKey.
 */
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Implements the mailbox-management and Outbound-Safety capability.
/// </summary>
/// <remarks>
/// Collaborators are supplied through <see cref="MailboxManagementServiceDeps"/>;
/// inbound rule evaluation is delegated to <see cref="MailboxInboundRuleEvaluator"/>
/// and outbound review to <see cref="MailboxOutboundReviewer"/>.
/// </remarks>
public sealed class MailboxManagementService
{
    private readonly MailboxManagementServiceDeps _deps;

    /// <summary>
    /// A null bundle fails at construction, so the forwarding properties below never see a null
    /// _deps.
    /// </summary>
    public MailboxManagementService(MailboxManagementServiceDeps deps)
    {
        _deps = deps ?? throw new ArgumentNullException(nameof(deps));
    }

    private IMailStore MailStore => _deps.MailStore;
    private MailboxInboundRuleEvaluator InboundRuleEvaluator => _deps.InboundRuleEvaluator;
    private MailboxOutboundReviewer OutboundReviewer => _deps.OutboundReviewer;


    /// <summary>
    /// Looks up trust state by connection tag first, then by the domain
    /// portion of the sender email.
    /// </summary>
    public async Task<(string TrustState, MailboxTrustState? Existing)> ResolveTrustAsync(string? connectionTag, string fromEmail, string? remoteIp, CancellationToken cancellationToken)
    {
        // A null tag is looked up as the empty key; an entry counts only if its expiry is strictly
        // later than ApplicationClock.UtcNow, so an expired connection entry falls through to the
        // domain check.
        var existing = await MailStore.GetTrustStateAsync(connectionTag ?? string.Empty, cancellationToken);
        if (existing is not null && existing.ExpiresAtUtc > ApplicationClock.UtcNow)
        {
            return (existing.TrustValue, existing);
        }

        // Sender reputation identifies the sender domain (From header domain)
        // instead of the connection.
        if (!string.IsNullOrWhiteSpace(fromEmail))
        {
            // The domain is the text after the last '@' of the extracted address; a sender with no
            // '@' yields an empty domain and skips this lookup.
            var fromDomain = ExtractDomain(IbexOwnerIdentity.ExtractEmailAddress(fromEmail));
            if (!string.IsNullOrWhiteSpace(fromDomain))
            {
                var senderState = await MailStore.GetTrustStateAsync($"from-domain:{fromDomain}", cancellationToken);
                if (senderState is not null && senderState.ExpiresAtUtc > ApplicationClock.UtcNow)
                {
                    return (senderState.TrustValue, senderState);
                }
            }
        }

        // With no live entry, the default unknown state is returned and Existing is null, so
        // callers can tell that no record matched.
        var pending = MailboxTrustDefaults.UnknownTrustState;
        return (pending, null);
    }

    /// <summary>
    /// Canonical reputation key for the From-header sender.
    /// </summary>
    public static string CanonicalSenderKey(string fromEmail)
    {
        var address = IbexOwnerIdentity.ExtractEmailAddress(fromEmail);
        var domain = ExtractDomain(address);
        return string.IsNullOrWhiteSpace(domain) ? string.Empty : $"from-domain:{domain}";
    }

    private static string ExtractDomain(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var atIndex = value.LastIndexOf('@');
        return atIndex < 0 ? string.Empty : value[(atIndex + 1)..].Trim();
    }

    // -------- Inbound rule evaluation ----------------

    /// <summary>Delegates to <see cref="MailboxInboundRuleEvaluator"/>.</summary>
    public Task<(Guid? MailboxId, string? RuleName)> EvaluateInboundAsync(InboundEvaluationContext context, CancellationToken cancellationToken)
        => InboundRuleEvaluator.EvaluateAsync(context, cancellationToken);

    /// <summary>Delegates to <see cref="MailboxInboundRuleEvaluator"/>.</summary>
    public Task<bool> MatchesRuleAsync(MailboxMovementRuleRecord rule, InboundEvaluationContext context, CancellationToken cancellationToken)
        => InboundRuleEvaluator.MatchesRuleAsync(rule, context, cancellationToken);

    public void RecordInboundRouting(Guid recipientUserId, Guid? mailboxId, string? ruleName, string deliveryVerdict)
    {
        _deps.Logger.LogInformation(AppLogEvents.MailboxApi,
            "MailboxDelivery Recipient={Recipient} MailboxId={MailboxId} Rule={Rule} Verdict={Verdict}",
            recipientUserId, mailboxId?.ToString() ?? "<root>", ruleName ?? "<none>", deliveryVerdict);
    }

    // -------- Distribution lists ----------------

    public Task<IReadOnlyList<DistributionListProfile>> ListDistributionListsAsync(CancellationToken cancellationToken)
        => MailStore.ListDistributionListsAsync(cancellationToken);

    // -------- Outbound Safety review ----------------

    public Task<(bool Hold, string? Reason)> EvaluateOutboundAsync(OutboundReviewContext context, CancellationToken cancellationToken)
        => OutboundReviewer.EvaluateAsync(context, cancellationToken);

    // -------- Outbound dry-run ----------------

    public async Task<IReadOnlyList<OutboundDryRunRow>> DryRunOutboundSweepAsync(string? liner, string? subject, CancellationToken cancellationToken)
    {
        // A given liner is trimmed and used alone; otherwise every liner in the store is reviewed.
        var liners = string.IsNullOrWhiteSpace(liner)
            ? await MailStore.ListLinersAsync(cancellationToken)
            : new[] { liner.Trim() };
        var rows = new List<OutboundDryRunRow>(liners.Count);
        foreach (var l in liners)
        {
            // Only the liner and subject vary; the second field is empty, the fourth is null and
            // BccCount is zero, so the preview reflects the rules for those two inputs alone.
            var context = new OutboundReviewContext(l, string.Empty, subject, null, FromDisplayName: null, BccCount: 0);
            var (hold, reason) = await OutboundReviewer.EvaluateAsync(context, cancellationToken);
            // The status column is always "Ready"; only Hold and Reason come from the review.
            rows.Add(new OutboundDryRunRow(l, "Ready", hold, reason));
        }
        return rows;
    }

    // -------- Trust state shorthand ----------------

    public async Task<(string TrustState, MailboxTrustState? Existing)> ResolveTrustFromConnection(string connectionTag, string fromEmail, string? remoteIp, CancellationToken cancellationToken)
    {
        // Runs the same lookup order as ResolveTrustAsync and returns its result unchanged.
        var (state, existing) = await ResolveTrustAsync(connectionTag, fromEmail, remoteIp, cancellationToken);
        // Evidence is recorded only for a Blocked state, matched case-insensitively; approved or
        // unknown results pass through with no side effect.
        if (string.Equals(state, MailboxTrustDefaults.BlockedValue, StringComparison.OrdinalIgnoreCase))
        {
            await _deps.ThreatEvidence.RecordTrustRejectedAsync(new TrustRejectionContext { ConnectionTag = connectionTag, FromAddress = fromEmail, RemoteIp = remoteIp });
        }
        return (state, existing);
    }
}
