/*
 * Serves every ActiveSync command request: it authenticates the caller, maps the Cmd query value
 * to a verb, rejects a parsed but unsupported protocol version, records device activity, and then
 * dispatches on the verb. Options and Provision answer directly. FolderSync, Sync, Search and the
 * four submission verbs read a size-capped body and hand it to local handlers, which return WBXML
 * bytes, or null plus an EAS status. The steps run in that order, so a rejected request never
 * reaches the device registry. The device record the registry returns is passed on to Sync and
 * Search.
 */
using System.Globalization;
using System.Diagnostics;
using System.Buffers.Binary;
using System.Buffers;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.IO;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Composition;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Security.Outbound;
using Evribex.Server.Services;


namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
	public static async Task<IResult> HandleCommandAsync(HttpContext http, IMailStore store,
		WebAuthnAndStepUpService auth, CancellationToken ct, ILogger logger, IMailEventBus? eventBus = null,
		IBlobStore? blobStore = null, OutboundGuard? outboundGuard = null,
		MailDeliveryPipeline? deliveryPipeline = null, LocalMailDeliveryAndComposeService? composeService = null,
		ISearchEngine? searchEngine = null, IExceptionRecorder? exceptionRecorder = null)
	{
		// Started on entry; its only reader is the log call in the default branch.
		var uptime = Stopwatch.StartNew();

		// Both spellings of the query key are tried, capitalised first. With neither present the
		// command is the empty string, which then goes through TryParseCommand like any other
		// value.
		string command = http.Request.Query["Cmd"].FirstOrDefault() ??
		                 http.Request.Query["cmd"].FirstOrDefault() ?? string.Empty;

		(var principal, _) = await auth.TryAuthenticateAsync(http, ct);
		// Authentication runs before the command is parsed, so an unauthenticated request gets a
		// 401 with a Basic challenge naming Realm even when its command is unknown.
		if (principal is null)
		{
			http.Response.Headers.WWWAuthenticate = $"Basic realm=\"{Realm}\"";
			return Results.StatusCode(StatusCodes.Status401Unauthorized);
		}

		// ActiveSync clients (Outlook 2013+, iOS Mail, Android Exchange) tolerate
		// the success path returning the same HTTP status as any other failure,
		// but a 400/rate-limit response must still come back as plain HTTP --
		// they cannot parse such failures as WBXML. Each failure path logs at
		// a level that distinguishes mis-implementations from benign client behaviour.
		if (!EasProtocol.TryParseCommand(command, out var verb))
		{
			logger.LogWarning("ActiveSync: unknown command {Cmd} from {User}", command, principal.Username);
			http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{(int)EasStatus.ServerError}");
			// An unknown command ends with 400 and the ServerError code in the error header,
			// before anything is recorded for the device.
			return Results.StatusCode(StatusCodes.Status400BadRequest);
		}

		// EAS protocol version negotiated via MS-ASHTTP §2.2.1.2. Most clients
		// send 14.1 or 16.x; legacy Outlook 2007 / 2010 fall back to 12.x. Reject
		// explicitly unsupported versions before any work is done.
		string? easVersionHeader =
			http.Request.Headers[EasProtocol.HeaderProtocolVersion]
				.FirstOrDefault();
		// Only a header that parses and is then unsupported is rejected. A missing or unparseable
		// header lets the request through, and easVersion then holds whatever TryParseVersion
		// wrote, which later flows into Provision and Sync.
		if (EasProtocol.TryParseVersion(easVersionHeader,
			    out int easVersion) &&
		    !EasProtocol.IsVersionSupported(easVersion))
		{
			logger.LogWarning(
				"ActiveSync: unsupported protocol version {Version} from {User} (Cmd={Cmd})",
				easVersionHeader, principal.Username, command);
			http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{(int)EasStatus.ServerError}");
			// The rejection still lists the supported versions in the server-version header, in
			// the same comma-joined invariant form that Options sends.
			http.Response.Headers.Append(EasProtocol.HeaderServerVersion,
				string.Join(',',
					EasProtocol.SupportedVersions.Select(static v => v.ToString("0.0",
						CultureInfo.InvariantCulture))));
			http.Response.Headers.Append("X-MS-ServerVersion", "16.1.3572.7");
			return Results.StatusCode(StatusCodes.Status400BadRequest);
		}

		// The store interfaces take the tenant key as a lower-case string.
		string tenant = principal.TenantId.ToString("D").ToLowerInvariant();
		// DeviceId falls back to the empty string, so requests without it reach the registry and
		// the handlers with an empty id; DeviceType stays null when absent.
		string deviceId = http.Request.Query["DeviceId"].FirstOrDefault() ??
		                  http.Request.Query["deviceId"].FirstOrDefault() ?? string.Empty;
		string? deviceType = http.Request.Query["DeviceType"].FirstOrDefault() ??
		                     http.Request.Query["deviceType"].FirstOrDefault();

		// Track per-device activity and negotiate policy. The tracker feeds the
		// Security Watch portal so it can show "device X last connected 2h ago",
		// and the policy service is consulted by FolderSync (which actually
		// transmits the negotiated policy) and by Sync (which enforces
		// AllowAttachmentDownload before returning attachment bytes).
		EasDeviceRegistry deviceRegistry =
			http.RequestServices.GetRequiredService<EasDeviceRegistry>();
		// Activity is recorded for every request that passes authentication, command parsing and
		// the version check, Options included. The correlation id is read from HttpContext.Items
		// and is null when nothing, or a non-string, is stored under that key.
		var device = await deviceRegistry.RecordActivityAsync(new EasDeviceActivity
		(
			TenantId: principal.TenantId,
			Username: principal.Username,
			DeviceId: deviceId,
			DeviceType: deviceType,
			Command: command,
			RemoteAddress: http.Connection.RemoteIpAddress?.ToString(),
			CorrelationId: http.Items[Evribex.Server.Middleware.CorrelationIdMiddleware.HttpItemsKey] as string), ct);

		switch (verb)
		{
			case EasVerb.Options:
				// InvariantCulture keeps the decimal separator a period, so a version's separator
				// never clashes with the commas that join the list.
				http.Response.Headers.Append(EasProtocol.HeaderProtocolVersion,
					string.Join(',', EasProtocol.SupportedVersions.Select(static v => v.ToString("0.0",
						CultureInfo.InvariantCulture))));
				http.Response.Headers.Append(EasProtocol.HeaderProtocolSupported,
					string.Join(',', EasProtocol.SupportedCommands));
				http.Response.Headers.Append(EasProtocol.HeaderServerVersion,
					string.Join(',',
						EasProtocol.SupportedVersions.Select(static v => v.ToString("0.0",
							CultureInfo.InvariantCulture))));
				// This fixed X-MS-ServerVersion value is also sent on the version rejection, on
				// Provision and on submissions.
				http.Response.Headers.Append("X-MS-ServerVersion",
					"16.1.3572.7");
				logger.LogInformation("ActiveSync OPTIONS negotiated for {User} (device {Device})",
					principal.Username, deviceId);
				return Results.Ok();

			case EasVerb.Provision:
				// The body read is capped at MaxCommandRequestBodyBytes, as for every verb here
				// that reads a body. The parse outcome flag is discarded, so whatever TryParse
				// returns for an unparseable body is handed on as is.
				byte[] provisionBody = await SafeReadAllBytesAsync(http.Request.Body, EasProtocol.MaxCommandRequestBodyBytes, ct);
				var provisionDoc = WbxmlReader.TryParse(provisionBody, out _);

				// The response is built from the request document and the negotiated version
				// alone; this path makes no store call.
				byte[] provisionResp = EasProvisioningService.SynthesizeProvisionResponse(provisionDoc, easVersion);
				http.Response.Headers.Append(EasProtocol.HeaderServerVersion,
					string.Join(',',
						EasProtocol.SupportedVersions.Select(static v => v.ToString("0.0",
							CultureInfo.InvariantCulture))));
				http.Response.Headers.Append("X-MS-ServerVersion",
					"16.1.3572.7");
				logger.LogInformation("ActiveSync Provision for {User} (device {Device}, {Bytes}B response)",
					principal.Username, deviceId, provisionResp.Length);
				return Results.Bytes(provisionResp, EasProtocol.WbxmlContentType);

			case EasVerb.FolderSync:
				byte[] body = await SafeReadAllBytesAsync(http.Request.Body,
					EasProtocol.MaxCommandRequestBodyBytes, ct);
				// A null result means failure, and folderStatus then carries the EAS status that
				// goes into the error header of a 400 response. On success the sync key is only
				// logged, while the correlated key is echoed as a header.
				byte[]? resp = FolderSyncLocal(store, tenant, deviceId,
					body, out uint folderStatus, out string? syncKey,
					out string? correlatedSyncKey, logger);
				if (resp is null)
				{
					logger.LogWarning("ActiveSync FolderSync failed (status={Status}) for {User}",
						folderStatus, principal.Username);
					http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{folderStatus}");
					return Results.StatusCode(StatusCodes.Status400BadRequest);
				}

				if (!string.IsNullOrEmpty(correlatedSyncKey))
				{
					http.Response.Headers.Append(EasProtocol.HeaderCorrelatedSyncKey,
						correlatedSyncKey);
				}

				logger.LogInformation("ActiveSync FolderSync served {Bytes}B for {User} synckey {SyncKey} correlated {Correlated}",
					resp.Length, principal.Username, syncKey, correlatedSyncKey ?? "none");
				return Results.Bytes(resp, EasProtocol.WbxmlContentType);

			case EasVerb.Sync:
				byte[] syncBody = await SafeReadAllBytesAsync(http.Request.Body,
					EasProtocol.MaxCommandRequestBodyBytes, ct);
				// Sync receives the device record, the outbound, delivery and compose services and
				// the search engine along with the body. The sender address is the principal's
				// email, or the username when the email is null.
				byte[]? syncResp = await SyncLocalAsync(store, blobStore, tenant, deviceId,
					syncBody, device, outboundGuard, deliveryPipeline, composeService, searchEngine, principal.Username,
					principal.Email ?? principal.Username, easVersion,
					out uint syncStatus, out string? syncKeyOut, out string? correlatedSyncKeyOut, logger, ct);
				// Failure handling mirrors FolderSync: null bytes, the status in the error header,
				// HTTP 400.
				if (syncResp is null)
				{
					logger.LogWarning("ActiveSync Sync failed (status={Status}) for {User}",
						syncStatus, principal.Username);
					http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{syncStatus}");
					return Results.StatusCode(StatusCodes.Status400BadRequest);
				}

				if (!string.IsNullOrEmpty(correlatedSyncKeyOut))
				{
					http.Response.Headers.Append(EasProtocol.HeaderCorrelatedSyncKey,
						correlatedSyncKeyOut);
				}

				logger.LogInformation("ActiveSync Sync served {Bytes}B for {User} synckey {SyncKey} correlated {Correlated}",
					syncResp.Length, principal.Username, syncKeyOut, correlatedSyncKeyOut ?? "none");
				return Results.Bytes(syncResp, EasProtocol.WbxmlContentType);

			case EasVerb.Search:
				byte[] searchBody = await SafeReadAllBytesAsync(http.Request.Body, EasProtocol.MaxCommandRequestBodyBytes, ct);
				// Search also gets the device record but no username. Its failure and
				// correlated-key handling match Sync.
				byte[]? searchResp = await SearchLocalAsync(store, blobStore, searchEngine, tenant, deviceId, device,
					searchBody, out uint searchStatus, out string? searchCorrelatedKey, logger, ct);
				if (searchResp is null)
				{
					logger.LogWarning("ActiveSync Search failed (status={Status}) for {User}", searchStatus,
						principal.Username);
					http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{searchStatus}");
					return Results.StatusCode(StatusCodes.Status400BadRequest);
				}

				if (!string.IsNullOrEmpty(searchCorrelatedKey))
				{
					http.Response.Headers.Append(EasProtocol.HeaderCorrelatedSyncKey,
						searchCorrelatedKey);
				}

				logger.LogInformation("ActiveSync Search served {Bytes}B for {User} correlated {Correlated}",
					searchResp.Length, principal.Username, searchCorrelatedKey ?? "none");
				return Results.Bytes(searchResp, EasProtocol.WbxmlContentType);

			case EasVerb.SendMail:
			case EasVerb.SmartReply:
			case EasVerb.SmartForward:
			case EasVerb.SendMail14:
				// All four submission verbs share this path. The raw body and the request content
				// type go to DispatchSubmissionAsync, which reports only success or failure.
				byte[] submitBody = await SafeReadAllBytesAsync(http.Request.Body, EasProtocol.MaxCommandRequestBodyBytes, ct);
				string? contentType = http.Request.ContentType;
				bool ok = await DispatchSubmissionAsync(principal, submitBody, contentType, store,
					blobStore, outboundGuard, deliveryPipeline, composeService, logger, ct);

				// Success path: empty WBXML stream with HTTP 200. Failure path: HTTP 500
				// with the EAS Status header so the calling application surfaces
				// it as a delivery failure instead of dropping the message silently.
				http.Response.Headers.Append(EasProtocol.HeaderServerVersion,
					string.Join(',',
						EasProtocol.SupportedVersions.Select(static v => v.ToString("0.0",
							CultureInfo.InvariantCulture))));
				http.Response.Headers.Append("X-MS-ServerVersion",
					"16.1.3572.7");
				// Success returns an empty WBXML-typed body with status 200. The version headers
				// appended above are present on both outcomes.
				if (ok)
				{
					logger.LogInformation("ActiveSync {Verb} accepted for {User}", verb, principal.Username);
					return Results.Bytes(Array.Empty<byte>(), EasProtocol.WbxmlContentType);
				}

				logger.LogWarning("ActiveSync {Verb} failed for {User}", verb, principal.Username);
				http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{(int)EasStatus.ServerError}");
				return Results.StatusCode(StatusCodes.Status500InternalServerError);

			default:
				// Verbs without a wired-in *Local* service get the X-MS-Server-Error
				// header and a structured "not implemented" status.
				logger.LogInformation("ActiveSync command {Cmd} not implemented (status 501)",
					verb.ToString(),
					uptime.Elapsed);
				http.Response.Headers.Append(EasProtocol.HeaderServerError, $"{(int)EasStatus.ServerError}");
				return Results.StatusCode(EasProtocol.ReturnNotImplemented);
		}
	}
}
