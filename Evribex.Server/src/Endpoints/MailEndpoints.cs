/*
 * Registers the version-1 HTTP routes for mailbox reading and sending, the delivery queue, compose
 * drafts and AI rewrites, folders and messages, the caller's own sender addresses, and recipient
 * contacts. The /mailbox/{localPart} routes check an app caller through ApiRouteSecurity and
 * ApiCallerContext, then look the mailbox up by its normalized local part. The /mail and
 * /myaddresses routes instead read the type and principal that PrincipalAuthContext captured for
 * the request, reject unsupported types with 403, and reload the acting or owning principal from
 * IMailStore before passing it to a compose, draft, folder or contact service. Some routes also
 * carry a PermissionAuthorize attribute, which applies in addition to the checks in the handler
 * body. SplitToList turns the semicolon-separated recipient string used by the mailbox send route
 * into a list.
 */
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Security.Apps;
using Evribex.Security.Auth;
using Evribex.Server.Services;
using Evribex.Server.Services.Crypto;
using Evribex.Storage.Accounting;
using Evribex.Storage.Arbor;
using Evribex.Storage.Contacts;
using Evribex.Storage.Delivery;
using Evribex.Storage.Logs;
using Evribex.Storage.Notifications;
using Evribex.Storage.Onboarding;
using Evribex.Storage.SmtpRelay;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;

namespace Evribex.Server.Endpoints;

public static class MailEndpoints
{
	/// <summary>
	/// Extension method that maps every route below and returns the same builder, so the call can
	/// be chained during startup.
	/// </summary>
	public static IEndpointRouteBuilder MapApiV1MailRoutes(this IEndpointRouteBuilder api)
	{
		// Every route below is relative to this group, so each path gains a "v1" segment after
		// whatever prefix the builder passed in already has.
		var v1Mail = api.MapGroup("v1");

		// Lists the delivered inbox of one mailbox, which is named by its local part in the path,
		// for an authenticated app caller.
		v1Mail.MapGet("/mailbox/{localPart}/messages", async Task<IResult> (
			HttpContext httpContext,
			[FromServices] IMailStore mailStore,
			[FromServices] ApiCallerContext callerCtx,
			string localPart,
			CancellationToken ct) =>
		{
			// On failure the error result comes back through err, and the handler returns it
			// unchanged. The null-forgiving operator relies on err being set whenever the method
			// returns false.
			if (!ApiRouteSecurity.TryResolveAppCaller(httpContext, callerCtx, out _, out var err))
			{
				return err!;
			}

			// The path segment goes through DomainEmailRules.NormalizeAddressLocal before the
			// lookup. The send route and SplitToList use the same normalizer, so every name
			// reaches the store in one form.
			var principal = await mailStore.GetPrincipalByNameAsync(DomainEmailRules.NormalizeAddressLocal(localPart), ct).ConfigureAwait(false);

			if (principal is null)
			{
				return ApiErrors.NotFound("NOT_FOUND", "Mailbox principal was not found.", httpContext);
			}

			// The scope check runs on the same callerCtx that was handed to TryResolveAppCaller,
			// so it must stay after that call. A caller outside the principal's scope gets 403 and
			// not 404.
			if (!callerCtx.CanAccessPrincipal(principal))
			{
				return ApiErrors.Forbidden("FORBIDDEN_MAILBOX_SCOPE", "Admin key required for this principal.", httpContext);
			}

			var rows = await mailStore.GetDeliveredInboxAsync(principal.Id, ct).ConfigureAwait(false);

			// Each inbox row is projected to four fields. SizeBytes is renamed to size and
			// StoragePath to path, so clients depend on these names and not on the storage row.
			return Results.Ok(new
			{
				items = rows.Select(
					r => new
					{
						uid = r.Uid,
						size = r.SizeBytes,
						flags = r.Flags,
						path = r.StoragePath
					})
			});
		});

		// Sends mail as the mailbox named in the path. Auth and scope checks are the same as on
		// the inbox route above.
		v1Mail.MapPost("/mailbox/{sender}/send", async Task<IResult> (
			HttpContext httpContext,
			[FromServices] IMailStore mailStore,
			[FromServices] ApiCallerContext callerCtx,
			[FromServices] LocalMailDeliveryAndComposeService composeService,
			string sender,
			[FromBody] MailboxSendRequest req,
			CancellationToken ct) =>
		{
			if (!ApiRouteSecurity.TryResolveAppCaller(httpContext, callerCtx, out _, out var err))
			{
				return err!;
			}

			var principal = await mailStore.GetPrincipalByNameAsync(DomainEmailRules.NormalizeAddressLocal(sender), ct).ConfigureAwait(false);

			if (principal is null)
			{
				return ApiErrors.NotFound("NOT_FOUND", "Sender principal was not found.", httpContext);
			}

			if (!callerCtx.CanAccessPrincipal(principal))
			{
				return ApiErrors.Forbidden("FORBIDDEN_MAILBOX_SCOPE", "Admin key required for this principal.", httpContext);
			}

			var mailToParsed = SplitToList(req.To);
			// A single empty list is passed for both Cc and Bcc, so this route never sends to copy
			// recipients.
			var emptyRecipients = new List<string>(0);

			// A blank or missing From falls back to the path segment as it arrived, not to its
			// normalized form.
			var mailFromResolved = !string.IsNullOrWhiteSpace(req.From)
				? req.From!
				: sender;

			// principalRecipientsOnly is false, so the compose service is not limited to the
			// principal's own recipients. Attachments, headers, language and request id are all
			// left unset on this route.
			var compose = await composeService.ComposeAndSendAsync(
				principal,
				new ComposeMailRequestDto(
					mailFromResolved,
					mailToParsed,
					emptyRecipients,
					emptyRecipients,
					req.Subject,
					req.HtmlBody,
					req.TextBody,
					RequestId: null,
					Attachments: null,
					null,
					Language: null,
					Headers: null,
					FromName: null,
					null,
					null,
					null),
				principalRecipientsOnly: false,
				cancellationToken: ct).ConfigureAwait(false);

			// Any compose failure becomes a 400. If the service gives no error code or message,
			// the generic SEND_FAILED code and text are used.
			if (!compose.Succeeded)
			{
				return ApiErrors.Bad(compose.ErrorCode ?? "SEND_FAILED", compose.ErrorMessage ?? "Send failed.");
			}

			// enqueued is a fixed true whenever compose succeeded. The message id header and the
			// per-recipient outcomes are passed through from the compose result.
			return Results.Ok(new
			{
				enqueued = true,
				innerMessageId = compose.MessageIdHeader,
				recipientOutcomes = compose.RecipientOutcomes
			});
		});

		// Reads the outbound queue. Access is controlled only by the QueueRead permission
		// attribute, and the body makes no caller-type check.
		v1Mail.MapGet("/queue", [PermissionAuthorize(ServerPermissions.QueueRead)] async Task<IResult> (
			[FromServices] IMailStore mailStore,
			int? take,
			int? skip,
			CancellationToken ct) =>
		{
			// A missing skip defaults to 0 and a missing take to 100. Values that are given reach
			// the store exactly as sent.
			var rows = await mailStore.GetQueueAsync(skip ?? 0, take ?? 100, ct).ConfigureAwait(false);

			return Results.Ok(new
			{
				items = rows.Select(
					r => new
					{
						id = r.Id,
						kind = r.Kind,
						envelopeFrom = r.EnvelopeFrom,
						recipient = r.EnvelopeTo,
						queuedAt = r.QueuedAtUtc,
						nextAttemptAt = r.NextAttemptAt,
						state = r.State,
						attempt = r.Attempt,
						error = r.LastError
					})
			});
		});

		// Composes and sends for a mailbox session, a domain cookie or a domain API key, taking
		// the full ComposeMailRequestDto from the body.
		v1Mail.MapPost(
			"/mail/send",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] LocalMailDeliveryAndComposeService composeService,
				[FromBody] ComposeMailRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				// The pattern only admits Domain, User and ApiKey. Any other type, or no captured
				// type at all, fails the match and returns 403.
				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for mailbox composition.",
						httpContext);
				}

				// The null-forgiving operator assumes that a captured type always comes with a
				// captured principal.
				var sender = principalCtx.GetCapturedPrincipal()!;
				// An API key acts for its owner when OwnerPrincipalId is set and otherwise for
				// itself. For example, a key whose owner is principal P sends as P, while Domain
				// and User principals always send as themselves.
				var senderOwnerId = captured switch
				{
					PrincipalType.Domain => sender.Id,
					PrincipalType.ApiKey => sender.OwnerPrincipalId ?? sender.Id,
					_ => sender.Id
				};
				// The principal is reloaded from the store by id, so compose works on the stored
				// row. A missing row is reported as 403, not 404.
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(senderOwnerId, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account not found.", httpContext);
				}

				// The domain flag comes from GetCapturedType, which is a separate call from
				// GetCapturedMailboxPrincipal, and it is true only for Domain callers.
				var result = await composeService.ComposeAndSendAsync(
					onePrincipal,
					body!,
					principalCtx.GetCapturedType() == PrincipalType.Domain,
					cancellationToken: ct).ConfigureAwait(false);

				if (!result.Succeeded)
				{
					return ApiErrors.Bad(result.ErrorCode ?? "SEND_FAILED", result.ErrorMessage ?? "Send failed.");
				}

				// On success the whole compose result DTO is returned as the response body.
				return Results.Ok(result);
			});

		// Saves a compose draft. It uses the same caller types and owner resolution as /mail/send,
		// but goes to the draft service instead of sending.
		v1Mail.MapPost(
			"/mail/drafts",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				[FromBody] ComposeMailRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for mailbox composition.",
						httpContext);
				}

				var sender = principalCtx.GetCapturedPrincipal()!;
				var senderOwnerId = captured switch
				{
					PrincipalType.Domain => sender.Id,
					PrincipalType.ApiKey => sender.OwnerPrincipalId ?? sender.Id,
					_ => sender.Id
				};
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(senderOwnerId, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account not found.", httpContext);
				}

				// The domain flag is derived the same way as on the send route, so a draft and the
				// send that follows see the same flag.
				var result = await draftService.SaveDraftAsync(
					onePrincipal,
					body!,
					principalCtx.GetCapturedType() == PrincipalType.Domain,
					cancellationToken: ct).ConfigureAwait(false);

				if (!result.Succeeded)
				{
					// Failures map to 400. The fallback code is DRAFT_FAILED, not SEND_FAILED.
					return ApiErrors.Bad(result.ErrorCode ?? "DRAFT_FAILED", result.ErrorMessage ?? "Draft save failed.");
				}

				return Results.Ok(result);
			});

		// Runs AI enhancement on a stored draft. The guid constraint means a non-guid id never
		// reaches this handler.
		v1Mail.MapPost(
			"/mail/drafts/{draftId:guid}/ai-enhance",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				[FromServices] MailComposeAiEnhanceService aiEnhance,
				Guid draftId,
				[FromBody] AiEnhanceDraftRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for mailbox composition.",
						httpContext);
				}

				var sender = principalCtx.GetCapturedPrincipal()!;
				var senderOwnerId = captured switch
				{
					PrincipalType.Domain => sender.Id,
					PrincipalType.ApiKey => sender.OwnerPrincipalId ?? sender.Id,
					_ => sender.Id
				};
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(senderOwnerId, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account not found.", httpContext);
				}

				// A missing body is replaced by a default DTO so that the service always gets
				// options. isPrincipalJwt tells the service whether the request was token-backed.
				var draftResult = await aiEnhance.EnhanceAsync(
					onePrincipal,
					draftId,
					body ?? new AiEnhanceDraftRequestDto(),
					forDomainPrincipal: principalCtx.GetCapturedType() == PrincipalType.Domain,
					isPrincipalJwt: principalCtx.IsTokenBackedRequest(),
					ct).ConfigureAwait(false);

				// A null result from the service is reported as a missing draft (404). Every
				// non-null result is returned as it is.
				return draftResult is null
					? ApiErrors.NotFound("NOT_FOUND", "Draft not found.", httpContext)
					: Results.Ok(draftResult);
			});

		// Humanize works like ai-enhance: same checks and owner resolution, but it calls
		// HumanizeAsync with its own request DTO.
		v1Mail.MapPost(
			"/mail/drafts/{draftId:guid}/humanize",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				[FromServices] MailComposeAiEnhanceService aiEnhance,
				Guid draftId,
				[FromBody] HumanizeDraftRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for mailbox composition.",
						httpContext);
				}

				var sender = principalCtx.GetCapturedPrincipal()!;
				var senderOwnerId = captured switch
				{
					PrincipalType.Domain => sender.Id,
					PrincipalType.ApiKey => sender.OwnerPrincipalId ?? sender.Id,
					_ => sender.Id
				};
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(senderOwnerId, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account not found.", httpContext);
				}

				var draftResult = await aiEnhance.HumanizeAsync(
					onePrincipal,
					draftId,
					body ?? new HumanizeDraftRequestDto(),
					forDomainPrincipal: principalCtx.GetCapturedType() == PrincipalType.Domain,
					isPrincipalJwt: principalCtx.IsTokenBackedRequest(),
					ct).ConfigureAwait(false);

				// As with ai-enhance, a null result from the service is treated as an unknown
				// draft.
				return draftResult is null
					? ApiErrors.NotFound("NOT_FOUND", "Draft not found.", httpContext)
					: Results.Ok(draftResult);
			});

		// Sends a stored draft. This path uses "draft" in the singular, unlike the other draft
		// routes, so clients must call it exactly as written.
		v1Mail.MapPost(
			"/mail/draft/{draftId:guid}/send",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] LocalMailDeliveryAndComposeService composeService,
				Guid draftId,
				[FromBody] SendMailDraftRequestDto? body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for mailbox composition.",
						httpContext);
				}

				var sender = principalCtx.GetCapturedPrincipal()!;
				var senderOwnerId = captured switch
				{
					PrincipalType.Domain => sender.Id,
					PrincipalType.ApiKey => sender.OwnerPrincipalId ?? sender.Id,
					_ => sender.Id
				};
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(senderOwnerId, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account not found.", httpContext);
				}

				// The optional body goes through as it is, null included, and the service decides
				// what to do when it is absent.
				var result = await composeService.SendFromMailComposeDraftAsync(
					onePrincipal,
					draftId,
					principalCtx.GetCapturedType() == PrincipalType.Domain,
					body,
					ct).ConfigureAwait(false);

				if (!result.Succeeded)
				{
					return ApiErrors.Bad(result.ErrorCode ?? "SEND_FAILED", result.ErrorMessage ?? "Send failed.");
				}

				return Results.Ok(result);
			});

		// Lists drafts. Unlike compose, API keys are excluded here, and the MailComposeDrafts
		// permission attribute also applies.
		v1Mail.MapGet(
			"/mail/drafts",
			[PermissionAuthorize(ServerPermissions.MailComposeDrafts)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for draft operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				// Only the captured principal's own id is used here, because API keys, the one
				// type that maps to an owner, are rejected above.
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				var drafts = await draftService.ListAsync(onePrincipal, ct).ConfigureAwait(false);

				return Results.Ok(drafts);
			});

		// Fetches one draft. This route has no permission attribute, so only the caller-type check
		// limits it.
		v1Mail.MapGet(
			"/mail/drafts/{draftId:guid}",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				Guid draftId,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for draft operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				// The draft service is given the principal along with the id. A null result,
				// whether the draft is unknown or not found for this principal, gives 404.
				var draft = await draftService.GetAsync(onePrincipal, draftId, ct).ConfigureAwait(false);

				return draft is null
					? ApiErrors.NotFound("NOT_FOUND", "Draft not found.", httpContext)
					: Results.Ok(draft);
			});

		// Deletes one draft. A successful delete gives 204 with no body, and false from the
		// service gives 404.
		v1Mail.MapDelete(
			"/mail/drafts/{draftId:guid}",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeDraftService draftService,
				Guid draftId,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for draft operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				var deleted = await draftService.DeleteAsync(onePrincipal, draftId, ct).ConfigureAwait(false);

				return deleted ? Results.NoContent() : ApiErrors.NotFound("NOT_FOUND", "Draft not found.", httpContext);
			});

		// Lists the folders of the calling mailbox or domain principal, guarded by the
		// MailComposeFolders permission.
		v1Mail.MapGet(
			"/mail/folders",
			[PermissionAuthorize(ServerPermissions.MailComposeFolders)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for folder operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				var folders = await mailStore.GetFoldersAsync(onePrincipal.Id, ct).ConfigureAwait(false);

				return Results.Ok(folders);
			});

		// Creates a user folder. This route has no permission attribute, unlike the folder
		// listing.
		v1Mail.MapPost(
			"/mail/folders",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromBody] ComposeCreateFolderRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for folder operations.",
						httpContext);
				}

				// The name check runs before the principal lookup, so a blank name gives 400 even
				// when the sender account is missing. The null-conditional also covers a null
				// body.
				if (string.IsNullOrWhiteSpace(body?.Name))
				{
					return ApiErrors.Bad("INVALID_REQUEST", "Folder name needed.");
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);
				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				// The response is a fixed ok flag once the store call completes. No folder data is
				// returned.
				await mailStore.EnsureUserFolderAsync(onePrincipal.Id, body!.Name, ct).ConfigureAwait(false);

				return Results.Ok(new { ok = true });
			});

		// Pages messages of one named folder. Defaults are skip 0, take 50 and no bodies unless
		// includeBody is true.
		v1Mail.MapGet(
			"/mail/folders/{folderName}/messages",
			[PermissionAuthorize(ServerPermissions.MailComposeFolders)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] MailComposeFolderMessageReadService folderMessages,
				string folderName,
				int? take,
				int? skip,
				bool? includeBody,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for folder operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				var list = await folderMessages.LoadAsync(
					onePrincipal,
					folderName,
					skip ?? 0,
					take ?? 50,
					includeBody ?? false,
					ct).ConfigureAwait(false);

				return Results.Ok(list);
			});

		// Sets the read flag of one message. The uid comes from the path and the folder id from
		// the body.
		v1Mail.MapPatch(
			"/mail/messages/{uid:int}/read-state",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				int uid,
				[FromBody] MessageReadPatchRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for folder operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				// The body check comes after the principal lookup, so a missing account returns
				// 403 before a missing body can return 400.
				if (body is null)
				{
					return ApiErrors.Bad("INVALID_BODY", "Request body needed.");
				}

				// The folder must exist and belong to the caller through SourcePrincipalId. A
				// folder owned by someone else gives the same 404 as an unknown id.
				var folderRow = await mailStore.GetUserMailFolderByIdAsync(body.FolderId, ct).ConfigureAwait(false);

				if (folderRow is null || folderRow.SourcePrincipalId != onePrincipal.Id)
				{
					return ApiErrors.NotFound("NOT_FOUND", "Folder not found.");
				}

				// The store call is keyed only by folder id and uid. The ownership check above is
				// what limits it to the caller's own folders.
				var ok = await mailStore.SetMessageReadStateAsync(body.FolderId, uid, body.Read, ct).ConfigureAwait(false);

				return ok ? Results.Ok(new { ok = true }) : ApiErrors.NotFound("NOT_FOUND", "Message not found.");
			});

		// Moves a message between folders, guarded by the MailComposeFolders permission. The move
		// is scoped by the principal id that goes to the store.
		v1Mail.MapPost(
			"/mail/messages/move",
			[PermissionAuthorize(ServerPermissions.MailComposeFolders)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromBody] MessageFolderMoveRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie or domain cookie required for folder operations.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var onePrincipal = await mailStore.GetPrincipalByIdAsync(principal.Id, ct).ConfigureAwait(false);

				if (onePrincipal is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				if (body is null)
				{
					return ApiErrors.Bad("INVALID_BODY", "Request body needed.");
				}

				var moved = await mailStore.TryMoveMessageAsync(
					onePrincipal.Id,
					body.FromFolder,
					body.Uid,
					body.ToFolder,
					ct).ConfigureAwait(false);

				// False from the store is reported as 404 "not found in source folder", and
				// success gives 204.
				return moved ? Results.NoContent() : ApiErrors.NotFound("NOT_FOUND", "Message not found in source folder.");
			});

		// Lists the sender addresses of the caller, or of the API key's owner.
		v1Mail.MapGet(
			"/myaddresses",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for compose.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				// Only the ApiKey case reloads from the store, using the owner id or the key's own
				// id. Domain and User callers use the captured principal directly, so owner can be
				// null only for API keys.
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				var rows = await mailStore.ListMyAddressesAsync(owner.Id, ct).ConfigureAwait(false);

				return Results.Ok(new { addresses = rows });
			});

		// Returns one listed sender address for the resolved owner, with the same owner rules as
		// the listing route.
		v1Mail.MapGet(
			"/myaddresses/{mailAddress}",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				string mailAddress,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox session cookie, domain cookie, or domain API key required for compose.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Mailbox sender account not found.", httpContext);
				}

				// The path value is normalized the same way as on import and delete, so lookups
				// match the stored form.
				var normalized = DomainEmailRules.NormalizeAddressLocal(mailAddress);
				var one = await mailStore.GetOneMyAddressAsync(owner.Id, normalized, ct).ConfigureAwait(false);

				return one is null
					? ApiErrors.NotFound("NOT_FOUND", "Address not listed for this principal.")
					: Results.Ok(one);
			});

		// Adds a sender address for a Domain or User caller. API keys cannot import addresses.
		v1Mail.MapPost(
			"/myaddresses/import",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromBody] ListPrincipalAddressesRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox principal cookie needed — same accounts as /mailbox/{local-part} send/read APIs.",
						httpContext);
				}

				// A null body and a blank address both give 400 before any store access.
				if (body is null || string.IsNullOrWhiteSpace(body.AddressEmail))
				{
					return ApiErrors.Bad("INVALID_REQUEST", "Email needed.");
				}

				var prin = principalCtx.GetCapturedPrincipal()!;
				var pp = await mailStore.GetPrincipalByIdAsync(prin.Id, ct).ConfigureAwait(false);

				if (pp is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account missing.", httpContext);
				}

				// A missing display name or signature is stored as an empty string, never null.
				var saved = await mailStore.ImportCompositeAddressAsync(
					pp.Id,
					DomainEmailRules.NormalizeAddressLocal(body.AddressEmail),
					body.DisplayName ?? string.Empty,
					body.JoinedSignature ?? string.Empty,
					ct).ConfigureAwait(false);

				return Results.Ok(saved);
			});

		// Removes a sender address that is named in the request body rather than in the path.
		v1Mail.MapDelete(
			"/myaddresses",
			async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromBody] RemovePrincipalAddressRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Mailbox principal cookie needed.",
						httpContext);
				}

				if (body is null || string.IsNullOrWhiteSpace(body.AddressEmail))
				{
					return ApiErrors.Bad("INVALID_REQUEST", "Email needed.");
				}

				var prin = principalCtx.GetCapturedPrincipal()!;
				var pp = await mailStore.GetPrincipalByIdAsync(prin.Id, ct).ConfigureAwait(false);

				if (pp is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_MAIL_SEND", "Sender account missing.", httpContext);
				}

				var deleted = await mailStore.DeletePrincipalAddressAsync(
					pp.Id,
					DomainEmailRules.NormalizeAddressLocal(body.AddressEmail),
					ct).ConfigureAwait(false);

				// The 404 body is built inline as a code/message object here rather than through
				// ApiErrors.
				return deleted ? Results.NoContent() : Results.NotFound(new { code = "NOT_FOUND", message = "Could not remove that address." });
			});

		// Imports recipient contacts into the owner's address book. It needs
		// ContactsProfileMutate, and API keys act for their owner.
		v1Mail.MapPost(
			"/mail/users/import",
			[PermissionAuthorize(ServerPermissions.ContactsProfileMutate)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				[FromBody] AddressBookImportRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				// A missing owner is reported with FORBIDDEN_API_KEY. Only the ApiKey branch can
				// produce a null owner.
				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				// A missing body imports an empty contact list with no default tags. The
				// compliance audit context is built from the request's auth context for the
				// contact service.
				var result = await recipientQuery.ImportAsync(
					owner.Id,
					body?.Contacts ?? Array.Empty<AddressBookContactRequestDto>(),
					body?.DefaultTags,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				return Results.Ok(result);
			});

		// Pages the owner's recipient contacts, with skip 0 and take 100 when these are not given.
		v1Mail.MapGet(
			"/mail/users",
			[PermissionAuthorize(ServerPermissions.ContactsRecipientsRead)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				int? take,
				int? skip,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				var list = await recipientQuery.ListAsync(
					owner.Id,
					skip ?? 0,
					take ?? 100,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				return Results.Ok(list);
			});

		// Exports every contact of the owner, as CSV or JSON depending on the format query value.
		v1Mail.MapGet(
			"/mail/users/export",
			[PermissionAuthorize(ServerPermissions.ContactsRecipientsRead)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				[FromQuery] string? format,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				// Only "csv", trimmed and in any case, selects CSV. For example " CSV " gives CSV,
				// while "xml" or no value falls back to JSON.
				var asCsv = format is not null && string.Equals(format.Trim(), "csv", StringComparison.OrdinalIgnoreCase);

				if (asCsv)
				{
					var csv = await recipientQuery.ExportCsvAsync(
						owner.Id,
						ComplianceAudit.CreateAccountContext(principalCtx),
						ct).ConfigureAwait(false);

					// The CSV text is returned as the response body with a UTF-8 text/csv content
					// type.
					return Results.Content(csv, "text/csv; charset=utf-8");
				}

				var rows = await recipientQuery.ExportJsonAsync(
					owner.Id,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				// JSON export wraps the rows in a contacts property instead of returning a bare
				// array.
				return Results.Ok(new { contacts = rows });
			});

		// Fetches one contact by id, limited to the resolved owner.
		v1Mail.MapGet(
			"/mail/users/{id:guid}",
			[PermissionAuthorize(ServerPermissions.ContactsRecipientsRead)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				Guid id,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				var one = await recipientQuery.GetAsync(
					owner.Id,
					id,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				return one is null
					? ApiErrors.NotFound("NOT_FOUND", "Address not found for this principal.")
					: Results.Ok(one);
			});

		// Updates one contact. It needs ContactsProfileMutate, and a null body is rejected only
		// after the owner has been resolved.
		v1Mail.MapPatch(
			"/mail/users/{id:guid}",
			[PermissionAuthorize(ServerPermissions.ContactsProfileMutate)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				Guid id,
				[FromBody] UpdatePrincipalRecipientAddressRequestDto body,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				if (body is null)
				{
					return ApiErrors.Bad("INVALID_BODY", "Request body needed.");
				}

				var updated = await recipientQuery.UpdateAsync(
					owner.Id,
					id,
					body,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				// A null result from the update is reported as 404, whether the id is unknown or
				// belongs to another owner.
				return updated is null
					? ApiErrors.NotFound("NOT_FOUND", "Address not found for this principal.")
					: Results.Ok(updated);
			});

		// Deletes one contact. It needs ContactsRecipientsDelete and gives 204, or 404 when the
		// service returns false.
		v1Mail.MapDelete(
			"/mail/users/{id:guid}",
			[PermissionAuthorize(ServerPermissions.ContactsRecipientsDelete)] async Task<IResult> (
				HttpContext httpContext,
				[FromServices] PrincipalAuthContext principalCtx,
				[FromServices] IMailStore mailStore,
				[FromServices] ComposeRecipientContactsQueryService recipientQuery,
				Guid id,
				CancellationToken ct) =>
			{
				var captured = principalCtx.GetCapturedMailboxPrincipal();

				if (captured is not (PrincipalType.Domain or PrincipalType.User or PrincipalType.ApiKey))
				{
					return ApiErrors.Forbidden(
						"FORBIDDEN_MAIL_SEND",
						"Compose contact routes denote explicit authenticated mailbox or issued API key scope.",
						httpContext);
				}

				var principal = principalCtx.GetCapturedPrincipal()!;
				var owner = captured switch
				{
					PrincipalType.Domain => principal,
					PrincipalType.ApiKey => await mailStore.GetPrincipalByIdAsync(principal.OwnerPrincipalId ?? principal.Id, ct).ConfigureAwait(false),
					_ => principal
				};

				if (owner is null)
				{
					return ApiErrors.Forbidden("FORBIDDEN_API_KEY", "Owner account for API key not found.", httpContext);
				}

				var ok = await recipientQuery.DeleteAsync(
					owner.Id,
					id,
					ComplianceAudit.CreateAccountContext(principalCtx),
					ct).ConfigureAwait(false);

				return ok ? Results.NoContent() : ApiErrors.NotFound("NOT_FOUND", "Address not found for this principal.");
			});

		// The original builder is returned, not the "v1" group, so later mappings by the caller do
		// not inherit the prefix.
		return api;
	}

	/// <summary>
	/// Used only by the mailbox send route to parse its combined To string.
	/// </summary>
	static IReadOnlyList<string> SplitToList(string toCombined)
	{
		// Null, empty or whitespace input gives an empty array, so ComposeAndSendAsync gets no To
		// recipients instead of an exception.
		if (string.IsNullOrWhiteSpace(toCombined))
		{
			return Array.Empty<string>();
		}

		var parts = toCombined.Split(
			";",
			StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

		// Sized to the part count, because every part is kept after it is normalized.
		var buff = new List<string>(parts.Length);

		foreach (var x in parts)
		{
			buff.Add(DomainEmailRules.NormalizeAddressLocal(x));
		}

		return buff;
	}
}
