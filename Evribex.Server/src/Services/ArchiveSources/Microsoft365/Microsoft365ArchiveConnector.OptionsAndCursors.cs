using System;
using System.Net.Http;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365;

public static class Microsoft365ArchiveServiceCollectionExtensions
{
    /// <summary>
    /// TryAdd and TryAddEnumerable keep the first registration, so calling this twice adds no
    /// duplicate services or connector entries. The configure delegate is still added again each
    /// time.
    /// </summary>
    public static IServiceCollection AddMicrosoft365ArchiveConnector(
        this IServiceCollection services, Action<Microsoft365ArchiveConnectorOptions>? configure = null)
    {
        var options = services.AddOptions<Microsoft365ArchiveConnectorOptions>();
        // Without a delegate the options keep their property defaults.
        if (configure is not null) options.Configure(configure);

        services.AddHttpClient(Microsoft365ArchiveConnectorOptions.HttpClientName, c =>
        {
            // HttpClient's own timeout is turned off, so any cap per request has to be applied by
            // the code that sends it.
            c.Timeout = Timeout.InfiniteTimeSpan;
            c.DefaultRequestHeaders.UserAgent.ParseAdd("evribex-archive/1.0");
        }).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
        {
            // Weiterleitungen werden nie automatisch gefolgt.
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        });

        services.TryAddSingleton<GraphTokenProvider>();
        services.TryAddSingleton<GraphMailboxRateWindow>();
        services.TryAddSingleton<Microsoft365ArchiveConnector>();
        // The factory hands out the concrete singleton, so IArchiveConnector and
        // Microsoft365ArchiveConnector resolve to one and the same instance.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IArchiveConnector, Microsoft365ArchiveConnector>(
            sp => sp.GetRequiredService<Microsoft365ArchiveConnector>()));
        return services;
    }
}

/// <summary>
/// Optionen für den Microsoft-365-Connector.
/// </summary>
public sealed class Microsoft365ArchiveConnectorOptions
{
    public const string HttpClientName = "evribex-archive-m365";

    /// <summary>Höchstzahl der Graph-Anfragen je Postfach pro 10 Minuten.</summary>
    public int MailboxRequestsPer10Minutes { get; set; } = 9000;

    /// <summary>Wartezeit, wenn eine Drosselantwort kein Retry-After trägt.</summary>
    public TimeSpan DefaultThrottleRetryAfter { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Wartezeit, wenn eine Nicht-verfügbar-Antwort kein Retry-After trägt.</summary>
    public TimeSpan DefaultUnavailableRetryAfter { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Zeitkappe je einzelner Web-Anfrage.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(100);

    /// <summary>
    /// Anmelde- und Graph-Adresse der gewählten Cloud; gesetzte Überschreibungen haben Vorrang.
    /// </summary>
    public (System.Uri Authority, System.Uri Graph) Resolve(string? cloud)
    {
        // Null, blank or unknown cloud names resolve to the global addresses.
        var (authority, graph) = Microsoft365Clouds.Get(cloud);
        // Each override replaces only its own address. For example, setting only
        // GraphBaseUrlOverride keeps the login host of the chosen cloud.
        return (AuthorityHostOverride ?? authority, GraphBaseUrlOverride ?? graph);
    }

    /// <summary>Optionale Überschreibung der Anmeldeadresse. Null ⇒ gilt die Adresse der Cloud.</summary>
    public System.Uri? AuthorityHostOverride { get; set; }

    /// <summary>Optionale Überschreibung des Graph-Stammes. Null ⇒ gilt die Adresse der Cloud.</summary>
    public System.Uri? GraphBaseUrlOverride { get; set; }
}

/// <summary>Cloud-Umgebungen: Anmeldeadresse und Graph-Stamm. <c>global</c>, US-Gov <c>usgov</c>/<c>usgovdod</c>, China <c>china</c>.</summary>
public static class Microsoft365Clouds
{
    /// <summary>Unbekannte Namen weichen auf global aus.</summary>
    public static (System.Uri Authority, System.Uri Graph) Get(string? cloud) =>
        (cloud ?? "global").Trim().ToLowerInvariant() switch
        {
            "usgov"    => (new System.Uri("https://login.microsoftonline.us"),  new System.Uri("https://graph.microsoft.us/v1.0")),
            "usgovdod" => (new System.Uri("https://login.microsoftonline.us"),  new System.Uri("https://dod-graph.microsoft.us/v1.0")),
            "china"    => (new System.Uri("https://login.chinacloudapi.cn"),     new System.Uri("https://microsoftgraph.chinacloudapi.cn/v1.0")),
            _          => (new System.Uri("https://login.microsoftonline.com"),  new System.Uri("https://graph.microsoft.com/v1.0")),
        };

    /// <summary>Die bekannten Cloud-Namen.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Names =
        ["global", "usgov", "usgovdod", "china"];
}

/// <summary>Fortsetzungsmarken eines Laufs (als JSON gespeichert): <see cref="Specials"/> und je Ordner <see cref="Folders"/>.</summary>
public sealed class Microsoft365ArchiveCursor
{
    /// <summary>
    /// Parse drops any stored cursor whose "v" differs from this value, so changing it discards
    /// every saved resume point.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Liest einen gespeicherten Zustand; ungültiges JSON oder eine andere Version ergibt einen leeren Zustand.</summary>
    public static Microsoft365ArchiveCursor Parse(string? json)
    {
        // Null, empty or whitespace input gives a fresh cursor instead of an exception.
        if (string.IsNullOrWhiteSpace(json)) return new Microsoft365ArchiveCursor();
        try
        {
            var c = System.Text.Json.JsonSerializer.Deserialize<Microsoft365ArchiveCursor>(json, Json);
            // A stored document without "v" still counts as current, because Version starts at
            // CurrentVersion and is not overwritten when the key is absent.
            if (c is null || c.Version != CurrentVersion) return new Microsoft365ArchiveCursor();
            // The deserializer may leave these null or use the default comparer. Copying them
            // restores case-insensitive keys for Specials and ordinal keys for Folders.
            c.Specials = new System.Collections.Generic.Dictionary<string, string>(c.Specials ?? new(),
                System.StringComparer.OrdinalIgnoreCase);
            c.Folders = new System.Collections.Generic.Dictionary<string, Microsoft365FolderCursor>(
                c.Folders ?? new(), System.StringComparer.Ordinal);
            return c;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is turned into an empty cursor; other exceptions propagate.
            return new Microsoft365ArchiveCursor();
        }
    }

    public string Serialize() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Web defaults use camelCase names and match properties case-insensitively. Null values are
    /// not written, so a null Link is absent from the JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    [System.Text.Json.Serialization.JsonPropertyName("v")]
    public int Version { get; set; } = CurrentVersion;
    public System.Collections.Generic.Dictionary<string, string> Specials { get; set; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    public System.Collections.Generic.Dictionary<string, Microsoft365FolderCursor> Folders { get; set; } =
        new(System.StringComparer.Ordinal);
}

/// <summary>Fortsetzungsstand eines einzelnen Ordners.</summary>
public sealed class Microsoft365FolderCursor
{
    public string? Link { get; set; }                         // nextLink oder deltaLink
    public bool Done { get; set; }
    public string Path { get; set; } = "";
}
