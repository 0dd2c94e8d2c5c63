/*
 * Adapts DataBackupServerRestore to the restore pipeline's runner interface. PlanAsync,
 * OpenBlobAsync and RestoreUnitAsync each first get a session through SessionAsync, so the backup
 * is opened and its keys unwrapped only when the request changes. One session is cached, keyed by
 * location, version, the unsigned flag and a hash of the passphrase. A request with a different
 * key opens a new session and disposes the old one. Dispose releases whatever session is still
 * cached.
 */
using System.Security.Cryptography;
using Evribex.Server.Services.ConfigBackup;
using Evribex.Server.Services.PipelineRestore;

namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// Adapter exposing the data backup restore as backup-specific operations of the restore pipeline. The opened backup
/// is cached per location, version and passphrase; blobs and units are opened on demand.
/// </summary>
public sealed class DataBackupPipelineRunner : IDataRestoreRunner, IDisposable
{
    private readonly DataBackupServerRestore _restore;
    private readonly Lock _lock = new();
    private (string key, DataBackupRestoreSession session)? _cached;

    public DataBackupPipelineRunner(DataBackupServerRestore restore) => _restore = restore;

    public string? UnavailableReason => null;

    /// <summary>
    /// Only the scope kinds "domain" and "mailbox" get a refusal reason; any other kind returns
    /// null and is accepted.
    /// </summary>
    public string? UnsupportedScopeReason(string scopeKind) => scopeKind is "domain" or "mailbox"
        ? "The pipeline restores data for the whole server only; restore single domains or mailboxes from the data backup with " +
          "'evribex-cli restore start --source backup' after the configuration restore."
        : null;

    /// <summary>
    /// Fields are joined with newlines, and the passphrase is reduced to its SHA-256 hex so the
    /// plain text is not kept in the cache key. A null passphrase hashes the same as an empty one,
    /// so the two share a session.
    /// </summary>
    private static string KeyOf(DataRestoreRequest r)
        => $"{r.Source.Location}\n{r.VersionId}\n{r.AllowUnsigned}\n{Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(r.Passphrase ?? string.Empty)))}";

    private async Task<DataBackupRestoreSession> SessionAsync(DataRestoreRequest r, CancellationToken ct)
    {
        var key = KeyOf(r);
        // On a cache hit the backup is not opened again; the lock covers only the comparison, not
        // the awaited open below.
        lock (_lock)
            if (_cached is { } c && c.key == key)
                return c.session;
        DataBackupRestoreSession s;
        try
        {
            s = await _restore.OpenAsync(r.Source.Location, r.VersionId, r.Passphrase, ct, r.AllowUnsigned);
        }
        catch (DataBackupRestoreException ex)
        {
            // Callers of the pipeline see an InvalidDataException whose message starts with the
            // restore code, for example "NOT_AVAILABLE: ...".
            throw new InvalidDataException(ex.Code + ": " + ex.Message);
        }

        lock (_lock)
        {
            // Disposing the replaced session wipes its unwrapped keys, so only the newest session
            // can still decrypt.
            _cached?.session.Dispose();
            _cached = (key, s);
        }

        return s;
    }

    public async Task<DataRestorePlan> PlanAsync(DataRestoreRequest request, CancellationToken ct)
    {
        var session = await SessionAsync(request, ct);
        var plan = new DataRestorePlan { VersionId = session.Catalog.Id };
        foreach (var b in await _restore.ListBlobsAsync(session, ct))
            plan.Blobs.Add(new DataRestoreBlob(b.Hash, b.Size));
        foreach (var (id, kind, summary) in DataBackupServerRestore.Units(session.Catalog))
            plan.Units.Add(new DataRestoreUnit(id, kind, summary));
        plan.SigningKeyId = session.SigningKeyId;
        // A null SignatureValid means the catalog carries no signature, which is a different case
        // from a signature that failed the check.
        if (session.SignatureValid == null)
            plan.Warnings.Add("Version " + session.Catalog.Id + " has no catalog signature (accepted because allowUnsigned was given).");
        plan.Warnings.Add("The data restore replaces the database rows of this server with the snapshot of the backup; restart the server afterwards.");

        // Force only adds a warning and skips the refusal check. Without Force, ReplaceAllowed
        // also skips it; otherwise any refusal reported for the current database becomes a
        // blocking issue of the plan.
        if (request.Force)
        {
            plan.Warnings.Add("force: a safety snapshot of the current database is written to data-backup/pre-restore in the data directory before it is replaced.");
        }
        else if (!request.ReplaceAllowed && await _restore.DatabaseReplaceRefusalAsync(ct) is { } refusal)
        {
            plan.Issues.Add(refusal);
        }

        return plan;
    }

    public async Task<Stream> OpenBlobAsync(DataRestoreRequest request, DataRestoreBlob blob, CancellationToken ct)
        => await _restore.OpenBlobAsync(await SessionAsync(request, ct), blob.Sha256, ct);

    public async Task<string> RestoreUnitAsync(DataRestoreRequest request, DataRestoreUnit unit, CancellationToken ct)
        => await _restore.RestoreUnitAsync(await SessionAsync(request, ct), unit.Id, ct, request.ReplaceAllowed, request.Force);

    public void Dispose()
    {
        lock (_lock)
        {
            _cached?.session.Dispose();
            _cached = null;
        }
    }
}
