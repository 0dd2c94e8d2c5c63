namespace Evribex.Security.MailCrypto;

/// <summary>
/// Values are string constants rather than an enum, so they serialise as these exact literals.
/// </summary>
public static class SignatureStatus
{
    // Cryptographic signature verified against a usable key.
    public const string Valid = "valid";

    // Signature present and the byte range it covers is intact, but the
    // cryptographic verification itself failed (forged / corrupt signature).
    public const string Invalid = "invalid";

    // The signature could not be cryptographically verified because no
    // sender-linked key was found. This does NOT mean "not valid": the bytes
    // are present and structurally intact.
    public const string UnknownKey = "unknownKey";

    // Verified to be intact but the key is not yet trusted.
    public const string Untrusted = "untrusted";

    // Signature/key timestamp has lapsed (cryptographically intact, temporally
    // expired).
    public const string Expired = "expired";

    // The signed subject/sender does not bind to the message (RFC 5322 sender
    // or recipient mismatch) — never rendered as "valid".
    public const string Mismatch = "mismatch";

    // Key found and known but not independently verified.
    public const string UnverifiedKey = "unverifiedKey";

    // Not every covered entity verified (e.g. some recipient decryptions
    // succeeded and some failed); the message must not be rendered as fully
    // protected.
    public const string Partial = "partial";
}
