/*
 * Binds request data and services for three endpoint shapes and runs each one's handler delegate,
 * with one pair of request methods per handler signature. The bvs methods pass a
 * push-acknowledgement body plus store, event bus and push service to the handler. bvt passes a
 * provisioning body plus configuration, store, auth, SNI selector, cluster and language services.
 * bvu adds a Guid id taken from the route or query string ahead of an onboarding-invite body. Each
 * pair has a direct path that awaits the handler and executes the IResult, and a filtered path
 * that packs the same values into an invocation context for filteredInvocation and writes back
 * whatever object the pipeline returns.
 */
#pragma warning disable
namespace Microsoft.AspNetCore.Http.Generated
{
    using global::Evribex.Server.Endpoints;
    using global::Evribex.Server.Localization;
    using global::Evribex.Server.Services;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.Extensions.Configuration;
    using global::Evribex.Core.Abstractions;
    using global::Evribex.Core.Events;
    using global::Evribex.Security.Auth;
    using global::Evribex.Security.Tls;
    internal static partial class aww
    {
        private sealed partial class bvs
        {
            /// <summary>
            /// Direct path for the push-acknowledgement endpoint: the resolvers run one at a time
            /// in the handler's parameter order, the first one that reports failure ends the
            /// request, and only when all succeed is the handler awaited and its IResult executed
            /// against the response.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axin(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var information = await this.req_JsonBodyOrServiceResolver(httpContext, false);
                // Item1 false means the body or service could not be supplied, so the method
                // returns without touching the response or calling the handler; the later
                // resolvers are not run.
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                // The HttpContext itself is a handler argument, so it needs no resolver and is
                // passed through as is.
                var http_local = httpContext;
                var information_0_1_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var store_local = information_0_1_local.Item2;
                var information_0_2_local = await this.eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var eventBus_local = information_0_2_local.Item2;
                var information_0_3_local = await this.mobilePush_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var mobilePush_local = information_0_3_local.Item2;
                // The handler receives the request-abort token, so work it starts can observe the
                // client disconnecting.
                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // Argument order here must match the handler's Func signature exactly, since the
                // delegate is positional.
                var result = this.handler(req_local, http_local, store_local, eventBus_local, mobilePush_local, cancellationToken_local);
                var httpResult = (global::Microsoft.AspNetCore.Http.IResult?)(await result);
                // A handler that completes with a null IResult has nothing to execute, so this is
                // turned into an exception instead of an empty response.
                if (httpResult == null)
                {
                    throw new global::System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                // Lets the IResult write status, headers and body to the response.
                await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteAsyncExplicit(httpResult, httpContext);
            }

            /// <summary>
            /// Filtered path for the same endpoint: parameters resolve exactly as in axin, but the
            /// handler is reached only through filteredInvocation, so endpoint filters can inspect
            /// or replace the arguments and the result before anything is written.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axio(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var information = await this.req_JsonBodyOrServiceResolver(httpContext, false);
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                var http_local = httpContext;
                var information_0_1_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var store_local = information_0_1_local.Item2;
                var information_0_2_local = await this.eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var eventBus_local = information_0_2_local.Item2;
                var information_0_3_local = await this.mobilePush_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var mobilePush_local = information_0_3_local.Item2;
                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // The typed Create overload stores the six values in generically typed slots;
                // their order (body, context, store, event bus, push service, token) is the order
                // in which the innermost step of the pipeline must read them back by index.
                var result = await this.filteredInvocation(EndpointFilterInvocationContext.Create<global::Evribex.Server.Services.MobilePushAckActionDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Core.Events.IMailEventBus, global::Evribex.Server.Services.MobileAppPushService, global::System.Threading.CancellationToken>(httpContext, req_local, http_local, store_local, eventBus_local, mobilePush_local, cancellationToken_local));
                // A null from the pipeline means nothing is written by this method; any non-null
                // object, IResult or not, is passed on to be written using objectJsonTypeInfo.
                if (result is not null)
                {
                    await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteReturnAsync(result, httpContext, this.objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Holds the delegates and metadata for the provisioning endpoint; the fields are assigned
        /// from outside and read on every request, and axip, axiq and axir share them.
        /// </summary>
        private sealed class bvt
        {
            /// <summary>
            /// The endpoint's own logic, taking nine positional arguments and returning an IResult;
            /// both request paths end in a call to this delegate.
            /// </summary>
            public global::System.Func<global::Evribex.Server.Endpoints.MobileProvisionRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Configuration.IConfiguration, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Security.Tls.DynamicSniCertificateSelector, global::Evribex.Core.Abstractions.IClusterCoordinator, global::Evribex.Server.Localization.UserLanguageService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Each resolver takes the context and a flag and returns a pair of a success flag and
            /// the value; all of them are awaited before the handler runs, so a failing one stops
            /// the request early.
            /// </summary>
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Server.Endpoints.MobileProvisionRequestDto)>> req_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Microsoft.Extensions.Configuration.IConfiguration)>> config_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> store_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Security.Tls.DynamicSniCertificateSelector)>> sniSelector_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Core.Abstractions.IClusterCoordinator)>> cluster_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Server.Localization.UserLanguageService)>> languages_JsonBodyOrServiceResolver;
            /// <summary>
            /// The endpoint filter pipeline used by axir; axip reads its arguments back by
            /// position, so the two must agree on the order in which axir packs them.
            /// </summary>
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            /// <summary>
            /// Used to write non-IResult values that come back from the filter pipeline.
            /// </summary>
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Handler step for the filter pipeline: unpacks the nine arguments by position and
            /// awaits the handler, unless binding has already marked the response as a bad request.
            /// </summary>
            internal async global::System.Threading.Tasks.ValueTask<object?> axip(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                // A 400 status at this point means binding failed earlier, so the handler is
                // skipped and Results.Empty is returned, leaving the response with its 400 status
                // and no body.
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Indexes 0 to 8 match the array built in axir; moving a parameter in one place
                // without the other makes GetArgument read the wrong slot and fail or hand the
                // handler the wrong value.
                return (global::Microsoft.AspNetCore.Http.IResult)await this.handler(ic.GetArgument<global::Evribex.Server.Endpoints.MobileProvisionRequestDto>(0), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), ic.GetArgument<global::Microsoft.Extensions.Configuration.IConfiguration>(2), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(3), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(4), ic.GetArgument<global::Evribex.Security.Tls.DynamicSniCertificateSelector>(5), ic.GetArgument<global::Evribex.Core.Abstractions.IClusterCoordinator>(6), ic.GetArgument<global::Evribex.Server.Localization.UserLanguageService>(7), ic.GetArgument<global::System.Threading.CancellationToken>(8));
            }

            /// <summary>
            /// Direct path for the provisioning endpoint: the body and six services are resolved in
            /// handler order, any failed resolution ends the request, and the handler's IResult is
            /// executed.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axiq(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var information = await this.req_JsonBodyOrServiceResolver(httpContext, false);
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                var http_local = httpContext;
                // Services are resolved one after another after the body, so a failure on one of
                // them means the body has already been read but the handler never runs.
                var information_0_1_local = await this.config_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var config_local = information_0_1_local.Item2;
                var information_0_2_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var store_local = information_0_2_local.Item2;
                var information_0_3_local = await this.auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var auth_local = information_0_3_local.Item2;
                var information_0_4_local = await this.sniSelector_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_4_local.Item1)
                {
                    return;
                }

                var sniSelector_local = information_0_4_local.Item2;
                var information_0_5_local = await this.cluster_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_5_local.Item1)
                {
                    return;
                }

                var cluster_local = information_0_5_local.Item2;
                var information_0_6_local = await this.languages_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_6_local.Item1)
                {
                    return;
                }

                var languages_local = information_0_6_local.Item2;
                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // The nine values are passed in the Func's parameter order: body, context,
                // configuration, store, auth, SNI selector, cluster, languages, token.
                var result = this.handler(req_local, http_local, config_local, store_local, auth_local, sniSelector_local, cluster_local, languages_local, cancellationToken_local);
                var httpResult = (global::Microsoft.AspNetCore.Http.IResult?)(await result);
                if (httpResult == null)
                {
                    throw new global::System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteAsyncExplicit(httpResult, httpContext);
            }

            /// <summary>
            /// Filtered path for the provisioning endpoint; binding is the same as in axiq, but the
            /// handler is reached through filteredInvocation and axip.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axir(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var information = await this.req_JsonBodyOrServiceResolver(httpContext, false);
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                var http_local = httpContext;
                var information_0_1_local = await this.config_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var config_local = information_0_1_local.Item2;
                var information_0_2_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var store_local = information_0_2_local.Item2;
                var information_0_3_local = await this.auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var auth_local = information_0_3_local.Item2;
                var information_0_4_local = await this.sniSelector_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_4_local.Item1)
                {
                    return;
                }

                var sniSelector_local = information_0_4_local.Item2;
                var information_0_5_local = await this.cluster_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_5_local.Item1)
                {
                    return;
                }

                var cluster_local = information_0_5_local.Item2;
                var information_0_6_local = await this.languages_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_6_local.Item1)
                {
                    return;
                }

                var languages_local = information_0_6_local.Item2;
                var cancellationToken_local = httpContext.RequestAborted;
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // A plain object array carries the nine arguments, so the cancellation token, a
                // struct, is boxed; axip unboxes each slot by index.
                var result = await this.filteredInvocation(new global::Microsoft.AspNetCore.Http.DefaultEndpointFilterInvocationContext(httpContext, new object?[]{req_local, http_local, config_local, store_local, auth_local, sniSelector_local, cluster_local, languages_local, cancellationToken_local}));
                if (result is not null)
                {
                    // Any non-null return from the filters or the handler is written; a null
                    // leaves the response as it is.
                    await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteReturnAsync(result, httpContext, this.objectJsonTypeInfo);
                }
            }
        }

        /// <summary>
        /// Holds the delegates and metadata for the onboarding-invite endpoint, which adds a Guid
        /// id from the route or query string and reports binding errors through
        /// logOrThrowExceptionHelper.
        /// </summary>
        private sealed class bvu
        {
            /// <summary>
            /// Twelve positional arguments: the id first, then the body, the context, eight
            /// services and the token.
            /// </summary>
            public global::System.Func<global::System.Guid, global::Evribex.Server.Endpoints.AdminOnboardingInviteRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Configuration.IConfiguration, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Security.Tls.DynamicSniCertificateSelector, global::Evribex.Core.Abstractions.IClusterCoordinator, global::Evribex.Server.Services.LocalMailDeliveryAndComposeService, global::Evribex.Core.Events.IMailEventBus, global::Evribex.Server.Localization.UserLanguageService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<global::Microsoft.AspNetCore.Http.IResult>> handler;
            /// <summary>
            /// Returns every value found for id; an empty StringValues means the value was absent
            /// from both sources.
            /// </summary>
            public global::System.Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Microsoft.Extensions.Primitives.StringValues> id_RouteOrQueryResolver;
            /// <summary>
            /// Receives the missing-parameter and failed-parse reports for id; both calls pass the
            /// type name, the parameter name and either the sources searched or the raw text.
            /// </summary>
            public global::Microsoft.AspNetCore.Http.Generated.aww.axa logOrThrowExceptionHelper;
            /// <summary>
            /// Unlike the other resolvers, this one is always called with true as its flag in this
            /// class.
            /// </summary>
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Server.Endpoints.AdminOnboardingInviteRequestDto)>> req_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Microsoft.Extensions.Configuration.IConfiguration)>> config_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> store_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> auth_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Security.Tls.DynamicSniCertificateSelector)>> sniSelector_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Core.Abstractions.IClusterCoordinator)>> cluster_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Server.Services.LocalMailDeliveryAndComposeService)>> composeService_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Core.Events.IMailEventBus)>> eventBus_JsonBodyOrServiceResolver;
            public global::System.Func<Microsoft.AspNetCore.Http.HttpContext, bool, System.Threading.Tasks.ValueTask<(bool, global::Evribex.Server.Localization.UserLanguageService)>> languages_JsonBodyOrServiceResolver;
            public global::Microsoft.AspNetCore.Http.EndpointFilterDelegate filteredInvocation;
            public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            /// <summary>
            /// Handler step for the invite endpoint's filter pipeline: returns Results.Empty when
            /// binding set a 400 status, otherwise unpacks twelve arguments by index and awaits the
            /// handler.
            /// </summary>
            internal async global::System.Threading.Tasks.ValueTask<object?> axis(global::Microsoft.AspNetCore.Http.EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                // Index 0 is the Guid, boxed in the array built by axiu; the later indexes follow
                // the handler's parameter list and must stay in step with that array.
                return (global::Microsoft.AspNetCore.Http.IResult)await this.handler(ic.GetArgument<global::System.Guid>(0), ic.GetArgument<global::Evribex.Server.Endpoints.AdminOnboardingInviteRequestDto>(1), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(2), ic.GetArgument<global::Microsoft.Extensions.Configuration.IConfiguration>(3), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(4), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(5), ic.GetArgument<global::Evribex.Security.Tls.DynamicSniCertificateSelector>(6), ic.GetArgument<global::Evribex.Core.Abstractions.IClusterCoordinator>(7), ic.GetArgument<global::Evribex.Server.Services.LocalMailDeliveryAndComposeService>(8), ic.GetArgument<global::Evribex.Core.Events.IMailEventBus>(9), ic.GetArgument<global::Evribex.Server.Localization.UserLanguageService>(10), ic.GetArgument<global::System.Threading.CancellationToken>(11));
            }

            /// <summary>
            /// Direct path for the invite endpoint: the id is checked first but a bad id does not
            /// stop the body and services from being resolved; the 400 is applied only after all of
            /// them succeed.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axit(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var id_raw = this.id_RouteOrQueryResolver(httpContext);
                // No value in either source sets the failure flag and reports the missing id; the
                // raw string is then null, so the parse check below fails silently and does not
                // report a second time.
                if (id_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    this.logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                // A failed parse counts as a binding error only when text is present: for example
                // "abc" is reported and flagged, while an absent or empty id has already been
                // handled above or stays unflagged; on success id_local holds the parsed Guid.
                if (!global::Microsoft.AspNetCore.Http.Generated.aww.TryParseExplicit<global::System.Guid>((string)id_raw, global::System.Globalization.CultureInfo.InvariantCulture, out var id_local) && !string.IsNullOrEmpty((string)id_raw))
                {
                    this.logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", (string)id_raw);
                    wasParamCheckFailure = true;
                }

                // The body is read even when the id has already failed, so a faulty body can still
                // end the request here before the 400 for the id is set.
                var information = await this.req_JsonBodyOrServiceResolver(httpContext, true);
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                var http_local = httpContext;
                var information_0_1_local = await this.config_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var config_local = information_0_1_local.Item2;
                var information_0_2_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var store_local = information_0_2_local.Item2;
                var information_0_3_local = await this.auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var auth_local = information_0_3_local.Item2;
                var information_0_4_local = await this.sniSelector_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_4_local.Item1)
                {
                    return;
                }

                var sniSelector_local = information_0_4_local.Item2;
                var information_0_5_local = await this.cluster_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_5_local.Item1)
                {
                    return;
                }

                var cluster_local = information_0_5_local.Item2;
                var information_0_6_local = await this.composeService_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_6_local.Item1)
                {
                    return;
                }

                var composeService_local = information_0_6_local.Item2;
                var information_0_7_local = await this.eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_7_local.Item1)
                {
                    return;
                }

                var eventBus_local = information_0_7_local.Item2;
                var information_0_8_local = await this.languages_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_8_local.Item1)
                {
                    return;
                }

                var languages_local = information_0_8_local.Item2;
                var cancellationToken_local = httpContext.RequestAborted;
                // Reached only after every resolver succeeded; the id failure becomes a 400 with
                // no body and the handler is never called.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }

                // id_local is the parsed Guid and comes first, matching the handler's signature.
                var result = this.handler(id_local, req_local, http_local, config_local, store_local, auth_local, sniSelector_local, cluster_local, composeService_local, eventBus_local, languages_local, cancellationToken_local);
                var httpResult = (global::Microsoft.AspNetCore.Http.IResult?)(await result);
                if (httpResult == null)
                {
                    throw new global::System.InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }

                // Executes the handler's non-null IResult on the response.
                await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteAsyncExplicit(httpResult, httpContext);
            }

            /// <summary>
            /// Filtered path for the invite endpoint; id parsing and resolver order match axit, but
            /// a failed id does not return early.
            /// </summary>
            internal async global::System.Threading.Tasks.Task axiu(Microsoft.AspNetCore.Http.HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                // Endpoint parameters
                var id_raw = this.id_RouteOrQueryResolver(httpContext);
                if (id_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    this.logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "id", "route or query string");
                }

                if (!global::Microsoft.AspNetCore.Http.Generated.aww.TryParseExplicit<global::System.Guid>((string)id_raw, global::System.Globalization.CultureInfo.InvariantCulture, out var id_local) && !string.IsNullOrEmpty((string)id_raw))
                {
                    this.logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "id", (string)id_raw);
                    wasParamCheckFailure = true;
                }

                var information = await this.req_JsonBodyOrServiceResolver(httpContext, true);
                if (!information.Item1)
                {
                    return;
                }

                var req_local = information.Item2;
                var http_local = httpContext;
                var information_0_1_local = await this.config_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_1_local.Item1)
                {
                    return;
                }

                var config_local = information_0_1_local.Item2;
                var information_0_2_local = await this.store_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_2_local.Item1)
                {
                    return;
                }

                var store_local = information_0_2_local.Item2;
                var information_0_3_local = await this.auth_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_3_local.Item1)
                {
                    return;
                }

                var auth_local = information_0_3_local.Item2;
                var information_0_4_local = await this.sniSelector_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_4_local.Item1)
                {
                    return;
                }

                var sniSelector_local = information_0_4_local.Item2;
                var information_0_5_local = await this.cluster_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_5_local.Item1)
                {
                    return;
                }

                var cluster_local = information_0_5_local.Item2;
                var information_0_6_local = await this.composeService_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_6_local.Item1)
                {
                    return;
                }

                var composeService_local = information_0_6_local.Item2;
                var information_0_7_local = await this.eventBus_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_7_local.Item1)
                {
                    return;
                }

                var eventBus_local = information_0_7_local.Item2;
                var information_0_8_local = await this.languages_JsonBodyOrServiceResolver(httpContext, false);
                if (!information_0_8_local.Item1)
                {
                    return;
                }

                var languages_local = information_0_8_local.Item2;
                var cancellationToken_local = httpContext.RequestAborted;
                // The 400 is set but the pipeline still runs, so filters see the call; axis then
                // reads the status and returns Results.Empty instead of calling the handler.
                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                // Twelve arguments go into an object array, boxing the Guid and the token; the
                // order must match the indexes axis reads.
                var result = await this.filteredInvocation(new global::Microsoft.AspNetCore.Http.DefaultEndpointFilterInvocationContext(httpContext, new object?[]{id_local, req_local, http_local, config_local, store_local, auth_local, sniSelector_local, cluster_local, composeService_local, eventBus_local, languages_local, cancellationToken_local}));
                if (result is not null)
                {
                    // The returned object, such as the Results.Empty produced after a binding
                    // failure, is written back through ExecuteReturnAsync.
                    await global::Microsoft.AspNetCore.Http.Generated.aww.ExecuteReturnAsync(result, httpContext, this.objectJsonTypeInfo);
                }
            }
        }
    }
}
#pragma warning restore
