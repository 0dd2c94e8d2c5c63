/*
 * Handles one ActiveSync HTTP request from start to finish. It first authenticates the caller and
 * answers OPTIONS and bare GET probes. It then stores per-request ambient state in
 * CurrentSharedCalendars and CurrentEas, which later handlers read. Four gates run in a fixed
 * order: device block, pending remote wipe, legacy policy key, then optional provisioning
 * enforcement. GetAttachment and the send family are served straight from the raw body; every
 * other command is parsed from WBXML or XML, routed by a switch on Cmd, and formatted. Each of
 * these responses is logged and published as a trace event, and any unexpected failure becomes a
 * command Status 110 reply.
 */
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Security.Outbound;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Exchange ActiveSync (EAS) endpoints for mobile sync clients (iOS, Android, Outlook mobile).
/// Implements the MS-ASHTTP / MS-ASCMD protocol over HTTP with WBXML encoding.
/// </summary>
public static partial class ExchangeActiveSyncEndpoints
{

    /// <summary>
    /// Core dependencies come in as parameters, while optional ones (device registry,
    /// configuration, directory, language, DLP and similar) are resolved from RequestServices per
    /// request. A missing optional service turns its feature off rather than failing the request.
    /// </summary>
    public static async Task<IResult> HandleEasAsync(
        HttpContext http,
        IMailStore store,
        IBlobStore blobStore,
        ISearchEngine searchEngine,
        IMailEventBus eventBus,
        WebAuthnAndStepUpService auth,
        OutboundGuard outboundGuard,
        MailDeliveryPipeline deliveryPipeline,
        LocalMailDeliveryAndComposeService composeService,
        IExceptionRecorder exceptionRecorder,
        ILogger logger,
        CancellationToken ct)
    {
        // Elapsed time is reported only on the OPTIONS, GetAttachment, send and switch paths; the
        // gate replies and the error path do not log it.
        Stopwatch sw = Stopwatch.StartNew();
        // Falls back to "unknown" when the connection has no remote address, so logs and traces
        // always get a non-null value.
        string remoteIp = http.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // MS-ASHTTP 2.2.2.5: echo protocol version on every EAS response.
        ApplyActiveSyncHeaders(http);

        // Auth first — an unauthenticated flow (scanner probes, bad OPTIONS) must
        // get a clean 401, not trigger provisioning/mailbox job enqueues.
        (Principal? principal, string? errorMessage) = await AuthenticateAsync(http, auth, store, ct);

        // A null principal has two outcomes: a refusal message produces the upgrade-required
        // reply, and no message produces a plain 401 challenge.
        if (principal is null)
        {
            // A non-null errorMessage means the credentials belong to the refused cloud flow, so
            // the client gets the refusal instead of a retry challenge.
            if (errorMessage is not null)
            {
                // Microsoft Cloud-EAS deprecation (HTTP 426 Upgrade Required).
                return MicrosoftCloudRefusal(http, remoteIp, errorMessage, logger, eventBus);
            }

            logger.LogWarning(
                "EAS 401 Unauthorized from {RemoteIp} ({Method} UA={UserAgent})",
                remoteIp, http.Request.Method, http.Request.Headers.UserAgent.FirstOrDefault() ?? "-");
            eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, "unauthenticated", "S->C",
                $"401 Unauthorized ({http.Request.Method})"));
            // The Basic challenge is written first; AppendChallenges then adds the other supported
            // schemes to the same response.
            http.Response.Headers["WWW-Authenticate"] = "Basic realm=\"evribex Exchange ActiveSync\", charset=\"UTF-8\"";
            ModernHttpAuth.AppendChallenges(http);
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }

        // OPTIONS is answered after authentication but before the mailbox and DAV ensure calls, so
        // a discovery request does no storage work. The version list in the trace is text only;
        // the real headers were set by ApplyActiveSyncHeaders.
        if (HttpMethods.IsOptions(http.Request.Method))
        {
            logger.LogInformation(
                "EAS OPTIONS User={User} Ip={RemoteIp} ({ElapsedMs}ms)",
                principal.Name, remoteIp, sw.ElapsedMilliseconds);
            eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, principal.Name, "S->C", "OPTIONS 200 OK Versions=12.1,14.0,14.1,16.0,16.1"));
            return Results.Ok();
        }

        // Lazy-ensure the default mailboxes exist so FolderSync can return
        // them even when no job-handler has run for this fresh identity yet.
        await HttpAuthHelper.EnsureDefaultMailboxesOnceAsync(store, principal.Id, ct);
        // Likewise ensure the default DAV collections exist.
        await HttpAuthHelper.EnsureDefaultDavCollectionsOnceAsync(store, principal.Id, ct);

        // Share-aware FolderSync/Sync: expose calendars shared with the caller
        // when both the calendar and the sharing service are available.
        CurrentSharedCalendars.Value =
            http.RequestServices.GetService(typeof(CalendarService)) is CalendarService calendars
            && http.RequestServices.GetService(typeof(SharingService)) is SharingService sharing
                ? new SharedCalendarDav(calendars, sharing, store)
                : null;
        // The copy is case-insensitive, so "Cmd" and "cmd" match the same key. A parameter
        // repeated in the query becomes one comma-joined string through StringValues.ToString.
        Dictionary<string, string> query = http.Request.Query.ToDictionary(
            static k => k.Key, static v => v.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        // Both the raw query string and the protocol header go to the codec, which produces the
        // single EasParsedQuery used from here on.
        string? protocolHeader = http.Request.Headers["MS-ASProtocolVersion"].FirstOrDefault();
        EasParsedQuery de = EasWbxmlCodec.ParseHttpQuery(http.Request.QueryString.Value, query, protocolHeader);
        // Gates below compare versionInt against 140, which the surrounding comments treat as
        // protocol 14.0. Smaller values take the older HTTP status paths.
        int versionInt = ParseEasVersionInt(de.ProtocolVersion);

        // Set before any command handler runs. A missing DeviceId becomes an empty string, and the
        // item state store is null when StorageOptions is not registered.
        CurrentEas.Value = new EasRequestContext(
            http, de.DeviceId ?? string.Empty, versionInt,
            http.RequestServices.GetService(typeof(IOptions<StorageOptions>)) is IOptions<StorageOptions> so
                ? EasItemStateStore.For(so) : null,
            principal);

        // Health probe: HTTP GET to /Microsoft-Server-ActiveSync with no Cmd
        // returns a tiny identification page.
        if (HttpMethods.IsGet(http.Request.Method) && string.IsNullOrEmpty(de.Cmd))
        {
            // Returns before the body is read and before the device registry is touched, so health
            // probes never register a device.
            return Results.Ok(new { name = "evribex Exchange ActiveSync", versions = SupportedVersionsHeader, commands = SupportedCommandsHeader, user = principal.Name });
        }

        // Pre-declared only so TryGetValue can fill it. The expression below is written for its
        // side effect and its boolean result.
        string? xmlFormat = null;
        // Because && binds tighter than ||, XML output is chosen when ?xml=1 is present, or when
        // both Accept and Content-Type mention "xml" but neither mentions "wbxml". For example,
        // Accept "application/vnd.ms-sync.wbxml" contains both strings and so selects WBXML.
        bool useXmlFormat = query.TryGetValue("xml", out xmlFormat)
            && xmlFormat == "1"
                || (http.Request.Headers.Accept.FirstOrDefault()?.Contains("xml", StringComparison.OrdinalIgnoreCase) ?? false)
                    && !(http.Request.Headers.Accept.FirstOrDefault()?.Contains("wbxml", StringComparison.OrdinalIgnoreCase) ?? false)
                && (http.Request.ContentType?.Contains("xml", StringComparison.OrdinalIgnoreCase) ?? false)
                && !(http.Request.ContentType?.Contains("wbxml", StringComparison.OrdinalIgnoreCase) ?? false);

        // PolicyKey: prefer the key parsed from the request query, fall back to
        // the X-MS-PolicyKey request header.
        uint? incomingPolicyKey = de.PolicyKey;
        // The header is read only when the query carried no key. A value that is empty,
        // non-numeric, negative or above uint range fails the parse, and the key stays null.
        if (incomingPolicyKey == null && http.Request.Headers.TryGetValue("X-MS-PolicyKey", out StringValues pkHeader)
            && uint.TryParse(pkHeader.FirstOrDefault()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint pkParsed))
        {
            // From here on the header value counts exactly like a query-supplied key in the gates
            // and the log line.
            incomingPolicyKey = pkParsed;
        }

        // The body is read under a per-command size limit before any gate runs. Only its length
        // and bytes are used later, and a GET carries an empty array.
        byte[] requestBytes = await ReadBoundedBytesAsync(
            http.Request.Body, MaxRequestBodyBytesFor(de.Cmd), ct);
        IServiceProvider services = http.RequestServices;
        // Without the registry there is no block or wipe gate and no DeviceInformation update.
        EasDeviceRegistry? devices = services.GetService(typeof(EasDeviceRegistry)) as EasDeviceRegistry;

        // Admin control: a blocked device is fenced before any command runs
        // (14.0+ clients get a command-level Status 129, older ones a plain 403).
        EasDeviceRecord? deviceRecord = null;

        // Devices are tracked only when both a DeviceId and a Cmd are present. TouchAsync records
        // every such command and returns the record whose State drives the two gates below.
        if (devices is not null && !string.IsNullOrEmpty(de.DeviceId) && !string.IsNullOrEmpty(de.Cmd))
        {
            deviceRecord = await devices.TouchAsync(
                principal.Id, de.DeviceId, de.DeviceType,
                http.Request.Headers.UserAgent.FirstOrDefault(), de.Cmd, versionInt, ct);

            // Exact ordinal match on "blocked". Any other casing is not treated as blocked here.
            if (string.Equals(deviceRecord.State, "blocked", StringComparison.Ordinal))
            {
                logger.LogInformation(
                    "EAS {Cmd} from blocked device {User} Dev={DeviceType}/{DeviceId}",
                    de.Cmd, principal.Name, de.DeviceType, de.DeviceId);

                eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", $"{de.Cmd} -> blocked device (Status 129)"));
                // For 14.0 and later the builder may still return null for a command it has no
                // status shape for. That case, like older versions, falls back to HTTP 403.
                XDocument? blocked = versionInt >= 140 ? BuildCommandStatusResponse(de.Cmd, "129") : null;
                return blocked is not null ? FormatResponse(blocked, useXmlFormat) : Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Provision is exempt so a device with a pending wipe can reach the Provision handler
            // further down, where the wipe is carried out and acknowledged.
            if (EasDeviceStates.IsWipe(deviceRecord.State) && !de.Cmd.Equals("Provision", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning(
                    "EAS {Cmd}: remote wipe pending for {User} Dev={DeviceType}/{DeviceId}, asking the device to provision",
                    de.Cmd, principal.Name, de.DeviceType, de.DeviceId);
                eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", $"{de.Cmd} -> remote wipe requested (Status 140)"));

                if (versionInt < 140)
                {
                    // Pre-14.0 has no command-level 140: an HTTP 449 is the
                    // old way to demand provisioning.
                    return Results.StatusCode(449);
                }

                // A null document from the builder falls back to 449, the same reply pre-14.0
                // clients receive.
                XDocument? wiped = BuildCommandStatusResponse(de.Cmd, "140");
                return wiped is not null ? FormatResponse(wiped, useXmlFormat) : Results.StatusCode(449);
            }
        }

        // A device still presenting the legacy PolicyKey on any command other
        // than Provision gets Status 143 (PolicyRefresh) so it returns to
        // Provision and picks up the current key.
        if (incomingPolicyKey == LegacyPoisonedPolicyKey
            && !string.IsNullOrEmpty(de.Cmd)
            && !de.Cmd.Equals("Provision", StringComparison.OrdinalIgnoreCase))
        {
            // This gate runs only after the device gates, so a blocked or wiping device never
            // reaches it. It also applies when there is no registry or no DeviceId.
            logger.LogInformation(
                "EAS PolicyRefresh (Status=143) issued for User={User} Dev={DeviceType}/{DeviceId} Cmd={Cmd} v{Proto} (legacy PolicyKey={PolicyKey})",
                principal.Name, de.DeviceType, de.DeviceId, de.Cmd, de.ProtocolVersion, incomingPolicyKey);

            eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", $"{de.Cmd} v{de.ProtocolVersion} -> Status 143 PolicyRefresh (recovering legacy PolicyKey 987654321)"));

            if (versionInt < 140)
            {
                // Pre-14.0 protocols have no command-level PolicyRefresh; HTTP 449 is the
                // canonical "retry with policy headers" signal.
                return Results.StatusCode(449);
            }

            // A null result means no PolicyRefresh shape exists for this command, and the reply
            // falls back to HTTP 449.
            XDocument? policyRefresh = BuildPolicyRefreshResponse(de.Cmd);

            return policyRefresh is not null ? FormatResponse(policyRefresh, useXmlFormat) : Results.StatusCode(449);
        }

        // Default-off provisioning enforcement: any non-Provision command carrying
        // no valid PolicyKey is told to provision first (Status 142).
        if (services.GetService(typeof(IConfiguration)) is IConfiguration ac
            && ac.GetValue<bool>("ActiveSync:RequireProvisioning"))
        {
            // Keys are compared as invariant strings. A missing key yields null, which never
            // equals FinalPolicyKey and so always requires provisioning. When the setting is
            // absent, GetValue<bool> returns false and this whole block is skipped.
            if (!string.IsNullOrEmpty(de.Cmd)
                && !de.Cmd.Equals("Provision", StringComparison.OrdinalIgnoreCase)
                && incomingPolicyKey?.ToString(CultureInfo.InvariantCulture) != FinalPolicyKey)
            {
                logger.LogInformation(
                    "EAS {Cmd} without valid PolicyKey from {User} Dev={DeviceType}/{DeviceId}: provisioning required (Status 142)",
                    de.Cmd, principal.Name, de.DeviceType, de.DeviceId);
                // Mirrors the earlier gates: clients below 14.0 get HTTP 449 because they have no
                // command-level Status 142.
                if (versionInt < 140)
                {
                    return Results.StatusCode(449);
                }

                XDocument? provisioningRequired = BuildCommandStatusResponse(de.Cmd, "142");
                return provisioningRequired is not null ? FormatResponse(provisioningRequired, useXmlFormat) : Results.StatusCode(449);
            }
        }

        // Only dispatch is guarded. Exceptions raised by authentication, body reading or the gates
        // above propagate without being turned into Status 110.
        try
        {
            // GetAttachment is GET (no body) and opaque binary (status-only error reply).
            if (de.Cmd.Equals("GetAttachment", StringComparison.OrdinalIgnoreCase))
            {
                // The raw request bytes are not passed, because this command is driven entirely by
                // the parsed query values.
                IResult attachmentResult = await HandleGetAttachmentAsync(principal, de, store, blobStore, ct);
                logger.LogInformation(
                    "EAS GetAttachment v{Proto} User={User} Dev={DeviceType}/{DeviceId} Att={Att} ({ElapsedMs}ms)",
                    de.ProtocolVersion, principal.Name, de.DeviceType, de.DeviceId,
                    de.AttachmentName ?? "-", sw.ElapsedMilliseconds);
                return attachmentResult;
            }

            // SendMail, SmartReply and SmartForward share one handler that stores
            // the message and hands it to outbound delivery.
            if (de.Cmd.Equals("SendMail", StringComparison.OrdinalIgnoreCase)
                || de.Cmd.Equals("SmartReply", StringComparison.OrdinalIgnoreCase)
                || de.Cmd.Equals("SmartForward", StringComparison.OrdinalIgnoreCase))
            {
                // Optional services are passed as possibly null. The language falls back to "de"
                // when the service is missing or ForUser returns null.
                IResult sendResult = await HandleSendMailAsync(
                    principal, de, requestBytes, useXmlFormat, store, blobStore, outboundGuard, deliveryPipeline, eventBus, ct,
                    http.RequestServices.GetService(typeof(ITransportRulesProvider)) as ITransportRulesProvider,
                    (http.RequestServices.GetService(typeof(UserLanguageService)) as UserLanguageService)?.ForUser(principal.Id, "de") ?? "de",
                    http.RequestServices.GetService(typeof(IShareAccessResolver)) as IShareAccessResolver,
                    logger,
                    http.RequestServices.GetService(typeof(ICentralSignatureApplier)) as ICentralSignatureApplier,
                    http.RequestServices.GetService(typeof(OutboundDlpService)) as OutboundDlpService);
                logger.LogInformation(
                    "EAS {Cmd} v{Proto} User={User} Dev={DeviceType}/{DeviceId} ReqBytes={ReqBytes} ({ElapsedMs}ms)",
                    de.Cmd, de.ProtocolVersion, principal.Name, de.DeviceType, de.DeviceId, requestBytes.Length, sw.ElapsedMilliseconds);
                eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", $"{de.Cmd} v{de.ProtocolVersion} ({requestBytes.Length}B) -> OK ({sw.ElapsedMilliseconds}ms)"));
                return sendResult;
            }

            // Parsing happens only after the attachment and send paths have returned, so those
            // commands never need an XML body. A parse exception here lands in the generic catch
            // and yields Status 110.
            XDocument request = ParseRequestXmlOrWbxml(requestBytes, http.Request.ContentType);

            // An empty string stands for no device. It is passed to Sync and Ping for per-device
            // state.
            string deviceId = de.DeviceId ?? string.Empty;
            // A device record exists only when the registry is present and both DeviceId and Cmd
            // were supplied, so anonymous-device requests skip this block.
            if (deviceRecord is not null && devices is not null)
            {
                // Identity report (MS-ASCMD DeviceInformation): store what the
                // device says about itself for the admin device list.
                XElement? devInfo = request
                    .Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "DeviceInformation");

                // DeviceInformation is searched among all descendants, so it is found whichever
                // command element carries it. Only the first match is stored.
                if (devInfo is not null)
                {
                    await devices.UpdateInfoAsync(principal.Id, deviceRecord.DeviceId,
                        Leaf(devInfo, "Model"),
                        Leaf(devInfo, "FriendlyName"),
                        Leaf(devInfo, "OS"),
                        Leaf(devInfo, "PhoneNumber"),
                        Leaf(devInfo, "MobileOperator"),
                        Leaf(devInfo, "UserAgent"),
                        ct);
                }

                // Remote wipe — the client acknowledges running the
                // wipe by returning to Provision after the Status=140.
                if (EasDeviceStates.IsWipe(deviceRecord.State) && de.Cmd.Equals("Provision", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs only for Provision while the device is in a wipe state. The device is
                    // re-read afterwards so the log shows the state the handler left behind.
                    XDocument wipeResponse = await HandleRemoteWipeProvisionAsync(principal, request, deviceRecord, devices, ct);
                    logger.LogWarning(
                        "EAS Provision remote wipe for {User} Dev={DeviceType}/{DeviceId}: {State}",
                        principal.Name, de.DeviceType, de.DeviceId,
                        devices.Find(principal.Id, deviceRecord.DeviceId)?.State);
                    eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", "Provision -> remote wipe"));

                    return FormatResponse(wipeResponse, useXmlFormat);
                }
            }

            // Cmd is matched case-insensitively through its lower-case form. An unknown or empty
            // Cmd on a non-GET request receives a minimal Sync document with Status 1 instead of
            // an error.
            XDocument response = de.Cmd.ToLowerInvariant() switch
            {
                "provision" => HandleProvision(request),
                "settings" => await HandleSettingsAsync(principal, request, store, composeService, ct),
                "foldersync" => await HandleFolderSyncAsync(principal, request, store, ct),
                "foldercreate" => await HandleFolderCreateAsync(principal, request, store, ct),
                "folderupdate" => await HandleFolderUpdateAsync(principal, request, store, ct),
                "folderdelete" => await HandleFolderDeleteAsync(principal, request, store, services.GetService(typeof(IMapiStore)) as IMapiStore, ct),
                "sync" => await HandleSyncAsync(principal, request, requestBytes.Length == 0, deviceId, versionInt, store, blobStore, eventBus, ct),
                "getitemestimate" => await HandleGetItemEstimateAsync(principal, request, versionInt, store, ct),
                "moveitems" => await HandleMoveItemsAsync(principal, request, store, ct),
                "itemoperations" => await HandleItemOperationsAsync(principal, request, versionInt, store, blobStore, ct),
                "search" => await BuildSearchResponseAsync(request, services.GetService(typeof(DirectoryService)) as DirectoryService, principal, ct, searchEngine, store),
                "resolverecipients" => await BuildResolveRecipientsResponseAsync(request, services.GetService(typeof(DirectoryService)) as DirectoryService, principal, ct, store),
                "meetingresponse" => await ModifyMeetingResponseAsync(request, versionInt, store, principal, blobStore, ct),
                "validatecert" => HandleValidateCert(request),
                "ping" => await HandlePingAsync(principal, request, deviceId, eventBus, ct),
                _ => new XDocument(new XElement(EasWbxmlCodec.NsAirSync + "Sync", new XElement(EasWbxmlCodec.NsAirSync + "Status", "1")))
            };

            // The summary is taken from the XDocument before formatting, so it describes the
            // logical reply whatever the wire encoding.
            string responseSummary = SummarizeEasResponse(de.Cmd, response);
            // responseBytes reports the encoded size, which goes into both the log line and the
            // trace event.
            IResult result = FormatResponse(response, useXmlFormat, out int responseBytes);
            logger.LogInformation(
                "EAS {Cmd} v{Proto} User={User} Dev={DeviceType}/{DeviceId} Pk={PolicyKey} Req={ReqBytes}B Resp={RespBytes}B {Summary} ({ElapsedMs}ms)",
                de.Cmd, de.ProtocolVersion, principal.Name,
                de.DeviceType, de.DeviceId, incomingPolicyKey?.ToString(CultureInfo.InvariantCulture) ?? "-",
                requestBytes.Length, responseBytes, responseSummary, sw.ElapsedMilliseconds);
            eventBus.Publish(new LiveProtocolTraceEvent("EAS", remoteIp, $"{principal.Name}/{de.DeviceId}", "S->C", $"{de.Cmd} v{de.ProtocolVersion} -> {responseSummary} ({responseBytes}B, {sw.ElapsedMilliseconds}ms)"));

            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown only when this request's own token fired. An
            // OperationCanceledException from any other source is handled below and becomes Status
            // 110.
            throw;
        }
        catch (BadHttpRequestException)
        {
            // Body-size / transfer errors must keep their own semantics;
            // never convert them into an EAS status reply.
            throw;
        }
        catch (Exception ex)
        {
            // The exception is recorded under the command name, or "Unknown" when Cmd is empty,
            // before the error is logged.
            exceptionRecorder.Record(ex, "ActiveSync", string.IsNullOrEmpty(de.Cmd) ? "Unknown" : de.Cmd, ExceptionSeverity.Error, remoteIp, principal.Name);
            logger.LogError(ex, "EAS command {Cmd} failed for User={User} Dev={DeviceType}/{DeviceId} Ip={RemoteIp}",
                de.Cmd, principal.Name, de.DeviceType, de.DeviceId, remoteIp);

            // Return EAS status 110 (server error).
            XDocument errorResponse = BuildCommandStatusResponse(de.Cmd, "110") ?? new XDocument(new XElement(EasWbxmlCodec.NsAirSync + "Sync", new XElement(EasWbxmlCodec.NsAirSync + "Status", "110")));
            // When the command has no status shape of its own, the fallback is a Sync document
            // carrying Status 110, so the client always receives a well-formed EAS body.
            return FormatResponse(errorResponse, useXmlFormat);
        }
    }

}
