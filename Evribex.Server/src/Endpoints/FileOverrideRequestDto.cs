namespace Evribex.Server.Endpoints;

/// <summary>Body for <c>POST /overrides</c>.</summary>
public sealed record FileOverrideRequestDto(
    string Scope,
    string Key,
    bool? Enabled = null,
    long? QuotaMb = null,
    bool? LegalHold = null,
    bool? WebDavEnabled = null);
