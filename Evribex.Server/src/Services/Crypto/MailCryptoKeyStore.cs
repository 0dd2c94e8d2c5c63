using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Evribex.Storage;

namespace Evribex.Server.Services.Crypto;

/// <summary>
/// Persisted cryptographic state of a user, stored per user as a JSON document
/// <c>mail-crypto/users/{id}.json</c> below the data directory. Private key material is sealed
/// under a per user data key that is wrapped by the server keyring (<c>m1.</c> prefix).
/// On a cluster the document is also kept as shared value
/// <c>mailcrypto_user_v1:{id}</c> and changes are announced as <c>mailcrypto-user:{id}</c>.
/// A per user write lock serializes the document versions.
/// Load: cache first, then shared copy when active, then own file.
/// </summary>
public sealed class MailCryptoKeyStore
{
    internal const string InvalidationPrefix = "mailcrypto-user:";
    private const string ClusterPrefix = "mailcrypto_user_v1:";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly string _dir;
    private readonly ServerSecretKeyring _keyring;
    private readonly IClusterCoordinator _cluster;
    private readonly Microsoft.Extensions.Logging.ILogger<MailCryptoKeyStore> _logger;
    private readonly ConcurrentDictionary<Guid, MailCryptoUserState> _cache = new();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();
    // Odd while an update of the user runs; bumped when an update starts and when it ends.
    private readonly ConcurrentDictionary<Guid, long> _versions = new();
    private readonly AsyncLocal<bool> _loadForUpdate = new();

    public MailCryptoKeyStore(IOptions<StorageOptions> storage, ServerSecretKeyring keyring,
        IClusterCoordinator cluster, Microsoft.Extensions.Logging.ILogger<MailCryptoKeyStore> logger)
    {
        _dir = Path.Combine(storage.Value.DataDirectory, "mail-crypto", "users");
        _keyring = keyring;
        _cluster = cluster;
        _logger = logger;
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, the same form used in the shared key and
    /// invalidation scopes.
    /// </summary>
    private string PathOf(Guid id) => Path.Combine(_dir, id.ToString("N") + ".json");

    /// <summary>State of a user from cache, shared copy or file; missing copy = empty.</summary>
    public async Task<MailCryptoUserState> GetAsync(Guid principalId, CancellationToken ct)
    {
        if (_cache.TryGetValue(principalId, out var cached))
            return cached;

        var version = _versions.GetOrAdd(principalId, 0);
        MailCryptoUserState? state = null;
        try
        {
            if (_cluster.IsClusterActive)
            {
                var shared = await _cluster.GetSharedValueAsync(ClusterPrefix + principalId.ToString("N"), ct)
                    .ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(shared))
                    state = JsonSerializer.Deserialize<MailCryptoUserState>(shared, Json);
            }
            var path = PathOf(principalId);
            // The shared copy wins over the local file; the file is read only when the shared copy
            // is absent, blank or the cluster is inactive.
            if (state == null && File.Exists(path))
                state = JsonSerializer.Deserialize<MailCryptoUserState>(
                    await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), Json);
        }
        catch (Exception ex) when ((ex is JsonException or IOException) && !_loadForUpdate.Value)
        {
            _logger.LogWarning(ex, "Encryption key document of {PrincipalId} could not be read; starting empty.", principalId);
        }
        state ??= new MailCryptoUserState { PrincipalId = principalId };
        // The id always follows the lookup key, whatever the document contains.
        state.PrincipalId = principalId;
        // Only a load that no update overlapped is cached, and it never replaces a newer entry.
        if (version % 2 == 0 && _versions.GetOrAdd(principalId, 0) == version)
            _cache.TryAdd(principalId, state);
        return state;
    }

    /// <summary>Mutates the state of the user serialized across cluster nodes and synchronizes it.</summary>
    public async Task<MailCryptoUserState> UpdateAsync(Guid principalId,
        Func<MailCryptoUserState, Task> change, CancellationToken ct)
    {
        // Semaphores are created once per user and never removed; they serialize updates inside
        // this process.
        var gate = _locks.GetOrAdd(principalId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _versions.AddOrUpdate(principalId, 1, (_, v) => v + 1);
            // Dropping the cache forces the update to start from the shared copy or file rather
            // than a possibly stale cached object.
            _cache.TryRemove(principalId, out _);
            _loadForUpdate.Value = true;
            var current = await GetAsync(principalId, ct).ConfigureAwait(false);
            _loadForUpdate.Value = false;
            // Work on a detached current state: cancellation/errors leave the cache untouched.
            var copy = JsonSerializer.Deserialize<MailCryptoUserState>(JsonSerializer.Serialize(current, Json), Json)!;
            await change(copy).ConfigureAwait(false);
            copy.UpdatedUtc = DateTimeOffset.UtcNow;
            var json = JsonSerializer.Serialize(copy, Json);
            Directory.CreateDirectory(_dir);
            var path = PathOf(principalId);
            // Writing to a temp file and moving it over the target means readers see the old or
            // new document, never a partial one.
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
            if (_cluster.IsClusterActive)
            {
                // The shared value is written before the broadcast, so peers that reload after
                // dropping their cache read the new version.
                await _cluster.SetSharedValueAsync(ClusterPrefix + principalId.ToString("N"), json, ct)
                    .ConfigureAwait(false);
                await _cluster.BroadcastInvalidationAsync(InvalidationPrefix + principalId.ToString("N"), ct)
                    .ConfigureAwait(false);
            }
            // The cache takes the new state only after every write succeeded; on failure the next
            // read loads the state again.
            _cache[principalId] = copy;
            return copy;
        }
        finally
        {
            _versions.AddOrUpdate(principalId, 1, (_, v) => v + 1);
            gate.Release();
        }
    }

    public void Invalidate(Guid principalId) => _cache.TryRemove(principalId, out _);

    /// <summary>Drops cached state when a cluster peer announces a changed key document.</summary>
    public async Task ListenForClusterChangesAsync(IMailEventBus bus, CancellationToken ct)
    {
        if (!_cluster.IsClusterActive)
            return;
        // Besides per-user scopes, the scope "all" (any case) clears the whole cache.
        await foreach (var ev in bus.SubscribeAsync(e =>
            e is ClusterInvalidationEvent i && (i.Scope.StartsWith(InvalidationPrefix, StringComparison.Ordinal)
                || i.Scope.Equals("all", StringComparison.OrdinalIgnoreCase)), ct).ConfigureAwait(false))
        {
            var scope = ((ClusterInvalidationEvent)ev).Scope;
            if (scope.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _cache.Clear();
                continue;
            }
            var idText = scope[InvalidationPrefix.Length..];
            // Scopes whose suffix is not an "N"-format Guid are ignored.
            if (Guid.TryParseExact(idText, "N", out var id))
                _cache.TryRemove(id, out _);
        }
    }

    // === Private key material: per user data key sealed under the server keyring, AEAD sealed. ============

    private static string Purpose(Guid principalId) => "mailcrypto-datakey:" + principalId.ToString("N");

    /// <summary>Creates the data key of a user when missing.</summary>
    public async Task EnsureDataKeyAsync(MailCryptoUserState state, CancellationToken ct)
    {
        // An existing data key is kept, since a new one would leave previously sealed blobs
        // unopenable.
        if (!string.IsNullOrEmpty(state.WrappedDataKey))
            return;
        // 32 random bytes form an AES-256 key; the keyring takes text, hence Base64.
        var dek = RandomNumberGenerator.GetBytes(32);
        try
        {
            state.WrappedDataKey = await _keyring.ProtectAsync(Purpose(state.PrincipalId),
                Convert.ToBase64String(dek), ct).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    private async Task<byte[]> DataKeyAsync(MailCryptoUserState state, CancellationToken ct)
    {
        var text = await _keyring.UnprotectAsync(Purpose(state.PrincipalId), state.WrappedDataKey, ct)
            .ConfigureAwait(false);
        // An empty unprotect result counts as failure.
        if (string.IsNullOrEmpty(text))
            throw new CryptographicException("The encryption data key of this mailbox cannot be opened.");
        return Convert.FromBase64String(text);
    }

    /// <summary>
    /// Binding user, kind and key id means a blob opened under any other combination fails the tag
    /// check.
    /// </summary>
    private static byte[] Aad(Guid principalId, string kind, string keyId)
        => Encoding.UTF8.GetBytes($"evribex-mailcrypto|{principalId:N}|{kind}|{keyId}");

    /// <summary>Seals private key material with AES-GCM under the user's data key; output <c>m1.</c> Base64Url.</summary>
    public async Task<string> SealAsync(MailCryptoUserState state, string kind, string keyId, byte[] secret,
        CancellationToken ct)
    {
        var dek = await DataKeyAsync(state, ct).ConfigureAwait(false);
        try
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[secret.Length];
            var tag = new byte[16];
            using var gcm = new AesGcm(dek, 16);
            gcm.Encrypt(nonce, secret, cipher, tag, Aad(state.PrincipalId, kind, keyId));
            // Layout is nonce(12) | ciphertext | tag(16); a 32-byte secret gives 60 bytes, 80
            // Base64Url characters after "m1.".
            var blob = new byte[nonce.Length + cipher.Length + tag.Length];
            nonce.AsSpan().CopyTo(blob);
            cipher.AsSpan().CopyTo(blob.AsSpan(nonce.Length));
            tag.AsSpan().CopyTo(blob.AsSpan(nonce.Length + cipher.Length));
            return "m1." + Base64Url.EncodeToString(blob);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }

    public async Task<byte[]> OpenAsync(MailCryptoUserState state, string kind, string keyId, string blob,
        CancellationToken ct)
    {
        if (!blob.StartsWith("m1.", StringComparison.Ordinal))
            throw new CryptographicException("Unknown private key format.");
        var data = Base64Url.DecodeFromChars(blob.AsSpan(3));
        // 28 bytes is nonce plus tag, i.e. an empty secret.
        if (data.Length < 12 + 16)
            throw new CryptographicException("Private key blob too short.");
        var dek = await DataKeyAsync(state, ct).ConfigureAwait(false);
        try
        {
            // Ciphertext length equals plaintext length in GCM: 60 bytes of data yield 32.
            var cipher = new byte[data.Length - 28];
            using var gcm = new AesGcm(dek, 16);
            // A wrong key, altered data or mismatched associated data makes Decrypt throw instead
            // of returning bytes.
            gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, cipher.Length), data.AsSpan(12 + cipher.Length, 16),
                cipher, Aad(state.PrincipalId, kind, keyId));
            return cipher;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(dek);
        }
    }
}
