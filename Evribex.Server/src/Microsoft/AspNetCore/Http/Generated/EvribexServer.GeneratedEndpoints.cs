/*
 * Turns an incoming HttpContext into typed arguments for endpoint delegates, runs them, and writes
 * what they return. Each handler class holds delegates in public fields that this code only reads:
 * resolvers that return a parameter's raw StringValues, resolvers that yield a service as a
 * (success, value) pair, the endpoint's own handler, and an EndpointFilterDelegate chain.
 * RequestHandler binds everything, answers 400 on a bad parameter, and otherwise calls handler and
 * executes the IResult it returns. RequestHandlerFiltered binds the same way but packs the
 * arguments into an EndpointFilterInvocationContext and runs the filter chain. At the end of that
 * chain, ExecuteAsync unpacks the arguments by position and skips handler once the status is
 * already 400.
 */
namespace Microsoft.AspNetCore.Http.Generated
{
    #nullable restore
    #pragma warning restore ASPDEPR002, ASPDEPR009, CS0618, CS0612, CS0234, CS0246

    internal static partial class GeneratedRouteBuilderExtensionsCore
    {
        private sealed partial class OutboundDlpRequestHandler
        {
            /// <summary>
            /// Unfiltered path: binds limit, action and q from the request, resolves three
            /// services, then calls handler directly and executes its IResult.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandler(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                // Binding errors are collected in this flag instead of returning at once, so every
                // parameter is parsed and every service resolved before the single 400 check
                // further down.
                var wasParamCheckFailure = false;
                // Endpoint Parameter: limit (Type = int?)
                var limit_RawValueString = limit_RouteOrQueryResolver(httpContext);
                // An absent key gives Count 0 and becomes null. Several values, such as
                // limit=1&limit=2, convert to the one string "1,2" because StringValues joins them
                // with commas, and that string then fails to parse.
                var limit_RawValueStringNonNull = limit_RawValueString.Count > 0 ? (string?)limit_RawValueString : null;
                var limit_Value = (int?)null;
                // Parsed with the invariant culture. Example: limit=25 yields 25. A missing or
                // empty value fails TryParse and falls to the next branch. limit=abc reaches the
                // else branch and flags a 400.
                if (TryParseExplicit<int>(limit_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var limit_Parsed))
                {
                    limit_Value = limit_Parsed;
                }
                else if (string.IsNullOrEmpty(limit_RawValueStringNonNull))
                {
                    // An optional int may be left out or sent empty; both cases bind to null
                    // rather than counting as a failure.
                    limit_Value = null;
                }
                else
                {
                    // Only a non-empty value that is not an int lands here. This branch makes no
                    // log call; it only marks the request for a 400.
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: action (Type = string?)
                var action_RawValueString = action_RouteOrQueryResolver(httpContext);
                var action_RawValueStringNonNull = action_RawValueString.Count > 0 ? (string?)action_RawValueString : null;
                // Optional string with no parsing, so any text passes. A key present with an empty
                // value binds to the empty string, not null.
                var action_Value = ((string?)action_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: q (Type = string?)
                var q_RawValueString = q_RouteOrQueryResolver(httpContext);
                var q_RawValueStringNonNull = q_RawValueString.Count > 0 ? (string?)q_RawValueString : null;
                var q_Value = ((string?)q_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    // When a resolver reports failure, the request ends here without this method
                    // setting a status; later resolvers and handler do not run.
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                // Endpoint Parameter: dlp (Type = Evribex.Server.Services.OutboundDlpService)
                var (dlp_Success, dlp_Value) = await dlp_JsonBodyOrServiceResolver(httpContext, false);
                if (!dlp_Success)
                {
                    return;
                }

                // Ties the handler's token to RequestAborted, so work inside handler can observe
                // the client disconnecting.
                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // Tested only after all services are resolved. A bad limit therefore still costs
                // the resolution work, but it never reaches handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    // Ends with a bare 400 and no body.
                    return;
                }
                // The argument order must match the parameter order of the handler delegate
                // exactly, since the values are passed by position.
                var result = handler(
                    limit_Value,
                    action_Value,
                    q_Value,
                    http_Value,
                    store_Value,
                    auth_Value,
                    dlp_Value,
                    cancellationToken_Value);
                global::Microsoft.AspNetCore.Http.IResult resultObj = await result;
                // A null IResult cannot be executed, so it is raised as an
                // InvalidOperationException instead of silently sending an empty response.
                if (resultObj is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                // Writes the IResult to the response; this is the last step of the unfiltered
                // path.
                await ExecuteAsyncExplicit(resultObj, httpContext);
            }

            /// <summary>
            /// Filtered path: binding is identical to RequestHandler, but the arguments go through
            /// the filter chain instead of straight to handler.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandlerFiltered(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: limit (Type = int?)
                var limit_RawValueString = limit_RouteOrQueryResolver(httpContext);
                var limit_RawValueStringNonNull = limit_RawValueString.Count > 0 ? (string?)limit_RawValueString : null;
                var limit_Value = (int?)null;
                if (TryParseExplicit<int>(limit_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var limit_Parsed))
                {
                    limit_Value = limit_Parsed;
                }
                else if (string.IsNullOrEmpty(limit_RawValueStringNonNull))
                {
                    limit_Value = null;
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: action (Type = string?)
                var action_RawValueString = action_RouteOrQueryResolver(httpContext);
                var action_RawValueStringNonNull = action_RawValueString.Count > 0 ? (string?)action_RawValueString : null;
                var action_Value = ((string?)action_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: q (Type = string?)
                var q_RawValueString = q_RouteOrQueryResolver(httpContext);
                var q_RawValueStringNonNull = q_RawValueString.Count > 0 ? (string?)q_RawValueString : null;
                var q_Value = ((string?)q_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                // Endpoint Parameter: dlp (Type = Evribex.Server.Services.OutboundDlpService)
                var (dlp_Success, dlp_Value) = await dlp_JsonBodyOrServiceResolver(httpContext, false);
                if (!dlp_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // On a binding failure the status is set but the method does not return, so the
                // filter chain still runs and filters see the 400. The innermost step is expected
                // to check that status and skip handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The context stores the arguments at positions 0 to 7 in this order, from limit
                // through the cancellation token. Anything that reads them back by index depends
                // on this order. EndpointFilterDelegate already returns ValueTask<object?>, so the
                // cast does not change the value.
                var result = await (global::System.Threading.Tasks.ValueTask<object?>)filteredInvocation(EndpointFilterInvocationContext.Create(
                    httpContext,
                    limit_Value,
                    action_Value,
                    q_Value,
                    http_Value,
                    store_Value,
                    auth_Value,
                    dlp_Value,
                    cancellationToken_Value));
                // A null result from the chain writes nothing further, leaving the response as the
                // filters left it.
                if (result is not null)
                {
                    // Hands any non-null result, whether an IResult or a plain value, to
                    // ExecuteReturnAsync together with the JSON metadata for object.
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
        /// <summary>
        /// Binds two required Guid values, id and appPwId, plus the mail store and the step-up auth
        /// service, for an endpoint whose handler takes them in that order.
        /// </summary>
        private sealed class AppPasswordRequestHandler
        {
            /// <summary>
            /// Entry point of the filter chain; only RequestHandlerFiltered invokes it, and
            /// ExecuteAsync is the step it ends in.
            /// </summary>
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// The endpoint delegate: (id, appPwId, context, store, auth, token) to
            /// Task&lt;IResult&gt;. Both request handlers call it with arguments in this order.
            /// </summary>
            public global::System.Func<global::System.Guid, global::System.Guid, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, System.Threading.CancellationToken, System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Yields the raw values for id; Count 0 means the value was not supplied.
            /// </summary>
            public global::System.Func<HttpContext, global::Microsoft.Extensions.Primitives.StringValues> id_RouteOrQueryResolver;
            /// <summary>
            /// Reports a required parameter that is missing and a value that cannot be parsed; this
            /// class calls it in both request handlers.
            /// </summary>
            public LogOrThrowExceptionHelper logOrThrowExceptionHelper;
            public global::System.Func<HttpContext, global::Microsoft.Extensions.Primitives.StringValues> appPwId_RouteOrQueryResolver;
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Core.Abstractions.IMailStore?)>> store_JsonBodyOrServiceResolver;
            /// <summary>
            /// Like the store resolver, it returns a success flag alongside the value, and the
            /// caller stops the request when the flag is false.
            /// </summary>
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Security.Auth.WebAuthnAndStepUpService?)>> auth_JsonBodyOrServiceResolver;
            /// <summary>
            /// JSON metadata passed to ExecuteReturnAsync when the filtered path writes a non-null
            /// result.
            /// </summary>
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            /// <summary>
            /// Innermost step of the filter chain. It reads arguments 0 to 5 in the order
            /// RequestHandlerFiltered stored them, so both places must change together.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object?> ExecuteAsync(EndpointFilterInvocationContext ic)
            {
                // A 400 here means binding already failed upstream, and the stored Guids would be
                // defaults. Returning Results.Empty keeps handler from running on them.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return (object?)Results.Empty;
                }

                // Each GetArgument type must match the value stored at that index by Create: 0 id,
                // 1 appPwId, 2 context, 3 store, 4 auth, 5 token.
                var task = handler(
                    ic.GetArgument<global::System.Guid>(0),
                    ic.GetArgument<global::System.Guid>(1),
                    ic.GetArgument<HttpContext>(2),
                    ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(3),
                    ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(4),
                    ic.GetArgument<System.Threading.CancellationToken>(5));
                var result = await task;
                return result;
            }

            /// <summary>
            /// Unfiltered path for the app-password endpoint: two required Guids, two services,
            /// then handler.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandler(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: id (Type = global::System.Guid)
                var id_RawValueString = id_RouteOrQueryResolver(httpContext);
                // Count 0 means the id was not supplied at all. The failure is flagged and
                // reported, but binding continues so that the other parameters are checked too.
                if (id_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }
                // Turns the StringValues into the single string that TryParse reads.
                var id_RawValueStringNonNull = (string)id_RawValueString;
                // A parse failure is reported only for non-empty text, so a missing id, already
                // reported above, is not reported twice. Example: id=xyz is reported as a binding
                // failure. A value that is present but empty passes both checks and leaves
                // id_Value as Guid.Empty.
                if (!TryParseExplicit<global::System.Guid>(id_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var id_Value) && !string.IsNullOrEmpty(id_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: appPwId (Type = global::System.Guid)
                var appPwId_RawValueString = appPwId_RouteOrQueryResolver(httpContext);
                // appPwId follows the same two checks as id: it must be present, and if non-empty
                // it must parse as a Guid.
                if (appPwId_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "appPwId", "route or query string");
                }
                var appPwId_RawValueStringNonNull = (string)appPwId_RawValueString;
                // The same rules apply as for id: invariant culture, no second report for empty
                // text, and Guid.Empty when the single value is empty.
                if (!TryParseExplicit<global::System.Guid>(appPwId_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var appPwId_Value) && !string.IsNullOrEmpty(appPwId_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "appPwId", appPwId_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // Any failure recorded above ends the request with a bare 400 before handler runs.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // Arguments are passed by position in the handler field's declared order.
                var result = handler(
                    id_Value,
                    appPwId_Value,
                    http_Value,
                    store_Value,
                    auth_Value,
                    cancellationToken_Value);
                // A null IResult from handler is raised as an exception below rather than written.
                global::Microsoft.AspNetCore.Http.IResult resultObj = await result;
                if (resultObj is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(resultObj, httpContext);
            }

            /// <summary>
            /// Filtered variant: binding matches RequestHandler, but the bound values travel
            /// through the filter chain to ExecuteAsync.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandlerFiltered(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: id (Type = global::System.Guid)
                var id_RawValueString = id_RouteOrQueryResolver(httpContext);
                // Missing id is flagged and reported; unlike the unfiltered path, the flag only
                // sets the status later and does not stop the chain.
                if (id_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }
                var id_RawValueStringNonNull = (string)id_RawValueString;
                if (!TryParseExplicit<global::System.Guid>(id_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var id_Value) && !string.IsNullOrEmpty(id_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", id_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: appPwId (Type = global::System.Guid)
                var appPwId_RawValueString = appPwId_RouteOrQueryResolver(httpContext);
                if (appPwId_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "appPwId", "route or query string");
                }
                var appPwId_RawValueStringNonNull = (string)appPwId_RawValueString;
                if (!TryParseExplicit<global::System.Guid>(appPwId_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var appPwId_Value) && !string.IsNullOrEmpty(appPwId_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "appPwId", appPwId_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // No return here: the chain still runs with the 400 set, and ExecuteAsync then
                // returns Results.Empty without calling handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The positions 0 to 5 given to Create are the indices ExecuteAsync reads back, so
                // reordering here without changing ExecuteAsync would hand values to the wrong
                // parameters.
                var result = await (global::System.Threading.Tasks.ValueTask<object?>)filteredInvocation(EndpointFilterInvocationContext.Create(
                    httpContext,
                    id_Value,
                    appPwId_Value,
                    http_Value,
                    store_Value,
                    auth_Value,
                    cancellationToken_Value));
                // A null chain result writes nothing further to the response.
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
        /// <summary>
        /// Binds a required Guid messageId and an optional lang string, and resolves five services:
        /// the mail store, the blob store, the auth service and two IOptions wrappers.
        /// </summary>
        private sealed class MessageSpamRequestHandler
        {
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// The endpoint delegate takes nine arguments in the order (messageId, lang, context,
            /// store, blobStore, auth, spamOptions, smtpOpts, token).
            /// </summary>
            public global::System.Func<global::System.Guid, string?, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Core.Abstractions.IBlobStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>, Microsoft.Extensions.Options.IOptions<Evribex.Protocols.Smtp.SmtpOptions>, System.Threading.CancellationToken, System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Yields the raw messageId values; Count 0 means not supplied.
            /// </summary>
            public global::System.Func<HttpContext, global::Microsoft.Extensions.Primitives.StringValues> messageId_RouteOrQueryResolver;
            public LogOrThrowExceptionHelper logOrThrowExceptionHelper;
            /// <summary>
            /// Yields the raw values for lang; Count 0 binds lang to null.
            /// </summary>
            public global::System.Func<HttpContext, global::Microsoft.Extensions.Primitives.StringValues> lang_RouteOrQueryResolver;
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Core.Abstractions.IMailStore?)>> store_JsonBodyOrServiceResolver;
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Core.Abstractions.IBlobStore?)>> blobStore_JsonBodyOrServiceResolver;
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Security.Auth.WebAuthnAndStepUpService?)>> auth_JsonBodyOrServiceResolver;
            /// <summary>
            /// Resolves the anti-spam options wrapper; like the other resolvers it returns a
            /// success flag, and the caller stops the request when the flag is false.
            /// </summary>
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>?)>> spamOptions_JsonBodyOrServiceResolver;
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Microsoft.Extensions.Options.IOptions<Evribex.Protocols.Smtp.SmtpOptions>?)>> smtpOpts_JsonBodyOrServiceResolver;
            /// <summary>
            /// JSON metadata passed to ExecuteReturnAsync when the filtered path writes a non-null
            /// result.
            /// </summary>
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            /// <summary>
            /// Innermost filter step. It reads arguments 0 to 8 in the order RequestHandlerFiltered
            /// places them in the DefaultEndpointFilterInvocationContext.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object?> ExecuteAsync(EndpointFilterInvocationContext ic)
            {
                // A 400 here means messageId failed to bind upstream, so handler is skipped and an
                // empty result is returned instead.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return (object?)Results.Empty;
                }

                // The index-to-type pairs are 0 messageId, 1 lang, 2 context, 3 store, 4
                // blobStore, 5 auth, 6 spamOptions, 7 smtpOpts and 8 token, and each must match
                // what was stored.
                var task = handler(
                    ic.GetArgument<global::System.Guid>(0),
                    ic.GetArgument<string?>(1),
                    ic.GetArgument<HttpContext>(2),
                    ic.GetArgument<Evribex.Core.Abstractions.IMailStore>(3),
                    ic.GetArgument<Evribex.Core.Abstractions.IBlobStore>(4),
                    ic.GetArgument<Evribex.Security.Auth.WebAuthnAndStepUpService>(5),
                    ic.GetArgument<Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>>(6),
                    ic.GetArgument<Microsoft.Extensions.Options.IOptions<Evribex.Protocols.Smtp.SmtpOptions>>(7),
                    ic.GetArgument<System.Threading.CancellationToken>(8));
                var result = await task;
                return result;
            }

            /// <summary>
            /// Unfiltered path for the message spam endpoint: one required Guid, one optional
            /// string and five services, then handler.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandler(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: messageId (Type = global::System.Guid)
                var messageId_RawValueString = messageId_RouteOrQueryResolver(httpContext);
                // A missing messageId is flagged and reported, and binding carries on.
                if (messageId_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "messageId", "route or query string");
                }
                var messageId_RawValueStringNonNull = (string)messageId_RawValueString;
                // Reports an unparsable messageId only when the text is non-empty. Example:
                // messageId=abc is reported and flagged. A single empty value leaves
                // messageId_Value as Guid.Empty without a flag.
                if (!TryParseExplicit<global::System.Guid>(messageId_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var messageId_Value) && !string.IsNullOrEmpty(messageId_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "messageId", messageId_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: lang (Type = string?)
                var lang_RawValueString = lang_RouteOrQueryResolver(httpContext);
                // lang is optional, so an absent key becomes null. A key present with an empty
                // value binds to the empty string.
                var lang_RawValueStringNonNull = lang_RawValueString.Count > 0 ? (string?)lang_RawValueString : null;
                var lang_Value = ((string?)lang_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    return;
                }

                // Endpoint Parameter: blobStore (Type = Evribex.Core.Abstractions.IBlobStore)
                var (blobStore_Success, blobStore_Value) = await blobStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!blobStore_Success)
                {
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                // Endpoint Parameter: spamOptions (Type = Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>)
                var (spamOptions_Success, spamOptions_Value) = await spamOptions_JsonBodyOrServiceResolver(httpContext, false);
                if (!spamOptions_Success)
                {
                    return;
                }

                // Endpoint Parameter: smtpOpts (Type = Microsoft.Extensions.Options.IOptions<Evribex.Protocols.Smtp.SmtpOptions>)
                var (smtpOpts_Success, smtpOpts_Value) = await smtpOpts_JsonBodyOrServiceResolver(httpContext, false);
                if (!smtpOpts_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // Checked only after all five services have been resolved, so a bad messageId
                // still resolves every service before the 400.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // Nine arguments are passed positionally and must follow the handler field's
                // declared order.
                var result = handler(
                    messageId_Value,
                    lang_Value,
                    http_Value,
                    store_Value,
                    blobStore_Value,
                    auth_Value,
                    spamOptions_Value,
                    smtpOpts_Value,
                    cancellationToken_Value);
                global::Microsoft.AspNetCore.Http.IResult resultObj = await result;
                if (resultObj is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                // Executes the non-null IResult against the response.
                await ExecuteAsyncExplicit(resultObj, httpContext);
            }

            /// <summary>
            /// Filtered variant: the same binding and service order as RequestHandler, after which
            /// the bound values travel through the filter chain.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandlerFiltered(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: messageId (Type = global::System.Guid)
                var messageId_RawValueString = messageId_RouteOrQueryResolver(httpContext);
                if (messageId_RawValueString.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "messageId", "route or query string");
                }
                var messageId_RawValueStringNonNull = (string)messageId_RawValueString;
                if (!TryParseExplicit<global::System.Guid>(messageId_RawValueStringNonNull, global::System.Globalization.CultureInfo.InvariantCulture, out var messageId_Value) && !string.IsNullOrEmpty(messageId_RawValueStringNonNull))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "messageId", messageId_RawValueStringNonNull);
                    wasParamCheckFailure = true;
                }
                // Endpoint Parameter: lang (Type = string?)
                var lang_RawValueString = lang_RouteOrQueryResolver(httpContext);
                var lang_RawValueStringNonNull = lang_RawValueString.Count > 0 ? (string?)lang_RawValueString : null;
                var lang_Value = ((string?)lang_RawValueStringNonNull) ?? (string?)null;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: store (Type = Evribex.Core.Abstractions.IMailStore)
                var (store_Success, store_Value) = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_Success)
                {
                    return;
                }

                // Endpoint Parameter: blobStore (Type = Evribex.Core.Abstractions.IBlobStore)
                var (blobStore_Success, blobStore_Value) = await blobStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!blobStore_Success)
                {
                    return;
                }

                // Endpoint Parameter: auth (Type = Evribex.Security.Auth.WebAuthnAndStepUpService)
                var (auth_Success, auth_Value) = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_Success)
                {
                    return;
                }

                // Endpoint Parameter: spamOptions (Type = Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>)
                var (spamOptions_Success, spamOptions_Value) = await spamOptions_JsonBodyOrServiceResolver(httpContext, false);
                if (!spamOptions_Success)
                {
                    return;
                }

                // Endpoint Parameter: smtpOpts (Type = Microsoft.Extensions.Options.IOptions<Evribex.Protocols.Smtp.SmtpOptions>)
                var (smtpOpts_Success, smtpOpts_Value) = await smtpOpts_JsonBodyOrServiceResolver(httpContext, false);
                if (!smtpOpts_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                // The status is set without returning, so filters still run and ExecuteAsync then
                // returns Results.Empty.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // This context takes the arguments as a plain list, so the value types, the Guid
                // and the CancellationToken, are boxed. Their order here is the index order that
                // ExecuteAsync relies on.
                var result = await (global::System.Threading.Tasks.ValueTask<object?>)filteredInvocation(new DefaultEndpointFilterInvocationContext(
                    httpContext,
                    messageId_Value,
                    lang_Value,
                    http_Value,
                    store_Value,
                    blobStore_Value,
                    auth_Value,
                    spamOptions_Value,
                    smtpOpts_Value,
                    cancellationToken_Value));
                // A null chain result writes nothing further.
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
        /// <summary>
        /// Serves an endpoint with no route or query parameters; it passes only the context, the
        /// pipeline restore service and the abort token to handler.
        /// </summary>
        private sealed class PipelineRestoreRequestHandler
        {
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// The endpoint delegate: (context, svc, token) to Task&lt;IResult&gt;.
            /// </summary>
            public global::System.Func<HttpContext, Evribex.Server.Services.PipelineRestore.PipelineRestoreService, System.Threading.CancellationToken, System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Resolves the restore service, returning a success flag that RequestHandler and
            /// RequestHandlerFiltered check before going on.
            /// </summary>
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Server.Services.PipelineRestore.PipelineRestoreService?)>> svc_JsonBodyOrServiceResolver;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            /// <summary>
            /// Innermost filter step. It reads indices 0 to 2, context, svc and token, in the order
            /// RequestHandlerFiltered passes them to Create.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object?> ExecuteAsync(EndpointFilterInvocationContext ic)
            {
                // Returns Results.Empty instead of calling handler when an earlier step has
                // already set a 400.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return (object?)Results.Empty;
                }

                var task = handler(
                    ic.GetArgument<HttpContext>(0),
                    ic.GetArgument<Evribex.Server.Services.PipelineRestore.PipelineRestoreService>(1),
                    ic.GetArgument<System.Threading.CancellationToken>(2));
                var result = await task;
                return result;
            }

            internal async System.Threading.Tasks.Task RequestHandler(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: svc (Type = Evribex.Server.Services.PipelineRestore.PipelineRestoreService)
                var (svc_Success, svc_Value) = await svc_JsonBodyOrServiceResolver(httpContext, false);
                // When the restore service cannot be resolved, the request ends without calling
                // handler.
                if (!svc_Success)
                {
                    return;
                }

                // Handler's token follows RequestAborted, so a client disconnect can cancel the
                // restore work.
                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                // Arguments are passed in the handler field's order: context, service, token.
                var result = handler(
                    http_Value,
                    svc_Value,
                    cancellationToken_Value);
                global::Microsoft.AspNetCore.Http.IResult resultObj = await result;
                // A null IResult is raised as an InvalidOperationException rather than written.
                if (resultObj is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(resultObj, httpContext);
            }

            /// <summary>
            /// Filtered variant: it resolves the service the same way, then runs the filter chain
            /// with the three arguments.
            /// </summary>
            internal async System.Threading.Tasks.Task RequestHandlerFiltered(

                    global::Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint Parameter: http (Type = HttpContext)
                var http_Value = (HttpContext)httpContext;
                // Endpoint Parameter: svc (Type = Evribex.Server.Services.PipelineRestore.PipelineRestoreService)
                var (svc_Success, svc_Value) = await svc_JsonBodyOrServiceResolver(httpContext, false);
                if (!svc_Success)
                {
                    return;
                }

                var cancellationToken_Value = (global::System.Threading.CancellationToken)httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // Create stores context, service and token at indices 0, 1 and 2, the positions
                // ExecuteAsync reads.
                var result = await (global::System.Threading.Tasks.ValueTask<object?>)filteredInvocation(EndpointFilterInvocationContext.Create(
                    httpContext,
                    http_Value,
                    svc_Value,
                    cancellationToken_Value));
                // Only a non-null chain result is written, through ExecuteReturnAsync with the
                // object JSON metadata.
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
        private sealed partial class SecondPipelineRestoreRequestHandler
        {
            /// <summary>
            /// Has the same shape as the handler in PipelineRestoreRequestHandler: (context, svc,
            /// token) to Task&lt;IResult&gt;.
            /// </summary>
            public global::System.Func<HttpContext, Evribex.Server.Services.PipelineRestore.PipelineRestoreService, System.Threading.CancellationToken, System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Resolves the restore service as a (success, value) pair.
            /// </summary>
            public global::System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, Evribex.Server.Services.PipelineRestore.PipelineRestoreService?)>> svc_JsonBodyOrServiceResolver;
            /// <summary>
            /// Filter chain entry; ExecuteAsync below is written to be the step that chain ends in.
            /// </summary>
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// JSON metadata for writing an object result.
            /// </summary>
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object?> objectJsonTypeInfo;

            /// <summary>
            /// Unpacks context, service and token from indices 0 to 2 and awaits handler, so
            /// whatever builds the context must store them in that order.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object?> ExecuteAsync(EndpointFilterInvocationContext ic)
            {
                // Returns Results.Empty instead of calling handler when the response status is
                // already 400.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return (object?)Results.Empty;
                }

                // Each GetArgument type must match the value stored at the same index: 0
                // HttpContext, 1 PipelineRestoreService, 2 CancellationToken.
                var task = handler(
                    ic.GetArgument<HttpContext>(0),
                    ic.GetArgument<Evribex.Server.Services.PipelineRestore.PipelineRestoreService>(1),
                    ic.GetArgument<System.Threading.CancellationToken>(2));
                var result = await task;
                return result;
            }
        }
    }
}
