namespace Evribex.Server.Services;

/// <summary>One connectivity/config check result.</summary>
public sealed record UnblockCheckDto(string Key, bool Ok, string Detail);
