/*
 * Applies a parsed delivery report to the stored recipient rows of one earlier send and returns
 * how many rows it marked bounced. Complaint reports are handed to ApplyComplaintAsync. Other
 * reports bind to a send first through a VERP token in an envelope recipient, or failing that
 * through an original Message-Id plus a sender-domain check. The report's failed recipients are
 * then matched to the send's rows. Changed rows are written in one batch before any suppression is
 * written for them.
 */
using Microsoft.Extensions.Hosting;
using Evribex.Core.Abstractions;
using Evribex.Storage.Delivery;

namespace Evribex.Server.Services;

public sealed partial class DeliveryInsightService : BackgroundService, IDeliveryOutcomeSink
{
    internal async Task<int> ApplyReportAsync(
        ParsedDeliveryReport report, InboundReportContext context, IReadOnlyList<string> envelopeRecipients, CancellationToken ct)
    {
        if (report.Kind == "arf")
            return await ApplyComplaintAsync(report, context, ct).ConfigureAwait(false);

        // 1) Bind by the VERP token in the envelope recipient.
        DeliveryRecipientRecord? tokenRow = null;
        var verpKey = await EnsureVerpKeyAsync(ct).ConfigureAwait(false);
        // The first envelope recipient whose token parses and whose row exists wins, and later
        // recipients are not examined.
        foreach (var envelopeRecipient in envelopeRecipients)
        {
            var recipientId = ParseVerpRecipient(verpKey, envelopeRecipient);
            if (recipientId is null) continue;
            tokenRow = await _store.GetRecipientAsync(recipientId.Value, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
            if (tokenRow is not null) break;
        }

        DeliverySendRecord? sendMatch = null;

        if (tokenRow is not null)
        {
            sendMatch = await _store.GetSendAsync(tokenRow.SendId, DeliveryAccessFilter.All, ct).ConfigureAwait(false);
        }
        else
        {
            // 2) No token — corroborate by original Message-Id and the original sender's domain.
            foreach (var messageId in report.OriginalMessageIds.Take(5))
            {
                sendMatch = await _store.FindSendByMessageIdAsync(messageId, ct).ConfigureAwait(false);
                if (sendMatch is not null) break;
            }
            if (sendMatch is null)
                return 0;                                 // 3) nothing matches — ignore

            // Without a token, the report must be addressed to the matched send's sender domain; a
            // sender at example.org needs an envelope recipient at example.org, and an empty
            // domain rejects the report.
            var replySenderDomain = DomainOf(Normalize(sendMatch.Sender));
            if (replySenderDomain.Length == 0
                || !envelopeRecipients.Any(r => string.Equals(DomainOf(r), replySenderDomain, StringComparison.OrdinalIgnoreCase)))
                return 0;
        }

        // Reached with no send when a token row's send cannot be found.
        if (sendMatch is null)
            return 0;

        // At most 5000 rows are read, and rows sharing an address case-insensitively collapse to
        // the first one.
        var rowsOfSend = await _store.ListRecipientsBySendAsync(sendMatch.SendId, 5000, ct).ConfigureAwait(false);
        var rowsByAddress = rowsOfSend
            .GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        if (tokenRow is not null)
        {
            // Swaps in the list's instance of the token row so later reference comparisons and
            // edits use that object, keeping the fetched row if it is not among the listed rows.
            var tokenMatched = rowsOfSend.FirstOrDefault(r => r.RecipientId == tokenRow.RecipientId);
            tokenRow = tokenMatched ?? tokenRow;
        }
        var recipientsToJudge = report.Recipients;

        // Text reports carry only candidate addresses, and each kept address becomes a failed
        // recipient with no code or diagnostic and not permanent. If the token row's address is
        // not among them, only the token row is judged.
        if (report.Kind == "text")
        {
            // Only addresses this send really has a row for are considered.
            var named = (report.AddressCandidates ?? Array.Empty<string>())
                .Where(rowsByAddress.ContainsKey).ToList();
            if (tokenRow is not null && !named.Contains(tokenRow.Address, StringComparer.OrdinalIgnoreCase))
                named = new List<string> { tokenRow.Address };
            recipientsToJudge = named.Select(a => new ParsedReportRecipient(a, "failed", null, null, null, null, false)).ToList();
        }

        var now = DateTimeOffset.UtcNow;
        var attributable = new List<(DeliveryRecipientRecord Row, ParsedReportRecipient Rcpt)>();
        foreach (var rcpt in recipientsToJudge)
        {
            if (rcpt.Action != "failed") continue;

            DeliveryRecipientRecord? row;
            if (tokenRow is not null)
            {
                // A report that names another recipient of this send does not judge the token's row.
                var namesTokenRow = ReportNamesAddress(rcpt, tokenRow.Address);
                // A recipient is treated as naming another row only when it misses the token
                // address and its address or original address has a row in this send.
                var namesOtherRow = !namesTokenRow
                                    && (rowsByAddress.ContainsKey(rcpt.Address)
                                        || (rcpt.OriginalAddress is not null && rowsByAddress.ContainsKey(rcpt.OriginalAddress)));
                row = namesOtherRow ? null : tokenRow;
            }
            else
            {
                rowsByAddress.TryGetValue(rcpt.Address, out row);
                if (row is null && rcpt.OriginalAddress is not null)
                    rowsByAddress.TryGetValue(rcpt.OriginalAddress, out row);
            }
            if (row is null) continue;
            if (attributable.Any(a => ReferenceEquals(a.Row, row))) continue;   // duplicate recipient line

            // The pattern binds to BounceClass, so a bounced row counts only with no class or a
            // temporary class; other bounced rows stay as they are.
            var currentBounced = row.State == "bounced" && row.BounceClass is null or "temporary";
            bool flip;
            // Token-less matches flip only expired or revisable rows whose last attempt, or else
            // last update, falls within LateReportWindow. Token matches may also flip delivered
            // rows, with no time limit.
            if (tokenRow is null)
                flip = (row.State == "expired" || currentBounced)
                       && now - (row.LastAttemptAtUtc ?? row.UpdatedAtUtc) <= LateReportWindow;
            else
                flip = row.State == "delivered" || row.State == "expired" || currentBounced;

            if (flip)
            {
                row.State = "bounced";
                row.BounceClass = rcpt.BounceClass;
                // A missing SMTP code becomes 550 for a permanent failure and 450 otherwise.
                row.SmtpCode = rcpt.SmtpCode ?? (rcpt.Permanent ? 550 : 450);
                row.LastResponse = Truncate("Bounce report: " + rcpt.Diagnostic, 1000);
                // Clearing these keeps the row from being scheduled or throttled again.
                row.NextAttemptAtUtc = null;
                row.ThrottleReason = null;
                row.UpdatedAtUtc = now;
                attributable.Add((row, rcpt));
            }
        }
        if (attributable.Count > 0)
        {
            // All changed rows are written before any suppression, which is decided per row from
            // the report's class and permanence.
            await WriteChangesAsync(attributable.Select(a => a.Row).ToList(), Array.Empty<DeliveryRecipientRecord>(), null, ct).ConfigureAwait(false);
        }
        foreach (var (row, rcpt) in attributable)
            await WriteSuppressionIfHardBounceAsync(row, rcpt.BounceClass, rcpt.Permanent, rcpt.Diagnostic, ct).ConfigureAwait(false);
        return attributable.Count;
    }
}
