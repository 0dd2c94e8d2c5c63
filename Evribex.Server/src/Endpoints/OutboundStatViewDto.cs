namespace Evribex.Server.Endpoints;

/// <summary>
/// One row of the outbound triage queue: the (date, scope-key) outbound
/// recipient tally with its alert flag. <c>IsExempt</c> marks exempted
/// identities; <c>AccountName</c> is the resolved display name for the
/// scope-key.
/// </summary>
public sealed record OutboundStatViewDto(
    DateOnly Date,
    string ScopeKey,
    long RecipientCount,
    string AlertFlag,
    bool IsExempt,
    string AccountName);
