/*
 * Holds one attachment's file name, content type and base64 content.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Both base64 fields default to null, so either may be omitted.
/// </summary>
public sealed record SendAttachmentDto(string FileName, string ContentType, string? ContentBase64 = null, string? Base64Content = null);
