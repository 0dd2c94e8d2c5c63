/*
 * Registers the webmail AI assistant as one singleton built from storage options, the cluster
 * coordinator and several optional services, then runs that same instance as a hosted service.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Security.Spam;
using Evribex.Storage;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

public static class WebmailAiAssistantServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexWebmailAiAssistant(this IServiceCollection services)
    {
        services.AddHttpClient("webmail-ai-assistant", client =>
        {
            // With no timeout, HttpClient's default limit of 100 seconds no longer cancels long
            // requests, so any limit must come from a cancellation token.
            client.Timeout = Timeout.InfiniteTimeSpan;
        });

        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            var coordinator = sp.GetRequiredService<IClusterCoordinator>();
            var bus = sp.GetService<IMailEventBus>();
            var secrets = sp.GetService<ServerSecretKeyring>();
            // Uses IAiTextCompletion if one is registered and otherwise AiSpamClassifier; if
            // neither is registered, the assistant receives null.
            var completion = sp.GetService<IAiTextCompletion>() ?? sp.GetService<AiSpamClassifier>();
            return new WebmailAiAssistantService(
                options,
                coordinator,
                bus,
                secrets,
                completion,
                () => sp.GetRequiredService<IHttpClientFactory>().CreateClient("webmail-ai-assistant"),
                sp.GetRequiredService<ILogger<WebmailAiAssistantService>>(),
                sp.GetService<TimeProvider>());
        });
        // Resolving the registered singleton here means the host runs that same instance instead
        // of building a second one.
        services.AddHostedService(sp => sp.GetRequiredService<WebmailAiAssistantService>());
        return services;
    }
}
