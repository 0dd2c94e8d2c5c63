#nullable enable

namespace Microsoft.AspNetCore.Http.Generated
{
    using global::System;
    using global::System.Globalization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.Extensions.Primitives;
    using global::Evribex.Core.Abstractions;
    using global::Evribex.Security.Auth;
    using global::Evribex.Server.Endpoints;
    using global::Evribex.Server.Services;

    internal static partial class aww
    {
        private sealed partial class bye
        {
            internal async Task axpy(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "req" is read from the JSON request body
                var (isSuccessful_req, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                // A false result means the body resolver has already written its own failure
                // response, so the method stops without setting a status.
                if (!isSuccessful_req)
                {
                    return;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // Arguments are packed in the handler's parameter order; axpz-style filter targets
                // read them back by position, so index 0 must stay the body DTO and index 5 the
                // token.
                var ret = await filteredInvocation(EndpointFilterInvocationContext.Create<ArchiveMessagesDto?, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken>(httpContext, req_local, http_local, store_local, auth_local, archive_local, ct_local));

                // A null return means a filter or handler produced nothing to write, and the
                // response is left as the pipeline set it.
                if (ret is not null)
                {
                    // Non-IResult values are serialized as JSON through the object type info;
                    // IResult values are executed directly.
                    await ExecuteReturnAsync(ret, httpContext, objectJsonTypeInfo);
                }

            }
        }

        /// <summary>
        /// Holds the handler, resolvers and filter pipeline for endpoints taking a Guid folderId
        /// from the route or query plus the store, step-up auth and archive services. axqa is the
        /// path without filters and axqb the filtered path.
        /// </summary>
        private sealed class byf
        {
            public Func<Guid, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken, Task<IResult>> handler = null!;
            public Func<HttpContext, StringValues> folderId_RouteOrQueryResolver = null!;
            public axa logOrThrowExceptionHelper = null!;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, OnlineArchiveService)>> archive_JsonBodyOrServiceResolver = null!;
            public EndpointFilterDelegate filteredInvocation = null!;
            public JsonTypeInfo<object> objectJsonTypeInfo = null!;

            internal async ValueTask<object?> axpz(EndpointFilterInvocationContext ic)
            {
                // A 400 here means a route or query value failed to bind in the filtered path,
                // which sets the status but still runs the filter pipeline; returning
                // Results.Empty keeps the handler from running with a default Guid.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                // Indexes and types must mirror the Create call in axqb; a mismatch makes
                // GetArgument throw at run time instead of failing to compile.
                var result = handler(ic.GetArgument<Guid>(0), ic.GetArgument<HttpContext>(1), ic.GetArgument<IMailStore>(2), ic.GetArgument<WebAuthnAndStepUpService>(3), ic.GetArgument<OnlineArchiveService>(4), ic.GetArgument<CancellationToken>(5));
                return await result;
            }

            internal async Task axqa(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "folderId" is read from path or query string
                var folderId_raw = folderId_RouteOrQueryResolver(httpContext);

                // A count of zero means neither the route nor the query had the key; a present but
                // empty value passes this check and is caught by neither check, binding as
                // Guid.Empty.
                if (folderId_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // rawInput was StringValues.Empty
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "folderId", "route or query string");
                }

                var folderId_raw2 = (string?)folderId_raw;
                // The parse failure only counts when the raw text is non-empty. An absent value is
                // already flagged by the count check above, so this avoids logging it twice; on
                // failure folderId_local is Guid.Empty and must not reach the handler.
                if (!TryParseExplicit<Guid>(folderId_raw2, CultureInfo.InvariantCulture, out var folderId_local) && !string.IsNullOrEmpty(folderId_raw2))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "folderId", folderId_raw2);
                    wasParamCheckFailure = true;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                // On a false result from a service resolver the request ends here, before the 400
                // check, even when folderId failed to bind.
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                // Unlike the filtered path, this path returns before the handler with only the 400
                // status set and no body, so the handler never sees an unbound Guid.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(folderId_local, http_local, store_local, auth_local, archive_local, ct_local);
                var earlyReturn = await result;
                // A null IResult cannot be written to the response, so it is raised as a server
                // error rather than sending an empty 200.
                if (earlyReturn == null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(earlyReturn, httpContext);
            }

            internal async Task axqb(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "folderId" is read from path or query string
                var folderId_raw = folderId_RouteOrQueryResolver(httpContext);

                if (folderId_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // rawInput was StringValues.Empty
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "folderId", "route or query string");
                }

                var folderId_raw2 = (string?)folderId_raw;
                if (!TryParseExplicit<Guid>(folderId_raw2, CultureInfo.InvariantCulture, out var folderId_local) && !string.IsNullOrEmpty(folderId_raw2))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "folderId", folderId_raw2);
                    wasParamCheckFailure = true;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                // The status is set but control falls through, so endpoint filters still run on
                // bad input; axpz checks for this 400 and skips the handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // Argument order here must match the GetArgument indexes in axpz: 0 folderId, 1
                // HttpContext, 2 store, 3 auth, 4 archive, 5 cancellation token.
                var ret = await filteredInvocation(EndpointFilterInvocationContext.Create<Guid, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken>(httpContext, folderId_local, http_local, store_local, auth_local, archive_local, ct_local));

                if (ret is not null)
                {
                    await ExecuteReturnAsync(ret, httpContext, objectJsonTypeInfo);
                }

            }
        }

        /// <summary>
        /// Same layout for endpoints whose input is an ArchiveNeverDto body and which take no route
        /// value. axqd runs without filters and axqe through them.
        /// </summary>
        private sealed class byg
        {
            public Func<ArchiveNeverDto?, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken, Task<IResult>> handler = null!;
            public Func<HttpContext, bool, ValueTask<(bool, ArchiveNeverDto?)>> req_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, OnlineArchiveService)>> archive_JsonBodyOrServiceResolver = null!;
            public EndpointFilterDelegate filteredInvocation = null!;
            public JsonTypeInfo<object> objectJsonTypeInfo = null!;

            internal async ValueTask<object?> axqc(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                var result = handler(ic.GetArgument<ArchiveNeverDto?>(0), ic.GetArgument<HttpContext>(1), ic.GetArgument<IMailStore>(2), ic.GetArgument<WebAuthnAndStepUpService>(3), ic.GetArgument<OnlineArchiveService>(4), ic.GetArgument<CancellationToken>(5));
                return await result;
            }

            internal async Task axqd(HttpContext httpContext)
            {
                // Stays false here because the only bound input is the body, whose resolver
                // handles its own failures, so the 400 branch below never fires.
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "req" is read from the JSON request body

                var (isSuccessful_req, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_req)
                {
                    return;
                }
                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(req_local, http_local, store_local, auth_local, archive_local, ct_local);
                var earlyReturn = await result;
                if (earlyReturn == null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(earlyReturn, httpContext);
            }

            internal async Task axqe(HttpContext httpContext)
            {
                // Never set in this method, so filters always see the status the body resolver
                // left.
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "req" is read from the JSON request body

                var (isSuccessful_req, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_req)
                {
                    return;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                var ret = await filteredInvocation(EndpointFilterInvocationContext.Create<ArchiveNeverDto?, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken>(httpContext, req_local, http_local, store_local, auth_local, archive_local, ct_local));

                if (ret is not null)
                {
                    await ExecuteReturnAsync(ret, httpContext, objectJsonTypeInfo);
                }

            }
        }

        /// <summary>
        /// Same as byf, with the Guid named id instead of folderId.
        /// </summary>
        private sealed class byh
        {
            public Func<Guid, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken, Task<IResult>> handler = null!;
            public Func<HttpContext, StringValues> id_RouteOrQueryResolver = null!;
            public axa logOrThrowExceptionHelper = null!;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, OnlineArchiveService)>> archive_JsonBodyOrServiceResolver = null!;
            public EndpointFilterDelegate filteredInvocation = null!;
            public JsonTypeInfo<object> objectJsonTypeInfo = null!;

            internal async ValueTask<object?> axqf(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                var result = handler(ic.GetArgument<Guid>(0), ic.GetArgument<HttpContext>(1), ic.GetArgument<IMailStore>(2), ic.GetArgument<WebAuthnAndStepUpService>(3), ic.GetArgument<OnlineArchiveService>(4), ic.GetArgument<CancellationToken>(5));
                return await result;
            }

            /// <summary>
            /// Path without filters: an absent or unparsable id ends in a bare 400 after all
            /// services are resolved.
            /// </summary>
            internal async Task axqg(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "id" is read from path or query string
                var id_raw = id_RouteOrQueryResolver(httpContext);

                if (id_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // rawInput was StringValues.Empty
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                var id_raw2 = (string?)id_raw;
                if (!TryParseExplicit<Guid>(id_raw2, CultureInfo.InvariantCulture, out var id_local) && !string.IsNullOrEmpty(id_raw2))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_raw2);
                    wasParamCheckFailure = true;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(id_local, http_local, store_local, auth_local, archive_local, ct_local);
                var earlyReturn = await result;
                if (earlyReturn == null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(earlyReturn, httpContext);
            }

            /// <summary>
            /// Filtered path: a bad id marks the response 400, and axqf then returns Results.Empty
            /// instead of calling the handler.
            /// </summary>
            internal async Task axqh(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter named "id" is read from path or query string
                var id_raw = id_RouteOrQueryResolver(httpContext);

                if (id_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // rawInput was StringValues.Empty
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                var id_raw2 = (string?)id_raw;
                if (!TryParseExplicit<Guid>(id_raw2, CultureInfo.InvariantCulture, out var id_local) && !string.IsNullOrEmpty(id_raw2))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_raw2);
                    wasParamCheckFailure = true;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // Argument order must match the GetArgument indexes in axqf, with id at position
                // 0.
                var ret = await filteredInvocation(EndpointFilterInvocationContext.Create<Guid, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken>(httpContext, id_local, http_local, store_local, auth_local, archive_local, ct_local));

                if (ret is not null)
                {
                    await ExecuteReturnAsync(ret, httpContext, objectJsonTypeInfo);
                }

            }
        }

        private sealed partial class byi
        {
            public Func<Guid, AdminUserArchiveDto?, HttpContext, IMailStore, WebAuthnAndStepUpService, OnlineArchiveService, CancellationToken, Task<IResult>> handler = null!;
            public Func<HttpContext, StringValues> id_RouteOrQueryResolver = null!;
            public axa logOrThrowExceptionHelper = null!;
            public Func<HttpContext, bool, ValueTask<(bool, AdminUserArchiveDto?)>> req_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, IMailStore)>> store_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver = null!;
            public Func<HttpContext, bool, ValueTask<(bool, OnlineArchiveService)>> archive_JsonBodyOrServiceResolver = null!;
            public EndpointFilterDelegate filteredInvocation = null!;
            public JsonTypeInfo<object> objectJsonTypeInfo = null!;

            internal async ValueTask<object?> axqi(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                // Seven arguments here: the route id comes first and the body DTO second, matching
                // handler's parameter order.
                var result = handler(ic.GetArgument<Guid>(0), ic.GetArgument<AdminUserArchiveDto?>(1), ic.GetArgument<HttpContext>(2), ic.GetArgument<IMailStore>(3), ic.GetArgument<WebAuthnAndStepUpService>(4), ic.GetArgument<OnlineArchiveService>(5), ic.GetArgument<CancellationToken>(6));
                return await result;
            }

            /// <summary>
            /// Binds a route or query id and a JSON body of AdminUserArchiveDto, then calls the
            /// handler directly. A bad id yields 400 only after the body and services have been
            /// resolved.
            /// </summary>
            internal async Task axqj(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;

                // Endpoint Parameter named "id" is read from path or query string
                var id_raw = id_RouteOrQueryResolver(httpContext);

                if (id_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // rawInput was StringValues.Empty
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                var id_raw2 = (string?)id_raw;
                if (!TryParseExplicit<Guid>(id_raw2, CultureInfo.InvariantCulture, out var id_local) && !string.IsNullOrEmpty(id_raw2))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_raw2);
                    wasParamCheckFailure = true;
                }

                // Endpoint Parameter named "req" is read from the JSON request body
                var (isSuccessful_req, req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_req)
                {
                    return;
                }

                // Endpoint Parameter named "http" Special Type is bound from the HttpContext
                var http_local = httpContext;
                // Endpoint Parameter named "store" is retrieved from the DI container
                var (isSuccessful_store, store_local) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_store)
                {
                    return;
                }

                // Endpoint Parameter named "auth" is retrieved from the DI container
                var (isSuccessful_auth, auth_local) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_auth)
                {
                    return;
                }

                // Endpoint Parameter named "archive" is retrieved from the DI container
                var (isSuccessful_archive, archive_local) = await archive_JsonBodyOrServiceResolver(httpContext, false);
                if (!isSuccessful_archive)
                {
                    return;
                }

                // Endpoint Parameter named "ct" Special Type is bound from the HttpContext
                var ct_local = httpContext.RequestAborted;

                // Returning here with no body keeps the default Guid out of the handler and out of
                // any archive change.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                var result = handler(id_local, req_local, http_local, store_local, auth_local, archive_local, ct_local);
                var earlyReturn = await result;
                if (earlyReturn == null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(earlyReturn, httpContext);
            }
        }
    }
}
