/*
 * Bundles the persisted Pyzor, spam-trap, GeoIP, AI-classifier and optional AI-rules option sets
 * with a dictionary of protected secrets, and adapts the server keyring to ISpamSecretProtector by
 * forwarding each protect and unprotect call under one fixed purpose.
 */
using Microsoft.Extensions.Configuration;
using Evribex.Security.Spam;

namespace Evribex.Server.Services;

/// <summary>Base persisted extension config plus encrypted server-side secrets.</summary>
public sealed record PersistedSpamExtensions(
    PyzorOptions Pyzor, SpamTrapOptions SpamTraps, GeoIpSpamOptions GeoIp, AiClassifierOptions AiClassifier,
    Dictionary<string, string> ProtectedSecrets, AiRulesOptions? AiRules = null);

/// <summary>Adapts the server <see cref="ServerSecretKeyring"/> as the ISpamSecretProtector for the GeoIP/AI secrets.</summary>
public sealed class KeyringSpamSecretProtector : ISpamSecretProtector
{
    private ServerSecretKeyring keyring;
    /// <summary>
    /// Both methods pass this same purpose, so protect and unprotect calls stay paired on one
    /// keyring purpose.
    /// </summary>
    private const string Purpose = "spamguard-secrets";
    public KeyringSpamSecretProtector(ServerSecretKeyring keyring) => this.keyring = keyring;
    /// <summary>
    /// The cancellation token is passed through unchanged to the keyring call.
    /// </summary>
    public Task<string> ProtectAsync(string plaintext, CancellationToken ct = default) => this.keyring.ProtectAsync(Purpose, plaintext, ct);
    public Task<string> UnprotectAsync(string protectedValue, CancellationToken ct = default) => this.keyring.UnprotectAsync(Purpose, protectedValue, ct);
}
