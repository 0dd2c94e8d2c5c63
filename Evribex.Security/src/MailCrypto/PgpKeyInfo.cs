using System;
using System.Collections.Generic;

namespace Evribex.Security.MailCrypto;

/// <summary>
/// Listing entry for a PGP key in the local keyring.
/// </summary>
/// <param name="Fingerprint">
/// Fingerprint of the <b>primary</b> key.
/// </param>
/// <param name="KeyIdHex">
/// Key ID of the primary key in hexadecimal form.
/// </param>
/// <param name="UserIds">
/// User identities of the key. The first entry is the primary UID.
/// </param>
/// <param name="Emails">
/// Mailbox addresses extracted from the UIDs. May be empty.
/// </param>
/// <param name="Algorithm">
/// Public-key algorithm name.
/// </param>
/// <param name="BitStrength">
/// Key size in bits.
/// </param>
/// <param name="CreatedUtc">
/// UTC creation timestamp of the primary key.
/// </param>
/// <param name="ExpiresUtc">
/// UTC expiry, or <see langword="null"/> for non-expiring keys.
/// </param>
/// <param name="CanEncrypt">
/// True when the key can be used for encryption.
/// </param>
/// <param name="CanSign">
/// True when the key can be used for signing.
/// </param>
/// <param name="IsRevoked">
/// True when the primary key is revoked.
/// </param>
public sealed record PgpKeyInfo(
    string Fingerprint,
    string KeyIdHex,
    IReadOnlyList<string> UserIds,
    IReadOnlyList<string> Emails,
    string Algorithm,
    int BitStrength,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc,
    bool CanEncrypt,
    bool CanSign,
    bool IsRevoked);
