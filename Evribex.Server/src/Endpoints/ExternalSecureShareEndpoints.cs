/*
 * Declares two immutable records: one holds only a password, the other a password plus a read-only
 * file list.
 */
using System.Text.Json;
using Evribex.Security;
using Evribex.Server.Services;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

public sealed record VerifySecureSharePasswordDto(string Password);

public sealed record ExternalSecureShareUploadDto(
    string Password,
    IReadOnlyList<SecureShareFileInputDto> Files);
