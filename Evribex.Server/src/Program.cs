/*
 * Starts the mail server process. A password-hashing mode and the command-line subcommands are
 * handled first and return before any host exists. Otherwise it builds the ASP.NET Core web host,
 * registers the services, applies staged restores, assembles the middleware pipeline, maps
 * endpoints and hubs, and then blocks in Run until shutdown. Many services are registered once as
 * a singleton and then aliased, through factories, to interfaces and to IHostedService, so request
 * handlers and background loops share one instance and its state. Three pieces of state live in
 * locals captured by closures across phases: the SNI selector slot filled after Build, the lazily
 * resolved HTTPS redirect port, and the readiness-probe cache.
 */
using System.Net;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Diagnostics;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Evribex.Security;
using Evribex.Protocols;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Delivery;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Imap;
using Evribex.Protocols.ManageSieve;
using Evribex.Protocols.Pop3;
using Evribex.Protocols.Smtp;
using Evribex.Protocols.Transport;
using Evribex.Security.Auth;
using Evribex.Security.Outbound;
using Evribex.Security.Spam;
using Evribex.Security.Tls;
using Evribex.Sieve;
using Evribex.Storage;
using Evribex.Storage.Caching;
using Evribex.Storage.Support;
using Evribex.Server;
using Evribex.Server.Endpoints;
using Evribex.Server.Localization;
using Evribex.Server.Services;
using Evribex.Server.Services.BackupMx;
using Evribex.Server.Services.ArchiveSources;
using Evribex.Server.Services.ArchiveSources.Google;
using Evribex.Server.Services.ArchiveSources.Imap;
using Evribex.Server.Services.ArchiveSources.Microsoft365;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Server.Services.DnsFailover;
using Evribex.Server.Services.Notifications;
using Evribex.Server.Services.Operations;
using Evribex.Server.Services.DataBackup;
using Evribex.Server.Services.MeetingProviders;
using Evribex.Server.Services.Files;
using Evribex.Server.Services.Identity;
using Evribex.Server.Hubs;
using Evribex.Server.Auth;
using Evribex.Server.Ews;
using Evribex.Server.Jmap;
using Evribex.Server.Mapi;
using Evribex.Server.Services.Support;
using Microsoft.AspNetCore.StaticFiles;
using Evribex.Server.Diagnostics;
using Evribex.Server.Services.Protect;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.HttpOverrides;
using System.IO.Compression;

/// <summary>
/// Program.cs
/// Application entry point for the Evribex mail server.
/// Boots the ASP.NET Core host with Kestrel, configures all subsystems
/// (storage, TLS, protocols), wires middleware and endpoints, and runs the host.
/// </summary>
public class Program
{
    /// <summary>
    /// Returns the process exit code. The two early branches return before
    /// WebApplication.CreateBuilder, so they need no configuration, data directory or DI container.
    /// The host path returns 0 only after Run has come back at shutdown.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The flag must be the very first argument and match exactly, case included, because the
        // comparison is ordinal. Later arguments are ignored in this mode.
        if (args.Length > 0 &&
            string.Equals(args[0], "--hash-password-stdin", StringComparison.Ordinal))
        {
            // Reads a single line from standard input; anything after the first line break is
            // never consumed. ReadLine yields null at end of stream, and the check below treats
            // that the same as an empty line.
            var raw = Console.In.ReadLine();
            if (string.IsNullOrEmpty(raw))
            {
                // The message goes to stderr, so stdout stays empty and a caller capturing stdout
                // gets nothing it could mistake for a hash.
                Console.Error.WriteLine("Expected non-empty password on stdin.");
                // Exit code 2 marks missing input, distinct from 0 for success, so scripts can
                // tell the two outcomes apart.
                return 2;
            }

            var pw = raw.TrimStart('\uFEFF').TrimEnd('\r', '\n');
            // Input that already validates as a PHC-format hash is echoed unchanged instead of
            // being hashed again. Piping a stored hash through this mode therefore yields the same
            // string, not a hash of a hash.
            var encoded = PasswordHasher.IsValidPhcHash(pw)
                ? pw
                : PasswordHasher.Hash(pw);
            // Only the encoded value is written to stdout, followed by a newline, so the output
            // can be captured and stored as is.
            Console.Out.WriteLine(encoded);
            return 0;
        }

        /* Command-line subcommands. */
        if (Evribex.Server.Cli.EvribexCliRunner.IsCliInvocation(args))
        {
            // Subcommands get the console writers and return their own exit code. When
            // IsCliInvocation is false, control falls through to the normal server start.
            return await Evribex.Server.Cli.EvribexCliRunner.RunAsync(args, Console.Out, Console.Error);
        }

        // Everything from here to Build only registers services. Nothing is resolved or started
        // until after Build, apart from reading configuration sections.
        var builder = WebApplication.CreateBuilder(args);

        // ── Windows Service ─────────────────────────────────
        builder.Host.UseWindowsService(options =>
        {
            // UseWindowsService and UseSystemd each take effect only when the process is actually
            // running under that service manager. Registering both lets the same binary run under
            // either, or in a console.
            options.ServiceName = "evribex";
        });

        // ── Linux / systemd ─────────────────────────────────
        builder.Host.UseSystemd();

        // Background workers: failures do not stop the host; graceful stop is bounded.
        builder.Services.Configure<HostOptions>(host =>
        {
            // With Ignore, an exception escaping a background worker's loop is logged, and the
            // host and other workers keep running. The failed worker stays stopped.
            host.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
            // Hosted services are started and stopped in parallel rather than one after another,
            // so one slow StartAsync or StopAsync does not delay the rest.
            host.ServicesStartConcurrently = true;
            host.ServicesStopConcurrently = true;
            // The 25 seconds is one shared budget for stopping all hosted services, not a
            // per-service allowance.
            host.ShutdownTimeout = TimeSpan.FromSeconds(25);
        });

        /* OpenTelemetry + structured-log conventions, before the host starts. */
        builder.AddEvribexOpenTelemetryAndLogs();

        // LiveSniSelector — reference to the live SNI-selector instance, set once DI has
        // resolved it below. Until then the certificate selector returns null.
        var liveSniSelector = default(DynamicSniCertificateSelector);
        // The Kestrel options lambda does not copy the SNI selector. The certificate callback
        // registered inside it reads the captured liveSniSelector variable on every TLS handshake.
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            // Security: suppress the default "Server: Kestrel" response header.
            kestrel.AddServerHeader = false;
            // Transport limits: uploads may need tens of MiB; 120 MiB keeps
            // slow-body exposure bounded.
            kestrel.Limits.MaxRequestBodySize = 120L * 1024 * 1024;
            // The headers may total at most 32,768 bytes and the request line at most 8,192 bytes.
            // Larger requests are rejected by Kestrel before any middleware runs.
            kestrel.Limits.MaxRequestHeadersTotalSize = 32 * 1024;
            kestrel.Limits.MaxRequestLineSize = 8 * 1024;
            // A client has 15 seconds from connecting to finish sending all request headers.
            kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
            // Cap concurrent and upgraded (SignalR/WebSocket) connections to prevent
            // file-descriptor/memory exhaustion.
            kestrel.Limits.MaxConcurrentConnections = 2048;
            // At most 2,048 connections are open at once. Of the upgraded ones, such as SignalR
            // WebSockets, at most 1,024 are allowed. Beyond these limits new connections are
            // refused.
            kestrel.Limits.MaxConcurrentUpgradedConnections = 1024;
            // Shared TLS protocol floor and handshake timeout for every HTTPS listener;
            // certificates are chosen per SNI host by the selector.
            kestrel.ConfigureHttpsDefaults(https =>
            {
                // TLS 1.0 and 1.1 are not offered, so clients limited to them fail the handshake.
                https.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                // A handshake that takes longer than 15 seconds is aborted. The selector callback
                // below receives the SNI host name, which may be null when the client sends none.
                https.HandshakeTimeout = TimeSpan.FromSeconds(15);
                // Route TLS cert selection for this HTTPS connection through the SNI
                // selector. The null branch only affects the brief pre-DI startup window.
                https.ServerCertificateSelector = (_, sniHost) =>
                    liveSniSelector?.SelectCertificate(sniHost);
            });
        });

        // ── Cluster options (needed early for ForwardedHeaders) ──────────────
        var clusterCfg = builder.Configuration
            .GetSection("Cluster")
            .Get<ClusterOptions>() ?? new ClusterOptions();

        // ── Forwarded Headers (TrustForwardedHeaders is opt-in — requires a trusted proxy) ─
        builder.Services.Configure<ForwardedHeadersOptions>(fh =>
        {
            // Only the client address and the scheme are taken from forwarded headers; the Host
            // header is not rewritten. ForwardLimit 2 processes at most the two rightmost entries
            // of each header.
            fh.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            fh.ForwardLimit = 2;
            // Only accept Forwarded-* headers from explicitly configured proxy CIDRs.
            // Without this, any directly-connected client can supply a spoofed X-Forwarded-For.
            fh.KnownProxies.Clear();
            // Clearing both lists also removes the framework's default loopback proxy entries.
            // After this, only the networks added below are accepted as proxies.
            fh.KnownIPNetworks.Clear();
            // clusterCfg is bound once from the "Cluster" section at startup, so changed proxy
            // lists need a restart. Each entry is trimmed before parsing. Entries that fail to
            // parse, such as a prefix length of 33 on an IPv4 network, are skipped without any
            // error.
            foreach (var cidr in clusterCfg.TrustedProxyCidrs)
            {
                if (System.Net.IPNetwork.TryParse(cidr.Trim(), out var net))
                    fh.KnownIPNetworks.Add(net);
            }
        });

        // ── Services ────────────────────────────────────────
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            // Enum values are written and read as their member names rather than as numbers. A
            // member named Critical therefore appears as "Critical" in JSON.
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        /* SignalR is the realtime channel for mailbox/admin/chat UI state;
         * incoming hub messages are capped at 64 KiB. */
        /* Handlers sign callers in through their session (HttpAuthHelper); the scheme answers
         * Results.Forbid() with 403 and a challenge with 401. */
        builder.Services.AddAuthenticationCore(auth =>
        {
            // Only the core authentication services are registered, with no cookie or bearer
            // handler. Every authenticate, challenge and forbid call therefore goes through the
            // session-status scheme.
            auth.DefaultScheme = SessionStatusAuthenticationHandler.SchemeName;
            auth.AddScheme<SessionStatusAuthenticationHandler>(SessionStatusAuthenticationHandler.SchemeName, null);
        });
        // Authorization policies evaluate the principal that the session-status scheme produced.
        builder.Services.AddAuthorization();

        builder.Services.AddSignalR(hubOpts =>
        {
            // 65,536 bytes is the largest single message a hub accepts from a client. Larger
            // messages are not delivered to the hub.
            hubOpts.MaximumReceiveMessageSize = 64 * 1024;
        });

        /* ── Compression ──────────────────────────────────────────────────
         * Brotli and Gzip for the JSON API and the HTML/JS/CSS/manifest assets.
         * Only compressible MIME types (explicit list); text/event-stream is excluded
         * — compressing a long-lived stream buffers events and breaks its
         * low-latency delivery. EnableForHttps also allows compression over HTTPS. */
        builder.Services.AddResponseCompression(opts =>
        {
            // Brotli is registered before Gzip. When a client accepts both equally, the first
            // provider in this list is chosen.
            opts.EnableForHttps = true;
            opts.Providers.Add<BrotliCompressionProvider>();
            opts.Providers.Add<GzipCompressionProvider>();
            // The final list is the framework's default text, JSON and script types, plus SVG and
            // the web-app manifest type, minus any event-stream entry. The Where filter keeps an
            // event-stream type out even if it were in the defaults.
            opts.MimeTypes = ResponseCompressionDefaults.MimeTypes
                .Concat(new[] { "image/svg+xml", "application/manifest+json" })
                .Where(m => !string.Equals(m, "text/event-stream", StringComparison.OrdinalIgnoreCase));
        });
        /* Fastest levels keep per-request CPU low. */
        builder.Services.Configure<BrotliCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);
        // Fastest trades compression ratio for CPU. Both settings apply to dynamic API responses
        // and to static files alike.
        builder.Services.Configure<GzipCompressionProviderOptions>(o => o.Level = CompressionLevel.Fastest);

        // ── Rate Limiting ─────
        // Per-IP limits. Loopback addresses are exempt — the admin UI bootstraps on
        // many parallel requests when operators run on localhost.
        builder.Services.AddRateLimiter(limiter =>
        {
            // Rejections from every partition and every named policy return 429.
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            limiter.OnRejected = async (context, token) =>
            {
                // Every rejection gets a 5-second Retry-After header, whichever limiter fired.
                context.HttpContext.Response.Headers.RetryAfter = "5";
                // The JSON body is written only if the response has not started. Once headers are
                // sent, neither the status nor the body can be replaced.
                if (!context.HttpContext.Response.HasStarted)
                {
                    await context.HttpContext.Response.WriteAsJsonAsync(
                        new { error = "RATE_LIMITED", message = "Too many requests from this IP address. Please retry shortly." },
                        token);
                }
            };
            // The global limiter runs for every request. Its partition key joins a category prefix
            // with the client IP, so each IP has its own counters per category and the categories
            // never share permits.
            limiter.GlobalLimiter = System.Threading.RateLimiting.PartitionedRateLimiter.Create<HttpContext, string>(httpContext =>
            {
                var remote = httpContext.Connection.RemoteIpAddress;
                // A request with no known remote address is treated like loopback and is never
                // limited.
                if (remote is null || IPAddress.IsLoopback(remote))
                {
                    return System.Threading.RateLimiting.RateLimitPartition.GetNoLimiter("loopback");
                }
                // An IPv4-mapped IPv6 address is reduced to its IPv4 form, so the same client
                // reaching the server over a dual-stack socket or plain IPv4 lands in one
                // partition.
                var ip = (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
                // The prefixes are tested in order and the first match wins. Because the tests are
                // case-insensitive prefix matches, "/API/Auth/Login/x" also counts as a login
                // path.
                var path = httpContext.Request.Path.Value ?? string.Empty;
                if (path.StartsWith("/api/auth/login", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/api/auth/passkey/", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/api/public/gate/", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/api/unblock", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/api/setup/", StringComparison.OrdinalIgnoreCase))
                {
                    // Sign-in, passkey, gate, unblock and setup paths share 30 permits per rolling
                    // minute, in six 10-second segments. Permits used in a segment come back when
                    // that segment leaves the window, 60 seconds later. With QueueLimit 0 there is
                    // no waiting. Example: 30 attempts in the first 10 seconds mean the 31st is
                    // refused until about second 60.
                    return System.Threading.RateLimiting.RateLimitPartition.GetSlidingWindowLimiter($"auth:{ip}", _ =>
                        new System.Threading.RateLimiting.SlidingWindowRateLimiterOptions
                        {
                            PermitLimit = 30, Window = TimeSpan.FromMinutes(1), SegmentsPerWindow = 6, QueueLimit = 0
                        });
                }
                if (path.StartsWith("/oauth/device_authorization", StringComparison.OrdinalIgnoreCase))
                {
                    // The device authorization start allows 10 requests per rolling 10 minutes per
                    // IP, in five 2-minute segments.
                    return System.Threading.RateLimiting.RateLimitPartition.GetSlidingWindowLimiter($"device:{ip}", _ =>
                        new System.Threading.RateLimiting.SlidingWindowRateLimiterOptions
                        {
                            PermitLimit = 10, Window = TimeSpan.FromMinutes(10), SegmentsPerWindow = 5, QueueLimit = 0
                        });
                }
                if (path.StartsWith("/api/mail/push/poll", StringComparison.OrdinalIgnoreCase))
                {
                    // Push polling is limited by concurrency, not by time. At most 12 poll
                    // requests per IP are in flight, a 13th is refused at once, and a permit
                    // returns only when a poll request finishes.
                    return System.Threading.RateLimiting.RateLimitPartition.GetConcurrencyLimiter($"poll:{ip}", _ =>
                        new System.Threading.RateLimiting.ConcurrencyLimiterOptions { PermitLimit = 12, QueueLimit = 0 });
                }
                // All other paths allow 600 requests per fixed 10-second window per IP, an average
                // of 60 per second. Because the counter resets at each window boundary, a burst
                // spanning a boundary can reach up to 1,200 requests in a short span.
                return System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter($"ip:{ip}", _ =>
                    new System.Threading.RateLimiting.FixedWindowRateLimiterOptions
                    {
                        PermitLimit = 600, Window = TimeSpan.FromSeconds(10), QueueLimit = 0
                    });
            });
            // Named policies of the transactional send routes: the same per-IP partition, loopback exempt.
            foreach (var policyName in new[] { "transactional-send", "account-write" })
                limiter.AddPolicy(policyName, httpContext => httpContext.Connection.RemoteIpAddress is not { } remote || IPAddress.IsLoopback(remote)
                    ? System.Threading.RateLimiting.RateLimitPartition.GetNoLimiter("loopback")
                    : System.Threading.RateLimiting.RateLimitPartition.GetFixedWindowLimiter($"{policyName}:{(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote)}", _ =>
                        new System.Threading.RateLimiting.FixedWindowRateLimiterOptions { PermitLimit = 60, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
        });

        builder.Services.AddEvribexStorage(builder.Configuration);
        builder.Services.AddEvribexSecurity(builder.Configuration);
        builder.Services.AddSingleton<AcmeRuntimeSettingsService>();
        // This is the three-role pattern used throughout the file. One concrete singleton is
        // registered, and the interface and hosted-service registrations resolve that same
        // instance. The settings the background loop loads are then the ones consumers read.
        // Registering AddHostedService<T>() directly instead would create a second instance.
        builder.Services.AddSingleton<IAcmeSettingsSource>(sp => sp.GetRequiredService<AcmeRuntimeSettingsService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AcmeRuntimeSettingsService>());
        builder.Services.AddHostedService<BootstrapHostedService>();
        builder.Services.AddEvribexProtocols(builder.Configuration);

        // Exception recorder: persists records under the data directory's logs folder
        // and mirrors each one to the log at its severity.
        builder.Services.AddSingleton<IExceptionRecorder>(sp =>
        {
            // This factory runs on first resolution of IExceptionRecorder, which happens just
            // after Build below. The storage options, event bus and logger it reads are fixed for
            // the recorder's lifetime.
            var storageOpts    = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>().Value;
            var bus            = sp.GetRequiredService<Evribex.Core.Events.IMailEventBus>();
            var logger         = sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
                                    .CreateLogger("Evribex.Exceptions");
            // Records go to a "logs" folder inside the configured data directory.
            var dir = Path.Combine(storageOpts.DataDirectory, "logs");
            // The local function is handed to the recorder as its log callback, so every record it
            // stores is also written to the "Evribex.Exceptions" log category.
            void Log(ExceptionRecord rec, Exception ex)
            {
                // Critical, Error and Warning map to the same log level and pass the exception, so
                // the stack trace is logged. Every other severity logs at Information with only
                // the exception type name and no stack trace. A missing remote IP or principal is
                // printed as "-".
                switch (rec.Severity)
                {
                    case ExceptionSeverity.Critical:
                        logger.LogCritical(ex, "[{Source}/{Operation}] IP={RemoteIp} User={User}: {Message}",
                            rec.Source, rec.Operation, rec.RemoteIp ?? "-", rec.PrincipalHint ?? "-", rec.Message);
                        break;
                    case ExceptionSeverity.Error:
                        logger.LogError(ex, "[{Source}/{Operation}] IP={RemoteIp} User={User}: {Message}",
                            rec.Source, rec.Operation, rec.RemoteIp ?? "-", rec.PrincipalHint ?? "-", rec.Message);
                        break;
                    case ExceptionSeverity.Warning:
                        logger.LogWarning(ex, "[{Source}/{Operation}] IP={RemoteIp} User={User}: {Message}",
                            rec.Source, rec.Operation, rec.RemoteIp ?? "-", rec.PrincipalHint ?? "-", rec.Message);
                        break;
                    default:
                        logger.LogInformation("[{Source}/{Operation}] IP={RemoteIp} User={User} ({ExType}): {Message}",
                            rec.Source, rec.Operation, rec.RemoteIp ?? "-", rec.PrincipalHint ?? "-",
                            rec.ExceptionType, rec.Message);
                        break;
                }
            }
            return new ExceptionRecorder(dir, bus, Log);
        });

        /* Product entitlement and update configuration. */
        builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("License"));
        builder.Services.Configure<SystemUpdateOptions>(builder.Configuration.GetSection("Updates"));
        builder.Services.AddHttpClient();
        // The client comes from IHttpClientFactory by the name "ClusterLicenseService". No
        // configuration is registered under that name in this file, so it uses the factory
        // defaults.
        builder.Services.AddSingleton(sp => new ClusterLicenseService(
            sp.GetRequiredService<IMailStore>(),
            sp.GetRequiredService<IClusterCoordinator>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<LicenseOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions>>(),
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("ClusterLicenseService"),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ClusterLicenseService>>()));
        builder.Services.AddSingleton<IExchangeProtocolLicense>(sp =>
        {
            // The protocol license reads its data through a delegate to the license service's
            // snapshot, so it always asks the current service rather than a copy taken here.
            var licenseSvc = sp.GetRequiredService<ClusterLicenseService>();
            var lic        = new ExchangeProtocolLicense(
                ct => licenseSvc.GetSnapshotAsync(ct),
                sp.GetRequiredService<IMailStore>());
            // Subscribing to LicenseChanged makes every license change call Invalidate on this
            // instance. Both objects are singletons, so the subscription lasts for the process
            // lifetime.
            licenseSvc.LicenseChanged += lic.Invalidate;
            return lic;
        });
        builder.Services.AddSingleton<LicenseFeatureGate>();
        builder.Services.AddHostedService<ClusterLicenseHeartbeatHostedService>();
        builder.Services.AddSingleton<UpdatePortalTlsDiagnostics>();
        // The update client's primary handler is built by CreatePortalHandler with the
        // UpdatePortalTlsDiagnostics singleton. The handler and the update service registered
        // below therefore share one diagnostics instance.
        builder.Services.AddHttpClient("SystemUpdateService")
            .ConfigurePrimaryHttpMessageHandler(sp => SystemUpdateService.CreatePortalHandler(
                sp.GetRequiredService<UpdatePortalTlsDiagnostics>()));
        // The BeforeApplyHook lambda resolves ConfigBackupService only when an update is about to
        // be applied. Constructing the update service does not force the backup service to be
        // built, and each apply takes a snapshot first.
        builder.Services.AddSingleton(sp => new SystemUpdateService(
            sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("SystemUpdateService"),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Evribex.Storage.StorageOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostApplicationLifetime>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SystemUpdateService>>(),
            updateOptions: sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SystemUpdateOptions>>(),
            cluster: sp.GetRequiredService<IClusterCoordinator>(),
            bus: sp.GetRequiredService<IMailEventBus>(),
            environment: sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>(),
            tlsDiagnostics: sp.GetRequiredService<UpdatePortalTlsDiagnostics>())
        {
            // Config backup: snapshot before an update is applied.
            BeforeApplyHook = (target, ct) => sp.GetRequiredService<ConfigBackupService>()
                .SnapshotBeforeUpdateAsync(target, ct),
        });
        builder.Services.AddHostedService<SystemAutoUpdateHostedService>();

        // This factory pulls in all four protocol server services, IServer and the full option
        // set. Resolving the diagnostics service therefore constructs every one of them if they do
        // not exist yet.
        builder.Services.AddSingleton(sp => new ServerNetworkDiagnosticsService(
            sp.GetRequiredService<IMailStore>(),
            sp.GetRequiredService<IClusterCoordinator>(),
            sp.GetRequiredService<IMailEventBus>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SmtpOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ImapOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ManageSieveOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>(),
            sp.GetRequiredService<EsmtpServerService>(),
            sp.GetRequiredService<ImapServerService>(),
            sp.GetRequiredService<ManageSieveServerService>(),
            sp.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>(),
            sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>(),
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("ServerNetworkDiagnosticsService"),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ServerNetworkDiagnosticsService>>(),
            sp.GetRequiredService<Pop3ServerService>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Pop3Options>>()));

        builder.Services.AddHostedService<ServerNetworkClusterSyncHostedService>();

        // The HELO singleton and its sync worker are separate types. The worker is constructed by
        // the container on its own, while the singleton is shared with any consumer.
        builder.Services.AddSingleton<ClusterNodeHeloService>();
        builder.Services.AddHostedService<ClusterNodeHeloSyncHostedService>();

        /* MTA-STS policy publisher; S3 bucket guard. */
        builder.Services.AddSingleton<MtaStsPolicyService>();
        builder.Services.AddSingleton<S3BucketGuardService>();
        builder.Services.AddHostedService<S3BucketGuardHostedService>();

        /* L7 DNS failover. Registered as a singleton AND as a hosted service so the
         * admin commands (which need a shared instance) and the background loop refer
         * to the same service. */
        builder.Services.AddSingleton<DnsFailoverService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DnsFailoverService>());

        /* Transport rules / mail flow rules. */
        builder.Services.AddSingleton<TransportRulesSettingsService>();
        builder.Services.AddSingleton<ITransportRulesProvider>(
            sp => sp.GetRequiredService<TransportRulesSettingsService>());

        // Spam-related secrets are protected through the server keyring-based implementation,
        // registered directly against the interface.
        builder.Services.AddSingleton<Evribex.Security.Spam.ISpamSecretProtector, KeyringSpamSecretProtector>();

        /* AI spam usage store. */
        builder.Services.AddSingleton<AiSpamUsageStore>();
        // The usage store is also a hosted service, and both registrations resolve the same
        // instance.
        builder.Services.AddSingleton<IAiUsageStore>(sp => sp.GetRequiredService<AiSpamUsageStore>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AiSpamUsageStore>());

        /* AI-driven Sieve rule conditions. The AI classifier is optional; the
         * license gate decides whether the business feature is available. */
        builder.Services.AddSingleton(sp => new AiSieveRuleResolver(
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<Evribex.Security.Spam.AntiSpamAndAvOptions>>(),
            sp.GetService<Evribex.Security.Spam.AiSpamClassifier>(),
            ct => sp.GetRequiredService<LicenseFeatureGate>().BusinessFeaturesAvailableAsync(ct),
            sp.GetService<TimeProvider>()));
        // The classifier is fetched with GetService, so the resolver receives null when no
        // classifier is registered. The license check is a delegate evaluated on each call, so a
        // license change applies without a restart. TimeProvider is also optional.
        builder.Services.AddSingleton<ISieveAiResolver>(sp =>
            sp.GetRequiredService<AiSieveRuleResolver>());

        /* Inbound spam guard settings. */
        builder.Services.AddSingleton<SpamGuardSettingsService>();

        /* Outbound Delivery Diagnostics — last-known outcome per recipient domain. */
        builder.Services.AddSingleton<OutboundDeliveryDiagnosticsService>();
        builder.Services.AddSingleton<MessageTraceService>();
        builder.Services.AddSingleton<LoginActivityService>();
        builder.Services.AddSingleton<GeoIpService>();
        builder.Services.AddSingleton<UnblockRequestService>();
        builder.Services.AddSingleton<PhishingReportService>();
        builder.Services.AddSingleton<SecurityAuditLogService>();
        // The spam defense runtime is one instance serving four roles: runtime queries, gatekeeper
        // hold handling, outbound correspondent recording and its own background loop. State
        // written through one interface is visible through the others.
        builder.Services.AddSingleton<ActiveSpamDefenseRuntimeService>();
        builder.Services.AddSingleton<IActiveSpamDefenseRuntime>(
            sp => sp.GetRequiredService<ActiveSpamDefenseRuntimeService>());
        builder.Services.AddSingleton<IGatekeeperHoldHandler>(
            sp => sp.GetRequiredService<ActiveSpamDefenseRuntimeService>());
        builder.Services.AddSingleton<IOutboundCorrespondentRecorder>(
            sp => sp.GetRequiredService<ActiveSpamDefenseRuntimeService>());
        builder.Services.AddHostedService(
            sp => sp.GetRequiredService<ActiveSpamDefenseRuntimeService>());

        /* Session activity and policy, server modules, session revocation, known sign-in IPs. */
        builder.Services.AddSingleton<SessionActivityService>();
        // The modules service is shared with the UseServerModulesGate middleware, which reads it
        // on each request.
        builder.Services.AddSingleton<ServerModulesService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ServerModulesService>());
        builder.Services.AddSingleton<SessionRevocationPersistenceService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SessionRevocationPersistenceService>());
        builder.Services.AddSingleton<KnownSignInIpPersistenceService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<KnownSignInIpPersistenceService>());
        // Registered directly against its interface; every consumer of ICredentialUsePolicy gets
        // this one instance.
        builder.Services.AddSingleton<ICredentialUsePolicy, CredentialUsePolicyService>();
        builder.Services.AddSingleton<MicrosoftCloudAccessService>();
        builder.Services.AddSingleton<IMicrosoftCloudAccessGuard>(
            sp => sp.GetRequiredService<MicrosoftCloudAccessService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MicrosoftCloudAccessService>());

        /* ── NIS2 compliance ────────────── */
        builder.Services.AddSingleton<Nis2ComplianceService>();
        builder.Services.AddHostedService<Nis2IntegrityHostedService>();

        // The inline-image trust store stays under the webmail UI.
        builder.Services.AddSingleton<TrustedImageSendersService>();
        builder.Services.AddSingleton<ConversationThreadingService>();
        builder.Services.AddSingleton<MailboxManagementService>();
        // The mailbox service also acts as the delivery policy, so deliveries consult the same
        // state the management endpoints change.
        builder.Services.AddSingleton<IMailboxDeliveryPolicy>(sp => sp.GetRequiredService<MailboxManagementService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MailboxManagementService>());

        /* Webmail reading preferences and user settings. */
        builder.Services.AddSingleton<WebmailReadingPreferencesService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WebmailReadingPreferencesService>());
        builder.Services.AddSingleton<WebmailUserSettingsService>();
        builder.Services.AddSingleton<UserLanguageService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WebmailUserSettingsService>());
        builder.Services.AddSingleton<AutoReplyLedger>();
        builder.Services.AddSingleton<AutoReplyService>();
        builder.Services.AddSingleton<IAutoReplyPolicy>(sp => sp.GetRequiredService<AutoReplyService>());
        builder.Services.AddSingleton<EasDeviceRegistry>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EasDeviceRegistry>());
        builder.Services.AddSingleton<MessageReceiptService>();
        builder.Services.AddSingleton<LinkPreviewService>();
        builder.Services.AddSingleton<MailVotingService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MailVotingService>());
        builder.Services.AddEvribexMailCrypto();
        builder.Services.AddEvribexMailboxAtRest();

        builder.Services.AddSingleton<OnlineArchiveService>();
        // IAuxiliaryStoreAccess is registered twice, here and again for public folders. A
        // constructor asking for IEnumerable of it receives both, archive first. A constructor
        // asking for a single instance receives only the last registration, the public-folder
        // service.
        builder.Services.AddSingleton<IAuxiliaryStoreAccess>(sp => sp.GetRequiredService<OnlineArchiveService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<OnlineArchiveService>());

        builder.Services.AddSingleton<RetentionPolicyEngine>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RetentionPolicyEngine>());

        builder.Services.AddSingleton<PublicFolderService>();
        builder.Services.AddSingleton<IAuxiliaryStoreAccess>(sp => sp.GetRequiredService<PublicFolderService>());
        // The public-folder service is also the delivery router for public folders, so routing and
        // folder management share one state.
        builder.Services.AddSingleton<IPublicFolderDeliveryRouter>(sp => sp.GetRequiredService<PublicFolderService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PublicFolderService>());

        builder.Services.AddSingleton<SharingService>();
        builder.Services.AddSingleton<IShareAccessResolver>(sp => sp.GetRequiredService<SharingService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SharingService>());
        builder.Services.AddSingleton<TeamInboxService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TeamInboxService>());

        // Meeting-provider plane — LiveKit / Jitsi / BigBlueButton / Teams. Each HTTP-based
        // provider has its own named HttpClient.
        builder.Services.AddHttpClient("evribex-meetings-livekit", c => c.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddHttpClient("evribex-meetings-jitsi", c => c.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddHttpClient("evribex-meetings-bbb", c => c.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddSingleton<MeetingProviderSettingsService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MeetingProviderSettingsService>());
        // Four implementations share the IMeetingProvider interface. Resolving IEnumerable of it
        // yields all four in this order, and resolving a single one yields only the last.
        builder.Services.AddSingleton<IMeetingProvider, LiveKitMeetingProvider>();
        builder.Services.AddSingleton<IMeetingProvider, JitsiMeetingProvider>();
        builder.Services.AddSingleton<IMeetingProvider, BigBlueButtonMeetingProvider>();
        builder.Services.AddSingleton<IMeetingProvider, TeamsMeetingProviderAdapter>();
        builder.Services.AddSingleton<IMeetingProviderRegistry, MeetingProviderRegistry>();

        // Team chat.
        builder.Services.AddSingleton<TeamChatService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TeamChatService>());

        // Meeting polls; video links come from the meeting-provider adapter.
        builder.Services.AddSingleton<IMeetingPollVideoLinkProvider, MeetingPollVideoLinkAdapter>();
        builder.Services.AddSingleton<MeetingPollService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MeetingPollService>());

        builder.Services.AddSingleton<JmapCorsSettingsService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<JmapCorsSettingsService>());

        builder.Services.AddSingleton<AppPasswordOnboardingService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<AppPasswordOnboardingService>());

        builder.Services.AddSingleton<ClusterDagService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ClusterDagService>());

        builder.Services.AddSingleton<DirectoryService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DirectoryService>());

        /* Directory connectors / identity sources. */
        builder.Services.AddEvribexIdentitySources();

        // A plain singleton; it is resolved below for the link-shield wiring and in the
        // ApplicationStarted callback.
        builder.Services.AddSingleton<ServerSecretKeyring>();

        builder.Services.AddEvribexWebmailAiAssistant();

        builder.Services.AddSingleton<EvidenceSigningKeyService>();
        builder.Services.AddSingleton<EvidenceExportService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<EvidenceExportService>());

        builder.Services.AddSingleton<RestorePolicyService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RestorePolicyService>());

        builder.Services.AddSingleton<MailboxRestoreService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MailboxRestoreService>());

        // The catalog is registered directly against its interface; no hosted-service role is
        // added.
        builder.Services.AddSingleton<IDataBackupCatalog, DataBackupRestoreCatalog>();

        builder.Services.AddEvribexArchiveSources();

        /* Calendar: settings, Teams integration, invitation mail, calendar service,
         * feeds and subscriptions. */
        builder.Services.AddSingleton<CalendarSettingsService>();
        builder.Services.AddSingleton<MicrosoftTeamsService>();
        builder.Services.AddSingleton<CalendarInvitationMailer>();
        builder.Services.AddSingleton<CalendarService>();
        builder.Services.AddSingleton<CalendarFeedNetwork>();
        builder.Services.AddSingleton<CalendarSubscriptionService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CalendarSubscriptionService>());

        // EWS subscriptions, rooms and resource booking.
        builder.Services.AddSingleton<EwsSubscriptionManager>();
        builder.Services.AddSingleton<RoomService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RoomService>());
        builder.Services.AddSingleton<RoomBookingService>();
        // Resource booking requests reach the room booking service through this interface, sharing
        // its instance.
        builder.Services.AddSingleton<IResourceBookingHandler>(
            sp => sp.GetRequiredService<RoomBookingService>());

        // Booking plane — self-service appointment pages.
        builder.Services.AddEvribexBooking();

        /* Forms plane. */
        builder.Services.AddEvribexForms();

        // Central signature management.
        builder.Services.AddEvribexCentralSignatures();
        builder.Services.AddEvribexPublicApi();
        builder.Services.AddEvribexConfigAsCode();
        builder.Services.AddEvribexConfigBackup();
        builder.Services.AddEvribexDataBackup();
        builder.Services.AddEvribexFirstRunSetup();
        builder.Services.AddEvribexPipelineRestore();
        // Google archive connector.
        builder.Services.AddGoogleArchiveConnector();

        builder.Services.AddSingleton<Pop3SettingsService>();
        // The POP3 settings provider is the same instance as the settings service and its
        // background loop.
        builder.Services.AddSingleton<IPop3SettingsProvider>(sp => sp.GetRequiredService<Pop3SettingsService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<Pop3SettingsService>());

        builder.Services.AddSingleton<ProtocolLogService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ProtocolLogService>());
        // These three services were registered as singletons earlier. The hosted-service
        // registrations here resolve those same instances, so their background work and
        // request-side use share state.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<GeoIpService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LoginActivityService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MessageTraceService>());

        builder.Services.AddSingleton<LocalMailDeliveryAndComposeService>();
        builder.Services.AddSingleton<TransactionalSendPolicyService>();

        builder.Services.AddSingleton<ReputationShieldService>();
        // The reputation shield is exposed to core code through the abstraction interface and also
        // runs as a hosted service, all one instance.
        builder.Services.AddSingleton<Evribex.Core.Abstractions.IReputationShield>(
            sp => sp.GetRequiredService<ReputationShieldService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ReputationShieldService>());

        builder.Services.AddSingleton<MailMigrationService>();
        builder.Services.AddSingleton<ExchangeMigrationService>();

        // Split-domain coexistence. Two HTTP client variants: "SplitDomainCoexistence"
        // validates server certificates normally, while "SplitDomainCoexistenceInsecure"
        // accepts any server certificate, for peers the operator has verified out-of-band.
        builder.Services.AddHttpClient("SplitDomainCoexistence", c => c.Timeout = TimeSpan.FromSeconds(15));
        builder.Services.AddHttpClient("SplitDomainCoexistenceInsecure", c => c.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
            });
        // The coexistence service is also the split-domain router and a hosted service, one shared
        // instance.
        builder.Services.AddSingleton<SplitDomainCoexistenceService>();
        builder.Services.AddSingleton<ISplitDomainRouter>(sp => sp.GetRequiredService<SplitDomainCoexistenceService>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SplitDomainCoexistenceService>());

        builder.Services.AddSingleton<PstImportService>();
        builder.Services.AddSingleton<DomainRenameService>();

        /* Secure file-share links. */
        builder.Services.AddSingleton<SecureShareService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SecureShareService>());

        /* Outbound data-loss prevention. */
        builder.Services.AddSingleton<OutboundDlpService>();
        // Outbound sends reach DLP through the enforcer interface, which resolves the same service
        // the DLP endpoints use.
        builder.Services.AddSingleton<IOutboundDlpEnforcer>(sp => sp.GetRequiredService<OutboundDlpService>());

        /* File storage plane. */
        builder.Services.AddEvribexFileStorage();

        /* WOPI host — online editing of files. */
        builder.Services.AddHttpClient("WopiDiscovery", c => c.Timeout = TimeSpan.FromSeconds(15));
        // The WOPI host resolves the "WopiDiscovery" client by name; its calls time out after 15
        // seconds.
        builder.Services.AddSingleton<WopiHostService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WopiHostService>());

        // Outbound queue runtime settings; web push.
        builder.Services.AddSingleton<SmtpQueueSettingsService>();
        builder.Services.AddSingleton<WebPushService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WebPushService>());

        // JMAP groupware.
        builder.Services.AddEvribexJmapGroupware();

        // Mobile app push for the native clients.
        builder.Services.AddHttpClient("evribex-notify", c => c.Timeout = TimeSpan.FromSeconds(60));
        // The notify client allows 60 seconds and the mobile push client 30 seconds; the push
        // service looks them up by name.
        builder.Services.AddHttpClient("evribex-mobile-push", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddSingleton<MobileAppPushService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MobileAppPushService>());
        // Native push delivery goes through the gateway interface, which is the same
        // MobileAppPushService instance.
        builder.Services.AddSingleton<INativePushGateway>(
            sp => sp.GetRequiredService<MobileAppPushService>());

        // Notification service.
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<NotificationService>());
        builder.Services.AddEvribexOperations();
        builder.Services.AddImapArchiveConnector();
        builder.Services.AddMicrosoft365ArchiveConnector();

        // Calendar reminder push.
        builder.Services.AddSingleton<CalendarReminderPushService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CalendarReminderPushService>());
        builder.Services.AddSingleton<WebmailHostnameRegistry>();
        builder.Services.AddSingleton<AdminTlsAndDnsAdvisorService>();
        builder.Services.AddSingleton<AdminEventTraceBuffer>();
        // The relay is registered only as a hosted service, so nothing else can resolve its
        // instance.
        builder.Services.AddHostedService<RealtimeEventRelayService>();

        /* Support tickets: store + forwarder + service, shared as singletons by the
         * admin and mail-user endpoints. */
        builder.Services.Configure<SupportTicketOptions>(
            builder.Configuration.GetSection("Support"));
        // Create receives a factory rather than a data source. NpgsqlDataSource is resolved only
        // if the store invokes the lambda, so a setup that never takes the PostgreSQL path does
        // not need that service.
        builder.Services.AddSingleton<Evribex.Storage.Support.SupportTicketStore>(sp =>
            Evribex.Storage.Support.SupportTicketStore.Create(
                sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>(),
                postgres: () => sp.GetRequiredService<Npgsql.NpgsqlDataSource>()));
        builder.Services.AddHttpClient("evribex-support-tickets", c =>
            c.Timeout = TimeSpan.FromSeconds(30));
        // The forwarder is a singleton and a hosted service. The ticket service built below gets
        // that same instance together with the store.
        builder.Services.AddSingleton<SupportTicketForwarder>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<SupportTicketForwarder>());
        builder.Services.AddSingleton<SupportTicketService>(sp => new SupportTicketService(
            sp.GetRequiredService<Evribex.Storage.Support.SupportTicketStore>(),
            sp.GetRequiredService<SupportTicketForwarder>(),
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<SupportTicketOptions>>()));

        /* MAPI services. */
        builder.Services.AddEvribexMapi();

        // Backup MX.
        builder.Services.AddEvribexBackupMx(builder.Configuration);

        // Build freezes the container, and no registration after this point is possible. The
        // listeners do not start until Run at the end, so everything up to there happens before
        // any request is accepted.
        var app = builder.Build();

        /* Pending data-backup restore: the staged data-directory record is applied
         * here — host built, listeners not yet started. */
        {
            // The block scope keeps these locals private. The data-backup files are applied first
            // and the pending configuration restore second, both before any service that reads
            // those files starts in Run.
            var storageOpts = app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>().Value;
            DataBackupServerRestore.ApplyPendingFiles(
                storageOpts.DataDirectory,
                app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("Evribex.DataBackup"));
        }
        /* Pending configuration restore — applied before any listener starts. */
        ConfigBackupService.ApplyPendingFileRestore(
            app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageOptions>>().Value.DataDirectory,
            app.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>().CreateLogger("Evribex.ConfigBackup"));

        /* Initialize the global exception recorder. */
        var globalExceptionRecorder = app.Services.GetRequiredService<IExceptionRecorder>();

        /* Record CLR-level unhandled exceptions and unobserved task exceptions. */
        var unhandledHandler = new UnhandledExceptionEventHandler((_, e) =>
        {
            // Only exception objects are recorded. A thrown non-Exception object reaching this
            // handler is ignored. These events are recorded as Critical, since the process is
            // usually terminating.
            if (e.ExceptionObject is Exception ex)
                globalExceptionRecorder.Record(ex,
                    source: "CLR.AppDomain", operation: "UnhandledException",
                    severity: ExceptionSeverity.Critical);
        });
        var unobservedHandler = new EventHandler<UnobservedTaskExceptionEventArgs>((_, e) =>
        {
            // SetObserved marks the task exception as handled before it is recorded, so the
            // runtime does not escalate it even where unobserved exceptions are configured to
            // crash the process.
            e.SetObserved();
            globalExceptionRecorder.Record(e.Exception,
                source: "CLR.TaskScheduler", operation: "UnobservedTaskException",
                severity: ExceptionSeverity.Error);
        });
        // The handlers are kept in variables so that exactly the same delegates can be detached
        // when stopping begins. After that point, unhandled or unobserved exceptions during
        // shutdown are no longer recorded.
        AppDomain.CurrentDomain.UnhandledException += unhandledHandler;
        TaskScheduler.UnobservedTaskException += unobservedHandler;
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            AppDomain.CurrentDomain.UnhandledException -= unhandledHandler;
            TaskScheduler.UnobservedTaskException -= unobservedHandler;
        });

        /* Resolve the SNI selector once and assign it to liveSniSelector so the
         * ConfigureKestrel closure above starts returning certificates. */
        var sniSelector = app.Services.GetRequiredService<DynamicSniCertificateSelector>();
        // From here on the Kestrel certificate callback returns this selector's certificates. The
        // listeners start only in Run below, after this assignment.
        liveSniSelector = sniSelector;

        /* Resolve settings singletons early so their data is ready at the first request. */
        _ = app.Services.GetRequiredService<SmtpQueueSettingsService>();
        // Resolving these singletons now constructs them at startup rather than inside the first
        // request that needs them. The discarded results are intentional.
        _ = app.Services.GetRequiredService<SpamGuardSettingsService>();
        _ = app.Services.GetRequiredService<TransportRulesSettingsService>();
        _ = app.Services.GetRequiredService<TransactionalSendPolicyService>();
        _ = app.Services.GetRequiredService<ReputationShieldService>();
        // The authenticator receives the AllowsMailSend method bound to the ApiKeyScopeService
        // singleton, so each API-key mail send is checked against that service's current state.
        app.Services.GetRequiredService<ProtocolAuthenticator>()
            .ApiKeyMailSendScopeCheck = app.Services
                .GetRequiredService<ApiKeyScopeService>()
                .AllowsMailSend;

        /* The server secret keyring opens its master once the host (and a cluster backplane) runs: the
         * webmail's live PGP/MIME decryption, certificate checks and technical evidence use keys derived from it. */
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var keyring = app.Services.GetRequiredService<ServerSecretKeyring>();
            var hot = app.Services.GetRequiredService<HotPathCache>();
            hot.UserMasterHex = Convert.ToHexString(keyring.DeriveKeyAsync("user-master").GetAwaiter().GetResult());
            hot.MasterPasswordHashHex = Convert.ToHexString(keyring.DeriveKeyAsync("master-password-hash").GetAwaiter().GetResult());
        });

        /* Resolve the message trace, login activity and secure share services early. */
        _ = app.Services.GetRequiredService<MessageTraceService>();
        // Resolved early for the same reason as the settings singletons; their hosted-service
        // roles start in Run.
        _ = app.Services.GetRequiredService<LoginActivityService>();
        _ = app.Services.GetRequiredService<SecureShareService>();
        /* The link-shield analysis outcome goes to the security audit log. */
        var securityAudit = app.Services.GetRequiredService<SecurityAuditLogService>();
        // Each analysis is logged under the principal "anonymous" with target "-". The details are
        // the URL and the verdict joined by one space. The handler stays attached for the life of
        // the process.
        app.Services.GetRequiredService<WebAuthnAndStepUpService>().LinkShieldAnalyzed += (url, verdict) =>
            securityAudit.Record("anonymous", "LinkShield.Analyzed", "link-shield", "-", url + " " + verdict);

        /* Untrusted-proxy advisory: reports forwarded headers that arrive on a
         * connection from a proxy that is not trusted. */
        var untrustedProxyLogger = app.Services
            .GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
            .CreateLogger("Evribex.TrustedProxy");
        // The shared advisory is configured before any request arrives. Each report becomes a
        // warning in the "Evribex.TrustedProxy" category and is also handed to the event bus.
        UntrustedProxyHeaderNotice.Shared.Configure(
            msg => untrustedProxyLogger.LogWarning("{Advisory}", msg),
            eventBus: app.Services.GetRequiredService<IMailEventBus>());

        // This is the first middleware, ahead of UseForwardedHeaders, so it sees the socket's own
        // remote address and the raw headers. It only reports and always continues to the next
        // step.
        app.Use(async (ctx, next) =>
        {
            var remote = ctx.Connection.RemoteIpAddress;
            // A report is made only when the remote address is known, some forwarded header is
            // present, and the address is outside the configured trusted proxy networks.
            if (remote is not null &&
                ForwardedHeaderAdvisory.FirstForwardedHeader(ctx.Request.Headers) is { } forwardedFor &&
                !ProxyProtocolReader.IsTrustedProxy(remote, clusterCfg.TrustedProxyCidrs))
            {
                UntrustedProxyHeaderNotice.Shared.ReportForwardedHeaders(
                    remote.ToString(), forwardedFor);
            }

            await next();
        });

        // Only when forwarding trust is enabled are the remote address and scheme replaced from
        // headers. The rate limiter, the redirect and the large-body gate below then see those
        // replaced values, so a trusted proxy sending X-Forwarded-Proto https makes IsHttps true.
        if (clusterCfg.TrustForwardedHeaders)
            app.UseForwardedHeaders();

        // HTTP → HTTPS redirect. The HTTPS port is resolved once from the actual
        // server addresses.
        int? httpsRedirectPort = null;
        // Shared by all requests through the closure. Once set to true, the port is never looked
        // up again, even if it turned out null.
        var httpsRedirectPortResolved = false;
        /* The redirect policy is re-read on every request. */
        app.Use(async (ctx, next) =>
        {
            // HTTPS requests skip the whole block and go straight to the next middleware.
            if (!ctx.Request.IsHttps)
            {
                // The server address list may be empty early on. In that case nothing is marked
                // resolved, and the next plain-HTTP request tries again.
                if (!httpsRedirectPortResolved)
                {
                    var addresses = app.Services
                        .GetRequiredService<IServer>()
                        .Features
                        .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()?
                        .Addresses;
                    if (addresses is { Count: > 0 })
                    {
                        httpsRedirectPort = HttpsRedirectPolicy.FindHttpsPort(addresses);
                        httpsRedirectPortResolved = true;
                    }
                }

                // The redirect switch is read from the session policy on every request, so
                // changing it takes effect without a restart.
                var sessionPolicy = ctx.RequestServices.GetRequiredService<SessionActivityService>();
                // The policy also receives the selector's HasExplicitCertificateForHost method, so
                // it can check the request's host when deciding. A null result means the request
                // is served over plain HTTP.
                var target = HttpsRedirectPolicy.GetRedirectTarget(
                    ctx.Request, sessionPolicy.Policy.RedirectHttpToHttps,
                    httpsRedirectPort, sniSelector.HasExplicitCertificateForHost);
                if (target is not null)
                {
                    // 308 tells clients to repeat the same method and body at the new location,
                    // unlike 301 or 302, which many clients turn into GET.
                    ctx.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
                    ctx.Response.Headers.Location = target;
                    return;
                }
            }
            await next();
        });

        /* Bound the request body before any handler parses it. Oversized bodies are
         * rejected up front; admins may exceed the default limit up to the admin limit. */
        app.Use(async (ctx, next) =>
        {
            var sessionPolicy = ctx.RequestServices.GetRequiredService<SessionActivityService>();
            // The default limit comes from the session policy on every request, so administrators
            // can change it at runtime.
            var defaultLimit = sessionPolicy.MaxRequestBodyBytes;
            // Only requests that declare a Content-Length above the default limit enter the gate.
            // Requests without a length, such as chunked uploads, pass it untouched, and for them
            // Kestrel's 120 MiB server limit remains the cap.
            if (ctx.Request.ContentLength is { } contentLength && contentLength > defaultLimit)
            {
                var adminLimit = sessionPolicy.AdminLargeRequestBodyBytes;
                // The gate decides from the declared length, both limits, the path, the method,
                // and whether the current user carries the SystemAdmin or DomainAdmin role.
                var admin = LargeBodyGate.Evaluate(
                    contentLength, defaultLimit, adminLimit,
                    ctx.Request.Path, ctx.Request.Method,
                    ctx.User.IsInRole("SystemAdmin"), ctx.User.IsInRole("DomainAdmin"));
                // Any decision other than AdminAllowed or Reject throws, so an unexpected decision
                // fails the request rather than passing through unchecked.
                if (admin is not LargeBodyGate.Decision.AdminAllowed and not LargeBodyGate.Decision.Reject)
                    throw new InvalidOperationException("Large-body gate returned an internal decision.");

                if (admin is LargeBodyGate.Decision.Reject)
                {
                    // 413 is returned with no body, and the request stops here before anything
                    // reads its content.
                    ctx.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }

                // For AdminAllowed the per-request limit comes from the decision; the default
                // branch only applies to other cases.
                var limit = admin switch
                {
                    LargeBodyGate.Decision.AdminAllowed a => a.LimitBytes,
                    _ => defaultLimit
                };
                var feature = ctx.Features
                    .Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                // The per-request Kestrel limit is raised only when the feature exists and is
                // still writable. It becomes read-only once reading of the body has begun, and
                // then the server limit stays in force.
                if (admin is LargeBodyGate.Decision.AdminAllowed && feature is not null
                    && !feature.IsReadOnly)
                {
                    feature.MaxRequestBodySize = limit;
                }
            }
            await next();
        });

        // Rate limiting runs before authentication, so rejected requests cost no session lookup.
        // Authorization and the license gates then see an authenticated principal.
        app.UseRateLimiter();
        app.UseAuthentication();
        app.UseAuthorization();
        LicenseFeatureGate.UseLicenseGates(app);

        var contentTypeProvider = new FileExtensionContentTypeProvider();
        // Register the PWA-manifest MIME mapping explicitly.
        contentTypeProvider.Mappings[".webmanifest"] = "application/manifest+json";

        // Compression is placed before the static-file middleware so that static assets are
        // compressed too, subject to the MIME list above.
        app.UseResponseCompression();

        // When a file matches, the static-file middleware answers and ends the pipeline. The
        // config-backup, webmail-disabled and hub checks below never see those requests.
        app.UseStaticFiles(new StaticFileOptions
        {
            // Per-path cache policy for the SPA bundle. Index HTML and the service
            // worker must always be revalidated so a deploy is picked up promptly;
            // cache-busted assets are immutable for a year; everything else
            // gets a one-day cache.
            ContentTypeProvider = contentTypeProvider,
            OnPrepareResponse = ctx =>
            {
                var path = ctx.Context.Request.Path.Value ?? string.Empty;
                // These are exact, case-insensitive path matches; the branches are tested in order
                // and the first match sets the headers.
                if (path.Equals("/mail/sw.js", StringComparison.OrdinalIgnoreCase)
                    || path.Equals("/mail/index.html", StringComparison.OrdinalIgnoreCase)
                    || path.Equals("/admin/index.html", StringComparison.OrdinalIgnoreCase))
                {
                    // Allow the SW to claim '/' scope and prevent both the document
                    // and the SW from being served from cache.
                    ctx.Context.Response.Headers["Service-Worker-Allowed"] = "/";
                    // no-store keeps browsers and proxies from keeping any copy, so every load
                    // fetches the current index and service worker after a deploy.
                    ctx.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
                }
                else if (path.EndsWith(".webmanifest", StringComparison.OrdinalIgnoreCase))
                {
                    // Manifest icons must update on PWA upgrades, never sit in a stale cache.
                    ctx.Context.Response.Headers.CacheControl = "no-cache";
                }
                else if (path.Equals("/shared/delivery-widget.js", StringComparison.OrdinalIgnoreCase))
                {
                    // The shared delivery widget is embeddable cross-origin and cached for an hour.
                    ctx.Context.Response.Headers.AccessControlAllowOrigin = "*";
                    // Any origin may embed and load the widget script.
                    // Cross-Origin-Resource-Policy cross-origin allows loading it under
                    // cross-origin isolation.
                    ctx.Context.Response.Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
                    ctx.Context.Response.Headers.CacheControl = "public, max-age=3600";
                }
                else if (ctx.Context.Request.Query.ContainsKey("v") || path.StartsWith("/vendor/fonts/", StringComparison.OrdinalIgnoreCase))
                {
                    // 31,536,000 seconds is 365 days. Any request with a "v" query parameter
                    // qualifies, whatever its value, as does everything under /vendor/fonts/.
                    // "immutable" tells browsers not to revalidate during that time.
                    ctx.Context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
                }
                else
                {
                    // Everything else is cached for 86,400 seconds, one day.
                    ctx.Context.Response.Headers.CacheControl = "public, max-age=86400";
                }
            }
        });

        /* Config backup: note a config change after each successful mutating admin
         * or config-apply request. */
        var configBackup = app.Services.GetRequiredService<ConfigBackupService>();

        // This middleware acts after the rest of the pipeline has produced a response, so it can
        // see the final status code.
        app.Use(async (ctx, next) =>
        {
            await next();
            // Read-only methods are skipped early, whatever their path or status.
            if (HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method)
                || HttpMethods.IsOptions(ctx.Request.Method))
                return;
            var code = ctx.Response.StatusCode;
            // Only 2xx responses count. StartsWithSegments matches whole segments, so
            // "/api/admin/users" counts and "/api/administrator" does not.
            if (code >= 200 && code < 300
                && (ctx.Request.Path.StartsWithSegments("/api/admin", StringComparison.OrdinalIgnoreCase)
                    || ctx.Request.Path.StartsWithSegments("/api/v1/config/apply", StringComparison.OrdinalIgnoreCase)))
            {
                configBackup.NoteConfigChange();
            }
        });

        /* Webmail can be disabled by the administrator: mail API and webmail hub
         * then answer 403. */
        app.Use(async (ctx, next) =>
        {
            // Both the REST mail API and the webmail SignalR hub are blocked, so a browser tab
            // cannot keep using webmail over an open hub connection route.
            if (ctx.Request.Path.StartsWithSegments("/api/mail", StringComparison.OrdinalIgnoreCase)
                || ctx.Request.Path.StartsWithSegments("/hubs/webmail", StringComparison.OrdinalIgnoreCase))
            {
                var sessionPolicy = ctx.RequestServices.GetRequiredService<SessionActivityService>();
                // The switch is read per request, so disabling webmail takes effect on the next
                // request without a restart.
                if (!sessionPolicy.Policy.WebmailEnabled)
                {
                    // The body holds a fixed error code, WEBMAIL_DISABLED, and a human-readable
                    // message; clients should branch on the code.
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        error = "WEBMAIL_DISABLED",
                        message = "Webmail ist auf diesem Server durch den Administrator deaktiviert."
                    });
                    return;
                }
            }
            await next();
        });

        // The server-modules gate runs after the webmail check and before the hub authentication
        // below.
        app.UseServerModulesGate();

        /* Backstop SignalR authentication: the webmail hub requires an authenticated
         * session, the admin hub an authenticated admin. */
        app.Use(async (ctx, next) =>
        {
            // The webmail hub requires any authenticated session, checked through the session
            // helper rather than the authentication middleware.
            if (ctx.Request.Path.StartsWithSegments("/hubs/webmail", StringComparison.OrdinalIgnoreCase))
            {
                var webAuthn = ctx.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
                var stores = ctx.RequestServices.GetRequiredService<IMailStore>();
                var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(
                    ctx, webAuthn, stores, ctx.RequestAborted);
                if (principal is null)
                {
                    // A failed webmail check also clears the session cookie, so the browser stops
                    // sending a session that no longer authenticates. The admin branch below
                    // leaves the cookie alone.
                    HttpAuthHelper.ClearSessionCookie(ctx);
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            else if (ctx.Request.Path.StartsWithSegments("/hubs/admin", StringComparison.OrdinalIgnoreCase))
            {
                var webAuthn = ctx.RequestServices.GetRequiredService<WebAuthnAndStepUpService>();
                var stores = ctx.RequestServices.GetRequiredService<IMailStore>();
                var (principal, _) = await HttpAuthHelper.GetAuthenticatedPrincipalAsync(
                    ctx, webAuthn, stores, ctx.RequestAborted);
                // The admin hub needs a principal whose role is ServerAdmin or TenantAdmin. A
                // missing principal and any other role both get 401.
                if (principal is null or { Role: not (AdminRole.ServerAdmin or AdminRole.TenantAdmin) })
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            // Requests to any other path, and hub requests that passed their check, continue to
            // routing.
            await next();
        });

        /* Operational health probes. /health/live is a process probe (always 200
         * once the host is up); /health/ready returns 503 while the node is draining
         * or the store does not respond. */
        app.MapGet("/health/live", (IClusterCoordinator cluster) =>
            Results.Ok(new { status = "live", version = SystemUpdateService.CurrentVersion, nodeId = cluster.NodeId }));
        /* The readiness result is cached briefly (3 s when ready, 1 s when unready);
         * a single probe at a time refreshes it. */
        object? readyCachedPayload = null;
        // These locals are captured by the readiness handler and shared by all its requests. They
        // hold the last payload, its status code, and the expiry moment in Environment.TickCount64
        // milliseconds.
        var readyCachedUntilTicks = 0L;
        var readyCachedStatus = 200;
        // A one-slot semaphore ensures that only one request at a time runs the store probe.
        var readyProbeLock = new SemaphoreSlim(1, 1);
        app.MapGet("/health/ready", async (IMailStore mailStore, HotPathCache cache,
            IClusterCoordinator cluster, ClusterDagService dag, CancellationToken ct) =>
        {
            // The drain check runs before the cache and is never cached, so a node entering drain
            // reports 503 on the very next probe.
            if (!dag.IsReadyForTraffic)
                return Results.Json(new { status = "draining", nodeId = cluster.NodeId,
                    operationalState = dag.LocalOperationalState.ToString(),
                    inFlightOperations = dag.InFlightOperations }, statusCode: 503);
            // TickCount64 is a monotonic millisecond counter, so wall-clock changes do not stretch
            // or shrink the cache time.
            var now = Environment.TickCount64;
            var cached = readyCachedPayload;
            // This is the lock-free fast path. While the expiry has not passed, the cached payload
            // and status are returned without touching the store.
            if (cached is not null && now < Interlocked.Read(ref readyCachedUntilTicks))
                return Results.Json(cached, statusCode: readyCachedStatus);
            // Requests that miss the cache wait here. After the first one refreshes, the others
            // see the new entry on the second check below and return it without probing again.
            await readyProbeLock.WaitAsync(ct);
            try
            {
                now = Environment.TickCount64;
                cached = readyCachedPayload;
                if (cached is not null && now < Interlocked.Read(ref readyCachedUntilTicks))
                    return Results.Json(cached, statusCode: readyCachedStatus);
                try
                {
                    // Listing tenants is the readiness probe itself. If it succeeds, the store is
                    // counted as responding.
                    var tenants = await mailStore.ListTenantsAsync(ct);
                    readyCachedPayload = new { status = "ready", nodeId = cluster.NodeId,
                        clusterActive = cluster.IsClusterActive,
                        backplaneMode = cluster.BackplaneMode,
                        peerCount = cluster.ActivePeerCount,
                        tenantCount = tenants.Count,
                        activeDomainCount = cache.GetAllActiveDomains().Count };
                    readyCachedStatus = 200;
                    // A successful probe is cached for 3,000 ms. Example: refreshed at tick
                    // 50,000, the ready payload is served until tick 53,000.
                    Interlocked.Exchange(ref readyCachedUntilTicks, Environment.TickCount64 + 3_000L);
                }
                catch (Exception ex)
                {
                    // A failed probe exposes only the exception type name, such as
                    // TimeoutException, never its message. It is cached for 1,000 ms, so recovery
                    // shows up within about a second.
                    readyCachedPayload = new { status = "unready", nodeId = cluster.NodeId,
                        reason = ex.GetType().Name };
                    readyCachedStatus = 503;
                    Interlocked.Exchange(ref readyCachedUntilTicks, Environment.TickCount64 + 1_000L);
                }
                return Results.Json(readyCachedPayload, statusCode: readyCachedStatus);
            }
            finally
            {
                // The release sits in finally, so a cancelled or failing probe never leaves the
                // semaphore held and blocks later probes.
                readyProbeLock.Release();
            }
        });

        // This general status touches only the cluster coordinator and the in-memory domain cache,
        // never the store, so it answers even when the store is down.
        app.MapGet("/health", (HotPathCache cache, IClusterCoordinator cluster) => Results.Ok(new
        {
            status = "ok",
            name = "Evribex",
            version = SystemUpdateService.CurrentVersion,
            web = "https://evribex.example",
            nodeId = cluster.NodeId,
            clusterActive = cluster.IsClusterActive,
            peers = cluster.ActivePeerCount,
            hotPathDomains = cache.GetAllActiveDomains().Count
        }));

        // Endpoint groups are added in this order, but routing picks the most specific matching
        // template, not the first registered.
        app.MapAuthAndSecurityEndpoints();

        app.MapWebmailEndpoints();
        app.MapAiRuleEndpoints();
        app.MapWebmailAiAssistantEndpoints();
        app.MapConversationEndpoints();
        app.MapMailboxManagementEndpoints();
        app.MapComposeExtrasEndpoints();
        app.MapUserSettingsEndpoints();
        app.MapMailLabelEndpoints();
        app.MapMailBackgroundEndpoints();
        app.MapMailCryptoEndpoints();
        app.MapMailboxAtRestEndpoints();
        app.MapSecureShareEndpoints();
        app.MapOutboundDlpEndpoints();
        app.MapUnblockEndpoints();
        app.MapProtocolLogEndpoints();
        app.MapPop3AdminEndpoints();
        app.MapMicrosoftCloudGuardEndpoints();
        app.MapSessionEndpoints();
        app.MapServerModulesEndpoints();
        app.MapPhishingCheckEndpoints();
        app.MapTransactionalSendEndpoints();
        app.MapPublicApiV1Endpoints();
        app.MapDeliveryViewEndpoints();
        app.MapSupportTicketEndpoints();
        app.MapConfigAsCodeEndpoints();
        app.MapConfigBackupEndpoints();
        app.MapDataBackupEndpoints();
        app.MapFirstRunSetupEndpoints();
        app.MapPipelineRestoreEndpoints();
        app.MapMobileOnboardingAndAutodiscoverEndpoints();
        app.MapMobileAppAndPushEndpoints();
        app.MapCalDavAndCardDavEndpoints();
        // This middleware is added among the endpoint maps. It still runs in the request pipeline
        // ahead of the endpoint that routing selected.
        app.UseWebDavRootOptions();
        app.MapWebDavFileEndpoints();
        app.MapFileStorageEndpoints();
        app.MapWopiHostEndpoints();
        app.MapSharingEndpoints();
        app.MapTeamInboxEndpoints();
        app.MapTeamChatEndpoints();
        app.MapMeetingProviderEndpoints();
        app.MapOnlineArchiveEndpoints();
        app.MapRetentionPolicyEndpoints();
        app.MapPublicFolderEndpoints();
        app.MapGalVisibilityEndpoints();
        app.MapResourceAccessEndpoints();
        app.MapCalendarEndpoints();
        app.MapCalendarSubscriptionEndpoints();
        app.MapNotificationEndpoints();
        app.MapOperationsEndpoints();
        app.MapRoomEndpoints();
        app.MapBookingEndpoints();
        app.MapMeetingPollEndpoints();
        app.MapFormsEndpoints();
        app.MapCentralSignatureEndpoints();
        app.MapExchangeActiveSyncEndpoints();
        app.MapMapiHttpEndpoints();
        app.MapEwsEndpoints();
        app.MapTransportHardeningAndSpamTrainingEndpoints();
        app.MapJmapAndWebPushEndpoints();
        app.MapAppPasswordOnboardingEndpoints();
        app.MapJmapWebSocket();
        app.MapComplianceArchiveEndpoints();
        app.MapEvidenceExportEndpoints();
        app.MapMailboxRestoreEndpoints();
        app.MapArchiveSourceEndpoints();
        app.MapProtectLogEndpoints();
        app.MapMigrationEndpoints();
        app.MapSplitDomainCoexistenceEndpoints();
        app.MapPstImportEndpoints();
        app.MapScimAndOidcEndpoints();
        app.MapIdentitySourceEndpoints();
        app.MapModernAuthEndpoints();
        app.MapObservabilityAndReportEndpoints();
        app.MapGatekeeperAndLinkShieldEndpoints();
        app.MapGdprComplianceEndpoints();
        app.MapAdminEndpoints();
        app.MapI18nEndpoints();
        app.MapDnsFailoverEndpoints();
        app.MapBackupMxEndpoints();
        app.MapAdminAdvancedDiagnosticsAndSecurityEndpoints();
        app.MapClusterDagEndpoints();
        app.MapCliManagementEndpoints();

        // These hub paths are the ones the webmail-disabled and hub-authentication middleware
        // above check by prefix.
        app.MapHub<WebmailHub>("/hubs/webmail");
        app.MapHub<TeamChatHub>("/hubs/chat");
        app.MapHub<AdminTelemetryHub>("/hubs/admin");

        // Run starts the listeners and hosted services and blocks until shutdown completes. Main
        // then returns exit code 0.
        app.Run();
        return 0;
    }
}
