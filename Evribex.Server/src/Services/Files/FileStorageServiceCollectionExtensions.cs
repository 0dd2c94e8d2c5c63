using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Npgsql;
using Evribex.Core.Abstractions;
using Evribex.Security.Spam;
using Evribex.Storage;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

public static class FileStorageServiceCollectionExtensions
{
    /// <summary>
    /// The file storage: metadata store, policy, external drive mounts and the storage engine.
    /// Each hosted service is registered through its singleton, so the running instance is the
    /// one injected elsewhere.
    /// </summary>
    public static IServiceCollection AddEvribexFileStorage(this IServiceCollection services)
    {
        // The data source is resolved lazily through the factory delegate, only on PostgreSQL.
        services.TryAddSingleton(sp => FileMetadataSqlStore.Create(
            sp.GetRequiredService<IOptions<StorageOptions>>(), () => sp.GetRequiredService<NpgsqlDataSource>()));
        services.TryAddSingleton<ClamAvInstreamScanner>();
        services.TryAddSingleton<FileStoragePolicyService>();
        services.AddHostedService(sp => sp.GetRequiredService<FileStoragePolicyService>());
        services.TryAddSingleton<ExternalStorageMountService>();
        services.AddHostedService(sp => sp.GetRequiredService<ExternalStorageMountService>());
        services.TryAddSingleton<FileStorageService>();
        services.TryAddSingleton<IFileStorageService>(sp => sp.GetRequiredService<FileStorageService>());
        services.AddHostedService(sp => sp.GetRequiredService<FileStorageService>());
        // The per-principal request limit the file API and WebDAV share.
        services.TryAddSingleton<Evribex.Server.Endpoints.FileRequestRateLimiter>();
        // Blob sweeps keep blobs that a file still references.
        services.TryAddSingleton<IBlobReferenceGuard, FileBlobReferenceGuard>();
        return services;
    }
}
