using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Evribex.Server.Diagnostics
{
    /// <summary>
    /// Shared OpenTelemetry instrument names for evribex. Spans use
    /// <see cref="ActivitySource"/>; counters are published under the
    /// <see cref="Meter"/> so a single OTLP exporter picks everything up.
    /// </summary>
    public static class EvribexTelemetry
    {
        public const string ServiceName = "Evribex";
        public const string ServiceVersion = "1.3.0";

        /// <summary>
        /// The source and meter name "Evribex" must equal the AddSource and AddMeter names in
        /// OpenTelemetryAndLogExtensions, or spans and counters are not exported.
        /// </summary>
        public static readonly ActivitySource ActivitySource = new("Evribex", ServiceVersion);
        public static readonly Meter Meter = new("Evribex", ServiceVersion);

        public static readonly Counter<long> HttpRequestsCounter =
            Meter.CreateCounter<long>("evribex.http.requests", description: "HTTP requests processed by evribex.");
    }
}
