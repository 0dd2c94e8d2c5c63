/*
 * Records for secure-share settings: a full policy, an all-optional update of it, updates keyed
 * per domain and per account, and one uploaded file.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using MimeKit;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Every field is positional and required, so each instance is a complete policy.
/// </summary>
public sealed record SecureSharePolicyDto(
    bool Enabled,
    int MaxTotalSizeMb,
    int MaxSingleFileSizeMb,
    int DefaultExpiryDays,
    int MaxExpiryDays,
    bool RequirePassword,
    bool AutoCleanupExpired,
    bool ScanUploadsWithClamAv,
    string[] BlockedFileExtensions);

/// <summary>
/// All parameters default to null, so callers can name only the fields they set.
/// </summary>
public sealed record UpdateSecureSharePolicyDto(
    bool? Enabled = null,
    int? MaxTotalSizeMb = null,
    int? MaxSingleFileSizeMb = null,
    int? DefaultExpiryDays = null,
    int? MaxExpiryDays = null,
    bool? RequirePassword = null,
    bool? AutoCleanupExpired = null,
    bool? ScanUploadsWithClamAv = null,
    string[]? BlockedFileExtensions = null);

/// <summary>
/// Both maps hold the same partial-update shape, keyed by string.
/// </summary>
public sealed record SecureShareOverridesDto(
    IReadOnlyDictionary<string, UpdateSecureSharePolicyDto> Domains,
    IReadOnlyDictionary<string, UpdateSecureSharePolicyDto> Accounts);

/// <summary>
/// All three values may be null.
/// </summary>
public sealed record SecureShareFileInputDto(string? FileName, string? ContentType, string? ContentBase64);
