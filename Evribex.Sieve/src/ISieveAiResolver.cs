namespace Evribex.Sieve;

/// <summary>
/// Answers AI consultations for Sieve automations (SIEVE_SPEC §8.9).
/// </summary>
public interface ISieveAiResolver
{
    /// <summary>Whether the AI extension is offered at all.</summary>
    bool ExtensionOffered { get; }

    /// <summary>The short reason the given scope is not offered right now.</summary>
    ValueTask<string?> DenyReasonAsync(SieveAiScope scope, CancellationToken ct = default);

    /// <summary>Evaluates one query against one message.</summary>
    ValueTask<SieveAiDecision> AskAsync(SieveAiQuery query, SieveMessageContext message, CancellationToken ct = default);
}
