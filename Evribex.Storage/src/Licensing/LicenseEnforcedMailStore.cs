/*
 * Wraps another IMailStore and passes almost every call straight through, adding three things: a
 * cap on active user accounts taken from a signed license token, hierarchy-change events for
 * mailboxes and DAV collections, and SMTP queue retention handed to the inner store when it
 * supports it. The cap runs from UpsertPrincipalAsync or IsPrincipalWithinLicenseCeilingAsync into
 * VerifyIndependentTokenAllowanceAsync. That method reads the token from cluster shared state, a
 * data-directory file or configuration, checks its Ed25519 signature with a key rebuilt from
 * constants, and consults revocation markers and a forward-only clock. Every failure on that path
 * falls back to the free allowance of 10. Ceiling results are cached for 15 seconds and cleared on
 * each principal write.
 */
namespace Evribex.Storage.Licensing;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Core.Licensing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Decorator over the inner store; only principal writes, mailbox and DAV collection writes, and
/// queue purging add behaviour, while the rest delegate one to one.
/// </summary>
public sealed class LicenseEnforcedMailStore : IMailStore, ISmtpQueueRetentionStore
{
    /// <summary>
    /// The wrapped store that does all persistence; this class never stores domain data itself.
    /// </summary>
    private readonly IMailStore _inner;
    /// <summary>
    /// Supplies cluster-wide shared values for the license token, revocation markers and the clock
    /// watermark; they are only read when IsClusterActive is true.
    /// </summary>
    private readonly IClusterCoordinator _cluster;
    /// <summary>
    /// Optional; when null, the License:Token configuration fallback yields nothing and the token
    /// lookup can only succeed through the cluster or the data-directory file.
    /// </summary>
    private readonly IConfiguration? _configuration;
    /// <summary>
    /// Optional; when null, no hierarchy events are published, and DeleteDavCollectionAsync also
    /// skips its owner lookup because the owner is only needed for the event.
    /// </summary>
    private readonly IMailEventBus? _eventBus;

    // Ed25519-Teile für den internen öffentlichen Storage-Layer-Schlüssel
    private const ulong StoreShard0Enc = 5633981073110618382UL;
    /// <summary>
    /// Each shard is XORed with the mask of the same index in TryReconstructStorageKey to produce
    /// one 8-byte little-endian slice of the 32-byte public key.
    /// </summary>
    private const ulong StoreShard1Enc = 4435981438094918078UL;
    private const ulong StoreShard2Enc = 6055061042682068810UL;
    private const ulong StoreShard3Enc = 4881492680831243387UL;
    /// <summary>
    /// Masks paired by index with the shards above; changing either side of a pair changes the
    /// rebuilt key and makes the hash check fail.
    /// </summary>
    private const ulong StoreMask0 = 8341821677233043533UL;
    private const ulong StoreMask1 = 2203864438879838970UL;
    private const ulong StoreMask2 = 5364043072787051107UL;
    private const ulong StoreMask3 = 7553186504856479577UL;
    /// <summary>
    /// The four little-endian 64-bit words of the SHA-256 of the rebuilt key;
    /// TryReconstructStorageKey compares all four and rejects the key on any mismatch.
    /// </summary>
    private const ulong ExpectedSha0 = 13400133576099335350UL;
    private const ulong ExpectedSha1 = 6442845495001870882UL;
    private const ulong ExpectedSha2 = 17904517997530490220UL;
    private const ulong ExpectedSha3 = 11243303510558224313UL;

    /// <summary>
    /// Cluster shared-value key for the token; it is checked before the data-directory file and
    /// configuration.
    /// </summary>
    private const string KvLicenseTokenKey = "license_token";
    /// <summary>
    /// Cluster shared-value key holding a Unix-seconds timestamp that can push the effective clock
    /// forward in GetEffectiveMonotonicNowAsync.
    /// </summary>
    private const string KvClockWatermarkKey = "license_clock_wm";
    /// <summary>
    /// Followed by the license id in 32-digit "N" format to form the cluster key that holds the
    /// highest revoked version.
    /// </summary>
    private const string KvRevokedPrefix = "license_revoked:";

    /// <summary>
    /// Read once in the constructor; DataDirectory locates the token, revocation and watermark
    /// files.
    /// </summary>
    private readonly StorageOptions _opts;
    /// <summary>
    /// Single-slot semaphore that serialises the count-then-write sequence in UpsertPrincipalAsync
    /// so two concurrent activations cannot both pass the quota check on the same count.
    /// </summary>
    private readonly SemaphoreSlim _provisionLock;
    /// <summary>
    /// Volatile so a snapshot swapped in by one thread, or nulled by a principal write, is seen by
    /// the others without extra locking; null means recompute on the next ceiling check.
    /// </summary>
    private volatile CeilingSnapshot? _ceilingCache;
    /// <summary>
    /// In-process map from DAV collection id to owning principal id, filled from reads and writes
    /// so deletes can name the owner after the rows are gone.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _davCollectionOwners = new();

    /// <summary>
    /// Cached ceiling result: PermittedIdsWhenExceeded is null when active users fit under the
    /// ceiling, otherwise it holds exactly the ids allowed to stay active.
    /// </summary>
    private sealed record CeilingSnapshot(
        int HistoricalCeiling,
        HashSet<Guid>? PermittedIdsWhenExceeded,
        long ExpiresUnixMs);

    /// <summary>
    /// The optional configuration and event bus may be null; the inner store, cluster and options
    /// are used without null checks.
    /// </summary>
    public LicenseEnforcedMailStore(IMailStore inner, IClusterCoordinator cluster, IOptions<StorageOptions> storageOptions, IConfiguration? configuration = null, IMailEventBus? eventBus = null)
    {
        _inner = inner;
        _cluster = cluster;
        _configuration = configuration;
        _eventBus = eventBus;
        _opts = storageOptions.Value;
        // Initial and maximum count of one makes the semaphore a non-reentrant async mutex.
        _provisionLock = new SemaphoreSlim(1, 1);
    }

    public StorageProviderType ProviderType => _inner.ProviderType;

    /// <summary>
    /// Not inlined so the method keeps its own body and name, which reflection-based checks
    /// elsewhere in the class rely on for the other guarded methods.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryReconstructStorageKey(out byte[] key32)
    {
        // Each 8-byte slice is shard XOR mask, written little-endian at offsets 0, 8, 16 and 24.
        key32 = new byte[32];
        BinaryPrimitives.WriteUInt64LittleEndian(key32.AsSpan(0, 8), StoreShard0Enc ^ StoreMask0);
        BinaryPrimitives.WriteUInt64LittleEndian(key32.AsSpan(8, 8), StoreShard1Enc ^ StoreMask1);
        BinaryPrimitives.WriteUInt64LittleEndian(key32.AsSpan(16, 8), StoreShard2Enc ^ StoreMask2);
        BinaryPrimitives.WriteUInt64LittleEndian(key32.AsSpan(24, 8), StoreShard3Enc ^ StoreMask3);

        // The digest goes on the stack because it is only needed for the four comparisons below.
        Span<byte> computed = stackalloc byte[32];
        SHA256.HashData(key32, computed);

        // The four words are read little-endian so they line up with how the expected constants
        // were laid out; any mismatch rejects the key.
        if (BinaryPrimitives.ReadUInt64LittleEndian(computed.Slice(0, 8)) != ExpectedSha0 ||
            BinaryPrimitives.ReadUInt64LittleEndian(computed.Slice(8, 8)) != ExpectedSha1 ||
            BinaryPrimitives.ReadUInt64LittleEndian(computed.Slice(16, 8)) != ExpectedSha2 ||
            BinaryPrimitives.ReadUInt64LittleEndian(computed.Slice(24, 8)) != ExpectedSha3)
        {
            // A rejected key is wiped before returning so callers never hold a wrong but
            // plausible-looking key; on success the caller owns the buffer and must zero it.
            CryptographicOperations.ZeroMemory(key32);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the IL bytes of the three methods that enforce the cap; a false result makes
    /// VerifyIndependentTokenAllowanceAsync return the free allowance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool VerifyStorageLayerIntegrity()
    {
        try
        {
            // The three names are resolved with nameof, so renaming one of them keeps this list in
            // step at compile time.
            foreach (var methodName in new[] { nameof(UpsertPrincipalAsync), nameof(VerifyIndependentTokenAllowanceAsync), nameof(IsPrincipalWithinLicenseCeilingAsync) })
            {
                var method = typeof(LicenseEnforcedMailStore).GetMethod(methodName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // A method that cannot be found by name counts as a failed check rather than being
                // skipped.
                if (method == null) return false;

                var body = method.GetMethodBody();
                // GetMethodBody returns null for methods without IL, such as abstract or extern
                // ones; such a body is not judged here.
                if (body != null)
                {
                    byte[] il = body.GetILAsByteArray();
                    if (il != null)
                    {
                        // Any body shorter than 16 bytes is rejected, which also rules out the
                        // short patterns tested next.
                        if (il.Length < 16) return false;
                        // Rejects a body that begins with the opcode pair ldc.i4.1, ret, meaning
                        // it would just return true or 1.
                        if (il[0] == 0x17 && il[1] == 0x2A) return false;
                        // Same test with a leading nop, followed by either ret or br.s as the
                        // third byte.
                        if (il[0] == 0x00 && il[1] == 0x17)
                        {
                            if (il[2] == 0x2A || il[2] == 0x2B) return false;
                        }
                    }
                }

                // For async methods the stub only builds a state machine; the real logic lives in
                // the generated MoveNext, so its size is checked too.
                var asyncAttr = method.GetCustomAttribute<AsyncStateMachineAttribute>();
                if (asyncAttr?.StateMachineType != null)
                {
                    var moveNext = asyncAttr.StateMachineType.GetMethod("MoveNext", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (moveNext != null)
                    {
                        byte[]? smIl = moveNext.GetMethodBody()?.GetILAsByteArray();
                        // A MoveNext under 80 bytes of IL is treated as too small to hold the
                        // original logic.
                        if (smIl != null && smIl.Length < 80) return false;
                    }
                }
            }
            return true;
        }
        catch
        {
            // Any reflection failure counts as a failed check, which limits the allowance to 10.
            return false;
        }
    }

    /// <summary>
    /// Returns (allowance, historical): allowance is the licensed count while the license is within
    /// 14 days past expiry and 10 afterwards; historical stays at the licensed count regardless of
    /// expiry. Both are never below 10, and every failure returns (10, 10).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task<(int, int)> VerifyIndependentTokenAllowanceAsync(CancellationToken ct)
    {
        // A failed integrity check ends the method before any token is read.
        if (!VerifyStorageLayerIntegrity()) return (10, 10);

        string? serial = null;
        // Source order is cluster shared value, then the license-token.txt file in the data
        // directory, then configuration; the first non-blank one wins.
        if (_cluster.IsClusterActive)
        {
            var shared = await _cluster.GetSharedValueAsync(KvLicenseTokenKey, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(shared))
            {
                serial = shared;
            }
        }

        if (string.IsNullOrWhiteSpace(serial))
        {
            string factoryPath = Path.Combine(_opts.DataDirectory, "license-token.txt");
            if (File.Exists(factoryPath))
            {
                // The file contents are trimmed, so a trailing newline does not break the prefix
                // and dot parsing below.
                serial = (await File.ReadAllTextAsync(factoryPath, ct).ConfigureAwait(false)).Trim();
            }
        }
        if (string.IsNullOrWhiteSpace(serial))
        {
            serial = _configuration?["License:Token"]?.Trim();
        }

        // The token must begin with the ordinal prefix "sml1."; anything else is treated as having
        // no license.
        if (string.IsNullOrWhiteSpace(serial) || !serial.StartsWith("sml1.", StringComparison.Ordinal))
        {
            return (10, 10);
        }

        // prefixEnd is 4, the index of the prefix dot, so the payload starts at index 5 and the
        // separating dot is searched for from there.
        int prefixEnd = "sml1.".Length - 1;
        int dotIndex = serial.IndexOf('.', prefixEnd + 1);
        // Rejects an empty payload (dot at index 5), a missing dot (-1) and an empty signature
        // (dot as the last character). For "sml1.abc.xyz", dotIndex is 8, the payload is "abc" and
        // the signature is "xyz".
        if (dotIndex <= prefixEnd + 1 || dotIndex >= serial.Length - 1) return (10, 10);

        string jsonB64 = serial.Substring(prefixEnd + 1, dotIndex - prefixEnd - 1);
        string sigB64 = serial.Substring(dotIndex + 1);

        // If the rebuilt key fails its hash check, no signature can be verified and the free
        // allowance applies.
        if (!TryReconstructStorageKey(out byte[] pubKeyBytes)) return (10, 10);

        try
        {
            byte[] sigBytes = EvribexLicense.Base64UrlDecode(sigB64);
            // Ed25519 signatures are always 64 bytes; any other length is rejected before
            // verification.
            if (sigBytes.Length != 64) return (10, 10);

            // The signature covers the ASCII text of the base64url payload as it appears in the
            // token, not the decoded JSON bytes.
            var jsonBytes = Encoding.ASCII.GetBytes(jsonB64);
            var publicKey = new Ed25519PublicKeyParameters(pubKeyBytes, 0);

            // Verify corrupted/mangled first
            byte[] mangledSig = (byte[])sigBytes.Clone();
            Span<byte> spoil = stackalloc byte[2];
            RandomNumberGenerator.Fill(spoil);
            // Index is spoil[0] & 0x3F, so 0 to 63, always inside the 64-byte signature; the XOR
            // value has its low bit forced to 1, so it is never zero and the chosen byte always
            // changes.
            mangledSig[spoil[0] & 0x3F] ^= (byte)((spoil[1] & 0xFE) | 1);

            var verifierMangled = new Ed25519Signer();
            verifierMangled.Init(false, publicKey);
            verifierMangled.BlockUpdate(jsonBytes, 0, jsonBytes.Length);
            if (verifierMangled.VerifySignature(mangledSig)) return (10, 10);

            // A fresh signer is used for the real check because the first one has already consumed
            // its input.
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(jsonBytes, 0, jsonBytes.Length);
            if (!verifier.VerifySignature(sigBytes)) return (10, 10);

            var payload = JsonSerializer.Deserialize<SignedLicensePayload>(
                EvribexLicense.Base64UrlDecode(jsonB64));
            // A payload that fails to deserialize or licenses zero or fewer mailboxes counts as no
            // license.
            if (payload is null || payload.LicensedMailboxes <= 0) return (10, 10);

            // Revocation is checked only after the signature passes, using the signed license id
            // and version.
            if (await IsRevokedAsync(payload.LicenseId, payload.Version, ct).ConfigureAwait(false))
            {
                return (10, 10);
            }

            // Values below 10 are raised to 10: a payload licensing 5 mailboxes yields (10, 10).
            int eff = Math.Max(10, payload.LicensedMailboxes);
            var now = await GetEffectiveMonotonicNowAsync(payload.IssuedAtUtc, ct).ConfigureAwait(false);
            // Grace period of 14 days after expiry: with LicensedMailboxes 25, the result is (25,
            // 25) up to 14 days past ExpiresAtUtc and (10, 25) once the effective clock passes
            // that.
            return (now <= payload.ExpiresAtUtc.AddDays(14) ? Math.Max(10, payload.LicensedMailboxes) : 10, eff);
        }
        catch
        {
            // Covers malformed base64, bad JSON and I/O errors alike by falling back to the free
            // allowance.
            return (10, 10);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the key buffer is
            // always wiped after use.
            CryptographicOperations.ZeroMemory(pubKeyBytes);
        }
    }

    /// <summary>
    /// A license counts as revoked when any marker records a version greater than or equal to the
    /// token's version, so a marker of 3 revokes versions 1 to 3 but not 4.
    /// </summary>
    private async Task<bool> IsRevokedAsync(Guid licenseId, int version, CancellationToken ct)
    {
        string key = $"{KvRevokedPrefix}{licenseId:N}";
        if (_cluster.IsClusterActive)
        {
            var shared = await _cluster.GetSharedValueAsync(key, ct).ConfigureAwait(false);
            // A blank or non-numeric shared value is ignored and the file marker is still
            // consulted.
            if (!string.IsNullOrWhiteSpace(shared) && int.TryParse(shared, out int vs) && vs >= version)
            {
                return true;
            }
        }

        // The file is checked even when the cluster has no marker, so a marker stored on either
        // side is enough.
        string factoryRev = Path.Combine(_opts.DataDirectory, $"revoked-{licenseId:N}.seal");
        if (File.Exists(factoryRev))
        {
            // Only the first pipe-separated field is used as the version; an empty file gives one
            // empty field, which fails to parse and does not revoke.
            var parts = (await File.ReadAllTextAsync(factoryRev, ct).ConfigureAwait(false)).Trim().Split('|');
            if (int.TryParse(parts[0], out int v) && v >= version)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the local UTC time unless a trusted reference lies more than two hours ahead of it,
    /// in which case that later reference is used; time can only be moved forward here.
    /// </summary>
    private async Task<DateTimeOffset> GetEffectiveMonotonicNowAsync(DateTimeOffset issuedAtUtc, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // If the license was issued more than two hours after the local clock, the issue time is
        // used, so a clock set back cannot make an expired license look current.
        if (issuedAtUtc > now.AddHours(2))
        {
            now = issuedAtUtc;
        }

        if (_cluster.IsClusterActive)
        {
            var valStr = await _cluster.GetSharedValueAsync(KvClockWatermarkKey, ct).ConfigureAwait(false);
            // The watermark is Unix seconds; a blank or non-numeric value is ignored.
            if (!string.IsNullOrWhiteSpace(valStr) && long.TryParse(valStr, out long sv))
            {
                var svDt = DateTimeOffset.FromUnixTimeSeconds(sv);
                // Compared against the possibly already advanced now: a watermark three hours
                // ahead is adopted, one hour ahead is ignored.
                if (svDt > now.AddHours(2))
                {
                    now = svDt;
                }
            }
        }

        string factoryWm = Path.Combine(_opts.DataDirectory, "clock-watermark.seal");
        if (File.Exists(factoryWm))
        {
            // Same rule for the data-directory watermark file; only its first pipe-separated field
            // is read as Unix seconds.
            var parts = (await File.ReadAllTextAsync(factoryWm, ct).ConfigureAwait(false)).Trim().Split('|');
            if (long.TryParse(parts[0], out long fs))
            {
                var fsDt = DateTimeOffset.FromUnixTimeSeconds(fs);
                if (fsDt > now.AddHours(2))
                {
                    now = fsDt;
                }
            }
        }
        return now;
    }

    /// <summary>
    /// Forces the next ceiling check to rebuild the snapshot instead of waiting out the 15-second
    /// lifetime.
    /// </summary>
    public void InvalidateCeilingCache()
    {
        _ceilingCache = null;
    }

    /// <summary>
    /// Answers whether one principal may act under the cap: non-users and server admins always
    /// pass, other users pass when active users fit the historical ceiling or when they are among
    /// the ids kept by the snapshot.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> IsPrincipalWithinLicenseCeilingAsync(Principal principal, CancellationToken cancellationToken = default)
    {
        if (principal.Type != PrincipalType.User || principal.Role == AdminRole.ServerAdmin)
        {
            return true;
        }

        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var snapshot = _ceilingCache;
        // The snapshot is rebuilt when absent or when its expiry time has passed.
        if (snapshot == null || snapshot.ExpiresUnixMs <= nowMs)
        {
            var allowanceResult = await VerifyIndependentTokenAllowanceAsync(cancellationToken).ConfigureAwait(false);
            // Uses the historical value, which ignores expiry, so accounts that were within the
            // licensed count stay usable after the license runs out.
            int historicalCeiling = allowanceResult.Item2;

            // Counts only active, non-deleted users, the same filter UpsertPrincipalAsync uses for
            // its quota count.
            var principals = (await _inner.ListPrincipalsAsync(null, null, false, cancellationToken).ConfigureAwait(false))
                .Where(p => p.Type == PrincipalType.User && p.IsActive && p.DeletedAtUtc == null)
                .ToList();

            HashSet<Guid>? permitted = null;
            // With exactly as many active users as the ceiling, permitted stays null and everyone
            // passes.
            if (principals.Count > historicalCeiling)
            {
                // Keeps server admins first, then the oldest accounts, with the id as a final
                // tiebreak so the choice is stable. With a ceiling of 10 and 12 active users, the
                // 10 earliest-created (admins first) are kept and the two newest are refused.
                permitted = principals
                    .OrderBy(p => p.Role == AdminRole.ServerAdmin ? 0 : 1)
                    .ThenBy(p => p.CreatedAtUtc)
                    .ThenBy(p => p.Id)
                    .Take(historicalCeiling)
                    .Select(p => p.Id)
                    .ToHashSet();
            }

            // The snapshot lives for 15 000 ms, so user changes made without going through this
            // class can take up to 15 seconds to show.
            snapshot = new CeilingSnapshot(historicalCeiling, permitted, nowMs + 15_000);
            _ceilingCache = snapshot;
        }

        // The check is a set lookup against the cached snapshot; no storage is touched on a cache
        // hit.
        return snapshot.PermittedIdsWhenExceeded is null || snapshot.PermittedIdsWhenExceeded.Contains(principal.Id);
    }

    /// <summary>
    /// Writes a principal, refusing to activate a new user account once the active count has
    /// reached the allowance; writes that do not produce an active user skip the lock and the
    /// check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task UpsertPrincipalAsync(Principal principal, CancellationToken cancellationToken = default)
    {
        if (principal.Type != PrincipalType.User || !principal.IsActive || principal.DeletedAtUtc != null)
        {
            await _inner.UpsertPrincipalAsync(principal, cancellationToken).ConfigureAwait(false);
            // Deactivations and deletions change the active set, so the ceiling cache is cleared
            // after those writes too.
            _ceilingCache = null;
            return;
        }

        // Held across the count and the write so that two concurrent activations cannot both see
        // the same count and both pass.
        await _provisionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await _inner.GetPrincipalByIdAsync(principal.Id, cancellationToken).ConfigureAwait(false);
            // Re-saving a user who is already active never counts against the quota, even when the
            // total is above the allowance.
            bool already = existing != null && existing.Type == PrincipalType.User && existing.IsActive && existing.DeletedAtUtc == null;

            if (!already)
            {
                var all = await _inner.ListPrincipalsAsync(null, null, false, cancellationToken).ConfigureAwait(false);
                int activeCount = all.Count(p => p.Type == PrincipalType.User && p.IsActive && p.DeletedAtUtc == null);
                // Below 10 active users no license is looked up at all, which keeps the free tier
                // working without any token.
                if (activeCount >= 10)
                {
                    var (allowance, _) = await VerifyIndependentTokenAllowanceAsync(cancellationToken).ConfigureAwait(false);
                    // Uses the expiry-aware allowance: with 10 active users and no valid license
                    // the 11th activation is refused; with a current license for 25, activations
                    // pass until 25 are active.
                    if (activeCount >= allowance)
                    {
                        throw new LicenseQuotaExceededException(
                            $"Konten-Kontingent erreicht ({activeCount} / {allowance} aktive Benutzerkonten). " +
                            $"Kostenlos sind 10 Konten; darüber wird eine Lizenz für die Gesamtzahl benötigt " +
                            $"(Admin-Cockpit unter 'Lizenz & Kontingent', evribex.example).");
                    }
                }
            }

            // The write happens inside the lock and the cache is cleared afterwards, so the next
            // ceiling check sees the new principal.
            await _inner.UpsertPrincipalAsync(principal, cancellationToken).ConfigureAwait(false);
            _ceilingCache = null;
        }
        finally
        {
            // Released in finally so a quota exception or a failed inner write never leaves the
            // semaphore held.
            _provisionLock.Release();
        }
    }


    // Schema / Tenants / Domains
    public Task InitializeSchemaAsync(CancellationToken cancellationToken = default) => _inner.InitializeSchemaAsync(cancellationToken);
    public Task UpsertTenantAsync(Tenant tenant, CancellationToken cancellationToken = default) => _inner.UpsertTenantAsync(tenant, cancellationToken);
    public Task<Tenant?> GetTenantByIdAsync(Guid id, CancellationToken cancellationToken = default) => _inner.GetTenantByIdAsync(id, cancellationToken);
    public Task<Tenant?> GetTenantBySlugAsync(string slug, CancellationToken cancellationToken = default) => _inner.GetTenantBySlugAsync(slug, cancellationToken);
    public Task<IReadOnlyList<Tenant>> ListTenantsAsync(CancellationToken cancellationToken = default) => _inner.ListTenantsAsync(cancellationToken);

    public Task UpsertDomainAsync(MailDomain domain, CancellationToken cancellationToken = default) => _inner.UpsertDomainAsync(domain, cancellationToken);
    public Task<MailDomain?> GetDomainByIdAsync(Guid id, CancellationToken cancellationToken = default) => _inner.GetDomainByIdAsync(id, cancellationToken);
    public Task<MailDomain?> GetDomainByNameAsync(string name, CancellationToken cancellationToken = default) => _inner.GetDomainByNameAsync(name, cancellationToken);
    public Task<IReadOnlyList<MailDomain>> ListDomainsAsync(Guid? tenantId = null, CancellationToken cancellationToken = default) => _inner.ListDomainsAsync(tenantId, cancellationToken);
    public Task DeleteDomainAsync(Guid id, CancellationToken cancellationToken = default) => _inner.DeleteDomainAsync(id, cancellationToken);

    // Principals / Addresses / Lists
    public Task<Principal?> GetPrincipalByIdAsync(Guid id, CancellationToken cancellationToken = default) => _inner.GetPrincipalByIdAsync(id, cancellationToken);
    public Task<Principal?> GetPrincipalByAddressAsync(string emailAddress, CancellationToken cancellationToken = default) => _inner.GetPrincipalByAddressAsync(emailAddress, cancellationToken);
    public Task<Principal?> GetAddressOwnerAsync(string emailAddress, CancellationToken cancellationToken = default) => _inner.GetAddressOwnerAsync(emailAddress, cancellationToken);
    public Task<IReadOnlyList<Principal>> ListPrincipalsAsync(Guid? tenantId = null, Guid? domainId = null, bool includeDeleted = false, CancellationToken cancellationToken = default) => _inner.ListPrincipalsAsync(tenantId, domainId, includeDeleted, cancellationToken);

    public Task UpsertAddressAsync(PrincipalAddress address, CancellationToken cancellationToken = default) => _inner.UpsertAddressAsync(address, cancellationToken);
    public Task<IReadOnlyList<PrincipalAddress>> ListAddressesAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListAddressesAsync(principalId, cancellationToken);
    public Task DeleteAddressAsync(string address, CancellationToken cancellationToken = default) => _inner.DeleteAddressAsync(address, cancellationToken);

    public Task SetListMembersAsync(Guid listPrincipalId, IReadOnlyList<string> memberAddresses, CancellationToken cancellationToken = default) => _inner.SetListMembersAsync(listPrincipalId, memberAddresses, cancellationToken);
    public Task<IReadOnlyList<string>> ListMembersAsync(Guid listPrincipalId, CancellationToken cancellationToken = default) => _inner.ListMembersAsync(listPrincipalId, cancellationToken);

    // App passwords / WebAuthn / Sieve
    public Task InsertAppPasswordAsync(AppPassword appPassword, CancellationToken cancellationToken = default) => _inner.InsertAppPasswordAsync(appPassword, cancellationToken);
    public Task<IReadOnlyList<AppPassword>> ListAppPasswordsAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListAppPasswordsAsync(principalId, cancellationToken);
    public Task DeleteAppPasswordAsync(Guid id, CancellationToken cancellationToken = default) => _inner.DeleteAppPasswordAsync(id, cancellationToken);

    public Task UpsertPasskeyAsync(PasskeyCredential credential, CancellationToken cancellationToken = default) => _inner.UpsertPasskeyAsync(credential, cancellationToken);
    public Task<PasskeyCredential?> GetPasskeyByCredentialIdAsync(string credentialIdBase64Url, CancellationToken cancellationToken = default) => _inner.GetPasskeyByCredentialIdAsync(credentialIdBase64Url, cancellationToken);
    public Task<IReadOnlyList<PasskeyCredential>> ListPasskeysAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListPasskeysAsync(principalId, cancellationToken);
    public Task DeletePasskeyAsync(Guid id, Guid principalId, CancellationToken cancellationToken = default) => _inner.DeletePasskeyAsync(id, principalId, cancellationToken);

    public Task UpsertSieveScriptAsync(UserSieveScript script, CancellationToken cancellationToken = default) => _inner.UpsertSieveScriptAsync(script, cancellationToken);
    public Task<UserSieveScript?> GetActiveSieveScriptAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.GetActiveSieveScriptAsync(principalId, cancellationToken);
    public Task<IReadOnlyList<UserSieveScript>> ListSieveScriptsAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListSieveScriptsAsync(principalId, cancellationToken);
    public Task DeleteSieveScriptAsync(Guid id, Guid principalId, CancellationToken cancellationToken = default) => _inner.DeleteSieveScriptAsync(id, principalId, cancellationToken);

    // Mailboxes & messages
    public async Task UpsertMailboxAsync(Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        await _inner.UpsertMailboxAsync(mailbox, cancellationToken).ConfigureAwait(false);
        // Published only after the inner write completes; a failing write throws before the event,
        // so listeners never hear of a change that did not persist.
        _eventBus?.Publish(new MailboxHierarchyChangedEvent(mailbox.PrincipalId));
    }
    public Task<Mailbox?> GetMailboxByIdAsync(Guid id, CancellationToken cancellationToken = default) => _inner.GetMailboxByIdAsync(id, cancellationToken);
    public Task<Mailbox?> GetMailboxByNameAsync(Guid principalId, string name, CancellationToken cancellationToken = default) => _inner.GetMailboxByNameAsync(principalId, name, cancellationToken);
    public Task<IReadOnlyList<Mailbox>> ListMailboxesAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListMailboxesAsync(principalId, cancellationToken);
    public Task EnsureDefaultMailboxesAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.EnsureDefaultMailboxesAsync(principalId, cancellationToken);

    public Task<BlobDescriptor> UpsertBlobRefAsync(BlobDescriptor blob, CancellationToken cancellationToken = default) => _inner.UpsertBlobRefAsync(blob, cancellationToken);
    public Task<BlobDescriptor?> GetBlobDescriptorAsync(string sha256Hex, CancellationToken cancellationToken = default) => _inner.GetBlobDescriptorAsync(sha256Hex, cancellationToken);
    public Task<int> DecrementBlobRefAsync(string sha256Hex, CancellationToken cancellationToken = default) => _inner.DecrementBlobRefAsync(sha256Hex, cancellationToken);
    public Task<string?> GetCachedAttachmentTextAsync(string attachmentSha256Hex, CancellationToken cancellationToken = default) => _inner.GetCachedAttachmentTextAsync(attachmentSha256Hex, cancellationToken);
    public Task SetCachedAttachmentTextAsync(string attachmentSha256Hex, string extractedText, CancellationToken cancellationToken = default) => _inner.SetCachedAttachmentTextAsync(attachmentSha256Hex, extractedText, cancellationToken);

    public Task<MailMessageMeta> AppendMessageAsync(MailMessageMeta message, CancellationToken cancellationToken = default) => _inner.AppendMessageAsync(message, cancellationToken);
    public Task<MailMessageMeta?> GetMessageByIdAsync(Guid id, CancellationToken cancellationToken = default) => _inner.GetMessageByIdAsync(id, cancellationToken);
    public Task<IReadOnlyList<MailMessageMeta>> ListMessagesInMailboxAsync(Guid mailboxId, bool includeSoftDeleted = false, CancellationToken cancellationToken = default) => _inner.ListMessagesInMailboxAsync(mailboxId, includeSoftDeleted, cancellationToken);
    public Task<IReadOnlyList<MessageUidFlags>> ListMessageUidFlagsAsync(Guid mailboxId, CancellationToken cancellationToken = default) => _inner.ListMessageUidFlagsAsync(mailboxId, cancellationToken);
    public Task<MessageListPage> ListMessagesPageAsync(Guid mailboxId, MessageListQuery query, CancellationToken cancellationToken = default) => _inner.ListMessagesPageAsync(mailboxId, query, cancellationToken);
    public Task<IReadOnlyList<MailMessageMeta>> ListMessagesByUidRangesAsync(Guid mailboxId, IReadOnlyList<(long From, long To)> uidRanges, CancellationToken cancellationToken = default) => _inner.ListMessagesByUidRangesAsync(mailboxId, uidRanges, cancellationToken);
    public Task<IReadOnlyList<MailMessageMeta>> ListSoftDeletedMessagesAsync(Guid principalId, CancellationToken cancellationToken = default) => _inner.ListSoftDeletedMessagesAsync(principalId, cancellationToken);

    public Task<MailMessageMeta> MoveMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken cancellationToken = default) => _inner.MoveMessageAsync(messageId, targetMailboxId, cancellationToken);
    public Task<MailMessageMeta> TransferMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken cancellationToken = default) => _inner.TransferMessageAsync(messageId, targetMailboxId, cancellationToken);
    public Task<MailMessageMeta> RestoreSoftDeletedMessageAsync(Guid messageId, Guid targetMailboxId, CancellationToken cancellationToken = default) => _inner.RestoreSoftDeletedMessageAsync(messageId, targetMailboxId, cancellationToken);
    public Task UpdateMessageFlagsAsync(Guid messageId, MessageFlags flags, string[] keywords, CancellationToken cancellationToken = default) => _inner.UpdateMessageFlagsAsync(messageId, flags, keywords, cancellationToken);
    public Task UpdateMessageOcrStatusAsync(Guid messageId, OcrIndexStatus status, CancellationToken cancellationToken = default) => _inner.UpdateMessageOcrStatusAsync(messageId, status, cancellationToken);
    public Task SoftDeleteOrExpungeAsync(Guid messageId, bool hardDelete, CancellationToken cancellationToken = default) => _inner.SoftDeleteOrExpungeAsync(messageId, hardDelete, cancellationToken);

    // Message read: delivery log, technical evidence, authentication state
    public Task InsertDeliveryLogAsync(MessageDeliveryLogEntry entry, CancellationToken cancellationToken = default) => _inner.InsertDeliveryLogAsync(entry, cancellationToken);
    public byte[] GetEncryptionSalt() => _inner.GetEncryptionSalt();
    public Task<bool> TrySetMailTechnicalEvidenceAsync(Guid principalId, Guid messageId, string protectedEvidenceJson, int calculatedTechnicalRisk, CancellationToken ct = default) => _inner.TrySetMailTechnicalEvidenceAsync(principalId, messageId, protectedEvidenceJson, calculatedTechnicalRisk, ct);
    public Task SetMessageAuthenticationStateAsync(Guid principalId, Guid messageId, bool signatureValid, bool isSigned, bool signerUnknown, CancellationToken ct = default) => _inner.SetMessageAuthenticationStateAsync(principalId, messageId, signatureValid, isSigned, signerUnknown, ct);

    // Queue
    public Task EnqueueSmtpAsync(SmtpQueueItem item, CancellationToken cancellationToken = default) => _inner.EnqueueSmtpAsync(item, cancellationToken);
    public Task<SmtpQueueItem?> DequeueNextSmtpAsync(TimeSpan lockDuration, CancellationToken cancellationToken = default) => _inner.DequeueNextSmtpAsync(lockDuration, cancellationToken);
    public Task CompleteOrDeferQueueItemAsync(Guid queueItemId, QueueItemStatus newStatus, DateTimeOffset? nextAttemptUtc, string? lastError, CancellationToken cancellationToken = default) => _inner.CompleteOrDeferQueueItemAsync(queueItemId, newStatus, nextAttemptUtc, lastError, cancellationToken);
    public Task<IReadOnlyList<SmtpQueueItem>> ListActiveQueueAsync(int limit = 200, CancellationToken cancellationToken = default) => _inner.ListActiveQueueAsync(limit, cancellationToken);
    public Task<SmtpQueueItem?> GetQueueItemAsync(Guid queueItemId, CancellationToken cancellationToken = default) => _inner.GetQueueItemAsync(queueItemId, cancellationToken);

    // Security / Stats / TLS
    public Task UpsertSecurityRuleAsync(SecurityRule rule, CancellationToken cancellationToken = default) => _inner.UpsertSecurityRuleAsync(rule, cancellationToken);
    public Task<IReadOnlyList<SecurityRule>> ListSecurityRulesAsync(CancellationToken cancellationToken = default) => _inner.ListSecurityRulesAsync(cancellationToken);
    public Task DeleteSecurityRuleAsync(Guid id, CancellationToken cancellationToken = default) => _inner.DeleteSecurityRuleAsync(id, cancellationToken);

    public Task UpsertOutboundDailyStatAsync(OutboundDailyStat stat, CancellationToken cancellationToken = default) => _inner.UpsertOutboundDailyStatAsync(stat, cancellationToken);
    public Task<IReadOnlyList<OutboundDailyStat>> GetOutboundStatsSinceAsync(DateOnly sinceDate, CancellationToken cancellationToken = default) => _inner.GetOutboundStatsSinceAsync(sinceDate, cancellationToken);

    public Task UpsertTlsCertificateAsync(TlsCertificateRecord certificate, CancellationToken cancellationToken = default) => _inner.UpsertTlsCertificateAsync(certificate, cancellationToken);
    public Task<IReadOnlyList<TlsCertificateRecord>> ListTlsCertificatesAsync(CancellationToken cancellationToken = default) => _inner.ListTlsCertificatesAsync(cancellationToken);
    public Task DeleteTlsCertificateAsync(string domainName, CancellationToken cancellationToken = default) => _inner.DeleteTlsCertificateAsync(domainName, cancellationToken);

    /// <summary>
    /// Records the owner of one DAV collection in the in-process map.
    /// </summary>
    private void RememberDavOwner(Guid collectionId, Guid principalId)
    {
        // Reset on overflow rather than retain every collection in process memory;
        // the fallback scan in DeleteDavCollectionAsync re-warms it.
        if (_davCollectionOwners.Count > 100_000)
        {
            // Once the map holds more than 100 000 entries it is emptied entirely rather than
            // trimmed, then refilled as collections are read again.
            _davCollectionOwners.Clear();
        }
        // Indexer assignment overwrites any previous owner for the same collection id.
        _davCollectionOwners[collectionId] = principalId;
    }

    public Task EnsureDefaultDavCollectionsAsync(Guid principalId, CancellationToken cancellationToken = default) =>
        _inner.EnsureDefaultDavCollectionsAsync(principalId, cancellationToken);
    /// <summary>
    /// Every collection returned is recorded so a later delete can report its owner without another
    /// lookup.
    /// </summary>
    public async Task<IReadOnlyList<DavCollection>> ListDavCollectionsAsync(
        Guid principalId,
        DavCollectionKind? kind = null,
        CancellationToken cancellationToken = default)
    {
        var collections = await _inner.ListDavCollectionsAsync(principalId, kind, cancellationToken).ConfigureAwait(false);
        foreach (var collection in collections)
        {
            RememberDavOwner(collection.Id, collection.PrincipalId);
        }
        return collections;
    }

    public async Task<DavCollection?> GetDavCollectionBySlugAsync(
        Guid principalId,
        DavCollectionKind kind,
        string slug,
        CancellationToken cancellationToken = default)
    {
        var collection = await _inner.GetDavCollectionBySlugAsync(
            principalId, kind, slug, cancellationToken).ConfigureAwait(false);
        if (collection is not null)
        {
            RememberDavOwner(collection.Id, collection.PrincipalId);
        }
        return collection;
    }

    /// <summary>
    /// Records the owner and publishes the event only after the inner write succeeds.
    /// </summary>
    public async Task UpsertDavCollectionAsync(DavCollection collection, CancellationToken cancellationToken = default)
    {
        await _inner.UpsertDavCollectionAsync(collection, cancellationToken).ConfigureAwait(false);
        RememberDavOwner(collection.Id, collection.PrincipalId);
        _eventBus?.Publish(new MailboxHierarchyChangedEvent(collection.PrincipalId));
    }

    /// <summary>
    /// Deletes a DAV collection and, if its owner can be determined, publishes a hierarchy change
    /// for that owner; the owner must be found before the delete because the collection and its
    /// items are gone afterwards.
    /// </summary>
    public async Task DeleteDavCollectionAsync(Guid collectionId, CancellationToken cancellationToken = default)
    {
        // TryRemove both reads the cached owner and drops the entry, since the collection is about
        // to disappear.
        Guid? ownerId = _davCollectionOwners.TryRemove(collectionId, out var cachedOwnerId) ? cachedOwnerId : null;

        // The lookup is skipped when there is no event bus, because the owner is only needed for
        // the event.
        if (!ownerId.HasValue && _eventBus is not null)
        {
            // Look up the owner BEFORE the destructive delete.
            // Cache miss: (a) collection created via a non-LicenseEnforcedMailStore path, or
            // (b) after a process restart. Fall back to the stored items' PrincipalId.
            var items = await _inner.ListDavItemsAsync(collectionId, includeDeleted: true, cancellationToken).ConfigureAwait(false);
            // Deleted items are included so a collection whose items are all tombstones still
            // yields an owner; an empty collection yields null and falls through to the scan.
            ownerId = items.FirstOrDefault()?.PrincipalId;

            if (!ownerId.HasValue)
            {
                // (b) Restart case: resolve via ListPrincipalsAsync. Warms the cache for any
                // remaining collections of this principal while we hold the list.
                var principals = await _inner.ListPrincipalsAsync(null, null, false, cancellationToken).ConfigureAwait(false);
                foreach (var principal in principals)
                {
                    var ownCollections = await _inner.ListDavCollectionsAsync(principal.Id, null, cancellationToken).ConfigureAwait(false);
                    foreach (var c in ownCollections)
                    {
                        RememberDavOwner(c.Id, c.PrincipalId);
                    }
                    if (ownCollections.Any(c => c.Id == collectionId))
                    {
                        ownerId = principal.Id;
                        // The target was just recorded by the loop above but is being deleted, so
                        // its entry is removed again.
                        _davCollectionOwners.TryRemove(collectionId, out _);
                        break;
                    }
                }
            }
        }

        // Runs even when no owner was found; in that case the delete still happens and no event is
        // published.
        await _inner.DeleteDavCollectionAsync(collectionId, cancellationToken).ConfigureAwait(false);

        if (ownerId.HasValue)
        {
            _eventBus?.Publish(new MailboxHierarchyChangedEvent(ownerId.Value));
        }
    }

    public Task<IReadOnlyList<DavResourceItem>> ListDavItemsAsync(Guid collectionId, bool includeDeleted = false, CancellationToken cancellationToken = default) =>
        _inner.ListDavItemsAsync(collectionId, includeDeleted, cancellationToken);
    public Task<IReadOnlyList<DavResourceItem>> ListDeletedDavItemsAsync(Guid collectionId, CancellationToken cancellationToken = default) =>
        _inner.ListDeletedDavItemsAsync(collectionId, cancellationToken);
    public Task<IReadOnlyList<DavResourceItem>> ListCalendarItemsInWindowAsync(
        DateTimeOffset endFromUtc,
        DateTimeOffset startToUtc,
        IReadOnlyCollection<Guid>? principalIds = null,
        int limit = 20000,
        CancellationToken cancellationToken = default) =>
        _inner.ListCalendarItemsInWindowAsync(
            endFromUtc, startToUtc, principalIds, limit, cancellationToken);
    public Task<DavResourceItem?> GetDavItemByHrefAsync(Guid collectionId, string hrefName, CancellationToken cancellationToken = default) =>
        _inner.GetDavItemByHrefAsync(collectionId, hrefName, cancellationToken);
    public Task<(bool Succeeded, DavResourceItem? Current)> PutDavItemAsync(
        DavResourceItem item,
        string? expectedEtag = null,
        bool requireAbsent = false,
        CancellationToken cancellationToken = default) =>
        _inner.PutDavItemAsync(item, expectedEtag, requireAbsent, cancellationToken);
    public Task<bool> DeleteDavItemAsync(
        Guid collectionId,
        string hrefName,
        string? expectedEtag = null,
        CancellationToken cancellationToken = default) =>
        _inner.DeleteDavItemAsync(collectionId, hrefName, expectedEtag, cancellationToken);
    public Task<int> PurgeDavTombstoneContentAsync(DateTimeOffset deletedBeforeUtc, CancellationToken cancellationToken = default) =>
        _inner.PurgeDavTombstoneContentAsync(deletedBeforeUtc, cancellationToken);
    public Task<int> CountDavItemsAsync(Guid collectionId, CancellationToken cancellationToken = default) =>
        _inner.CountDavItemsAsync(collectionId, cancellationToken);
    public Task<long> SumDavItemCharsAsync(Guid principalId, CancellationToken cancellationToken = default) =>
        _inner.SumDavItemCharsAsync(principalId, cancellationToken);

    /// <summary>
    /// Delegates retention only when the inner store implements ISmtpQueueRetentionStore; otherwise
    /// it reports 0 purged items without doing anything.
    /// </summary>
    public Task<int> PurgeCompletedSmtpQueueAsync(DateTimeOffset olderThanUtc, int maxBatchSize = 1000, CancellationToken ct = default)
    {
        var store = _inner as ISmtpQueueRetentionStore;
        return store is not null
            ? store.PurgeCompletedSmtpQueueAsync(olderThanUtc, maxBatchSize, ct)
            : Task.FromResult(0);
    }
}
