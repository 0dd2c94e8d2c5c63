using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Domain;
using Evribex.Server.Endpoints;
using Evribex.Storage;

namespace Evribex.Server.Services;

public sealed class TransactionalDispatchService : ITransactionalDispatchService
{
    /// <summary>
    /// The provider is handed straight to the single-send path, which resolves its own dependencies
    /// from it.
    /// </summary>
    private readonly IServiceProvider _services;

    public TransactionalDispatchService(IServiceProvider services) => _services = services;

    /// <summary>
    /// Adapts one internal item to the single-send request. Headers travel as CustomTagsJson, not
    /// as Headers, and list, segment and preview text are always left null. Only a Success result
    /// yields Accepted = true.
    /// </summary>
    public async Task<InternalEspSendOutcome> DispatchSystemOrCampaignMailAsync(
        InternalEspSendItem item, CancellationToken ct = default)
    {
        // Deliverability system mail and all user-triggered mail go through the general
        // transactional path (single-send does advanced readiness checks + quota handling).
        var result = await TransactionalSendEndpoints.ExecuteSingleSendAsync(
            _services,
            new TransactionalSendEndpoints.SingleMailMessageRequest(
                Subject: item.Subject,
                HtmlBody: item.HtmlBody,
                From: item.From,
                ReplyTo: item.ReplyTo,
                PreviewText: null,
                Headers: null,
                CustomTagsJson: item.Headers,
                List: null,
                Segment: null),
            ct).ConfigureAwait(false);

        // Any outcome type not matched here becomes a plain rejection with "send_failed", so a new
        // outcome added to the single-send path never counts as accepted until it gets its own
        // arm. A Failure without an SMTP response falls back to the same text.
        return result switch
        {
            TransactionalSendEndpoints.SingleSendExecutionOutcome.Success s =>
                new InternalEspSendOutcome(Accepted: true,
                    SmtpResponse: $"type=MESSAGE,to={s.Accepted},delivery_id={s.DeliveryAttemptId},uid={s.Uid}"),
            TransactionalSendEndpoints.SingleSendExecutionOutcome.ValidationFailure v =>
                new InternalEspSendOutcome(Accepted: false, SmtpResponse: $"invalid_recipient: {v.Message}"),
            TransactionalSendEndpoints.SingleSendExecutionOutcome.QuotaBlocked q =>
                new InternalEspSendOutcome(Accepted: false, SmtpResponse: $"quota_blocked: {q.Message}"),
            TransactionalSendEndpoints.SingleSendExecutionOutcome.RouteUnavailable r =>
                new InternalEspSendOutcome(Accepted: false, SmtpResponse: $"no_route: {r.Provider}"),
            TransactionalSendEndpoints.SingleSendExecutionOutcome.Failure f =>
                new InternalEspSendOutcome(Accepted: false, SmtpResponse: f.SmtpResponse ?? "send_failed"),
            _ => new InternalEspSendOutcome(Accepted: false, SmtpResponse: "send_failed")
        };
    }
}
