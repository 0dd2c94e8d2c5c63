namespace Evribex.Server.Services.Crypto;

/// <summary>What one recipient can be sent to, with where each piece of knowledge came from.</summary>
public sealed record MailCryptoRecipientStatus(
    string Address,
    bool Smime,
    bool Pgp,
    string SmimeSource,
    string PgpSource,
    string SmimeProblem,
    string PgpProblem,
    DateTimeOffset? SmimeNotAfter,
    string PgpFingerprint);
