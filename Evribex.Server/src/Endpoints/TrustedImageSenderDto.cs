namespace Evribex.Server.Endpoints;

/// <summary>Body of POST /settings/trusted-image-senders: a sender address or domain; the service decides validity.</summary>
public sealed record TrustedImageSenderDto(string? Entry = null);
