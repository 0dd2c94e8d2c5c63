/*
 * Creates storage services the same way the application does, using configuration and
 * AddEvribexStorage, on a temporary directory unique to each host. Tests resolve services through
 * Get. Disposal releases the provider and the pooled SQLite connections before it deletes the
 * directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Storage;

namespace Evribex.Tests.Storage;

/// <summary>
/// The storage services built the way the program builds them: a ServiceCollection, the
/// configuration, AddEvribexStorage. Each instance owns a fresh temporary data directory.
/// </summary>
internal sealed class StorageTestHost : IAsyncDisposable
{
    public string DataDirectory { get; }
    public ServiceProvider Services { get; }

    public StorageTestHost(IDictionary<string, string?>? extraSettings = null)
    {
        // A new GUID per host gives every test its own database file, so tests running in parallel
        // do not share data.
        DataDirectory = Path.Combine(Path.GetTempPath(), "evribex-storage-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        var settings = new Dictionary<string, string?>
        {
            ["Storage:Provider"] = "Sqlite",
            ["Storage:DataDirectory"] = DataDirectory,
        };
        if (extraSettings is not null)
        {
            // Extra settings are written after the defaults, so a matching key overrides the
            // provider or directory set above.
            foreach (var (k, v) in extraSettings) settings[k] = v;
        }
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddEvribexStorage(configuration);
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        // Pooled SQLite connections can keep the database file open after disposal, and clearing
        // the pools releases it so the directory can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Cleanup failures are swallowed, so a locked or already removed directory does not fail
        // the test.
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
