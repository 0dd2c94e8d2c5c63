using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using Evribex.Security;

namespace Evribex.Server.Services;

/// <summary>
/// Builds the technical evidence of a message when it is read: its transport and authentication
/// headers and signature state, encrypted (AES-256-GCM) under a key derived from the master
/// password hash and the store's salt, plus a technical risk score (0-100) computed from the same
/// facts.
/// </summary>
public static partial class MailTechnicalEvidenceFactory
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The evidence, or null when no master password hash is set (nothing to protect it with).
    /// </summary>
    public static MailTechnicalEvidence? FromMessage(
        MimeMessage mime,
        string masterPasswordHashHex,
        byte[] encryptionSalt,
        Guid principalId,
        Guid messageId,
        bool signatureValid,
        bool isSigned,
        bool signerUnknown)
    {
        byte[] master;
        try
        {
            if (string.IsNullOrWhiteSpace(masterPasswordHashHex)) return null;
            master = Convert.FromHexString(masterPasswordHashHex.Trim());
        }
        catch (FormatException)
        {
            return null;
        }

        var authenticationResults = HeaderValues(mime, "Authentication-Results");
        var evidence = new
        {
            principalId,
            messageId,
            messageIdHeader = mime.MessageId,
            date = mime.Headers.Contains(HeaderId.Date) ? mime.Date.ToString("O") : null,
            from = mime.From.ToString(),
            sender = mime.Sender?.ToString(),
            returnPath = mime.Headers[HeaderId.ReturnPath],
            received = HeaderValues(mime, "Received"),
            authenticationResults,
            dkimSignatures = HeaderValues(mime, "DKIM-Signature").Count,
            arcSeals = HeaderValues(mime, "ARC-Seal").Count,
            isSigned,
            signatureValid,
            signerUnknown,
            recordedAtUtc = DateTimeOffset.UtcNow,
        };
        var plain = JsonSerializer.SerializeToUtf8Bytes(evidence);

        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, encryptionSalt,
            Encoding.UTF8.GetBytes("evribex:mail-technical-evidence:" + principalId.ToString("N")));
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(key, TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag, messageId.ToByteArray());
        }
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(master);

        var protectedJson = JsonSerializer.Serialize(new
        {
            v = 1,
            alg = "A256GCM",
            nonce = Convert.ToBase64String(nonce),
            tag = Convert.ToBase64String(tag),
            ciphertext = Convert.ToBase64String(cipher),
        });
        return new MailTechnicalEvidence(protectedJson,
            Risk(mime, authenticationResults, signatureValid, isSigned, signerUnknown));
    }

    // Failed DKIM, SPF or DMARC count 20 each, no authentication results at all 10; a signature
    // that does not verify 25, a signed message without a signer address 10; a missing
    // Message-ID 10 and a missing Date 5. The sum is capped at 100.
    private static int Risk(MimeMessage mime, IReadOnlyList<string> authenticationResults,
        bool signatureValid, bool isSigned, bool signerUnknown)
    {
        var risk = 0;
        if (authenticationResults.Count == 0) risk += 10;
        var failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in authenticationResults)
        {
            foreach (Match m in AuthResultRegex().Matches(value))
            {
                var result = m.Groups["result"].Value.ToLowerInvariant();
                if (result is "fail" or "softfail" or "permerror") failed.Add(m.Groups["method"].Value);
            }
        }
        risk += failed.Count * 20;
        if (isSigned && !signatureValid) risk += 25;
        if (isSigned && signerUnknown) risk += 10;
        if (string.IsNullOrWhiteSpace(mime.MessageId)) risk += 10;
        if (!mime.Headers.Contains(HeaderId.Date)) risk += 5;
        return Math.Min(100, risk);
    }

    private static List<string> HeaderValues(MimeMessage mime, string field)
        => mime.Headers.Where(h => h.Field.Equals(field, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToList();

    [GeneratedRegex(@"\b(?<method>dkim|spf|dmarc)\s*=\s*(?<result>[a-z]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AuthResultRegex();
}
