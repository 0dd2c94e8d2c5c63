using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Jmap;
using Evribex.Protocols.Smtp;
using Evribex.Security.Auth;
using Evribex.Server.Auth;
using Evribex.Server.Endpoints;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Jmap;

/// <summary>RFC 8887 JMAP over WebSocket.</summary>
/// <remarks>
/// <para>
/// URL and authentication mirror the HTTPS endpoint – Basic the normal way, Bearer or the
/// portal's session cookie via <see cref="JmapEndpoints.AuthenticateJmapUserAsync"/>. A
/// half-done Negotiate continuation cannot be answered over a WebSocket, so that answers 401
/// without the Negotiate challenge: the HTTPS endpoint, a single round trip, is the one for
/// Kerberos.
/// </para>
/// <para>
/// The single subprotocol <c>jmap</c> is required and echoed back (RFC 8887 allows exactly one
/// per connection). After the handshake:
/// </para>
/// <list type="bullet">
///   <item><description>
///     text frames carry JSON messages, <c>"@type": "Request"</c> with an optional client
///     <c>id</c> echoed in the response; anything that does not parse as JSON is
///     <c>urn:ietf:params:jmap:error:notJSON</c>;
///   </description></item>
///   <item><description>
///     <c>{"@type":"WebSocketPushEnable","dataTypes":["Email","Mailbox"],"pushState":...}</c>
///     enables proactive <c>StateChange</c> messages – whenever one of the user's accounts
///     changes state (since <c>pushState</c> when given, otherwise since enabling) and once
///     immediately if the given <c>pushState</c> is already stale. Push is disabled at the
///     latest when the connection closes.
///   </description></item>
/// </list>
/// </remarks>
public static class JmapWebSocketEndpoints
{
    /// <summary>
    /// Caps the reassembled message, not a single frame. It is checked after each 64 KiB read, so
    /// at most about 10,065,536 bytes are buffered before the socket is closed with MessageTooBig.
    /// </summary>
    private const int MaxMessageBytes = 10_000_000;

    /// <summary>Map <c>/jmap/ws</c>. Called in the unauthenticated build section next to
    /// <c>/jmap</c> – the endpoint authenticates itself.</summary>
    public static void MapJmapWebSocket(this IEndpointRouteBuilder app)
    {
        // WebSocketOptions are fixed per middleware instance, so the request delegate is
        // wrapped once and the result is mapped.
        var branch = app.CreateApplicationBuilder();
        // Keep-alive pings every 60 seconds stop idle push-only connections from being dropped by
        // intermediaries.
        branch.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(60) });
        branch.Run(HandleAsync);
        app.Map("/jmap/ws", branch.Build());
    }

    private static async Task HandleAsync(HttpContext http)
    {
        var services = http.RequestServices;
        // Mirrors MapJmapApi: the session cookie is not a capability, so a ride on it must come
        // from our own pages. Bearer / Basic fall through to the authenticator below.
        if (HttpAuthHelper.UsesSessionCookieWithoutExplicitCredentials(http) && !HttpAuthHelper.IsStrictSameOriginRequest(http, requireOriginOrPreflight: true))
        {
            http.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var store = services.GetRequiredService<IMailStore>();
        var user = await JmapEndpoints.AuthenticateJmapUserAsync(
            http, services.GetRequiredService<WebAuthnAndStepUpService>(),
            services.GetRequiredService<ProtocolAuthenticator>(), store, http.RequestAborted,
            services.GetService<IExceptionRecorder>());
        // Authentication comes before the upgrade check, so an unauthenticated plain HTTP request
        // gets 401 rather than 400.
        if (user is null)
        {
            // No Negotiate arm: a single continuation round trip over a WebSocket has no place
            // to go, so the HTTPS endpoint has to be used for that.
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"evribex JMAP\", Bearer";
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            await http.Response.WriteAsync("WebSocket upgrade with subprotocol \"jmap\" required.");
            return;
        }

        // Matched case-insensitively, but the accept below always echoes lowercase "jmap".
        if (!http.WebSockets.WebSocketRequestedProtocols.Contains("jmap", StringComparer.OrdinalIgnoreCase))
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var jmap = services.GetRequiredService<JmapService>();
        var tracker = services.GetRequiredService<JmapStateTracker>();
        var bus = services.GetRequiredService<IMailEventBus>();
        var host = services.GetRequiredService<IOptions<SmtpOptions>>().Value.ServerHostName;
        var baseUrl = $"{http.Request.Scheme}://{http.Request.Host}";

        using var socket = await http.WebSockets.AcceptWebSocketAsync("jmap");
        var ct = http.RequestAborted;
        // The request loop and the push loop both send on this socket. A WebSocket allows only one
        // send at a time, so every frame goes through this lock.
        var sendLock = new SemaphoreSlim(1, 1);

        async Task SendAsync(JsonObject message)
        {
            // Encoding happens outside the lock so the lock is held only for the send itself.
            var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
            await sendLock.WaitAsync(ct);
            try
            {
                // A message sent after the socket has left Open is dropped silently instead of
                // throwing.
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
            }
            finally { sendLock.Release(); }
        }

        CancellationTokenSource? push = null;
        Task? pushTask = null;
        try
        {
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // One JSON text frame per JMAP message. A close frame ends the connection;
                // continuation frames are put together.
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame carries no payload to keep, so it is not written to the
                    // stream.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buffer, 0, result.Count);
                    if (ms.Length > MaxMessageBytes)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig,
                            "Message too big", ct);
                        // Returning still runs the finally block, which stops any push loop.
                        return;
                    }
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // CancellationToken.None lets the close reply go out even if the request token
                    // has already fired.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                JsonObject? msg;
                try
                {
                    // Nesting deeper than 32 throws and is reported as notJSON. Valid JSON that is
                    // not an object gives null, which falls through to "Unknown message type".
                    msg = JsonNode.Parse(ms.ToArray(), documentOptions: new JsonDocumentOptions { MaxDepth = 32 })
                        as JsonObject;
                }
                catch (JsonException)
                {
                    await SendAsync(Error("urn:ietf:params:jmap:error:notJSON", "The message is not valid JSON."));
                    // A parse error answers the message but keeps the connection open.
                    continue;
                }

                var type = (msg is null ? null : JmapJson.Str(msg, "@type"));
                var requestId = (msg is null ? null : JmapJson.Str(msg, "id"));
                switch (type)
                {
                    case "Request":
                    {
                        if (msg?["methodCalls"] is not JsonArray || msg["using"] is not JsonArray)
                        {
                            await SendAsync(Error("urn:ietf:params:jmap:error:notRequest", "using and methodCalls are required.", requestId));
                            break;
                        }
                        JsonObject response;
                        try { response = await jmap.ProcessRequestAsync(user, msg, host, ct, baseUrl); }
                        catch (JmapRequestLimitException lx)
                        {
                            var err = Error("urn:ietf:params:jmap:error:limit", lx.Message, requestId);
                            err["limit"] = lx.Limit;
                            await SendAsync(err);
                            break;
                        }
                        // DeepClone is required because a System.Text.Json node can belong to only
                        // one parent.
                        var reply = new JsonObject { ["@type"] = "Response" };
                        // requestId is echoed only when the client sent an id.
                        if (requestId is not null) reply["requestId"] = requestId;
                        foreach (var (k, v) in response) reply[k] = v?.DeepClone();
                        await SendAsync(reply);
                        break;
                    }
                    case "WebSocketPushEnable":
                    {
                        // Re-enabling replaces the running loop. Awaiting it first means two push
                        // loops never run side by side.
                        if (push is not null)
                        {
                            await push.CancelAsync();
                            if (pushTask is not null) await pushTask;
                        }
                        // msg is non-null here because its "@type" matched.
                        var types = JmapJson.IdList(msg!["dataTypes"])?.ToHashSet(StringComparer.Ordinal);
                        var pushState = (msg is null ? null : JmapJson.Str(msg, "pushState"));
                        // Linked to the request token, so closing the connection also stops the
                        // loop.
                        push = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        var token = push.Token;
                        // CancellationToken.None makes sure the task always starts, so awaiting it
                        // later reflects how the loop itself ended.
                        pushTask = Task.Run(() => PushLoopAsync(user, tracker, bus, types, pushState, SendAsync, token),
                            CancellationToken.None);
                        break;
                    }
                    case "WebSocketPushDisable":
                        // Disable without a prior enable is a no-op and sends no reply.
                        if (push is not null)
                        {
                            await push.CancelAsync();
                            if (pushTask is not null) await pushTask;
                            push = null; pushTask = null;
                        }
                        break;
                    default:
                        await SendAsync(Error("urn:ietf:params:jmap:error:notRequest", "Unknown message type.", requestId));
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // The socket is disposed only after this block, so the push loop has finished before
            // it loses the socket.
            if (push is not null)
            {
                await push.CancelAsync();
                if (pushTask is not null) await pushTask;
            }
        }
    }

    /// <summary>State watcher of a connection: subscribe to the event bus first, then take the
    /// initial snapshot, so no change since the last known state can slip through. Events
    /// coalesce in the queue – if too many arrive, only a signal gets in and the diff is
    /// computed once from all of them.</summary>
    private static async Task PushLoopAsync(Principal user, JmapStateTracker tracker, IMailEventBus bus,
        IReadOnlySet<string>? types, string? clientPushState, Func<JsonObject, Task> send, CancellationToken ct)
    {
        try
        {
            // Owners are fixed when push is enabled; accounts added later are not watched by this
            // loop.
            var owners = JmapStateTracker.OwnersOf(await tracker.AccountIdsAsync(user, ct));

            // Capacity one with DropWrite means any burst of events leaves at most one pending
            // signal.
            var signals = System.Threading.Channels.Channel.CreateBounded<bool>(new
                System.Threading.Channels.BoundedChannelOptions(1)
                    { FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite });
            // Started inline, so the subscription is in place before the snapshot below.
            var pump = ((Func<Task>)(async () =>
            {
                try
                {
                    await foreach (var _ in bus.SubscribeAsync(e => JmapStateTracker.Concerns(e, user, owners), ct))
                        signals.Writer.TryWrite(true);
                }
                catch (OperationCanceledException) { }
            }))();

            var last = await tracker.StatesAsync(user, ct);

            // A stale client pushState gets one StateChange at once, diffed against nothing. A
            // matching pushState sends nothing.
            if (clientPushState is not null && clientPushState != JmapStateTracker.PushStateOf(last))
                await send(new JsonObject
                {
                    ["@type"] = "StateChange",
                    ["changed"] = JmapStateTracker.Diff(null, last, types),
                    ["pushState"] = JmapStateTracker.PushStateOf(last),
                });

            while (await signals.Reader.WaitToReadAsync(ct))
            {
                // The signal is taken before the delay, so events arriving during the delay queue
                // one more round. If that round's diff is empty, nothing is sent.
                signals.Reader.TryRead(out _);
                // A short calm (a mass move saving thousands of mails – one transaction per
                // mail) becomes one diff instead of a StateChange per saved mail.
                await Task.Delay(200, ct);
                var current = await tracker.StatesAsync(user, ct);
                var diff = JmapStateTracker.Diff(last, current, types);
                // Last is advanced even when nothing changed, so the next diff starts from the
                // latest snapshot.
                last = current;
                if (diff.Count == 0) continue;
                await send(new JsonObject
                {
                    ["@type"] = "StateChange",
                    ["changed"] = diff,
                    ["pushState"] = JmapStateTracker.PushStateOf(current),
                });
            }
            await pump;
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
    }

    /// <summary>
    /// Always reports status 400. requestId is written as JSON null when absent.
    /// </summary>
    internal static JsonObject Error(string type, string detail, string? requestId = null)
        => new()
        {
            ["@type"] = "RequestError",
            ["requestId"] = requestId,
            ["type"] = type,
            ["status"] = 400,
            ["detail"] = detail,
        };
}
