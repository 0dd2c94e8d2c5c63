#pragma warning disable 1591

namespace Microsoft.AspNetCore.Http.Generated
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http.Metadata;
    using Microsoft.Extensions.Primitives;
    using MetadataPopulator = System.Func<System.Reflection.MethodInfo, Microsoft.AspNetCore.Http.RequestDelegateFactoryOptions?, Microsoft.AspNetCore.Http.RequestDelegateMetadataResult, Microsoft.AspNetCore.Http.RequestDelegateMetadataResult>;

    internal static partial class RequestDelegateFactories
    {
        private sealed partial class RequestDelegateFactoryContext0
        {
            internal async Task ExecuteAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var (global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local_isResolved, global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local_isResolved)
                {
                    return;
                }

                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local, http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local);

                var returnResult = await result;
                if (returnResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(returnResult, httpContext);
            }

            internal async Task ExecuteWithFilterAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var (global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local_isResolved, global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local_isResolved)
                {
                    return;
                }

                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object? result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::Evribex.Server.Endpoints.PasskeyBeginRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::System.Threading.CancellationToken>(httpContext, global_Evribex_Server_Endpoints_PasskeyBeginRequestDto_req_local, http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class RequestDelegateFactoryContext1
        {
            public Func<global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IResult>> handler;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> mailStore_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> authSvc_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object?> ExecuteFilterAsync(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                var result = handler(ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(0), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(1), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(2), ic.GetArgument<global::System.Threading.CancellationToken>(3));
                return await result;
            }

            internal async Task ExecuteAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local);

                var returnResult = await result;
                if (returnResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(returnResult, httpContext);
            }

            internal async Task ExecuteWithFilterAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object? result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::System.Threading.CancellationToken>(httpContext, http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class RequestDelegateFactoryContext2
        {
            public Func<global::Evribex.Server.Endpoints.SwitchAccountRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IResult>> handler;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Server.Endpoints.SwitchAccountRequestDto)>> req_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> mailStore_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> authSvc_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object?> ExecuteFilterAsync(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                var result = handler(ic.GetArgument<global::Evribex.Server.Endpoints.SwitchAccountRequestDto>(0), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(2), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(3), ic.GetArgument<global::System.Threading.CancellationToken>(4));
                return await result;
            }

            internal async Task ExecuteAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var (global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local_isResolved, global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local_isResolved)
                {
                    return;
                }

                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local, http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local);

                var returnResult = await result;
                if (returnResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(returnResult, httpContext);
            }

            internal async Task ExecuteWithFilterAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var (global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local_isResolved, global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local) = await req_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local_isResolved)
                {
                    return;
                }

                var http_local = httpContext;
                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object? result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::Evribex.Server.Endpoints.SwitchAccountRequestDto, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::System.Threading.CancellationToken>(httpContext, global_Evribex_Server_Endpoints_SwitchAccountRequestDto_req_local, http_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class RequestDelegateFactoryContext3
        {
            public Func<global::System.Guid, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Server.Services.WebmailUserSettingsService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IResult>> handler;
            public Func<HttpContext, StringValues> principalId_RouteOrQueryResolver;
            public LogOrThrowExceptionHelper logOrThrowExceptionHelper;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> authSvc_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> mailStore_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Server.Services.WebmailUserSettingsService)>> userSettings_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object?> ExecuteFilterAsync(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                var result = handler(ic.GetArgument<global::System.Guid>(0), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(2), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(3), ic.GetArgument<global::Evribex.Server.Services.WebmailUserSettingsService>(4), ic.GetArgument<global::System.Threading.CancellationToken>(5));
                return await result;
            }

            internal async Task ExecuteAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var principalId_RouteOrQuery_raw = principalId_RouteOrQueryResolver(httpContext);
                var principalId_RouteOrQuery_temp = (string?)principalId_RouteOrQuery_raw;
                if (principalId_RouteOrQuery_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "principalId", "route or query string");
                }

                global::System.Guid principalId_local;
                if (TryParseExplicit<global::System.Guid>(principalId_RouteOrQuery_temp, CultureInfo.InvariantCulture, out var principalId_RouteOrQuery_parsed) || string.IsNullOrEmpty(principalId_RouteOrQuery_temp))
                {
                    principalId_local = principalId_RouteOrQuery_parsed;
                }
                else
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "principalId", principalId_RouteOrQuery_temp);
                    wasParamCheckFailure = true;
                    principalId_local = principalId_RouteOrQuery_parsed;
                }

                var http_local = httpContext;
                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local) = await userSettings_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(principalId_local, http_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local, cancellationToken_local);

                var returnResult = await result;
                if (returnResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(returnResult, httpContext);
            }

            internal async Task ExecuteWithFilterAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var principalId_RouteOrQuery_raw = principalId_RouteOrQueryResolver(httpContext);
                var principalId_RouteOrQuery_temp = (string?)principalId_RouteOrQuery_raw;
                if (principalId_RouteOrQuery_raw.Count == 0)
                {
                    wasParamCheckFailure = true;
                    logOrThrowExceptionHelper.RequiredParameterNotProvided("Guid", "principalId", "route or query string");
                }

                global::System.Guid principalId_local;
                if (TryParseExplicit<global::System.Guid>(principalId_RouteOrQuery_temp, CultureInfo.InvariantCulture, out var principalId_RouteOrQuery_parsed) || string.IsNullOrEmpty(principalId_RouteOrQuery_temp))
                {
                    principalId_local = principalId_RouteOrQuery_parsed;
                }
                else
                {
                    logOrThrowExceptionHelper.ParameterBindingFailed("Guid", "principalId", principalId_RouteOrQuery_temp);
                    wasParamCheckFailure = true;
                    principalId_local = principalId_RouteOrQuery_parsed;
                }

                var http_local = httpContext;
                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local) = await userSettings_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object? result = await filteredInvocation(EndpointFilterInvocationContext.Create<global::System.Guid, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Server.Services.WebmailUserSettingsService, global::System.Threading.CancellationToken>(httpContext, principalId_local, http_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }

        private sealed class RequestDelegateFactoryContext4
        {
            public Func<bool?, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Server.Services.WebmailUserSettingsService, global::System.Threading.CancellationToken, global::System.Threading.Tasks.Task<IResult>> handler;
            public Func<HttpContext, StringValues> all_RouteOrQueryResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Security.Auth.WebAuthnAndStepUpService)>> authSvc_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Core.Abstractions.IMailStore)>> mailStore_JsonBodyOrServiceResolver;
            public Func<HttpContext, bool, ValueTask<(bool, global::Evribex.Server.Services.WebmailUserSettingsService)>> userSettings_JsonBodyOrServiceResolver;
            public EndpointFilterDelegate filteredInvocation;
            public System.Text.Json.Serialization.Metadata.JsonTypeInfo<object> objectJsonTypeInfo;

            internal async ValueTask<object?> ExecuteFilterAsync(EndpointFilterInvocationContext ic)
            {
                if (ic.HttpContext.Response.StatusCode == 400)
                {
                    return Results.Empty;
                }

                var result = handler(ic.GetArgument<bool?>(0), ic.GetArgument<global::Microsoft.AspNetCore.Http.HttpContext>(1), ic.GetArgument<global::Evribex.Security.Auth.WebAuthnAndStepUpService>(2), ic.GetArgument<global::Evribex.Core.Abstractions.IMailStore>(3), ic.GetArgument<global::Evribex.Server.Services.WebmailUserSettingsService>(4), ic.GetArgument<global::System.Threading.CancellationToken>(5));
                return await result;
            }

            internal async Task ExecuteAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var all_RouteOrQuery_raw = all_RouteOrQueryResolver(httpContext);
                var all_RouteOrQuery_temp = all_RouteOrQuery_raw.Count > 0 ? (string?)all_RouteOrQuery_raw : null;
                bool? all_RouteOrQuery_parsed_temp = default;
                if (TryParseExplicit<bool>(all_RouteOrQuery_temp, CultureInfo.InvariantCulture, out var all_RouteOrQuery_parsed))
                {
                    all_RouteOrQuery_parsed_temp = all_RouteOrQuery_parsed;
                }
                else if (string.IsNullOrEmpty(all_RouteOrQuery_temp))
                {
                    all_RouteOrQuery_parsed_temp = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }

                bool? all_local = all_RouteOrQuery_parsed_temp;

                var http_local = httpContext;
                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local) = await userSettings_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                    return;
                }
                var result = handler(all_local, http_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local, cancellationToken_local);

                var returnResult = await result;
                if (returnResult is null)
                {
                    throw new InvalidOperationException("The IResult returned by the Delegate must not be null.");
                }
                await ExecuteAsyncExplicit(returnResult, httpContext);
            }

            internal async Task ExecuteWithFilterAsync(HttpContext httpContext)
            {
                var wasParamCheckFailure = false;
                var all_RouteOrQuery_raw = all_RouteOrQueryResolver(httpContext);
                var all_RouteOrQuery_temp = all_RouteOrQuery_raw.Count > 0 ? (string?)all_RouteOrQuery_raw : null;
                bool? all_RouteOrQuery_parsed_temp = default;
                if (TryParseExplicit<bool>(all_RouteOrQuery_temp, CultureInfo.InvariantCulture, out var all_RouteOrQuery_parsed))
                {
                    all_RouteOrQuery_parsed_temp = all_RouteOrQuery_parsed;
                }
                else if (string.IsNullOrEmpty(all_RouteOrQuery_temp))
                {
                    all_RouteOrQuery_parsed_temp = default;
                }
                else
                {
                    wasParamCheckFailure = true;
                }

                bool? all_local = all_RouteOrQuery_parsed_temp;

                var http_local = httpContext;
                var (global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local) = await authSvc_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved, global_Evribex_Core_Abstractions_IMailStore_mailStore_local) = await mailStore_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Core_Abstractions_IMailStore_mailStore_local_isResolved)
                {
                    return;
                }

                var (global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local) = await userSettings_JsonBodyOrServiceResolver(httpContext, false);
                if (!global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local_isResolved)
                {
                    return;
                }

                var cancellationToken_local = httpContext.RequestAborted;

                if (wasParamCheckFailure)
                {
                    httpContext.Response.StatusCode = 400;
                }

                object? result = await filteredInvocation(EndpointFilterInvocationContext.Create<bool?, global::Microsoft.AspNetCore.Http.HttpContext, global::Evribex.Security.Auth.WebAuthnAndStepUpService, global::Evribex.Core.Abstractions.IMailStore, global::Evribex.Server.Services.WebmailUserSettingsService, global::System.Threading.CancellationToken>(httpContext, all_local, http_local, global_Evribex_Security_Auth_WebAuthnAndStepUpService_authSvc_local, global_Evribex_Core_Abstractions_IMailStore_mailStore_local, global_Evribex_Server_Services_WebmailUserSettingsService_userSettings_local, cancellationToken_local));
                if (result is not null)
                {
                    await ExecuteReturnAsync(result, httpContext, objectJsonTypeInfo);
                }
            }
        }
    }
}
