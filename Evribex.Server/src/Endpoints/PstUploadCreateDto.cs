/*
 * Carries the file name and byte size for a new PST upload.
 */
namespace Evribex.Server.Endpoints;

public sealed record PstUploadCreateDto(string FileName, long Size);
