/*
 * Binds request data and injected services for four endpoints and calls each endpoint's handler
 * delegate. The first takes a RetentionTriggerDto body, the second takes optional status and
 * tenant id values from route or query, the third takes a required Guid id with a disposition
 * review body, and the fourth takes an AcmeOrderRequestDto. Each nested class keeps its handler
 * and resolver delegates in fields that must be assigned before any request method runs. A direct
 * request method resolves every argument in declaration order, stops at the first resolver that
 * reports failure, and executes the returned IResult. A filtered request method packs the same
 * arguments into an EndpointFilterInvocationContext and sends it through filteredInvocation, whose
 * terminal method unpacks them by index and calls the handler. Bad route or query values set a
 * flag that becomes a 400 response only after all arguments are resolved.
 */
using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Generated;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.Logging;

#pragma warning disable ASPDEPR004
#pragma warning disable ASPDEPR005

namespace Microsoft.AspNetCore.Http.Generated
{
    internal static partial class aww
    {
        private sealed partial class cde
        {
            /// <summary>
            /// Terminal step of the filter pipeline for the RetentionTriggerDto endpoint. It reads
            /// the six arguments back from the context by position and awaits the handler,
            /// returning its IResult for the caller to execute.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> ayek(EndpointFilterInvocationContext ic)
            {
                // A 400 set before the filters ran means binding failed. Results.Empty is returned
                // so the handler never sees unbound arguments and the 400 status stays on the
                // response.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                IResult __result;
                // Indexes 0 to 5 must match the order of the type arguments given to
                // EndpointFilterInvocationContext.Create in ayem. Reading an index with the wrong
                // type would fail at runtime.
                System.Threading.Tasks.Task<IResult> __task = handler(ic.GetArgument<global::Evribex.Server.Endpoints.RetentionTriggerDto>(0), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(2), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(3), ic.GetArgument<global::Evribex.Server.Services.RetentionPolicyEngine>(4), ic.GetArgument<global::System.Threading.CancellationToken>(5));
                IResult __result2 = await __task;
                __result = __result2;
                return __result;
            }

            /// <summary>
            /// Direct path without filters: resolves the body and three services, then runs the
            /// handler and executes its result.
            /// </summary>
            internal async System.Threading.Tasks.Task ayel(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // The request DTO resolver is called with true, while every service resolver here
                // gets false. A false first tuple item means the resolver could not produce the
                // value, and the method returns without calling the handler or setting a status
                // itself.
                var req_local = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!req_local.Item1)
                {
                    return;
                }
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                // The handler receives RequestAborted, so its work can be cancelled when the
                // client disconnects.
                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // Handler invocation
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler(req_local.Item2, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local);
                IResult __result2 = await __task;
                __result = __result2;
                // A null IResult cannot be executed, so it is reported as an
                // InvalidOperationException rather than producing an empty response.
                if (__result is null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                // The response is produced by passing the handler's non-null IResult and the
                // context to ExecuteAsyncExplicit.
                await ExecuteAsyncExplicit(__result, httpContext);
            }

            /// <summary>
            /// Filtered path: resolves the same arguments as ayel, then runs them through
            /// filteredInvocation instead of calling the handler directly.
            /// </summary>
            internal async System.Threading.Tasks.Task ayem(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var req_local = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!req_local.Item1)
                {
                    return;
                }
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // The context stores the arguments in the order of its type arguments. Filters may
                // read them, and ayek reads them back by index 0 to 5.
                object __result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<global::Evribex.Server.Endpoints.RetentionTriggerDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Server.Services.RetentionPolicyEngine, global::System.Threading.CancellationToken>(httpContext, req_local.Item2, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local)));
                // A null result from the pipeline writes nothing here. Any other object, including
                // an IResult, goes to ExecuteReturnAsync together with objectJsonTypeInfo.
                if (__result is not null)
                {
                    await ExecuteReturnAsync(__result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Holds the delegates for the endpoint whose handler takes an optional string status, an
        /// optional Guid tenant id, the HttpContext, three services and a cancellation token.
        /// </summary>
        private sealed class cdf
        {
            /// <summary>
            /// Endpoint handler. Its parameter order is the order in which ayeo passes arguments
            /// and ayen reads them by index.
            /// </summary>
            public System.Func<string, System.Nullable<System.Guid>, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.RetentionPolicyEngine, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            /// <summary>
            /// Returns the raw route or query values for status; an empty StringValues means the
            /// value was not supplied.
            /// </summary>
            public System.Func<HttpContext, Microsoft.Extensions.Primitives.StringValues> status_RouteOrQueryResolver;
            public System.Func<HttpContext, Microsoft.Extensions.Primitives.StringValues> tenantId_RouteOrQueryResolver;
            /// <summary>
            /// Each resolver returns a pair: the first item tells whether resolution succeeded and
            /// the second is the value. The request methods stop on a false first item.
            /// </summary>
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.RetentionPolicyEngine>>> engine_JsonBodyOrServiceResolver;
            /// <summary>
            /// Filter pipeline that ayep invokes with the bound arguments packed into an invocation
            /// context.
            /// </summary>
            public EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// JSON metadata passed to ExecuteReturnAsync along with a non-null pipeline result.
            /// </summary>
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Filter terminal for this endpoint. It unpacks arguments 0 to 6 in the order status,
            /// tenant id, HttpContext, store, auth, engine, token and awaits the handler.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> ayen(EndpointFilterInvocationContext ic)
            {
                // Binding failure was already recorded as a 400, so the handler is skipped and
                // Results.Empty leaves the response with that status.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler((global::System.String)ic.GetArgument<global::System.String>(0), (global::System.Nullable<global::System.Guid>)ic.GetArgument<global::System.Nullable<global::System.Guid>>(1), (global::Microsoft.AspNetCore.Http.HttpContext)ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(2), (global::Evribex.Core.Abstractions.IMailStore)ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(3), (global::Evribex.Security.Auth.WebAuthnAndStepUpService)ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(4), (global::Evribex.Server.Services.RetentionPolicyEngine)ic.GetArgument<global::Evribex.Server.Services.RetentionPolicyEngine>(5), (global::System.Threading.CancellationToken)ic.GetArgument<global::System.Threading.CancellationToken>(6));
                IResult __result2 = await __task;
                __result = __result2;
                return __result;
            }

            /// <summary>
            /// Direct path: binds status and tenant id from route or query, resolves the services,
            /// and runs the handler unless the tenant id was malformed.
            /// </summary>
            internal async System.Threading.Tasks.Task ayeo(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Status is optional. No values gives null; otherwise the values are converted to
                // a single string and passed on without validation.
                var status_raw = status_RouteOrQueryResolver(httpContext);
                var status_local = status_raw.Count > 0 ? (string)status_raw : null;

                var tenantId_raw = tenantId_RouteOrQueryResolver(httpContext);
                // Tenant id is also optional; a missing value becomes null before parsing.
                var tenantId_temp = tenantId_raw.Count > 0 ? (string)tenantId_raw : null;
                global::System.Guid? tenantId_parsed = default;
                // There are three outcomes. A valid Guid in the query yields that Guid, a missing
                // or empty value yields null, and any other text, for example tenantId=abc, sets
                // the failure flag.
                if (TryParseExplicit<global::System.Guid>(tenantId_temp, global::System.Globalization.CultureInfo.InvariantCulture, out var tenantId_value))
                {
                    tenantId_parsed = tenantId_value;
                }
                else if (string.IsNullOrEmpty(tenantId_temp))
                {
                    // Null or empty text is not an error here, so the handler receives a null
                    // tenant id.
                    tenantId_parsed = default;
                }
                else
                {
                    // The flag is acted on only after the services are resolved, so a malformed
                    // tenant id still runs every resolver before the 400.
                    wasParamCheckFailure = true;
                }
                var tenantId_local = tenantId_parsed;
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                // A malformed tenant id ends the request with 400 and nothing written here; the
                // handler is not called.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // Handler invocation
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler(status_local, tenantId_local, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local);
                IResult __result2 = await __task;
                __result = __result2;
                if (__result is null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(__result, httpContext);
            }

            /// <summary>
            /// Filtered path with the same binding as ayeo. A malformed tenant id sets 400 but
            /// still enters filteredInvocation, so the filters run before the terminal step sees
            /// the status.
            /// </summary>
            internal async System.Threading.Tasks.Task ayep(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var status_raw = status_RouteOrQueryResolver(httpContext);
                var status_local = status_raw.Count > 0 ? (string)status_raw : null;

                var tenantId_raw = tenantId_RouteOrQueryResolver(httpContext);
                var tenantId_temp = tenantId_raw.Count > 0 ? (string)tenantId_raw : null;
                global::System.Guid? tenantId_parsed = default;
                if (TryParseExplicit<global::System.Guid>(tenantId_temp, global::System.Globalization.CultureInfo.InvariantCulture, out var tenantId_value))
                {
                    tenantId_parsed = tenantId_value;
                }
                else if (string.IsNullOrEmpty(tenantId_temp))
                {
                    tenantId_parsed = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }
                var tenantId_local = tenantId_parsed;
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                // Unlike ayeo, there is no return here. The 400 must be visible to the terminal
                // step, which checks the status code rather than the flag.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // Argument order in Create matches the indexes ayen reads: status 0, tenant id 1,
                // HttpContext 2, store 3, auth 4, engine 5, token 6.
                object __result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<global::System.String, global::System.Nullable<global::System.Guid>, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Server.Services.RetentionPolicyEngine, global::System.Threading.CancellationToken>(httpContext, status_local, tenantId_local, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local)));
                if (__result is not null)
                {
                    await ExecuteReturnAsync(__result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Holds the delegates for the endpoint that takes a required Guid id from route or query
        /// plus a RetentionDispositionReviewRequestDto body.
        /// </summary>
        private sealed class cdg
        {
            public System.Func<System.Guid, Evribex.Server.Endpoints.RetentionDispositionReviewRequestDto, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Server.Services.RetentionPolicyEngine, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            public System.Func<HttpContext, Microsoft.Extensions.Primitives.StringValues> id_RouteOrQueryResolver;
            /// <summary>
            /// Called for a missing or unparsable id; the failure flag is still set separately by
            /// the request methods.
            /// </summary>
            public Microsoft.AspNetCore.Http.Generated.axa logOrThrowExceptionHelper;
            /// <summary>
            /// Resolver for the review body, called with true by both request methods of this
            /// class.
            /// </summary>
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Endpoints.RetentionDispositionReviewRequestDto>>> req_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Services.RetentionPolicyEngine>>> engine_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Filter terminal: reads id at 0 and the review body at 1, then HttpContext, the three
            /// services and the token, and awaits the handler.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> ayeq(EndpointFilterInvocationContext ic)
            {
                // Skips the handler when binding has already set 400, so an id from a failed parse
                // never reaches it.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler((global::System.Guid)ic.GetArgument<global::System.Guid>(0), (global::Evribex.Server.Endpoints.RetentionDispositionReviewRequestDto)ic.GetArgument<global::Evribex.Server.Endpoints.RetentionDispositionReviewRequestDto>(1), (global::Microsoft.AspNetCore.Http.HttpContext)ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(2), (global::Evribex.Core.Abstractions.IMailStore)ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(3), (global::Evribex.Security.Auth.WebAuthnAndStepUpService)ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(4), (global::Evribex.Server.Services.RetentionPolicyEngine)ic.GetArgument<global::Evribex.Server.Services.RetentionPolicyEngine>(5), (global::System.Threading.CancellationToken)ic.GetArgument<global::System.Threading.CancellationToken>(6));
                IResult __result2 = await __task;
                __result = __result2;
                return __result;
            }

            /// <summary>
            /// Direct path: id is required. A missing or malformed id is logged, and the request
            /// ends with 400 after the other arguments are resolved.
            /// </summary>
            internal async System.Threading.Tasks.Task ayer(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var temp_id = id_RouteOrQueryResolver(httpContext);
                // No route or query value at all is reported as a required parameter not provided
                // and flagged.
                if (temp_id.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided(@"Guid", @"id", @"route or query string");
                }
                // With no values, this conversion gives null. The parse below then fails, but the
                // IsNullOrEmpty test prevents a second log entry for the same missing id.
                var id_raw = (string)temp_id;
                // Only non-empty text that fails to parse counts as a binding failure. For
                // example, id=xyz logs ParameterBindingFailed with xyz, while a missing id was
                // already logged above.
                if (!TryParseExplicit<global::System.Guid>(id_raw, global::System.Globalization.CultureInfo.InvariantCulture, out var id_temp) && !string.IsNullOrEmpty(id_raw))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed(@"Guid", @"id", id_raw);
                    wasParamCheckFailure = true;
                }
                // When either check failed, this value is whatever the parse left in the out
                // variable, and the direct path never passes it to the handler.
                var id_local = id_temp;

                // The body is still resolved after an id failure. Only a failure of this resolver
                // itself makes the method return before the 400 check.
                var req_local = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!req_local.Item1)
                {
                    return;
                }
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                // Any id problem ends the request here with 400; the handler and
                // ExecuteAsyncExplicit are skipped.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // Handler invocation
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler(id_local, req_local.Item2, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local);
                IResult __result2 = await __task;
                __result = __result2;
                if (__result is null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(__result, httpContext);
            }

            /// <summary>
            /// Filtered counterpart of ayer with the same id checks and logging. A failure only
            /// sets 400, and the pipeline still runs.
            /// </summary>
            internal async System.Threading.Tasks.Task ayes(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var temp_id = id_RouteOrQueryResolver(httpContext);
                if (temp_id.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided(@"Guid", @"id", @"route or query string");
                }
                var id_raw = (string)temp_id;
                if (!TryParseExplicit<global::System.Guid>(id_raw, global::System.Globalization.CultureInfo.InvariantCulture, out var id_temp) && !string.IsNullOrEmpty(id_raw))
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed(@"Guid", @"id", id_raw);
                    wasParamCheckFailure = true;
                }
                var id_local = id_temp;

                var req_local = await req_JsonBodyOrServiceResolver(httpContext, true);
                if (!req_local.Item1)
                {
                    return;
                }
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                var engine_local = await engine_JsonBodyOrServiceResolver(httpContext, false);
                if (!engine_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                // There is no return after setting 400; ayeq sees the status and returns
                // Results.Empty instead of calling the handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }
                // The id goes in at position 0 and the body at 1, matching the indexes read in
                // ayeq.
                object __result = await ((System.Threading.Tasks.ValueTask<object>)filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Guid, global::Evribex.Server.Endpoints.RetentionDispositionReviewRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Server.Services.RetentionPolicyEngine, global::System.Threading.CancellationToken>(httpContext, id_local, req_local.Item2, http_local, store_local.Item2, auth_local.Item2, engine_local.Item2, global__RequestAbortedCancellationToken_local)));
                if (__result is not null)
                {
                    await ExecuteReturnAsync(__result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed partial class cdh
        {
            /// <summary>
            /// Handler for the ACME order endpoint. It takes the body, HttpContext, store,
            /// AcmeCertificateManager, auth service, IExceptionRecorder and token, in the order
            /// ayeu passes them and ayet reads them.
            /// </summary>
            public System.Func<Evribex.Server.Endpoints.AcmeOrderRequestDto, HttpContext, Evribex.Core.Abstractions.IMailStore, Evribex.Security.Tls.AcmeCertificateManager, Evribex.Security.Auth.WebAuthnAndStepUpService, Evribex.Core.Diagnostics.IExceptionRecorder, System.Threading.CancellationToken, System.Threading.Tasks.Task<IResult>> handler;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Server.Endpoints.AcmeOrderRequestDto>>> req_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Abstractions.IMailStore>>> store_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Tls.AcmeCertificateManager>>> acme_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Security.Auth.WebAuthnAndStepUpService>>> auth_JsonBodyOrServiceResolver;
            public System.Func<HttpContext, bool, System.Threading.Tasks.ValueTask<System.ValueTuple<bool, Evribex.Core.Diagnostics.IExceptionRecorder>>> exceptionRecorder_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Filter terminal for this endpoint; positions 0 to 6 follow the handler's parameter
            /// order.
            /// </summary>
            internal async System.Threading.Tasks.ValueTask<object> ayet(EndpointFilterInvocationContext ic)
            {
                // A 400 already on the response means binding failed, so Results.Empty is returned
                // and the handler is not run.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }
                IResult __result;
                System.Threading.Tasks.Task<IResult> __task = handler((global::Evribex.Server.Endpoints.AcmeOrderRequestDto)ic.GetArgument<global::Evribex.Server.Endpoints.AcmeOrderRequestDto>(0), (global::Microsoft.AspNetCore.Http.HttpContext)ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), (global::Evribex.Core.Abstractions.IMailStore)ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(2), (global::Evribex.Security.Tls.AcmeCertificateManager)ic.GetArgument<global::Evribex.Security.Tls.AcmeCertificateManager>(3), (global::Evribex.Security.Auth.WebAuthnAndStepUpService)ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(4), (global::Evribex.Core.Diagnostics.IExceptionRecorder)ic.GetArgument<global::Evribex.Core.Diagnostics.IExceptionRecorder>(5), (global::System.Threading.CancellationToken)ic.GetArgument<global::System.Threading.CancellationToken>(6));
                IResult __result2 = await __task;
                __result = __result2;
                return __result;
            }

            /// <summary>
            /// Direct path: resolves the order body and four services in order, stopping at the
            /// first failed resolver, then runs the handler.
            /// </summary>
            internal async System.Threading.Tasks.Task ayeu(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Unlike the body resolvers in the other classes, this one is called with false,
                // the same flag the service resolvers receive.
                var req_local = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!req_local.Item1)
                {
                    return;
                }
                var http_local = httpContext;

                var store_local = await store_JsonBodyOrServiceResolver(httpContext, false);
                if (!store_local.Item1)
                {
                    return;
                }

                var acme_local = await acme_JsonBodyOrServiceResolver(httpContext, false);
                if (!acme_local.Item1)
                {
                    return;
                }

                var auth_local = await auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!auth_local.Item1)
                {
                    return;
                }

                // The exception recorder is resolved like the other services and passed to the
                // handler; nothing in this method uses it directly.
                var exceptionRecorder_local = await exceptionRecorder_JsonBodyOrServiceResolver(httpContext, false);
                if (!exceptionRecorder_local.Item1)
                {
                    return;
                }

                var global__RequestAbortedCancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // Handler invocation
                IResult __result;
                // Arguments go in the handler's parameter order. A null result throws, and a
                // non-null one is executed below.
                System.Threading.Tasks.Task<IResult> __task = handler(req_local.Item2, http_local, store_local.Item2, acme_local.Item2, auth_local.Item2, exceptionRecorder_local.Item2, global__RequestAbortedCancellationToken_local);
                IResult __result2 = await __task;
                __result = __result2;
                if (__result is null)
                {
                    throw new System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(__result, httpContext);
            }
        }
    }
}
