/*
 * Sets up two separate logging and telemetry paths on the web application builder. The first is a
 * StructuredLogStore, which is always built and registered as a singleton; its logger provider is
 * attached unless file logging is switched off. The second is OTLP export of traces, metrics and
 * logs, added only when OpenTelemetry is not disabled and an endpoint is configured. Each setting
 * is read from configuration with fallbacks, so missing keys give working defaults. It must be
 * called on the builder before the application is built.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Evribex.Server.Diagnostics
{
    public static class OpenTelemetryAndLogExtensions
    {
        public static WebApplicationBuilder AddEvribexOpenTelemetryAndLogs(this WebApplicationBuilder builder)
        {
            var cfg = builder.Configuration;
            // A relative default, so logs go to data/logs under the process working directory
            // unless a directory is configured.
            var dataDir = cfg["Storage:DataDirectory"] ?? "data";
            var logDir = Path.Combine(dataDir, "logs");
            // The parse ignores case. A missing or unrecognised value falls back to Information.
            var fileMin = Enum.TryParse<LogLevel>(cfg["Logging:File:MinLevel"], true, out var p)
                ? p
                : LogLevel.Information;
            // A non-numeric value gives 14. The store clamps the number to 1..365, so 0 becomes 1
            // and 1000 becomes 365.
            var retention = int.TryParse(cfg["Logging:File:RetentionDays"], out var days) ? days : 14;
            var store = new StructuredLogStore(logDir, 1000, fileMin, retention);
            // The store stays resolvable from DI even when the provider below is not added; in
            // that case nothing feeds it from here.
            builder.Services.AddSingleton(store);
            // Only the literal "false", in any case, turns the provider off. An absent key or any
            // other value keeps it on.
            if (!string.Equals(cfg["Logging:File:Enabled"], "false", StringComparison.OrdinalIgnoreCase))
            {
                builder.Logging.AddProvider(new StructuredFileAndRingLoggerProvider(store));
            }

            // The application setting wins, then the standard OTEL variable name, then "Evribex".
            var serviceName = cfg["OpenTelemetry:ServiceName"] ?? cfg["OTEL_SERVICE_NAME"] ?? "Evribex";
            var otlpEndpoint = cfg["OpenTelemetry:OtlpEndpoint"] ?? cfg["OTEL_EXPORTER_OTLP_ENDPOINT"];
            var otelDisabled = string.Equals(cfg["OpenTelemetry:Enabled"], "false", StringComparison.OrdinalIgnoreCase);
            // Without an endpoint, or with the disabled flag set, nothing below runs: no tracing,
            // no metrics and no OTLP log provider is registered.
            var hasOtlpTarget = !otelDisabled && !string.IsNullOrWhiteSpace(otlpEndpoint);
            if (!hasOtlpTarget)
            {
                return builder;
            }

            // Any value other than "HttpProtobuf", including none, selects gRPC.
            var otlpProtocol = string.Equals(cfg["OpenTelemetry:Protocol"], "HttpProtobuf", StringComparison.OrdinalIgnoreCase)
                ? OtlpExportProtocol.HttpProtobuf
                : OtlpExportProtocol.Grpc;

            builder.Services.AddOpenTelemetry()
                .ConfigureResource(r => r.AddService(
                    serviceName: serviceName,
                    serviceVersion: EvribexTelemetry.ServiceVersion,
                    serviceInstanceId: Environment.MachineName))
                .WithTracing(tracing =>
                {
                    tracing.AddSource("Evribex");
                    tracing.AddAspNetCoreInstrumentation(o =>
                    {
                        o.RecordException = true;
                        // StartsWithSegments matches "/health" and deeper paths such as
                        // "/health/live", but not "/healthz". Only the former are left out of
                        // traces.
                        o.Filter = ctx => !ctx.Request.Path.StartsWithSegments("/health");
                    });
                    tracing.AddHttpClientInstrumentation();

                    // If the endpoint is not an absolute URI, the instrumentation stays registered
                    // but no trace exporter is attached.
                    if (hasOtlpTarget && Uri.TryCreate(otlpEndpoint, UriKind.Absolute, out var traceUri))
                    {
                        tracing.AddOtlpExporter(o =>
                        {
                            o.Endpoint = traceUri;
                            o.Protocol = otlpProtocol;
                        });
                    }
                })
                .WithMetrics(metrics =>
                {
                    metrics.AddMeter("Evribex");
                    metrics.AddAspNetCoreInstrumentation();
                    metrics.AddHttpClientInstrumentation();
                    metrics.AddRuntimeInstrumentation();

                    // The same URI check controls the metrics exporter.
                    if (hasOtlpTarget && Uri.TryCreate(otlpEndpoint, UriKind.Absolute, out var metricUri))
                    {
                        metrics.AddOtlpExporter(o =>
                        {
                            o.Endpoint = metricUri;
                            o.Protocol = otlpProtocol;
                        });
                    }
                });

            // The same URI check controls log export. When it fails, no OTLP log provider is
            // added.
            if (hasOtlpTarget && Uri.TryCreate(otlpEndpoint, UriKind.Absolute, out var logUri))
            {
                builder.Logging.AddOpenTelemetry(logging =>
                {
                    // Sends the rendered message, scopes and parsed state values with each
                    // exported log record.
                    logging.IncludeFormattedMessage = true;
                    logging.IncludeScopes = true;
                    logging.ParseStateValues = true;
                    logging.AddOtlpExporter(o =>
                    {
                        o.Endpoint = logUri;
                        o.Protocol = otlpProtocol;
                    });
                });
            }

            return builder;
        }
    }
}
