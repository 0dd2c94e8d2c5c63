/*
 * Registers FormsService with dependency injection as a singleton, so every resolution shares one
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Evribex.Server.Services;

public static class FormsServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexForms(this IServiceCollection services)
    {
        services.AddSingleton<FormsService>();
        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
