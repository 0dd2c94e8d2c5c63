/*
 * Builds a generic host that starts its hosted services concurrently and registers two of them.
 * The first is the bootstrap service over a proxied mail store whose schema step takes 500 ms and
 * then sets a static flag. The second is a background worker that records that flag when it
 * executes. The test passes only if the worker saw the flag already set, so bootstrap must finish
 * the schema step before the worker runs even though the host does not start them in sequence.
 */
using System.Reflection;
using Evribex.Core.Abstractions;
using Evribex.Server.Services;
using Evribex.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Evribex.Tests.Server;

/// <summary>The host starts its services concurrently, as the program does; no worker may run before the schema is made.</summary>
public sealed class SchemaFirstTests
{
    [Fact]
    public async Task Worker_StartsOnlyAfterSlowSchema()
    {
        // DispatchProxy creates an IMailStore whose every call is routed to
        // SlowSchemaStore.Invoke.
        var store = DispatchProxy.Create<IMailStore, SlowSchemaStore>();
        var bootstrap = new BootstrapHostedService(store, new SingleNodeClusterCoordinator(),
            Options.Create(new StorageOptions { DataDirectory = "" }), NullLogger<BootstrapHostedService>.Instance);
        var worker = new Worker();
        var builder = Host.CreateApplicationBuilder();
        // Concurrent start replaces the host's default one-after-another start, so any ordering
        // has to come from the services themselves.
        builder.Services.Configure<HostOptions>(h => h.ServicesStartConcurrently = true);
        builder.Services.AddHostedService(_ => bootstrap);
        builder.Services.AddHostedService(_ => worker);
        using var host = builder.Build();
        await host.StartAsync();
        Assert.True(await worker.SchemaMadeAtStart.Task);
        await host.StopAsync();
    }

    public class SlowSchemaStore : DispatchProxy
    {
        /// <summary>
        /// Static, because DispatchProxy creates the proxy instance; volatile, because the worker
        /// reads the flag on another thread.
        /// </summary>
        public static volatile bool Made;

        /// <summary>
        /// InitializeSchemaAsync returns a task that sets the flag after 500 ms; every other member
        /// returns the default of its return type, which is a zeroed instance for value types and
        /// null otherwise.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IMailStore.InitializeSchemaAsync) => Task.Delay(500).ContinueWith(_ => Made = true),
            _ => method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null,
        };
    }

    private sealed class Worker : BackgroundService
    {
        public readonly TaskCompletionSource<bool> SchemaMadeAtStart = new();

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Captures the flag at execute time; the test awaits this task's result.
            SchemaMadeAtStart.TrySetResult(SlowSchemaStore.Made);
            return Task.CompletedTask;
        }
    }
}
