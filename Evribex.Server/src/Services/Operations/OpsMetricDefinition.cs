namespace Evribex.Server.Services.Operations;

/// <summary>Beobachtbare Metriken (Schlüssel = stabile Quelle für Alarmregeln).</summary>
public sealed record OpsMetricDefinition(
    string Key, string PrometheusName, string Type, string Unit,
    string LabelDe, string LabelEn, string Help, bool Alertable = true,
    string DefaultOperator = ">")
{
    /// <summary>Instrumentname für OpenTelemetry: der Prometheus-Name, bei Zählern ohne
    /// <c>_total</c>-Suffix, mit Punkten statt Unterstrichen.</summary>
    public string OtelName => (Type == "counter" && PrometheusName.EndsWith("_total", StringComparison.Ordinal)
        ? PrometheusName[..^"_total".Length]
        : PrometheusName).Replace('_', '.');
}
