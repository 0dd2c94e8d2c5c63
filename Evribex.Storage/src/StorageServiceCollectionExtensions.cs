/*
 * Registers the storage layer in the dependency-injection container, choosing implementations from
 * the "Storage" and "Cluster" configuration sections when each service is first resolved. Mail
 * store, search engine and cluster coordinator are picked by the configured provider, and blobs by
 * the configured backend. The mail store is wrapped in license enforcement, and the blob store may
 * be wrapped in peer replication. Most services are singletons built by factories, so a
 * misconfiguration only surfaces when a service that needs it is resolved.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage.Archive;
using Evribex.Storage.Blobs;
using Evribex.Storage.Caching;
using Evribex.Storage.Cluster;
using Evribex.Storage.Delivery;
using Evribex.Storage.Mapi;
using Evribex.Storage.Indexing;
using Evribex.Storage.Licensing;
using Evribex.Storage.SqlServer;
using Evribex.Storage.Sqlite;
using Evribex.Storage.Postgres;

namespace Evribex.Storage;

public static class StorageServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexStorage(this IServiceCollection services, IConfiguration configuration)
    {
        // Only binds the sections here; the factories below read the bound values lazily through
        // IOptions at resolution time.
        services.Configure<StorageOptions>(configuration.GetSection("Storage"));
        services.Configure<Core.Abstractions.ClusterOptions>(configuration.GetSection("Cluster"));
        services.AddSingleton<MailEventBus>();
        // Forwards the interface to the concrete singleton, so event consumers and the Postgres
        // cluster coordinator share one bus instance.
        services.AddSingleton<IMailEventBus>(sp => sp.GetRequiredService<MailEventBus>());
        services.AddSingleton<SqliteMailStore>();
        services.AddSingleton<SqliteSearchEngine>();
        // Created only when first requested, so non-Postgres setups without a connection string
        // don't fail unless something resolves the data source; an empty or whitespace string
        // throws then.
        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>().Value;
            if (string.IsNullOrWhiteSpace(options.PostgresConnectionString))
            {
                throw new InvalidOperationException("Storage:PostgresConnectionString is required when Storage:Provider is Postgres.");
            }

            return NpgsqlDataSource.Create(options.PostgresConnectionString);
        });
        services.AddSingleton<IMailStore>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            // Any provider other than Postgres or SqlServer falls through to the SQLite singleton
            // registered above.
            IMailStore innerStore = options.Value.Provider switch
            {
                Core.Domain.StorageProviderType.Postgres => new PostgresMailStore(sp.GetRequiredService<NpgsqlDataSource>()),
                Core.Domain.StorageProviderType.SqlServer => new SqlServerMailStore(options),
                _ => sp.GetRequiredService<SqliteMailStore>()
            };

            // The event bus is fetched with GetService rather than GetRequiredService, while the
            // cluster coordinator is required, so resolving IMailStore also builds the
            // coordinator.
            return new LicenseEnforcedMailStore(
                innerStore,
                sp.GetRequiredService<IClusterCoordinator>(),
                options,
                configuration,
                sp.GetService<IMailEventBus>());
        });
        services.AddSingleton<ISearchEngine>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            return options.Value.Provider switch
            {
                Core.Domain.StorageProviderType.Postgres => new PostgresSearchEngine(sp.GetRequiredService<NpgsqlDataSource>()),
                Core.Domain.StorageProviderType.SqlServer => new SqlServerSearchEngine(options),
                _ => sp.GetRequiredService<SqliteSearchEngine>()
            };
        });
        services.AddSingleton<IMapiStore>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            // The data source is passed as a delegate, so the Postgres data source and its
            // connection-string check are resolved only if Create invokes it.
            return MapiSqlStore.Create(options, () => sp.GetRequiredService<NpgsqlDataSource>());
        });
        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            return DeliveryInsightStore.Create(options, () => sp.GetRequiredService<NpgsqlDataSource>());
        });
        services.AddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>();
            return ArchiveSourceStore.Create(options, () => sp.GetRequiredService<NpgsqlDataSource>());
        });
        services.AddSingleton<FileSystemBlobStore>();
        // Registers S3BlobStore as a typed HttpClient consumer rather than a singleton; the
        // factory below captures the instance it resolves.
        services.AddHttpClient<S3BlobStore>();
        services.AddSingleton<PeerReplicatedBlobStore>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<StorageOptions>>().Value;
            // For example, BlobBackend Hybrid yields a HybridBlobStore over the filesystem store
            // and an S3 store; unrecognised values use the filesystem store.
            IBlobStore providerStore = options.BlobBackend switch
            {
                Core.Domain.BlobBackendType.S3 => sp.GetRequiredService<S3BlobStore>(),
                Core.Domain.BlobBackendType.Hybrid => new HybridBlobStore(sp.GetRequiredService<FileSystemBlobStore>(), sp.GetRequiredService<S3BlobStore>()),
                _ => sp.GetRequiredService<FileSystemBlobStore>()
            };
            return new PeerReplicatedBlobStore(
                providerStore,
                sp.GetRequiredService<IClusterCoordinator>(),
                sp.GetRequiredService<IOptions<Core.Abstractions.ClusterOptions>>(),
                sp.GetRequiredService<IOptions<StorageOptions>>(),
                sp.GetRequiredService<ILogger<PeerReplicatedBlobStore>>());
        });
        // The replicated wrapper is always constructed, but it is exposed only when replication is
        // enabled and the backend is FileSystem or Hybrid; with S3 and replication on, callers get
        // the bare S3 store through InnerStore.
        services.AddSingleton<IBlobStore>(sp =>
        {
            var replication = sp.GetRequiredService<IOptions<Core.Abstractions.ClusterOptions>>().Value.PeerBlobReplication;
            var options = sp.GetRequiredService<IOptions<StorageOptions>>().Value;
            var replicated = sp.GetRequiredService<PeerReplicatedBlobStore>();
            // The is-pattern binds tighter than &&, so this reads as Enabled && (FileSystem or
            // Hybrid).
            return replication.Enabled && options.BlobBackend is Core.Domain.BlobBackendType.FileSystem or Core.Domain.BlobBackendType.Hybrid
                ? replicated
                : replicated.InnerStore;
        });
        services.AddSingleton<IDocumentExtractor, SmartDocumentExtractor>();
        services.AddHttpClient<IOcrClient, DoclingOcrClient>();
        services.AddSingleton<BackgroundOcrIndexingService>();
        // The same instance serves as the indexing queue and, below, as the hosted service, so
        // items enqueued reach the running background worker.
        services.AddSingleton<IOcrIndexingQueue>(sp => sp.GetRequiredService<BackgroundOcrIndexingService>());
        services.AddHostedService(sp => sp.GetRequiredService<BackgroundOcrIndexingService>());
        services.AddSingleton<HotPathCache>();
        services.AddSingleton<IClusterCoordinator>(sp =>
        {
            var storage = sp.GetRequiredService<IOptions<StorageOptions>>().Value;
            var cluster = sp.GetRequiredService<IOptions<Core.Abstractions.ClusterOptions>>().Value;
            // With clustering disabled, or enabled under SQLite, execution falls through to the
            // single-node coordinator.
            if (cluster.Enabled)
            {
                if (storage.Provider == Core.Domain.StorageProviderType.Postgres)
                {
                    return new PostgresClusterCoordinator(
                        sp.GetRequiredService<NpgsqlDataSource>(),
                        sp.GetRequiredService<MailEventBus>(),
                        sp.GetRequiredService<IOptions<Core.Abstractions.ClusterOptions>>());
                }
                if (storage.Provider == Core.Domain.StorageProviderType.SqlServer)
                {
                    // The ?? only rejects null; an empty connection string passes this check.
                    var connectionString = storage.SqlServerConnectionString
                        ?? throw new InvalidOperationException("Storage:SqlServerConnectionString is required when Cluster:Enabled is true with Storage:Provider=SqlServer.");
                    return new SqlServerClusterCoordinator(
                        connectionString,
                        sp.GetRequiredService<IOptions<Core.Abstractions.ClusterOptions>>());
                }
            }
            return new Core.Abstractions.SingleNodeClusterCoordinator(cluster, storage.DataDirectory);
        });
        services.AddHostedService<PostgresClusterHostedService>();
        services.AddHostedService<SqlServerClusterHostedService>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
