/*
 * Immutable records carry per-message sign and encrypt choices, user crypto settings and an S/MIME
 * import.
 */
namespace Evribex.Server.Services.Crypto;

/// <summary>Composer signature and encryption toggle for Send/SaveDraft.</summary>
public sealed record MailCryptoRequestDto(bool Sign = false, bool Encrypt = false, string? Method = null);

/// <summary>
/// Every setting is nullable, defaulting to null.
/// </summary>
public sealed record MailCryptoSettingsDto(bool? AlwaysSign = null, bool? AlwaysEncrypt = null,
    string? DefaultMethod = null, bool? Autocrypt = null, bool? PublishWkd = null);

/// <summary>
/// Only the password is optional.
/// </summary>
public sealed record MailCryptoSmimeImportDto(string Pkcs12Base64, string? Password = null);
