#nullable disable
namespace Microsoft.AspNetCore.Http.Generated
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Primitives;
    using Evribex.Core.Abstractions;
    using Evribex.Core.Events;
    using Evribex.Security.Auth;
    using Evribex.Server.Endpoints;
    using Evribex.Server.Services;

    internal static partial class GeneratedRouteBuilderExtensionsCore
    {
        private sealed partial class DavRouteClosure
        {
            internal async Task RequestHandler(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                StringValues davPath_RouteOrQueryValue = davPath_RouteOrQueryResolver(httpContext);
                string davPath_local = davPath_RouteOrQueryValue.Count > 0 ? (string)davPath_RouteOrQueryValue : null;
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, blobStore_local) = await blobStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, eventBus_local) = await eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }
                var (isResolved2, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved2)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(davPath_local, http_local, store_local, blobStore_local, eventBus_local, auth_local, cancellationToken_local);
                var awaitedResult = await result;

                if (awaitedResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                await ExecuteAsyncExplicit(awaitedResult, httpContext);
            }

            internal async Task RequestHandlerFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                StringValues davPath_RouteOrQueryValue = davPath_RouteOrQueryResolver(httpContext);
                string davPath_local = davPath_RouteOrQueryValue.Count > 0 ? (string)davPath_RouteOrQueryValue : null;
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, blobStore_local) = await blobStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, eventBus_local) = await eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }
                var (isResolved2, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved2)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object result = await filteredInvocation(EndpointFilterInvocationContext.Create(httpContext, davPath_local, http_local, store_local, blobStore_local, eventBus_local, auth_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class ListMessagesRouteClosure
        {
            public Func<Guid?, string, string, string, int?, int?, HttpContext, IMailStore, WebAuthnAndStepUpService, MessageTraceService, CancellationToken, Task<IResult>> handler;
            public Func<HttpContext, StringValues> tenantId_RouteOrQueryResolver;
            public Func<HttpContext, StringValues> direction_RouteOrQueryResolver;
            public Func<HttpContext, StringValues> status_RouteOrQueryResolver;
            public Func<HttpContext, StringValues> q_RouteOrQueryResolver;
            public Func<HttpContext, StringValues> hours_RouteOrQueryResolver;
            public Func<HttpContext, StringValues> limit_RouteOrQueryResolver;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, MessageTraceService)>> traceService_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object> EvaluateFilter(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                var result = handler(
                    ic.GetArgument<Guid?>(0),
                    ic.GetArgument<string>(1),
                    ic.GetArgument<string>(2),
                    ic.GetArgument<string>(3),
                    ic.GetArgument<int?>(4),
                    ic.GetArgument<int?>(5),
                    ic.GetArgument<HttpContext>(6),
                    ic.GetArgument<IMailStore>(7),
                    ic.GetArgument<WebAuthnAndStepUpService>(8),
                    ic.GetArgument<MessageTraceService>(9),
                    ic.GetArgument<CancellationToken>(10));
                return await result;
            }

            internal async Task RequestHandler(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                var (tenantId_local, direction_local, status_local, q_local, hours_local, limit_local) = ReadQueryValues(httpContext, ref wasParamCheckFailure);
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, traceService_local) = await traceService_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(tenantId_local, direction_local, status_local, q_local, hours_local, limit_local, http_local, store_local, auth_local, traceService_local, cancellationToken_local);
                var awaitedResult = await result;

                if (awaitedResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                await ExecuteAsyncExplicit(awaitedResult, httpContext);
            }

            internal async Task RequestHandlerFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                var (tenantId_local, direction_local, status_local, q_local, hours_local, limit_local) = ReadQueryValues(httpContext, ref wasParamCheckFailure);
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, traceService_local) = await traceService_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                var invocationContext = new DefaultEndpointFilterInvocationContext(httpContext, tenantId_local, direction_local, status_local, q_local, hours_local, limit_local, http_local, store_local, auth_local, traceService_local, cancellationToken_local);
                object result = await filteredInvocation(invocationContext);

                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }

            private (Guid? tenantId, string direction, string status, string q, int? hours, int? limit) ReadQueryValues(HttpContext httpContext, ref bool wasParamCheckFailure)
            {
                StringValues tenantId_RouteOrQueryValue = tenantId_RouteOrQueryResolver(httpContext);
                string tenantId_RouteOrQueryStr = tenantId_RouteOrQueryValue.Count > 0 ? (string)tenantId_RouteOrQueryValue : null;
                Guid? tenantId_local = default;
                if (TryParseExplicit<Guid>(tenantId_RouteOrQueryStr, CultureInfo.InvariantCulture, out var tenantId_RouteOrQuery))
                {
                    tenantId_local = tenantId_RouteOrQuery;
                }
                else if (string.IsNullOrEmpty(tenantId_RouteOrQueryStr))
                {
                    tenantId_local = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }

                StringValues direction_RouteOrQueryValue = direction_RouteOrQueryResolver(httpContext);
                string direction_local = direction_RouteOrQueryValue.Count > 0 ? (string)direction_RouteOrQueryValue : null;
                StringValues status_RouteOrQueryValue = status_RouteOrQueryResolver(httpContext);
                string status_local = status_RouteOrQueryValue.Count > 0 ? (string)status_RouteOrQueryValue : null;
                StringValues q_RouteOrQueryValue = q_RouteOrQueryResolver(httpContext);
                string q_local = q_RouteOrQueryValue.Count > 0 ? (string)q_RouteOrQueryValue : null;

                StringValues hours_RouteOrQueryValue = hours_RouteOrQueryResolver(httpContext);
                string hours_RouteOrQueryStr = hours_RouteOrQueryValue.Count > 0 ? (string)hours_RouteOrQueryValue : null;
                int? hours_local = default;
                if (TryParseExplicit<int>(hours_RouteOrQueryStr, CultureInfo.InvariantCulture, out var hours_RouteOrQuery))
                {
                    hours_local = hours_RouteOrQuery;
                }
                else if (string.IsNullOrEmpty(hours_RouteOrQueryStr))
                {
                    hours_local = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }

                StringValues limit_RouteOrQueryValue = limit_RouteOrQueryResolver(httpContext);
                string limit_RouteOrQueryStr = limit_RouteOrQueryValue.Count > 0 ? (string)limit_RouteOrQueryValue : null;
                int? limit_local = default;
                if (TryParseExplicit<int>(limit_RouteOrQueryStr, CultureInfo.InvariantCulture, out var limit_RouteOrQuery))
                {
                    limit_local = limit_RouteOrQuery;
                }
                else if (string.IsNullOrEmpty(limit_RouteOrQueryStr))
                {
                    limit_local = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }

                return (tenantId_local, direction_local, status_local, q_local, hours_local, limit_local);
            }
        }

        private sealed class MessageHrefRouteClosure
        {
            public Func<string, HttpContext, IMailStore, WebAuthnAndStepUpService, CancellationToken, Task<IResult>> handler;
            public Func<HttpContext, StringValues> hrefName_RouteOrQueryResolver;
            public LogOrThrowExceptionHelper logOrThrowExceptionHelper;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object> EvaluateFilter(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                var result = handler(
                    ic.GetArgument<string>(0),
                    ic.GetArgument<HttpContext>(1),
                    ic.GetArgument<IMailStore>(2),
                    ic.GetArgument<WebAuthnAndStepUpService>(3),
                    ic.GetArgument<CancellationToken>(4));
                return await result;
            }

            internal async Task RequestHandler(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                StringValues hrefName_RouteOrQueryValue = hrefName_RouteOrQueryResolver(httpContext);
                if (hrefName_RouteOrQueryValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("string", "hrefName", "route or query string");
                }
                string hrefName_local = (string)hrefName_RouteOrQueryValue;
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(hrefName_local, http_local, store_local, auth_local, cancellationToken_local);
                var awaitedResult = await result;

                if (awaitedResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                await ExecuteAsyncExplicit(awaitedResult, httpContext);
            }

            internal async Task RequestHandlerFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                StringValues hrefName_RouteOrQueryValue = hrefName_RouteOrQueryResolver(httpContext);
                if (hrefName_RouteOrQueryValue.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("string", "hrefName", "route or query string");
                }
                string hrefName_local = (string)hrefName_RouteOrQueryValue;
                var http_local = httpContext;
                var (isResolved, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var (isResolved0, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object result = await filteredInvocation(EndpointFilterInvocationContext.Create(httpContext, hrefName_local, http_local, store_local, auth_local, cancellationToken_local));

                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class ContactUpsertRouteClosure
        {
            public Func<WebmailContactUpsertDto, HttpContext, IMailStore, IMailEventBus, WebAuthnAndStepUpService, CancellationToken, Task<IResult>> handler;
            public Func<HttpContext, bool, ValueTask<(bool, WebmailContactUpsertDto)>> req_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, IMailEventBus)>> eventBus_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object> EvaluateFilter(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                var result = handler(
                    ic.GetArgument<WebmailContactUpsertDto>(0),
                    ic.GetArgument<HttpContext>(1),
                    ic.GetArgument<IMailStore>(2),
                    ic.GetArgument<IMailEventBus>(3),
                    ic.GetArgument<WebAuthnAndStepUpService>(4),
                    ic.GetArgument<CancellationToken>(5));
                return await result;
            }

            internal async Task RequestHandler(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                var (isResolved, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var http_local = httpContext;
                var (isResolved0, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, eventBus_local) = await eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }
                var (isResolved2, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved2)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(req_local, http_local, store_local, eventBus_local, auth_local, cancellationToken_local);
                var awaitedResult = await result;

                if (awaitedResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                await ExecuteAsyncExplicit(awaitedResult, httpContext);
            }

            internal async Task RequestHandlerFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                var (isResolved, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved)
                {
                    return;
                }
                var http_local = httpContext;
                var (isResolved0, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved0)
                {
                    return;
                }
                var (isResolved1, eventBus_local) = await eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved1)
                {
                    return;
                }
                var (isResolved2, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isResolved2)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object result = await filteredInvocation(EndpointFilterInvocationContext.Create(httpContext, req_local, http_local, store_local, eventBus_local, auth_local, cancellationToken_local));

                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
    }
}
