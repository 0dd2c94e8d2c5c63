namespace Evribex.Server.Services;

/// <summary>
/// The JSON a browser push carries to the service worker. The member names are the JSON names the
/// worker reads (title, body, url, kind), so they stay lower case.
/// </summary>
public sealed record WebPushPayload(string title, string body, string url, string kind);
