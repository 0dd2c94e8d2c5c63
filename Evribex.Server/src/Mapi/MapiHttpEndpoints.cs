/*
 * Serves the two MAPI over HTTP endpoints and the admin API that switches them on per domain. Each
 * request passes through HandleAsync, which checks the switches, credentials, licence, headers,
 * verb and body size. It then hands the body to HandleEmsmdbAsync or HandleNspiAsync. Those look
 * up or create a per-client context in MapiSessionRegistry, keyed by the MapiContext cookie, and
 * refresh that cookie on each answer. Successful answers go through WriteResponseAsync or
 * WriteNotificationWaitAsync as a PROCESSING/DONE framed stream. Protocol-level failures go
 * through FailAsync, which still uses HTTP 200 and carries the error in X-ResponseCode.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Evribex.Server.Endpoints;
using Evribex.Server.Mapi.Emsmdb;
using Evribex.Security.Auth;
using Evribex.Server.Mapi.Nspi;
using Evribex.Server.Services;

namespace Evribex.Server.Mapi;

/// <summary>
/// The MAPI over HTTP endpoints of [MS-OXCMAPIHTTP]: EMSMDB (storage and message access) and NSPI
/// (the address book), plus the admin switches for them. The X-RequestType header names the
/// operation; every response carries an X-ResponseCode header, and a successful one leads with a
/// PROCESSING preamble and the DONE trailer before the body. There is no push: Outlook polls
/// EMSMDB with NotificationWait.
/// </summary>
public static partial class MapiHttpEndpoints
{
    /// <summary>The X-ServerApplication and the version behind it.</summary>
    public const string ServerApplication = "Exchange/15.02.1544.004";

    /// <summary>The cookie Outlook returns with every request once Connect answers with one.</summary>
    public const string ContextCookie = "MapiContext";

    /// <summary>Outlook sends small bodies; this is far more than any of it does.</summary>
    public const int MaxRequestBody = 2 * 1024 * 1024;

    /// <summary>How often a PENDING frame goes out while a long request waits.</summary>
    public const int PendingPeriodMs = 15_000;

    /// <summary>How long NotificationWait holds the connection before a PENDING answer.</summary>
    public static readonly TimeSpan NotificationWaitMax = TimeSpan.FromMinutes(4);

    /// <summary>The category the MAPI request trace goes by; the same string keys the trace in
    /// <c>HttpContext.Items</c>.</summary>
    public const string TraceCategory = "Evribex.Mapi.Trace";

    /// <summary>
    /// Key under which Trace stores the request detail in HttpContext.Items; it holds the same
    /// string as TraceCategory, so either name reaches the same entry.
    /// </summary>
    private const string TraceItem = "Evribex.Mapi.Trace";

    /// <summary>
    /// Values sent in the X-ResponseCode header by FailAsync; a successful answer always sends 0
    /// there.
    /// </summary>
    private const int RcInvalidVerb = 2;
    private const int RcInvalidHeader = 4;
    private const int RcInvalidRequestType = 5;
    private const int RcMissingHeader = 7;
    private const int RcTooLarge = 9;
    private const int RcContextNotFound = 10;
    private const int RcInvalidRequestBody = 12;
    private const int RcInvalidSequence = 15;
    private const int RcEndpointDisabled = 16;
    private const int RcUnknown = 1;

    /// <summary>
    /// Registers the two protocol routes and the admin group; the protocol routes accept only POST
    /// and GET, so any other verb never reaches HandleAsync.
    /// </summary>
    public static void MapMapiHttpEndpoints(this IEndpointRouteBuilder app)
    {
        // Both routes share HandleAsync and differ only in the endpoint kind, which picks the
        // logger, the handler and the registry partition.
        app.MapMethods("/mapi/emsmdb", new[] { "POST", "GET" },
            http => HandleAsync(http, MapiEndpointKind.Emsmdb));
        app.MapMethods("/mapi/nspi", new[] { "POST", "GET" },
            http => HandleAsync(http, MapiEndpointKind.Nspi));

        // MAPI/HTTP switch: global on-off plus a per-domain list, scoped to the admin's tenant.
        var admin = app.MapGroup("/api/admin/mapi");
        // Reports the global switch, the all-domains switch and, for each visible domain, whether
        // MAPI/HTTP is effective there.
        admin.MapGet("/settings", async (HttpContext http, IMailStore store, WebAuthnAndStepUpService auth,
            MapiSettingsService settings, CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            // A ServerAdmin sees every domain (a null tenant filter); any other admin role that
            // passes RequireAdminAsync sees only its own tenant's domains.
            var domains = await store.ListDomainsAsync(adminUser.Role == AdminRole.ServerAdmin ? null : adminUser.TenantId, ct);
            return Results.Ok(new
            {
                globallyEnabled = settings.GloballyEnabled,
                enabledForAllDomains = settings.EnabledForAllDomains,
                domains = domains.Select(d => new
                {
                    domainId = d.Id,
                    name = d.Name,
                    enabled = settings.EnabledForAllDomains || settings.EnabledDomains.Contains(d.Id),
                }),
            });
        });
        // Turns MAPI/HTTP on or off for one domain; the route constraint means a non-GUID id never
        // matches this route.
        admin.MapPut("/domains/{domainId:guid}", async (Guid domainId, MapiDomainToggleDto req, HttpContext http,
            IMailStore store, WebAuthnAndStepUpService auth, MapiSettingsService settings, CancellationToken ct) =>
        {
            var (adminUser, err) = await AdminEndpoints.RequireAdminAsync(http, auth, store, AdminRole.ServerAdmin, ct);
            if (err is not null) return err;
            var domain = await store.GetDomainByIdAsync(domainId, ct);
            // A missing domain and another tenant's domain both answer 404, so a tenant admin
            // cannot tell the two apart.
            if (domain is null || (adminUser.Role != AdminRole.ServerAdmin && domain.TenantId != adminUser.TenantId))
                return Results.NotFound();
            await settings.SetDomainEnabledAsync(domain, req.Enabled, ct);
            return Results.Ok(new { domainId, enabled = req.Enabled });
        });
    }

    /// <summary>Body of PUT /api/admin/mapi/domains/{domainId} - whether MAPI/HTTP is switched on
    /// for one managed mail domain.</summary>
    public sealed record MapiDomainToggleDto(bool Enabled);

    /// <summary>
    /// Runs the shared checks in a fixed order, and the first failing check ends the request with
    /// its own response code. The global switch is tested before authentication, so a disabled
    /// server answers without challenging. The per-account switch and the licence need the
    /// principal, so they come after it.
    /// </summary>
    private static async Task HandleAsync(HttpContext http, MapiEndpointKind kind)
    {
        // The wall-clock start and the stopwatch both feed the DONE trailer's X-StartTime and
        // X-ElapsedTime, so elapsed time covers authentication and body reading too.
        var started = DateTimeOffset.UtcNow;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var sp = http.RequestServices;
        var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger(
            kind == MapiEndpointKind.Emsmdb ? "Evribex.Mapi.Emsmdb" : "Evribex.Mapi.Nspi");

        var path = $"{http.Request.PathBase}{http.Request.Path}";
        var ip = http.Connection.RemoteIpAddress?.ToString() ?? "";

        var settings = sp.GetRequiredService<MapiSettingsService>();
        if (!settings.GloballyEnabled)
        {
            await FailAsync(http, RcEndpointDisabled, "MAPI/HTTP is not enabled.");
            return;
        }

        // Without valid credentials the client is challenged, so Outlook sends them.
        var principal = await sp.GetRequiredService<MapiAuth>().AuthenticateAsync(http, http.RequestAborted);
        // A null principal sends an authentication challenge instead of a MAPI failure body, so
        // the client retries with credentials.
        if (principal is null)
        {
            MapiAuth.Challenge(http);
            return;
        }

        // The global switch may be on while the account's domain is not enabled, for example when
        // EnabledForAllDomains is false and the domain is not in the list.
        if (!settings.IsEnabledFor(principal))
        {
            await FailAsync(http, RcEndpointDisabled, "MAPI/HTTP is not enabled for this account.");
            return;
        }
        // With the licence required, the account must be one the Exchange-protocol licence covers.
        if (settings.RequireLicense
            && !await sp.GetRequiredService<IExchangeProtocolLicense>().MayUseAsync(principal, http.RequestAborted))
        {
            await FailAsync(http, RcEndpointDisabled, "MAPI/HTTP is not enabled for this account.");
            return;
        }

        // The header is required for every request, Ping included; an empty or whitespace value
        // fails with RcMissingHeader.
        var requestType = http.Request.Headers["X-RequestType"].ToString();
        if (string.IsNullOrWhiteSpace(requestType))
        {
            await FailAsync(http, RcMissingHeader, "X-RequestType is required.");
            return;
        }

        var method = http.Request.Method;
        // Only Ping and Connect are exempt here, so a GET carrying Execute fails with "Execute
        // uses POST.".
        if (!string.Equals(requestType, "Ping", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(requestType, "Connect", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(http, RcInvalidVerb, $"{requestType} uses POST.");
            return;
        }
        // Connect then accepts only POST or GET. Since the routes map only those verbs, this check
        // and the route agree; Ping is left free of a verb rule.
        if (string.Equals(requestType, "Connect", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(http, RcInvalidVerb, "Connect uses POST or GET.");
            return;
        }

        // The header must match the expected client string exactly, ordinal and case-sensitive;
        // any other value, or none, fails with RcInvalidHeader.
        if (!string.Equals(http.Request.Headers["X-ClientApplication"].ToString(),
                "Outlook/16.0 (Microsoft.OutlookSydney;)", StringComparison.Ordinal))
        {
            await FailAsync(http, RcInvalidHeader, "X-ClientApplication is not what an Outlook client sends.");
            return;
        }

        // This early rejection runs only when Content-Length is present and parses as an integer;
        // a missing or unparsable header falls through to the cap that ReadExactAsync enforces
        // while reading.
        if (http.Request.Headers.TryGetValue("Content-Length", out var contentLengthValues)
            && long.TryParse(contentLengthValues.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var contentLength)
            && contentLength > MaxRequestBody)
        {
            await FailAsync(http, RcTooLarge, "Request Body is too large.");

            return;
        }

        byte[] body;
        try
        {
            // The whole body is buffered before dispatch, because every handler parses it as one
            // byte array.
            body = await ReadExactAsync(http.Request.Body, http.RequestAborted);
        }
        catch (InvalidDataException ex)
        {
            log.LogInformation("MAPI {Type}: body over the {Max} byte cap", requestType, MaxRequestBody);
            await FailAsync(http, RcTooLarge, ex.Message);
            return;
        }

        // Set only after the body is read, so earlier failure responses do not carry it; every
        // response past this point asks the client to close the connection.
        http.Response.Headers["Connection"] = "Close";

        // May be null on a first request. The registry lookups below take the cookie together with
        // the endpoint kind and the principal's id.
        var cookie = http.Request.Cookies[ContextCookie];
        var registry = sp.GetRequiredService<MapiSessionRegistry>();
        var eventBus = sp.GetRequiredService<IMailEventBus>();

        if (kind == MapiEndpointKind.Emsmdb)
        {
            await HandleEmsmdbAsync(http, principal, requestType, body, cookie, registry, path, started, sw,
                log, eventBus, ip, http.RequestAborted);
            return;
        }

        await HandleNspiAsync(http, principal, requestType, body, cookie, registry, path, started, sw, log,
            eventBus, ip, http.RequestAborted);
    }

    /// <summary>
    /// Records the detail of this request for the MAPI trace; a later call replaces an earlier one.
    /// </summary>
    private static void Trace(HttpContext http, string detail)
    {
        http.Items[TraceItem] = detail;
    }

    /// <summary>
    /// Ping and Connect are handled before any session lookup, because Connect creates the context.
    /// Every other request type needs an existing EMSMDB context named by the cookie.
    /// </summary>
    private static async Task HandleEmsmdbAsync(HttpContext http, Principal principal, string requestType,
        byte[] body, string? cookie, MapiSessionRegistry registry, string path, DateTimeOffset started,
        System.Diagnostics.Stopwatch sw, ILogger log, IMailEventBus eventBus, string ip, CancellationToken ct)
    {
        var sp = http.RequestServices;
        // Request types are compared upper-cased, so "execute" and "Execute" reach the same case.
        // Types not matched here fall through to the context lookup below.
        switch (requestType.ToUpperInvariant())
        {
            case "PING":
            {
                var session = registry.Get(cookie, MapiEndpointKind.Emsmdb, principal.Id);
                if (session is null)
                {
                    await FailAsync(http, RcContextNotFound, "Context not found.");
                    return;
                }
                SetCookie(http, session.Cookie, path);
                await WriteResponseAsync(http, started, sw, Array.Empty<byte>());
                return;
            }

            case "CONNECT":
            {
                // The cookie's old session is removed before the mailbox check, so even a refused
                // Connect leaves the client without its earlier context.
                var request = EmsmdbMessages.ParseConnect(body);

                // A fresh Connect replaces whatever session this cookie named before.
                registry.Remove(cookie);

                // The request may name the mailbox it wants; only the signed-in user's own mailbox
                // can be connected to.
                var ownDn = MapiIds.UserDn(principal.Id);
                // When the requested DN does not yield a principal id, HasValue is false and the
                // connect goes ahead against the caller's own DN.
                var requestedId = MapiIds.PrincipalIdFromDn(request.UserDn);
                // A refusal is still an HTTP success with X-ResponseCode 0; the error sits in the
                // Connect response body, and no context or cookie is created.
                if (requestedId.HasValue && requestedId.Value != principal.Id)
                {
                    Trace(http, "Connect refused: UserDn names another mailbox");
                    await WriteResponseAsync(http, started, sw,
                        EmsmdbMessages.BuildConnectResponse(0, 0x80040111u, 0, 0, 0,
                            string.Empty, string.Empty));
                    return;
                }

                // The session keeps the client's code page and locale from the request. A
                // MailboxId query value that is not a GUID leaves UrlMailboxId null.
                var session = new EmsmdbSession(principal, ownDn, request.DefaultCodePage, request.LcidString)
                {
                    UrlMailboxId = MailboxIdFromQuery(http.Request.Query["MailboxId"].ToString()),
                };
                // The new context gets a fresh cookie, which is sent back so later requests on
                // this endpoint find the session.
                var context = registry.Create(MapiEndpointKind.Emsmdb, principal, session, null);
                SetCookie(http, context.Cookie, path);

                var displayName = string.IsNullOrWhiteSpace(principal.DisplayName) ? principal.Name : principal.DisplayName;
                var aux = BuildConnectResponseWithAux(displayName);
                eventBus.Publish(new Evribex.Core.Events.LiveProtocolTraceEvent("MAPI", ip, principal.Name, "S->C",
                    $"Connect ok (cp {request.DefaultCodePage}, lcid 0x{request.LcidString:X4})"));
                Trace(http, $"ok flags 0x{request.Flags:X} cp {request.DefaultCodePage} "
                    + $"lcid 0x{request.LcidString:X4}/0x{request.LcidSort:X4} own-dn {requestedId.HasValue}");
                await WriteResponseAsync(http, started, sw, aux);
                return;
            }
        }

        // The lookup needs both a matching context and an EMSMDB session inside it; an absent,
        // unknown or NSPI context all answer RcContextNotFound.
        var sessionContext = registry.Get(cookie, MapiEndpointKind.Emsmdb, principal.Id);
        var emsmdbSession = sessionContext?.Emsmdb;
        if (emsmdbSession is null)
        {
            await FailAsync(http, RcContextNotFound, "Context not found.");
            return;
        }
        // The cookie is re-sent on every answer so the client keeps naming this context.
        SetCookie(http, sessionContext!.Cookie, path);

        switch (requestType.ToUpperInvariant())
        {
            case "DISCONNECT":
            {
                EmsmdbMessages.ParseDisconnect(body);
                registry.Remove(sessionContext.Cookie);
                await WriteResponseAsync(http, started, sw, EmsmdbMessages.BuildDisconnectResponse(0, 0));
                return;
            }

            case "NOTIFICATIONWAIT":
            {
                // The parsed request is not used; the wait depends only on the session's pending
                // flags.
                EmsmdbMessages.ParseNotificationWait(body);
                var pending = await WriteNotificationWaitAsync(http, emsmdbSession, started, sw, ct);
                Trace(http, $"event pending {pending}");
                return;
            }

            case "EXECUTE":
            {
                // Busy is 0 when idle. The compare-exchange lets only one Execute per context run;
                // a second concurrent Execute is turned away with RcInvalidSequence instead of
                // waiting.
                if (Interlocked.CompareExchange(ref sessionContext.Busy, 1, 0) != 0)
                {
                    await FailAsync(http, RcInvalidSequence, "Another request is in progress for this context.");

                    return;
                }
                try
                {
                    // The session's Gate serialises the ROP work with anything else that takes the
                    // same gate. It is released before Busy is cleared, so the next Execute cannot
                    // start while the gate is still held.
                    await emsmdbSession.Gate.WaitAsync(ct);
                    try
                    {
                        var (response, trace, detail) = await ExecuteAsync(sp, emsmdbSession, body, log, ct);
                        Trace(http, detail);
                        eventBus.Publish(new Evribex.Core.Events.LiveProtocolTraceEvent("MAPI", ip, principal.Name, "S->C", $"Execute {trace}"));
                        await WriteResponseAsync(http, started, sw, response);
                        return;
                    }
                    finally
                    {
                        emsmdbSession.Gate.Release();
                    }
                }
                finally
                {
                    // Runs on every exit from the block, including exceptions and cancellation, so
                    // a failed Execute does not leave the context permanently busy.
                    Interlocked.Exchange(ref sessionContext.Busy, 0);
                }
            }

            default:
                await FailAsync(http, RcInvalidRequestType, "Unknown request type.");
                return;
        }
    }

    /// <summary>
    /// Decodes an Execute body, runs its ROPs and frames the reply; [MS-OXCMAPIHTTP] 2.2.8.
    /// The second value is the summary for the live protocol trace, the third the detail for
    /// the request trace.
    /// </summary>
    private static async Task<(byte[] Response, string Trace, string Detail)> ExecuteAsync(
        IServiceProvider sp, EmsmdbSession session, byte[] body, ILogger log, CancellationToken ct)
    {
        // Unwraps the Execute request, decodes the RPC extended buffer into ROP bytes and the
        // handle table, runs the ROPs, then re-encodes the reply the same way.
        var request = EmsmdbMessages.ParseExecute(body);
        byte[] rops;
        uint[] handles;
        try
        {
            var decoded = RpcExtBuffer.Decode(request.RopBuffer);
            (rops, handles) = EmsmdbMessages.SplitRopPayload(decoded);
        }
        catch (MapiFormatException ex)
        {
            log.LogInformation("MAPI Execute: bad ROP buffer: {Message}", ex.Message);
            // A malformed ROP buffer is answered inside a normal Execute response carrying a fixed
            // error code, with X-ResponseCode still 0, rather than through FailAsync.
            return (EmsmdbMessages.BuildExecuteResponse(0, 1206, 0, ReadOnlySpan<byte>.Empty),
                "ecRpcFormat", "bad ROP buffer: " + ex.Message);
        }

        var executor = new RopExecutor(session, sp.GetRequiredService<MapiServices>(), log);
        // The client's output limit is capped at 0x40000 bytes; a request for 0x80000 runs with
        // 262144, and one for 0x1000 keeps 4096.
        var (responseRops, responseHandles) = await executor.ExecuteAsync(rops, handles,
            (int)Math.Min(request.MaxRopOut, 0x40000), ct);
        // Raising EventPending here lets the next NotificationWait return at once instead of
        // waiting for the next poll.
        if (session.HasPendingWork)
            session.EventPending = true;
        var responsePayload = EmsmdbMessages.JoinRopPayload(responseRops, responseHandles);
        var auxOut = RpcExtBuffer.Encode(responsePayload);
        // Unsupported ROP ids are listed as two-digit hex, so an id of 5 appears as "0x05".
        var unsupported = string.Join(",", executor.Unsupported.Select(x => $"0x{x:X2}"));
        if (executor.Unsupported.Count > 0)
            log.LogInformation("MAPI Execute for {User}: unsupported ROPs {Rops}",
                session.Principal.Name, unsupported);
        var trace = string.Join(" ", executor.Trace);
        // The request-trace detail keeps at most 4000 characters of the joined ROP trace, followed
        // by " ..." when cut.
        if (trace.Length > 4000)
            trace = trace[..4000] + " ...";
        var detail = $"maxOut {request.MaxRopOut} flags 0x{request.Flags:X} handles {handles.Length} [{trace}]"
            + $" in {rops.Length} B out {responsePayload.Length} B";
        var activity = $"{executor.Trace.Count} rops, in {rops.Length} B, out {responsePayload.Length} B"
            + (unsupported.Length > 0 ? ", unsupported " + unsupported : string.Empty);
        // The live-trace summary counts the ROP trace entries and gives the in and out sizes; the
        // detail string goes to the request trace.
        return (EmsmdbMessages.BuildExecuteResponse(0, 0, 0, auxOut), activity, detail);
    }

    /// <summary>The GUID in the MailboxId query value (the part before any '@'), or null when
    /// there is none.</summary>
    internal static Guid? MailboxIdFromQuery(string value)
    {
        // Null, empty or whitespace input gives null without parsing.
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var at = value.IndexOf('@');
        // Only an '@' after the first character splits the value, so "{guid}@domain" parses the
        // GUID part. A value starting with '@' is parsed whole, fails, and gives null.
        return Guid.TryParse((at > 0 ? value[..at] : value).AsSpan(), out var guid) ? guid : null;
    }

    /// <summary>
    /// The Connect response body for a successful connect, with a small AuxOut block attached.
    /// </summary>
    private static byte[] BuildConnectResponseWithAux(string displayName)
    {
        // The AuxOut payload is a fixed sixteen-byte-capacity block written field by field, then
        // wrapped by RpcExtBuffer.Encode.
        var auxPayload = new MapiWriter(16);
        auxPayload.WriteUInt16(8);
        auxPayload.WriteByte(1);
        auxPayload.WriteByte(23);
        auxPayload.WriteUInt32(0);
        var auxOut = RpcExtBuffer.Encode(auxPayload.WrittenSpan);

        // Writes fixed numeric fields, an empty 8-bit string and the display name. The encoded
        // AuxOut block follows, preceded by its length.
        var response = new MapiWriter(128);
        response.WriteUInt32(0);
        response.WriteUInt32(0);
        response.WriteUInt32(60000);
        response.WriteUInt32(6);
        response.WriteUInt32(10000);
        response.WriteString8(string.Empty);
        response.WriteUnicodeString(displayName);
        response.WriteUInt32((uint)auxOut.Length);
        response.WriteBytes(auxOut);
        return response.ToArray();
    }

    /// <summary>
    /// Ping, Bind and Unbind are handled by name. Any other type needs the NSPI context that Bind
    /// created, and is passed by name to NspiProcessor.Handle.
    /// </summary>
    private static async Task HandleNspiAsync(HttpContext http, Principal principal, string requestType,
        byte[] body, string? cookie, MapiSessionRegistry registry, string path, DateTimeOffset started,
        System.Diagnostics.Stopwatch sw, ILogger log, IMailEventBus eventBus, string ip, CancellationToken ct)
    {
        var sp = http.RequestServices;
        switch (requestType.ToUpperInvariant())
        {
            case "PING":
            {
                var context = registry.Get(cookie, MapiEndpointKind.Nspi, principal.Id);
                if (context is null)
                {
                    await FailAsync(http, RcContextNotFound, "Context not found.");
                    return;
                }
                SetCookie(http, context.Cookie, path);
                await WriteResponseAsync(http, started, sw, Array.Empty<byte>());
                return;
            }

            case "BIND":
            {
                // The old context is dropped before the new session opens, so if building the
                // directory fails the client is left with no NSPI context.
                registry.Remove(cookie);
                var session = await sp.GetRequiredService<NspiDirectory>().CreateSessionAsync(principal, http, ct);
                // The context holds only the NSPI session; the EMSMDB slot is null, which is why
                // an EMSMDB request with this cookie finds no session.
                var context = registry.Create(MapiEndpointKind.Nspi, principal, null, session);
                SetCookie(http, context.Cookie, path);

                eventBus.Publish(new Evribex.Core.Events.LiveProtocolTraceEvent("MAPI", ip, principal.Name, "S->C", "Bind ok"));
                await WriteResponseAsync(http, started, sw, NspiProcessor.Bind(session));
                return;
            }

            case "UNBIND":
            {
                // Unbind removes whatever the cookie names without looking it up first, and
                // answers success even when no context existed.
                registry.Remove(cookie);
                eventBus.Publish(new Evribex.Core.Events.LiveProtocolTraceEvent("MAPI", ip, principal.Name, "S->C", "Unbind ok"));
                await WriteResponseAsync(http, started, sw, NspiProcessor.Unbind());
                return;
            }

            default:
            {
                // Every other request runs against the context Bind opened.
                var context = registry.Get(cookie, MapiEndpointKind.Nspi, principal.Id);
                // A missing context and a context without an NSPI session both answer
                // RcContextNotFound.
                if (context?.Nspi is null)
                {
                    await FailAsync(http, RcContextNotFound, "Context not found.");
                    return;
                }
                SetCookie(http, context.Cookie, path);
                byte[] response;
                var notes = new List<string>();
                try
                {
                    // The handler appends short notes while it works; they are joined into the
                    // request trace.
                    response = NspiProcessor.Handle(requestType, context.Nspi, body, notes);
                }
                catch (MapiFormatException ex)
                {
                    log.LogInformation("MAPI NSPI {Type}: {Message}", requestType, ex.Message);
                    // A body the processor cannot parse is reported with the same code and text as
                    // an unknown request type.
                    await FailAsync(http, RcInvalidRequestType, "Unknown request type.");
                    return;
                }
                Trace(http, string.Join(" ", notes));
                await WriteResponseAsync(http, started, sw, response);
                return;
            }
        }
    }

    /// <summary>
    /// The path is the request's own PathBase plus Path, so the EMSMDB and NSPI cookies are scoped
    /// to their own endpoints and do not overwrite each other. Secure is set only when the request
    /// came over HTTPS.
    /// </summary>
    private static void SetCookie(HttpContext http, string value, string path)
    {
        http.Response.Cookies.Append(ContextCookie, value, new CookieOptions
        {
            Path = path,
            HttpOnly = true,
            Secure = http.Request.IsHttps,
            SameSite = SameSiteMode.None,
            IsEssential = true,
        });
    }

    /// <summary>
    /// Builds the DONE block, for example "DONE\r\nX-ResponseCode: 0\r\nX-ElapsedTime:
    /// 42\r\nX-StartTime: &lt;RFC 1123 time&gt;\r\n\r\n". Elapsed time is read when the trailer is
    /// built, not when the body is sent.
    /// </summary>
    private static string Trailer(DateTimeOffset started, System.Diagnostics.Stopwatch sw, int responseCode = 0)
        => $"DONE\r\nX-ResponseCode: {responseCode}\r\nX-ElapsedTime: {sw.ElapsedMilliseconds}\r\n"
          + $"X-StartTime: {started.ToString("R", CultureInfo.InvariantCulture)}\r\n\r\n";

    /// <summary>
    /// Sends X-ResponseCode 0 both as an HTTP header and in the trailer, ahead of the body.
    /// </summary>
    private static async Task WriteResponseAsync(HttpContext http, DateTimeOffset started,
        System.Diagnostics.Stopwatch sw, byte[] body)
    {
        http.Response.StatusCode = StatusCodes.Status200OK;
        // One complete send with a Content-Length rather than chunked writes.
        http.Response.ContentType = "application/mapi-http";
        http.Response.Headers["X-ResponseCode"] = "0";

        // PROCESSING and the DONE trailer form one prefix, so Content-Length equals the prefix
        // length plus the body length; a 10-byte body after a 100-byte prefix gives 110.
        var prefix = Encoding.ASCII.GetBytes("PROCESSING\r\n" + Trailer(started, sw));
        http.Response.ContentLength = prefix.Length + body.Length;
        await http.Response.Body.WriteAsync(prefix);
        await http.Response.Body.WriteAsync(body);
    }

    /// <summary>
    /// Holds the connection until an event is pending or a few minutes have gone by,
    /// sending a PENDING frame every fifteen seconds, and answers with NotificationWait's
    /// flag. Returns whether an event was pending.
    /// </summary>
    private static async Task<bool> WriteNotificationWaitAsync(HttpContext http, EmsmdbSession session,
        DateTimeOffset started, System.Diagnostics.Stopwatch sw, CancellationToken ct)
    {
        // Unlike WriteResponseAsync, no Content-Length is set, because PENDING lines are written
        // and flushed while the request waits.
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.ContentType = "application/mapi-http";
        http.Response.Headers["X-ResponseCode"] = "0";
        // The first flush sends PROCESSING at once, so the client sees the request accepted before
        // the wait begins.
        await http.Response.Body.WriteAsync(Encoding.ASCII.GetBytes("PROCESSING\r\n"), ct);
        await http.Response.Body.FlushAsync(ct);
        // The wait checks the session every second, ends early once an event is pending, and stops
        // after NotificationWaitMax. For example, with an event arriving at 7 s, two checks fail,
        // the next one sees it, and the trailer goes out with no PENDING line sent.
        var deadline = DateTime.UtcNow + NotificationWaitMax;
        var nextPending = DateTime.UtcNow.AddMilliseconds(PendingPeriodMs);
        var pending = session.EventPending || session.HasPendingWork;
        try
        {
            // With nothing pending, a PENDING line goes out at about 15 s, 30 s and so on, because
            // nextPending is reset after each write.
            while (!pending && DateTime.UtcNow < deadline)
            {
                await Task.Delay(1000, ct);
                pending = session.EventPending || session.HasPendingWork;
                if (!pending && DateTime.UtcNow >= nextPending)
                {
                    await http.Response.Body.WriteAsync(Encoding.ASCII.GetBytes("PENDING\r\n"), ct);
                    await http.Response.Body.FlushAsync(ct);
                    nextPending = DateTime.UtcNow.AddMilliseconds(PendingPeriodMs);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation no trailer or response body is written, and any pending flag is left
            // set for the next wait.
            return false;
        }
        // The flag is cleared only when this answer reports it; HasPendingWork is read but not
        // changed here.
        if (pending)
            session.EventPending = false;
        // The trailer is built now, so X-ElapsedTime includes the whole wait.
        await http.Response.Body.WriteAsync(Encoding.ASCII.GetBytes(Trailer(started, sw)), ct);
        await http.Response.Body.WriteAsync(EmsmdbMessages.BuildNotificationWaitResponse(0, 0, pending), ct);
        return pending;
    }

    /// <summary>
    /// Reads the whole request body, at most MaxRequestBody bytes; a longer body throws
    /// InvalidDataException whatever its Content-Length said.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(Stream body, CancellationToken ct)
    {
        // Reads in 16 KiB chunks until the stream ends and checks the running total before each
        // append.
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // With the 2 MiB cap of 2097152 bytes, a body of exactly that size is accepted, and
            // one byte more throws before it is stored.
            if (buffer.Length + read > MaxRequestBody)
                throw new InvalidDataException($"Request body is larger than {MaxRequestBody} bytes.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Protocol errors keep HTTP status 200; the client reads the failure from X-ResponseCode, and
    /// the message goes out HTML-encoded in a small HTML page.
    /// </summary>
    private static async Task FailAsync(HttpContext http, int responseCode, string message)
    {
        http.Response.StatusCode = StatusCodes.Status200OK;
        http.Response.Headers["X-ResponseCode"] = responseCode.ToString(CultureInfo.InvariantCulture);
        http.Response.ContentType = "text/html; charset=utf-8";
        await http.Response.WriteAsync($"<html><body>{System.Net.WebUtility.HtmlEncode(message)}</body></html>");
    }
}
