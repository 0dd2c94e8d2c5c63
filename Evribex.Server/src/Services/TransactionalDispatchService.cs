using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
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
    /// Adapts one internal item to the single-send request, sent as a system principal of the
    /// item's tenant. Only a succeeded outcome yields Succeeded = true.
    /// </summary>
    public async Task<InternalEspSendOutcome> DispatchSystemOrCampaignMailAsync(
        InternalEspSendItem item, CancellationToken ct = default)
    {
        // Deliverability system mail and all user-triggered mail go through the general
        // transactional path (single-send does advanced readiness checks + quota handling).
        var mailStore = _services.GetRequiredService<IMailStore>();
        var domain = await mailStore.GetDomainByNameAsync(AdminRoles.DomainOf(item.FromAddress), ct).ConfigureAwait(false);
        var sysPrincipal = new Principal
        {
            Id = Guid.CreateVersion7(),
            TenantId = item.TenantId,
            DomainId = domain?.Id,
            Type = PrincipalType.ApiKey,
            Role = AdminRole.None,
            Name = item.FromAddress,
            DisplayName = item.FromName ?? "evribex ESP",
            OutboundDailyLimit = 100_000,
            IsBulkExempt = true,
        };
        var result = await TransactionalSendEndpoints.ExecuteSingleUnitAsync(
            _services,
            sysPrincipal,
            null,
            null,
            new TransactionalSendRequestDto(
                From: item.FromAddress ?? string.Empty,
                To: new[] { item.ToEmail },
                Subject: item.Subject,
                Html: item.HtmlBody,
                Text: item.TextBody,
                Category: item.Category,
                BatchId: item.BatchId,
                Tags: item.Tags,
                Metadata: item.Metadata,
                FromName: item.FromName,
                ReplyTo: item.ReplyTo,
                ScheduledAtUtc: item.ScheduledAtUtc,
                Stream: item.StreamSlug,
                TrackOpens: item.TrackOpens,
                TrackClicks: item.TrackClicks,
                TopicId: item.TopicId,
                Headers: item.Headers),
            null,
            ct).ConfigureAwait(false);

        // A failure without an error code falls back to "send_failed".
        if (!result.Succeeded)
            return new InternalEspSendOutcome(false, null, null, null, result.ErrorCode ?? "send_failed", result.ErrorMessage);
        Guid? recipientId = result.Delivery is { } delivery && delivery.RecipientIds.TryGetValue(item.ToEmail, out var rid) ? rid : null;
        return new InternalEspSendOutcome(true, result.Delivery?.SendId, recipientId, result.Result?.MessageIdHeader);
    }
}
