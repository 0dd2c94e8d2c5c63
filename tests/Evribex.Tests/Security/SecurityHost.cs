/*
 * Builds a service provider the way the program does, with storage registered before security, on
 * a fresh temporary data directory and with the given configuration. Tests get their services from
 * it and dispose of it afterwards, which also deletes the directory.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Tests.Security;

/// <summary>
/// The services as the program wires them (Program.cs: AddEvribexStorage, then
/// AddEvribexSecurity), over a temporary data directory and the given settings.
/// </summary>
internal sealed class SecurityHost : IDisposable
{
    /// <summary>
    /// A GUID in "N" format gives each host its own directory, so tests can run side by side.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "evribex-security-tests-" + Guid.NewGuid().ToString("N"));

    public SecurityHost(IDictionary<string, string?>? settings = null)
    {
        Directory.CreateDirectory(_dataDirectory);
        // Copies the caller's settings, and then sets Storage:DataDirectory, overriding any value
        // the caller gave.
        var values = new Dictionary<string, string?>(settings ?? new Dictionary<string, string?>())
        {
            ["Storage:DataDirectory"] = _dataDirectory
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddEvribexStorage(configuration);
        // Security is registered after storage, in the same order the program uses.
        services.AddEvribexSecurity(configuration);
        Services = services.BuildServiceProvider();
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        // Deleting the directory is best effort, so a file that is locked or in use does not fail
        // the test.
        try { Directory.Delete(_dataDirectory, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
