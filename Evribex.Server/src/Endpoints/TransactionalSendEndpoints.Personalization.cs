using Evribex.Protocols.Delivery;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
    /// <summary>
    /// One personalization row as its own single send: the row's address is the only recipient
    /// (no Cc/Bcc), the row's subject, variables, metadata and headers override the message's,
    /// and the row carries the shared batch id. The row's literal substitutions and its subject
    /// (applied after a template render) are handed back for the send.
    /// </summary>
    private static TransactionalSendRequestDto BuildPersonalizedSingleDto(
        TransactionalSendRequestDto req,
        TransactionalPersonalizationDto personalization,
        string? batchId,
        out IReadOnlyDictionary<string, string>? substitutions,
        out string? subjectOverride)
    {
        substitutions = personalization.Substitutions;
        subjectOverride = string.IsNullOrWhiteSpace(personalization.Subject) ? null : personalization.Subject;

        var to = personalization.To ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(personalization.Name))
            to = new MimeKit.MailboxAddress(personalization.Name.Trim(), MailDeliveryPipeline.ExtractBareEmail(to)).ToString();

        return req with
        {
            To = [to],
            Cc = null,
            Bcc = null,
            Subject = subjectOverride ?? req.Subject,
            Variables = Merge(req.Variables, personalization.Variables),
            Metadata = Merge(req.Metadata, personalization.Metadata),
            Headers = Merge(req.Headers, personalization.Headers),
            BatchId = batchId,
            Personalizations = null
        };
    }

    private static IReadOnlyDictionary<string, T>? Merge<T>(IReadOnlyDictionary<string, T>? message, IReadOnlyDictionary<string, T>? row)
    {
        if (row is not { Count: > 0 }) return message;
        if (message is not { Count: > 0 }) return row;
        var merged = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in message) merged[key] = value;
        foreach (var (key, value) in row) merged[key] = value;
        return merged;
    }
}
