using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
namespace Evribex.Server.Services.Crypto {
  /// <summary>Generate (or rotate to) the account's PGP key.</summary>
  public sealed record MailCryptoPgpGenerateDto(string? Name = null, string? Email = null, int ExpiryYears = 3);
  /// <summary>Import an armored OpenPGP private key, optionally protected by a passphrase.</summary>
  public sealed record MailCryptoPgpImportDto(string Armored, string? Passphrase = null);
  /// <summary>Export the account's private key as a passphrase-protected armored block (Confirm=true).</summary>
  public sealed record MailCryptoPrivateExportDto(string ExportPassword, bool Confirm = false,
      string? CurrentPassword = null, string? StepUpToken = null);
  /// <summary>Resolve recipient keys. <see cref="Lookup"/> allows the configured keyserver fallback.</summary>
  public sealed record MailCryptoRecipientsDto(IReadOnlyList<string> Addresses, bool Lookup = false);
  /// <summary>Import a recipient public key: raw PGP armor, or a .p7b/.cer certificate bundle.</summary>
  public sealed record MailCryptoContactImportDto(string Data, string? Address = null);
  /// <summary>An address hint used to pick the publishing OpenPGP user id.</summary>
  public sealed record MailCryptoLookupDto(string? Address);
  /// <summary>Admin on/off switches for the crypto modes.</summary>
  public sealed record MailCryptoAdminPolicyDto(bool? AllowSmime = null, bool? AllowPgp = null,
      bool? RequireSignature = null, bool? PublishWkd = null, bool? AllowKeyLookup = null,
      bool? AllowPrivateKeyExport = null, string? KeyserverUrl = null);
}
