/*
 * Wires HTTP routes for outbound mail onto an API route group. A send route authenticates the
 * caller and reads receipt, idempotency, category and overflow options from the headers and body.
 * It then runs either one send or a capped fan-out of personalized sends. Admin routes manage ISP
 * cooldowns and suppression entries, check outbound IPs against DNSBLs and fire a test webhook.
 * Each admin route resolves the authenticated principal and checks its role before calling
 * ReputationShieldService. The send route hands per-message work to ExecuteSingleUnitAsync and
 * maps outcomes with ToHttpResult.
 */
using System.Text.Json;
using Evribex.Core.Domain;
using Evribex.Core.Abstractions;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints
{
    /// <summary>
    /// Transactional outbound email endpoints (deployment pipelines, app verification, etc.).
    /// </summary>
    public static partial class TransactionalSendEndpoints
    {
        /// <summary>
        /// Registers transactional email, suppression, ISP cooldown, outbound-IP (DNSBL) and webhook test routes on <paramref name="v1"/>.
        /// </summary>
        public static RouteGroupBuilder MapTransactionalSendEndpoints(
            this RouteGroupBuilder v1,
            IHttpContextAccessor ctxAccessor)
        {
            // Handlers declare their services as lambda parameters, so the framework binds the
            // JSON body to the DTO and resolves the store, auth services and cancellation token
            // per request. This route is throttled by the transactional-send rate policy and
            // additionally by a concurrency limit.
            v1.MapPost(
                  "/send",
                  async (
                      TransactionalSendRequestDto req,
                      HttpContext http,
                      IMailStore mailStore,
                      WebAuthnAndStepUpService webAuth,
                      Protocols.Auth.ProtocolAuthenticator protoAuth,
                      CancellationToken ct) =>
                  {
                      // Resolves who is sending and any tenant or mailbox the credentials pin the
                      // send to. When no principal comes back, the fourth tuple element is the
                      // response to return, so nothing below runs for an unresolved caller.
                      var (principal, forcedTenantId, forcedMailboxId, caller) = await ResolveSendCallerAsync(http, mailStore, webAuth, protoAuth, ct);
                      if (principal is null)
                          return caller!;

                      // Receipt flags accept only 1, true or yes after trimming and lowercasing,
                      // so " TRUE " turns the receipt on, while "on" or a missing header leaves it
                      // off.
                      var wantReceipt =
                          http.Request.Headers.TryGetValue("X-Request-Delivery-Receipt", out var drHeader)
                          && drHeader.ToString().Trim().ToLowerInvariant() is "1" or "true" or "yes";

                      var wantReading =
                          http.Request.Headers.TryGetValue("X-Request-Read-Receipt", out var mdHeader)
                          && mdHeader.ToString().Trim().ToLowerInvariant() is "1" or "true" or "yes";

                      // Idempotency: prefer the JSON body field and fall back to the Idempotency-Key header.
                      // Scope to principal + mailbox to prevent cross-tenant replay.
                      var idemKey = string.IsNullOrWhiteSpace(req.IdempotencyKey)
                          ? (http.Request.Headers.TryGetValue("Idempotency-Key", out var idemHeader)
                              && !string.IsNullOrWhiteSpace(idemHeader)
                                  ? idemHeader.ToString().Trim()
                                  : null)
                          : req.IdempotencyKey!.Trim();
                      // Example: key "abc" with no forced mailbox gives "<principal id as 32 hex
                      // digits>:-:abc". The same key sent by another principal or for another
                      // mailbox yields a different scoped key. A null key disables idempotency for
                      // the whole request.
                      var idemScoped = idemKey is null
                          ? null
                          : $"{principal.Id:N}:{forcedMailboxId?.ToString("N") ?? "-"}:{idemKey}";

                      // The category header is checked in a fixed order and the first non-blank
                      // one wins: X-Email-Category, then X-Evribex-Category, then
                      // X-SharpMail-Category.
                      var xCategory =
                          (http.Request.Headers.TryGetValue("X-Email-Category", out var xc1)
                              && !string.IsNullOrWhiteSpace(xc1))
                              ? xc1.ToString().Trim()
                              : http.Request.Headers.TryGetValue("X-Evribex-Category", out var xc2)
                              && !string.IsNullOrWhiteSpace(xc2)
                                  ? xc2.ToString().Trim()
                                  : http.Request.Headers.TryGetValue("X-SharpMail-Category", out var xc3)
                              && !string.IsNullOrWhiteSpace(xc3)
                                  ? xc3.ToString().Trim()
                                  : null;
                      // The overflow mode is only trimmed here and is passed on as text to
                      // ExecuteSingleUnitAsync.
                      var xOverflow =
                          http.Request.Headers.TryGetValue("X-Email-Overflow-Mode", out var xom)
                          && !string.IsNullOrWhiteSpace(xom)
                              ? xom.ToString().Trim()
                              : null;

                      // Bulk personalization branch: when the caller supplies a non-empty
                      // Personalizations list, fan out one send per row under a shared BatchId.
                      if (req.Personalizations is not null && req.Personalizations.Count > 0)
                      {
                          // The cap is inclusive: 500 rows proceed, while 501 are rejected before
                          // any batch id is made or any row is sent.
                          if (req.Personalizations.Count > 500)
                              return PublicApiV1Auth.Error(400, "TOO_MANY_PERSONALIZATIONS", "At most 500 personalizations per request are allowed.");

                          string batchId;
                          if (!string.IsNullOrWhiteSpace(req.BatchId))
                          {
                              // A caller-supplied batch id goes through the shared validator,
                              // which writes the value to use into batchId. An error result
                              // short-circuits with 400, carrying the validator's own code and
                              // message.
                              var bv = DeliveryInsightValidation.Validate(req.BatchId!, null, null, out batchId, out _, out _);
                              if (bv is { } err)
                                  return PublicApiV1Auth.Error(400, err.Code, err.Message);
                          }
                          else
                          {
                              // Without a caller batch id a fresh one is generated, so every
                              // fan-out request is grouped under some batch id.
                              batchId = DeliveryInsightService.NewBatchId();
                          }

                          // One shared context for the whole batch (not per recipient).
                          var batchCtx = await BuildBatchSendContextAsync(
                              http.RequestServices,
                              principal,
                              forcedTenantId,
                              forcedMailboxId,
                              req.Personalizations.Select(p => p.To),
                              ct);

                          // items gets one response entry per row in input order, and sendIds only
                          // the ids of rows that produced a delivery. anyOk plus anyErr always
                          // equals the number of rows processed.
                          var items = new List<object>(req.Personalizations.Count);
                          var sendIds = new List<Guid>(req.Personalizations.Count);
                          var anyOk = 0;
                          var anyErr = 0;
                          SingleSendExecutionOutcome? firstErr = null;

                          for (var i = 0; i < req.Personalizations.Count; i++)
                          {
                              var p = req.Personalizations[i];
                              // Merges the shared request with this row into a standalone send DTO
                              // tagged with the batch id. The row's personalization data and what
                              // was consumed from it come back as out values for the executor.
                              var singleDto = BuildPersonalizedSingleDto(req, p, batchId!, out var rowPers, out var rowConsumed);
                              // Each row gets its own idempotency key by appending its index, e.g.
                              // "...:abc:p2" for the third row. A retried request is therefore
                              // deduplicated row by row rather than as one send.
                              var unitIdemKey = idemScoped is null ? null : $"{idemScoped}:p{i}";

                              // Rows run one after another, not in parallel, and all reuse the
                              // batch context built above.
                              var outcome = await ExecuteSingleUnitAsync(
                                  http.RequestServices,
                                  principal,
                                  forcedTenantId,
                                  forcedMailboxId,
                                  singleDto,
                                  unitIdemKey,
                                  ct,
                                  xCategory,
                                  xOverflow,
                                  wantReceipt,
                                  wantReading,
                                  rowPers,
                                  rowConsumed,
                                  batchCtx);

                              if (outcome.Succeeded)
                              {
                                  anyOk++;
                                  // A successful outcome may carry no delivery, so a send id is
                                  // recorded only when one is present.
                                  if (outcome.Delivery is not null)
                                      sendIds.Add(outcome.Delivery.SendId);
                                  var first = outcome.Delivery?.Recipients.FirstOrDefault();
                                  // Reported fields fall back when no recipient is available. The
                                  // address comes from the row's raw To value reduced to a bare
                                  // email. The status becomes "suppressed" if all recipients were
                                  // skipped, otherwise "queued".
                                  items.Add(new
                                  {
                                      personalization = i,
                                      created = true,
                                      sendId = outcome.Delivery?.SendId,
                                      messageIdHeader = outcome.Result?.MessageIdHeader,
                                      to = first?.Mailbox
                                          ?? MailDeliveryPipeline.ExtractBareEmail(p.To ?? string.Empty),
                                      broadcastId = first?.RecipientId,
                                      status = first?.State ?? (outcome.SkippedAllSuppressed ? "suppressed" : "queued"),
                                      skippedAllSuppressed = outcome.SkippedAllSuppressed
                                  });
                              }
                              else
                              {
                                  anyErr++;
                                  // Only the first failure is kept; it decides the HTTP response
                                  // if no row succeeds.
                                  firstErr ??= outcome;
                                  items.Add(new
                                  {
                                      personalization = i,
                                      created = false,
                                      to = MailDeliveryPipeline.ExtractBareEmail(p.To ?? string.Empty),
                                      error = outcome.ErrorCode,
                                      message = outcome.ErrorMessage
                                  });
                              }
                          }

                          // A batch where every row failed is answered with the first row's error
                          // response. A single success among 500 rows still yields 200 with ok
                          // true and the per-row results, so callers must read
                          // personalizationsFailed.
                          if (anyOk == 0 && firstErr is not null)
                              return ToHttpResult(http, firstErr);

                          // sendId repeats the first collected send id and is null when no row
                          // produced a delivery.
                          return Results.Ok(new
                          {
                              ok = true,
                              batchId,
                              sendId = sendIds.Count > 0 ? sendIds[0] : (Guid?)null,
                              sendIds,
                              personalizationsTotal = req.Personalizations.Count,
                              personalizationsCreated = anyOk,
                              personalizationsFailed = anyErr,
                              results = items
                          });
                      }

                      // Without personalizations the request body is sent as-is, with the scoped
                      // idempotency key unchanged.
                      var result = await ExecuteSingleUnitAsync(
                          http.RequestServices,
                          principal,
                          forcedTenantId,
                          forcedMailboxId,
                          req,
                          idemScoped,
                          ct,
                          xCategory,
                          xOverflow,
                          wantReceipt,
                          wantReading);
                      return ToHttpResult(http, result);
                  }
              )
              .RequireRateLimiting("transactional-send")
              .RequireConcurrencyLimit();

            v1.MapPost(
                  "/mail/isp-cooldowns/clear",
                  async (ClearIspCooldownRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct) =>
                  {
                      // A missing principal gets a bare 403. An authenticated caller who is not a
                      // server admin gets the guard's server-admin-only response instead.
                      var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      if (admin is null)
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      if (!AdminRoles.IsServerAdmin(admin))
                          return TenantScopeGuard.ServerAdminOnly(null);
                      // The domain from the body goes straight to the service, which returns how
                      // many cooldowns it cleared.
                      var cleared = reputationShield.ClearIspCooldowns(req.Domain);
                      // Including a fresh reputation snapshot lets the client refresh its view
                      // without a second request.
                      return Results.Ok(new
                      {
                          ok = true,
                          cleared,
                          reputation = reputationShield.GetSnapshot(admin.Role == AdminRole.ServerAdmin)
                      });
                  }
              )
              .RequireRateLimiting("account-write");

            // Suppression — server-admin only.
            v1.MapGet(
                  "/mail/suppressions",
                  async (
                      string? q,
                      string? reason,
                      int? limit,
                      HttpContext http,
                      IMailStore store,
                      WebAuthnAndStepUpService auth,
                      ReputationShieldService reputationShield,
                      CancellationToken ct) =>
                  {
                      // Here an unauthenticated caller and a caller with any other role get the
                      // same 403.
                      var (sp, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      // Listing suppressions is open only to server admins.
                      if (sp is null || sp.Role != AdminRole.ServerAdmin)
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      // q and reason filter the listing; limit defaults to 250 when omitted, and
                      // any further bounds are left to the service.
                      var rows = reputationShield.ListSuppressions(q, reason, limit ?? 250);
                      return Results.Ok(new { rows });
                  }
              )
              .RequireRateLimiting("account-write");

            v1.MapPost(
                  "/mail/suppressions",
                  async (AddSuppressionsRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct) =>
                  {
                      var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      if (admin is null)
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      if (!AdminRoles.IsServerAdmin(admin))
                          return TenantScopeGuard.ServerAdminOnly(null);
                      // The response pairs the inserted count with the first 250 unfiltered
                      // suppressions and a snapshot, both read after the insert.
                      var inserted = await reputationShield.AddManualSuppressionsAsync(req, ct);
                      return Results.Ok(new
                      {
                          ok = true,
                          inserted,
                          suppressions = reputationShield.ListSuppressions(null, null, 250),
                          reputation = reputationShield.GetSnapshot(admin.Role == AdminRole.ServerAdmin)
                      });
                  }
              )
              .RequireRateLimiting("account-write");

            // The catch-all parameter captures the rest of the path, slashes included, as the
            // email value.
            v1.MapDelete(
                  "/mail/suppressions/{**email}",
                  async (string email, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct) =>
                  {
                      var (admin, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      if (admin is null)
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      if (!AdminRoles.IsServerAdmin(admin))
                          return TenantScopeGuard.ServerAdminOnly(null);
                      // Percent-escapes in the captured value are decoded, so "%40" becomes "@",
                      // before the suppression is removed.
                      var decodedEmail = Uri.UnescapeDataString(email);
                      // The route answers 200 with the service's removed value whether or not a
                      // matching entry existed.
                      var removed = await reputationShield.RemoveSuppressionAsync(decodedEmail, ct);
                      return Results.Ok(new
                      {
                          removed,
                          reputation = reputationShield.GetSnapshot(admin.Role == AdminRole.ServerAdmin)
                      });
                  }
              )
              .RequireRateLimiting("account-write");

            v1.MapPost(
                  "/mail/dnsbl/check-outbound",
                  async (CheckOutboundDnsblRequestDto req, HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct) =>
                  {
                      // RootAdmin + TenantAdmin only.
                      var (subj, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      // Unlike the suppression routes, this check is also open to tenant admins;
                      // every other role or an unauthenticated caller gets 403.
                      if (subj is null || (subj.Role != AdminRole.TenantAdmin && subj.Role != AdminRole.ServerAdmin))
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      try
                      {
                          // An ArgumentException from the check becomes a 400 INVALID_DNSBL_TARGET
                          // carrying its message; other exception types propagate unchanged.
                          var result = await reputationShield.CheckOutboundIpDnsblAsync(req.IpOrHost, ct);
                          return Results.Ok(result);
                      }
                      catch (ArgumentException ex)
                      {
                          return Results.BadRequest(new { error = "INVALID_DNSBL_TARGET", message = ex.Message });
                      }
                  }
              )
              .RequireRateLimiting("account-write");

            v1.MapPost(
                  "/mail/webhook/test",
                  async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth, ReputationShieldService reputationShield, CancellationToken ct) =>
                  {
                      var (subj, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(http, auth, store, ct);
                      if (subj is null || subj.Role != AdminRole.ServerAdmin)
                          return Results.StatusCode(StatusCodes.Status403Forbidden);
                      try
                      {
                          // ok mirrors attempt.Succeeded, so a failed delivery still returns 200
                          // with the attempt details. An ArgumentException is reported as a 400
                          // WEBHOOK_NOT_CONFIGURED.
                          var attempt = await reputationShield.SendTestWebhookAsync(ct);
                          // The snapshot is requested with true directly, since only server admins
                          // get past the role check above.
                          return Results.Ok(new
                          {
                              ok = attempt.Succeeded,
                              attempt,
                              reputation = reputationShield.GetSnapshot(true)
                          });
                      }
                      catch (ArgumentException ex)
                      {
                          return Results.BadRequest(new { error = "WEBHOOK_NOT_CONFIGURED", message = ex.Message });
                      }
                  }
              )
              .RequireRateLimiting("account-write");

            // Returning the group lets the caller chain further mappings onto it.
            return v1;
        }
    }
}
