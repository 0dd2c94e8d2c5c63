namespace Evribex.Server.Services.DataBackup;

/// <summary>
/// An opened backup during a restore run: signature check already done, catalog data keys unwrapped. Dispose wipes
/// the plain keys. Sessions are cached by the pipeline runner per pipeline run.
/// </summary>
public sealed class DataBackupRestoreSession : IDisposable
{
    internal DataBackupRestoreSession(IBackupTargetStore store, DataBackupReader reader, DataBackupCatalog catalog, DataBackupKeyring keyring, bool? signatureValid)
    {
        Store = store;
        Reader = reader;
        Catalog = catalog;
        Keyring = keyring;
        SignatureValid = signatureValid;
    }

    public IBackupTargetStore Store { get; }
    public DataBackupReader Reader { get; }
    public DataBackupCatalog Catalog { get; }
    public DataBackupKeyring Keyring { get; }
    /// <summary>Result of the catalog signature check; null when the catalog carries no signature.</summary>
    public bool? SignatureValid { get; }
    /// <summary>
    /// A key id is reported only for a signature that verified; an unsigned catalog and a failed
    /// check both give null.
    /// </summary>
    public string? SigningKeyId => SignatureValid == true ? Catalog.Signature?.KeyId : null;

    /// <summary>
    /// Disposing wipes the plain keys, so any later blob or unit read on this session cannot
    /// decrypt.
    /// </summary>
    public void Dispose() => Keyring.Dispose();
}
