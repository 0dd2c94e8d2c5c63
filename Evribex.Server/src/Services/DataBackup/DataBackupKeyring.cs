/*
 * Holds the server backup private key and a cache of catalog data keys unwrapped with it:
 * LoadAsync fills the cache and Resolve reads it. LoadAsync reads each requested key file once
 * through the reader and unwraps it with the private key. Ids whose file is absent or whose unwrap
 * returns null are simply not cached, so Resolve returns null for them. Dispose zeroes the private
 * key array it was given and every cached key, then empties the cache.
 */
using System.Security.Cryptography;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Services.DataBackup;

/// <summary>Caches the plain catalog data keys unwrapped with the server backup key; plain keys never leave memory.</summary>
public sealed class DataBackupKeyring : IDisposable
{
    private readonly DataBackupReader _reader;
    private readonly byte[] _pkcs8;
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);
    internal DataBackupKeyring(DataBackupReader reader, byte[] pkcs8) { _reader = reader; _pkcs8 = pkcs8; }

    /// <summary>Unwraps (once) every given data key id.</summary>
    public async Task LoadAsync(IEnumerable<string> dataKeyIds, CancellationToken ct)
    {
        foreach (var id in dataKeyIds.Distinct(StringComparer.Ordinal))
        {
            // The lock guards only the lookup. It is released before the awaited file read,
            // because a lock statement cannot span an await.
            lock (_keys)
                if (_keys.ContainsKey(id))
                    continue;
            var f = await _reader.ReadDataKeyFileAsync(id, ct).ConfigureAwait(false);
            if (f != null)
            {
                var k = ConfigBackupCrypto.UnwrapWithPrivateKey(f.Wrap, _pkcs8);
                if (k != null)
                    lock (_keys)
                        _keys[id] = k;
            }
        }
    }

    /// <summary>
    /// Returns the cached array itself, not a copy, so after Dispose any array a caller still holds
    /// contains zeros.
    /// </summary>
    public byte[]? Resolve(string dataKeyId)
    {
        lock (_keys)
            return _keys.TryGetValue(dataKeyId, out var k) ? k : null;
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_pkcs8);
        lock (_keys)
        {
            foreach (var k in _keys.Values)
                CryptographicOperations.ZeroMemory(k);
            _keys.Clear();
        }
    }
}
