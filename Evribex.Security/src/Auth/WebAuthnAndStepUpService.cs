/*
 * Issues and checks browser sign-in sessions, runs WebAuthn passkey registration and sign-in,
 * checks TOTP codes, and hands out short-lived step-up tokens that gate password and
 * sign-in-factor changes. Sessions are HMAC-signed "sm1." tokens that any node with the cluster
 * signing key can validate. Revocation works in two ways: a per-token hash list, and a
 * per-principal Unix-ms floor that rejects every token issued at or before it. Challenges, step-up
 * grants and TOTP replay markers live in in-memory maps and, when clustering is active, are also
 * written to the cluster's ephemeral store, which then decides when each is consumed. Most entry
 * points first call CleanupExpired, which sweeps and hard-caps every map.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Security.Forensics;
using Evribex.Security.Security;
using Evribex.Security.Spam;

namespace Evribex.Security.Auth;

public sealed class WebAuthnAndStepUpService
{
    /// <summary>
    /// Key spaces in the cluster's ephemeral store, so challenge ids, step-up token hashes and TOTP
    /// replay keys held in one store can never collide.
    /// </summary>
    private const string ClusterNsChallenge = "webauthn";
    private const string ClusterNsStepUp = "stepup";
    private const string ClusterNsTotpReplay = "totp-replay";

    private readonly IMailStore _mailStore;
    private readonly IClusterCoordinator _cluster;
    /// <summary>
    /// Pending WebAuthn challenges keyed by the random challenge id sent to the browser. Each entry
    /// is removed on its first use or by the sweep once it expires.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingChallenge> _challenges = new(StringComparer.Ordinal);
    /// <summary>
    /// Step-up grants keyed by the hash of the raw token. Only the caller ever holds the raw token,
    /// so nothing read from this map can be presented as a token.
    /// </summary>
    private readonly ConcurrentDictionary<string, IssuedStepUpGrant> _stepUpGrants = new(StringComparer.Ordinal);
    /// <summary>
    /// TOTP replay markers of the form "principalN:step:window", each mapped to the moment it may
    /// be dropped (three minutes after use).
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _usedTotpWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Grants of issued sessions, keyed by token hash. Signed "sm1." tokens validate without this
    /// map. Principal-wide revocation still scans it, and RevokeSessionByHash reads its expiry from
    /// here.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionGrant> _sessions = new(StringComparer.Ordinal);
    // Hashes of revoked session tokens with their retention deadline; exported and imported
    // by the host so a logout can survive a restart.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _revokedSessionHashes = new(StringComparer.Ordinal);
    // Per-principal "session kill switch": sessions whose Iat is at or before this Unix-ms
    // high-water mark are no longer valid, which makes password change / 2FA reset revoke
    // every session (and any other node's copy after clustered propagation).
    private readonly ConcurrentDictionary<Guid, long> _principalRevokedUnixMs = new();

    /// <summary>
    /// With no coordinator supplied, the service runs on a single-node coordinator. Every cluster
    /// call below is guarded by IsClusterActive, and the session signing key always comes from the
    /// coordinator.
    /// </summary>
    public WebAuthnAndStepUpService(IMailStore mailStore, IClusterCoordinator? cluster = null)
    {
        _mailStore = mailStore;
        _cluster = cluster ?? new SingleNodeClusterCoordinator();
    }

    /// <summary>
    /// Builds the payload, serialises it to JSON, base64url-encodes it and appends an HMAC-SHA256
    /// over that text. The result is "sm1.&lt;payload&gt;.&lt;mac&gt;". The default lifetime is 12
    /// hours. The raw token is returned only to the caller; this service keeps only its hash.
    /// </summary>
    public string IssueSession(Principal principal, bool mfaVerified, TimeSpan? lifetime = null, bool staySignedIn = false)
    {
        CleanupExpired();

        var issuedAt = DateTimeOffset.UtcNow;
        var expiresAt = issuedAt.Add(lifetime ?? TimeSpan.FromHours(12));
        var iatUnixMs = issuedAt.ToUnixTimeMilliseconds();
        // Example: the floor is 1,700,000,000,000 and the clock reads the same millisecond, so Iat
        // becomes 1,700,000,000,001 and TryValidateSession's "Iat <= floor" test passes. Expiry is
        // not moved, so the lifetime shrinks by at most that millisecond.
        if (_principalRevokedUnixMs.TryGetValue(principal.Id, out var floorMs) && iatUnixMs <= floorMs)
        {
            // Never mint a session that the kill switch (floor) would immediately reject.
            iatUnixMs = floorMs + 1;
        }

        var expUnixMs = expiresAt.ToUnixTimeMilliseconds();
        // Twelve random bytes encode to 16 base64url characters with no padding. Two tokens minted
        // for the same principal in the same millisecond still differ.
        var jti = Base64UrlEncode(RandomNumberGenerator.GetBytes(12));
        var payload = new SignedSessionPayload(
            principal.Id,
            principal.TenantId,
            (int)principal.Role,
            mfaVerified,
            iatUnixMs,
            expUnixMs,
            jti,
            staySignedIn);

        var payloadJson = JsonSerializer.SerializeToUtf8Bytes(payload);
        var payloadB64 = Base64UrlEncode(payloadJson);
        // The MAC covers only the ASCII of the base64url payload text, not the "sm1." prefix.
        // TryValidateSession recomputes it over exactly the same substring, so the two sides must
        // change together.
        var mac = HMACSHA256.HashData(_cluster.GetSessionSigningKey(), Encoding.ASCII.GetBytes(payloadB64));
        var signatureB64 = Base64UrlEncode(mac);
        var rawToken = "sm1." + payloadB64 + "." + signatureB64;

        // Cache the grant in memory, keyed by the token hash.
        var tokenHash = SecretTokenHasher.HashToken(rawToken);
        // The cache holds the full-precision expiresAt, while the token holds the same instant
        // truncated to milliseconds.
        _sessions[tokenHash] = new SessionGrant(principal.Id, principal.TenantId, principal.Role, mfaVerified, expiresAt, staySignedIn);
        // A throwing subscriber is swallowed, so a failed persistence handler cannot stop the
        // already-minted token from being returned.
        try { SessionIssued?.Invoke(principal); } catch { }

        return rawToken;
    }

    /// <summary>Raised when a session is issued, so the host can persist the grant durably.</summary>
    public event Action<Principal>? SessionIssued;

    /// <summary>
    /// Tries checks in order: the length cap, the revoked-hash list, and then either the
    /// signed-token path (MAC, JSON, expiry, principal floor) or, for any other format, this node's
    /// cache. It returns true only with a non-null grant.
    /// </summary>
    public bool TryValidateSession(string? rawToken, out SessionGrant? grant)
    {
        grant = null;
        // Tokens longer than 2048 characters are rejected before they are hashed or decoded.
        if (string.IsNullOrWhiteSpace(rawToken) || rawToken.Length > 2048)
        {
            return false;
        }

        var tokenHash = SecretTokenHasher.HashToken(rawToken);
        // This check runs before any parsing, so a logged-out token fails even though its
        // signature is still valid.
        if (_revokedSessionHashes.ContainsKey(tokenHash))
        {
            return false;
        }

        if (rawToken.StartsWith("sm1.", StringComparison.Ordinal))
        {
            var versionPrefixLength = 3;
            // Example: for "sm1.AB.CD" the search starts at index 4 and finds the dot at 6.
            // Payload is "AB" and signature is "CD". An empty payload gives an index of 4 and an
            // empty signature gives Length-1; both are rejected.
            var separatorIndex = rawToken.IndexOf('.', versionPrefixLength + 1);
            if (separatorIndex <= versionPrefixLength + 1 || separatorIndex >= rawToken.Length - 1)
            {
                return false;
            }

            var payloadB64 = rawToken[(versionPrefixLength + 1)..separatorIndex];
            var sigB64 = rawToken[(separatorIndex + 1)..];

            byte[] sigBytes;
            try
            {
                sigBytes = Base64UrlDecode(sigB64);
            }
            catch
            {
                return false;
            }

            var expectedMac = HMACSHA256.HashData(_cluster.GetSessionSigningKey(), Encoding.ASCII.GetBytes(payloadB64));
            // FixedTimeEquals returns false when the lengths differ, so a truncated or padded
            // signature is just a failed check.
            if (!CryptographicOperations.FixedTimeEquals(sigBytes, expectedMac))
            {
                return false;
            }

            SignedSessionPayload? payload;
            try
            {
                // The payload is decoded only after the MAC matched, so unsigned input never
                // reaches the JSON deserialiser. Any decode or JSON failure counts as an invalid
                // token.
                payload = JsonSerializer.Deserialize<SignedSessionPayload>(Base64UrlDecode(payloadB64));
            }
            catch
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            var nowUnixMs = now.ToUnixTimeMilliseconds();
            if (payload is null || payload.Exp <= nowUnixMs)
            {
                return false;
            }

            // This is the principal kill switch. Signed tokens are not looked up in _sessions, so
            // this floor, not cache removal, is what rejects them after
            // RevokeAllSessionsForPrincipal.
            if (_principalRevokedUnixMs.TryGetValue(payload.PrincipalId2, out var floorMs) && payload.Iat <= floorMs)
            {
                return false;
            }

            // The grant is rebuilt entirely from the signed payload. The role integer is cast back
            // without a range check, so the payload's value is trusted as signed.
            grant = new SessionGrant(
                payload.PrincipalId2,
                payload.TenantId2,
                (AdminRole)payload.Role2,
                payload.MfaVerified2,
                DateTimeOffset.FromUnixTimeMilliseconds(payload.Exp),
                payload.Stay);
            return true;
        }

        // Tokens without the "sm1." prefix are accepted only from this node's cache, and only
        // while unexpired.
        if (_sessions.TryGetValue(tokenHash, out var cached) && cached.ExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            grant = cached;
            return true;
        }

        // Reached for an unknown or expired cached token. Removing the hash here keeps an expired
        // entry from waiting for the next sweep.
        _sessions.TryRemove(tokenHash, out _);
        return false;
    }

    public void RevokeSession(string? rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return;
        }

        // Retain the revocation until one hour past the token's own expiry so the record is
        // shed by the normal sweep; a token that no longer validates needs no record.
        var retainUntil = DateTimeOffset.UtcNow.AddDays(366);
        // This must run before the hash is added to the revoked list below. Once the hash is
        // listed, validation fails and no record would be written.
        if (TryValidateSession(rawToken, out var info) && info is not null)
        {
            retainUntil = info.ExpiresAtUtc.AddHours(1);
        }
        else
        {
            return;
        }

        // The cached grant is dropped, the hash recorded and peers told, in that order. After this
        // point local validation fails at the revoked-hash check.
        var tokenHash = SecretTokenHasher.HashToken(rawToken);
        _sessions.TryRemove(tokenHash, out _);
        _revokedSessionHashes[tokenHash] = retainUntil;
        SafeBroadcastInvalidation("session_token:" + tokenHash);
    }

    public void RevokeSessionByHash(string tokenHash, DateTimeOffset? expiresAtUtc = null)
    {
        if (string.IsNullOrWhiteSpace(tokenHash))
        {
            return;
        }

        _sessions.TryRemove(tokenHash, out var removed);
        // Retain until just past the session's own expiry (1h grace for peer nodes).
        var retainUntil = (expiresAtUtc ?? removed?.ExpiresAtUtc)?.AddHours(1) ?? DateTimeOffset.UtcNow.AddDays(366);
        // The retention deadline comes from the caller's expiry, else the removed cached grant's
        // expiry, plus one hour. With neither, it is 366 days. Example: a grant expiring at 18:00
        // is retained until 19:00.
        _revokedSessionHashes[tokenHash] = retainUntil;
        SafeBroadcastInvalidation("session_token:" + tokenHash);
    }

    /// <summary>Snapshot of still-live revoked-session hashes (for durable persistence).</summary>
    public Dictionary<string, DateTimeOffset> ExportRevokedSessionHashes()
    {
        // Only entries whose deadline is still ahead are copied, so a snapshot never carries
        // already-dead revocations back on import.
        var now = DateTimeOffset.UtcNow;
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        foreach (var entry in _revokedSessionHashes)
        {
            if (entry.Value > now)
            {
                result[entry.Key] = entry.Value;
            }
        }

        return result;
    }

    /// <summary>Restore revoked-session hashes from the durable store at startup.</summary>
    public void ImportRevokedSessionHashes(IReadOnlyDictionary<string, DateTimeOffset>? saved)
    {
        if (saved is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var entry in saved)
        {
            // Blank keys and past deadlines are skipped. An existing entry for the same hash is
            // overwritten with the saved deadline.
            if (!string.IsNullOrWhiteSpace(entry.Key) && entry.Value > now)
            {
                _revokedSessionHashes[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>Hash used as the stable identity of a session token (same as TryValidateSession).</summary>
    public static string HashSessionToken(string rawToken) => SecretTokenHasher.HashToken(rawToken);

    public bool IsSessionHashRevoked(string tokenHash) =>
        !string.IsNullOrEmpty(tokenHash) && _revokedSessionHashes.ContainsKey(tokenHash);

    /// <summary>
    /// Raised when all sessions for a principal are revoked, providing (principalId, floorUnixMs)
    /// so the host can persist the floor durably.
    /// </summary>
    public event Action<Guid, long>? PrincipalSessionsRevoked;

    /// <summary>
    /// Restore per-principal revocation floors from the durable store at startup.
    /// Keys are principal IDs; values are Unix-ms floor timestamps.
    /// </summary>
    public void ImportPrincipalRevocations(IReadOnlyDictionary<Guid, long>? saved)
    {
        if (saved is null)
        {
            return;
        }

        foreach (var kv in saved)
        {
            // Non-positive floors are ignored. Merging with Math.Max means importing an older
            // snapshot can never lower a floor and re-admit revoked sessions.
            if (kv.Value > 0)
            {
                _principalRevokedUnixMs.AddOrUpdate(kv.Key, kv.Value, (_, prev) => Math.Max(prev, kv.Value));
            }
        }
    }

    /// <summary>
    /// Returns null when the principal has never been revoked. A value means every session with Iat
    /// at or before it is rejected.
    /// </summary>
    public long? GetPrincipalRevocation(Guid principalId)
    {
        return _principalRevokedUnixMs.TryGetValue(principalId, out var ms) ? ms : null;
    }

    /// <summary>"Logout everywhere": revoke every session for this principal (password change, 2FA reset, delete).</summary>
    public void RevokeAllSessionsForPrincipal(Guid principalId)
    {
        // Raise the floor to the current time: every session issued up to this millisecond is
        // rejected, while sessions minted afterwards get an Iat strictly above the floor.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // AddOrUpdate returns the stored value. If a peer already set a later floor, the event and
        // broadcast carry that later value, never a lower one.
        nowMs = _principalRevokedUnixMs.AddOrUpdate(principalId, nowMs, (_, prev) => Math.Max(prev, nowMs));
        try { PrincipalSessionsRevoked?.Invoke(principalId, nowMs); } catch { }
        // Cached grants for the principal are dropped. Signed tokens are rejected through the
        // floor whether or not they were cached.
        foreach (var kvp in _sessions)
        {
            if (kvp.Value.PrincipalId == principalId)
            {
                _sessions.TryRemove(kvp.Key, out _);
            }
        }
        // Example scope: "session_principal:3f2a…-…:1700000000000". The GUID's "D" format uses
        // hyphens, never colons, so the receiver's split yields exactly three parts.
        SafeBroadcastInvalidation($"session_principal:{principalId:D}:{nowMs}");
    }

    /// <summary>Fire-and-forget cluster fan-out for revocation invalidation. Only scheduled
    /// when clustering is active.</summary>
    private void SafeBroadcastInvalidation(string scope)
    {
        // On a single node there are no peers, so nothing is sent.
        if (!_cluster.IsClusterActive)
        {
            return;
        }
        try
        {
            var t = _cluster.BroadcastInvalidationAsync(scope);
            // A task that already succeeded needs no observer. Any other task is awaited by
            // ObserveFaultAsync, so a later fault is caught there and the revocation path never
            // waits on the network.
            if (!t.IsCompletedSuccessfully)
            {
                _ = ObserveFaultAsync(t);
            }
        }
        catch { }
    }

    /// <summary>Apply a cluster invalidation to this node's session cache (no re-broadcast).</summary>
    public void ApplyClusterSessionInvalidation(string scope)
    {
        // Handles the two scope formats produced by the revocation methods. Unknown scopes and
        // malformed principal scopes are ignored. Nothing is broadcast again, so a message cannot
        // echo around the cluster.
        if (scope.StartsWith("session_token:", StringComparison.Ordinal))
        {
            var hash = scope["session_token:".Length..];
            _sessions.TryRemove(hash, out _);
            // The token's expiry is not in the message, so the hash is kept for the longest
            // retention the service uses, 366 days.
            _revokedSessionHashes[hash] = DateTimeOffset.UtcNow.AddDays(366);
            return;
        }

        if (scope.StartsWith("session_principal:", StringComparison.Ordinal))
        {
            // Splitting "session_principal:<guid>:<ms>" on ':' gives three parts: the literal, the
            // GUID and the floor. Any other count, or a failed parse, drops the message.
            var parts = scope.Split(':');
            if (parts.Length == 3 && Guid.TryParse(parts[1], out var principalId) && long.TryParse(parts[2], out var floorMs))
            {
                // Math.Max makes the result independent of arrival order. A delayed older message
                // cannot lower a floor set later.
                _principalRevokedUnixMs.AddOrUpdate(principalId, floorMs, (_, prev) => Math.Max(prev, floorMs));
                foreach (var kvp in _sessions)
                {
                    if (kvp.Value.PrincipalId == principalId)
                    {
                        _sessions.TryRemove(kvp.Key, out _);
                    }
                }
            }
        }
    }

    public async Task<(bool HasMfa, bool HasTotp, int PasskeyCount)> GetMfaStatusAsync(
        Principal principal,
        CancellationToken ct = default)
    {
        // HasMfa is true when a TOTP secret is set or at least one passkey is stored. The passkey
        // count is read from the store on each call.
        var hasTotp = !string.IsNullOrWhiteSpace(principal.TotpSecret);
        var passkeys = await _mailStore.ListPasskeysAsync(principal.Id, ct).ConfigureAwait(false);
        return (hasTotp || passkeys.Count > 0, hasTotp, passkeys.Count);
    }

    public async Task<WebAuthnCreationOptionsDto> BeginPasskeyRegistrationAsync(
        Principal principal,
        string rpId,
        string rpName = "evribex",
        CancellationToken ct = default)
    {
        CleanupExpired();

        var existing = await _mailStore.ListPasskeysAsync(principal.Id, ct).ConfigureAwait(false);
        // A version 7 GUID in "N" format is 32 hex characters and serves only as a lookup key. The
        // separate 32 random bytes form the challenge the authenticator must echo back.
        var challengeId = Guid.CreateVersion7().ToString("N");
        var challengeBytes = RandomNumberGenerator.GetBytes(32);
        var challengeB64 = Base64UrlEncode(challengeBytes);

        var pending = new PendingChallenge(
            principal.Id,
            challengeB64,
            rpId.ToLowerInvariant(),
            IsRegistration: true,
            Purpose: null,
            ExpiresAtUtc: DateTimeOffset.UtcNow.AddMinutes(5));
        // The challenge is stored locally and, when clustered, in the ephemeral store with the
        // same five-minute life. TryConsumeChallengeAsync then trusts only the store, so
        // completion may happen on any node.
        _challenges[challengeId] = pending;
        if (_cluster.IsClusterActive)
        {
            await _cluster.SetEphemeralAsync(
                ClusterNsChallenge,
                challengeId,
                JsonSerializer.Serialize(pending),
                TimeSpan.FromMinutes(5),
                ct).ConfigureAwait(false);
        }

        // The user handle is the 16 bytes of the principal id, giving 22 base64url characters. The
        // already-registered credential ids are returned with the options.
        return new WebAuthnCreationOptionsDto(
            challengeId,
            challengeB64,
            rpId.ToLowerInvariant(),
            rpName,
            Base64UrlEncode(principal.Id.ToByteArray()),
            principal.Name,
            string.IsNullOrWhiteSpace(principal.DisplayName) ? principal.Name : principal.DisplayName,
            existing.Select(p => p.CredentialIdBase64Url).ToArray());
    }

    public async Task<PasskeyCredential> CompletePasskeyRegistrationAsync(
        Principal principal,
        WebAuthnRegistrationResponseDto response,
        string? expectedOrigin = null,
        CancellationToken ct = default)
    {
        // The challenge is consumed before any check. A failed attempt still spends it, and the
        // browser must begin again.
        var challenge = await TryConsumeChallengeAsync(response.ChallengeId, ct).ConfigureAwait(false);
        if (challenge is null || challenge.ExpiresAtUtc <= DateTimeOffset.UtcNow || !challenge.IsRegistration
            || challenge.PrincipalId != principal.Id)
        {
            throw new CryptographicException("Invalid or expired WebAuthn registration challenge.");
        }

        var clientDataBytes = Base64UrlDecode(response.ClientDataJsonBase64Url);
        // The client data must state "webauthn.create" and echo the exact challenge stored for
        // this id.
        VerifyClientDataJson(clientDataBytes, "webauthn.create", challenge.ChallengeBase64Url, expectedOrigin);

        var attDoc = CborMiniDecoder.DecodeMap(Base64UrlDecode(response.AttestationObjectBase64Url));
        if (!attDoc.TryGetValue("authData", out var authDataObj) || authDataObj is not byte[] authData)
        {
            throw new CryptographicException("Attestation object missing authData.");
        }

        // Registration needs attested credential data, so authData carries the new credential id
        // and its COSE public key.
        var parsed = ParseAuthenticatorData(authData, expectAttestedCredential: true);
        VerifyRpIdHash(parsed.RpIdHash, challenge.RpId);
        if (!parsed.UserPresent) throw new CryptographicException("WebAuthn authenticator did not assert User Presence (UP).");

        // Only the validation matters here; the parsed key is discarded. An unsupported algorithm
        // or unusable key throws before anything is stored.
        ValidateAndParseCosePublicKey(parsed.CredentialPublicKeyCose!);

        // The stored id comes from the signed authenticator data. The wrapper's id, when present,
        // must match it exactly and is never used instead.
        var derivedCredentialId = Base64UrlEncode(parsed.CredentialId!);
        if (!string.IsNullOrEmpty(response.CredentialIdBase64Url) &&
            !string.Equals(derivedCredentialId, response.CredentialIdBase64Url, StringComparison.Ordinal))
        {
            throw new CryptographicException("Credential ID mismatch between response wrapper and authenticatorData.");
        }

        // The COSE key is stored as standard base64, which matches the Convert.FromBase64String
        // call at sign-in. A blank label becomes "Passkey"; others are trimmed.
        var passkey = new PasskeyCredential
        {
            PrincipalId = principal.Id,
            CredentialIdBase64Url = derivedCredentialId,
            PublicKeyCoseBase64 = Convert.ToBase64String(parsed.CredentialPublicKeyCose!),
            SignCount = parsed.SignCount,
            Label = string.IsNullOrWhiteSpace(response.Label) ? "Passkey" : response.Label.Trim(),
            Transports = response.Transports ?? Array.Empty<string>(),
            LastUsedAtUtc = DateTimeOffset.UtcNow,
        };

        await _mailStore.UpsertPasskeyAsync(passkey, ct).ConfigureAwait(false);
        return passkey;
    }

    public async Task<WebAuthnRequestOptionsDto> BeginPasskeyAssertionAsync(
        Principal? principal,
        string rpId,
        string? stepUpPurpose = null,
        CancellationToken ct = default)
    {
        CleanupExpired();

        // With no principal the allow list stays empty and the challenge has no principal bound to
        // it. Any registered passkey may then answer, and the account is found from the
        // credential.
        IReadOnlyList<string> allowIds = Array.Empty<string>();
        if (principal is not null)
        {
            var passkeys = await _mailStore.ListPasskeysAsync(principal.Id, ct).ConfigureAwait(false);
            allowIds = passkeys.Select(p => p.CredentialIdBase64Url).ToArray();
        }

        var challengeId = Guid.CreateVersion7().ToString("N");
        var challengeB64 = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

        var pending = new PendingChallenge(
            principal?.Id,
            challengeB64,
            rpId.ToLowerInvariant(),
            IsRegistration: false,
            Purpose: stepUpPurpose,
            ExpiresAtUtc: DateTimeOffset.UtcNow.AddMinutes(5));
        _challenges[challengeId] = pending;
        if (_cluster.IsClusterActive)
        {
            await _cluster.SetEphemeralAsync(
                ClusterNsChallenge,
                challengeId,
                JsonSerializer.Serialize(pending),
                TimeSpan.FromMinutes(5),
                ct).ConfigureAwait(false);
        }

        return new WebAuthnRequestOptionsDto(challengeId, challengeB64, rpId.ToLowerInvariant(), allowIds);
    }

    public async Task<(Principal Principal, PasskeyCredential UpdatedPasskey, string? StepUpToken)> CompletePasskeyAssertionAsync(
        WebAuthnAssertionResponseDto response,
        string? expectedOrigin = null,
        CancellationToken ct = default)
    {
        // The challenge is consumed first, as in registration. A registration challenge cannot be
        // used for sign-in.
        var challenge = await TryConsumeChallengeAsync(response.ChallengeId, ct).ConfigureAwait(false);
        if (challenge is null || challenge.ExpiresAtUtc <= DateTimeOffset.UtcNow || challenge.IsRegistration)
        {
            throw new CryptographicException("Invalid or expired WebAuthn assertion challenge.");
        }

        var passkey = await _mailStore.GetPasskeyByCredentialIdAsync(response.CredentialIdBase64Url, ct).ConfigureAwait(false)
            ?? throw new CryptographicException("Unknown Passkey credential.");

        // Only checked when the challenge was bound to a principal at Begin. Unbound challenges
        // accept the credential's owner.
        if (challenge.PrincipalId is not null && passkey.PrincipalId != challenge.PrincipalId.Value)
        {
            throw new CryptographicException("Passkey does not belong to the authenticated principal.");
        }

        var principal = await _mailStore.GetPrincipalByIdAsync(passkey.PrincipalId, ct).ConfigureAwait(false)
            ?? throw new CryptographicException("Principal for Passkey not found.");

        // A deactivated or soft-deleted owner is refused before any signature work is done.
        if (!principal.IsActive || principal.DeletedAtUtc != null)
        {
            throw new CryptographicException("Account is disabled.");
        }

        var clientDataBytes = Base64UrlDecode(response.ClientDataJsonBase64Url);
        VerifyClientDataJson(clientDataBytes, "webauthn.get", challenge.ChallengeBase64Url, expectedOrigin);

        var authDataBytes = Base64UrlDecode(response.AuthenticatorDataBase64Url);
        var parsed = ParseAuthenticatorData(authDataBytes, expectAttestedCredential: false);
        VerifyRpIdHash(parsed.RpIdHash, challenge.RpId);
        if (!parsed.UserPresent) throw new CryptographicException("Passkey assertion missing User Presence (UP) flag.");

        // The signed bytes are authenticatorData followed by SHA-256 of the raw client data bytes.
        // Example: 37 bytes of authData plus a 32-byte hash gives a 69-byte buffer.
        var hashOfClientData = SHA256.HashData(clientDataBytes);
        var signedData = new byte[authDataBytes.Length + hashOfClientData.Length];
        authDataBytes.CopyTo(signedData, 0);
        hashOfClientData.CopyTo(signedData, authDataBytes.Length);

        var sigBytes = Base64UrlDecode(response.SignatureBase64Url);
        // The stored key is parsed and checked again on every sign-in. Any supported key whose
        // check fails throws the same error.
        if (!VerifyCoseSignature(Convert.FromBase64String(passkey.PublicKeyCoseBase64), signedData, sigBytes))
        {
            throw new CryptographicException("WebAuthn Passkey cryptographic signature verification failed.");
        }

        // When either counter is non-zero, the new one must be strictly greater. Stored 5 and
        // received 6 passes. Received 5 or 0 throws. Both at 0 passes, for authenticators that
        // never count.
        if (passkey.SignCount > 0 || parsed.SignCount > 0)
        {
            if (parsed.SignCount <= passkey.SignCount)
            {
                throw new CryptographicException("Passkey signature counter anomaly detected (possible cloned authenticator).");
            }
        }

        // The stored counter only moves forward. The update is written before any step-up token is
        // minted.
        var updatedPk = passkey with
        {
            SignCount = Math.Max(passkey.SignCount, parsed.SignCount),
            LastUsedAtUtc = DateTimeOffset.UtcNow
        };
        await _mailStore.UpsertPasskeyAsync(updatedPk, ct).ConfigureAwait(false);

        string? stepUpToken = null;
        // A challenge begun with a step-up purpose turns a passed assertion into a five-minute
        // grant for that purpose.
        if (!string.IsNullOrEmpty(challenge.Purpose))
        {
            stepUpToken = await MintStepUpTokenAsync(principal.Id, challenge.Purpose!, ct).ConfigureAwait(false);
        }

        return (principal, updatedPk, stepUpToken);
    }

    public async Task<(bool IsValid, string Code, string Message)> VerifyTotpOnceAsync(
        Principal principal,
        string totpCode,
        CancellationToken ct = default)
    {
        CleanupExpired();

        if (string.IsNullOrWhiteSpace(principal.TotpSecret))
        {
            return (false, "MFA_NOT_ENROLLED", "TOTP 2FA is not enrolled on this account.");
        }

        var now = DateTimeOffset.UtcNow;
        // Spaces and the surrounding whitespace are removed, so "123 456" is checked as "123456".
        // A null code becomes empty and fails verification.
        var normalizedCode = (totpCode ?? string.Empty).Trim().Replace(" ", "");
        if (!TotpAuthenticator.TryVerifyCode(principal.TotpSecret, normalizedCode, out var timeWindow, now, 1))
        {
            return (false, "INVALID_TOTP", "Invalid 6-digit 2FA code.");
        }

        // The key identifies the principal and the time window the code matched. Any second use in
        // that window is refused, even of a different valid code.
        var replayKey = $"{principal.Id:N}:step:{timeWindow}";
        // TryAdd is atomic, so of two concurrent uses of one code on this node only one passes.
        if (!_usedTotpWindows.TryAdd(replayKey, now.AddMinutes(3)))
        {
            return (false, "TOTP_REPLAYED", "This 2FA code was already used. Please wait for the next code.");
        }
        if (_cluster.IsClusterActive)
        {
            // The local marker is already set, so a retry here also fails locally. The cluster
            // check catches a first use that happened on another node.
            var existing = await _cluster.GetEphemeralAsync(ClusterNsTotpReplay, replayKey, consumeOnRead: false, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                return (false, "TOTP_REPLAYED", "This 2FA code was already used on another cluster node.");
            }
            await _cluster.SetEphemeralAsync(ClusterNsTotpReplay, replayKey, "1", TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        }

        // On success Code and Message are null rather than "OK".
        return (true, null!, null!);
    }

    public StepUpTokenResult VerifyTotpForStepUp(
        Principal principal,
        string totpCode,
        string purpose,
        DateTimeOffset? nowOverride = null)
    {
        // Blocks the calling thread until the async version completes.
        return VerifyTotpForStepUpAsync(principal, totpCode, purpose, nowOverride).GetAwaiter().GetResult();
    }

    public async Task<StepUpTokenResult> VerifyTotpForStepUpAsync(
        Principal principal,
        string totpCode,
        string purpose,
        DateTimeOffset? nowOverride = null,
        CancellationToken ct = default)
    {
        // nowOverride drives both the sweep and TOTP verification, so a fixed clock gives
        // repeatable results. Replay markers and the grant still use real time for their own
        // expiry.
        CleanupExpired(nowOverride);

        if (string.IsNullOrWhiteSpace(principal.TotpSecret))
        {
            return new StepUpTokenResult(false, null, null, "MFA_NOT_ENROLLED", "TOTP 2FA is not enrolled on this account.");
        }

        var now = nowOverride ?? DateTimeOffset.UtcNow;
        var normalizedCode = (totpCode ?? string.Empty).Trim().Replace(" ", "");
        if (!TotpAuthenticator.TryVerifyCode(principal.TotpSecret, normalizedCode, out var timeWindow, now, 1))
        {
            return new StepUpTokenResult(false, null, null, "INVALID_TOTP", "Invalid or expired 6-digit 2FA code.");
        }

        var replayKey = $"{principal.Id:N}:step:{timeWindow}";
        if (!_usedTotpWindows.TryAdd(replayKey, now.AddMinutes(3)))
        {
            return new StepUpTokenResult(false, null, null, "TOTP_REPLAYED", "This 2FA code was already used. Please wait for the next code.");
        }
        if (_cluster.IsClusterActive)
        {
            var existing = await _cluster.GetEphemeralAsync(ClusterNsTotpReplay, replayKey, consumeOnRead: false, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                return new StepUpTokenResult(false, null, null, "TOTP_REPLAYED", "This 2FA code was already used on another cluster node.");
            }
            await _cluster.SetEphemeralAsync(ClusterNsTotpReplay, replayKey, "1", TimeSpan.FromMinutes(3), ct).ConfigureAwait(false);
        }

        var token = await MintStepUpTokenAsync(principal.Id, purpose, ct).ConfigureAwait(false);
        // The reported expiry is computed after the grant's own, so it can be a few moments later
        // than the deadline actually stored.
        return new StepUpTokenResult(true, token, DateTimeOffset.UtcNow.AddMinutes(5), null, null);
    }

    public async Task<(bool IsValid, string Code, string Message)> ValidateAndConsumeStepUpAsync(
        Principal principal,
        string purpose,
        string? stepUpToken,
        CancellationToken ct = default)
    {
        // The policy check comes first: an account with neither TOTP nor passkeys cannot pass,
        // whatever token it sends.
        var mfa = await GetMfaStatusAsync(principal, ct).ConfigureAwait(false);
        if (!mfa.HasMfa)
        {
            return (false,
                "MFA_REQUIRED_POLICY",
                "Security Policy: You must enroll 2FA (Authenticator App) or a Passkey (FaceID/TouchID/Windows Hello/YubiKey) before changing your password or external forwarding.");
        }

        if (string.IsNullOrWhiteSpace(stepUpToken))
        {
            return (false, "STEP_UP_REQUIRED", "Fresh 2FA or Passkey Step-Up verification is required for this sensitive action.");
        }

        // The grant is consumed before its fields are checked. A token for the wrong purpose or
        // principal is spent anyway.
        var grant = await ConsumeStepUpGrantAsync(stepUpToken!, ct).ConfigureAwait(false);
        // Grants made through password re-entry are never accepted here, only grants made through
        // TOTP or a passkey.
        if (grant is null || grant.ViaPassword || grant.ExpiresAtUtc <= DateTimeOffset.UtcNow
            || grant.PrincipalId != principal.Id || !string.Equals(grant.Purpose, purpose, StringComparison.Ordinal))
        {
            return (false, "INVALID_STEP_UP_TOKEN", "Step-Up verification token is invalid, expired, or was already consumed.");
        }

        return (true, "OK", string.Empty);
    }

    /// <summary>
    /// Step-up for managing sign-in factors / app passwords (Settings). Once 2FA or a passkey is
    /// enrolled, a fresh step-up through that factor is required. While the account has no
    /// strong factor, a step-up obtained by re-entering the current password is accepted instead.
    /// </summary>
    public async Task<(bool IsValid, string Code, string Message)> ValidateAndConsumeFactorManagementStepUpAsync(
        Principal principal,
        string? stepUpToken,
        bool passwordReauthAvailable = true,
        CancellationToken ct = default)
    {
        // hasStrongMfa decides which kind of grant is acceptable and which message a missing token
        // gets.
        var mfa = await GetMfaStatusAsync(principal, ct).ConfigureAwait(false);
        var hasStrongMfa = mfa.HasMfa;
        if (!hasStrongMfa && !passwordReauthAvailable)
        {
            // Without a strong factor and without a password to re-enter there is nothing to
            // re-authenticate with, so the action is allowed as is.
            return (true, "OK", string.Empty);
        }

        if (string.IsNullOrWhiteSpace(stepUpToken))
        {
            return (false, "STEP_UP_REQUIRED",
                hasStrongMfa
                    ? "Confirm with your current 2FA code or passkey before changing sign-in factors or app passwords."
                    : "Confirm your current password before changing sign-in factors or app passwords.");
        }

        var grant = await ConsumeStepUpGrantAsync(stepUpToken!, ct).ConfigureAwait(false);
        // The purpose is fixed as "manage-mfa". A password-made grant passes only while the
        // account has no strong factor.
        if (grant is null
            || grant.ExpiresAtUtc <= DateTimeOffset.UtcNow
            || grant.PrincipalId != principal.Id
            || !string.Equals(grant.Purpose, "manage-mfa", StringComparison.Ordinal)
            || (grant.ViaPassword && hasStrongMfa))
        {
            return (false, "INVALID_STEP_UP_TOKEN", "Step-Up verification token is invalid, expired, or was already consumed.");
        }

        return (true, "OK", string.Empty);
    }

    /// <summary>
    /// Issue a 2FA step-up token derived from the account password. Only valid while the
    /// account has strictly NO 2FA or Passkey enrollment; callers must verify the password
    /// first before calling this method.
    /// </summary>
    public async Task<StepUpTokenResult> IssuePasswordReauthStepUpAsync(
        Principal principal,
        CancellationToken ct = default)
    {
        CleanupExpired();

        var mfa = await GetMfaStatusAsync(principal, ct).ConfigureAwait(false);
        // A principal with TOTP or a passkey cannot get a password-made grant, so it cannot
        // downgrade the factor-management check.
        if (mfa.HasMfa)
        {
            return new StepUpTokenResult(
                false,
                null,
                null,
                "MFA_STEP_UP_REQUIRED",
                "This account has 2FA or a passkey: confirm with that factor instead of the password.");
        }

        // viaPassword marks the grant so ValidateAndConsumeStepUpAsync rejects it, and the
        // factor-management check rejects it once MFA exists.
        var token = await MintStepUpTokenAsync(principal.Id, "manage-mfa", ct, viaPassword: true).ConfigureAwait(false);
        return new StepUpTokenResult(true, token, DateTimeOffset.UtcNow.AddMinutes(5), null, null);
    }

    /// <summary>Consume a grant by its raw token, from this node or - when clustered - any cluster node.</summary>
    private async Task<IssuedStepUpGrant?> ConsumeStepUpGrantAsync(string stepUpToken, CancellationToken ct)
    {
        // When clustered, the local copy is dropped and the store's consume-on-read answer
        // decides. Otherwise the atomic TryRemove means only one of several concurrent callers
        // gets the grant.
        var hash = SecretTokenHasher.HashToken(stepUpToken);
        if (_cluster.IsClusterActive)
        {
            _stepUpGrants.TryRemove(hash, out _);
            var json = await _cluster.GetEphemeralAsync(ClusterNsStepUp, hash, consumeOnRead: true, ct).ConfigureAwait(false);
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<IssuedStepUpGrant>(json);
        }

        _stepUpGrants.TryRemove(hash, out var grant);
        return grant;
    }

    public async Task<(bool IsValid, string Code, string Message)> ChangePasswordWithStepUpAsync(
        Principal principal,
        string newPassword,
        string? stepUpToken,
        PasswordHasherOptions? hasherOptions = null,
        CancellationToken ct = default)
    {
        // The length rule runs before the step-up token is consumed, so a too-short password does
        // not spend the token.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 10)
        {
            return (false, "WEAK_PASSWORD", "New password must be at least 10 characters long.");
        }

        var (ok, code, message) = await ValidateAndConsumeStepUpAsync(principal, "change-password", stepUpToken, ct).ConfigureAwait(false);
        if (!ok)
        {
            return (false, code, message);
        }

        // The new hash is written before the sessions are revoked. The current session is revoked
        // too, so the caller must sign in again.
        var newHash = PasswordHasher.Hash(newPassword, hasherOptions);
        var updated = principal with { PasswordPhc = newHash };
        await _mailStore.UpsertPrincipalAsync(updated, ct).ConfigureAwait(false);

        RevokeAllSessionsForPrincipal(principal.Id);
        await RevokeAllAppPasswordsAsync(principal.Id, ct).ConfigureAwait(false);

        return (true, "OK", "Password updated securely with MFA Step-Up verification.");
    }

    public async Task<int> RevokeAllAppPasswordsAsync(Guid principalId, CancellationToken ct = default)
    {
        // Deletes every app password one by one and returns how many were listed. A failed delete
        // stops the loop, leaving the rest in place.
        var list = await _mailStore.ListAppPasswordsAsync(principalId, ct).ConfigureAwait(false);
        foreach (var pw in list)
        {
            await _mailStore.DeleteAppPasswordAsync(pw.Id, ct).ConfigureAwait(false);
        }

        return list.Count;
    }

    /// <summary>
    /// Raised with (url, verdict) when a link-shield analysis has judged a link, so the host can
    /// write the outcome to its security audit log.
    /// </summary>
    public event Action<string, string>? LinkShieldAnalyzed;

    /// <summary>
    /// Records the outcome of one link-shield analysis (GET /api/link-shield/analyze): the phishing
    /// risk and its reasons, the GeoIP answer for a bare IP host, the outside services' verdicts
    /// when they were asked, the access tier and the masked resident id, as one line for the host.
    /// </summary>
    public Task LinkShieldHeuristicsAsync(string url, ActiveSpamDefenseMatrixResult? matrix, GenericPhishingUrlAnalysis phishing, SpamGeoIpAnalysisResult? ipGeo, string? virusTotal, string? safeBrowsing, string? ipTier, CancellationToken ct = default)
    {
        // Example: risk=High; reasons=a b; geo=-/-; virusTotal=-; safeBrowsing=-; tier=-;
        // resident=-. Any missing value prints as "-".
        var verdict = $"risk={phishing.Risk}; reasons={string.Join(" ", phishing.Reasons)}; geo={ipGeo?.Country ?? "-"}/{ipGeo?.Asn?.ToString() ?? "-"}; "
            + $"virusTotal={virusTotal ?? "-"}; safeBrowsing={safeBrowsing ?? "-"}; tier={ipTier ?? "-"}; resident={matrix?.MaskedResidentId ?? "-"}";
        // As with SessionIssued, a failing subscriber cannot fail the analysis.
        try { LinkShieldAnalyzed?.Invoke(url, verdict); } catch { }
        return Task.CompletedTask;
    }

    // Challenges are consume-once: removed on the first attempt to use them, so the same
    // challenge can never be consumed twice.
    private async Task<PendingChallenge?> TryConsumeChallengeAsync(string challengeId, CancellationToken ct)
    {
        // When clustered, the store's consume-on-read answer is the only authority and the local
        // copy is just discarded. A challenge begun on one node can complete on another.
        if (_cluster.IsClusterActive)
        {
            _challenges.TryRemove(challengeId, out _);
            var json = await _cluster.GetEphemeralAsync(ClusterNsChallenge, challengeId, consumeOnRead: true, ct).ConfigureAwait(false);
            return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<PendingChallenge>(json);
        }

        return _challenges.TryRemove(challengeId, out var pending) ? pending : null;
    }

    // Tokens are minted only after their preconditions were validated (MFA status or a
    // successful TOTP/passkey/password check) - never to gate verification itself.
    private async Task<string> MintStepUpTokenAsync(Guid principalId, string purpose, CancellationToken ct = default, bool viaPassword = false)
    {
        // 32 random bytes become a 43-character token. Only its hash is stored, locally and in the
        // cluster, with a five-minute life.
        var raw = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var hash = SecretTokenHasher.HashToken(raw);
        var grant = new IssuedStepUpGrant(principalId, purpose, DateTimeOffset.UtcNow.AddMinutes(5), viaPassword);
        _stepUpGrants[hash] = grant;
        if (_cluster.IsClusterActive)
        {
            await _cluster.SetEphemeralAsync(
                ClusterNsStepUp,
                hash,
                JsonSerializer.Serialize(grant),
                TimeSpan.FromMinutes(5),
                ct).ConfigureAwait(false);
        }
        return raw;
    }

    /// <summary>Encodes a minimal COSE EC2 P-256 public key suitable for CTAP2 attestedCredentialData.</summary>
    public static byte[] EncodeEc2P256CoseKey(ECParameters pubParams)
    {
        // Writes a fixed 10-byte header, the 32-byte X coordinate, a fixed 3-byte marker and the
        // 32-byte Y coordinate, 77 bytes in all. Q.X and Q.Y must be present with at least 32
        // bytes each, or Write throws.
        using var ms = new MemoryStream();
        ms.WriteByte(0xA5);
        ms.WriteByte(0x01); ms.WriteByte(0x02);
        ms.WriteByte(0x03); ms.WriteByte(0x26);
        ms.WriteByte(0x20); ms.WriteByte(0x01);
        ms.WriteByte(0x21); ms.WriteByte(0x58); ms.WriteByte(0x20);
        ms.Write(pubParams.Q.X!, 0, 32);
        ms.WriteByte(0x22); ms.WriteByte(0x58); ms.WriteByte(0x20);
        ms.Write(pubParams.Q.Y!, 0, 32);
        return ms.ToArray();
    }

    private static void VerifyClientDataJson(byte[] clientDataBytes, string expectedType, string expectedChallengeB64Url, string? expectedOrigin)
    {
        // GetProperty throws KeyNotFoundException if type, challenge or origin is missing, and a
        // malformed document throws JsonException. These errors reach the caller as they are, not
        // as CryptographicException.
        using var doc = JsonDocument.Parse(clientDataBytes);
        var root = doc.RootElement;
        var type = root.GetProperty("type").GetString() ?? string.Empty;
        var challenge = root.GetProperty("challenge").GetString() ?? string.Empty;
        var origin = root.GetProperty("origin").GetString() ?? string.Empty;

        if (!string.Equals(type, expectedType, StringComparison.Ordinal))
        {
            throw new CryptographicException($"Unexpected WebAuthn clientData.type '{type}'.");
        }

        // Constant-time compare of the challenge, like the other security-bearing verifiers.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(challenge),
                Encoding.ASCII.GetBytes(expectedChallengeB64Url)))
        {
            throw new CryptographicException("WebAuthn clientData.challenge mismatch.");
        }

        // The origin is checked only when the caller supplies one, and case is ignored. Without an
        // expected origin, any origin is accepted.
        if (!string.IsNullOrWhiteSpace(expectedOrigin) && !string.Equals(origin, expectedOrigin, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException($"WebAuthn origin '{origin}' did not match expected '{expectedOrigin}'.");
        }
    }

    private static void VerifyRpIdHash(byte[] actualRpIdHash, string expectedRpId)
    {
        // The hash is over the UTF-8 of the lowercased RP id stored in the challenge. A different
        // RP id or a different case gives a different 32 bytes.
        var expected = SHA256.HashData(Encoding.UTF8.GetBytes(expectedRpId));
        if (!CryptographicOperations.FixedTimeEquals(actualRpIdHash, expected))
        {
            throw new CryptographicException("WebAuthn rpIdHash mismatch.");
        }
    }

    private static ParsedAuthData ParseAuthenticatorData(ReadOnlySpan<byte> authData, bool expectAttestedCredential)
    {
        // 37 bytes is the fixed prefix: a 32-byte RP id hash, 1 flags byte and a 4-byte big-endian
        // signature counter.
        if (authData.Length < 37)
        {
            throw new CryptographicException("authenticatorData shorter than 37 bytes.");
        }

        var rpIdHash = authData[..32].ToArray();
        var flags = authData[32];
        var userPresent = (flags & 0x01) != 0;
        var userVerified = (flags & 0x04) != 0;
        var attestedCredentialDataPresent = (flags & 0x40) != 0;
        var signCount = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(authData.Slice(33, 4));

        if (!expectAttestedCredential)
        {
            return new ParsedAuthData(rpIdHash, userPresent, userVerified, signCount, null, null);
        }

        if (!attestedCredentialDataPresent || authData.Length < 55)
        {
            throw new CryptographicException("Attested credential data flag (AT) missing in registration authData.");
        }

        // Attested data starts at offset 37. The code skips its first 16 bytes and reads the
        // credential id length at 53–54. A length of 16 needs at least 72 bytes, leaving at least
        // one byte for the key.
        var credIdLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(authData.Slice(53, 2));
        if (authData.Length < 55 + credIdLen + 1)
        {
            throw new CryptographicException("Truncated credentialId in authenticatorData.");
        }

        var credentialId = authData.Slice(55, credIdLen).ToArray();
        var tail = authData.Slice(55 + credIdLen);
        // Only the first CBOR item after the credential id is taken as the public key. Any bytes
        // after it are not read.
        var coseLen = CborMiniDecoder.MeasureSingleItem(tail);
        var coseBytes = tail[..coseLen].ToArray();

        return new ParsedAuthData(rpIdHash, userPresent, userVerified, signCount, credentialId, coseBytes);
    }

    private static (int Alg, ECParameters? Ec, RSAParameters? Rsa) ValidateAndParseCosePublicKey(byte[] coseBytes)
    {
        // Integer COSE labels: 1 holds the key type and 3 the algorithm. Negative labels hold the
        // key material read below.
        var map = CborMiniDecoder.DecodeIntKeyMap(coseBytes);
        var kty = Convert.ToInt32(map[1]);
        var alg = Convert.ToInt32(map[3]);

        // ES256 — ECDSA P-256 (alg -7, kty 2)
        if (kty == 2 && alg == -7)
        {
            if (!map.TryGetValue(-2, out var xObj) || xObj is not byte[] x ||
                !map.TryGetValue(-3, out var yObj) || yObj is not byte[] y)
            {
                throw new CryptographicException("Invalid COSE EC2 public key coordinates.");
            }

            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y }
            };
            // Building the key object makes the platform reject parameters it cannot import here,
            // at registration, rather than at first sign-in.
            using var testEc = ECDsa.Create(ecParams);
            return (alg, ecParams, null);
        }
        // RS256 — RSA PKCS#1 v1.5 (alg -257, kty 3)
        else if (kty == 3 && alg == -257)
        {
            if (!map.TryGetValue(-1, out var nObj) || nObj is not byte[] n ||
                !map.TryGetValue(-2, out var eObj) || eObj is not byte[] e)
            {
                throw new CryptographicException("Invalid COSE RSA public key parameters.");
            }

            var rsaParams = new RSAParameters
            {
                Modulus = n,
                Exponent = e
            };
            // As for EC, creating the RSA object forces the modulus and exponent through the
            // platform's import before the key is accepted.
            using var testRsa = RSA.Create(rsaParams);
            return (alg, null, rsaParams);
        }

        throw new CryptographicException($"Unsupported COSE key algorithm {alg} (kty={kty}). Supported: ES256 (-7) and RS256 (-257).");
    }

    private static bool VerifyCoseSignature(byte[] coseBytes, byte[] signedData, byte[] signature)
    {
        var (alg, ecParams, rsaParams) = ValidateAndParseCosePublicKey(coseBytes);

        if (alg == -7 && ecParams.HasValue)
        {
            using var ec = ECDsa.Create(ecParams.Value);
            // A leading 0x30 is taken as DER sequence form. Anything else, including an empty
            // signature, is read as fixed-width r‖s concatenation.
            var format = signature.Length > 0 && signature[0] == 0x30 ? DSASignatureFormat.Rfc3279DerSequence : DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
            return ec.VerifyData(signedData, signature, HashAlgorithmName.SHA256, format);
        }
        else if (alg == -257 && rsaParams.HasValue)
        {
            using var rsa = RSA.Create(rsaParams.Value);
            return rsa.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        // Reached only if parsing returned an algorithm with no matching parameters. Unsupported
        // keys have already thrown inside ValidateAndParseCosePublicKey.
        return false;
    }

    /// <summary>Sweep stale/expired ephemeral WebAuthn and Step-Up security challenges.</summary>
    private void CleanupExpired(DateTimeOffset? nowOverride = null)
    {
        // Each map is swept with the same clock, and then the size caps below are applied. A sweep
        // runs only when some method calls this, never on a timer.
        var now = nowOverride ?? DateTimeOffset.UtcNow;

        foreach (var kvp in _challenges)
        {
            if (kvp.Value.ExpiresAtUtc <= now)
            {
                _challenges.TryRemove(kvp.Key, out _);
            }
        }

        foreach (var kvp in _stepUpGrants)
        {
            if (kvp.Value.ExpiresAtUtc <= now)
            {
                _stepUpGrants.TryRemove(kvp.Key, out _);
            }
        }

        foreach (var kvp in _usedTotpWindows)
        {
            if (kvp.Value <= now)
            {
                _usedTotpWindows.TryRemove(kvp.Key, out _);
            }
        }

        foreach (var kvp in _sessions)
        {
            if (kvp.Value.ExpiresAtUtc <= now)
            {
                _sessions.TryRemove(kvp.Key, out _);
            }
        }

        foreach (var kvp in _revokedSessionHashes)
        {
            if (kvp.Value <= now)
            {
                _revokedSessionHashes.TryRemove(kvp.Key, out _);
            }
        }

        // Memory-pressure backstop: even with periodic expiry, a flood of requests could grow
        // these ephemeral maps faster than the sweep above reclaims them. Hard-cap each map,
        // evicting the entries closest to expiry. The caps are far above any plausible
        // legitimate load, so normal operation is unaffected.
        EnforceCap(_challenges, 10_000, v => v.ExpiresAtUtc);
        EnforceCap(_stepUpGrants, 10_000, v => v.ExpiresAtUtc);
        EnforceCap(_usedTotpWindows, 20_000, v => v);
        EnforceCap(_sessions, 50_000, v => v.ExpiresAtUtc);
        EnforceCap(_revokedSessionHashes, 50_000, v => v);
    }

    private static void EnforceCap<TValue>(
        ConcurrentDictionary<string, TValue> dict,
        int maxCount,
        Func<TValue, DateTimeOffset> getExpiry)
    {
        if (dict.Count <= maxCount)
        {
            return;
        }

        // Example: 10,050 challenges against a cap of 10,000 gives 50 + 256 = 306 removals,
        // leaving 9,744. The removed entries are the ones with the earliest expiry.
        var excess = Math.Max(dict.Count - maxCount + 256, 256);
        foreach (var victim in dict.OrderBy(x => getExpiry(x.Value)).Take(excess))
        {
            dict.TryRemove(victim.Key, out _);
        }
    }

    /// <summary>
    /// Standard base64 with its '=' padding stripped and '+' and '/' swapped for '-' and '_'.
    /// </summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Base64UrlDecode(string b64Url)
    {
        // Hard size cap to prevent DoS/OutOfMemory via gigantic strings (e.g. 100 MiB WebAuthn response)
        if (b64Url.Length > 131_072) // 128 KiB
        {
            throw new CryptographicException("WebAuthn Base64Url payload exceeds maximum allowed size (128 KiB).");
        }

        // Example: a 22-character input has remainder 2, so "==" is appended to make 24
        // characters, which decode to 16 bytes. Remainder 1 gets no padding, and FromBase64String
        // throws FormatException.
        var s = b64Url.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Awaits a fire-and-forget task only so its exception is observed. Every failure is swallowed.
    /// </summary>
    internal static async Task ObserveFaultAsync(Task t)
    {
        try
        {
            await t.ConfigureAwait(false);
        }
        catch
        {
        }
    }

    // ---------------------------------------------------------------------
    // Session records
    // ---------------------------------------------------------------------

    /// <summary>Payload of a signed session token; any node holding the signing key can validate it.</summary>
    private sealed record SignedSessionPayload(
        [property: JsonPropertyName("P")] Guid PrincipalId2,
        [property: JsonPropertyName("T")] Guid TenantId2,
        [property: JsonPropertyName("R")] int Role2,
        [property: JsonPropertyName("M")] bool MfaVerified2,
        long Iat,
        long Exp,
        string Jti,
        bool Stay = false);

    /// <summary>
    /// The validated view of a session that callers receive, whether it was rebuilt from a signed
    /// token or read from this node's cache.
    /// </summary>
    public sealed record SessionGrant(
        Guid PrincipalId,
        Guid TenantId,
        AdminRole Role,
        bool MfaVerified,
        DateTimeOffset ExpiresAtUtc,
        bool StaySignedIn = false);

    // ---------------------------------------------------------------------
    // Records
    // ---------------------------------------------------------------------

    private sealed record PendingChallenge(
        Guid? PrincipalId,
        string ChallengeBase64Url,
        string RpId,
        bool IsRegistration,
        string? Purpose,
        DateTimeOffset ExpiresAtUtc);

    /// <summary>
    /// Serialised into the cluster store as JSON. ViaPassword marks grants obtained by re-entering
    /// the password rather than through TOTP or a passkey.
    /// </summary>
    private sealed record IssuedStepUpGrant(
        Guid PrincipalId,
        string Purpose,
        DateTimeOffset ExpiresAtUtc,
        bool ViaPassword = false);

    /// <summary>
    /// CredentialId and CredentialPublicKeyCose are filled only when parsing registration data.
    /// Sign-in parsing leaves both null.
    /// </summary>
    private sealed record ParsedAuthData(
        byte[] RpIdHash,
        bool UserPresent,
        bool UserVerified,
        uint SignCount,
        byte[]? CredentialId,
        byte[]? CredentialPublicKeyCose);
}
