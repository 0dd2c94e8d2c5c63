using Microsoft.Extensions.DependencyInjection.Extensions;
using Evribex.Core.Abstractions;
using Evribex.Storage;
using Evribex.Storage.Files;

namespace Evribex.Server.Services.Files;

/// <summary>Registers the file storage plane: metadata store, policy, external mounts, the file service.</summary>
public static class FileStorageServiceCollectionExtensions
{
    public static IServiceCollection AddEvribexFileStorage(this IServiceCollection services)
    {
        services.TryAddSingleton(sp => FileMetadataSqlStore.Create(
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>(),
            postgres: () => sp.GetRequiredService<Npgsql.NpgsqlDataSource>()));

        services.AddSingleton<FileStoragePolicyService>();
        services.AddHostedService(sp => sp.GetRequiredService<FileStoragePolicyService>());

        services.AddSingleton<ExternalStorageMountService>();
        services.AddHostedService(sp => sp.GetRequiredService<ExternalStorageMountService>());

        services.AddSingleton<FileStorageService>();
        services.AddSingleton<IFileStorageService>(sp => sp.GetRequiredService<FileStorageService>());
        services.AddHostedService(sp => sp.GetRequiredService<FileStorageService>());

        // Blob sweeps keep blobs that a file still references.
        services.TryAddSingleton<IBlobReferenceGuard, FileBlobReferenceGuard>();
        return services;
    }
}
