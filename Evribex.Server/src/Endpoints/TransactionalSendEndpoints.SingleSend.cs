/*
 * Carries out one transactional API send from validated request to queued delivery and returns a
 * SingleSendExecutionOutcome that carries the HTTP status, error details and delivery context.
 * First it validates metadata, attachments, sender, reply-to and schedule, then resolves the
 * subject and bodies through the template renderer or merge variables, and answers repeated
 * idempotency keys from the class-level IdempotencyCache. After that it applies the circuit
 * breaker, filters recipients through the reputation shield, app suppression lists and topic
 * unsubscribes, and reserves monthly quota. It then opens a delivery record, adds unsubscribe
 * headers and tracking, and hands off to ComposeAndSendAsync, whose quota planner checks DKIM and
 * reserves provider quota. A BatchSendContext lets batch callers share a reputation snapshot,
 * preloaded suppressions, a default sender hint and DKIM readiness across units.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Mail;
using Microsoft.AspNetCore.Mvc;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Smtp;
using Evribex.Server.Services;
using Evribex.Storage.Delivery;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Endpoints;

public static partial class TransactionalSendEndpoints
{
	/// <summary>
	/// The optional header* parameters are OR'd with or overridden by the request's own fields.
	/// postRenderSubstitutions and subjectOverrideAfterTemplate let batch callers change the output
	/// after rendering.
	/// </summary>
	internal static async Task<SingleSendExecutionOutcome> ExecuteSingleUnitAsync(
		IServiceProvider services,
		Principal senderPrincipal,
		Guid? ownerId,
		Guid? sendKeyId,
		TransactionalSendRequestDto req,
		string? idemKey,
		CancellationToken ct,
		string? headerCategory = null,
		string? headerOverflow = null,
		bool headerDeliveryReceipt = false,
		bool headerReadReceipt = false,
		IReadOnlyDictionary<string, string>? postRenderSubstitutions = null,
		string? subjectOverrideAfterTemplate = null,
		BatchSendContext? batchContext = null)
	{
		// GetRequiredService throws when a service is not registered. The ESP stream service is
		// optional, and when it is absent, stream resolution, monthly quota and queue stream
		// registration are skipped.
		var mailStore = services.GetRequiredService<IMailStore>();
		var composeService = services.GetRequiredService<LocalMailDeliveryAndComposeService>();
		var txPolicy = services.GetRequiredService<TransactionalSendPolicyService>();
		var reputationShield = services.GetRequiredService<ReputationShieldService>();
		var smtpOpts = services.GetRequiredService<IOptions<SmtpOptions>>();
		var insight = services.GetRequiredService<DeliveryInsightService>();
		var espStreams = services.GetService<EspStreamsAndIpPoolService>();

		// Validate returns an error, or null with normalized batch id, tags and metadata JSON
		// through the out parameters, which are used later for the delivery record.
		var metaValidation = DeliveryInsightValidation.Validate(
			req.BatchId,
			req.Tags,
			req.Metadata,
			out var batchId,
			out var tags,
			out var metadataJson);

		if (metaValidation is { } metaErr)
		{
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 400,
				ErrorCode: metaErr.Code,
				ErrorMessage: metaErr.Message,
				ErrorExtra: null,
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: "transactional",
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		// On failure the index of the failing attachment goes into ErrorExtra, so a client can
		// tell which entry was rejected.
		var attachResult = ParseAttachments(req.Attachments, out var attachments, out var attachErrorIndex);
		if (attachResult is { } attachErr)
		{
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 400,
				ErrorCode: "INVALID_ATTACHMENT",
				ErrorMessage: attachErr,
				ErrorExtra: new Dictionary<string, object?> { ["index"] = attachErrorIndex },
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: "transactional",
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		// The display name in the From field is used only when FromName is blank, and either
		// source goes through CleanFromName.
		var (fromAddress, fromMailbox) = SplitFrom(req.From);
		var fromCleanError = CleanFromName(
			!string.IsNullOrWhiteSpace(req.FromName) ? req.FromName : fromMailbox,
			out var fromName);

		if (fromCleanError is not null)
		{
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 400,
				ErrorCode: "INVALID_FROM_NAME",
				ErrorMessage: fromCleanError,
				ErrorExtra: null,
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: "transactional",
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		if (!string.IsNullOrWhiteSpace(req.From))
		{
			// Both the raw From and the bare address taken from it must validate. The extracted
			// address then replaces fromAddress for all later steps.
			if (!TryValidateFromAddress(req.From!, out var fromGiven) ||
				!TryValidateFromAddress(fromAddress, out var extractedFromEmail))
			{
				return new SingleSendExecutionOutcome(
					Succeeded: false,
					HttpStatus: 400,
					ErrorCode: "INVALID_FROM",
					ErrorMessage: "The 'from' address is not a valid email address.",
					ErrorExtra: null,
					IdempotentReplay: false,
					SkippedAllSuppressed: false,
					Result: null,
					Reservation: null,
					Delivery: null,
					EffectiveCategory: "transactional",
					StreamSlug: null,
					SuppressedRecipients: null);
			}

			fromAddress = extractedFromEmail;
		}

		var replyToError = ParseReplyTo(req.ReplyTo, out var replyToBoxes);
		if (replyToError is not null)
		{
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 400,
				ErrorCode: "INVALID_REPLY_TO",
				ErrorMessage: replyToError,
				ErrorExtra: null,
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: "transactional",
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		// One timestamp serves the schedule window, the idempotency expiry and the topic
		// suppression entries, so all of them agree.
		var now = DateTimeOffset.UtcNow;
		// ScheduledAtUtc takes priority over SendAt. SendAt counts only when positive, and 0 or a
		// negative value means send now. A value past the year 9999 (e.g. milliseconds) is capped, so
		// the 30-day limit below refuses it.
		DateTimeOffset? requestedUtc =
			req.ScheduledAtUtc is { } scheduled
				? scheduled.ToUniversalTime()
				: req.SendAt is > 0
					? DateTimeOffset.FromUnixTimeSeconds(Math.Min(req.SendAt.Value, DateTimeOffset.MaxValue.ToUnixTimeSeconds()))
					: (DateTimeOffset?)null;

		if (requestedUtc is { } su)
		{
			// The window allows five minutes of slack. A request for now plus 30 days and 3
			// minutes passes, and one for now plus 30 days and 6 minutes returns 400.
			if (su > now.AddDays(30).AddMinutes(5))
			{
				return new SingleSendExecutionOutcome(
					false,
					400,
					"INVALID_SCHEDULED_TIME",
					"Scheduled send time may be at most 30 days in the future.",
					null,
					false,
					false,
					null,
					null,
					null,
					"transactional",
					null,
					null);
			}

			// Times up to five minutes in the past are accepted as clock skew, and the step below
			// sends them at once.
			if (su < now.AddMinutes(-5))
			{
				return new SingleSendExecutionOutcome(
					false,
					400,
					"INVALID_SCHEDULED_TIME",
					"Scheduled send time must not be in the past.",
					null,
					false,
					false,
					null,
					null,
					null,
					"transactional",
					null,
					null);
			}
		}

		// Only times more than five seconds ahead are scheduled. At now plus 3 seconds, or 4
		// minutes in the past, scheduledUtc is null and the message is sent immediately.
		var futureDelay = requestedUtc is { } ft && ft > now.AddSeconds(5);
		var scheduledUtc = futureDelay ? requestedUtc : null;

		var resolvedSubject = req.Subject ?? string.Empty;
		// Html and Text take precedence over their HtmlBody and TextBody aliases when both are
		// present.
		var resolvedHtml = req.Html ?? req.HtmlBody;
		var resolvedText = req.Text ?? req.TextBody;

		// System template path (Resend-style): render template + variables, optionally apply literal substitutions afterwards.
		if (req.TemplateId is not null || !string.IsNullOrWhiteSpace(req.TemplateSlug))
		{
			// The renderer is optional. A template request without one gives 503 instead of
			// sending untemplated content.
			var renderer = services.GetService<IEmailTemplateRenderer>();
			if (renderer is null)
			{
				return new SingleSendExecutionOutcome(
					false,
					503,
					"TEMPLATE_ENGINE_UNAVAILABLE",
					"Email template engine is not registered.",
					null,
					false,
					false,
					null,
					null,
					null,
					"transactional",
					null,
					null);
			}

			// A blank request subject is passed as null, so the renderer falls back to the
			// template's own subject.
			var (rendered, renderCode, renderMessage) = await renderer.RenderForSendAsync(
					senderPrincipal.TenantId,
					senderPrincipal.DomainId,
					req.TemplateId,
					req.TemplateSlug,
					req.Language,
					req.Variables,
					string.IsNullOrWhiteSpace(resolvedSubject) ? null : resolvedSubject,
					req.StrictVariables,
					ct)
				.ConfigureAwait(false);

			if (rendered is null)
			{
				// TEMPLATE_NOT_FOUND maps to 404, MISSING_VARIABLE to 422, and every other render
				// code to 400.
				var status = string.Equals(renderCode, "TEMPLATE_NOT_FOUND", StringComparison.Ordinal) ? 404 :
					string.Equals(renderCode, "MISSING_VARIABLE", StringComparison.Ordinal) ? 422 : 400;

				return new SingleSendExecutionOutcome(false, status, renderCode ?? "TEMPLATE_RENDER_FAILED", renderMessage ?? "Failed to render email template.", null, false, false, null, null, null, "transactional", null, null);
			}

			// A subject override replaces the template subject and is itself interpolated with the
			// request variables, without HTML encoding.
			resolvedSubject = !string.IsNullOrWhiteSpace(subjectOverrideAfterTemplate)
				? InterpolateMergeVariables(subjectOverrideAfterTemplate!, req.Variables, htmlEncode: false)
				: rendered.Subject;
			// Rendered bodies take precedence, but a template that has no HTML or text part keeps
			// the one from the request.
			resolvedHtml = rendered.HtmlBody ?? resolvedHtml;
			resolvedText = rendered.TextBody ?? resolvedText;
		}
		else if (req.Variables is { Count: > 0 })
		{
			// Without a template, variables are merged into the request content directly. Only the
			// HTML body gets HTML-encoded values.
			resolvedSubject = InterpolateMergeVariables(resolvedSubject, req.Variables, htmlEncode: false);
			if (!string.IsNullOrEmpty(resolvedHtml))
				resolvedHtml = InterpolateMergeVariables(resolvedHtml, req.Variables, htmlEncode: true);
			if (!string.IsNullOrEmpty(resolvedText))
				resolvedText = InterpolateMergeVariables(resolvedText, req.Variables, htmlEncode: false);
		}

		// Literal substitutions run last, after either template rendering or variable merging.
		if (postRenderSubstitutions is { Count: > 0 })
		{
			resolvedSubject = ApplyLiteralSubstitutions(resolvedSubject, postRenderSubstitutions);
			resolvedHtml = ApplyLiteralSubstitutions(resolvedHtml, postRenderSubstitutions);
			resolvedText = ApplyLiteralSubstitutions(resolvedText, postRenderSubstitutions);
		}

		// RequestDeliveryReceipt and RequestReadReceipt take precedence over their short aliases,
		// and an explicit false still yields to a true header flag.
		var wantDeliveryReceipt = (req.RequestDeliveryReceipt ?? req.DeliveryReceipt ?? false) || headerDeliveryReceipt;
		var wantReadReceipt = (req.RequestReadReceipt ?? req.ReadReceipt ?? false) || headerReadReceipt;

		// The fingerprint covers the addresses, the resolved subject, receipts, the schedule and
		// the template identity, but not bodies or attachments. Two requests that differ only in
		// body content therefore count as the same request for one key.
		var idemFingerprint = idemKey is not null
			? ComputeIdempotencyFingerprint(fromAddress, fromName, req.To, req.Cc, req.Bcc, resolvedSubject, replyToBoxes,
				wantDeliveryReceipt, wantReadReceipt, scheduledUtc, req.TemplateId, req.TemplateSlug)
			: null;

		// Category routing: explicit category > ESP stream > transactional default.
		var categoryInput =
			!string.IsNullOrWhiteSpace(req.Category)
				? req.Category.Trim()
				: headerCategory;
		// As with category, a body value for the overflow mode wins over the header.
		var overflowOverride =
			!string.IsNullOrWhiteSpace(req.OverflowMode)
				? req.OverflowMode.Trim()
				: headerOverflow;
		var streamHint = !string.IsNullOrWhiteSpace(req.Stream) ? req.Stream : null;
		// The stream is resolved at this point only to give a default category when none was given
		// explicitly. It is resolved again below with the effective category.
		var resolvedStreamForCategory = streamHint is null
			? null
			: espStreams?.ResolveStream(senderPrincipal.TenantId, streamHint, categoryInput);

		if (string.IsNullOrWhiteSpace(categoryInput))
		{
			categoryInput = resolvedStreamForCategory?.DefaultCategory;
		}

		// Expired entries are ignored here, so the request goes on as a new send and overwrites
		// that key when it succeeds.
		if (idemKey is not null &&
			IdempotencyCache.TryGetValue(idemKey, out var cached) &&
			cached.ExpiresAtUtc > now)
		{
			// Reusing a key with different parameters gives 409 instead of replaying an unrelated
			// result.
			if (!string.Equals(cached.Fingerprint, idemFingerprint, StringComparison.Ordinal))
			{
				return new SingleSendExecutionOutcome(
					false,
					409,
					"IDEMPOTENCY_CONFLICT",
					"This Idempotency-Key was already used with different request parameters.",
					null,
					false,
					false,
					null,
					null,
					null,
					"transactional",
					null,
					null);
			}

			// The replay category comes from the cached reservation first, then the cached
			// category, and only then is it resolved again.
			var replayCategory = cached.Reservation?.EffectiveCategory
				?? cached.EffectiveCategory
				?? txPolicy.ResolveEffectiveCategorySlug(categoryInput, senderPrincipal.Id);
			// Replays always return 200 and report success when the original was an all-suppressed
			// no-op or a successful compose.
			return new SingleSendExecutionOutcome(
				cached.SkippedAllSuppressed || cached.Result.Succeeded,
				200,
				null,
				null,
				null,
				true,
				cached.SkippedAllSuppressed,
				cached.Result,
				cached.Reservation,
				cached.Delivery,
				replayCategory,
				resolvedStreamForCategory?.Slug,
				cached.SuppressedRecipients ?? Array.Empty<SuppressionEntryDto>());
		}

		var effectiveCategory = txPolicy.ResolveEffectiveCategorySlug(categoryInput, senderPrincipal.Id);
		// This stream can differ from the earlier one because it is resolved with the effective
		// category rather than the raw input.
		var resolvedStream = espStreams?.ResolveStream(senderPrincipal.TenantId, req.Stream, effectiveCategory);

		// When the category's breaker has tripped, the request gets 429 with the 24-hour stats,
		// before any recipient work or quota use.
		var (circuitOk, circuitReason, circuitStats) = reputationShield.EvaluateCircuitBreaker(effectiveCategory);
		if (!circuitOk)
		{
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 429,
				ErrorCode: "REPUTATION_CIRCUIT_BREAKER_TRIPPED",
				ErrorMessage: circuitReason,
				ErrorExtra: new Dictionary<string, object?>
				{
					["category"] = effectiveCategory,
					["stats24h"] = circuitStats
				},
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: effectiveCategory,
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		// The sender hint identifies the sender for suppression checks, the delivery record and
		// unsubscribe headers. It is the lower-cased From address or, failing that, the principal
		// name.
		var senderHint = !string.IsNullOrWhiteSpace(fromAddress)
			? fromAddress.Trim().ToLowerInvariant()
			: senderPrincipal.Name.ToLowerInvariant();
		// API-key principals named "apikey-…" that send without From use their first enabled
		// address as the hint.
		if (string.IsNullOrWhiteSpace(fromAddress) &&
			senderPrincipal.Type == PrincipalType.ApiKey &&
			senderPrincipal.Name.StartsWith("apikey-", StringComparison.OrdinalIgnoreCase))
		{
			// A batch that has already resolved the default keeps the principal-name hint when its
			// resolved value is blank, and skips the address lookup.
			if (batchContext is { DefaultApiKeySenderResolved: true })
			{
				if (!string.IsNullOrWhiteSpace(batchContext.DefaultApiKeySenderHint))
					senderHint = batchContext.DefaultApiKeySenderHint!;
			}
			else
			{
				var allAddr = await mailStore.ListAddressesAsync(senderPrincipal.Id, ct).ConfigureAwait(false);
				var enabled = allAddr.Where(a => a.IsEnabled).ToArray();
				if (enabled.Length > 0)
					senderHint = enabled[0].Address.ToLowerInvariant();
			}
		}

		// The reputation shield splits recipients into active and suppressed lists. Later filters
		// only remove more active recipients from these lists.
		var (activeTo, activeCc, activeBcc, suppressedList) = reputationShield.PartitionApiRecipientsIfEnabled(
			senderHint,
			req.To ?? Array.Empty<string>(),
			req.Cc,
			req.Bcc);

		Dictionary<string, string>? appSuppressedReasons = null;

		// A null scope means there is no key or owner to attach an app list to, so this step is
		// skipped.
		var suppressionScope = DeliveryInsightService.SuppressionScope(sendKeyId, ownerId);
		if (suppressionScope is { } scopeId)
		{
			// App-level suppression lists are enforced on top of the reputation shield;
			// a batch may supply the per-recipient map preloaded instead of querying it here.
			Dictionary<string, Evribex.Storage.Delivery.DeliverySuppressionRecord>? appListed;
			// Preloaded maps are keyed by bare lower-case address, so each recipient is reduced to
			// that form before the lookup.
			if (batchContext?.PreloadedAppSuppressions is { } preloaded)
			{
				appListed = new Dictionary<string, Evribex.Storage.Delivery.DeliverySuppressionRecord>(StringComparer.OrdinalIgnoreCase);
				var involved = activeTo.Concat(activeCc).Concat(activeBcc);
				foreach (var recipient in involved)
				{
					var key = MailDeliveryPipeline.ExtractBareEmail(recipient.Trim()).ToLowerInvariant();
					if (preloaded.TryGetValue(key, out var rec))
						appListed[key] = rec;
				}
			}
			else
			{
				appListed = await insight.GetAppSuppressionsAsync(
					scopeId,
					activeTo.Concat(activeCc).Concat(activeBcc),
					ct).ConfigureAwait(false);
			}

			if (appListed is { Count: > 0 })
			{
				// Recipients are compared in the same bare lower-case form as the map keys, so
				// display-name forms of a listed address are dropped too.
				activeTo = activeTo.Where(r => !appListed.ContainsKey(MailDeliveryPipeline.ExtractBareEmail((r ?? string.Empty).Trim()).ToLowerInvariant())).ToList();
				activeCc = activeCc.Where(r => !appListed.ContainsKey(MailDeliveryPipeline.ExtractBareEmail((r ?? string.Empty).Trim()).ToLowerInvariant())).ToList();
				activeBcc = activeBcc.Where(r => !appListed.ContainsKey(MailDeliveryPipeline.ExtractBareEmail((r ?? string.Empty).Trim()).ToLowerInvariant())).ToList();

				// App suppressions are marked with an "App:" prefix on the reason, so callers can
				// tell them from shield suppressions.
				suppressedList = suppressedList
					.Concat(appListed.Values.Select(s => new SuppressionEntryDto(s.Address, "App:" + s.Reason, s.Diagnostic ?? string.Empty, null, s.CreatedAtUtc, s.ExpiresAtUtc, 0)))
					.ToList();
				appSuppressedReasons = appListed.Values.ToDictionary(
					s => s.Address,
					s => $"Not sent: the address is on the suppression list of this app ({s.Reason}{(s.BounceClass is null ? string.Empty : ", " + s.BounceClass)}).",
					StringComparer.OrdinalIgnoreCase);
			}
		}

		// Topic unsubscribe enforcement for topic sends and the marketing category.
		var topicChecker = services.GetService<IEspTopicSuppressionCheck>();
		if (topicChecker is not null &&
			(!string.IsNullOrWhiteSpace(req.TopicId) || string.Equals(effectiveCategory, "marketing", StringComparison.OrdinalIgnoreCase)))
		{
			var topicSuppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var raw in activeTo.Concat(activeCc).Concat(activeBcc))
			{
				var bare = MailDeliveryPipeline.ExtractBareEmail(raw.Trim()).ToLowerInvariant();
				// Entries without '@' cannot be checked against a topic and stay active.
				if (!bare.Contains('@'))
					continue;
				if (topicChecker.IsTopicUnsubscribed(senderPrincipal.TenantId, bare, req.TopicId))
					topicSuppressed.Add(bare);
			}

			if (topicSuppressed.Count > 0)
			{
				activeTo = activeTo.Where(r => !topicSuppressed.Contains(BareKey(r))).ToList();
				activeCc = activeCc.Where(r => !topicSuppressed.Contains(BareKey(r))).ToList();
				activeBcc = activeBcc.Where(r => !topicSuppressed.Contains(BareKey(r))).ToList();
				appSuppressedReasons ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				foreach (var unsub in topicSuppressed)
				{
					var topicLabel = !string.IsNullOrWhiteSpace(req.TopicId)
						? $"Unsubscribed from topic '{req.TopicId}'"
						: "Unsubscribed from marketing topic";
					// Each unsubscribed address is recorded with the request's own timestamp and
					// no expiry.
					suppressedList = suppressedList
						.Append(new SuppressionEntryDto(unsub, "TopicUnsubscribed", topicLabel, null, now, null, 0))
						.ToList();
					// appSuppressedReasons is created on demand and shared with app suppressions,
					// so both appear in the delivery record.
					appSuppressedReasons[unsub] = $"Not sent: {topicLabel}.";
				}
			}
		}

		// This branch needs at least one suppressed recipient. A request that named no recipients
		// at all is passed on to compose.
		if (activeTo.Count + activeCc.Count + activeBcc.Count == 0 && suppressedList.Count > 0)
		{
			var snap0 = batchContext?.ReputationSnapshot ?? reputationShield.GetSnapshot();
			// With accept_noop, a delivery record is written for the suppressed addresses and
			// success is returned without sending anything.
			if (string.Equals(snap0.AllSuppressedBehavior, "accept_noop", StringComparison.OrdinalIgnoreCase))
			{
				var noopCtx = insight.BeginSend(
					senderPrincipal.TenantId,
					ownerId,
					sendKeyId,
					batchId,
					tags,
					metadataJson,
					senderHint,
					effectiveCategory,
					(req.To ?? Array.Empty<string>()).Concat(req.Cc ?? Array.Empty<string>()).Concat(req.Bcc ?? Array.Empty<string>()));

				await insight.CompleteSendAsync(noopCtx, suppressedList.Select(s => s.Email), null, ct, suppressedReasons: appSuppressedReasons)
					.ConfigureAwait(false);

				// The no-op is cached with a synthetic successful result, so a replay within 24
				// hours reports the same skip.
				if (idemKey is not null)
				{
					// The cache is swept only when it reaches MaxIdempotencyEntries, never on
					// every write.
					if (IdempotencyCache.Count >= MaxIdempotencyEntries)
						SweepIdempotencyCache(now);

					IdempotencyCache[idemKey] = new CachedIdempotentResult(
						idemFingerprint!,
						new ComposeMailResultDto(true, null, null, null, null, null, null),
						null,
						now.AddHours(24),
						noopCtx,
						true,
						effectiveCategory,
						suppressedList);
				}

				return new SingleSendExecutionOutcome(
					Succeeded: true,
					HttpStatus: 200,
					ErrorCode: null,
					ErrorMessage: null,
					ErrorExtra: null,
					IdempotentReplay: false,
					SkippedAllSuppressed: true,
					Result: null,
					Reservation: null,
					Delivery: noopCtx,
					EffectiveCategory: effectiveCategory,
					StreamSlug: resolvedStream?.Slug,
					SuppressedRecipients: suppressedList);
			}

			// In every other case the request is rejected with 422. A delivery record is written
			// only when app or topic reasons exist.
			DeliverySendContext? rejectedCtx = null;
			var extra = new Dictionary<string, object?>
			{
				["category"] = effectiveCategory,
				["suppressedRecipients"] = suppressedList
			};

			if (appSuppressedReasons is not null)
			{
				rejectedCtx = insight.BeginSend(
					senderPrincipal.TenantId,
					ownerId,
					sendKeyId,
					batchId,
					tags,
					metadataJson,
					senderHint,
					effectiveCategory,
					(req.To ?? Array.Empty<string>()).Concat(req.Cc ?? Array.Empty<string>()).Concat(req.Bcc ?? Array.Empty<string>()));
				await insight.CompleteSendAsync(rejectedCtx, suppressedList.Select(s => s.Email), null, ct, suppressedReasons: appSuppressedReasons)
					.ConfigureAwait(false);
				// The delivery identifiers are merged into the error details, so the rejected send
				// can be traced.
				foreach (var kv in DeliveryFields(rejectedCtx))
					extra[kv.Key] = kv.Value;
			}

			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 422,
				ErrorCode: "ALL_RECIPIENTS_SUPPRESSED",
				ErrorMessage: "Alle Empfänger stehen auf der aktiven Suppression-Liste (Hard-Bounce, Spam-Beschwerde oder Abmeldung).",
				ErrorExtra: extra,
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: rejectedCtx,
				EffectiveCategory: effectiveCategory,
				StreamSlug: null,
				SuppressedRecipients: suppressedList);
		}

		IReadOnlyList<string> composeTo = activeTo;
		IReadOnlyList<string> composeCc = activeCc;
		// When every To recipient was suppressed but Cc recipients remain, Cc becomes To. For
		// example To [x] suppressed and Cc [y] gives To [y] and no Cc.
		if (composeTo.Count == 0 && composeCc.Count > 0)
		{
			composeTo = composeCc;
			composeCc = Array.Empty<string>();
		}

		var distinctActive = activeTo
			.Concat(activeCc)
			.Concat(activeBcc)
			.Select(MailDeliveryPipeline.ExtractBareEmail)
			.Where(x => x.Contains('@'))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();

		// The monthly plan quota is checked after the idempotent replay and suppression paths,
		// so those requests do not use up quota.
		if (espStreams is not null && distinctActive.Length > 0)
		{
			// The reservation covers the distinct active count. It is refunded when compose later
			// fails, and otherwise kept.
			var monthly = await espStreams
				.CheckAndReserveMonthlyQuotaAsync(senderPrincipal.TenantId, sendKeyId, distinctActive.Length, ct)
				.ConfigureAwait(false);
			if (!monthly.Allowed)
			{
				return new SingleSendExecutionOutcome(
					Succeeded: false,
					HttpStatus: 429,
					ErrorCode: "MONTHLY_QUOTA_EXCEEDED",
					ErrorMessage: $"Monthly outbound email quota exceeded ({monthly.Used}/{monthly.Limit}).",
					ErrorExtra: new Dictionary<string, object?>
					{
						["used"] = monthly.Used,
						["limit"] = monthly.Limit,
						["scope"] = monthly.ExceededScope,
						["retryAfterSeconds"] = monthly.RetryAfterSeconds
					},
					IdempotentReplay: false,
					SkippedAllSuppressed: false,
					Result: null,
					Reservation: null,
					Delivery: null,
					EffectiveCategory: effectiveCategory,
					StreamSlug: null,
					SuppressedRecipients: null,
					RetryAfterSeconds: monthly.RetryAfterSeconds);
			}
		}

		// The delivery record lists every requested address, suppressed ones included, so that
		// completion can mark each outcome.
		var delivery = insight.BeginSend(
			senderPrincipal.TenantId,
			ownerId,
			sendKeyId,
			batchId,
			tags,
			metadataJson,
			senderHint,
			effectiveCategory,
			(req.To ?? Array.Empty<string>()).Concat(req.Cc ?? Array.Empty<string>()).Concat(req.Bcc ?? Array.Empty<string>()));

		// The copy is case-insensitive, so later checks for List-Unsubscribe match headers however
		// the caller cased them.
		var mergedHeaders =
			req.Headers is { Count: > 0 }
				? new Dictionary<string, string>(req.Headers, StringComparer.OrdinalIgnoreCase)
				: null;

		// One-click List-Unsubscribe headers are added when the category asks for them or a topic is given.
		var injectedOneClickUnsub = false;
		// A List-Unsubscribe header from the caller is never overwritten.
		var wantUnsubHeader =
			(mergedHeaders is null || !mergedHeaders.ContainsKey("List-Unsubscribe")) &&
			(reputationShield.ShouldInjectOneClickUnsubscribe(effectiveCategory) || !string.IsNullOrWhiteSpace(req.TopicId));

		// With exactly one recipient the headers are built now. With more than one they are built
		// per recipient in the personalizer below.
		if (wantUnsubHeader && distinctActive.Length == 1)
		{
			var headers = BuildUnsubscribeHeadersWithTopic(
				reputationShield,
				distinctActive[0],
				senderHint,
				effectiveCategory,
				smtpOpts.Value.ServerHostName,
				delivery.SendId,
				req.TopicId);
			mergedHeaders ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var kv in headers)
				mergedHeaders[kv.Key] = kv.Value;
			injectedOneClickUnsub = true;
		}

		// Open/click tracking rewrite: directly for a single recipient, per recipient otherwise.
		var at = senderHint.LastIndexOf('@');
		// The domain is the text after the last '@'. A hint with no '@' or with a trailing '@'
		// gives an empty domain.
		var senderDomainName = at > 0 && at < senderHint.Length - 1 ? senderHint[(at + 1)..] : string.Empty;
		var trackingRewriter = services.GetService<IEmailTrackingRewriter>();
		Func<MimeKit.MimeMessage, string, CancellationToken, Task<byte[]?>>? trackingPersonalizer = null;

		if (distinctActive.Length == 1 &&
			trackingRewriter is not null &&
			!string.IsNullOrWhiteSpace(resolvedHtml))
		{
			var one = distinctActive[0];
			// Recipient ids are looked up by lower-cased address. When there is no entry a new
			// version 7 guid is used, which the delivery record does not know.
			var rcptId = delivery.RecipientIds.TryGetValue(one.ToLowerInvariant(), out var rid)
				? rid
				: Guid.CreateVersion7();
			var tracked = await trackingRewriter.RewriteHtmlIfEnabledAsync(
					resolvedHtml!,
					senderPrincipal.TenantId,
					senderDomainName,
					delivery.SendId,
					rcptId,
					one,
					req.TrackOpens,
					req.TrackClicks,
					resolvedStream?.Slug,
					smtpOpts.Value.ServerHostName,
					ct)
				.ConfigureAwait(false);

			// An empty rewrite result leaves the original HTML in place.
			if (!string.IsNullOrWhiteSpace(tracked))
				resolvedHtml = tracked;
		}
		else if (distinctActive.Length > 1)
		{
			if ((trackingRewriter is not null && !string.IsNullOrWhiteSpace(resolvedHtml)) || wantUnsubHeader)
			{
				// For each external recipient the message is written out and parsed again, so
				// every recipient gets an independent copy and the base message is never changed.
				trackingPersonalizer = async (baseMime, rcptAddr, token) =>
				{
					var bare = MailDeliveryPipeline.ExtractBareEmail(rcptAddr).ToLowerInvariant();
					var rcptId = delivery.RecipientIds.TryGetValue(bare, out var ic) ? ic : Guid.CreateVersion7();

					await using var cloneIn = new MemoryStream();
					await baseMime.WriteToAsync(cloneIn, token).ConfigureAwait(false);
					cloneIn.Position = 0;
					var copy = await MimeKit.MimeMessage.LoadAsync(cloneIn, token).ConfigureAwait(false);

					var changed = false;

					// The copy is checked as well, because the caller's headers are already in the
					// base message and must not be replaced.
					if (wantUnsubHeader && !copy.Headers.Contains("List-Unsubscribe"))
					{
						var headers = BuildUnsubscribeHeadersWithTopic(
							reputationShield,
							bare,
							senderHint,
							effectiveCategory,
							smtpOpts.Value.ServerHostName,
							delivery.SendId,
							req.TopicId);
						foreach (var kv in headers)
							copy.Headers.Replace(kv.Key, kv.Value);
						changed = true;
					}

					if (trackingRewriter is not null)
					{
						// Only inline HTML text parts are rewritten, so HTML attachments keep
						// their bytes.
						foreach (var part in copy.BodyParts.OfType<TextPart>().Where(p => p.IsHtml && !p.IsAttachment))
						{
							var orig = part.Text ?? string.Empty;
							if (string.IsNullOrWhiteSpace(orig))
								continue;

							var outHtml = await trackingRewriter.RewriteHtmlIfEnabledAsync(
									orig,
									senderPrincipal.TenantId,
									senderDomainName,
									delivery.SendId,
									rcptId,
									bare,
									req.TrackOpens,
									req.TrackClicks,
									resolvedStream?.Slug,
									smtpOpts.Value.ServerHostName,
									token)
								.ConfigureAwait(false);

							if (outHtml is not null && !string.Equals(outHtml, orig, StringComparison.Ordinal))
							{
								part.SetText(Encoding.UTF8, outHtml);
								changed = true;
							}
						}
					}

					// Returning null signals that nothing changed, so the base message is sent as
					// it is.
					if (!changed)
						return null;

					await using var outStream = new MemoryStream();
					// The copy is written with CRLF line endings, as SMTP transmission requires.
					await copy.WriteToAsync(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, outStream, token).ConfigureAwait(false);
					return outStream.ToArray();
				};

				// The flag is set because injection is planned for each recipient, before any
				// recipient has been personalized.
				if (wantUnsubHeader)
					injectedOneClickUnsub = true;
			}
		}

		// The quota planner assigns this variable, and it is read after compose returns to build
		// quota errors and the cached result.
		TransactionalQuotaReservationResult? reservation = null;

		var pipeline = services.GetService<MailDeliveryPipeline>();
		// VERP envelope senders are used only when the delivery pipeline is registered.
		var verpSenderFactory = pipeline is null
			? null
			: await insight.VerpSenderForAsync(delivery, pipeline, ct).ConfigureAwait(false);

		// Only User principals get a copy in their sent folder. The receipt flags are passed as
		// true or null, never as false.
		var result = await composeService.ComposeAndSendAsync(
			senderPrincipal,
			new ComposeMailRequestDto(
				fromAddress,
				composeTo,
				composeCc,
				activeBcc,
				resolvedSubject,
				resolvedHtml,
				resolvedText,
				null,
				attachments,
				req.UtcOffsetMinutes,
				req.Language,
				mergedHeaders,
				fromName,
				null,
				null,
				scheduledUtc,
				null,
				null,
				null,
				null,
				wantReadReceipt ? true : null,
				wantDeliveryReceipt ? true : null,
				null,
				req.ReplyTo),
			saveToSentFolder: senderPrincipal.Type == PrincipalType.User,
			externalQuotaPlanner: async (externalRecipients, token) =>
			{
				var snap = batchContext?.ReputationSnapshot ?? reputationShield.GetSnapshot();
				// The DKIM check runs only when there are external recipients and the shield
				// snapshot requires DKIM for API sends.
				if (externalRecipients.Count > 0 && snap.RequireDkimConfiguredForApiSend)
				{
					// The cache key is the sender domain name, or the principal's DomainId in "N"
					// format when the hint has no domain.
					var dkimCacheKey = string.IsNullOrEmpty(senderDomainName) ? (senderPrincipal.DomainId?.ToString("N") ?? string.Empty) : senderDomainName;
					bool dkimReady;
					string dkimDomainLabel;
					if (batchContext is not null && batchContext.DkimReadinessCache.TryGetValue(dkimCacheKey, out var dkimCached))
					{
						(dkimReady, dkimDomainLabel) = dkimCached;
					}
					else
					{
						MailDomain? dkimDomain;
						if (!string.IsNullOrEmpty(senderDomainName))
							dkimDomain = await mailStore.GetDomainByNameAsync(senderDomainName, token).ConfigureAwait(false);
						else if (senderPrincipal.DomainId is { } didFallback)
							dkimDomain = await mailStore.GetDomainByIdAsync(didFallback, token).ConfigureAwait(false);
						else
							dkimDomain = null;

						// Any one of the three private keys being present counts as ready, and a
						// domain that was not found counts as not ready.
						dkimReady = dkimDomain is not null && (
							!string.IsNullOrWhiteSpace(dkimDomain.DkimPrivateKeyPem) ||
							!string.IsNullOrWhiteSpace(dkimDomain.DkimRsaPrivateKeyPem) ||
							!string.IsNullOrWhiteSpace(dkimDomain.DkimEd25519PrivateKeyPem));
						dkimDomainLabel = dkimDomain?.Name ?? senderDomainName;
						if (batchContext is not null)
							batchContext.DkimReadinessCache[dkimCacheKey] = (dkimReady, dkimDomainLabel);
					}
					if (!dkimReady)
					{
						// The planner returns allowed, error code, message and batches. Compose
						// turns a false result into a failed result that carries this code.
						return (
							false,
							"DKIM_NOT_CONFIGURED",
							$"Reputation Shield verlangt einen aktiven DKIM-Schlüssel für Domain '{dkimDomainLabel}' vor dem externen API-Versand.",
							null);
					}
				}

				// Provider quota is reserved only for external recipients and is stored in the
				// outer reservation variable.
				reservation = await txPolicy.EvaluateAndReserveAsync(
						externalRecipients,
						categoryInput,
						senderPrincipal.Id,
						overflowModeOverride: overflowOverride,
						nowOverride: null,
						ct: token)
					.ConfigureAwait(false);

				if (!reservation.Allowed)
				{
					return (false, "PROVIDER_QUOTA_EXCEEDED", reservation.Rejection?.Message, null);
				}

				return (true, null, null, reservation.Batches);
			},
			ct: ct,
			externalPersonalizer: trackingPersonalizer,
			onBeforeEnqueue: (reg, token) =>
			{
				// Just before each queue item is enqueued, its stream and category are registered
				// and it is linked to the delivery record.
				espStreams?.RegisterQueueItemStream(
					reg.QueueItemId,
					resolvedStream?.Slug,
					effectiveCategory,
					senderPrincipal.TenantId);
				return insight.RegisterQueueItemAsync(delivery, reg, token);
			},
			envelopeSenderFor: verpSenderFactory);

		if (!result.Succeeded)
		{
			// The monthly reservation made above is refunded on any compose failure.
			if (espStreams is not null && distinctActive.Length > 0)
				espStreams.RefundMonthlyQuota(senderPrincipal.TenantId, sendKeyId, distinctActive.Length);
			// A missing DKIM key is reported as 422 and not the generic 400.
			if (string.Equals(result.ErrorCode, "DKIM_NOT_CONFIGURED", StringComparison.Ordinal))
			{
				return new SingleSendExecutionOutcome(
					Succeeded: false,
					HttpStatus: 422,
					ErrorCode: "DKIM_NOT_CONFIGURED",
					ErrorMessage: result.ErrorMessage,
					ErrorExtra: null,
					IdempotentReplay: false,
					SkippedAllSuppressed: false,
					Result: null,
					Reservation: null,
					Delivery: null,
					EffectiveCategory: effectiveCategory,
					StreamSlug: null,
					SuppressedRecipients: null);
			}

			if (string.Equals(result.ErrorCode, "PROVIDER_QUOTA_EXCEEDED", StringComparison.Ordinal))
			{
				var rej = reservation?.Rejection;
				// Detailed 429 errors need the planner's rejection. Without it the failure falls
				// through to the generic 400.
				if (rej is not null)
				{
					return new SingleSendExecutionOutcome(
						Succeeded: false,
						HttpStatus: 429,
						ErrorCode: "PROVIDER_QUOTA_EXCEEDED",
						ErrorMessage: rej.Message,
						ErrorExtra: new Dictionary<string, object?>
						{
							["category"] = rej.Category,
							["providerId"] = rej.ProviderId,
							["providerName"] = rej.ProviderName,
							["recipientDomain"] = rej.RecipientDomain,
							["window"] = rej.Window,
							["used"] = rej.Used,
							["effectiveLimit"] = rej.EffectiveLimit,
							["targetLimit"] = rej.TargetLimit,
							["warmingEnabled"] = rej.WarmingEnabled,
							["warmingDay"] = rej.WarmingDay,
							["warmingPercent"] = rej.WarmingPercent,
							["retryAfterSeconds"] = rej.RetryAfterSeconds
						},
						IdempotentReplay: false,
						SkippedAllSuppressed: false,
						Result: null,
						Reservation: null,
						Delivery: null,
						EffectiveCategory: effectiveCategory,
						StreamSlug: null,
						SuppressedRecipients: null,
						OneClickUnsubscribeInjected: false,
						RetryAfterSeconds: rej.RetryAfterSeconds,
						rej.Category,
						rej.ProviderId);
				}
			}

			// Failures are never cached, so a retry with the same key is attempted again.
			return new SingleSendExecutionOutcome(
				Succeeded: false,
				HttpStatus: 400,
				ErrorCode: result.ErrorCode,
				ErrorMessage: result.ErrorMessage,
				ErrorExtra: null,
				IdempotentReplay: false,
				SkippedAllSuppressed: false,
				Result: null,
				Reservation: null,
				Delivery: null,
				EffectiveCategory: effectiveCategory,
				StreamSlug: null,
				SuppressedRecipients: null);
		}

		// The successful result is cached before the delivery record is completed, so an immediate
		// retry already replays it.
		if (idemKey is not null)
		{
			if (IdempotencyCache.Count >= MaxIdempotencyEntries)
				SweepIdempotencyCache(now);

			IdempotencyCache[idemKey] = new CachedIdempotentResult(
				idemFingerprint!,
				result,
				reservation,
				now.AddHours(24),
				delivery,
				false,
				effectiveCategory,
				null);
		}

		// Completion records the suppressed addresses, the message id and per-recipient outcomes,
		// together with the app and topic suppression reasons.
		await insight.CompleteSendAsync(
				delivery,
				suppressedList.Select(s => s.Email),
				result.MessageIdHeader,
				ct,
				result.RecipientOutcomes,
				suppressedReasons: appSuppressedReasons)
			.ConfigureAwait(false);

		// The category from the reservation, when there is one, overrides the locally resolved
		// category in the result.
		return new SingleSendExecutionOutcome(
			Succeeded: true,
			HttpStatus: 200,
			ErrorCode: null,
			ErrorMessage: null,
			ErrorExtra: null,
			IdempotentReplay: false,
			SkippedAllSuppressed: false,
			Result: result,
			Reservation: reservation,
			Delivery: delivery,
			EffectiveCategory: reservation?.EffectiveCategory ?? effectiveCategory,
			StreamSlug: resolvedStream?.Slug,
			SuppressedRecipients: suppressedList,
			OneClickUnsubscribeInjected: injectedOneClickUnsub);
	}
}
