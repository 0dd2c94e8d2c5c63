using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Net.Http.Headers;

namespace Evribex.Server.Services;

/// <summary>Open Graph card returned to the Webmail client.</summary>
public sealed record LinkPreviewDto(
    string Url,
    string? Title,
    string? Description,
    string? ImageUrl,
    string? SiteName);

/// <summary>Outcome of a preview attempt. <see cref="Preview"/> null ⇒ no link / fetch failed.</summary>
public sealed record LinkPreviewResult(LinkPreviewDto? Preview, string? ErrorCode);
