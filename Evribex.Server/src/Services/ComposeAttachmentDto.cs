namespace Evribex.Server.Services;

/// <summary>One attachment of a compose request: file name, MIME type and the content as Base64.</summary>
public sealed record ComposeAttachmentDto(string FileName, string ContentType, string ContentBase64);
