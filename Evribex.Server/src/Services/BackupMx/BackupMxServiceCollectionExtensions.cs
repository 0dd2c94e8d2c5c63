/*
 * Sets up the backup-MX feature in dependency injection: options bound from the "BackupMx"
 * section, two named HTTP clients, and the store, gateway, transport and background services as
 * singletons. The webhook client's primary handler comes from CreateWebhookHandler, which opens
 * sockets only to addresses returned by BackupMxTargetValidator. Each background worker is
 * registered once as a singleton and then handed to the host as a hosted service, so the host and
 * every consumer share one instance.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Server.Services.ArchiveSources.Microsoft365;
using Evribex.Storage;
using Evribex.Storage.BackupMx;
using Npgsql;

namespace Evribex.Server.Services.BackupMx;

public static class BackupMxServiceCollectionExtensions
{
    /// <summary>
    /// ConnectCallback resolves the request host through the validator, then tries the returned
    /// addresses in order and returns a stream over the first socket that connects. Auto-redirect
    /// is off, and connects are capped at 8 seconds. Pooled connections are recycled after 5
    /// minutes, which forces a fresh resolve and vetting pass.
    /// </summary>
    public static SocketsHttpHandler CreateWebhookHandler(BackupMxTargetValidator validator)
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectCallback = async (context, cancellationToken) =>
            {
                var addresses = await validator.ResolveSafeTargetIpsAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
                Exception? lastFailure = null;
                foreach (var address in addresses)
                {
                    var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)
                    {
                        NoDelay = true,
                    };
                    // A failure other than cancellation disposes the socket, records the error and
                    // moves to the next address. Cancellation also disposes the socket but is
                    // rethrown at once, so no further addresses are tried.
                    try
                    {
                        await socket.ConnectAsync(new System.Net.IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
                        // ownsSocket: true hands the socket's lifetime to the stream, so disposing
                        // the stream closes the socket.
                        return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        socket.Dispose();
                        lastFailure = ex;
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }

                // Reached when every address failed or none were returned. If two addresses both
                // refuse, the second error becomes the inner exception; with an empty list,
                // lastFailure stays null.
                throw new HttpRequestException($"Unable to connect to vetted target IP for webhook host '{context.DnsEndPoint.Host}'.", lastFailure);
            },
        };
    }

    /// <summary>
    /// TryAdd registrations keep any earlier registration of the same service type.
    /// AddHostedService calls are not guarded that way.
    /// </summary>
    public static IServiceCollection AddEvribexBackupMx(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<BackupMxOptions>(configuration.GetSection(BackupMxOptions.SectionName));
        // 16Y-4 outbound webhook HTTPS client for the 16Y-5 continuity monitor. Target hosts are
        // resolved through `BackupMxTargetValidator`, and `ConnectCallback` dials exactly the vetted
        // IP so there is no DNS rebind window. Redirects stay disabled because they would allow
        // arbitrary redirect targets.
        services.AddHttpClient("evribex-backup-mx-webhook", c => { c.Timeout = TimeSpan.FromSeconds(15); })
            .ConfigurePrimaryHttpMessageHandler(sp => BackupMxServiceCollectionExtensions.CreateWebhookHandler(
                sp.GetRequiredService<BackupMxTargetValidator>()));

        // 12Y-3 outbound archive-source provider HTTPS client (Graph token + message bodies). No
        // SSRF-sensitive `BackupMxTargetValidator` path applies: provider hosts are HTTPS FQDNs
        // trusted through normal TLS PKI, not a participant-supplied target.
        services.AddHttpClient("evribex-archive-m365")
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(10) });
        services.TryAddSingleton<ArchiveSecretStore>();
        services.TryAddSingleton<GraphTokenProvider>();
        services.TryAddSingleton<GraphMailboxRateWindow>();

        services.TryAddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            // The store receives a factory for NpgsqlDataSource instead of an instance, so the
            // data source is resolved only when that delegate is invoked.
            return BackupMxStore.Create(options, () => sp.GetRequiredService<NpgsqlDataSource>());
        });
        // The interface maps to the concrete singleton, so IBackupMxStore and BackupMxStore
        // resolve to the same object; IBackupMxGateway below works the same way.
        services.TryAddSingleton<IBackupMxStore>(sp => sp.GetRequiredService<BackupMxStore>());
        services.TryAddSingleton<BackupMxTargetValidator>();
        services.TryAddSingleton<BackupMxSpoolCrypto>();
        services.TryAddSingleton<BackupMxDirectoryCache>();
        // The hosted-service factory returns the registered singleton rather than building a
        // second copy. The drain worker, Graph sync and continuity service below follow the same
        // pattern.
        services.AddHostedService(sp => sp.GetRequiredService<BackupMxDirectoryCache>());
        services.TryAddSingleton<BackupMxEopTransport>();
        services.TryAddSingleton<BackupMxDrainWorker>();
        services.AddHostedService(sp => sp.GetRequiredService<BackupMxDrainWorker>());
        services.TryAddSingleton<BackupMxGatewayService>();
        services.TryAddSingleton<IBackupMxGateway>(sp => sp.GetRequiredService<BackupMxGatewayService>());
        services.TryAddSingleton<BackupMxGraphSyncService>();
        services.AddHostedService(sp => sp.GetRequiredService<BackupMxGraphSyncService>());
        services.TryAddSingleton<BackupMxContinuityService>();
        services.AddHostedService(sp => sp.GetRequiredService<BackupMxContinuityService>());
        return services;
    }
}
