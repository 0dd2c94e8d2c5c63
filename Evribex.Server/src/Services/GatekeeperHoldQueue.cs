/*
 * Immutable record types describing a held message: its sender, subject, spam score, expiry, and
 * the recipient targets it would reach.
 */
namespace Evribex.Server.Services;

public sealed record GatekeeperRecipientTarget(
    Guid PrincipalId,
    string PrimaryEmail,
    string OriginalRcpt,
    Guid TenantId);

/// <summary>
/// Callers may omit the last two parameters: the rule summary then stays null, and the fallback
/// action defaults to DeliverToJunk.
/// </summary>
public sealed record GatekeeperHeldEntry(
    string Id,
    string Token,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string RemoteIp,
    string EnvelopeFrom,
    string HeaderFrom,
    string Subject,
    double SpamScore,
    IReadOnlyList<GatekeeperRecipientTarget> Recipients,
    bool ChallengeMailSent,
    string ServerHostName,
    string? RuleSummary = null,
    string FallbackAction = "DeliverToJunk");
