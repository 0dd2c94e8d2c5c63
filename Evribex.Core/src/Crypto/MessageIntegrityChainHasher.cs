using System;
using System.Security.Cryptography;
using System.Text;

namespace Evribex.Core.Crypto;

/// <summary>
/// Per-mailbox hash chain over message contents. Each message's
/// <c>IntegrityChainHash</c> binds the previous entry's hash plus its own immutable
/// fields (mailbox, UID, blob SHA-256, size, internal date), so a node cannot silently
/// drop, reorder, or replace a message — the tampering breaks the chain for every entry
/// after the change on that node.
/// </summary>
/// <remarks>
/// Lower-cased hex, no signing key. The first message in a mailbox uses
/// <c>"GENESIS"</c> as the previous-hash sentinel.
/// </remarks>
public static class MessageIntegrityChainHasher
{
    /// <summary>Computes the integrity-chain hash for a newly applied message.</summary>
    /// <param name="previousChainHashHex">Hex-encoded SHA-256 of the prior entry's chain, or <c>null</c> when this is the first message in the mailbox.</param>
    /// <param name="mailboxId">Owning mailbox id.</param>
    /// <param name="uid">Per-mailbox IMAP UID.</param>
    /// <param name="blobSha256Hex">Blob SHA-256 (hex; trimmed and lower-cased here).</param>
    /// <param name="sizeBytes">Blob size in bytes.</param>
    /// <param name="internalDateUtc">Time the message became visible in this mailbox.</param>
    /// <returns>Lower-cased hex SHA-256 string.</returns>
    public static string Compute(
        string? previousChainHashHex,
        Guid mailboxId,
        long uid,
        string blobSha256Hex,
        long sizeBytes,
        DateTimeOffset internalDateUtc)
    {
        // A null, empty or whitespace previous hash all fall back to the same sentinel. Trimming
        // and lower-casing let differently cased hex of one hash chain to the same result.
        string prev = string.IsNullOrWhiteSpace(previousChainHashHex) ? "GENESIS" : previousChainHashHex.Trim().ToLowerInvariant();
        // The leading "v1" tags the field layout, and "|" separates the fields. The date is
        // truncated to whole Unix seconds, so internal dates that differ only below one second
        // hash the same. A null blob hash becomes an empty field instead of throwing.
        string mail = $"v1|{prev}|{mailboxId:D}|{uid}|{(blobSha256Hex ?? string.Empty).Trim().ToLowerInvariant()}|{sizeBytes}|{internalDateUtc.ToUnixTimeSeconds()}";
        Span<byte> chainBytes = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(mail), chainBytes);
        // Output is always 64 lower-case hex characters, taken from the 32-byte digest.
        return Convert.ToHexStringLower(chainBytes);
    }
}
