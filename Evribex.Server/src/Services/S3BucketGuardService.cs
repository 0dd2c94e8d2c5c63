using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Server.Services.Operations;
using Evribex.Storage;
using Evribex.Storage.Blobs;

namespace Evribex.Server.Services;

/// <summary>
/// Ergebnis einer S3-Bucket-Prüfung: ob ein für WORM nötiges Object Lock fehlt (ein bereits
/// existierender Bucket wird nicht nachträglich geändert). Wird von S3BucketGuardService gepflegt.
/// </summary>
public sealed record S3BucketCheckResult(
    DateTimeOffset CheckedAtUtc,
    bool S3Backend,
    bool ObjectLockRequired,
    bool BucketCreated,
    S3BucketInspection? Bucket,
    IReadOnlyList<string> WarningsDe,
    IReadOnlyList<string> WarningsEn)
{
    /// <summary>True, wenn ein S3-Backend aktiv ist, der Bucket erreichbar ist und existiert und
    /// keine Warnung vorliegt.</summary>
    public bool Ok => S3Backend && Bucket is { Reachable: true, Exists: true } && WarningsDe.Count == 0;
}

/// <summary>
/// Prüft zur Laufzeit und beim Start den S3-Bucket auf sicherheitsrelevanten Drift: ein nicht mehr
/// existierender Bucket oder eine mit WORM erforderliche, nicht mehr aktive Versionierung. Im ersten
/// Fall wird der Bucket mit den konfigurierten Lock-Voraussetzungen (Object Lock + Versionierung)
/// neu angelegt; im zweiten wird nur auf Drift hingewiesen (ein bereits existierender Bucket wird
/// nicht nachträglich geändert); der Server darf in allen Fällen normal weiterlaufen.
/// </summary>
public sealed class S3BucketGuardService
{
    private readonly IServiceProvider _services;
    private readonly IOptions<StorageOptions> _storageOptions;
    private readonly IMailStore _store;
    private readonly IMailEventBus _eventBus;
    private readonly ILogger<S3BucketGuardService> _logger;
    private readonly OpsMetricsCollector? _metrics;
    /// <summary>
    /// Serializes CheckAsync so concurrent calls cannot both create the bucket or overwrite
    /// LastResult out of order.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public S3BucketGuardService(IServiceProvider services, IOptions<StorageOptions> storageOptions,
        IMailStore store, IMailEventBus eventBus, ILogger<S3BucketGuardService> logger,
        OpsMetricsCollector? metrics = null)
    {
        _services = services;
        _storageOptions = storageOptions;
        _store = store;
        _eventBus = eventBus;
        _logger = logger;
        _metrics = metrics;
    }

    /// <summary>Letztes Prüfergebnis; null bis die erste Prüfung gelaufen ist.</summary>
    public S3BucketCheckResult? LastResult { get; private set; }

    /// <summary>True, wenn das aktive BlobBackend einen S3-kompatiblen Bucket nutzt
    /// (<see cref="BlobBackendType.S3"/> bzw. <see cref="BlobBackendType.Hybrid"/>).</summary>
    public bool IsS3Backend => _storageOptions.Value.BlobBackend is BlobBackendType.S3 or BlobBackendType.Hybrid;

    /// <summary>True, wenn ein WORM-Modus (Governance oder Compliance) erzwungen ist: global
    /// konfiguriert und/oder in einer Domäne. In diesem Fall gehört Object Lock auf den Bucket.</summary>
    public async Task<bool> IsObjectLockRequiredAsync(CancellationToken ct)
    {
        var o = _storageOptions.Value;
        // Global settings decide first, so the domain list is only loaded when neither of them
        // requires a lock.
        if (o.S3.ObjectLockEnabled || o.DefaultLockMode != BlobLockMode.None) return true;
        var domains = await _store.ListDomainsAsync(null, ct).ConfigureAwait(false);
        // One domain with a lock mode is enough; an empty domain list means no requirement.
        return domains.Any(d => d.RetentionLockMode != BlobLockMode.None);
    }

    /// <summary>
    /// Prüft den Bucket (BucketExists, GetObjectLockConfiguration, GetBucketVersioning). Fehlt der
    /// Bucket und ist <paramref name="ensureBucket"/> gesetzt, wird er mit den konfigurierten
    /// Voraussetzungen (Object Lock, wenn nötig) angelegt.
    /// </summary>
    public async Task<S3BucketCheckResult> CheckAsync(bool ensureBucket, CancellationToken ct = default)
    {
        // Acquired outside the try so that a cancelled wait never reaches Release.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The non-S3 result is stored too; its Ok is false because S3Backend is false.
            if (!IsS3Backend)
                return LastResult = new S3BucketCheckResult(DateTimeOffset.UtcNow, false, false, false, null,
                    Array.Empty<string>(), Array.Empty<string>());

            var required = await IsObjectLockRequiredAsync(ct).ConfigureAwait(false);
            var s3 = _services.GetRequiredService<S3BlobStore>();

            var de = new List<string>();
            var en = new List<string>();
            var created = false;

            if (ensureBucket)
            {
                var before = await s3.InspectBucketAsync(ct).ConfigureAwait(false);
                // Creation is attempted only when the endpoint answered and the bucket is absent;
                // an existing bucket is never changed.
                if (before.Reachable && !before.Exists)
                {
                    try
                    {
                        // Object Lock can only be set at creation, so the requirement is passed
                        // here.
                        await s3.EnsureBucketExistsAsync(required, ct).ConfigureAwait(false);
                        created = true;
                        _logger.LogInformation("S3 bucket {Bucket} created (Object Lock {Lock}).", before.Bucket, required ? "on" : "off");
                    }
                    catch (HttpRequestException ex)
                    {
                        // Only HTTP failures become warnings here; the check goes on and the
                        // second inspection reports the resulting state.
                        de.Add("Bucket konnte nicht angelegt werden: " + ex.Message);
                        en.Add("Bucket could not be created: " + ex.Message);
                    }
                }
            }

            // Inspected again so the result reflects a bucket created above.
            var inspect = await s3.InspectBucketAsync(ct).ConfigureAwait(false);
            // The else-if chain yields at most one of these three warnings.
            if (!inspect.Reachable)
            {
                de.Add("S3-Endpunkt nicht erreichbar: " + inspect.Error);
                en.Add("S3 endpoint not reachable: " + inspect.Error);
            }
            else if (!inspect.Exists)
            {
                de.Add($"Bucket {inspect.Bucket} existiert nicht ({inspect.Error}).");
                en.Add($"Bucket {inspect.Bucket} does not exist ({inspect.Error}).");
            }
            else if (required && !inspect.ObjectLockEnabled)
            {
                de.Add("Bucket " + inspect.Bucket + " hat kein Object Lock, obwohl ein WORM-Modus (Governance/Compliance) konfiguriert ist. "
                    + "Object Lock lässt sich nur beim Anlegen eines Buckets aktivieren: neuen Bucket mit "
                    + "Object Lock anlegen (oder Storage:S3:BucketName auf einen neuen Namen setzen, dann "
                    + "legt der Server ihn an) und die Daten umziehen.");
                en.Add("Bucket " + inspect.Bucket + " has no Object Lock although a WORM mode (Governance/Compliance) is configured. "
                    + "Object Lock can only be enabled when a bucket is created: create a new bucket with "
                    + "Object Lock (or set Storage:S3:BucketName to a new name and the server creates it) "
                    + "and move the data.");
            }

            // This is checked separately, so a bucket can carry both the Object Lock and the
            // versioning warning. The status comparison ignores case, and a null status is shown
            // as unknown.
            if (inspect.Exists && required
                && !string.Equals(inspect.Versioning, "Enabled", StringComparison.OrdinalIgnoreCase))
            {
                de.Add("Versionierung ist nicht aktiv (" + (inspect.Versioning ?? "unbekannt") + "); Object Lock setzt Versionierung voraus.");
                en.Add("Versioning is not enabled (" + (inspect.Versioning ?? "unknown") + "); Object Lock requires versioning.");
            }

            var result = new S3BucketCheckResult(DateTimeOffset.UtcNow, true, required, created, inspect, de, en);
            // 0/1-Gauge je Prüfung: 1 heißt, Object Lock fehlt trotz WORM-Erfordernis.
            var objectLockMissing = required && inspect.Exists && !inspect.ObjectLockEnabled;
            // The gauge also reads 0 when the bucket is not reported as existing, so 0 alone does
            // not mean the lock is present.
            _metrics?.SetGauge("s3_object_lock_missing", objectLockMissing ? 1 : 0);
            // Warnings are logged and published only when the English list differs in content or
            // order from the last run. Unchanged warnings stay silent, and clearing them publishes
            // nothing.
            if (de.Count > 0
                && (LastResult is null || !LastResult.WarningsEn.SequenceEqual(en)))
            {
                foreach (var w in en) _logger.LogWarning("S3 bucket check: {Warning}", w);
                _eventBus.Publish(new MailServerEvent(DateTimeOffset.UtcNow, "Storage",
                    "S3 bucket check: " + string.Join(" ", en)));
            }

            // Assigned only after the comparison above, which must still see the previous run.
            return LastResult = result;
        }
        finally
        {
            _gate.Release();
        }
    }
}
