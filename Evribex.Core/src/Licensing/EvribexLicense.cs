/*
 * Checks signed license tokens and authority-signed heartbeat replies, and turns a token plus the
 * current mailbox count into a license snapshot or an order quote. Evaluate passes the token to
 * TryVerifyTokenCore, which rebuilds the 32-byte Ed25519 authority key from XOR-masked constants.
 * That key is checked against a stored SHA-256 anchor before VerifyEd25519WithNegativeCanary
 * checks the signature. EvaluateCore then chooses one state in a fixed order: integrity fallback,
 * no token (Community), invalid token, revoked, bound to another cluster, active, grace, expired.
 * Every snapshot it returns falls back to the Community allowance of CommunityFreeMailboxes
 * accounts whenever a paid state does not apply. The only shared mutable state is the static
 * integration-test key, which overrides the built-in key for token checks only.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Evribex.Core.Licensing;

public static class EvribexLicense
{
    /// <summary>
    /// Written into every snapshot's PortalBaseUrl and used as the base of the default pricing link
    /// in BuildOrderQuote.
    /// </summary>
    public const string OfficialPortalUrl = "https://evribex.com";
    /// <summary>
    /// TryVerifyTokenCore compares this prefix ordinally, so it is case-sensitive. The text after
    /// it must be "&lt;payload&gt;.&lt;signature&gt;", both in Base64Url.
    /// </summary>
    public const string TokenPrefix = "sml1.";
    /// <summary>
    /// Always the first field of the pipe-separated heartbeat message that the authority signs.
    /// </summary>
    public const string HeartbeatEnvelopeVersion = "smlhb1";
    /// <summary>
    /// The allowance used when there is no token or it is invalid, revoked or expired. It is also
    /// the floor for the accounts a paid license covers, through Math.Max in EvaluateCore.
    /// </summary>
    public const int CommunityFreeMailboxes = 10;
    public const int FreeArchivedMailboxes = 10;
    public const int MinimumEnterpriseMailboxes = 11;
    public const int MinimumBusinessMailboxes = 11;
    public const int MinimumEnterpriseTierMailboxes = 15;
    public const int CustomBrandingMinMailboxes = 250;
    /// <summary>
    /// Reported as the allowed count when a trial key carries zero or fewer licensed mailboxes.
    /// </summary>
    public const int UnlimitedMailboxes = 1_000_000;
    /// <summary>
    /// Used only in display and status texts, not in any date calculation.
    /// </summary>
    public const int TrialDays = 30;
    public const string EnterpriseRequestUrlDe = "https://evribex.com/de/enterprise-anfrage/";
    public const string EnterpriseRequestUrlEn = "https://evribex.com/enterprise-request/";
    /// <summary>
    /// Added to ExpiresAtUtc to get the end of the grace period for non-trial keys. Trial keys get
    /// no grace period.
    /// </summary>
    public const int GracePeriodDays = 14;

    /// <summary>
    /// The encoded shards. XOR-ing each one with the KeyMask of the same index gives one
    /// little-endian 8-byte quarter of the authority public key.
    /// </summary>
    private const ulong KeyShard0Enc = 7527131319003808290UL;
    private const ulong KeyShard1Enc = 5704845840089349483UL;
    private const ulong KeyShard2Enc = 4581623747420084274UL;
    private const ulong KeyShard3Enc = 1506355624633734119UL;

    /// <summary>
    /// The masks that pair with KeyShard0Enc to KeyShard3Enc. Changing either constant of a pair
    /// changes the rebuilt key, and the anchor check then rejects it.
    /// </summary>
    private const ulong KeyMask0 = 6169455933871631201UL;
    private const ulong KeyMask1 = 7796251617886494255UL;
    private const ulong KeyMask2 = 2441583942004167963UL;
    private const ulong KeyMask3 = 4578862112735469765UL;

    /// <summary>
    /// The SHA-256 of the rebuilt 32-byte key, split into four little-endian ulongs.
    /// TryReconstructAuthorityKey compares the hash against these values field by field.
    /// </summary>
    private const ulong AnchorSha0 = 13400133576099335350UL;
    private const ulong AnchorSha1 = 6442845495001870882UL;
    private const ulong AnchorSha2 = 17904517997530490220UL;
    private const ulong AnchorSha3 = 11243303510558224313UL;

    /// <summary>
    /// Static and shared by every caller in the process. While it is set, TryVerifyTokenCore uses a
    /// copy of it in place of the built-in key. Heartbeat verification never reads it.
    /// </summary>
    private static byte[]? s_integrationTestAuthorityKey;

    /// <summary>
    /// The tier text is trimmed and matched case-insensitively. Null, empty or unknown text all map
    /// to Business. For example, " Trial " gives Trial, and "gold" gives Business.
    /// </summary>
    public static LicenseTier ResolveTier(SignedLicensePayload payload)
    {
        var tier = payload.Tier?.Trim();
        // A payload with no tier is treated as a Business license rather than rejected.
        if (string.IsNullOrEmpty(tier))
            return LicenseTier.Business;

        return tier.ToLowerInvariant() switch
        {
            "free" => LicenseTier.Free,
            "enterprise" => LicenseTier.Enterprise,
            "trial" => LicenseTier.Trial,
            _ => LicenseTier.Business
        };
    }

    /// <summary>
    /// Decides whether the Microsoft protocol add-on is unlocked for a payload.
    /// </summary>
    public static bool ResolveMsProtocols(SignedLicensePayload payload)
    {
        // When the tier field is blank, the MsProtocols flag is ignored. The add-on is on exactly
        // when ExchangeAccounts is positive.
        if (string.IsNullOrWhiteSpace(payload.Tier))
            return payload.ExchangeAccounts > 0;

        // When a tier is given, a missing (null) MsProtocols flag counts as false.
        if (!(payload.MsProtocols ?? false))
            return false;

        var tier = ResolveTier(payload);

        // The flag alone is not enough. Only the Enterprise and Trial tiers may unlock the add-on,
        // so a Business payload with MsProtocols=true still returns false.
        return tier == LicenseTier.Enterprise ||
               tier == LicenseTier.Trial;
    }

    /// <summary>
    /// Returns the mailbox count the key covers, before the Community floor is applied.
    /// </summary>
    public static int ResolveLicensedMailboxes(SignedLicensePayload payload, out bool unlimited)
    {
        // Unlimited requires both a Trial tier and a count of zero or less. A Business payload
        // with 0 mailboxes is not unlimited; TryVerifyTokenCore rejects such a payload anyway.
        unlimited = payload.LicensedMailboxes <= 0 &&
                    ResolveTier(payload) == LicenseTier.Trial;

        return unlimited
            ? UnlimitedMailboxes
            : payload.LicensedMailboxes;
    }

    /// <summary>
    /// Returns true only when the payload names a cluster that differs from this deployment.
    /// </summary>
    public static bool IsBoundToOtherCluster(SignedLicensePayload payload, Guid deploymentId)
    {
        var clusterId = payload.ClusterId?.Trim();

        // A missing or blank ClusterId means the key is not bound, so it is accepted on any
        // deployment.
        if (string.IsNullOrEmpty(clusterId))
            return false;

        // A ClusterId that is not a valid GUID counts as bound to another cluster, so such a key
        // is never accepted here.
        return !Guid.TryParse(clusterId, out var payloadClusterId) ||
               payloadClusterId != deploymentId;
    }

    /// <summary>
    /// Rebuilds the authority key into a fresh array and verifies it against the SHA-256 anchor. On
    /// a mismatch it returns false with an all-zero array. Callers own the array and zero it after
    /// use.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TryReconstructAuthorityKey(out byte[] pubKey32)
    {
        pubKey32 = new byte[32];
        // Each quarter of the key is the shard XOR its mask. The results are written little-endian
        // into consecutive 8-byte slots 0, 8, 16 and 24.
        ulong m0 = KeyShard0Enc ^ KeyMask0;
        ulong m1 = KeyShard1Enc ^ KeyMask1;
        ulong m2 = KeyShard2Enc ^ KeyMask2;
        ulong m3 = KeyShard3Enc ^ KeyMask3;

        BinaryPrimitives.WriteUInt64LittleEndian(pubKey32.AsSpan(0, 8), m0);
        BinaryPrimitives.WriteUInt64LittleEndian(pubKey32.AsSpan(8, 8), m1);
        BinaryPrimitives.WriteUInt64LittleEndian(pubKey32.AsSpan(16, 8), m2);
        BinaryPrimitives.WriteUInt64LittleEndian(pubKey32.AsSpan(24, 8), m3);

        // The hash lives on the stack, so no heap copy of it remains after the method returns.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(pubKey32, hash);

        // The hash is read back with the same little-endian layout in which the anchor constants
        // are stored.
        ulong h0 = BinaryPrimitives.ReadUInt64LittleEndian(hash.Slice(0, 8));
        ulong h1 = BinaryPrimitives.ReadUInt64LittleEndian(hash.Slice(8, 8));
        ulong h2 = BinaryPrimitives.ReadUInt64LittleEndian(hash.Slice(16, 8));
        ulong h3 = BinaryPrimitives.ReadUInt64LittleEndian(hash.Slice(24, 8));

        // All four words must match. A single differing bit in any shard or mask fails the check.
        if (h0 != AnchorSha0 || h1 != AnchorSha1 || h2 != AnchorSha2 || h3 != AnchorSha3)
        {
            // The rejected key bytes are wiped before the array goes back to the caller.
            CryptographicOperations.ZeroMemory(pubKey32);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Produces a deterministic 32-byte key per deployment for sealing local state. The same
    /// deployment ID always yields the same key as long as the authority key rebuilds.
    /// </summary>
    public static byte[] DeriveLocalStateSealKey(Guid deploymentId)
    {
        if (!TryReconstructAuthorityKey(out var pubKey))
        {
            // If the anchor check fails, the result depends only on the deployment GUID. A key
            // derived this way differs from the normal one, so state sealed in one mode cannot be
            // opened in the other.
            return SHA256.HashData(deploymentId.ToByteArray());
        }

        // The 64-byte input is: authority key in bytes 0 to 31, deployment GUID in bytes 32 to 47,
        // and 16 salt bytes in bytes 48 to 63.
        Span<byte> material = stackalloc byte[64];
        pubKey.AsSpan().CopyTo(material.Slice(0, 32));
        // TryWriteBytes writes the same 16-byte layout as Guid.ToByteArray, so both branches hash
        // the GUID in the same byte order.
        deploymentId.TryWriteBytes(material.Slice(32, 16));

        ReadOnlySpan<byte> salt = "sm-seal-v2-iqmeta"u8;
        // Only the first 16 bytes of the salt literal fit and are used. Its last byte never
        // reaches the hash.
        salt.Slice(0, 16).CopyTo(material.Slice(48, 16));

        // The key copy in the local array is wiped. The stack material is only hashed.
        CryptographicOperations.ZeroMemory(pubKey);
        return SHA256.HashData(material);
    }

    /// <summary>
    /// Inspects the IL of the verification methods of this class through reflection. It fails
    /// closed: any missing method, any IL that is too short or in a rejected shape, and any
    /// exception all return false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool VerifyRuntimeIntegrity()
    {
        try
        {
            var type = typeof(EvribexLicense);

            // 1. Reject methods whose IL starts by returning true right away
            string[] methodsToScan = { 
                "TryVerifyToken", "TryVerifyTokenCore", "Evaluate", "EvaluateCore", 
                "VerifyEd25519WithNegativeCanary", "TryVerifyHeartbeatEnvelope", "TryVerifyHeartbeatEnvelopeCore" 
            };
            // Every one of the seven names must resolve as a static method. A rename or removal of
            // any of them makes every token check fail.
            foreach (var methodName in methodsToScan)
            {
                var method = type.GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (method == null)
                    return false;

                var body = method.GetMethodBody();
                // Methods without a managed body return null here and are skipped instead of
                // rejected.
                if (body != null)
                {
                    var il = body.GetILAsByteArray();
                    // Any body shorter than 8 bytes is rejected before the opcode checks, which
                    // read only the first three bytes.
                    if (il == null || il.Length < 8)
                        return false;

                    // 0x17 0x2A is ldc.i4.1 followed by ret, a body that returns true at once.
                    if (il[0] == 0x17 && il[1] == 0x2A)
                        return false;

                    // The same shape with a leading nop (0x00), ending in either ret (0x2A) or
                    // br.s (0x2B).
                    if (il[0] == 0x00 && il[1] == 0x17 && (il[2] == 0x2A || il[2] == 0x2B))
                        return false;
                }
            }

            // 2. Reject critical methods whose IL body is suspiciously short
            var criticalMethods = new[]
            {
                "TryVerifyTokenCore",
                "EvaluateCore",
                "VerifyEd25519WithNegativeCanary",
                "TryVerifyHeartbeatEnvelopeCore"
            };
            // A second pass with a stricter size floor. Each of these four methods must have at
            // least 64 bytes of IL.
            foreach (var methodName in criticalMethods)
            {
                var method = type.GetMethod(methodName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Unlike the first pass, a missing method here is skipped rather than rejected;
                // the first pass has already required all of these names.
                var body = method?.GetMethodBody();
                if (body != null)
                {
                    var il = body.GetILAsByteArray();
                    if (il != null && il.Length < 64)
                        return false;
                }
            }

            return true;
        }
        catch
        {
            // Reflection failures are treated as a failed check rather than passed on to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Verifies an Ed25519 signature only after making sure the verifier rejects a deliberately
    /// damaged copy of it. A verifier that accepts the damaged copy makes the whole call return
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool VerifyEd25519WithNegativeCanary(
        ReadOnlySpan<byte> pubKey32,
        ReadOnlySpan<byte> message,
        ReadOnlySpan<byte> sig64)
    {
        // Wrong key or signature lengths, and an empty message, fail without calling the signer.
        if (pubKey32.Length != 32 || sig64.Length != 64 || message.IsEmpty)
            return false;

        byte[] pubKeyArray = pubKey32.ToArray();
        byte[] messageArray = message.ToArray();
        byte[] sigArray = sig64.ToArray();

        // The damage goes into a clone, so the real signature bytes stay intact for the second
        // check.
        byte[] corruptedSig = (byte[])sigArray.Clone();

        Span<byte> faultInject = stackalloc byte[2];
        // Two random bytes choose where the signature is damaged and how, so the damage differs on
        // each call.
        RandomNumberGenerator.Fill(faultInject);

        // Masking with 0x3F gives a byte index from 0 to 63, always inside the 64-byte signature.
        int bitIdx = faultInject[0] & 0x3F;
        // Forcing the low bit makes the mask odd, so it is never zero and always changes the
        // chosen byte. For example, the bytes {0xC5, 0x10} give index 5 and mask 0x11.
        byte xorMask = (byte)((faultInject[1] & 0xFE) | 0x01);

        corruptedSig[bitIdx] ^= xorMask;

        // One parameter object serves both signers, so both checks use the same key.
        var pubParams = new Ed25519PublicKeyParameters(pubKeyArray, 0);

        // The damaged signature is checked first, on its own signer over the same message bytes.
        var signerCorrupted = new Ed25519Signer();
        signerCorrupted.Init(false, pubParams);
        signerCorrupted.BlockUpdate(messageArray, 0, messageArray.Length);
        bool failCheck = signerCorrupted.VerifySignature(corruptedSig);

        if (failCheck)
        {
            return false;
        }

        // A new signer is built for the real check, so no state carries over from the canary
        // check.
        var signerReal = new Ed25519Signer();
        signerReal.Init(false, pubParams);
        signerReal.BlockUpdate(messageArray, 0, messageArray.Length);
        return signerReal.VerifySignature(sigArray);
    }

    /// <summary>
    /// Sets or clears the key that token checks prefer over the built-in one. Only a 32-byte array
    /// is stored, and it is stored as a copy. Null or any other length clears the override.
    /// </summary>
    internal static void UseIntegrationTestAuthorityKey(byte[]? publicKey32)
    {
        s_integrationTestAuthorityKey = publicKey32 is { Length: 32 }
            ? (byte[])publicKey32.Clone()
            : null;
    }

    /// <summary>
    /// Public entry point. It always uses the integration-test key if one is set, or else the
    /// built-in authority key.
    /// </summary>
    public static bool TryVerifyToken(
        string rawToken,
        out SignedLicensePayload? payload,
        out string? error)
    {
        return TryVerifyTokenCore(rawToken, out payload, out error, null);
    }

    /// <summary>
    /// Same as TryVerifyToken, but a 32-byte key passed here takes priority even over the
    /// integration-test key.
    /// </summary>
    internal static bool TryVerifyTokenForUnitTest(
        string rawToken,
        out SignedLicensePayload? payload,
        out string? error,
        byte[]? unitTestPublicKey32)
    {
        return TryVerifyTokenCore(rawToken, out payload, out error, unitTestPublicKey32);
    }

    /// <summary>
    /// Checks, in this order: runtime integrity, token shape, key, signature, and then payload
    /// contents. On every failure path it returns false with payload null and a message in error.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool TryVerifyTokenCore(
        string rawToken,
        out SignedLicensePayload? payload,
        out string? error,
        byte[]? unitTestPublicKeyOverride)
    {
        payload = null;
        error = null;

        // The IL scan runs again on every call, including the calls that come from EvaluateCore.
        if (!VerifyRuntimeIntegrity())
        {
            error = "Runtime integrity check failed.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(rawToken))
        {
            error = "Token is empty.";
            return false;
        }

        // Surrounding whitespace is removed before the prefix and length checks, so the
        // 4096-character limit applies to the trimmed token.
        var token = rawToken.Trim();

        if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal) ||
            token.Length > 4096)
        {
            error = "Unrecognized license token prefix (expected sml1.*).";
            return false;
        }

        var body = token[TokenPrefix.Length..];
        // The first dot after the prefix separates payload from signature. The signature part is
        // not checked for further dots here; Base64 decoding would reject it.
        var dotIndex = body.IndexOf('.');

        // Both parts must be non-empty. For example, "sml1..x" and "sml1.abc." are both rejected.
        if (dotIndex <= 0 || dotIndex >= body.Length - 1)
        {
            error = "Malformed license token structure.";
            return false;
        }

        var payloadBase64 = body[..dotIndex];
        var signatureBase64 = body[(dotIndex + 1)..];

        byte[] signatureBytes;
        byte[] publicKeyBytes;

        try
        {
            signatureBytes = Base64UrlDecode(signatureBase64);

            // With no explicit key, a private clone of the integration-test key is used if one is
            // set. The clone then counts as an override, so it is not zeroed later.
            unitTestPublicKeyOverride ??= (byte[]?)s_integrationTestAuthorityKey?.Clone();
            if (unitTestPublicKeyOverride is not null)
            {
                publicKeyBytes = unitTestPublicKeyOverride;
            }
            else if (!TryReconstructAuthorityKey(out publicKeyBytes))
            {
                error = "Authority public key integrity anchor mismatch.";
                return false;
            }
        }
        catch
        {
            // Base64 decoding errors in the signature land here. The message always names the
            // signature.
            error = "Invalid Base64 encoding in license signature.";
            return false;
        }

        // A decoded signature of any length other than 64 bytes is rejected before verification.
        if (signatureBytes.Length != 64 || publicKeyBytes.Length != 32)
        {
            error = "Invalid Ed25519 signature length.";
            return false;
        }

        // The signature covers the ASCII bytes of the payload's Base64Url text, not the decoded
        // JSON. Re-encoding the same JSON in another way would invalidate the signature.
        var messageBytes = Encoding.ASCII.GetBytes(payloadBase64);
        var signatureVerified = VerifyEd25519WithNegativeCanary(
            publicKeyBytes.AsSpan(), messageBytes.AsSpan(), signatureBytes.AsSpan());

        // Only the rebuilt built-in key is wiped. Override arrays belong to the caller or are
        // private clones.
        if (unitTestPublicKeyOverride is null)
        {
            CryptographicOperations.ZeroMemory(publicKeyBytes);
        }

        if (!signatureVerified)
        {
            error = "Ed25519 cryptographic signature verification failed.";
            return false;
        }

        try
        {
            // The JSON is parsed only after the signature has passed, so unsigned input never
            // reaches the deserializer.
            payload = JsonSerializer.Deserialize<SignedLicensePayload>(
                Base64UrlDecode(payloadBase64));
        }
        catch
        {
            error = "Failed to parse signed license payload.";
            return false;
        }

        // A signed payload is still rejected if it is null, has negative mailboxes, or lacks
        // AccountEmail. Zero mailboxes is allowed only for the Trial tier.
        if (payload is null ||
            payload.LicensedMailboxes < 0 ||
            (payload.LicensedMailboxes == 0
                && ResolveTier(payload) != LicenseTier.Trial) ||
            string.IsNullOrWhiteSpace(payload.AccountEmail))
        {
            payload = null;
            error = "Signed license payload is incomplete.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Public entry point for heartbeat checks, always against the built-in authority key.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryVerifyHeartbeatEnvelope(
        string expectedClientNonce,
        Guid expectedDeploymentId,
        Guid expectedLicenseId,
        int totalMailboxes,
        bool isRevoked,
        long serverUnixSeconds,
        string? updatedLicenseToken,
        string? responseSignatureBase64Url,
        out string? error)
    {
        return TryVerifyHeartbeatEnvelopeCore(
            expectedClientNonce,
            expectedDeploymentId,
            expectedLicenseId,
            totalMailboxes,
            isRevoked,
            serverUnixSeconds,
            updatedLicenseToken,
            responseSignatureBase64Url,
            null,
            out error);
    }

    /// <summary>
    /// Same as TryVerifyHeartbeatEnvelope with an explicit test key. The static integration-test
    /// key is not consulted on this path.
    /// </summary>
    internal static bool TryVerifyHeartbeatEnvelopeForUnitTest(
        string expectedClientNonce,
        Guid expectedDeploymentId,
        Guid expectedLicenseId,
        int totalMailboxes,
        bool isRevoked,
        long serverUnixSeconds,
        string? updatedLicenseToken,
        string? responseSignatureBase64Url,
        byte[]? unitTestPublicKey32,
        out string? error)
    {
        return TryVerifyHeartbeatEnvelopeCore(
            expectedClientNonce,
            expectedDeploymentId,
            expectedLicenseId,
            totalMailboxes,
            isRevoked,
            serverUnixSeconds,
            updatedLicenseToken,
            responseSignatureBase64Url,
            unitTestPublicKey32,
            out error);
    }

    /// <summary>
    /// Rebuilds the exact text the authority is expected to have signed from the caller's expected
    /// values and the reported server fields, then verifies the signature over it. Any value that
    /// differs from what the authority signed fails verification.
    /// </summary>
    private static bool TryVerifyHeartbeatEnvelopeCore(
        string expectedClientNonce,
        Guid expectedDeploymentId,
        Guid expectedLicenseId,
        int totalMailboxes,
        bool isRevoked,
        long serverUnixSeconds,
        string? updatedLicenseToken,
        string? responseSignatureBase64Url,
        byte[]? unitTestPublicKeyOverride,
        out string? error)
    {
        error = null;

        // The client nonce must be at least 16 characters. It is embedded as given, without
        // trimming.
        if (string.IsNullOrWhiteSpace(expectedClientNonce) || expectedClientNonce.Length < 16)
        {
            error = "Invalid client challenge nonce.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(responseSignatureBase64Url))
        {
            error = "Missing Ed25519 heartbeat response signature (possible simulated license server).";
            return false;
        }

        // Server timestamps below 1_700_000_000 are rejected before any cryptography runs.
        if (serverUnixSeconds < 1_700_000_000)
        {
            error = "Invalid authority timestamp.";
            return false;
        }

        byte[] signatureBytes;

        try
        {
            // Only surrounding whitespace is trimmed. Signature length is not checked here; the
            // verifier returns false for anything other than 64 bytes.
            signatureBytes = Base64UrlDecode(responseSignatureBase64Url.Trim());
        }
        catch
        {
            error = "Malformed heartbeat signature.";
            return false;
        }

        byte[] publicKeyBytes;

        if (unitTestPublicKeyOverride is not null)
        {
            publicKeyBytes = unitTestPublicKeyOverride;
        }
        else if (!TryReconstructAuthorityKey(out publicKeyBytes))
        {
            error = "Authority public key integrity anchor mismatch.";
            return false;
        }

        // The updated token enters the message as the lowercase hex SHA-256 of its trimmed ASCII
        // bytes. A missing or blank token becomes the literal "none".
        var tokenHash = string.IsNullOrWhiteSpace(updatedLicenseToken)
            ? "none"
            : Convert.ToHexStringLower(SHA256.HashData(
                Encoding.ASCII.GetBytes(updatedLicenseToken.Trim())));

        // Invariant culture keeps the numbers free of locale formatting, and the :D format gives
        // hyphenated GUIDs. An example message is
        // "smlhb1|<nonce>|<deployment-guid>|<license-guid>|25|0|<seconds>|none".
        var message = string.Create(
            CultureInfo.InvariantCulture,
            $"{HeartbeatEnvelopeVersion}|{expectedClientNonce}|{expectedDeploymentId:D}|{expectedLicenseId:D}|{totalMailboxes}|{(isRevoked ? 1 : 0)}|{serverUnixSeconds}|{tokenHash}");

        // Unlike token checks, the heartbeat message is encoded as UTF-8.
        var verified = VerifyEd25519WithNegativeCanary(
            publicKeyBytes.AsSpan(),
            Encoding.UTF8.GetBytes(message),
            signatureBytes.AsSpan());

        // As in token checks, only the rebuilt built-in key is wiped; a caller-supplied key is
        // left alone.
        if (unitTestPublicKeyOverride is null)
        {
            CryptographicOperations.ZeroMemory(publicKeyBytes);
        }

        if (!verified)
        {
            error =
                "Heartbeat Ed25519 challenge-response signature failed (untrusted or simulated license server rejected).";
            return false;
        }

        return true;
    }

    /// <param name="monotonicHighWatermarkUtc">
    /// Höchste jemals beobachtete UTC-Zeit. Liegt sie mehr als zwei Stunden nach der aktuellen
    /// Uhrzeit, wird sie als Bewertungszeitpunkt verwendet.
    /// </param>
    public static LicenseEvaluationSnapshot Evaluate(
        string? rawToken,
        int activeUserMailboxes,
        Guid deploymentId,
        DateTimeOffset? monotonicHighWatermarkUtc = default,
        bool isRevokedTombstone = false)
    {
        // Passes no clock override and no test key, so evaluation uses the real UTC clock and the
        // normal key selection.
        return EvaluateCore(
            rawToken,
            activeUserMailboxes,
            deploymentId,
            nowOverride: null,
            monotonicHighWatermarkUtc,
            isRevokedTombstone,
            null);
    }

    /// <summary>
    /// Lets tests fix "now" and supply the verification key.
    /// </summary>
    internal static LicenseEvaluationSnapshot EvaluateForUnitTest(
        string? rawToken,
        int activeUserMailboxes,
        Guid deploymentId,
        DateTimeOffset? nowOverride,
        byte[] unitTestPublicKey32,
        DateTimeOffset? monotonicHighWatermarkUtc = default,
        bool isRevokedTombstone = false)
    {
        return EvaluateCore(
            rawToken,
            activeUserMailboxes,
            deploymentId,
            nowOverride,
            monotonicHighWatermarkUtc,
            isRevokedTombstone,
            unitTestPublicKey32);
    }

    /// <summary>
    /// Turns the token and the mailbox count into exactly one snapshot. Every early return goes
    /// through WithFreeTier.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LicenseEvaluationSnapshot EvaluateCore(
        string? rawToken,
        int activeUserMailboxes,
        Guid deploymentId,
        DateTimeOffset? nowOverride,
        DateTimeOffset? monotonicHighWatermarkUtc,
        bool isRevokedTombstone,
        byte[]? unitTestPublicKeyOverride)
    {
        var now = nowOverride ?? DateTimeOffset.UtcNow;
        // All expiry comparisons use effectiveNow. It starts at the clock time and can only move
        // forward in the steps below.
        var effectiveNow = now;

        // A high watermark more than two hours ahead replaces the clock time. For example, with
        // now at 10:00 and a watermark of 13:00, evaluation runs at 13:00; a watermark of 11:30 is
        // ignored.
        if (monotonicHighWatermarkUtc is { } hw &&
            hw > now.AddHours(2))
        {
            effectiveNow = hw;
        }

        // Every returned snapshot reports CommunityFreeMailboxes as FreeMailboxes, whatever the
        // branch builds.
        LicenseEvaluationSnapshot WithFreeTier(LicenseEvaluationSnapshot snapshot) =>
            snapshot with { FreeMailboxes = CommunityFreeMailboxes };

        // This check runs before even the no-token case. A failed integrity check therefore yields
        // an InvalidToken fallback instead of the normal Community state.
        if (!VerifyRuntimeIntegrity())
        {
            return WithFreeTier(BuildFallbackSnapshot(
                LicenseStateKind.InvalidToken,
                activeUserMailboxes,
                deploymentId,
                "Laufzeit-Integritätsprüfung fehlgeschlagen (Fallback: Community).", CommunityFreeMailboxes));
        }

        if (string.IsNullOrWhiteSpace(rawToken))
        {
            // With the allowance of 10: 9 accounts can still create a mailbox; 10 can neither
            // create nor count as over quota; 11 is over quota.
            var belowFreeAllowance = activeUserMailboxes < CommunityFreeMailboxes;
            var overFreeAllowance = activeUserMailboxes > CommunityFreeMailboxes;
            // Exactly 10 accounts already shows the "exhausted" text, because only counts strictly
            // below the allowance get the "active" text.
            var message = belowFreeAllowance
                ? $"Community aktiv ({activeUserMailboxes} / {CommunityFreeMailboxes} kostenlose Konten belegt)."
                : $"Kostenloses Kontingent ({CommunityFreeMailboxes} Konten) ausgeschöpft. Bestehender Mailverkehr läuft uneingeschränkt weiter; für weitere Konten wird eine Lizenz für die Gesamtzahl benötigt (ab {MinimumEnterpriseMailboxes} Konten).";

            return WithFreeTier(new LicenseEvaluationSnapshot(
                State: LicenseStateKind.Free,
                PlanName: "Community (Free)",
                AccountEmail: null,
                LicenseId: null,
                Version: 0,
                ActiveUserMailboxes: activeUserMailboxes,
                EffectiveAllowedMailboxes: CommunityFreeMailboxes,
                PurchasedMailboxes: 0,
                IssuedAtUtc: null,
                ExpiresAtUtc: null,
                GraceEndsAtUtc: null,
                GraceDaysRemaining: 0,
                IsOverQuota: overFreeAllowance,
                CanCreateMailbox: belowFreeAllowance,
                StatusMessage: message,
                DeploymentId: deploymentId,
                PortalBaseUrl: OfficialPortalUrl,
                FreeMailboxes: CommunityFreeMailboxes,
                ExchangeAddonAccounts: 0,
                PurchasedExchangeAddonAccounts: 0,
                Tier: LicenseTier.Free,
                KeyTier: null,
                MailboxesUnlimited: false,
                MsProtocolsUntilUtc: null,
                MsProtocolsUnlocked: false,
                BoundClusterId: null,
                LicensedArchivedMailboxes: 0));
        }

        // Verification errors are folded into the fallback message, and the verifier's error text
        // is shown to the user.
        if (!TryVerifyTokenCore(rawToken, out var payload, out var verifyError, unitTestPublicKeyOverride) ||
            payload is null)
        {
            return WithFreeTier(BuildFallbackSnapshot(
                LicenseStateKind.InvalidToken,
                activeUserMailboxes,
                deploymentId,
                $"Lizenzsignatur ungültig ({verifyError}). Server läuft sicher im Community-Fallback ({CommunityFreeMailboxes} Konten).", CommunityFreeMailboxes));
        }

        var tier = ResolveTier(payload);

        // A revoked key is checked before cluster binding and expiry, so it reports Revoked even
        // if it is expired or bound elsewhere. It keeps its identity fields but grants only the
        // Community allowance.
        if (isRevokedTombstone)
        {
            return WithFreeTier(new LicenseEvaluationSnapshot(
                State: LicenseStateKind.Revoked,
                PlanName: $"{payload.PlanName} (Widerrufen)",
                AccountEmail: payload.AccountEmail,
                LicenseId: payload.LicenseId,
                Version: payload.Version,
                ActiveUserMailboxes: activeUserMailboxes,
                EffectiveAllowedMailboxes: CommunityFreeMailboxes,
                PurchasedMailboxes: 0,
                IssuedAtUtc: payload.IssuedAtUtc,
                ExpiresAtUtc: payload.ExpiresAtUtc,
                GraceEndsAtUtc: null,
                GraceDaysRemaining: 0,
                IsOverQuota: activeUserMailboxes > CommunityFreeMailboxes,
                CanCreateMailbox: activeUserMailboxes < CommunityFreeMailboxes,
                StatusMessage:
                    $"Lizenz für {payload.AccountEmail} wurde von der Lizenzstelle widerrufen. Anmelden können " +
                    $"sich nur noch die {CommunityFreeMailboxes} ältesten Benutzerkonten; bitte neuen " +
                    $"Lizenzschlüssel auf evribex.com abrufen.",
                DeploymentId: deploymentId,
                PortalBaseUrl: OfficialPortalUrl,
                FreeMailboxes: CommunityFreeMailboxes,
                ExchangeAddonAccounts: 0,
                PurchasedExchangeAddonAccounts: 0,
                Tier: LicenseTier.Free,
                KeyTier: tier,
                MailboxesUnlimited: false,
                MsProtocolsUntilUtc: null,
                MsProtocolsUnlocked: false,
                BoundClusterId: null,
                LicensedArchivedMailboxes: 0));
        }

        // A key bound to another cluster falls back to Community. It keeps KeyTier and the raw
        // ClusterId so the UI can show what the key was meant for.
        if (IsBoundToOtherCluster(payload, deploymentId))
        {
            return WithFreeTier(BuildFallbackSnapshot(
                LicenseStateKind.InvalidToken,
                activeUserMailboxes,
                deploymentId,
                $"Der Lizenzschlüssel ist an einen anderen Server gebunden (Cluster-ID {payload.ClusterId}, dieser Server {deploymentId:D}). Server läuft im Community-Fallback ({CommunityFreeMailboxes} Konten).", CommunityFreeMailboxes) with
            {
                KeyTier = tier,
                BoundClusterId = payload.ClusterId
            });
        }

        // An issue date more than two hours past effectiveNow moves evaluation forward to that
        // date. This can only shorten the remaining license time.
        if (payload.IssuedAtUtc > effectiveNow.AddHours(2))
        {
            effectiveNow = payload.IssuedAtUtc;
        }

        var licensedMailboxes = ResolveLicensedMailboxes(payload, out var unlimited);
        // Paid keys never cover fewer than the free allowance. For example, a key for 5 mailboxes
        // still covers 10, and a trial with unlimited mailboxes covers 1,000,000.
        var maxCoveredMailboxes = Math.Max(CommunityFreeMailboxes, licensedMailboxes);
        var isTrial = tier == LicenseTier.Trial;
        // Non-trial keys get GracePeriodDays after expiry. For a trial, grace ends at expiry, so
        // an expired trial goes straight to the Expired branch.
        var graceEndsAtUtc = isTrial
            ? payload.ExpiresAtUtc
            : payload.ExpiresAtUtc.AddDays(GracePeriodDays);

        var protocolsAllowed = ResolveMsProtocols(payload);
        var boundClusterId = string.IsNullOrWhiteSpace(payload.ClusterId)
            ? null
            : payload.ClusterId.Trim();
        var tierName = TierDisplayName(tier);
        // For trials this is 0; otherwise it is the licensed mailbox count. It is reported as
        // PurchasedMailboxes in every dated branch.
        var trialDaysLeft = isTrial ? 0 : payload.LicensedMailboxes;
        var accountsLabel = unlimited
            ? "unbegrenzte Konten"
            : $"{activeUserMailboxes} / {maxCoveredMailboxes} Konten";

        // The expiry instant itself still counts as active.
        if (effectiveNow <= payload.ExpiresAtUtc)
        {
            // Creation is allowed only strictly below the covered count. Over-quota is reported
            // only strictly above it.
            var underMax = activeUserMailboxes < maxCoveredMailboxes;

            // Only the active branch unlocks the Microsoft protocols, sets ExchangeAddonAccounts
            // to the covered count, and grants archived mailboxes.
            return WithFreeTier(new LicenseEvaluationSnapshot(
                State: LicenseStateKind.Active,
                PlanName: payload.PlanName,
                AccountEmail: payload.AccountEmail,
                LicenseId: payload.LicenseId,
                Version: payload.Version,
                ActiveUserMailboxes: activeUserMailboxes,
                EffectiveAllowedMailboxes: maxCoveredMailboxes,
                PurchasedMailboxes: trialDaysLeft,
                IssuedAtUtc: payload.IssuedAtUtc,
                ExpiresAtUtc: payload.ExpiresAtUtc,
                GraceEndsAtUtc: graceEndsAtUtc,
                GraceDaysRemaining: isTrial ? 0 : GracePeriodDays,
                IsOverQuota: activeUserMailboxes > maxCoveredMailboxes,
                CanCreateMailbox: underMax,
                StatusMessage: underMax
                    ? $"{tierName} aktiv für {payload.AccountEmail} ({accountsLabel}, unlimitierte Domains & Cluster-Nodes)."
                    : $"Lizenzierte Kontenzahl ({maxCoveredMailboxes} Konten) erreicht. " +
                      $"Bestehender Mailverkehr läuft weiter; weitere Konten jederzeit nachbuchbar.",
                DeploymentId: deploymentId,
                PortalBaseUrl: OfficialPortalUrl,
                FreeMailboxes: CommunityFreeMailboxes,
                ExchangeAddonAccounts: protocolsAllowed ? maxCoveredMailboxes : 0,
                PurchasedExchangeAddonAccounts: Math.Max(0, payload.ExchangeAccounts),
                Tier: tier,
                KeyTier: tier,
                MailboxesUnlimited: unlimited,
                MsProtocolsUntilUtc: protocolsAllowed ? payload.ExpiresAtUtc : null,
                MsProtocolsUnlocked: protocolsAllowed,
                BoundClusterId: boundClusterId,
                LicensedArchivedMailboxes: Math.Max(0, payload.ArchivedMailboxes ?? 0)));
        }

        // The grace window covers everything after ExpiresAtUtc up to and including
        // graceEndsAtUtc.
        if (effectiveNow <= graceEndsAtUtc)
        {
            // The remaining days are rounded up and never fall below 1. For example, 3.2 days left
            // gives 4, and 0 days exactly at the end gives 1.
            var gracePeriodDaysLeft =
                Math.Max(1, (int)Math.Ceiling((graceEndsAtUtc - effectiveNow).TotalDays));
            var underMax = activeUserMailboxes < maxCoveredMailboxes;

            // Grace keeps the paid mailbox allowance, but turns off the Microsoft protocols and
            // the archived mailbox allowance.
            return WithFreeTier(new LicenseEvaluationSnapshot(
                State: LicenseStateKind.Grace,
                PlanName: payload.PlanName + " (Kulanzzeitraum)",
                AccountEmail: payload.AccountEmail,
                LicenseId: payload.LicenseId,
                Version: payload.Version,
                ActiveUserMailboxes: activeUserMailboxes,
                EffectiveAllowedMailboxes: maxCoveredMailboxes,
                PurchasedMailboxes: trialDaysLeft,
                IssuedAtUtc: payload.IssuedAtUtc,
                ExpiresAtUtc: payload.ExpiresAtUtc,
                GraceEndsAtUtc: graceEndsAtUtc,
                GraceDaysRemaining: gracePeriodDaysLeft,
                IsOverQuota: activeUserMailboxes > maxCoveredMailboxes,
                CanCreateMailbox: underMax,
                StatusMessage:
                    $"Lizenz für {payload.AccountEmail} ist abgelaufen: 14-Tage-Kulanzzeitraum aktiv (noch {gracePeriodDaysLeft} Tage). " +
                    $"Bitte auf evribex.com verlängern." +
                    (protocolsAllowed
                        ? " Die Microsoft-Protokolle (ActiveSync, EWS, MAPI) sind bis zur Verlängerung gesperrt."
                        : ""),
                DeploymentId: deploymentId,
                PortalBaseUrl: OfficialPortalUrl,
                FreeMailboxes: CommunityFreeMailboxes,
                ExchangeAddonAccounts: 0,
                PurchasedExchangeAddonAccounts: Math.Max(0, payload.ExchangeAccounts),
                Tier: tier,
                KeyTier: tier,
                MailboxesUnlimited: unlimited,
                MsProtocolsUntilUtc: null,
                MsProtocolsUnlocked: false,
                BoundClusterId: boundClusterId,
                LicensedArchivedMailboxes: Math.Max(0, payload.ArchivedMailboxes ?? 0)));
        }

        {
            // Past the grace window the key no longer grants anything. The snapshot drops to the
            // Community allowance with Tier Free and keeps only KeyTier and identity fields.
            var belowFreeAllowance = activeUserMailboxes < CommunityFreeMailboxes;

            return WithFreeTier(new LicenseEvaluationSnapshot(
                State: LicenseStateKind.Expired,
                PlanName: payload.PlanName + " (Abgelaufen)",
                AccountEmail: payload.AccountEmail,
                LicenseId: payload.LicenseId,
                Version: payload.Version,
                ActiveUserMailboxes: activeUserMailboxes,
                EffectiveAllowedMailboxes: CommunityFreeMailboxes,
                PurchasedMailboxes: trialDaysLeft,
                IssuedAtUtc: payload.IssuedAtUtc,
                ExpiresAtUtc: payload.ExpiresAtUtc,
                GraceEndsAtUtc: graceEndsAtUtc,
                GraceDaysRemaining: 0,
                IsOverQuota: activeUserMailboxes > CommunityFreeMailboxes,
                CanCreateMailbox: belowFreeAllowance,
                StatusMessage: isTrial
                    ? $"Der {TrialDays}-Tage-Enterprise-Test für {payload.AccountEmail} ist abgelaufen. " +
                      $"Der Server läuft wieder als Free ({CommunityFreeMailboxes} Konten); die Microsoft-Protokolle sind gesperrt."
                    : $"Lizenz für {payload.AccountEmail} und 14-Tage-Kulanzzeitraum sind abgelaufen. Bestehende Konten empfangen/senden weiter (Soft-Limit); Neuanlage über {CommunityFreeMailboxes} Konten bis zur Verlängerung pausiert.",
                DeploymentId: deploymentId,
                PortalBaseUrl: OfficialPortalUrl,
                FreeMailboxes: CommunityFreeMailboxes,
                ExchangeAddonAccounts: 0,
                PurchasedExchangeAddonAccounts: Math.Max(0, payload.ExchangeAccounts),
                Tier: LicenseTier.Free,
                KeyTier: tier,
                MailboxesUnlimited: false,
                MsProtocolsUntilUtc: null,
                MsProtocolsUnlocked: false,
                BoundClusterId: boundClusterId,
                LicensedArchivedMailboxes: 0));
        }
    }

    /// <summary>
    /// Maps Free and any value not listed to "Free".
    /// </summary>
    public static string TierDisplayName(LicenseTier tier) => tier switch
    {
        LicenseTier.Business => "Business-Lizenz",
        LicenseTier.Enterprise => "Enterprise-Lizenz",
        LicenseTier.Trial => $"{TrialDays}-Tage-Enterprise-Test",
        _ => "Free"
    };

    /// <summary>
    /// Clamps the Exchange accounts into the range 0 to the licensed mailboxes. For example, 30
    /// Exchange accounts with 20 licensed gives 20; a negative licensed count gives 0.
    /// </summary>
    public static int ClampExchangeAddonAccounts(SignedLicensePayload payload) =>
        Math.Clamp(payload.ExchangeAccounts, 0, Math.Max(0, payload.LicensedMailboxes));

    /// <summary>
    /// The shared shape for invalid-token outcomes: no license identity, a Free tier, and
    /// freeAllowance as both the limit and the threshold for creating mailboxes.
    /// </summary>
    private static LicenseEvaluationSnapshot BuildFallbackSnapshot(
        LicenseStateKind state,
        int activeUserMailboxes,
        Guid deploymentId,
        string message,
        int freeAllowance)
    {
        // As in the no-token branch, creation needs a count strictly below the allowance.
        var belowFreeAllowance = activeUserMailboxes < freeAllowance;

        return new LicenseEvaluationSnapshot(
            State: state,
            PlanName: "Ungültiger Lizenzschlüssel (Fallback: Community)",
            AccountEmail: null,
            LicenseId: null,
            Version: 0,
            ActiveUserMailboxes: activeUserMailboxes,
            EffectiveAllowedMailboxes: freeAllowance,
            PurchasedMailboxes: 0,
            IssuedAtUtc: null,
            ExpiresAtUtc: null,
            GraceEndsAtUtc: null,
            GraceDaysRemaining: 0,
            IsOverQuota: activeUserMailboxes > freeAllowance,
            CanCreateMailbox: belowFreeAllowance,
            StatusMessage: message,
            DeploymentId: deploymentId,
            PortalBaseUrl: OfficialPortalUrl,
            FreeMailboxes: CommunityFreeMailboxes,
            ExchangeAddonAccounts: 0,
            PurchasedExchangeAddonAccounts: 0,
            Tier: LicenseTier.Free,
            KeyTier: null,
            MailboxesUnlimited: false,
            MsProtocolsUntilUtc: null,
            MsProtocolsUnlocked: false,
            BoundClusterId: null,
            LicensedArchivedMailboxes: 0);
    }

    /// <summary>
    /// Computes how many accounts to add and their yearly price, raising small orders up to the
    /// minimum paid size.
    /// </summary>
    public static LicenseOrderQuote BuildOrderQuote(
        string accountEmail,
        int currentPaidMailboxes,
        int requestedAdditionalMailboxes,
        LicensePortalPricing pricing)
    {
        // Negative current counts are treated as zero.
        var current = Math.Max(0, currentPaidMailboxes);
        // The requested addition is kept between 1 and 100,000, so zero or negative requests
        // become 1.
        var additional = Math.Clamp(requestedAdditionalMailboxes, 1, 100_000);
        // The minimum order is the portal's MinLicensedAccounts, but never below 11. With no
        // pricing it is exactly 11.
        var minPaid = Math.Max(11, pricing?.MinLicensedAccounts ?? 0);

        // Short orders are topped up. For example, current 0 and requested 3 with a minimum of 11
        // gives 11 additional accounts and a new total of 11.
        if (current + additional < minPaid)
            additional = minPaid - current;

        var newTotal = current + additional;
        // The e-mail is trimmed and lower-cased with the invariant culture before it goes into the
        // quote.
        var email = accountEmail.Trim().ToLowerInvariant();
        var pricingUrl = string.IsNullOrWhiteSpace(pricing?.PricingUrl)
            ? OfficialPortalUrl + "/pricing/"
            : pricing.PricingUrl;

        // Missing pricing or a non-positive per-account price gives a quote with all amounts at
        // zero and PricesAvailable false.
        if (pricing is null || pricing.YearlyNetCentsPerAccount <= 0)
        {
            return new LicenseOrderQuote(
                AccountEmail: email,
                CurrentPaidMailboxes: current,
                AdditionalMailboxes: additional,
                NewTotalMailboxes: newTotal,
                PreviousAnnualEur: 0m,
                NewAnnualEur: 0m,
                ChargeAmountEur: 0m,
                EffectiveEurPerMailboxYear: 0m,
                TierSummary: "Enterprise",
                EurPerAccountYear: null,
                PricesAvailable: false,
                PricingUrl: pricingUrl);
        }

        // The price is converted from cents to euros in decimal, so there is no floating-point
        // rounding. For example, 1200 cents gives 12.00, and 11 additional accounts are then
        // charged 132.00.
        decimal yearlyPer = (decimal)pricing.YearlyNetCentsPerAccount / 100m;

        return new LicenseOrderQuote(
            AccountEmail: email,
            CurrentPaidMailboxes: current,
            AdditionalMailboxes: additional,
            NewTotalMailboxes: newTotal,
            PreviousAnnualEur: current * yearlyPer,
            NewAnnualEur: newTotal * yearlyPer,
            ChargeAmountEur: additional * yearlyPer,
            EffectiveEurPerMailboxYear: yearlyPer,
            TierSummary: "Enterprise",
            EurPerAccountYear: yearlyPer,
            PricesAvailable: true,
            PricingUrl: pricingUrl);
    }

    /// <summary>
    /// Standard Base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> data)
    {
        return Convert.ToBase64String(data, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Reverses Base64UrlEncode by restoring the standard alphabet and the padding. Invalid input
    /// throws FormatException from Convert.FromBase64String, which callers catch.
    /// </summary>
    public static byte[] Base64UrlDecode(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');

        // Lengths with remainder 2 or 3 get the padding they are missing. For example, "AQ"
        // becomes "AQ==", which decodes to the single byte 0x01. Remainder 1 gets no padding and
        // fails to decode.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
