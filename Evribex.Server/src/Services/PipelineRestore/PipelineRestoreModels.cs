namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// ReplaceAllowed, Force and AllowUnsigned all default to false, so replacing existing state or
/// accepting an unsigned archive needs an explicit opt-in.
/// </summary>
public sealed record DataRestoreRequest(
    DataRestoreSource Source, string ScopeKind, string Domain, string Mailbox,
    string VersionId, string Passphrase, bool ReplaceAllowed = false,
    bool Force = false, bool AllowUnsigned = false);

/// <summary>
/// A blob is identified by its SHA-256 content hash together with its size in bytes.
/// </summary>
public sealed record DataRestoreBlob(string Sha256, long Size);

public sealed record DataRestoreUnit(string Id, string Kind, string Description);

public sealed class DataRestorePlan
{
    /// <summary>
    /// These collections are get-only and created empty, so callers add to them but never replace
    /// them, and they are never null.
    /// </summary>
    public List<DataRestoreBlob> Blobs { get; } = new();
    public List<DataRestoreUnit> Units { get; } = new();
    public string? VersionId { get; set; }
    public string? SigningKeyId { get; set; }
    public List<string> Warnings { get; } = new();
    /// <summary>Vor Dry-Run-/Plan-Auswertung zu behebende Hindernisse.</summary>
    public List<string> Issues { get; } = new();
}

public interface IDataRestoreRunner
{
    /// <summary>Ein Grund, warum Datenwiederherstellung in diesem Build nicht verfügbar ist; null wenn nutzbar.</summary>
    string? UnavailableReason { get; }

    /// <summary>
    /// null, wenn der Umfang unterstützt wird; sonst der Grund.
    /// </summary>
    string? UnsupportedScopeReason(string scopeKind) => null;

    /// <summary>
    /// Öffnet das Datenarchiv, prüft Signatur, Empfängerschlüssel und Passphrase und liest den Plan;
    /// schreibt nichts.
    /// </summary>
    System.Threading.Tasks.Task<DataRestorePlan> PlanAsync(
        DataRestoreRequest request, CancellationToken ct);

    /// <summary>Öffnet /v1/blobs/{sha256} zum Lesen (Geheimnisse werden dort entschlüsselt).</summary>
    System.Threading.Tasks.Task<Stream> OpenBlobAsync(
        DataRestoreRequest request, DataRestoreBlob blob, CancellationToken ct);

    /// <summary>
    /// Prüft eine Einheit und spielt ihren Zustand ein (vorhandene unter --force buchstäblich ersetzen,
    /// fehlende frisch einspielen; Sperren und Leases mitnehmen, aber nie die schwebende eines akkreditierten
    /// Ziels). Liefert eine Meldung, wenn etwas zu beachten ist (zum Beispiel eine schwebende
    /// Akkreditierung, die dem anderen Knoten gehört), sonst null.
    /// </summary>
    System.Threading.Tasks.Task<string?> RestoreUnitAsync(
        DataRestoreRequest request, DataRestoreUnit unit, CancellationToken ct);
}

/// <summary>Solange nichts eingespielt wird.</summary>
public sealed class UnavailableDataRestoreRunner : IDataRestoreRunner
{
    /// <summary>
    /// Non-null here is the signal that data restore cannot be used in this build; every member
    /// below throws NotSupportedException with this text, so callers must check it before calling
    /// PlanAsync, OpenBlobAsync or RestoreUnitAsync.
    /// </summary>
    public string? UnavailableReason =>
        "The data restore (data backup reader and mailbox restore) is not part of this build yet; only the configuration is restored.";

    /// <summary>
    /// Throws rather than returning an empty plan, so an empty result is never mistaken for a
    /// backup with nothing to restore.
    /// </summary>
    public Task<DataRestorePlan> PlanAsync(DataRestoreRequest request, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public Task<Stream> OpenBlobAsync(DataRestoreRequest request, DataRestoreBlob blob, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);

    public Task<string?> RestoreUnitAsync(DataRestoreRequest request, DataRestoreUnit unit, CancellationToken ct)
        => throw new NotSupportedException(UnavailableReason);
}

public sealed class PipelineRestoreRequest
{
    /// <summary>
    /// Source defaults to the empty string rather than null, so checking for a missing source means
    /// testing for empty.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string? Mapping { get; set; }
    /// <summary>
    /// "all" is the default scope and is also mirrored in PipelineRestoreResult.Scope.
    /// </summary>
    public string Scope { get; set; } = "all";
    public string? Passphrase { get; set; }
    /// <summary>
    /// Defaults to true, so a request that leaves this field out only evaluates the plan and
    /// changes nothing.
    /// </summary>
    public bool DryRun { get; set; } = true;
    public bool Prune { get; set; }
    public bool WithCredentials { get; set; }
    public bool Force { get; set; }
    public bool AllowUnsigned { get; set; }
    public bool Restart { get; set; }
    /// <summary>
    /// Defaults to 20 when the field is absent; the value is passed on unchecked, so zero or a
    /// negative count is left to the consumer.
    /// </summary>
    public int HashSample { get; set; } = 20;
    public string? DataVersion { get; set; }
    public string? DataFrom { get; set; }
    /// <summary>Nur Erststart: Sicherheitsschnappschuss ohne Änderungen überspringen.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool FirstStart { get; set; }
    /// <summary>Testmeldung an diese Adresse schicken (in den Restart-Auftrag geschrieben).</summary>
    public string? TestMail { get; set; }
    /// <summary>Nach dem Restart die DNS-Hinweise in das Ergebnis schreiben (in den Auftrag geschrieben).</summary>
    public bool DnsInstructions { get; set; }
}

public sealed record PipelineRestoreStep(string Name, string Status, string? Detail = null);

public sealed record PipelineRestoreCheck(string Name, string Status, string Detail);

public sealed class PipelineDataSummary
{
    /// <summary>
    /// Stays "skipped" unless the data phase runs, which it cannot while the runner reports an
    /// UnavailableReason.
    /// </summary>
    public string Status { get; set; } = "skipped";
    public string? Detail { get; set; }
    public string? VersionId { get; set; }
    /// <summary>
    /// The counters start at zero; BlobsPresent and BlobsRestored are meant to be read against
    /// BlobsTotal, and UnitsDone and UnitsSkipped against UnitsTotal.
    /// </summary>
    public int BlobsTotal { get; set; }
    public int BlobsPresent { get; set; }
    public int BlobsRestored { get; set; }
    public int UnitsTotal { get; set; }
    public int UnitsDone { get; set; }
    public int UnitsSkipped { get; set; }
}

public sealed class PipelineRestoreResult
{
    /// <summary>
    /// RunId is empty until a run assigns it.
    /// </summary>
    public string RunId { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public bool DryRun { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Scope { get; set; } = "all";
    /// <summary>
    /// These lists are get-only and created empty, so a result with no steps, issues or changes
    /// serializes them as empty arrays rather than null.
    /// </summary>
    public List<PipelineRestoreStep> Steps { get; } = new();
    public List<RestoreMappingChange> Mapping { get; } = new();
    public List<string> Issues { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<Evribex.Server.Services.ConfigBackup.ConfigBackupItemChange> ConfigChanges { get; } = new();
    public List<string> PendingFiles { get; } = new();
    public PipelineDataSummary Data { get; set; } = new();
    public List<PipelineRestoreCheck> Checks { get; } = new();
    public List<string> Dns { get; } = new();
    public bool Restart { get; set; }
    public string? ErrorCode { get; set; }
    public string? Error { get; set; }
    public string? SafetySnapshotId { get; set; }
    /// <summary>Woher die Einspielung angeboten wird, einer von runfile, upload, archive, server (Fund 3).</summary>
    public string? SourceKind { get; set; }
    /// <summary>Die Einspielung war unterbrochen, der Lauf wurde am Sicherungsauftrag wieder aufgenommen.</summary>
    public bool Resumed { get; set; }
    /// <summary>Der suite-restore-status des Laufs sagte bereits, dass alles eingespielt ist (Fund 1.3).</summary>
    public bool AlreadyComplete { get; set; }
    /// <summary>Die Kennung der verwendeten Kontexte-Fassung (Fund 3).</summary>
    public string? ConfigVersionId { get; set; }
    /// <summary>Der Dienst downstream (Data) muss neu gestartet werden, damit er die eingespielten Dateien nimmt (Fund 5).</summary>
    public bool DataRestartRequired { get; set; }
    /// <summary>
    /// Ein Neustart ist nötig, wenn Dateien ausstehen oder der Data-Dienst neu gestartet werden muss.
    /// </summary>
    public bool RestartRequired => PendingFiles.Count > 0 || DataRestartRequired;
}
