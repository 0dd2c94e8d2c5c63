/*
 * Handles a batch transactional-send request. It authenticates the caller, then accepts either a
 * bare JSON array of messages or an object holding an optional batchId and a messages array.
 * Empty, oversized or over-limit batches are rejected before anything is sent. It then resolves
 * one batch id and builds a single batch context from all listed recipients. Each message is sent
 * in order through ExecuteSingleUnitAsync, and an item with personalizations is expanded into one
 * send per personalization. Every item gets its own result entry, and a failed item never stops
 * the rest.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Auth;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Storage.Caching;

namespace Evribex.Server.Endpoints;

/*
 * Idempotency-Key on batch-level and per-item keys:
 *   batch: {IdempotencyKey}:m{index}; personalization: {batchKey}:p{pIndex}.
 */
public static partial class TransactionalSendEndpoints
{
    /// <summary>
    /// Returns 200 with success=true whenever parsing and the limit checks pass, even if every item
    /// failed. Callers must read succeededCount, failedCount and the per-item results, where index
    /// matches the position in the submitted messages array.
    /// </summary>
    public static async Task<IResult> SendTransactionalBatchAsync(
        HttpContext http,
        [FromServices] IMailStore mailStore,
        [FromServices] WebAuthnAndStepUpService webAuth,
        [FromServices] ProtocolAuthenticator protoAuth,
        [FromServices] TransactionalSendPolicyService txPolicy,
        [FromServices] HotPathCache hotCache,
        [FromServices] IClusterCoordinator cluster,
        CancellationToken ct)
    {
        // The auth helper signals failure by returning a null principal together with a ready
        // error result, which is returned unchanged.
        var (principal, apiKeyId, scopeMailboxId, authError) = await ResolveSendCallerAsync(http, mailStore, webAuth, protoAuth, ct);
        if (principal is null)
        {
            return authError!;
        }

        JsonElement jsonRoot;
        try
        {
            // The body is read once into a JsonElement so its shape, array or object, can be
            // checked before typed deserialization.
            jsonRoot = await http.Request.ReadFromJsonAsync<JsonElement>(ct);
        }
        catch (JsonException)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "INVALID_JSON", "Request body is not valid JSON.");
        }

        // Web defaults expect camelCase names; case-insensitive matching also accepts other
        // casings of the DTO property names.
        var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        string? batchEnvelopeId = null;
        List<TransactionalSendRequestDto>? items = null;
        try
        {
            // Any other root kind, or an object whose messages is missing or not an array, leaves
            // items null and ends in the INVALID_BATCH_PAYLOAD response below.
            if (jsonRoot.ValueKind == JsonValueKind.Array)
            {
                items = JsonSerializer.Deserialize<List<TransactionalSendRequestDto>>(jsonRoot, jsonOptions);
            }
            else if (jsonRoot.ValueKind == JsonValueKind.Object)
            {
                // A non-string batchId is ignored rather than rejected, so a fresh id is generated
                // later.
                if (jsonRoot.TryGetProperty("batchId", out var bid) && bid.ValueKind == JsonValueKind.String)
                {
                    batchEnvelopeId = bid.GetString();
                }

                if (jsonRoot.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                {
                    items = JsonSerializer.Deserialize<List<TransactionalSendRequestDto>>(msgs, jsonOptions);
                }
            }
        }
        catch (JsonException ex)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "INVALID_BATCH_PAYLOAD", $"Could not parse batch messages: {ex.Message}");
        }

        if (items is null)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "INVALID_BATCH_PAYLOAD", "Expected a JSON array of messages or an object { \"batchId\": \"...\", \"messages\": [ ... ] }.");
        }

        if (items.Count == 0)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "EMPTY_BATCH", "Batch must contain at least 1 message.");
        }

        // This caps the number of items; the total of recipient units is capped separately below.
        if (items.Count > 500)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "TOO_MANY_MESSAGES", $"At most 500 messages per batch call are allowed.");
        }

        // Counts send units across the batch. A personalized item adds one unit per
        // personalization, and any other item adds its To+Cc+Bcc count with a floor of one. For
        // example, To=2 and Cc=1 gives 3 units, an item with no recipients gives 1, and 4
        // personalizations give 4. The gathered recipient list only feeds the batch context.
        var nonTesterUnitTotal = 0;
        var totalRecipientsHint = new List<string>(items.Count);
        foreach (var item in items)
        {
            // Null items are skipped here and reported as EMPTY_MESSAGE failures in the send loop.
            if (item is null)
            {
                continue;
            }

            if (item.Personalizations is { Count: > 0 })
            {
                nonTesterUnitTotal += item.Personalizations.Count;
                // Stopping early is enough because any overflow rejects the whole request right
                // after the loop, so the partial recipient hint is never used.
                if (nonTesterUnitTotal > MaxBatchTotalSendUnits)
                {
                    break;
                }

                foreach (var p in item.Personalizations)
                {
                    // Blank personalization addresses still count as units but are left out of the
                    // hint.
                    if (!string.IsNullOrWhiteSpace(p?.To))
                    {
                        totalRecipientsHint.Add(p.To!);
                    }
                }

                continue;
            }

            var pay = (item.To?.Count ?? 0) + (item.Cc?.Count ?? 0) + (item.Bcc?.Count ?? 0);
            nonTesterUnitTotal += Math.Max(1, pay);
            if (nonTesterUnitTotal > MaxBatchTotalSendUnits)
            {
                break;
            }

            if (item.To is not null) { totalRecipientsHint.AddRange(item.To); }
            if (item.Cc is not null) { totalRecipientsHint.AddRange(item.Cc); }
            if (item.Bcc is not null) { totalRecipientsHint.AddRange(item.Bcc); }
        }

        if (nonTesterUnitTotal > MaxBatchTotalSendUnits)
        {
            return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, "BATCH_RECIPIENT_LIMIT_EXCEEDED", $"Batch exceeds the maximum of {MaxBatchTotalSendUnits} total recipient units per request.");
        }

        string resolvedBatchId;
        if (!string.IsNullOrWhiteSpace(batchEnvelopeId))
        {
            // A caller-supplied batchId must pass validation and is replaced by its normalized
            // form; the other two checked values are null here.
            var v = DeliveryInsightValidation.Validate(batchEnvelopeId, null, null, out var normalized, out _, out _);
            if (v is not null)
            {
                return PublicApiV1Auth.Error(StatusCodes.Status400BadRequest, v.Value.Item1, v.Value.Item2);
            }

            resolvedBatchId = normalized;
        }
        else
        {
            resolvedBatchId = DeliveryInsightService.NewBatchId();
        }

        // A blank or missing header yields no batch-level key, so items without their own key are
        // sent with no idempotency key.
        var rawIdem = http.Request.Headers.TryGetValue("Idempotency-Key", out var headerIdem) && !string.IsNullOrWhiteSpace(headerIdem)
            ? headerIdem.ToString().Trim()
            : null;

        // Built once and passed to every send, so all items share one context derived from the
        // whole batch's recipients.
        var batchCtx = await BuildBatchSendContextAsync(http.RequestServices, principal, apiKeyId, scopeMailboxId, totalRecipientsHint, ct);
        var results = new List<object>(items.Count);
        var succeededBatches = 0;
        var failedBatches = 0;
        for (var i = 0; i < items.Count; i++)
        {
            var dto = items[i];
            if (dto is null)
            {
                failedBatches++;
                results.Add(new { index = i, succeeded = false, error = "EMPTY_MESSAGE", detail = $"messages[{i}] is null." });
                continue;
            }

            // Items that name their own batchId keep it; only the rest inherit the resolved batch
            // id.
            if (string.IsNullOrWhiteSpace(dto.BatchId))
            {
                dto = dto with { BatchId = resolvedBatchId };
            }

            // An item's own key wins. Otherwise the header key is suffixed with the item index, so
            // header abc at index 2 gives abc:m2.
            var idemItem = !string.IsNullOrWhiteSpace(dto.IdempotencyKey)
                ? dto.IdempotencyKey.Trim()
                : rawIdem is not null
                    ? $"{rawIdem}:m{i}"
                    : null;

            // Prefixing the caller id and the API key id, or - when there is none, keeps equal
            // client keys from different callers or keys apart, e.g. {principalId}:-:abc:m2. This
            // value is the key for a non-personalized item and the base for personalization keys.
            var batchIdemForPers = idemItem is null
                ? null
                : $"{principal.Id:N}:{(apiKeyId is null ? "-" : apiKeyId.Value.ToString("N"))}:{idemItem}";

            if (dto.Personalizations is { Count: > 0 })
            {
                // Rejects only this item; the following items are still sent.
                if (dto.Personalizations.Count > 500)
                {
                    failedBatches++;
                    results.Add(new { index = i, succeeded = false, error = "TOO_MANY_PERSONALIZATIONS", detail = "At most 500 personalizations per item." });
                    continue;
                }

                var successPersonalizedIds = 0;
                var persErrorIds = new List<Guid>();
                SingleSendExecutionOutcome? firstPers = null;
                for (var pIndex = 0; pIndex < dto.Personalizations.Count; pIndex++)
                {
                    // Each personalization becomes its own single-send DTO carrying the item's
                    // batch id, plus the substitutions and expanded template text that the send
                    // uses.
                    var perDto = BuildPersonalizedSingleDto(dto, dto.Personalizations[pIndex], dto.BatchId, out var subs, out var expandedTemplateText);
                    // Appending :p and the personalization index gives each recipient a distinct
                    // key under the item key, e.g. {base}:p0.
                    var idemPer = batchIdemForPers is null
                        ? null
                        : $"{batchIdemForPers}:p{pIndex}";

                    var outcome = await ExecuteSingleUnitAsync(
                        http.RequestServices,
                        principal,
                        apiKeyId,
                        scopeMailboxId,
                        perDto,
                        idemPer,
                        ct,
                        null,
                        null,
                        false,
                        false,
                        subs,
                        expandedTemplateText,
                        batchCtx);

                    // Send ids of successful personalizations are collected in persErrorIds; only
                    // the first failed outcome is kept for reporting.
                    if (outcome.Succeeded)
                    {
                        successPersonalizedIds++;
                        var sid = outcome.Delivery?.SendId;
                        if (sid is not null)
                        {
                            persErrorIds.Add(sid.Value);
                        }
                    }
                    else if (firstPers is null)
                    {
                        firstPers = outcome;
                    }
                }

                // An item counts as succeeded if at least one personalization was sent. Partial
                // failures carry no error entry; only personalizedRecipientUnits shows how many
                // went through.
                if (successPersonalizedIds > 0)
                {
                    succeededBatches++;
                    results.Add(new
                    {
                        index = i,
                        succeeded = true,
                        batchId = dto.BatchId,
                        messageId = persErrorIds.Count > 0 ? persErrorIds[0] : (Guid?)null,
                        messageIds = persErrorIds,
                        personalizedRecipientUnits = successPersonalizedIds
                    });
                }
                else
                {
                    // When all personalizations failed, the first failure's code and message are
                    // reported, with generic fallbacks if none was recorded.
                    failedBatches++;
                    results.Add(new
                    {
                        index = i,
                        succeeded = false,
                        error = firstPers?.ErrorCode ?? "SEND_FAILED",
                        detail = firstPers?.ErrorMessage ?? "Personalizations failed."
                    });
                }

                continue;
            }

            // A plain item is a single send, keyed directly by the scoped item key.
            var outcomeSingle = await ExecuteSingleUnitAsync(
                http.RequestServices,
                principal,
                apiKeyId,
                scopeMailboxId,
                dto,
                batchIdemForPers,
                ct,
                null,
                null,
                false,
                false,
                null,
                null,
                batchCtx);

            if (outcomeSingle.Succeeded)
            {
                succeededBatches++;
                // batchId falls back to the resolved batch id when the delivery has none.
                // Recipient tuples are mapped with Item1 as recipient, Item2 as sendId and Item3
                // as smtpRcptTo.
                results.Add(new
                {
                    index = i,
                    succeeded = true,
                    sendId = outcomeSingle.Delivery?.SendId,
                    batchId = outcomeSingle.Delivery?.BatchId ?? resolvedBatchId,
                    messageId = outcomeSingle.Result?.MessageIdHeader,
                    segment = outcomeSingle.EffectiveCategory,
                    mxScheduledSendUtc = outcomeSingle.Result?.ScheduledSendUtc,
                    recipients = outcomeSingle.Delivery?.Recipients.Select(r => new { sendId = r.Item2, recipient = r.Item1, smtpRcptTo = r.Item3 }).ToList()
                });
            }
            else
            {
                failedBatches++;
                results.Add(new
                {
                    index = i,
                    succeeded = false,
                    error = outcomeSingle.ErrorCode,
                    detail = outcomeSingle.ErrorMessage
                });
            }
        }

        // requestedMessageCount includes null items. Every loop pass increments exactly one
        // counter, so succeededCount plus failedCount always equals it.
        return Results.Ok(new
        {
            success = true,
            batchId = resolvedBatchId,
            requestedMessageCount = items.Count,
            succeededCount = succeededBatches,
            failedCount = failedBatches,
            results
        });
    }
}
