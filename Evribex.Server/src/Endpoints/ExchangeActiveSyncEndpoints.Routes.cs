using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Core.Events;
using Evribex.Protocols.Delivery;
using Evribex.Security.Auth;
using Evribex.Security.Outbound;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>
    /// Maps the ActiveSync endpoint (MS-ASHTTP) at /Microsoft-Server-ActiveSync. HandleEasAsync
    /// answers all three methods: OPTIONS with the capability headers, POST with the command named
    /// in the query, and a GET without a command with the identification page.
    /// </summary>
    public static void MapExchangeActiveSyncEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapMethods("/Microsoft-Server-ActiveSync", new[] { HttpMethods.Options, HttpMethods.Post, HttpMethods.Get }, (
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
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
            HandleEasAsync(http, store, blobStore, searchEngine, eventBus, auth, outboundGuard, deliveryPipeline,
                composeService, exceptionRecorder, loggerFactory.CreateLogger("Evribex.Server.Endpoints.ExchangeActiveSync"), ct));
    }
}
