namespace Evribex.Protocols.Ews;

/// <summary>
/// What a message read returns.
/// </summary>
public sealed record EwsMessageShape(bool IncludeMime, string BodyType, bool IncludeBody, bool IncludeHeaders);
