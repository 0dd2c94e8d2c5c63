/*
 * Configures and runs the server host as a Windows service. It loads optional server JSON
 * settings, sets Kestrel limits and a per-connection SNI certificate callback, then builds the app
 * and resolves the selector that callback reads. Before running, it hooks the process-wide
 * unhandled-exception and unobserved-task-exception events to a recorder taken from services and
 * logs a startup banner. Both hooks are removed once RunAsync ends.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Diagnostics;
using Evribex.Security.Tls;

var builder = WebApplication.CreateBuilder(args);

builder.Host.UseWindowsService();
builder.Configuration.AddJsonFile("appsettings.Server.json", optional: true, reloadOnChange: false);
// This file is added after the base file, so its keys override the base values; either file may be
// absent.
builder.Configuration.AddJsonFile($"appsettings.Server.{builder.Environment.EnvironmentName}.json", optional: true, reloadOnChange: false);

var clusterCfg = new ClusterOptions();
builder.Configuration.GetSection(ClusterOptions.SectionName).Bind(clusterCfg);

DynamicSniCertificateSelector? liveSniSelector = null;

builder.WebHost.UseKestrel(kestrel =>
{
    kestrel.AddServerHeader = false;
    // 125 × 1024 × 1024 = 131,072,000 bytes.
    kestrel.Limits.MaxRequestBodySize = 125L * 1024 * 1024;
    kestrel.Limits.MaxRequestHeadersTotalSize = 32 * 1024;
    kestrel.Limits.MaxRequestLineSize = 8 * 1024;
    kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
    kestrel.Limits.MaxConcurrentConnections = 2048;
    kestrel.Limits.MaxConcurrentUpgradedConnections = 1024;
    kestrel.ConfigureHttpsDefaults(https =>
    {
        // The certificate is chosen per connection from the SNI host name.
        https.ServerCertificateSelector = (connection, name) => liveSniSelector?.SelectCertificate(connection, name);
    });
});

var app = builder.Build();
// The certificate callback reads this variable at handshake time, so it is set only after Build.
// If no selector is registered, the callback returns null.
liveSniSelector = app.Services.GetService<DynamicSniCertificateSelector>();

IExceptionRecorder? globalExceptionRecorder;
// If the recorder cannot be resolved, the failure goes to stderr and startup continues without a
// recorder.
try { globalExceptionRecorder = await ResolveGlobalExceptionRecorderAsync(app.Services); }
catch (Exception ex)
{
    Console.Error.WriteLine($"Global exception recorder not available: {ex.Message}");
    globalExceptionRecorder = null;
}

// Process-wide unhandled exception wiring. AppDomain.UnhandledException covers
// exceptions no thread handled; TaskScheduler.UnobservedTaskException does the same
// for async work. Both are recorded so the audit trail captures them.
System.UnhandledExceptionEventHandler unhandledHandler = (s, e) =>
{
    // Any exception thrown inside the handler is swallowed by the empty catch.
    try
    {
        var ex = e.ExceptionObject as Exception;
        _ = globalExceptionRecorder.RecordAsync(ExceptionRecordType.UnhandledException, ex);
    }
    catch { }
};

EventHandler<UnobservedTaskExceptionEventArgs> unobservedHandler = (s, e) =>
{
    try
    {
        // Only the first inner exception of the aggregate is passed on.
        var aggr = e.Exception?.InnerExceptions.FirstOrDefault();
        _ = globalExceptionRecorder.RecordAsync(ExceptionRecordType.UnhandledException, aggr);
        e.SetObserved();
    }
    catch { }
};
AppDomain.CurrentDomain.UnhandledException += unhandledHandler;
TaskScheduler.UnobservedTaskException += unobservedHandler;

// Operator startup banner.
try
{
    await LogStartupPostureAsync(app.Services, app.Configuration);
}
catch (Exception ex)
{
    app.Logger.LogWarning(ex, "Startup-posture banner failed; runtime continues with Info-level logging");
}
try
{
    await app.RunAsync();
}
finally
{
    // Detaches both handlers after the host stops, whether RunAsync returned or threw.
    AppDomain.CurrentDomain.UnhandledException -= unhandledHandler;
    TaskScheduler.UnobservedTaskException -= unobservedHandler;
}
