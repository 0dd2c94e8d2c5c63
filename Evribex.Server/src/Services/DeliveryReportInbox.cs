using System.IO;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Smtp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

/// <summary>
/// Server adapter behind <see cref="IInboundReportSink"/>. The sink wraps EVERY inbound message,
/// so this is written to be cheap and safe:
///
/// • EVERY inbound message is offered to the postmaster service first, when it is registered;
/// • no <see cref="DeliveryInsightService"/> in DI → the delivery-report part is a no-op;
/// • report-shaped traffic (DSN / feedback-loop / MDN) is parsed and folded into Delivery Insight;
/// • deliberately NEVER raises (except on cancellation): this runs in the SMTP `data` path, and a
///   parse failure or a missing row must not abort the acceptance of the message.
/// </summary>
public sealed class DeliveryReportInbox(
    IServiceProvider services,
    IOptions<SmtpOptions> smtp,
    Microsoft.Extensions.Logging.ILogger<DeliveryReportInbox> logger) : IInboundReportSink
{
    /// <summary>A DSN/FBL/MDN is always tiny; refuse to parse a pathological one.</summary>
    public const int MaxReportBytes = 8 * 1024 * 1024;

    public async Task InspectAsync(
        string? envelopeFrom,
        IReadOnlyList<string> envelopeRecipients,
        ReadOnlyMemory<byte> rawMessage,
        CancellationToken cancellationToken = default)
    {
        // Empty or oversized messages skip both the postmaster service and Delivery Insight.
        if (rawMessage.Length == 0 || rawMessage.Length > MaxReportBytes)
        {
            return;
        }

        // Postmaster authentication visibility must observe EVERY message, not only DSN/ARF/MDN-
        // shaped reports.
        var postmaster = services.GetService<PostmasterTelemetryService>();
        if (postmaster is not null)
        {
            try
            {
                await postmaster.InspectInboundRawAsync(
                    envelopeFrom,
                    envelopeRecipients,
                    rawMessage,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogDebug(ex, "Could not apply an inbound postmaster DMARC/TLS-RPT report.");
            }
        }

        // This cheap check on the raw bytes runs before any service lookup or MIME parse.
        if (!DeliveryReportParser.MayBeReport(envelopeFrom, rawMessage.Span))
        {
            return;
        }

        var insight = services.GetService<DeliveryInsightService>();
        if (insight is null)
        {
            return;
        }

        try
        {
            var envelope = (envelopeFrom ?? string.Empty).Trim();
            // Both an empty reverse-path and the literal "<>" count as the null sender that
            // bounces carry.
            var nullSender = envelope is "" or "<>";

            // Decide what this message is BEFORE loading it, so the hot SMTP path does not
            // materialise a MimeMessage for every inbound message.
            if (nullSender)
            {
                // A null reverse-path is only worth parsing when it is a bounce candidate for
                // mail this host sent.
                var bounce = await insight.IsBounceCandidateAsync(envelopeRecipients, cancellationToken).ConfigureAwait(false);
                // Without a bounce candidate a null-sender message is never loaded.
                if (!bounce)
                {
                    return;
                }
            }
            else if (!DeliveryReportParser.MayBeFeedbackReport(rawMessage.Span))
            {
                // Not a DSN, and not shaped like a feedback report.
                return;
            }

            var buffer = rawMessage;
            // TryGetArray reuses the array behind the memory without a copy; only memory not
            // backed by an array is copied with ToArray.
            ArraySegment<byte> segment = System.Runtime.InteropServices.MemoryMarshal.TryGetArray(buffer, out var arr)
                ? arr
                : new ArraySegment<byte>(buffer.ToArray());
            MimeMessage message;
            // The stream honours the segment's offset and count, so bytes outside the message in a
            // shared array are never read.
            using (var ms = new MemoryStream(segment.Array!, segment.Offset, segment.Count, writable: false))
            {
                message = await MimeMessage.LoadAsync(ms, cancellationToken).ConfigureAwait(false);
            }

            var report = DeliveryReportParser.Parse(message, envelopeFrom ?? string.Empty);
            // A non-null sender is only accepted as an ARF report; a DSN or MDN is taken only from
            // a null reverse-path.
            if (report is null || (report.Kind != "arf" && !nullSender))
            {
                return;
            }

            InboundReportContext? context = null;
            // Only ARF reports get a context of tenants and reporter; for other kinds it stays
            // null.
            if (report.Kind == "arf")
            {
                // ARF (RFC 5965): only the `abuse`, `fraud` and `other` feedback types are taken on.
                if (report.FeedbackType is not ("abuse" or "fraud" or "other"))
                {
                    return;
                }

                // The reporter identity has to be earned from the message itself before anything
                // is handed to the store.
                string? reporter = ReputationShieldService.VerifiedArfReporterDomain(message, smtp.Value.ServerHostName);
                // An unverified reporter stops the report before any tenant lookup or store write.
                if (reporter is null)
                {
                    logger.LogInformation("Ignored an unauthenticated feedback report for Delivery Insight.");
                    return;
                }

                // The tenant set may be empty when no recipient domain is active or the store is
                // not registered.
                var tenantIds = await TenantsOfAsync(envelopeRecipients, cancellationToken).ConfigureAwait(false);
                context = new InboundReportContext(tenantIds, reporter);
            }

            var applied = await insight.ApplyReportAsync(report, context!, envelopeRecipients, cancellationToken).ConfigureAwait(false);
            if (applied > 0)
            {
                logger.LogInformation("Delivery Insight applied a {Kind} report to {Count} recipient(s).", report.Kind, applied);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Parse and store failures end here, so the SMTP data path never sees them.
            logger.LogDebug(ex, "Could not apply an inbound delivery report.");
        }
    }

    /// <summary>
    /// Without Delivery Insight registered, no address counts as a return path.
    /// </summary>
    public bool IsReturnPath(string address) => services.GetService<DeliveryInsightService>()?.IsReturnPath(address) ?? false;

    /// <summary>
    /// The tenants the envelope RECIPIENTS name — the union across them, taken from the active
    /// mail domains they belong to.
    ///
    /// Bounded on purpose: the recipients are attacker-controlled DSN/ARF addresses and every
    /// distinct domain costs a lookup on the SMTP hot path, so at most ten distinct domains are
    /// resolved.
    /// </summary>
    private async Task<IReadOnlyCollection<Guid>> TenantsOfAsync(IReadOnlyList<string> recipients, CancellationToken ct)
    {
        var store = services.GetService<IMailStore>();
        var tenants = new HashSet<Guid>();
        if (store is null)
        {
            return tenants;
        }
        // The VERP tag is stripped before the domain is taken; an address with no '@' yields the
        // whole string as its domain. Domains are compared case-insensitively and capped at ten.
        foreach (var domain in recipients.Select(DeliveryInsightService.WithoutVerp).Select(a => a[(a.LastIndexOf('@') + 1)..]).Distinct(StringComparer.OrdinalIgnoreCase).Take(10))
        {
            // Empty domains and inactive domains add no tenant.
            if (domain.Length > 0 && await store.GetDomainByNameAsync(domain, ct).ConfigureAwait(false) is { IsActive: true } d)
            {
                tenants.Add(d.TenantId);
            }
        }
        return tenants;
    }
}
