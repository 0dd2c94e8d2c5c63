namespace Evribex.Server.Endpoints;

/// <summary>Body for creating a file share link.</summary>
public sealed record FileLinkRequestDto(
    Guid Space,
    List<string> Paths,
    string? Password,
    int? ExpiryDays,
    int? MaxDownloads,
    List<string>? Recipients);
