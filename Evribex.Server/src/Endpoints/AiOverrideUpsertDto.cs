using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Request body for writing an AI override: the scope and key of the target entry
/// plus the edited value for that entry. One record carries the whole write.
/// </summary>
public sealed record AiOverrideUpsertDto(
    string Scope,
    string Key,
    WebmailAiOverrideDto Override);
