namespace Evribex.Security.Spam;

/// <summary>Result of a Pyzor check.</summary>
public sealed record PyzorCheckResult(int Code, string Diag, long Count, long WhitelistCount, bool FromCache = false);
