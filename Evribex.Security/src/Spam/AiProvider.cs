namespace Evribex.Security.Spam;

/// <summary>One inference request.</summary>
public sealed record AiCompletionRequest(
    string SystemPrompt,
    string UserContent,
    int    TimeoutMs,
    string? UsageTenant = null);

/// <summary>Result of one inference request.</summary>
public sealed record AiCompletion(
    string? Text,      // raw completion, or null on failure
    string? Error,     // non-null on failure
    bool    TimedOut,  // the failure was a timeout
    string? Provider,  // which provider produced Text
    bool    IsCloud);  // Text came from a Cloud provider
