/*
 * Defines the request bodies for opening a file session, opening a mail attachment session and
 * testing discovery, plus the CheckFileInfo response that is serialized to JSON. The request
 * records are positional with optional trailing parameters. The response record uses init-only
 * properties with fixed JSON names.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace Evribex.Server.Endpoints;

public sealed record WopiFileSessionRequestDto(Guid SpaceId, string Path, string? Mode = null, string? Lang = null);
/// <summary>
/// SaveToFiles defaults to false and FileName to null when the caller omits them.
/// </summary>
public sealed record WopiAttachmentSessionRequestDto(Guid MessageId, int PartIndex, string? FileName = null, bool SaveToFiles = false, string? Lang = null);
/// <summary>
/// Both members are nullable, so an omitted field reads as null rather than a default value.
/// </summary>
public sealed record WopiTestDiscoveryRequestDto(string? WopiClientUrl = null, bool? SkipTlsVerify = null);

/// <summary>
/// JsonPropertyName fixes the PascalCase names even if a camelCase naming policy is set, which
/// would otherwise emit "baseFileName".
/// </summary>
public sealed record WopiCheckFileInfoDto
{
    /// <summary>
    /// Every required member must be set in the object initializer, or the code does not compile.
    /// </summary>
    [JsonPropertyName("BaseFileName")] public required string BaseFileName { get; init; }
    [JsonPropertyName("OwnerId")] public required string OwnerId { get; init; }
    [JsonPropertyName("Size")] public long Size { get; init; }
    [JsonPropertyName("UserId")] public required string UserId { get; init; }
    [JsonPropertyName("UserFriendlyName")] public required string UserFriendlyName { get; init; }
    [JsonPropertyName("Version")] public required string Version { get; init; }
    [JsonPropertyName("LastModifiedTime")] public required string LastModifiedTime { get; init; }
    [JsonPropertyName("UserCanWrite")] public bool UserCanWrite { get; init; }
    [JsonPropertyName("ReadOnly")] public bool ReadOnly { get; init; }
    [JsonPropertyName("SupportsLocks")] public bool SupportsLocks { get; init; }
    [JsonPropertyName("SupportsGetLock")] public bool SupportsGetLock { get; init; }
    [JsonPropertyName("SupportsUpdate")] public bool SupportsUpdate { get; init; }
    [JsonPropertyName("SupportsExtendedLockLength")] public bool SupportsExtendedLockLength { get; init; }
    [JsonPropertyName("UserCanNotWriteRelative")] public bool UserCanNotWriteRelative { get; init; }
    [JsonPropertyName("IsAnonymousUser")] public bool IsAnonymousUser { get; init; }
    [JsonPropertyName("HideSaveOption")] public bool HideSaveOption { get; init; }
    /// <summary>
    /// When this is null the property is left out of the JSON rather than written as null.
    /// </summary>
    [JsonPropertyName("PostMessageOrigin")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PostMessageOrigin { get; init; }
}
