/*
 * Binds HTTP requests to operator endpoint handlers in ASP.NET Core minimal APIs. Each nested
 * class holds a handler delegate and resolver delegates that pull route or query values, a request
 * DTO and the store, auth, booking, spam-guard or directory objects out of the HttpContext. The
 * direct entry points bind arguments in a fixed order, answer a bare 400 on a bad parameter, and
 * otherwise await the handler and execute its IResult. The filtered entry points bind the same way
 * but pass the arguments, packed into an EndpointFilterInvocationContext, to filteredInvocation.
 * The Filter…Handler methods have the EndpointFilterDelegate shape: they read the arguments back
 * by position and call the handler unless the response status is already 400.
 */
namespace Microsoft.AspNetCore.Http.Generated
{
    internal static partial class GeneratedRequestDelegates
    {
        private sealed partial class IdRouteEndpoint
        {
            /// <summary>
            /// Filtered entry point for the id-based route. It binds id, then resolves store, auth
            /// and booking in that order. It runs filteredInvocation even when id is missing; in
            /// that case the response already carries status 400, so the filters see the failed
            /// binding.
            /// </summary>
            internal async System.Threading.Tasks.Task InvokeWithIdAndServices(HttpContext httpContext)
            {
                // Records a bad parameter without stopping, so the remaining resolvers still run
                // before the 400 outcome is applied further down.
                bool wasParamCheckFailure = false;
                // The resolver yields StringValues from the route or query string. A Count of 0
                // means no value was supplied in either place.
                Microsoft.Extensions.Primitives.StringValues id_RouteValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // Reports the missing required parameter through logOrThrowExceptionHelper.
                    // The method does not return here, so binding of the other arguments goes on.
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("string", "id", "route or query string");
                }
                // The StringValues-to-string conversion yields null for zero values and joins
                // several values with commas. For example, ?id=a&id=b becomes "a,b".
                string id_local = (string)id_RouteValues;
                HttpContext http_local = httpContext;
                // Each resolver returns a pair: Item1 says whether a value was produced and Item2
                // holds it. When Item1 is false, the request ends without invoking filters or the
                // handler, and no status is set here.
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                // RequestAborted is cancelled if the client disconnects. It is passed on so the
                // handler can stop work for a request nobody is waiting on.
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                // No return follows the 400 in this filtered path. The filter chain still runs,
                // and the pre-set status is how the terminal step can tell that binding failed.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // The generic type order in Create fixes the argument positions: id is 0, http 1,
                // store 2, auth 3, booking 4 and token 5. Any code that reads them back with
                // GetArgument must use the same indices.
                object result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<string, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, System.Threading.CancellationToken>(httpContext, id_local, http_local, store_local, auth_local, booking_local, token_local)));
                // A null result from the filter chain leaves the response as the filters and
                // handler left it. Only a non-null value is handed to ExecuteReturnAsync together
                // with objectJsonTypeInfo.
                if (result != null)
                {
                    await GeneratedRequestDelegates.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Endpoint whose handler takes an optional boolean, named past, from the route or query
        /// string, plus the store, auth and booking objects. Binding treats a missing or empty
        /// value as null and any other unparseable text as a 400.
        /// </summary>
        private sealed class OptionalFlagEndpoint
        {
            /// <summary>
            /// Target delegate. Its first parameter is bool? so that "not given" stays distinct
            /// from false; it must return a non-null IResult on the direct path.
            /// </summary>
            public System.Func<bool?, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            /// <summary>
            /// Supplies the raw route or query values for past. An empty StringValues means the
            /// parameter is absent.
            /// </summary>
            public System.Func<HttpContext, Microsoft.Extensions.Primitives.StringValues> past_RouteOrQueryResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.BookingService>>> booking_JsonBodyOrServiceResolver;
            /// <summary>
            /// Filter pipeline entry used only by HandleOptionalFlagRouteFiltered. It receives the
            /// packed invocation context and returns the object to write.
            /// </summary>
            public EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// Type metadata handed to ExecuteReturnAsync when the filtered path gets a non-null
            /// result.
            /// </summary>
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Terminal filter step. A 400 status set during binding, or by an earlier filter,
            /// short-circuits to Results.Empty, which writes nothing and leaves the 400 in place.
            /// Otherwise it unpacks positions 0–5 and awaits the handler.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> FilterOptionalFlagHandler(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                return await handler(ic.GetArgument<bool?>(0), ic.GetArgument<HttpContext>(1), ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(2), ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(3), ic.GetArgument<Evribex.Server.Services.BookingService>(4), ic.GetArgument<System.Threading.CancellationToken>(5));
            }

            /// <summary>
            /// Direct entry point, used without filters. Parses past, resolves store, auth and
            /// booking, returns a bare 400 on a parse failure, and otherwise executes the handler's
            /// IResult.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleOptionalFlagRoute(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                Microsoft.Extensions.Primitives.StringValues past_RouteValues = past_RouteOrQueryResolver(httpContext);
                // Takes the combined string only when at least one value exists. Otherwise it
                // passes null, which the parse below rejects and the empty check then accepts.
                string past_RawArgumentString_local = past_RouteValues.Count > 0 ? (string)past_RouteValues : null;
                bool? past_local = default(bool?);
                // Parses with the invariant culture so the result does not depend on the server's
                // regional settings.
                if (GeneratedRequestDelegates.TryParseExplicit<bool>(past_RawArgumentString_local, System.Globalization.CultureInfo.InvariantCulture, out bool past_Parsed_local))
                {
                    past_local = past_Parsed_local;
                }
                else if (string.IsNullOrEmpty(past_RawArgumentString_local))
                {
                    // Absent or empty input, such as no past key or ?past=, binds as null rather
                    // than false and is not an error.
                    past_local = default(bool?);
                }
                else
                {
                    // Text that is present but fails to parse as a boolean is flagged. The
                    // resolvers below still run before the 400 is applied.
                    wasParamCheckFailure = true;
                }
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                // The direct path returns immediately with a bodyless 400, so the handler never
                // sees a malformed past.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                IResult result = await handler(past_local, http_local, store_local, auth_local, booking_local, token_local);
                // A null IResult from the handler is treated as a programming error and raised as
                // InvalidOperationException, not written as an empty response.
                if ((object)result == null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                // Runs the IResult against the response; this is where the status, headers and
                // body are produced.
                await GeneratedRequestDelegates.ExecuteAsyncExplicit(result, httpContext);
            }

            /// <summary>
            /// Filtered twin of HandleOptionalFlagRoute. Parsing and resolution are identical, but
            /// the outcome goes through filteredInvocation instead of a direct handler call.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleOptionalFlagRouteFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                Microsoft.Extensions.Primitives.StringValues past_RouteValues = past_RouteOrQueryResolver(httpContext);
                string past_RawArgumentString_local = past_RouteValues.Count > 0 ? (string)past_RouteValues : null;
                bool? past_local = default(bool?);
                // Traced cases: "true" parses to true; no value gives null via the IsNullOrEmpty
                // branch; a non-boolean word fails both checks and sets the flag.
                if (GeneratedRequestDelegates.TryParseExplicit<bool>(past_RawArgumentString_local, System.Globalization.CultureInfo.InvariantCulture, out bool past_Parsed_local))
                {
                    past_local = past_Parsed_local;
                }
                else if (string.IsNullOrEmpty(past_RawArgumentString_local))
                {
                    past_local = default(bool?);
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                // Sets 400 but keeps going, unlike the direct path. FilterOptionalFlagHandler
                // checks this status and returns Results.Empty instead of calling the handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // Type order here matches the GetArgument indices in FilterOptionalFlagHandler:
                // past is 0 as bool?, http 1, store 2, auth 3, booking 4, token 5.
                object result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<bool?, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, System.Threading.CancellationToken>(httpContext, past_local, http_local, store_local, auth_local, booking_local, token_local)));
                if (result != null)
                {
                    await GeneratedRequestDelegates.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Endpoint that binds a required id from the route or query string and a BookingCancelDto
        /// through req_JsonBodyOrServiceResolver, then resolves the store, auth and booking
        /// objects.
        /// </summary>
        private sealed class BookingCancelEndpoint
        {
            /// <summary>
            /// Handler taking id, the cancel DTO, the context, three resolved objects and the abort
            /// token; it must return a non-null IResult on the direct path.
            /// </summary>
            public System.Func<string, Evribex.Server.Endpoints.BookingCancelDto, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            public System.Func<HttpContext, Microsoft.Extensions.Primitives.StringValues> id_RouteOrQueryResolver;
            /// <summary>
            /// Receives the report when id is missing, through RequiredParameterNotProvided.
            /// </summary>
            public JsonBodyResolverContext logOrThrowExceptionHelper;
            /// <summary>
            /// Resolver for the BookingCancelDto. It is called with true as its second argument,
            /// unlike the other resolvers in this file.
            /// </summary>
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Endpoints.BookingCancelDto>>> req_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.BookingService>>> booking_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Terminal filter step for the cancel route. Index 0 is the id string and 1 the DTO;
            /// the remaining indices follow the order used in HandleIdBookingCancelFiltered.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> FilterIdBookingCancelHandler(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                return await handler(ic.GetArgument<string>(0), ic.GetArgument<Evribex.Server.Endpoints.BookingCancelDto>(1), ic.GetArgument<HttpContext>(2), ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(3), ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(4), ic.GetArgument<Evribex.Server.Services.BookingService>(5), ic.GetArgument<System.Threading.CancellationToken>(6));
            }

            /// <summary>
            /// Direct entry point for the cancel route. A missing id is only flagged at first, so
            /// the DTO and services are still resolved before the 400 return.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleIdBookingCancel(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                Microsoft.Extensions.Primitives.StringValues id_RouteValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    // Binding continues after the report, so a missing id and a failing DTO
                    // resolver can occur on the same request. The DTO resolver's early return then
                    // takes precedence over the 400.
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("string", "id", "route or query string");
                }
                string id_local = (string)id_RouteValues;
                // The DTO is resolved before the services. If its resolver reports failure, the
                // request ends here and no service resolver runs.
                System.ValueTuple<bool, Evribex.Server.Endpoints.BookingCancelDto> reqOrExitResult = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!reqOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Endpoints.BookingCancelDto req_local = reqOrExitResult.Item2;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                // Applies the deferred id failure: a bodyless 400, with the handler never called.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // Arguments are passed in the handler's declared order, with id_local and
                // req_local first.
                IResult result = await handler(id_local, req_local, http_local, store_local, auth_local, booking_local, token_local);
                if ((object)result == null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await GeneratedRequestDelegates.ExecuteAsyncExplicit(result, httpContext);
            }

            /// <summary>
            /// Filtered twin of HandleIdBookingCancel. Both paths bind the same arguments in the
            /// same order; the difference is that a missing id reaches the filters with status 400
            /// instead of ending the request.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleIdBookingCancelFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                Microsoft.Extensions.Primitives.StringValues id_RouteValues = id_RouteOrQueryResolver(httpContext);
                if (id_RouteValues.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("string", "id", "route or query string");
                }
                string id_local = (string)id_RouteValues;
                // The same DTO resolution, with the same true flag, as the direct path; a failed
                // result still ends the request before any filter runs.
                System.ValueTuple<bool, Evribex.Server.Endpoints.BookingCancelDto> reqOrExitResult = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!reqOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Endpoints.BookingCancelDto req_local = reqOrExitResult.Item2;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                // Pre-sets 400 and lets the pipeline run; FilterIdBookingCancelHandler then
                // answers Results.Empty.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // Seven packed arguments: id 0, DTO 1, http 2, store 3, auth 4, booking 5, token
                // 6. Changing this order requires changing FilterIdBookingCancelHandler to match.
                object result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<string, Evribex.Server.Endpoints.BookingCancelDto, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, System.Threading.CancellationToken>(httpContext, id_local, req_local, http_local, store_local, auth_local, booking_local, token_local)));
                // Only a non-null filter result is written through ExecuteReturnAsync.
                if (result != null)
                {
                    await GeneratedRequestDelegates.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Endpoint with no route or query parameters. Its handler receives the context, the store,
        /// the auth service, a SpamGuardSettingsService and the abort token.
        /// </summary>
        private sealed class SpamGuardEndpoint
        {
            public System.Func<HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.SpamGuardSettingsService, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.SpamGuardSettingsService>>> spamGuard_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Terminal filter step. Positions are http 0, store 1, auth 2, spam-guard settings 3
            /// and token 4; a 400 already on the response short-circuits to Results.Empty.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> FilterSpamGuardHandler(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                return await handler(ic.GetArgument<HttpContext>(0), ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(1), ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(2), ic.GetArgument<Evribex.Server.Services.SpamGuardSettingsService>(3), ic.GetArgument<System.Threading.CancellationToken>(4));
            }

            /// <summary>
            /// Direct entry point. Resolves store, then auth, then the spam-guard settings,
            /// stopping at the first resolver that reports failure, then awaits the handler.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleSpamGuard(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                // Resolved last. A failure here ends the request after store and auth have already
                // been resolved.
                System.ValueTuple<bool, Evribex.Server.Services.SpamGuardSettingsService> spamGuardOrExitResult = await spamGuard_JsonBodyOrServiceResolver(httpContext, false);
                if (!spamGuardOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.SpamGuardSettingsService spamGuard_local = spamGuardOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // The handler's IResult is checked for null before execution, as on the other
                // direct paths.
                IResult result = await handler(http_local, store_local, auth_local, spamGuard_local, token_local);
                if ((object)result == null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await GeneratedRequestDelegates.ExecuteAsyncExplicit(result, httpContext);
            }

            /// <summary>
            /// Filtered twin of HandleSpamGuard. It uses the same resolver order and ends in
            /// filteredInvocation with five packed arguments.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleSpamGuardFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.SpamGuardSettingsService> spamGuardOrExitResult = await spamGuard_JsonBodyOrServiceResolver(httpContext, false);
                if (!spamGuardOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.SpamGuardSettingsService spamGuard_local = spamGuardOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // The context appears twice in the Create call: first as the invocation's
                // HttpContext, then as argument 0 that the handler receives.
                object result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.SpamGuardSettingsService, System.Threading.CancellationToken>(httpContext, http_local, store_local, auth_local, spamGuard_local, token_local)));
                if (result != null)
                {
                    await GeneratedRequestDelegates.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Endpoint whose handler needs four resolved objects: store, auth, booking and a
        /// DirectoryService, plus the context and abort token. It has no route or query parameters.
        /// </summary>
        private sealed class DirectoryEndpoint
        {
            public System.Func<HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, Evribex.Server.Services.DirectoryService, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.BookingService>>> booking_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.DirectoryService>>> directory_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Terminal filter step. DirectoryService sits at index 4 and the token at 5; a
            /// response already at 400 yields Results.Empty without calling the handler.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> FilterDirectoryHandler(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                return await handler(ic.GetArgument<HttpContext>(0), ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(1), ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(2), ic.GetArgument<Evribex.Server.Services.BookingService>(3), ic.GetArgument<Evribex.Server.Services.DirectoryService>(4), ic.GetArgument<System.Threading.CancellationToken>(5));
            }

            /// <summary>
            /// Direct entry point. Four resolvers run in sequence, store, auth, booking, directory,
            /// and the first one reporting failure ends the request.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleDirectory(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                // The directory resolver runs only after store, auth and booking have all
                // succeeded.
                System.ValueTuple<bool, Evribex.Server.Services.DirectoryService> directoryOrExitResult = await directory_JsonBodyOrServiceResolver(httpContext, false);
                if (!directoryOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.DirectoryService directory_local = directoryOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // Argument order matches the handler field's Func signature: context, store, auth,
                // booking, directory, token.
                IResult result = await handler(http_local, store_local, auth_local, booking_local, directory_local, token_local);
                if ((object)result == null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await GeneratedRequestDelegates.ExecuteAsyncExplicit(result, httpContext);
            }

            /// <summary>
            /// Filtered twin of HandleDirectory. It differs only in invoking filteredInvocation
            /// with the packed arguments and writing a non-null result through ExecuteReturnAsync.
            /// </summary>
            internal async System.Threading.Tasks.Task HandleDirectoryFiltered(HttpContext httpContext)
            {
                bool wasParamCheckFailure = false;
                HttpContext http_local = httpContext;
                System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore> storeOrExitResult = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!storeOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Core.Abstractions.IMailStore store_local = storeOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService> authOrExitResult = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!authOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Security.Auth.WebAuthnAndStepUpService auth_local = authOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.BookingService> bookingOrExitResult = await booking_JsonBodyOrServiceResolver(httpContext, false);
                if (!bookingOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.BookingService booking_local = bookingOrExitResult.Item2;
                System.ValueTuple<bool, Evribex.Server.Services.DirectoryService> directoryOrExitResult = await directory_JsonBodyOrServiceResolver(httpContext, false);
                if (!directoryOrExitResult.Item1)
                {
                    return;
                }
                Evribex.Server.Services.DirectoryService directory_local = directoryOrExitResult.Item2;
                System.Threading.CancellationToken token_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // The Create type order must mirror the GetArgument indices in
                // FilterDirectoryHandler: http 0, store 1, auth 2, booking 3, directory 4, token
                // 5.
                object result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.BookingService, Evribex.Server.Services.DirectoryService, System.Threading.CancellationToken>(httpContext, http_local, store_local, auth_local, booking_local, directory_local, token_local)));
                // A null result leaves the response as the filters produced it; otherwise
                // objectJsonTypeInfo goes along to ExecuteReturnAsync.
                if (result != null)
                {
                    await GeneratedRequestDelegates.ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
    }
}
