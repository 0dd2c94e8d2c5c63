namespace Evribex.Server.Services;

/// <summary>A user override of the auto Focused/Other classification.</summary>
public sealed record FocusedClassification(Guid MessageId, string View, string Reason);
