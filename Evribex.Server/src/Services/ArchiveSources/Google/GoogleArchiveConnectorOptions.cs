using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evribex.Server.Services.ArchiveSources.Google;

/// <summary>Optionen für den Google-Workspace-Konnektor.</summary>
public sealed class GoogleArchiveConnectorOptions
{
    public const string HttpClientName = "GoogleArchiveConnector";

    public Uri TokenEndpoint { get; set; } = new("https://oauth2.googleapis.com/token");
    public Uri DirectoryBaseUrl { get; set; } = new("https://admin.googleapis.com/");
    public Uri GmailBaseUrl { get; set; } = new("https://gmail.googleapis.com/");

    /// <summary>Bis zu dieser Größe bleibt eine Nachricht im Speicher, darüber in einer Spill-Datei.</summary>
    public long InMemoryMimeLimitBytes { get; set; } = 4L << 20;

    /// <summary>Größere Nachrichten werden abgewiesen.</summary>
    public long MaxMessageBytes { get; set; } = 150L << 20;

    /// <summary>Ordner der Spill-Dateien; null ⇒ ein Ordner unter dem Temp-Verzeichnis.</summary>
    public string? SpillDirectory { get; set; }

    /// <summary>
    /// Requests only go to absolute https addresses (plain http only on the loopback, for a local
    /// test server), and the size limits must be positive.
    /// </summary>
    public void EnsureSafe()
    {
        foreach (var (name, uri) in new[] { (nameof(TokenEndpoint), TokenEndpoint), (nameof(DirectoryBaseUrl), DirectoryBaseUrl), (nameof(GmailBaseUrl), GmailBaseUrl) })
        {
            if (uri is null || !uri.IsAbsoluteUri
                || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
                throw new InvalidOperationException($"Google archive connector: {name} must be an absolute https address.");
        }
        if (InMemoryMimeLimitBytes < 0 || MaxMessageBytes <= 0)
            throw new InvalidOperationException("Google archive connector: the size limits must be positive.");
    }
}

public static class GoogleArchiveServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Google Workspace connector next to the other archive connectors; TryAdd keeps a
    /// second call from adding it twice.
    /// </summary>
    public static IServiceCollection AddGoogleArchiveConnector(
        this IServiceCollection services, Action<GoogleArchiveConnectorOptions>? configure = null)
    {
        var options = services.AddOptions<GoogleArchiveConnectorOptions>();
        if (configure is not null) options.Configure(configure);
        services.AddHttpClient(GoogleArchiveConnectorOptions.HttpClientName, c =>
        {
            c.Timeout = TimeSpan.FromMinutes(5);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("evribex-archive/1.0");
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });
        services.TryAddSingleton(sp => new GoogleArchiveConnector(
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<GoogleArchiveConnectorOptions>>().Value));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IArchiveConnector, GoogleArchiveConnector>(
            sp => sp.GetRequiredService<GoogleArchiveConnector>()));
        return services;
    }
}
