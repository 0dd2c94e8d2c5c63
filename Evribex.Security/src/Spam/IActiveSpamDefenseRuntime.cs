/*
 * Resolves the effective active-defense policy for a message's envelope recipients and answers
 * per-message checks on them: whether the sender is a known correspondent, whether the referenced
 * message IDs form a valid reply, and an alias domain-lock verdict.
 */
namespace Evribex.Security.Spam;

public interface IActiveSpamDefenseRuntime
{
    EffectiveActiveDefensePolicy ResolveForRecipients(IReadOnlyList<string> envelopeRecipients);

    Task<bool> IsKnownCorrespondentAsync(
        IReadOnlyList<string> envelopeRecipients,
        string fromAddress,
        string fromDomain,
        CancellationToken ct = default);

    Task<bool> HasValidReplyReferenceAsync(
        IReadOnlyList<string> envelopeRecipients,
        IReadOnlyList<string> referencedMessageIds,
        CancellationToken ct = default);

    Task<AliasLeakVerdict> CheckAliasDomainLockAsync(
        IReadOnlyList<string> envelopeRecipients,
        string fromAddress,
        string fromDomain,
        bool isAuthenticatedOrTrusted,
        CancellationToken ct = default);
}
