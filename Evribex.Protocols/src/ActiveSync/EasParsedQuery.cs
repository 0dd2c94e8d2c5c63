namespace Evribex.Protocols.ActiveSync;

/// <summary>Parsed EAS HTTP request query parameters.</summary>
public sealed record EasParsedQuery(
    string Cmd,
    string User,
    string DeviceId,
    string DeviceType,
    string ProtocolVersion,
    uint? PolicyKey,
    string? AttachmentName = null,
    string? CollectionId = null,
    string? ItemId = null,
    bool SaveInSent = true);
